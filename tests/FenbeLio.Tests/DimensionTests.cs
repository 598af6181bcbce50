/*
 * Builds a walled 20 x 10 ft space with two outlets hosted on its south wall. It checks that
 * CriarCotasCommand finds the space from the selected points and that SpaceDimensioner dimensions
 * the outlets against each other and the walls. A second run in a 3D isometric view must be undone
 * by ExecutarEmTransacao, which leaves the first run's dimensions in place. That refused run must
 * also produce a summary that opens with the failure.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.Commands;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class DimensionTests
    {
        [Fact]
        public void Space_behind_the_gate_gets_its_outlets_dimensioned_and_a_grouped_summary()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            // 20 x 10 ft room closed by four walls, two outlets on the south wall at x = 5 and 12.
            var doc = new Document();
            var level = doc.Add(new Level { Name = "Térreo" });
            var plan = doc.Add(new ViewPlan { Name = "Térreo", GenLevel = level });
            doc.Add(new ViewFamilyType { Name = "3D", ViewFamily = ViewFamily.ThreeDimensional });
            var corners = new[] { XYZ.Zero, new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            var space = doc.Add(new Space { Name = "Sala", Area = 200, LevelId = level.Id, Category = Category.GetCategory(doc, BuiltInCategory.OST_MEPSpaces) });
            var loop = new List<BoundarySegment>();
            Wall south = null;
            // Corners go counter-clockwise, so Z × (b − a) points into the room. The first wall
            // runs from (0,0) to (20,0) and is the south one.
            for (int i = 0; i < 4; i++)
            {
                XYZ a = corners[i], b = corners[(i + 1) % 4];
                var wall = doc.Add(new Wall
                {
                    Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), Width = 0,
                    Location = new LocationCurve { Curve = Line.CreateBound(a, b) },
                    Orientation = XYZ.BasisZ.CrossProduct(b - a).Normalize()
                });
                // ??= assigns only while south is null, so it keeps the first wall.
                south ??= wall;
                loop.Add(new BoundarySegment(Line.CreateBound(a, b), wall.Id));
            }
            // One closed loop of four segments, each tied to the wall along it.
            space.Boundary.Add(loop);
            var tug = doc.Add(new FamilySymbol { Name = "TUG", Family = doc.Add(new Family { Name = "Tomada", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) }) });
            using (var setup = new Transaction(doc, "setup"))
            {
                setup.Start();
                // Outlets at x = 5 and x = 12, 1 ft up, each hosted by the south wall.
                foreach (double x in new[] { 5.0, 12.0 })
                    doc.Create.NewFamilyInstance(new XYZ(x, 0, 1), tug, south, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                setup.Commit();
            }
            // The points are the family instances the selection filter accepts as electrical
            // points.
            var pontos = doc.Elements.OfType<FamilyInstance>().Where(CotaSelectionFilter.EhPontoEletrico).Cast<Element>().ToList();

            // EspacoDosPontos must return this space for the two outlets.
            Assert.Same(space, CriarCotasCommand.EspacoDosPontos(doc, plan, pontos));
            var res = CriarCotasCommand.ExecutarEmTransacao(doc, () => SpaceDimensioner.CreateElementDimensions(doc, plan, space, pontos));
            // Every segment value of every dimension, rounded to 3 places. Expected: 12 − 5 = 7
            // between outlets, 5 − 0 = 5 to the west wall, and 20 − 12 = 8 to the east wall.
            var values = doc.Elements.OfType<Dimension>().SelectMany(d => d.Segments.Select(s => s.Value)).Select(v => (double?)System.Math.Round(v.Value, 3)).ToList();
            Assert.Equal((3, "Cotas posicionadas com sucesso."), (res.Count, CriarCotasCommand.MontarResumo(res)));
            // The two outlets 7 ft apart, and each end outlet to its nearest wall.
            Assert.Equal(new double?[] { 7, 5, 8 }, values);

            // The isometric view is created from the 3D ViewFamilyType added at the start.
            var iso = View3D.CreateIsometric(doc, doc.Elements.OfType<ViewFamilyType>().First().Id);
            var refused = CriarCotasCommand.ExecutarEmTransacao(doc, () => SpaceDimensioner.CreateElementDimensions(doc, iso, space, pontos));
            // Revit takes no dimension in a 3D view: the transaction is undone and the summary
            // leads with the failure before its warnings.
            Assert.Equal(0, refused.Count);
            // Still three dimensions: the refused run left none behind, and the first run's
            // dimensions remain.
            Assert.Equal(3, doc.Elements.OfType<Dimension>().Count());
            string resumo = CriarCotasCommand.MontarResumo(refused);
            Assert.StartsWith("Nenhuma cota pôde ser criada neste ambiente.", resumo);
            // After the failure header, the summary lists a bulleted warning about the chained
            // dimension.
            Assert.Contains("\n• Cota encadeada:", resumo);
        }
    }
}
