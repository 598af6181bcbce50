/*
 * Holds an ordered run of PathSegments and can sum their lengths, reverse the run, or merge
 * consecutive segments that head the same way. Simplify asks IsContinuation whether the run merged
 * so far extends into the next segment.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Electrical;

public class SegmentPath
{
    private const double Tolerance = 0.001;

    private readonly IReadOnlyList<PathSegment> segments;

    public IReadOnlyList<PathSegment> Segments()
    {
        return this.segments;
    }

    public double TotalLength()
    {
        return Enumerable.Sum(this.Segments(), (PathSegment segment) => segment.Length());
    }

    public SegmentPath(IReadOnlyList<PathSegment> segments)
    {
        this.segments = segments;
    }

    public SegmentPath Reversed()
    {
        List<PathSegment> list = new List<PathSegment>();
        for (int num = this.Segments().Count - 1; num >= 0; num--)
        {
            // Segments are taken last to first with their endpoints swapped, so the new path runs
            // from the old end back to the old start.
            list.Add(new PathSegment(this.Segments()[num].End(), this.Segments()[num].Start()));
        }
        return new SegmentPath(list);
    }

    public SegmentPath Simplify()
    {
        if (this.Segments().Count <= 1)
        {
            return this;
        }
        List<PathSegment> list = new List<PathSegment>();
        XYZ start = this.Segments()[0].Start();
        XYZ end = this.Segments()[0].End();
        for (int i = 1; i < this.Segments().Count; i++)
        {
            PathSegment segment = this.Segments()[i];
            // Example: (0,0)-(1,0), (1,0)-(2,0), (2,0)-(2,1) simplifies to (0,0)-(2,0) and
            // (2,0)-(2,1).
            if (SegmentPath.IsContinuation(start, end, segment.Start(), segment.End()))
            {
                end = segment.End();
            }
            else
            {
                list.Add(new PathSegment(start, end));
                start = segment.Start();
                end = segment.End();
            }
        }
        list.Add(new PathSegment(start, end));
        return new SegmentPath(list);
    }

    private static bool IsContinuation(XYZ firstStart, XYZ firstEnd, XYZ secondStart, XYZ secondEnd)
    {
        // Ends farther apart than the tolerance never merge; when they are within it, the merged
        // run takes the next segment's end, which closes the gap.
        if (firstEnd.DistanceTo(secondStart) > Tolerance)
        {
            return false;
        }
        XYZ val = firstEnd - firstStart;
        XYZ val2 = secondEnd - secondStart;
        double length = val.GetLength();
        double length2 = val2.GetLength();
        // A piece shorter than the tolerance has no usable direction, so it merges whenever the
        // ends touch.
        if (length < Tolerance || length2 < Tolerance)
        {
            return true;
        }
        val = val.Normalize();
        val2 = val2.Normalize();
        // A dot product above 0.999 means the turn is under about 2.6 degrees.
        return val.DotProduct(val2) > 0.999;
    }
}
