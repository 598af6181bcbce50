/*
 * Plan-view geometry helpers for Revit rooms and walls that work in the XY plane. They turn room
 * boundary segments into a vertex list, compute that list's signed area and centroid, find the
 * wall nearest a point, project a point onto a wall's location line, rotate an element about a
 * vertical axis and measure a signed plan angle. GetBoundaryPoints produces the open vertex list
 * that PolygonArea and PolygonCentroid expect, and PolygonCentroid calls PolygonArea.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Electrical;

internal static class PlanGeometry
{
    public const double Tolerance = 1e-6;

    public static XYZ Flatten(XYZ point)
    {
        return new XYZ(point.X, point.Y, 0.0);
    }

    /// <summary>
    /// Builds an ordered vertex list by tessellating each segment and dropping the last point of
    /// each, since that point is the next segment's start; keeping it would duplicate vertices.
    /// Segments whose curve throws or is null are skipped.
    /// </summary>
    public static List<XYZ> GetBoundaryPoints(IList<BoundarySegment> segments)
    {
        List<XYZ> points = new List<XYZ>();
        foreach (BoundarySegment segment in segments)
        {
            Curve curve;
            try
            {
                curve = segment.GetCurve();
            }
            catch
            {
                continue;
            }
            if (curve == null) continue;
            IList<XYZ> tessellated = curve.Tessellate();
            for (int i = 0; i < tessellated.Count - 1; i++)
            {
                points.Add(tessellated[i]);
            }
        }
        return points;
    }

    /// <summary>
    /// Shoelace formula giving a signed area, positive for counterclockwise vertices and negative
    /// for clockwise ones; the modulo wrap closes the polygon, so the first point must not be
    /// repeated at the end. Example: (0,0),(1,0),(1,1),(0,1) gives terms 0+1+1+0 = 2, so the area
    /// is 1.
    /// </summary>
    public static double PolygonArea(List<XYZ> points)
    {
        if (points.Count < 3)
        {
            return 0.0;
        }
        double sum = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            XYZ current = points[i];
            XYZ next = points[(i + 1) % points.Count];
            sum += current.X * next.Y - next.X * current.Y;
        }
        return sum * 0.5;
    }

    /// <summary>
    /// Area-weighted centroid; dividing by the signed area cancels the winding sign, so both
    /// orientations give the same point. Example for the unit square: sumX = 0+2+1+0 = 3, factor
    /// 1/6, so x = 0.5. Fewer than three points gives null, near-zero area (collinear points) falls
    /// back to the vertex average, and Z is always 0.
    /// </summary>
    public static XYZ PolygonCentroid(List<XYZ> points)
    {
        if (points.Count < 3)
        {
            return null;
        }
        double area = PolygonArea(points);
        if (Math.Abs(area) < 1e-6)
        {
            double x = points.Average(p => p.X);
            double y = points.Average(p => p.Y);
            return new XYZ(x, y, 0.0);
        }
        double sumX = 0.0;
        double sumY = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            XYZ current = points[i];
            XYZ next = points[(i + 1) % points.Count];
            double cross = current.X * next.Y - next.X * current.Y;
            sumX += (current.X + next.X) * cross;
            sumY += (current.Y + next.Y) * cross;
        }
        double factor = 1.0 / (6.0 * area);
        return new XYZ(sumX * factor, sumY * factor, 0.0);
    }

    /// <summary>
    /// Projects at the Z of the wall's start point, so the point's own elevation is ignored;
    /// returns the input point unchanged when the wall has no location curve or the projection
    /// throws or yields nothing.
    /// </summary>
    public static XYZ ProjectToWall(Wall wall, XYZ point)
    {
        Curve curve = (wall.Location as LocationCurve)?.Curve;
        if (curve == null)
        {
            return point;
        }
        try
        {
            double z = curve.GetEndPoint(0).Z;
            IntersectionResult intersectionResult = curve.Project(new XYZ(point.X, point.Y, z));
            if (intersectionResult?.XYZPoint != null)
            {
                return intersectionResult.XYZPoint;
            }
        }
        catch
        {
        }
        return point;
    }

    /// <summary>
    /// Prefers the closest boundary curve among the given wall segments. Only when none yields a
    /// wall does it scan the model for walls whose bounding box meets a box of ±1.5 in plan and ±10
    /// vertically around the point, measuring to their location curves. Returns null if both
    /// searches fail.
    /// </summary>
    public static Wall FindNearestWall(Document doc, XYZ point, List<WallSegment> segments)
    {
        Wall wall = null;
        double best = double.MaxValue;
        foreach (WallSegment segment in segments)
        {
            try
            {
                double distance = segment.Boundary.Project(point)?.Distance ?? double.MaxValue;
                if (distance < best)
                {
                    best = distance;
                    wall = segment.Wall;
                }
            }
            catch
            {
            }
        }
        if (wall != null)
        {
            return wall;
        }
        try
        {
            Outline outline = new Outline(
                new XYZ(point.X - 1.5, point.Y - 1.5, point.Z - 10.0),
                new XYZ(point.X + 1.5, point.Y + 1.5, point.Z + 10.0));
            foreach (Wall candidate in new FilteredElementCollector(doc)
                         .OfCategory(BuiltInCategory.OST_Walls)
                         .OfClass(typeof(Wall))
                         .WherePasses(new BoundingBoxIntersectsFilter(outline))
                         .Cast<Wall>())
            {
                Curve curve = (candidate.Location as LocationCurve)?.Curve;
                if (curve == null) continue;
                double distance = curve.Project(point)?.Distance ?? double.MaxValue;
                if (distance < best)
                {
                    best = distance;
                    wall = candidate;
                }
            }
        }
        catch
        {
        }
        return wall;
    }

    /// <summary>
    /// The angle is in radians about a vertical axis through center; like any model change this
    /// needs an open transaction, and Regenerate makes the new position visible to later reads.
    /// </summary>
    public static void RotateElementAround(Document doc, Element element, XYZ center, double angle)
    {
        Line line = Line.CreateBound(center, center + XYZ.BasisZ);
        ElementTransformUtils.RotateElement(doc, element.Id, line, angle);
        doc.Regenerate();
    }

    /// <summary>
    /// Plan angle from first to second in radians within [-π, π]. Clamping keeps Acos defined when
    /// rounding pushes the dot product past ±1, and the sign of the cross product's Z picks the
    /// direction. Example: (1,0,0) to (0,1,0) gives +π/2, reversed gives -π/2.
    /// </summary>
    public static double SignedAngleBetween(XYZ first, XYZ second)
    {
        first = first.Normalize();
        second = second.Normalize();
        double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, first.DotProduct(second))));
        if (first.X * second.Y - first.Y * second.X < 0.0)
        {
            return -angle;
        }
        return angle;
    }
}
