/*
 * Wiring data shared by the commands that read the cable counts written on conduits, and the router
 * that the wiring pipeline runs per circuit.
 * StandardSizesMm2 lists the NBR 5410 conductor sections, in mm², for which a conduit carries one
 * count parameter per conductor role (for example "2,5mm²_Fase A").
 * RouteCircuit takes the raceway runs of a view as edges between the boxes, loads and panels on
 * them (the modules of each run). It first joins each preferred run to the panel's tree, from the
 * end that leads on to the loads, then each load, by the cheapest path from the tree, starting
 * from its far end on a tie; a blocked run costs as much as a thousand others, so it is used only
 * when nothing else reaches. The runs on the way from the panel to a load are the route. A
 * preferred run that isn't on that way leaves the circuit unhonored; a route that still uses a
 * blocked run leaves it blocked. With frozen routes on, every circuit but the excluded one keeps the
 * route it had.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Electrical
{
    public static class WiringRouter
    {
        public static readonly double[] StandardSizesMm2 =
            { 1.5, 2.5, 4.0, 6.0, 10.0, 16.0, 25.0, 35.0, 50.0, 70.0, 95.0, 120.0, 150.0, 185.0, 240.0 };

        private const int CustoBloqueado = 1000;

        private static bool _frozenRoutesEnabled;
        private static ElementId _excludedElementId;
        private static readonly HashSet<string> _unhonoredCircuits = new HashSet<string>();
        private static readonly HashSet<string> _blockedCircuits = new HashSet<string>();

        public static void SetFrozenRoutesEnabled(bool enabled) => _frozenRoutesEnabled = enabled;

        public static void SetExcludedElementId(ElementId id) => _excludedElementId = id;

        /// <summary>Numbers of the circuits of the last run whose preferred runs couldn't be used.</summary>
        public static HashSet<string> GetUnhonoredCircuits() => _unhonoredCircuits;

        /// <summary>Numbers of the circuits of the last run that still pass a blocked run.</summary>
        public static HashSet<string> GetBlockedCircuits() => _blockedCircuits;

        public static void ClearResults()
        {
            _unhonoredCircuits.Clear();
            _blockedCircuits.Clear();
        }

        /// <summary>
        /// Indexes of the runs that the circuit's wiring passes. <paramref name="barreiras"/> are the
        /// modules that no route crosses (other panels); <paramref name="rotaAnterior"/> is the
        /// route of the last run, kept while routes are frozen.
        /// </summary>
        public static HashSet<int> RouteCircuit(string numero, ElementId circuitoId, ElementId quadroId, List<ElementId> cargas,
            List<HashSet<ElementId>> modulosPorTrecho, List<int> preferidos, HashSet<int> bloqueados,
            HashSet<ElementId> barreiras, HashSet<int> rotaAnterior)
        {
            if (_frozenRoutesEnabled && circuitoId != _excludedElementId && rotaAnterior.Count > 0)
                return rotaAnterior;

            var pai = new Dictionary<ElementId, (int trecho, ElementId anterior)> { [quadroId] = (-1, null) };
            // Joins the loads to the tree and gives the runs on the way from the panel to them.
            HashSet<int> Trechos(Dictionary<ElementId, (int trecho, ElementId anterior)> arvore)
            {
                foreach (ElementId carga in cargas)
                    Ligar(arvore, modulosPorTrecho, bloqueados, barreiras, m => m == carga, out _);
                var trechos = new HashSet<int>();
                foreach (ElementId carga in cargas)
                    for (ElementId m = carga; m != null && arvore.TryGetValue(m, out var p) && p.trecho >= 0; m = p.anterior)
                        trechos.Add(p.trecho);
                return trechos;
            }
            // A preferred run is entered from the end whose other side leads on to the loads, so
            // it is used whichever end the search reaches first; with no such end, from the first
            // end reached.
            foreach (int p in preferidos)
            {
                Dictionary<ElementId, (int trecho, ElementId anterior)> escolhida = null;
                foreach (ElementId entrada in modulosPorTrecho[p])
                {
                    var tentativa = new Dictionary<ElementId, (int trecho, ElementId anterior)>(pai);
                    if (!Ligar(tentativa, modulosPorTrecho, bloqueados, barreiras, m => m == entrada, out _)) continue;
                    foreach (ElementId m in modulosPorTrecho[p])
                        if (!tentativa.ContainsKey(m)) tentativa[m] = (p, entrada);
                    escolhida ??= tentativa;
                    if (Trechos(new Dictionary<ElementId, (int trecho, ElementId anterior)>(tentativa)).Contains(p)) { escolhida = tentativa; break; }
                }
                if (escolhida != null) pai = escolhida;
            }

            var usados = Trechos(pai);
            if (preferidos.Any(p => !usados.Contains(p))) _unhonoredCircuits.Add(numero);
            if (usados.Overlaps(bloqueados)) _blockedCircuits.Add(numero);
            return usados;
        }

        /// <summary>
        /// Cheapest path from the modules already in the tree to the first module that
        /// <paramref name="alvo"/> accepts; its modules join the tree. False when none is reached.
        /// </summary>
        private static bool Ligar(Dictionary<ElementId, (int trecho, ElementId anterior)> pai, List<HashSet<ElementId>> modulosPorTrecho,
            HashSet<int> bloqueados, HashSet<ElementId> barreiras, Func<ElementId, bool> alvo, out ElementId chegada)
        {
            // Each module of the tree starts at minus its number of runs from the panel, so a load is
            // joined from the far end of a chosen route rather than from the panel when both cost
            // the same.
            var dist = pai.Keys.ToDictionary(k => k, k =>
            {
                int n = 0;
                for (ElementId m = k; pai[m].trecho >= 0; m = pai[m].anterior) n--;
                return n;
            });
            var via = new Dictionary<ElementId, (int trecho, ElementId anterior)>();
            var fechados = new HashSet<ElementId>();
            while (true)
            {
                chegada = dist.Keys.Where(k => !fechados.Contains(k)).OrderBy(k => dist[k]).FirstOrDefault();
                if (chegada == null) return false;
                fechados.Add(chegada);
                if (alvo(chegada)) break;
                if (barreiras.Contains(chegada)) continue;
                for (int t = 0; t < modulosPorTrecho.Count; t++)
                {
                    if (!modulosPorTrecho[t].Contains(chegada)) continue;
                    int custo = dist[chegada] + (bloqueados.Contains(t) ? CustoBloqueado : 1);
                    foreach (ElementId m in modulosPorTrecho[t])
                        if (!fechados.Contains(m) && (!dist.TryGetValue(m, out int d) || custo < d))
                        {
                            dist[m] = custo;
                            via[m] = (t, chegada);
                        }
                }
            }
            for (ElementId m = chegada; !pai.ContainsKey(m); m = via[m].anterior)
                pai[m] = via[m];
            return true;
        }
    }
}
