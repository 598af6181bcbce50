/*
 * Builds axis-aligned XY rectangles around door and window instances in a document and in each
 * loaded linked document, and tests points and segments against them. Each public method first
 * handles the host document with the identity transform, then repeats for each link instance using
 * that link's total transform. CollectOrientedFootprints fills its list through CollectBounding,
 * which takes the plan extent of each element's bounding box. CollectBoundingFootprints fills its
 * list through CollectOriented, which builds a rectangle from the location point, the hand
 * orientation and the host wall width. Clearance is already included in every rectangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.Electrical
{
    internal struct Footprint
    {
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;

        /// <summary>
        /// Edges count as inside, and Z is ignored.
        /// </summary>
        public bool ContainsPoint(XYZ p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

        /// <summary>
        /// If either endpoint is inside, the segment intersects. Otherwise the Liang–Barsky method
        /// clips it against the four edges: t runs from 0 at p0 to 1 at p1, and t0 to t1 is the
        /// part of the segment still inside. Example: for box 0..2 by 0..2 and segment (-1,1) to
        /// (3,1), p = {-4,4,0,0} and q = {-1,3,1,1}, which gives t0 = 0.25 and t1 = 0.75, so the
        /// segment hits the box.
        /// </summary>
        public bool IntersectsSegment(XYZ p0, XYZ p1)
        {
            if (ContainsPoint(p0) || ContainsPoint(p1)) return true;
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double t0 = 0.0, t1 = 1.0;
            double[] p = { -dx, dx, -dy, dy };
            double[] q =
            {
                p0.X - MinX,
                MaxX - p0.X,
                p0.Y - MinY,
                MaxY - p0.Y
            };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to this edge misses the box if it lies outside that edge; the
                // same check rejects a zero-length segment that lies outside.
                if (Math.Abs(p[i]) < 1e-12)
                {
                    if (q[i] < 0) return false;
                    continue;
                }
                double t = q[i] / p[i];
                // Negative p means the segment enters across this edge, which can only raise t0;
                // positive p means it leaves, which can only lower t1. An empty range ends the
                // test early.
                if (p[i] < 0)
                {
                    if (t > t1) return false;
                    if (t > t0) t0 = t;
                }
                else
                {
                    if (t < t0) return false;
                    if (t < t1) t1 = t;
                }
            }
            return t0 <= t1;
        }
    }

    internal static partial class FootprintCollector
    {
        static readonly BuiltInCategory[] Categories =
        {
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows
        };

        public static List<Footprint> CollectOrientedFootprints(Document doc, double clearance)
        {
            var footprints = new List<Footprint>();
            CollectBounding(doc, Transform.Identity, footprints, clearance);
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                // A link whose document throws or returns null is skipped; a failed transform
                // falls back to identity, which leaves that link's footprints in its own
                // coordinates.
                Document linkDoc;
                try { linkDoc = link.GetLinkDocument(); }
                catch { linkDoc = null; }
                if (linkDoc == null) continue;
                Transform t;
                try { t = link.GetTotalTransform(); }
                catch { t = Transform.Identity; }
                CollectBounding(linkDoc, t, footprints, clearance);
            }
            return footprints;
        }

        public static List<Footprint> CollectBoundingFootprints(Document doc, double clearance)
        {
            var footprints = new List<Footprint>();
            CollectOriented(doc, Transform.Identity, footprints, clearance);
            foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linkDoc;
                try { linkDoc = link.GetLinkDocument(); }
                catch { linkDoc = null; }
                if (linkDoc == null) continue;
                Transform t;
                try { t = link.GetTotalTransform(); }
                catch { t = Transform.Identity; }
                CollectOriented(linkDoc, t, footprints, clearance);
            }
            return footprints;
        }

        static void CollectOriented(Document doc, Transform transform, List<Footprint> footprints, double clearance)
        {
            foreach (BuiltInCategory category in Categories)
            {
                foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfCategory(category).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    // Instances without a point location or a hand orientation are skipped, as are
                    // those whose orientation becomes nearly vertical once mapped into host
                    // coordinates and flattened.
                    if (!(fi.Location is LocationPoint lp)) continue;
                    XYZ forward = fi.HandOrientation;
                    if (forward == null) continue;
                    forward = transform.OfVector(forward);
                    forward = new XYZ(forward.X, forward.Y, 0);
                    if (forward.GetLength() < 1e-6) continue;
                    forward = forward.Normalize();
                    // side is forward turned 90 degrees in the plan, so forward spans the
                    // opening's width and side spans the wall depth.
                    XYZ side = new XYZ(-forward.Y, forward.X, 0);
                    XYZ center = transform.OfPoint(lp.Point);
                    // Clearance is added along the opening's own axes before the corners are
                    // placed, so a rotated opening gets a wider margin along world X and Y.
                    double width = GetWidth(fi) / 2.0 + clearance;
                    // A host that is not a Wall, or no host at all, uses 0.66 as the depth.
                    double wallDepth = (fi.Host as Wall)?.Width ?? 0.66;
                    double depth = wallDepth / 2.0 + clearance;

                    double minX = double.MaxValue;
                    double minY = double.MaxValue;
                    double maxX = double.MinValue;
                    double maxY = double.MinValue;

                    // The four ±width, ±depth corners are reduced to their X and Y extent.
                    // Example: center (10,5), forward (1,0), half width 1.5 and half depth 0.5
                    // give X 8.5 to 11.5 and Y 4.5 to 5.5.
                    for (int u = -1; u <= 1; u += 2)
                    for (int v = -1; v <= 1; v += 2)
                    {
                        double x = center.X + forward.X * width * u + side.X * depth * v;
                        double y = center.Y + forward.Y * width * u + side.Y * depth * v;
                        if (x < minX) minX = x;
                        if (y < minY) minY = y;
                        if (x > maxX) maxX = x;
                        if (y > maxY) maxY = y;
                    }

                    footprints.Add(new Footprint
                    {
                        MinX = minX,
                        MinY = minY,
                        MaxX = maxX,
                        MaxY = maxY
                    });
                }
            }
        }

        /// <summary>
        /// Opening width in feet: the instance's width parameter, else its type's, else the larger
        /// plan side of its bounding box, and 0 when none can be read.
        /// </summary>
        static double GetWidth(FamilyInstance fi)
        {
            foreach (Element e in new Element[] { fi, fi.Symbol })
                foreach (BuiltInParameter bip in new[] { BuiltInParameter.DOOR_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM })
                {
                    Parameter p = e?.get_Parameter(bip);
                    if (p != null && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
                }
            BoundingBoxXYZ bb = fi.get_BoundingBox(null);
            return bb == null ? 0 : Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
        }

        static void CollectBounding(Document doc, Transform transform, List<Footprint> footprints, double clearance)
        {
            foreach (BuiltInCategory category in Categories)
            {
                foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfCategory(category).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    BoundingBoxXYZ bbox;
                    // Passing null requests the model bounding box; an element that has none, or
                    // that throws, is skipped.
                    try { bbox = fi.get_BoundingBox(null); }
                    catch { bbox = null; }
                    if (bbox == null) continue;

                    // All eight corners go through the box's own transform and then the link
                    // transform, because a rotated box can reach past its mapped Min and Max. Z
                    // only picks corners and is then dropped.
                    Transform box = bbox.Transform ?? Transform.Identity;
                    double minX = double.MaxValue;
                    double minY = double.MaxValue;
                    double maxX = double.MinValue;
                    double maxY = double.MinValue;

                    for (int ix = 0; ix < 2; ix++)
                    for (int iy = 0; iy < 2; iy++)
                    for (int iz = 0; iz < 2; iz++)
                    {
                        XYZ local = new XYZ(
                            ix == 0 ? bbox.Min.X : bbox.Max.X,
                            iy == 0 ? bbox.Min.Y : bbox.Max.Y,
                            iz == 0 ? bbox.Min.Z : bbox.Max.Z);
                        XYZ world = transform.OfPoint(box.OfPoint(local));
                        if (world.X < minX) minX = world.X;
                        if (world.Y < minY) minY = world.Y;
                        if (world.X > maxX) maxX = world.X;
                        if (world.Y > maxY) maxY = world.Y;
                    }

                    // Here clearance is added after projection, along world X and Y.
                    footprints.Add(new Footprint
                    {
                        MinX = minX - clearance,
                        MinY = minY - clearance,
                        MaxX = maxX + clearance,
                        MaxY = maxY + clearance
                    });
                }
            }
        }
    }
}
