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
            ElectricalSystem Circuito(params FamilyInstance[] pontos)
            {
                var c = ElectricalSystem.Create(doc, pontos.Select(p => p.Id).ToList(), ElectricalSystemType.PowerCircuit);
                c.SelectPanel(qd);
                return c;
            }
            // Each outlet with its voltage and apparent load, which its circuit takes from it.
            FamilyInstance Tomada(double volts, double va, bool tensaoFixa = false)
            {
                var t = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) });
                t.AddConnector(Domain.DomainElectrical, XYZ.Zero);
                t.AddParameter(BuiltInParameter.RBS_ELEC_VOLTAGE, volts, tensaoFixa);
                t.AddParameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD, va);
                return t;
            }
            var c1 = Circuito(Tomada(220, 750.2), Tomada(220, 750.2));
            var c2 = Circuito(Tomada(220, 600));
            c1.LoadName = c2.LoadName = "TUG";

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

            // A new 127 V circuit is listed and renamed. The check that Adicionar runs with the
            // circuit's voltage and poles refuses a load fixed at 220 V and gives one whose voltage
            // can be written the circuit's 127 V. (The Adicionar and Remover requests name the WPF
            // window, so they can't be compiled to run here.)
            var c3 = Circuito(Tomada(127, 100));
            var linha3 = EditarCircuitosHandler.ColetarCircuitosDoQuadro(doc, qd)[2];
            Assert.Equal(("127 V", "100 VA"), (linha3.Tensao, linha3.Carga));
            Assert.Equal("Circuito 3 renomeado.", Enviar(TipoRequisicaoCircuito.RenomearCircuito, c3.Id, "Banho"));
            MethodInfo Auxiliar(string nome) => typeof(EditarCircuitosHandler).GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Static);
            string Preparar(FamilyInstance carga)
            {
                var args = new object[] { carga, Auxiliar("LerTensaoVolts").Invoke(null, new object[] { c3 }), Auxiliar("LerPolos").Invoke(null, new object[] { c3 }), null };
                return (bool)Auxiliar("PrepararTensaoPolos").Invoke(null, args) ? "" : (string)args[3];
            }
            Assert.StartsWith("tensão fixa em 220 V", Preparar(Tomada(220, 100, tensaoFixa: true)));
            var livre = Tomada(220, 100);
            Assert.Equal(("", 127.0), (Preparar(livre), livre.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE).AsDouble()));

            Assert.Equal("Circuito 2 excluído.", Enviar(TipoRequisicaoCircuito.ExcluirCircuito, c2.Id));
            Assert.Null(doc.GetElement(c2.Id));
            Assert.Equal("Circuito não encontrado.", Enviar(TipoRequisicaoCircuito.ExcluirCircuito, c2.Id));
        }
    }
}
