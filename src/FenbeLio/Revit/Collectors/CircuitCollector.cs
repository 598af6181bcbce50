/*
 * Reads electrical circuit and conduit data from a Revit document. The circuit path walks every
 * ElectricalSystem in the document. Each system that has a base equipment, a non-blank circuit
 * number and a locatable anchor, and keeps at least one accepted member, becomes one
 * DadosCircuito. That record holds ModuloEletrico entries with wiring type, switch ID and
 * switching type, three totals with fallbacks, protection flags and a conductor section. The
 * conduit path takes the conduits visible in a view, splits them into connected runs by
 * breadth-first search through connectors, and lists the terminal-category elements touching each
 * run, treating conduit fittings as pass-through points. ColetarInterruptoresPrimarios separately
 * collects the lighting devices and electrical fixtures reached through the document's switch
 * systems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FenbeLio.Revit.Collectors
{
    /// <summary>
    /// Stateless: no field is kept between calls, so the only shared state is the visited sets that
    /// a single call passes to its private helpers.
    /// </summary>
    public static class CircuitCollector
    {
        /// <summary>
        /// Wrapper que descarta a string de debug (modo de produção — sem custo de montagem).
        /// </summary>
        public static List<DadosCircuito> ColetarCircuitos(Document doc, View view)
            => ColetarCircuitos(doc, view, false, out _);

        /// <summary>
        /// Coleta circuitos elétricos agrupando elementos pelo NUMERO do circuito (ElectricalSystem.CircuitNumber).
        /// </summary>
        /// <param name="habilitarDebug">
        /// Quando false (padrão), a string de debug não é construída.
        /// </param>
        public static List<DadosCircuito> ColetarCircuitos(Document doc, View view, bool habilitarDebug, out string relatorioDebug)
        {
            // Level da view — se ViewPlan, filtra módulos por nível; vazio para outros tipos de view.
            var levelIdDaView = (view as ViewPlan)?.GenLevel?.Id ?? ElementId.InvalidElementId;

            var circuitos = new List<DadosCircuito>();
            // The builder exists only when debugging is enabled, and every later append is guarded
            // by a null check, so the production overload pays no formatting cost.
            var debug     = habilitarDebug ? new System.Text.StringBuilder() : null;

            if (debug != null)
            {
                debug.AppendLine("=== DEBUG COLETA DE CIRCUITOS ===");
                debug.AppendLine($"View: {view.Name}");
                debug.AppendLine();
            }

            // === 1. COLETAR TODOS OS SISTEMAS ELÉTRICOS ===
            var sistemasEletricos = new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>();

            // Systems come from the whole document, not from the view; the view only supplies the
            // level used to filter members.
            foreach (var sistema in sistemasEletricos)
            {
                var primario = sistema.BaseEquipment;
                if (primario == null) continue;

                var numCircuito = sistema.CircuitNumber;
                if (string.IsNullOrWhiteSpace(numCircuito)) continue;

                // The anchor is the panel's point location, or else its curve midpoint, or else
                // its bounding-box centre; a panel with none of these drops the whole circuit.
                var posPrimario = ObterPosicaoEletrica(primario);

                // Sem posição âncora válida, pula este sistema.
                if (posPrimario == null) continue;

                // Nível real da view: se Invalid, cai para o level do equipamento primário como fallback
                var levelIdDaViewSeguro = levelIdDaView != ElementId.InvalidElementId
                    ? levelIdDaView
                    : primario.LevelId;

                var modulos = new List<ModuloEletrico>();

                foreach (Element elem in sistema.Elements)
                {
                    // Members that are not family instances (for example wires or other element
                    // kinds) are ignored.
                    if (!(elem is FamilyInstance instance)) continue;

                    var cat     = instance.Category;
                    // An instance with no category yields 0, which matches none of the accepted
                    // ids below, so it is always skipped.
                    var catIdVal = (long)(cat?.Id.Value ?? 0);

                    bool eDjVisual = catIdVal == -2001040L; // OST_ElectricalEquipment

                    // Só entram equipamentos (exceto o próprio equipamento de origem),
                    // tomadas, dispositivos de iluminação e luminárias.
                    if (eDjVisual)
                    {
                        // Only the panel feeding this circuit is excluded; other electrical
                        // equipment on the same circuit is kept as a module.
                        if (instance.Id == primario.Id) continue;
                    }
                    else if (catIdVal != -2001060L && catIdVal != -2008087L && catIdVal != -2001120L)
                    {
                        // Besides equipment, only electrical fixtures, lighting devices and
                        // lighting fixtures pass, using the ids labelled in
                        // EhCategoriaModuloPainel.
                        continue;
                    }

                    // Filtro de nível: elemento pertencente a outro pavimento é deixado de fora.
                    if (!eDjVisual
                        && levelIdDaViewSeguro != ElementId.InvalidElementId
                        && instance.LevelId != ElementId.InvalidElementId
                        && instance.LevelId != levelIdDaViewSeguro)
                    {
                        // A non-equipment instance is dropped only when both the reference level
                        // and its own level are valid and they differ. Equipment and level-less
                        // instances always stay. Example: a plan on Level 1 keeps a socket on
                        // Level 1 but drops a luminaire on Level 2.
                        continue;
                    }

                    var pos     = ObterPosicaoEletrica(instance);

                    // Sem posição válida, pula este elemento.
                    if (pos == null) continue;
                    var tipo    = DeterminarTipoFiacao(instance, primario, (BuiltInCategory)catIdVal);
                    var switchId = CapturarSwitchId(instance);
                    // Switching type is classified only for FR modules; every other wiring type
                    // gets Nenhum even if it carries active switch parameters.
                    var chav    = tipo == TipoFiacao.FR ? ClassificarChaveamento(instance) : TipoChaveamento.Nenhum;

                    modulos.Add(new ModuloEletrico(instance, numCircuito, tipo, pos,
                                                   switchId, chav));

                    if (debug != null)
                    {
                        debug.AppendLine($"  [{instance.Id}] \"{instance.Symbol?.Family?.Name}\" " +
                                         $"inst:\"{instance.Name}\" circuito:{numCircuito} " +
                                         $"tipo:{tipo} switchId:{switchId} chav:{chav}");
                    }
                }

                // A circuit whose members were all filtered out produces no DadosCircuito, even
                // though its panel was valid.
                if (modulos.Count > 0)
                {
                    // Lê os totais do circuito direto dos parâmetros do sistema
                    int totalposi    = LerParametroInteiro(sistema, (BuiltInParameter)(-1140100));
                    int totalPetipo  = LerParametroInteiro(sistema, (BuiltInParameter)(-1140099));
                    int totalSo      = LerParametroInteiro(sistema, (BuiltInParameter)(-1140098));

                    bool segOrigEdp      = LerParametroBooleanoSistema(sistema, (BuiltInParameter)(-1140053));
                    bool segUnifEletroc  = LerParametroBooleanoSistema(sistema, (BuiltInParameter)(-1140054));
                    bool segFusivel      = LerParametroBooleanoSistema(sistema, (BuiltInParameter)(-1140055));

                    // The fallback applies only when all three totals read 0, which covers
                    // missing, non-integer and genuinely zero parameters alike.
                    if (totalposi == 0 && totalPetipo == 0 && totalSo == 0)
                    {
                        // The pole count comes from another integer parameter, else from how many
                        // of the three flags are true, is raised to at least 1 and capped at 3.
                        // Example: parameter absent and two flags true gives totals (2, 1, 1); a
                        // parameter value of 5 gives (3, 1, 1).
                        int fases = LerParametroInteiro(sistema, (BuiltInParameter)(-1140001));
                        if (fases <= 0)
                            fases = (segOrigEdp ? 1 : 0) + (segUnifEletroc ? 1 : 0) + (segFusivel ? 1 : 0);
                        if (fases <= 0) fases = 1;

                        // Limita a 3 pólos.
                        if (fases > 3) fases = 3;

                        totalposi   = fases;
                        totalPetipo = 1;
                        totalSo     = 1;
                    }

                    // The parameter is looked up by its display name and returned as stored, with
                    // no unit conversion; it is 0 when absent or empty.
                    var secaoCondutor = LerParametroMilimetros(sistema, "Seção do Condutor Adotado (mm²)");
                    circuitos.Add(new DadosCircuito(
                        numCircuito,
                        primario.Id,
                        posPrimario,
                        modulos,
                        totalposi,
                        totalPetipo,
                        totalSo,
                        segOrigEdp,
                        segUnifEletroc,
                        segFusivel,
                        secaoCondutor));

                    if (debug != null)
                    {
                        debug.AppendLine($"  TOTAL circuito {numCircuito} → {modulos.Count} módulo(s) coletado(s){Environment.NewLine}");
                    }
                }
            }

            // With debugging off the out value is an empty string, never null.
            relatorioDebug = debug?.ToString() ?? string.Empty;
            return circuitos;
        }

        /// <summary>
        /// Posição "principal" do elemento elétrico.
        /// Ordem: LocationPoint → LocationCurve.Evaluate(0.5) → BoundingBox center.
        /// </summary>
        private static XYZ? ObterPosicaoEletrica(Element elem)
        {
            // The curve midpoint uses the normalized parameter 0.5, i.e. halfway along the curve
            // whatever its length; the bounding box is taken without a view, so it is the model
            // extent.
            if (elem?.Location is LocationPoint lp) return lp.Point;
            if (elem?.Location is LocationCurve lc)
            {
                var curve = lc.Curve;
                if (curve != null) return curve.Evaluate(0.5, normalized: true);
            }
            var bbox = elem?.get_BoundingBox(null);
            if (bbox != null) return (bbox.Min + bbox.Max) * 0.5;
            return null;
        }

        /// <summary>
        /// Coleta todos os conduites visíveis na view.
        /// </summary>
        public static List<Conduit> ColetarConduits(Document doc, View view)
        {
            // Scoping the collector to the view id restricts the result to conduits visible in
            // that view.
            return new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Conduit))
                .Cast<Conduit>()
                .ToList();
        }

        /// <summary>
        /// Agrupa conduites em trechos independentes usando BFS pela rede de conectores.
        /// </summary>
        public static List<List<Conduit>> AgruparConduitsPorTrecho(List<Conduit> conduits)
        {
            // ToDictionary throws on a repeated Id, so the input must hold distinct conduits. The
            // dictionary also restricts neighbours to conduits present in this list.
            var idParaConduit = conduits.ToDictionary(c => c.Id);
            var visitados = new HashSet<ElementId>();
            var trechos = new List<List<Conduit>>();

            // Each conduit not yet reached seeds a new run. Ids are marked when enqueued, not when
            // dequeued, so no conduit is queued twice. Example: A joined to B and C isolated gives
            // [[A, B], [C]].
            foreach (var partida in conduits)
            {
                if (visitados.Contains(partida.Id)) continue;

                var trecho = new List<Conduit>();
                var fila = new Queue<Conduit>();

                fila.Enqueue(partida);
                visitados.Add(partida.Id);

                while (fila.Count > 0)
                {
                    var atual = fila.Dequeue();
                    trecho.Add(atual);

                    // The neighbour enumeration may yield the same conduit more than once; the
                    // visited check absorbs those repeats.
                    foreach (var vizinho in ObterConduitsConectados(atual, idParaConduit))
                    {
                        if (!visitados.Contains(vizinho.Id))
                        {
                            visitados.Add(vizinho.Id);
                            fila.Enqueue(vizinho);
                        }
                    }
                }

                if (trecho.Count > 0)
                    trechos.Add(trecho);
            }

            return trechos;
        }

        /// <summary>
        /// Retorna conduites diretamente conectados (1 salto) a partir de um Conduit.
        /// Inclui os que se ligam via conexões de conduíte (inline devices).
        /// </summary>
        private static IEnumerable<Conduit> ObterConduitsConectados(
            Conduit conduit,
            Dictionary<ElementId, Conduit> idParaConduit)
        {
            // Neighbours are found through every connector's references, whether the other end is
            // a conduit or a conduit fitting.
            foreach (Connector con in conduit.ConnectorManager.Connectors)
            {
                foreach (Connector refCon in con.AllRefs)
                {
                    var owner = refCon.Owner;

                    // Conexão direta com outro conduite
                    if (owner is Conduit outro && idParaConduit.ContainsKey(outro.Id))
                    {
                        yield return outro;
                        // Once a reference is matched as a conduit it is not tested again as a
                        // fitting.
                        continue;
                    }

                    // Conexão via inline device
                    if (EhInlineDevice(owner))
                    {
                        // Through a fitting, every other conduit on that fitting's connectors
                        // counts as one hop away, except the conduit being expanded.
                        foreach (var conectado in ObterConduitsViaInlineDevice(owner as FamilyInstance, conduit.Id, idParaConduit))
                            yield return conectado;
                    }
                }
            }
        }

        /// <summary>
        /// Percorre os conectores de um inline device e retorna os conduites do mesmo trecho.
        /// </summary>
        private static IEnumerable<Conduit> ObterConduitsViaInlineDevice(
            FamilyInstance inline,
            ElementId excluirId,
            Dictionary<ElementId, Conduit> idParaConduit)
        {
            var connMgr = inline.MEPModel?.ConnectorManager;
            // A fitting without an MEP model or connector manager contributes no neighbours.
            if (connMgr == null) yield break;

            foreach (Connector conDevice in connMgr.Connectors)
            {
                foreach (Connector refDevice in conDevice.AllRefs)
                {
                    if (refDevice.Owner is Conduit c
                        && c.Id != excluirId
                        && idParaConduit.ContainsKey(c.Id))
                    {
                        // Only conduits that are in the input list are returned, so runs never
                        // grow beyond the conduits the caller collected.
                        yield return c;
                    }
                }
            }
        }

        /// <summary>
        /// Retorna todos os elementos elétricos nas pontas de um trecho de conduites.
        /// Filtra pelas categorias que contêm módulos de painel.
        /// </summary>
        public static List<Element> ObterElementosNasPontas(List<Conduit> trecho)
        {
            var resultado = new List<Element>();
            // The seen set is shared with ColetarPontasRecursivo, so a terminal touched both
            // directly and through a fitting is listed once.
            var vistos = new HashSet<ElementId>();
            var idsConduitsNoTrecho = new HashSet<ElementId>(trecho.Select(c => c.Id));

            foreach (var conduit in trecho)
            {
                foreach (Connector con in conduit.ConnectorManager.Connectors)
                {
                    foreach (Connector refCon in con.AllRefs)
                    {
                        var owner = refCon.Owner;

                        // Add returns false for an already listed terminal. That terminal then
                        // falls through to the fitting test, which fails for terminal categories,
                        // so nothing is added.
                        if (EhCategoriaModuloPainel(owner) && vistos.Add(owner.Id))
                        {
                            resultado.Add(owner);
                            continue;
                        }

                        if (EhInlineDevice(owner))
                        {
                            // Terminals attached to a fitting on the run count as run ends as
                            // well.
                            foreach (var el in ColetarPontasRecursivo(owner as FamilyInstance, idsConduitsNoTrecho, vistos))
                                resultado.Add(el);
                        }
                    }
                }
            }

            return resultado;
        }

        /// <summary>
        /// Coleta módulos de painel conectados diretamente a um inline device.
        /// Evita duplicados via visitados.
        /// </summary>
        private static IEnumerable<Element> ColetarPontasRecursivo(
            FamilyInstance inline,
            HashSet<ElementId> idsConduitsNoTrecho,
            HashSet<ElementId> visitados)
        {
            var connMgr = inline.MEPModel?.ConnectorManager;
            // A fitting without a connector manager yields no terminals.
            if (connMgr == null) yield break;

            foreach (Connector c in connMgr.Connectors)
            {
                foreach (Connector r in c.AllRefs)
                {
                    var owner = r.Owner;
                    if (!EhCategoriaModuloPainel(owner)) continue;
                    // Add doubles as the duplicate test and the marker, updating the caller's set
                    // as the elements are enumerated.
                    if (!visitados.Add(owner.Id)) continue;
                    yield return owner;
                }
            }
        }

        /// <summary>Lê parâmetro inteiro do ElectricalSystem; retorna 0 se não encontrar.</summary>
        private static int LerParametroInteiro(ElectricalSystem sistema, BuiltInParameter bip)
        {
            var p = sistema.get_Parameter(bip);
            // Missing parameters and any storage type other than integer both read as 0.
            return p?.StorageType == StorageType.Integer ? p.AsInteger() : 0;
        }

        /// <summary>
        /// Lê o valor de um LookupParameter (ex.: "Seção do Condutor Adotado (mm²)")
        /// do ElectricalSystem, com storage Double ou Integer.
        /// Retorna 0 se o parâmetro não existir ou não tiver valor.
        /// </summary>
        private static double LerParametroMilimetros(ElectricalSystem sistema, string nomeParametro)
        {
            var p = sistema.LookupParameter(nomeParametro);
            // Integer storage is widened to double; any other storage type reads as 0.
            if (p == null || p.HasValue == false) return 0.0;

            if (p.StorageType == StorageType.Double)
                return p.AsDouble();
            if (p.StorageType == StorageType.Integer)
                return p.AsInteger();

            return 0.0;
        }

        /// <summary>
        /// Lê parâmetro booleano do ElectricalSystem; retorna false se não encontrar.
        /// </summary>
        private static bool LerParametroBooleanoSistema(ElectricalSystem sistema, BuiltInParameter bip)
        {
            var p = sistema.get_Parameter(bip);
            if (p == null || !p.HasValue) return false;

            // A positive double is true; zero or negative doubles fall through to the text check
            // below.
            if (p.StorageType == StorageType.Double && p.AsDouble() > 1e-9) return true;
            if (p.StorageType == StorageType.Integer) return p.AsInteger() != 0;

            var valorStr = p.AsValueString();
            if (string.IsNullOrWhiteSpace(valorStr)) return false;

            // Any non-blank display text not starting with "0" counts as true: "1" gives true, "0"
            // or "0.00" gives false.
            return !valorStr.TrimStart().StartsWith("0");
        }

        // ---- Métodos privados ----

        private static TipoFiacao DeterminarTipoFiacao(
            FamilyInstance    instance,
            FamilyInstance    baseEquipment,
            BuiltInCategory   catId)
        {
            // Rules are checked in order and the first match wins. Equipment is FA. A lighting
            // device is FR when it has an active switch parameter or its family name contains
            // INTERRUPTOR, otherwise FN. A lighting fixture is FN. For the remaining categories a
            // name containing INTERRUPTOR or an active switch parameter on an electrical fixture
            // gives FR; everything else ends as FNT. Example: a socket with a plain family name
            // and no active switch parameter is FNT.
            long catVal = (long)(instance.Category?.Id.Value ?? 0);

            // Equipamento elétrico
            if (catVal == -2001040L) return TipoFiacao.FA;

            // Dispositivos de iluminação (interruptores)
            if (catVal == -2008087L)
            {
                if (TemParametroChaveamentoAtivo(instance)) return TipoFiacao.FR;
                // The family-name test is case-insensitive because the name is upper-cased before
                // Contains.
                return (instance.Symbol?.Family?.Name?.ToUpperInvariant() ?? "").Contains("INTERRUPTOR")
                    ? TipoFiacao.FR
                    : TipoFiacao.FN;
            }

            // Luminárias
            if (catVal == -2001120L) return TipoFiacao.FN;

            if ((instance.Symbol?.Family?.Name?.ToUpperInvariant() ?? "").Contains("INTERRUPTOR"))
                return TipoFiacao.FR;

            // Tomada com parâmetro de chaveamento ativo → FR
            if (catVal == -2001060L && TemParametroChaveamentoAtivo(instance))
                return TipoFiacao.FR;

            if ((long)catId == -2008087L || (long)catId == -2001120L)
                return TipoFiacao.FN;

            if ((baseEquipment.Symbol?.Family?.Name?.ToUpperInvariant() ?? "").Contains("INTERRUPTOR"))
                return TipoFiacao.FR;

            return TipoFiacao.FNT;
        }

        /// <summary>
        /// Lê o Switch ID da instância (texto ou inteiro); retorna vazio se não houver.
        /// </summary>
        private static string CapturarSwitchId(FamilyInstance instance)
        {
            // Text values are returned as stored and integers as decimal text; a missing parameter
            // or any other storage type gives an empty string.
            var param = instance.get_Parameter((BuiltInParameter)(-1140110));
            if (param == null) return "";

            if (param.StorageType == StorageType.String)
                return param.AsString() ?? "";
            if (param.StorageType == StorageType.Integer)
                return param.AsInteger().ToString();

            return "";
        }

        /// <summary>
        /// True se a instância tem algum parâmetro inteiro de chaveamento (simples/paralelo/intermediario) igual a 1.
        /// </summary>
        private static bool TemParametroChaveamentoAtivo(FamilyInstance instance)
        {
            // Every instance parameter is scanned, so the match depends only on the parameter name
            // suffix and value, not on a fixed parameter.
            foreach (Parameter param in instance.Parameters)
            {
                if (param.Definition != null
                    && param.StorageType == StorageType.Integer
                    && EhParametroSwitch(param.Definition.Name)
                    && param.AsInteger() == 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Classifica o chaveamento pelo sufixo do parâmetro inteiro ativo (simples, paralelo, intermediario).
        /// Retorna <see cref="TipoChaveamento.Nenhum"/> quando nenhum estiver ativo.
        /// </summary>
        private static TipoChaveamento ClassificarChaveamento(FamilyInstance instance)
        {
            // The first active switch parameter in iteration order decides. Because
            // EhParametroSwitch already guarantees one of the three suffixes, that first match
            // always returns. Example: an integer "Interruptor Paralelo" set to 1 gives Paralelo.
            foreach (Parameter param in instance.Parameters)
            {
                if (param.Definition == null || param.StorageType != StorageType.Integer) continue;
                if (!EhParametroSwitch(param.Definition.Name)) continue;
                if (param.AsInteger() != 1) continue;

                var nomeRemap = RemoverAcentos(param.Definition.Name);
                if (nomeRemap.EndsWith("simples", StringComparison.OrdinalIgnoreCase))      return TipoChaveamento.Simples;
                if (nomeRemap.EndsWith("paralelo", StringComparison.OrdinalIgnoreCase))     return TipoChaveamento.Paralelo;
                if (nomeRemap.EndsWith("intermediario", StringComparison.OrdinalIgnoreCase)) return TipoChaveamento.Intermediario;
            }
            return TipoChaveamento.Nenhum;
        }

        private static bool EhParametroSwitch(string? nome)
        {
            if (string.IsNullOrEmpty(nome)) return false;
            // Accent removal lets a name ending in "Intermediário" match the unaccented suffix
            // "intermediario", case-insensitively.
            var nomeRemap = RemoverAcentos(nome);
            return nomeRemap.EndsWith("simples", StringComparison.OrdinalIgnoreCase)
                || nomeRemap.EndsWith("paralelo", StringComparison.OrdinalIgnoreCase)
                || nomeRemap.EndsWith("intermediario", StringComparison.OrdinalIgnoreCase);
        }

        // Remove acentos: decompõe em FormD e descarta as marcas não-espaçadas.
        private static string RemoverAcentos(string? texto)
        {
            // Null becomes an empty string and an empty input is returned unchanged.
            if (string.IsNullOrEmpty(texto)) return texto ?? string.Empty;

            // FormD splits a letter such as "á" into "a" plus a combining acute mark, which the
            // loop drops; FormC then recomposes whatever remains.
            var formatoD  = texto.Normalize(System.Text.NormalizationForm.FormD);
            var sb        = new System.Text.StringBuilder(formatoD.Length);

            foreach (var c in formatoD)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) ==
                    System.Globalization.UnicodeCategory.NonSpacingMark) continue;

                sb.Append(c);
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Coleta IDs dos interruptores e tomadas ligados aos Switch Systems do documento.
        /// </summary>
        public static HashSet<ElementId> ColetarInterruptoresPrimarios(
            Document doc,
            out string debugInfo)
        {
            // Unlike ColetarCircuitos, this search covers the whole document, and the debug text
            // is always built.
            var ids   = new HashSet<ElementId>();
            var debug = new System.Text.StringBuilder();

            var switchSystems = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_SwitchSystem)
                .WhereElementIsNotElementType()
                .ToList();

            debug.AppendLine($"SwitchSystems encontrados: {switchSystems.Count}");

            foreach (var ss in switchSystems)
            {
                if (!(ss is MEPSystem mepSystem)) continue;
                var connMgr = mepSystem.ConnectorManager;
                if (connMgr == null) continue;
                {
                    foreach (Connector conn in connMgr.Connectors)
                    {
                        if (conn.AllRefs == null) continue;
                        foreach (Connector refConn in conn.AllRefs)
                        {
                            // Only family instances on the other end of a connector are
                            // considered.
                            if (!(refConn.Owner is FamilyInstance fi)) continue;
                            var cat = fi.Category;
                            var catVal = (long)(cat?.Id.Value ?? 0);

                            if (catVal == -2001120L)
                                continue; // Luminárias não são primárias

                            // Only lighting devices and electrical fixtures are recorded, and the
                            // hash set keeps each id once even when several switch systems reach
                            // it.
                            if (catVal == -2008087L || catVal == -2001060L)
                            {
                                ids.Add(fi.Id);
                                debug.AppendLine($"  Primário: [{fi.Id}] \"{fi.Symbol?.Family?.Name}\"");
                            }
                        }
                    }
                }
            }

            debug.AppendLine($"\nTotal primários: {ids.Count}");
            debugInfo = debug.ToString();
            return ids;
        }

        /// <summary>True se o elemento eh um dos terminais aceitos no painel.</summary>
        private static bool EhCategoriaModuloPainel(Element elem)
        {
            // Non-family-instance elements, and instances with no category, are never terminals.
            if (!(elem is FamilyInstance fi)) return false;
            var cat = fi.Category;
            var catVal = (long)(cat?.Id.Value ?? 0);
            return catVal == -2001060L  // OST_ElectricalFixtures
                || catVal == -2008087L  // OST_LightingDevices
                || catVal == -2001120L  // OST_LightingFixtures
                || catVal == -2001040L; // OST_ElectricalEquipment
        }

        /// <summary>True se o elemento eh uma conexão de conduíte (inline device).</summary>
        private static bool EhInlineDevice(Element elem)
        {
            if (!(elem is FamilyInstance fi)) return false;
            var cat = fi.Category;
            if (cat == null) return false;
            // A null category is rejected before reading its id, so any element without one is not
            // treated as a fitting.
            return (long)cat.Id.Value == -2008128L;  // OST_ConduitFitting
        }
    }
}
