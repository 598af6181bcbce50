/*
 * Finds or creates a 3D view titled after an element's name, crops it with a padded section box,
 * aims an angled camera at the element's front and applies a named template if one exists. Without
 * a bounding box only the template step runs, and most API failures are swallowed so the view is
 * still returned. Callers need an open transaction, since the view is created and edited.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace CircuitExport
{
    public static class DetailFrameViews
    {
        public const string ViewNamePrefix = "Detalhe Quadro - ";
        public const string TemplateName = "DOC - DETALHE QUADROS - 3D";

        public static string BuildViewTitle(Element element)
        {
            return ViewNamePrefix + element.Name;
        }

        /// <summary>
        /// Returns null only when the document has no 3D view family type; useBack aims the camera
        /// at the element's back instead of its front.
        /// </summary>
        public static View3D GetOrCreateDetailView(Document doc, Element element, bool useBack = false)
        {
            var viewName = BuildViewTitle(element);
            // The match is exact and case-sensitive, and template views are skipped so a template
            // with the same name is never reused.
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, viewName, System.StringComparison.Ordinal));
            if (existing == null)
            {
                var view3dType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.ThreeDimensional);
                if (view3dType == null)
                    return null;
                existing = View3D.CreateIsometric(doc, view3dType.Id);
                try { existing.Name = viewName; } catch { doc.Delete(existing.Id); throw; }
            }
            var bb = element.get_BoundingBox(null);
            if (bb != null)
            {
                // Revit works in feet, so this is 20 mm (20 / 304.8 ≈ 0.0656 ft) of padding on
                // every side of the element's box.
                var size = 20.0 / 304.8;
                var sectBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(bb.Min.X - size, bb.Min.Y - size, bb.Min.Z - size),
                    Max = new XYZ(bb.Max.X + size, bb.Max.Y + size, bb.Max.Z + size)
                };
                try { existing.IsSectionBoxActive = true; existing.SetSectionBox(sectBox); } catch { }
                SetCameraOrientation3D(existing, element as FamilyInstance, bb, useBack);
            }
            ApplyDetailTemplate(doc, existing);
            return existing;
        }

        private static void ApplyDetailTemplate(Document doc, View3D view)
        {
            try
            {
                var template = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .FirstOrDefault(x => x.IsTemplate &&
                        string.Equals(x.Name, TemplateName, System.StringComparison.Ordinal));
                if (template != null)
                    view.ViewTemplateId = template.Id;
            }
            catch { }
        }

        private static void SetCameraOrientation3D(View3D view, FamilyInstance fi, BoundingBoxXYZ bb, bool useBack = false)
        {
            try
            {
                var center = (bb.Min + bb.Max) * 0.5;
                var facing = fi?.FacingOrientation;
                if (facing == null || facing.GetLength() < 1e-6)
                {
                    var dx = bb.Max.X - bb.Min.X;
                    var dy = bb.Max.Y - bb.Min.Y;
                    // Without a usable facing, a box at least as wide in X as in Y is viewed from
                    // the +Y side, otherwise from the +X side.
                    facing = dx >= dy ? XYZ.BasisY : XYZ.BasisX;
                }
                facing = new XYZ(facing.X, facing.Y, 0).Normalize();
                if (useBack)
                    facing = facing.Negate();

                var right = facing.CrossProduct(XYZ.BasisZ).Normalize();
                var targetAngle = 0.3141592653589793;
                var targetDepression = 0.2617993877991494;
                // Looks back against the facing, swung 18° (0.314 rad) off it and tipped down by
                // tan(15°) ≈ 0.268; for facing +Y, right is +X and this is (-0.309, -0.951,
                // -0.268) before normalizing.
                var camDir = (facing.Negate() * System.Math.Cos(targetAngle) - right * System.Math.Sin(targetAngle) - XYZ.BasisZ * System.Math.Tan(targetDepression)).Normalize();
                var refDirection = camDir.CrossProduct(XYZ.BasisZ).Normalize();
                // Crossing twice gives an up vector perpendicular to the view direction with a
                // positive Z part, as ViewOrientation3D needs.
                var upDirection = refDirection.CrossProduct(camDir).Normalize();
                var diagonal = (bb.Max - bb.Min).GetLength();
                // The camera stands twice the box diagonal back from the center, on the facing
                // side and above it.
                var camera = center - camDir * (diagonal * 2.0);
                view.SetOrientation(new ViewOrientation3D(camera, upDirection, camDir));
            }
            catch { }
        }
    }
}
