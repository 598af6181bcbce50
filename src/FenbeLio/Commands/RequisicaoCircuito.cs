/*
 * A request that the Editar Circuitos window queues for EditarCircuitosHandler: its kind, the
 * circuit it acts on, and the new name, voltage and pole count that some kinds carry.
 */
using Autodesk.Revit.DB;

namespace FenbeLio.Commands
{
    public enum TipoRequisicaoCircuito
    {
        CriarCircuito, AdicionarElementos, RemoverElementos, ExcluirCircuito,
        DestacarCircuito, LimparDestaque, RenomearCircuito
    }

    public class RequisicaoCircuito
    {
        public TipoRequisicaoCircuito Tipo { get; set; }
        public ElementId CircuitoId { get; set; }
        public string NovoNome { get; set; }
        public double TensaoVolts { get; set; }
        public int Polos { get; set; }
    }

    /// <summary>
    /// One row of the window's circuit list, as EditarCircuitosHandler.ColetarCircuitosDoQuadro
    /// builds it.
    /// </summary>
    public class LinhaCircuito
    {
        public ElementId SistemaId { get; set; }
        public string Numero { get; set; }
        public string Nome { get; set; }
        public string Tensao { get; set; }
        public string Fiacao { get; set; }
        public string Carga { get; set; }
        public int QtdElementos { get; set; }
    }
}
