/*
 * Builds polyline routes between two model points as ordered PathSegment lists wrapped in
 * SegmentPath. RouteWithAnchors picks a strategy from the two endpoint kinds and hands each case
 * to stub routing, to RouteOrthogonal, or to a horizontal run followed by a vertical drop.
 * RouteOrthogonal tries, in turn, intersecting the connectors' approach directions, lead-ins,
 * straight lines, three axis-parallel legs and two-leg corners, scoring candidates against those
 * directions. The clearance routes lift to an absolute height, cross at that height, then descend
 * to an optional offset point beside the end. No state is shared between calls, and most segment
 * additions are gated by IsLongEnough.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
namespace App.Electrical
{

    public static class OrthogonalRouter
    {
        private const double Tolerance = 0.001;
        /// <summary>
        /// Shortest segment worth emitting, about 0.00833; IsLongEnough requires a strictly greater
        /// 3D distance, and DominantDirection treats endpoints closer than this as having no
        /// direction.
        /// </summary>
        private const double MinSegmentLength = 1.0 / 120.0;
        private const double BulgeOffset = 0.5;
        /// <summary>
        /// Stub length StubPoint uses when the connector direction roughly matches the way toward
        /// the target; otherwise it uses 0.5.
        /// </summary>
        private const double ShortOffset = 0.15;
        /// <summary>
        /// Offset below which, on exactly one horizontal axis, RouteOrthogonal treats two points as
        /// aligned; e.g. dx 0.3 with dy 5 counts as aligned in X.
        /// </summary>
        private const double AlignmentThreshold = 0.5905;
        /// <summary>
        /// Cosine of roughly 9.9 degrees. A leg counts as following a direction only when its
        /// normalized dot product is at least 0.985, and as opposing it only when the dot is at
        /// most -0.985.
        /// </summary>
        private const double ParallelCosine = 0.985;


        /// <summary>
        /// Chooses a router from the endpoint kinds. Both Alternate uses RouteWithStubs with the
        /// two connector directions, and neither Alternate uses RouteOrthogonal. A mix routes from
        /// the Alternate point using only pivotDirection, so startDirection and endDirection play
        /// no part in that case.
        /// </summary>
        public static SegmentPath RouteWithAnchors(XYZ start, XYZ end,
            ExportFormat startKind, ExportFormat endKind,
            XYZ pivotDirection = null, XYZ startDirection = null, XYZ endDirection = null,
            SheetKind mode = SheetKind.Primary)
        {
            bool anyAlternate = startKind == ExportFormat.Alternate || endKind == ExportFormat.Alternate;

            if (startKind == ExportFormat.Alternate && endKind == ExportFormat.Alternate)
            {
                return RouteWithStubs(start, end, startDirection, endDirection, mode);
            }
            else if (!anyAlternate)
            {
                return RouteOrthogonal(start, end, startDirection, endDirection);
            }
            else
            {
                // The Alternate point always becomes the route's origin, so its stub and
                // horizontal leg sit at that point's height; when the Alternate point was end,
                // Reversed is applied to the result.
                XYZ from = (startKind == ExportFormat.Alternate) ? start : end;
                XYZ to = (startKind == ExportFormat.Alternate) ? end : start;
                bool reverse = !(startKind == ExportFormat.Alternate);

                SegmentPath path = RouteHorizontalThenVertical(from, to, pivotDirection, mode);
                if (reverse)
                    path = path.Reversed();
                return path;
            }
        }

        /// <summary>
        /// Builds stub, middle, stub. In Alternate mode the stubs come from StubPoint and the
        /// middle from AddOrthogonalBend; otherwise 0.5 bulges are joined by one straight middle. A
        /// stub is used only when its direction has a horizontal part.
        /// </summary>
        private static SegmentPath RouteWithStubs(XYZ start, XYZ end, XYZ startDirection, XYZ endDirection, SheetKind mode)
        {
            List<PathSegment> segments = new List<PathSegment>();

            if (mode == SheetKind.Alternate)
            {
                XYZ current = start;
                // Each stub is sized against the opposite endpoint, so a connector facing across
                // the line of travel gets the longer 0.5 stub.
                XYZ startStub = StubPoint(start, startDirection, end);
                XYZ endStub = StubPoint(end, endDirection, start);

                if (startStub != null)
                {
                    segments.Add(new PathSegment(start, startStub));
                    current = startStub;
                }

                // Without an end stub the middle runs all the way to end.
                XYZ target = endStub ?? end;
                AddOrthogonalBend(segments, current, target);

                if (endStub != null)
                {
                    segments.Add(new PathSegment(endStub, end));
                }
            }
            else
            {
                XYZ current = start;
                XYZ startBulge = BulgePoint(start, startDirection);
                XYZ endBulge = BulgePoint(end, endDirection);

                if (startBulge != null)
                {
                    segments.Add(new PathSegment(start, startBulge));
                    current = startBulge;
                }

                XYZ target = endBulge ?? end;
                // Each bulge keeps its own endpoint's Z, so this straight middle slopes when start
                // and end differ in height.
                if (IsLongEnough(current, target))
                {
                    segments.Add(new PathSegment(current, target));
                }

                if (endBulge != null)
                {
                    segments.Add(new PathSegment(endBulge, end));
                }
            }

            // Keeps the path non-empty: if every piece was skipped as too short, one start-to-end
            // segment is returned.
            if (segments.Count == 0)
            {
                segments.Add(new PathSegment(start, end));
            }

            return new SegmentPath(segments);
        }

        /// <summary>
        /// Returns the point 0.5 from origin along the horizontal projection of direction, at
        /// origin's height, or null when direction is null or nearly vertical. E.g. origin (1,1,2)
        /// with direction (0,3,1) gives (1,1.5,2).
        /// </summary>
        private static XYZ BulgePoint(XYZ origin, XYZ direction)
        {
            if (direction == null) return null;

            XYZ flat = new XYZ(direction.X, direction.Y, 0);
            if (flat.GetLength() < 0.001) return null;
            flat = flat.Normalize();

            XYZ point = new XYZ(
                origin.X + (flat.X * 0.5),
                origin.Y + (flat.Y * 0.5),
                origin.Z);

            if (!IsLongEnough(origin, point)) return null;
            return point;
        }

        /// <summary>
        /// Tests in plan whether candidate lies on target's side of origin. A non-negative dot of
        /// the two normalized horizontal offsets passes, so perpendicular stubs are accepted, and a
        /// near-zero offset also counts as forward.
        /// </summary>
        private static bool PointsForward(XYZ origin, XYZ candidate, XYZ target)
        {
            XYZ toCandidate = new XYZ(candidate.X - origin.X, candidate.Y - origin.Y, 0);
            XYZ toTarget = new XYZ(target.X - origin.X, target.Y - origin.Y, 0);

            if (toCandidate.GetLength() < 0.001 || toTarget.GetLength() < 0.001) return true;
            

            double dot = toCandidate.Normalize().DotProduct(toTarget.Normalize());
            return dot >= 0;
        }

        /// <summary>
        /// Like BulgePoint, but the length adapts to the target. It is 0.15 when the plan direction
        /// lies within about 31.8 degrees of the dominant axis toward target, in either sense
        /// because the dot is absolute, and 0.5 otherwise. E.g. direction (1,0,0) with the target
        /// ahead in +Y gives alignment 0 and a 0.5 stub.
        /// </summary>
        private static XYZ StubPoint(XYZ origin, XYZ direction, XYZ target)
        {
            if (direction == null) return null;

            XYZ flat = new XYZ(direction.X, direction.Y, 0);
            if (flat.GetLength() < 0.001) return null;
            flat = flat.Normalize();

            double offset = ShortOffset;
            if (target != null)
            {
                XYZ toward = DominantDirection(origin, target);
                if (toward != null)
                {
                    double alignment = Math.Abs(flat.DotProduct(toward));
                    if (alignment < 0.85)
                    {
                        offset = 0.5;
                    }
                }
            }

            XYZ point = new XYZ(
                origin.X + (flat.X * offset),
                origin.Y + (flat.Y * offset),
                origin.Z);

            if (!IsLongEnough(origin, point)) return null;
            return point;
        }

        /// <summary>
        /// Reduces the plan offset to a unit heading. It returns the exact horizontal vector when
        /// the points share X or Y, and the 45-degree diagonal when |dx| equals |dy|. Otherwise it
        /// returns the signed unit axis of the larger component, e.g. offset (3,1) gives (1,0,0).
        /// It returns null when the points are within MinSegmentLength or the plan offset is under
        /// 0.001 long.
        /// </summary>
        private static XYZ DominantDirection(XYZ from, XYZ to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double absX = Math.Abs(dx);
            double absY = Math.Abs(dy);

            if (from.DistanceTo(to) < MinSegmentLength) return null;

            if (absX < 0.001 || absY < 0.001)
            {
                XYZ axis = new XYZ(to.X - from.X, to.Y - from.Y, 0);
                return axis.GetLength() > 0.001 ? axis.Normalize() : null;
            }

            if (Math.Abs(absX - absY) < 0.001)
            {
                XYZ diagonal = new XYZ(dx, dy, 0);
                return diagonal.Normalize();
            }

            if (absX >= absY) return new XYZ(Math.Sign(dx), 0, 0);
            else return new XYZ(0, Math.Sign(dy), 0);
        }

        /// <summary>
        /// Appends an axis leg then a 45-degree leg. The first leg runs along the larger horizontal
        /// axis for absX minus absY, leaving equal X and Y to cover. E.g. (0,0) to (3,1) bends at
        /// (2,0), then goes diagonally to (3,1). Axis-aligned and exact-diagonal cases add one
        /// straight segment, and a too-short span adds nothing.
        /// </summary>
        private static void AddOrthogonalBend(List<PathSegment> segments, XYZ from, XYZ to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double absX = Math.Abs(dx);
            double absY = Math.Abs(dy);

            if (from.DistanceTo(to) < MinSegmentLength) return;

            if (absX < 0.001 || absY < 0.001) { segments.Add(new PathSegment(from, to)); return; }
            if (Math.Abs(absX - absY) < 0.001) { segments.Add(new PathSegment(from, to)); return; }

            double signX = Math.Sign(dx);
            double signY = Math.Sign(dy);

            XYZ bend;
            if (absX >= absY)
            {
                double diff = absX - absY;
                // The bend stays at from.Z, so any height change rides on the diagonal leg.
                bend = new XYZ(from.X + signX * diff, from.Y, from.Z);
            }
            else
            {
                double diff = absY - absX;
                bend = new XYZ(from.X, from.Y + signY * diff, from.Z);
            }

            // If either leg would be too short, one straight segment replaces the bend.
            if (IsLongEnough(from, bend) && IsLongEnough(bend, to))
            {
                segments.Add(new PathSegment(from, bend));
                segments.Add(new PathSegment(bend, to));
            }
            else
            {
                segments.Add(new PathSegment(from, to));
            }
        }

        /// <summary>
        /// Runs horizontally at start's height to corner, the point directly above or below end,
        /// then vertically to end. A shared plan position gives one segment, and a shared height
        /// defers to RouteOrthogonal without directions.
        /// </summary>
        private static SegmentPath RouteHorizontalThenVertical(XYZ start, XYZ end,
            XYZ direction, SheetKind mode)
        {
            bool xIg = Math.Abs(start.X - end.X) < 0.001;
            bool yIg = Math.Abs(start.Y - end.Y) < 0.001;
            bool zIg = Math.Abs(start.Z - end.Z) < 0.001;

            if (xIg && yIg) return new SegmentPath(new List<PathSegment> { new PathSegment(start, end) });
            if (zIg) return RouteOrthogonal(start, end, null, null);

            XYZ corner = new XYZ(end.X, end.Y, start.Z);
            List<PathSegment> segments = new List<PathSegment>();
            XYZ current = start;

            if (mode == SheetKind.Alternate)
            {
                // The stub is kept only when it heads toward corner's side of start; a
                // backward-facing direction is ignored and the run begins at start itself.
                XYZ stub = StubPoint(start, direction, corner);
                if (stub != null && PointsForward(start, stub, corner))
                {
                    segments.Add(new PathSegment(start, stub));
                    current = stub;
                }
                AddOrthogonalBend(segments, current, corner);
            }
            else
            {
                XYZ stub = BulgePoint(start, direction);
                if (stub != null && PointsForward(start, stub, corner))
                {
                    segments.Add(new PathSegment(start, stub));
                    current = stub;
                }
                if (IsLongEnough(current, corner))
                {
                    segments.Add(new PathSegment(current, corner));
                }
            }

            // The vertical leg is skipped when corner already coincides with end within the
            // minimum.
            if (IsLongEnough(corner, end))
            {
                segments.Add(new PathSegment(corner, end));
            }

            if (segments.Count == 0)
            {
                segments.Add(new PathSegment(start, end));
            }

            return new SegmentPath(segments);
        }


        /// <summary>
        /// Tries strategies in order and returns the first that applies. Diagonal connectors get a
        /// direction intersection or lead-ins; exactly two matching axes give a straight segment;
        /// no matching axes give three axis-parallel legs. After that comes a two-leg corner, and
        /// finally one straight segment.
        /// </summary>
        public static SegmentPath RouteOrthogonal(XYZ start, XYZ end,
            XYZ startDirection = null, XYZ endDirection = null)
        {

            XYZ from = new XYZ(start.X, start.Y, start.Z);
            XYZ to = new XYZ(end.X, end.Y, end.Z);

            double dx = Math.Abs(from.X - to.X);
            double dy = Math.Abs(from.Y - to.Y);
            double dz = Math.Abs(from.Z - to.Z);

            bool alignedX = dx < 0.001;
            bool alignedY = dy < 0.001;
            bool alignedZ = dz < 0.001;

            // Near alignment only counts when exactly one horizontal axis is close but not exact;
            // if both are close, neither is forced.
            bool nearX = !alignedX && dx < AlignmentThreshold;
            bool nearY = !alignedY && dy < AlignmentThreshold;

            // Handle pseudo-aligned points by forcing them onto the same axis
            if ((nearX ? 1 : 0) + (nearY ? 1 : 0) == 1)
            {
                // Forcing moves no point. E.g. dx 0.3, dy 5 and equal Z then meet the two-axis
                // test below, unless both directions are diagonal, and return one straight segment
                // that still carries the 0.3 offset.
                if (nearX) alignedX = true;
                else if (nearY) alignedY = true;
            }

            bool startDiagonal = IsDiagonalDirection(startDirection);
            bool endDiagonal = IsDiagonalDirection(endDirection);
            bool bothDiagonal = startDiagonal && endDiagonal;
            // singleAxis covers points aligned on exactly one horizontal axis whose connectors are
            // both diagonal; they still go through the diagonal strategies.
            bool singleAxis = (alignedX ^ alignedY) && bothDiagonal;

            // Each diagonal strategy may return null, and control then falls through to the
            // axis-based cases below.
            if ((!alignedX && !alignedY && (startDiagonal || endDiagonal)) || singleAxis)
            {
                SegmentPath intersection = RouteThroughIntersection(from, to, startDirection, endDirection);
                if (intersection != null) return intersection;

                if (bothDiagonal)
                {
                    SegmentPath along = RouteAlongDirections(from, to, startDirection, endDirection, true);
                    if (along != null) return along;
                }
                else
                {
                    // With one diagonal connector, startDiagonal picks which end gets the lead-in.
                    SegmentPath leadIn = RouteWithLeadIn(from, to, startDirection, endDirection, startDiagonal);
                    if (leadIn != null) return leadIn;
                }
            }

            // Exactly two matching axes means the points differ along one axis only, so one
            // straight segment suffices. When all three match, control reaches the final fallback
            // instead.
            if (alignedX && alignedY && !alignedZ || alignedX && alignedZ && !alignedY || alignedY && alignedZ && !alignedX)
            {
                return new SegmentPath(new List<PathSegment> { new PathSegment(from, to) });
            }

            // Applies only when all three coordinates differ; RouteThreeLegs returns null when no
            // axis order gives three legs above the minimum.
            if (!alignedX && !alignedY && !alignedZ)
            {
                SegmentPath threeLegs = RouteThreeLegs(from, to, startDirection, endDirection);
                if (threeLegs != null) return threeLegs;
            }

            // Both corners stay at from's height: cornerA changes Y first and cornerB changes X
            // first, and the second leg carries the remaining axis plus any Z change. E.g. with X
            // aligned and Y and Z differing, cornerB collapses onto from and fails, so cornerA
            // gives a horizontal Y leg followed by a vertical leg.
            XYZ cornerA = new XYZ(from.X, to.Y, from.Z);
            XYZ cornerB = new XYZ(to.X, from.Y, from.Z);

            bool cornerAValid = IsLongEnough(from, cornerA) && IsLongEnough(cornerA, to);
            bool cornerBValid = IsLongEnough(from, cornerB) && IsLongEnough(cornerB, to);

            // Directions matter only when both corners work: the lower BendCost wins. Ties, or a
            // call with no directions, favour cornerA.
            if (cornerAValid && cornerBValid && ((startDirection != null) || (endDirection != null)))
            {
                double costA = BendCost(from, cornerA, to, startDirection, endDirection);
                double costB = BendCost(from, cornerB, to, startDirection, endDirection);
                XYZ best = costA <= costB ? cornerA : cornerB;
                return new SegmentPath(new List<PathSegment> { new PathSegment(from, best), new PathSegment(best, to) });
            }
            if (cornerAValid) return new SegmentPath(new List<PathSegment> { new PathSegment(from, cornerA), new PathSegment(cornerA, to) });
            if (cornerBValid) return new SegmentPath(new List<PathSegment> { new PathSegment(from, cornerB), new PathSegment(cornerB, to) });

            return new SegmentPath(new List<PathSegment> { new PathSegment(from, to) });
        }


        /// <summary>
        /// Builds a horizontal leg at start's height to the point above or below end, then adds a
        /// vertical leg if it is long enough. It returns null when the horizontal leg is too short
        /// or when direction's plan projection points away from it; a vertical direction skips that
        /// check.
        /// </summary>
        public static SegmentPath RouteSingleBend(XYZ start, XYZ direction, XYZ end)
        {
            XYZ corner = new XYZ(end.X, end.Y, start.Z);
            XYZ run = new XYZ(corner.X - start.X, corner.Y - start.Y, 0);

            if (run.GetLength() < 0.001 || !IsLongEnough(start, corner)) return null;

            XYZ flat = new XYZ(direction.X, direction.Y, 0);
            if (flat.GetLength() > 0.001 && flat.Normalize().DotProduct(run.Normalize()) < 0)
            {
                return null;
            }

            List<PathSegment> segments = new List<PathSegment> { new PathSegment(start, corner) };
            if (IsLongEnough(corner, end))
            {
                segments.Add(new PathSegment(corner, end));
            }
            return new SegmentPath(segments);
        }

        /// <summary>
        /// True when the normalized plan projection has both components above threshold in
        /// magnitude. E.g. (1,1,0) gives 0.707 each and passes, while (1,0.05,0) gives a Y of about
        /// 0.05 and fails. Null and vertical directions are not diagonal.
        /// </summary>
        public static bool IsDiagonalDirection(XYZ direction, double threshold = 0.1)
        {
            if (direction == null) return false;

            XYZ flat = new XYZ(direction.X, direction.Y, 0);
            if (flat.GetLength() < 0.001) return false;
            flat = flat.Normalize();

            return Math.Abs(flat.X) > threshold && Math.Abs(flat.Y) > threshold;
        }

        /// <summary>
        /// Works in plan at start's height toward level, the point above or below end, and adds a
        /// vertical leg when the heights differ. It tries a straight run when the connectors face
        /// each other along it, then two legs through the crossing of the direction lines, then, if
        /// allowDirect, a plain straight run.
        /// </summary>
        private static SegmentPath RouteAlongDirections(XYZ start, XYZ end,
            XYZ startDirection, XYZ endDirection, bool allowDirect = true)
        {
            if (startDirection == null || endDirection == null) return null;

            XYZ startFlat = new XYZ(startDirection.X, startDirection.Y, 0);
            XYZ endFlat = new XYZ(endDirection.X, endDirection.Y, 0);

            if (startFlat.GetLength() < 0.001 || endFlat.GetLength() < 0.001) return null;

            startFlat = startFlat.Normalize();
            endFlat = endFlat.Normalize();

            XYZ level = new XYZ(end.X, end.Y, start.Z);
            bool needsVertical = Math.Abs(start.Z - end.Z) > 0.001;

            XYZ run = new XYZ(level.X - start.X, level.Y - start.Y, 0);
            if (run.GetLength() > 0.001 && IsLongEnough(start, level))
            {
                XYZ runDirection = run.Normalize();
                
                // Facing each other means start's direction follows the run within about 9.9
                // degrees and end's direction opposes it within the same margin.
                if (startFlat.DotProduct(runDirection) >= ParallelCosine && endFlat.DotProduct(runDirection) <= -ParallelCosine)
                {
                    List<PathSegment> direct = new List<PathSegment>();
                    if (needsVertical)
                    {
                        direct.Add(new PathSegment(start, level));
                        direct.Add(new PathSegment(level, end));
                    }
                    else
                    {
                        direct.Add(new PathSegment(start, end));
                    }
                    return new SegmentPath(direct);
                }
            }

            if (TryIntersect(start, startFlat, level, endFlat, out XYZ crossing, out double startParam, out double endParam))
            {
                // The crossing must lie ahead of start along startFlat and on the side of level
                // opposite endFlat, each by more than the minimum length.
                if (startParam > MinSegmentLength && endParam < -MinSegmentLength && IsLongEnough(start, crossing) && IsLongEnough(crossing, level))
                {
                    List<PathSegment> bent = new List<PathSegment> { new PathSegment(start, crossing), new PathSegment(crossing, level) };
                    if (needsVertical) bent.Add(new PathSegment(level, end));
                    return new SegmentPath(bent);
                }
            }

            if (allowDirect && IsLongEnough(start, level))
            {
                List<PathSegment> straight = new List<PathSegment> { new PathSegment(start, level) };
                if (needsVertical) straight.Add(new PathSegment(level, end));
                return new SegmentPath(straight);
            }

            return null;
        }

        /// <summary>
        /// Joins start and level through the point where the two plan direction lines cross, then
        /// drops vertically to end if needed. Both legs must reach the minimum; the first must
        /// follow startFlat and the second must oppose endFlat, each within about 9.9 degrees. E.g.
        /// start (0,0) facing (1,1) and end (4,0) facing (-1,1) cross at (2,2), giving two
        /// 45-degree legs.
        /// </summary>
        private static SegmentPath RouteThroughIntersection(XYZ start, XYZ end,
            XYZ startDirection, XYZ endDirection)
        {
            if (startDirection == null || endDirection == null) return null;

            XYZ startFlat = new XYZ(startDirection.X, startDirection.Y, 0);
            XYZ endFlat = new XYZ(endDirection.X, endDirection.Y, 0);

            if (startFlat.GetLength() < 0.001 || endFlat.GetLength() < 0.001) return null;

            startFlat = startFlat.Normalize();
            endFlat = endFlat.Normalize();

            XYZ level = new XYZ(end.X, end.Y, start.Z);
            bool needsVertical = Math.Abs(start.Z - end.Z) > 0.001;

            if (!TryIntersect(start, startFlat, level, endFlat, out XYZ crossing, out double startParam, out double endParam)) return null;
            // Pins the crossing to start's height so both legs stay horizontal.
            crossing = new XYZ(crossing.X, crossing.Y, start.Z);

            XYZ firstLeg = new XYZ(crossing.X - start.X, crossing.Y - start.Y, 0);
            XYZ secondLeg = new XYZ(level.X - crossing.X, level.Y - crossing.Y, 0);

            double minLength = MinSegmentLength;
            if (firstLeg.GetLength() < minLength || secondLeg.GetLength() < minLength) return null;

            if (firstLeg.Normalize().DotProduct(startFlat) < ParallelCosine) return null;
            if (secondLeg.Normalize().DotProduct(endFlat) > -ParallelCosine) return null;

            List<PathSegment> segments = new List<PathSegment> { new PathSegment(start, crossing), new PathSegment(crossing, level) };
            if (needsVertical) segments.Add(new PathSegment(level, end));

            return new SegmentPath(segments);
        }

        /// <summary>
        /// Steps 0.5 out from the diagonal end along its plan direction, then routes the rest with
        /// RouteOrthogonal. The nested call gets null for the direction of the end already led out
        /// of, so it cannot lead in there again, and nesting stops at two lead-ins.
        /// </summary>
        private static SegmentPath RouteWithLeadIn(XYZ start, XYZ end,
            XYZ startDirection, XYZ endDirection, bool fromStart)
        {
            double offset = 0.5;

            if (fromStart)
            {
                XYZ flat = new XYZ(startDirection.X, startDirection.Y, 0);
                if (flat.GetLength() < 0.001) return null;
                flat = flat.Normalize();

                XYZ leadPoint = new XYZ(
                    start.X + (flat.X * offset),
                    start.Y + (flat.Y * offset),
                    start.Z);

                if (!IsLongEnough(start, leadPoint)) return null;

                SegmentPath rest = RouteOrthogonal(leadPoint, end, null, endDirection);
                // A nested result without segments abandons the lead-in, and RouteOrthogonal
                // carries on with its axis cases.
                if (rest == null || rest.Segments().Count == 0) return null;

                List<PathSegment> segments = new List<PathSegment> { new PathSegment(start, leadPoint) };
                segments.AddRange(rest.Segments());
                return new SegmentPath(segments);
            }
            else
            {
                XYZ flat = new XYZ(endDirection.X, endDirection.Y, 0);
                if (flat.GetLength() < 0.001) return null;
                flat = flat.Normalize();

                // The end lead point sits outward from end along endFlat, at end's height; the
                // final segment runs from it back into end.
                XYZ leadPoint = new XYZ(end.X + (flat.X * offset),
                                 end.Y + (flat.Y * offset),
                                 end.Z);

                if (!IsLongEnough(leadPoint, end)) return null;

                SegmentPath rest = RouteOrthogonal(start, leadPoint, startDirection, null);
                if (rest == null || rest.Segments().Count == 0) return null;

                return new SegmentPath(new List<PathSegment>(rest.Segments()) { new PathSegment(leadPoint, end) });
            }
        }

        /// <summary>
        /// Solves origin + startParam·direction = target + endParam·targetDirection in plan by
        /// Cramer's rule, treating both as infinite lines, so either parameter may be negative and
        /// callers check the signs. It returns false when the directions are parallel within 1e-9.
        /// The point takes origin's Z.
        /// </summary>
        private static bool TryIntersect(XYZ origin, XYZ direction, XYZ target, XYZ targetDirection,
            out XYZ point, out double startParam, out double endParam)
        {
            point = null;
            startParam = 0;
            endParam = 0;

            double determinant = direction.X * -targetDirection.Y - (-targetDirection.X) * direction.Y;

            if (Math.Abs(determinant) < 1e-9) return false;

            double offsetX = target.X - origin.X;
            double offsetY = target.Y - origin.Y;

            startParam = (offsetX * -targetDirection.Y - (-targetDirection.X) * offsetY) / determinant;
            endParam = (direction.X * offsetY - direction.Y * offsetX) / determinant;

            point = new XYZ(
                origin.X + startParam * direction.X,
                origin.Y + startParam * direction.Y,
                origin.Z);

            return true;
        }

        private static SegmentPath RouteThreeLegs(XYZ start, XYZ end, XYZ startDirection, XYZ endDirection)
        {
            // Lists all six orders in which X, Y and Z can be set to end's values; each order
            // yields one candidate with two intermediate points.
            int[][] axisOrders = new int[][]
            {
            new int[] {0, 1, 2},
            new int[] {0, 2, 1},
            new int[] {1, 0, 2},
            new int[] {1, 2, 0},
            new int[] {2, 0, 1},
            new int[] {2, 1, 0}
            };

            double[] from = { start.X, start.Y, start.Z };
            double[] to = { end.X, end.Y, end.Z };

            SegmentPath best = null;
            double bestCost = double.MaxValue;

            foreach (int[] order in axisOrders)
            {
                double[] firstCoords = { from[0], from[1], from[2] };
                firstCoords[order[0]] = to[order[0]];

                double[] secondCoords = { firstCoords[0], firstCoords[1], firstCoords[2] };
                secondCoords[order[1]] = to[order[1]];

                XYZ first = new XYZ(firstCoords[0], firstCoords[1], firstCoords[2]);
                XYZ second = new XYZ(secondCoords[0], secondCoords[1], secondCoords[2]);

                // A candidate with any leg at or below the minimum is dropped.
                if (IsLongEnough(start, first) && IsLongEnough(first, second) && IsLongEnough(second, end))
                {
                    double cost = ThreeLegCost(start, first, second, end, startDirection, endDirection);
                    // The strict comparison keeps the earliest order on ties. Without directions
                    // every cost is 0, so the X, Y, Z order wins whenever it is valid.
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = new SegmentPath(new List<PathSegment> {
                        new PathSegment(start, first),
                        new PathSegment(first, second),
                        new PathSegment(second, end)
                    });
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Scores how well the end legs match the connectors. The 1 - dot term rewards a first leg
        /// along startDirection, and the 1 + dot term rewards a last leg running against
        /// endDirection. For unit directions each term spans 0 to 2; e.g. a first leg opposite
        /// startDirection adds 2.
        /// </summary>
        private static double ThreeLegCost(XYZ start, XYZ first, XYZ second, XYZ end,
            XYZ startDirection, XYZ endDirection)
        {
            double cost = 0;
            XYZ firstLeg = (first - start).Normalize();
            XYZ lastLeg = (end - second).Normalize();

            if (startDirection != null)
            {
                double startDot = startDirection.DotProduct(firstLeg);
                cost += (1 - startDot);
            }

            if (endDirection != null)
            {
                double endDot = endDirection.DotProduct(lastLeg);
                cost += (1 + endDot);
            }

            return cost;
        }

        /// <summary>
        /// Uses the same scoring as ThreeLegCost for a two-leg route, measured in 3D. A degenerate
        /// leg returns double.MaxValue, so that corner loses against any finite cost.
        /// </summary>
        private static double BendCost(XYZ start, XYZ corner, XYZ end, XYZ startDirection, XYZ endDirection)
        {
            double cost = 0;
            XYZ firstLeg = corner - start;
            XYZ secondLeg = end - corner;

            if (firstLeg.GetLength() < 0.001 || secondLeg.GetLength() < 0.001) return double.MaxValue;
            
            XYZ firstDirection = firstLeg.Normalize();
            XYZ secondDirection = secondLeg.Normalize();

            if (startDirection != null)
            {
                double startDot = startDirection.DotProduct(firstDirection);
                cost += (1 - startDot);
            }

            if (endDirection != null)
            {
                double endDot = endDirection.DotProduct(secondDirection);
                cost += (1 + endDot);
            }

            return cost;
        }

        /// <summary>
        /// Reverses the order of AddOrthogonalBend: the 45-degree leg comes first, covering the
        /// smaller of absX and absY on both axes, then an axis leg covers the rest. E.g. (0,0) to
        /// (3,1) goes diagonally to (1,1), then along X to (3,1).
        /// </summary>
        private static void AddDiagonalBend(List<PathSegment> segments, XYZ from, XYZ to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double absX = Math.Abs(dx);
            double absY = Math.Abs(dy);

            if (from.DistanceTo(to) < MinSegmentLength) return;

            if (absX < 0.001 || absY < 0.001) { segments.Add(new PathSegment(from, to)); return; }
            if (Math.Abs(absX - absY) < 0.001) { segments.Add(new PathSegment(from, to)); return; }

            double sx = Math.Sign(dx);
            double sy = Math.Sign(dy);

            double steps = Math.Min(absX, absY);

            XYZ diag;
            if (absX >= absY)
            {
                diag = new XYZ(from.X + sx * steps, from.Y + sy * steps, from.Z);
            }
            else
            {
                diag = new XYZ(from.X + sx * steps, from.Y + sy * steps, from.Z);
            }

            if (IsLongEnough(from, diag) && IsLongEnough(diag, to))
            {
                segments.Add(new PathSegment(from, diag));
                segments.Add(new PathSegment(diag, to));
            }
            else
            {
                segments.Add(new PathSegment(from, to));
            }
        }

        /// <summary>
        /// Finds where a clearance route comes down. bulgePoint is point pushed by offset along
        /// direction's plan projection, and raisedPoint is bulgePoint at the absolute height.
        /// hasBulge stays true for a vertical direction even though bulgePoint then equals point.
        /// </summary>
        private static void ComputeBulge(
            XYZ point,
            double height,
            XYZ direction,
            double offset,
            out XYZ bulgePoint,
            out XYZ raisedPoint,
            out bool hasBulge)
        {
            hasBulge = direction != null && offset > 0;

            bulgePoint = point;
            if (hasBulge)
            {
                XYZ flat = new XYZ(direction.X, direction.Y, 0);
                if (flat.GetLength() > 0.001)
                {
                    flat = flat.Normalize();
                    bulgePoint = new XYZ(
                        point.X + (flat.X * offset),
                        point.Y + (flat.Y * offset),
                        point.Z);
                }
            }

            raisedPoint = new XYZ(bulgePoint.X, bulgePoint.Y, height);
        }

        /// <summary>
        /// Adds the from-to-via leg and, when includeLast is set, the via-to-to leg; each is
        /// skipped if too short. Without a bulge, callers pass end as via, so the descent lands
        /// directly on end.
        /// </summary>
        private static void AddBulgeSegments(List<PathSegment> segments, XYZ from, XYZ via, XYZ to, bool includeLast)
        {
            if (IsLongEnough(from, via))
            {
                segments.Add(new PathSegment(from, via));
            }
            if (includeLast && IsLongEnough(via, to))
            {
                segments.Add(new PathSegment(via, to));
            }
        }

        /// <summary>
        /// Connects the two points according to their plan positions. It adds one straight segment
        /// when they share X or Y, and nothing when they share both. Otherwise it adds a
        /// diagonal-first bend in Alternate mode or one slanted straight segment in Primary mode.
        /// Only X and Y are compared, so the points may differ in Z.
        /// </summary>
        private static void AddHorizontalRun(List<PathSegment> segments, XYZ from, XYZ to, SheetKind mode)
        {
            bool xIg = Math.Abs(from.X - to.X) < 0.001;
            bool yIg = Math.Abs(from.Y - to.Y) < 0.001;

            if (xIg && yIg) return;

            if (xIg || yIg)
            {
                if (IsLongEnough(from, to)) segments.Add(new PathSegment(from, to));
                return;
            }

            if (mode == SheetKind.Alternate)
            {
                AddDiagonalBend(segments, from, to);
            }
            else
            {
                if (IsLongEnough(from, to))
                {
                    segments.Add(new PathSegment(from, to));
                }
            }
        }

        /// <summary>
        /// Delegates unchanged to BuildClearanceRoute.
        /// </summary>
        public static SegmentPath RouteWithClearance(XYZ start, XYZ end, double height,
            SheetKind mode = SheetKind.Primary,
            XYZ direction = null, double offset = 0)
        {
            return BuildClearanceRoute(start, end, height, mode, direction, offset);
        }

        /// <summary>
        /// Makes the same call as RouteWithClearance.
        /// </summary>
        public static SegmentPath RouteWithClearanceAlias(XYZ start, XYZ end, double height,
            SheetKind mode = SheetKind.Primary,
            XYZ direction = null, double offset = 0)
        {
            return BuildClearanceRoute(start, end, height, mode, direction, offset);
        }

        /// <summary>
        /// Rises vertically from start to the absolute Z height, runs across at that height to
        /// raisedPoint, descends to bulgePoint and steps sideways into end. E.g. start (0,0,0), end
        /// (4,0,0), height 3, direction (1,0,0) and offset 0.5 give (0,0,0), (0,0,3), (4.5,0,3),
        /// (4.5,0,0), (4,0,0).
        /// </summary>
        private static SegmentPath BuildClearanceRoute(XYZ start, XYZ end, double height,
            SheetKind mode, XYZ direction, double offset)
        {
            List<PathSegment> segments = new List<PathSegment>();

            ComputeBulge(end, height, direction, offset,
                out XYZ bulgePoint, out XYZ raisedPoint, out bool hasBulge);

            XYZ lifted = new XYZ(start.X, start.Y, height);

            bool xIg = Math.Abs(lifted.X - raisedPoint.X) < 0.001;
            bool yIg = Math.Abs(lifted.Y - raisedPoint.Y) < 0.001;

            // When start already sits under raisedPoint there is no run: one segment goes from
            // start to bulgePoint, then on to end if a bulge exists.
            if (xIg && yIg)
            {
                if (IsLongEnough(start, bulgePoint)) segments.Add(new PathSegment(start, bulgePoint));
                if (hasBulge && IsLongEnough(bulgePoint, end)) segments.Add(new PathSegment(bulgePoint, end));
            }
            else
            {
                if (IsLongEnough(start, lifted)) segments.Add(new PathSegment(start, lifted));
                AddHorizontalRun(segments, lifted, raisedPoint, mode);
                AddBulgeSegments(segments, raisedPoint, bulgePoint, end, hasBulge);
            }

            if (segments.Count == 0)
            {
                segments.Add(new PathSegment(start, end));
            }

            return new SegmentPath(segments);
        }

        /// <summary>
        /// Works like BuildClearanceRoute but without the initial vertical lift. A 0.5 bulge from
        /// start's direction comes first, then AddHorizontalRun goes from that point to
        /// raisedPoint, so the climb to height happens along that run.
        /// </summary>
        public static SegmentPath RouteWithClearanceAndStub(XYZ start, XYZ end, double height,
            XYZ startDirection,
            SheetKind mode = SheetKind.Primary,
            XYZ endDirection = null, double offset = 0)
        {
            List<PathSegment> segments = new List<PathSegment>();

            ComputeBulge(end, height, endDirection, offset,
                out XYZ bulgePoint, out XYZ raisedPoint, out bool hasBulge);

            XYZ current = start;
            XYZ stub = BulgePoint(start, startDirection);
            if (stub != null)
            {
                segments.Add(new PathSegment(start, stub));
                current = stub;
            }

            AddHorizontalRun(segments, current, raisedPoint, mode);
            AddBulgeSegments(segments, raisedPoint, bulgePoint, end, hasBulge);

            if (segments.Count == 0)
            {
                segments.Add(new PathSegment(start, end));
            }

            return new SegmentPath(segments);
        }

        /// <summary>
        /// Strict 3D distance test; a distance exactly equal to MinSegmentLength fails.
        /// </summary>
        private static bool IsLongEnough(XYZ from, XYZ to)
        {
            return from.DistanceTo(to) > MinSegmentLength;
        }
    }

    /// <summary>
    /// Immutable pair of endpoints read through the Start, End and Length methods; Length is the 3D
    /// distance between them.
    /// </summary>
    public readonly struct PathSegment
    {
        private readonly XYZ startPoint;
        private readonly XYZ endPoint;

        [System.Runtime.CompilerServices.SpecialName]
        public XYZ Start() => startPoint;
        [System.Runtime.CompilerServices.SpecialName]
        public XYZ End() => endPoint;
        [System.Runtime.CompilerServices.SpecialName]
        public double Length() => this.Start().DistanceTo(this.End());

        public PathSegment(XYZ start, XYZ end)
        {
            startPoint = start;
            endPoint = end;
        }

        /// <summary>
        /// Shows only the X and Y of each endpoint to two decimals, together with the 3D length.
        /// </summary>
        public override string ToString()
        {
            return $"Segmento: ({this.Start().X:F2}, {this.Start().Y:F2}) → ({this.End().X:F2}, {this.End().Y:F2}) | {this.Length():F2} pés";
        }
    }
}
