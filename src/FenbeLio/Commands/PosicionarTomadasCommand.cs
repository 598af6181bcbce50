/*
 * Runs an outlet-placement session inside Revit. The command opens one modeless settings window
 * and ties it to an external event whose handler does the model work. When the event runs the
 * handler, it loops: the user picks a Space, the handler reads the symbol, mode and height from
 * the window, and then, in one transaction per space, it deletes the space's existing outlets
 * before OutletPlacer places new ones. Escape ends the loop with the session totals, and any other
 * exception ends it with the error message. The handler reaches the window through Window, which
 * the command sets after building the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CircuitExport;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    public class TomadaPlacementHandler : IExternalEventHandler
    {
        /// <summary>
        /// Exact feet per metre (1 / 0.3048), because Revit's internal length unit is feet.
        /// </summary>
        private const double FeetPerMeter = 3.280839895013123;

        public PosicionarTomadasSettingsWindow Window { get; set; }

        public string GetName() => "BrasaVo — Posicionar Tomadas";

        public void Execute(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc == null) return;
            var doc = uiDoc.Document;

            int totalPlaced = 0;
            int totalSkipped = 0;

            // Runs until PickObject throws on Escape or some other exception occurs; a bad pick or
            // bad settings only updates the status and waits for the next space.
            while (true)
            {
                try
                {
                    var spaceRef = uiDoc.Selection.PickObject(
                        ObjectType.Element,
                        new SpaceOnlyFilter(),
                        "Selecione um Space MEP — ESC para encerrar.");

                    var space = doc.GetElement(spaceRef) as Space;
                    if (space == null)
                    {
                        Window?.SetStatus("Elemento selecionado não é um Space.");
                        continue;
                    }

                    ElementId symbolId = null;
                    DrawingMode tipo = DrawingMode.Primary;
                    double alturaMetros = 0;
                    bool alturaOk = false;

                    // The window's controls belong to the WPF UI thread, so the settings are read
                    // through its Dispatcher. Invoke blocks until the read finishes, so the locals
                    // are filled before the check below. If Window is null, nothing is read and
                    // symbolId stays null.
                    Window?.Dispatcher.Invoke(() =>
                    {
                        symbolId = Window.SelectedSymbolId;
                        tipo = Window.SelectedTipo;
                        alturaOk = Window.TryGetAlturaMetros(out alturaMetros);
                    });

                    // A missing symbol or an unreadable height skips this space without touching
                    // the model, so the user can fix the window and click again.
                    if (symbolId == null || !alturaOk)
                    {
                        Window?.SetStatus("Configuração inválida. Ajuste e clique no ambiente novamente.");
                        continue;
                    }

                    var symbol = doc.GetElement(symbolId) as FamilySymbol;
                    if (symbol == null)
                    {
                        Window?.SetStatus("Família inválida.");
                        continue;
                    }

                    // For example, 0.30 m becomes about 0.984 ft.
                    double alturaFeet = alturaMetros * FeetPerMeter;

                    // Uses the space's own level first. If there is none, it takes the level
                    // nearest the bottom of the space's bounding box, or nearest elevation 0 when
                    // the box is missing.
                    Level level = null;
                    if (space.LevelId != ElementId.InvalidElementId)
                        level = doc.GetElement(space.LevelId) as Level;
                    if (level == null)
                    {
                        var minZ = space.get_BoundingBox(null)?.Min.Z ?? 0;
                        level = FamilyGridBuilder.FindNearestLevel(doc, minZ);
                    }
                    if (level == null)
                    {
                        Window?.SetStatus("Nível do espaço não encontrado.");
                        continue;
                    }

                    int placed;
                    int skipped;
                    string skipReason;

                    // Deletion and placement share one transaction, so a failure in either rolls
                    // back both and leaves the space unchanged; the rethrow then ends the session
                    // through the general catch below.
                    using var tx = new Transaction(doc, "BrasaVo — Posicionar Tomadas");
                    tx.Start();
                    try
                    {
                        DeleteTomadasInSpace(doc, space, level);
                        placed = OutletPlacer.PlaceOutlets(
                            doc, symbol, space, level, alturaFeet, tipo,
                            out skipped, out skipReason);
                        tx.Commit();
                    }
                    catch
                    {
                        tx.RollBack();
                        throw;
                    }

                    // These totals run across every space in the session. The per-space skip
                    // reason is shown only when nothing was placed in this space.
                    totalPlaced += placed;
                    totalSkipped += skipped;

                    if (placed == 0 && !string.IsNullOrEmpty(skipReason))
                        Window?.SetStatus($"Nenhuma tomada neste espaço: {skipReason} Selecione o próximo espaço (ESC para encerrar).");
                    else
                        Window?.SetStatus($"{totalPlaced} tomada(s) nesta sessão" +
                            (totalSkipped > 0 ? $", {totalSkipped} ponto(s) ignorado(s)" : "") +
                            ". Selecione o próximo espaço (ESC para encerrar).");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // PickObject throws this when the user presses Escape, which is the normal way
                    // to leave the loop.
                    Window?.SetStatus(totalPlaced > 0
                        ? $"Encerrado. {totalPlaced} tomada(s) posicionada(s) nesta sessão."
                        : "Cancelado.");
                    break;
                }
                catch (Exception ex)
                {
                    Window?.SetStatus($"Erro: {ex.Message}");
                    break;
                }
            }
        }

        /// <summary>
        /// Candidates are electrical fixture instances on the given level whose bounding box meets
        /// the space's box. One is deleted only if it is not nested in another family, is not a
        /// switch, can be deleted, and its location point, or its box centre when it has no point,
        /// lies inside the space.
        /// </summary>
        private static void DeleteTomadasInSpace(Document doc, Space space, Level level)
        {
            var bb = space.get_BoundingBox(null);
            // A space with no bounding box gives no region to search, so nothing is deleted.
            if (bb == null) return;

            var bbFilter = new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max));

            var inSpace = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(bbFilter)
                .Cast<FamilyInstance>()
                .Where(fi => level == null || fi.LevelId == level.Id)
                .ToList();

            var toDelete = new List<ElementId>();
            foreach (var fi in inSpace)
            {
                if (fi.SuperComponent != null) continue;
                if (SwitchClassifier.IsSwitch(fi)) continue;
                if (!DocumentValidation.CanDeleteElement(doc, fi.Id)) continue;

                var pt = (fi.Location as LocationPoint)?.Point;
                if (pt == null)
                {
                    var tBb = fi.get_BoundingBox(null);
                    if (tBb != null) pt = (tBb.Min + tBb.Max) * 0.5;
                }
                if (pt == null) continue;
                if (!space.IsPointInSpace(pt)) continue;

                toDelete.Add(fi.Id);
            }

            // Ids are collected first and deleted afterwards. Ids no longer in the document are
            // skipped, and Revit argument or operation errors on one element are swallowed so the
            // rest are still deleted.
            foreach (var id in toDelete)
            {
                if (doc.GetElement(id) == null) continue;
                try { doc.Delete(id); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class PosicionarTomadasCommand : IExternalCommand
    {
        /// <summary>
        /// Holds the single open settings window, so running the command again brings that window
        /// forward instead of opening a second one; it is cleared when the window closes.
        /// </summary>
        private static PosicionarTomadasSettingsWindow _openWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Auth.AuthGate.Require(commandData.Application)) return Result.Cancelled;

            // If activating the stored window throws, the reference is dropped and a new window is
            // built below.
            if (_openWindow != null)
            {
                try
                {
                    _openWindow.Activate();
                    return Result.Succeeded;
                }
                catch { _openWindow = null; }
            }

            var uiApp = commandData.Application;
            var doc = uiApp.ActiveUIDocument.Document;

            var handler = new TomadaPlacementHandler();
            var exEvent = ExternalEvent.Create(handler);
            var win = new PosicionarTomadasSettingsWindow(doc, exEvent, handler);

            // The window can decide while it is being constructed not to appear, and then the
            // command is cancelled.
            if (win.AbortShow) return Result.Cancelled;

            handler.Window = win;

            // Making Revit's main window the owner keeps this modeless window tied to Revit. Show
            // returns at once, so later model changes must go through the external event.
            var helper = new System.Windows.Interop.WindowInteropHelper(win);
            helper.Owner = uiApp.MainWindowHandle;

            win.Closed += (s, e) => _openWindow = null;
            _openWindow = win;
            win.Show();
            return Result.Succeeded;
        }
    }
}
