/*
 * Sizes breakers and conductor sections for three circuits on one board, with the grouping count
 * taken from a wiring log stored for a level. DiagnosticsWriter.Gravar writes that log before
 * CircuitGroupingCalculator.CalculateFromWiring builds a map from circuit id to group size. The
 * map is passed to both DimensionarDisjuntorCircuito and DimensionarSecaoCircuito. These write the
 * circuit's rating and adopted section and add warnings to one shared list.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.Commands;
using FenbeLio.Core;
using FenbeLio.Revit.Services;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class PanelSizingTests
    {
        [Fact]
        public void Board_circuits_behind_the_gate_get_grouping_from_the_wiring_log_breakers_and_sections()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            var doc = new Document();
            var level = doc.Add(new Level { Name = "Térreo" });
            var qd = doc.Add(new FamilyInstance { Name = "QD-01", Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalEquipment) });
            using var tx = new Transaction(doc, "t");
            tx.Start();
            // Each circuit carries a design current, an F.C.T factor, and a rating and adopted
            // section of 0 that the sizing overwrites.
            ElectricalSystem Circuito(double amperes, double fct)
            {
                var ponto = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_ElectricalFixtures) });
                var c = ElectricalSystem.Create(doc, new[] { ponto.Id }, ElectricalSystemType.PowerCircuit);
                c.SelectPanel(qd);
                c.AddParameter(BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PARAM, amperes);
                c.AddParameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM, 0.0);
                c.AddParameter("F.C.T", fct);
                c.AddParameter("Seção do Condutor Adotado (mm²)", 0.0);
                return c;
            }
            // Circuits are numbered 1, 2, 3 in creation order, and the log refers to them by those
            // numbers.
            var circuitos = new List<ElectricalSystem> { Circuito(20, 1.0), Circuito(20, 0.8), Circuito(10, 1.0) };

            // The floor's wiring log has circuits 1 and 2 on one run, circuit 3 on another, beside
            // a circuit 1 of another board.
            doc.Title = System.Guid.NewGuid().ToString();
            // A log entry is a circuit number plus a board UniqueId.
            FiacaoLogCircuito Registro(string numero, string quadro) => new FiacaoLogCircuito { NumeroCircuito = numero, QuadroUid = quadro };
            // Circuit 2's entry has a null board id yet is still counted for qd. The QD-02 circuit
            // 1 in the second run is not counted.
            DiagnosticsWriter.Gravar(doc, level.Id, new FiacaoLogPavimento { Trechos = {
                new FiacaoLogTrecho { Circuitos = { Registro("1", qd.UniqueId), Registro("2", null) } },
                new FiacaoLogTrecho { Circuitos = { Registro("3", qd.UniqueId), Registro("1", "QD-02") } } } });
            var agrupados = CircuitGroupingCalculator.CalculateFromWiring(doc, qd, circuitos);
            // Circuits 1 and 2 share a run, so each gets 2. Circuit 3 is alone in its run once the
            // other board's entry is left out.
            Assert.Equal(new[] { 2, 2, 1 }, circuitos.Select(c => agrupados[c.Id]));

            var avisos = new List<string>();
            foreach (var c in circuitos)
            {
                // For each circuit the breaker is sized before the section, and both use the same
                // grouping map.
                DimensionarQuadroCommand.DimensionarDisjuntorCircuito(c, MetodoInstalacaoNBR.B1, agrupados, avisos);
                DimensionarQuadroCommand.DimensionarSecaoCircuito(doc, qd, c, MetodoInstalacaoNBR.B1, agrupados, avisos);
            }
            // B1, two circuits grouped (F.C.A 0.8): 20 A / 0.8 x 1.2 = 30 A gives 32 A and 4 mm²; with
            // F.C.T 0.8 too, 37.5 A gives 40 A and 6 mm²; alone, 10 A x 1.2 gives 16 A and 2.5 mm².
            Assert.Equal(new[] { (32.0, 4.0), (40.0, 6.0), (16.0, 2.5) }, circuitos.Select(c =>
                (c.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM).AsDouble(), c.LookupParameter("Seção do Condutor Adotado (mm²)").AsDouble())));
            // Every warning so far is about the missing pre-sized section parameter, which the
            // test circuits do not have.
            Assert.All(avisos, a => Assert.Contains("\"Seção do Condutor (Pré-dimensionado)\" ausente", a));

            // A circuit with no design current gets no breaker.
            var vazio = Circuito(0, 1.0);
            // A zero design current makes breaker sizing return false. It also adds a warning that
            // names the circuit by its number, here 4.
            Assert.False(DimensionarQuadroCommand.DimensionarDisjuntorCircuito(vazio, MetodoInstalacaoNBR.B1, agrupados, avisos));
            Assert.Equal("Circuito 4: corrente de projeto = 0; disjuntor não atribuído.", avisos.Last());
        }
    }
}
