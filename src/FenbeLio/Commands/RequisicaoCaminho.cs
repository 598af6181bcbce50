/*
 * Plain settable record pairing a TipoRequisicaoCaminho value with a Revit ElementId.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FenbeLio.Commands
{
    public class RequisicaoCaminho
    {
        public TipoRequisicaoCaminho Tipo { get; set; }
        public ElementId CircuitoId { get; set; }
    }
}
