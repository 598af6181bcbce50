/*
 * Places switch family instances along the outline of a space, or of a plan box when there is no
 * space, and returns them with a diagnostic message. BuildWallSet turns the outline into segments:
 * the space's largest boundary loop, the walls crossing the box, or the box rectangle. For one
 * switch, candidates are offset beside door points nearest the interior point, or beside the
 * longest segment's midpoint. For several, evenly spaced perimeter points are shifted off door
 * openings and nearby fixtures. Each candidate is checked for spacing, created hosted on its wall
 * when possible, turned to face inward and given its elevation, which needs an open transaction on
 * doc.
 */
#nullable disable

using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace FenbeLio.Revit.Builders
{
    /// <summary>
    /// Posicionamento dos interruptores de um espaço.
    /// <para>
    /// Um só interruptor vai ao lado das portas do espaço. Sem porta, vai a partir
    /// do meio da maior parede.
    /// </para>
    /// <para>
    /// Vários interruptores são distribuídos em partes iguais do contorno, fora dos
    /// vãos de porta e longe de tomadas existentes.
    /// </para>
    /// <para>
    /// O interruptor é hospedado na parede, ou inserido sem hospedeiro, e orientado
    /// para dentro do espaço.
    /// </para>
    /// </summary>
    public static class InterruptorPositioner
    {
        /// <summary>
        /// Lengths below are in Revit internal feet, and each trailing comment gives the metric
        /// value; for example 0.55 m / 0.3048 gives 1.8045 ft.
        /// </summary>
        private const double OneMeter = 3.280839895013123;           // 1 m
        private const double SwitchElevation = 3.608923884514436;    // 1,10 m
        private const double ZeroOffset = 0;
        private const double FirstDoorOffset = 1.804461942257218;    // 55 cm
        private const double VerticalStep = 0.6561679790026247;      // 20 cm
        private const double MinClearance = 1.3123359580052494;      // 40 cm
        private const double DoorStep = 0.8202099737532808;          // 25 cm
        private const double DoorNearWall = 6.561679790026246;       // 2 m

        /// <summary>
        /// Passed to DoorScanner.Find for the door openings that the multi-switch spread avoids.
        /// </summary>
        private const double DoorTolerance = 0.49212598425196846;    // 15 cm

        /// <summary>
        /// Used three ways: the gap kept from each segment end, the step of the free-spot search,
        /// and the minimum spacing between switches created in one call.
        /// </summary>
        private const double EdgeMargin = 0.6561679790026247;        // 20 cm
        private const double Tolerance = 1e-6;                       // tolerância geométrica (pés)
        /// <summary>
        /// With a 55 cm first offset and 25 cm steps, 40 steps reach 0.55 + 39 × 0.25 = 10.30 m
        /// from the door on each side.
        /// </summary>
        private const int MaxDoorSteps = 40;
        /// <summary>
        /// Thirty steps of EdgeMargin (20 cm) let the search move up to 6 m each way from its
        /// target.
        /// </summary>
        private const int MaxSearchSteps = 30;       // passos ao longo do segmento até achar lugar livre

        /// <summary>
        /// Coloca até <paramref name="count"/> interruptores no contorno do espaço.
        /// Retorna os FamilyInstances criados.
        /// </summary>
        public static System.Collections.Generic.List<FamilyInstance> Place(
            Document doc, FamilySymbol switchSymbol, Space space,
            double bboxMinX, double bboxMinY, double bboxMaxX, double bboxMaxY, Level level,
            int count, out string diag)
        {
            // A count of zero or less returns an empty list and leaves diag null.
            diag = null;
            var instances = new System.Collections.Generic.List<FamilyInstance>();
            if (count <= 0) return instances;
            // An inactive symbol must be activated before it can be instanced, and Regenerate
            // makes the activation take effect.
            if (!switchSymbol.IsActive)
            {
                switchSymbol.Activate();
                doc.Regenerate();
            }

            // BuildWallSet also sets center, the interior point used to sort doors and to decide
            // which way each switch faces.
            var walls = BuildWallSet(
                doc, space, bboxMinX, bboxMinY, bboxMaxX, bboxMaxY,
                out XYZ center, out string wallDiag);
            // The set is empty only when the fallback rectangle collapses to a point, because
            // every other path adds at least one segment.
            if (walls.Count == 0)
            {
                diag = wallDiag ?? "Não foi possível obter o contorno do ambiente.";
                return instances;
            }

            // Existing electrical fixtures are flattened to z = 0, so all spacing tests below
            // compare plan distances only.
            var switches = CollectClutter(doc, bboxMinX, bboxMinY, bboxMaxX, bboxMaxY);
            // vãos de porta, evitados na distribuição pelo contorno
            var doors = DoorScanner.Find(doc, DoorTolerance);
            var slots = new System.Collections.Generic.List<(XYZ p, WallSeg wall)>();
            // espaço sem portas → interruptores na maior parede do contorno, a partir do meio dela.
            bool appliedNoDoorFallback = false;
            // The single-switch path ignores the door openings and the fixture spacing at this
            // stage; fixtures are checked only when slots are turned into instances.
            if (count == 1)
            {
                // 1 interruptor: ao lado das portas do espaço, da mais próxima do centro em diante.
                var primaries = CollectDoorPoints(doc, space, walls, center,
                    bboxMinX, bboxMinY, bboxMaxX, bboxMaxY);
                var choices = new System.Collections.Generic.List<XYZ>();
                if (primaries.Count > 0) choices.AddRange(primaries);
                else
                {
                    appliedNoDoorFallback = true;
                    // When no door is near, the longest segment is used, and its normalized
                    // parameter 0.5 is its midpoint.
                    var wall = walls.OrderByDescending(w => w.Length).First();
                    choices.Add(wall.Curve.Evaluate(0.5, normalized: true));
                }
                foreach (var p in choices)
                {
                    // One point can add many slots, stepping both ways along its nearest segment,
                    // so later slots serve as fallbacks if earlier ones collide.
                    PlaceOnWall(p, walls, slots);
                    // The limit is checked only after a whole door is processed, so slots can
                    // exceed 9; only the first accepted slot is used when count is 1.
                    if (slots.Count >= 9) break;
                }
            }
            else
            {
                // Adds at most count slots, one per equal share of the perimeter that has a free
                // spot.
                PlaceOnWallPerimeter(walls, count, doors, switches, slots);
            }

            if (slots.Count == 0)
            {
                diag = "Não foi possível calcular posições de interruptor no contorno.";
                return instances;
            }

            // Slots are used in list order, so for one switch the door closest to the interior
            // point is tried first.
            foreach (var slot in slots)
            {
                if (instances.Count >= count) break;
                var pos = slot.p;
                // Não duplicar dentro do próprio lote nem em cima de ponto já existente.
                if (switches.Any(sw => GeomUtils.Flatten(sw - pos).GetLength() < MinClearance)) continue;
                // Rejects a slot within 20 cm of an instance already created in this loop,
                // measured from its location point.
                if (instances.Any(i =>
                {
                    var q = (i.Location as LocationPoint)?.Point;
                    return q != null && GeomUtils.Flatten(q - pos).GetLength() < EdgeMargin;
                })) continue;
                // A null result means both hosted and unhosted creation failed; that slot is
                // skipped and the next one is tried.
                var inst = HostAndOrient(doc, switchSymbol, slot.wall, level, pos, center);
                if (inst != null) instances.Add(inst);
            }

            // Only one message survives, in this order: nothing placed, fewer than requested,
            // door-less fallback used, then any outline note from BuildWallSet.
            if (instances.Count == 0)
                diag = "Nenhum interruptor pôde ser inserido (verifique se a família não é hospedada em parede — paredes vinculadas não aceitam hospedagem).";
            else if (instances.Count < count)
                diag = $"{count} interruptor(es) solicitado(s); {instances.Count} posicionado(s) " +
                       "(parede insuficiente ou colisão com tomada).";
            else if (appliedNoDoorFallback)
                // tudo certo, mas sem porta — informa no diagnóstico
                diag = wallDiag != null
                    ? wallDiag + " Sem porta: interruptores na maior aresta."
                    : "Nenhuma porta encontrada; interruptores colocados na maior parede do contorno.";
            else if (wallDiag != null)
                diag = wallDiag;
            return instances;
        }

        // --- contorno em segmentos (unidades internas) ---

        private static System.Collections.Generic.List<WallSeg> BuildWallSet(
            Document doc, Space space,
            double bboxMinX, double bboxMinY, double bboxMaxX, double bboxMaxY,
            out XYZ center, out string diag)
        {
            // Returns the segments used for placement; segments not taken from a wall carry a null
            // Wall, and such switches are inserted without a host.
            diag = null;
            var segs = new System.Collections.Generic.List<WallSeg>();

            if (space != null)
            {
                // Finish places the boundary on the wall finish faces, so switch positions lie on
                // the room side of each wall.
                var opts = new SpatialElementBoundaryOptions
                {
                    SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish,
                };
                // The space's own location point is the fallback interior point; without one, the
                // box centre is used at z = 0.
                var sloc = (space.Location as LocationPoint)?.Point
                           ?? MakeCenter(bboxMinX, bboxMinY, bboxMaxX, bboxMaxY);
                System.Collections.Generic.IList<System.Collections.Generic.IList<BoundarySegment>> loops = null;
                // A failure reading the boundary is treated the same as a space with no boundary.
                try { loops = space.GetBoundarySegments(opts); }
                catch { loops = null; }

                System.Collections.Generic.List<XYZ> outerLoop = null;
                System.Collections.Generic.IList<BoundarySegment> outer = null;
                // The loop with the largest absolute area is taken as the outer one, so inner
                // loops such as column islands are ignored; with loop areas of 20 and 1, the loop
                // of area 20 is kept.
                double bestArea = -1;
                if (loops != null)
                    foreach (var loop in loops)
                    {
                        var pts = GeomUtils.LoopVertices(loop);
                        double a = System.Math.Abs(GeomUtils.SignedArea(pts));
                        if (a > bestArea)
                        {
                            bestArea = a;
                            outer = loop;
                            outerLoop = pts;
                        }
                    }

                if (outer != null)
                {
                    foreach (var seg in outer)
                    {
                        Curve curve;
                        // A segment whose curve cannot be read is skipped, which leaves a gap in
                        // the perimeter length.
                        try { curve = seg.GetCurve(); }
                        catch { continue; }
                        if (curve == null) continue;
                        // The boundary element may be a room separator or some other non-wall
                        // element, and then Wall is null.
                        var wall = doc.GetElement(seg.ElementId) as Wall;
                        segs.Add(new WallSeg
                        {
                            Curve = curve,
                            Wall = wall,
                            Length = curve.Length,
                        });
                    }
                }

                if (segs.Count > 0)
                {
                    // The interior point comes from GeomUtils.InteriorProbe on the outer loop,
                    // with the space location point used when it returns null.
                    center = GeomUtils.InteriorProbe(outerLoop) ?? sloc;
                    return segs;
                }

                // With no usable segments, the box rectangle is used at the height of the fallback
                // point.
                diag = "Espaço sem contorno legível; usando a bounding box do espaço.";
                center = sloc;
                AddRectSegments(segs, bboxMinX, bboxMinY, bboxMaxX, bboxMaxY, center.Z);
                return segs;
            }

            // sem espaço: segmentos das paredes que cruzam a área
            center = MakeCenter(bboxMinX, bboxMinY, bboxMaxX, bboxMaxY);
            // The outline spans ±10000 ft vertically, so walls on every level within the plan box
            // are collected.
            var outline = new Outline(
                new XYZ(bboxMinX, bboxMinY, -10000),
                new XYZ(bboxMaxX, bboxMaxY, 10000));
            var wallFilter = new BoundingBoxIntersectsFilter(outline);
            // Segments follow collector order, not a traced loop, so the perimeter walk adds up
            // wall lengths in that order.
            foreach (Wall w in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_Walls)
                     .OfClass(typeof(Wall))
                     .WherePasses(wallFilter)
                     .Cast<Wall>())
            {
                // Walls without a location curve are skipped, and the rectangle is used only if
                // none remain.
                var curve = (w.Location as LocationCurve)?.Curve;
                if (curve == null) continue;
                segs.Add(new WallSeg { Curve = curve, Wall = w, Length = curve.Length });
            }
            if (segs.Count == 0)
                AddRectSegments(segs, bboxMinX, bboxMinY, bboxMaxX, bboxMaxY, center.Z);
            return segs;
        }

        private static void AddRectSegments(
            System.Collections.Generic.List<WallSeg> segs,
            double minX, double minY, double maxX, double maxY, double z)
        {
            // The four corners are added in order a→b→c2→d2→a, which gives a closed rectangle at
            // height z.
            var a = new XYZ(minX, minY, z);
            var b = new XYZ(maxX, minY, z);
            var c2 = new XYZ(maxX, maxY, z);
            var d2 = new XYZ(minX, maxY, z);
            AddLine(segs, a, b);
            AddLine(segs, b, c2);
            AddLine(segs, c2, d2);
            AddLine(segs, d2, a);
        }

        private static void AddLine(System.Collections.Generic.List<WallSeg> segs, XYZ a, XYZ b)
        {
            // Sides shorter than Tolerance are dropped, so a box of zero width produces only two
            // segments.
            if (a.DistanceTo(b) < Tolerance) return;
            var line = Line.CreateBound(a, b);
            segs.Add(new WallSeg { Curve = line, Wall = null, Length = line.Length });
        }

        /// <summary>
        /// The centre is placed at z = 0 whatever the level.
        /// </summary>
        private static XYZ MakeCenter(
            double minX, double minY, double maxX, double maxY)
            => new((minX + maxX) * 0.5, (minY + maxY) * 0.5, 0);

        /// <summary>
        /// Portas (do modelo e dos vínculos) junto ao contorno, dentro do espaço ou na
        /// área, ordenadas da mais próxima do centro para a mais distante.
        /// </summary>
        private static System.Collections.Generic.List<XYZ> CollectDoorPoints(
            Document doc, Space space, System.Collections.Generic.List<WallSeg> walls,
            XYZ center, double minX, double minY, double maxX, double maxY)
        {
            var points = new System.Collections.Generic.List<XYZ>();

            // A door counts if it lies within 2 m of any segment, or inside the space, or inside
            // the box widened by 1 ft. The point stored is the door point moved to the interior
            // point's height.
            void Consider(XYZ pt)
            {
                if (pt == null) return;
                var probe = new XYZ(pt.X, pt.Y, center.Z);
                bool inside = false;
                foreach (var w in walls)
                {
                    try
                    {
                        // Project on a bounded curve gives the nearest point on the curve, so a
                        // door off the end of a segment is measured to that segment's endpoint.
                        var pr = w.Curve.Project(probe);
                        if (pr != null && pr.Distance < DoorNearWall)
                        {
                            inside = true;
                            break;
                        }
                    }
                    catch { }
                }
                if (!inside && space != null)
                {
                    try { inside = space.IsPointInSpace(probe); }
                    catch { }
                }
                if (!inside)
                    inside = pt.X >= minX - 1 && pt.X <= maxX + 1 &&
                             pt.Y >= minY - 1 && pt.Y <= maxY + 1;
                if (inside) points.Add(probe);
            }

            foreach (FamilyInstance door in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_Doors)
                     .OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>())
            {
                Consider((door.Location as LocationPoint)?.Point);
            }
            // Linked documents are searched too; links whose document cannot be loaded are
            // skipped.
            foreach (RevitLinkInstance link in new FilteredElementCollector(doc)
                     .OfClass(typeof(RevitLinkInstance))
                     .Cast<RevitLinkInstance>())
            {
                Document linkDoc = null;
                try { linkDoc = link.GetLinkDocument(); }
                catch { linkDoc = null; }
                if (linkDoc == null) continue;
                Transform tr;
                // If the transform cannot be read, the identity is used, so linked door points are
                // then taken in the link's own coordinates.
                try { tr = link.GetTotalTransform(); }
                catch { tr = Transform.Identity; }
                foreach (FamilyInstance linkedDoor in new FilteredElementCollector(linkDoc)
                         .OfCategory(BuiltInCategory.OST_Doors)
                         .OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>())
                {
                    var p = (linkedDoor.Location as LocationPoint)?.Point;
                    if (p != null) Consider(tr.OfPoint(p));
                }
            }
            // Doors are sorted by plan distance from the interior point, which sets the order in
            // which Place tries them.
            return points.OrderBy(p => GeomUtils.Flatten(p - center).GetLength()).ToList();
        }

        /// <summary>
        /// Na parede mais próxima de <paramref name="pt"/>, gera posições dos dois
        /// lados: a primeira a 55 cm, as demais de 25 em 25 cm.
        /// </summary>
        private static void PlaceOnWall(
            XYZ pt, System.Collections.Generic.List<WallSeg> walls,
            System.Collections.Generic.List<(XYZ p, WallSeg wall)> slots)
        {
            // The host is the segment nearest pt; if every projection fails or returns null, no
            // slots are added.
            WallSeg host = default;
            double minDist = double.MaxValue;
            bool found = false;
            foreach (var w in walls)
            {
                try
                {
                    double dist = w.Curve.Project(pt)?.Distance ?? double.MaxValue;
                    if (dist < minDist)
                    {
                        minDist = dist;
                        host = w;
                        found = true;
                    }
                }
                catch { }
            }
            if (!found) return;
            var curve = host.Curve;
            double wlen = curve.Length;
            // Segments shorter than 40 cm get no slots.
            if (wlen < MinClearance) return;
            double t = ProjectParam(curve, pt);
            // t comes from the chord between the endpoints, so on an arc start is only close to
            // the true arc distance of the projected point.
            double start = t * wlen;
            foreach (int side in SideOrder(curve, t))
            {
                for (int step = 0; step < MaxDoorSteps; step++)
                {
                    // On a 5 m segment with the door at 3 m, side +1 gives about 3.55, 3.80 … up
                    // to the 4.80 m margin, then side −1 gives 2.45, 2.20 … down to about 0.20 m.
                    double along = start + side * (FirstDoorOffset + step * DoorStep);
                    // A position past the edge margin ends that side, because later steps only
                    // move further out.
                    if (along < EdgeMargin || along > wlen - EdgeMargin) break;
                    XYZ p;
                    try { p = curve.Evaluate(along / wlen, normalized: true); }
                    catch { break; }
                    slots.Add((p, host));
                }
            }
        }

        /// <summary>Lado de busca: primeiro em direção à parte mais longa da parede, depois o oposto.</summary>
        private static System.Collections.Generic.IEnumerable<int> SideOrder(Curve curve, double t)
        {
            // The first side is the longer remaining part: at t = 0.3 the part ahead is 0.7, so +1
            // comes first. Both sides are always yielded.
            int first = 1;
            try
            {
                double hi = System.Math.Min(1.0, t + 0.05);
                double lo = System.Math.Max(0.0, t - 0.05);
                first = 1.0 - t >= t ? 1 : -1;
                if (System.Math.Abs(hi - lo) < Tolerance) first = 1;
            }
            catch { }
            yield return first;
            yield return -first;
        }

        /// <summary>Divide o contorno em K partes iguais e posiciona em cada encontro.</summary>
        private static void PlaceOnWallPerimeter(
            System.Collections.Generic.List<WallSeg> walls, int k,
            System.Collections.Generic.List<DoorSeg> doors,
            System.Collections.Generic.List<XYZ> switches,
            System.Collections.Generic.List<(XYZ p, WallSeg wall)> slots)
        {
            // Each switch gets an equal share of the summed segment lengths, and its point is the
            // middle of that share.
            double total = walls.Sum(w => w.Length);
            if (total < Tolerance) return;
            for (int i = 0; i < k; i++)
            {
                // With k = 2 and a 20 m perimeter, the targets are 5 m and 15 m.
                double targetDist = ((i + 0.5) / k) * total;
                double acc = 0;
                // The last segment is the default, so a target left past the sum by rounding still
                // maps to a segment.
                int wi = walls.Count - 1;
                for (int j = 0; j < walls.Count; j++)
                {
                    if (targetDist <= acc + walls[j].Length) { wi = j; break; }
                    acc += walls[j].Length;
                }
                var wall = walls[wi];
                double wlen = wall.Length;
                double localDist = targetDist - acc;
                if (localDist < 0) localDist = 0;
                if (localDist > wlen) localDist = wlen;
                // Segments longer than 40 cm keep 20 cm clear of each end; shorter ones use only
                // their midpoint.
                if (wlen > MinClearance)
                {
                    if (localDist < EdgeMargin) localDist = EdgeMargin;
                    else if (localDist > wlen - EdgeMargin) localDist = wlen - EdgeMargin;
                }
                else localDist = wlen * 0.5;   // parede curta: no meio
                // A negative result means no free spot was found, and that share gets no switch.
                double found = FindFreeDistance(wall, localDist, doors, switches);
                if (found < 0) continue;
                try
                {
                    var p = wall.Curve.Evaluate(
                        wlen > Tolerance ? found / wlen : 0,
                        normalized: true);
                    slots.Add((p, wall));
                }
                catch { continue; }
            }
        }

        /// <summary>Ponto do segmento fora dos vãos de porta e a ≥ 40 cm de tomadas; busca a partir de target.</summary>
        private static double FindFreeDistance(
            WallSeg w, double target, System.Collections.Generic.List<DoorSeg> doors, System.Collections.Generic.List<XYZ> switches)
        {
            double wlen = w.Length;
            double minDist, maxDist;
            // The search range is the segment less its end margins; a short segment has only its
            // midpoint to try.
            if (wlen > MinClearance) { minDist = EdgeMargin; maxDist = wlen - EdgeMargin; }
            else { minDist = maxDist = wlen * 0.5; }
            // The target is tried first. Then the search alternates +delta and −delta in 20 cm
            // steps, and stops once both directions are past the range.
            if (Free(target)) return target;
            if (maxDist - minDist < Tolerance) return -1;
            for (int i = 1; i <= MaxSearchSteps; i++)
            {
                // Example: with a fixture on the segment at 2.0 m and target 2.0 m, 2.2 and 1.8
                // are within 40 cm and rejected; 2.4 is exactly 40 cm away, is not less than the
                // limit, and is returned.
                double delta = i * EdgeMargin;
                double cand = target + delta;
                if (cand <= maxDist && Free(cand)) return cand;
                cand = target - delta;
                if (cand >= minDist && Free(cand)) return cand;
                if (target + delta > maxDist && target - delta < minDist) break;
            }
            return -1;

            // A point is free if no door opening collides with it and every fixture is at least 40
            // cm away in plan; a point that cannot be evaluated counts as blocked.
            bool Free(double tdist)
            {
                XYZ pt;
                try
                {
                    pt = w.Curve.Evaluate(wlen > Tolerance ? tdist / wlen : 0, normalized: true);
                }
                catch
                {
                    return false;
                }
                if (doors != null)
                    foreach (var door in doors)
                        if (door.CollidesWith(pt)) return false;
                if (switches != null)
                    foreach (var sw in switches)
                        if (GeomUtils.Flatten(sw - pt).GetLength() < MinClearance) return false;
                return true;
            }
        }

        /// <summary>
        /// Returns the clamped chord parameter from 0 to 1. The point is lifted to the start height
        /// first, so its height does not count. For chord (0,0)→(10,0), point (3,5) gives 0.3 and
        /// point (−2,1) gives 0; a degenerate chord gives 0, as does any error.
        /// </summary>
        private static double ProjectParam(Curve curve, XYZ ptLoose)
        {
            try
            {
                var p = curve.GetEndPoint(0);
                var v = curve.GetEndPoint(1) - p;
                double len2 = v.DotProduct(v);
                if (len2 < Tolerance) return 0;
                var probe = new XYZ(ptLoose.X, ptLoose.Y, p.Z);
                return System.Math.Max(
                    0.0,
                    System.Math.Min(1.0, (probe - p).DotProduct(v) / len2));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Pontos elétricos existentes na área (folga de 3 pés), projetados no plano.</summary>
        private static System.Collections.Generic.List<XYZ> CollectClutter(
            Document doc, double minX, double minY, double maxX, double maxY)
        {
            // The box is widened by 3 ft on each side and spans the full height, so fixtures just
            // outside the area still block nearby spots.
            var outline = new Outline(
                new XYZ(minX - 3, minY - 3, -10000),
                new XYZ(maxX + 3, maxY + 3, 10000));
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(new BoundingBoxIntersectsFilter(outline))
                .Cast<FamilyInstance>()
                .Select(fi => (fi.Location as LocationPoint)?.Point)
                .Where(p => p != null)
                .Select(p => GeomUtils.Flatten(p))
                .ToList();
        }

        /// <summary>
        /// Cria o interruptor hospedado na parede do segmento. Se não há parede ou a
        /// hospedagem falha, o insere sem hospedeiro. Depois o orienta para o interior
        /// do espaço e grava a elevação do ponto.
        /// </summary>
        private static FamilyInstance HostAndOrient(
            Document doc, FamilySymbol switchSymbol, WallSeg seg,
            Level level, XYZ target, XYZ center)
        {
            var w = seg.Wall;
            // A hosted switch's point is projected onto the wall through
            // GeomUtils.ProjectOntoWall; the insertion point is then dropped to z = 0, and the
            // height is set later by the elevation parameter.
            var pos = w != null ? GeomUtils.ProjectOntoWall(w, target) : target;
            var p = new XYZ(pos.X, pos.Y, 0);
            XYZ real;
            FamilyInstance fi;
            bool hosted;
            try
            {
                double t = ProjectParam(seg.Curve, target);
                // The chord parameter is used as a normalized curve parameter, so the tangent is
                // taken at about the same place along the segment.
                var dir = GeomUtils.Flatten(seg.Curve.ComputeDerivatives(t, true).BasisX);
                if (dir.GetLength() < Tolerance)
                    dir = XYZ.BasisX;
                var u = dir.Normalize();
                // n is the tangent turned 90° anticlockwise and is flipped to point toward the
                // interior. For tangent (1,0,0), n is (0,1,0), and it is kept only if the interior
                // point has a larger Y than the switch.
                var n = new XYZ(-u.Y, u.X, 0).Normalize();
                real = n.DotProduct(GeomUtils.Flatten(center) - GeomUtils.Flatten(p)) > 0 ? n : n.Negate();
            }
            catch
            {
                // If the tangent cannot be read, the direction points straight from the switch to
                // the interior point, or along +X when they coincide.
                real = GeomUtils.Flatten(center - p);
                if (real.GetLength() < Tolerance) real = XYZ.BasisX;
                real = real.Normalize();
            }

            fi = null;
            hosted = false;
            if (w != null)
            {
                try
                {
                    // Only these Revit exceptions are caught; after any of them the instance is
                    // inserted on the level without a host.
                    fi = doc.Create.NewFamilyInstance(p, switchSymbol, w, level, StructuralType.NonStructural);
                    hosted = fi != null;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { fi = null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { fi = null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { fi = null; }
            }
            if (fi == null)
            {
                try
                {
                    fi = doc.Create.NewFamilyInstance(p, switchSymbol, level, StructuralType.NonStructural);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { return null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
            }
            if (fi == null) return null;

            // voltar a face do interruptor para o interior do espaço
            try
            {
                // Regenerate makes FacingOrientation reflect the placed instance before it is
                // compared with the wanted direction.
                doc.Regenerate();
                var f = GeomUtils.Flatten(fi.FacingOrientation);
                if (f.GetLength() > Tolerance)
                {
                    f = f.Normalize();
                    if (hosted)
                    {
                        // A hosted switch facing away is flipped first. If the flip fails or it
                        // still faces away, it is rotated by π about its point.
                        if (f.DotProduct(real) < 0)
                        {
                            bool flipped = false;
                            try { flipped = fi.flipFacing(); }
                            catch { flipped = false; }
                            doc.Regenerate();
                            if (!flipped || GeomUtils.Flatten(fi.FacingOrientation).DotProduct(real) < 0)
                                GeomUtils.RotateInstanceToDirection(doc, fi, p, System.Math.PI);
                        }
                    }
                    else
                    {
                        // An unhosted switch is rotated by the angle GeomUtils.Angle gives between
                        // its facing and the wanted direction, unless that angle is negligible.
                        var ang = GeomUtils.Angle(f, real);
                        if (System.Math.Abs(ang) > 1e-4)
                            GeomUtils.RotateInstanceToDirection(doc, fi, p, ang);
                    }
                }
            }
            catch { }

            // elevação do interruptor
            ParamWriter.SetElevacaoDoPonto(fi, SwitchElevation);
            // Orientation errors are ignored, so an instance is returned even if it may not face
            // inward.
            return fi;
        }
    }
}
