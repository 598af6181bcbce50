/*
 * Builds a 2D frame from a Revit view, made of an origin, two in-plane axes and a normal, and uses
 * it to map world points to (U, V) and back, project directions into the view plane, measure depth
 * along the normal and compute projected bounding-box extents. Create is the only way to get an
 * instance. It chooses plan, 3D or other-view handling, and every other method reads the axes and
 * origin it sets, which cannot change afterwards.
 */
using System;
using Autodesk.Revit.DB;

namespace CircuitExport
{
    /// <summary>
    /// Referencial de projeccao: converte pontos do Revit em coordenadas (U, V) no
    /// plano da vista (planta, corte / alcado ou 3D) e vice-versa.
    /// </summary>
    public sealed class ViewFrame
    {
        #region PROPRIEDADES

        public XYZ AxisX { get; private set; }      //Eixo local X (horizontal ecra--direita)

        public XYZ AxisY { get; private set; }      //Local Y--acima

        public XYZ Normal { get; private set; }     //Viewing/normal direction

        /// <summary>
        /// World point that maps to (0, 0); ToUV subtracts it before projecting onto the axes.
        /// </summary>
        public XYZ Origin { get; private set; }

        /// <summary>
        /// Set true only for ViewSection in the last branch of Create; plan and 3D frames leave it
        /// false.
        /// </summary>
        public bool IsSection { get; private set; }

        public bool IsView3D { get; private set; }

        public bool IsNonPlanView => IsSection || IsView3D;
        #endregion

        /// <summary>
        /// Private so that frames are only built by Create.
        /// </summary>
        private ViewFrame()
        {
        }

        public static ViewFrame Create(Document dbDoc, View view)
        {
            ViewFrame frame = new ViewFrame();

            if (view is ViewPlan plan)
            {
                frame.IsSection = false;
                frame.AxisX = XYZ.BasisX;
                frame.AxisY = XYZ.BasisY;
                frame.Normal = XYZ.BasisZ;

                // X and Y stay zero, so in a plan U and V are world X and Y. For example, point
                // (10, 5, 3) gives UV (10, 5) whatever the level elevation.
                frame.Origin = new XYZ(0, 0, GetCutElevation(dbDoc, plan));

                return frame;
            }
            else if (view is View3D)
            {
                frame.IsView3D = true;

                // TryGet turns API exceptions into null, and NormalizeOr replaces null or
                // near-zero vectors. The up fallback here is world Z, while other views fall back
                // to world Y.
                frame.AxisX = NormalizeOr(TryGet(() => view.RightDirection), XYZ.BasisX);
                frame.AxisY = NormalizeOr(TryGet(() => view.UpDirection), XYZ.BasisZ);

                // Origin falls back from the crop box transform to the view origin, then to world
                // zero.
                frame.Origin =
                    TryGet(() => view.CropBox?.Transform?.Origin) ??
                    TryGet(() => view.Origin) ??
                    XYZ.Zero;

                // The normal is derived from the stored axes so it matches their handedness.
                // ViewDirection is used only when the axes are parallel or degenerate.
                frame.Normal = NormalizeOr(frame.AxisX.CrossProduct(frame.AxisY), NormalizeOr(TryGet(() => view.ViewDirection), XYZ.BasisZ));

                return frame;
            }

            // Every view that is neither a plan nor 3D lands here. Only ViewSection marks
            // IsSection, so other view types get a frame with both flags false.
            frame.IsSection = view is ViewSection;

            // The crop box transform is preferred, and its BasisX and BasisY become the frame
            // axes.
            Transform crop = TryGet(() => view.CropBox?.Transform);

            if (crop != null)
            {
                frame.AxisX = NormalizeOr(crop.BasisX, XYZ.BasisX);
                frame.AxisY = NormalizeOr(crop.BasisY, XYZ.BasisY);
                frame.Origin = crop.Origin ?? XYZ.Zero;
            }
            else
            {
                frame.AxisX = NormalizeOr(TryGet(() => view.RightDirection), XYZ.BasisX);
                frame.AxisY = NormalizeOr(TryGet(() => view.UpDirection), XYZ.BasisY);
                frame.Origin = TryGet(() => view.Origin) ?? XYZ.Zero;
            }

            frame.Normal = NormalizeOr(frame.AxisX.CrossProduct(frame.AxisY), NormalizeOr(TryGet(() => view.ViewDirection), XYZ.BasisZ));

            return frame;
        }

        /// <summary>
        /// Projects the offset from Origin onto each axis and drops the component along Normal.
        /// With Origin (0,0,10) and plan axes, point (3,4,12) gives (3,4).
        /// </summary>
        public UV ToUV(XYZ point)
        {
            XYZ offset = point - Origin;
            return new UV(offset.DotProduct(AxisX), offset.DotProduct(AxisY));
        }

        /// <summary>
        /// Converte (U, V) num ponto do Revit no plano da vista, coplanar com Origin.
        /// ( world = Origin + U*AxisX + V*AxisY )
        /// </summary>
        public XYZ PointAt(double U, double V)
        {
            return Origin + AxisX * U + AxisY * V;
        }

        /// <summary>
        /// Projeta o ponto no plano da vista em U,V e devolve-o de novo no universo do Revit;
        /// a componente segundo a normal fica a zero.
        /// </summary>
        public XYZ Snap(XYZ point)
        {
            UV uv = ToUV(point);
            return PointAt(uv.U, uv.V);
        }

        public XYZ ProjectOntoPlane(XYZ direction)
        {
            if (direction == null) return null;
            // Subtracts the normal component. For example, (1,0,1) against Normal Z leaves
            // (1,0,0).
            XYZ projected = direction - Normal * direction.DotProduct(Normal);
            // Returns null when the direction is nearly parallel to the normal, because the
            // remaining length is below 0.001.
            return projected.GetLength() >= 0.001 ? projected.Normalize() : null;
        }

        public double AngleOf(XYZ direction)
        {
            if (direction == null) return 0.0;
            // Angle in radians measured from AxisX toward AxisY. In a plan, (0,1,0) gives pi/2. A
            // null direction returns 0, the same value as AxisX itself.
            return Math.Atan2(direction.DotProduct(AxisY), direction.DotProduct(AxisX));
        }

        public XYZ DirectionAtAngle(double angle)
        {
            // Inverse of AngleOf for in-plane directions; angle 0 returns AxisX.
            return (AxisX * Math.Cos(angle) + AxisY * Math.Sin(angle)).Normalize();
        }

        /// <summary>Direction in the view plane perpendicular to the given vector (Normal x v); falls back to AxisY.</summary>
        public XYZ DirectionAlongPlane(XYZ direction)
        {
            XYZ cross = Normal.CrossProduct(direction);
            return cross.GetLength() >= 1e-9 ? cross.Normalize() : AxisY;
        }

        /// <summary>
        /// Depth of a world point along the normal: dot(p - Origin, Normal). A point on the view plane
        /// has depth 0.
        /// </summary>
        public double SignedDistance(XYZ point) =>
            (point - Origin).DotProduct(Normal);

        /// <summary>
        /// Desloca p segundo a normal da vista pela profundidade do ponto de referencia.
        /// </summary>
        public XYZ OffsetAlongNormal(XYZ p, XYZ reference) =>
            p + Normal * SignedDistance(reference);

        /// <summary>
        /// Distancia entre dois pontos medida no plano da vista (em U, V).
        /// </summary>
        public double Distance2D(XYZ first, XYZ second)
        {
            // Depth differences are ignored. In a plan, (0,0,0) and (3,4,100) are 5 apart.
            UV a = ToUV(first);
            UV b = ToUV(second);
            double du = a.U - b.U;
            double dv = a.V - b.V;
            return Math.Sqrt(du * du + dv * dv);
        }

        /// <summary>
        /// Extensao 2D projetada de uma BoundingBox: cada um dos 8 cantos e projetado em UV
        /// e reduzido por min/max; os offsets sao relativos ao ponto de referencia.
        /// </summary>
        public void GetBoxExtents(
            BoundingBoxXYZ bounds, XYZ reference,
            out double outX, out double outY, out double outOffX, out double outOffY)
        {
            // Sentinels that the first corner always replaces.
            double minU = double.MaxValue;
            double minV = double.MaxValue;
            double maxU = double.MinValue;
            double maxV = double.MinValue;

            // Bits 0, 1 and 2 of i choose min or max for X, Y and Z. For example, i = 5 (binary
            // 101) gives Max.X, Min.Y, Max.Z.
            for (int i = 0; i < 8; i++)
            {
                XYZ p = new XYZ(
                    (i & 1) == 0 ? bounds.Min.X : bounds.Max.X,
                    (i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                    (i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z
                );

                // Box corners are in the box's own coordinates; the transform moves them to world
                // space before projection.
                if (bounds.Transform != null) p = bounds.Transform.OfPoint(p);

                UV uv = ToUV(p);
                if (uv.U < minU) minU = uv.U;
                if (uv.U > maxU) maxU = uv.U;
                if (uv.V < minV) minV = uv.V;
                if (uv.V > maxV) maxV = uv.V;
            }

            // The offsets place the projected rectangle's low corner relative to the reference. If
            // minU is 2, maxU is 6 and the reference U is 5, then outX is 4 and outOffX is -3.
            UV midpoint = ToUV(reference);
            outX = maxU - minU;
            outY = maxV - minV;
            outOffX = minU - midpoint.U;
            outOffY = minV - midpoint.V;
        }

        private static XYZ NormalizeOr(XYZ vector, XYZ fallback) => vector != null && vector.GetLength() >= 1e-9 ? vector.Normalize() : fallback;

        /// <summary>
        /// Any exception from the getter becomes null. The class constraint lets callers chain
        /// fallbacks with ??.
        /// </summary>
        private static T TryGet<T>(Func<T> getter) where T : class
        {
            try { return getter(); } catch { return null; }
        }

        /// <summary>
        /// Returns the level elevation plus the view range's cut plane offset, or 0 when the
        /// plan has no level.
        /// </summary>
        private static double GetCutElevation(Document doc, ViewPlan plan)
        {
            Level level = doc.GetElement(plan.GenLevel?.Id ?? ElementId.InvalidElementId) as Level;
            if (level == null) return 0.0;

            try
            {
                double r = plan.GetViewRange().GetOffset(PlanViewPlane.CutPlane);
                return level.Elevation + r;
            }
            catch { return level.Elevation; }
        }
    }
}
