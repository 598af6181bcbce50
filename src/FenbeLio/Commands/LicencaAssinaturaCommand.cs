/*
 * Opens the subscription licence window as a modal dialog owned by Revit's main window, after the
 * login check. This command passes through AuthGate.RequireAuthOnly, not Require.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Auth;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.ReadOnly)]
    public class LicencaAssinaturaCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // Software travado até login
            if (!AuthGate.RequireAuthOnly(commandData.Application))
                return Result.Cancelled;

            var win = new LicencaAssinaturaWindow();
            // If setting the owner fails, the dialog is still shown, just without an owner.
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(win);
                helper.Owner = commandData.Application.MainWindowHandle;
            }
            catch { }
            win.ShowDialog();

            return Result.Succeeded;
        }
    }
}
