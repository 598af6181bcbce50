// Stand-in for the Revit 2025 geometry API (Autodesk.Revit.DB): points, vectors, lines, arcs,
// transforms and boxes in feet, with the vector math done for real.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Multiply(double k) => this * k;
        public XYZ Divide(double k) => this / k;
        public XYZ Negate() => -this;
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double TripleProduct(XYZ b, XYZ c) => DotProduct(b.CrossProduct(c));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
        public double AngleTo(XYZ o)
        {
            double d = GetLength() * o.GetLength();
            return d < 1e-12 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / d)));
        }
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            double a = Math.Atan2(normal.DotProduct(CrossProduct(right)), DotProduct(right));
            a = -a;
            return a < 0 ? a + 2 * Math.PI : a;
        }
        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero => new UV(0, 0);
        public static UV BasisU => new UV(1, 0);
        public static UV BasisV => new UV(0, 1);
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator -(UV a) => new UV(-a.U, -a.V);
        public static UV operator *(UV a, double k) => new UV(a.U * k, a.V * k);
        public static UV operator *(double k, UV a) => a * k;
        public static UV operator /(UV a, double k) => new UV(a.U / k, a.V / k);
        public UV Add(UV o) => this + o;
        public UV Subtract(UV o) => this - o;
        public UV Multiply(double k) => this * k;
        public UV Negate() => -this;
        public double DotProduct(UV o) => U * o.U + V * o.V;
        public double CrossProduct(UV o) => U * o.V - V * o.U;
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public UV Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public double DistanceTo(UV o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(UV o) => DistanceTo(o) <= 1e-9;
        public bool IsAlmostEqualTo(UV o, double tolerance) => DistanceTo(o) <= tolerance;
        public override string ToString() => $"({U:0.######}, {V:0.######})";
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public enum SetComparisonResult { Disjoint = 4, Overlap = 8, Subset = 16, Superset = 32, Equal = 64 }

    public class IntersectionResultArray : List<IntersectionResult>
    {
        public int Size => Count;
        public IntersectionResult get_Item(int i) => this[i];
    }

    public abstract class GeometryObject { public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId; }

    public abstract class Curve : GeometryObject
    {
        public bool IsBound { get; protected set; } = true;
        public Reference Reference { get; set; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform transform);
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateReversed();
        public Curve Clone() => CreateTransformed(Transform.Identity);
        public XYZ GetEndParameterPoint(int i) => GetEndPoint(i);
        /// <summary>
        /// Every curve gets 0 and its length as end parameters here. A Revit arc's raw parameters
        /// are angles in radians, so for arcs these values and raw Evaluate differ from Revit.
        /// </summary>
        public double GetEndParameter(int index) => index == 0 ? 0 : Length;

        /// <summary>
        /// Only Origin and a unit tangent in BasisX are filled, and BasisY and BasisZ stay the
        /// identity axes. In Revit, BasisX is the unnormalized first derivative and BasisY the
        /// second derivative.
        /// </summary>
        public virtual Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Math.Max(Length, 1e-12);
            double h = 1e-6;
            XYZ d = (Evaluate(Math.Min(1, t + h), true) - Evaluate(Math.Max(0, t - h), true)).Normalize();
            var tr = Transform.Identity;
            tr.Origin = Evaluate(t, true);
            tr.BasisX = d;
            return tr;
        }

        /// <summary>
        /// Arcs are searched over 24 chords, so the point, distance and parameter are approximate
        /// where Revit projects exactly. The parameter is the distance walked along the chords.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            // Nearest point on the tessellated curve.
            IList<XYZ> pts = Tessellate();
            IntersectionResult best = null;
            double walked = 0;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[i + 1];
                XYZ ab = b - a;
                double len = ab.GetLength();
                double t = len < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (point - a).DotProduct(ab) / (len * len)));
                XYZ p = a + ab * t;
                double dist = p.DistanceTo(point);
                if (best == null || dist < best.Distance)
                    best = new IntersectionResult { XYZPoint = p, Distance = dist, Parameter = walked + t * len };
                walked += len;
            }
            return best;
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public SetComparisonResult Intersect(Curve other) => Intersect(other, out _);

        /// <summary>
        /// Only X and Y of the tessellated segments are compared, so a crossing in plan counts at
        /// any height, and collinear overlaps give Disjoint. Revit compares in 3D and can also
        /// return Equal, Subset or Superset, which never occur here.
        /// </summary>
        public SetComparisonResult Intersect(Curve other, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            IList<XYZ> a = Tessellate(), b = other.Tessellate();
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                    if (Line.SegmentIntersection(a[i], a[i + 1], b[j], b[j + 1], out XYZ p))
                        results.Add(new IntersectionResult { XYZPoint = p });
            return results.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end, bool bound) { _start = start; _end = end; IsBound = bound; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            // Revit rejects lines shorter than the application's short-curve tolerance, which is
            // far above the 1e-9 feet used here.
            if (start.DistanceTo(end) < 1e-9) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small.");
            return new Line(start, end, true);
        }

        /// <summary>
        /// Stores a second point one unit along the direction, so GetEndPoint, Length and
        /// Tessellate return values. Revit throws when the end points of an unbound curve are asked
        /// for.
        /// </summary>
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize(), false);

        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override double Length => _start.DistanceTo(_end);
        public override XYZ Evaluate(double parameter, bool normalized) =>
            _start + (_end - _start) * (normalized ? parameter : parameter / Math.Max(Length, 1e-12));
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_start), t.OfPoint(_end), IsBound);
        public override IList<XYZ> Tessellate() => new List<XYZ> { _start, _end };
        public override Curve CreateReversed() => new Line(_end, _start, IsBound);

        internal static bool SegmentIntersection(XYZ a, XYZ b, XYZ c, XYZ d, out XYZ point)
        {
            point = null;
            double den = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
            if (Math.Abs(den) < 1e-12) return false;
            double t = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / den;
            double u = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / den;
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return false;
            point = a + (b - a) * t;
            return true;
        }
    }

    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; _start = start; _end = end; XDirection = xAxis; YDirection = yAxis;
        }
        private readonly double _start, _end;
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        /// <summary>
        /// Nothing is checked here. Revit rejects a non-positive radius, an end angle not above the
        /// start angle, and axes that are not unit length and orthogonal.
        /// </summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        /// <summary>
        /// Collinear points make n zero, so the division yields NaN or infinite values instead of
        /// the exception Revit throws.
        /// </summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // Circle through three points in their plane.
            XYZ a = end0, b = pointOnArc, c = end1;
            XYZ ab = b - a, ac = c - a, n = ab.CrossProduct(ac);
            XYZ center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            XYZ x = (a - center).Normalize(), y = n.Normalize().CrossProduct(x);
            double Angle(XYZ p) { double t = Math.Atan2((p - center).DotProduct(y), (p - center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc(center, center.DistanceTo(a), 0, Angle(c), x, y);
        }

        public override XYZ GetEndPoint(int index) => Evaluate(index, true);
        public override double Length => Radius * Math.Abs(_end - _start);
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = _start + (_end - _start) * (normalized ? parameter : parameter / Math.Max(Length, 1e-12));
            return Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));
        }
        public override Curve CreateTransformed(Transform t) =>
            new Arc(t.OfPoint(Center), Radius, _start, _end, t.OfVector(XDirection), t.OfVector(YDirection));
        public override IList<XYZ> Tessellate()
        {
            var pts = new List<XYZ>();
            for (int i = 0; i <= 24; i++) pts.Add(Evaluate(i / 24.0, true));
            return pts;
        }
        public override Curve CreateReversed() => new Arc(Center, Radius, -_end, -_start, XDirection, -YDirection);
    }

    public class CurveLoop : List<Curve>
    {
        /// <summary>
        /// The curves are taken as given, whereas Revit's CurveLoop.Create throws when they do not
        /// join end to end.
        /// </summary>
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l.AddRange(curves); return l; }
        public void Append(Curve c) => Add(c);
        public double GetExactLength() { double s = 0; foreach (var c in this) s += c.Length; return s; }
    }

    public class CurveArray : List<Curve>
    {
        public void Append(Curve c) => Add(c);
        public int Size => Count;
        public bool IsEmpty => Count == 0;
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            XYZ Rot(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        public Transform Inverse
        {
            get
            {
                // Orthonormal bases: the inverse rotation is the transpose.
                var t = new Transform
                {
                    BasisX = new XYZ(BasisX.X, BasisY.X, BasisZ.X),
                    BasisY = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y),
                    BasisZ = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z)
                };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        public bool IsSet => true;
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.Y >= MinimumPoint.Y - tolerance && p.Z >= MinimumPoint.Z - tolerance &&
            p.X <= MaximumPoint.X + tolerance && p.Y <= MaximumPoint.Y + tolerance && p.Z <= MaximumPoint.Z + tolerance;
    }

    public class Plane
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public XYZ XVec { get; private set; }
        public XYZ YVec { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            return new Plane { Origin = origin, Normal = n, XVec = x, YVec = n.CrossProduct(x) };
        }
    }

    public class Solid : GeometryObject
    {
        public double Volume { get; set; }
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();
    }

    public class Face : GeometryObject
    {
        public Reference Reference { get; set; }
        public virtual IntersectionResult Project(XYZ point) => null;
    }

    /// <summary>An unbounded plane face: Project drops the point onto the plane.</summary>
    public class PlanarFace : Face
    {
        public XYZ Origin { get; set; }
        public XYZ FaceNormal { get; set; }
        public override IntersectionResult Project(XYZ point)
        {
            double d = (point - Origin).DotProduct(FaceNormal);
            return new IntersectionResult { XYZPoint = point - FaceNormal * d, Distance = Math.Abs(d) };
        }
    }
    public class FaceArray : List<Face> { public int Size => Count; }
    public class EdgeArray : List<Edge> { public int Size => Count; }

    /// <summary>A solid edge given by its tessellation points.</summary>
    public class Edge : GeometryObject
    {
        private readonly List<XYZ> _points;
        public Edge(params XYZ[] points) { _points = new List<XYZ>(points); }
        public IList<XYZ> Tessellate() => _points;
    }
}
