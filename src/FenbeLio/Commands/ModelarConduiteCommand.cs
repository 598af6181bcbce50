/*
 * Runs an interactive Revit command that creates conduits between picked electrical elements, and
 * cable tray branches from a tray to a panel. Execute first passes the authorization check and the
 * settings dialog. It then branches by the dialog's routing mode into one of three loops: a
 * chained two-pick loop, a repeated box-selection loop, or a per-space loop that can finish by
 * routing collected ceiling fixtures and FORÇA points to a picked panel. Component pairs go
 * through ProcessAndBuildPairWithMode, which chooses the pairs, picks connectors, builds a
 * SegmentPath and hands it to ConduitRouting inside one transaction. Tray picks instead split the
 * tray or branch a new tray off it, each attempt in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CircuitExport;
using FenbeLio.Auth;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Manual mode: every model change below opens and closes its own Transaction, and Revit
    /// supplies none around Execute.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ModelarConduiteCommand : IExternalCommand
    {
        /// <summary>
        /// Failure text for a tray-to-fixture attempt that has no more specific message;
        /// ProcessTrayToFixture returns the last failure it saw once every candidate branch point
        /// has been tried.
        /// </summary>
        const string FriendlyRouteFail = "Não foi possível modelar o eletroduto nesta rota da bandeja de cabos. Tente outro ponto na eletrocalha ou aproxime o componente da bandeja.";
        /// <summary>
        /// Failure text for ProcessTrayToQD when the branch tray transaction throws or does not
        /// commit.
        /// </summary>
        const string FriendlyQdFail   = "Não foi possível conectar a eletrocalha ao quadro nesta posição. Tente outro ponto na eletrocalha.";
        /// <summary>Segmento vertical mínimo do cotovelo emenda(bandeja) → luminária.</summary>
        const double NearTrayMinElbowSeg = 0.5905;
        const double MaxWallChainDist = 16.0;
        /// <summary>Tolerância (XY) e desnível (Z) para detectar um par de quadros empilhados.</summary>
        const double QdStackXYToleranceFeet = 0.05 / 0.3048;
        /// <summary>
        /// Both stack limits are metre values divided by 0.3048, so they compare against Revit's
        /// internal feet. A panel pair counts as stacked only when the plan distance between
        /// centres is within the XY limit and the height difference is at least the Z limit.
        /// </summary>
        const double QdStackMinZFeet = 0.5 / 0.3048;
        /// <summary>Posição da manga lateral no quadro: base + incremento por sequência (evita sobrepor rotas).</summary>
        const double LateralHelperBase = 0.5;
        /// <summary>
        /// Example: the first lateral route at a panel gets offset 0.5, the second 0.83, the third
        /// 1.16. The count is keyed by panel index and starts over on every
        /// ProcessAndBuildPairWithMode call.
        /// </summary>
        const double LateralHelperIncrement = 0.33;
        /// <summary>
        /// Clearance handed to FootprintCollector when the door footprints for space mode are
        /// gathered.
        /// </summary>
        const double OpeningClearFeet = 0.33;
        /// <summary>
        /// Added to a best-route edge whose straight line crosses a door footprint, unless either
        /// end is a ceiling element. Example: a 10 ft edge across a door costs 74, so any uncrossed
        /// edge shorter than 74 is preferred.
        /// </summary>
        const double DoorCrossPenalty = 64.0;
        /// <summary>
        /// Plan distance below which a routed pair is accepted even when its end connectors did not
        /// connect.
        /// </summary>
        const double ShortHopFeet = 6.5;
        /// <summary>
        /// Minimum height difference between two wall elements before a single diagonal bend is
        /// attempted between them.
        /// </summary>
        const double DiagHeightDiffThreshold = 0.33;
        /// <summary>
        /// Multiplier on best-route edge cost when either end is a ceiling element. Example: a 10
        /// ft edge to a ceiling fixture costs 7 and is accepted before an 8 ft wall-to-wall edge.
        /// </summary>
        const double CeilingPreferFactor = 0.7;
        /// <summary>
        /// A connector with BasisZ.Z at or above this value counts as pointing up. A connector with
        /// absolute Z at or below it counts as a side connector and receives a staggered lateral
        /// helper offset.
        /// </summary>
        const double TopConnectorThreshold = 0.7;

        /// <summary>
        /// Returns Cancelled only when the authorization check fails or the settings dialog is not
        /// confirmed. Otherwise it returns Succeeded, even if no conduit was made, because every
        /// loop ends by ESC rather than by error.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Nothing is shown or picked unless the authorization check passes first.
            if (!AuthGate.Require(commandData.Application))
                return Result.Cancelled;

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            // Level of the active view. It stays InvalidElementId for views without one, and each
            // builder then falls back to an element or tray level or to the first Level in the
            // document.
            ElementId levelId = uidoc.ActiveView.GenLevel?.Id ?? ElementId.InvalidElementId;

            var settingsWindow = new ConduitSettingsWindow(doc);
            if (settingsWindow.ShowDialog() != true)
                return Result.Cancelled;

            // One filter instance serves every pick in both component loops.
            var filter = new ElectricalSelectionFilter();
            // Secondary routes space by space, Primary chains picks in order, and every other mode
            // uses box selection paired by that mode.
            if (settingsWindow.SelectedRoutingMode == AlignmentMode.Secondary)
                return ExecuteModelarEspaco(uidoc, doc, levelId, settingsWindow);
            if (settingsWindow.SelectedRoutingMode == AlignmentMode.Primary)
            {
                // Chained picking: after each pair the second element becomes the start of the
                // next, so picks A, B, C, D give A-B, B-C, C-D. sessionCount sums routes over the
                // whole chain.
                int sessionCount = 0;
                Reference lastRef = null;
                while (true)
                {
                    if (lastRef == null)
                    {
                        Reference refA;
                        try
                        {
                            refA = uidoc.Selection.PickObject(
                                ObjectType.Element, filter, "Selecione o primeiro componente elétrico (ESC para cancelar).");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                        // ESC on the second pick discards the first pick and asks for a new pair,
                        // while ESC on the first pick ends the session.
                        Reference refB;
                        try
                        {
                            refB = uidoc.Selection.PickObject(
                                ObjectType.Element, filter, "Selecione o segundo componente elétrico (ESC para desselecionar o primeiro).");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { continue; }

                        // A failed pair is reported and the loop goes on. lastRef still advances
                        // to refB, so the next pick connects from B even when A-B failed.
                        var pair = ProcessPairOrTray(doc, uidoc, refA, refB, levelId, settingsWindow);
                        if (pair.Success)
                        {
                            sessionCount += pair.RoutesCreated;
                            if (!string.IsNullOrEmpty(pair.ErrorMessage))
                                TaskDialog.Show("BrasaVo", pair.ErrorMessage);
                        }
                        else
                            TaskDialog.Show("BrasaVo", pair.ErrorMessage);

                        lastRef = refB;
                    }
                    else
                    {
                        // ESC while chaining clears lastRef, so the next pass asks for two new
                        // elements instead of ending.
                        try
                        {
                            Reference refNext = uidoc.Selection.PickObject(
                                ObjectType.Element, filter, "Selecione o próximo componente elétrico (ESC para reiniciar com 2 novos elementos).");
                            var pair = ProcessPairOrTray(doc, uidoc, lastRef, refNext, levelId, settingsWindow);
                            if (pair.Success)
                            {
                                sessionCount += pair.RoutesCreated;
                                if (!string.IsNullOrEmpty(pair.ErrorMessage))
                                    TaskDialog.Show("BrasaVo", pair.ErrorMessage);
                            }
                            else
                                TaskDialog.Show("BrasaVo", pair.ErrorMessage);

                            lastRef = refNext;
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { lastRef = null; }
                    }
                }
                // Only the session total is reported; individual pair successes are silent.
                if (sessionCount > 0)
                    TaskDialog.Show("BrasaVo — Resultado", $"{sessionCount} conduíte(s) criado(s) com sucesso.");
                return Result.Succeeded;
            }

            // Box-selection loop: each batch is paired by the dialog's mode and built in one
            // transaction. ESC with nothing selected ends it.
            int n = 0;
            while (true)
            {
                System.Collections.Generic.IList<Reference> refs;
                try
                {
                    refs = uidoc.Selection.PickObjects(
                        ObjectType.Element, filter,
                        "Selecione os componentes elétricos (retângulo ou clique) e pressione Enter. ESC sem seleção para encerrar.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                // A batch under two elements is refused and the user picks again without ending
                // the loop.
                if (refs.Count < 2)
                {
                    TaskDialog.Show("BrasaVo", "Selecione ao menos dois componentes elétricos.");
                    continue;
                }
                var res = ProcessAndBuildPair(doc, uidoc, refs, levelId, settingsWindow);
                if (res.Success)
                    n += res.RoutesCreated;
                else
                    TaskDialog.Show("BrasaVo", res.ErrorMessage);
            }
            if (n > 0)
                TaskDialog.Show("BrasaVo — Resultado", $"{n} conduíte(s) criado(s) com sucesso.");
            return Result.Succeeded;
        }

        /// <summary>
        /// Classifies by text only: FORÇA or FORCA, with or without the cedilla, in the upper-cased
        /// family or type name.
        /// </summary>
        static bool IsForcaElement(FamilyInstance fi)
        {
            string fam = (fi.Symbol?.FamilyName ?? "").ToUpperInvariant();
            string nm = (fi.Name ?? "").ToUpperInvariant();
            return fam.Contains("FORÇA") || fam.Contains("FORCA") || nm.Contains("FORÇA") || nm.Contains("FORCA");
        }

        /// <summary>
        /// Electrical equipment whose family or type name contains MED. IsElectricalPanel excludes
        /// these, so they are never routed as panels.
        /// </summary>
        static bool IsMedidor(FamilyInstance fi)
        {
            if (fi?.Category == null) return false;
            if (CategoryIds.GetIdValue(fi.Category.Id) != (long)BuiltInCategory.OST_ElectricalEquipment) return false;
            string fam = (fi.Symbol?.FamilyName ?? "").ToUpperInvariant();
            string nm  = (fi.Name ?? "").ToUpperInvariant();
            return fam.Contains("MED") || nm.Contains("MED");
        }

        /// <summary>
        /// Electrical fixture category with PISO in the family or type name.
        /// </summary>
        static bool IsTomadaDePiso(FamilyInstance fi)
        {
            if (fi?.Category == null) return false;
            if (CategoryIds.GetIdValue(fi.Category.Id) != (long)BuiltInCategory.OST_ElectricalFixtures) return false;
            string fam = (fi.Symbol?.FamilyName ?? "").ToUpperInvariant();
            string nm  = (fi.Name ?? "").ToUpperInvariant();
            return fam.Contains("PISO") || nm.Contains("PISO");
        }

        /// <summary>
        /// Meters and floor outlets both get the Alternate kind, and either one makes a panel on
        /// the other side use its floor connector.
        /// </summary>
        static bool IsMeterOrFloorOutlet(FamilyInstance fi)
            => IsMedidor(fi) || IsTomadaDePiso(fi);

        /// <summary>
        /// Two-stage search: a bounding-box intersect filter narrows the candidates cheaply, then
        /// the selection filter, the FORÇA name test and IsElementInSpace confirm each one. A space
        /// without a bounding box yields an empty list.
        /// </summary>
        static List<FamilyInstance> GetForcaElementsInSpace(Document doc, Element spaceElement)
        {
            var space = spaceElement as Space;
            var bb = space.get_BoundingBox(null);
            if (bb == null) return new List<FamilyInstance>();
            var inRangeFilter = new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max));
            var selFilter = new ElectricalSelectionFilter();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(inRangeFilter)
                .Cast<FamilyInstance>()
                .Where(fi => selFilter.AllowElement(fi) && IsForcaElement(fi))
                .Where(fi => IsElementInSpace(fi, space))
                .ToList();
        }

        /// <summary>
        /// Same two-stage search as the FORÇA collector, keeping the complement: eligible
        /// electrical elements that are not FORÇA points and whose family or type name does not
        /// start with X.
        /// </summary>
        static List<FamilyInstance> GetElectricalElementsInSpace(Document doc, Element spaceElement)
        {
            var space = spaceElement as Space;
            var bb = space.get_BoundingBox(null);
            if (bb == null) return new List<FamilyInstance>();
            var inRangeFilter = new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max));
            var selFilter = new ElectricalSelectionFilter();
            var candidates = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(inRangeFilter)
                .Cast<FamilyInstance>()
                .Where(fi => selFilter.AllowElement(fi))
                .Where(fi =>
                {
                    string fam = (fi.Symbol?.FamilyName ?? "").ToUpperInvariant();
                    string nm = (fi.Name ?? "").ToUpperInvariant();
                    if (fam.StartsWith("X.") || nm.StartsWith("X.")) return false;
                    return !IsForcaElement(fi);
                })
                .ToList();

            var result = new List<FamilyInstance>();
            foreach (var fi in candidates)
            {
                if (IsElementInSpace(fi, space))
                    result.Add(fi);
            }
            return result;
        }

        /// <summary>
        /// Space mode: each picked MEP space is routed on its own with best-route pairing, because
        /// Alternate falls through to BuildBestRoutePairs, and with door footprints as crossing
        /// penalties. Spaces already done in this session are refused. Ceiling fixtures and FORÇA
        /// points of successful spaces are collected, so one final prompt can route them all to a
        /// panel.
        /// </summary>
        Result ExecuteModelarEspaco(UIDocument uidoc, Document doc, ElementId levelId,
            ConduitSettingsWindow settings)
        {
            var filter = new SpaceSelectionFilter();
            int totalRoutes = 0;
            // Footprints are gathered once and shared by every space picked in the session.
            var allDoorRects = FootprintCollector.CollectBoundingFootprints(doc, OpeningClearFeet);
            var allLamps = new List<FamilyInstance>();
            var allForcaElements = new List<FamilyInstance>();
            var processedSpaceIds = new List<ElementId>();

            while (true)
            {
                Reference spaceRef;
                try
                {
                    spaceRef = uidoc.Selection.PickObject(
                        ObjectType.Element, filter,
                        "Selecione um espaço MEP (ESC para encerrar ou conectar ao QDC).");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }

                var spaceElement = doc.GetElement(spaceRef);
                if (processedSpaceIds.Contains(spaceElement.Id))
                {
                    TaskDialog.Show("BrasaVo", $"O espaço '{spaceElement.Name}' já foi modelado nesta sessão.");
                    continue;
                }

                // FORÇA points are left out here; they are routed only later, directly to the
                // panel.
                var electricalElements = GetElectricalElementsInSpace(doc, spaceElement);
                if (electricalElements.Count < 2)
                {
                    TaskDialog.Show("BrasaVo",
                        $"O espaço '{spaceElement.Name}' possui {electricalElements.Count} componente(s) elétrico(s) elegível(is). " +
                        "São necessários ao menos 2 (pontos de força são ignorados).");
                    continue;
                }

                // Elements become References so a space goes through the same pair builder as
                // manual picks.
                var refs = electricalElements
                    .Select(fi => new Reference(fi))
                    .ToList();

                // checkAlreadyConnected is true, so a pair already joined through any conduit
                // network is skipped rather than linked twice.
                var res = ProcessAndBuildPairWithMode(doc, uidoc, refs.Cast<Reference>().ToList(), levelId,
                    settings, AlignmentMode.Alternate, true, allDoorRects);

                if (res.Success)
                {
                    totalRoutes += res.RoutesCreated;
                    // A space is marked done only on success, so a failed space can be picked
                    // again.
                    processedSpaceIds.Add(spaceElement.Id);

                    // Lamps come from the elements that were just routed. FORÇA points are
                    // collected afresh because the routed list excluded them.
                    var lampsInSpace = electricalElements.Where(fi => IsCeilingFixture(fi)).ToList();
                    allLamps.AddRange(lampsInSpace);

                    var forcaToRoute = GetForcaElementsInSpace(doc, spaceElement);
                    allForcaElements.AddRange(forcaToRoute);
                }
                else
                {
                    TaskDialog.Show("BrasaVo", res.ErrorMessage);
                }
            }

            if (totalRoutes > 0)
                TaskDialog.Show("BrasaVo — Resultado",
                    $"{totalRoutes} conduíte(s) criado(s) em {processedSpaceIds.Count} área(s).");

            // Builds text like '3 lâmpada(s) e 2 ponto(s) de força' from whichever counts are
            // above zero.
            if (allLamps.Count > 0 || allForcaElements.Count > 0)
            {
                var dlg = new TaskDialog("BrasaVo — Conectar ao QDC");
                var sb = new System.Text.StringBuilder();
                if (allLamps.Count > 0) sb.Append($"{allLamps.Count} lâmpada(s)");
                if (allForcaElements.Count > 0)
                {
                    if (sb.Length > 0) sb.Append(" e ");
                    sb.Append($"{allForcaElements.Count} ponto(s) de força");
                }
                dlg.MainContent = $"{sb} em {processedSpaceIds.Count} área(s) modelada(s).\n" +
                    $"Deseja selecionar um QDC para rotear todos ao QDC?";
                dlg.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
                dlg.DefaultButton = TaskDialogResult.Yes;
                // The panel step shows its own result dialog; the added count is not reported
                // again here.
                if (dlg.Show() == TaskDialogResult.Yes)
                    totalRoutes += ExecuteRotearLampadasAoQDC(uidoc, doc, levelId, settings, allLamps, allForcaElements);
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Routes lamps and FORÇA points to one picked panel. Lamps plus the panel go through
        /// Tertiary pairing, a spanning tree over all of them, so lamps may chain to each other and
        /// only one edge needs to reach the panel. Each FORÇA point is then paired alone with the
        /// panel in Primary mode. Returns the routes created, or 0 when the pick is cancelled or
        /// the element is not a FamilyInstance.
        /// </summary>
        int ExecuteRotearLampadasAoQDC(UIDocument uidoc, Document doc, ElementId levelId,
            ConduitSettingsWindow settings, List<FamilyInstance> lamps, List<FamilyInstance> forcaElements = null)
        {
            var qdFilter = new PanelSelectionFilter();
            Reference qdRef;
            try
            {
                qdRef = uidoc.Selection.PickObject(
                    ObjectType.Element, qdFilter,
                    "Selecione o QDC para conectar as lâmpadas e pontos de força.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return 0; }

            var qdElement = doc.GetElement(qdRef);
            if (!(qdElement is FamilyInstance)) return 0;

            int totalRoutes = 0;

            if (lamps != null && lamps.Count > 0)
            {
                // The panel reference is appended to the lamp references so the tree includes it.
                var refs = lamps.Select(fi => new Reference(fi))
                    .Concat(new[] { qdRef }).ToList();
                var res = ProcessAndBuildPairWithMode(doc, uidoc, refs, levelId,
                    settings, AlignmentMode.Tertiary, true);
                if (res.Success)
                    totalRoutes += res.RoutesCreated;
                else
                    TaskDialog.Show("BrasaVo", res.ErrorMessage);
            }

            if (forcaElements != null && forcaElements.Count > 0)
            {
                // Each FORÇA point gets its own call and transaction, so one failure does not undo
                // the others. Failures here are not shown; only successes are counted.
                foreach (var fiForca in forcaElements)
                {
                    var refsForca = new List<Reference>
                    {
                        new Reference(fiForca),
                        qdRef
                    };
                    var res = ProcessAndBuildPairWithMode(doc, uidoc, refsForca, levelId,
                        settings, AlignmentMode.Primary, true);
                    if (res.Success)
                        totalRoutes += res.RoutesCreated;
                }
            }

            if (totalRoutes > 0)
                TaskDialog.Show("BrasaVo — QDC",
                    $"{totalRoutes} conduíte(s) criado(s) conectando lâmpadas e pontos de força ao QDC.");

            return totalRoutes;
        }

        /// <summary>
        /// Uses the dialog's routing mode and does not skip pairs that are already connected.
        /// </summary>
        static PairBuildResult ProcessAndBuildPair(Document doc, UIDocument uidoc,
            System.Collections.Generic.IList<Reference> references, ElementId levelId,
            ConduitSettingsWindow settings)
        {
            return ProcessAndBuildPairWithMode(doc, uidoc, references, levelId,
                settings, settings.SelectedRoutingMode, false);
        }

        /// <summary>
        /// Dispatches a two-pick pair. Two trays are refused. A tray with a panel that has a free
        /// tray-domain connector branches tray to panel. A tray with anything else runs a conduit
        /// from the tray, luminaire-style when the other element is a ceiling fixture; a
        /// non-FamilyInstance fails there as an invalid selection. Two components use the normal
        /// pair builder.
        /// </summary>
        static PairBuildResult ProcessPairOrTray(Document doc, UIDocument uidoc,
            Reference refA, Reference refB,
            ElementId levelId, ConduitSettingsWindow settings)
        {
            bool isTrayA = doc.GetElement(refA) is CableTray;
            bool isTrayB = doc.GetElement(refB) is CableTray;

            if (isTrayA && isTrayB)
                return new PairBuildResult { Success = false, ErrorMessage = "Selecione uma eletrocalha e um componente elétrico — não duas eletrocalhas." };

            if (isTrayA || isTrayB)
            {
                Reference refTray = isTrayA ? refA : refB;
                Reference refOther = isTrayA ? refB : refA;
                FamilyInstance fiOther = doc.GetElement(refOther) as FamilyInstance;
                if (fiOther != null && IsElectricalPanel(fiOther) && HasTrayConnector(fiOther))
                    return ProcessTrayToQD(doc, refTray, refOther, levelId, settings);
                bool forTeto = fiOther != null && IsCeilingFixture(fiOther);
                return ProcessTrayToFixture(doc, refTray, refOther, levelId, settings, forTeto);
            }

            return ProcessAndBuildPair(doc, uidoc, new List<Reference> { refA, refB }, levelId, settings);
        }

        /// <summary>
        /// Tries candidate branch points on a straight tray until one yields a conduit. A straight
        /// drop comes first, when the fixture connector projects inside the usable range; then
        /// elbow routes at offsets 0, ±0.3, ±0.6 and ±0.9 from the clicked point. The whole
        /// sequence runs once demanding that both conduit ends connect, then again accepting
        /// unconnected ends. Each attempt runs in its own transaction and rolls back on failure.
        /// </summary>
        static PairBuildResult ProcessTrayToFixture(Document doc, Reference trayRef, Reference fixtureRef,
            ElementId levelId, ConduitSettingsWindow settings, bool isLuminaria = false)
        {
            var tray       = doc.GetElement(trayRef) as CableTray;
            var fixtureFI  = doc.GetElement(fixtureRef) as FamilyInstance;

            if (tray == null || fixtureFI == null)
                return new PairBuildResult { Success = false, ErrorMessage = "Seleção inválida." };

            if (!(tray.Location is LocationCurve trayLC) || !(trayLC.Curve is Line lineTray))
                return new PairBuildResult { Success = false, ErrorMessage = "Selecione um trecho RETO de eletrocalha." };

            XYZ p0      = lineTray.GetEndPoint(0);
            XYZ dir     = (lineTray.GetEndPoint(1) - p0).Normalize();
            // fx is the fixture's first physical connector origin, or its location point when it
            // has none.
            var    fx   = GetInstancePosition(fixtureFI);
            var fixConns = ConnectorSearch.GetConnectors(fixtureFI);
            if (fixConns.Count == 0)
                return new PairBuildResult { Success = false, ErrorMessage = $"Equipamento '{fixtureFI.Name}' sem conector MEP elétrico livre." };

            // Without a view level it tries the tray's reference level, then its LevelId, then the
            // first Level in the document.
            if (levelId == ElementId.InvalidElementId)
            {
                levelId = tray.ReferenceLevel?.Id
                       ?? tray.LevelId;
                if (levelId == ElementId.InvalidElementId)
                    levelId = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstOrDefault()?.Id
                           ?? ElementId.InvalidElementId;
                if (levelId == ElementId.InvalidElementId)
                    return new PairBuildResult { Success = false, ErrorMessage = "Rota não possível — nenhum nível encontrado no projeto." };
            }

            if (!CableTraySplitter.HasJointFamilyLoaded(doc))
                return new PairBuildResult { Success = false, ErrorMessage = "Família 'Eletrocalha_Emenda Interna Saida Eletrocalha_Eletroduto' não encontrada na pasta de famílias do plugin." };

            // The usable range keeps the branch 0.5 from each end when the tray is longer than
            // 1.0. A 10 ft tray gives [0.5, 9.5]; a 0.8 ft tray uses the full [0, 0.8].
            double trayLength = lineTray.Length;
            double baseStart  = trayLength > 1.0 ? 0.5  : 0.0;
            double baseEnd    = trayLength > 1.0 ? trayLength - 0.5 : trayLength;

            var fail = new PairBuildResult { Success = false, ErrorMessage = FriendlyRouteFail };

            const double k30cm = 0.3;
            // Elbow offsets are measured from where the tray was clicked; without a click point
            // the fixture position stands in.
            var clickPt     = trayRef.GlobalPoint ?? fx;
            // Projects the fixture onto the tray axis and clamps the result into the usable range.
            // Example: a projection of 12 on a [0.5, 9.5] range gives 9.5.
            var guessTry    = p0 + dir * Math.Max(baseStart, Math.Min(baseEnd, (fx - p0).DotProduct(dir)));
            var firstPanelC = PickFixtureConnector(fixConns, fx, guessTry, isLuminaria);
            double firstParam = (firstPanelC.Origin - p0).DotProduct(dir);
            // The straight candidate is tried only when the chosen connector projects inside the
            // range, within a 1e-6 tolerance.
            bool firstEnd   = firstParam >= baseStart - 1e-6 && firstParam <= baseEnd + 1e-6;
            var   elbowKeys = new[] { 0.0, k30cm, -k30cm, k30cm * 2, -k30cm * 2,
                                       k30cm * 3, -k30cm * 3 };

            // First pass rejects conduits whose ends did not connect; the second keeps them and
            // returns a warning.
            bool[] connectOut = { true, false };

            foreach (bool requireConn in connectOut)
            {
                if (firstEnd)
                {
                    var r = TryBuildTrayRoute(doc, trayRef, fixtureFI, p0, dir,
                        baseStart, baseEnd, 0.0, straight: true,
                        basePt: null, fx: fx,
                        levelId: levelId, settings: settings,
                        clickPt: clickPt, isLuminaria: isLuminaria, requireConn: requireConn);
                    if (r.Success) return r;
                    // Retryable failures carry RoutesCreated = -1. Any other failure, such as an
                    // invalid tray or no free connector, ends the search at once.
                    if (r.RoutesCreated != -1) return r;
                    fail = r;
                }

                foreach (double key in elbowKeys)
                {
                    var r = TryBuildTrayRoute(doc, trayRef, fixtureFI, p0, dir,
                        baseStart, baseEnd, key, straight: false,
                        basePt: clickPt, fx: fx,
                        levelId: levelId, settings: settings,
                        clickPt: clickPt, isLuminaria: isLuminaria, requireConn: requireConn);
                    if (r.Success) return r;
                    if (r.RoutesCreated != -1) return r;
                    fail = r;
                }
            }

            return fail;
        }

        /// <summary>
        /// One attempt inside a transaction. It picks the fixture connector, chooses a branch
        /// parameter on the tray, and splits the tray there through CableTraySplitter. It then
        /// builds a path from the splitter's outlet connector to the fixture and creates the
        /// conduits. Every failure rolls back and returns RoutesCreated = -1 so the caller tries
        /// the next candidate. After commit, tray series links the split left pending are restored
        /// separately.
        /// </summary>
        static PairBuildResult TryBuildTrayRoute(Document doc, Reference trayRef,
            FamilyInstance fixtureFI,
            XYZ p0, XYZ dir, double lo, double hi,
            double offset, bool straight, XYZ basePt, XYZ fx,
            ElementId levelId, ConduitSettingsWindow settings,
            XYZ clickPt = null, bool isLuminaria = false, bool requireConn = true)
        {
            var tray = doc.GetElement(trayRef) as CableTray;
            if (tray == null)
                return new PairBuildResult { Success = false, ErrorMessage = "Eletrocalha inválida." };

            using (var tx = new Transaction(doc, "BrasaVo — Eletrocalha → Eletroduto"))
            {
                tx.Start();
                var opts = tx.GetFailureHandlingOptions();
                // The preprocessor handles failures raised by the split and conduit creation, and
                // rollback clears them.
                opts.SetFailuresPreprocessor(new TraySplitFailureHandler());
                opts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(opts);
                try
                {
                    var fixConns = ConnectorSearch.GetConnectors(fixtureFI);
                    if (fixConns.Count == 0)
                    {
                        tx.RollBack();
                        return new PairBuildResult { Success = false, ErrorMessage = $"Equipamento '{fixtureFI.Name}' sem conector MEP elétrico livre." };
                    }

                    // Recomputed with this attempt's range; for luminaires it steers the connector
                    // choice toward the tray.
                    var guessPt = p0 + dir * Math.Max(lo, Math.Min(hi, (fx - p0).DotProduct(dir)));
                    Connector panelConn = PickFixtureConnector(fixConns, fx, guessPt, isLuminaria);

                    // Straight attempts branch where the fixture connector projects, elbow
                    // attempts where the click projects. The offset is added before clamping.
                    // Example: a projection of 4.0 with offset -0.6 branches at 3.4, and on a
                    // [0.5, 9.5] range an offset that reaches 10.1 is clamped to 9.5.
                    XYZ backProject;
                    if (straight)
                        backProject = panelConn.Origin;
                    else
                        backProject = basePt ?? panelConn.Origin;
                    double param = (backProject - p0).DotProduct(dir) + offset;
                    param = Math.Max(lo, Math.Min(hi, param));
                    var branch = p0 + dir * param;
                    // Luminaires are split toward their connector origin, other fixtures toward
                    // their position fx.
                    XYZ routeTarget = isLuminaria ? panelConn.Origin : fx;

                    var branchResult = CableTraySplitter.SplitTray(doc, tray, dir, branch, routeTarget,
                        levelId, isLuminaria, trayRef);

                    if (!branchResult.Success)
                    {
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                        return new PairBuildResult { Success = false, ErrorMessage = branchResult.Message, RoutesCreated = -1 };
                    }

                    Connector outlet = branchResult.OutletConnector;
                    XYZ saidaOrigin = outlet.Origin;
                    XYZ saidaDir = outlet.CoordinateSystem.BasisZ;
                    // Four path shapes. A straight luminaire gets the near-tray elbow, and a
                    // straight other fixture gets horizontal-then-vertical. An elbow luminaire
                    // gets the near-tray elbow continued by a planar route. An elbow other fixture
                    // is routed by OrthogonalRouter anchored on the outlet direction.
                    SegmentPath route = straight
                        ? (isLuminaria
                            ? BuildNearTrayRoute(saidaOrigin, saidaDir, panelConn.Origin)
                            : BuildOrthogonalRoute(saidaOrigin, panelConn.Origin))
                        : (isLuminaria
                            ? BuildNearTray45Route(saidaOrigin, saidaDir, panelConn.Origin,
                                panelConn.CoordinateSystem.BasisZ, settings.SelectedCeilingRoutingMode)
                            : OrthogonalRouter.RouteWithAnchors(saidaOrigin, panelConn.Origin,
                                ExportFormat.Alternate, ExportFormat.Primary, saidaDir, saidaDir,
                                panelConn.CoordinateSystem.BasisZ, settings.SelectedCeilingRoutingMode));

                    var routeCreation = ConduitRouting.RouteConduits(doc, route, levelId, outlet, panelConn,
                        settings.SelectedConduitTypeId, settings.SelectedDiameter);

                    if (!routeCreation.Success())
                    {
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                        return new PairBuildResult { Success = false, ErrorMessage = routeCreation.ErrorMessage(), RoutesCreated = -1 };
                    }
                    // Connected means both the outlet end and the fixture end joined their
                    // connectors.
                    bool branchConnected = routeCreation.StartConnected()
                        && routeCreation.EndConnected();

                    if (requireConn && !branchConnected)
                    {
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                        return new PairBuildResult { Success = false, ErrorMessage = FriendlyRouteFail, RoutesCreated = -1 };
                    }

                    // A commit that Revit reverts counts as a retryable failure like any other.
                    if (tx.Commit() != TransactionStatus.Committed)
                        return new PairBuildResult { Success = false, ErrorMessage = FriendlyRouteFail, RoutesCreated = -1 };
                    // Reconnection runs after commit, so a failure there leaves the new conduit in
                    // place.
                    if (branchResult.DeferredReconnect != null)
                        RestoreSeriesBestEffort(doc, branchResult.DeferredReconnect);

                    // When the ends did not connect, the message asks the user to check the
                    // connection; otherwise it carries the splitter's warning, which may be null.
                    return new PairBuildResult { Success = true, RoutesCreated = 1,
                        ErrorMessage = branchConnected ? branchResult.Warning
                            : "Eletroduto criado, mas não foi possível conectá-lo automaticamente à luminária/emenda — verifique a conexão." };
                }
                catch (Exception)
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    return new PairBuildResult { Success = false, ErrorMessage = FriendlyRouteFail, RoutesCreated = -1 };
                }
            }
        }

        /// <summary>
        /// Replays each pending link in its own transaction, so one failed reconnection leaves the
        /// others intact. False results and exceptions roll back quietly.
        /// </summary>
        static void RestoreSeriesBestEffort(Document doc, CableTraySplitter.DeferredReconnect series)
        {
            int reconnected = 0;
            foreach (var c in series.PendingLinks)
            {
                using (var tx = new Transaction(doc, "BrasaVo — Religar série da bandeja"))
                {
                    tx.Start();
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new TraySplitFailureHandler());
                    opts.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(opts);
                    try
                    {
                        if (CableTraySplitter.TryReconnect(doc, c)
                            && tx.Commit() == TransactionStatus.Committed)
                        {
                            reconnected++;
                        }
                        else if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                    }
                    catch
                    {
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                    }
                }
            }
        }

        /// <summary>
        /// Horizontal leg at the outlet's height to the point above or below the fixture, then a
        /// vertical leg; legs of 0.02 or less are dropped. Example: (0,0,10) to (5,3,4) gives
        /// (0,0,10)→(5,3,10)→(5,3,4). When both legs vanish, a single segment joins the two points.
        /// </summary>
        static SegmentPath BuildOrthogonalRoute(XYZ saidaOrigin, XYZ fxOrigin)
        {
            var segments = new List<PathSegment>();
            var mid1 = new XYZ(fxOrigin.X, fxOrigin.Y, saidaOrigin.Z);
            if ((mid1 - saidaOrigin).GetLength() > 0.02)
                segments.Add(new PathSegment(saidaOrigin, mid1));
            if (Math.Abs(mid1.Z - fxOrigin.Z) > 0.02)
                segments.Add(new PathSegment(mid1, fxOrigin));
            if (segments.Count == 0)
                segments.Add(new PathSegment(saidaOrigin, fxOrigin));
            return new SegmentPath(segments);
        }

        /// <summary>
        /// Three-leg elbow: out of the outlet along its plan direction by NearTrayMinElbowSeg,
        /// vertically to the fixture height, then horizontally to the fixture. It falls back to one
        /// straight segment when the outlet points straight up or down, when the height difference
        /// is under the minimum, or when the last leg would be shorter than it.
        /// </summary>
        static SegmentPath BuildNearTrayRoute(XYZ saidaOrigin, XYZ saidaDir, XYZ fxOrigin)
        {
            SegmentPath Straight()
                => new SegmentPath(new List<PathSegment>
                { new PathSegment(saidaOrigin, fxOrigin) });

            var planarDir = new XYZ(saidaDir.X, saidaDir.Y, 0);
            if (planarDir.GetLength() < 1e-6) return Straight();
            planarDir = planarDir.Normalize();

            if (Math.Abs(fxOrigin.Z - saidaOrigin.Z) < NearTrayMinElbowSeg) return Straight();

            var corner   = saidaOrigin + planarDir * NearTrayMinElbowSeg;
            var lumFoot  = new XYZ(corner.X, corner.Y, fxOrigin.Z);
            if ((fxOrigin - lumFoot).GetLength() < NearTrayMinElbowSeg) return Straight();

            return new SegmentPath(new List<PathSegment>
            {
                new PathSegment(saidaOrigin, corner),
                new PathSegment(corner, lumFoot),
                new PathSegment(lumFoot, fxOrigin)
            });
        }

        /// <summary>
        /// Same first two legs as the near-tray elbow, with OrthogonalRouter planning the rest from
        /// the foot point at fixture height. When the outlet has no plan direction, or the height
        /// difference is under the minimum, the whole path is planned by OrthogonalRouter from the
        /// outlet.
        /// </summary>
        static SegmentPath BuildNearTray45Route(XYZ saidaOrigin, XYZ saidaDir,
            XYZ fxOrigin, XYZ fxDir, SheetKind mode)
        {
            SegmentPath Planar(XYZ from, XYZ originDir) =>
                OrthogonalRouter.RouteWithAnchors(from, fxOrigin,
                    ExportFormat.Alternate, ExportFormat.Alternate, null,
                    originDir, fxDir, mode);

            var planarDir = new XYZ(saidaDir.X, saidaDir.Y, 0);
            if (planarDir.GetLength() < 1e-6)
                return Planar(saidaOrigin, saidaDir);
            planarDir = planarDir.Normalize();

            if (Math.Abs(fxOrigin.Z - saidaOrigin.Z) < NearTrayMinElbowSeg)
                return Planar(saidaOrigin, planarDir);

            XYZ corner  = saidaOrigin + planarDir * NearTrayMinElbowSeg;
            XYZ lumFoot = new XYZ(corner.X, corner.Y, fxOrigin.Z);

            var segs = new List<PathSegment>
            {
                new PathSegment(saidaOrigin, corner),
                new PathSegment(corner, lumFoot)
            };
            // The router's segments follow the manual legs, so the path is continuous from the
            // outlet to the fixture.
            segs.AddRange(Planar(lumFoot, planarDir).Segments());
            return new SegmentPath(segs);
        }

        /// <summary>
        /// Luminaires use the connector facing the tray point, falling back to the most downward
        /// one. Other fixtures use the most upward connector, falling back to the one facing the
        /// fixture position. Each first choice returns null only for an empty list.
        /// </summary>
        static Connector PickFixtureConnector(List<Connector> conns, XYZ fx,
                                              XYZ trayExitPt, bool isLuminaria)
        {
            if (isLuminaria)
                return GetBestConnectorTowardTarget(conns, trayExitPt)
                       ?? GetBestVerticalConnector(conns, true);
            return GetBestVerticalConnector(conns)
                ?? GetBestConnectorTowardTarget(conns, fx);
        }

        /// <summary>
        /// Path from the tray branch point to a panel connector. Connectors with |BasisZ.Z| of at
        /// least 0.7 use the vertical-connector route. Side connectors get an entry point in front
        /// of the face, at the branch's plan offset along the facing but never under 0.3. The path
        /// runs horizontally at tray height, then down to the entry, then straight into the
        /// connector.
        /// </summary>
        static SegmentPath BuildTrayToPanelRoute(XYZ branch, Connector panelConn)
        {
            var target = panelConn.Origin;
            if (Math.Abs(panelConn.CoordinateSystem.BasisZ.Z) >= TopConnectorThreshold)
                return BuildTrayToVerticalConnectorRoute(branch, panelConn);

            var facing = PlanGeometry.Flatten(panelConn.CoordinateSystem.BasisZ);
            if (facing.GetLength() < 1e-6)
                return BuildOrthogonalRoute(branch, target);
            facing = facing.Normalize();

            // Example: a connector facing +X at x=0 with the branch at x=2 gives an entry 2 in
            // front; a branch behind the face at x=-1 is clamped to 0.3 in front.
            var proj = PlanGeometry.Flatten(branch - target).DotProduct(facing);
            if (proj < 0.3) proj = 0.3;
            var entry  = target + facing * proj;
            var cornerT = new XYZ(entry.X, entry.Y, branch.Z);

            var segs = new List<PathSegment>();
            if ((cornerT - branch).GetLength() > 0.02)
                segs.Add(new PathSegment(branch, cornerT));
            if (Math.Abs(cornerT.Z - entry.Z) > 0.02)
                segs.Add(new PathSegment(cornerT, entry));
            if ((target - entry).GetLength() > 0.02)
                segs.Add(new PathSegment(entry, target));
            if (segs.Count == 0)
                segs.Add(new PathSegment(branch, target));
            return new SegmentPath(segs);
        }

        /// <summary>
        /// For an upward or downward panel connector, the path moves along the connector's plan X
        /// axis, then its plan Y axis, at branch height until directly above the connector, then
        /// drops to it. Legs of 0.02 or less are skipped. A connector without a plan X axis falls
        /// back to the orthogonal route.
        /// </summary>
        static SegmentPath BuildTrayToVerticalConnectorRoute(XYZ branch, Connector panelConn)
        {
            var target = panelConn.Origin;
            var above = new XYZ(target.X, target.Y, branch.Z);
            var axisX = PlanGeometry.Flatten(panelConn.CoordinateSystem.BasisX);
            if (axisX.GetLength() < 1e-6)
                return BuildOrthogonalRoute(branch, target);
            axisX = axisX.Normalize();
            var axisY = XYZ.BasisZ.CrossProduct(axisX).Normalize();

            var delta = above - branch;
            double alongX = delta.DotProduct(axisX);
            double alongY = delta.DotProduct(axisY);
            var corner = branch + axisX * alongX;

            var segs = new List<PathSegment>();
            if (Math.Abs(alongX) > 0.02)
                segs.Add(new PathSegment(branch, corner));
            if (Math.Abs(alongY) > 0.02)
                segs.Add(new PathSegment(corner, above));
            if (Math.Abs(above.Z - target.Z) > 0.02)
                segs.Add(new PathSegment(above, target));
            if (segs.Count == 0)
                segs.Add(new PathSegment(branch, target));
            return new SegmentPath(segs);
        }

        /// <summary>
        /// A panel qualifies for tray branching only when it has an unconnected physical connector
        /// in the cable tray/conduit domain.
        /// </summary>
        static bool HasTrayConnector(FamilyInstance instance)
            => GetTrayConnectors(instance).Count > 0;

        static List<Connector> GetTrayConnectors(FamilyInstance instance)
        {
            var cm = instance.MEPModel?.ConnectorManager;
            if (cm == null) return new List<Connector>();
            return cm.Connectors.Cast<Connector>()
                .Where(c => c.ConnectorType != ConnectorType.Logical && !c.IsConnected
                            && c.Domain == Domain.DomainCableTrayConduit)
                .ToList();
        }

        /// <summary>
        /// Branches a new cable tray from a straight main tray to a panel's free tray connector. It
        /// chooses the panel connector and may shift an unconnected tray sideways so it passes over
        /// an upward connector. It then picks a branch point, routes the branch in one transaction
        /// and tees it into the main tray in a second. A failed tee still returns success with a
        /// note, because the branch is already committed.
        /// </summary>
        static PairBuildResult ProcessTrayToQD(Document doc, Reference trayRef, Reference qdRef,
            ElementId levelId, ConduitSettingsWindow settings)
        {
            var tray = doc.GetElement(trayRef) as CableTray;
            var qdFI = doc.GetElement(qdRef) as FamilyInstance;

            if (tray == null || qdFI == null)
                return new PairBuildResult { Success = false, ErrorMessage = "Seleção inválida." };

            var lineTray = (tray.Location as LocationCurve)?.Curve as Line;
            if (lineTray == null)
                return new PairBuildResult { Success = false, ErrorMessage = "Selecione um trecho RETO de eletrocalha." };

            XYZ p0 = lineTray.GetEndPoint(0);
            XYZ dir = (lineTray.GetEndPoint(1) - p0).Normalize();
            // Width and height fall back to 0 when the parameter is absent, and TeeBranchIntoTray
            // then leaves the tail tray's size unset.
            double width = tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM)?.AsDouble() ?? 0.0;
            double height = tray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM)?.AsDouble() ?? 0.0;
            ElementId trayTypeId = tray.GetTypeId();
            var qdConns = GetTrayConnectors(qdFI);
            // Panel centre is the bounding-box middle, else the location point, else the first
            // free connector, else the origin.
            var bb = qdFI.get_BoundingBox(null);
            XYZ qdCenter = bb == null
                ? (qdFI.Location as LocationPoint)?.Point ?? qdConns.FirstOrDefault()?.Origin ?? XYZ.Zero
                : (bb.Min + bb.Max) * 0.5;

            // Prefers the upward connector closest to the centre in plan; without one it takes the
            // highest free connector in any direction.
            Connector qdConn = qdConns
                .Where(c => c.CoordinateSystem.BasisZ.Z >= TopConnectorThreshold)
                .OrderBy(c => PlanGeometry.Flatten(c.Origin - qdCenter).GetLength())
                .FirstOrDefault()
                ?? qdConns.OrderByDescending(c => c.Origin.Z).FirstOrDefault();
            if (qdConn == null)
                return new PairBuildResult { Success = false, ErrorMessage = $"QD '{qdFI.Name}' sem conector de bandeja livre." };

            if (levelId == ElementId.InvalidElementId)
            {
                levelId = tray.ReferenceLevel?.Id ?? tray.LevelId;
                if (levelId == ElementId.InvalidElementId)
                    levelId = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstOrDefault()?.Id
                           ?? ElementId.InvalidElementId;
                if (levelId == ElementId.InvalidElementId)
                    return new PairBuildResult { Success = false, ErrorMessage = "Rota não possível — nenhum nível encontrado no projeto." };
            }

            // A tray with any connected end belongs to a network and is never moved.
            bool trayNetworked = tray.ConnectorManager.Connectors.Cast<Connector>()
                .Any(c => c.ConnectorType != ConnectorType.Logical && c.IsConnected);

            XYZ appliedShift = null;
            if (qdConn.CoordinateSystem.BasisZ.Z >= TopConnectorThreshold && !trayNetworked)
            {
                XYZ rel = qdConn.Origin - p0;
                double along = rel.DotProduct(dir);
                XYZ shift = PlanGeometry.Flatten(rel - dir * along);
                double shiftLen = shift.GetLength();
                // shift is the connector's plan offset from the tray axis. Only offsets above 0.02
                // and up to 0.9843 are corrected by moving the whole tray; for example, an offset
                // of 0.5 moves the tray 0.5 sideways.
                if (shiftLen > 0.02 && shiftLen <= 0.9843)
                {
                    using (var tx = new Transaction(doc, "BrasaVo — Alinhar eletrocalha ao QD"))
                    {
                        tx.Start();
                        var opts = tx.GetFailureHandlingOptions();
                        opts.SetFailuresPreprocessor(new TraySplitFailureHandler());
                        opts.SetClearAfterRollback(true);
                        tx.SetFailureHandlingOptions(opts);
                        try
                        {
                            ElementTransformUtils.MoveElement(doc, tray.Id, shift);
                            if (tx.Commit() == TransactionStatus.Committed)
                            {
                                appliedShift = shift;
                                // The axis is re-read after the move so the branch point is
                                // computed on the shifted tray.
                                var moved = (tray.Location as LocationCurve)?.Curve as Line;
                                if (moved != null)
                                {
                                    lineTray = moved;
                                    p0 = moved.GetEndPoint(0);
                                    dir = (moved.GetEndPoint(1) - p0).Normalize();
                                }
                            }
                        }
                        catch
                        {
                            if (tx.GetStatus() == TransactionStatus.Started)
                                tx.RollBack();
                        }
                    }
                }
            }

            double trayLength = lineTray.Length;
            double qdParam = (qdConn.Origin - p0).DotProduct(dir);
            double lateralDist = PlanGeometry.Flatten(qdConn.Origin - p0 - dir * qdParam).GetLength();
            // End connection means the connector lies within 0.2 of the axis and within 0.5 of
            // either end; on a 10 ft tray, parameter 9.7 qualifies. The branch then joins the main
            // tray's end directly instead of through a tee.
            bool endConnection = lateralDist < 0.2 && (qdParam < 0.5 || qdParam > trayLength - 0.5);

            // An off-axis panel on a networked tray cannot be reached, because that tray is never
            // moved.
            if (trayNetworked && lateralDist > 0.2)
                return new PairBuildResult
                {
                    Success = false,
                    ErrorMessage = "A eletrocalha está conectada a outras (em rede) e o QD está deslocado do eixo dela. Mover a bandeja torceria a rede e o ramo em ângulo não cabe. Alinhe a eletrocalha para passar sobre o conector do QD (ou aproxime o QD do eixo da bandeja) e tente novamente."
                };

            double branchParam;
            if (endConnection)
            {
                branchParam = Math.Max(0.0, Math.Min(trayLength, qdParam));
            }
            else
            {
                double baseStart = trayLength > 1.0 ? 0.5 : 0.0;
                double baseEnd = trayLength > 1.0 ? trayLength - 0.5 : trayLength;
                // Mid-tray branches keep 0.5 from each end on trays longer than 1.0, leaving room
                // for the tee.
                branchParam = Math.Max(baseStart, Math.Min(baseEnd, qdParam));
            }
            XYZ branch = p0 + dir * branchParam;

            CableTrayRouter.RouteResult routed;
            using (var tx = new Transaction(doc, "BrasaVo — Eletrocalha → QD"))
            {
                tx.Start();
                var opts = tx.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new TraySplitFailureHandler());
                opts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(opts);
                try
                {
                    SegmentPath route = BuildTrayToPanelRoute(branch, qdConn);
                    // Plan direction perpendicular to the main tray, passed to the router; it
                    // becomes null for a vertical tray.
                    XYZ sideDir = XYZ.BasisZ.CrossProduct(dir);
                    sideDir = sideDir.GetLength() > 1e-6 ? sideDir.Normalize() : null;
                    routed = CableTrayRouter.RouteCableTrays(doc, route, levelId, null, qdConn,
                        trayTypeId, width, height, sideDir);
                    if (!routed.Success())
                    {
                        if (tx.GetStatus() == TransactionStatus.Started)
                            tx.RollBack();
                        UndoTrayShift(doc, tray.Id, appliedShift);
                        return new PairBuildResult { Success = false, ErrorMessage = routed.ErrorMessage() };
                    }
                    if (tx.Commit() != TransactionStatus.Committed)
                    {
                        UndoTrayShift(doc, tray.Id, appliedShift);
                        return new PairBuildResult { Success = false, ErrorMessage = FriendlyQdFail };
                    }
                }
                catch (Exception)
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    UndoTrayShift(doc, tray.Id, appliedShift);
                    return new PairBuildResult { Success = false, ErrorMessage = FriendlyQdFail };
                }
            }

            // The tee runs in a separate transaction, so its failure cannot undo the branch
            // committed above.
            string note = null;
            using (var tx = new Transaction(doc, "BrasaVo — Junção bandeja principal"))
            {
                tx.Start();
                var opts = tx.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(new TraySplitFailureHandler());
                opts.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(opts);
                try
                {
                    TeeBranchIntoTray(doc, tray, branch, dir, width, height, trayTypeId,
                        routed.ElementIds(), levelId, endConnection);
                    if (tx.Commit() != TransactionStatus.Committed)
                        note = "Bandeja conectada ao QD, mas a junção com a bandeja principal não pôde ser criada (revertida pelo Revit).";
                }
                catch (Exception ex)
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                    note = "Bandeja conectada ao QD, mas a junção com a bandeja principal falhou: " + ex.Message;
                }
            }

            return new PairBuildResult { Success = true, RoutesCreated = 1, ErrorMessage = note };
        }

        /// <summary>
        /// Moves the tray back by the shift applied before branching; does nothing when no shift
        /// was applied.
        /// </summary>
        private static void UndoTrayShift(Document doc, ElementId trayId, XYZ shift)
        {
            if (shift == null) return;
            using (var tx = new Transaction(doc, "BrasaVo — Alinhar eletrocalha ao QD"))
            {
                tx.Start();
                try
                {
                    ElementTransformUtils.MoveElement(doc, trayId, shift.Negate());
                    tx.Commit();
                }
                catch
                {
                    if (tx.GetStatus() == TransactionStatus.Started)
                        tx.RollBack();
                }
            }
        }

        /// <summary>
        /// Joins the new branch to the main tray at the branch point. For an end connection it just
        /// connects the branch's free connector to the main tray's nearest free connector.
        /// Otherwise it cuts the main tray in two. The far-end neighbour is detached, and a tail
        /// tray is created from the branch point to the old end. The main tray is shortened to end
        /// at the branch point, a tee joins main, tail and branch, and the tail's far end is
        /// attached to the old neighbour.
        /// </summary>
        static void TeeBranchIntoTray(Document doc, CableTray main, XYZ branch, XYZ dir,
            double width, double height, ElementId trayTypeId,
            IReadOnlyList<ElementId> branchIds, ElementId levelId, bool endConnection)
        {
            var mainLC = main.Location as LocationCurve;
            var mainLine = mainLC?.Curve as Line;
            if (mainLine == null) return;
            XYZ start = mainLine.GetEndPoint(0);
            XYZ end = mainLine.GetEndPoint(1);

            // The branch connector is the free physical connector of the new trays nearest the
            // branch point; without one nothing is joined.
            Connector branchConn = branchIds
                .Select(id => doc.GetElement(id) as CableTray)
                .Where(t => t != null)
                .SelectMany(t => t.ConnectorManager.Connectors.Cast<Connector>())
                .Where(c => c.ConnectorType != ConnectorType.Logical && !c.IsConnected)
                .OrderBy(c => c.Origin.DistanceTo(branch))
                .FirstOrDefault();
            if (branchConn == null) return;

            if (endConnection)
            {
                var mainEnd = GetFreeTrayConnectorNear(main, branch);
                if (mainEnd != null && !branchConn.IsConnected)
                {
                    try { branchConn.ConnectTo(mainEnd); } catch { }
                }
                return;
            }

            // The neighbour is detached before the cut so it can be re-attached to the tail, which
            // keeps the run past the branch point linked.
            var endConn = GetTrayConnectorNear(main, end);
            var neighbor = GetConnectedCounterpart(endConn, main.Id);
            if (endConn != null && neighbor != null)
            {
                try { endConn.DisconnectFrom(neighbor); } catch { }
            }

            // The tail takes the main tray's type and, when known, its width and height.
            var tail = CableTray.Create(doc, trayTypeId, branch, end, levelId);
            if (width > 0.0)
                tail.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM)?.Set(width);
            if (height > 0.0)
                tail.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM)?.Set(height);

            mainLC.Curve = Line.CreateBound(start, branch);
            // Regeneration moves the connectors to the shortened curve before the free connectors
            // at the cut are searched.
            doc.Regenerate();

            var mainFree = GetFreeTrayConnectorNear(main, branch);
            var tailFree = GetFreeTrayConnectorNear(tail, branch);
            if (mainFree != null && tailFree != null)
            {
                try
                {
                    doc.Create.NewTeeFitting(mainFree, tailFree, branchConn);
                }
                catch
                {
                    // If the tee cannot be placed, the trays are joined directly, main to tail and
                    // branch to tail; each join may fail silently.
                    try { mainFree.ConnectTo(tailFree); } catch { }
                    try { branchConn.ConnectTo(tailFree); } catch { }
                }
            }

            // The old neighbour is re-attached only if it is still free after the changes above.
            if (neighbor != null && !neighbor.IsConnected)
            {
                var tailEnd = GetTrayConnectorNear(tail, end);
                if (tailEnd != null && !tailEnd.IsConnected)
                {
                    try { tailEnd.ConnectTo(neighbor); } catch { }
                }
            }
        }

        /// <summary>
        /// Nearest physical connector to pt, connected or not; null when the curve has no connector
        /// manager.
        /// </summary>
        static Connector GetTrayConnectorNear(MEPCurve tray, XYZ pt)
        {
            var cm = tray?.ConnectorManager;
            if (cm == null) return null;
            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in cm.Connectors)
            {
                if (c.ConnectorType == ConnectorType.Logical) continue;
                double d = c.Origin.DistanceTo(pt);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Like GetTrayConnectorNear but limited to unconnected connectors, so it finds the open
        /// end left at a cut or at a tray end.
        /// </summary>
        static Connector GetFreeTrayConnectorNear(MEPCurve tray, XYZ pt)
        {
            var cm = tray?.ConnectorManager;
            if (cm == null) return null;
            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in cm.Connectors)
            {
                if (c.ConnectorType == ConnectorType.Logical || c.IsConnected) continue;
                double d = c.Origin.DistanceTo(pt);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the first physical connector joined to conn that belongs to another element, or
        /// null when conn is null or unconnected.
        /// </summary>
        static Connector GetConnectedCounterpart(Connector conn, ElementId ownerId)
        {
            if (conn == null || !conn.IsConnected) return null;
            foreach (Connector other in conn.AllRefs)
            {
                if (other.ConnectorType != ConnectorType.Logical && other.Owner != null && other.Owner.Id != ownerId)
                    return other;
            }
            return null;
        }

        /// <summary>
        /// Builds every pair of a batch in one transaction. Each element gets a kind: Alternate for
        /// ceiling fixtures, meters and floor outlets, Primary otherwise. Pairs come from
        /// BuildPairs. Each pair is classed as via floor, stacked panels, panel to panel, one
        /// panel, wall pair or other, and the class decides its connectors and path builder. One
        /// failed route rolls back the whole batch. Pairs without connectors, already connected, or
        /// stacked without aligned connectors are skipped.
        /// </summary>
        static PairBuildResult ProcessAndBuildPairWithMode(Document doc, UIDocument uidoc,
            System.Collections.Generic.IList<Reference> references, ElementId levelId,
            ConduitSettingsWindow settings, AlignmentMode routingMode,
            bool checkAlreadyConnected = true, List<Footprint> doorRects = null)
        {
            var elements = new List<(FamilyInstance Instance, ExportFormat Kind)>();
            foreach (var r in references)
            {
                var fi = doc.GetElement(r) as FamilyInstance;
                if (fi == null) continue;
                var kind = IsCeilingFixture(fi) || IsMeterOrFloorOutlet(fi)
                    ? ExportFormat.Alternate
                    : ExportFormat.Primary;
                // An element needs connectors or a point location; otherwise the whole batch fails
                // before any pair is built.
                bool hasConnectors = fi.MEPModel?.ConnectorManager?.Connectors.Size > 0;
                bool hasPoint = fi.Location is LocationPoint;
                if (!hasConnectors && !hasPoint)
                    return new PairBuildResult { Success = false, ErrorMessage = $"Rota não possível — elemento '{fi.Name}' sem ponto de conexão." };
                elements.Add((fi, kind));
            }

            if (elements.Count < 2)
                return new PairBuildResult { Success = false, ErrorMessage = "Rota não possível — pontos de conexão insuficientes." };

            // Level fallback: the first element's level, then the first Level in the document.
            if (levelId == ElementId.InvalidElementId)
            {
                levelId = elements[0].Instance.LevelId;
                if (levelId == ElementId.InvalidElementId)
                {
                    var anyLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstOrDefault();
                    if (anyLevel != null)
                        levelId = anyLevel.Id;
                }
                if (levelId == ElementId.InvalidElementId)
                    return new PairBuildResult { Success = false, ErrorMessage = "Rota não possível — nenhum nível encontrado no projeto." };
            }

            var pairs = BuildPairs(elements, routingMode, doorRects);
            int created = 0;
            // Counts lateral routes per panel index within this batch, so that successive routes
            // at one panel get staggered helper offsets.
            var lateralCount = new Dictionary<int, int>();
            // floorZ and ceilingZ are ProjectOrigin.BaseY and BaseX added to the level elevation;
            // without a level they are the bare values.
            double floorZ = ProjectOrigin.BaseY();
            double ceilingZ = ProjectOrigin.BaseX();
            var level = doc.GetElement(levelId) as Level;
            if (level != null)
            {
                floorZ = level.Elevation + ProjectOrigin.BaseY();
                ceilingZ = level.Elevation + ProjectOrigin.BaseX();
            }

            using (var tx = new Transaction(doc, "BrasaVo — Modelar Conduíte"))
            {
                tx.Start();
                foreach (var (ia, ib) in pairs)
                {
                    var fiA = elements[ia].Instance;
                    var fiB = elements[ib].Instance;
                    var kindA = elements[ia].Kind;
                    var kindB = elements[ib].Kind;
                    var connsA = ConnectorSearch.GetConnectors(fiA);
                    var connsB = ConnectorSearch.GetConnectors(fiB);
                    bool panelA = IsElectricalPanel(fiA);
                    bool panelB = IsElectricalPanel(fiB);
                    if (connsA.Count == 0 || connsB.Count == 0) continue;
                    // A pair already joined through any chain of fittings and conduits is skipped
                    // without a message.
                    if (checkAlreadyConnected && AreElementsAlreadyConnected(fiA, fiB)) continue;

                    // Connectors are read again after AlignPair, so later steps use positions as
                    // they stand after any change it makes.
                    ElevationAligner.AlignPair(doc, fiA, fiB);
                    connsA = ConnectorSearch.GetConnectors(fiA);
                    connsB = ConnectorSearch.GetConnectors(fiB);

                    // Exactly one of the two elements is a panel.
                    bool onePanel = panelA && !panelB || panelB && !panelA;
                    // Wall pair: two non-panel elements of Primary kind, so neither is a ceiling
                    // fixture, meter nor floor outlet.
                    bool wallPair = !panelA && !panelB && kindA == ExportFormat.Primary && kindB == ExportFormat.Primary;
                    // Floor routing needs the setting, Primary mode, no Alternate element, and at
                    // least one panel in the pair.
                    bool viaFloor = settings.RoutePeloPiso && routingMode == AlignmentMode.Primary
                        && kindA != ExportFormat.Alternate && kindB != ExportFormat.Alternate
                        && (onePanel || panelA && panelB);
                    bool bothPanels = panelA && panelB;
                    bool stacked = false;
                    bool stackUnaligned = false;
                    Connector stackLower = null;
                    Connector stackUpper = null;
                    bool aIsLower = false;

                    if (bothPanels && !viaFloor)
                    {
                        XYZ centerA = PanelCenter(fiA, connsA);
                        XYZ centerB = PanelCenter(fiB, connsB);
                        double xyDist = new XYZ(centerA.X - centerB.X, centerA.Y - centerB.Y, 0).GetLength();
                        double zDist = Math.Abs(centerA.Z - centerB.Z);
                        // Stacked panels: centres nearly aligned in plan and far enough apart
                        // vertically. They connect the lower panel's upward connector to the upper
                        // panel's downward one. When no such connector pair exists, the pair is
                        // skipped entirely.
                        if (xyDist <= QdStackXYToleranceFeet && zDist >= QdStackMinZFeet)
                        {
                            aIsLower = centerA.Z <= centerB.Z;
                            SelectAlignedVerticalPair(aIsLower ? connsA : connsB, aIsLower ? connsB : connsA,
                                out stackLower, out stackUpper);
                            if (stackLower != null && stackUpper != null)
                                stacked = true;
                            else
                                stackUnaligned = true;
                        }
                    }
                    if (stackUnaligned) continue;

                    bool panelToPanel = bothPanels && !viaFloor && !stacked;
                    Connector connA;
                    Connector connB;
                    if (viaFloor)
                    {
                        // Via floor: panels use their downward or lowest side connector, and other
                        // elements use their most downward connector.
                        connA = panelA ? GetBestFloorPanelConnector(connsA, fiA) : GetBestVerticalConnector(connsA, true);
                        connB = panelB ? GetBestFloorPanelConnector(connsB, fiB) : GetBestVerticalConnector(connsB, true);
                    }
                    else if (stacked)
                    {
                        connA = aIsLower ? stackLower : stackUpper;
                        connB = aIsLower ? stackUpper : stackLower;
                    }
                    else if (panelToPanel)
                    {
                        connA = GetBestPanelConnector(connsA, fiA);
                        connB = GetBestPanelConnector(connsB, fiB);
                    }
                    else if (onePanel)
                    {
                        // A meter or floor outlet on the other side makes the panel use its floor
                        // connector; otherwise the panel uses its top or best side connector.
                        bool otherIsMeterOrFloor = IsMeterOrFloorOutlet(panelA ? fiB : fiA);
                        if (panelA)
                        {
                            connA = otherIsMeterOrFloor ? GetBestFloorPanelConnector(connsA, fiA) : GetBestPanelConnector(connsA, fiA);
                            // An Alternate-kind element uses the connector facing the panel;
                            // others use their most upward connector.
                            connB = kindB == ExportFormat.Alternate
                                ? GetBestConnectorTowardTarget(connsB, GetInstancePosition(fiA))
                                : GetBestVerticalConnector(connsB);
                        }
                        else
                        {
                            connA = kindA == ExportFormat.Alternate
                                ? GetBestConnectorTowardTarget(connsA, GetInstancePosition(fiB))
                                : GetBestVerticalConnector(connsA);
                            connB = otherIsMeterOrFloor ? GetBestFloorPanelConnector(connsB, fiB) : GetBestPanelConnector(connsB, fiB);
                        }
                    }
                    else
                    {
                        // Non-panel pairs start from the closest connector pair. When exactly one
                        // side is Alternate kind, that side switches to its connector facing the
                        // other element.
                        var closest = ConnectorSearch.FindClosestPair(connsA, connsB, kindA, kindB,
                            settings.SelectedCeilingRoutingMode, fiA, fiB);
                        connA = closest.Item1;
                        connB = closest.Item2;
                        bool ceilingA = kindA == ExportFormat.Alternate;
                        bool ceilingB = kindB == ExportFormat.Alternate;
                        if (ceilingA ^ ceilingB)
                        {
                            if (ceilingA)
                                connA = GetBestConnectorTowardTarget(connsA, GetInstancePosition(fiB)) ?? connA;
                            else
                                connB = GetBestConnectorTowardTarget(connsB, GetInstancePosition(fiA)) ?? connB;
                        }
                    }

                    // Endpoints fall back to any physical connector, then to the location point; a
                    // pair with no endpoint is skipped.
                    XYZ ptA = connA?.Origin ?? GetAnyConnectorOrigin(fiA) ?? (fiA.Location as LocationPoint)?.Point;
                    XYZ ptB = connB?.Origin ?? GetAnyConnectorOrigin(fiB) ?? (fiB.Location as LocationPoint)?.Point;
                    if (ptA == null || ptB == null) continue;

                    // Index of A when A is a panel, else of B when B is, else -1; the one-panel
                    // branch keys the lateral count with it.
                    int panelIndex = panelA ? ia : panelB ? ib : -1;
                    bool wallNeedsVertical = false;
                    // Wall pairs need a vertical route when the two face each other across the
                    // gap, or when they face the same way and the gap runs partly along that
                    // facing (|dot| > 0.35). Example: two outlets side by side on one wall face
                    // the same way with the gap perpendicular to the facing, so the dot is 0 and
                    // no vertical route is used.
                    if (wallPair)
                    {
                        XYZ facingA = fiA.FacingOrientation;
                        XYZ facingB = fiB.FacingOrientation;
                        var flatA = new XYZ(facingA.X, facingA.Y, 0);
                        var flatB = new XYZ(facingB.X, facingB.Y, 0);
                        var delta = new XYZ(ptB.X - ptA.X, ptB.Y - ptA.Y, 0);
                        if (flatA.GetLength() > 1e-6 && flatB.GetLength() > 1e-6 && delta.GetLength() > 1e-6)
                        {
                            flatA = flatA.Normalize();
                            flatB = flatB.Normalize();
                            XYZ toB = delta.Normalize();
                            double facingDot = flatA.DotProduct(flatB);
                            bool opposite = facingDot < -0.5;
                            bool aFacesB = flatA.DotProduct(toB) > 0;
                            bool bFacesA = flatB.DotProduct(toB) < 0;
                            bool faceToFace = opposite && aFacesB && bFacesA;
                            bool parallel = facingDot > 0.5;
                            bool offAxis = Math.Abs(flatA.DotProduct(toB)) > 0.35;
                            wallNeedsVertical = faceToFace || parallel && offAxis;
                        }
                        // Otherwise a trial route is planned, and if any of its segments crosses a
                        // door footprint the pair switches to a vertical route.
                        if (!wallNeedsVertical && doorRects != null)
                        {
                            XYZ dirA = connA?.CoordinateSystem.BasisZ;
                            XYZ dirB = connB?.CoordinateSystem.BasisZ;
                            var probe = OrthogonalRouter.RouteWithAnchors(ptA, ptB, kindA, kindB, null,
                                dirA, dirB, settings.SelectedCeilingRoutingMode);
                            if (RouteCrossesAnyDoor(probe, doorRects))
                                wallNeedsVertical = true;
                        }
                    }

                    if (wallPair && wallNeedsVertical)
                    {
                        // Vertical connectors point down or up per the floor setting, and the 0.25
                        // bonus nudges the choice toward the other element.
                        connA = GetBestVerticalConnector(connsA, settings.RoutePeloPiso, ptB - ptA);
                        connB = GetBestVerticalConnector(connsB, settings.RoutePeloPiso, ptA - ptB);
                        ptA = connA?.Origin ?? GetAnyConnectorOrigin(fiA) ?? (fiA.Location as LocationPoint)?.Point;
                        ptB = connB?.Origin ?? GetAnyConnectorOrigin(fiB) ?? (fiB.Location as LocationPoint)?.Point;
                        if (ptA == null || ptB == null) continue;
                    }

                    bool singleBend = false;
                    Connector bendFrom = null;
                    Connector bendTo = null;
                    XYZ bendStart = null;
                    XYZ bendDir = null;
                    XYZ bendEnd = null;
                    // Single bend: both wall elements have diagonal connectors facing each other
                    // and a height difference above DiagHeightDiffThreshold. The higher element's
                    // facing connector then bends once into the lower element's most upward
                    // connector.
                    if (wallPair && !wallNeedsVertical)
                    {
                        XYZ posA = GetInstancePosition(fiA);
                        XYZ posB = GetInstancePosition(fiB);
                        var towardA = GetBestConnectorTowardTarget(connsA, posB);
                        var towardB = GetBestConnectorTowardTarget(connsB, posA);
                        XYZ dirTowardA = towardA?.CoordinateSystem.BasisZ;
                        XYZ dirTowardB = towardB?.CoordinateSystem.BasisZ;
                        if (towardA != null && towardB != null
                            && OrthogonalRouter.IsDiagonalDirection(dirTowardA, 0.1)
                            && OrthogonalRouter.IsDiagonalDirection(dirTowardB, 0.1)
                            && posA != null && posB != null
                            && Math.Abs(posA.Z - posB.Z) > DiagHeightDiffThreshold)
                        {
                            // Example: A at z=4 and B at z=1, so the bend starts at A's facing
                            // connector along its direction and ends at B's top connector.
                            bool aHigher = towardA.Origin.Z >= towardB.Origin.Z;
                            var vertical = GetBestVerticalConnector(aHigher ? connsB : connsA);
                            if (vertical != null)
                            {
                                singleBend = true;
                                bendFrom = aHigher ? towardA : towardB;
                                bendStart = bendFrom.Origin;
                                bendDir = aHigher ? dirTowardA : dirTowardB;
                                bendTo = vertical;
                                bendEnd = vertical.Origin;
                            }
                        }
                    }

                    SegmentPath route;
                    // The floor path always runs from the non-panel end to the panel, so the
                    // lateral offset applies at the panel connector. When only A is a panel, the
                    // endpoints swap and the result is reversed to run from connA to connB. Only
                    // side panel connectors get staggered offsets.
                    if (viaFloor)
                    {
                        bool reverse = panelA && !panelB;
                        XYZ from = reverse ? ptB : ptA;
                        XYZ to = reverse ? ptA : ptB;
                        Connector panelConn = reverse ? connA : connB;
                        bool panelSide = reverse ? panelA : panelB;
                        int panelIdx = reverse ? ia : ib;
                        XYZ lateralDir = null;
                        double lateralOffset = 0;
                        if (panelSide && panelConn != null
                            && Math.Abs(panelConn.CoordinateSystem.BasisZ.Z) <= TopConnectorThreshold)
                        {
                            lateralDir = panelConn.CoordinateSystem.BasisZ;
                            if (!lateralCount.ContainsKey(panelIdx)) lateralCount[panelIdx] = 0;
                            lateralOffset = LateralHelperBase + lateralCount[panelIdx] * LateralHelperIncrement;
                            lateralCount[panelIdx]++;
                        }
                        route = OrthogonalRouter.RouteWithClearanceAlias(from, to, floorZ,
                            settings.SelectedCeilingRoutingMode, lateralDir, lateralOffset);
                        if (reverse)
                            route = route.Reversed();
                    }
                    else if (panelToPanel)
                    {
                        // The lateral offset applies at B's connector when it is a side connector,
                        // and the route runs at ceilingZ.
                        XYZ lateralDir = null;
                        double lateralOffset = 0;
                        if (connB != null && Math.Abs(connB.CoordinateSystem.BasisZ.Z) <= TopConnectorThreshold)
                        {
                            lateralDir = connB.CoordinateSystem.BasisZ;
                            if (!lateralCount.ContainsKey(ib)) lateralCount[ib] = 0;
                            lateralOffset = LateralHelperBase + lateralCount[ib] * LateralHelperIncrement;
                            lateralCount[ib]++;
                        }
                        route = OrthogonalRouter.RouteWithClearance(ptA, ptB, ceilingZ,
                            settings.SelectedCeilingRoutingMode, lateralDir, lateralOffset);
                    }
                    else if (onePanel)
                    {
                        // Routed from the other element to the panel. Alternate kinds keep their
                        // own height and get a stub along their connector; others run at ceilingZ.
                        // The path is reversed when A is the panel so it runs from connA to connB.
                        XYZ from = panelA ? ptB : ptA;
                        XYZ to = panelA ? ptA : ptB;
                        Connector otherConn = panelA ? connB : connA;
                        Connector panelConn = panelA ? connA : connB;
                        ExportFormat otherKind = panelA ? kindB : kindA;
                        double routeZ = otherKind == ExportFormat.Alternate ? from.Z : ceilingZ;
                        XYZ lateralDir = null;
                        double lateralOffset = 0;
                        if (panelConn != null && Math.Abs(panelConn.CoordinateSystem.BasisZ.Z) <= TopConnectorThreshold)
                        {
                            lateralDir = panelConn.CoordinateSystem.BasisZ;
                            if (!lateralCount.ContainsKey(panelIndex)) lateralCount[panelIndex] = 0;
                            lateralOffset = LateralHelperBase + lateralCount[panelIndex] * LateralHelperIncrement;
                            lateralCount[panelIndex]++;
                        }
                        if (otherKind == ExportFormat.Alternate)
                            route = OrthogonalRouter.RouteWithClearanceAndStub(from, to, routeZ,
                                otherConn?.CoordinateSystem.BasisZ, settings.SelectedCeilingRoutingMode,
                                lateralDir, lateralOffset);
                        else
                            route = OrthogonalRouter.RouteWithClearance(from, to, routeZ,
                                settings.SelectedCeilingRoutingMode, lateralDir, lateralOffset);
                        if (panelA)
                            route = route.Reversed();
                    }
                    else if (wallPair && wallNeedsVertical)
                    {
                        // Wall pairs needing a vertical route run through the floor or the ceiling
                        // plane, per the setting.
                        double routeZ = settings.RoutePeloPiso ? floorZ : ceilingZ;
                        route = settings.RoutePeloPiso
                            ? OrthogonalRouter.RouteWithClearanceAlias(ptA, ptB, routeZ, settings.SelectedCeilingRoutingMode, null, 0)
                            : OrthogonalRouter.RouteWithClearance(ptA, ptB, routeZ, settings.SelectedCeilingRoutingMode, null, 0);
                    }
                    else if (wallPair && settings.RoutePeloPiso
                        && (OrthogonalRouter.IsDiagonalDirection(connA?.CoordinateSystem.BasisZ, 0.1)
                            || OrthogonalRouter.IsDiagonalDirection(connB?.CoordinateSystem.BasisZ, 0.1)))
                    {
                        // With floor routing, a wall pair with a diagonal connector switches to
                        // downward connectors facing each other, keeping the originals when none
                        // is found.
                        connA = GetBestVerticalConnector(connsA, true, ptB - ptA) ?? connA;
                        connB = GetBestVerticalConnector(connsB, true, ptA - ptB) ?? connB;
                        route = OrthogonalRouter.RouteWithClearanceAlias(connA?.Origin ?? ptA, connB?.Origin ?? ptB,
                            floorZ, settings.SelectedCeilingRoutingMode, null, 0);
                    }
                    else
                    {
                        // The single bend is used only when RouteSingleBend returns a path, and
                        // its connectors then replace connA and connB. Otherwise OrthogonalRouter
                        // plans the path, anchored on the direction of the Alternate-kind
                        // connector when there is one.
                        SegmentPath bent = singleBend ? OrthogonalRouter.RouteSingleBend(bendStart, bendDir, bendEnd) : null;
                        if (bent != null)
                        {
                            route = bent;
                            connA = bendFrom;
                            connB = bendTo;
                        }
                        else
                        {
                            XYZ anchorDir = null;
                            if (kindA == ExportFormat.Alternate && connA != null)
                                anchorDir = connA.CoordinateSystem.BasisZ;
                            else if (kindB == ExportFormat.Alternate && connB != null)
                                anchorDir = connB.CoordinateSystem.BasisZ;
                            route = OrthogonalRouter.RouteWithAnchors(ptA, ptB, kindA, kindB, anchorDir,
                                connA?.CoordinateSystem.BasisZ, connB?.CoordinateSystem.BasisZ,
                                settings.SelectedCeilingRoutingMode);
                        }
                    }

                    var result = ConduitRouting.RouteConduits(doc, route, levelId, connA, connB,
                        settings.SelectedConduitTypeId, settings.SelectedDiameter);
                    // Under ShortHopFeet in plan, unconnected end connectors are tolerated. Longer
                    // routes must connect both ends, or they count as weak.
                    bool shortHop = new XYZ(ptA.X - ptB.X, ptA.Y - ptB.Y, 0).GetLength() < ShortHopFeet;
                    bool weak = !result.Success() || !result.SegmentsConnected()
                        || !shortHop && (!result.StartConnected() || !result.EndConnected());
                    // A weak plain wall route is deleted and rebuilt through the floor or ceiling
                    // plane between vertical connectors. The retry's result stands whatever it is.
                    if (wallPair && !wallNeedsVertical && weak)
                    {
                        if (result.CreatedElementIds().Count > 0)
                            doc.Delete(result.CreatedElementIds().ToList());
                        double routeZ = settings.RoutePeloPiso ? floorZ : ceilingZ;
                        connA = GetBestVerticalConnector(connsA, settings.RoutePeloPiso, ptB - ptA) ?? connA;
                        connB = GetBestVerticalConnector(connsB, settings.RoutePeloPiso, ptA - ptB) ?? connB;
                        XYZ fromPt = connA?.Origin ?? ptA;
                        XYZ toPt = connB?.Origin ?? ptB;
                        var retryRoute = settings.RoutePeloPiso
                            ? OrthogonalRouter.RouteWithClearanceAlias(fromPt, toPt, routeZ, settings.SelectedCeilingRoutingMode, null, 0)
                            : OrthogonalRouter.RouteWithClearance(fromPt, toPt, routeZ, settings.SelectedCeilingRoutingMode, null, 0);
                        result = ConduitRouting.RouteConduits(doc, retryRoute, levelId, connA, connB,
                            settings.SelectedConduitTypeId, settings.SelectedDiameter);
                    }

                    // Any failed route rolls back the whole transaction, discarding routes already
                    // made for earlier pairs of this batch.
                    if (!result.Success())
                    {
                        tx.RollBack();
                        return new PairBuildResult { Success = false, ErrorMessage = "Rota não possível — " + result.ErrorMessage() };
                    }
                    created++;
                }
                tx.Commit();
            }

            // Zero routes means every pair was skipped.
            if (created == 0)
                return new PairBuildResult { Success = false, ErrorMessage = "Rota não possível — nenhuma rota pôde ser calculada." };
            return new PairBuildResult { Success = true, RoutesCreated = created };
        }

        /// <summary>
        /// Primary pairs elements in selection order, and Tertiary builds a plain spanning tree
        /// over all of them. Every other mode uses the cost-weighted best-route tree with panels
        /// attached afterwards.
        /// </summary>
        static List<(int, int)> BuildPairs(List<(FamilyInstance Instance, ExportFormat Kind)> elements,
            AlignmentMode mode, List<Footprint> doorRects = null)
        {
            if (mode == AlignmentMode.Primary)
                return BuildSequentialPairs(elements.Count);
            if (mode == AlignmentMode.Tertiary)
                return BuildQDCCentricPairs(elements);
            return BuildBestRoutePairs(elements, doorRects);
        }

        /// <summary>
        /// Consecutive pairs: 4 elements give (0,1), (1,2), (2,3), and fewer than 2 give none.
        /// </summary>
        static List<(int, int)> BuildSequentialPairs(int count)
        {
            var pairs = new List<(int, int)>();
            for (int i = 0; i < count - 1; i++)
                pairs.Add((i, i + 1));
            return pairs;
        }

        /// <summary>
        /// Kruskal spanning forest over the non-panel elements. Edges longer than 32 are dropped,
        /// ceiling-touching edges are discounted and door-crossing edges penalised, and edges are
        /// accepted cheapest first when they join separate groups. Each panel is then linked once
        /// to its nearest ceiling element, or to its nearest non-panel element when there is none.
        /// An element with no edge within 32 stays unlinked.
        /// </summary>
        static List<(int, int)> BuildBestRoutePairs(List<(FamilyInstance Instance, ExportFormat Kind)> elements,
            List<Footprint> doorRects = null)
        {
            int count = elements.Count;
            var points = new XYZ[count];
            for (int i = 0; i < count; i++)
                points[i] = GetRepresentativePoint(elements[i]);

            var panels = new HashSet<int>();
            var ceiling = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                if (IsElectricalPanel(elements[i].Instance))
                    panels.Add(i);
                else if (elements[i].Kind == ExportFormat.Alternate)
                    ceiling.Add(i);
            }

            var others = new List<int>();
            for (int i = 0; i < count; i++)
            {
                if (!panels.Contains(i))
                    others.Add(i);
            }

            var edges = new List<(int, int, double)>();
            for (int i = 0; i < others.Count; i++)
            {
                for (int j = i + 1; j < others.Count; j++)
                {
                    int a = others[i];
                    int b = others[j];
                    double dist = points[a].DistanceTo(points[b]);
                    if (dist > 32.0) continue;
                    double cost = dist;
                    bool touchesCeiling = ceiling.Contains(a) || ceiling.Contains(b);
                    if (touchesCeiling)
                        cost *= CeilingPreferFactor;
                    if (doorRects != null && !touchesCeiling && SegmentCrossesAnyRect(points[a], points[b], doorRects))
                        cost += DoorCrossPenalty;
                    edges.Add((a, b, cost));
                }
            }
            edges.Sort((x, y) => x.Item3.CompareTo(y.Item3));

            int[] parent = new int[count];
            // Union-find. Find compresses paths, so repeated lookups reach the root directly.
            int Find(int x)
            {
                if (parent[x] != x)
                    parent[x] = Find(parent[x]);
                return parent[x];
            }
            void Union(int x, int y)
            {
                int rx = Find(x);
                int ry = Find(y);
                if (rx != ry)
                    parent[rx] = ry;
            }
            for (int i = 0; i < count; i++)
                parent[i] = i;

            var pairs = new List<(int, int)>();
            foreach (var edge in edges)
            {
                if (Find(edge.Item1) != Find(edge.Item2))
                {
                    pairs.Add((edge.Item1, edge.Item2));
                    Union(edge.Item1, edge.Item2);
                }
            }

            // A panel is never joined to another panel, and one with no non-panel element is left
            // out.
            foreach (int panel in panels)
            {
                var candidates = new List<(int, double)>();
                foreach (int c in ceiling)
                    candidates.Add((c, points[panel].DistanceTo(points[c])));
                if (candidates.Count == 0)
                {
                    foreach (int o in others)
                        candidates.Add((o, points[panel].DistanceTo(points[o])));
                }
                if (candidates.Count == 0) continue;
                candidates.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                // The panel goes second, which makes it B in the pair builder. Example: with a
                // lamp 8 away and an outlet 5 away, the lamp is chosen, because ceiling elements
                // win regardless of distance.
                pairs.Add((candidates[0].Item1, panel));
            }
            return pairs;
        }

        /// <summary>
        /// True when the segment from a to b intersects any footprint; a null list means no
        /// crossing.
        /// </summary>
        static bool SegmentCrossesAnyRect(XYZ a, XYZ b, List<Footprint> rects)
        {
            if (rects == null) return false;
            foreach (var rect in rects)
            {
                if (rect.IntersectsSegment(a, b))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tests every segment of the route against the footprints.
        /// </summary>
        static bool RouteCrossesAnyDoor(SegmentPath route, List<Footprint> rects)
        {
            if (route == null || rects == null) return false;
            foreach (var seg in route.Segments())
            {
                if (SegmentCrossesAnyRect(seg.Start(), seg.End(), rects))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Minimum spanning tree on plain distances among elements that have connectors, with
        /// indices mapped back to the original list. There is no weighting by kind, so lamps may
        /// chain to each other and the panel joins wherever its edge is shortest. Under two usable
        /// elements it returns no pairs.
        /// </summary>
        static List<(int, int)> BuildQDCCentricPairs(List<(FamilyInstance Instance, ExportFormat Kind)> elements)
        {
            var usable = new List<int>();
            for (int i = 0; i < elements.Count; i++)
            {
                if (ConnectorSearch.GetConnectors(elements[i].Instance).Count > 0)
                    usable.Add(i);
            }
            int count = usable.Count;
            if (count < 2)
                return new List<(int, int)>();

            var points = new XYZ[count];
            for (int i = 0; i < count; i++)
                points[i] = GetRepresentativePoint(elements[usable[i]]);

            var edges = new List<(int, int, double)>();
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                    edges.Add((i, j, points[i].DistanceTo(points[j])));
            }
            edges.Sort((x, y) => x.Item3.CompareTo(y.Item3));

            int[] parent = new int[count];
            int Find(int x)
            {
                if (parent[x] != x)
                    parent[x] = Find(parent[x]);
                return parent[x];
            }
            void Union(int x, int y)
            {
                int rx = Find(x);
                int ry = Find(y);
                if (rx != ry)
                    parent[rx] = ry;
            }
            for (int i = 0; i < count; i++)
                parent[i] = i;

            var pairs = new List<(int, int)>();
            foreach (var edge in edges)
            {
                if (Find(edge.Item1) != Find(edge.Item2))
                {
                    pairs.Add((usable[edge.Item1], usable[edge.Item2]));
                    Union(edge.Item1, edge.Item2);
                }
            }
            return pairs;
        }

        /// <summary>
        /// Point for pair distances: the first connector from ConnectorSearch, then any physical
        /// connector, then the location point, then the origin.
        /// </summary>
        static XYZ GetRepresentativePoint((FamilyInstance Instance, ExportFormat Kind) element)
        {
            var conns = ConnectorSearch.GetConnectors(element.Instance);
            if (conns.Count > 0)
                return conns[0].Origin;
            return GetAnyConnectorOrigin(element.Instance)
                ?? (element.Instance.Location as LocationPoint)?.Point
                ?? XYZ.Zero;
        }

        /// <summary>
        /// Overload returning the first physical connector, else the location point, else the
        /// bounding-box centre, and null when none exists.
        /// </summary>
        static XYZ GetRepresentativePoint(FamilyInstance fi)
        {
            var conns = fi.MEPModel?.ConnectorManager?.Connectors;
            if (conns != null)
            {
                foreach (Connector c in conns)
                {
                    if (c.ConnectorType != ConnectorType.Logical)
                        return c.Origin;
                }
            }
            if (fi.Location is LocationPoint lp)
                return lp.Point;
            var bb = fi.get_BoundingBox(null);
            if (bb != null)
                return (bb.Min + bb.Max) / 2.0;
            return null;
        }

        /// <summary>
        /// An element is inside when any probe lies in the space: a physical connector origin, its
        /// location point or its bounding-box centre. An element straddling the boundary counts as
        /// long as one probe is inside.
        /// </summary>
        static bool IsElementInSpace(FamilyInstance fi, Space space)
        {
            var probes = new List<XYZ>();
            var conns = fi.MEPModel?.ConnectorManager?.Connectors;
            if (conns != null)
            {
                foreach (Connector c in conns)
                {
                    if (c.ConnectorType != ConnectorType.Logical)
                        probes.Add(c.Origin);
                }
            }
            if (fi.Location is LocationPoint lp)
                probes.Add(lp.Point);
            var bb = fi.get_BoundingBox(null);
            if (bb != null)
                probes.Add((bb.Min + bb.Max) / 2.0);

            foreach (var pt in probes)
            {
                if (space.IsPointInSpace(pt))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Breadth-first search from a over physical connections, expanding family instances and
        /// MEP curves; it returns true as soon as any connector links to b. visited prevents
        /// revisiting in cyclic networks. Owners of other types are reached but not expanded.
        /// </summary>
        static bool AreElementsAlreadyConnected(FamilyInstance a, FamilyInstance b)
        {
            ElementId targetId = b.Id;
            var visited = new HashSet<ElementId>();
            var queue = new Queue<Element>();
            queue.Enqueue(a);
            visited.Add(a.Id);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                ConnectorManager cm = null;
                if (current is FamilyInstance fi)
                    cm = fi.MEPModel?.ConnectorManager;
                else if (current is MEPCurve curve)
                    cm = curve.ConnectorManager;
                if (cm == null) continue;

                foreach (Connector c in cm.Connectors)
                {
                    if (c.ConnectorType == ConnectorType.Logical || !c.IsConnected) continue;
                    foreach (Connector other in c.AllRefs)
                    {
                        ElementId ownerId = other.Owner.Id;
                        if (ownerId == targetId)
                            return true;
                        if (!visited.Contains(ownerId))
                        {
                            visited.Add(ownerId);
                            queue.Enqueue(other.Owner);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// First non-logical connector origin, or null.
        /// </summary>
        static XYZ GetAnyConnectorOrigin(FamilyInstance instance)
        {
            var mep = instance.MEPModel;
            if (mep?.ConnectorManager == null) return null;
            foreach (Connector c in mep.ConnectorManager.Connectors)
            {
                if (c.ConnectorType != ConnectorType.Logical)
                    return c.Origin;
            }
            return null;
        }

        /// <summary>
        /// Sensors are decided by IsSensorDeTeto. Lighting fixtures count unless IsArandela or a
        /// buzzer. Lighting devices count unless an interruptor, IsArandela or a button. Every
        /// other category returns false.
        /// </summary>
        static bool IsCeilingFixture(FamilyInstance instance)
        {
            if (instance.Category == null) return false;
            if (SwitchClassifier.IsSensor(instance))
                return IsSensorDeTeto(instance);
            long cat = CategoryIds.GetIdValue(instance.Category.Id);
            if (cat == (long)BuiltInCategory.OST_LightingFixtures)
                return !IsArandela(instance) && !SwitchClassifier.IsBuzzer(instance);
            return cat == (long)BuiltInCategory.OST_LightingDevices
                && !IsInterruptor(instance) && !IsArandela(instance) && !SwitchClassifier.IsButton(instance);
        }

        /// <summary>
        /// The host decides first: wall gives false; ceiling, roof or floor gives true. Name tokens
        /// come next: 4X2 or 2X4 give false, OCTOGONAL, 4X4 or TETO give true. Then a mostly
        /// vertical facing (|Z| &gt; 0.7) gives true. Finally only the lighting fixture category
        /// counts.
        /// </summary>
        static bool IsSensorDeTeto(FamilyInstance fi)
        {
            Element host = fi.Host;
            if (host is Wall) return false;
            if (host is Ceiling || host is RoofBase || host is Floor) return true;
            string text = (fi.Symbol?.FamilyName + " " + fi.Name).ToUpperInvariant();
            if (text.Contains("4X2") || text.Contains("2X4")) return false;
            if (text.Contains("OCTOGONAL") || text.Contains("4X4") || text.Contains("TETO")) return true;
            XYZ facing = fi.FacingOrientation;
            if (facing != null && !facing.IsZeroLength() && Math.Abs(facing.Normalize().Z) > 0.7)
                return true;
            return CategoryIds.GetIdValue(fi.Category.Id) == (long)BuiltInCategory.OST_LightingFixtures;
        }

        static bool IsArandela(FamilyInstance fi)
        {
            string fam = (fi.Symbol?.FamilyName ?? "").ToUpperInvariant();
            string nm = (fi.Name ?? "").ToUpperInvariant();
            return fam.Contains("ARANDELA") || nm.Contains("ARANDELA");
        }

        static bool IsInterruptor(FamilyInstance fi)
        {
            string fam = (fi.Symbol?.FamilyName ?? "").ToUpperInvariant();
            string nm = (fi.Name ?? "").ToUpperInvariant();
            return fam.Contains("INTERRUPTOR") || nm.Contains("INTERRUPTOR");
        }

        /// <summary>
        /// Panels are electrical equipment except meters.
        /// </summary>
        static bool IsElectricalPanel(FamilyInstance instance)
        {
            if (instance.Category == null) return false;
            return CategoryIds.GetIdValue(instance.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment
                && !IsMedidor(instance);
        }

        /// <summary>
        /// Scores each connector by BasisZ.Z, negated when preferDown, plus 0.25 times its plan
        /// alignment with the preferred direction. Example: a straight-up connector scores 1, while
        /// a horizontal one pointing along the preferred direction scores 0.25. The vertical term
        /// therefore dominates, and the bonus mostly separates similar connectors. Null only for an
        /// empty list.
        /// </summary>
        static Connector GetBestVerticalConnector(List<Connector> connectors, bool preferDown = false,
            XYZ preferHorizontalDir = null)
        {
            if (connectors.Count == 0) return null;
            XYZ preferFlat = null;
            if (preferHorizontalDir != null)
            {
                var flat = new XYZ(preferHorizontalDir.X, preferHorizontalDir.Y, 0);
                if (flat.GetLength() > 1e-6)
                    preferFlat = flat.Normalize();
            }

            Connector best = null;
            double bestScore = double.MinValue;
            foreach (var c in connectors)
            {
                double z = c.CoordinateSystem.BasisZ.Z;
                double score = preferDown ? -z : z;
                if (preferFlat != null)
                {
                    var cFlat = new XYZ(c.CoordinateSystem.BasisZ.X, c.CoordinateSystem.BasisZ.Y, 0);
                    if (cFlat.GetLength() > 1e-6)
                        score += 0.25 * cFlat.Normalize().DotProduct(preferFlat);
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Picks the connector whose plan direction points most toward the target. Vertical
        /// connectors and those sitting on the target are skipped. When all are skipped the first
        /// connector is returned, so only an empty list yields null.
        /// </summary>
        static Connector GetBestConnectorTowardTarget(List<Connector> connectors, XYZ targetPos)
        {
            if (connectors.Count == 0) return null;
            Connector best = null;
            double bestDot = double.MinValue;
            foreach (var c in connectors)
            {
                XYZ basisZ = c.CoordinateSystem.BasisZ;
                var flat = new XYZ(basisZ.X, basisZ.Y, 0);
                if (flat.GetLength() < 0.01) continue;
                flat = flat.Normalize();
                var toTarget = new XYZ(targetPos.X - c.Origin.X, targetPos.Y - c.Origin.Y, 0);
                if (toTarget.GetLength() < 0.01) continue;
                double dot = flat.DotProduct(toTarget.Normalize());
                if (dot > bestDot)
                {
                    bestDot = dot;
                    best = c;
                }
            }
            return best ?? connectors[0];
        }

        /// <summary>
        /// Location point, else the mean of the connector origins, else GetInstancePosition.
        /// </summary>
        static XYZ PanelCenter(FamilyInstance instance, List<Connector> connectors)
        {
            XYZ point = (instance.Location as LocationPoint)?.Point;
            if (point != null) return point;
            if (connectors != null && connectors.Count > 0)
            {
                double sx = 0, sy = 0, sz = 0;
                foreach (var c in connectors)
                {
                    sx += c.Origin.X;
                    sy += c.Origin.Y;
                    sz += c.Origin.Z;
                }
                return new XYZ(sx / connectors.Count, sy / connectors.Count, sz / connectors.Count);
            }
            return GetInstancePosition(instance);
        }

        /// <summary>
        /// Pairs an upward connector (Z &gt; 0.7) of the lower panel with the downward connector (Z
        /// &lt; -0.7) of the upper panel closest to it in plan. Both outputs stay null when either
        /// side has none.
        /// </summary>
        static void SelectAlignedVerticalPair(List<Connector> lowerConns, List<Connector> upperConns,
            out Connector lowerTop, out Connector upperBottom)
        {
            lowerTop = null;
            upperBottom = null;
            var tops = lowerConns.Where(c => c.CoordinateSystem.BasisZ.Z > 0.7).ToList();
            var bottoms = upperConns.Where(c => c.CoordinateSystem.BasisZ.Z < -0.7).ToList();
            double bestDist = double.MaxValue;
            foreach (var top in tops)
            {
                foreach (var bottom in bottoms)
                {
                    double d = new XYZ(top.Origin.X - bottom.Origin.X, top.Origin.Y - bottom.Origin.Y, 0).GetLength();
                    if (d < bestDist)
                    {
                        bestDist = d;
                        lowerTop = top;
                        upperBottom = bottom;
                    }
                }
            }
        }

        /// <summary>
        /// First physical connector origin, else the location point, else the origin.
        /// </summary>
        static XYZ GetInstancePosition(FamilyInstance instance)
        {
            var mep = instance.MEPModel;
            if (mep?.ConnectorManager != null)
            {
                foreach (Connector c in mep.ConnectorManager.Connectors)
                {
                    if (c.ConnectorType != ConnectorType.Logical)
                        return c.Origin;
                }
            }
            return (instance.Location as LocationPoint)?.Point ?? XYZ.Zero;
        }

        /// <summary>
        /// The most upward top connector (Z &gt; 0.7) wins. Otherwise each side connector scores 10
        /// times its absolute alignment with the panel's facing minus its height, and the lowest
        /// score wins. This favours connectors pointing out of the panel's sides, then higher ones.
        /// Example: a facing-aligned connector at z=3 scores 7, a side-pointing one at z=3 scores
        /// -3.
        /// </summary>
        static Connector GetBestPanelConnector(List<Connector> connectors, FamilyInstance panelInstance)
        {
            if (connectors.Count == 0) return null;
            XYZ facing = panelInstance.FacingOrientation;
            var flatFacing = new XYZ(facing.X, facing.Y, 0);
            bool hasFacing = flatFacing.GetLength() > 0.001;
            if (hasFacing)
                flatFacing = flatFacing.Normalize();

            Connector top = null;
            double topZ = -1.0;
            Connector side = null;
            double sideScore = double.MaxValue;
            foreach (var c in connectors)
            {
                double z = c.CoordinateSystem.BasisZ.Z;
                if (z > 0.7)
                {
                    if (z > topZ)
                    {
                        topZ = z;
                        top = c;
                    }
                }
                else
                {
                    double score = 0;
                    if (hasFacing)
                    {
                        var flat = new XYZ(c.CoordinateSystem.BasisZ.X, c.CoordinateSystem.BasisZ.Y, 0);
                        if (flat.GetLength() > 0.001)
                            score += Math.Abs(flatFacing.DotProduct(flat.Normalize())) * 10.0;
                    }
                    score -= c.Origin.Z;
                    if (score < sideScore)
                    {
                        sideScore = score;
                        side = c;
                    }
                }
            }
            return top ?? side;
        }

        /// <summary>
        /// Mirror of GetBestPanelConnector. The most downward connector (Z &lt; -0.7) wins.
        /// Otherwise side connectors score 10 times their facing alignment plus their height,
        /// favouring side-pointing and then lower ones.
        /// </summary>
        static Connector GetBestFloorPanelConnector(List<Connector> connectors, FamilyInstance panelInstance)
        {
            if (connectors.Count == 0) return null;
            XYZ facing = panelInstance.FacingOrientation;
            var flatFacing = new XYZ(facing.X, facing.Y, 0);
            bool hasFacing = flatFacing.GetLength() > 0.001;
            if (hasFacing)
                flatFacing = flatFacing.Normalize();

            Connector bottom = null;
            double bottomZ = 1.0;
            Connector side = null;
            double sideScore = double.MaxValue;
            foreach (var c in connectors)
            {
                double z = c.CoordinateSystem.BasisZ.Z;
                if (z < -0.7)
                {
                    if (z < bottomZ)
                    {
                        bottomZ = z;
                        bottom = c;
                    }
                }
                else
                {
                    double score = 0;
                    if (hasFacing)
                    {
                        var flat = new XYZ(c.CoordinateSystem.BasisZ.X, c.CoordinateSystem.BasisZ.Y, 0);
                        if (flat.GetLength() > 0.001)
                            score += Math.Abs(flatFacing.DotProduct(flat.Normalize())) * 10.0;
                    }
                    score += c.Origin.Z;
                    if (score < sideScore)
                    {
                        sideScore = score;
                        side = c;
                    }
                }
            }
            return bottom ?? side;
        }

        /// <summary>
        /// Restricts picks to MEP spaces and refuses subelement references.
        /// </summary>
        class SpaceSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
                => elem.Category != null
                   && CategoryIds.GetIdValue(elem.Category.Id) == (long)BuiltInCategory.OST_MEPSpaces;

            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Restricts the panel pick to electrical equipment; meters pass too, since no name test is
        /// applied here.
        /// </summary>
        class PanelSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
                => elem.Category != null
                   && CategoryIds.GetIdValue(elem.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment;

            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Result of one pair or tray operation. RoutesCreated is -1 for tray attempts that failed
        /// in a way the caller may retry with another candidate. ErrorMessage also carries warnings
        /// on success.
        /// </summary>
        struct PairBuildResult
        {
            public bool Success;
            public string ErrorMessage;
            public int RoutesCreated;
        }
    }
}
