/*
 * Keeps a single highlight active in shared static state: the ids that were overridden and the
 * view they were overridden in. HighlightFamilyInstance zooms to the element and then, in one
 * transaction, clears the previous highlight and gives a solid-colour override to the instance and
 * each nested FamilyInstance found by a breadth-first walk of sub-components. ClearHighlight
 * resets those overrides in its own transaction. Errors are caught and ignored rather than
 * reported to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CircuitExport
{
    /// <summary>
    /// Destaque visual de um quadro: pinta o quadro e TODOS os seus subcomponentes
    /// com uma cor plena, em linhas e padroes de Projection/Cut, na vista ActiveView.
    /// Os elementos destacados e a vista ficam guardados para poder reverter depois.
    /// </summary>
    public static class FamilyHighlighter
    {
        /// <summary>
        /// Colour used by CreateOverrides for every line and pattern of a highlight.
        /// </summary>
        private static readonly Color highlightColor = new Color(30, 90, 220);

        // Destaque atualmente ativo (para limpar antes de outro).
        private static readonly HashSet<ElementId> highlightedIds = new HashSet<ElementId>();
        /// <summary>
        /// View holding the current overrides. ClearOverrides looks it up by this id rather than
        /// using the active view, so a highlight is reset in its own view after the user switches
        /// views.
        /// </summary>
        private static ElementId highlightViewId = ElementId.InvalidElementId;

        public static void ZoomToElement(UIDocument uidoc, Element elem)/* Zoom e centra a vista ativa no elemento */
        {
            try
            {
                View view = uidoc?.ActiveView;
                if (view == null || elem == null) return;

                // Zooming works on a UIView, found by matching the active view's id among the open
                // UI views.
                var uiView = uidoc.GetOpenUIViews()
                                  .FirstOrDefault(u => u.ViewId == view.Id);
                if (uiView == null) return;

                // Uses the box as seen in the view, falling back to the model box.
                BoundingBoxXYZ bb = elem.get_BoundingBox(view)
                                    ?? elem.get_BoundingBox(null);
                if (bb == null) return;

                // Margin per side is 75% of the extent with a minimum of 15, so a 4-wide box gets
                // 15 and a 40-wide box gets 30. Z is not padded.
                double mX = Math.Max((bb.Max.X - bb.Min.X) * 0.75, 15.0);
                double mY = Math.Max((bb.Max.Y - bb.Min.Y) * 0.75, 15.0);

                XYZ min = new XYZ(bb.Min.X - mX, bb.Min.Y - mY, bb.Min.Z);
                XYZ max = new XYZ(bb.Max.X + mX, bb.Max.Y + mY, bb.Max.Z);
                uiView.ZoomAndCenterRectangle(min, max);
            }
            catch { }
        }

        /// <summary>
        /// APLICA o highlight visual ao quadro selecionado, sobre TODOS os seus subcomponentes.
        /// </summary>
        public static void HighlightFamilyInstance(UIDocument uidoc, Element elem)
        {
            // Runs before and outside the transaction, even when elem is not a FamilyInstance.
            ZoomToElement(uidoc, elem);

            try
            {
                Document doc = uidoc?.Document;
                View view = uidoc?.ActiveView;
                if (doc == null || view == null) return;
                if (!(elem is FamilyInstance fi)) return;

                HashSet<ElementId> previousIds = new HashSet<ElementId>(highlightedIds);
                ElementId previousViewId = highlightViewId;
                // SetElementOverrides changes the document, so an open transaction is required.
                using (Transaction tr = new Transaction(doc, "BrasaVo — Destacar Quadro"))
                {
                    tr.Start();
                    try
                    {
                        // Resets the earlier highlight and empties the stored ids before the new
                        // ids are recorded.
                        ClearOverrides(doc); // Limpar destaque anterior

                        // One settings object is shared by every highlighted id.
                        OverrideGraphicSettings ogs = CreateOverrides(highlightColor);
                        ElementId solidId = GetSolidFillPatternId(doc);
                        if (solidId != ElementId.InvalidElementId)
                        {
                            ogs.SetSurfaceForegroundPatternId(solidId);
                            ogs.SetCutForegroundPatternId(solidId);
                        }
                        foreach (ElementId id in CollectSubComponentIds(doc, fi))
                        {
                            view.SetElementOverrides(id, ogs);
                            highlightedIds.Add(id);
                        }

                        // Recorded only after all overrides are applied, so ClearOverrides knows
                        // where to reset them.
                        highlightViewId = view.Id;
                        tr.Commit();
                    }
                    catch
                    {
                        // The rollback brings the earlier overrides back, so their record is
                        // restored too.
                        tr.RollBack();
                        highlightedIds.Clear();
                        highlightedIds.UnionWith(previousIds);
                        highlightViewId = previousViewId;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Remove o destaque de todos os elementos registados.
        /// </summary>
        public static void ClearHighlight(UIDocument uidoc)
        {
            try
            {
                Document doc = uidoc?.Document;
                // Nothing is recorded, so no transaction is opened.
                if (doc == null || highlightedIds.Count == 0) return;

                using (Transaction trTx = new Transaction(doc, "BrasaVo — Limpar Destaque do Quadro"))
                {
                    trTx.Start();
                    try
                    {
                        ClearOverrides(doc);
                        trTx.Commit();
                    }
                    catch
                    {
                        trTx.RollBack();
                    }
                }
            }
            catch { }
        }

        private static void ClearOverrides(Document doc)
        {
            if (highlightedIds.Count == 0) return;

            // If the stored id no longer resolves to a View, no overrides are reset, but the state
            // is still emptied.
            View view = doc.GetElement(highlightViewId) as View;
            if (view != null)
            {
                // A default OverrideGraphicSettings has no overrides, so applying it resets the
                // element's graphics in the view.
                OverrideGraphicSettings clean = new OverrideGraphicSettings();
                foreach (ElementId id in highlightedIds)
                {
                    // Each id gets its own try, so one failure does not stop the rest from being
                    // reset.
                    try { view.SetElementOverrides(id, clean); }
                    catch { }
                }
            }

            highlightedIds.Clear();
            highlightViewId = ElementId.InvalidElementId;
        }

        private static OverrideGraphicSettings CreateOverrides(Color desired)
        {
            // Line colours are always set. If a pattern colour setter throws, the remaining
            // pattern colours are skipped but the line colours stay.
            OverrideGraphicSettings retVal = new OverrideGraphicSettings().SetProjectionLineColor(desired).SetCutLineColor(desired);
            try
            {
                retVal.SetSurfaceForegroundPatternColor(desired);
                retVal.SetSurfaceBackgroundPatternColor(desired);
                retVal.SetCutForegroundPatternColor(desired);
                retVal.SetCutBackgroundPatternColor(desired);
            }
            catch
            {
            }
            return retVal;
        }

        internal static ElementId GetSolidFillPatternId(Document doc)
        {
            FillPatternElement solid = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
            return solid?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Percorre em largura (BFS) a instancia e as suas sub-familias aninhadas, devolvendo os ids.
        /// </summary>
        private static IEnumerable<ElementId> CollectSubComponentIds(Document doc, FamilyInstance host)
        {
            // The host is yielded first. The iterator is lazy, so this walk runs while
            // HighlightFamilyInstance's loop consumes it inside the transaction.
            yield return host.Id;

            var queue = new Queue<FamilyInstance>();
            queue.Enqueue(host);

            while (queue.Count > 0)
            {
                FamilyInstance fi = queue.Dequeue();
                ICollection<ElementId> subIds = null;
                // A failure here is treated as having no sub-components.
                try { subIds = fi.GetSubComponentIds(); } catch { }

                if (subIds == null) continue;

                foreach (ElementId subId in subIds)
                {
                    Element subEl = doc.GetElement(subId);
                    // Sub-components that are not FamilyInstance are neither yielded nor searched
                    // further.
                    if (!(subEl is FamilyInstance sub)) continue;

                    yield return subId;
                    queue.Enqueue(sub);
                }
            }
        }
    }
}
