using System.Linq;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using CircuitExport;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class DiagramTests
    {
        [Fact]
        public void Single_line_diagram_behind_the_gate_draws_one_branch_per_circuit_in_a_legend_copy()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            var doc = new Document();
            var annotation = Category.GetCategory(doc, BuiltInCategory.OST_GenericAnnotation);
            FamilySymbol Simbolo(string nome) =>
                doc.Add(new FamilySymbol { Name = nome, Family = doc.Add(new Family { Name = nome, FamilyCategory = annotation }) });
            var qdSimbolo = Simbolo("BrasaVo_Unifilar_QD");
            var circuitoSimbolo = Simbolo("BrasaVo_Unifilar_Circuito");
            doc.Add(new View { Name = "Legenda", ViewType = ViewType.Legend });
            var qd = doc.Add(new FamilyInstance { Name = "QD-01", Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalEquipment) });
            using var tx = new Transaction(doc, "t");
            tx.Start();
            foreach (int i in Enumerable.Range(0, 3))
            {
                var ponto = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) });
                ElectricalSystem.Create(doc, new[] { ponto.Id }, ElectricalSystemType.PowerCircuit).SelectPanel(qd);
            }

            var view = SingleLineDiagramViews.GetOrCreateDiagram(doc, qd, out bool semLegenda);
            Assert.False(semLegenda);
            DiagramBuilder.GenerateDiagram(doc, view, qd);
            Assert.Equal(1, doc.Elements.OfType<FamilyInstance>().Count(f => f.Symbol == qdSimbolo && f.OwnerViewId == view.Id));
            Assert.Equal(3, doc.Elements.OfType<FamilyInstance>().Count(f => f.Symbol == circuitoSimbolo && f.OwnerViewId == view.Id));

            // Without the diagram families loaded the builder stops with its message.
            doc.Delete(qdSimbolo.Id);
            var erro = Assert.Throws<System.InvalidOperationException>(() => DiagramBuilder.GenerateDiagram(doc, view, qd));
            Assert.StartsWith("Famílias de anotação não encontradas no projeto.", erro.Message);
        }
    }
}
