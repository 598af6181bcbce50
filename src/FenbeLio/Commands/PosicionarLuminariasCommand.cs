/*
 * Opens one modeless fixture-placement settings window, owned by the Revit main window, and wires
 * it to a new handler and external event. A static field holds the open window, so running the
 * command again brings that window to the front instead of opening a second one. Closing the
 * window clears the field.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Interop;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Comando externo do Revit que abre a janela modeless de configuração de
    /// posicionamento de luminárias. A janela fica aberta; o usuário navega
    /// pra vista alvo (planta ou corte), configura, e seleciona pontos no
    /// modelo via PickPoint.
    ///
    /// Colocação real do elemento roda via ExternalEvent (LuminariaPlacementHandler)
    /// para respeitar o thread da API do Revit em janelas modeless.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class PosicionarLuminariasCommand : IExternalCommand
    {
        private static PosicionarLuminariasSettingsWindow? _openWindow;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Stops before any window is created when the gate refuses.
            if (!FenbeLio.Auth.AuthGate.Require(commandData.Application)) return Result.Cancelled;

            // Se já existe uma instância aberta, traz pra frente
            if (_openWindow != null)
            {
                // If Activate throws, the reference is dropped and a new window is built below.
                try
                {
                    _openWindow.Activate();
                    return Result.Succeeded;
                }
                catch
                {
                    _openWindow = null;
                }
            }

            var uiApp = commandData.Application;
            var doc = uiApp.ActiveUIDocument.Document;

            var handler = new LuminariaPlacementHandler();
            var externalEvent = ExternalEvent.Create(handler);

            var window = new PosicionarLuminariasSettingsWindow(doc, externalEvent, handler);
            // The window can refuse to show during construction; the command then cancels before
            // wiring anything.
            if (window.AbortShow) return Result.Cancelled;

            // Set before Show, so the handler can always reach the window once the event is
            // raised.
            handler.Window = window;

            // Parent the window to the Revit main window (taskbar icon, modeless over Revit).
            var interop = new WindowInteropHelper(window);
            interop.Owner = uiApp.MainWindowHandle;

            // Clears the single-instance slot so the next run opens a fresh window.
            window.Closed += (s, e) => _openWindow = null;

            _openWindow = window;
            window.Show();
            return Result.Succeeded;
        }
    }
}
