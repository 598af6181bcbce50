/*
 * Builds, or reuses and empties, a legend view that serves as a single-line diagram for a given
 * element. The view name is a prefix plus the element's name. If a legend with that exact name
 * exists, its family instances, text notes and curve elements are deleted and the view is
 * returned. Otherwise the first non-template legend in the project is duplicated and renamed.
 * Deleting, duplicating and renaming change the document, so callers must already have a
 * transaction open.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CircuitExport
{
    public static class SingleLineDiagramViews
    {
        public const string DiagramTitlePrefix = "Diagrama unifilar - ";

        /// <summary>
        /// Gives the same name that GetOrCreateDiagram looks up. For example, an element named
        /// "QD-1" gives "Diagrama unifilar - QD-1".
        /// </summary>
        public static string BuildDiagramName(Element element)
        {
            return "Diagrama unifilar - " + element.Name;
        }

        public static string BuildNameWithPrefix(Element element, string prefix)
        {
            return prefix + element.Name;
        }

        /// <summary>
        /// Only non-template legend views can match, and the comparison is ordinal and
        /// case-sensitive, so "qd-1" does not find "QD-1". Returns null when nothing matches.
        /// </summary>
        public static View FindViewByName(Document document, string viewName)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(view => !view.IsTemplate && view.ViewType == ViewType.Legend && string.Equals(view.Name, viewName, StringComparison.Ordinal));
        }

        /// <summary>
        /// When InvalidElementId is passed, as CreateDiagramView does, no real view is excluded, so
        /// the first non-template legend is returned.
        /// </summary>
        public static View FindAlternateView(Document document, ElementId excludedId)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(view => !view.IsTemplate && view.ViewType == ViewType.Legend && view.Id != excludedId);
        }

        public static View GetOrCreateDiagram(Document document, Element element, out bool noSourceView)
        {
            return CreateDiagramView(document, element, "Diagrama unifilar - ", out noSourceView);
        }

        public static View CreateDiagramView(Document document, Element element, string prefix, out bool noSourceView)
        {
            noSourceView = false;
            string viewName = BuildNameWithPrefix(element, prefix);
            // An existing diagram is emptied and reused in place, and noSourceView stays false on
            // this path.
            View existing = FindViewByName(document, viewName);
            if (existing != null)
            {
                ClearDiagramView(document, existing);
                return existing;
            }
            // A new diagram can only be made by copying an existing legend. Only the case of no
            // legend at all sets noSourceView, which lets callers tell it apart from the other
            // null returns.
            View source = FindAlternateView(document, ElementId.InvalidElementId);
            if (source == null)
            {
                noSourceView = true;
                return null;
            }
            ElementId duplicateId = source.Duplicate(ViewDuplicateOption.Duplicate);
            if (duplicateId == ElementId.InvalidElementId)
            {
                return null;
            }
            View duplicate = document.GetElement(duplicateId) as View;
            if (duplicate == null)
            {
                return null;
            }
            duplicate.Name = viewName;
            return duplicate;
        }

        private static void ClearDiagramView(Document document, View view)
        {
            // Collects only family instances, text notes and curve elements owned by or visible in
            // this view; other element kinds stay in the view.
            List<ElementId> ids = new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(FamilyInstance))
                .Select(element => element.Id)
                .ToList();
            ids.AddRange(new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(TextNote))
                .Select(element => element.Id));
            ids.AddRange(new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(CurveElement))
                .Select(element => element.Id));
            foreach (ElementId id in ids)
            {
                // Each deletion has its own try, so one failing id does not stop the rest from
                // being deleted.
                try
                {
                    document.Delete(id);
                }
                catch
                {
                }
            }
            // Regenerates so that later queries and placements in the same transaction see the
            // emptied view.
            document.Regenerate();
        }
    }
}
