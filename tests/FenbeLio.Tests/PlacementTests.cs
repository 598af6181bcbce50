using System.Linq;
using System.Reflection;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class PlacementTests
    {
        private static Wall AddWall(Document doc, XYZ a, XYZ b, XYZ inward) => doc.Add(new Wall
        {
            Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls),
            Location = new LocationCurve { Curve = Line.CreateBound(a, b) },
            Orientation = inward
        });

        [Fact]
        public void Outlets_behind_the_gate_spread_along_the_walls_around_the_door()
        {
            // The command's first step; its window needs WPF, so the run goes on to what the
            // window's event handler calls.
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            // 20 x 10 ft room: walls on the south and east sides, room separation lines elsewhere,
            // and a 3 ft door on the south wall centred at x = 7.5.
            var doc = new Document();
            var level = doc.Add(new Level { Name = "Térreo" });
            var south = AddWall(doc, XYZ.Zero, new XYZ(20, 0, 0), XYZ.BasisY);
            var east = AddWall(doc, new XYZ(20, 0, 0), new XYZ(20, 10, 0), -XYZ.BasisX);
            var corners = new[] { XYZ.Zero, new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            var space = doc.Add(new Space { Area = 200, LevelId = level.Id });
            space.Boundary.Add(Enumerable.Range(0, 4).Select(i => new BoundarySegment(
                Line.CreateBound(corners[i], corners[(i + 1) % 4]),
                i == 0 ? south.Id : i == 1 ? east.Id : ElementId.InvalidElementId)).ToList());
            doc.Add(new FamilyInstance
            {
                Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(6, -0.25, 0), Max = new XYZ(9, 0.25, 7) }
            });
            var symbol = doc.Add(new FamilySymbol
            {
                Name = "TUG", Family = doc.Add(new Family { Name = "Tomada", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) })
            });
            symbol.InstanceParameters.AddParameter("Potência Aparente (VA)", 0);
            symbol.InstanceParameters.AddParameter("Tomada 20A", 0);
            (int, int) Valores(FamilyInstance f) => (f.LookupParameter("Potência Aparente (VA)").AsInteger(), f.LookupParameter("Tomada 20A").AsInteger());

            using var tx = new Transaction(doc, "t");
            tx.Start();
            // A 60 ft (18.3 m) perimeter gives 4 outlets, one per 5 m; the first, aimed at the
            // door, steps past the door's footprint to x = 10.125.
            int placed = OutletPlacer.PlaceOutlets(doc, symbol, space, level, 1.0, DrawingMode.Primary, out int skipped, out string status);
            Assert.Equal((4, 0, null), (placed, skipped, status));
            var points = doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol == symbol)
                .Select(f => ((LocationPoint)f.Location).Point).Select(p => (p.X, p.Y)).ToList();
            Assert.Equal(new[] { (10.125, 0.0), (20.0, 2.5), (20.0, 10.0), (0.0, 0.0) }, points.Select(p => (System.Math.Round(p.X, 3), System.Math.Round(p.Y, 3))));
            Assert.True(doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol == symbol).All(f => f.Host is Wall));
            // Each general outlet carries its 100 VA and no 20 A flag.
            Assert.All(doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol == symbol), f => Assert.Equal((100, 0), Valores(f)));

            // A bathroom gets one 600 VA outlet with the 20 A flag; a space with no boundary
            // gives the placer's message.
            Assert.Equal(1, OutletPlacer.PlaceOutlets(doc, symbol, space, level, 1.0, DrawingMode.Secondary, out _, out _));
            Assert.Equal((600, 1), Valores(doc.Elements.OfType<FamilyInstance>().Last(f => f.Symbol == symbol)));
            Assert.Equal(0, OutletPlacer.PlaceOutlets(doc, symbol, doc.Add(new Space()), level, 1.0, DrawingMode.Primary, out _, out status));
            Assert.StartsWith("Espaço sem contorno fechado", status);
        }
    
        [Fact]
        public void Fixtures_behind_the_gate_form_the_grid_and_one_switch_goes_beside_the_door()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            var doc = new Document();
            var level = doc.Add(new Level { Name = "Térreo" });
            var south = AddWall(doc, XYZ.Zero, new XYZ(30, 0, 0), XYZ.BasisY);
            doc.Add(new FamilyInstance
            {
                Category = Category.GetCategory(doc, BuiltInCategory.OST_Doors), Host = south,
                Location = new LocationPoint { Point = new XYZ(7.5, 0, 0) },
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(6, -0.25, 0), Max = new XYZ(9, 0.25, 7) }
            });
            FamilySymbol Symbol(BuiltInCategory category, string family) => doc.Add(new FamilySymbol
            {
                Name = family, Family = doc.Add(new Family { Name = family, FamilyCategory = Category.GetCategory(doc, category) })
            });

            var plafon = Symbol(BuiltInCategory.OST_LightingFixtures, "Plafon");
            var interruptor = Symbol(BuiltInCategory.OST_LightingDevices, FenbeLio.Commands.LuminariaPlacementHandler.SwitchFamiliaPadrao);
            foreach (var s in new[] { plafon, interruptor }) s.InstanceParameters.AddParameter((BuiltInParameter)(-1140110), "");
            plafon.InstanceParameters.AddParameter("Potência Aparente (VA)", 0);

            using var tx = new Transaction(doc, "t");
            tx.Start();
            // 2 rows by 3 columns over 30 x 20 ft: the middles of equal slices, each fixture with
            // its share of the 820 VA that 55.7 m² takes.
            var grid = CircuitExport.FamilyGridBuilder.PlaceFamilyInstances(doc, plafon, 0, 0, 30, 20, level, 9.0, 2, 3, true, 55.7);
            Assert.Equal(new[] { (5.0, 5.0), (15.0, 5.0), (25.0, 5.0), (5.0, 15.0), (15.0, 15.0), (25.0, 15.0) },
                grid.Select(f => ((LocationPoint)f.Location).Point).Select(p => (System.Math.Round(p.X, 3), System.Math.Round(p.Y, 3))));
            Assert.All(grid, f => Assert.Equal(136, f.LookupParameter("Potência Aparente (VA)").AsInteger()));
            Assert.Empty(CircuitExport.FamilyGridBuilder.PlaceFamilyInstances(doc, plafon, 0, 0, 30, 20, level, 9.0, 0, 3, true, 55.7));
            // A circuit number goes to the circuit number, not the poles, with its digits read.
            grid[0].AddParameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER, 0);
            grid[0].AddParameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, 2);
            ParameterWriter.SetCircuitNumber(grid[0], "A12");
            Assert.Equal((12, 2), (grid[0].get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER).AsInteger(), grid[0].get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES).AsInteger()));

            var switches = CircuitExport.SwitchPlanner.PlaceSwitches(doc, interruptor, null, 0, 0, 30, 20, level, 1, out string warning);
            var at = ((LocationPoint)Assert.Single(switches).Location).Point;
            // One switch: on the wall beside the door, 0.55 m from the door's middle.
            Assert.Equal((9.304, 0.0, null), (System.Math.Round(at.X, 3), at.Y, warning));

            // Two regions, each stamped by the handler: its fixtures and its new switch share the
            // next free letter, which KeyLabels then counts as used. No switch family is
            // configured, so the default one is used.
            ElementFamilyStore.Save(new ElementFamilyConfig());
            var handler = new FenbeLio.Commands.LuminariaPlacementHandler();
            var stamp = typeof(FenbeLio.Commands.LuminariaPlacementHandler).GetMethod("PlaceSwitchesAndStamp", BindingFlags.NonPublic | BindingFlags.Instance);
            string[] Letras(double minX)
            {
                var lums = CircuitExport.FamilyGridBuilder.PlaceFamilyInstances(doc, plafon, minX, 0, minX + 30, 20, level, 9.0, 1, 2, true, 55.7);
                var args = new object[] { doc, null, minX, 0.0, minX + 30, 20.0, level, 1, lums, System.Activator.CreateInstance(stamp.GetParameters()[9].ParameterType.GetElementType()) };
                stamp.Invoke(handler, args);
                var sw = doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol == interruptor && ((LocationPoint)f.Location).Point.X >= minX && ((LocationPoint)f.Location).Point.X <= minX + 30);
                return lums.Concat(sw).Select(f => f.get_Parameter((BuiltInParameter)(-1140110)).AsString()).Distinct().ToArray();
            }
            Assert.Equal(new[] { "a" }, Letras(40));
            Assert.Equal(new[] { "b" }, Letras(80));
            Assert.Equal("c", KeyLabels.NextAvailableKey(doc));

            // With only another maker's switch family loaded, its one-key type is placed, and
            // picking a region again replaces that switch instead of adding a second one.
            doc.Delete(interruptor.Id);
            var conjunto = doc.Add(new Family { Name = "Interruptor Conjunto 4x2", FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_LightingDevices) });
            doc.Add(new FamilySymbol { Name = "2 teclas simples", Family = conjunto });
            var terceiros = doc.Add(new FamilySymbol { Name = "Simples", Family = conjunto });
            terceiros.InstanceParameters.AddParameter((BuiltInParameter)(-1140110), "");
            Letras(120);
            Letras(120);
            Assert.Single(doc.Elements.OfType<FamilyInstance>(), f => f.Symbol == terceiros);
        }
    }
}
