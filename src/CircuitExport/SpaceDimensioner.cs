/*
 * Places Revit dimensions for electrical devices in a view. All geometry is worked out in a 2D
 * frame built from the view. The public entry points create a temporary 3D view for wall ray
 * casting, then hand the elements, or each row of them, to DimensionElements. That method picks
 * the row axis and chains the device references. It then dimensions the end devices and any
 * off-row devices to a bounding wall, which FindBoundingWall looks for first on the space
 * boundary, then by a ray, then as a separation line. With no usable devices, the space's width
 * and depth are dimensioned wall to wall instead. Results, warnings and messages collect in one
 * SpaceDimensionResult, and the temporary view is deleted in a finally block; new dimensions, the
 * view and Regenerate all modify the document, so callers need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace CircuitExport
{
    public static class SpaceDimensioner
    {
        /// <summary>
        /// Largest gap, in Revit internal feet, between neighbouring positions measured across a
        /// row axis for points to stay in one row; the error text shows it converted to
        /// millimetres.
        /// </summary>
        private const double RowTolerance = 0.25;
        private const double CoincidenceTolerance = 0.01;
        /// <summary>
        /// Paper distance from the outermost point to the dimension line; GetDimensionOffset turns
        /// it into model feet using the view scale.
        /// </summary>
        private const double DimensionOffsetMm = 4.0;
        private const double MillimetersPerFoot = 304.8;
        /// <summary>
        /// Model feet added past the first and last point at each end of every dimension line.
        /// </summary>
        private const double LineExtension = 1.0;
        private const double ParallelTolerance = 0.3;
        /// <summary>
        /// Smallest absolute dot product between a reference normal and the dimension direction for
        /// the reference to be used; 0.7 accepts normals within roughly 45 degrees of the
        /// direction.
        /// </summary>
        private const double MinAlignment = 0.7;
        private const double HalfStep = 0.5;
        /// <summary>
        /// Vertical lift added to the space center to form the ray origin in DimensionSpaceExtents.
        /// </summary>
        private const double RayHeight = 3.608923884514436;

        /// <summary>
        /// Treats all elements as a single group. The 3D view is only built when a space is given,
        /// because each wall search that could use a ray runs only with a space.
        /// </summary>
        public static SpaceDimensionResult CreateSpaceDimensions(Document doc, View view, IList<Element> elements, Space space)
        {
            View3D view3D = null;
            try
            {
                if (space != null) view3D = CreateTemporary3DView(doc);
                return DimensionElements(doc, view, elements, space, view3D);
            }
            finally
            {
                // A failed delete is swallowed so it cannot replace the returned result or an
                // exception already in flight.
                if (view3D != null) { try { doc.Delete(view3D.Id); } catch { } }
            }
        }

        /// <summary>
        /// Splits the elements into rows first and dimensions each row on its own, so one row that
        /// fails does not stop the others. The space may be null here, yet the 3D view is always
        /// attempted.
        /// </summary>
        public static SpaceDimensionResult CreateElementDimensions(Document doc, View view, Space space, IList<Element> elements)
        {
            View3D view3D = null;
            try
            {
                view3D = CreateTemporary3DView(doc);
                var result = new SpaceDimensionResult();
                var frame = ViewFrame.Create(doc, view);
                var rows = GroupIntoRows(frame, elements ?? new List<Element>());
                // No rows remain when the list is empty or no element yields an anchor point; the
                // space extents are dimensioned instead.
                if (rows.Count == 0)
                {
                    if (space == null) { result.Message = "Selecione ao menos dois pontos elétricos alinhados, ou um Espaço."; return result; }
                    DimensionSpaceExtents(doc, view, frame, space, view3D, result);
                    return result;
                }
                foreach (var row in rows)
                {
                    var rowResult = DimensionElements(doc, view, row, space, view3D);
                    result.Count = result.Count + rowResult.Count;
                    result.Warnings.AddRange(rowResult.Warnings);
                    // A row's Message is moved into the combined warnings, so only the summary
                    // below ever sets the overall Message.
                    if (rowResult.Message != null) result.Warnings.Add(rowResult.Message);
                }
                // The summary is only set when no row produced any dimension, and it folds every
                // collected warning into the message text.
                if (result.Count == 0)
                    result.Message = "Nenhuma cota pôde ser criada neste ambiente. Veja os avisos:\n\n"
                        + string.Join("\n", result.Warnings);
                return result;
            }
            finally
            {
                if (view3D != null) { try { doc.Delete(view3D.Id); } catch { } }
            }
        }

        /// <summary>
        /// Wall-hosted family instances form one row per host wall id, whatever their positions.
        /// Every other element is grouped by whether its hand faces the X or the Y axis, sorted by
        /// its coordinate across that axis, and cut wherever two neighbours are more than 0.25 ft
        /// apart. Example: across coordinates 0, 0.1 and 0.5 give the rows [0, 0.1] and [0.5].
        /// </summary>
        private static List<List<Element>> GroupIntoRows(ViewFrame frame, IList<Element> elements)
        {
            var byWall = new Dictionary<long, List<Element>>();
            var loose = new List<Tuple<Element, XYZ>>();
            foreach (var element in elements)
            {
                var wall = (element as FamilyInstance)?.Host as Wall;
                if (wall != null)
                {
                    var key = CategoryIds.GetIdValue(wall.Id);
                    List<Element> group;
                    if (!byWall.TryGetValue(key, out group)) byWall[key] = group = new List<Element>();
                    group.Add(element);
                    continue;
                }
                // The anchor is taken without a view here; elements without an anchor are left out
                // of every row with no warning.
                var point = TagLeaderLayout.GetAnchorPoint(element, null);
                if (point != null) loose.Add(Tuple.Create(element, point));
            }
            var rows = byWall.Values.ToList();
            // Key true means the hand lies closer to AxisX, or is unknown, so such elements are
            // laid out along X.
            foreach (var group in loose.GroupBy(item => FacesAxisX(frame, item.Item1)))
            {
                var axis = group.Key ? frame.AxisX : frame.AxisY;
                var direction = frame.DirectionAlongPlane(axis);
                var row = new List<Element>();
                var last = 0.0;
                foreach (var item in group.OrderBy(i => CoordinateAlong(frame, i.Item2, direction)))
                {
                    var position = CoordinateAlong(frame, item.Item2, direction);
                    // The gap is measured to the previous sorted element, so a chain of small
                    // steps stays one row: 0, 0.2 and 0.4 form a single row although the ends are
                    // 0.4 apart.
                    if (row.Count > 0 && position - last > 0.25) { rows.Add(row); row = new List<Element>(); }
                    row.Add(item.Item1);
                    last = position;
                }
                if (row.Count > 0) rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Compares the hand orientation, projected into the frame, against both axes; ties,
        /// non-family elements and a missing hand all count as X.
        /// </summary>
        private static bool FacesAxisX(ViewFrame frame, Element element)
        {
            var hand = frame.ProjectOntoPlane(SafeNormalize(() => (element as FamilyInstance)?.HandOrientation));
            if (hand == null) return true;
            return Math.Abs(hand.DotProduct(frame.AxisX)) >= Math.Abs(hand.DotProduct(frame.AxisY));
        }

        /// <summary>
        /// Rejects points more than 0.5 ft outside the space's vertical box range. Example: with
        /// the box spanning Z 0 to 10, Z 10.3 passes and Z 10.6 fails. It then tests the point as
        /// is and finally tests a copy moved 0.5 ft toward the space center in plan. If the
        /// bounding box read throws, the vertical check is skipped.
        /// </summary>
        public static bool ContainsPoint(Space space, XYZ point)
        {
            if (space == null || point == null) return false;
            //z precisa ser do do espaço, senão planta inteira cabe
            try
            {
                var box = space.get_BoundingBox(null);
                if (box != null && (point.Z < box.Min.Z - 0.5 || point.Z > box.Max.Z + 0.5)) return false;
            }
            catch { }
            if (IsPointInSpaceSafe(space, point)) return true;
            //snap: empurra meio passo pro centro do espaço antes de desistir
            var center = GetSpaceCenter(space);
            if (center == null) return false;
            var toward = new XYZ(center.X - point.X, center.Y - point.Y, 0);
            // A point sharing its XY with the center is accepted without a second containment
            // test.
            if (toward.GetLength() < 1e-9) return true;
            return IsPointInSpaceSafe(space, point + (toward.Normalize() * 0.5));
        }

        /// <summary>
        /// Any exception from IsPointInSpace counts as outside.
        /// </summary>
        private static bool IsPointInSpaceSafe(Space space, XYZ point)
        {
            try { return space.IsPointInSpace(point); }
            catch { return false; }
        }

        /// <summary>
        /// Dimensions one group of elements. It locates each element, finds the row axis, drops
        /// points that coincide along that axis and chains the remaining references on a line
        /// offset away from the space center. With a space it then adds dimensions from the end
        /// devices to the walls and places off-row devices relative to walls. Each failure is
        /// recorded as a warning; Message holds the single reason when nothing useful can be done.
        /// </summary>
        private static SpaceDimensionResult DimensionElements(Document doc, View view, IList<Element> elements, Space space, View3D view3D)
        {
            var result = new SpaceDimensionResult();
            elements = elements ?? new List<Element>();
            var frame = ViewFrame.Create(doc, view);
            // An empty list only makes sense with a space, in which case the space's width and
            // depth are dimensioned.
            if (elements.Count == 0)
            {
                if (space == null) { result.Message = "Selecione ao menos dois pontos elétricos alinhados, ou um Espaço."; return result; }
                DimensionSpaceExtents(doc, view, frame, space, view3D, result);
                return result;
            }
            var located = new List<Tuple<Element, XYZ>>();
            foreach (var element in elements)
            {
                // The anchor is taken in this view; elements without one are warned about and
                // skipped.
                var point = TagLeaderLayout.GetAnchorPoint(element, view);
                if (point == null) { result.Warnings.Add(Describe(element) + ": não foi possível localizar o ponto do elemento."); continue; }
                located.Add(Tuple.Create(element, point));
            }
            if (located.Count == 0) { result.Message = "Nenhum dos elementos selecionados tem posição utilizável."; return result; }
            // row receives the aligned members and others the remaining located items; a null
            // direction means no row of two or more could be found.
            var direction = DetectDimensionDirection(frame, located, out var row, out var others, out var error);
            if (direction == null) { result.Message = error; return result; }
            var distinct = new List<Tuple<Element, XYZ>>();
            // Sorting along the axis and comparing with the last kept point drops any element
            // within 0.01 ft of it and keeps the first of each such group.
            foreach (var item in row.OrderBy(i => CoordinateAlong(frame, i.Item2, direction)))
            {
                if (distinct.Count > 0 && Math.Abs(CoordinateAlong(frame, item.Item2, direction) - CoordinateAlong(frame, distinct[distinct.Count - 1].Item2, direction)) < 0.01)
                    result.Warnings.Add(Describe(item.Item1) + ": coincide com o ponto anterior no eixo da cota; ignorado.");
                else
                    distinct.Add(item);
            }
            var points = distinct.Select(i => i.Item2).ToList();
            // Picks which side of the row the line goes on: away from the space center when there
            // is one.
            var side = GetOffsetSide(frame, direction, points, space);
            var across = frame.DirectionAlongPlane(direction);
            // Places the line one offset past the outermost row point on that side, so the line
            // clears every device.
            var offset = GetLineOffset(frame, across, side, GetDimensionOffset(view), points);
            var referenced = new List<Tuple<Element, XYZ>>();
            var references = new List<Reference>();
            foreach (var item in distinct)
            {
                // Elements without a usable reference are left out of both the chain and the
                // end-wall dimensions.
                var reference = GetElementReference(item.Item1, direction);
                if (reference == null) { result.Warnings.Add(Describe(item.Item1) + ": sem referência cotável na família."); continue; }
                references.Add(reference);
                referenced.Add(item);
            }
            if (references.Count >= 2)
            {
                var line = BuildDimensionLine(frame, direction, across, offset, referenced.Select(i => i.Item2).ToList());
                // If the preferred reference planes are rejected, the chain is retried with
                // whole-element references; the warning from the first attempt stays in the list
                // either way.
                if (!TryCreateDimension(doc, view, line, references, result, "Cota encadeada"))
                {
                    var elementReferences = referenced.Select(i => new Reference(i.Item1)).ToList();
                    TryCreateDimension(doc, view, line, elementReferences, result, "Cota encadeada (referência do elemento)");
                }
            }
            else if (space == null)
            {
                result.Message = "São necessários ao menos dois elementos com referência cotável.";
                return result;
            }
            // referenced keeps the sorted order, so First and Last are the ends of the row along
            // direction.
            if (space != null && referenced.Count >= 1)
                DimensionToEndWalls(doc, view, frame, space, view3D, direction, across, offset,
                    referenced.First(), referenced.Last(), result);
            if (others.Count > 0)
                DimensionOffRowElements(doc, view, frame, space, view3D, direction, points, others, result);
            // Only a run that created nothing and set no earlier message gets this summary of the
            // warnings.
            if (result.Count == 0 && result.Message == null)
                result.Message = "Nenhuma cota pôde ser criada. Veja os avisos:\n\n"
                    + string.Join("\n", result.Warnings);
            return result;
        }

        /// <summary>
        /// Width runs along AxisX with its line on the negative AxisY side and depth runs along
        /// AxisY with its line on the negative AxisX side. Both rays start at the space center
        /// raised by RayHeight, or are skipped when there is no center.
        /// </summary>
        private static void DimensionSpaceExtents(Document doc, View view, ViewFrame frame, Space space, View3D view3D, SpaceDimensionResult result)
        {
            var offset = GetDimensionOffset(view);
            var center = GetSpaceCenter(space);
            var rayOrigin = center == null ? null : center + XYZ.BasisZ * RayHeight;
            DimensionSpaceAcross(doc, view, frame, space, view3D, rayOrigin, frame.AxisX, -frame.AxisY, offset, "Largura do espaço", result);
            DimensionSpaceAcross(doc, view, frame, space, view3D, rayOrigin, frame.AxisY, -frame.AxisX, offset, "Profundidade do espaço", result);
        }

        /// <summary>
        /// The far wall (positive direction) is found first, then the near wall. The first one that
        /// cannot be found ends the dimension with a single warning. The line sits one offset
        /// beyond the outermost of the two wall points on the given side.
        /// </summary>
        private static void DimensionSpaceAcross(Document doc, View view, ViewFrame frame, Space space, View3D view3D, XYZ rayOrigin, XYZ direction, XYZ side, double offset, string label, SpaceDimensionResult result)
        {
            if (!FindBoundingWall(doc, space, frame, direction, true, view3D, rayOrigin, out var farReference, out var farPoint, out var farError))
            {
                result.Warnings.Add(label + ": " + farError);
                return;
            }
            if (!FindBoundingWall(doc, space, frame, direction, false, view3D, rayOrigin, out var nearReference, out var nearPoint, out var nearError))
            {
                result.Warnings.Add(label + ": " + nearError);
                return;
            }
            var across = frame.DirectionAlongPlane(direction);
            var points = new List<XYZ> { nearPoint, farPoint };
            var lineOffset = GetLineOffset(frame, across, side, offset, points);
            var line = BuildDimensionLine(frame, direction, across, lineOffset, points);
            TryCreateDimension(doc, view, line, new List<Reference> { nearReference, farReference }, result, label);
        }

        /// <summary>
        /// Searches for the start wall in the negative direction from the first device and for the
        /// end wall in the positive direction from the last. Both dimensions use the chain's
        /// offset, so they lie on the chain's line. Each ray origin is the device point moved 0.5
        /// ft across the row toward the space center.
        /// </summary>
        private static void DimensionToEndWalls(Document doc, View view, ViewFrame frame, Space space, View3D view3D, XYZ direction, XYZ across, double offset, Tuple<Element, XYZ> first, Tuple<Element, XYZ> last, SpaceDimensionResult result)
        {
            var firstReference = GetElementReference(first.Item1, direction);
            var lastReference = GetElementReference(last.Item1, direction);
            if (FindBoundingWall(doc, space, frame, direction, false, view3D, NudgeTowardSpace(frame, direction, first.Item2, space), out var startWall, out var startPoint, out var startError) && firstReference != null)
            {
                var line = BuildDimensionLine(frame, direction, across, offset, new List<XYZ> { startPoint, first.Item2 });
                TryCreateDimension(doc, view, line, new List<Reference> { startWall, firstReference }, result, "Cota até a parede inicial");
            }
            else
                result.Warnings.Add("Parede inicial: " + (startError ?? "o elemento da ponta não tem referência cotável."));
            if (FindBoundingWall(doc, space, frame, direction, true, view3D, NudgeTowardSpace(frame, direction, last.Item2, space), out var endWall, out var endPoint, out var endError) && lastReference != null)
            {
                var line = BuildDimensionLine(frame, direction, across, offset, new List<XYZ> { last.Item2, endPoint });
                TryCreateDimension(doc, view, line, new List<Reference> { lastReference, endWall }, result, "Cota até a parede final");
            }
            else
                result.Warnings.Add("Parede final: " + (endError ?? "o elemento da ponta não tem referência cotável."));
        }

        /// <summary>
        /// Tries three sources in order: a wall on the space boundary, a ray hit on any wall,
        /// including linked ones, and a separation-line curve on the boundary. The boundary search
        /// returns the outermost boundary segment on that side, not the one nearest the ray origin.
        /// Errors build up across the stages, and a success at any stage clears them.
        /// </summary>
        private static bool FindBoundingWall(Document doc, Space space, ViewFrame frame, XYZ direction, bool positive, View3D view3D, XYZ rayOrigin, out Reference reference, out XYZ point, out string error)
        {
            reference = null;
            point = null;
            error = null;
            if (FindWallFromBoundary(doc, space, frame, direction, positive, out reference, out point, out error)) return true;
            if (view3D != null && rayOrigin != null)
            {
                // positive means searching along direction, otherwise against it.
                var rayDirection = positive ? direction : direction.Negate();
                var hit = CastRayToWall(view3D, rayOrigin, rayDirection, out var hitPoint);
                if (hit != null) { reference = hit; point = hitPoint; error = null; return true; }
                // The boundary error is kept and this line is appended to it.
                error += "\n  Também não há parede no caminho do raio lançado a partir do ambiente.";
            }
            if (FindSeparationLine(doc, space, frame, direction, positive, out reference, out point)) { error = null; return true; }
            return false;
        }

        /// <summary>
        /// Casts from origin against wall faces only, also looking inside Revit links, and returns
        /// the nearest hit. The hit point is origin plus direction scaled by Proximity, which
        /// matches the distance along the ray when direction has unit length. Any exception is
        /// treated as no hit.
        /// </summary>
        private static Reference CastRayToWall(View3D view3D, XYZ origin, XYZ direction, out XYZ hitPoint)
        {
            hitPoint = null;
            try
            {
                var hit = new ReferenceIntersector(new ElementCategoryFilter(BuiltInCategory.OST_Walls), FindReferenceTarget.Face, view3D)
                {
                    FindReferencesInRevitLinks = true
                }.FindNearest(origin, direction);
                if (hit == null) return null;
                hitPoint = origin + (direction * hit.Proximity);
                return hit.GetReference();
            }
            catch { return null; }
        }

        /// <summary>
        /// Candidates come outermost first on the requested side, and the first one that resolves
        /// to a wall face wins. A null candidate list, an empty one, and a list where no candidate
        /// resolves each produce a different error; the last two also attach a listing of the
        /// boundary.
        /// </summary>
        private static bool FindWallFromBoundary(Document doc, Space space, ViewFrame frame, XYZ direction, bool positive, out Reference reference, out XYZ point, out string error)
        {
            reference = null;
            point = null;
            error = null;
            var candidates = GetPerpendicularSegments(space, frame, direction, positive, out var segmentCount);
            if (candidates == null)
            {
                error = "o espaço não devolveu contorno em nenhum modo de limite (Finish/Center/CoreBoundary). Confira se o vínculo de arquitetura está com \"Room Bounding\" ligado.";
                return false;
            }
            if (candidates.Count == 0)
            {
                error = $"nenhum dos {segmentCount} segmentos do contorno é perpendicular a essa direção.\n" + DescribeBoundary(doc, space, frame, direction);
                return false;
            }
            foreach (var candidate in candidates)
            {
                var wallReference = GetWallReference(doc, candidate, out var reason);
                // Only the first failure reason is kept, so the message describes the outermost
                // candidate.
                if (wallReference == null) { error = error ?? reason; continue; }
                reference = wallReference;
                point = candidate.MidPoint;
                error = null;
                return true;
            }
            error = (error ?? "as paredes do extremo não têm face cotável.") + "\n" + DescribeBoundary(doc, space, frame, direction);
            return false;
        }

        /// <summary>
        /// One boundary segment usable as a dimension end: its midpoint, that midpoint's coordinate
        /// along the search direction, and the two ids the segment reports, which GetWallReference
        /// tries as a local wall, a link instance or a wall inside a link.
        /// </summary>
        private sealed class BoundaryCandidate
        {
            public double Offset;
            public XYZ MidPoint;
            public ElementId ElementId;
            public ElementId LinkId;
        }

        /// <summary>
        /// Returns null when the space gives no boundary in any location mode, and otherwise the
        /// segments that cross the direction. A segment is kept when the absolute dot product of
        /// its projected end-to-end vector with direction is at most 0.3, so arcs are judged by
        /// their chord. The descending flag gets each caller's positive value, so a positive search
        /// puts the segment farthest along direction first. segmentCount counts every segment seen,
        /// including those whose curve could not be read.
        /// </summary>
        private static List<BoundaryCandidate> GetPerpendicularSegments(Space space, ViewFrame frame, XYZ direction, bool descending, out int segmentCount)
        {
            segmentCount = 0;
            var loops = GetBoundarySegments(space);
            if (loops == null || loops.Count == 0) return null;
            var candidates = new List<BoundaryCandidate>();
            foreach (var loop in loops)
            {
                if (loop == null) continue;
                foreach (var segment in loop)
                {
                    segmentCount++;
                    Curve curve;
                    try { curve = segment.GetCurve(); } catch { continue; }
                    if (curve == null) continue;
                    var start = curve.GetEndPoint(0);
                    var end = curve.GetEndPoint(1);
                    var tangent = frame.ProjectOntoPlane(end - start);
                    if (tangent == null || Math.Abs(tangent.DotProduct(direction)) > 0.3) continue;
                    candidates.Add(new BoundaryCandidate
                    {
                        Offset = CoordinateAlong(frame, (start + end) * 0.5, direction),
                        MidPoint = (start + end) * 0.5,
                        ElementId = segment.ElementId,
                        LinkId = GetLinkElementId(segment)
                    });
                }
            }
            if (!descending) return candidates.OrderBy(c => c.Offset).ToList();
            return candidates.OrderByDescending(c => c.Offset).ToList();
        }

        /// <summary>
        /// Uses the same ordered candidates but accepts any boundary element that is a
        /// CurveElement, such as a space separation line. It takes the curve's geometry reference
        /// and falls back to a reference to the whole element.
        /// </summary>
        private static bool FindSeparationLine(Document doc, Space space, ViewFrame frame, XYZ direction, bool positive, out Reference reference, out XYZ point)
        {
            reference = null; point = null;
            var candidates = GetPerpendicularSegments(space, frame, direction, positive, out var segmentCount);
            if (candidates == null) return false;
            foreach (var candidate in candidates)
            {
                var curveElement = doc.GetElement(candidate.ElementId) as CurveElement;
                if (curveElement == null) continue;
                Reference curveReference = null;
                try { curveReference = curveElement.GeometryCurve?.Reference; } catch { }
                if (curveReference == null) { try { curveReference = new Reference(curveElement); } catch { } }
                if (curveReference == null) continue;
                reference = curveReference;
                point = candidate.MidPoint;
                return true;
            }
            return false;
        }

        //segmentos do contorno. SpatialElementBoundaryLocation NÃO é enum de [Flags]:
        //os valores são mutuamente exclusivos (Finish=0, Center=1, CoreBoundary=2).
        private static IList<IList<BoundarySegment>> GetBoundarySegments(Space space)
        {
            // Finish is tried first, then Center, then CoreBoundary; the first mode with at least
            // one non-empty loop is returned whole, so callers still skip null loops.
            var locations = new[] { SpatialElementBoundaryLocation.Finish, SpatialElementBoundaryLocation.Center, SpatialElementBoundaryLocation.CoreBoundary };
            foreach (var location in locations)
            {
                try
                {
                    var loops = space.GetBoundarySegments(new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = location });
                    if (loops != null && loops.Count > 0 && loops.Any(loop => loop != null && loop.Count > 0))
                        return loops;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Builds diagnostic text for error messages, listing each boundary segment with the same
        /// 0.3 orientation test and a description of what bounds it. Only 12 segments are listed;
        /// the 13th adds "..." and ends the listing.
        /// </summary>
        private static string DescribeBoundary(Document doc, Space space, ViewFrame frame, XYZ direction)
        {
            var lines = new List<string> { "  Contorno do espaço:" };
            var loops = GetBoundarySegments(space);
            if (loops == null) { lines.Add("    (vazio)"); return string.Join("\n", lines); }
            var index = 0;
            foreach (var loop in loops)
            {
                if (loop == null) continue;
                foreach (var segment in loop)
                {
                    index++;
                    if (index > 12) { lines.Add("    ..."); return string.Join("\n", lines); }
                    var orientation = "?";
                    try
                    {
                        var curve = segment.GetCurve();
                        var tangent = frame.ProjectOntoPlane(curve.GetEndPoint(1) - curve.GetEndPoint(0));
                        if (tangent != null) orientation = Math.Abs(tangent.DotProduct(direction)) > 0.3 ? "paralelo" : "perpendicular";
                    }
                    catch { }
                    lines.Add($"    {index}. {orientation} — {DescribeSegment(doc, segment)}");
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Explains why a segment may not resolve to a wall: the id is missing here, it is a local
        /// wall, the link is unloaded, the id is missing in the link, or the element is something
        /// other than a wall.
        /// </summary>
        private static string DescribeSegment(Document doc, BoundarySegment segment)
        {
            var linkId = GetLinkElementId(segment);
            var element = doc.GetElement(segment.ElementId);
            if (element == null)
                return $"ElementId {(CategoryIds.GetIdValue(segment.ElementId))} não existe neste modelo " +
                    $"(LinkElementId {(CategoryIds.GetIdValue(linkId))})";
            if (element is Wall) return "parede deste modelo";
            if (element is RevitLinkInstance link)
            {
                var linkDoc = link.GetLinkDocument();
                if (linkDoc == null) return "vínculo DESCARREGADO";
                var linked = linkDoc.GetElement(linkId);
                if (linked == null) return $"vínculo carregado, mas id {(CategoryIds.GetIdValue(linkId))} não existe nele";
                return linked is Wall ? "parede do vínculo" : "vínculo → " + (linked.Category?.Name ?? linked.GetType().Name);
            }
            return (element.Category?.Name ?? element.GetType().Name) + " (não é parede)";
        }

        /// <summary>
        /// Tries, in order: either id as a wall in this model; one id as a link instance with the
        /// other as a wall inside that link; then every loaded link for a wall with that id, LinkId
        /// first. Example: a segment on a linked wall reports the link instance as ElementId and
        /// the wall's id as LinkId, so the first pair in the second loop matches. Later failures
        /// overwrite reason, and a generic reason is filled in only when no step set one.
        /// </summary>
        private static Reference GetWallReference(Document doc, BoundaryCandidate candidate, out string reason)
        {
            reason = null;
            foreach (var id in new[] { candidate.ElementId, candidate.LinkId })
            {
                var wall = doc.GetElement(id) as Wall;
                if (wall == null) continue;
                var face = GetNearestSideFace(wall, candidate.MidPoint);
                if (face != null) return face;
                reason = "a parede do extremo não expôs face lateral cotável.";
            }
            //par no mesmo vínculo primeiro: é onde o par faz sentido geométrico
            foreach (var pair in new[] { Tuple.Create(candidate.ElementId, candidate.LinkId), Tuple.Create(candidate.LinkId, candidate.ElementId) })
            {
                if (!(doc.GetElement(pair.Item1) is RevitLinkInstance link)) continue;
                var linked = GetLinkedWallReference(link, pair.Item2, candidate.MidPoint, ref reason);
                if (linked != null) return linked;
            }
            foreach (var id in new[] { candidate.LinkId, candidate.ElementId })
            {
                var link = FindLinkContainingWall(doc, id);
                if (link == null) continue;
                var linked = GetLinkedWallReference(link, id, candidate.MidPoint, ref reason);
                if (linked != null) return linked;
            }
            if (reason == null)
            {
                var bounding = doc.GetElement(candidate.ElementId);
                reason = bounding == null
                    ? "o contorno do espaço não aponta para uma parede deste modelo nem para um vínculo carregado."
                    : "o extremo do espaço é delimitado por \"" + (bounding.Category?.Name ?? bounding.Name) + "\", que não é parede.";
            }
            return null;
        }

        /// <summary>
        /// The host point is mapped into link coordinates with the inverse of the link's total
        /// transform so face distances are measured in the link's own space, and the chosen face is
        /// turned into a reference usable in the host with CreateLinkReference. An id that is not a
        /// wall in the link returns null and leaves reason as it was.
        /// </summary>
        private static Reference GetLinkedWallReference(RevitLinkInstance link, ElementId wallId, XYZ point, ref string reason)
        {
            var linkDoc = link.GetLinkDocument();
            if (linkDoc == null) { reason = "o vínculo de arquitetura está descarregado; recarregue-o para cotar as paredes."; return null; }
            if (!(linkDoc.GetElement(wallId) is Wall wall)) return null;
            var localPoint = link.GetTotalTransform().Inverse.OfPoint(point);
            var face = GetNearestSideFace(wall, localPoint);
            if (face == null) { reason = "a parede vinculada não expôs face lateral cotável."; return null; }
            try { return face.CreateLinkReference(link); }
            catch (Exception ex) { reason = "falha ao referenciar a parede vinculada: " + ex.Message; return null; }
        }

        /// <summary>
        /// Reading LinkElementId can throw; that case becomes InvalidElementId so callers can still
        /// use the pair loops.
        /// </summary>
        private static ElementId GetLinkElementId(BoundarySegment segment)
        {
            try { return segment.LinkElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Returns the first loaded link whose document has a Wall with this id; unloaded links
        /// have no document and are passed over.
        /// </summary>
        private static RevitLinkInstance FindLinkContainingWall(Document doc, ElementId wallId)
        {
            if (wallId == null || wallId == ElementId.InvalidElementId) return null;
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                if (link.GetLinkDocument()?.GetElement(wallId) is Wall) return link;
            }
            return null;
        }

        //face mais próxima: WallSideFaces expõe exterior e interior da parede
        private static Reference GetNearestSideFace(Wall wall, XYZ point)
        {
            // Keeps the side face whose projection of point is closest. If no face could be
            // projected, the first side face found is used, and without any side face the wall's
            // solid geometry is searched.
            Reference nearest = null;
            Reference firstFound = null;
            double nearestDistance = double.MaxValue;
            foreach (var layer in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
            {
                IList<Reference> faces;
                try { faces = HostObjectUtils.GetSideFaces(wall, layer); }
                catch { continue; }
                if (faces == null) continue;
                foreach (var faceReference in faces)
                {
                    if (faceReference == null) continue;
                    if (firstFound == null) firstFound = faceReference;
                    try
                    {
                        var face = wall.GetGeometryObjectFromReference(faceReference) as Face;
                        var projection = face?.Project(point);
                        // Faces that cannot take the projection are not compared but may still be
                        // the firstFound fallback.
                        if (projection == null) continue;
                        if (projection.Distance < nearestDistance) { nearestDistance = projection.Distance; nearest = faceReference; }
                    }
                    catch { }
                }
            }
            return nearest ?? firstFound ?? GetNearestVerticalFace(wall, point);
        }

        /// <summary>
        /// Searches the wall's top-level solids for planar faces with |normal.Z| at most 0.1,
        /// meaning nearly vertical, that carry a reference, and returns the one with the smallest
        /// projection distance to point. ComputeReferences is needed for faces to carry references
        /// at all.
        /// </summary>
        private static Reference GetNearestVerticalFace(Wall wall, XYZ point)
        {
            GeometryElement geometry;
            try
            {
                geometry = wall.get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Medium });
            }
            catch { return null; }
            if (geometry == null) return null;
            Reference nearest = null;
            double nearestDistance = double.MaxValue;
            foreach (var geometryObject in geometry)
            {
                if (!(geometryObject is Solid solid) || solid.Faces.Size == 0) continue;
                foreach (var faceObject in solid.Faces)
                {
                    if (!(faceObject is PlanarFace planar) || Math.Abs(planar.FaceNormal.Z) > 0.1 || ((Face)planar).Reference == null) continue;
                    try
                    {
                        var projection = ((Face)planar).Project(point);
                        if (projection == null || projection.Distance >= nearestDistance) continue;
                        nearestDistance = projection.Distance;
                        nearest = ((Face)planar).Reference;
                    }
                    catch { }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Non-family elements use a reference to the whole element. For family instances, the
        /// center left/right planes are considered when the hand orientation lines up with
        /// direction, and the center front/back planes when the facing does. Example: hand (1,0,0)
        /// and direction AxisX give alignment 1, so the left/right planes are added. The highest
        /// alignment wins, and on a tie the earlier entry wins because OrderByDescending is stable,
        /// so hand planes come first.
        /// </summary>
        private static Reference GetElementReference(Element element, XYZ direction)
        {
            if (!(element is FamilyInstance instance)) return new Reference(element);
            var candidates = new List<Tuple<double, Reference>>();
            AddReferences(instance, FamilyInstanceReferenceType.CenterLeftRight, SafeNormalize(() => instance.HandOrientation), direction, candidates);
            AddReferences(instance, FamilyInstanceReferenceType.CenterFrontBack, SafeNormalize(() => instance.FacingOrientation), direction, candidates);
            // Used only when neither center plane qualified: any NotAReference or StrongReference
            // reference whose planar face normal meets MinAlignment.
            if (candidates.Count == 0)
                foreach (var type in new[] { FamilyInstanceReferenceType.NotAReference, FamilyInstanceReferenceType.StrongReference })
                foreach (var reference in GetReferences(instance, type))
                {
                    var normal = GetFaceNormal(instance, reference);
                    if (normal == null) continue;
                    var alignment = Math.Abs(normal.DotProduct(direction));
                    if (alignment >= MinAlignment) candidates.Add(Tuple.Create(alignment, reference));
                }
            if (candidates.Count > 0)
                return candidates.OrderByDescending(c => c.Item1).First().Item2;
            return new Reference(element);
        }

        /// <summary>
        /// Every reference of the given type gets the same score, the alignment of the supplied
        /// orientation vector; a null orientation adds nothing.
        /// </summary>
        private static void AddReferences(FamilyInstance instance, FamilyInstanceReferenceType type, XYZ normal, XYZ direction, List<Tuple<double, Reference>> candidates)
        {
            if (normal == null) return;
            var alignment = Math.Abs(normal.DotProduct(direction));
            if (alignment < MinAlignment) return;
            foreach (var reference in GetReferences(instance, type)) candidates.Add(Tuple.Create(alignment, reference));
        }

        /// <summary>
        /// Iterator: GetReferences runs on first enumeration, an exception yields an empty
        /// sequence, and null entries are skipped.
        /// </summary>
        private static IEnumerable<Reference> GetReferences(FamilyInstance instance, FamilyInstanceReferenceType type)
        {
            IList<Reference> references;
            try { references = instance.GetReferences(type); }
            catch { yield break; }
            if (references == null) yield break;
            foreach (var reference in references)
                if (reference != null) yield return reference;
        }

        /// <summary>
        /// Non-planar geometry or a failed lookup gives null, and the reference is then skipped.
        /// </summary>
        private static XYZ GetFaceNormal(FamilyInstance instance, Reference reference)
        {
            try { return (instance.GetGeometryObjectFromReference(reference) as PlanarFace)?.FaceNormal; }
            catch { return null; }
        }

        /// <summary>
        /// The getter runs inside the try so exceptions from a property read become null, as do
        /// null and near-zero vectors.
        /// </summary>
        private static XYZ SafeNormalize(Func<XYZ> getVector)
        {
            try
            {
                var vector = getVector.Invoke();
                return vector == null || vector.GetLength() < 1e-9 ? null : vector.Normalize();
            }
            catch { return null; }
        }

        /// <summary>
        /// A single item takes its projected hand orientation as the direction, with row holding
        /// that item and others empty. Otherwise the longest row along X and along Y are compared;
        /// the one with more members wins. Example: three devices sharing a Y line and two sharing
        /// an X line give an X row of three, with the other two as others.
        /// </summary>
        private static XYZ DetectDimensionDirection(ViewFrame frame, IList<Tuple<Element, XYZ>> items, out List<Tuple<Element, XYZ>> row, out List<Tuple<Element, XYZ>> others, out string error)
        {
            error = null;
            row = new List<Tuple<Element, XYZ>>(items);
            others = new List<Tuple<Element, XYZ>>();
            if (items.Count == 1)
            {
                var hand = frame.ProjectOntoPlane(SafeNormalize(() => items[0].Item1 is FamilyInstance instance ? instance.HandOrientation : null));
                if (hand != null) return hand;
                error = "Com um único elemento não dá para deduzir a direção da cota. Selecione ao menos dois.";
                return null;
            }
            var rowX = GetLongestRow(frame, items, frame.AxisX);
            var rowY = GetLongestRow(frame, items, frame.AxisY);
            //desempate: maior extensão ao longo do eixo da cota ganha
            var best = rowX.Count >= rowY.Count ? rowX : rowY;
            var direction = best == rowX ? frame.AxisX : frame.AxisY;
            // With equal counts and equal extents, X is kept.
            if (rowX.Count == rowY.Count)
            {
                var extentX = GetExtent(frame, rowX, frame.AxisX);
                if (GetExtent(frame, rowY, frame.AxisY) > extentX) { best = rowY; direction = frame.AxisY; }
            }
            if (best.Count < 2)
            {
                error = "Os elementos selecionados não formam nenhuma fileira alinhada na horizontal nem na vertical da vista.\n\n"
                    + $"São necessários ao menos dois pontos a até {FeetToMillimeters(RowTolerance):0} mm um do outro "
                    + "no eixo transversal.";
                return null;
            }
            row = best;
            // others keeps the order of the input items.
            others = items.Where(item => !best.Contains(item)).ToList();
            return direction;
        }

        /// <summary>
        /// Sorts by the coordinate across the axis and cuts wherever neighbours differ by more than
        /// RowTolerance, returning the largest cluster, or the earliest one on a tie. Example:
        /// across coordinates 0, 0.1, 0.2, 2.0 and 2.1 give clusters of three and two, and the
        /// three are returned.
        /// </summary>
        private static List<Tuple<Element, XYZ>> GetLongestRow(ViewFrame frame, IList<Tuple<Element, XYZ>> items, XYZ axis)
        {
            var across = frame.DirectionAlongPlane(axis);
            var sorted = items.OrderBy(item => CoordinateAlong(frame, item.Item2, across)).ToList();
            var longest = new List<Tuple<Element, XYZ>>();
            var current = new List<Tuple<Element, XYZ>>();
            foreach (var item in sorted)
            {
                if (current.Count > 0 && CoordinateAlong(frame, item.Item2, across) - CoordinateAlong(frame, current[current.Count - 1].Item2, across) > RowTolerance)
                {
                    if (current.Count > longest.Count) longest = current;
                    current = new List<Tuple<Element, XYZ>>();
                }
                current.Add(item);
            }
            if (current.Count > longest.Count) longest = current;
            return longest;
        }

        /// <summary>
        /// Span of the items along axis, max minus min; an empty list gives 0.
        /// </summary>
        private static double GetExtent(ViewFrame frame, IList<Tuple<Element, XYZ>> items, XYZ axis)
        {
            if (items.Count == 0) return 0;
            double min = double.MaxValue, max = double.MinValue;
            foreach (var item in items)
            {
                var position = CoordinateAlong(frame, item.Item2, axis);
                if (position < min) min = position;
                if (position > max) max = position;
            }
            return max - min;
        }

        /// <summary>
        /// Without a space each off-row element is only counted in one warning. With a space, each
        /// element is dimensioned across the row to the wall on its own side of the space center.
        /// The line runs in the across direction and is offset along the row, on the side away from
        /// the row's centroid.
        /// </summary>
        private static void DimensionOffRowElements(Document doc, View view, ViewFrame frame, Space space, View3D view3D, XYZ direction, IList<XYZ> rowPoints, IList<Tuple<Element, XYZ>> others, SpaceDimensionResult result)
        {
            if (space == null)
            {
                result.Warnings.Add($"{others.Count} elemento(s) fora da fileira não foram cotados: "
                    + "selecione também o Espaço para cotá-los até a parede.");
                return;
            }
            var across = frame.DirectionAlongPlane(direction);
            var center = GetSpaceCenter(space);
            var rowCenter = Centroid(rowPoints);
            foreach (var item in others)
            {
                var label = Describe(item.Item1);
                var reference = GetElementReference(item.Item1, across);
                if (reference == null) { result.Warnings.Add(label + ": sem referência cotável para a cota perpendicular."); continue; }
                // Example: an element at across coordinate 7 with the center at 4 searches the
                // positive side; with no center the positive side is always used.
                var positive = center == null || CoordinateAlong(frame, item.Item2, across) >= CoordinateAlong(frame, center, across);
                if (!FindBoundingWall(doc, space, frame, across, positive, view3D, NudgeTowardSpace(frame, across, item.Item2, space), out Reference wall, out XYZ wallPoint, out string error))
                {
                    result.Warnings.Add(label + " (cota perpendicular): " + error);
                    continue;
                }
                var side = CoordinateAlong(frame, item.Item2, direction) - CoordinateAlong(frame, rowCenter, direction) >= 0 ? direction : direction.Negate();
                var points = new List<XYZ> { item.Item2, wallPoint };
                var lineOffset = GetLineOffset(frame, direction, side, GetDimensionOffset(view), points);
                // direction and across are swapped against the chain, so this line runs across the
                // row and its offset is measured along the row.
                var line = BuildDimensionLine(frame, across, direction, lineOffset, points);
                TryCreateDimension(doc, view, line, new List<Reference> { reference, wall }, result, label + " (cota perpendicular)");
            }
        }

        /// <summary>
        /// Returns across or its negation, whichever points from the space center toward the
        /// centroid of the points. When there is no center, or the centroid is level with it, a row
        /// mostly along AxisX goes to the negative AxisY side and any other row to the negative
        /// AxisX side.
        /// </summary>
        private static XYZ GetOffsetSide(ViewFrame frame, XYZ direction, IList<XYZ> points, Space space)
        {
            var across = frame.DirectionAlongPlane(direction);
            var center = GetSpaceCenter(space);
            if (center != null)
            {
                var delta = CoordinateAlong(frame, Centroid(points), across) - CoordinateAlong(frame, center, across);
                if (Math.Abs(delta) > 1e-6) return delta > 0 ? across : across.Negate();
            }
            var away = Math.Abs(direction.DotProduct(frame.AxisX)) > Math.Abs(direction.DotProduct(frame.AxisY)) ? frame.AxisY.Negate() : frame.AxisX.Negate();
            return across.DotProduct(away) >= 0 ? across : across.Negate();
        }

        /// <summary>
        /// Uses the space's location point when it has one, otherwise the middle of its bounding
        /// box, which also sits halfway up in Z.
        /// </summary>
        private static XYZ GetSpaceCenter(Space space)
        {
            if (space == null) return null;
            var point = (space.Location as LocationPoint)?.Point;
            if (point != null) return point;
            try
            {
                var box = space.get_BoundingBox(null);
                if (box != null) return (box.Min + box.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Example: at scale 50 the offset is 4 / 304.8 * 50, about 0.656 ft, which is 200 mm in
        /// the model. A failed or non-positive scale falls back to 50.
        /// </summary>
        private static double GetDimensionOffset(View view)
        {
            var scale = 50;
            try { if (view.Scale > 0) scale = view.Scale; } catch { }
            return DimensionOffsetMm / MillimetersPerFoot * scale;
        }

        /// <summary>
        /// Builds the line at the given across offset from the frame origin, from one LineExtension
        /// before the smallest coordinate to one after the largest. Example: points at 2 and 5
        /// along direction give a line from 1 to 6, so it is never shorter than 2.
        /// </summary>
        private static Line BuildDimensionLine(ViewFrame frame, XYZ direction, XYZ across, double offset, IList<XYZ> points)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (var point in points)
            {
                var position = CoordinateAlong(frame, point, direction);
                if (position < min) min = position;
                if (position > max) max = position;
            }
            var basePoint = frame.Origin + (across * offset);
            var start = basePoint + (direction * (min - LineExtension));
            var end = basePoint + (direction * (max + LineExtension));
            return Line.CreateBound(start, end);
        }

        /// <summary>
        /// Returns the outermost coordinate of the points across the row on the requested side,
        /// pushed out by offset. Example: across coordinates 3 and 4, a positive side and an offset
        /// of 0.656 give 4.656; a negative side gives 3 - 0.656 = 2.344.
        /// </summary>
        private static double GetLineOffset(ViewFrame frame, XYZ across, XYZ side, double offset, IList<XYZ> points)
        {
            var positive = side.DotProduct(across) >= 0;
            var extreme = positive ? double.MinValue : double.MaxValue;
            foreach (var point in points)
            {
                var position = CoordinateAlong(frame, point, across);
                if (positive ? position > extreme : position < extreme) extreme = position;
            }
            return extreme + (positive ? offset : -offset);
        }

        /// <summary>
        /// Fewer than two references return false without a warning. The default linear dimension
        /// type is used when it can be found, otherwise Revit's default. A null result or an
        /// exception adds a labelled warning, and only a created dimension increments Count.
        /// </summary>
        private static bool TryCreateDimension(Document doc, View view, Line line, IList<Reference> references, SpaceDimensionResult result, string label)
        {
            if (references == null || references.Count < 2) return false;
            var array = new ReferenceArray();
            foreach (var reference in references) array.Append(reference);
            try
            {
                var type = GetDefaultDimensionType(doc);
                var dimension = type != null ? doc.Create.NewDimension(view, line, array, type) : doc.Create.NewDimension(view, line, array);
                if (dimension != null) { result.Count = result.Count + 1; return true; }
                result.Warnings.Add(label + ": o Revit não criou a cota.");
            }
            catch (Exception ex) { result.Warnings.Add(label + ": " + ex.Message); }
            return false;
        }

        /// <summary>
        /// Any failure looking up the default type gives null, and Revit's default dimension type
        /// is then used.
        /// </summary>
        private static DimensionType GetDefaultDimensionType(Document doc)
        {
            try
            {
                var typeId = doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
                return doc.GetElement(typeId) as DimensionType;
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates an isometric 3D view from the first 3D view family type, at coarse detail. It
        /// detaches any template so walls and links can be unhidden for ReferenceIntersector, then
        /// regenerates so the ray cast sees the new view. Any failure returns null, and the ray
        /// stage of FindBoundingWall is then skipped.
        /// </summary>
        private static View3D CreateTemporary3DView(Document doc)
        {
            try
            {
                var viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(type => type.ViewFamily == ViewFamily.ThreeDimensional);
                if (viewType == null) return null;
                var view3D = View3D.CreateIsometric(doc, viewType.Id);
                if (view3D == null) return null;
                view3D.DetailLevel = ViewDetailLevel.Coarse;
                try { view3D.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                foreach (var builtInCategory in new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_RvtLinks })
                {
                    try
                    {
                        var category = Category.GetCategory(doc, builtInCategory);
                        if (category != null && view3D.CanCategoryBeHidden(category.Id)) view3D.SetCategoryHidden(category.Id, false);
                    }
                    catch { }
                }
                doc.Regenerate();
                return view3D;
            }
            catch { return null; }
        }

        /// <summary>
        /// Moves the point 0.5 ft across the given direction, not along it, toward the space
        /// center. Example: a device at across coordinate 10 with the center at 4 moves to 9.5.
        /// Without a center the point is returned unchanged, and the result keeps the device's own
        /// Z.
        /// </summary>
        private static XYZ NudgeTowardSpace(ViewFrame frame, XYZ direction, XYZ point, Space space)
        {
            if (point == null) return null;
            var across = frame.DirectionAlongPlane(direction);
            var center = GetSpaceCenter(space);
            if (center == null) return point;
            var toward = CoordinateAlong(frame, center, across) - CoordinateAlong(frame, point, across) >= 0 ? across : across.Negate();
            var step = toward * 0.5;
            return point + step;
        }

        /// <summary>
        /// Signed projection of the point's offset from the frame origin onto direction; it is a
        /// distance only when direction has unit length.
        /// </summary>
        private static double CoordinateAlong(ViewFrame frame, XYZ point, XYZ direction)
        {
            return (point - frame.Origin).DotProduct(direction);
        }

        /// <summary>
        /// Plain average of the points, used for the row centroid in side choices.
        /// </summary>
        private static XYZ Centroid(IList<XYZ> points)
        {
            var sum = XYZ.Zero;
            foreach (var point in points) sum += point;
            return sum / points.Count;
        }

        private static double FeetToMillimeters(double feet)
        {
            return (feet * MillimetersPerFoot);
        }

        /// <summary>
        /// Label for warnings: family name, else category name, else "Elemento", followed by the
        /// element id value.
        /// </summary>
        private static string Describe(Element element)
        {
            var name = (element as FamilyInstance)?.Symbol?.FamilyName ?? element.Category?.Name ?? "Elemento";
            return $"{name} (id {(CategoryIds.GetIdValue(element.Id))})";
        }

        /// <summary>
        /// Count is the number of dimensions created; Warnings holds one line per element or step
        /// that failed; Message holds a single summary when nothing was created or the input could
        /// not be used.
        /// </summary>
        public sealed class SpaceDimensionResult
        {
            private int count;
            private string message;
            public int Count { get { return count; } set { count = value; } }
            public List<string> Warnings { get { return warnings; } }
            public string Message { get { return message; } set { message = value; } }

            private readonly List<string> warnings = new List<string>();
        }
    }
}
