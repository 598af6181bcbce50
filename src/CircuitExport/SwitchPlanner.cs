/*
 * Places up to `count` switch instances for one room and returns the ones created, with a warning
 * string that explains any shortfall or fallback. CollectBoundary first builds the room outline as
 * WallSegment entries, each holding a curve, its host wall or null, and the curve length in
 * Offset. Candidate positions then come from one of two sources: slots beside the nearest doors
 * (AddSlotsNear) when one switch is asked for, or evenly spaced samples around the perimeter
 * (DistributeAlongBoundary) otherwise. A greedy loop picks from those candidates, and CreateSwitch
 * inserts each chosen one, turns it to face the area origin and sets its elevation. Symbol
 * activation, regeneration and element creation all modify the document, so callers need an open
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using FenbeLio.Revit.Builders;

namespace CircuitExport
{
    /// <summary>
    /// Posicionamento de interruptores ao longo do contorno do ambiente.
    ///
    /// Com 1 interruptor, as posições são buscadas ao lado da porta mais próxima do centro do
    /// ambiente (documento e vínculos); sem porta, usa o meio da maior aresta do contorno.
    /// Com 2 ou mais, as posições são distribuídas por igual ao longo do perímetro, evitando
    /// os footprints de obstáculos e as tomadas já existentes.
    /// <para>
    /// O contorno vem de Space.GetBoundarySegments (maior anel); sem contorno legível, usa um
    /// retângulo virtual ou as paredes que cruzam a caixa informada.
    /// </para>
    /// </summary>
    public static class SwitchPlanner
    {
        /// <summary>
        /// Values here are in feet, Revit's internal length unit, matching the metric figures noted
        /// beside them; SwitchHeight is written to the elevation of every instance CreateSwitch
        /// returns.
        /// </summary>
        private const double SwitchHeight = 3.608923884514436;     // 1,10 m
        /// <summary>
        /// Slots beside a door sit at FirstStep + i * StepIncrement from the door's projection on
        /// the edge, for example 1.80, 2.62 and 3.44 ft for i = 0, 1, 2.
        /// </summary>
        private const double FirstStep = 1.804461942257218;        // 0,55 m da porta
        /// <summary>
        /// Applies only to edges longer than MinSpacing; shorter edges fall back to their midpoint
        /// instead.
        /// </summary>
        private const double EndMargin = 0.6561679790026247;       // 0,20 m das pontas da aresta
        private const double ShiftStep = 0.6561679790026247;       // 0,20 m por degrau de busca
        /// <summary>
        /// Serves two purposes: it is the minimum clearance from fixtures and placed switches, and
        /// the length below which an edge is too short to keep end margins.
        /// </summary>
        private const double MinSpacing = 1.3123359580052494;      // 0,40 m de tomada/interruptor
        private const double StepIncrement = 0.8202099737532808;   // 0,25 m entre posições ao lado da porta
        /// <summary>
        /// A door point counts as belonging to the room when it projects within this distance of
        /// any boundary curve.
        /// </summary>
        private const double ReferenceRadius = 6.561679790026246;  // 2,00 m da aresta do contorno
        /// <summary>
        /// Passed to FootprintCollector when obstacle footprints are gathered; only the
        /// multi-switch distribution uses those footprints.
        /// </summary>
        private const double FootprintInflate = 0.49212598425196846; // 0,15 m

        private const double Tolerance = 1e-6;
        /// <summary>
        /// With StepIncrement this reaches at most 1.80 + 39 * 0.82 ≈ 33.8 ft from the door, unless
        /// the edge end cuts it short first.
        /// </summary>
        private const int MaxStepsPerSide = 40;  // posições de cada lado da porta
        /// <summary>
        /// Thirty steps of ShiftStep allow a search of up to about 19.7 ft to each side of the
        /// sampled offset.
        /// </summary>
        private const int MaxShiftSteps = 30;    // degraus direita/esquerda buscando um ponto livre
        /// <summary>
        /// For example, 3 switches give 15 perimeter samples.
        /// </summary>
        private const int SlotsPerSwitch = 5;    // amostras no perímetro por interruptor
        /// <summary>
        /// Checked only after all of a door's slots have been added, so the candidate list can end
        /// up longer than this.
        /// </summary>
        private const int MaxSingleSlots = 9;

        /// <summary>
        /// The outlet box bounds stand in for the room extent when there is no space or its outline
        /// cannot be read. On full success without notes, `warning` stays null.
        /// </summary>
        public static List<FamilyInstance> PlaceSwitches(Document doc, FamilySymbol symbol, Space space,
            double outletMinX, double outletMinY, double outletMaxX, double outletMaxY,
            Level level, int count, out string warning)
        {
            warning = null;
            var created = new List<FamilyInstance>();
            // A zero or negative count returns an empty list with a null warning, and nothing is
            // modified.
            if (count <= 0) return created;

            // The symbol must be active before instances can be created from it; the regeneration
            // makes the activation take effect first.
            if (!symbol.IsActive)
            {
                symbol.Activate();
                doc.Regenerate();
            }

            // areaOrigin serves as the room's reference point: doors are ordered by distance to
            // it, and switches are turned to face it.
            List<WallSegment> boundary = CollectBoundary(doc, space, outletMinX, outletMinY,
                outletMaxX, outletMaxY, out XYZ areaOrigin, out string note);
            // CollectBoundary falls back to a rectangle, so this list is empty only when every
            // rectangle edge is shorter than Tolerance, as with a box where minX == maxX and minY
            // == maxY.
            if (boundary.Count == 0)
            {
                warning = note ?? "Não foi possível obter o contorno do ambiente.";
                return created;
            }
            // Fixture points are gathered once and serve both as obstacles in FindFreeOffset and
            // in the spacing test of the selection loop.
            List<XYZ> fixturePoints = CollectFixturePoints(doc, outletMinX, outletMinY, outletMaxX, outletMaxY);
            List<Footprint> footprints = FootprintCollector.CollectOrientedFootprints(doc, FootprintInflate);

            var candidates = new List<(XYZ pos, WallSegment wall)>();
            bool fallbackUsed = false;

            if (count == 1)
            {
                // Posições ao lado da porta mais próxima; sem porta, o meio da maior aresta.
                List<XYZ> doorPoints = CollectDoorPoints(doc, space, boundary, areaOrigin, outletMinX, outletMinY,
                    outletMaxX, outletMaxY);
                var computed = new List<XYZ>();
                if (doorPoints.Count > 0)
                    computed.AddRange(doorPoints);
                else
                {
                    fallbackUsed = true;
                    // Offset holds each curve's length, so this picks the longest edge, and First
                    // cannot fail on the non-empty boundary. Evaluate with normalized 0.5 gives
                    // the edge's parameter midpoint.
                    WallSegment longest = boundary.OrderByDescending(s => s.Offset).First();
                    computed.Add(longest.Boundary.Evaluate(0.5, true));
                }
                // Door points arrive nearest-to-origin first, so slots next to the closest door
                // come first and win the first-fit choice below.
                foreach (XYZ p in computed)
                {
                    AddSlotsNear(p, boundary, candidates);
                    if (candidates.Count >= MaxSingleSlots) break;
                }
            }
            else
            {
                DistributeAlongBoundary(boundary, count, footprints, fixturePoints, candidates);
            }

            // This happens when every nearby edge is shorter than MinSpacing or every perimeter
            // sample finds no free offset.
            if (candidates.Count == 0)
            {
                warning = "Não foi possível calcular posições de interruptor no contorno.";
                return created;
            }

            // Escolhe a primeira posição afastada o bastante e insere; se a inserção falhar, prova a próxima.
            var pending = new List<(XYZ pos, WallSegment wall)>(candidates);
            bool usedMidFallback = false;
            while (created.Count < count && pending.Count > 0)
            {
                int bestIdx = -1;
                // First fit in list order: for one switch that means the nearest door, the
                // preferred side and the closest step; for several it means perimeter order.
                for (int i = 0; i < pending.Count; i++)
                {
                    if (NearestDistance(pending[i].pos, fixturePoints, created) >= MinSpacing)
                    {
                        bestIdx = i;
                        break;
                    }
                }
                bool relaxed = false;
                // When no candidate clears MinSpacing, the one with the largest nearest distance
                // is taken instead. NearestDistance always returns a finite value, so one is
                // always found.
                if (bestIdx < 0)
                {
                    // Não há mais posição afastada: aceita a mais distante disponível
                    double bestDist = double.NegativeInfinity;
                    for (int i = 0; i < pending.Count; i++)
                    {
                        double d = NearestDistance(pending[i].pos, fixturePoints, created);
                        if (d > bestDist) { bestDist = d; bestIdx = i; }
                    }
                    relaxed = true;
                }
                if (bestIdx < 0) break;

                var chosen = pending[bestIdx];
                pending.RemoveAt(bestIdx);
                // A candidate whose insertion fails has already been removed, so the next pass
                // tries the remaining positions.
                FamilyInstance inst = CreateSwitch(doc, symbol, chosen.wall, level, chosen.pos, areaOrigin);
                if (inst != null)
                {
                    // The relaxed flag is recorded only when the relaxed choice was actually
                    // inserted.
                    if (relaxed) usedMidFallback = true;
                    created.Add(inst);
                }
            }

            // The first matching case wins: with 1 of 2 switches placed, the shortfall message is
            // shown even if a relaxed position was also used.
            if (created.Count == 0)
                warning = "Nenhum interruptor pôde ser inserido (verifique se a família não é hospedada em parede — paredes vinculadas não aceitam hospedagem).";
            else if (created.Count < count)
                warning = $"{count} interruptor(es) solicitado(s); {created.Count} posicionado(s) " +
                          $"(parede insuficiente para mais posições).";
            else if (usedMidFallback)
                warning = "Interruptores posicionados; algum ficou próximo de tomada/outro interruptor " +
                          "por falta de posição livre no contorno.";
            else if (fallbackUsed)
                warning = note != null
                    ? note + " Sem porta: interruptores na maior aresta."
                    : "Nenhuma porta encontrada; interruptores colocados na maior parede do contorno.";
            else if (note != null)
                warning = note;

            return created;
        }

        /// <summary>Menor distância em planta de <paramref name="p"/> até as tomadas e interruptores já posicionados.</summary>
        private static double NearestDistance(XYZ p, List<XYZ> targets, List<FamilyInstance> created)
        {
            double min = double.MaxValue;
            foreach (XYZ t in targets) min = Math.Min(min, PlanGeometry.Flatten(t - p).GetLength());
            foreach (FamilyInstance f in created)
            {
                XYZ fp = (f.Location as LocationPoint)?.Point;
                if (fp != null) min = Math.Min(min, PlanGeometry.Flatten(fp - p).GetLength());
            }
            return min == double.MaxValue ? 1e6 : min;
        }

        // ==========================================================
        // CONTORNO DO AMBIENTE
        // ==========================================================

        /// <summary>
        /// Arestas que fecham o ambiente, cada uma com a parede hospedeira (nula quando o
        /// elemento da borda não é parede ou para bordas virtuais).
        /// Com espaço: maior anel de bordas; sem contorno legível → retângulo virtual.
        /// Sem espaço: paredes que cruzam a caixa informada, ou o retângulo virtual.
        /// </summary>
        private static List<WallSegment> CollectBoundary(Document doc, Space space, double minX, double minY,
            double maxX, double maxY, out XYZ origin, out string note)
        {
            note = null;
            var boundary = new List<WallSegment>();

            if (space != null)
            {
                // Finish boundaries follow the room's inner face rather than wall centerlines.
                var options = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
                // The origin falls back to the space's location point, or to the box centre at Z =
                // 0.
                XYZ loc = (space.Location as LocationPoint)?.Point ?? CenterOf(minX, minY, maxX, maxY);
                IList<IList<BoundarySegment>> loops = null;
                // If the boundaries cannot be read, the space is treated as having no loops, which
                // leads to the rectangle fallback.
                try { loops = space.GetBoundarySegments(options); }
                catch { loops = null; }

                IList<BoundarySegment> best = null;
                List<XYZ> bestPts = null;
                double bestArea = -1;
                if (loops != null)
                {
                    // The loop with the largest absolute plan area is kept, for example the outer
                    // ring rather than a column island; the absolute value handles loops whose
                    // orientation gives a negative area.
                    foreach (IList<BoundarySegment> loop in loops)
                    {
                        List<XYZ> pts = PlanGeometry.GetBoundaryPoints(loop);
                        double area = Math.Abs(PlanGeometry.PolygonArea(pts));
                        if (area > bestArea) { bestArea = area; best = loop; bestPts = pts; }
                    }
                }

                if (best != null)
                {
                    foreach (BoundarySegment seg in best)
                    {
                        Curve c;
                        // Segments whose curve cannot be read are skipped, so the kept ring may
                        // have gaps.
                        try { c = seg.GetCurve(); }
                        catch { continue; }
                        if (c == null) continue;
                        // Host is null whenever the segment's element id does not resolve to a
                        // Wall in this document; such edges get unhosted inserts.
                        Wall host = doc.GetElement(seg.ElementId) as Wall;
                        boundary.Add(new WallSegment { Boundary = c, Wall = host, Offset = c.Length });
                    }
                }

                if (boundary.Count > 0)
                {
                    // The polygon centroid becomes the origin; if it yields null, the space
                    // location is used instead.
                    origin = PlanGeometry.PolygonCentroid(bestPts) ?? loc;
                    return boundary;
                }
                note = "Espaço sem contorno legível; usando a bounding box do espaço.";
                origin = loc;
                // The virtual rectangle is built at the origin's height, so door points and
                // projections compare at the same Z.
                AddRect(boundary, minX, minY, maxX, maxY, origin.Z);
                return boundary;
            }

            origin = CenterOf(minX, minY, maxX, maxY);
            // The ±10000 ft Z range makes the filter act on plan extent only.
            var bb = new Outline(new XYZ(minX, minY, -10000), new XYZ(maxX, maxY, 10000));
            // Wall location curves are taken in collector order. They may run past the box and
            // form no closed ring, which is enough for nearest-edge and perimeter sampling.
            foreach (Wall w in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls)
                     .OfClass(typeof(Wall)).WherePasses(new BoundingBoxIntersectsFilter(bb)).Cast<Wall>())
            {
                Curve c = (w.Location as LocationCurve)?.Curve;
                if (c == null) continue;
                boundary.Add(new WallSegment { Boundary = c, Wall = w, Offset = c.Length });
            }

            if (boundary.Count == 0)
                AddRect(boundary, minX, minY, maxX, maxY, origin.Z);
            return boundary;
        }

        /// <summary>
        /// The corners run (minX,minY) → (maxX,minY) → (maxX,maxY) → (minX,maxY), which traces the
        /// rectangle counter-clockwise in plan when min &lt; max.
        /// </summary>
        private static void AddRect(List<WallSegment> list, double minX, double minY, double maxX, double maxY, double z)
        {
            var p1 = new XYZ(minX, minY, z);
            var p2 = new XYZ(maxX, minY, z);
            var p3 = new XYZ(maxX, maxY, z);
            var p4 = new XYZ(minX, maxY, z);
            AddVirtual(list, p1, p2);
            AddVirtual(list, p2, p3);
            AddVirtual(list, p3, p4);
            AddVirtual(list, p4, p1);
        }

        private static void AddVirtual(List<WallSegment> list, XYZ a, XYZ b)
        {
            // Zero-length sides are skipped, which Line.CreateBound would reject anyway; a box
            // that is flat in one axis keeps two edges.
            if (a.DistanceTo(b) < Tolerance) return;
            var line = Line.CreateBound(a, b);
            list.Add(new WallSegment { Boundary = line, Wall = null, Offset = line.Length });
        }

        private static XYZ CenterOf(double minX, double minY, double maxX, double maxY)
        {
            return new XYZ((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0.0);
        }

        // ==========================================================
        // PORTAS (documento e vínculos) próximas do ambiente
        // ==========================================================

        private static List<XYZ> CollectDoorPoints(Document doc, Space space, List<WallSegment> boundary, XYZ origin,
            double minX, double minY, double maxX, double maxY)
        {
            var points = new List<XYZ>();

            // A door point is accepted when any of three tests passes: it lies within
            // ReferenceRadius of an edge, it lies inside the space, or it lies within the box
            // grown by 1 ft on every side. Accepted points are stored flattened.
            void TryAdd(XYZ p)
            {
                if (p == null) return;
                // Moving the point to origin.Z lets projection and the space test work at the
                // room's height instead of the door's insertion height.
                var flat = new XYZ(p.X, p.Y, origin.Z);
                bool near = false;
                foreach (WallSegment seg in boundary)
                {
                    try
                    {
                        IntersectionResult r = seg.Boundary.Project(flat);
                        if (r != null && r.Distance < ReferenceRadius)
                        {
                            near = true;
                            break;
                        }
                    }
                    catch { }
                }
                if (!near && space != null)
                {
                    try { near = space.IsPointInSpace(flat); }
                    catch { }
                }
                if (!near)
                    near = p.X >= minX - 1.0 && p.X <= maxX + 1.0 && p.Y >= minY - 1.0 && p.Y <= maxY + 1.0;
                // Doors are not de-duplicated, so one door reached through two links appears
                // twice.
                if (near) points.Add(flat);
            }

            foreach (FamilyInstance door in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>())
            {
                TryAdd((door.Location as LocationPoint)?.Point);
            }

            // Doors in loaded links are included; GetLinkDocument returns null for unloaded links,
            // which are skipped.
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>())
            {
                Document linkDoc;
                try { linkDoc = link.GetLinkDocument(); }
                catch { linkDoc = null; }
                if (linkDoc == null) continue;

                Transform transform;
                try { transform = link.GetTotalTransform(); }
                catch { transform = Transform.Identity; }

                foreach (FamilyInstance door in new FilteredElementCollector(linkDoc)
                    .OfCategory(BuiltInCategory.OST_Doors)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>())
                {
                    XYZ p = (door.Location as LocationPoint)?.Point;
                    if (p != null) TryAdd(transform.OfPoint(p));
                }
            }

            // Sorting by plan distance to the origin makes the first entry the door closest to the
            // room's centroid or location point.
            return points.OrderBy(p => PlanGeometry.Flatten(p - origin).GetLength()).ToList();
        }

        // ==========================================================
        // POSIÇÕES AO LADO DA PORTA
        // ==========================================================

        private static void AddSlotsNear(XYZ point, List<WallSegment> boundary, List<(XYZ pos, WallSegment wall)> slots)
        {
            WallSegment nearest = default;
            double bestDist = double.MaxValue;
            bool found = false;
            foreach (WallSegment seg in boundary)
            {
                try
                {
                    // The nearest edge is chosen by projection distance; a failed projection
                    // counts as infinitely far away.
                    double d = seg.Boundary.Project(point)?.Distance ?? double.MaxValue;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        nearest = seg;
                        found = true;
                    }
                }
                catch { }
            }
            if (!found) return;

            Curve curve = nearest.Boundary;
            double length = curve.Length;
            // Edges shorter than MinSpacing yield no slots, and the caller moves on to the next
            // door.
            if (length < MinSpacing) return;

            // Worked example: on a 10 ft edge with the door at t = 0.3, start is 3 ft and side +1
            // comes first. That side gives 4.80, 5.63, 6.45, 7.27, 8.09 and 8.91 ft, stopping
            // before 9.73 exceeds 10 − 0.66. Side −1 gives only 1.20 ft, since 0.38 ft falls
            // inside the end margin.
            double t = ParameterAlong(curve, point);
            double start = t * length;
            foreach (int side in SideSigns(curve, t))
            {
                for (int i = 0; i < MaxStepsPerSide; i++)
                {
                    double offset = start + side * (FirstStep + i * StepIncrement);
                    // Offsets move steadily away from the door, so once one passes an edge margin,
                    // every later step on that side would too.
                    if (offset < EndMargin || offset > length - EndMargin) break;
                    XYZ pos;
                    try { pos = curve.Evaluate(offset / length, true); }
                    catch { break; }
                    slots.Add((pos, nearest));
                }
            }
        }

        /// <summary>Primeiro o lado com mais aresta livre, depois o oposto.</summary>
        private static IEnumerable<int> SideSigns(Curve curve, double t)
        {
            int first = 1;
            try
            {
                double hi = Math.Min(1.0, t + 0.05);
                double lo = Math.Max(0.0, t - 0.05);
                // For t ≤ 0.5 the edge is longer toward its end point, so +1 comes first; both
                // signs are always yielded.
                first = 1.0 - t >= t ? 1 : -1;
                if (Math.Abs(hi - lo) < Tolerance) first = 1;
            }
            catch { }
            yield return first;
            yield return -first;
        }

        /// <summary>Parâmetro normalizado (0..1) da projeção em planta de <paramref name="point"/> sobre a corda da curva.</summary>
        private static double ParameterAlong(Curve curve, XYZ point)
        {
            try
            {
                // The chord between the end points is used, not the curve itself, so on arcs the
                // result is only approximate. Example: chord (0,0)→(10,0) and point (12,3) give
                // 1.2, which is clamped to 1.
                XYZ start = curve.GetEndPoint(0);
                XYZ dir = curve.GetEndPoint(1) - start;
                double lenSq = dir.DotProduct(dir);
                if (lenSq < Tolerance) return 0.0;
                var flat = new XYZ(point.X, point.Y, start.Z);
                return Math.Max(0.0, Math.Min(1.0, (flat - start).DotProduct(dir) / lenSq));
            }
            catch
            {
                return 0.0;
            }
        }

        // ==========================================================
        // DISTRIBUIÇÃO UNIFORME NO PERÍMETRO
        // ==========================================================

        private static void DistributeAlongBoundary(List<WallSegment> boundary, int count, List<Footprint> footprints,
            List<XYZ> existing, List<(XYZ pos, WallSegment wall)> slots)
        {
            // Perimeter length is the sum of the stored edge lengths; all edges are sampled in
            // list order as one continuous path.
            double total = boundary.Sum(s => s.Offset);
            if (total < Tolerance) return;

            // This branch runs only for count ≥ 2, so samples equals count * 5. Example: count 2
            // on a 40 ft perimeter gives 10 targets at 2, 6, 10, …, 38 ft.
            int samples = Math.Max(count, count * SlotsPerSwitch);
            for (int i = 0; i < samples; i++)
            {
                double target = (i + 0.5) / samples * total;
                double walked = 0.0;
                // Defaulting to the last edge covers a target that rounding pushes just past the
                // total. In that case walked ends at the total, and `along` is clamped to 0 below.
                int index = boundary.Count - 1;
                for (int j = 0; j < boundary.Count; j++)
                {
                    if (target <= walked + boundary[j].Offset)
                    {
                        index = j;
                        break;
                    }
                    walked += boundary[j].Offset;
                }

                WallSegment seg = boundary[index];
                double length = seg.Offset;
                double along = target - walked;
                if (along < 0.0) along = 0.0;
                if (along > length) along = length;
                // Long edges keep EndMargin clearance at both ends; edges of MinSpacing or less
                // use their midpoint only.
                if (length > MinSpacing)
                {
                    if (along < EndMargin) along = EndMargin;
                    else if (along > length - EndMargin) along = length - EndMargin;
                }
                else
                {
                    along = length * 0.5;
                }

                // Samples with no free offset are dropped. Neighbouring samples can shift onto the
                // same point, and the spacing check in PlaceSwitches sorts such repeats out.
                double valid = FindFreeOffset(seg, along, footprints, existing);
                if (valid < 0.0) continue;
                XYZ pos;
                try { pos = seg.Boundary.Evaluate(length > Tolerance ? valid / length : 0.0, true); }
                catch { continue; }
                slots.Add((pos, seg));
            }
        }

        /// <summary>
        /// Offset livre mais próximo de <paramref name="along"/> (alternando direita/esquerda),
        /// fora dos footprints e afastado das tomadas; -1 quando não há.
        /// </summary>
        private static double FindFreeOffset(WallSegment segment, double along, List<Footprint> footprints, List<XYZ> existing)
        {
            double length = segment.Offset;
            double min, max;
            // On short edges the search range collapses to the midpoint, so only that single point
            // is tested.
            if (length > MinSpacing)
            {
                min = EndMargin;
                max = length - EndMargin;
            }
            else
            {
                min = max = length * 0.5;
            }

            // An offset fails when its point cannot be evaluated, lies inside any footprint, or
            // comes within MinSpacing of an existing fixture. Slots chosen earlier are not
            // considered here.
            bool IsFree(double offset)
            {
                XYZ p;
                try { p = segment.Boundary.Evaluate(length > Tolerance ? offset / length : 0.0, true); }
                catch { return false; }
                if (footprints != null)
                {
                    foreach (Footprint f in footprints)
                        if (f.ContainsPoint(p)) return false;
                }
                if (existing != null)
                {
                    foreach (XYZ e in existing)
                        if (PlanGeometry.Flatten(e - p).GetLength() < MinSpacing) return false;
                }
                return true;
            }

            if (IsFree(along)) return along;
            if (max - min < Tolerance) return -1.0;

            // The search alternates sides, trying +0.66 then −0.66, then +1.31 then −1.31, and so
            // on; right is tried first at each step. It stops once both directions leave [min,
            // max].
            for (int step = 1; step <= MaxShiftSteps; step++)
            {
                double shift = step * ShiftStep;
                double right = along + shift;
                if (right <= max && IsFree(right)) return right;
                double left = along - shift;
                if (left >= min && IsFree(left)) return left;
                if (along + shift > max && along - shift < min) break;
            }
            return -1.0;
        }

        // ==========================================================
        // TOMADAS já existentes (pontos em planta)
        // ==========================================================

        private static List<XYZ> CollectFixturePoints(Document doc, double minX, double minY, double maxX, double maxY)
        {
            // Margem para pegar as tomadas da parede do ambiente mesmo com os pontos levemente fora da caixa
            var bb = new Outline(new XYZ(minX - 3, minY - 3, -10000), new XYZ(maxX + 3, maxY + 3, 10000));

            // Fixtures without a point location are dropped; the rest are flattened to plan so
            // distances ignore mounting height.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new BoundingBoxIntersectsFilter(bb))
                .Cast<FamilyInstance>()
                .Select(d => (d.Location as LocationPoint)?.Point)
                .Where(p => p != null)
                .Select(p => PlanGeometry.Flatten(p))
                .ToList();
        }

        // ==========================================================
        // INSERÇÃO
        // ==========================================================

        private static FamilyInstance CreateSwitch(Document doc, FamilySymbol symbol, WallSegment segment,
            Level level, XYZ position, XYZ origin)
        {
            Wall host = segment.Wall;
            // Points on virtual edges and non-wall edges keep their boundary position unchanged.
            XYZ onWall = host != null ? PlanGeometry.ProjectToWall(host, position) : position;
            // Z is zeroed here; the final height is applied by SetElevationPoint after insertion.
            var insertion = new XYZ(onWall.X, onWall.Y, 0.0);

            // Direção para dentro do ambiente
            XYZ inward;
            try
            {
                double t = ParameterAlong(segment.Boundary, position);
                // The chord parameter serves as the normalized curve parameter, giving the tangent
                // near the chosen point.
                XYZ tangent = PlanGeometry.Flatten(segment.Boundary.ComputeDerivatives(t, true).BasisX);
                if (tangent.GetLength() < Tolerance) tangent = XYZ.BasisX;
                tangent = tangent.Normalize();
                // The normal is the tangent turned +90° in plan, flipped when needed to point
                // toward the origin. Example: tangent (1,0) gives normal (0,1), which is kept when
                // the origin lies at a greater Y than the insertion.
                XYZ normal = new XYZ(-tangent.Y, tangent.X, 0.0).Normalize();
                inward = normal.DotProduct(PlanGeometry.Flatten(origin) - PlanGeometry.Flatten(insertion)) > 0.0
                    ? normal
                    : normal.Negate();
            }
            catch
            {
                // If the derivative fails, the switch simply faces straight toward the origin.
                inward = PlanGeometry.Flatten(origin - insertion);
                if (inward.GetLength() < Tolerance) inward = XYZ.BasisX;
                inward = inward.Normalize();
            }

            FamilyInstance instance = null;
            bool hosted = false;
            if (host != null)
            {
                try
                {
                    // Hosted insertion is tried first; Revit rejections fall through to an
                    // unhosted, level-based insert.
                    instance = doc.Create.NewFamilyInstance(insertion, symbol, host, level, StructuralType.NonStructural);
                    hosted = instance != null;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { instance = null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { instance = null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { instance = null; }
            }

            if (instance == null)
            {
                try
                {
                    // Returning null lets PlaceSwitches move on to the next candidate.
                    instance = doc.Create.NewFamilyInstance(insertion, symbol, level, StructuralType.NonStructural);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { return null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
            }

            if (instance == null) return null;

            try
            {
                // Regeneration is needed so that FacingOrientation reflects the placed instance.
                doc.Regenerate();
                XYZ facing = PlanGeometry.Flatten(instance.FacingOrientation);
                if (facing.GetLength() > Tolerance)
                {
                    facing = facing.Normalize();
                    // Hosted instances are flipped first; if the flip is refused or the result
                    // still faces away from the room, they are rotated 180° about the insertion
                    // point.
                    if (hosted)
                    {
                        if (facing.DotProduct(inward) < 0.0)
                        {
                            bool flipped;
                            try { flipped = instance.flipFacing(); }
                            catch { flipped = false; }
                            doc.Regenerate();
                            if (!flipped || PlanGeometry.Flatten(instance.FacingOrientation).DotProduct(inward) < 0.0)
                                PlanGeometry.RotateElementAround(doc, instance, insertion, Math.PI);
                        }
                    }
                    else
                    {
                        // Unhosted instances are rotated by the signed angle from their current
                        // facing to the inward direction.
                        double angle = PlanGeometry.SignedAngleBetween(facing, inward);
                        if (Math.Abs(angle) > 0.0001)
                            PlanGeometry.RotateElementAround(doc, instance, insertion, angle);
                    }
                }
            }
            catch { }

            // Elevation is set even when orientation failed, because errors in that step are
            // swallowed above.
            ParamWriter.SetElevacaoDoPonto(instance, SwitchHeight);
            return instance;
        }
    }
}
