/*
 * Builds the single-line diagram of one panel by placing generic annotation instances in a view
 * and filling their parameters from the panel and its circuits. GenerateDiagram drives the whole
 * process. It collects the panel's circuits and computes residual-current ratings and pole counts
 * per group through ComputeRcdForGroup, keeping them in two dictionaries keyed by circuit id. It
 * then places the panel block at the origin, measures temporary probe instances for row height and
 * block widths, and stacks grouped, standalone and unprotected circuit blocks downward. The Set
 * helpers write only when the target parameter exists, is writable and has a matching storage
 * type. Every placement and write, including the residual-current values written back onto the
 * circuits, modifies the document, so calls must run inside an open Revit transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CircuitExport;
using Element = Autodesk.Revit.DB.Element;

namespace App.Electrical
{
    /// <summary>
    /// Gera o DIAGRAMA UNIFILAR de um quadro com anotações genéricas: bloco do QD, um bloco DR por grupo,
    /// um bloco por circuito terminal e, opcionalmente, o bloco do medidor.
    /// </summary>
    public static class DiagramBuilder
    {
        /// <summary>
        /// For the panel, circuit and residual-current families, FindSymbol is called with the
        /// family name as the type name too, so each of these families must contain a type with the
        /// same name as the family.
        /// </summary>
        private const string QdFamily = "BrasaVo_Unifilar_QD";
        private const string CircuitFamily = "BrasaVo_Unifilar_Circuito";
        private const string DrFamily = "BrasaVo_Unifilar_DR";
        /// <summary>
        /// For the meter family, the type is chosen by phase count inside GenerateDiagram rather
        /// than matched to the family name.
        /// </summary>
        private const string MeterFamily = "BrasaVo_Unifilar_Medidor";
        /// <summary>Offset lateral (mm reais) do bloco do medidor em relação ao QD.</summary>
        private const double MeterOffsetMm = 550.0;

        /// <summary>
        /// Garante que as famílias de anotação do diagrama unifilar estejam carregadas no documento.
        /// </summary>
        public static void LoadFamilies(Document doc)
        {
            // Passes all four family names, including the residual-current and meter families that
            // GenerateDiagram treats as optional.
            FamilyLoader.EnsureFamiliesLoaded(doc, new[] { QdFamily, CircuitFamily, DrFamily, MeterFamily });
        }

        /// <summary>
        /// Shared static list that this class only appends to. Messages from successive diagram
        /// generations therefore accumulate in the same list.
        /// </summary>
        internal static readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Seção nominal (mm²) e corrente admissível (A) para circuitos mono/bifásicos e trifásicos.
        /// </summary>
        private static readonly (double Section, double SinglePhaseAmps, double ThreePhaseAmps)[] CableTable =
        {
            (1.5,   23.0, 20.0),
            (2.5,   32.0, 28.0),
            (4.0,   42.0, 37.0),
            (6.0,   54.0, 48.0),
            (10.0,  75.0, 66.0),
            (16.0, 100.0, 88.0),
            (25.0, 133.0,117.0),
            (35.0, 164.0,144.0),
            (50.0, 198.0,175.0),
            (70.0, 253.0,222.0),
            (95.0, 306.0,269.0),
            (120.0,354.0,312.0),
        };

        /// <summary>
        /// Ascending residual-current device ratings in amperes. SelectRcdCurrent scans them in
        /// order and relies on this ordering to return the smallest adequate value.
        /// </summary>
        private static readonly int[] RcdRatings = { 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125 };

        /// <summary>
        /// Retorna a seção nominal (mm²) cuja corrente admissível atende à corrente informada.
        /// <paramref name="phases"/> = número de fases (com 3 ou mais usa a coluna trifásica).
        /// </summary>
        internal static double FindCableSection(double current, int phases)
        {
            // Any count of 3 or more selects the three-phase column. Counts of 0, 1 and 2 all use
            // the single- and two-phase column.
            var threePhase = phases >= 3;
            // The table rows are ordered by increasing section and capacity, so the first row that
            // carries the current is the smallest adequate section. Example: 30 A single-phase
            // skips 1.5 (23 A) and returns 2.5 (32 A); the same 30 A three-phase skips 2.5 (28 A)
            // and returns 4.0 (37 A).
            foreach (var (section, singlePhaseAmps, threePhaseAmps) in CableTable)
            {
                var capacity = threePhase ? threePhaseAmps : singlePhaseAmps;
                if (capacity >= current)
                    return section;
            }
            // Currents above the largest capacity (354 A or 312 A) fall back to the largest
            // section instead of failing.
            return CableTable[^1].Section;
        }

        /// <summary>
        /// Seção do condutor adotado nos circuitos de força que alimentam o elemento
        /// (os circuitos que o próprio quadro distribui são ignorados).
        /// Retorna 0 quando não há valor.
        /// </summary>
        internal static double GetAdoptedConductorSection(Element element)
        {
            // Only family instances carry an MEP model. Any other element, or an instance without
            // one, yields 0.
            var model = (element as FamilyInstance)?.MEPModel;
            if (model == null)
                return 0d;

            ISet<ElectricalSystem> systems = null;
            // A failure while reading the systems is swallowed and treated the same as having no
            // systems.
            try { systems = model.GetElectricalSystems(); } catch { }
            if (systems == null)
                return 0d;

            // Ids of the circuits this equipment distributes. Excluding them leaves only the
            // circuits that feed the element, so a panel reports its incoming conductor rather
            // than one of its outgoing circuits.
            var assignedIds = new HashSet<ElementId>();
            if (model is ElectricalEquipment equipment)
            {
                try
                {
                    var assigned = equipment.GetAssignedElectricalSystems();
                    if (assigned != null)
                        foreach (var assignedSystem in assigned)
                            assignedIds.Add(assignedSystem.Id);
                }
                catch { }
            }

            foreach (var system in systems)
            {
                if (system.SystemType != ElectricalSystemType.PowerCircuit)
                    continue;
                if (assignedIds.Contains(system.Id))
                    continue;

                // The first feeding power circuit with a positive adopted section wins. The value
                // may be stored as a double or an integer, and any other storage type counts as 0.
                var parameter = system.LookupParameter("Seção do Condutor Adotado (mm²)");
                if (parameter != null && parameter.HasValue)
                {
                    double section = parameter.StorageType == StorageType.Double  ? parameter.AsDouble() :
                                     parameter.StorageType == StorageType.Integer ? parameter.AsInteger() : 0d;
                    if (section > 0d) return section;
                }
            }

            return 0d;
        }

        /// <summary>
        /// Converte a seção (mm²) no texto «#XXmm²».
        /// </summary>
        private static string FormatSection(double section)
        {
            // The pt-BR culture gives a comma as the decimal separator. Example: 2.5 becomes
            // "#2,5mm²", and 10 becomes "#10mm²" because the "0.##" format drops trailing zeros.
            var culture = new CultureInfo("pt-BR");
            return "#" + section.ToString("0.##", culture) + "mm²";
        }

        /// <summary>
        /// Gera o diagrama do quadro na vista: bloco do QD na origem, blocos DR e circuitos dos grupos,
        /// circuitos selecionados fora de grupos e, por fim, os circuitos sem proteção DR.
        /// Com <paramref name="status"/> = Secondary também insere o bloco do medidor ao lado do QD.
        /// </summary>
        public static void GenerateDiagram(Document doc, View view, Element panel,
            HashSet<ElementId> selectedIds = null,
            List<List<ElementId>> groups = null,
            Element feeder = null,
            CircuitStatus status = CircuitStatus.Primary)
        {
            // Null arguments are replaced by empty collections, so the rest of the method never
            // has to check them.
            var selected = selectedIds ?? new HashSet<ElementId>();
            groups = groups ?? new List<List<ElementId>>();

            // Famílias do unifilar (QD + circuitos) são OBRIGATÓRIAS; DR é opcional.
            var qdSymbol = FindSymbol(doc, QdFamily, QdFamily);
            // The residual-current symbol may be null. In that case no residual-current blocks are
            // placed and the grouped circuits start at x = 0, because drWidth stays 0.
            var circuitSymbol = FindSymbol(doc, CircuitFamily, CircuitFamily);
            var drSymbol = FindSymbol(doc, DrFamily, DrFamily);
            if (qdSymbol == null || circuitSymbol == null)
                throw new InvalidOperationException(
                    "Famílias de anotação não encontradas no projeto. " +
                    "Carregue: BrasaVo_Unifilar_QD e BrasaVo_Unifilar_Circuito.");

            // Symbols must be activated before NewFamilyInstance can place them. ActivateSymbol
            // regenerates the document after activation.
            ActivateSymbol(doc, qdSymbol);
            ActivateSymbol(doc, circuitSymbol);
            if (drSymbol != null)
                ActivateSymbol(doc, drSymbol);

            var circuits = GetPanelCircuits(doc, panel);
            // Lookup by id of the circuits that actually belong to the panel. Selected or grouped
            // ids not found here are silently skipped in every later step.
            var systemsById = circuits.ToDictionary(system => system.Id, system => system);
            var groupedIds = new HashSet<ElementId>(groups.SelectMany(ids => ids));
            // This is true as soon as any id is selected or grouped, even if none of those ids is
            // one of the panel's circuits.
            bool hasProtection = selected.Count > 0 || groupedIds.Count > 0;
            var rcdCurrents = new Dictionary<ElementId, double>();
            var rcdPoles = new Dictionary<ElementId, int>();

            // Each selected circuit that is outside every group gets its own single-circuit
            // rating. Grouped circuits are excluded here, so the two loops never compute the same
            // id twice unless an id appears in more than one group, in which case the last group's
            // values overwrite the earlier ones.
            foreach (ElementId id in selected.Where(id => !groupedIds.Contains(id) && systemsById.ContainsKey(id)))
            {
                ComputeRcdForGroup(new List<ElectricalSystem> { systemsById[id] }, rcdCurrents, rcdPoles);
            }
            foreach (var group in groups)
            {
                var groupSystems = group.Where(id => systemsById.ContainsKey(id))
                    .Select(id => systemsById[id]).ToList();
                if (groupSystems.Count > 0)
                    ComputeRcdForGroup(groupSystems, rcdCurrents, rcdPoles);
            }

            // The panel block sits at the view origin. All other blocks are positioned relative to
            // it: the circuits go downward and the meter goes to the left.
            var panelInstance = doc.Create.NewFamilyInstance(XYZ.Zero, qdSymbol, view);
            // The count includes groups that later turn out to have no circuits of this panel,
            // even though those groups are skipped during layout.
            SetInt(panelInstance, "Num_DRS", groups.Count);
            // The panel block shows a general residual-current device only when no circuit is
            // individually protected or grouped. In that case, the block below also receives that
            // device's current and pole count.
            SetBool(panelInstance, "Tem_DR", !hasProtection);
            FillPanelBlock(panelInstance, panel, circuits);
            // The input conductor comes from the feeding circuit's adopted section first. Only if
            // that is missing is it sized from the main breaker rating with the panel's phase
            // count. Example: a 63 A three-phase main breaker gives 16 mm², since 66 A is the
            // first three-phase capacity at or above 63 A.
            double inputSection = GetAdoptedConductorSection(panel);
            if (inputSection <= 0)
            {
                double mainsRating = UnitUtils.ConvertFromInternalUnits(
                    GetDouble(panel, BuiltInParameter.RBS_ELEC_PANEL_MCB_RATING_PARAM), UnitTypeId.Amperes);
                if (mainsRating > 0)
                    inputSection = FindCableSection(mainsRating, GetPhaseCount(panel));
            }
            if (inputSection > 0)
            {
                // The same text is written under two parameter names, so a family using either
                // name receives it. This also overwrites any "Bitola da Entrada" value that
                // FillPanelBlock copied from the panel.
                SetText(panelInstance, "Bitola Entrada", FormatSection(inputSection));
                SetText(panelInstance, "Bitola da Entrada", FormatSection(inputSection));
            }
            // For an alternate-supply diagram, the feeder's name and phase count replace the
            // values FillPanelBlock set. This step must run after FillPanelBlock so that it wins.
            if (status == CircuitStatus.Alternate && feeder != null)
            {
                SetText(panelInstance, "Circuito de Alimentação", feeder.Name);
                SetInt(panelInstance, "Num_Fases", GetPhaseCount(feeder));
            }
            // The panel-level residual-current device is sized from the panel's total connected
            // current. Its phase set comes from the phases with nonzero load. Example: 38 A
            // selects 40; phases A and B with any neutral give 4 poles.
            if (!hasProtection && circuits.Count > 0)
            {
                double totalCurrent = UnitUtils.ConvertFromInternalUnits(
                    GetDoubleByName(panel, "Total de corrente conectada"), UnitTypeId.Amperes);
                var phases = PhaseFlags.None;
                if (GetPhaseLoad(panel, 'A') > 0) phases |= PhaseFlags.PhaseA;
                if (GetPhaseLoad(panel, 'B') > 0) phases |= PhaseFlags.PhaseB;
                if (GetPhaseLoad(panel, 'C') > 0) phases |= PhaseFlags.PhaseC;
                var hasNeutral = circuits.Any(system => GetInt(system, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_NEUTRALS_PARAM) > 0);
                SetDouble(panelInstance, "DR_Corrente", (double)SelectRcdCurrent(totalCurrent));
                SetInt(panelInstance, "N_Polos_DR", GetRcdPoles(phases, hasNeutral));
            }

            // Passo vertical = altura real do bloco de circuito (medida numa instância provisória).
            double rowSpacing = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);
            // The row pitch defaults to 10 mm and is replaced by the measured height of a
            // temporary circuit block. Regenerate is needed so the bounding box reflects the
            // placed instance, and the probe is deleted immediately after measuring.
            if (circuits.Count > 0)
            {
                var probe = doc.Create.NewFamilyInstance(new XYZ(0, -rowSpacing, 0), circuitSymbol, view);
                doc.Regenerate();
                var probeBox = probe.get_BoundingBox(view);
                if (probeBox != null)
                {
                    var height = probeBox.Max.Y - probeBox.Min.Y;
                    if (height > 0)
                        rowSpacing = height;
                }
                doc.Delete(probe.Id);
            }

            // The residual-current block width sets the x position of grouped circuits and their
            // connecting line. It is measured only when that symbol exists and at least one group
            // was passed. The probe is placed far below the drawing, at a thousand row pitches,
            // and is then deleted.
            double drWidth = 0;
            if (drSymbol != null && groups.Count > 0)
            {
                var probe = doc.Create.NewFamilyInstance(new XYZ(0, -rowSpacing * 1000, 0), drSymbol, view);
                doc.Regenerate();
                var probeBox = probe.get_BoundingBox(view);
                if (probeBox != null)
                {
                    var width = probeBox.Max.X - probeBox.Min.X;
                    if (width > 0) drWidth = width;
                }
                doc.Delete(probe.Id);
            }

            // For a secondary (metered) panel, the feeder text is the panel's own name and a meter
            // block is added. If the meter type is missing, a warning is recorded and the rest of
            // the diagram is still generated.
            if (status == CircuitStatus.Secondary)
            {
                SetText(panelInstance, "Circuito de Alimentação", panel.Name);
                // Tipo do medidor conforme o número de fases do quadro.
                int phaseCount = GetPhaseCount(panel);
                // One of three type names is chosen by phase count. Any count other than 2 or 3
                // uses the third name.
                string meterType = phaseCount switch { 2 => "3. 2FNT", 3 => "5. 3FNT", _ => "1. FNT" };
                var meterSymbol = FindSymbol(doc, MeterFamily, meterType);
                if (meterSymbol == null)
                {
                    Warnings.Add(
                        $"Família/tipo de medidor não encontrado: {MeterFamily} / {meterType}. " +
                        $"Carregue a família e gere o diagrama novamente.");
                }
                else
                {
                    ActivateSymbol(doc, meterSymbol);
                    // Largura real do bloco, para posicioná-lo à esquerda sem invadir o QD.
                    double meterWidth = UnitUtils.ConvertToInternalUnits(50.0, UnitTypeId.Millimeters);
                    // The meter width defaults to 50 mm, and a probe placed far below the drawing
                    // gives the real width.
                    var probe = doc.Create.NewFamilyInstance(new XYZ(0, -rowSpacing * 1000, 0), meterSymbol, view);
                    doc.Regenerate();
                    var probeBox = probe.get_BoundingBox(view);
                    if (probeBox != null)
                    {
                        var width = probeBox.Max.X - probeBox.Min.X;
                        if (width > 0) meterWidth = width;
                    }
                    doc.Delete(probe.Id);
                    // This places the meter's centre to the left of the origin by half its width
                    // plus the fixed offset. Example: a 50 mm wide block gives x = -(25 + 550) =
                    // -575 mm, converted to internal units.
                    double meterX = -(meterWidth / 2.0 + UnitUtils.ConvertToInternalUnits(MeterOffsetMm, UnitTypeId.Millimeters));
                    var meter = doc.Create.NewFamilyInstance(new XYZ(meterX, 0, 0), meterSymbol, view);
                    // The built-in total load is tried first, then the named parameter. Both are
                    // in internal units and are converted to VA below.
                    double totalLoad = GetDouble(panel, BuiltInParameter.RBS_ELEC_PANEL_TOTALLOAD_PARAM);
                    if (totalLoad <= 0)
                        totalLoad = GetDoubleByName(panel, "Total conectado");
                    double totalCurrentRaw = GetDoubleByName(panel, "Total de corrente conectada");
                    double loadVa = UnitUtils.ConvertFromInternalUnits(totalLoad, UnitTypeId.VoltAmperes);
                    double currentA = UnitUtils.ConvertFromInternalUnits(totalCurrentRaw, UnitTypeId.Amperes);
                    var culture = new CultureInfo("pt-BR");
                    SetText(meter, "Nome do Quadro de Medição", panel.Name);
                    SetNumberOrText(meter, "Potência Instalada (VA)", loadVa, loadVa.ToString("N0", culture));
                    // SetNumberOrText writes either the number or its pt-BR text, depending on
                    // whether the family parameter stores a number or a string.
                    int breaker = BreakerSizing.SelectBreakerSize(currentA);
                    SetNumberOrText(meter, "In_Corrente Nominal do Disjuntor", (double)breaker, breaker.ToString("N0", culture));
                    // Same input-conductor rule as for the panel block, with an extra fallback.
                    // When there is no main breaker rating, the panel's total connected current is
                    // used for sizing.
                    double section = GetAdoptedConductorSection(panel);
                    if (section <= 0)
                    {
                        double mainsRating = UnitUtils.ConvertFromInternalUnits(
                            GetDouble(panel, BuiltInParameter.RBS_ELEC_PANEL_MCB_RATING_PARAM),
                            UnitTypeId.Amperes);
                        if (mainsRating <= 0) mainsRating = currentA;
                        if (mainsRating > 0)
                            section = FindCableSection(mainsRating, phaseCount);
                    }
                    if (section > 0)
                        SetNumberOrText(meter, "Seção do Condutor de Entrada", section, section.ToString("0.##", culture));
                }
            }

            // Cada grupo: bloco DR na linha do primeiro circuito e os circuitos empilhados à direita dele,
            // ligados por uma linha vertical; entre grupos há uma folga extra.
            double groupGap = rowSpacing * 0.6;
            // Running vertical position shared by all three layout passes: groups first, then
            // standalone circuits, then unprotected ones. Each placed row moves it down by one
            // pitch, and each group adds a further 0.6 pitch gap.
            double currentY = 0;
            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var groupSystems = groups[groupIndex].Where(id => systemsById.ContainsKey(id))
                    .Select(id => systemsById[id]).ToList();
                // A group with none of this panel's circuits is skipped without consuming any
                // vertical space.
                if (groupSystems.Count == 0)
                    continue;

                // The group's block is drawn on the row of its first circuit. FillRcdBlock reads
                // the values computed for that first circuit, which every member of the group
                // shares.
                double drY = currentY;
                if (drSymbol != null)
                {
                    var drInstance = doc.Create.NewFamilyInstance(new XYZ(0, drY, 0), drSymbol, view);
                    FillRcdBlock(drInstance, groupSystems, rcdCurrents, rcdPoles);
                }

                double firstY = currentY;
                double lastY = currentY;
                // Example with a 10 mm pitch and three circuits starting at y = 0: the circuits
                // land at 0, -10 and -20, lastY ends at -20, and after the gap currentY is -36.
                for (int index = 0; index < groupSystems.Count; index++)
                {
                    lastY = currentY;
                    var point = new XYZ(drWidth, currentY, 0);
                    var instance = doc.Create.NewFamilyInstance(point, circuitSymbol, view);
                    FillCircuitBlock(instance, groupSystems[index], false, rcdCurrents, rcdPoles);
                    // Grouped circuits are drawn without their own breaker symbol.
                    SetInt(instance, "Tem_Disjuntor", 0);
                    currentY -= rowSpacing;
                }

                // A connecting line is drawn only for groups of two or more circuits, running from
                // the first to the last row at x = drWidth. A failure to create the line is
                // ignored.
                if (groupSystems.Count > 1)
                {
                    try
                    {
                        var start = new XYZ(drWidth, firstY, 0);
                        var end = new XYZ(drWidth, lastY, 0);
                        // Guards against a zero-length segment, which Line.CreateBound cannot
                        // build.
                        if (start.DistanceTo(end) > 0.000001)
                            doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                    }
                    catch { }
                }
                currentY -= groupGap;
            }

            // Circuitos selecionados fora de grupos: cada um com seu próprio DR.
            var standalone = circuits.Where(system => selected.Contains(system.Id) && !groupedIds.Contains(system.Id)).ToList();
            // Each standalone circuit is drawn at x = 0 with hasRcd set to true, so its block
            // shows its own device, using the single-circuit values computed earlier.
            foreach (var system in standalone)
            {
                var instance = doc.Create.NewFamilyInstance(new XYZ(0, currentY, 0), circuitSymbol, view);
                FillCircuitBlock(instance, system, true, rcdCurrents, rcdPoles);
                currentY -= rowSpacing;
            }

            // Circuitos sem DR, ligados ao QD por uma linha vertical desde a origem.
            var unprotected = circuits.Where(system => !selected.Contains(system.Id) && !groupedIds.Contains(system.Id)).ToList();
            // Starts at the current row so the line below has a defined end even before the loop
            // runs. The line is drawn only when at least one unprotected circuit exists.
            double lastUnprotectedY = currentY;
            foreach (var system in unprotected)
            {
                lastUnprotectedY = currentY;
                var instance = doc.Create.NewFamilyInstance(new XYZ(0, currentY, 0), circuitSymbol, view);
                FillCircuitBlock(instance, system, false, rcdCurrents, rcdPoles);
                currentY -= rowSpacing;
            }
            if (unprotected.Count > 0)
            {
                try
                {
                    // The line starts at the panel block's origin, so it spans every row above,
                    // including any groups and standalone circuits, down to the last unprotected
                    // circuit.
                    var start = new XYZ(0, 0, 0);
                    var end = new XYZ(0, lastUnprotectedY, 0);
                    if (start.DistanceTo(end) > 0.000001)
                        doc.Create.NewDetailCurve(view, Line.CreateBound(start, end));
                }
                catch { }
            }
        }

        /// <summary>
        /// Fills one group's block from the dictionaries that ComputeRcdForGroup filled. A missing
        /// entry leaves 0, because TryGetValue sets the default on a miss.
        /// </summary>
        private static void FillRcdBlock(FamilyInstance instance, List<ElectricalSystem> systems,
            Dictionary<ElementId, double> rcdCurrents, Dictionary<ElementId, int> rcdPoles)
        {
            double current = 0;
            int poles = 0;
            if (systems.Count > 0)
            {
                var firstId = systems[0].Id;
                rcdCurrents.TryGetValue(firstId, out current);
                rcdPoles.TryGetValue(firstId, out poles);
            }
            SetDouble(instance, "DR_Corrente", current);
            SetInt(instance, "N_Polos_DR", poles);
            SetInt(instance, "Num_Circuitos", systems.Count);
            SetInt(instance, "Tem_Disjuntor", 0);
        }

        /// <summary>
        /// Returns the smallest standard rating at or above the current. Example: 18 A gives 20,
        /// zero or a negative current gives 6, and anything above 125 A gives 125.
        /// </summary>
        private static int SelectRcdCurrent(double current)
        {
            foreach (var rating in RcdRatings)
                if (rating >= current) return rating;
            return RcdRatings[RcdRatings.Length - 1];
        }

        /// <summary>
        /// Pole count from the phases that carry current. Three phases always give 4. Two phases
        /// give 4 with a neutral and 2 without. One phase, or none at all, gives 2.
        /// </summary>
        private static int GetRcdPoles(PhaseFlags phases, bool hasNeutral)
        {
            int phaseCount = ((phases & PhaseFlags.PhaseA) != 0 ? 1 : 0) + ((phases & PhaseFlags.PhaseB) != 0 ? 1 : 0) + ((phases & PhaseFlags.PhaseC) != 0 ? 1 : 0);

            if (phaseCount >= 3) return 4;              // Trifásico → 4 polos
            else if (phaseCount == 2)
            {
                // Duas fases: com neutro 4 polos; sem neutro 2 polos.
                return hasNeutral ? 4 : 2;
            }
            else              // 1 fase apenas
                return 2;     // Monofásico: fase + neutro
        }

        /// <summary>
        /// NaN or negative raw values become 0 before the conversion to amperes, so they cannot
        /// lower or distort the group totals.
        /// </summary>
        private static double GetCurrent(Element element, BuiltInParameter parameter)
        {
            double value = GetDouble(element, parameter);
            if (double.IsNaN(value) || value < 0)
                return 0;
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Amperes);
        }

        /// <summary>
        /// Sizes one residual-current device for a set of circuits. It sums each phase's apparent
        /// current over all circuits and sizes the device on the heaviest phase. It then stores the
        /// result in the dictionaries and writes it back onto each circuit's own parameters.
        /// </summary>
        private static void ComputeRcdForGroup(List<ElectricalSystem> systems, Dictionary<ElementId, double> rcdCurrents,
            Dictionary<ElementId, int> rcdPoles)
        {
            double totalA = 0; double totalB = 0; double totalC = 0;
            PhaseFlags phases = PhaseFlags.None; bool hasNeutral = false;
            foreach (var system in systems)
            {
                double currentA = GetCurrent(system, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM);
                double currentB = GetCurrent(system, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEB_PARAM);
                double currentC = GetCurrent(system, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEC_PARAM);
                totalA += currentA; totalB += currentB; totalC += currentC;
                if (currentA > 0) phases |= PhaseFlags.PhaseA;
                if (currentB > 0) phases |= PhaseFlags.PhaseB;
                if (currentC > 0) phases |= PhaseFlags.PhaseC;
                if (GetInt(system, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_NEUTRALS_PARAM) > 0)
                    hasNeutral = true;
            }
            // Example: two circuits drawing 8 A and 10 A on phase A and 5 A on phase B give totals
            // of 18 and 5. The maximum of 18 A selects 20, and with phases A and B plus a neutral
            // the device gets 4 poles.
            int rcdCurrent = SelectRcdCurrent(Math.Max(totalA, Math.Max(totalB, totalC)));
            int poles = GetRcdPoles(phases, hasNeutral);
            foreach (var system in systems)
            {
                rcdCurrents[system.Id] = rcdCurrent;
                rcdPoles[system.Id] = poles;
                // Writing onto the circuits lets FillCircuitBlock read the values back when a
                // protected circuit's computed values are not positive.
                SetElementDouble(system, "DR_Corrente", rcdCurrent);
                SetElementInt(system, "N_Polos_DR", poles);
            }
        }

        /// <summary>
        /// Reads a named parameter as an integer. A double value is rounded, and a missing, empty
        /// or other-type parameter gives 0.
        /// </summary>
        private static int GetIntByName(Element element, string name)
        {
            var parameter = element.LookupParameter(name);
            if (parameter == null || !parameter.HasValue)
                return 0;
            if (parameter.StorageType == StorageType.Integer)
                return parameter.AsInteger();
            if (parameter.StorageType == StorageType.Double)
                return (int)Math.Round(parameter.AsDouble());
            return 0;
        }

        /// <summary>
        /// Writes to a model element rather than to an annotation. It converts to the parameter's
        /// numeric storage and skips missing, read-only or non-numeric parameters.
        /// </summary>
        private static void SetElementDouble(Element element, string name, double value)
        {
            var parameter = element.LookupParameter(name);
            if (parameter == null || parameter.IsReadOnly) return;
            if (parameter.StorageType == StorageType.Double)
                parameter.Set(value);
            else if (parameter.StorageType == StorageType.Integer)
                parameter.Set((int)Math.Round(value));
        }

        /// <summary>
        /// Integer counterpart of SetElementDouble, widening to double when the parameter stores a
        /// double.
        /// </summary>
        private static void SetElementInt(Element element, string name, int value)
        {
            var parameter = element.LookupParameter(name);
            if (parameter == null || parameter.IsReadOnly) return;
            if (parameter.StorageType == StorageType.Integer)
                parameter.Set(value);
            else if (parameter.StorageType == StorageType.Double)
                parameter.Set((double)value);
        }

        /// <summary>
        /// Searches only generic annotation symbols and matches both the family name and the type
        /// name. It returns null when either name is absent.
        /// </summary>
        private static FamilySymbol FindSymbol(Document doc, string familyName, string typeName)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .Cast<FamilySymbol>()
                .FirstOrDefault(symbol => symbol.Family?.Name == familyName && symbol.Name == typeName);
        }

        private static void ActivateSymbol(Document doc, FamilySymbol symbol)
        {
            // Regenerating after activation makes the symbol usable for placement straight away.
            // Symbols that are already active are left untouched.
            if (!symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }
        }

        /// <summary>
        /// Returns the circuits whose base equipment is this panel, excluding those with a blank
        /// circuit number. The sort is by leading numeric value and then by the full text.
        /// </summary>
        private static List<ElectricalSystem> GetPanelCircuits(Document doc, Element panel)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>()
                .Where(system => system.BaseEquipment != null &&
                            system.BaseEquipment.Id == panel.Id &&
                            !string.IsNullOrWhiteSpace(system.CircuitNumber))
                .OrderBy(system => GetCircuitNumberKey(system.CircuitNumber)) // circuito de número mais baixo primeiro
                .ThenBy(system => system.CircuitNumber)
                .ToList();
        }

        /// <summary>
        /// Uses the run of leading digits as the sort key. Example: "12A" gives 12, so it sorts
        /// after "3" even though text order would put it first. A number with no leading digits, or
        /// one too long for int, gives int.MaxValue and sorts last.
        /// </summary>
        private static int GetCircuitNumberKey(string circuitNumber)
        {
            if (int.TryParse(new string(circuitNumber.TakeWhile(char.IsDigit).ToArray()), out int number))
                return number;
            return int.MaxValue;
        }

        /// <summary>
        /// N° de fases do elemento. Lê o parâmetro "N° de Fases" (1 = monofásico, 2 = bifásico,
        /// 3 = trifásico) e, na falta dele, conta as fases A/B/C com carga (mínimo 1).
        /// </summary>
        private static int GetPhaseCount(Element element)
        {
            // The explicit parameter is accepted only when it holds 1, 2 or 3. Any other value
            // falls through to counting loaded phases, which gives at least 1.
            var parameter = element.LookupParameter("N° de Fases");
            if (parameter != null && parameter.HasValue)
            {
                int value = 0;
                if (parameter.StorageType == StorageType.Integer)
                    value = parameter.AsInteger();
                else if (parameter.StorageType == StorageType.Double)
                    value = (int)Math.Round(parameter.AsDouble());
                if (value >= 1 && value <= 3)
                    return value;
            }
            int count = 0;
            if (GetPhaseLoad(element, 'A') > 0) count++;
            if (GetPhaseLoad(element, 'B') > 0) count++;
            if (GetPhaseLoad(element, 'C') > 0) count++;
            return count == 0 ? 1 : count;
        }

        private static void FillPanelBlock(FamilyInstance instance, Element panel, List<ElectricalSystem> circuits)
        {
            SetText(instance, "Nome do Quadro de Medição", panel.Name);
            // Total and demand loads try a built-in parameter first and then a named one. A
            // missing demand falls back to the total, so "Potência Demandada" is never less
            // informed than the installed load.
            double totalLoad = GetDouble(panel, BuiltInParameter.RBS_ELEC_PANEL_TOTALLOAD_PARAM);
            if (totalLoad <= 0)
                totalLoad = GetDoubleByName(panel, "Total conectado");
            double demandLoad = GetDouble(panel, BuiltInParameter.RBS_ELEC_PANEL_TOTALESTLOAD_PARAM);
            if (demandLoad <= 0)
                demandLoad = GetDoubleByName(panel, "Demanda do total estimado");
            // Phase loads are numbers parsed from the displayed value (see ReadLoadValue), so they
            // are written to the block as they are, without unit conversion.
            double loadA = GetPhaseLoad(panel, 'A');
            double loadB = GetPhaseLoad(panel, 'B');
            double loadC = GetPhaseLoad(panel, 'C');
            double totalCurrent = GetDoubleByName(panel, "Total de corrente conectada");
            SetDouble(instance, "Potência Instalada (VA)", ConvertToVoltAmperes(totalLoad));
            SetDouble(instance, "Potência Demandada", ConvertToVoltAmperes(demandLoad > 0 ? demandLoad : totalLoad));
            SetDouble(instance, "Pot. Tot. Fase A", loadA);
            SetDouble(instance, "Pot. Tot. Fase B", loadB);
            SetDouble(instance, "Pot. Tot. Fase C", loadC);
            int breaker = BreakerSizing.SelectBreakerSize(ConvertToAmperes(totalCurrent));
            SetDouble(instance, "In_Corrente Nominal do Disjuntor", (double)breaker);
            // The surge-protector breaker is sized from half of the main breaker's rating, passed
            // through the same breaker selection.
            int spdBreaker = BreakerSizing.SelectBreakerSize(breaker / 2.0);
            SetBool(instance, "Tem_DPS", true);
            SetBool(instance, "Tem_Disj_DPS", true);
            SetDouble(instance, "Disj_DPS_Corrente", (double)spdBreaker);
            SetText(instance, "DPS_Tensão Máxima de Operação", "275");
            SetDouble(instance, "DPS_Corrente de descarga Máxima", 45.0);
            // The phase count comes from the phases with nonzero load, with a minimum of 1. It
            // drives the three mutually consistent phase flags set at the end.
            int phaseCount = 0;
            if (loadA > 0) phaseCount++;
            if (loadB > 0) phaseCount++;
            if (loadC > 0) phaseCount++;
            if (phaseCount == 0) phaseCount = 1;
            SetInt(instance, "Num_Fases", phaseCount);
            SetText(instance, "Nomen. A", "A");
            SetText(instance, "Nomen. B", "B");
            SetText(instance, "Nomen. C", "C");
            SetInt(instance, "Num_Circs_Terminais", circuits.Count);
            // The neutral and ground flags are true when at least one of the panel's circuits has
            // a neutral or ground conductor.
            bool hasNeutral = circuits.Any(system => GetInt(system, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_NEUTRALS_PARAM) > 0);
            bool hasGround = circuits.Any(system => GetInt(system, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_GROUNDS_PARAM) > 0);
            SetBool(instance, "Tem_Neutro", hasNeutral);
            SetBool(instance, "Tem_Terra", hasGround);
            SetBool(instance, "Trifasico", phaseCount == 3);
            SetBool(instance, "Fase_Unica", phaseCount == 1);
            SetBool(instance, "Fases_Multiplas", phaseCount > 1);

            // Parâmetros OPCIONAIS do quadro, copiados por nome quando a família os possui.
            CopyParameter(panel, instance, "Área");
            // These copies run before GenerateDiagram writes the input conductor and feeder texts,
            // so any value set there afterwards replaces the copied one.
            CopyParameter(panel, instance, "Bitola da Entrada");
            CopyParameter(panel, instance, "Seçao do condutor de Entrada");
            CopyParameter(panel, instance, "Circuito de Alimentação");
            CopyParameter(panel, instance, "Modelo Disjuntor");
        }

        private static void FillCircuitBlock(FamilyInstance instance, ElectricalSystem system, bool hasRcd,
            Dictionary<ElementId, double> rcdCurrents, Dictionary<ElementId, int> rcdPoles)
        {
            // The circuit's load name is used when present, otherwise the element name. A circuit
            // whose name is "Reserva" (trimmed, any case) is treated as a spare: its number,
            // neutral, ground, breaker rating and residual-current flag are blanked.
            var loadName = GetString(system, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME) ?? system.Name;
            bool isSpare = string.Equals((loadName ?? "").Trim(), "Reserva", StringComparison.OrdinalIgnoreCase);
            SetText(instance, "Num_Circuito", isSpare ? "" : system.CircuitNumber);
            SetText(instance, "Nome_Circuito", loadName);
            int hots = GetInt(system, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_HOTS_PARAM);
            int neutrals = GetInt(system, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_NEUTRALS_PARAM);
            int grounds = GetInt(system, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_GROUNDS_PARAM);
            // The phase count shown is the number of hot conductors on the circuit, not the count
            // of loaded phases used elsewhere.
            SetInt(instance, "Num_Fases", hots);
            SetBool(instance, "Tem_Neutro", !isSpare && neutrals > 0);
            SetBool(instance, "Tem_Terra", !isSpare && grounds > 0);
            SetText(instance, "Fase_Circuito", GetPhaseLetters(system));
            double section = GetConductorSection(system);
            SetSection(instance, "Bitola_Circuito", section);
            double apparentLoad = UnitUtils.ConvertFromInternalUnits(
                GetDouble(system, BuiltInParameter.RBS_ELEC_APPARENT_LOAD), UnitTypeId.VoltAmperes);
            SetDouble(instance, "Pot_Circuito", apparentLoad);
            double rating = UnitUtils.ConvertFromInternalUnits(
                GetDouble(system, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM), UnitTypeId.Amperes);
            SetDouble(instance, "Disjuntor", isSpare ? 0 : rating);
            CopyParameter(system, instance, "Curva");
            CopyParameter(system, instance, "Icc");
            CopyParameter(system, instance, "Isolação");
            CopyParameter(system, instance, "Tipo Cabo");
            SetBool(instance, "Tem_DR", !isSpare && hasRcd);
            // Values computed in this run are used first. When the circuit is protected in this run
            // but they are not positive, the values previously stored on the circuit by
            // ComputeRcdForGroup are used instead.
            double rcdCurrent = 0; int poles = 0;
            bool protectedNow = rcdCurrents.TryGetValue(system.Id, out rcdCurrent);
            protectedNow |= rcdPoles.TryGetValue(system.Id, out poles);
            if (protectedNow && rcdCurrent <= 0) rcdCurrent = GetDoubleByName(system, "DR_Corrente");
            if (protectedNow && poles <= 0) poles = GetIntByName(system, "N_Polos_DR");
            SetDouble(instance, "DR_Corrente", rcdCurrent);
            SetInt(instance, "N_Polos_DR", poles);
        }

        private static double GetConductorSection(ElectricalSystem system)
        {
            // Candidate names are tried in order. A double-valued parameter is returned as-is,
            // even when it is 0, which ends the search. Text is parsed and used only when
            // positive, and integer-valued parameters are skipped.
            foreach (var name in new[] {
                "Seção do Condutor Adotado (mm²)",
                "Seção do Condutor Adotado", "Seção do Condutor", "Bitola", "Bitola_Circuito"
            })
            {
                var parameter = system.LookupParameter(name);
                if (parameter == null || !parameter.HasValue)
                    continue;
                if (parameter.StorageType == StorageType.Double)
                    return parameter.AsDouble();
                if (parameter.StorageType == StorageType.String)
                {
                    double parsed = ParseNumber(parameter.AsString());
                    if (parsed > 0) return parsed;
                }
            }
            // The last fallback is the built-in wire size text, parsed for its number.
            var wireSize = system.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM);
            if (wireSize != null && wireSize.HasValue && wireSize.StorageType == StorageType.String)
            {
                double parsed = ParseNumber(wireSize.AsString());
                if (parsed > 0) return parsed;
            }
            return 0;
        }

        /// <summary>
        /// Turns commas into points and keeps every digit and point wherever it appears. Example:
        /// "2,5 mm²" becomes "2.5" and returns 2.5, because the superscript ² is not a decimal
        /// digit. If the kept characters do not parse, the result is 0.
        /// </summary>
        private static double ParseNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            var builder = new System.Text.StringBuilder();
            string normalized = text.Replace(',', '.');
            for (int index = 0; index < normalized.Length; index++)
            {
                char character = normalized[index];
                if (char.IsDigit(character) || character == '.') builder.Append(character);
            }
            double.TryParse(builder.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double value);
            return value;
        }

        /// <summary>
        /// Lists the phases with positive apparent load in A, B, C order. A circuit with no load on
        /// any phase is reported as "A".
        /// </summary>
        private static string GetPhaseLetters(ElectricalSystem system)
        {
            string letters = "";
            if (GetDouble(system, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA) > 0) letters += "A";
            if (GetDouble(system, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB) > 0) letters += "B";
            if (GetDouble(system, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC) > 0) letters += "C";
            return string.IsNullOrEmpty(letters) ? "A" : letters;
        }

        /// <summary>
        /// Replica um parâmetro do elemento de origem para o parâmetro de mesmo nome na família
        /// carregada; só grava quando a família possui esse parâmetro.
        /// </summary>
        private static void CopyParameter(Element source, FamilyInstance target, string name)
        {
            // The source value is copied raw, so doubles stay in internal units. Element ids are
            // copied as their display string. The target write happens only if the matching
            // SetText, SetInt or SetDouble helper finds a compatible parameter.
            var parameter = source.LookupParameter(name);
            if (parameter == null) return;
            switch (parameter.StorageType)
            {
                case StorageType.String:  SetText(target, name, parameter.AsString()); break;
                case StorageType.Integer: SetInt(target, name, parameter.AsInteger()); break;
                case StorageType.Double:  SetDouble(target, name, parameter.AsDouble()); break;
                case StorageType.ElementId: SetText(target, name, parameter.AsValueString()); break;
            }
        }

        private static int GetInt(Element element, BuiltInParameter builtInParameter)
        {
            var parameter = element.get_Parameter(builtInParameter);
            return parameter != null && parameter.HasValue ? parameter.AsInteger() : 0;
        }

        private static double GetDouble(Element element, BuiltInParameter builtInParameter)
        {
            // Returns the raw internal-unit value, or 0 when the parameter is missing or empty.
            // Callers convert units themselves.
            var parameter = element.get_Parameter(builtInParameter);
            return parameter != null && parameter.HasValue ? parameter.AsDouble() : 0;
        }

        private static double GetDoubleByName(Element element, string name)
        {
            var parameter = element.LookupParameter(name);
            return parameter != null && parameter.HasValue ? parameter.AsDouble() : 0;
        }

        /// <summary>
        /// Built-in names are resolved at run time with Enum.TryParse, so a name not present in the
        /// BuiltInParameter enum is skipped rather than breaking compilation. The first nonzero
        /// value wins, and the named parameter "Carga aparente fase X" is the last resort.
        /// </summary>
        private static double GetPhaseLoad(Element element, char phase)
        {
            string suffix = phase.ToString();
            foreach (string name in new[] {
                "RBS_ELEC_APPARENT_LOAD_PHASE" + suffix,
                "RBS_ELEC_PANEL_TOTALLOAD_PHASE" + suffix + "_PARAM",
                "RBS_ELEC_PANELBOARD_TOTAL_LOAD_PHASE" + suffix
            })
            {
                if (System.Enum.TryParse(name, out BuiltInParameter builtInParameter))
                {
                    try
                    {
                        var parameter = element.get_Parameter(builtInParameter);
                        if (parameter != null && parameter.HasValue)
                        {
                            double value = ReadLoadValue(parameter);
                            if (value != 0)
                                return value;
                        }
                    }
                    catch { }
                }
            }
            var byName = element.LookupParameter("Carga aparente fase " + suffix);
            if (byName != null && byName.HasValue)
                return ReadLoadValue(byName);
            return 0;
        }

        /// <summary>
        /// Prefers the number shown in the parameter's display string and falls back to the raw
        /// value converted to VA. The display string's digits are kept, and the first '.' or ','
        /// after a digit becomes the decimal point. Parsing stops at the next non-digit after
        /// digits have started. Example: "1500 VA" gives 1500.
        /// </summary>
        private static double ReadLoadValue(Parameter parameter)
        {
            string text = null;
            try { text = parameter.AsValueString(); }
            catch { }
            if (!string.IsNullOrWhiteSpace(text))
            {
                var builder = new System.Text.StringBuilder();
                bool hasSeparator = false;
                foreach (char character in text)
                {
                    if (char.IsDigit(character))
                        builder.Append(character);
                    else if ((character == '.' || character == ',') && builder.Length > 0 && !hasSeparator)
                    {
                        builder.Append('.');
                        hasSeparator = true;
                    }
                    else if (builder.Length > 0)
                        break;
                }
                if (builder.Length > 0 && double.TryParse(builder.ToString(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double value))
                {
                    return value;
                }
            }
            // AsDouble on a parameter that does not store a double raises an exception here, which
            // is caught and yields 0.
            try { return UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.VoltAmperes); }
            catch { return 0; }
        }

        private static string GetString(Element element, BuiltInParameter builtInParameter)
        {
            return element.get_Parameter(builtInParameter)?.AsString();
        }

        /// <summary>
        /// Shared guard for the annotation setters: the action runs only when the family has a
        /// writable parameter with that name.
        /// </summary>
        private static void WithParameter(FamilyInstance instance, string name, Action<Parameter> action)
        {
            var parameter = instance.LookupParameter(name);
            if (parameter != null && !parameter.IsReadOnly) action(parameter);
        }

        /// <summary>
        /// The caller supplies both forms because the same logical value may be a text or a numeric
        /// parameter in different families. Integer storage receives the rounded number.
        /// </summary>
        private static void SetNumberOrText(FamilyInstance instance, string name, double value, string text)
        {
            var parameter = instance.LookupParameter(name);
            if (parameter == null || parameter.IsReadOnly) return;
            if (parameter.StorageType == StorageType.String)
                parameter.Set(text ?? "");
            else if (parameter.StorageType == StorageType.Double)
                parameter.Set(value);
            else if (parameter.StorageType == StorageType.Integer)
                parameter.Set((int)Math.Round(value));
        }

        private static void SetText(FamilyInstance instance, string name, string value)
        {
            WithParameter(instance, name, p =>
            {
                if (p.StorageType == StorageType.String)
                    p.Set(value ?? "");
            });
        }

        private static void SetInt(FamilyInstance instance, string name, int value)
        {
            WithParameter(instance, name, p =>
            {
                if (p.StorageType == StorageType.Integer)
                    p.Set(value);
                else if (p.StorageType == StorageType.Double)
                    p.Set((double)value);
            });
        }

        private static void SetDouble(FamilyInstance instance, string name, double value)
        {
            WithParameter(instance, name, p =>
            {
                if (p.StorageType == StorageType.Double)
                    p.Set(value);
                else if (p.StorageType == StorageType.Integer)
                    p.Set((int)Math.Round(value));
            });
        }

        /// <summary>
        /// Numeric storage takes the section as-is. Text storage takes a pt-BR "#2,5"-style string
        /// without the unit, or an empty string when the section is 0 or less.
        /// </summary>
        private static void SetSection(FamilyInstance instance, string name, double section)
        {
            var parameter = instance.LookupParameter(name);
            if (parameter == null || parameter.IsReadOnly) return;
            if (parameter.StorageType == StorageType.Double)
                parameter.Set(section);
            else if (parameter.StorageType == StorageType.String)
            {
                if (section <= 0)
                    parameter.Set("");
                else
                {
                    var text = "#" + section.ToString("0.##", new CultureInfo("pt-BR"));
                    parameter.Set(text);
                }
            }
        }

        /// <summary>
        /// Writes only to integer storage, which is how Revit stores Yes/No parameters, using 1 for
        /// true and 0 for false.
        /// </summary>
        private static void SetBool(FamilyInstance instance, string name, bool value)
        {
            WithParameter(instance, name, p =>
            {
                if (p.StorageType == StorageType.Integer)
                    p.Set(value ? 1 : 0);
            });
        }

        internal static double ConvertToVoltAmperes(double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.VoltAmperes);
        }

        internal static double ConvertToAmperes(double value)
        {
            return UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Amperes);
        }

        /// <summary>
        /// Bit flags, so several phases can be combined with | and tested individually with &amp;.
        /// </summary>
        [Flags]
        private enum PhaseFlags
        {
            None = 0,
            PhaseA = 1,
            PhaseB = 2,
            PhaseC = 4,
        }
    }
}
