/*
 * Grouping of a board's circuits from its documented wiring. The wiring documentation tags each
 * conduit run of a plan view with one wiring tag per circuit, carrying the circuit number in
 * "N_Circuito". Each tag belongs to the run nearest to it in plan; the board's circuits tagged on
 * one run share it, and a circuit's count is the largest number of the board's circuits on any run
 * it is on. Circuits that no tag names are left out, and no tag at all gives an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace CircuitExport
{
    public static class CircuitGroupingCalculator
    {
        private const string ParamNumeroCircuito = "N_Circuito";

        public static Dictionary<ElementId, int> CalculateFromWiring(Document doc, FamilyInstance quadro, List<ElectricalSystem> circuitos)
        {
            var porNumero = circuitos.GroupBy(c => c.CircuitNumber.Trim()).ToDictionary(g => g.Key, g => g.First().Id);
            var resultado = new Dictionary<ElementId, int>();
            foreach (View view in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<View>().Where(v => !v.IsTemplate))
            {
                List<List<Conduit>> trechos = CircuitCollector.GroupConnectedCurves(CircuitCollector.CollectConduits(doc, view));
                if (trechos.Count == 0) continue;
                var circuitosPorTrecho = trechos.Select(_ => new HashSet<ElementId>()).ToList();
                foreach (FamilyInstance tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                             .Where(f => f.OwnerViewId == view.Id))
                {
                    string numero = tag.LookupParameter(ParamNumeroCircuito)?.AsString()?.Trim();
                    XYZ ponto = (tag.Location as LocationPoint)?.Point;
                    if (ponto == null || numero == null || !porNumero.TryGetValue(numero, out ElementId circuitoId)) continue;
                    int maisProximo = Enumerable.Range(0, trechos.Count)
                        .OrderBy(i => trechos[i].Min(c => DistanciaEmPlanta(ponto, ((LocationCurve)c.Location).Curve))).First();
                    circuitosPorTrecho[maisProximo].Add(circuitoId);
                }
                foreach (var noTrecho in circuitosPorTrecho)
                    foreach (ElementId id in noTrecho)
                        resultado[id] = Math.Max(resultado.TryGetValue(id, out int n) ? n : 0, noTrecho.Count);
            }
            return resultado;
        }

        private static double DistanciaEmPlanta(XYZ ponto, Curve curva)
        {
            XYZ a = curva.GetEndPoint(0), b = curva.GetEndPoint(1);
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((ponto.X - a.X) * dx + (ponto.Y - a.Y) * dy) / l2));
            double px = a.X + t * dx - ponto.X, py = a.Y + t * dy - ponto.Y;
            return Math.Sqrt(px * px + py * py);
        }
    }
}
