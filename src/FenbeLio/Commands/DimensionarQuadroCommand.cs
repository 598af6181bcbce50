/*
 * Sizes one user-picked electrical panel and its circuits inside a single Revit transaction.
 * Execute collects the panel's numbered circuits and works out, for each one, how many circuits
 * share its route, using documented wiring or a breadth-first walk over conduit runs. For each
 * circuit it then writes, as the dialog options allow, the breaker rating, installation method
 * code, grouping count and F.C.A, F.C.T, conductor section with cable type and size, and
 * rounded-up length. After the loop it sizes the panel main breaker, may add spare circuits and
 * rebalance phases through the panel schedule view, and restores spare names. Warnings and
 * missing-parameter lists gathered along the way become the expanded content of the final report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using App.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.Auth;
using FenbeLio.Core;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction for this command, so every model
    /// write below must happen inside the Transaction that Execute starts and commits.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DimensionarQuadroCommand : IExternalCommand
    {
        /// <summary>
        /// Safety margin multiplied into each circuit's corrected design current and into the panel
        /// demand current before a commercial breaker size is picked; for example 80 A of demand
        /// becomes 96 A passed to the breaker selection.
        /// </summary>
        private const double FatorFolgaDisjuntor = 1.20;

        /// <summary>
        /// Alias arrays are tried in array order: lookups return the first name present on the
        /// element, while writes go to every alias found on it.
        /// </summary>
        internal static readonly string[] AliasesFca = { "F.C.A", "FCA" };
        private static readonly string[] AliasesFct = { "F.C.T", "FCT" };
        private static readonly string[] AliasesLConsiderado = { "L Considerado", "Comprimento Considerado", "Largura Considerada" };
        private static readonly string[] AliasesSecaoAdotada = { "Seção do Condutor Adotado (mm²)" };
        private static readonly string[] SufixosFiacao = { "_Fase A", "_Fase B", "_Fase C", "_Neutro", "_Retorno", "_Terra" };

        // Nome exato do shared parameter "Cód. Método de Instalação" (inteiro).
        // Valor segue a tabela NBR 5410 — ver MetodoInstalacaoNBR.
        internal const string ParamMetodoInstalacao  = "Cód. Método de Instalação";
        /// <summary>
        /// The F.C.T and F.C.A names here are keys for the missing-parameter report; the values
        /// themselves are written through AliasesFct and AliasesFca.
        /// </summary>
        private const string ParamFct               = "F.C.T";
        private const string ParamLConsiderado      = "L Considerado";
        /// <summary>
        /// Written with SetInteger, which accepts Integer, Double or String storage, so the shared
        /// parameter may be defined with any of the three.
        /// </summary>
        private const string ParamCircuitosAgrupados = "Circuitos agrupados";
        private const string ParamFca               = "F.C.A";
        /// <summary>
        /// Appears only in warning text; the adopted section is actually written through
        /// AliasesSecaoAdotada.
        /// </summary>
        private const string ParamSecaoAdotada      = "Seção do Condutor Adotado (mm²)";
        /// <summary>
        /// Looked up by exact name in DimensionarSecaoCircuito; its storage type (ElementId, String
        /// or absent) decides how the pre-dimensioned text is applied.
        /// </summary>
        private const string ParamSecaoPreDimensionado = "Seção do Condutor (Pré-dimensionado)";
        /// <summary>
        /// Read from the panel instance itself by LerNumFasesQuadro, not from its circuits.
        /// </summary>
        private const string ParamNumFases          = "N° de Fases";

        /// <summary>
        /// Set once LogarPropriedadesElectricalSystem has shown its dialog; being static, it stays
        /// set for as long as this class remains loaded, so the diagnostic appears at most once.
        /// </summary>
        private static bool _propsLogadas;

        // Lê o "N° de Fases" do quadro (Int): 1=mono, 2=bifásico, 3=trifásico; default trifásico se ausente/inv.
        private static int LerNumFasesQuadro(FamilyInstance quadro)
        {
            // A missing or empty parameter means three phases; a Double value is rounded first, so
            // 2.4 reads as 2.
            var p = quadro.LookupParameter(ParamNumFases);
            if (p == null || !p.HasValue) return 3;
            int v = 0;
            try
            {
                if (p.StorageType == StorageType.Integer) v = p.AsInteger();
                else if (p.StorageType == StorageType.Double) v = (int)Math.Round(p.AsDouble());
            }
            catch { }
            // Any value other than 1 or 2, such as 0 from an unreadable parameter or 4, falls back
            // to 3.
            return (v == 1 || v == 2) ? v : 3;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The authorization gate runs before any document access; a refusal ends the command
            // as Cancelled without touching the model.
            if (!AuthGate.Require(commandData.Application))
                return Result.Cancelled;

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // Candidate panels for the picker; an empty list stops the command before any
                // dialog opens.
                IList<FamilyInstance> quadros = FamilyInstanceQuery.CollectFamilyInstances(doc);
                if (quadros.Count == 0)
                {
                    TaskDialog.Show("Dimensionar Quadro", "Nenhum Quadro de Distribuição (Electrical Equipment) encontrado no projeto.");
                    return Result.Cancelled;
                }

                // Picking a panel in the combo highlights it live through the callback; the
                // highlight is cleared right after the dialog closes, whether it was confirmed or
                // not.
                var selecao = new QuadroComboSelectionWindow(quadros, "Dimensionar Quadro", false, null)
                {
                    QuadroSelecionadoCallback = id => FamilyHighlighter.HighlightFamilyInstance(uidoc, doc.GetElement(id))
                };
                bool confirmou = selecao.ShowDialog().GetValueOrDefault();
                FamilyHighlighter.ClearHighlight(uidoc);
                if (!confirmou)
                    return Result.Cancelled;

                // The selected id is resolved again in the document, and anything that is not a
                // FamilyInstance cancels quietly.
                FamilyInstance quadro = doc.GetElement(selecao.SelectedQuadroId) as FamilyInstance;
                if (quadro == null)
                    return Result.Cancelled;

                FamilyHighlighter.ZoomToElement(uidoc, quadro);

                // The options dialog decides which per-circuit updates run and supplies the
                // installation method used by every factor and table lookup below.
                var janela = new DimensionarQuadroWindow();
                if (!janela.ShowDialog().GetValueOrDefault())
                    return Result.Cancelled;

                // Integer code of the chosen method, written to each circuit's method parameter
                // and shown in the report header.
                int codigoMetodo = (int)janela.MetodoInstalacao;

                // Only circuits fed by this panel with a non-blank circuit number are sized;
                // unnumbered systems are ignored, and a panel with none cancels.
                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                    .Where(s => s.BaseEquipment != null && s.BaseEquipment.Id == quadro.Id && !string.IsNullOrWhiteSpace(s.CircuitNumber))
                    .ToList();
                if (circuitos.Count == 0)
                {
                    TaskDialog.Show("Dimensionar Quadro", "O quadro \"" + quadro.Name + "\" não possui circuitos associados.");
                    return Result.Cancelled;
                }

                // Stays null when grouping is not requested or no conduit run exists; consumers
                // then treat each circuit as n = 1 or fall back to its stored F.C.A parameter.
                Dictionary<ElementId, int> agrupados = null;
                var avisosAgrupamento = new List<string>();

                // Agrupamento pela fiação documentada (rotas reais).
                if (janela.AtualizarAgrupados)
                {
                    // Wiring-based counts are preferred, and a non-empty result replaces the
                    // geometric method entirely.
                    Dictionary<ElementId, int> agrupadosLog = CircuitGroupingCalculator.CalculateFromWiring(doc, quadro, circuitos);
                    if (agrupadosLog.Count > 0)
                    {
                        agrupados = agrupadosLog;
                        // Circuits that have connected elements but no entry in the wiring result
                        // are listed in one warning; they get n = 1 when the grouping parameter is
                        // written.
                        List<string> semFiacao = circuitos
                            .Where(c => !agrupadosLog.ContainsKey(c.Id) && c.Elements != null && c.Elements.Size > 0)
                            .Select(c => c.CircuitNumber)
                            .ToList();
                        if (semFiacao.Count > 0)
                            avisosAgrupamento.Add($"Agrupamento: {semFiacao.Count} circuito(s) sem fiação registrada ({string.Join(", ", semFiacao)}) " +
                                "ficaram com n = 1. Rode o \"Documentar Fiação\" nas plantas desses circuitos para um F.C.A preciso.");
                    }
                    else
                    {
                        // An empty wiring result only adds a note here; the geometric walk below
                        // then fills agrupados.
                        avisosAgrupamento.Add("Agrupamento calculado pelo método geométrico (aproximado). Rode o \"Documentar Fiação\" nas plantas do projeto para um F.C.A baseado nas rotas reais.");
                    }
                }

                // Agrupamento geométrico: percorre os trechos de eletroduto a partir do quadro.
                if (janela.AtualizarAgrupados && agrupados == null)
                {
                    // Geometric grouping: conduits are grouped into runs (trechos), each
                    // identified by its index in this list, and the elements connected to each run
                    // are recorded by that index.
                    List<List<Conduit>> trechos = CircuitCollector.GroupConnectedCurves(
                        new FilteredElementCollector(doc).OfClass(typeof(Conduit)).Cast<Conduit>().ToList());
                    int numTrechos = trechos.Count;
                    if (numTrechos > 0)
                    {
                        var elementosPorTrecho = new List<List<Element>>(numTrechos);
                        for (int ti = 0; ti < numTrechos; ti++)
                            elementosPorTrecho.Add(CircuitCollector.GetConduitConnectedElements(trechos[ti]));

                        // Reverse index from element id to the runs it touches; an element listed
                        // on two runs links those runs in the search below, and each run index is
                        // stored once per element.
                        var elementoParaTrechos = new Dictionary<ElementId, List<int>>();
                        for (int ti = 0; ti < numTrechos; ti++)
                        {
                            foreach (Element el in elementosPorTrecho[ti])
                            {
                                if (!elementoParaTrechos.TryGetValue(el.Id, out List<int> lista))
                                    elementoParaTrechos[el.Id] = lista = new List<int>();
                                if (!lista.Contains(ti))
                                    lista.Add(ti);
                            }
                        }

                        // All numbered circuits in the project, used only to find panels that
                        // belong to other feeders.
                        List<ElectricalSystem> circuitosDoProjeto = new FilteredElementCollector(doc)
                            .OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                            .Where(s => s.BaseEquipment != null && !string.IsNullOrWhiteSpace(s.CircuitNumber))
                            .ToList();

                        // Sobe pelos SuperComponents até achar o elemento ligado a algum trecho.
                        FamilyInstance ResolverParaTrecho(FamilyInstance inicio)
                        {
                            // A nested instance may not appear in the run index itself, so the
                            // walk climbs SuperComponent until it reaches one that does, returning
                            // null when none of its hosts is on a run.
                            for (FamilyInstance candidato = inicio; candidato != null; candidato = candidato.SuperComponent as FamilyInstance)
                            {
                                if (elementoParaTrechos.ContainsKey(candidato.Id))
                                    return candidato;
                            }
                            return null;
                        }

                        // Quadros alimentados pelo quadro atual, por circuito.
                        var subQuadros = new HashSet<ElementId>();
                        // Sub-panels are equipment instances other than this panel that this
                        // panel's circuits feed; they are also kept per circuit, so a circuit's
                        // route reaches only the sub-panels it feeds itself.
                        var subQuadrosPorCircuito = new Dictionary<ElementId, HashSet<ElementId>>();
                        foreach (ElectricalSystem circ in circuitos)
                        {
                            foreach (object obj in circ.Elements)
                            {
                                var fi = obj as FamilyInstance;
                                if (fi == null) continue;
                                bool ehQuadro = fi.Category != null && CategoryIds.GetIdValue(fi.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment;
                                if (!ehQuadro || fi.Id == quadro.Id) continue;
                                subQuadros.Add(fi.Id);
                                if (!subQuadrosPorCircuito.TryGetValue(circ.Id, out HashSet<ElementId> conjunto))
                                    subQuadrosPorCircuito[circ.Id] = conjunto = new HashSet<ElementId>();
                                conjunto.Add(fi.Id);
                            }
                        }

                        // Quadros de outros ramais bloqueiam a propagação pelos trechos.
                        var quadrosBloqueio = new HashSet<ElementId>();
                        // A panel is a barrier when it is the base of some circuit and is neither
                        // this panel nor one of its sub-panels; the search never passes through
                        // such an element, which keeps another feeder's conduits out of this
                        // panel's tree.
                        foreach (ElectricalSystem outro in circuitosDoProjeto)
                        {
                            if (outro.BaseEquipment != null && outro.BaseEquipment.Id != quadro.Id && !subQuadros.Contains(outro.BaseEquipment.Id))
                                quadrosBloqueio.Add(outro.BaseEquipment.Id);
                        }

                        // Start set is every run touching this panel; if the panel touches no run,
                        // no run is reached and every circuit ends with n = 1.
                        var trechosIniciais = new HashSet<int>();
                        if (elementoParaTrechos.TryGetValue(quadro.Id, out List<int> trechosDoQuadro))
                        {
                            foreach (int ti in trechosDoQuadro)
                                trechosIniciais.Add(ti);
                        }

                        // Per-run set of circuits passing through it; being a set, a circuit that
                        // reaches a run through two of its elements counts once there.
                        var circuitosPorTrecho = new HashSet<ElementId>[numTrechos];
                        for (int ti = 0; ti < numTrechos; ti++)
                            circuitosPorTrecho[ti] = new HashSet<ElementId>();
                        var trechosPorCircuito = new Dictionary<ElementId, HashSet<int>>();
                        // pai holds the run from which each run was first reached, forming a tree
                        // rooted at the panel's runs; a distancia of -1 marks a run not reached
                        // yet.
                        int[] pai = new int[numTrechos];
                        int[] distancia = new int[numTrechos];
                        for (int ti = 0; ti < numTrechos; ti++)
                        {
                            pai[ti] = -1;
                            distancia[ti] = -1;
                        }

                        // Busca em largura a partir dos trechos que tocam o quadro.
                        var fila = new Queue<int>();
                        foreach (int ti in trechosIniciais)
                        {
                            distancia[ti] = 0;
                            fila.Enqueue(ti);
                        }
                        while (fila.Count > 0)
                        {
                            // A run is enqueued only when first reached, so each run gets exactly
                            // one parent and the loop ends once every reachable run has been
                            // expanded once.
                            int atual = fila.Dequeue();
                            foreach (Element vizinho in elementosPorTrecho[atual])
                            {
                                // Neighbours are the elements listed on the current run; barrier
                                // panels and elements on no run are skipped, so the search moves
                                // between runs only through shared non-barrier elements.
                                if (quadrosBloqueio.Contains(vizinho.Id) || !elementoParaTrechos.TryGetValue(vizinho.Id, out List<int> trechosVizinho))
                                    continue;
                                foreach (int prox in trechosVizinho)
                                {
                                    if (prox != atual && distancia[prox] < 0)
                                    {
                                        distancia[prox] = distancia[atual] + 1;
                                        pai[prox] = atual;
                                        fila.Enqueue(prox);
                                    }
                                }
                            }
                        }

                        // Cada circuito ocupa o caminho do seu ponto até o quadro.
                        foreach (ElectricalSystem circ in circuitos)
                        {
                            var trechosDoCircuito = new HashSet<int>();
                            foreach (object obj in circ.Elements)
                            {
                                var fi = obj as FamilyInstance;
                                if (fi == null) continue;
                                bool ehQuadro = fi.Category != null && CategoryIds.GetIdValue(fi.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment;
                                // Equipment elements are skipped unless they are sub-panels this
                                // circuit feeds, so the base panel itself and unrelated panels add
                                // no route.
                                if (ehQuadro && !(subQuadrosPorCircuito.TryGetValue(circ.Id, out HashSet<ElementId> alimentados) && alimentados.Contains(fi.Id)))
                                    continue;
                                // Maps the circuit's element to the instance actually listed on a
                                // run.
                                FamilyInstance dono = ResolverParaTrecho(fi);
                                if (dono == null || !elementoParaTrechos.TryGetValue(dono.Id, out List<int> trechosDono))
                                    continue;
                                foreach (int ti in trechosDono)
                                {
                                    // Runs not reached from the panel are ignored; from each
                                    // reached run the parent chain is followed back to a root run,
                                    // adding the circuit to every run on the way.
                                    if (distancia[ti] < 0) continue;
                                    int passo = ti;
                                    // HashSet.Add returns false once a run is already on this
                                    // circuit's path, which stops the climb early where two of its
                                    // elements share a branch; a root's parent of -1 also ends it.
                                    while (passo != -1 && trechosDoCircuito.Add(passo))
                                    {
                                        circuitosPorTrecho[passo].Add(circ.Id);
                                        passo = pai[passo];
                                    }
                                }
                            }
                            trechosPorCircuito[circ.Id] = trechosDoCircuito;
                        }

                        // A circuit's n is the largest number of circuits on any run of its path.
                        // Example: circuits 1 and 2 both pass run 0 beside the panel while run 3
                        // carries only circuit 2, so run 0 counts 2 and both get n = 2; a circuit
                        // with no path keeps 1.
                        agrupados = new Dictionary<ElementId, int>();
                        foreach (ElectricalSystem circ in circuitos)
                        {
                            int maxAgrupados = 1;
                            if (trechosPorCircuito.TryGetValue(circ.Id, out HashSet<int> trechosCirc))
                            {
                                foreach (int ti in trechosCirc)
                                {
                                    int qtd = circuitosPorTrecho[ti].Count;
                                    if (qtd > maxAgrupados) maxAgrupados = qtd;
                                }
                            }
                            agrupados[circ.Id] = maxAgrupados;
                        }
                    }
                }

                // Grouping notes are added first so they lead the report; further warnings are
                // appended during the transaction.
                var avisos = new List<string>();
                avisos.AddRange(avisosAgrupamento);
                // Maps a parameter name to the circuit numbers where writing it failed; the report
                // shows one line per name with the count.
                var paramsAusentes = new Dictionary<string, List<string>>();

                // Creates the number list on first use of a name and then appends the circuit
                // number; one circuit can appear under several names.
                void RegisterMissingParam(string nomeParam, ElectricalSystem circuito)
                {
                    if (!paramsAusentes.TryGetValue(nomeParam, out List<string> numeros))
                    {
                        numeros = new List<string>();
                        paramsAusentes[nomeParam] = numeros;
                    }
                    numeros.Add(circuito.CircuitNumber);
                }

                // Counts circuits for which at least one write succeeded, not the number of
                // individual writes.
                int atualizados = 0;
                using (var tx = new Transaction(doc, "Dimensionar Quadro"))
                {
                    tx.Start();
                    // Regenerate before computed values such as currents are read; a failure here
                    // is ignored so sizing still proceeds.
                    try { doc.Regenerate(); } catch { }
                    try
                    {
                        foreach (ElectricalSystem circ in circuitos)
                        {
                            bool mudou = false;

                            // Breaker sizing runs first so that the rating it writes is already on
                            // the circuit when DimensionarSecaoCircuito reads it as a lower bound
                            // for the conductor current. For circuits absent from agrupados it
                            // uses the stored F.C.A, since the new F.C.A is written a few steps
                            // later.
                            if (janela.AtualizarDisjuntor && DimensionarDisjuntorCircuito(circ, janela.MetodoInstalacao, agrupados, avisos))
                                mudou = true;

                            if (janela.AtualizarMetodo)
                            {
                                // A failed write here is not a warning but an entry in the grouped
                                // missing-parameter report.
                                if (!SetInteger(circ, ParamMetodoInstalacao, codigoMetodo))
                                    RegisterMissingParam(ParamMetodoInstalacao, circ);
                                else
                                    mudou = true;
                            }

                            if (janela.AtualizarAgrupados)
                            {
                                // Circuits missing from the grouping map, or all of them when no
                                // map was built, are written as n = 1.
                                int nAgrupados = agrupados != null && agrupados.TryGetValue(circ.Id, out int nLido) ? nLido : 1;
                                if (SetInteger(circ, ParamCircuitosAgrupados, nAgrupados))
                                    mudou = true;
                                else
                                    RegisterMissingParam(ParamCircuitosAgrupados, circ);

                                // F.C.A follows from the method and the same n, and is written to
                                // every F.C.A alias present on the circuit.
                                double fca = GroupingFactors.GetCorrectionFactor(janela.MetodoInstalacao, nAgrupados);
                                if (!SetDoubleAlias(circ, AliasesFca, fca))
                                    RegisterMissingParam(ParamFca, circ);
                                else
                                    mudou = true;
                            }

                            if (janela.AtualizarFct)
                            {
                                // F.C.T is reset to 1.0 whenever this option is on;
                                // ObterFctCircuito reads this value back later in the loop.
                                if (SetDoubleAlias(circ, AliasesFct, 1.0))
                                    mudou = true;
                                else
                                    RegisterMissingParam(ParamFct, circ);
                            }

                            // Section sizing receives RegisterMissingParam, so its
                            // missing-parameter cases join the grouped report instead of becoming
                            // individual warnings.
                            if (janela.AtualizarSecao && DimensionarSecaoCircuito(doc, quadro, circ, janela.MetodoInstalacao, agrupados, avisos, RegisterMissingParam))
                                mudou = true;

                            if (janela.AtualizarL)
                            {
                                // Length is rounded up to whole meters, so 12.3 m becomes 13; a
                                // circuit with no length writes 0.
                                int metros = (int)Math.Ceiling(LerComprimentoCircuitoMetros(circ));
                                if (SetComprimentoConsiderado(circ, metros))
                                    mudou = true;
                                else
                                    avisos.Add("Circuito " + circ.CircuitNumber + ": parâmetro de comprimento (\"L Considerado\"/\"Comprimento Considerado\"/\"Largura Considerada\") ausente ou somente-leitura.");
                            }

                            if (mudou) atualizados++;
                        }

                        // Disjuntor geral do quadro pela corrente de demanda total.
                        if (janela.AtualizarDisjuntor)
                        {
                            // Regenerate before reading the panel's computed demand current, after
                            // all per-circuit writes.
                            try { doc.Regenerate(); } catch { }
                            double demandaInterna = 0.0;
                            var pDemanda = quadro.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_TOTAL_DEMAND_CURRENT_PARAM);
                            if (pDemanda != null && pDemanda.HasValue && pDemanda.StorageType == StorageType.Double)
                                demandaInterna = pDemanda.AsDouble();
                            // Demand is converted from internal units to amperes; zero or missing
                            // demand skips the main breaker with a warning.
                            double demandaA = demandaInterna > 0 ? UnitUtils.ConvertFromInternalUnits(demandaInterna, UnitTypeId.Amperes) : 0.0;
                            if (demandaA > 0)
                            {
                                // Same 1.20 margin as the branch breakers; SetAmperes converts the
                                // chosen size back to internal units before writing.
                                int mcb = BreakerSizing.SelectBreakerSize(demandaA * FatorFolgaDisjuntor);
                                if (!SetAmperes(quadro, BuiltInParameter.RBS_ELEC_PANEL_MCB_RATING_PARAM, mcb))
                                    avisos.Add("Disjuntor geral do quadro: falha ao escrever RBS_ELEC_PANEL_MCB_RATING_PARAM.");
                            }
                            else
                            {
                                avisos.Add("Disjuntor geral do quadro: corrente de demanda = 0; MCB não atribuído.");
                            }
                        }

                        // Spare creation refills circuitos with the panel's current circuits, so
                        // balancing and the report count that follow include the new spares.
                        if (janela.AdicionarReservas)
                            AdicionarCircuitosReservas(doc, quadro, circuitos, avisos);

                        if (janela.BalancearFases)
                            BalancearFasesDoQuadro(doc, quadro, circuitos, avisos);

                        // Runs whatever options were chosen, renaming Reserva/Reposição variants
                        // to exactly "Reserva".
                        ReafirmarNomeReserva(doc, quadro, avisos);

                        // Any exception in the per-circuit loop or the panel-level steps rolls
                        // back every change of this run and the command returns Failed with the
                        // message.
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        tx.RollBack();
                        message = "Erro ao dimensionar quadro: " + ex.Message;
                        return Result.Failed;
                    }
                }

                // The count uses circuitos after any spare additions, so the denominator includes
                // new spares.
                var relatorio = new TaskDialog("Dimensionar Quadro — Relatório")
                {
                    MainInstruction = $"Dimensionamento concluído: {atualizados}/{circuitos.Count} circuito(s) atualizado(s).",
                    MainContent = $"Quadro: {quadro.Name}\nMétodo de instalação (código): {codigoMetodo}"
                };

                // Details appear only when there is something to report: missing-parameter
                // summaries first, then warnings in the order they were collected.
                if (avisos.Count > 0 || paramsAusentes.Count > 0)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (KeyValuePair<string, List<string>> kvp in paramsAusentes)
                    {
                        int qtd = kvp.Value.Count;
                        sb.AppendLine($"• Parâmetro \"{kvp.Key}\" ausente ou somente-leitura em {qtd} circuito(s)" +
                            " — adicione o shared parameter à categoria Electrical Circuits no template.");
                    }
                    foreach (string aviso in avisos)
                        sb.AppendLine("• " + aviso);
                    relatorio.ExpandedContent = sb.ToString();
                }

                relatorio.Show();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A user cancellation raised by Revit inside the command is reported as Cancelled
                // rather than Failed.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        #region === Reservas ===

        private static bool IsReservaOuReposicao(ElectricalSystem cs)
        {
            // A circuit is a spare when its circuit name, or the element name if that parameter is
            // missing or unreadable, equals Reserva, Reposição or Reposicao, ignoring case and
            // surrounding spaces; null gives false.
            if (cs == null) return false;
            string nome;
            try
            {
                nome = cs.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME)?.AsString() ?? cs.Name;
            }
            catch
            {
                nome = cs.Name;
            }
            nome = (nome ?? "").Trim();
            return nome.Equals("Reserva", StringComparison.OrdinalIgnoreCase)
                || nome.Equals("Reposição", StringComparison.OrdinalIgnoreCase)
                || nome.Equals("Reposicao", StringComparison.OrdinalIgnoreCase);
        }

        // Número de reservas conforme a quantidade de circuitos ativos do quadro.
        private static int CalcularNumReservasNBR(int ativos)
        {
            // Active count 1–6 gives 2, 7–12 gives 3 and 13–30 gives 4; above that it is 15 %
            // rounded up, so 31 gives 5 and 40 gives 6; zero or negative gives 0.
            if (ativos <= 0) return 0;
            if (ativos <= 6) return 2;
            if (ativos <= 12) return 3;
            if (ativos <= 30) return 4;
            return (int)Math.Ceiling(0.15 * ativos);
        }

        private static void AdicionarCircuitosReservas(Document doc, FamilyInstance quadro, List<ElectricalSystem> circuitos, List<string> avisos)
        {
            // Existing spares count toward the target, so 10 active circuits with 1 spare add 3 −
            // 1 = 2; the figures go to the report even when nothing is added.
            int existentes = circuitos.Count(IsReservaOuReposicao);
            int ativos = circuitos.Count - existentes;
            int alvo = CalcularNumReservasNBR(ativos);
            int aAdicionar = Math.Max(0, alvo - existentes);
            avisos.Add($"Reservas — N ativos={ativos}, alvo NBR={alvo}, existentes={existentes}, a adicionar={aAdicionar}.");
            if (aAdicionar == 0) return;

            // Spares are created through this panel's schedule view; without one nothing is added.
            PanelScheduleView view = new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>()
                .FirstOrDefault(v => v.GetPanel() == quadro.Id);
            if (view == null)
            {
                avisos.Add("Reservas: PanelScheduleView do quadro não encontrado.");
                return;
            }

            // Used only for the final refresh of circuitos, so only numbered circuits come back to
            // the caller.
            bool IsQuadroCircuit(ElectricalSystem s) =>
                s.BaseEquipment != null && s.BaseEquipment.Id == quadro.Id && !string.IsNullOrWhiteSpace(s.CircuitNumber);

            // Snapshot of every circuit based on this panel, numbered or not, taken before and
            // after each AddSpare to find the element it created.
            HashSet<ElementId> CollectCircuitIds()
            {
                var ids = new HashSet<ElementId>();
                foreach (ElectricalSystem s in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                             .Where(s => s.BaseEquipment != null && s.BaseEquipment.Id == quadro.Id))
                    ids.Add(s.Id);
                return ids;
            }

            // Load given to each new spare, converted once to internal units for both the write
            // and the read-back comparison.
            double vaReservaInterno = UnitUtils.ConvertToInternalUnits(1200.0, UnitTypeId.VoltAmperes);
            int adicionados = 0;

            // Scans at most 400 rows and stops once enough spares are accepted; only column 1 of
            // rows inside the circuit table is tried.
            for (int row = 1; row <= 400 && adicionados < aAdicionar; row++)
            {
                bool naTabela;
                try { naTabela = view.IsRowInCircuitTable(row); } catch { naTabela = false; }
                if (!naTabela) continue;

                int col = 1;
                ElectricalSystem ocupante = null;
                try { ocupante = view.GetCircuitByCell(row, col); } catch { }
                // Occupied cells and cells already marked as spare are skipped; a throwing query
                // counts as empty or not spare.
                if (ocupante != null) continue;

                bool jaReserva = false;
                try { jaReserva = view.IsSpare(row, col); } catch { }
                if (jaReserva) continue;

                HashSet<ElementId> antes = CollectCircuitIds();
                try
                {
                    // A failed AddSpare is logged and the scan moves on to the next row.
                    view.AddSpare(row, col);
                }
                catch (Exception ex)
                {
                    avisos.Add($"Reserva ({row},{col}): falha ao criar ({ex.Message}).");
                    continue;
                }
                try { doc.Regenerate(); } catch { }

                // The set difference leaves the ids that appeared with this spare; the first that
                // resolves to an ElectricalSystem is taken as the new spare.
                HashSet<ElementId> novos = CollectCircuitIds();
                novos.ExceptWith(antes);
                ElectricalSystem reserva = null;
                foreach (ElementId id in novos)
                {
                    reserva = doc.GetElement(id) as ElectricalSystem;
                    if (reserva != null) break;
                }

                bool aceitou = false;
                if (reserva != null)
                {
                    try
                    {
                        var pVa = reserva.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);
                        // The spare is accepted only if its apparent load is a writable Double and
                        // reads back at least the requested value after regenerating.
                        if (pVa != null && !pVa.IsReadOnly && pVa.StorageType == StorageType.Double)
                        {
                            pVa.Set(vaReservaInterno);
                            try { doc.Regenerate(); } catch { }
                            double lido = 0.0;
                            try { lido = pVa.AsDouble(); } catch { }
                            if (lido >= vaReservaInterno - 1e-6) aceitou = true;
                        }
                    }
                    catch { }
                }

                // A rejected spare is undone: the created circuit is deleted when it was found,
                // otherwise the spare mark is removed from the cell, so rejected rows keep
                // nothing.
                if (!aceitou)
                {
                    avisos.Add($"Reserva ({row},{col}): row não aceita 1200 VA — descartada.");
                    if (reserva != null)
                    {
                        try { doc.Delete(reserva.Id); }
                        catch (Exception ex) { avisos.Add($"Reserva ({row},{col}): doc.Delete falhou ({ex.Message})."); }
                    }
                    else
                    {
                        try { view.RemoveSpare(row, col); }
                        catch (Exception ex) { avisos.Add($"Reserva ({row},{col}): RemoveSpare falhou ({ex.Message})."); }
                    }
                    try { doc.Regenerate(); } catch { }
                }
                else
                {
                    try
                    {
                        // Naming is best effort; a failure is logged but the spare still counts as
                        // added.
                        var pNome = reserva.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME);
                        if (pNome != null && !pNome.IsReadOnly && pNome.StorageType == StorageType.String)
                            pNome.Set("Reserva");
                    }
                    catch (Exception ex)
                    {
                        avisos.Add($"Reserva ({row},{col}): nome não setado ({ex.Message}).");
                    }
                    avisos.Add($"Reserva ({row},{col}): 1200 VA confirmado.");
                    adicionados++;
                }
            }

            avisos.Add($"Reservas — {adicionados} circuito(s) Reserva adicionado(s).");
            try { doc.Regenerate(); } catch { }

            // The caller's list object is cleared and refilled in place, which is how Execute sees
            // the new spares without a return value.
            List<ElectricalSystem> atualizados = new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                .Where(IsQuadroCircuit)
                .ToList();
            circuitos.Clear();
            circuitos.AddRange(atualizados);
        }

        // Garante que os circuitos Reserva/Reposição do quadro mantenham o nome "Reserva".
        private static void ReafirmarNomeReserva(Document doc, FamilyInstance quadro, List<string> avisos)
        {
            // Only numbered circuits of this panel are checked; the query runs after spares and
            // balancing, so new spares are included.
            var circuitosQuadro = new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                .Where(s => s.BaseEquipment != null && s.BaseEquipment.Id == quadro.Id && !string.IsNullOrWhiteSpace(s.CircuitNumber));

            foreach (ElectricalSystem cs in circuitosQuadro)
            {
                if (!IsReservaOuReposicao(cs)) continue;
                var p = cs.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) continue;

                string atual = "";
                try { atual = p.AsString() ?? ""; } catch { }
                // Exact, case-sensitive comparison: "reserva" or "Reposição" are rewritten as
                // "Reserva", while an exact match is left alone to avoid a needless write.
                if (atual.Equals("Reserva", StringComparison.Ordinal)) continue;

                try { p.Set("Reserva"); }
                catch (Exception ex)
                {
                    avisos.Add($"Circuito {cs.CircuitNumber}: falha ao reafirmar nome 'Reserva' ({ex.Message}).");
                }
            }
        }
        #endregion

        #region === Balanceamento de fases ===

        /// <summary>Redistribui os circuitos mono/bifásicos do quadro entre as fases: atribuição LPT
        /// (decrescente por VA por fase, cada circuito na fase — ou par adjacente — de menor soma),
        /// seguida de trocas iterativas que reduzam o spread. Circuitos trifásicos não são movidos.
        /// O plano é aplicado pela API do Panel Schedule descoberta por reflexão.</summary>
        private static void BalancearFasesDoQuadro(
            Document doc,
            FamilyInstance quadro,
            List<ElectricalSystem> circuitos,
            List<string> avisos)
        {
            // Balancing also works through this panel's schedule view; without one the step ends
            // with a warning and no change.
            PanelScheduleView view = new FilteredElementCollector(doc)
                .OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>()
                .FirstOrDefault(v => v.GetPanel() == quadro.Id);
            if (view == null)
            {
                avisos.Add("Balanceamento: Panel Schedule do quadro não encontrado.");
                return;
            }

            int numFases = LerNumFasesQuadro(quadro);   // 1=mono, 2=bifásico, 3=trifásico
            avisos.Add($"Balanceamento — quadro com {numFases} fase(s).");

            // Tenta mover o circuito para a fase alvo regravando o slot inicial.
            // Retorna o novo slot, -1 sem slot, -2 se o parâmetro não aceitar escrita.
            int MoveToPhaseSlot(ElectricalSystem circuito, int alvoFase)
            {
                // Slots are counted in pairs per phase, so phase = ((slot − 1) / 2) mod numFases.
                // Example with 3 phases: slot 7 gives 3 mod 3 = 0, phase A; reaching B needs ((1 −
                // 0 + 3) mod 3) × 2 = 2, so slot 9, which gives 4 mod 3 = 1.
                int slot = LerSlotInicial(circuito);
                if (slot <= 0) return -1;
                int faseDoSlot = (slot - 1) / 2 % numFases;
                if (faseDoSlot == alvoFase) return slot;
                int deslocamento = (alvoFase - faseDoSlot + numFases) % numFases * 2;
                int novoSlot = slot + deslocamento;
                var pSlot = circuito.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT);
                // Used only when the schedule view offers no slot-moving method; a read-only or
                // rejecting START_SLOT returns -2 to that caller.
                if (pSlot == null || pSlot.IsReadOnly) return -2;
                try
                {
                    pSlot.Set(novoSlot);
                    return novoSlot;
                }
                catch { return -2; }
            }

            // Reunir circuitos elegíveis: 1 polo (mono) ou 2 polos (bifásico), VA total > 0.
            var elegiveis = new List<(ElectricalSystem cs, double vaPorFase, double vaTotal, int polos)>();
            foreach (var cs in circuitos)
            {
                // Three-pole circuits are never moved and take no part in the phase sums.
                int po = cs.PolesNumber;                 // 1 = mono, 2 = bifásico, 3 = trifásico
                if (po != 1 && po != 2) continue;
                var vaPorFaseCs = LerVAPorFaseCircuito(cs);
                var (a, b, c) = vaPorFaseCs;
                double total = a + b + c;
                // Total load is the sum of the per-phase apparent loads, falling back to the
                // circuit's apparent load when every phase reads 0; circuits still at 0 are left
                // out.
                if (total <= 0) total = LerPotenciaAparenteVA(cs);   // fallback quando as fases vêm zeradas
                if (total <= 0) continue;
                // Load per occupied phase: a 2-pole circuit of 3000 VA contributes 1500 VA to each
                // of its two phases.
                double porFase = total / po;
                elegiveis.Add((cs, porFase, total, po));
            }
            // Ordena decrescente pelo porFase para o LPT
            elegiveis.Sort((a, b) =>
            {
                // Largest per-phase load first, as LPT needs; ties are ordered by circuit number
                // so the plan repeats between runs.
                int cmp = b.vaPorFase.CompareTo(a.vaPorFase);
                return cmp != 0 ? cmp : string.Compare(a.cs.CircuitNumber, b.cs.CircuitNumber, StringComparison.OrdinalIgnoreCase);
            });

            // Max minus min over all three entries of the sums array.
            double Spread(double[] arr) => arr.Max() - arr.Min();

            avisos.Add($"Balanceamento — {elegiveis.Count}/{circuitos.Count} circuito(s) elegíveis (mono/bifásicos com VA > 0).");
            // Each eligible circuit is logged with its current slot and phase before anything
            // changes.
            foreach (var e in elegiveis)
            {
                int s = LerSlotInicial(e.cs);
                string faseLetra = FaseLetra(FaseAtualDoCircuito(e.cs, e.polos), e.polos);
                avisos.Add($"  • Elegível: Circuito {e.cs.CircuitNumber} — {e.polos}P, {e.vaTotal:F0}VA ({e.vaPorFase:F0}VA/fase), slot {s} (fase {faseLetra}).");
            }
            if (elegiveis.Count == 0) return;

            // === Algoritmo: LPT generalizado ===
            double[] somas = new double[3];
            // For 1-pole circuits the value is a phase index; for 2-pole circuits it is the first
            // phase of an adjacent pair, 0 = AB, 1 = BC, 2 = CA.
            var planoPorCircuito = new Dictionary<ElementId, int>();   // ElementId → fase alvo (0..2)

            foreach (var e in elegiveis)
            {
                if (e.polos == 1)
                {
                    // Mono: joga na menor fase atual
                    int alvo = 0;
                    // Only the first numFases entries compete, and strict < keeps ties on the
                    // lowest index. Example: sums [1000, 800, 800] and a 500 VA circuit go to B,
                    // giving [1000, 1300, 800].
                    for (int i = 1; i < numFases; i++) if (somas[i] < somas[alvo]) alvo = i;
                    somas[alvo] += e.vaPorFase;
                    planoPorCircuito[e.cs.Id] = alvo;
                }
                else if (numFases == 2)
                {
                    // Bifásico em sistema bifásico: ocupa AMBAS as fases com vaPorFase cada
                    somas[0] += e.vaPorFase; somas[1] += e.vaPorFase;
                    // In a two-phase panel the only pair is AB, so nothing is chosen and the plan
                    // is 0.
                    planoPorCircuito[e.cs.Id] = 0;   // par (AB)
                }
                else
                {
                    // Bifásico em sistema trifásico: escolhe o par adjacente que minimiza o
                    // tuple (max, soma).
                    int melhorPar = 0;
                    // Example: sums [1000, 400, 300] and 500 VA per phase give AB (1500, 900), BC
                    // (900, 800) and CA (800, 1500); BC has the lowest maximum, so pair 1 is
                    // planned. The 1e-9 tolerance lets near-equal maxima fall to the total-sum
                    // tiebreak.
                    double melhorMax = double.MaxValue, melhorSoma = double.MaxValue;
                    for (int p = 0; p < 3; p++)
                    {
                        int fA = p, fB = (p + 1) % 3;
                        double novoA = somas[fA] + e.vaPorFase;
                        double novoB = somas[fB] + e.vaPorFase;
                        double max = Math.Max(novoA, novoB);
                        double soma = novoA + novoB;
                        if (max < melhorMax - 1e-9 || (Math.Abs(max - melhorMax) < 1e-9 && soma < melhorSoma))
                        {
                            melhorMax = max; melhorSoma = soma; melhorPar = p;
                        }
                    }
                    somas[melhorPar] += e.vaPorFase;
                    somas[(melhorPar + 1) % 3] += e.vaPorFase;
                    planoPorCircuito[e.cs.Id] = melhorPar;
                }
            }

            // === Trocas iterativas: muda a fase de circuitos individuais
            //     quando isso reduz o spread, até convergir ou atingir o limite.
            bool trocou = true;
            // Passes repeat while any move helped, up to 20 times, so the loop always ends even if
            // moves keep trading small gains.
            int iteracoes = 20;
            while (trocou && iteracoes-- > 0)
            {
                trocou = false;

                // Pass 1: mono
                foreach (var e in elegiveis)
                {
                    if (e.polos != 1) continue;
                    int fAtual = planoPorCircuito[e.cs.Id];
                    double spreadAtual = Spread(somas);
                    // Each other phase is tried by moving the load inside the sums array; the move
                    // stays only if the spread drops by more than 1e-6, otherwise it is undone, so
                    // somas always matches planoPorCircuito.
                    for (int fAlvo = 0; fAlvo < numFases; fAlvo++)
                    {
                        if (fAlvo == fAtual) continue;
                        somas[fAtual] -= e.vaPorFase;
                        somas[fAlvo]  += e.vaPorFase;
                        double spreadNovo = Spread(somas);
                        if (spreadNovo + 1e-6 < spreadAtual)
                        {
                            planoPorCircuito[e.cs.Id] = fAlvo;
                            spreadAtual = spreadNovo;
                            fAtual = fAlvo;
                            trocou = true;
                        }
                        else
                        {
                            // Volta, não melhorou
                            somas[fAtual] += e.vaPorFase;
                            somas[fAlvo]  -= e.vaPorFase;
                        }
                    }
                }

                // Pass 2: bifásico — testa os 3 pares válidos
                if (numFases >= 3)
                {
                    // Two-pole circuits are reconsidered only in three-phase panels; a pair move
                    // takes the load off both phases of the old pair and puts it on both of the
                    // new pair.
                    foreach (var e in elegiveis)
                    {
                        if (e.polos != 2) continue;
                        int fAtual = planoPorCircuito[e.cs.Id];
                        double spreadAtual = Spread(somas);
                        for (int pAlvo = 0; pAlvo < 3; pAlvo++)
                        {
                            if (pAlvo == fAtual) continue;
                            // Desfaz atual: os 2 do par fAtual saem
                            somas[fAtual]             -= e.vaPorFase;
                            somas[(fAtual + 1) % 3]   -= e.vaPorFase;
                            // Aplica novo: par pAlvo entra
                            somas[pAlvo]              += e.vaPorFase;
                            somas[(pAlvo + 1) % 3]    += e.vaPorFase;
                            double spreadNovo = Spread(somas);
                            if (spreadNovo + 1e-6 < spreadAtual)
                            {
                                planoPorCircuito[e.cs.Id] = pAlvo;
                                spreadAtual = spreadNovo;
                                fAtual = pAlvo;
                                trocou = true;
                            }
                            else
                            {
                                // Volta
                                somas[fAtual]             += e.vaPorFase;
                                somas[(fAtual + 1) % 3]   += e.vaPorFase;
                                somas[pAlvo]              -= e.vaPorFase;
                                somas[(pAlvo + 1) % 3]    -= e.vaPorFase;
                            }
                        }
                    }
                }
            }

            // Two-phase panels report |A − B|, ignoring the C entry, which no step of the
            // two-phase plan ever fills.
            double spreadFinal = numFases == 2
                ? Math.Abs(somas[0] - somas[1])
                : Spread(somas);
            avisos.Add(numFases == 2
                ? $"Balanceamento — totais PLANEJADOS: A={somas[0]:F0}VA, B={somas[1]:F0}VA (spread={spreadFinal:F0}VA)."
                : $"Balanceamento — totais PLANEJADOS: A={somas[0]:F0}VA, B={somas[1]:F0}VA, C={somas[2]:F0}VA (spread={spreadFinal:F0}VA).");

            foreach (var e in elegiveis)
            {
                int alvo = planoPorCircuito[e.cs.Id];
                // Labels follow the plan encoding: a single phase A/B/C for 1-pole circuits, a
                // pair AB/BC/CA for 2-pole circuits.
                string label = e.polos == 1
                    ? (alvo == 0 ? "A" : alvo == 1 ? "B" : "C")
                    : (alvo == 0 ? "AB" : alvo == 1 ? "BC" : "CA");
                avisos.Add($"  • Plano: Circuito {e.cs.CircuitNumber} ({e.polos}P, {e.vaTotal:F0}VA) → {label}.");
            }

            // === Aplicar movimentações ===
            // Prioridade: SwitchPhases (via GetCellsBySlotNumber), depois CycleSlots, depois MoveSlot*.
            var tPvt = typeof(PanelScheduleView);

            // Schedule-view methods are found by name and signature at run time, so the command
            // runs whether or not this Revit version has them; each missing one is null.
            var mSwitchPhases = tPvt.GetMethod("SwitchPhases", new[] { typeof(int), typeof(int) });
            // GetCellsBySlotNumber is matched with two by-reference IList<int> parameters; after
            // Invoke, reflection leaves their output values in the args array.
            var mGetCells     = tPvt.GetMethod("GetCellsBySlotNumber", new[] { typeof(int), typeof(IList<int>).MakeByRefType(), typeof(IList<int>).MakeByRefType() });
            // The first existing move method among the three names is used.
            var mMoveSlot     = tPvt.GetMethod("MoveSlotFrom", new[] { typeof(int), typeof(int) })
                                 ?? tPvt.GetMethod("MoveSlotTo", new[] { typeof(int), typeof(int) })
                                 ?? tPvt.GetMethod("MoveSlot",   new[] { typeof(int), typeof(int) });
            var mCycleSlots   = tPvt.GetMethod("CycleSlots", new[] { typeof(int) });

            avisos.Add($"Balanceamento — métodos detectados: SwitchPhases={mSwitchPhases != null}, CycleSlots={mCycleSlots != null}, Move={mMoveSlot?.Name ?? "nenhum"}.");

            // With no usable method, the warning lists the view's methods whose names mention
            // slots, moves, phases, cycles or circuits, and the plan falls back to rewriting
            // START_SLOT directly.
            if (mSwitchPhases == null && mMoveSlot == null && mCycleSlots == null)
            {
                avisos.Add("Balanceamento: API de movimentação de slot não encontrada. Métodos candidatos no PanelScheduleView: [" +
                    string.Join(" | ", tPvt.GetMethods().Where(m => m.Name.IndexOf("Slot", StringComparison.OrdinalIgnoreCase) >= 0
                                                                  || m.Name.IndexOf("Move", StringComparison.OrdinalIgnoreCase) >= 0
                                                                  || m.Name.IndexOf("Phase", StringComparison.OrdinalIgnoreCase) >= 0
                                                                  || m.Name.IndexOf("Cycle", StringComparison.OrdinalIgnoreCase) >= 0
                                                                  || m.Name.IndexOf("Circuit", StringComparison.OrdinalIgnoreCase) >= 0
                                                                  ).Select(m => m.Name + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name)) + ")").Distinct()) +
                    "].");

                // Sem API de slot: tenta regravar o slot inicial e avisa quando ele é somente-leitura.
                foreach (var kvp in planoPorCircuito)
                {
                    var cs = doc.GetElement(kvp.Key) as ElectricalSystem;
                    if (cs == null) continue;
                    // Only -2 is reported here; successful moves and circuits without a slot
                    // produce no message.
                    if (MoveToPhaseSlot(cs, kvp.Value) == -2)
                        avisos.Add($"Circuito {cs.CircuitNumber}: START_SLOT é read-only nesta versão do Revit — balanceamento indisponível.");
                }
                return;
            }

            // Only the slot-move path uses this bound; it is replaced by the view's own maximum
            // when a method or property for it exists and can be read.
            int maxSlots = 84;    // limite usado pelo caminho de fallback de move
            var getMax = tPvt.GetMethod("GetMaxNumberOfSlots", Type.EmptyTypes);
            if (getMax != null)
            {
                try { maxSlots = (int)getMax.Invoke(view, null); } catch { }
            }
            else
            {
                var prop = tPvt.GetProperty("MaxNumberOfSlots");
                if (prop != null) { try { maxSlots = (int)prop.GetValue(view); } catch { } }
            }

            foreach (var kvp in planoPorCircuito)
            {
                var cs = doc.GetElement(kvp.Key) as ElectricalSystem;
                if (cs == null) continue;
                int faseDesejada = kvp.Value;                    // 0=A, 1=B (ou par AB), 2=C (ou par BC)
                int slotInicial = LerSlotInicial(cs);
                if (slotInicial <= 0) { avisos.Add($"Circuito {cs.CircuitNumber}: slot inicial não disponível."); continue; }

                // Every plan key came from elegiveis, so First always finds its entry.
                int polosCs = elegiveis.First(x => x.cs.Id == cs.Id).polos;
                int faseAtual = FaseAtualDoCircuito(cs, polosCs);
                // The current phase comes from which per-phase loads are non-zero, so a circuit
                // whose phases all read 0 cannot be moved.
                if (faseAtual < 0) { avisos.Add($"Circuito {cs.CircuitNumber}: fase atual não detectada via PHASEA/B/C."); continue; }
                if (faseAtual == faseDesejada)
                {
                    avisos.Add($"Circuito {cs.CircuitNumber}: já em fase {FaseLetra(faseDesejada, polosCs)} (slot {slotInicial}).");
                    continue;
                }

                bool convergiu = false;
                int chamadasFeitas = 0;
                int faseCorrente = faseAtual;

                // Up to six attempts per circuit; slot and phase are read again before each one
                // because every call changes the schedule.
                int loopMax = 6;
                while (loopMax-- > 0)
                {
                    int slotAgora = LerSlotInicial(cs);
                    if (slotAgora <= 0)
                    {
                        avisos.Add($"Circuito {cs.CircuitNumber}: slot perdido após switch.");
                        break;
                    }

                    faseCorrente = FaseAtualDoCircuito(cs, polosCs);
                    if (faseCorrente < 0) { avisos.Add($"Circuito {cs.CircuitNumber}: fase pós-switch não detectada."); break; }
                    if (faseCorrente == faseDesejada) { convergiu = true; break; }

                    try
                    {
                        if (mSwitchPhases != null && mGetCells != null)
                        {
                            // GetCellsBySlotNumber → SwitchPhases(primeira célula, segunda célula).
                            var args = new object[] { slotAgora, null, null };
                            mGetCells.Invoke(view, args);
                            var firstCell = args[1] as IList<int>;
                            var secCell   = args[2] as IList<int>;

                            // When either cell list is null or the first is empty, attempts stop
                            // for this circuit.
                            if (firstCell == null || secCell == null || firstCell.Count == 0)
                            {
                                avisos.Add($"Circuito {cs.CircuitNumber}: célula do slot {slotAgora} não localizada.");
                                break;
                            }

                            mSwitchPhases.Invoke(view, new object[] { firstCell[0], secCell[0] });
                        }
                        else if (mCycleSlots != null)
                        {
                            // CycleSlots is invoked on the current slot on each attempt; the loop
                            // checks the phase after every call until it matches or attempts run
                            // out.
                            mCycleSlots.Invoke(view, new object[] { slotAgora });
                        }
                        else
                        {
                            // Last resort moves the circuit two slots on, which under the
                            // slot-pair numbering advances it one phase position, bounded by
                            // maxSlots.
                            int novoSlot = slotAgora + 2;
                            if (novoSlot > maxSlots)
                            {
                                avisos.Add($"Circuito {cs.CircuitNumber}: sem slot livre (fim do quadro).");
                                break;
                            }
                            mMoveSlot.Invoke(view, new object[] { slotAgora, novoSlot });
                        }
                        // Regenerate so the per-phase loads, and therefore FaseAtualDoCircuito,
                        // reflect the call just made.
                        doc.Regenerate();
                        chamadasFeitas++;
                    }
                    catch (TargetInvocationException tie)
                    {
                        avisos.Add($"Circuito {cs.CircuitNumber}: falha na chamada {chamadasFeitas + 1} ({tie.InnerException?.Message ?? tie.Message}).");
                        break;
                    }
                    catch (Exception ex)
                    {
                        avisos.Add($"Circuito {cs.CircuitNumber}: falha na chamada {chamadasFeitas + 1} ({ex.Message}).");
                        break;
                    }
                }

                // Reports the move from the phase found before the loop to the target, or where it
                // stopped; chamadasFeitas counts only calls that completed.
                if (convergiu)
                    avisos.Add($"Circuito {cs.CircuitNumber}: fase {FaseLetra(faseAtual, polosCs)} → {FaseLetra(faseDesejada, polosCs)} ({chamadasFeitas} chamada{(chamadasFeitas > 1 ? "s" : "")}).");
                else
                    avisos.Add($"Circuito {cs.CircuitNumber}: NÃO convergiu para fase {FaseLetra(faseDesejada, polosCs)} (parou em {FaseLetra(faseCorrente, polosCs)} após {chamadasFeitas} chamada(s)).");
            }

            // Recalcula o balanço real após as movimentações.
            try { doc.Regenerate(); } catch { }
            // Actual totals come from the panel's own per-phase loads after regeneration, so they
            // can differ from the planned sums, which covered only eligible circuits.
            var (regA, regB, regC) = LerVAPorFaseQuadro(quadro);
            double spreadReal = numFases == 2
                ? Math.Abs(regA - regB)
                : Math.Max(regA, Math.Max(regB, regC)) - Math.Min(regA, Math.Min(regB, regC));
            avisos.Add(numFases == 2
                ? $"Balanceamento — totais REAIS pós-aplicação: A={regA:F0}VA, B={regB:F0}VA (spread={spreadReal:F0}VA)."
                : $"Balanceamento — totais REAIS pós-aplicação: A={regA:F0}VA, B={regB:F0}VA, C={regC:F0}VA (spread={spreadReal:F0}VA).");
        }

        /// <summary>Retorna índice da fase atual do circuito baseado em PHASEA (0), PHASEB (1), PHASEC (2); para bifásicos, o par AB (0), BC (1) ou CA (2). -1 se não identificado.</summary>
        private static int FaseAtualDoCircuito(ElectricalSystem cs, int polos)
        {
            // Only the pattern of non-zero phases matters, not their size. Example: a 2-pole
            // circuit with load on A and C and none on B is CA, index 2; any other pattern, or a
            // 3-pole circuit, gives -1.
            var (vaA, vaB3fases, vaC) = LerVAPorFaseCircuito(cs);
            bool temA = vaA > 0, temB = vaB3fases > 0, temC = vaC > 0;
            if (polos == 1)
            {
                if (temA && !temB && !temC) return 0;
                if (temB && !temA && !temC) return 1;
                if (temC && !temA && !temB) return 2;
                return -1;
            }
            if (polos == 2)
            {
                if (temA && temB && !temC) return 0;   // AB
                if (temB && temC && !temA) return 1;   // BC
                if (temC && temA && !temB) return 2;   // CA
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// An index outside 0..2, such as the -1 from FaseAtualDoCircuito, prints "?".
        /// </summary>
        private static string FaseLetra(int idx, int polos)
        {
            if (polos == 2)
            {
                switch (idx)
                {
                    case 2: return "CA";
                    case 1: return "BC";
                    case 0: return "AB";
                }
                return "?";
            }
            switch (idx)
            {
                case 2: return "C";
                case 1: return "B";
                case 0: return "A";
            }
            return "?";
        }

        /// <summary>
        /// Per-phase apparent loads in VA; each missing or non-positive phase reads 0.
        /// </summary>
        private static (double A, double B, double C) LerVAPorFaseCircuito(ElectricalSystem cs)
        {
            double a = LerVAFase(cs, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA);
            double b = LerVAFase(cs, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB);
            double c = LerVAFase(cs, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC);
            return (a, b, c);
        }

        /// <summary>
        /// Same reading on the panel, used for the actual totals after balancing.
        /// </summary>
        private static (double A, double B, double C) LerVAPorFaseQuadro(FamilyInstance quadro)
        {
            double a = LerVAFase(quadro, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA);
            double b = LerVAFase(quadro, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB);
            double c = LerVAFase(quadro, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC);
            return (a, b, c);
        }

        /// <summary>
        /// Returns VA converted from internal units, or the raw value if the conversion throws;
        /// missing, empty, non-Double or non-positive values give 0.
        /// </summary>
        private static double LerVAFase(Element el, BuiltInParameter bip)
        {
            var p = el.get_Parameter(bip);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return 0.0;
            double raw = p.AsDouble();
            if (raw <= 0) return 0.0;
            try { return UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.VoltAmperes); } catch { return raw; }
        }

        /// <summary>
        /// Total apparent load of the circuit in VA under the same rules as LerVAFase; it is the
        /// fallback when all phases read 0.
        /// </summary>
        private static double LerPotenciaAparenteVA(ElectricalSystem c)
        {
            var p = c.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return 0.0;
            double raw = p.AsDouble();
            if (raw <= 0) return 0.0;
            try { return UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.VoltAmperes); } catch { return raw; }
        }

        /// <summary>Lê o slot inicial do circuito (StorageType.Integer); 0 se indisponível.</summary>
        private static int LerSlotInicial(ElectricalSystem c)
        {
            // A missing, empty or non-Integer START_SLOT gives 0, which callers treat as no slot.
            var p = c.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_START_SLOT);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Integer) return 0;
            return p.AsInteger();
        }
        #endregion


        /// <summary>
        /// Dimensiona o disjuntor do circuito em função da corrente de projeto
        /// e dos fatores de correção (F.C.A e F.C.T):
        ///     I_disjuntor = padrão comercial ≥ I_projeto / (F.C.A × F.C.T) × FatorFolgaDisjuntor
        /// Sem corrente de projeto o disjuntor não é atribuído.
        /// </summary>
        public static bool DimensionarDisjuntorCircuito(
            ElectricalSystem c,
            MetodoInstalacaoNBR metodo,
            Dictionary<ElementId, int> agrupadosPorCircuito,
            List<string> avisos)
        {
            // Design current is the largest of the circuit's apparent current readings, so the
            // most loaded phase governs.
            double correnteProjeto = LerCorrenteProjeto(c);

            if (correnteProjeto <= 0)
            {
                avisos.Add("Circuito " + c.CircuitNumber + ": corrente de projeto = 0; disjuntor não atribuído.");
                return false;
            }

            double fca = ObterFcaCircuito(c, metodo, agrupadosPorCircuito);
            double fct = ObterFctCircuito(c);

            // Factors are floored at 0.01 so the division stays finite. Example: 20 A with F.C.A
            // 0.8 and F.C.T 1.0 gives 20 / 0.8 × 1.2 = 30 A passed to
            // BreakerSizing.SelectBreakerSize.
            int disjuntorADefinir = BreakerSizing.SelectBreakerSize(correnteProjeto / Math.Max(fca, 0.01) / Math.Max(fct, 0.01) * FatorFolgaDisjuntor);

            // Written in amperes to the circuit rating; false for a missing, read-only or
            // non-Double parameter.
            if (SetAmperes(c, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM, disjuntorADefinir))
                return true;

            avisos.Add("Circuito " + c.CircuitNumber + ": falha ao escrever disjuntor.");
            return false;
        }

        /// <summary>
        /// Dimensiona a seção do condutor pela corrente ajustada (NBR 5410) e grava a seção adotada,
        /// o CableType/CableSize do circuito e o parâmetro de pré-dimensionamento.
        /// </summary>
        public static bool DimensionarSecaoCircuito(
            Document doc,
            FamilyInstance quadro,
            ElectricalSystem c,
            MetodoInstalacaoNBR metodo,
            Dictionary<ElementId, int> agrupadosPorCircuito,
            List<string> avisos,
            Action<string, ElectricalSystem> registrarParamAusente = null)
        {
            // Missing parameters go to the caller's grouped report when a callback is given,
            // otherwise each becomes its own warning.
            Action<string, ElectricalSystem> onParamAusente = registrarParamAusente
                ?? ((nomeParam, circ) => avisos.Add($"Circuito {circ.CircuitNumber}: parâmetro \"{nomeParam}\" ausente ou somente-leitura."));

            bool algumaCoisaMudou = false;

            // --- Número de condutores carregados pelo esquema de fiação do circuito ---
            int polosCs = 0;
            // Poles, and whether the circuit feeds another panel, choose the default wiring scheme
            // when the ESQUEMA parameter gives none.
            try { polosCs = c.PolesNumber; } catch { }
            bool entreQD = CircuitoAlimentaQD(c, quadro.Id);
            string esquemaBase = LerEsquemaCondutores(c, polosCs, entreQD);
            // The loaded conductor count comes from the catalog; a non-positive answer falls back
            // to counting F letters, which gives 2 or 3.
            int numCarregados = CableTableCatalog.GetConductorCount(esquemaBase);
            if (numCarregados <= 0) numCarregados = ContarCondutoresCarregados(esquemaBase); // fallback interno

            // Se o circuito não tem tipo de cabo válido, atribui um pela convenção de nomes.
            EnsureCircuitWireType(doc, c, metodo, numCarregados);

            // Regenerate after a possible cable type change, before currents and the wire size are
            // read.
            try { doc.Regenerate(); } catch { }

            // --- Bitola alvo pelo método atual ---
            double secaoAlvo = 0.0;

            double correnteProjetoSecao = LerCorrenteProjeto(c);
            if (correnteProjetoSecao > 0)
            {
                double fca = ObterFcaCircuito(c, metodo, agrupadosPorCircuito);
                double fct = ObterFctCircuito(c);
                double correnteAjustada = correnteProjetoSecao / Math.Max(fca, 0.01) / Math.Max(fct, 0.01);
                double correnteDisjuntor = LerCorrenteDisjuntor(c);
                // The conductor must carry at least the breaker rating: with 20 A design current
                // and F.C.A 0.7 the adjusted current is about 28.6 A, but a 32 A breaker makes 32
                // A the current used to select the section.
                double correnteParaIz = Math.Max(correnteAjustada, correnteDisjuntor);

                secaoAlvo = ConductorAmpacity.SelectConductorSection(metodo, numCarregados, correnteParaIz, 2.5);
            }

            // --- O que está no sistema hoje (wire size ou none) ---
            string rawWireSizeAtual;
            // Section parsed from the circuit's wire or cable size text, used only when secaoAlvo
            // stays 0.
            double secaoAtual = LerSecaoDoWireSize(c, out rawWireSizeAtual);

            double secaoFinal = secaoAlvo > 0 ? secaoAlvo : secaoAtual;
            if (secaoFinal > 0)
            {
                string motivoFalha;
                // Written to every adopted-section alias; the reason from the last alias that
                // failed goes into the warning.
                if (SetDoubleAliasDiag(c, AliasesSecaoAdotada, secaoFinal, out motivoFalha))
                    algumaCoisaMudou = true;
                else
                    avisos.Add($"Circuito {c.CircuitNumber}: falha ao gravar \"{ParamSecaoAdotada}\" (valor={secaoFinal}): {motivoFalha}.");

                // O pré-dimensionado usa a Iz de referência da seção aplicada.
                double izPre = ConductorAmpacity.GetAmpacityForSection(metodo, numCarregados, secaoFinal);
                string textoPre = MontarTextoPreDimensionado(secaoFinal, esquemaBase, izPre, metodo);
                string labelCableSize;
                // Cable type and size are set before the pre-dimensioned parameter because the
                // applied size name, when one was set, replaces the composed text.
                var resCabo = PreencherCableTypeSize(doc, c, esquemaBase, numCarregados, metodo, textoPre, avisos, out labelCableSize);
                if (resCabo == ResultadoCabo.Ok) algumaCoisaMudou = true;

                string textoPreAplicar = !string.IsNullOrWhiteSpace(labelCableSize) ? labelCableSize : textoPre;

                var pPre = c.LookupParameter(ParamSecaoPreDimensionado);
                // ElementId storage means the parameter points at a type, String storage takes the
                // text, and an absent parameter counts as missing only when the cable parameters
                // were also unavailable.
                if (pPre != null && pPre.StorageType == StorageType.ElementId)
                {
                    if (SetPreDimensionadoPorTipo(doc, c, pPre, textoPreAplicar, avisos))
                        algumaCoisaMudou = true;
                    else
                        avisos.Add($"Circuito {c.CircuitNumber}: falha ao setar tipo pré-dimensionado \"{textoPreAplicar}\".");
                }
                else if (pPre != null)
                {
                    if (SetStringParam(c, ParamSecaoPreDimensionado, textoPreAplicar)) algumaCoisaMudou = true;
                    else onParamAusente(ParamSecaoPreDimensionado, c);
                }
                else if (resCabo == ResultadoCabo.SemParametros)
                {
                    onParamAusente(ParamSecaoPreDimensionado, c);
                }

                if (izPre <= 0)
                    avisos.Add($"Circuito {c.CircuitNumber}: seção {FormatarBitola(secaoFinal)}mm² sem Iz tabelado para método {metodo} ({numCarregados} cond.) — prefixo de amperagem omitido no pré-dimensionado.");
            }
            else
            {
                // Neither a target nor a parsable wire size exists; the warning quotes the raw
                // size text when there was one.
                string detalheSemSecao = string.IsNullOrWhiteSpace(rawWireSizeAtual)
                    ? "wire size vazio e fallback NBR sem solução (corrente de projeto = 0?)"
                    : $"wire size = \"{rawWireSizeAtual}\" e fallback NBR sem solução";
                avisos.Add($"Circuito {c.CircuitNumber}: não foi possível extrair seção ({detalheSemSecao}).");
            }

            return algumaCoisaMudou;
        }

        #region === Helpers para dimensionar seção e disjuntor ===

        /// <summary>Retorna o Parameter que carrega o tamanho do cabo do circuito, ou null.
        /// Prioridade: RBS_ELEC_CIRCUIT_CABLE_SIZE_PARAM; fallback: RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM.
        /// Resolvidos por nome para tolerar versões do Revit sem um deles.</summary>
        private static Parameter GetWireOrCableSizeParam(ElectricalSystem c)
        {
            // Names are parsed into BuiltInParameter at run time, so a member the enum lacks is
            // skipped instead of failing; the first parameter found wins.
            foreach (string nome in new[] { "RBS_ELEC_CIRCUIT_CABLE_SIZE_PARAM", "RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM" })
            {
                BuiltInParameter bip;
                if (!Enum.TryParse(nome, out bip)) continue;
                try
                {
                    var p = c.get_Parameter(bip);
                    if (p != null) return p;
                }
                catch { /* BIP inexistente nesta versão */ }
            }
            return null;
        }

        // Diagnóstico único por sessão: propriedades de fio/cabo do ElectricalSystem e tipos elétricos disponíveis.
        private static void LogarPropriedadesElectricalSystem(ElectricalSystem c)
        {
            if (_propsLogadas) return;   // já rodou nessa sessão
            _propsLogadas = true;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== ElectricalSystem properties (filtrado por 'wire'/'cable') ===");
            var type = typeof(ElectricalSystem);
            // Property getters are called by reflection; a getter that throws is shown as <throw:
            // ExceptionType> instead of stopping the dump.
            foreach (var pi in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                string nm = pi.Name;
                if (nm.IndexOf("wire", StringComparison.OrdinalIgnoreCase) < 0 &&
                    nm.IndexOf("cable", StringComparison.OrdinalIgnoreCase) < 0) continue;

                string val = "";
                try
                {
                    var v = pi.GetValue(c);
                    val = v == null ? "<null>" : v.ToString();
                }
                catch (Exception ex)
                {
                    val = "<throw: " + ex.GetType().Name + ">";
                }

                sb.AppendLine($"  {pi.PropertyType.Name} {nm} {{ get:{pi.CanRead} set:{pi.CanWrite} }} = {val}");
            }

            sb.AppendLine();
            sb.AppendLine("=== Tipos elétricos disponíveis no assembly RevitAPI ===");
            foreach (var typeName in new[] { "Autodesk.Revit.DB.Electrical.WireType",
                                              "Autodesk.Revit.DB.Electrical.CableType",
                                              "Autodesk.Revit.DB.Electrical.CableTypeSetting",
                                              "Autodesk.Revit.DB.Electrical.ConductorType" })
            {
                // throwOnError: false returns null for a class this API assembly lacks, printed as
                // AUSENTE.
                var t = typeof(ElectricalSystem).Assembly.GetType(typeName, throwOnError: false);
                sb.AppendLine($"  {typeName} -> {(t != null ? "OK" : "AUSENTE")}");
            }

            sb.AppendLine();
            sb.AppendLine("=== Contagem por classe no projeto ===");
            try
            {
                var doc = c.Document;
                foreach (var typeName in new[] { "Autodesk.Revit.DB.Electrical.WireType", "Autodesk.Revit.DB.Electrical.CableType" })
                {
                    var t = typeof(ElectricalSystem).Assembly.GetType(typeName, false);
                    if (t == null) { sb.AppendLine($"  {typeName}: tipo ausente"); continue; }
                    // Counting by the runtime Type lets the same code run whether or not CableType
                    // exists.
                    int count = new FilteredElementCollector(doc).OfClass(t).GetElementCount();
                    sb.AppendLine($"  {typeName}: {count} elemento(s)");
                }
            }
            catch (Exception ex) { sb.AppendLine($"  erro ao contar: {ex.Message}"); }

            TaskDialog.Show("Debug — ElectricalSystem reflection", sb.ToString());
        }
        #endregion

        /// <summary>
        /// Garante que o circuito tem um tipo de cabo atribuído; quando não tem, escolhe um pelo
        /// nome conforme o método de instalação e o número de condutores carregados.
        /// </summary>
        private static bool EnsureCircuitWireType(Document doc, ElectricalSystem c, MetodoInstalacaoNBR metodo, int numCarregados)
        {
            // Properties are found by reflection because CableType may not exist in every API
            // version; the target element class is CableType when present, otherwise WireType.
            PropertyInfo propCable = typeof(ElectricalSystem).GetProperty("CableType");
            PropertyInfo propWire  = typeof(ElectricalSystem).GetProperty("WireType");
            Type tipoAlvo = typeof(ElectricalSystem).Assembly.GetType("Autodesk.Revit.DB.Electrical.CableType", throwOnError: false) ?? typeof(WireType);

            ElementId cableTypeId = LerCableTypeIdAtual(c, propCable, propWire);

            // An id above zero means a type is already assigned and nothing is written; false then
            // means no change was made.
            if (cableTypeId != null && cableTypeId != ElementId.InvalidElementId && CategoryIds.GetIdValue(cableTypeId) > 0)
                return false;   // já válido — nada a fazer

            ElementId novoCableTypeId = EscolherCableTypePorNome(doc, tipoAlvo, metodo, numCarregados);
            if (novoCableTypeId == null || novoCableTypeId == ElementId.InvalidElementId) return false;

            // CableType is written as an ElementId; otherwise WireType is written as the element
            // itself, which works only when the chosen id resolves to a WireType.
            if (propCable != null && propCable.CanWrite && propCable.PropertyType == typeof(ElementId))
            {
                try { propCable.SetValue(c, novoCableTypeId); return true; } catch { }
            }
            if (propWire != null && propWire.CanWrite)
            {
                try
                {
                    var novoTipo = doc.GetElement(novoCableTypeId) as WireType;
                    if (novoTipo != null) { propWire.SetValue(c, novoTipo); return true; }
                }
                catch { }
            }
            return false;
        }

        /// <summary>Lê o ElementId atualmente atribuído ao circuito (CableType.Id || WireType.Id). Retorna Invalid se todos os getters falharem.</summary>
        private static ElementId LerCableTypeIdAtual(ElectricalSystem c, PropertyInfo propCable, PropertyInfo propWire)
        {
            // CableType is read only when its property is typed ElementId; WireType yields its
            // element's Id; a getter that throws falls through to the next option.
            if (propCable != null && propCable.PropertyType == typeof(ElementId))
            {
                try
                {
                    var raw = propCable.GetValue(c) as ElementId;
                    if (raw != null) return raw;
                }
                catch { /* read-only */ }
            }
            if (propWire != null)
            {
                try
                {
                    var el = propWire.GetValue(c) as Element;
                    if (el != null) return el.Id;
                }
                catch { /* read-only */ }
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>Escolhe um tipo de cabo do projeto cujo nome contém o método de instalação e o
        /// número de condutores carregados ("2Cc", "3Cc"). Pontua: "Un" (+10), "PVC" (+1),
        /// sufixo de esquema (+2), "(Ilum" (−5). Sem candidato, devolve o primeiro tipo do projeto.</summary>
        private static ElementId EscolherCableTypePorNome(Document doc, Type tipoAlvo, MetodoInstalacaoNBR metodo, int numCarregados)
        {
            string metodoStr = metodo.ToString();
            string sufixoCc = numCarregados.ToString() + "Cc";   // "1Cc", "2Cc", "3Cc"

            // Scheme suffix used only for scoring: FFFNT for 3 or more loaded conductors, FFNT
            // otherwise.
            string sufixoEsquema = SufixoCondutores(numCarregados >= 3 ? 3 : 2);

            var candidatos = new FilteredElementCollector(doc).OfClass(tipoAlvo).ToElements();

            Element melhorComTodos = null;
            int melhorTipo = int.MinValue;
            foreach (Element e in candidatos)
            {
                string nm = e.Name ?? "";
                // Both the method name and the NCc count must appear as whole tokens; the highest
                // score wins and the first of equal scores is kept. Example: a name with the
                // method, 3Cc, Un, PVC and FFFNT scores 10 + 1 + 2 = 13.
                if (!ContemToken(nm, metodoStr))     continue;
                if (!ContemToken(nm, sufixoCc))      continue;

                int score = 0;
                if (ContemToken(nm, "Un")) score += 10;
                if (nm.IndexOf("(Ilum", StringComparison.OrdinalIgnoreCase) >= 0) score -= 5;
                if (nm.IndexOf("PVC", StringComparison.OrdinalIgnoreCase) >= 0) score += 1;
                if (ContemToken(nm, sufixoEsquema)) score += 2;
                if (score > melhorTipo) { melhorTipo = score; melhorComTodos = e; }
            }
            if (melhorComTodos != null) return melhorComTodos.Id;

            // Fallback: qualquer tipo do projeto.
            var anyType = new FilteredElementCollector(doc).OfClass(tipoAlvo).FirstElementId();
            return anyType;
        }

        /// <summary>Testa se <paramref name="token"/> ocorre em <paramref name="texto"/> cercado por limites de token (não letra/dígito). Evita que "2Cc" case dentro de "12Cc" ou "3Cc" dentro de "13Cc".</summary>
        private static bool ContemToken(string texto, string token)
        {
            // Search ignores case and resumes one character after each rejected hit, so a later
            // valid occurrence is still found. Example: in "12Cc 2Cc" the first hit of "2Cc"
            // follows the digit 1 and is rejected; the second follows a space and ends the text,
            // so it matches.
            if (string.IsNullOrEmpty(texto) || string.IsNullOrEmpty(token)) return false;
            int idx = 0;
            while (true)
            {
                int pos = texto.IndexOf(token, idx, StringComparison.OrdinalIgnoreCase);
                if (pos < 0) return false;
                char antes = pos > 0 ? texto[pos - 1] : '\0';
                int depois = pos + token.Length;
                char depois0 = depois < texto.Length ? texto[depois] : '\0';
                bool limiteFrente = antes == '\0' || !char.IsLetterOrDigit(antes);
                bool limiteRear   = depois0 == '\0' || !char.IsLetterOrDigit(depois0);
                if (limiteFrente && limiteRear) return true;
                idx = pos + 1;
            }
        }
        /// <summary>
        /// Extracts a section in mm² from the circuit's size text, returning 0 and leaving
        /// rawWireSize null when there is no parameter or no text.
        /// </summary>
        private static double LerSecaoDoWireSize(ElectricalSystem c, out string rawWireSize)
        {
            rawWireSize = null;

            Parameter p = GetWireOrCableSizeParam(c);
            if (p == null) return 0.0;
            string rawString = null; try { rawString = p.AsString(); } catch {}
            string rawValueString = null; try { rawValueString = p.AsValueString(); } catch {}
            // Prefers whichever of the stored and display strings contains '#', stored first, then
            // any non-blank one in the same order.
            string escolhido = !string.IsNullOrWhiteSpace(rawString) && rawString.IndexOf('#') >= 0 ? rawString
                        : (!string.IsNullOrWhiteSpace(rawValueString) && rawValueString.IndexOf('#') >= 0 ? rawValueString
                        : (!string.IsNullOrWhiteSpace(rawString) ? rawString : rawValueString));

            if (string.IsNullOrWhiteSpace(escolhido)) return 0.0;
            rawWireSize = escolhido;

            // Parser: extrai o ÚLTIMO "#NN" do texto; fallback para o último valor numérico.
            double primeiro = 0.0;
            int i = 0;
            while (i < rawWireSize.Length)
            {
                // After each '#', digits with at most one '.' or ',' as the decimal point are
                // read; a later match overwrites an earlier one. Example: "3#2,5" gives 2.5.
                if (rawWireSize[i] == '#')
                {
                    int j = i + 1;
                    var digQuadrado = new System.Text.StringBuilder();
                    bool pontoVisto = false;
                    while (j < rawWireSize.Length)
                    {
                        char ch = rawWireSize[j];
                        if (char.IsDigit(ch)) digQuadrado.Append(ch);
                        else if ((ch == '.' || ch == ',') && digQuadrado.Length > 0 && !pontoVisto)
                        {
                            digQuadrado.Append('.'); pontoVisto = true;
                        }
                        else break;
                        j++;
                    }
                    double v;
                    if (digQuadrado.Length > 0 && double.TryParse(digQuadrado.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        primeiro = v;   // pega sempre o ÚLTIMO "#NN"
                    i = j;
                    continue;
                }
                i++;
            }

            // A zero after '#' counts as not found, so "#0" also falls through to the plain-number
            // search.
            if (primeiro > 0) return primeiro;

            // Fallback sem "#": último valor numérico fora de parênteses.
            double ultimo = 0.0;
            // Fallback reads runs of digits with one decimal separator, discards runs inside
            // parentheses and keeps the last one outside. Example: "2,5 (20A)" yields 2.5 because
            // 20 sits inside the parentheses.
            var buffer = new System.Text.StringBuilder();
            bool separadorVisto = false;
            int paren = 0;
            void Flush()
            {
                if (buffer.Length == 0) return;
                double v;
                if (paren == 0 && double.TryParse(buffer.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    ultimo = v;
                buffer.Clear(); separadorVisto = false;
            }
            foreach (char ch in rawWireSize)
            {
                if (ch == '(') { Flush(); paren++; continue; }
                if (ch == ')') { Flush(); if (paren > 0) paren--; continue; }
                if (char.IsDigit(ch)) buffer.Append(ch);
                else if ((ch == '.' || ch == ',') && buffer.Length > 0 && !separadorVisto) { buffer.Append('.'); separadorVisto = true; }
                else Flush();
            }
            Flush();
            return ultimo;
        }

        private static double LerCorrenteProjeto(ElectricalSystem c)
        {
            // Maior entre a corrente aparente total e as correntes por fase.
            double lcA = LerCorrenteBip(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PARAM);
            // Each reading is 0 when missing or non-positive, so the result is 0 only when all
            // four are.
            double lcB = LerCorrenteBip(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM);
            double lcC = LerCorrenteBip(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEB_PARAM);
            double rated  = LerCorrenteBip(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEC_PARAM);
            return Math.Max(lcA, Math.Max(lcB, Math.Max(lcC, rated)));
        }

        /// <summary>
        /// Amperes from internal units; a missing, empty, non-Double or non-positive value gives 0.
        /// </summary>
        private static double LerCorrenteBip(ElectricalSystem c, BuiltInParameter bip)
        {
            var p = c.get_Parameter(bip);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return 0.0;
            double v = p.AsDouble();
            if (v <= 0) return 0.0;
            return UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.Amperes);
        }

        /// <summary>Lê corrente do disjuntor do circuito (internal → Amperes).</summary>
        private static double LerCorrenteDisjuntor(ElectricalSystem c)
        {
            // Returns 0 when no rating is set, so the section then depends on the adjusted current
            // alone.
            var p = c.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM);
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return 0.0;
            double v = p.AsDouble();
            if (v <= 0) return 0.0;
            return UnitUtils.ConvertFromInternalUnits(v, UnitTypeId.Amperes);
        }

        private static double ObterFcaCircuito(
            ElectricalSystem c,
            MetodoInstalacaoNBR metodo,
            Dictionary<ElementId, int> agrupadosPorCircuito)
        {
            // Prioridade: agrupamento calculado → shared param "F.C.A" → default 1.0
            int agrupDet;
            // A computed n takes precedence over any value stored on the circuit; a stored F.C.A
            // outside (0, 1] is ignored in favour of 1.0.
            if (agrupadosPorCircuito != null && agrupadosPorCircuito.TryGetValue(c.Id, out agrupDet))
                return GroupingFactors.GetCorrectionFactor(metodo, agrupDet);

            var pFca = LookupParamAlias(c, AliasesFca);
            if (pFca != null && pFca.HasValue && pFca.StorageType == StorageType.Double)
            {
                double fca = pFca.AsDouble();
                if (fca > 0 && fca <= 1.0) return fca;
            }

            return 1.0;
        }

        private static double ObterFctCircuito(ElectricalSystem c)
        {
            // The accepted range is (0, 1.5]; anything else, or a missing parameter, counts as
            // 1.0.
            var fct = LookupParamAlias(c, AliasesFct);
            if (fct != null && fct.HasValue && fct.StorageType == StorageType.Double)
            {
                double f = fct.AsDouble();
                if (f > 0 && f <= 1.5) return f;  // há casos FCT > 1.0 em temperaturas baixas
            }
            return 1.0;
        }

        private static double LerComprimentoCircuitoMetros(ElectricalSystem c)
        {
            var pLength = c.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_LENGTH_PARAM);
            if (pLength == null)
                return 0.0;

            // The display string is parsed first, taking the first run of digits with one
            // separator, so "12,40 m" reads 12.40.
            string textoLength = pLength.AsValueString();
            if (!string.IsNullOrWhiteSpace(textoLength))
            {
                var buffer = new System.Text.StringBuilder();
                bool pontoVisto = false;
                foreach (char ch in textoLength)
                {
                    if (char.IsDigit(ch)) buffer.Append(ch);
                    else if ((ch == '.' || ch == ',') && !pontoVisto) { buffer.Append('.'); pontoVisto = true; }
                    else if (buffer.Length > 0) break;
                }
                double valor;
                if (buffer.Length > 0 &&
                    double.TryParse(buffer.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out valor))
                    return valor;
            }

            // Without parsable text, a Double length is converted from internal units to meters;
            // any other storage gives 0.
            if (pLength.StorageType == StorageType.Double)
                return UnitUtils.ConvertFromInternalUnits(pLength.AsDouble(), UnitTypeId.Meters);

            return 0.0;
        }

        /// <summary>Seta a corrente em amperes, convertendo para a unidade interna.</summary>
        private static bool SetAmperes(Element el, BuiltInParameter bip, double amperes)
        {
            // Returns false without writing for a missing, read-only or non-Double parameter, or
            // when Set throws.
            var p = el.get_Parameter(bip);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return false;
            try
            {
                double internalValue = UnitUtils.ConvertToInternalUnits(amperes, UnitTypeId.Amperes);
                p.Set(internalValue);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the value in the parameter's own storage: as int, as double, or as decimal text;
        /// ElementId storage returns false.
        /// </summary>
        private static bool SetInteger(Element el, string nome, int valor)
        {
            var p = el.LookupParameter(nome);
            if (p == null || p.IsReadOnly) return false;
            try
            {
                if (p.StorageType == StorageType.Integer) { p.Set(valor); return true; }
                if (p.StorageType == StorageType.Double)  { p.Set((double)valor); return true; }
                if (p.StorageType == StorageType.String)  { p.Set(valor.ToString()); return true; }
            }
            catch { }
            return false;
        }

        private static bool SetDouble(Element el, string nome, double valor)
        {
            string motivoIgnorado;
            // Same as SetDoubleDiag with the failure reason discarded.
            return SetDoubleDiag(el, nome, valor, out motivoIgnorado);
        }


        /// <summary>Grava valor textual em parâmetro String.</summary>
        private static bool SetStringParam(Element el, string nome, string valor)
        {
            var p = el.LookupParameter(nome);
            // Only String storage is written, and null becomes an empty string.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
            try { p.Set(valor ?? string.Empty); return true; }
            catch { return false; }
        }

        // Grava um ElementId diretamente num parametro StorageType.ElementId (assinatura de
        // tipo, ex.: "Seção do Condutor (Pré-dimensionado)"). Falha se ausente/readonly.
        private static bool SetElementIdParam(Parameter p, ElementId id)
        {
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.ElementId) return false;
            try { p.Set(id); return true; }
            catch { return false; }
        }

        // Normaliza um nome de tipo: remove espaços nas pontas e colapsa sequências de espaços em um só.
        private static string NormalizarNomeTipo(string s)
        {
            // Example: "  3x  F#6 " becomes "3x F#6"; null or whitespace gives an empty string.
            if (string.IsNullOrWhiteSpace(s)) return "";
            var buf = new System.Text.StringBuilder(s.Length);
            bool ultimoFoiEspaco = false;
            foreach (char ch in s.Trim())
            {
                if (char.IsWhiteSpace(ch)) { ultimoFoiEspaco = true; continue; }
                if (ultimoFoiEspaco && buf.Length > 0) buf.Append(' ');
                ultimoFoiEspaco = false;
                buf.Append(ch);
            }
            return buf.ToString();
        }

        /// <summary>Remove o prefixo de amperagem "(NNA)" do nome para comparar só esquema + bitola: a mesma bitola e esquema com disjuntores diferentes casam com o mesmo tipo.</summary>
        private static string ChaveSemAmperagem(string nome)
        {
            // Example: "(32A) 2x F#6" and "(40A) 2x F#6" both reduce to "2x F#6"; "(Ilum) x" keeps
            // its parentheses because the content does not end in A, and a name without a closing
            // parenthesis is left unchanged.
            string n = NormalizarNomeTipo(nome);
            if (n.StartsWith("("))
            {
                int p = n.IndexOf(')');
                // Só trata como prefixo quando o conteúdo dos parênteses termina em "A" (ex.: "(32A)").
                string dentro = p > 1 ? n.Substring(1, p - 1).TrimEnd() : "";
                if (dentro.EndsWith("A", StringComparison.OrdinalIgnoreCase))
                    n = n.Substring(p + 1).TrimStart();
            }
            return n;
        }

        /// <summary>Seta o parâmetro-tipo "Seção do Condutor (Pré-dimensionado)" (StorageType.ElementId) para o tipo cujo nome bate com <paramref name="nomeAlvo"/> (comparação sem o prefixo de amperagem, via <see cref="ChaveSemAmperagem"/>). Ordem:
        ///   1) tipo existente com o mesmo nome → reusa;
        ///   2) duplica o tipo base do circuito (ou o primeiro do projeto) com o nome alvo.</summary>
        private static bool SetPreDimensionadoPorTipo(Document doc, ElectricalSystem c, Parameter pPre, string nomeAlvo, List<string> avisos)
        {
            // The target class is CableType when the API has it, otherwise WireType, as in the
            // other cable helpers.
            Type tipoAlmo = typeof(ElectricalSystem).Assembly.GetType("Autodesk.Revit.DB.Electrical.CableType", throwOnError: false);
            Type tipoAlvo = tipoAlmo ?? typeof(WireType);

            string alvoChave = ChaveSemAmperagem(nomeAlvo);
            // Scans every type of the class and compares names without the amp prefix, so reruns
            // with a different breaker reuse the same type.
            Func<Element> buscar = () =>
            {
                foreach (var e in new FilteredElementCollector(doc).OfClass(tipoAlvo).ToElements())
                    if (string.Equals(ChaveSemAmperagem(e.Name), alvoChave, StringComparison.OrdinalIgnoreCase)) return e;
                return null;
            };

            var jaExiste = buscar();
            if (jaExiste != null)
                return SetElementIdParam(pPre, jaExiste.Id);

            // Tipo base: o referenciado pelo parâmetro de tamanho do circuito → 1º tipo do projeto.
            ElementId baseTipoId = null;
            var pBase = GetWireOrCableSizeParam(c);
            // The size parameter supplies a base type only when it stores an ElementId; otherwise,
            // or for an invalid or non-positive id, the first type of the class is used.
            if (pBase != null && pBase.StorageType == StorageType.ElementId)
            {
                try { baseTipoId = pBase.AsElementId(); } catch { }
            }
            if (baseTipoId == null || baseTipoId == ElementId.InvalidElementId || CategoryIds.GetIdValue(baseTipoId) <= 0)
                baseTipoId = new FilteredElementCollector(doc).OfClass(tipoAlvo).FirstElementId();

            var baseElem = doc.GetElement(baseTipoId) as ElementType;
            if (baseElem == null)
            {
                avisos.Add($"Circuito {c.CircuitNumber}: sem tipo base ({tipoAlvo.Name}) para criar pré-dimensionado.");
                return false;
            }

            // Duplica o tipo base com o nome alvo, herdando seus parâmetros.
            try
            {
                // The duplicate takes the full target name, amp prefix included, while later
                // lookups ignore that prefix.
                var duplicado = baseElem.Duplicate(nomeAlvo);
                return SetElementIdParam(pPre, duplicado.Id);
            }
            catch (Exception exDup)
            {
                // O nome pode já ter sido criado por outro circuito: tenta reusar.
                var depois = buscar();
                if (depois != null) return SetElementIdParam(pPre, depois.Id);
                avisos.Add($"Circuito {c.CircuitNumber}: falha ao duplicar tipo \"{nomeAlvo}\" ({exDup.Message}).");
                return false;
            }
        }

        /// <summary>Monta o texto do pré-dimensionado a partir do esquema de condutores e da seção.
        /// Usa a descrição do catálogo quando existe; senão monta
        /// "(Xa) NxF#S, 1x N#S, 1x PE#P - Esquema Método", com PE conforme NBR 5410
        /// (≤16 mm² → igual à fase; ≤35 → 16 mm²; acima → fase/2). O prefixo "(Xa)" é omitido sem Iz.</summary>
        private static string MontarTextoPreDimensionado(double secao, string esquema, double correnteA, MetodoInstalacaoNBR metodo)
        {
            // A catalog description for this method, scheme and section, when present, is returned
            // verbatim.
            string atribuido = CableTableCatalog.GetConduitSize(metodo, esquema, secao);
            if (!string.IsNullOrEmpty(atribuido)) return atribuido;

            int carregados = 0;
            bool temNeutro = false, temTerra = false;
            // The scheme is read letter by letter: each F is a loaded conductor, N adds a neutral
            // and T a protective conductor; a scheme with no F still counts one phase.
            foreach (char ch in esquema ?? "")
            {
                if (ch == 'F') carregados++;
                else if (ch == 'N') temNeutro = true;
                else if (ch == 'T') temTerra = true;
            }
            if (carregados <= 0) carregados = 1;

            string secMm    = FormatarBitola(secao);
            string secPe    = FormatarBitola(BitolaPE(secao));

            var sb = new System.Text.StringBuilder();
            // Example: section 6, scheme FFNT and 41 A give "(41A) 2x F#6, 1x N#6, 1x PE#6 - FFNT"
            // followed by the method name; with section 25 the PE part becomes PE#16.
            if (correnteA > 0) sb.Append($"({correnteA:0}A) ");
            sb.Append($"{carregados}x F#{secMm}");
            if (temNeutro) sb.Append($", 1x N#{secMm}");
            if (temTerra)  sb.Append($", 1x PE#{secPe}");
            sb.Append($" - {esquema} {metodo}");
            return sb.ToString();
        }

        // Lê o esquema de fios do parâmetro "ESQUEMA" (string só com F/N/T). Fallback pelo número de polos quando vazio ou inválido.
        private static string LerEsquemaCondutores(ElectricalSystem c, int polos, bool entreQD)
        {
            // The parameter is used only when, after trimming and upper-casing, it holds nothing
            // but F, N and T; "ffnt " becomes FFNT, while "F-N" is rejected.
            var p = c.LookupParameter("ESQUEMA");
            if (p != null && p.StorageType == StorageType.String)
            {
                string s = null;
                try { s = p.AsString(); } catch { }
                if (!string.IsNullOrWhiteSpace(s))
                {
                    var t = s.Trim().ToUpperInvariant();
                    bool ok = true;
                    foreach (char ch in t) if (ch != 'F' && ch != 'N' && ch != 'T') { ok = false; break; }
                    if (ok) return t;
                }
            }
            // Defaults: 1 pole, or any count clamped up to 1, gives FNT; 2 poles give FFT, or FFNT
            // when the circuit feeds another panel; 3 poles give FFFT or FFFNT.
            int p3 = Math.Max(1, Math.Min(3, polos));
            if (p3 == 1) return "FNT";
            return new string('F', p3) + (entreQD ? "NT" : "T");
        }

        // Testa se o circuito alimenta outro quadro (Electrical Equipment diferente do atual).
        private static bool CircuitoAlimentaQD(ElectricalSystem c, ElementId quadroId)
        {
            try
            {
                // Any equipment-category instance among the circuit's elements other than the
                // given panel counts; an exception while enumerating gives false.
                foreach (var e in c.Elements)
                {
                    if (e is FamilyInstance fi && fi.Category != null
                        && CategoryIds.GetIdValue(fi.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment
                        && fi.Id != quadroId) return true;
                }
            }
            catch { }
            return false;
        }

        // Conta condutores carregados pelo número de "F" do esquema: 3 ou mais → 3; demais → 2.
        private static int ContarCondutoresCarregados(string esquema)
        {
            // Example: FFNT has two F and gives 2, FFFNT gives 3, and FNT still gives 2.
            int f = (esquema ?? "").Count(ch => ch == 'F');
            return (f >= 3) ? 3 : 2;
        }

        /// <summary>Sufixo de esquema usado nos nomes de tipo de cabo: 1 → "FNT", 2 → "FFNT", 3 → "FFFNT".</summary>
        private static string SufixoCondutores(int nCarregados)
        {
            // Values outside 1..3 are clamped, so 0 gives FNT and 4 gives FFFNT.
            int n = Math.Max(1, Math.Min(3, nCarregados));
            return new string('F', n) + "NT";
        }

        /// <summary>
        /// Assigns the circuit's CABLE_TYPE and CABLE_SIZE: SemParametros when either parameter or
        /// the CableType class is unavailable, Falha with a warning when no type or size is found
        /// or a write fails, and Ok once both are written, returning the applied size name.
        /// </summary>
        private static ResultadoCabo PreencherCableTypeSize(
            Document doc,
            ElectricalSystem c,
            string esquema,
            int numCarregados,
            MetodoInstalacaoNBR metodo,
            string nomeSizeAlvo,
            List<string> avisos,
            out string nomeCableSizeAplicado)
        {
            nomeCableSizeAplicado = null;
            BuiltInParameter bipCableType, bipCableSize;
            // Both enum members are parsed by name, so versions without them return SemParametros
            // instead of failing.
            if (!Enum.TryParse("RBS_ELEC_CIRCUIT_CABLE_TYPE_PARAM", out bipCableType) ||
                !Enum.TryParse("RBS_ELEC_CIRCUIT_CABLE_SIZE_PARAM", out bipCableSize))
                return ResultadoCabo.SemParametros;

            Parameter pCableType = null, pCableSize = null;
            try { pCableType = c.get_Parameter(bipCableType); } catch { }
            try { pCableSize = c.get_Parameter(bipCableSize); } catch { }
            if (pCableType == null || pCableSize == null) return ResultadoCabo.SemParametros;

            // CableType via reflection para tolerar versões do Revit sem o tipo.
            var asm = typeof(ElectricalSystem).Assembly;
            var tCableType = asm.GetType("Autodesk.Revit.DB.Electrical.CableType", throwOnError: false);
            if (tCableType == null) return ResultadoCabo.SemParametros;

            string sufixoCu   = numCarregados.ToString() + "Cc"; // "1Cc", "2Cc", "3Cc"
            string metodoStr  = metodo.ToString();
            var candidatos = new FilteredElementCollector(doc).OfClass(tCableType).ToElements();

            Element melhorCableType = null;
            int bestScore = int.MinValue;
            // A candidate must contain the method name, the NCc count and the exact scheme as
            // whole tokens; Cu/PVC adds 2 and Ilum subtracts 5, and the first of equal scores
            // wins.
            foreach (Element el in candidatos)
            {
                string nome = el.Name ?? "";
                if (!ContemToken(nome, metodoStr))  continue;
                if (!ContemToken(nome, sufixoCu))   continue;
                // Esquema também por token — evita que "FT" case dentro de "FFT".
                if (!ContemToken(nome, esquema)) continue;
                int score = 0;
                if (nome.IndexOf("Cu/PVC", StringComparison.OrdinalIgnoreCase) >= 0) score += 2;
                // Penaliza tipos de iluminação.
                if (nome.IndexOf("Ilum", StringComparison.OrdinalIgnoreCase) >= 0) score -= 5;
                if (score > bestScore) { bestScore = score; melhorCableType = el; }
            }
            if (melhorCableType == null) { avisos.Add($"Circuito {c.CircuitNumber}: CableType não encontrado para \"{esquema} - {sufixoCu} - {metodoStr}\"."); return ResultadoCabo.Falha; }

            if (!SetElementIdParam(pCableType, melhorCableType.Id))
            { avisos.Add($"Circuito {c.CircuitNumber}: falha ao gravar CABLE_TYPE (\"{melhorCableType.Name}\")."); return ResultadoCabo.Falha; }

            // Regenerate after the type write, before the sizes of that type are queried.
            try { doc.Regenerate(); } catch { }

            // CABLE_SIZE: procura entre os tamanhos utilizáveis do tipo escolhido, pelo nome sem o prefixo de amperagem.
            string sizeAlvo = ChaveSemAmperagem(nomeSizeAlvo);
            ElementId sizeId = null;
            try
            {
                // Sizes usable with the chosen type are read by reflection and compared by name
                // without the amp prefix, so "(32A) 2x F#6" matches a size named "2x F#6".
                var metSize = tCableType.GetMethod("GetUsableCableSizeIds");
                var ids = metSize?.Invoke(melhorCableType, null) as System.Collections.IEnumerable;
                if (ids != null)
                {
                    foreach (object obj in ids)
                    {
                        var idc = obj as ElementId; if (idc == null) continue;
                        var e = doc.GetElement(idc);
                        if (e != null && string.Equals(ChaveSemAmperagem(e.Name), sizeAlvo, StringComparison.OrdinalIgnoreCase)) { sizeId = idc; break; }
                    }
                }
            }
            catch { }

            if (sizeId == null)
            {
                // Fallback: procura no projeto um CableSize com o nome alvo.
                try
                {
                    // Fallback looks up a project cable size by the full target name through a
                    // static method, when this API has it; invalid or non-positive ids are
                    // discarded.
                    var tSize = asm.GetType("Autodesk.Revit.DB.Electrical.CableSize", throwOnError: false);
                    var metSizeAll = tSize?.GetMethod("GetCableSizeIdByName", new[] { typeof(Document), typeof(string) });
                    if (metSizeAll != null)
                    {
                        var idAny = metSizeAll.Invoke(null, new object[] { doc, nomeSizeAlvo }) as ElementId;
                        if (idAny != null && idAny != ElementId.InvalidElementId && CategoryIds.GetIdValue(idAny) > 0) sizeId = idAny;
                    }
                }
                catch { }
            }

            if (sizeId == null)
            {
                avisos.Add($"Circuito {c.CircuitNumber}: CableSize \"{nomeSizeAlvo}\" não encontrado no tipo \"{melhorCableType.Name}\".");
                return ResultadoCabo.Falha;
            }

            if (!SetElementIdParam(pCableSize, sizeId))
            { avisos.Add($"Circuito {c.CircuitNumber}: falha ao gravar CABLE_SIZE (\"{nomeSizeAlvo}\")."); return ResultadoCabo.Falha; }

            // The applied name goes back to the caller to replace the composed text in the
            // pre-dimensioned parameter.
            try { nomeCableSizeAplicado = doc.GetElement(sizeId)?.Name; } catch { }

            return ResultadoCabo.Ok;
        }
        #region === Helpers genéricos do comando (bitola/fiação/FCA/FCT) ===

        // Formata mm² com até 2 casas e vírgula decimal: 2.5 → "2,5", 16 → "16".
        private static string FormatarBitola(double mm2)
        {
            // Invariant culture with up to two decimals, then '.' replaced by ','; 1.333 becomes
            // "1,33".
            return mm2.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        // PE (terra) da tabela NBR 5410: fases até 16 → PE=mesma seção; até 35 → PE=16; maiores → PE=fase/2.
        private static double BitolaPE(double secaoFase)
        {
            // Example: 25 mm² gives 16 and 50 mm² gives 25.
            if (secaoFase <= 16.0) return secaoFase;
            if (secaoFase <= 35.0) return 16.0;
            return secaoFase / 2.0;
        }

        /// <summary>Procura um shared parameter pelos aliases aceitos.</summary>
        internal static Parameter LookupParamAlias(Element el, string[] aliases)
        {
            // Returns the first alias present even if it is read-only or empty; callers check
            // those conditions themselves.
            for (int i = 0; i < aliases.Length; i++)
            {
                var p = el.LookupParameter(aliases[i]);
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>Seta double aceitando qualquer alias do array.</summary>
        internal static bool SetDoubleAlias(Element el, string[] aliases, double valor)
        {
            string motivoIgnorado;
            return SetDoubleAliasDiag(el, aliases, valor, out motivoIgnorado);
        }

        private static bool SetDoubleAliasDiag(Element el, string[] aliases, double valor, out string motivoFalha)
        {
            motivoFalha = null;
            bool encontrou = false;
            bool gravou = false;
            string ultimoMotivo = "parametro nao encontrado (LookupParameter null)";
            // Every alias present is written, not just the first, so an element carrying both
            // spellings gets both updated; success if any write worked, otherwise the last failure
            // reason is returned.
            for (int i = 0; i < aliases.Length; i++)
            {
                var lp = el.LookupParameter(aliases[i]);
                if (lp == null) continue;
                encontrou = true;
                string motivo;
                if (SetDoubleDiag(el, aliases[i], valor, out motivo))
                    gravou = true;
                else
                    ultimoMotivo = motivo;
            }
            if (gravou) return true;
            motivoFalha = encontrou ? ultimoMotivo : "parametro nao encontrado (LookupParameter null)";
            return false;
        }

        /// <summary>Seta double com diagnóstico de falha (StorageType/ReadOnly) para o relatório final.</summary>
        private static bool SetDoubleDiag(Element el, string nome, double valor, out string motivoFalha)
        {
            motivoFalha = null;
            var p = el.LookupParameter(nome);
            if (p == null)
            {
                motivoFalha = "parametro nao encontrado (LookupParameter null)";
                return false;
            }
            if (p.IsReadOnly)
            {
                motivoFalha = $"parametro read-only (StorageType={p.StorageType})";
                return false;
            }
            try
            {
                // Integer storage receives the rounded value, so 0.7 becomes 1; String storage
                // gets invariant text such as "0.7".
                if (p.StorageType == StorageType.Double)       { p.Set(valor); return true; }
                if (p.StorageType == StorageType.Integer)      { p.Set((int)Math.Round(valor)); return true; }
                if (p.StorageType == StorageType.String)       { p.Set(valor.ToString(CultureInfo.InvariantCulture)); return true; }
                motivoFalha = $"StorageType={p.StorageType} nao suportado";
            }
            catch (Exception ex)
            {
                motivoFalha = $"excecao ao gravar (StorageType={p.StorageType}): {ex.GetType().Name}: {ex.Message}";
            }
            return false;
        }

        private static bool SetComprimentoConsiderado(Element el, double metros)
        {
            bool gravou = false;
            // For each alias, a Length parameter receives meters converted to internal units;
            // otherwise SetDouble writes the number as is, rounded for Integer storage or as text
            // for String.
            foreach (string nome in AliasesLConsiderado)
            {
                if (SetLengthMeters(el, nome, metros)) gravou = true;
                else if (SetDouble(el, nome, metros)) gravou = true;
            }
            return gravou;
        }

        /// <summary>Grava metros em parâmetro Double do tipo Length, convertendo para a unidade interna.</summary>
        private static bool SetLengthMeters(Element el, string nome, double metros)
        {
            var p = el.LookupParameter(nome);
            // Only Double parameters whose data type is Length are converted; any other Double is
            // left to SetDouble in the caller.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return false;
            try
            {
                if (EhParametroLength(p))
                {
                    double interno = UnitUtils.ConvertToInternalUnits(metros, UnitTypeId.Meters);
                    p.Set(interno);
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static bool EhParametroLength(Parameter p)
        {
            // An exception while reading the definition counts as not a length.
            try { return p.Definition?.GetDataType() == SpecTypeId.Length; }
            catch { return false; }
        }
        #endregion

        /// <summary>
        /// Outcome of PreencherCableTypeSize; only SemParametros lets a missing pre-dimensioned
        /// parameter be reported as missing.
        /// </summary>
        private enum ResultadoCabo
        {
            SemParametros = 0,
            Ok = 1,
            Falha = 2,
        }
    }
}
