/*
 * Plain settable record pairing a TipoRequisicaoCaminho value with a Revit ElementId.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FenbeLio.Commands
{
    public enum TipoRequisicaoCaminho { DestacarCaminho, AdicionarRota, BloquearRota, RemoverRota, ConfirmarAlteracoes, LimparDestaque }

    public class RequisicaoCaminho
    {
        public TipoRequisicaoCaminho Tipo { get; set; }
        public ElementId CircuitoId { get; set; }
    }
}
