/*
 * Exercises the conduit and cable tray helpers directly, each test first confirming that the gate
 * refuses, since the collection's server refuses every session. The first test groups conduits by
 * their connector joins, sums a conduit's cable cross-section from its wire-count parameters and
 * looks up the smallest conduit size for that area. The second routes a conduit run between two
 * box connectors, then repeats it with the boxes already joined and with no conduit type. It also
 * splits two cable trays of different widths and checks the width on each splice type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.Commands;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class ConduitTests
    {
        [Fact]
        public void Conduit_runs_behind_the_gate_group_by_connection_and_size_by_their_cable_area()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            var doc = new Document();
            var level = doc.Add(new Level { Name = "Térreo" });
            var type = doc.Add(new ConduitType { Name = "Eletroduto flexível" });
            // Conduit.Create is called inside this open transaction, which stays open to the end
            // of the test.
            using var tx = new Transaction(doc, "t");
            tx.Start();
            Conduit Tubo(double x0, double y0, double x1, double y1) =>
                Conduit.Create(doc, type.Id, new XYZ(x0, y0, 0), new XYZ(x1, y1, 0), level.Id);
            var a = Tubo(0, 0, 10, 0);
            var b = Tubo(10, 0, 20, 0);
            var c = Tubo(0, 5, 10, 5);
            // Picks the end whose origin has the given X, e.g. a's end and b's start both at x =
            // 10, which are then joined.
            Connector At(Conduit conduit, double x) => conduit.ConnectorManager.Connectors.Cast<Connector>().First(k => k.Origin.X == x);
            At(a, 10).ConnectTo(At(b, 10));

            // The joined a and b form one run of 2, and c, lying apart at y = 5, forms a run of 1.
            // The counts are sorted because the order of the groups is not asserted.
            var runs = CircuitCollector.GroupConnectedCurves(new List<Conduit> { a, b, c });
            Assert.Equal(new[] { 2, 1 }, runs.Select(r => r.Count).OrderByDescending(n => n));

            // Two 2.5 mm² phases, a neutral and a ground (4 x 10.7) and two 4 mm² phases written
            // as a real count (2 x 13.8): 70.4 mm².
            a.AddParameter("2,5mm²_Fase A", 2);
            a.AddParameter("2,5mm²_Neutro", 1);
            a.AddParameter("2,5mm²_Terra", 1);
            a.AddParameter("4,0mm²_Fase A", 2.0);
            // The helper is private and static, so it is reached by reflection. If it is renamed,
            // GetMethod returns null and the Invoke call below throws.
            var somar = typeof(DimensionarEletrodutosCommand).GetMethod("SomarAreaCabosNoTrecho", BindingFlags.NonPublic | BindingFlags.Static);
            double area = (double)somar.Invoke(null, new object[] { a });
            // The comparison is to 6 decimal places, because the area is a floating-point sum.
            Assert.Equal(70.4, area, 6);

            // 25 mm minimum by default, 16 mm when smaller sizes are allowed, none past the table.
            Assert.Equal(25, CableTable.FindSmallestRating(area, 25));
            // With 16 mm allowed, 70.4 mm² fits a 20 mm conduit. The default 25 mm minimum lifts
            // the same area to 25.
            Assert.Equal(20, CableTable.FindSmallestRating(area, 16));
            // An area larger than any size in the table gives null rather than the largest size.
            Assert.Null(CableTable.FindSmallestRating(2000, 16));
        }
    
        [Fact]
        public void Pair_behind_the_gate_gets_a_conduit_path_over_the_ceiling_joined_to_both_boxes()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            var doc = new Document();
            var level = doc.Add(new Level { Name = "Térreo" });
            var type = doc.Add(new ConduitType { Name = "Eletroduto" });
            Connector Caixa(XYZ em)
            {
                // Each box is a fixture with a point location and one conduit connector at that
                // point, facing up along +Z.
                var fi = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures), Location = new LocationPoint { Point = em } });
                return fi.AddConnector(Domain.DomainCableTrayConduit, em, XYZ.BasisZ);
            }
            var a = Caixa(new XYZ(0, 0, 1));
            // The boxes are 10 ft apart in X and 6 ft in Y at the same height, so the route needs
            // a rise, a crossing and a drop.
            var b = Caixa(new XYZ(10, 6, 1));
            using var tx = new Transaction(doc, "t");
            tx.Start();

            // Up to the ceiling at 9 ft, straight across (free routing) and down: three conduits, two
            // elbows.
            var rota = OrthogonalRouter.RouteWithClearance(a.Origin, b.Origin, 9, SheetKind.Primary, null, 0);
            // The 25 mm diameter is converted to feet, the internal length unit of the Revit API.
            var resultado = ConduitRouting.RouteConduits(doc, rota, level.Id, a, b, type.Id, CableTable.MillimetersToFeet(25));
            Assert.True(resultado.Success() && resultado.SegmentsConnected() && resultado.StartConnected() && resultado.EndConnected());
            Assert.Equal(3, resultado.CreatedElementIds().Count);
            Assert.True(a.IsConnected && b.IsConnected);
            // The two elbows are found by the conduit fitting category among the document's family
            // instances.
            Assert.Equal(2, doc.Elements.OfType<FamilyInstance>().Count(f => f.Category.Id == new ElementId(BuiltInCategory.OST_ConduitFitting)));

            // Boxes already taken: the run is built but joins neither end.
            var ocupadas = ConduitRouting.RouteConduits(doc, rota, level.Id, a, b, type.Id, CableTable.MillimetersToFeet(25));
            Assert.Equal((true, false, false), (ocupadas.Success(), ocupadas.StartConnected(), ocupadas.EndConnected()));

            // No conduit type: nothing is built.
            var semTipo = ConduitRouting.RouteConduits(doc, rota, level.Id, a, b, ElementId.InvalidElementId, 0.1);
            Assert.Equal((false, "Nenhum conduíte encontrado."), (semTipo.Success(), semTipo.ErrorMessage()));

            // Splices on trays of two widths, their family holding the width on the type: the
            // second gets a copy of the type and the first keeps its width.
            doc.Add(new FamilySymbol { Name = CableTraySplitter.RightSpliceLabel, FamilyName = CableTraySplitter.JointFamilyName }).AddParameter("Largura", 1.0);
            var calhaTipo = doc.Add(new CableTrayType());
            FamilySymbol Emenda(double y, double largura)
            {
                var calha = CableTray.Create(doc, calhaTipo.Id, new XYZ(0, y, 9), new XYZ(10, y, 9), level.Id);
                calha.Width = largura;
                CableTraySplitter.SplitTray(doc, calha, XYZ.BasisX, new XYZ(5, y, 9), new XYZ(5, y, 9), level.Id);
                // Returns the symbol of the last splice placed, which is the one from the split
                // just made.
                return doc.Elements.OfType<FamilyInstance>().Last(f => f.Symbol?.FamilyName == CableTraySplitter.JointFamilyName).Symbol;
            }
            var (estreita, larga) = (Emenda(20, 1.0), Emenda(30, 2.0));
            // The narrow splice still reads 1.0 after the wide one is placed, so the 2.0 width
            // went onto a separate type.
            Assert.Equal((1.0, 2.0), (estreita.LookupParameter("Largura").AsDouble(), larga.LookupParameter("Largura").AsDouble()));
        }
    }
}
