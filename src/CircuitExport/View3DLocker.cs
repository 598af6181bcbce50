/*
 * Checks whether a 3D view can take annotations and, with the user's consent, saves its
 * orientation and locks it. GetLockBlockReason rules out a missing, template or perspective view.
 * EnsureViewLocked then asks through a dialog and locks the view inside its own transaction, so it
 * must not be called while another transaction is open. A view that cannot save its orientation is
 * first renamed to a free "Vista" number. Each outcome is reported as a different PhaseKind value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CircuitExport
{
    public static class View3DLocker
    {
        /// <summary>
        /// Checks in order: null, template, then perspective. Returns a user-facing message for the
        /// first that applies, or null when locking may proceed.
        /// </summary>
        public static string GetLockBlockReason(View3D view)
        {
            if (view == null)
            {
                return "Nenhuma vista 3D ativa.";
            }
            if (view.IsTemplate)
            {
                return "Esta vista é um modelo de vista (template) e não recebe anotações.";
            }
            if (view.IsPerspective)
            {
                return "Vistas 3D em PERSPECTIVA não podem ser travadas e, por isso, não aceitam anotações.\n\nUse uma vista 3D ortográfica (a 3D padrão do Revit) e rode novamente.";
            }
            return null;
        }

        /// <summary>
        /// Returns Tertiary when the view is blocked or locking fails, Primary when it was already
        /// locked, Secondary when the user declines, and Alternate when it was locked here.
        /// </summary>
        public static PhaseKind EnsureViewLocked(Document document, View3D view)
        {
            if (GetLockBlockReason(view) != null)
            {
                return PhaseKind.Tertiary;
            }
            if (view.IsLocked)
            {
                return PhaseKind.Primary;
            }
            // When CanSaveOrientation is false, the view has to be renamed before it can be
            // locked, and the dialog tells the user that this will happen.
            bool needsRename = !view.CanSaveOrientation();
            TaskDialog dialog = new TaskDialog("Documentar Fiação");
            dialog.MainInstruction = "A vista 3D precisa estar travada.";
            dialog.MainContent = "O Revit só aceita anotações em vistas 3D com a orientação salva e travada (\"Salvar orientação e bloquear vista\").\n\nTravar a vista \"" + view.Name + "\" agora e continuar?\n\n" + (needsRename ? "Obs.: esta é a vista 3D padrão do Revit, que só pode ser travada depois de renomeada. Ela será renomeada automaticamente para \"Vista1\" (ou o próximo número livre).\n\n" : string.Empty) + "Para girar a câmera depois, basta destravar pela barra de controle da vista — as anotações desta documentação serão descartadas pelo Revit.";
            dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
            dialog.DefaultButton = TaskDialogResult.Yes;
            // Any answer other than Yes, including closing the dialog, returns Secondary without
            // changing the document.
            if (dialog.Show() != TaskDialogResult.Yes)
            {
                return PhaseKind.Secondary;
            }
            using (Transaction transaction = new Transaction(document, "Travar vista 3D"))
            {
                transaction.Start();
                try
                {
                    // A failed rename rolls back the whole transaction, so the view is left
                    // unchanged.
                    if (needsRename && !RenameToFreeName(document, view))
                    {
                        transaction.RollBack();
                        return PhaseKind.Tertiary;
                    }
                    view.SaveOrientationAndLock();
                    transaction.Commit();
                }
                catch (Exception)
                {
                    transaction.RollBack();
                    return PhaseKind.Tertiary;
                }
            }
            // Locking is checked again after the commit, so a commit that did not leave the view
            // locked is still reported as Tertiary.
            if (!view.IsLocked)
            {
                return PhaseKind.Tertiary;
            }
            return PhaseKind.Alternate;
        }

        private static bool RenameToFreeName(Document document, View3D view)
        {
            // Names of all views are collected case-insensitively, so an existing "vista1" also
            // rules out "Vista1". A null name is stored as an empty string.
            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.View)))
            {
                usedNames.Add(element.Name ?? string.Empty);
            }
            // Tries Vista1 through Vista500 and takes the first name not in the set. For example,
            // if "Vista1" and "Vista2" exist, the view becomes "Vista3". Returns false after 500
            // tries.
            for (int index = 1; index <= 500; index++)
            {
                string candidate = "Vista" + index;
                if (usedNames.Contains(candidate))
                {
                    continue;
                }
                // If Revit rejects the assignment, the loop moves on to the next number instead of
                // failing.
                try
                {
                    view.Name = candidate;
                    return true;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return false;
        }
    }
}
