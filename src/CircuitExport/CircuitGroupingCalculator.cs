/*
 * Grouping of a board's circuits from its documented wiring. The wiring log of each floor lists, per
 * conduit run, the circuits that pass it; the board's circuits logged on one run share it, and a
 * circuit's count is the largest number of the board's circuits on any run it is on. Records that
 * name another panel don't count, circuits that no log names are left out, and no log at all gives
 * an empty result. EscreverFca writes on each circuit the F.C.A that its installation method and
 * count give, by the Dimensionar Quadro parameters; LerMetodo and LerFca read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using FenbeLio.Commands;
using FenbeLio.Core;
using FenbeLio.Revit.Services;

namespace CircuitExport
{
    public static class CircuitGroupingCalculator
    {
        public static Dictionary<ElementId, int> CalculateFromWiring(Document doc, FamilyInstance quadro, List<ElectricalSystem> circuitos)
        {
            var porNumero = circuitos.GroupBy(c => c.CircuitNumber.Trim()).ToDictionary(g => g.Key, g => g.First().Id);
            var resultado = new Dictionary<ElementId, int>();
            foreach (Level nivel in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                foreach (FiacaoLogTrecho trecho in DiagnosticsWriter.Ler(doc, nivel.Id)?.Trechos ?? new List<FiacaoLogTrecho>())
                {
                    var noTrecho = new HashSet<ElementId>(trecho.Circuitos
                        .Where(c => (c.QuadroUid == null || c.QuadroUid == quadro.UniqueId) && porNumero.ContainsKey(c.NumeroCircuito?.Trim() ?? ""))
                        .Select(c => porNumero[c.NumeroCircuito.Trim()]));
                    foreach (ElementId id in noTrecho)
                        resultado[id] = Math.Max(resultado.TryGetValue(id, out int n) ? n : 0, noTrecho.Count);
                }
            return resultado;
        }

        /// <summary>Number of circuits on which the F.C.A was written; a circuit with no count gets n = 1.</summary>
        public static int EscreverFca(List<ElectricalSystem> circuitos, Dictionary<ElementId, int> agrupados)
            => circuitos.Count(s => DimensionarQuadroCommand.SetDoubleAlias(s, DimensionarQuadroCommand.AliasesFca,
                GroupingFactors.GetCorrectionFactor(LerMetodo(s), agrupados.TryGetValue(s.Id, out int n) ? n : 1)));

        /// <summary>The circuit's installation method code; B1, the Dimensionar Quadro default, when it has none.</summary>
        public static MetodoInstalacaoNBR LerMetodo(ElectricalSystem s)
        {
            Parameter p = s.LookupParameter(DimensionarQuadroCommand.ParamMetodoInstalacao);
            return p != null && p.HasValue && Enum.IsDefined(typeof(MetodoInstalacaoNBR), p.AsInteger())
                ? (MetodoInstalacaoNBR)p.AsInteger() : MetodoInstalacaoNBR.B1;
        }

        /// <summary>The circuit's F.C.A; 0 when it has none.</summary>
        public static double LerFca(ElectricalSystem s)
        {
            Parameter p = s == null ? null : DimensionarQuadroCommand.LookupParamAlias(s, DimensionarQuadroCommand.AliasesFca);
            return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
        }
    }
}
