/*
 * Tracks rectangles already claimed in a UV plane so that new ones can avoid them. Each rectangle
 * goes into a bucket for every one-unit grid cell it touches, so overlap tests only compare
 * rectangles that share a cell. FindSlot tries the given candidate centers in order and inserts
 * the first free one; if none is free, it inserts the requested position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CircuitExport
{
    public sealed class GridPlacer
    {
        private const double CellSize = 1.0;
        private const double DefaultClearance = 0.05;
        /// <summary>
        /// Maps a key from CellKey to every rectangle touching that cell, so a rectangle that spans
        /// several cells appears in several lists.
        /// </summary>
        private readonly Dictionary<long, List<Bounds>> Buckets = new Dictionary<long, List<Bounds>>();
        private readonly List<Bounds> Oversized = new List<Bounds>();
        public int PlacedCount { get; private set; }
        public int FallbackCount { get; private set; }

        /// <summary>
        /// Stores the rectangle with zero clearance, so the only spacing is the clearance that
        /// IsAreaFree adds to candidates; every call counts toward PlacedCount.
        /// </summary>
        public void Insert(UV position, double width, double height)
        {
            Bounds bounds = CreateBounds(position, width, height, 0.0);
            if (IsOversized(bounds))
                Oversized.Add(bounds);
            long[] keys = GetCellKeys(bounds).ToArray();
            foreach (long key in keys)
            {
                if (!Buckets.TryGetValue(key, out var bag))
                    Buckets[key] = bag = new List<Bounds>();
                bag.Add(bounds);
            }

            PlacedCount++;
        }

        public bool IsAreaFree(UV position, double width, double height, double clearance = DefaultClearance)
        {
            Bounds candidate = CreateBounds(position, width, height, clearance);
            if (Oversized.Any(placed => Overlaps(candidate, placed)))
                return false;
            foreach (long key in GetCellKeys(candidate))
            {
                if (!Buckets.TryGetValue(key, out var bag))
                    continue;
                foreach (Bounds placed in bag)
                {
                    if (Overlaps(candidate, placed))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The requested position itself is never tested: when fallbackPositions is null or none is
        /// free, it is inserted even if it overlaps, and FallbackCount records that.
        /// </summary>
        public UV FindSlot(UV position, double width, double height, IEnumerable<UV> fallbackPositions)
        {
            if (fallbackPositions != null)
            {
                foreach (UV fallback in fallbackPositions)
                {
                    if (!IsAreaFree(fallback, width, height))
                        continue;
                    Insert(fallback, width, height);
                    return fallback;
                }
            }

            FallbackCount++;
            Insert(position, width, height);
            return position;
        }

        private static Bounds CreateBounds(UV position, double width, double height, double clearance)
        {
            // Sizes below 0.01 are raised to 0.01. Example: center (2,3), width 1, height 0.5,
            // clearance 0.05 gives U 1.45 to 2.55 and V 2.7 to 3.3.
            double margin = Math.Max(width, 0.01) * 0.5 + clearance;
            double marginY = Math.Max(height, 0.01) * 0.5 + clearance;
            return new Bounds
            {
                MinU = position.U - margin,
                MaxU = position.U + margin,
                MinV = position.V - marginY,
                MaxV = position.V + marginY
            };
        }

        private static IEnumerable<long> GetCellKeys(Bounds area)
        {
            // Floor keeps negative coordinates in the right cell (-0.5 falls in cell -1); the
            // example bounds cover U cells 1 to 2 and V cells 2 to 3, which is four keys.
            int uStart = (int)Math.Floor(area.MinU / CellSize);
            int uEnd = (int)Math.Floor(area.MaxU / CellSize);
            int vStart = (int)Math.Floor(area.MinV / CellSize);
            int vEnd = (int)Math.Floor(area.MaxV / CellSize);

            // An area spanning more than 4096 cells yields only the key of its lowest corner cell.
            if (IsOversized(area))
            {
                yield return CellKey(uStart, vStart);
                yield break;
            }

            for (int u = uStart; u <= uEnd; u++)
            for (int v = vStart; v <= vEnd; v++)
                yield return CellKey(u, v);
        }

        /// <summary>
        /// Puts u in the high 32 bits and v, read as unsigned, in the low 32 bits, so each pair
        /// gets its own key; for example, u = 1 and v = -1 gives 0x1FFFFFFFF.
        /// </summary>
        private static long CellKey(int u, int v) => ((long)u << 32) ^ (uint)v;

        // Strict comparisons mean rectangles that only share an edge do not overlap.
        private static bool Overlaps(Bounds a, Bounds b) =>
            a.MinU < b.MaxU && a.MaxU > b.MinU && a.MinV < b.MaxV && a.MaxV > b.MinV;

        private static bool IsOversized(Bounds area)
        {
            long uCount = (long)Math.Floor(area.MaxU / CellSize) - (long)Math.Floor(area.MinU / CellSize) + 1;
            long vCount = (long)Math.Floor(area.MaxV / CellSize) - (long)Math.Floor(area.MinV / CellSize) + 1;
            return uCount * vCount > 4096;
        }

        private struct Bounds
        {
            public double MinU;
            public double MinV;
            public double MaxU;
            public double MaxV;
        }
    }
}
