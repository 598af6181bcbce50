/*
 * Checks single-line and multi-line diagram generation against annotation and detail families
 * whose names the builders look for. A legend view is supplied, and each circuit on a board is
 * drawn as a symbol owned by the diagram view. The test also checks three more things: a DR rating
 * set in one run is not kept in the next, a missing family makes the builder throw, and
 * PanelAnnotator sizes DR symbols from summed phase currents.
 */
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
            // Makes an annotation symbol whose family has the same name. Deleting one of these
            // later makes the builder throw, so these names are what it looks for.
            FamilySymbol Simbolo(string nome) =>
                doc.Add(new FamilySymbol { Name = nome, Family = doc.Add(new Family { Name = nome, FamilyCategory = annotation }) });
            var qdSimbolo = Simbolo("BrasaVo_Unifilar_QD");
            var circuitoSimbolo = Simbolo("BrasaVo_Unifilar_Circuito");
            // With a legend view present, GetOrCreateDiagram reports semLegenda as false.
            doc.Add(new View { Name = "Legenda", ViewType = ViewType.Legend });
            var qd = doc.Add(new FamilyInstance { Name = "QD-01", Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalEquipment) });
            using var tx = new Transaction(doc, "t");
            tx.Start();
            // Three circuits on qd, each with one fixture and a DR_Corrente parameter at 0, so the
            // diagram should hold three circuit symbols.
            var circuitos = Enumerable.Range(0, 3).Select(i =>
            {
                var ponto = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) });
                var circuito = ElectricalSystem.Create(doc, new[] { ponto.Id }, ElectricalSystemType.PowerCircuit);
                circuito.SelectPanel(qd);
                circuito.AddParameter("DR_Corrente", 0.0);
                return circuito;
            }).ToList();
            // The circuit symbol needs DR_Corrente too, because the drawn instances are read for
            // it below.
            circuitoSimbolo.InstanceParameters.AddParameter("DR_Corrente", 0.0);

            var view = SingleLineDiagramViews.GetOrCreateDiagram(doc, qd, out bool semLegenda);
            Assert.False(semLegenda);
            DiagramBuilder.GenerateDiagram(doc, view, qd);
            // Instances are counted by owner view, so only this diagram's symbols count: one for
            // the board and one per circuit.
            Assert.Equal(1, doc.Elements.OfType<FamilyInstance>().Count(f => f.Symbol == qdSimbolo && f.OwnerViewId == view.Id));
            Assert.Equal(3, doc.Elements.OfType<FamilyInstance>().Count(f => f.Symbol == circuitoSimbolo && f.OwnerViewId == view.Id));

            // A circuit given a DR in one run and none in the next shows no DR rating.
            DiagramBuilder.GenerateDiagram(doc, view, qd, new System.Collections.Generic.HashSet<ElementId> { circuitos[0].Id });
            // Passing circuit 0 in the DR set writes 6.0 to that circuit's own DR_Corrente.
            Assert.Equal(6.0, circuitos[0].LookupParameter("DR_Corrente").AsDouble());
            DiagramBuilder.GenerateDiagram(doc, view, qd);
            // Earlier runs' instances stay in the document, so TakeLast(3) picks the symbols of
            // the latest run. None of them shows a DR value.
            Assert.All(doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol == circuitoSimbolo && f.OwnerViewId == view.Id).TakeLast(3),
                f => Assert.Equal(0.0, f.LookupParameter("DR_Corrente").AsDouble()));

            // Without the diagram families loaded the builder stops with its message.
            doc.Delete(qdSimbolo.Id);
            // With the board symbol deleted, GenerateDiagram throws InvalidOperationException with
            // the missing-families message.
            var erro = Assert.Throws<System.InvalidOperationException>(() => DiagramBuilder.GenerateDiagram(doc, view, qd));
            Assert.StartsWith("Famílias de anotação não encontradas no projeto.", erro.Message);

            // Multi-line diagram of a board with C1 (20 A on A), C2 (25 A on A and B) with its own
            // DR and C3 (5 A on A) grouped with C1: each DR is sized from the summed phase
            // currents, not from the loads in VA.
            var detalhe = Category.GetCategory(doc, BuiltInCategory.OST_DetailComponents);
            // Five detail-component symbols named by role, with family names BrasaVo_Multifilar_
            // plus that role. Each has DR_Corrente so every drawn instance can be read.
            var multifilar = new[] { "Quadro", "Monofasico", "Bifasico", "Trifasico", "DR" }.Select(n =>
                doc.Add(new FamilySymbol { Name = n, Category = detalhe, Family = doc.Add(new Family { Name = "BrasaVo_Multifilar_" + n, FamilyCategory = detalhe }) })).ToList();
            multifilar.ForEach(m => m.InstanceParameters.AddParameter("DR_Corrente", 0.0));
            var qd2 = doc.Add(new FamilyInstance { Name = "QD-02", Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalEquipment) });
            // Creates a circuit on qd2 with the load in VA on phase A and one pole per current.
            // The current for pole f goes to the enum value f steps past
            // RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM, so poles are taken as phases A, B, C in that
            // order.
            ElectricalSystem Circuito(double va, params double[] amperes)
            {
                var c = ElectricalSystem.Create(doc, new[] { doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) }).Id }, ElectricalSystemType.PowerCircuit);
                c.PolesNumber = amperes.Length;
                c.SelectPanel(qd2);
                c.AddParameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA, va);
                for (int f = 0; f < amperes.Length; f++) c.AddParameter(BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM + f, amperes[f]);
                return c;
            }
            // C1 is 2540 VA and 20 A; C2 is 3175 VA and 25 A on two poles; C3 is 635 VA and 5 A.
            var c1 = Circuito(2540, 20);
            var c2 = Circuito(3175, 25, 25);
            var c3 = Circuito(635, 5);
            var vistaMultifilar = doc.Add(new View { Name = "Multifilar", ViewType = ViewType.Legend });
            // c2 gets its own DR, and c1 with c3 share one. The group's phase A is 20 A + 5 A = 25
            // A, and C2 carries 25 A per phase, so every DR value drawn is 25.
            PanelAnnotator.CreateSupplyPanelAnnotation(doc, vistaMultifilar, qd2, new System.Collections.Generic.HashSet<ElementId> { c2.Id },
                new System.Collections.Generic.List<System.Collections.Generic.List<ElementId>> { new() { c1.Id, c3.Id } });
            // C2's symbol, the group's DR symbol, then C1's and C3's symbols; the board's carries none.
            Assert.Equal(new[] { 25.0, 25.0, 25.0, 25.0 }, doc.Elements.OfType<FamilyInstance>()
                .Where(f => f.OwnerViewId == vistaMultifilar.Id && f.LookupParameter("DR_Corrente").AsDouble() > 0).Select(f => f.LookupParameter("DR_Corrente").AsDouble()));
        }
    }
}
