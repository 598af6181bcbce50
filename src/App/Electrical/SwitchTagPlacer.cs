/*
 * Places switch-identifier tags in a view, replacing earlier tags of the same tag type.
 * PlaceSwitches resolves the tag family and type names, finds and activates the tag symbol,
 * deletes that type's tags in the view, then merges the Alternate-mode members of the wiring
 * groups with devices collected from the view, deduplicated by element id. Each placement resolves
 * to one host instance and each host to one or more targets. A tag is created for each target,
 * offset along the host's facing in plan views or laid out with a leader through TagLeaderLayout
 * otherwise. Outcome counts come back in a PlacementResult, and since the model changes, calls
 * need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CircuitExport;

namespace App.Electrical;

public static class SwitchTagPlacer
{
    /// <summary>
    /// Outcome counts of one PlaceSwitches call, plus the family and type names it resolved for the
    /// tag.
    /// </summary>
    public class PlacementResult
    {
        /// <summary>
        /// Tags created, one per target, including those that fell back to tagging the host.
        /// </summary>
        public int PlacedCount;

        public int DeletedTagCount;

        /// <summary>
        /// Placements that resolved to no host instance.
        /// </summary>
        public int MissingInstanceCount;

        /// <summary>
        /// Hosts with no point location on themselves or their first target; their targets are
        /// skipped and not counted as failed.
        /// </summary>
        public int NoLocationCount;

        /// <summary>
        /// Targets whose tag couldn't be created, or every collected placement when the tag symbol
        /// wasn't found.
        /// </summary>
        public int FailedCount;

        public bool FamilyNotFound;

        public string FamilyName;

        public string TypeName;
    }

    public const string LightingFamilyName = "Dispositivos de Iluminação_Nômade_BIM_Tools";

    public const string SwitchIdParameterName = "ID da Chave (comando)";

    private const double HandOffset = 0.0;

    private const double BaseOffset = 1.2;

    private const double StepOffset = 0.6;

    private const double MultiTargetOffset = 0.8;

    /// <summary>
    /// Falls to false when the current store's Secondary is null.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public static bool IsEnabled()
    {
        return TagFamilyStore.Current().Secondary?.IsComplete() ?? false;
    }

    /// <summary>
    /// For non-plan views a null placer is replaced by a new GridPlacer, so all hosts in this call
    /// share one.
    /// </summary>
    public static PlacementResult PlaceSwitches(Document doc, View view, List<WiringGroup> groups, GridPlacer placer = null)
    {
        PlacementResult result = new PlacementResult();
        TagFamilyStore.ResolveTags(TagFamilyStore.Current().Secondary, "Dispositivos de Iluminação_Nômade_BIM_Tools", "ID da Chave (comando)", out var familyName, out var typeName);
        result.FamilyName = familyName;
        result.TypeName = typeName;
        FamilySymbol tagSymbol = FindTagSymbol(doc, familyName, typeName);
        result.FamilyNotFound = tagSymbol == null;
        // An inactive symbol must be activated before tags of it can be created.
        if (tagSymbol != null && !tagSymbol.IsActive)
        {
            tagSymbol.Activate();
        }
        // Deletion runs even when no symbol was found.
        result.DeletedTagCount = DeleteExistingTags(doc, view, familyName, typeName);
        List<SymbolPlacement> placements = (from g in groups
                                            from p in g.Members()
                                            where p.Circuit() == ModeKind.Alternate
                                            select p).ToList();
        // Keyed on the host instance, or the symbol instance when there is no host, so devices
        // already taken from the groups aren't added twice.
        HashSet<ElementId> knownIds = new HashSet<ElementId>(placements
            .Select(p => (p.HostInstance() ?? p.SymbolInstance())?.Id)
            .Where(id => id != null && id != ElementId.InvalidElementId));
        foreach (SymbolPlacement item in CircuitCollector.CollectDevices(doc, view))
        {
            ElementId id = (item.HostInstance() ?? item.SymbolInstance())?.Id;
            if (!(id == (ElementId)null) && !knownIds.Contains(id))
            {
                placements.Add(item);
            }
        }
        if (placements.Count == 0 || tagSymbol == null)
        {
            // With no symbol, every placement counts as failed.
            if (tagSymbol == null && placements.Count > 0)
            {
                result.FailedCount = placements.Count;
            }
            return result;
        }
        List<FamilyInstance> hosts = new List<FamilyInstance>();
        // Several placements can resolve to the same host; seenIds keeps one entry per host so it
        // is tagged once.
        HashSet<ElementId> seenIds = new HashSet<ElementId>();
        foreach (SymbolPlacement item2 in placements)
        {
            if (!(GetTagHost(item2) is FamilyInstance host))
            {
                result.MissingInstanceCount++;
            }
            else if (seenIds.Add(host.Id))
            {
                hosts.Add(host);
            }
        }
        ViewFrame plane = ViewFrame.Create(doc, view);
        if (plane.IsNonPlanView && placer == null)
        {
            placer = new GridPlacer();
        }
        // Sorting by ComputeSortKey gives the shared placer hosts in a fixed order.
        if (plane.IsNonPlanView)
        {
            hosts = hosts.OrderBy(h => ComputeSortKey(h, plane)).ToList();
        }
        foreach (FamilyInstance host in hosts)
        {
            List<Element> targets = GetTagTargets(doc, host);
            XYZ origin = (host.Location as LocationPoint)?.Point;
            if (origin == null)
            {
                origin = (targets.FirstOrDefault()?.Location as LocationPoint)?.Point;
            }
            if (origin == null)
            {
                result.NoLocationCount++;
                continue;
            }
            GetOrientation(host, out var facing, out var hand);
            // In plan views the tag sits along the facing direction at 1.2, plus 0.8 when the host
            // has several targets, plus 0.6 per target index; two targets land at 2.0 and 2.6, a
            // single one at 1.2. The hand term adds nothing.
            double extraOffset = ((targets.Count > 1) ? 0.8 : 0.0);
            for (int i = 0; i < targets.Count; i++)
            {
                XYZ tagPoint;
                XYZ anchor = origin;
                if (plane.IsNonPlanView)
                {
                    // The anchor falls back from the target to the host, then to the origin.
                    anchor = TagLeaderLayout.GetAnchorPoint(targets[i], view) ?? TagLeaderLayout.GetAnchorPoint(host, view) ?? origin;
                    tagPoint = TagLeaderLayout.ComputeTagPoint(plane, anchor, i, placer);
                }
                else
                {
                    tagPoint = origin + hand * 0.0 + facing * (1.2 + extraOffset + (double)i * 0.6);
                    // Keeps the tag at the host's elevation.
                    tagPoint = new XYZ(tagPoint.X, tagPoint.Y, origin.Z);
                }
                if (TryPlaceTag(doc, view, tagSymbol, targets[i], host, tagPoint, plane, anchor))
                {
                    result.PlacedCount++;
                }
                else
                {
                    result.FailedCount++;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Sort key is the negated projection onto the plane normal, so an ascending sort puts hosts
    /// further along the normal first; hosts without a point sort as if at the origin.
    /// </summary>
    private static double ComputeSortKey(FamilyInstance instance, ViewFrame plane)
    {
        XYZ point = TagLeaderLayout.GetAnchorPoint(instance, null) ?? (instance.Location as LocationPoint)?.Point;
        if (point == null)
        {
            point = XYZ.Zero;
        }
        return -point.DotProduct(plane.Normal);
    }

    /// <summary>
    /// Facing defaults to +Y and hand to +X for non-family elements or when no candidate has a
    /// horizontal part. Facing takes the first of FacingOrientation, transform BasisZ and BasisY
    /// with a nonzero XY projection. Hand flattens HandOrientation, else turns facing 90°
    /// clockwise: facing (0,1) gives (1,0).
    /// </summary>
    private static void GetOrientation(Element element, out XYZ facing, out XYZ hand)
    {
        facing = XYZ.BasisY;
        hand = XYZ.BasisX;
        if (!(element is FamilyInstance familyInstance))
        {
            return;
        }
        XYZ[] candidates;
        try
        {
            Transform transform = familyInstance.GetTransform();
            candidates = new XYZ[3] { familyInstance.FacingOrientation, transform?.BasisZ, transform?.BasisY };
        }
        catch
        {
            candidates = new XYZ[1] { familyInstance.FacingOrientation };
        }
        XYZ planarFacing = null;
        foreach (XYZ candidate in candidates)
        {
            if (!(candidate == null) && !candidate.IsZeroLength())
            {
                XYZ flat = new XYZ(candidate.X, candidate.Y, 0.0);
                if (!(flat.GetLength() < 1e-6))
                {
                    planarFacing = flat.Normalize();
                    break;
                }
            }
        }
        if (planarFacing != null)
        {
            facing = planarFacing;
        }
        XYZ planarHand = null;
        XYZ handOrientation = familyInstance.HandOrientation;
        if (handOrientation != null && !handOrientation.IsZeroLength())
        {
            XYZ flatHand = new XYZ(handOrientation.X, handOrientation.Y, 0.0);
            if (flatHand.GetLength() >= 1e-6)
            {
                planarHand = flatHand.Normalize();
            }
        }
        hand = planarHand ?? new XYZ(facing.Y, 0.0 - facing.X, 0.0);
    }

    /// <summary>
    /// Only tags owned by this view whose family and type names match, ignoring case, are deleted;
    /// returns how many.
    /// </summary>
    private static int DeleteExistingTags(Document doc, View view, string familyName, string typeName)
    {
        List<ElementId> tagIds = new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag))
                                .Cast<IndependentTag>()
                                .Where(tag => doc.GetElement(tag.GetTypeId()) is FamilySymbol symbol
                                              && symbol.Family != null
                                              && string.Equals(symbol.Family.Name, familyName, StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(symbol.Name, typeName, StringComparison.OrdinalIgnoreCase))
                                .Select(tag => tag.Id)
                                .ToList();
        if (tagIds.Count == 0)
        {
            return 0;
        }
        doc.Delete(tagIds);
        return tagIds.Count;
    }

    /// <summary>
    /// A nested host instance is replaced by its parent; otherwise the symbol instance is used,
    /// then the host instance; a null placement gives null.
    /// </summary>
    private static Element GetTagHost(SymbolPlacement placement)
    {
        if (placement == null)
        {
            return null;
        }
        FamilyInstance familyInstance = placement.HostInstance();
        if (familyInstance?.SuperComponent is FamilyInstance parent)
        {
            return parent;
        }
        return placement.SymbolInstance() ?? familyInstance;
    }

    /// <summary>
    /// Targets are sub-components classed as switch, sensor or button that aren't sockets and have
    /// an electrical connector. Failing that, including when reading sub-components throws, the
    /// host is repeated as often as its switch spec's A() count (at least once), so each copy gets
    /// its own index offset.
    /// </summary>
    private static List<Element> GetTagTargets(Document doc, FamilyInstance host)
    {
        List<Element> targets = new List<Element>();
        try
        {
            ICollection<ElementId> subComponentIds = host.GetSubComponentIds();
            if (subComponentIds != null)
            {
                foreach (ElementId item in subComponentIds)
                {
                    if (doc.GetElement(item) is FamilyInstance familyInstance
                        && (SwitchClassifier.IsSwitch(familyInstance) || SwitchClassifier.IsSensor(familyInstance) || SwitchClassifier.IsButton(familyInstance))
                        && !IsSocket(familyInstance)
                        && HasElectricalConnector(familyInstance))
                    {
                        targets.Add(familyInstance);
                    }
                }
            }
        }
        catch
        {
        }
        if (targets.Count > 0)
        {
            return targets;
        }
        int count = Math.Max(1, SwitchClassifier.GetSwitchSpec(host).Ways().Count);
        List<Element> repeated = new List<Element>(count);
        for (int i = 0; i < count; i++)
        {
            repeated.Add(host);
        }
        return repeated;
    }

    private static bool IsSocket(FamilyInstance instance)
    {
        if (instance == null)
        {
            return false;
        }
        // A socket is recognised by "tomada" in the family and type name after removing
        // diacritics, in any case.
        return SwitchClassifier.RemoveDiacritics(instance.Symbol?.Family?.Name + " " + instance.Name).IndexOf("tomada", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True only when some connector is in the electrical domain; a missing manager or an
    /// enumeration error gives false.
    /// </summary>
    private static bool HasElectricalConnector(FamilyInstance instance)
    {
        ConnectorManager connectorManager = instance?.MEPModel?.ConnectorManager;
        if (connectorManager == null)
        {
            return false;
        }
        try
        {
            foreach (Connector connector in connectorManager.Connectors)
            {
                if (connector.Domain == Domain.DomainElectrical)
                {
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// When tagging a sub-component fails, retries on the host at the same point; no retry when the
    /// target is the host.
    /// </summary>
    private static bool TryPlaceTag(Document doc, View view, FamilySymbol tagSymbol, Element target, Element host, XYZ tagPoint, ViewFrame plane, XYZ anchor)
    {
        if (!TryCreateTag(doc, view, tagSymbol, target, tagPoint, plane, anchor))
        {
            if (target.Id == host.Id)
            {
                return false;
            }
            return TryCreateTag(doc, view, tagSymbol, host, tagPoint, plane, anchor);
        }
        return true;
    }

    /// <summary>
    /// A leader is used only in non-plan views, and Regenerate runs first so the new tag is up to
    /// date when its leader is placed. Any exception returns false, so one bad target doesn't stop
    /// the caller's loop.
    /// </summary>
    private static bool TryCreateTag(Document doc, View view, FamilySymbol tagSymbol, Element target, XYZ tagPoint, ViewFrame plane, XYZ anchor)
    {
        try
        {
            Reference reference = new Reference(target);
            IndependentTag independentTag = IndependentTag.Create(doc, tagSymbol.Id, view.Id, reference, plane.IsNonPlanView, TagOrientation.Horizontal, tagPoint);
            if (plane.IsNonPlanView)
            {
                doc.Regenerate();
                TagLeaderLayout.PlaceTagLeader(doc, independentTag, reference, anchor, tagPoint, plane);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first symbol whose family and type names match, ignoring case, or null.
    /// </summary>
    private static FamilySymbol FindTagSymbol(Document doc, string familyName, string typeName)
    {
        return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .FirstOrDefault(symbol => symbol.Family != null
                                      && string.Equals(symbol.Family.Name, familyName, StringComparison.OrdinalIgnoreCase)
                                      && string.Equals(symbol.Name, typeName, StringComparison.OrdinalIgnoreCase));
    }
}
