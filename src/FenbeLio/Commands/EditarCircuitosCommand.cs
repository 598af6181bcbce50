/*
 * Lets the user pick a distribution board, then opens a modeless window for editing its circuits.
 * It checks the login gate and reuses a window already open. It has the user choose from the
 * project's boards and, if the board has no distribution system, asks for one and sets it in its
 * own transaction. It then builds the handler, its ExternalEvent and the window, which refer to
 * each other. Model edits from the window must go through that event, because a modeless window
 * runs outside the command's API context.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.Auth;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Manual mode is required because the command starts its own Transaction when it sets the
    /// distribution system.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EditarCircuitosCommand : IExternalCommand
    {
        /// <summary>
        /// Static, so it survives between runs of the command and keeps a single editing window. It
        /// is cleared when that window closes.
        /// </summary>
        private static EditarCircuitosWindow? _openWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AuthGate.Require(commandData.Application))
                return Result.Cancelled;

            // If restoring or activating the old window throws, the reference is dropped and a new
            // window is built below.
            if (_openWindow != null)
            {
                try
                {
                    _openWindow.WindowState = WindowState.Normal;
                    _openWindow.Activate();
                    return Result.Succeeded;
                }
                catch
                {
                    _openWindow = null;
                }
            }

            var app  = commandData.Application;
            var uidoc = app.ActiveUIDocument;
            var doc   = uidoc.Document;

            // ── Seletor de Quadro ─────────────────────────────────────────────
            var quadros = FamilyInstanceQuery.CollectIncluded(doc);
            // With no boards to choose from, the command stops before showing any window.
            if (quadros.Count == 0)
            {
                TaskDialog.Show("Editar Circuitos", "Nenhum Quadro de Distribuição (Electrical Equipment) encontrado no projeto.");
                return Result.Cancelled;
            }

            var selWin = new UnifilarQuadroSelectionWindow(quadros, "Editar Circuitos")
            {
                QuadroSelecionadoCallback = id =>
                {
                    var selQd = doc.GetElement(id);
                    FamilyHighlighter.HighlightFamilyInstance(uidoc, selQd);
                }
            };
            bool ok = selWin.ShowDialog() == true;
            // The highlight is cleared whether the dialog was accepted or cancelled.
            FamilyHighlighter.ClearHighlight(uidoc);

            if (!ok)
                return Result.Cancelled;

            // The cast gives null if the chosen id no longer resolves to a family instance.
            var quadro = doc.GetElement(selWin.SelectedQuadroId) as FamilyInstance;
            if (quadro == null) return Result.Cancelled;

            FamilyHighlighter.ZoomToElement(uidoc, quadro);

            // Verifica se o parâmetro existe na família do quadro
            var paramDist = quadro.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM);
            // A null parameter means the board's family lacks it, so no distribution system can be
            // set and no circuits added.
            if (paramDist == null)
            {
                TaskDialog.Show("Editar Circuitos",
                    $"A família do quadro \"{quadro.Name}\" não possui o parâmetro Sistema de Distribuição " +
                    $"e não pode receber circuitos.");
                return Result.Cancelled;
            }

            // Garante que o quadro tenha um Sistema de Distribuição definido
            if (paramDist.AsElementId() == ElementId.InvalidElementId)
            {
                // Lista os sistemas de distribuição disponíveis no projeto
                var sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(DistributionSysType))
                    .Cast<DistributionSysType>()
                    .OrderBy(d => d.Name)
                    .ToList();

                // The list is sorted by name for the dialog, and an empty list means there is
                // nothing to assign.
                if (sistemas.Count == 0)
                {
                    TaskDialog.Show("Editar Circuitos",
                        "O projeto não possui nenhum Sistema de Distribuição configurado.\n" +
                        "Configure em: Gerenciar → Configurações MEP → Configurações Elétricas → Sistemas de Distribuição.");
                    return Result.Cancelled;
                }

                // Janela simples para o projetista escolher o Sistema de Distribuição
                var selectWin = new SelecionarDistribuicaoDialog(quadro.Name, sistemas);
                if (selectWin.ShowDialog() != true)
                    return Result.Cancelled;

                // Define o parâmetro no quadro dentro de uma transação curta
                using (var t = new Transaction(doc, "BrasaVo — Definir Sistema de Distribuição"))
                {
                    // The value is committed before the editing window opens, so the window sees
                    // the board with a system set. On failure, the rollback leaves the board
                    // unchanged and the command cancels.
                    t.Start();
                    try
                    {
                        paramDist.Set(selectWin.SelectedId);
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        t.RollBack();
                        TaskDialog.Show("Editar Circuitos",
                            $"Não foi possível definir o Sistema de Distribuição no quadro.\n{ex.Message}");
                        return Result.Cancelled;
                    }
                }
            }

            // The handler keeps the document and board id for the edits that the event will run
            // later.
            var handler = new EditarCircuitosHandler { Doc = doc, QuadroId = quadro.Id };
            var extEvent = ExternalEvent.Create(handler);
            var win = new EditarCircuitosWindow(doc, quadro, extEvent, handler);
            // The back reference is set after construction because the window's constructor
            // already needs the handler.
            handler.Window = win;

            var interopHelper = new System.Windows.Interop.WindowInteropHelper(win);
            // Owning the window by Revit's main window keeps it above Revit and minimizes it along
            // with Revit.
            interopHelper.Owner = app.MainWindowHandle;

            // Subscribed before Show so that closing the window frees the slot for the next run.
            win.Closed += (s, e) => _openWindow = null;
            _openWindow = win;
            // Show returns at once, so the command reports success while the window stays open.
            win.Show();

            return Result.Succeeded;
        }
    }
}
