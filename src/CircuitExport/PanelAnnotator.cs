/*
 * Draws a panel's multi-wire diagram by placing detail-component symbols in one view and filling
 * their parameters from the panel and its circuits. CreateSupplyPanelAnnotation drives everything.
 * It finds and activates the symbols, clears the view, collects and classifies the panel's
 * circuits, and precomputes a residual-device rating and pole count per circuit id into two
 * dictionaries that later circuit and DR symbols read. A CursorState is then walked down the view
 * to stack primary, secondary, grouped and reserved circuits in that order. The helpers read
 * values with fallbacks and write through SetParameter overloads that skip absent or read-only
 * parameters, so callers need an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace CircuitExport
{
    /// <summary>
    /// Servico para gerar quadros de medicao (multifilares) com anotacao.
    /// </summary>
    public static class PanelAnnotator
    {
        /// <summary>
        /// Family names searched among detail-component types; the first four are required by
        /// CreateSupplyPanelAnnotation, while the DR family may be missing and then no DR symbols
        /// are drawn.
        /// </summary>
        private const string FamilyQuadro = "BrasaVo_Multifilar_Quadro";
        private const string FamilyMono = "BrasaVo_Multifilar_Monofasico";
        private const string FamilyBi = "BrasaVo_Multifilar_Bifasico";
        private const string FamilyTri = "BrasaVo_Multifilar_Trifasico";
        private const string FamilyDR = "BrasaVo_Multifilar_DR";

        /// <summary>
        /// Carrega todos os RFAs exigidos pelo addin (Quadro, Mono, Bi, Tri, DR).
        /// </summary>
        public static void EnsureFamiliesLoaded(Document doc)
        {
            // Passes all five family names, including the optional DR one, so loading is attempted
            // for every symbol the diagram can use.
            FamilyLoader.EnsureFamiliesLoaded(doc, new[]
            {
                FamilyQuadro, FamilyMono, FamilyBi, FamilyTri, FamilyDR
            });
        }

        /// <summary>
        /// Rebuilds the diagram from scratch: everything of the handled kinds in the view is
        /// deleted first, so calling it twice gives one diagram, not two. The usados and grupos
        /// collections are handed to CircuitClassifier.Classify, and the origin circuit feeds the
        /// conduit search and, for Alternate panels, the supply-circuit fields.
        /// </summary>
        public static void CreateSupplyPanelAnnotation(
            Document doc,
            View vista,
            Element quadroEletrico,
            HashSet<ElementId> usados = null,
            List<List<ElementId>> grupos = null,
            Element circuitoQuadroOrigem = null,
            CircuitStatus tipoQuadro = CircuitStatus.Primary)
        {
            // Missing collections become empty ones so Classify always receives non-null
            // arguments.
            if (usados == null) usados = new HashSet<ElementId>();
            if (grupos == null) grupos = new List<List<ElementId>>();

            // All cursor fields start at zero; Step, Scale and Offset are set further down before
            // any circuit is placed.
            var cursor = default(CursorState);

            var familiaQuadro = FindFamilySymbol(doc, FamilyQuadro);
            var familiaMono = FindFamilySymbol(doc, FamilyMono);
            var familiaBi = FindFamilySymbol(doc, FamilyBi);
            var familiaTri = FindFamilySymbol(doc, FamilyTri);
            // DR e OPCIONAL: se ausente, segue sem os dispositivos DR.
            var familiaDR = FindFamilySymbol(doc, FamilyDR);

            // Only the panel, single-, two- and three-phase symbols are mandatory; a missing DR
            // symbol does not stop the drawing.
            if (familiaQuadro == null || familiaMono == null
                || familiaBi == null || familiaTri == null)
            {
                throw new InvalidOperationException(
                    "Famílias de anotação não encontradas. " +
                    "Carregue: BrasaVo_Multifilar_Quadro, BrasaVo_Multifilar_Monofasico, " +
                    "BrasaVo_Multifilar_Bifasico, BrasaVo_Multifilar_Trifasico, " +
                    "BrasaVo_Multifilar_DR.");
            }

            // Symbols must be active before NewFamilyInstance can place them.
            ActivateSymbol(doc, familiaQuadro);
            ActivateSymbol(doc, familiaMono);
            ActivateSymbol(doc, familiaBi);
            ActivateSymbol(doc, familiaTri);
            if (familiaDR != null) ActivateSymbol(doc, familiaDR);

            // Limpa a vista para recriar o multifilar.
            ClearView(doc, vista);

            // Coleta todos os circuitos filhos do Painel de Quadro.
            List<ElectricalSystem> circuitosFilhos = GetPanelCircuits(doc, quadroEletrico);

            // Classificacao dos circuitos.
            CircuitSummary cronograma = CircuitClassifier.Classify(circuitosFilhos, usados, grupos);

            // Both maps are keyed by circuit element id and filled before placement: the rated
            // residual-device current and its pole count. Circuits never passed to
            // ComputeResidualDeviceData are absent and read back as 0.
            var contagemPotFase = new Dictionary<ElementId, double>();
            var contagemNumFases = new Dictionary<ElementId, int>();

            // Each secondary circuit is evaluated alone, so it gets a rating from its own phase
            // currents.
            foreach (var circuito in cronograma.GetSecondary())
            {
                ComputeResidualDeviceData(new List<ElectricalSystem> { circuito.GetCircuit() }, contagemPotFase, contagemNumFases);
            }

            // A group is evaluated as one list, so every member is stored with the same summed
            // rating and pole count.
            foreach (var fileira in cronograma.GetGroups())
            {
                var systemsFileira = fileira.GetMembers()
                    .Select(c => c.GetCircuit())
                    .ToList();

                ComputeResidualDeviceData(systemsFileira, contagemPotFase, contagemNumFases);
            }

            // The phase count is computed once and reused for the frame geometry, the panel fields
            // and every circuit symbol.
            int numFasesQuadro = GetPanelPhaseCount(quadroEletrico, circuitosFilhos);

            // The panel symbol sits at the view origin, and all circuit rows are laid out relative
            // to that point.
            var familiaQuadroInstance = doc.Create.NewFamilyInstance(
                XYZ.Zero, familiaQuadro, vista);

            // Filled before the Alternate override below, so for an Alternate panel the supply
            // circuit name and Num_Fases end up from the origin circuit, not from the panel.
            FillPanelParameters(doc, familiaQuadroInstance, quadroEletrico, circuitosFilhos, cronograma,
                numFasesQuadro, circuitoQuadroOrigem);

            if (tipoQuadro == CircuitStatus.Alternate && circuitoQuadroOrigem != null)
            {
                SetParameter(familiaQuadroInstance, "Circuito de Alimentação", circuitoQuadroOrigem.Name);
                SetParameter(familiaQuadroInstance, "Num_Fases", GetPhaseCount(circuitoQuadroOrigem));
            }

            // Regenerating makes the bounding box below reflect the parameter values just written.
            doc.Regenerate();

            // Without a bounding box in this view, the frame lines are skipped and only the
            // circuit symbols are drawn.
            var quadroBB = familiaQuadroInstance.get_BoundingBox(vista);
            if (quadroBB != null)
            {
                // Metre offsets from the panel box's edges give the three frame lines; two-phase
                // panels use a different right offset and lower the base slightly.
                double recuoTopo = UnitUtils.ConvertToInternalUnits(4.2946, UnitTypeId.Meters);
                double afastamentoDireita = UnitUtils.ConvertToInternalUnits(
                    numFasesQuadro == 2 ? 6.714 : 6.839, UnitTypeId.Meters);
                double recuoDireita = UnitUtils.ConvertToInternalUnits(4.7475, UnitTypeId.Meters);
                double deslocBase = numFasesQuadro == 2
                    ? -UnitUtils.ConvertToInternalUnits(0.125, UnitTypeId.Meters)
                    : 0.0;

                // The left line drops from below the box's top to its bottom, the base runs right
                // past the box, and the right line rises again, leaving the top open.
                var pontoTopo = new XYZ(quadroBB.Min.X, quadroBB.Max.Y - recuoTopo, 0.0);
                var pontoBase = new XYZ(quadroBB.Min.X, quadroBB.Min.Y + deslocBase, 0.0);
                var pontoBaseDireita = new XYZ(quadroBB.Max.X + afastamentoDireita, quadroBB.Min.Y + deslocBase, 0.0);
                var pontoTopoDireita = new XYZ(quadroBB.Max.X + afastamentoDireita, quadroBB.Max.Y - recuoDireita, 0.0);

                var linhaEsquerda = doc.Create.NewDetailCurve(vista, Line.CreateBound(pontoTopo, pontoBase));
                var linhaBase = doc.Create.NewDetailCurve(vista, Line.CreateBound(pontoBase, pontoBaseDireita));
                var linhaDireita = doc.Create.NewDetailCurve(vista, Line.CreateBound(pontoBaseDireita, pontoTopoDireita));

                // All three frame lines get a green projection-line override in this view only.
                var overrideShaft = new OverrideGraphicSettings();
                overrideShaft.SetProjectionLineColor(new Color(0, 200, 0));
                vista.SetElementOverrides(linhaEsquerda.Id, overrideShaft);
                vista.SetElementOverrides(linhaBase.Id, overrideShaft);
                vista.SetElementOverrides(linhaDireita.Id, overrideShaft);
            }

            // 10 mm is the fallback row step when no circuits exist or the measured symbol has no
            // usable size.
            cursor.Step = UnitUtils.ConvertToInternalUnits(10, UnitTypeId.Millimeters);
            double larguraMono = UnitUtils.ConvertToInternalUnits(50.0, UnitTypeId.Millimeters);

            if (circuitosFilhos.Count > 0)
            {
                // A throwaway single-phase symbol is placed far from the origin (with the 10 mm
                // step, 10 m below) just to measure it; its height becomes the row step and its
                // width the horizontal base, then it is deleted.
                var instMono = doc.Create.NewFamilyInstance(new XYZ(0, -cursor.Step * 1000.0, 0.0), familiaMono, vista);
                doc.Regenerate();
                var bbMono = instMono.get_BoundingBox(vista);
                if (bbMono != null)
                {
                    var altMono = bbMono.Max.Y - bbMono.Min.Y;
                    var largMono = bbMono.Max.X - bbMono.Min.X;
                    if (altMono > 0) cursor.Step = altMono;
                    if (largMono > 0) larguraMono = largMono;
                }
                doc.Delete(instMono.Id);
            }

            // Left and right circuit positions are this tiny fraction of the symbol width,
            // mirrored by GetIsAlternate in PlaceCircuitAnnotation; the DR symbol uses the
            // negative side.
            double posicaoX = larguraMono * 1e-05;
            double posicaoDR = -larguraMono * 1e-05;
            double passoBloco = cursor.Step;
            // Scale is chosen so a single-phase row (3.5 × Scale in GetRowHeight) equals exactly
            // one Step; two- and three-phase rows are then 4.5/3.5 and 5.5/3.5 of a step.
            cursor.Scale = cursor.Step / 3.5;
            // The first row is centred half a step below the origin, and each Advance moves one
            // full step further down.
            cursor.Offset = -cursor.Step * 0.5;

            foreach (var circuito in cronograma.GetPrimary())
            {
                PlaceCircuitAnnotation(doc, vista, circuito, cursor.Offset, posicaoX, familiaMono, familiaBi, familiaTri,
                    false, numFasesQuadro, contagemPotFase, contagemNumFases);
                Advance(ref cursor);
            }

            // A one-step gap separates the primary block from the secondary block, but only when
            // both are present.
            if (cronograma.GetSecondary().Count > 0 && cronograma.GetPrimary().Count > 0)
            {
                cursor.Offset = cursor.Offset - passoBloco;
            }

            // Secondary circuits are the only ones drawn with Tem_DR set to true.
            foreach (var circuito in cronograma.GetSecondary())
            {
                PlaceCircuitAnnotation(doc, vista, circuito, cursor.Offset, posicaoX, familiaMono, familiaBi, familiaTri,
                    true, numFasesQuadro, contagemPotFase, contagemNumFases);
                Advance(ref cursor);
            }

            for (int g = 0; g < cronograma.GetGroups().Count; g++)
            {
                var grupo = cronograma.GetGroups()[g];
                // Every group starts one extra step lower; the DR symbol, if present, sits at that
                // new offset and the members follow one step beneath it.
                cursor.Offset = cursor.Offset - passoBloco;

                if (familiaDR != null)
                {
                    var instDR = doc.Create.NewFamilyInstance(new XYZ(posicaoDR, cursor.Offset, 0.0), familiaDR, vista);
                    // Receives the group's members so the DR symbol shows the shared rating and
                    // poles stored for them.
                    FillResidualDeviceParameters(doc, instDR, grupo.GetMembers(), numFasesQuadro, contagemPotFase, contagemNumFases);
                }

                Advance(ref cursor);

                // 20 cm extra drop applied only when a group's first member is a Secondary-rank
                // circuit.
                double recuoTrifasico = UnitUtils.ConvertToInternalUnits(20, UnitTypeId.Centimeters);
                for (int m = 0; m < grupo.GetMembers().Count; m++)
                {
                    var membro = grupo.GetMembers()[m];
                    double posY = m == 0 && membro.GetRank() == LevelKind.Secondary
                        ? cursor.Offset - recuoTrifasico
                        : cursor.Offset;
                    PlaceCircuitAnnotation(doc, vista, membro, posY, posicaoX, familiaMono, familiaBi, familiaTri,
                        false, numFasesQuadro, contagemPotFase, contagemNumFases);
                    // Members advance by their own row height, not a fixed step; for example, with
                    // Step 0.1 ft a Secondary member moves the cursor 5.5 × 0.1 / 3.5 ≈ 0.157 ft.
                    cursor.Offset = cursor.Offset - GetRowHeight(membro.GetRank(), ref cursor);
                }
            }

            // When the last group member's row is taller than a step, the surplus is added back,
            // so the following block starts as if that row had been one step tall.
            if (cronograma.GetGroups().Count > 0 && cronograma.GetGroups().Last().GetMembers().Count > 0)
            {
                double excesso = GetRowHeight(cronograma.GetGroups().Last().GetMembers().Last().GetRank(), ref cursor) - cursor.Step;
                if (excesso > 0)
                {
                    cursor.Offset = cursor.Offset + excesso;
                }
            }

            // Reserved circuits start after a gap of a tenth of a block.
            if (cronograma.GetReserved().Count > 0)
            {
                cursor.Offset = cursor.Offset - passoBloco * 0.1;
            }

            foreach (var circuito in cronograma.GetReserved())
            {
                PlaceCircuitAnnotation(doc, vista, circuito, cursor.Offset, posicaoX, familiaMono, familiaBi, familiaTri,
                    false, numFasesQuadro, contagemPotFase, contagemNumFases);
                Advance(ref cursor);
            }

            // A vertical line runs from the origin down to the last placed row (one step above the
            // cursor). Lines at or under 1e-06 ft are not created, and any failure in creating the
            // line is ignored so the diagram still stands.
            try
            {
                double fimY = cursor.Offset + cursor.Step;
                var inicio = new XYZ(0.0, 0.0, 0.0);
                var fim = new XYZ(0.0, fimY, 0.0);
                if (inicio.DistanceTo(fim) > 1e-06)
                {
                    doc.Create.NewDetailCurve(vista, Line.CreateBound(inicio, fim));
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks the symbol by rank (Alternate gives two-phase, Secondary gives three-phase,
        /// anything else single-phase) and places it on the left or right of the spine depending on
        /// GetIsAlternate, then fills its fields.
        /// </summary>
        private static void PlaceCircuitAnnotation(
            Document doc,
            View vista,
            CircuitNode circuito,
            double posY,
            double deslocX,
            FamilySymbol mono,
            FamilySymbol bifasico,
            FamilySymbol trifasico,
            bool temDR,
            int numFases,
            Dictionary<ElementId, double> potenciaPorFase,
            Dictionary<ElementId, int> numFasesPorCircuito)
        {
            var rank = circuito.GetRank();
            var familia = rank == LevelKind.Alternate ? bifasico :
                (rank == LevelKind.Secondary ? trifasico : mono);

            var posX = circuito.GetIsAlternate() ? deslocX : -deslocX;

            var familiaInstance = doc.Create.NewFamilyInstance(
                new XYZ(posX, posY, 0.0), familia, vista);

            FillCircuitParameters(familiaInstance, circuito, temDR, numFases, potenciaPorFase, numFasesPorCircuito);
        }

        /// <summary>
        /// Retorna o numero de fases (1, 2 ou 3) para um sistema eletrico.
        /// Prioridade: parametro "N° de Fases" -> cargas por fase -> 1.
        /// </summary>
        private static int GetPhaseCount(Element circuitoEletrico)
        {
            // The named parameter is used first. An Integer value is taken as is and a Double is
            // rounded; values outside 1 to 3 fall through to counting loaded phases.
            var pNativo = circuitoEletrico.LookupParameter("N° de Fases");
            if (pNativo != null && pNativo.HasValue)
            {
                int n = 0;
                if (pNativo.StorageType == StorageType.Integer) n = pNativo.AsInteger();
                else if (pNativo.StorageType == StorageType.Double) n = (int)Math.Round(pNativo.AsDouble());
                if (n >= 1 && n <= 3) return n;
            }

            // Each phase with a positive load counts once; with no loads at all the circuit is
            // treated as single-phase.
            int fases = 0;
            if (GetPhaseLoad(circuitoEletrico, 'A') > 0.0) fases++;
            if (GetPhaseLoad(circuitoEletrico, 'B') > 0.0) fases++;
            if (GetPhaseLoad(circuitoEletrico, 'C') > 0.0) fases++;
            if (fases == 0) fases = 1;
            return fases;
        }

        /// <summary>
        /// Returns how many of phases A, B and C carry load on any circuit. For example, a circuit
        /// loading only A and another loading B and C give 3. With no circuit loads, the panel's
        /// own phase loads are counted, and the result is never below 1.
        /// </summary>
        private static int GetPanelPhaseCount(Element quadro, List<ElectricalSystem> circuitos)
        {
            // Flags merge phases across circuits, so a phase loaded by several circuits still
            // counts once.
            var fases = PhaseFlags.None;
            if (circuitos != null)
            {
                foreach (var c in circuitos)
                {
                    // Only the sign matters here, and unit conversion keeps it, so the ampere
                    // conversion inside GetCurrent does not change which phases count.
                    if (GetCurrent(c, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA) > 0.0) fases |= PhaseFlags.PhaseA;
                    if (GetCurrent(c, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB) > 0.0) fases |= PhaseFlags.PhaseB;
                    if (GetCurrent(c, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC) > 0.0) fases |= PhaseFlags.PhaseC;
                }
            }

            int totalFases = (((fases & PhaseFlags.PhaseA) != 0) ? 1 : 0) +
                             (((fases & PhaseFlags.PhaseB) != 0) ? 1 : 0) +
                             (((fases & PhaseFlags.PhaseC) != 0) ? 1 : 0);

            if (totalFases == 0)
            {
                double faseA = GetPhaseLoad(quadro, 'A');
                double faseB = GetPhaseLoad(quadro, 'B');
                double faseC = GetPhaseLoad(quadro, 'C');
                if (faseA > 0.0) totalFases++;
                if (faseB > 0.0) totalFases++;
                if (faseC > 0.0) totalFases++;
            }

            if (totalFases == 0) totalFases = 1;

            return totalFases;
        }

        /// <summary>
        /// Writes the panel symbol's counts, phase loads, breaker and surge-device fields, conduit
        /// size and incoming cable text. Fields the symbol lacks or holds read-only are skipped
        /// silently by SetParameter.
        /// </summary>
        private static void FillPanelParameters(
            Document doc,
            FamilyInstance familiaQuadro,
            Element quadroEletrico,
            List<ElectricalSystem> circuitosFilhos,
            CircuitSummary resultado,
            int numFasesQuadro,
            Element circuitoQuadroOrigem)
        {
            // All counters are zeroed first; those rewritten below take the new values, and the
            // single- and two-phase DR counters stay zero.
            SetParameter(familiaQuadro, "Nome do Quadro de Medição", quadroEletrico.Name);
            SetParameter(familiaQuadro, "Num_Circ_Mono", 0);
            SetParameter(familiaQuadro, "Num_Circ_Bi", 0);
            SetParameter(familiaQuadro, "Num_Circ_Tri", 0);
            SetParameter(familiaQuadro, "Num_DR_Mono", 0);
            SetParameter(familiaQuadro, "Num_DR_Bi", 0);
            SetParameter(familiaQuadro, "Num_DR_Tri", 0);
            SetParameter(familiaQuadro, "N_DR_Mono", 0);
            SetParameter(familiaQuadro, "N_DR_Bi", 0);
            SetParameter(familiaQuadro, "N_DR_Tri", 0);

            SetParameter(familiaQuadro, "Num_Fases", numFasesQuadro);
            SetParameter(familiaQuadro, "Num_Circ_Mono", resultado.GetTotalRankOne());
            SetParameter(familiaQuadro, "Num_Circ_Bi", resultado.GetTotalRankTwo());
            SetParameter(familiaQuadro, "Num_Circ_Tri", resultado.GetTotalRankThree());
            // 1 DR por grupo.
            int numDrTri = resultado.GetGroups().Count;
            SetParameter(familiaQuadro, "Num_DR_Mono", 0);
            SetParameter(familiaQuadro, "Num_DR_Bi", 0);
            SetParameter(familiaQuadro, "Num_DR_Tri", numDrTri);
            SetParameter(familiaQuadro, "N_DR_Mono", 0);
            SetParameter(familiaQuadro, "N_DR_Bi", 0);
            SetParameter(familiaQuadro, "N_DR_Tri", numDrTri);

            double paDataMva = GetPhaseLoad(quadroEletrico, 'A');
            double pbDataMva = GetPhaseLoad(quadroEletrico, 'B');
            double pcDataMva = GetPhaseLoad(quadroEletrico, 'C');
            SetParameter(familiaQuadro, "Pot. Fase A", paDataMva);
            SetParameter(familiaQuadro, "Pot. Fase B", pbDataMva);
            SetParameter(familiaQuadro, "Pot. Fase C", pcDataMva);
            // Installed power is the plain sum of the three phase loads as read by GetPhaseLoad.
            SetParameter(familiaQuadro, "Pot. Inst", paDataMva + pbDataMva + pcDataMva);
            // The connected-current parameter is looked up by name and converted to amperes; a
            // missing value gives 0.
            double potTotalATemMva = UnitUtils.ConvertFromInternalUnits(GetDoubleParameter(quadroEletrico, "Total de corrente conectada"), UnitTypeId.Amperes);

            int djSuggestamperesTotal = BreakerSizing.SelectBreakerSize(potTotalATemMva);
            // The surge-device breaker is sized from half the main breaker size; for example, a
            // main breaker of 63 passes 31.5 to SelectBreakerSize.
            int djSuggestamperesDps = BreakerSizing.SelectBreakerSize((double)djSuggestamperesTotal / 2.0);

            SetParameter(familiaQuadro, "Disjuntor", (double)djSuggestamperesTotal);
            SetParameter(familiaQuadro, "Disj_DPS_Corrente", djSuggestamperesDps.ToString());
            // The surge-device current and voltage are written as fixed values.
            SetParameter(familiaQuadro, "Corrente_DPS", 45.0);
            SetParameter(familiaQuadro, "Tensao DPS", 275.0);

            // The cable text shows 3 phase conductors for panels with three or more phases and 2
            // otherwise, so a single-phase panel is also written with 2.
            int qtdFases = numFasesQuadro >= 3 ? 3 : 2;
            int secaoMm2 = GetFeederConduitSize(doc, quadroEletrico, circuitoQuadroOrigem);
            // 40 is written whenever no connected conduit diameter could be found.
            SetParameter(familiaQuadro, "Bitola_Conduite", (secaoMm2 > 0 ? secaoMm2 : 40).ToString());

            // Secao dos cabos de entrada: parametro adotado do quadro; fallback pela corrente.
            double correnteEntradaA = DiagramBuilder.GetAdoptedConductorSection(quadroEletrico);
            // Falls back only when no adopted section is set. The demand current is tried first,
            // then the connected current, and the result goes to FindCableSection together with
            // the panel phase count.
            if (correnteEntradaA <= 0)
            {
                double correnteRevit = UnitUtils.ConvertFromInternalUnits(
                    quadroEletrico.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_TOTAL_DEMAND_CURRENT_PARAM)?.AsDouble() ?? 0.0,
                    UnitTypeId.Amperes);
                if (correnteRevit <= 0) correnteRevit = potTotalATemMva;
                correnteEntradaA = DiagramBuilder.FindCableSection(correnteRevit, numFasesQuadro);
            }
            // Formatted with Brazilian Portuguese culture, so a section of 2.5 becomes "2,5" and
            // whole numbers drop the decimals; with 3 phases the field reads "3#2,5(2,5) + 2,5
            // mm²".
            string correnteEntradaStr = correnteEntradaA.ToString("0.##", new CultureInfo("pt-BR"));
            SetParameter(familiaQuadro, "Bitola_Cabos_Entrada", $"{qtdFases}#{correnteEntradaStr}({correnteEntradaStr}) + {correnteEntradaStr} mm²");
        }

        /// <summary>
        /// Returns the panel's feeding conduit diameter in whole millimetres, or 0 when the panel
        /// has no connectors, no connected conduits or no positive diameter.
        /// </summary>
        private static int GetFeederConduitSize(Document doc, Element quadroEletrico, Element circuitoQuadroOrigem)
        {
            var painelTarget = quadroEletrico as FamilyInstance;
            var mepModel = painelTarget?.MEPModel;
            var connectorManager = mepModel?.ConnectorManager;
            if (connectorManager == null) return 0;

            // Several connectors can reference the same conduit, so conduits are de-duplicated by
            // id.
            var conduitsUnicos = new Dictionary<ElementId, Conduit>();
            foreach (Connector conn in connectorManager.Connectors)
            {
                foreach (Connector refConn in conn.AllRefs)
                {
                    if (refConn.Owner is Conduit cObj)
                    {
                        if (!conduitsUnicos.ContainsKey(cObj.Id))
                            conduitsUnicos[cObj.Id] = cObj;
                    }
                }
            }

            if (conduitsUnicos.Count == 0) return 0;

            // Conduite mais proximo do circuito de origem.
            Conduit feedConduit = null;
            // Null when there is no origin circuit or it has neither a location point nor a
            // bounding box, which skips the nearest-conduit search.
            var targetPoint = GetElementPosition(circuitoQuadroOrigem);

            if (targetPoint != null)
            {
                // The conduit whose curve midpoint is closest to the origin circuit's position is
                // taken as the feeder; conduits without a location curve are ignored.
                double minD = double.MaxValue;
                foreach (var c in conduitsUnicos.Values)
                {
                    var mid = GetConduitMidpoint(c);
                    if (mid != null)
                    {
                        double d = mid.DistanceTo(targetPoint);
                        if (d < minD) { minD = d; feedConduit = c; }
                    }
                }
            }

            // Fallback: maior diametro
            if (feedConduit == null)
            {
                // Starting below zero guarantees the first conduit is picked even if every
                // diameter reads 0.
                double maxDiam = -1.0;
                foreach (var c in conduitsUnicos.Values)
                {
                    double d = GetConduitDiameter(c);
                    if (d > maxDiam) { maxDiam = d; feedConduit = c; }
                }
            }

            double diamConduitsum = feedConduit != null ? GetConduitDiameter(feedConduit) : 0.0;
            if (diamConduitsum <= 0) return 0;

            // Diameters are stored in feet internally; rounding to the nearest millimetre turns,
            // for example, a 25.4 mm conduit into 25.
            double mmInt = UnitUtils.ConvertFromInternalUnits(diamConduitsum, UnitTypeId.Millimeters);
            return (int)Math.Round(mmInt);
        }

        private static double GetConduitDiameter(Conduit conduit)
        {
            // The built-in diameter parameter is preferred; the Diameter property is tried only
            // when that is missing or not positive, and its exceptions leave the value at 0.
            double diam = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0.0;
            if (diam <= 0)
            {
                try { diam = conduit.Diameter; } catch { }
            }
            return diam;
        }

        private static XYZ GetConduitMidpoint(Conduit conduit)
        {
            var curve = (conduit.Location as LocationCurve)?.Curve;
            // Normalized parameter 0.5 gives the point halfway along the conduit's curve.
            if (curve != null) return curve.Evaluate(0.5, true);
            return null;
        }

        private static XYZ GetElementPosition(Element el)
        {
            if (el == null) return null;
            // A point-located family instance uses its insertion point; other elements use the
            // centre of their model bounding box, and null means no position is known.
            if (el is FamilyInstance fi && fi.Location is LocationPoint lp)
                return lp.Point;
            var bb = el.get_BoundingBox(null);
            if (bb != null) return (bb.Min + bb.Max) * 0.5;
            return null;
        }

        /// <summary>
        /// Fills one circuit symbol. The name comes from the circuit name parameter or the element
        /// name, and circuits named "Reserva" get a blank number, zero power and breaker, and no DR
        /// flag. The DR fields come from the maps filled earlier.
        /// </summary>
        private static void FillCircuitParameters(
            FamilyInstance familiaShaft, CircuitNode circuito, bool temDR, int numFases,
            Dictionary<ElementId, double> potenciaPorFase,
            Dictionary<ElementId, int> numFasesPorCircuito)
        {
            var circuitoEletrico = circuito.GetCircuit();

            SetParameter(familiaShaft, "Num_Fases_Quadro", numFases);

            var pareceCircuito = GetStringParameter(circuitoEletrico, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME) ?? circuitoEletrico.Name;

            // Comparison ignores case and surrounding spaces, so " reserva " also counts as a
            // reserved circuit.
            bool ehReserva = string.Equals((pareceCircuito ?? "").Trim(), "Reserva",
                StringComparison.OrdinalIgnoreCase);

            SetParameter(familiaShaft, "Num_Circuito", ehReserva ? "" : circuitoEletrico.CircuitNumber);
            SetParameter(familiaShaft, "Nome_Circuito", pareceCircuito);
            SetParameter(familiaShaft, "Descricao", pareceCircuito);

            SetParameter(familiaShaft, "Direita", circuito.GetIsAlternate());
            // The level/rank pair is normalized by CircuitClassifier before it is stored as the
            // first phase.
            SetParameter(familiaShaft, "Primeira_Fase", CircuitClassifier.NormalizeLevel(circuito.GetLevel(), circuito.GetRank()));

            // Apparent load is converted from internal units to volt-amperes; a missing parameter
            // gives 0.
            double potenciaVA = UnitUtils.ConvertFromInternalUnits(
                GetDoubleParameter(circuitoEletrico, BuiltInParameter.RBS_ELEC_APPARENT_LOAD),
                UnitTypeId.VoltAmperes);
            SetParameter(familiaShaft, "Potencia", ehReserva ? 0.0 : potenciaVA);

            double djAmp = UnitUtils.ConvertFromInternalUnits(
                GetDoubleParameter(circuitoEletrico, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM),
                UnitTypeId.Amperes);
            SetParameter(familiaShaft, "Disjuntor", ehReserva ? 0.0 : djAmp);

            double secaoMm2 = GetConductorSection(circuitoEletrico);
            // Written either as a number or as "#" text, depending on the symbol's field storage;
            // see SetSectionParameter.
            SetSectionParameter(familiaShaft, "Secao_Circuito", secaoMm2);
            SetParameter(familiaShaft, "Tem_DR", !ehReserva && temDR);

            // Circuits missing from the maps get the default 0 for both rating and poles, which
            // covers primary and reserved circuits.
            potenciaPorFase.TryGetValue(circuitoEletrico.Id, out double correnteDRAtPai);
            numFasesPorCircuito.TryGetValue(circuitoEletrico.Id, out int polosDR);
            SetParameter(familiaShaft, "DR_Corrente", correnteDRAtPai);
            // DR_Corrente and DR receive the same rating value.
            SetParameter(familiaShaft, "DR", correnteDRAtPai);
            SetParameter(familiaShaft, "N_Polos_DR", polosDR);
        }

        /// <summary>
        /// Fills a group's DR symbol. The rating and poles are read from the first member, since
        /// ComputeResidualDeviceData stored identical values for every member of the group. Members
        /// are counted by rank, and the panel phase count is written to both phase fields.
        /// </summary>
        private static void FillResidualDeviceParameters(
            Document doc,
            FamilyInstance familiaQuadro,
            List<CircuitNode> circuitos,
            int numFasesShaft,
            Dictionary<ElementId, double> potenciaPorFase,
            Dictionary<ElementId, int> numFasesPorCircuito)
        {
            doc.Regenerate();

            double correnteDRAtPai = 0.0;
            int polosDR = 0;

            // An empty group leaves the rating and poles at 0.
            if (circuitos.Count > 0)
            {
                var idPrimeiro = circuitos[0].GetCircuit().Id;
                potenciaPorFase.TryGetValue(idPrimeiro, out correnteDRAtPai);
                numFasesPorCircuito.TryGetValue(idPrimeiro, out polosDR);
            }

            int numMonofasicos = circuitos.Count(c => c.GetRank() == LevelKind.Primary);
            int numBifasicos = circuitos.Count(c => c.GetRank() == LevelKind.Alternate);
            int numTrifasicos = circuitos.Count(c => c.GetRank() == LevelKind.Secondary);

            SetParameter(familiaQuadro, "Num_Fases_Quadro", numFasesShaft);
            SetParameter(familiaQuadro, "Num_Fases", numFasesShaft);
            SetParameter(familiaQuadro, "N_Polos_DR", polosDR);
            SetParameter(familiaQuadro, "DR_Corrente", correnteDRAtPai);
            SetParameter(familiaQuadro, "DR", correnteDRAtPai);

            SetParameter(familiaQuadro, "Num_Circuitos", circuitos.Count);
            SetParameter(familiaQuadro, "Num_Circ_Mono", numMonofasicos);
            SetParameter(familiaQuadro, "Num_Circ_Bi", numBifasicos);
            SetParameter(familiaQuadro, "Num_Circ_Tri", numTrifasicos);
            SetParameter(familiaQuadro, "N_Circ_Mono", numMonofasicos);
            SetParameter(familiaQuadro, "N_Circ_Bi", numBifasicos);
            SetParameter(familiaQuadro, "N_Circ_Tri", numTrifasicos);

            doc.Regenerate();
        }

        /// <summary>
        /// Returns the smallest entry in DeviceRatings that is at least the given current, relying
        /// on the array being ascending. For example, 18 gives 20, 0 gives 6, and anything above
        /// 125 is capped at 125.
        /// </summary>
        private static int SelectDeviceRating(double potenciaA)
        {
            foreach (var step in DeviceRatings)
                if (step >= potenciaA) return step;

            return DeviceRatings[DeviceRatings.Length - 1];
        }

        /// <summary>
        /// Three loaded phases give 4 poles, and two loaded phases give 2 poles, or 4 when the pole
        /// flag is set. One or no loaded phase gives 2.
        /// </summary>
        private static int GetDevicePoleCount(PhaseFlags flags, bool isTrifasicoPuro)
        {
            int count = ((flags & PhaseFlags.PhaseA) != 0 ? 1 : 0) +
                        ((flags & PhaseFlags.PhaseB) != 0 ? 1 : 0) +
                        ((flags & PhaseFlags.PhaseC) != 0 ? 1 : 0);

            if (count >= 3) return 4;
            if (count == 2)
            {
                return !isTrifasicoPuro ? 2 : 4;
            }

            return 2;
        }

        /// <summary>
        /// NaN or negative readings become 0, so callers can test for load with a plain "&gt; 0".
        /// </summary>
        private static double GetCurrent(Element element, BuiltInParameter parameter)
        {
            double corrente = GetDoubleParameter(element, parameter);

            if (double.IsNaN(corrente) || corrente < 0) return 0.0;

            return UnitUtils.ConvertFromInternalUnits(
                corrente, UnitTypeId.Amperes);
        }

        /// <summary>
        /// Sums the per-phase currents over all given circuits, sizes one device from the highest
        /// phase sum and one pole count from the union of loaded phases, then stores both for every
        /// circuit in the list. For example, phase sums A=12 and B=18 with C empty give rating 20
        /// and 2 poles, or 4 if any circuit has a positive pole count.
        /// </summary>
        private static void ComputeResidualDeviceData(
            List<ElectricalSystem> circuitos,
            Dictionary<ElementId, double> potenciaPorFase,
            Dictionary<ElementId, int> numFasesPorCircuito)
        {
            double correnteDrA = 0.0;
            double correnteDrB = 0.0;
            double correnteDrC = 0.0;
            PhaseFlags flagsComuns = PhaseFlags.None;
            bool isTrifasicoPuro = false;

            foreach (var circuito in circuitos)
            {
                double potenciaA = GetCurrent(circuito, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM);
                double potenciaB = GetCurrent(circuito, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEB_PARAM);
                double potenciaC = GetCurrent(circuito, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEC_PARAM);

                correnteDrA += potenciaA;
                correnteDrB += potenciaB;
                correnteDrC += potenciaC;

                if (potenciaA > 0) flagsComuns |= PhaseFlags.PhaseA;
                if (potenciaB > 0) flagsComuns |= PhaseFlags.PhaseB;
                if (potenciaC > 0) flagsComuns |= PhaseFlags.PhaseC;

                // Any one circuit with a positive pole-count parameter is enough to switch the
                // whole list to the four-pole rule for two loaded phases.
                if (GetIntParameter(circuito, BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES) > 0)
                    isTrifasicoPuro = true;
            }

            double correnteEntradaDti = SelectDeviceRating(Math.Max(correnteDrA, Math.Max(correnteDrB, correnteDrC)));
            int numPolosDR = GetDevicePoleCount(flagsComuns, isTrifasicoPuro);

            // Later writes overwrite earlier ones, so a circuit processed both alone and in a
            // group keeps the group's values.
            foreach (var circuito in circuitos)
            {
                potenciaPorFase[circuito.Id] = correnteEntradaDti;
                numFasesPorCircuito[circuito.Id] = numPolosDR;
            }
        }

        /// <summary>
        /// Collects family instances, text notes and curve elements visible in the view before
        /// deleting any of them, so deletions do not disturb the collectors.
        /// </summary>
        private static void ClearView(Document doc, View vista)
        {
            var idsParaRemover = new List<ElementId>();

            idsParaRemover.AddRange(
                new FilteredElementCollector(doc, vista.Id)
                    .OfClass(typeof(FamilyInstance))
                    .Select(e => e.Id));

            idsParaRemover.AddRange(
                new FilteredElementCollector(doc, vista.Id)
                    .OfClass(typeof(TextNote))
                    .Select(e => e.Id));

            idsParaRemover.AddRange(
                new FilteredElementCollector(doc, vista.Id)
                    .OfClass(typeof(CurveElement))
                    .Select(e => e.Id));

            // Each id is deleted on its own; a failed delete, for example on an id already removed
            // together with an earlier element, is skipped and the rest still go.
            foreach (var id in idsParaRemover)
            {
                try { doc.Delete(id); }
                catch { }
            }

            doc.Regenerate();
        }

        /// <summary>
        /// Returns the first detail-component type whose family has exactly this name, or null;
        /// when a family has several types, whichever the collector yields first is used.
        /// </summary>
        private static FamilySymbol FindFamilySymbol(Document doc, string nomeFamilia)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_DetailComponents)
                .Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family?.Name == nomeFamilia);
        }

        /// <summary>
        /// Activation is done only when needed, followed by a regenerate so the symbol can be
        /// placed right away.
        /// </summary>
        private static void ActivateSymbol(Document doc, FamilySymbol simbolo)
        {
            if (!simbolo.IsActive)
            {
                simbolo.Activate();
                doc.Regenerate();
            }
        }

        /// <summary>
        /// Keeps only circuits fed from this panel that have a non-blank circuit number, sorted by
        /// leading number and then by full number text, so "2" comes before "10".
        /// </summary>
        private static List<ElectricalSystem> GetPanelCircuits(Document doc, Element quadroEletrico)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>()
                .Where(s => s.BaseEquipment != null
                            && s.BaseEquipment.Id == quadroEletrico.Id
                            && !string.IsNullOrWhiteSpace(s.CircuitNumber))
                .OrderBy(s => GetCircuitNumberKey(s.CircuitNumber))
                .ThenBy(s => s.CircuitNumber)
                .ToList();
        }

        /// <summary>
        /// Reads the leading digits only: "12A" gives 12, while "A1" or an empty string gives
        /// int.MaxValue, which sorts those circuits after all numbered ones.
        /// </summary>
        private static int GetCircuitNumberKey(string circuitNumber)
        {
            var numeroTexto = new string(
                circuitNumber.TakeWhile(char.IsDigit).ToArray());

            return int.TryParse(numeroTexto, out int numeroCircuito)
                ? numeroCircuito
                : int.MaxValue;
        }

        /// <summary>
        /// Tries the named section parameters in order. A Double value is returned at once, even
        /// when zero, which ends the search; a String value counts only when it parses to a
        /// positive number. The built-in wire-size text comes last, and 0 means no section was
        /// found.
        /// </summary>
        private static double GetConductorSection(ElectricalSystem circuitoRevit)
        {
            string[] candidatos = { "Seção do Condutor Adotado (mm²)", "Seção do Condutor Adotado", "Seção do Condutor", "Bitola", "Bitola_Circuito" };

            foreach (var nome in candidatos)
            {
                var lookup = circuitoRevit.LookupParameter(nome);
                if (lookup != null && lookup.HasValue)
                {
                    if (lookup.StorageType == StorageType.Double) return lookup.AsDouble();
                    if (lookup.StorageType == StorageType.String)
                    {
                        double val = ParseNumber(lookup.AsString());
                        if (val > 0) return val;
                    }
                }
            }

            var p = circuitoRevit.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM);
            if (p != null && p.HasValue && p.StorageType == StorageType.String)
            {
                double val = ParseNumber(p.AsString());
                if (val > 0) return val;
            }

            return 0.0;
        }

        /// <summary>
        /// Turns commas into dots and keeps only digits and dots, so "2,5" becomes 2.5. Text that
        /// still fails to parse yields 0.
        /// </summary>
        private static double ParseNumber(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0.0;
            var clean = new StringBuilder();
            string normalized = s.Replace(',', '.');
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (char.IsDigit(c) || c == '.') clean.Append(c);
            }
            double.TryParse(clean.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val);
            return val;
        }

        /// <summary>
        /// Missing or valueless parameters read as 0 in these helpers instead of throwing.
        /// </summary>
        private static int GetIntParameter(Element elemento, BuiltInParameter parametro)
        {
            var parametroObjeto = elemento.get_Parameter(parametro);
            if (parametroObjeto == null || !parametroObjeto.HasValue) return 0;
            return parametroObjeto.AsInteger();
        }

        private static double GetDoubleParameter(Element elemento, BuiltInParameter parametro)
        {
            var parametroObjeto = elemento.get_Parameter(parametro);
            if (parametroObjeto == null || !parametroObjeto.HasValue) return 0.0;
            return parametroObjeto.AsDouble();
        }

        private static double GetDoubleParameter(Element elemento, string nomeParametro)
        {
            var parametroObjeto = elemento.LookupParameter(nomeParametro);

            if (parametroObjeto == null || !parametroObjeto.HasValue)
                return 0.0;

            return parametroObjeto.AsDouble();
        }

        /// <summary>
        /// Le a potencia aparente por fase de um elemento.
        /// Tenta os parametros nativos por nome; fallback: parametro "Carga aparente fase X".
        /// </summary>
        private static double GetPhaseLoad(Element circuitoEletrico, char fase)
        {
            var sufixoFase = fase.ToString();

            string[] nomesEnum =
            {
                "RBS_ELEC_APPARENT_LOAD_PHASE" + sufixoFase,
                "RBS_ELEC_PANEL_TOTALLOAD_PHASE" + sufixoFase + "_PARAM",
                "RBS_ELEC_PANELBOARD_TOTAL_LOAD_PHASE" + sufixoFase,
            };

            foreach (var nomeEnum in nomesEnum)
            {
                if (Enum.TryParse(nomeEnum, out BuiltInParameter parametro))
                {
                    try
                    {
                        var param = circuitoEletrico.get_Parameter(parametro);
                        if (param != null && param.HasValue)
                        {
                            double val = ReadDisplayedValue(param);
                            if (val != 0.0) return val;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            var paramCustom = circuitoEletrico.LookupParameter("Carga aparente fase " + sufixoFase);
            if (paramCustom != null && paramCustom.HasValue)
                return ReadDisplayedValue(paramCustom);

            return 0.0;
        }

        /// <summary>
        /// Parses the displayed text first. Digits are kept, the first dot or comma after a digit
        /// becomes the decimal point, and the first other character after digits ends the number,
        /// so "12,5 A" gives 12.5 and "2500 VA" gives 2500. Only when no number comes out is the
        /// internal value converted to volt-amperes.
        /// </summary>
        private static double ReadDisplayedValue(Parameter param)
        {
            // Prioriza o valor exibido na interface (AsValueString).
            string valorStr = null;
            try { valorStr = param.AsValueString(); } catch { }
            if (!string.IsNullOrWhiteSpace(valorStr))
            {
                var sb = new StringBuilder();
                bool pontoEncontrado = false;
                foreach (char c in valorStr)
                {
                    if (char.IsDigit(c)) sb.Append(c);
                    else if ((c == '.' || c == ',') && sb.Length > 0 && !pontoEncontrado)
                    {
                        sb.Append('.');
                        pontoEncontrado = true;
                    }
                    else if (sb.Length > 0) break;
                }

                if (sb.Length > 0 && double.TryParse(sb.ToString(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double valorFallback))
                {
                    return valorFallback;
                }
            }

            // Parameters that cannot be read as a double fall to 0.
            try
            {
                // Fallback: valor interno convertido para VA.
                return UnitUtils.ConvertFromInternalUnits(param.AsDouble(), UnitTypeId.VoltAmperes);
            }
            catch
            {
                return 0.0;
            }
        }

        private static string GetStringParameter(Element elemento, BuiltInParameter parametro)
        {
            return elemento.get_Parameter(parametro)?.AsString();
        }

        /// <summary>
        /// Central write path: parameters the symbol lacks or that are read-only are skipped
        /// without error, and each overload writes only when the storage type matches what it can
        /// store.
        /// </summary>
        private static void SetParameter(
            FamilyInstance familiaShaft,
            string nomeParametro,
            Action<Parameter> configurar)
        {
            var parametro = familiaShaft.LookupParameter(nomeParametro);

            if (parametro == null || parametro.IsReadOnly) return;

            configurar(parametro);
        }

        /// <summary>
        /// A null string is written as empty text.
        /// </summary>
        private static void SetParameter(FamilyInstance f, string n, string v)
            => SetParameter(f, n, p => { if (p.StorageType == StorageType.String) p.Set(v ?? ""); });

        private static void SetParameter(FamilyInstance f, string n, int v)
            => SetParameter(f, n, p =>
            {
                if (p.StorageType == StorageType.Integer) p.Set(v);
                else if (p.StorageType == StorageType.Double) p.Set((double)v);
            });

        /// <summary>
        /// Integer fields receive the value rounded with Math.Round's default to-even rule, so 2.5
        /// becomes 2 and 31.5 becomes 32.
        /// </summary>
        private static void SetParameter(FamilyInstance f, string n, double v)
            => SetParameter(f, n, p =>
            {
                if (p.StorageType == StorageType.Double) p.Set(v);
                else if (p.StorageType == StorageType.Integer) p.Set((int)Math.Round(v));
            });

        /// <summary>
        /// Booleans are written only to Integer-stored fields, as 1 or 0.
        /// </summary>
        private static void SetParameter(FamilyInstance f, string n, bool v)
            => SetParameter(f, n, p => { if (p.StorageType == StorageType.Integer) p.Set(v ? 1 : 0); });

        /// <summary>
        /// Grava a secao do circuito: numero se Double, texto "#secao" se String.
        /// </summary>
        private static void SetSectionParameter(FamilyInstance familiaShaft, string nomeParametro, double valor)
        {
            var parametro = familiaShaft.LookupParameter(nomeParametro);
            if (parametro == null || parametro.IsReadOnly) return;
            // Double fields get the raw value, text fields get "#" plus the pt-BR formatted
            // section (2.5 becomes "#2,5"), and zero or negative sections clear the text.
            if (parametro.StorageType == StorageType.Double) parametro.Set(valor);
            else if (parametro.StorageType == StorageType.String)
            {
                if (valor <= 0.0) parametro.Set("");
                else
                {
                    string str = "#" + valor.ToString("0.##", new CultureInfo("pt-BR"));
                    parametro.Set(str);
                }
            }
        }

        /// <summary>
        /// Distinct bit values let phases be OR-ed together and counted independently.
        /// </summary>
        [Flags]
        private enum PhaseFlags
        {
            None = 0,
            PhaseA = 1,
            PhaseB = 2,
            PhaseC = 4
        }

        /// <summary>
        /// Must stay in ascending order, since SelectDeviceRating returns the first entry that is
        /// large enough.
        /// </summary>
        private static readonly int[] DeviceRatings = { 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125 };

        /// <summary>
        /// Row height by rank, in multiples of Scale: Alternate 4.5, Secondary 5.5, anything else
        /// 3.5, which is exactly one Step.
        /// </summary>
        private static double GetRowHeight(LevelKind rank, ref CursorState cursor)
        {
            if (rank != LevelKind.Alternate)
            {
                if (rank == LevelKind.Secondary) return 5.5 * cursor.Scale;
            }
            else
            {
                return 4.5 * cursor.Scale;
            }
            return 3.5 * cursor.Scale;
        }

        /// <summary>
        /// Moves the cursor down by one row step.
        /// </summary>
        private static void Advance(ref CursorState cursor)
        {
            cursor.Offset = cursor.Offset - cursor.Step;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct CursorState
        {
            public double Scale;
            public double Offset;
            public double Step;
        }
    }
}
