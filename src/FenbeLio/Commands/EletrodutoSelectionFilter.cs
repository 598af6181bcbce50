/*
 * Lets the circuit-path pick loops take conduits and cable trays only, never subelement references.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace FenbeLio.Commands
{
    internal class EletrodutoSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) => elem is MEPCurve;

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
