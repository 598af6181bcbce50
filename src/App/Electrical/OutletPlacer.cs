/*
 * Spreads a planned number of outlets evenly along the largest boundary loop of a Space, then
 * moves each position away from segment ends and from collected footprints before creating the
 * instance. Each instance is created hosted on a wall where possible and free-standing otherwise.
 * It is then turned to face the room's centre, shifted so its nearest geometry meets the boundary,
 * and given an elevation. Count and flag parameters are written in a second pass once every
 * instance exists. FindFreePosition and IsPositionFree share a SampleContext, and
 * TryGetMinProjection and AccumulateProjection share a ProjectionState, both passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using FenbeLio.Revit.Builders;
namespace App.Electrical
{
public static class OutletPlacer
{
    private const double FT_TO_M = 0.3048;
    private const double TOL_FT = 1.0e-6;
    /// <summary>
    /// Distance kept between an outlet and either end of its boundary segment. Segments shorter
    /// than twice this value get their outlet at their midpoint instead.
    /// </summary>
    private const double WALL_END_CLEARANCE_FT = 0.9842519685039369; // 0.30 m
    /// <summary>
    /// Inset handed to the footprint collector when gathering obstructions.
    /// </summary>
    private const double EDGE_INSET_FT = 0.49212598425196846;        // 0.15 m
    /// <summary>
    /// Together with MAX_RETRY, this limits FindFreePosition to 30 steps on each side, about 6 m at
    /// most from the starting position.
    /// </summary>
    private const double RETRY_STEP_FT = 0.6561679790026247;         // 0.20 m
    private const int MAX_RETRY = 30;
    /// <summary>
    /// Creates, moves and regenerates elements, so it must run inside an open Revit transaction. It
    /// returns the number created, counts abandoned slots in skipped, and sets status only on early
    /// exits or when nothing was created.
    /// </summary>
    public static int PlaceOutlets(Document document, FamilySymbol symbol, Space space, Autodesk.Revit.DB.Level level, double heightMM, DrawingMode mode, out int skipped, out string status)
    {
        skipped = 0; status = null;
        // An inactive symbol cannot be placed, so it is activated and the document regenerated
        // first.
        if (!symbol.IsActive) { symbol.Activate(); document.Regenerate(); }
        SpatialElementBoundaryOptions boundaryOptions = new SpatialElementBoundaryOptions
        { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

        IList<IList<BoundarySegment>> rooms;
        try { rooms = space.GetBoundarySegments(boundaryOptions); }
        catch (Exception e) { status = "Falha ao ler o contorno: " + e.Message; return 0; }
        if (rooms == null || rooms.Count == 0) { status = "Espaço sem contorno fechado (verifique se o Space está delimitado por paredes)."; return 0; }

        IList<BoundarySegment> loop = null;
        // Starting at -1 lets even a zero-area loop be chosen. The loop with the largest absolute
        // area wins, and ties keep the first.
        double bestArea = -1;
        List<XYZ> bestPts = null;
        foreach (IList<BoundarySegment> segments in rooms)
        {
            List<XYZ> points = PlanGeometry.GetBoundaryPoints(segments);
            double area = Math.Abs(PlanGeometry.PolygonArea(points));
            if (area > bestArea) { bestArea = area; loop = segments; bestPts = points; }
        }
        if (loop == null || bestPts == null) { status = "Não foi possível identificar o contorno do espaço."; return 0; }

        // Offset holds each curve's length, in internal feet. Segments whose curve cannot be read
        // are dropped, and segments not backed by a wall keep Wall null.
        List<WallSegment> loopPieces = new List<WallSegment>();
        foreach (BoundarySegment segment in loop)
        {
            Autodesk.Revit.DB.Curve curve;
            try { curve = segment.GetCurve(); } catch { continue; }
            if (curve == null) continue;
            Autodesk.Revit.DB.Wall wall = document.GetElement(segment.ElementId) as Autodesk.Revit.DB.Wall;
            loopPieces.Add(new WallSegment { Boundary = curve, Wall = wall, Offset = curve.Length });
        }
        if (loopPieces.Count == 0) { status = "Contorno sem segmentos válidos."; return 0; }

        double loopLen = loopPieces.Sum(x => x.Offset);
        if (loopLen < TOL_FT) { status = "Perímetro nulo."; return 0; }

        // Falls back to the Space's location point when no centroid is available. The centre
        // decides which side of each segment counts as inward.
        XYZ center = PlanGeometry.PolygonCentroid(bestPts) ?? (space.Location as LocationPoint)?.Point;
        if (center == null) { status = "Não foi possível determinar o centro do ambiente."; return 0; }

        double perimeterM = loopLen * FT_TO_M;
        double areaM2 = space.Area * (FT_TO_M * FT_TO_M);
        // The length of the returned list is the number of outlets, and its entries are later
        // written as count parameters.
        IReadOnlyList<int> heights = SpacingPlanner.GetSpacingPlan(mode, perimeterM, areaM2);

        int quantity = heights.Count;
        if (quantity == 0) return 0;

        List<WallSegment> wallPieces = loopPieces.Where(x => x.Wall != null).ToList();
        List<Autodesk.Revit.DB.FamilyInstance> created = new List<Autodesk.Revit.DB.FamilyInstance>();
        List<Footprint> blocks = FootprintCollector.CollectOrientedFootprints(document, EDGE_INSET_FT);

        for (int i = 0; i < quantity; i++)
        {
            // Aims at the middle of each of quantity equal slices of the perimeter. With 4 outlets
            // on a 40 ft loop, the targets are 5, 15, 25 and 35 ft.
            double target = ((i + 0.5) / quantity) * loopLen;
            double acc = 0;
            // Defaults to the last segment in case rounding leaves the target past the summed
            // lengths.
            int segIdx = loopPieces.Count - 1;
            for (int k = 0; k < loopPieces.Count; k++)
            {
                if (target <= acc + loopPieces[k].Offset) { segIdx = k; break; }
                acc += loopPieces[k].Offset;
            }
            WallSegment seg = loopPieces[segIdx];
            // For four 10 ft segments and target 15, k=0 fails and acc becomes 10, then k=1
            // matches, giving segment 1 and 5 ft along it.
            double distOnSeg = target - acc;
            if (distOnSeg < 0) distOnSeg = 0;
            if (distOnSeg > seg.Offset) distOnSeg = seg.Offset;
            // For a 10 ft segment, the distance is clamped to between 0.984 and 9.016 ft. A 1.5 ft
            // segment is below 1.969 ft, so its outlet goes to 0.75 ft, the midpoint.
            if (seg.Offset > 2 * WALL_END_CLEARANCE_FT)
            {
                if (distOnSeg < WALL_END_CLEARANCE_FT) distOnSeg = WALL_END_CLEARANCE_FT;
                else if (distOnSeg > seg.Offset - WALL_END_CLEARANCE_FT) distOnSeg = seg.Offset - WALL_END_CLEARANCE_FT;
            }
            else { distOnSeg = seg.Offset * 0.5; }

            // A negative result means no free spot was found, so this slot is skipped.
            double adjusted = FindFreePosition(seg, distOnSeg, blocks);
            if (adjusted < 0) { skipped++; continue; }
            distOnSeg = adjusted;

            // Evaluate is called with normalized set to true, so the distance is divided by the
            // segment length.
            double param = (seg.Offset > TOL_FT) ? distOnSeg / seg.Offset : 0;
            XYZ point = seg.Boundary.Evaluate(param, true);
            XYZ tangent = PlanGeometry.Flatten(seg.Boundary.ComputeDerivatives(param, true).BasisX);
            if (tangent.GetLength() < TOL_FT) tangent = XYZ.BasisX;
            tangent = tangent.Normalize();
            // The tangent is turned 90° counterclockwise in plan. Inward is whichever of this
            // normal or its opposite points toward the centre.
            XYZ normal = new XYZ(-tangent.Y, tangent.X, 0).Normalize();
            XYZ inward = (normal.DotProduct(PlanGeometry.Flatten(center) - PlanGeometry.Flatten(point)) > 0) ? normal : normal.Negate();

            // Segments without a wall borrow the nearest wall among the loop's walled segments.
            Autodesk.Revit.DB.Wall host = seg.Wall ?? PlanGeometry.FindNearestWall(document, point, wallPieces);
            XYZ projected = (host != null) ? PlanGeometry.ProjectToWall(host, point) : point;
            // Z is zeroed here, and the height is applied later by SetElevationPoint.
            XYZ basePoint = new XYZ(projected.X, projected.Y, 0);

            Autodesk.Revit.DB.FamilyInstance instance = null;
            bool hosted = false;
            // Hosted placement is tried first. A Revit exception leaves instance null, so free
            // placement is attempted next.
            if (host != null)
            {
                try
                {
                    instance = document.Create.NewFamilyInstance(basePoint, symbol, host, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    hosted = (instance != null);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { instance = null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { instance = null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { instance = null; }
            }
            if (instance == null)
            {
                try
                {
                    instance = document.Create.NewFamilyInstance(basePoint, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { instance = null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { instance = null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { instance = null; }
            }
            if (instance == null) { skipped++; continue; }

            // A hosted instance facing outward is flipped. If the flip fails or still faces
            // outward, it is rotated 180° about basePoint. An unhosted instance is rotated by the
            // signed angle to inward. Any failure keeps the instance in its current orientation.
            try
            {
                document.Regenerate();
                XYZ facing = PlanGeometry.Flatten(instance.FacingOrientation);
                if (facing.GetLength() > TOL_FT)
                {
                    facing = facing.Normalize();
                    if (hosted)
                    {
                        if (facing.DotProduct(inward) < 0)
                        {
                            bool flipped = false;
                            try { flipped = instance.flipFacing(); } catch { flipped = false; }
                            document.Regenerate();
                            if (!flipped || PlanGeometry.Flatten(instance.FacingOrientation).DotProduct(inward) < 0)
                            {
                                PlanGeometry.RotateElementAround(document, instance, basePoint, Math.PI);
                            }
                        }
                    }
                    else
                    {
                        double angle = PlanGeometry.SignedAngleBetween(facing, inward);
                        if (Math.Abs(angle) > 0.0001)
                        {
                            PlanGeometry.RotateElementAround(document, instance, basePoint, angle);
                        }
                    }
                }
            }
            catch { }

            // Shifting by -minProjection along inward puts the geometry point nearest along inward
            // onto the plane through basePoint. For example, a minimum of 0.1 ft moves the
            // instance 0.1 ft back toward the wall.
            try
            {
                double minProjection;
                if (TryGetMinProjection(instance, basePoint, inward, out minProjection) && Math.Abs(minProjection) > TOL_FT)
                {
                    ElementTransformUtils.MoveElement(document, instance.Id, inward.Multiply(-minProjection));
                    document.Regenerate();
                }
            }
            catch { }

            ParamWriter.SetElevacaoDoPonto(instance, heightMM);
            created.Add(instance);
        }

        // Runs only after every placement. Each created outlet takes the heights entry at its
        // creation index.
        for (int t = 0; t < created.Count; t++)
        {
            int h = (t < heights.Count) ? heights[t] : heights[heights.Count - 1];
            ParamWriter.SetPotenciaAparente(created[t], h);
            ParamWriter.SetTomada20A(created[t], h == 600);
        }

        int okCount = created.Count;
        // An earlier status is kept. Otherwise the message depends on whether the loop had any
        // walled segment.
        if (okCount == 0 && status == null)
        {
            status = (wallPieces.Count == 0) ? "Nenhuma parede no contorno do espaço."
                : "Família não pôde ser inserida (verifique se é uma família de tomada hospedável).";
        }
        return okCount;
    }

    private static double FindFreePosition(WallSegment segment, double position, List<Footprint> obstructions)
    {
        // Aceita a posição; se bloqueada, procura, dentro do próprio trecho de contorno, a posição viável mais próxima (alternando para os dois lados).
        SampleContext context = default;
        context.Segment = segment;
        context.Obstructions = obstructions;
        if (context.Obstructions == null || context.Obstructions.Count == 0) return position;
        // Obstruction holds the segment length. IsPositionFree uses it to turn distances into
        // normalized parameters.
        context.Obstruction = context.Segment.Offset;
        double margin, maxPos;
        // Uses the same safe range as the clamp in PlaceOutlets. On short segments, margin equals
        // maxPos, so only the midpoint can succeed.
        if (context.Obstruction > 2 * WALL_END_CLEARANCE_FT) { margin = WALL_END_CLEARANCE_FT; maxPos = context.Obstruction - WALL_END_CLEARANCE_FT; }
        else { margin = maxPos = context.Obstruction * 0.5; }

        if (IsPositionFree(position, ref context)) return position;          // posição original já é viável
        if (maxPos - margin < TOL_FT) return -1;  // trecho curto demais p/ comportar a tomada com ambas as extremidades afastadas

        for (int i = 1; i <= MAX_RETRY; i++)
        {
            // Tries above first, then below. Starting at 3 ft on a 10 ft segment, the candidates
            // are 3.656, 2.344, 4.312, 1.688 ft and so on.
            double d = i * RETRY_STEP_FT;
            double up = position + d;
            if (up <= maxPos && IsPositionFree(up, ref context)) return up;
            double dn = position - d;
            if (dn >= margin && IsPositionFree(dn, ref context)) return dn;
            // Stops early once both candidates fall outside the safe range, since further steps
            // only move farther out.
            if (position + d > maxPos && position - d < margin) break; // ambos os sentidos já saíram da faixa segura
        }
        return -1;
    }

    /// <summary>
    /// Finds the smallest signed distance along normal from origin over tessellated edge points. It
    /// reads top-level solids and solids one level inside geometry instances. It returns false when
    /// the geometry cannot be read or no edge points were found.
    /// </summary>
    private static bool TryGetMinProjection(FamilyInstance instance, XYZ origin, XYZ normal, out double minProjection)
    {
        ProjectionState state = default;
        state.Normal = normal;
        state.Origin = origin;
        minProjection = 0;
        Options options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
        GeometryElement geometry;
        try { geometry = instance.get_Geometry(options); } catch { return false; }
        if (geometry == null) return false;
        // Starting at MaxValue makes the first sampled point become the minimum.
        state.MinDistance = double.MaxValue;
        state.HasPoints = false;
        foreach (GeometryObject gobj in geometry)
        {
            Solid solid = gobj as Solid;
            if (solid != null) { AccumulateProjection(solid, ref state); continue; }
            GeometryInstance geometryInstance = gobj as GeometryInstance;
            if (geometryInstance == null) continue;
            GeometryElement instanceGeometry;
            try { instanceGeometry = geometryInstance.GetInstanceGeometry(); } catch { instanceGeometry = null; }
            if (instanceGeometry == null) continue;
            foreach (GeometryObject innerObj in instanceGeometry)
            {
                Solid innerSolid = innerObj as Solid;
                if (innerSolid != null) AccumulateProjection(innerSolid, ref state);
            }
        }
        if (!state.HasPoints) return false;
        minProjection = state.MinDistance;
        return true;
    }

    private static bool IsPositionFree(double position, ref SampleContext context)
    {
        // If the point cannot be evaluated, the position counts as blocked.
        double param = (context.Obstruction > TOL_FT) ? position / context.Obstruction : 0;
        XYZ point;
        try { point = context.Segment.Boundary.Evaluate(param, true); } catch { return false; }
        // Any footprint that contains the point blocks the position.
        foreach (Footprint footprint in context.Obstructions) if (footprint.ContainsPoint(point)) return false;
        return true;
    }

    private static void AccumulateProjection(Solid solid, ref ProjectionState state)
    {
        // Solids with no faces are skipped. Only edge tessellation points are sampled, so curved
        // surfaces are judged by those points alone.
        if (solid == null || solid.Faces.Size == 0) return;
        foreach (object o in solid.Edges)
        {
            foreach (XYZ x in ((Edge)o).Tessellate())
            {
                double distance = state.Normal.DotProduct(x - state.Origin);
                if (distance < state.MinDistance) state.MinDistance = distance;
                state.HasPoints = true;
            }
        }
    }
    /// <summary>
    /// Both structs are passed by ref, so helper methods update one shared copy and not a local
    /// copy.
    /// </summary>
    private struct SampleContext { public double Obstruction; public WallSegment Segment; public List<Footprint> Obstructions; }
    private struct ProjectionState { public XYZ Normal; public XYZ Origin; public double MinDistance; public bool HasPoints; }
}
}
