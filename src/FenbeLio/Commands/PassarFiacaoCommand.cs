/*
 * The wiring pipeline of a plan view: each numbered circuit is routed by WiringRouter over the
 * view's raceway runs, from its panel to its loads, honouring the preferred and blocked runs that
 * RouteStorage keeps on the circuit, and the routes are written as the floor's wiring log
 * (DiagnosticsWriter). The names, theta and alvo settings are those of the wiring tags that
 * TagPlacer places; TagPlacer stays out of this build, so the pipeline routes and logs only.
 * FiacaoConfigProvider reads the pipeline's saved settings, if any, from the user's BrasaVo
 * config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CircuitExport;
using FenbeLio.Revit.Services;

namespace FenbeLio.Revit.Services
{
    public class FiacaoConfig
    {
        /// <summary>UniqueId of the panel whose circuits are passed; blank passes every panel's.</summary>
        public string QuadroId { get; set; }
        public double Theta { get; set; }
        public double Alvo { get; set; }

        public TagFamilyConfig ToNamingConfig() => TagFamilyStore.Current();
    }
}

namespace FenbeLio.Commands
{
    public class ResultadoFiacao
    {
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
    }

    public static class FiacaoConfigProvider
    {
        public static FiacaoConfig CarregarConfigPublica()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVo", "Config", "fiacao.json");
            try { return File.Exists(path) ? JsonSerializer.Deserialize<FiacaoConfig>(File.ReadAllText(path)) : null; }
            catch { return null; }
        }
    }

    public static class PassarFiacaoCommand
    {
        public static ResultadoFiacao ExecutarPipeline(Document doc, View view, TagFamilyConfig nomes, double theta, double alvo,
            ElementId quadroIdPreferido = null)
        {
            Level nivel = (view as ViewPlan)?.GenLevel;
            if (nivel == null)
                return new ResultadoFiacao { Mensagem = "a fiação é passada numa vista de planta." };
            List<List<MEPCurve>> trechos = CircuitCollector.GroupConnectedCurves(CircuitCollector.CollectRaceways(doc, view));
            if (trechos.Count == 0)
                return new ResultadoFiacao { Mensagem = "nenhum eletroduto nesta vista." };

            List<HashSet<ElementId>> modulos = trechos
                .Select(t => new HashSet<ElementId>(CircuitCollector.GetConduitConnectedElements(t).Select(e => e.Id))).ToList();
            List<HashSet<string>> uidsPorTrecho = trechos.Select(t => new HashSet<string>(t.Select(c => c.UniqueId))).ToList();
            List<int> Indices(IEnumerable<IEnumerable<string>> grupos) => (grupos ?? Enumerable.Empty<IEnumerable<string>>())
                .SelectMany(g => Enumerable.Range(0, trechos.Count).Where(i => g != null && g.Any(uidsPorTrecho[i].Contains)))
                .Distinct().ToList();
            var quadros = new HashSet<ElementId>(modulos.SelectMany(m => m).Where(id => ChecarConexoesHandler.EhQuadro(doc.GetElement(id))));

            FiacaoLogPavimento anterior = DiagnosticsWriter.Ler(doc, nivel.Id);
            var circuitosPorTrecho = trechos.Select(_ => new List<FiacaoLogCircuito>()).ToList();
            WiringRouter.ClearResults();
            foreach (ElectricalSystem s in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                         .Where(s => s.BaseEquipment != null && !string.IsNullOrWhiteSpace(s.CircuitNumber)
                                  && (quadroIdPreferido == null || s.BaseEquipment.Id == quadroIdPreferido)))
            {
                FamilyInstance quadro = s.BaseEquipment;
                var registro = new FiacaoLogCircuito { NumeroCircuito = s.CircuitNumber, QuadroUid = quadro.UniqueId };
                // A load hosted in a box is reached through the first host that stands on a run.
                var cargas = new List<ElementId>();
                foreach (FamilyInstance fi in s.Elements.OfType<FamilyInstance>())
                    for (FamilyInstance f = fi; f != null; f = f.SuperComponent as FamilyInstance)
                        if (modulos.Any(m => m.Contains(f.Id))) { cargas.Add(f.Id); break; }
                RoutePreferences rota = RouteStorage.LoadPreferences(s) ?? new RoutePreferences();
                HashSet<int> rotaAnterior = new HashSet<int>(Indices(anterior?.Trechos?
                    .Where(t => t.Circuitos.Any(c => c.NumeroCircuito == registro.NumeroCircuito && c.QuadroUid == registro.QuadroUid))
                    .Select(t => t.ConduitUniqueIds)));
                var barreiras = new HashSet<ElementId>(quadros.Where(id => id != quadro.Id));
                foreach (int t in WiringRouter.RouteCircuit(s.CircuitNumber, s.Id, quadro.Id, cargas, modulos,
                             Indices(rota.GetPreferredGroups()), new HashSet<int>(Indices(rota.GetBlockedGroups())), barreiras, rotaAnterior))
                    circuitosPorTrecho[t].Add(registro);
            }

            var log = new FiacaoLogPavimento();
            for (int i = 0; i < trechos.Count; i++)
                if (circuitosPorTrecho[i].Count > 0)
                    log.Trechos.Add(new FiacaoLogTrecho { ConduitUniqueIds = uidsPorTrecho[i].ToList(), Circuitos = circuitosPorTrecho[i] });
            DiagnosticsWriter.Gravar(doc, nivel.Id, log);
            return new ResultadoFiacao { Sucesso = true };
        }
    }
}
