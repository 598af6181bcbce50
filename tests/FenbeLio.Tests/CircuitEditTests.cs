using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using FenbeLio.Commands;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class CircuitEditTests
    {
        [Fact]
        public void Board_circuits_behind_the_gate_are_listed_renamed_highlighted_and_deleted()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            var doc = new Document();
            var plan = doc.Add(new ViewPlan { Name = "Térreo" });
            doc.ActiveView = plan;
            var qd = doc.Add(new FamilyInstance { Name = "QD-01", Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalEquipment) });
            ElectricalSystem Circuito(double va, params FamilyInstance[] pontos)
            {
                var c = ElectricalSystem.Create(doc, pontos.Select(p => p.Id).ToList(), ElectricalSystemType.PowerCircuit);
                c.SelectPanel(qd);
                c.AddParameter(BuiltInParameter.RBS_ELEC_VOLTAGE, 220.0);
                c.AddParameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD, va);
                c.LoadName = "TUG";
                return c;
            }
            FamilyInstance Tomada()
            {
                var t = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) });
                t.AddConnector(Domain.DomainElectrical, XYZ.Zero);
                return t;
            }
            var c1 = Circuito(1500.4, Tomada(), Tomada());
            var c2 = Circuito(600, Tomada());

            var linhas = EditarCircuitosHandler.ColetarCircuitosDoQuadro(doc, qd);
            Assert.Equal(new[] { "1", "2" }, linhas.Select(l => l.Numero));
            Assert.Equal(("TUG", "220 V", "1.500 VA", 2), (linhas[0].Nome, linhas[0].Tensao, linhas[0].Carga, linhas[0].QtdElementos));

            // Every window request goes through the handler's dispatcher.
            var handler = new EditarCircuitosHandler { Doc = doc, QuadroId = qd.Id };
            var processar = typeof(EditarCircuitosHandler).GetMethod("Processar", BindingFlags.NonPublic | BindingFlags.Instance);
            string Enviar(TipoRequisicaoCircuito tipo, ElementId id, string nome = null) =>
                (string)processar.Invoke(handler, new object[] { new UIDocument(doc), doc, qd, new RequisicaoCircuito { Tipo = tipo, CircuitoId = id, NovoNome = nome } });

            Assert.Equal("Circuito 1 renomeado.", Enviar(TipoRequisicaoCircuito.RenomearCircuito, c1.Id, "Cozinha"));
            Assert.Equal("Cozinha", c1.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME).AsString());

            // The first highlight frames the whole circuit; the same circuit again steps to its
            // first element.
            Assert.Equal("", Enviar(TipoRequisicaoCircuito.DestacarCircuito, c1.Id));
            // Its two outlets blue, the other circuit's outlet red.
            Assert.Equal(new[] { 30, 30, 220 }, plan.Overrides.Values.Select(o => (int)o.ProjectionLineColor.Red));
            Assert.Equal("Circuito 1 — elemento 1 de 2.", Enviar(TipoRequisicaoCircuito.DestacarCircuito, c1.Id));
            Enviar(TipoRequisicaoCircuito.LimparDestaque, null);
            Assert.All(plan.Overrides.Values, o => Assert.Null(o.ProjectionLineColor));

            Assert.Equal("Circuito 2 excluído.", Enviar(TipoRequisicaoCircuito.ExcluirCircuito, c2.Id));
            Assert.Null(doc.GetElement(c2.Id));
            Assert.Equal("Circuito não encontrado.", Enviar(TipoRequisicaoCircuito.ExcluirCircuito, c2.Id));
        }
    }
}
