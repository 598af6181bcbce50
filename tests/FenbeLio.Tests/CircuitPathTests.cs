using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.Commands;
using Xunit;

namespace FenbeLio.Tests
{
    [Collection("auth")]
    public class CircuitPathTests
    {
        // The board feeds outlet 1 straight (R1) or through box 2 (R2 then R3); R4 is loose.
        private readonly Document doc = new Document { Title = System.Guid.NewGuid().ToString() };
        private readonly Level level;
        private readonly FamilyInstance qd;
        private readonly ElectricalSystem circuito1, circuito2;
        private readonly Conduit r1, r2, r3, r4;
        private readonly UIDocument uidoc;
        private CaminhoCircuitoHandler handler;

        public CircuitPathTests()
        {
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            level = doc.Add(new Level { Name = "Térreo" });
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Térreo", GenLevel = level });
            var type = doc.Add(new ConduitType { Name = "Eletroduto" });
            FamilyInstance Ponto(BuiltInCategory categoria) => doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, categoria) });
            qd = Ponto(BuiltInCategory.OST_ElectricalEquipment);
            var tomada = Ponto(BuiltInCategory.OST_ElectricalFixtures);
            var caixa = Ponto(BuiltInCategory.OST_ElectricalFixtures);
            using var tx = new Transaction(doc, "t");
            tx.Start();
            Conduit Tubo(FamilyInstance a, FamilyInstance b, double y)
            {
                var tubo = Conduit.Create(doc, type.Id, new XYZ(0, y, 0), new XYZ(10, y, 0), level.Id);
                var ends = tubo.ConnectorManager.Connectors.Cast<Connector>().ToList();
                if (a != null) ends[0].ConnectTo(a.AddConnector(Domain.DomainCableTrayConduit, new XYZ(0, y, 0)));
                if (b != null) ends[1].ConnectTo(b.AddConnector(Domain.DomainCableTrayConduit, new XYZ(10, y, 0)));
                return tubo;
            }
            (r1, r2, r3, r4) = (Tubo(qd, tomada, 0), Tubo(qd, caixa, 5), Tubo(caixa, tomada, 10), Tubo(null, null, 20));
            ElectricalSystem Circuito(FamilyInstance carga)
            {
                var c = ElectricalSystem.Create(doc, new[] { carga.Id }, ElectricalSystemType.PowerCircuit);
                c.SelectPanel(qd);
                c.AddParameter("F.C.A", 1.0);
                return c;
            }
            (circuito1, circuito2) = (Circuito(tomada), Circuito(caixa));
            tx.Commit();
            uidoc = new UIDocument(doc);
            handler = new CaminhoCircuitoHandler { Doc = doc, QuadroId = qd.Id };
        }

        // The mark loops write the window's status as they pick, so they can't run here: the marks
        // are stored as the circuit's preferences, which the handler stages before it confirms.
        private void Marcar(Conduit[] preferidos, params Conduit[] bloqueados)
        {
            var rota = new RoutePreferences();
            rota.GetPreferredGroups().AddRange(preferidos.Select(t => Uids(t).ToList()));
            rota.GetBlockedGroups().AddRange(bloqueados.Select(t => Uids(t).ToList()));
            using var tx = new Transaction(doc, "t");
            tx.Start();
            RouteStorage.SavePreferences(circuito1, rota.HasNoGroups() ? null : rota);
            tx.Commit();
        }

        private string Enviar(TipoRequisicaoCaminho tipo)
        {
            var processar = typeof(CaminhoCircuitoHandler).GetMethod("Processar", BindingFlags.NonPublic | BindingFlags.Instance);
            return (string)processar.Invoke(handler, new object[] { uidoc, doc, new RequisicaoCaminho { Tipo = tipo, CircuitoId = circuito1.Id } });
        }

        private string[] Rota(ElectricalSystem c) => DiagnosticsWriter.Ler(doc, level.Id).Trechos
            .Where(t => t.Circuitos.Any(r => r.NumeroCircuito == c.CircuitNumber)).SelectMany(t => t.ConduitUniqueIds).OrderBy(u => u).ToArray();

        private static string[] Uids(params Conduit[] tubos) => tubos.Select(t => t.UniqueId).OrderBy(u => u).ToArray();

        [Fact]
        public void A_chosen_route_behind_the_gate_is_saved_rerouted_and_regrouped()
        {
            Marcar(new[] { r2 });
            Assert.StartsWith("Sem registro de fiação neste pavimento.", Enviar(TipoRequisicaoCaminho.DestacarCaminho));
            Assert.StartsWith("Rota do circuito 1 confirmada", Enviar(TipoRequisicaoCaminho.ConfirmarAlteracoes));

            Assert.Equal(Uids(r2), RouteStorage.LoadPreferences(circuito1).GetPreferredGroups().Single());
            Assert.Equal(Uids(r2, r3), Rota(circuito1));
            Assert.Equal(Uids(r2), Rota(circuito2));
            // Both circuits share R2: B1 with two circuits gives F.C.A 0.80.
            Assert.Equal("0,80", CaminhoCircuitoHandler.FcaFormatado(doc, circuito2.Id));
            Assert.Equal("1 rota(s)", CaminhoCircuitoHandler.ResumoRota(doc, circuito1.Id));
            // The wiring tags can be placed once one of their families is loaded.
            Assert.False(WiringTagger.HasWiringFamilies(doc));
            doc.Add(new FamilySymbol { Family = doc.Add(new Family { Name = WiringTagger.LightingDeviceFamily }) });
            Assert.True(WiringTagger.HasWiringFamilies(doc));
            Assert.Equal("Circuito 1: azul = rota atual, verde = rota escolhida.", Enviar(TipoRequisicaoCaminho.DestacarCaminho));

            // R3 alone, staged by a new window: R1, drawn first, reaches R3's end at the outlet
            // first, yet R3 is entered from box 2 and the wiring goes R2 then R3.
            Marcar(new[] { r3 });
            handler = new CaminhoCircuitoHandler { Doc = doc, QuadroId = qd.Id };
            Assert.StartsWith("Rota do circuito 1 confirmada", Enviar(TipoRequisicaoCaminho.ConfirmarAlteracoes));
            Assert.Equal(Uids(r2, r3), Rota(circuito1));
        }

        [Fact]
        public void A_route_that_cant_be_honoured_is_undone_and_a_block_with_no_way_around_stays()
        {
            // A loose conduit staged as the route is undone back to no preferences.
            Marcar(new[] { r4 });
            Enviar(TipoRequisicaoCaminho.DestacarCaminho);
            Marcar(new Conduit[0]);
            Assert.Equal("Um dos eletrodutos escolhidos não conecta o quadro às cargas do circuito 1 — as alterações foram desfeitas.",
                Enviar(TipoRequisicaoCaminho.ConfirmarAlteracoes));
            Assert.Null(RouteStorage.LoadPreferences(circuito1));
            Assert.Equal(Uids(r1), Rota(circuito1));

            // Both ways blocked, staged by a new window: the cheaper one is still taken and the
            // block stays saved.
            Marcar(new Conduit[0], r1, r3);
            handler = new CaminhoCircuitoHandler { Doc = doc, QuadroId = qd.Id };
            Assert.StartsWith("Circuito 1: não há rota alternativa", Enviar(TipoRequisicaoCaminho.ConfirmarAlteracoes));
            Assert.Equal(2, RouteStorage.LoadPreferences(circuito1).GetBlockedGroups().Count);
            Assert.Equal(Uids(r1), Rota(circuito1));
        }
    }
}
