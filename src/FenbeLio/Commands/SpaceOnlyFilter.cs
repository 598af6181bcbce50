/*
 * Lets the pick loops of the placement commands take MEP spaces only, never subelement references.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using CircuitExport;

namespace FenbeLio.Commands
{
    internal class SpaceOnlyFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
            => elem.Category != null
               && CategoryIds.GetIdValue(elem.Category.Id) == (long)BuiltInCategory.OST_MEPSpaces;

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
