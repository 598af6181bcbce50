/*
 * Builds a small electrical model in a fresh Document and checks how ChecarConexoesHandler.Checar
 * sorts its parts. Some fixtures are wired to a board through a conduit or through a cable tray, a
 * fitting and a conduit. Others are left unrouted or uncircuited, and one conduit is joined to
 * nothing. All of the model is created in one committed transaction, after the gate check and
 * before the check runs.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using FenbeLio.Commands;
using Xunit;

namespace FenbeLio.Tests
{
    /// <summary>
    /// xUnit runs the test classes in the "auth" collection one at a time, so the gate checks in
    /// these tests do not run in parallel.
    /// </summary>
    [Collection("auth")]
    public class ConnectionCheckTests
    {
        [Fact]
        public void Check_behind_the_gate_lists_what_has_no_route_or_no_circuit_and_the_loose_conduits()
        {
            // Require must return false for a new UIApplication, or the test fails before any
            // model is built.
            Assert.False(Auth.AuthGate.Require(new UIApplication(new Document())));

            var doc = new Document();
            var level = doc.Add(new Level { Name = "Térreo" });
            var plan = doc.Add(new ViewPlan { Name = "Térreo", GenLevel = level });
            var type = doc.Add(new ConduitType { Name = "Eletroduto" });
            // Each point gets an electrical-domain connector at its own location. Conduit and tray
            // connectors are added later, and only for the points that are routed.
            FamilyInstance Ponto(BuiltInCategory categoria, string nome, XYZ em)
            {
                var fi = doc.Add(new FamilyInstance { Name = nome, Category = Category.GetCategory(doc, categoria), Location = new LocationPoint { Point = em } });
                fi.AddConnector(Domain.DomainElectrical, em);
                return fi;
            }
            var qd = Ponto(BuiltInCategory.OST_ElectricalEquipment, "QD-01", XYZ.Zero);
            var ligada = Ponto(BuiltInCategory.OST_ElectricalFixtures, "TUG ligada", new XYZ(10, 0, 0));
            // solta joins the circuit but no conduit reaches it, so it should be the only entry in
            // SemRota.
            var solta = Ponto(BuiltInCategory.OST_ElectricalFixtures, "TUG solta", new XYZ(10, 8, 0));
            // semCircuito is never added to an ElectricalSystem, so it is expected in SemCircuito.
            var semCircuito = Ponto(BuiltInCategory.OST_ElectricalFixtures, "TUG nova", new XYZ(20, 8, 0));
            // Fed from the board by a cable tray, a tray-to-conduit outlet and a conduit.
            var pelaCalha = Ponto(BuiltInCategory.OST_ElectricalFixtures, "TUG pela eletrocalha", new XYZ(10, -10, 0));
            var saida = doc.Add(new FamilyInstance { Category = Category.GetCategory(doc, BuiltInCategory.OST_CableTrayFitting) });
            using var tx = new Transaction(doc, "t");
            tx.Start();
            // Joins the curve's first connector to inicio and its second to fim, in the order the
            // ConnectorManager lists them.
            void Ligar(MEPCurve curva, Connector inicio, Connector fim)
            {
                var pontas = curva.ConnectorManager.Connectors.Cast<Connector>().ToList();
                pontas[0].ConnectTo(inicio);
                pontas[1].ConnectTo(fim);
            }
            // saida gets a connector at (0,-10,0) for each run, so the tray ends on the fitting
            // and the conduit leaves it at the same point. This gives the chain board → tray →
            // fitting → conduit → pelaCalha.
            Ligar(CableTray.Create(doc, doc.Add(new CableTrayType()).Id, XYZ.Zero, new XYZ(0, -10, 0), level.Id),
                qd.AddConnector(Domain.DomainCableTrayConduit, XYZ.Zero), saida.AddConnector(Domain.DomainCableTrayConduit, new XYZ(0, -10, 0)));
            Ligar(Conduit.Create(doc, type.Id, new XYZ(0, -10, 0), new XYZ(10, -10, 0), level.Id),
                saida.AddConnector(Domain.DomainCableTrayConduit, new XYZ(0, -10, 0)), pelaCalha.AddConnector(Domain.DomainCableTrayConduit, new XYZ(10, -10, 0)));
            // The circuit holds ligada, solta and pelaCalha; semCircuito is left out.
            var circuito = ElectricalSystem.Create(doc, new[] { ligada.Id, solta.Id, pelaCalha.Id }, ElectricalSystemType.PowerCircuit);
            circuito.SelectPanel(qd);
            // Direct conduit from the board at the origin to ligada at (10,0,0). Each end is
            // joined to a new tray/conduit-domain connector on the element at that point.
            var tubo = Conduit.Create(doc, type.Id, XYZ.Zero, new XYZ(10, 0, 0), level.Id);
            var ends = tubo.ConnectorManager.Connectors.Cast<Connector>().ToList();
            ends[0].ConnectTo(qd.AddConnector(Domain.DomainCableTrayConduit, XYZ.Zero));
            ends[1].ConnectTo(ligada.AddConnector(Domain.DomainCableTrayConduit, new XYZ(10, 0, 0)));
            // None of frouxo's connectors is joined, so it is the only curve expected in
            // CurvasDesconectadas.
            var frouxo = Conduit.Create(doc, type.Id, new XYZ(20, 5, 0), new XYZ(30, 5, 0), level.Id);
            tx.Commit();

            var resultado = ChecarConexoesHandler.Checar(doc, plan, qd);
            // A SemRota name is the point's name followed by its circuit; solta is in circuit 1,
            // the only circuit created.
            Assert.Equal(new[] { "TUG solta — circuito 1" }, resultado.SemRota.Select(i => i.Nome));
            Assert.Equal(new[] { semCircuito.Id }, resultado.SemCircuito.Select(i => i.Id));
            Assert.Equal(new[] { frouxo.Id }, resultado.CurvasDesconectadas);
        }
    }
}
