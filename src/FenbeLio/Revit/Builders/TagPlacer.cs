/*
 * Counts the conductors each conduit run carries for a set of circuits, writes those counts onto
 * the conduits as per-gauge parameters, logs them, and places one generic-annotation tag per wire
 * group at each run in a plan view. PosicionarTagsCircuitos drives the whole flow: it groups
 * conduits into runs, turns run endpoints into a graph weighted by run length, and builds a
 * shortest-path tree from each circuit's panel with CalcularArvoreCaminhos. Lighting circuits get
 * their switch returns by tracing paths between switches and fixtures; other circuits are counted
 * from the modules lying downstream of each run. Conduit parameters are zeroed and refilled only
 * after every circuit is counted; tags are then created, measured after a regeneration, moved and
 * rotated. Because it creates, moves and deletes elements, the caller has to hold an open Revit
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using FenbeLio.Revit.Collectors;

namespace FenbeLio.Revit.Builders
{
    /// <summary>
    /// Every method is static and there are no mutable static fields. Runs, adjacency, per-run wire
    /// lists and path caches are passed as parameters or live in locals of one call, so nothing
    /// carries over between calls.
    /// </summary>
    public static class TagPlacer
    {
        /// <summary>
        /// FindSymbol compares both names case-insensitively. RemoverAnotacoesExistentes checks
        /// only the family name, so it deletes every type of this family, not just this one type.
        /// </summary>
        public const string AnnotationFamilyName = "Fiação Geral_NB_Tools";
        public const string AnnotationTypeName   = "Fiação Geral_NB_Tools";

        // Afastamento da linha de chamada em relação ao eixo do eletroduto
        private const double asBuiltOffset  = 0.40;
        // Espaçamento entre tags consecutivas
        private const double asBuiltAltura  = 0.0;
        // Largura assumida quando a tag não tem bounding box
        private const double asBuiltElbow   = 0.36;

        // Redução de largura das tags que só levam fase
        private const double tagLeaderOffsetX = 0.05;
        // Margem do cotovelo do leader (aplicada pela metade)
        private const double elbowMargin      = 0.01;

        // Seções de condutor suportadas. Cada uma corresponde a parâmetros de instância
        // do conduíte no formato "<seção>mm²_Fase A/B/C", "_Neutro", "_Retorno" e "_Terra".
        public static readonly double[] BitolasSuportadas = { 1.5, 2.5, 4, 6, 10, 16, 25, 35, 50, 70, 95, 120, 150, 185, 240 };

        /// <summary>
        /// Lets a caller check that the tag family and type are loaded before opening a
        /// transaction; placement itself returns zero when the symbol is missing.
        /// </summary>
        public static bool AnnotationSymbolDisponivel(Document doc)
            => FindSymbol(doc) != null;

        /// <summary>
        /// Considers only generic-annotation instances owned by the given view, then filters them
        /// by family name; tags in other views are left alone. Returns how many were deleted. When
        /// none match, Delete is not called and zero is returned.
        /// </summary>
        public static int RemoverAnotacoesExistentes(Document doc, View view)
        {
            int ANNOTATION_SYMBOL_CATEGORY = (int)BuiltInCategory.OST_GenericAnnotation;
            var existentes = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(FamilyInstance))
                .OfCategory((BuiltInCategory)ANNOTATION_SYMBOL_CATEGORY)
                .ToList();

            var toDelete = new List<ElementId>();
            foreach (FamilyInstance fi in existentes)
            {
                // Instances whose symbol or family is null are skipped rather than matched.
                if (fi.Symbol?.Family != null && fi.Symbol.Family.Name.Equals(AnnotationFamilyName, StringComparison.OrdinalIgnoreCase))
                    toDelete.Add(fi.Id);
            }

            if (toDelete.Count > 0)
                doc.Delete(toDelete);

            return toDelete.Count;
        }

        /// <summary>
        /// Posiciona Generic Annotations com contadores de fios por trecho.
        /// Algoritmo de trechos: agrupa conduits conectando pelos endpoints para
        /// encontrar sequências contínuas, e processa cada trecho uma única vez.
        /// </summary>
        public static int PosicionarTagsCircuitos(
            Document doc,
            View view,
            List<DadosCircuito> circuitos,
            List<Conduit> todosConduits)
            => PosicionarTagsCircuitos(
                doc,
                view,
                circuitos,
                todosConduits,
                false,
                out _,
                FenbeLio.UI.TagOrganizationMode.AlinhadoEletroduto,
                null,
                false,
                true,
                out _,
                out _);

        /// <summary>
        /// Returns the number of tags created. The debug report is built only when habilitarDebug
        /// is set. interruptoresPrimarios may be null, and then primary switches are chosen from
        /// distances. umTerraPorTrecho collapses grounds per run before anything is written.
        /// errosFiacao gets at most one message per circuit number, and logTrechos one entry per
        /// run with resolvable wiring.
        /// </summary>
        public static int PosicionarTagsCircuitos(
            Document doc,
            View view,
            List<DadosCircuito> circuitos,
            List<Conduit> todosConduits,
            bool habilitarDebug,
            out string relatorioDebug,
            FenbeLio.UI.TagOrganizationMode tagMode,
            HashSet<ElementId> interruptoresPrimarios,
            bool mostrarSecao25,
            bool umTerraPorTrecho,
            out List<string> errosFiacao,
            out List<FenbeLio.Revit.Services.FiacaoLogTrecho> logTrechos)
        {
            // Out parameters are set first so every early return below hands back empty results.
            // errosFiacaoSet keys error messages by circuit number across all runs.
            relatorioDebug = string.Empty;
            errosFiacao = new List<string>();
            logTrechos = new List<FenbeLio.Revit.Services.FiacaoLogTrecho>();
            var errosFiacaoSet = new HashSet<string>();
            // With no conduits or no circuits the method returns before zeroing anything, so
            // existing conduit wiring parameters stay as they were. The same holds when the symbol
            // is missing or no runs are formed.
            if (todosConduits.Count == 0 || circuitos.Count == 0)
                return 0;

            var sb = habilitarDebug ? new StringBuilder() : null;
            if (sb != null)
            {
                sb.AppendLine("=== DEBUG POSICIONAMENTO DE ANOTAÇÕES ===");
                sb.AppendLine($"Circuitos: {circuitos.Count} | Conduits: {todosConduits.Count}");
                sb.AppendLine();
            }

            var symbol = FindSymbol(doc);
            if (symbol == null)
            {
                if (sb != null)
                    sb.AppendLine($"ERRO: Família '{AnnotationFamilyName}' tipo '{AnnotationTypeName}' não encontrada.");
                relatorioDebug = sb?.ToString() ?? string.Empty;
                return 0;
            }
            // A family symbol has to be active before NewFamilyInstance can place it.
            if (!symbol.IsActive)
                symbol.Activate();

            // Agrupar conduits em trechos (sequências por endpoints)
            var trechos = CircuitCollector.AgruparConduitsPorTrecho(todosConduits);

            if (trechos.Count == 0) return 0;

            if (sb != null)
                sb.AppendLine($"Trechos agrupados: {trechos.Count}");

            // Altura Z para anotações
            double planZ = GetViewPlanZ(doc, view);

            // Nós de borda (endpoints) de cada trecho
            var trechosNos = trechos.Select(t => CircuitCollector.ObterElementosNasPontas(t)).ToList();
            
            // Calcular comprimento total (em pés) de cada trecho para cálculo de Dijkstra ponderado por distância
            var trechosDistanciaPes = new double[trechos.Count];
            // A run's weight is the summed curve length of its conduits in feet. Example: conduits
            // of 10.0 and 5.5 ft give 15.5. A run whose conduits have no location curve gets 1e-6,
            // so its edges keep a tiny positive weight and stay usable by the shortest-path
            // search.
            for (int i = 0; i < trechos.Count; i++)
            {
                double somaPes = 0.0;
                foreach (var c in trechos[i])
                {
                    if (c.Location is LocationCurve lc && lc.Curve != null)
                    {
                        somaPes += lc.Curve.Length;
                    }
                }
                // Segurança contra comprimentos nulos
                trechosDistanciaPes[i] = somaPes > 1e-9 ? somaPes : 1e-6; 
            }

            if (sb != null)
            {
                for (int i = 0; i < trechos.Count; i++)
                {
                    sb.AppendLine($"Trecho {i}: {trechos[i].Count} conduit(s), {trechosNos[i].Count} ponta(s) [{string.Join<long>(", ", trechosNos[i].Select(e => e.Id.Value))}]");
                }
                sb.AppendLine();
            }
            
            // ---------- Adjacência: nós ligados por cada trecho ----------
            var adjacencia = new Dictionary<ElementId, List<(ElementId vizinho, int trechoIdx)>>();
            // Every pair of endpoint elements of a run becomes an undirected edge tagged with the
            // run index. A two-ended run gives one edge and a three-ended run (a tee) gives three
            // edges sharing one index. A run with fewer than two endpoints gives none, so its
            // nodes may be absent from the graph. Two runs joining the same pair give two parallel
            // edges, and the search keeps the shorter one.
            for (int ti = 0; ti < trechos.Count; ti++)
            {
                var nos = trechosNos[ti];
                for (int a = 0; a < nos.Count - 1; a++)
                {
                    for (int b = a + 1; b < nos.Count; b++)
                    {
                        var ea = nos[a].Id;
                        var eb = nos[b].Id;
                        if (!adjacencia.ContainsKey(ea)) adjacencia[ea] = new List<(ElementId, int)>();
                        if (!adjacencia.ContainsKey(eb)) adjacencia[eb] = new List<(ElementId, int)>();
                        adjacencia[ea].Add((eb, ti));
                        adjacencia[eb].Add((ea, ti));
                    }
                }
            }

            // One list per run, filled across all circuits. Each TagFiosInfo added here later
            // becomes one tag and one contribution to the conduit parameters.
            var trechosToFios = new List<List<TagFiosInfo>>(trechos.Count);
            for (int i = 0; i < trechos.Count; i++)
                trechosToFios.Add(new List<TagFiosInfo>());

            // ---------- Roteamento dos circuitos pela árvore de caminhos mínimos ----------
            foreach (var circuito in circuitos)
            {
                // Agrupa os módulos do circuito pelo elemento, pelo módulo e pelo SuperComponent
                var elementosPorChaveId = new Dictionary<ElementId, List<ModuloEletrico>>();
                // Each module is indexed under its element id, under its module id when that
                // differs, and under the element's SuperComponent id, so whichever of these is a
                // graph node finds the module. A module can therefore sit under up to three keys,
                // which is why the non-lighting scan below deduplicates by module id.
                foreach (var mod in circuito.Modulos)
                {
                    if (!elementosPorChaveId.ContainsKey(mod.Elemento.Id))
                        elementosPorChaveId[mod.Elemento.Id] = new List<ModuloEletrico>();
                    elementosPorChaveId[mod.Elemento.Id].Add(mod);

                    // Fallback direto para Módulo se for diferente do Elemento envolvido
                    if (mod.Modulo.Id != mod.Elemento.Id)
                    {
                        if (!elementosPorChaveId.ContainsKey(mod.Modulo.Id))
                            elementosPorChaveId[mod.Modulo.Id] = new List<ModuloEletrico>();
                        elementosPorChaveId[mod.Modulo.Id].Add(mod);
                    }

                    // Propagação para SuperComponent do modular
                    var superComponent = mod.Elemento.SuperComponent;
                    if (superComponent != null)
                    {
                        if (!elementosPorChaveId.ContainsKey(superComponent.Id))
                            elementosPorChaveId[superComponent.Id] = new List<ModuloEletrico>();
                        elementosPorChaveId[superComponent.Id].Add(mod);
                    }
                }

                // Árvore de caminhos mínimos a partir do QDC do circuito
                var cache = new Dictionary<ElementId, PathResult>();
                // The panel tree goes into the per-circuit cache so later path queries that start
                // at the panel reuse it. trechosNaArvore holds the run used to reach each node;
                // runs outside it only close loops and get no wires for this circuit. If the panel
                // is not a graph node, the tree holds only the panel and the circuit contributes
                // nothing.
                var arvore = CalcularArvoreCaminhos(circuito.QdcId, adjacencia, trechosDistanciaPes);
                cache[circuito.QdcId] = arvore;
                var prevs = arvore.Prevs;
                var trechosNaArvore = new HashSet<int>(arvore.PrevTrecho.Values);

                if (sb != null)
                {
                    double somaDist = 0.0;
                    foreach (var dist in arvore.Dists.Values)
                        somaDist += dist;
                    int redundantes = trechos.Count - trechosNaArvore.Count;
                    sb.AppendLine($"Circuito {circuito.NumeroCircuito}: shortest-path tree com {prevs.Count} nós, {trechosNaArvore.Count}/{trechos.Count} trechos na árvore ({redundantes} redundante(s)), Σ dist = {somaDist:F2} ft");
                }

                // Iluminação: existe um retorno FR cujo SwitchId também aparece num FN, e nenhum FA
                var switchIdsComFn = new HashSet<string>(circuito.Modulos
                    .Where(m => m.Tipo == TipoFiacao.FN && !string.IsNullOrEmpty(m.SwitchId))
                    .Select(m => m.SwitchId));
                // Example: an FR module and an FN module that both have SwitchId "S1" make the
                // circuit lighting, but a single FA module anywhere in the circuit turns the flag
                // off. Lighting and non-lighting circuits follow different counting branches
                // below.
                bool circuitoIluminacao = circuito.Modulos.Exists(m => m.Tipo == TipoFiacao.FR && !string.IsNullOrEmpty(m.SwitchId) && switchIdsComFn.Contains(m.SwitchId));
                if (circuito.Modulos.Exists(m => m.Tipo == TipoFiacao.FA))
                    circuitoIluminacao = false;

                // Per run, the number of return conductors keyed by switch id. The path tracing
                // below fills it, and it is read when the run's tags are built.
                var trechosPorCircuito = new Dictionary<int, Dictionary<string, int>>();
                var trechosQuartoFio = new HashSet<int>();      // trechos entre interruptores fora do caminho QDC → primário
                var trechosComRetorno = new HashSet<int>();     // trechos percorridos por algum interruptor
                var trechosAtePrimario = new HashSet<int>();    // caminho QDC → interruptor primário
                var trechosAposSwitchSimples = new HashSet<int>(); // ramos do interruptor simples até as luminárias

                if (circuitoIluminacao)
                {
                    // Agrupa MODULOS por SwitchId
                    var modulosPorSwitchId = new Dictionary<string, (List<ModuloEletrico> fr, List<ModuloEletrico> fn)>();
                    // Modules with no SwitchId are left out of the grouping, and so are switch-id
                    // modules that are neither FR nor FN.
                    foreach (var mod in circuito.Modulos)
                    {
                        if (!string.IsNullOrEmpty(mod.SwitchId))
                        {
                            if (!modulosPorSwitchId.ContainsKey(mod.SwitchId))
                                modulosPorSwitchId[mod.SwitchId] = (new List<ModuloEletrico>(), new List<ModuloEletrico>());
                            
                            if (mod.Tipo == TipoFiacao.FR)
                                modulosPorSwitchId[mod.SwitchId].fr.Add(mod);
                            else if (mod.Tipo == TipoFiacao.FN)
                                modulosPorSwitchId[mod.SwitchId].fn.Add(mod);
                        }
                    }
                    
                    foreach (var kvp in modulosPorSwitchId)
                    {
                        string swId = kvp.Key;
                        var fr = kvp.Value.fr;
                        var fn = kvp.Value.fn;
                        
                        if (fr.Count == 0 || fn.Count == 0) continue; // nada a processar
                        
                        // Accepted groups are exactly one simple switch, exactly two parallel
                        // switches, or two parallel switches plus at least one intermediate.
                        // Example: 1S/1P/0I matches none of these and is skipped, so none of its
                        // runs get returns from this block.
                        int simpleCount = fr.FindAll(m => m.Chaveamento == TipoChaveamento.Simples).Count;
                        int paraleloCount = fr.FindAll(m => m.Chaveamento == TipoChaveamento.Paralelo).Count;
                        int intermediarioCount = fr.FindAll(m => m.Chaveamento == TipoChaveamento.Intermediario).Count;
                        
                        // Padrão S/P/I válido
                        bool isSimplePadrao = (simpleCount == 1 && paraleloCount == 0 && intermediarioCount == 0);
                        bool isParallelPadrao = (paraleloCount == 2 && simpleCount == 0 && intermediarioCount == 0);
                        bool isParallelIntPadrao = (paraleloCount == 2 && intermediarioCount >= 1 && simpleCount == 0);
                        
                        if (!isSimplePadrao && !isParallelPadrao && !isParallelIntPadrao)
                        {
                            if (sb != null) sb.AppendLine($"  SwitchId '{swId}': grupo ignorado (combinação inválida: {simpleCount}S/{paraleloCount}P/{intermediarioCount}I)");
                            continue;
                        }
                        
                        // SIMPLES: fase até o interruptor, um retorno por trecho até as luminárias
                        if (isSimplePadrao)
                        {
                            // For each simple switch, the panel-to-switch path is marked as
                            // leading to the primary. The runs on the paths from the switch to
                            // each fixture are then unioned and get one return each. Because this
                            // is a union, a run shared by the paths to three fixtures still gets
                            // 1, not 3.
                            foreach (var mod in fr)
                            {
                                // Modules whose node is not reachable from the panel resolve to
                                // InvalidElementId and are skipped.
                                var elId = GetOsOuPai(mod, prevs);
                                if (elId == ElementId.InvalidElementId) continue;
                                
                                foreach (var trIdx in EncontrarTrechosNoCaminho(circuito.QdcId, elId, adjacencia, trechosDistanciaPes, cache))
                                {
                                    trechosComRetorno.Add(trIdx);
                                    trechosAtePrimario.Add(trIdx);
                                }
                                
                                var trechosRetorno = new HashSet<int>();
                                foreach (var retorno in fn)
                                {
                                    var rId = GetOsOuPai(retorno, prevs);
                                    if (rId == ElementId.InvalidElementId) continue;
                                    
                                    foreach (var trIdx in EncontrarTrechosNoCaminho(elId, rId, adjacencia, trechosDistanciaPes, cache))
                                        trechosRetorno.Add(trIdx);
                                }
                                
                                foreach (var trIdx in trechosRetorno)
                                {
                                    if (!trechosPorCircuito.ContainsKey(trIdx))
                                        trechosPorCircuito[trIdx] = new Dictionary<string, int>();
                                    if (!trechosPorCircuito[trIdx].ContainsKey(swId))
                                        trechosPorCircuito[trIdx][swId] = 0;
                                    trechosPorCircuito[trIdx][swId] += 1;
                                    trechosComRetorno.Add(trIdx);
                                    trechosAposSwitchSimples.Add(trIdx);
                                }
                            }
                            // Simple groups end here; the rest of the loop body handles parallel
                            // groups.
                            continue;
                        }

                        // PARALELO (com ou sem intermediários): primário → intermediários → último paralelo
                        var nosSwitches = fr.Select(m => GetOsOuPai(m, prevs)).Where(id => id != ElementId.InvalidElementId).ToList();
                        var nosRetornos = fn.Select(m => GetOsOuPai(m, prevs)).Where(id => id != ElementId.InvalidElementId).ToList();
                        if (nosRetornos.Count == 0 || nosSwitches.Count < 2) continue;

                        var primeiroRetorno = nosRetornos[0];
                        // The primary is whichever of the group's switches is in the caller's set.
                        // A marked intermediate cannot start the chain, so that group is skipped.
                        var modPrimario = fr.FirstOrDefault(m => interruptoresPrimarios != null && interruptoresPrimarios.Contains(m.Elemento.Id));
                        if (modPrimario != null && modPrimario.Chaveamento == TipoChaveamento.Intermediario)
                        {
                            if (sb != null) sb.AppendLine($"  SwitchId '{swId}': grupo ignorado (primário é intermediário)");
                            continue;
                        }

                        // Sem primário marcado: o interruptor mais distante da primeira luminária
                        var noPrimario = modPrimario != null
                            ? GetOsOuPai(modPrimario, prevs)
                            : nosSwitches.OrderByDescending(id => DistanciaEntre(id, primeiroRetorno, adjacencia, trechosDistanciaPes, cache)).First();

                        // When no primary is marked, the switch node with the longest path to the
                        // first fixture node is used; a switch with no path there scores
                        // double.MaxValue and wins. The last switch is the first parallel module
                        // at a node other than the primary's. Without one, the group is skipped.
                        var modUltimo = fr.FirstOrDefault(m => m.Chaveamento == TipoChaveamento.Paralelo && GetOsOuPai(m, prevs) != noPrimario);
                        if (modUltimo == null) continue;
                        var noUltimo = GetOsOuPai(modUltimo, prevs);
                        if (noUltimo == ElementId.InvalidElementId) continue;

                        // Runs from the panel to the primary carry the feed to the switch chain.
                        // They are kept so that travellers sharing them are not flagged as
                        // fourth-wire-only.
                        var trechosPrim = EncontrarTrechosNoCaminho(circuito.QdcId, noPrimario, adjacencia, trechosDistanciaPes, cache);
                        foreach (var trIdx in trechosPrim)
                        {
                            trechosComRetorno.Add(trIdx);
                            trechosAtePrimario.Add(trIdx);
                        }

                        // The chain is ordered as primary, then intermediates sorted by path
                        // length from the primary, then the last parallel. Example: primary at A,
                        // intermediates at C (35 ft) and B (20 ft), last at D gives A, B, C, D.
                        // The runs on A→B, B→C and C→D each get two returns, and a run lying on
                        // two of these legs gets four.
                        var sequencia = new List<ElementId> { noPrimario };
                        var intermediarios = nosSwitches
                            .Where(id => id != noPrimario && id != noUltimo)
                            .OrderBy(id => DistanciaEntre(noPrimario, id, adjacencia, trechosDistanciaPes, cache))
                            .ToList();
                        sequencia.AddRange(intermediarios);
                        sequencia.Add(noUltimo);

                        // Dois retornos (travessias) entre interruptores consecutivos
                        for (int s = 0; s < sequencia.Count - 1; s++)
                        {
                            foreach (var trIdx in EncontrarTrechosNoCaminho(sequencia[s], sequencia[s + 1], adjacencia, trechosDistanciaPes, cache))
                            {
                                if (!trechosPorCircuito.ContainsKey(trIdx))
                                    trechosPorCircuito[trIdx] = new Dictionary<string, int>();
                                if (!trechosPorCircuito[trIdx].ContainsKey(swId))
                                    trechosPorCircuito[trIdx][swId] = 0;
                                trechosPorCircuito[trIdx][swId] += 2;
                                trechosComRetorno.Add(trIdx);
                                if (!trechosPrim.Contains(trIdx))
                                    trechosQuartoFio.Add(trIdx);
                            }
                        }

                        // Um retorno do último paralelo até as luminárias
                        var trechosLuminarias = new HashSet<int>();
                        foreach (var rId in nosRetornos)
                        {
                            foreach (var trIdx in EncontrarTrechosNoCaminho(noUltimo, rId, adjacencia, trechosDistanciaPes, cache))
                                trechosLuminarias.Add(trIdx);
                        }

                        foreach (var trIdx in trechosLuminarias)
                        {
                            if (!trechosPorCircuito.ContainsKey(trIdx))
                                trechosPorCircuito[trIdx] = new Dictionary<string, int>();
                            if (!trechosPorCircuito[trIdx].ContainsKey(swId))
                                trechosPorCircuito[trIdx][swId] = 0;
                            trechosPorCircuito[trIdx][swId] += 1;
                            trechosComRetorno.Add(trIdx);
                        }
                    }

                    if (sb != null)
                    {
                        sb.AppendLine($"  Circuito iluminação: {modulosPorSwitchId.Count} grupo(s) SwitchId, retornos em {trechosPorCircuito.Count} trecho(s)");
                        foreach (var item in trechosPorCircuito.SelectMany(kv => kv.Value.Select(x => new { Trecho = kv.Key, Chave = x.Key, Retornos = x.Value })))
                            sb.AppendLine($"    Trecho {item.Trecho} chave={item.Chave}: {item.Retornos} retorno(s)");
                    }
                }

                // Second pass for this circuit: every run in its tree gets wire entries based on
                // the nodes it feeds. Runs without endpoints, or not used by the tree, are
                // skipped.
                for (int iTrecho = 0; iTrecho < trechos.Count; iTrecho++)
                {
                    var trechoElements = trechosNos[iTrecho];
                    if (trechoElements.Count == 0) continue;
                    
                    if (!trechosNaArvore.Contains(iTrecho))
                    {
                        if (sb != null) sb.AppendLine($"  Trecho {iTrecho} circ={circuito.NumeroCircuito}: fora da árvore Dijkstra (loop redundante), sem cabos.");
                        continue;
                    }

                    // A run whose downstream node cannot be settled by ObterNoJusanteDoTrecho gets
                    // nothing for this circuit.
                    var noJusante = ObterNoJusanteDoTrecho(trechoElements, iTrecho, prevs, circuito);
                    if (noJusante == ElementId.InvalidElementId) continue;

                    // Nó de montante: pai do nó de jusante na árvore, o QDC, ou o nó mais próximo do QDC
                    var noMontante = ElementId.InvalidElementId;
                    // The upstream node is tried in order. First comes the downstream node's tree
                    // parent if it is an endpoint of this run, then the panel if it is an
                    // endpoint, then the endpoint nearest the panel in plan other than the
                    // downstream node. Endpoints with no point location are measured from the
                    // origin. It stays invalid for a one-ended run.
                    if (prevs.TryGetValue(noJusante, out var paiJusante) && trechoElements.Any(e => e.Id == paiJusante))
                        noMontante = paiJusante;

                    if (noMontante == ElementId.InvalidElementId && trechoElements.Any(e => e.Id == circuito.QdcId))
                        noMontante = circuito.QdcId;

                    if (noMontante == ElementId.InvalidElementId)
                    {
                        noMontante = trechoElements
                            .Where(e => e.Id != noJusante)
                            .OrderBy(e => CalcularDistancia2D(((e.Location as LocationPoint)?.Point) ?? XYZ.Zero, circuito.PosicaoQDC))
                            .Select(e => e.Id)
                            .FirstOrDefault() ?? ElementId.InvalidElementId;
                    }

                    // Nós a jusante do trecho (subárvore alimentada por ele)
                    var nosJusante = new HashSet<ElementId>();
                    // Seeds are run endpoints whose tree parent is the upstream node, falling back
                    // to the downstream node. The breadth-first walk then adds only neighbours
                    // whose tree parent is the current node, so it follows the subtree fed through
                    // this run. Example: run A–B with A upstream, where B feeds C and D through
                    // other runs, gives {B, C, D} plus anything below them.
                    var fila = new Queue<ElementId>();
                    foreach (var el in trechoElements)
                    {
                        if (prevs.TryGetValue(el.Id, out var paiEl) && paiEl == noMontante)
                        {
                            nosJusante.Add(el.Id);
                            fila.Enqueue(el.Id);
                        }
                    }
                    if (nosJusante.Count == 0)
                    {
                        nosJusante.Add(noJusante);
                        fila.Enqueue(noJusante);
                    }

                    while (fila.Count > 0)
                    {
                        var atual = fila.Dequeue();
                        if (!adjacencia.ContainsKey(atual)) continue;
                        foreach (var (vizinho, _) in adjacencia[atual])
                        {
                            if (!nosJusante.Contains(vizinho) &&
                                prevs.TryGetValue(vizinho, out var paiVizinho) &&
                                paiVizinho == atual &&
                                vizinho != noMontante)
                            {
                                nosJusante.Add(vizinho);
                                fila.Enqueue(vizinho);
                            }
                        }
                    }

                    if (circuitoIluminacao)
                    {
                        // Downstream flags: an FR with a SwitchId anywhere below means phase may
                        // have to reach that switch, and any FN below means this run carries
                        // neutral and ground.
                        bool temRetornoSwitch = false;
                        bool temFnJusante = false;
                        foreach (var id in nosJusante)
                        {
                            if (!elementosPorChaveId.TryGetValue(id, out var mods)) continue;
                            foreach (var mod in mods)
                            {
                                if (mod.Tipo == TipoFiacao.FR && !string.IsNullOrEmpty(mod.SwitchId))
                                    temRetornoSwitch = true;
                                if (mod.Tipo == TipoFiacao.FN)
                                    temFnJusante = true;
                            }
                        }

                        var retornosTrecho = trechosPorCircuito.ContainsKey(iTrecho) ? trechosPorCircuito[iTrecho] : null;
                        // apenasQuartoFio marks runs that carry travellers between switches but
                        // are not on the panel-to-primary path; those runs get no phase.
                        bool apenasQuartoFio = trechosQuartoFio.Contains(iTrecho) && !trechosAtePrimario.Contains(iTrecho);
                        bool temRetornoNoTrecho = trechosComRetorno.Contains(iTrecho);
                        bool montanteEhLuminaria = elementosPorChaveId.TryGetValue(noMontante, out var modsMontante) && modsMontante.Exists(m => m.Tipo == TipoFiacao.FN);
                        bool jusanteEhLuminaria = elementosPorChaveId.TryGetValue(noJusante, out var modsJusante) && modsJusante.Exists(m => m.Tipo == TipoFiacao.FN);
                        // A run between two fixtures with no switch below it counts as a
                        // fixture-to-fixture link. It gets no phase and, through the fallback
                        // below, at least one return.
                        bool luminariaParaLuminaria = montanteEhLuminaria && jusanteEhLuminaria && !temRetornoSwitch;

                        // Only switch ids present on both fixture ends count. A positive existing
                        // count is kept, and a missing or zero count becomes 1. retornosTrecho is
                        // re-read because the run's dictionary may have just been created.
                        if (luminariaParaLuminaria)
                        {
                            // Luminária → luminária do mesmo interruptor: garante ao menos um retorno
                            var switchIdsMontante = new HashSet<string>(modsMontante
                                .Where(m => m.Tipo == TipoFiacao.FN && !string.IsNullOrEmpty(m.SwitchId))
                                .Select(m => m.SwitchId));
                            foreach (var swId in modsJusante
                                .Where(m => m.Tipo == TipoFiacao.FN && !string.IsNullOrEmpty(m.SwitchId))
                                .Select(m => m.SwitchId))
                            {
                                if (!switchIdsMontante.Contains(swId)) continue;
                                if (!trechosPorCircuito.ContainsKey(iTrecho))
                                    trechosPorCircuito[iTrecho] = new Dictionary<string, int>();
                                if (!trechosPorCircuito[iTrecho].ContainsKey(swId) || trechosPorCircuito[iTrecho][swId] == 0)
                                {
                                    trechosPorCircuito[iTrecho][swId] = 1;
                                    trechosComRetorno.Add(iTrecho);
                                    if (sb != null) sb.AppendLine($"  Trecho {iTrecho}: fallback lum→lum mesmo SwitchId='{swId}', +1R");
                                }
                            }
                            retornosTrecho = trechosPorCircuito.ContainsKey(iTrecho) ? trechosPorCircuito[iTrecho] : null;
                        }

                        // Phase goes down a run if fixtures lie below it, or if a switch lies
                        // below and the run carries returns. Phase is then suppressed on
                        // traveller-only, fixture-to-fixture and after-simple-switch runs.
                        // Example: the run from the panel to a simple switch whose fixtures are
                        // not below it gets the circuit's phases and no neutral or ground. The run
                        // from that switch to a fixture gets neutral and ground, no phase, plus
                        // one return entry.
                        bool levaFase = temFnJusante || (temRetornoSwitch && temRetornoNoTrecho);
                        bool aposSwitchSimples = trechosAposSwitchSimples.Contains(iTrecho) && !trechosAtePrimario.Contains(iTrecho);

                        int nFases = !apenasQuartoFio && !luminariaParaLuminaria && !aposSwitchSimples && levaFase ? circuito.NumeroFases : 0;
                        int nNeutros = temFnJusante ? circuito.NumeroNeutros : 0;
                        int nTerras = temFnJusante ? circuito.NumeroTerras : 0;

                        // In lighting circuits the base entry never carries returns; returns go
                        // into separate switch entries so each switch gets its own tag.
                        if (nFases > 0 || nNeutros > 0 || nTerras > 0)
                        {
                            var infoBase = new TagFiosInfo
                            {
                                qdcId = circuito.QdcId,
                                numeroCircuito = circuito.NumeroCircuito,
                                numeroFases = nFases,
                                numeroNeutros = nNeutros,
                                numeroTerras = nTerras,
                                numeroRetornos = 0
                            };
                            trechosToFios[iTrecho].Add(infoBase);
                            if (sb != null) sb.AppendLine($"  Trecho {iTrecho} circ={circuito.NumeroCircuito}: F={nFases} N={nNeutros} T={nTerras} R=0 (iluminação base, lum→lum={luminariaParaLuminaria}, apósSwSimples={aposSwitchSimples})");
                        }

                        if (retornosTrecho != null && retornosTrecho.Count > 0)
                        {
                            // One entry is made per switch id with a positive count, sorted by id.
                            // Its number is the circuit number followed by the switch id, e.g. "3"
                            // and "a" give "3a". ResolverDadosCircuito later maps that back to
                            // circuit "3" by prefix.
                            foreach (var switchEntry in retornosTrecho.OrderBy(k => k.Key))
                            {
                                if (switchEntry.Value <= 0) continue;
                                var infoSwitch = new TagFiosInfo
                                {
                                    qdcId = circuito.QdcId,
                                    numeroCircuito = circuito.NumeroCircuito + switchEntry.Key,
                                    numeroFases = 0,
                                    numeroNeutros = 0,
                                    numeroTerras = 0,
                                    numeroRetornos = switchEntry.Value,
                                    isSwitch = true,
                                    switchId = switchEntry.Key
                                };
                                trechosToFios[iTrecho].Add(infoSwitch);
                                if (sb != null) sb.AppendLine($"  Trecho {iTrecho} circ={infoSwitch.numeroCircuito}: R={switchEntry.Value} (iluminação switch '{switchEntry.Key}')");
                            }
                        }
                    }
                    else
                    {
                        // Each module is counted once even if several downstream keys point to it.
                        // FNT, FA and FN only raise flags. FR modules are grouped by switch id, or
                        // counted as plain returns when they have none. Other types are ignored.
                        var modulosProcessados = new HashSet<ElementId>();
                        bool temFnt = false;
                        bool temFn = false;
                        bool temFa = false;
                        int retornosSemSwitchId = 0;
                        var frPorSwitchId = new Dictionary<string, List<ModuloEletrico>>();
                        var switchIdsFn = new HashSet<string>();

                        foreach (var id in nosJusante)
                        {
                            if (!elementosPorChaveId.TryGetValue(id, out var mods)) continue;
                            foreach (var mod in mods)
                            {
                                if (!modulosProcessados.Add(mod.Modulo.Id))
                                    continue;

                                switch (mod.Tipo)
                                {
                                    case TipoFiacao.FNT:
                                        temFnt = true;
                                        continue;
                                    case TipoFiacao.FA:
                                        temFa = true;
                                        continue;
                                    case TipoFiacao.FN:
                                        temFn = true;
                                        if (!string.IsNullOrEmpty(mod.SwitchId))
                                            switchIdsFn.Add(mod.SwitchId);
                                        continue;
                                    case TipoFiacao.FR:
                                        break;
                                    default:
                                        continue;
                                }

                                if (!string.IsNullOrEmpty(mod.SwitchId))
                                {
                                    if (!frPorSwitchId.ContainsKey(mod.SwitchId))
                                        frPorSwitchId[mod.SwitchId] = new List<ModuloEletrico>();
                                    frPorSwitchId[mod.SwitchId].Add(mod);
                                }
                                else
                                {
                                    retornosSemSwitchId++;
                                }
                            }
                        }

                        // Interruptores a jusante cujas luminárias não estão a jusante
                        var fiosSwitch = new List<TagFiosInfo>();
                        // Only switch groups whose fixtures exist in the circuit, with none of
                        // them below this run, get an entry. A simple switch without two parallels
                        // gives phases plus 1 return. With exactly two parallels: both below gives
                        // phases plus 1; one below gives phases plus 2 if it is the marked
                        // primary, otherwise 3 returns and no phase. With no parallel below but
                        // intermediates below, the entry is 4 returns.
                        foreach (var kvp in frPorSwitchId)
                        {
                            string swId = kvp.Key;
                            var modsFr = kvp.Value;
                            if (switchIdsFn.Contains(swId) || !circuito.Modulos.Exists(m => m.Tipo == TipoFiacao.FN && m.SwitchId == swId))
                                continue;

                            int paralelosTotal = 0;
                            bool temSimples = false;
                            foreach (var m in circuito.Modulos)
                            {
                                if (m.Tipo == TipoFiacao.FR && m.SwitchId == swId)
                                {
                                    if (m.Chaveamento == TipoChaveamento.Paralelo)
                                        paralelosTotal++;
                                    else if (m.Chaveamento == TipoChaveamento.Simples)
                                        temSimples = true;
                                }
                            }

                            bool ehParalelo = paralelosTotal == 2;
                            int intermediariosTotal = 0;
                            foreach (var m in circuito.Modulos)
                            {
                                if (m.Tipo == TipoFiacao.FR && m.SwitchId == swId && m.Chaveamento == TipoChaveamento.Intermediario)
                                    intermediariosTotal++;
                            }
                            bool ehParaleloInt = ehParalelo && intermediariosTotal >= 1;

                            if (temSimples && !ehParalelo)
                            {
                                fiosSwitch.Add(NovoFioSwitch(circuito, swId, circuito.NumeroFases, 1));
                            }
                            else if (ehParalelo)
                            {
                                int paralelosJusante = modsFr.FindAll(m => m.Chaveamento == TipoChaveamento.Paralelo).Count;
                                int intermediariosJusante = ehParaleloInt ? modsFr.FindAll(m => m.Chaveamento == TipoChaveamento.Intermediario).Count : 0;

                                if (paralelosJusante >= 2)
                                {
                                    fiosSwitch.Add(NovoFioSwitch(circuito, swId, circuito.NumeroFases, 1));
                                }
                                else if (paralelosJusante == 1)
                                {
                                    bool primarioJusante = interruptoresPrimarios != null &&
                                        modsFr.Exists(m => m.Chaveamento == TipoChaveamento.Paralelo && interruptoresPrimarios.Contains(m.Elemento.Id));
                                    if (primarioJusante)
                                        fiosSwitch.Add(NovoFioSwitch(circuito, swId, circuito.NumeroFases, 2));
                                    else
                                        fiosSwitch.Add(NovoFioSwitch(circuito, swId, 0, 3));
                                }
                                else if (ehParaleloInt && intermediariosJusante > 0)
                                {
                                    fiosSwitch.Add(NovoFioSwitch(circuito, swId, 0, 4));
                                }
                            }
                        }

                        // The base entry carries the circuit's full phase, neutral and ground
                        // counts when any FNT, FN or FA module is below. Returns without a switch
                        // id are added only when an FNT or FN is below.
                        bool temBase = temFnt || temFn || temFa;
                        bool temSwitch = fiosSwitch.Count > 0;
                        if (temBase || temSwitch)
                        {
                            if (temBase)
                            {
                                var infoBase = new TagFiosInfo
                                {
                                    qdcId = circuito.QdcId,
                                    numeroCircuito = circuito.NumeroCircuito,
                                    numeroFases = circuito.NumeroFases,
                                    numeroNeutros = circuito.NumeroNeutros,
                                    numeroTerras = circuito.NumeroTerras,
                                    numeroRetornos = temFnt || temFn ? retornosSemSwitchId : 0
                                };
                                trechosToFios[iTrecho].Add(infoBase);
                                if (sb != null)
                                    sb.AppendLine($"  Trecho {iTrecho} circ={circuito.NumeroCircuito}: F={infoBase.numeroFases} N={infoBase.numeroNeutros} T={infoBase.numeroTerras} R={infoBase.numeroRetornos} (base, downstream={nosJusante.Count})");
                            }

                            foreach (var infoSwitch in fiosSwitch)
                            {
                                trechosToFios[iTrecho].Add(infoSwitch);
                                if (sb != null)
                                    sb.AppendLine($"  Trecho {iTrecho} circ={infoSwitch.numeroCircuito}: F={infoSwitch.numeroFases} N={infoSwitch.numeroNeutros} T={infoSwitch.numeroTerras} R={infoSwitch.numeroRetornos} (switch, downstream={nosJusante.Count})");
                            }
                        }
                    }
                }
            }

            int criadas = 0;

            // Zerar contadores de todos os conduítes antes de aplicar os novos valores
            int zerados = ZerarParametrosFiacao(todosConduits);
            if (sb != null)
                sb.AppendLine($"Parâmetros de fiação zerados em {zerados} conduítes");

            // Índice (QDC, NumeroCircuito) → DadosCircuito para resolver bitola/fase
            var circuitosIndex = new Dictionary<(ElementId, string), DadosCircuito>();
            // Circuits with no number are left out. On a duplicate panel and number, the first
            // circuit wins.
            foreach (var circ in circuitos)
            {
                if (string.IsNullOrEmpty(circ.NumeroCircuito)) continue;
                var key = (circ.QdcId, circ.NumeroCircuito);
                if (!circuitosIndex.ContainsKey(key))
                    circuitosIndex[key] = circ;
            }

            // Aplicar fiação e criar as tags em cada trecho
            for (int iTrecho = 0; iTrecho < trechos.Count; iTrecho++)
            {
                var fiosTrecho = trechosToFios[iTrecho];
                if (fiosTrecho.Count == 0) continue;

                // Grounds are collapsed before the parameters, log and tags are produced, so all
                // three show the same counts.
                if (umTerraPorTrecho)
                    AtribuirUmSoTerraPorTrecho(fiosTrecho, circuitosIndex);

                AplicarFiacaoBitola(trechos[iTrecho], fiosTrecho, circuitosIndex, sb, iTrecho, errosFiacao, errosFiacaoSet);
                var logTrecho = MontarFiacaoLogTrecho(trechos[iTrecho], fiosTrecho, circuitosIndex);
                if (logTrecho != null)
                    logTrechos.Add(logTrecho);

                // A run with no usable curve still has its parameters and log written, but gets no
                // tags.
                var curve = GetReferenceCurve(trechos[iTrecho], out _);
                if (curve == null) continue;

                // Tags are placed around the curve's normalized midpoint. The direction is the
                // start-to-end chord flattened to plan, and a vertical conduit with no plan
                // direction falls back to the X axis. perpH holds that flattened unit direction
                // and perp its left-hand normal.
                var mid = curve.Evaluate(0.5, true);
                var dir = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                var dirH = new XYZ(dir.X, dir.Y, 0);
                var perpH = dirH.GetLength() < 0.001 ? new XYZ(1, 0, 0) : dirH.Normalize();
                var perp = new XYZ(-perpH.Y, perpH.X, 0);
                
                // Ângulo do eletroduto, mantido na faixa de leitura (evita texto de cabeça para baixo)
                var angleRad = Math.Atan2(perpH.Y, perpH.X);
                // The angle is folded into [-90°, 90°] so text does not read upside down; a
                // conduit heading 135° gets -45°. Angles within 0.175 rad of ±90° are then pushed
                // to the positive side, so -88° becomes 92° and both directions of a vertical run
                // read the same way.
                if (angleRad > Math.PI / 2.0)
                    angleRad -= Math.PI;
                else if (angleRad < -Math.PI / 2.0)
                    angleRad += Math.PI;

                // Próximo da vertical: força sempre o mesmo sentido de leitura
                if (Math.Abs(Math.Abs(angleRad) - (Math.PI / 2.0)) < 0.175 && angleRad < 0)
                    angleRad += Math.PI;

                // AlinhadoEletroduto rotates tags along the conduit. LinhaDeChamada lays them out
                // horizontally beside the conduit with a leader. Any other mode spreads them along
                // the conduit without rotation.
                var asBuilt = tagMode == FenbeLio.UI.TagOrganizationMode.AlinhadoEletroduto;
                var lineCall = tagMode == FenbeLio.UI.TagOrganizationMode.LinhaDeChamada;

                // Direction and normal are rebuilt from the folded angle so layout and rotation
                // agree with the readable orientation.
                var dirRef = new XYZ(Math.Cos(angleRad), Math.Sin(angleRad), 0);
                perp = new XYZ(-dirRef.Y, dirRef.X, 0);

                int numA = fiosTrecho.Count;
                XYZ lineCallDir = null!;

                if (lineCall)
                {
                    // The leader side is chosen so the normal points toward +X, or toward +Y when
                    // it is nearly vertical. Example: a conduit along X has normal (0,1), which is
                    // kept. A conduit along Y gives (-1,0), which is flipped to (1,0).
                    lineCallDir = perp;
                    if (Math.Abs(lineCallDir.X) > 0.001)
                    {
                        if (lineCallDir.X < 0) lineCallDir = new XYZ(-lineCallDir.X, -lineCallDir.Y, 0);
                    }
                    else
                    {
                        if (lineCallDir.Y < 0) lineCallDir = new XYZ(-lineCallDir.X, -lineCallDir.Y, 0);
                    }
                }

                // Every tag is first created at the conduit midpoint on the plan Z and is moved
                // only after it has been measured. A failed creation leaves a null slot.
                var eixoOrigin = new XYZ(mid.X, mid.Y, planZ);
                var tagInstances = new FamilyInstance[numA];
                for (int i = 0; i < numA; i++)
                {
                    var info = fiosTrecho[i];

                    double bitolaFase = double.NaN;
                    double bitolaTerra = double.NaN;
                    // Switch entries keep NaN gauges and so show no gauge text. Other entries look
                    // up their circuit and derive phase and ground gauges.
                    if (!info.isSwitch && !string.IsNullOrEmpty(info.numeroCircuito))
                    {
                        var circInfo = ResolverDadosCircuito(info, circuitosIndex);
                        if (circInfo != null)
                            ResolverBitolas(circInfo.SecaoCondutor, out bitolaFase, out bitolaTerra);
                    }

                    string rotulo = info.isSwitch ? (info.switchId ?? string.Empty) : info.numeroCircuito;

                    if (TryCreateGenericAnnotationWithFios(
                        doc,
                        view,
                        symbol,
                        eixoOrigin,
                        rotulo,
                        info.numeroFases,
                        info.numeroNeutros,
                        info.numeroTerras,
                        info.numeroRetornos,
                        bitolaFase,
                        bitolaTerra,
                        mostrarSecao25,
                        asBuilt,
                        out var erro,
                        out var created))
                    {
                        criadas++;
                        tagInstances[i] = created;
                        if (sb != null)
                            sb.AppendLine($"Trecho {iTrecho}: OK circ={info.numeroCircuito} F={info.numeroFases} N={info.numeroNeutros} T={info.numeroTerras} R={info.numeroRetornos}");
                    }
                    else if (sb != null)
                    {
                        sb.AppendLine($"Trecho {iTrecho}: FALHA circ={info.numeroCircuito} | {erro}");
                    }
                }

                // Regeneration makes the new instances' bounding boxes reflect the parameter
                // values just set, and the widths below are read from those boxes.
                doc.Regenerate();

                // Widths and left offsets come from each tag's view bounding box along X, while
                // the tag is still unrotated at the midpoint. offsetsPaddle is how far the left
                // edge sits from the insertion point; a 0.30 ft tag centred on it gives -0.15.
                var widths = new double[numA];
                var offsetsPaddle = new double[numA]; // distância do eixo para o início visual (esquerda) da família

                for (int i = 0; i < numA; i++)
                {
                    if (tagInstances[i] == null)
                    {
                        widths[i] = asBuiltElbow; // larg. padrão se falhou
                        offsetsPaddle[i] = -asBuiltElbow * 0.5; // supõe centrado visualmente
                        continue;
                    }

                    var bb = tagInstances[i].get_BoundingBox(view);
                    if (bb != null)
                    {
                        widths[i] = bb.Max.X - bb.Min.X;
                        offsetsPaddle[i] = bb.Min.X - eixoOrigin.X;
                    }
                    else
                    {
                        widths[i] = asBuiltElbow;
                        offsetsPaddle[i] = -asBuiltElbow * 0.5;
                    }

                    // Sanitizar larguras desprezíveis
                    if (widths[i] < 0.000001) widths[i] = asBuiltElbow;

                    // Tags só com fase ficam mais compactas
                    var currInfo = fiosTrecho[i];
                    // Phase-only tags are packed tighter by tagLeaderOffsetX, e.g. 0.30 becomes
                    // 0.25, unless that would leave no positive width.
                    if (currInfo.numeroFases > 0 && currInfo.numeroNeutros == 0 && currInfo.numeroRetornos == 0 && currInfo.numeroTerras == 0)
                    {
                        double reduction = widths[i] - tagLeaderOffsetX;
                        if (reduction > 0.000001)
                        {
                            widths[i] = reduction;
                        }
                    }
                }

                // Posição local de cada tag ao longo da linha de distribuição
                var leftXs = new double[numA];
                // Left edges are laid out end to end. Example: widths 0.30, 0.25 and 0.40 with no
                // gap give left edges 0, 0.30 and 0.55, and a total of 0.95. Subtracting each
                // offset turns a left edge into an insertion position, so a centred 0.25 tag at
                // 0.30 with offset -0.125 lands at 0.425.
                double running = 0.0;
                for (int i = 0; i < numA; i++)
                {
                    leftXs[i] = running;
                    running += widths[i] + asBuiltAltura;
                }
                double totalWidth = running - asBuiltAltura;

                var posicoesLocais = new double[numA];
                for (int i = 0; i < numA; i++)
                    posicoesLocais[i] = leftXs[i] - offsetsPaddle[i];

                XYZ eixoDistribuicao;
                XYZ origemDistribuicao;
                // In line-call mode the row starts at a point pushed asBuiltOffset out along
                // lineCallDir and runs along world X from there, not centred. Otherwise the row
                // runs along the conduit and is centred on the midpoint; a total of 0.95 starts
                // 0.475 before it.
                if (lineCall)
                {
                    // Linha de chamada: tags lado a lado na horizontal, afastadas do eletroduto
                    eixoDistribuicao = XYZ.BasisX;
                    origemDistribuicao = new XYZ(mid.X + lineCallDir.X * asBuiltOffset, mid.Y + lineCallDir.Y * asBuiltOffset, planZ);
                }
                else
                {
                    // Alinhado: tags centradas no ponto médio, ao longo da direção do eletroduto
                    eixoDistribuicao = dirRef;
                    origemDistribuicao = new XYZ(mid.X - dirRef.X * (totalWidth * 0.5), mid.Y - dirRef.Y * (totalWidth * 0.5), planZ);
                }

                var targetPositions = new XYZ[numA];
                for (int i = 0; i < numA; i++)
                {
                    // Each tag is moved by the difference from its creation point. Rotation
                    // happens only in aligned mode, around a vertical axis through the tag's new
                    // position, so the tag turns in place.
                    targetPositions[i] = new XYZ(
                        origemDistribuicao.X + eixoDistribuicao.X * posicoesLocais[i],
                        origemDistribuicao.Y + eixoDistribuicao.Y * posicoesLocais[i],
                        planZ);

                    if (tagInstances[i] == null) continue;

                    var shift = targetPositions[i] - eixoOrigin;
                    if (shift.GetLength() > 1e-9)
                    {
                        ElementTransformUtils.MoveElement(doc, tagInstances[i].Id, shift);
                    }

                    if (asBuilt && Math.Abs(angleRad) > 0.001)
                    {
                        var rotAxis = Line.CreateBound(targetPositions[i], targetPositions[i] + XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(doc, tagInstances[i].Id, rotAxis, angleRad);
                    }
                }

                // LINHA DE CHAMADA: leader da tag mais próxima do eixo até o eletroduto
                if (lineCall && numA > 0)
                {
                    // The leader goes on whichever end tag is nearer the midpoint in plan; a tie
                    // picks the first.
                    int anchorIdx = 0;
                    if (numA > 1)
                    {
                        double dist0 = CalcularDistancia2D(targetPositions[0], mid);
                        double distL = CalcularDistancia2D(targetPositions[numA - 1], mid);
                        anchorIdx = dist0 <= distL ? 0 : numA - 1;
                    }

                    var anchorFi = tagInstances[anchorIdx];
                    var targetAnchor = targetPositions[anchorIdx];

                    if (anchorFi != null && targetAnchor != null)
                    {
                        var endAttach = new XYZ(mid.X, mid.Y, planZ);
                        // A leader is added only when the instance is an AnnotationSymbol.
                        // Regenerating first makes the added leader show up in GetLeaders, and the
                        // last leader in the list is the one adjusted. Its end sits on the conduit
                        // midpoint, and its elbow sits at the anchor tag's Y, half of elbowMargin
                        // to the left of the midpoint.
                        if (anchorFi is AnnotationSymbol ann)
                        {
                            ann.addLeader();
                            doc.Regenerate();
                            var leaders = ann.GetLeaders();
                            if (leaders != null && leaders.Count > 0)
                            {
                                var leader = leaders[leaders.Count - 1];
                                leader.End = endAttach;
                                leader.Elbow = new XYZ(endAttach.X - elbowMargin * 0.5, targetAnchor.Y, planZ);
                            }
                        }
                    }
                }
            }

            relatorioDebug = sb != null ? sb.ToString() : string.Empty;
            return criadas;
        }

        /// <summary>
        /// Builds a return entry for a switch group, with no neutral or ground. Its number joins
        /// the circuit number and the switch id so ResolverDadosCircuito can find the circuit by
        /// prefix.
        /// </summary>
        private static TagFiosInfo NovoFioSwitch(DadosCircuito circuito, string swId, int numeroFases, int numeroRetornos)
        {
            return new TagFiosInfo
            {
                qdcId = circuito.QdcId,
                numeroCircuito = circuito.NumeroCircuito + swId,
                numeroFases = numeroFases,
                numeroNeutros = 0,
                numeroTerras = 0,
                numeroRetornos = numeroRetornos,
                isSwitch = true,
                switchId = swId
            };
        }

        /// <summary>
        /// Nó de jusante do trecho: o nó cujo pai na árvore também é ponta do trecho;
        /// senão, a ponta que não é o QDC; senão, a ponta mais distante do QDC.
        /// </summary>
        private static ElementId ObterNoJusanteDoTrecho(List<Element> nosTrecho, int iTrecho, Dictionary<ElementId, ElementId> prevs, DadosCircuito circuito)
        {
            // With three endpoints, more than one node can have its parent inside the run, and the
            // first in list order wins. When the panel is an endpoint, the first other endpoint is
            // taken. InvalidElementId comes back when the list is empty or every endpoint is the
            // panel. Endpoints without a point location are measured from the origin.
            if (nosTrecho.Count == 0) return ElementId.InvalidElementId;
            if (nosTrecho.Count == 1) return nosTrecho[0].Id;

            foreach (var node in nosTrecho)
            {
                if (prevs.TryGetValue(node.Id, out var pai) && nosTrecho.Any(e => e.Id == pai))
                    return node.Id;
            }

            var semQdc = nosTrecho.Where(e => e.Id != circuito.QdcId).ToList();
            if (semQdc.Count < nosTrecho.Count)
            {
                if (semQdc.Count > 0) return semQdc[0].Id;
                return ElementId.InvalidElementId;
            }

            return nosTrecho.OrderByDescending(n => CalcularDistancia2D(((n.Location as LocationPoint)?.Point) ?? XYZ.Zero, circuito.PosicaoQDC)).First().Id;
        }

        /// <summary>
        /// Creates a view-specific instance in the given view at baseCenter and fills its
        /// parameters. Missing or read-only parameters are skipped silently, so a family lacking
        /// one still counts as created. Any exception is caught and reported as its type name and
        /// message, with false returned.
        /// </summary>
        private static bool TryCreateGenericAnnotationWithFios(
            Document doc,
            View view,
            FamilySymbol symbol,
            XYZ baseCenter,
            string numeroDoCircuito,
            int numeroFases,
            int numeroNeutros,
            int numeroTerras,
            int numeroRetornos,
            double bitolaFase,
            double bitolaTerra,
            bool mostrarSecao25,
            bool asBuilt,
            out string erro,
            out FamilyInstance instance)
        {
            erro = string.Empty;
            instance = null;

            try
            {
                var created = doc.Create.NewFamilyInstance(baseCenter, symbol, view);
                if (created == null)
                {
                    erro = "NewFamilyInstance retornou null.";
                    return false;
                }

                instance = created;

                SetParameter(created, "N_Fase", numeroFases);
                SetParameter(created, "N_Neutro", numeroNeutros);
                SetParameter(created, "N_Terra", numeroTerras);
                SetParameter(created, "N_Retorno", numeroRetornos);
                // Linha Central is set to 0 only in aligned mode; other modes keep the family's
                // value.
                if (asBuilt)
                    SetParameter(created, "Linha Central", 0);
                // The same label goes into both N_Circuito and CircuitId.
                SetParameter(created, "N_Circuito", numeroDoCircuito);
                SetParameter(created, "CircuitId", numeroDoCircuito);

                // Seções exibidas na tag; 2,5 mm² só aparece quando solicitado
                string bitFase = string.Empty;
                string bitTerra = string.Empty;
                // When phase and ground gauges match, only Bit_Fase is filled; otherwise both are.
                // 2.5 mm² is hidden unless mostrarSecao25 is set. Examples: phase 25 and ground 16
                // give "#25" and "#16". Phase and ground 2.5 with the flag off leave both empty,
                // and so does a NaN phase gauge.
                if (!double.IsNaN(bitolaFase))
                {
                    bool faseEh25 = Math.Abs(bitolaFase - 2.5) < 0.01;
                    if (!double.IsNaN(bitolaTerra) && Math.Abs(bitolaFase - bitolaTerra) < 0.01)
                    {
                        if (mostrarSecao25 || !faseEh25)
                            bitFase = FormatarBitolaTag(bitolaFase);
                    }
                    else
                    {
                        if (mostrarSecao25 || !faseEh25)
                            bitFase = FormatarBitolaTag(bitolaFase);
                        if (!double.IsNaN(bitolaTerra))
                        {
                            bool terraEh25 = Math.Abs(bitolaTerra - 2.5) < 0.01;
                            if (mostrarSecao25 || !terraEh25)
                                bitTerra = FormatarBitolaTag(bitolaTerra);
                        }
                    }
                }
                SetParameter(created, "Bit_Fase", bitFase);
                SetParameter(created, "Bit_Terra", bitTerra);

                return true;
            }
            catch (Exception ex)
            {
                erro = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        private static void SetParameter(FamilyInstance annotation, string parameterName, int value)
        {
            var p = annotation.LookupParameter(parameterName);
            if (p != null && !p.IsReadOnly)
                p.Set(value);
        }

        /// <summary>
        /// Strings go straight into text parameters. Integer parameters get the parsed value when
        /// the text is a whole number, so "12" sets 12 while "12a" changes nothing. Other storage
        /// types are ignored.
        /// </summary>
        private static void SetParameter(FamilyInstance annotation, string parameterName, string value)
        {
            var p = annotation.LookupParameter(parameterName);
            if (p == null || p.IsReadOnly)
                return;

            if (p.StorageType == StorageType.String)
                p.Set(value);
            else if (p.StorageType == StorageType.Integer && int.TryParse(value, out var intVal))
                p.Set(intVal);
        }

        /// <summary>
        /// Returns the first generic-annotation symbol matching both names, or null when none does.
        /// </summary>
        private static FamilySymbol? FindSymbol(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family != null &&
                                      s.Family.Name.Equals(AnnotationFamilyName, StringComparison.OrdinalIgnoreCase) &&
                                      s.Name.Equals(AnnotationTypeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Curva de referência: a do conduit mais longo entre os quase horizontais, com fallback para o mais longo.
        /// </summary>
        private static Curve? GetReferenceCurve(List<Conduit> conduits, out Conduit? referenceConduit)
        {
            referenceConduit = null;
            Curve? lineCurve = null;
            Conduit? lineConduit = null;
            double maxTotalLineLen = -1;

            Curve? maxCurve = null;
            Conduit? maxConduit = null;
            double maxTotalLen = -1;

            // Nearly horizontal means the unit chord has an absolute Z below 0.3. Example: a 10 ft
            // vertical drop and an 8 ft horizontal piece give the 8 ft piece. Ties keep the first
            // conduit, and with no curves at all both results are null.
            foreach (var c in conduits)
            {
                var lc = (c.Location as LocationCurve);
                var curve = lc?.Curve;
                if (curve == null) continue;

                if (curve.Length > maxTotalLen)
                {
                    maxTotalLen = curve.Length;
                    maxCurve = curve;
                    maxConduit = c;
                }

                var dir = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
                if (Math.Abs(dir.Z) < 0.3)
                {
                    if (curve.Length > maxTotalLineLen)
                    {
                        maxTotalLineLen = curve.Length;
                        lineCurve = curve;
                        lineConduit = c;
                    }
                }
            }

            referenceConduit = lineConduit ?? maxConduit;
            return lineCurve ?? maxCurve;
        }

        /// <summary>
        /// Non-plan views and plans without a level give 0. Otherwise the tag elevation is the
        /// level elevation plus the top clip plane offset. If the view range cannot be read, the
        /// bare level elevation is used.
        /// </summary>
        private static double GetViewPlanZ(Document doc, View view)
        {
            var viewPlan = view as ViewPlan;
            if (viewPlan == null)
                return 0.0;

            var level = doc.GetElement(viewPlan.GenLevel?.Id ?? ElementId.InvalidElementId) as Level;
            if (level == null)
                return 0.0;

            try
            {
                var viewRange = viewPlan.GetViewRange();
                double offset = viewRange.GetOffset(PlanViewPlane.TopClipPlane);
                return level.Elevation + offset;
            }
            catch
            {
                return level.Elevation;
            }
        }

        /// <summary>
        /// Distância 2D (ignorando eixo Z) entre dois pontos.
        /// </summary>
        private static double CalcularDistancia2D(XYZ point, XYZ axisPoint)
        {
            double dx = point.X - axisPoint.X;
            double dy = point.Y - axisPoint.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // ===================== DIJKSTRA (FIAÇÃO + TAGS) =====================

        /// <summary>
        /// Dijkstra a partir de um nó de origem, ponderado pelo comprimento dos trechos.
        /// </summary>
        private static PathResult CalcularArvoreCaminhos(
            ElementId origemId,
            Dictionary<ElementId, List<(ElementId, int)>> adjacencia,
            double[] trechosDistanciaPes)
        {
            // A SortedSet serves as the priority queue. Its comparer treats equal results as
            // duplicates, so the insertion counter in each entry keeps same-distance entries from
            // being dropped. An improved node gets a new entry instead of a decrease-key, and
            // stale entries are skipped when popped. A neighbour is updated only when the new path
            // is shorter by more than 1e-12, so a tie keeps the first parent found. The origin
            // gets an invalid parent and no PrevTrecho entry.
            var prevs = new Dictionary<ElementId, ElementId>();
            var prevTrecho = new Dictionary<ElementId, int>();
            var dists = new Dictionary<ElementId, double>();

            prevs[origemId] = ElementId.InvalidElementId;
            dists[origemId] = 0.0;

            var queue = new SortedSet<(double dist, int order, long uid, ElementId eid)>(
                Comparer<(double dist, int order, long uid, ElementId eid)>.Create((a, b) =>
                {
                    int c = a.dist.CompareTo(b.dist);
                    if (c != 0) return c;
                    c = a.order.CompareTo(b.order);
                    if (c != 0) return c;
                    return a.uid.CompareTo(b.uid);
                }));
            int order = 0;
            queue.Add((0.0, order++, origemId.Value, origemId));

            while (queue.Count > 0)
            {
                var minimo = queue.Min;
                queue.Remove(minimo);
                var (d, _, _, currId) = minimo;
                double knownDist;
                // A popped distance above the best known one marks a stale entry; a node with no
                // edges ends that branch.
                if (!dists.TryGetValue(currId, out knownDist) || d > knownDist + 1e-12) continue;
                if (!adjacencia.ContainsKey(currId)) continue;

                foreach (var (neighborId, trechoIdx) in adjacencia[currId])
                {
                    double w = trechosDistanciaPes[trechoIdx];
                    double alt = d + w;
                    if (!dists.TryGetValue(neighborId, out double nd) || alt + 1e-12 < nd)
                    {
                        dists[neighborId] = alt;
                        prevs[neighborId] = currId;
                        prevTrecho[neighborId] = trechoIdx;
                        queue.Add((alt, order++, neighborId.Value, neighborId));
                    }
                }
            }

            return new PathResult { Prevs = prevs, PrevTrecho = prevTrecho, Dists = dists };
        }

        /// <summary>
        /// Trees are cached per start node. The cache lives for one circuit, so the tree from a
        /// given switch or fixture is computed once per circuit.
        /// </summary>
        private static PathResult ObterArvoreCaminhos(
            ElementId origemId,
            Dictionary<ElementId, List<(ElementId, int)>> adjacencia,
            double[] trechosDistanciaPes,
            Dictionary<ElementId, PathResult> cache)
        {
            if (!cache.TryGetValue(origemId, out var dRes))
            {
                dRes = CalcularArvoreCaminhos(origemId, adjacencia, trechosDistanciaPes);
                cache[origemId] = dRes;
            }
            return dRes;
        }

        /// <summary>
        /// Retorna o conjunto de trechos do caminho mais curto entre o início e o fim.
        /// </summary>
        private static HashSet<int> EncontrarTrechosNoCaminho(
            ElementId startId,
            ElementId targetId,
            Dictionary<ElementId, List<(ElementId, int)>> adjacencia,
            double[] trechosDistanciaPes,
            Dictionary<ElementId, PathResult> cache)
        {
            // The path is read backward from the target through the start node's tree, collecting
            // the run used at each step. Example: start S, X reached by run 4, and target T
            // reached from X by run 7 give {4, 7}. Invalid ids, equal ends or an unreachable
            // target give an empty set.
            var trechosCaminho = new HashSet<int>();
            if (startId == ElementId.InvalidElementId || targetId == ElementId.InvalidElementId) return trechosCaminho;
            if (startId == targetId) return trechosCaminho;

            var dRes = ObterArvoreCaminhos(startId, adjacencia, trechosDistanciaPes, cache);

            if (!dRes.Prevs.ContainsKey(targetId)) return trechosCaminho;

            var curr = targetId;
            while (curr != startId)
            {
                if (dRes.PrevTrecho.TryGetValue(curr, out int trechoIdx))
                {
                    trechosCaminho.Add(trechoIdx);
                }

                if (!dRes.Prevs.TryGetValue(curr, out var prev) || prev == ElementId.InvalidElementId) break;
                curr = prev;
            }
            return trechosCaminho;
        }

        private static double DistanciaEntre(
            ElementId startId,
            ElementId targetId,
            Dictionary<ElementId, List<(ElementId, int)>> adjacencia,
            double[] trechosDistanciaPes,
            Dictionary<ElementId, PathResult> cache)
        {
            // Returns the path length in feet through the start node's tree. Equal ends give 0,
            // and an unreachable target gives double.MaxValue, which callers use when sorting.
            if (startId == targetId) return 0;
            var dRes = ObterArvoreCaminhos(startId, adjacencia, trechosDistanciaPes, cache);
            return dRes.Dists.TryGetValue(targetId, out var d) ? d : double.MaxValue;
        }

        /// <summary>
        /// Nó da árvore que representa o módulo: o elemento, o módulo ou o SuperComponent.
        /// </summary>
        private static ElementId GetOsOuPai(ModuloEletrico mod, Dictionary<ElementId, ElementId> prevs)
        {
            // Presence in prevs means the node is reached from the panel. The element is tried
            // first, then the module when it differs, then the element's SuperComponent.
            // InvalidElementId means none of them is reachable.
            if (prevs.ContainsKey(mod.Elemento.Id))
                return mod.Elemento.Id;

            if (mod.Modulo.Id != mod.Elemento.Id && prevs.ContainsKey(mod.Modulo.Id))
                return mod.Modulo.Id;

            var superComponent = mod.Elemento.SuperComponent;
            if (superComponent != null && prevs.ContainsKey(superComponent.Id))
                return superComponent.Id;

            return ElementId.InvalidElementId;
        }

        // ===================== BITOLAS =====================

        private static double NormalizarBitola(double secao)
        {
            // Snaps a section to the supported list within 0.01: 2.499 gives 2.5, and 3 gives NaN.
            foreach (var bitola in BitolasSuportadas)
            {
                if (Math.Abs(bitola - secao) < 0.01)
                    return bitola;
            }
            return double.NaN;
        }

        private static string FormatarBitolaParametro(double bitola)
        {
            // Produces the gauge prefix of the conduit parameter names, with a pt-BR comma and one
            // decimal: 2.5 gives "2,5mm²" and 10 gives "10,0mm²".
            return bitola.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + "mm²";
        }

        private static string FormatarBitolaTag(double bitola)
        {
            // Tag text drops the decimals of whole gauges: 16 gives "#16" and 2.5 gives "#2,5".
            var cultura = CultureInfo.GetCultureInfo("pt-BR");
            string texto = Math.Abs(bitola - Math.Round(bitola)) < 0.01
                ? ((int)Math.Round(bitola)).ToString(cultura)
                : bitola.ToString("0.0", cultura);
            return "#" + texto;
        }

        /// <summary>
        /// Bitola do condutor e do terra: até 16 mm² o terra acompanha o condutor,
        /// até 35 mm² é 16 mm², acima disso a menor bitola suportada ≥ metade da seção.
        /// </summary>
        private static bool ResolverBitolas(double secao, out double bitolaCondutor, out double bitolaTerra)
        {
            // Worked values: 25 gives conductor 25 and ground 16. 70 gives ground 35, 95 halves to
            // 47.5 and gets 50, and 240 gets 120. An unsupported section such as 3 gives NaN and
            // false. 300 also gives false, because its conductor is not in the list even though a
            // ground is found.
            bitolaCondutor = NormalizarBitola(secao);
            if (secao <= 16.01)
            {
                bitolaTerra = NormalizarBitola(secao);
            }
            else if (secao <= 35.01)
            {
                bitolaTerra = 16.0;
            }
            else
            {
                double metade = secao / 2.0;
                bitolaTerra = double.NaN;
                foreach (var bitola in BitolasSuportadas)
                {
                    if (bitola >= metade - 0.01)
                    {
                        bitolaTerra = bitola;
                        break;
                    }
                }
            }
            return !double.IsNaN(bitolaCondutor) && !double.IsNaN(bitolaTerra);
        }

        private static int ZerarParametrosFiacao(List<Conduit> conduits)
        {
            int zerados = 0;
            // Each conduit has up to 15 × 6 = 90 wiring parameters, and every one that exists and
            // is writable is set to 0.
            string[] sufixos = { "_Fase A", "_Fase B", "_Fase C", "_Neutro", "_Retorno", "_Terra" };
            foreach (var conduit in conduits)
            {
                if (conduit == null) continue;
                foreach (var bitola in BitolasSuportadas)
                {
                    string prefixo = FormatarBitolaParametro(bitola);
                    foreach (var sufixo in sufixos)
                        DefinirParametroConduit(conduit, prefixo + sufixo, 0);
                }
                zerados++;
            }
            return zerados;
        }

        // ===================== FIAÇÃO POR BITOLA =====================

        private static FenbeLio.Revit.Collectors.DadosCircuito ResolverDadosCircuito(
            TagFiosInfo info,
            Dictionary<(ElementId, string), FenbeLio.Revit.Collectors.DadosCircuito> circuitosIndex)
        {
            // An exact panel and number match wins. Otherwise the longest circuit number on the
            // same panel that prefixes the entry's number is chosen; this is how an entry like
            // "12b" reaches circuit "12" rather than "1". Returns null when nothing matches.
            if (info == null || string.IsNullOrEmpty(info.numeroCircuito))
                return null;

            if (circuitosIndex.TryGetValue((info.qdcId, info.numeroCircuito), out var direto))
                return direto;

            FenbeLio.Revit.Collectors.DadosCircuito melhorParent = null;
            foreach (var kv in circuitosIndex)
            {
                if (kv.Key.Item1 != info.qdcId) continue;
                if (info.numeroCircuito.StartsWith(kv.Key.Item2))
                {
                    if (melhorParent == null || kv.Key.Item2.Length > melhorParent.NumeroCircuito.Length)
                        melhorParent = kv.Value;
                }
            }
            return melhorParent;
        }

        // Mantém um único terra por trecho: o do circuito com a maior seção de condutor.
        private static void AtribuirUmSoTerraPorTrecho(
            List<TagFiosInfo> fiosNoTrecho,
            Dictionary<(ElementId, string), DadosCircuito> circuitosIndex)
        {
            // The dominant entry is the first one with a ground and the largest resolved section.
            // Example: entries for a 2.5 and a 6 mm² circuit, both with grounds, leave the 6 mm²
            // one with 1 and the other with 0. Every other entry is set to 0, and the dominant one
            // to 1 even if it had more. When no grounded entry resolves, nothing changes.
            if (fiosNoTrecho == null || fiosNoTrecho.Count == 0) return;

            TagFiosInfo dominante = null;
            double melhorSecao = double.NegativeInfinity;
            foreach (var f in fiosNoTrecho)
            {
                if (f == null || f.numeroTerras <= 0) continue;
                var circ = ResolverDadosCircuito(f, circuitosIndex);
                if (circ == null) continue;
                if (circ.SecaoCondutor > melhorSecao)
                {
                    melhorSecao = circ.SecaoCondutor;
                    dominante = f;
                }
            }

            if (dominante == null) return;

            foreach (var f in fiosNoTrecho)
            {
                if (f == null) continue;
                f.numeroTerras = f == dominante ? 1 : 0;
            }
        }

        private static void AplicarFiacaoBitola(
            List<Conduit> conduits,
            List<TagFiosInfo> fiosNoTrecho,
            Dictionary<(ElementId, string), FenbeLio.Revit.Collectors.DadosCircuito> circuitosIndex,
            System.Text.StringBuilder debug,
            int indiceTrecho,
            List<string> errosFiacao,
            HashSet<string> errosFiacaoSet)
        {
            // Counts for all entries of the run are summed first and then added to every conduit
            // of the run, so each conduit in a run gets the same totals on top of its zeroed
            // values.
            if (conduits == null || conduits.Count == 0) return;
            if (fiosNoTrecho == null || fiosNoTrecho.Count == 0) return;

            var valoresParaSomar = new Dictionary<string, int>();

            // For each entry, phase parameters get one conductor per active phase of the circuit.
            // Neutral, return and ground parameters get the entry's counts, and grounds use the
            // ground gauge's name.
            foreach (var info in fiosNoTrecho)
            {
                if (info == null) continue;

                var circ = ResolverDadosCircuito(info, circuitosIndex);
                if (circ == null)
                {
                    if (debug != null)
                        debug.AppendLine($"  Trecho {indiceTrecho}: circ={info.numeroCircuito} sem DadosCircuito — pulado (sem bitola).");
                    continue;
                }

                if (!ResolverBitolas(circ.SecaoCondutor, out var bitolaCondutor, out var bitolaTerra))
                {
                    // Errors are recorded once per circuit number across all runs. errosFiacaoSet
                    // is shared with the missing-parameter check, so a circuit keeps only its
                    // first error message.
                    if (errosFiacaoSet.Add(circ.NumeroCircuito))
                        errosFiacao.Add($"Circuito {circ.NumeroCircuito}: seção {circ.SecaoCondutor:0.##} mm² inválida ou não suportada.");
                    if (debug != null)
                        debug.AppendLine($"  Trecho {indiceTrecho}: circ={circ.NumeroCircuito} seção={circ.SecaoCondutor} → bitola inválida, pulado.");
                    continue;
                }

                var bitolaS = FormatarBitolaParametro(bitolaCondutor);
                var bitolaTerraS = FormatarBitolaParametro(bitolaTerra);

                // The 5.99 threshold puts 6 mm² itself in the no-return group, while 4 mm² still
                // writes its returns.
                int nF = info.numeroFases;
                int nN = info.numeroNeutros;
                int nT = info.numeroTerras;
                // A partir de 6 mm² os retornos não são lançados no conduíte
                int nR = bitolaCondutor >= 5.99 ? 0 : info.numeroRetornos;

                // Only the parameter names this entry will touch are checked. Example: a 2.5 mm²
                // entry on phase A with one neutral and one ground needs "2,5mm²_Fase A",
                // "2,5mm²_Neutro" and "2,5mm²_Terra".
                var parametros = new List<string>();
                if (nF > 0)
                {
                    if (circ.FaseAtivaA) parametros.Add(bitolaS + "_Fase A");
                    if (circ.FaseAtivaB) parametros.Add(bitolaS + "_Fase B");
                    if (circ.FaseAtivaC) parametros.Add(bitolaS + "_Fase C");
                }
                if (nN > 0) parametros.Add(bitolaS + "_Neutro");
                if (nR > 0) parametros.Add(bitolaS + "_Retorno");

                if (nT > 0) parametros.Add(bitolaTerraS + "_Terra");

                if (parametros.Count == 0) continue;

                // Validação preventiva: pula o circuito se algum conduit não tiver o parâmetro
                string paramFaltante = null;
                // If any conduit of the run lacks any needed parameter, the whole entry is skipped
                // for every conduit, so a run never gets partial counts from one entry. Only
                // presence is checked here, not whether the parameter is writable.
                foreach (var cc in conduits)
                {
                    if (cc == null) continue;
                    foreach (var p in parametros)
                    {
                        if (cc.LookupParameter(p) == null) { paramFaltante = p; break; }
                    }
                    if (paramFaltante != null) break;
                }

                if (paramFaltante != null)
                {
                    if (errosFiacaoSet.Add(circ.NumeroCircuito))
                        errosFiacao.Add(
                            $"Circuito {circ.NumeroCircuito}: família do conduíte não possui o parâmetro \"{paramFaltante}\" (seção {circ.SecaoCondutor:0.##} mm²).");
                    if (debug != null)
                        debug.AppendLine($"  Trecho {indiceTrecho}: circ={circ.NumeroCircuito} falta \"{paramFaltante}\", pulado.");
                    continue;
                }

                // The phase count matters only in being positive: a circuit with A, B and C active
                // adds 1 to each of the three phase parameters.
                if (nF > 0)
                {
                    // Um condutor por fase ativa do circuito
                    if (circ.FaseAtivaA) AcumularValor(valoresParaSomar, bitolaS + "_Fase A", 1);
                    if (circ.FaseAtivaB) AcumularValor(valoresParaSomar, bitolaS + "_Fase B", 1);
                    if (circ.FaseAtivaC) AcumularValor(valoresParaSomar, bitolaS + "_Fase C", 1);
                }
                if (nN > 0) AcumularValor(valoresParaSomar, bitolaS + "_Neutro", nN);
                if (nR > 0) AcumularValor(valoresParaSomar, bitolaS + "_Retorno", nR);

                if (nT > 0) AcumularValor(valoresParaSomar, bitolaTerraS + "_Terra", nT);
            }

            if (valoresParaSomar.Count == 0) return;

            foreach (var conduit in conduits)
            {
                if (conduit == null) continue;
                foreach (var kv in valoresParaSomar)
                    SomarParametroConduit(conduit, kv.Key, kv.Value);
            }

            if (debug != null)
            {
                var sbAplicado = new System.Text.StringBuilder();
                foreach (var kv in valoresParaSomar)
                    sbAplicado.Append(kv.Key).Append("+=").Append(kv.Value).Append(' ');
                debug.AppendLine($"  Trecho {indiceTrecho}: aplicado em {conduits.Count} conduítes → {sbAplicado}");
            }
        }

        /// <summary>
        /// Builds the run's log entry with one letter per conductor: 1 phase, 1 neutral, 0 returns
        /// and 1 ground give "FNT". Entries without a circuit or with an invalid gauge are left
        /// out, and returns are dropped from 6 mm² up as in the parameters. Unlike
        /// AplicarFiacaoBitola, it does not look at conduit parameters. Returns null when no entry
        /// remains.
        /// </summary>
        private static FenbeLio.Revit.Services.FiacaoLogTrecho MontarFiacaoLogTrecho(
            List<Conduit> conduits,
            List<TagFiosInfo> fiosNoTrecho,
            Dictionary<(ElementId, string), FenbeLio.Revit.Collectors.DadosCircuito> circuitosIndex)
        {
            if (conduits == null || conduits.Count == 0) return null;
            if (fiosNoTrecho == null || fiosNoTrecho.Count == 0) return null;

            var log = new FenbeLio.Revit.Services.FiacaoLogTrecho
            {
                ConduitUniqueIds = conduits.Select(c => c.UniqueId).ToList(),
            };

            foreach (var info in fiosNoTrecho)
            {
                if (info == null) continue;
                var circ = ResolverDadosCircuito(info, circuitosIndex);
                if (circ == null) continue;
                if (!ResolverBitolas(circ.SecaoCondutor, out var condutorMm, out var terraMm)) continue;

                // A partir de 6 mm² os retornos não entram no registro
                var condNum = condutorMm >= 5.99 ? 0 : info.numeroRetornos;
                var composicao = new string('F', Math.Max(0, info.numeroFases))
                               + new string('N', Math.Max(0, info.numeroNeutros))
                               + new string('R', Math.Max(0, condNum))
                               + new string('T', Math.Max(0, info.numeroTerras));

                if (composicao.Length == 0) continue;

                log.Circuitos.Add(new FenbeLio.Revit.Services.FiacaoLogCircuito
                {
                    NumeroCircuito = info.numeroCircuito,
                    Bitola         = condutorMm,
                    BitolaTerra    = terraMm,
                    Composicao     = composicao,
                });
            }

            return log.Circuitos.Count > 0 ? log : null;
        }

        private static void AcumularValor(Dictionary<string, int> valores, string chave, int acrescimo)
        {
            // A zero increment is skipped, so no key is created holding 0.
            if (acrescimo == 0) return;
            if (valores.ContainsKey(chave))
                valores[chave] += acrescimo;
            else
                valores[chave] = acrescimo;
        }

        /// <summary>
        /// Writes integer or double storage; other storage types, and missing or read-only
        /// parameters, are ignored.
        /// </summary>
        private static void DefinirParametroConduit(Element e, string nomeParam, int valor)
        {
            var p = e.LookupParameter(nomeParam);
            if (p == null || p.IsReadOnly) return;
            if (p.StorageType == StorageType.Integer)
                p.Set(valor);
            else if (p.StorageType == StorageType.Double)
                p.Set((double)valor);
        }

        /// <summary>
        /// Adds to the stored value, so the result relies on ZerarParametrosFiacao having reset the
        /// parameter earlier in the same call.
        /// </summary>
        private static void SomarParametroConduit(Element e, string nomeParam, int acrescimo)
        {
            if (acrescimo == 0) return;
            var p = e.LookupParameter(nomeParam);
            if (p == null || p.IsReadOnly) return;
            if (p.StorageType == StorageType.Integer)
            {
                int atual = p.AsInteger();
                p.Set(atual + acrescimo);
            }
            else if (p.StorageType == StorageType.Double)
            {
                double atual = p.AsDouble();
                p.Set(atual + acrescimo);
            }
        }

        /// <summary>
        /// Holds one tag's conductor counts. The fields stay mutable because
        /// AtribuirUmSoTerraPorTrecho rewrites numeroTerras in place. For switch entries,
        /// numeroCircuito is the circuit number plus the switch id, and switchId holds the id
        /// alone.
        /// </summary>
        private class TagFiosInfo
        {
            public ElementId qdcId;
            public string numeroCircuito;
            public int numeroFases;
            public int numeroNeutros;
            public int numeroTerras;
            public int numeroRetornos;
            public bool isSwitch;
            public string switchId;
        }

        /// <summary>
        /// Result of one shortest-path search. Prevs maps each reached node to its parent, with the
        /// origin mapped to InvalidElementId. PrevTrecho maps each node to the run used to reach
        /// it, with the origin absent. Dists holds each node's path length in feet.
        /// </summary>
        private class PathResult
        {
            public Dictionary<ElementId, ElementId> Prevs = null!;
            public Dictionary<ElementId, int> PrevTrecho = null!;
            public Dictionary<ElementId, double> Dists = null!;
        }
    }
}
