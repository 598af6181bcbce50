/*
 * Wiring log of a floor: for each conduit run (trecho) the conduits' UniqueIds and the circuits
 * that TagPlacer wrote on it, with their conductor sizes and composition (F/N/R/T letters), or
 * that the wiring pipeline routed through it, with their panel.
 * SimplificacaoTagsService finds a run's entry by the conduits it shares.
 */
using System.Collections.Generic;
using System.Linq;

namespace FenbeLio.Revit.Services
{
    public class FiacaoLogCircuito
    {
        public string NumeroCircuito { get; set; }
        public double Bitola { get; set; }
        public double BitolaTerra { get; set; }
        public string Composicao { get; set; }
        /// <summary>UniqueId of the panel that feeds the circuit.</summary>
        public string QuadroUid { get; set; }
    }

    public class FiacaoLogTrecho
    {
        public List<string> ConduitUniqueIds { get; set; } = new List<string>();
        public List<FiacaoLogCircuito> Circuitos { get; set; } = new List<FiacaoLogCircuito>();
    }

    public class FiacaoLogPavimento
    {
        public List<FiacaoLogTrecho> Trechos { get; set; } = new List<FiacaoLogTrecho>();
    }
}

namespace FenbeLio.Revit.Services.BrasaVo
{
    public static class FiacaoLogStore
    {
        /// <summary>The logged run that shares the most conduits with the given ones; null if none shares any.</summary>
        public static FiacaoLogTrecho AcharTrechoPorConduits(FiacaoLogPavimento log, IEnumerable<string> conduitUids)
        {
            if (log?.Trechos == null || conduitUids == null) return null;
            var uids = new HashSet<string>(conduitUids);
            return log.Trechos
                .Select(t => (t, n: t.ConduitUniqueIds?.Count(uids.Contains) ?? 0))
                .Where(x => x.n > 0)
                .OrderByDescending(x => x.n)
                .Select(x => x.t)
                .FirstOrDefault();
        }
    }
}
