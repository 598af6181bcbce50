// Stand-in for the Revit 2025 element classes that the add-in uses (Autodesk.Revit.DB and its
// .Electrical and .Mechanical namespaces): family instances with connectors, walls, spaces, views,
// tags, conduits, cable trays and electrical circuits, kept in the in-memory document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Element Host { get; set; }
        public Reference HostFace { get; set; }
        public Level Level => Document.GetElement(LevelId) as Level;
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public bool FacingFlipped { get; set; }
        public bool HandFlipped { get; set; }
        /// <summary>
        /// Always false in this stub, whereas Revit reports whether the instance has been mirrored.
        /// </summary>
        public bool Mirrored => false;
        public Element SuperComponent { get; set; }
        private MEPModel _mepModel;
        /// <summary>Made on first use, so that electrical equipment, whose category is set first, gets its own kind.</summary>
        public MEPModel MEPModel => _mepModel ??= Category?.Id == new ElementId(BuiltInCategory.OST_ElectricalEquipment)
            ? new ElectricalEquipment(this) : new MEPModel(this);
        /// <summary>
        /// Takes the first space whose plan boundary holds the location point, ignoring phase and
        /// height. get_Space ignores its phase argument, unlike Revit, which answers for the given
        /// phase.
        /// </summary>
        public Space Space => Document.Elements.OfType<Space>().FirstOrDefault(s => Location is LocationPoint p && s.IsPointInSpace(p.Point));
        public Space get_Space(Phase phase) => Space;
        public ICollection<ElementId> GetSubComponentIds() =>
            Document.Elements.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList();
        public Transform GetTransform()
        {
            var t = Transform.Identity;
            t.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            t.BasisX = HandOrientation;
            t.BasisY = FacingOrientation;
            return t;
        }
        /// <summary>
        /// Ignores the name and always references the whole instance, whereas Revit returns null
        /// when the family has no reference of that name.
        /// </summary>
        public Reference GetReferenceByName(string name) => new Reference(this);
        /// <summary>
        /// The type is ignored and one whole-instance reference comes back. Revit returns the
        /// family's references of that type, which can be none.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType type) => new List<Reference> { new Reference(this) };
        public bool flipFacing() { FacingFlipped = !FacingFlipped; FacingOrientation = -FacingOrientation; return true; }
        public bool flipHand() { HandFlipped = !HandFlipped; HandOrientation = -HandOrientation; return true; }

        /// <summary>Stand-in setup: adds a connector at a point of the model.</summary>
        public Connector AddConnector(Domain domain, XYZ origin, XYZ direction = null) =>
            MEPModel.ConnectorManager.Add(this, domain, origin, direction ?? XYZ.BasisZ);
    }

    public class Phase : Element { }

    public class MEPModel
    {
        private readonly FamilyInstance _owner;
        internal MEPModel(FamilyInstance owner) { _owner = owner; ConnectorManager = new ConnectorManager(); }
        public ConnectorManager ConnectorManager { get; }
        public ISet<ElectricalSystem> GetElectricalSystems() =>
            new HashSet<ElectricalSystem>(_owner.Document.Elements.OfType<ElectricalSystem>().Where(s => s.Contains(_owner.Id) || s.BaseEquipment == _owner));
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            new HashSet<ElectricalSystem>(_owner.Document.Elements.OfType<ElectricalSystem>().Where(s => s.Contains(_owner.Id)));
        public ElectricalSystemSet ElectricalSystems
        {
            get { var set = new ElectricalSystemSet(); set.AddRange(GetAssignedElectricalSystems()); return set; }
        }
        public string DistributionSystemName => "";
    }

    public class ElectricalSystemSet : List<ElectricalSystem> { public int Size => Count; public bool IsEmpty => Count == 0; }

    public class Connector
    {
        private readonly List<Connector> _refs = new List<Connector>();
        internal Connector(Element owner, int id, Domain domain, XYZ origin, XYZ direction)
        {
            Owner = owner; Id = id; Domain = domain; Origin = origin;
            CoordinateSystem = Transform.Identity;
            CoordinateSystem.Origin = origin;
            CoordinateSystem.BasisZ = direction.Normalize();
        }
        public Element Owner { get; }
        public int Id { get; }
        public Domain Domain { get; }
        public ElectricalSystemType ElectricalSystemType { get; set; } = ElectricalSystemType.PowerCircuit;
        public XYZ Origin { get; internal set; }
        public Transform CoordinateSystem { get; internal set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public double Radius { get; set; } = 0.0625;
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsConnected => _refs.Count > 0;
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); s.AddRange(_refs); return s; } }
        /// <summary>
        /// Always null here; in Revit it gives the system the connector belongs to.
        /// </summary>
        public MEPSystem MEPSystem => null;
        public ConnectorManager ConnectorManager => (Owner as FamilyInstance)?.MEPModel.ConnectorManager ?? (Owner as MEPCurve)?.ConnectorManager;
        public bool IsConnectedTo(Connector other) => _refs.Contains(other);

        public void ConnectTo(Connector other)
        {
            if (other == this || _refs.Contains(other)) throw new InvalidOperationException("The connectors are already connected.");
            _refs.Add(other);
            other._refs.Add(this);
        }

        public void DisconnectFrom(Connector other)
        {
            if (!_refs.Remove(other)) throw new InvalidOperationException("The connectors are not connected.");
            other._refs.Remove(this);
        }
    }

    public class MEPSystem : Element { public ConnectorManager ConnectorManager { get; } = new ConnectorManager(); }

    public class ConnectorSet : List<Connector>, IEnumerable
    {
        public int Size => Count;
        public bool IsEmpty => Count == 0;
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(this);
    }

    public class ConnectorSetIterator
    {
        private readonly ConnectorSet _set;
        private int _i = -1;
        internal ConnectorSetIterator(ConnectorSet set) { _set = set; }
        public bool MoveNext() => ++_i < _set.Count;
        public object Current => _set[_i];
        public void Reset() => _i = -1;
    }

    public class ConnectorManager
    {
        private readonly ConnectorSet _connectors = new ConnectorSet();
        public ConnectorSet Connectors { get { var s = new ConnectorSet(); s.AddRange(_connectors); return s; } }
        public ConnectorSet UnusedConnectors { get { var s = new ConnectorSet(); s.AddRange(_connectors.Where(c => !c.IsConnected)); return s; } }
        public Connector Lookup(int index) => _connectors.FirstOrDefault(c => c.Id == index);
        public Element Owner => _connectors.FirstOrDefault()?.Owner;
        internal Connector Add(Element owner, Domain domain, XYZ origin, XYZ direction)
        {
            var c = new Connector(owner, _connectors.Count, domain, origin, direction);
            _connectors.Add(c);
            return c;
        }
    }

    public class MEPCurve : Element
    {
        public MEPCurve() { ConnectorManager = new ConnectorManager(); }
        public ConnectorManager ConnectorManager { get; }
        public ElementId ReferenceLevelId => LevelId;
        public Level ReferenceLevel => Document.GetElement(LevelId) as Level;
        public double Diameter
        {
            get => LookupParameter(nameof(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM))?.AsDouble() ?? 0;
            set => (LookupParameter(nameof(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)) ?? AddParameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, 0.0)).Set(value);
        }
        public double Width { get => LookupParameter(nameof(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM))?.AsDouble() ?? 0; set => AddParameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, value); }
        public double Height { get => LookupParameter(nameof(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM))?.AsDouble() ?? 0; set => AddParameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, value); }

        internal static T Build<T>(T curve, Document document, ElementId typeId, XYZ start, XYZ end, ElementId levelId, BuiltInCategory category) where T : MEPCurve
        {
            if (start.DistanceTo(end) < 1e-6) throw new ArgumentException("The start and end points are too close.");
            curve.TypeId = typeId;
            curve.LevelId = levelId;
            curve.Category = Category.GetCategory(document, category);
            curve.Location = new LocationCurve { Curve = Line.CreateBound(start, end) };
            document.Add(curve);
            XYZ dir = (end - start).Normalize();
            curve.ConnectorManager.Add(curve, Domain.DomainCableTrayConduit, start, -dir);
            curve.ConnectorManager.Add(curve, Domain.DomainCableTrayConduit, end, dir);
            return curve;
        }
    }

    public class HostObject : Element { }
    public class Ceiling : HostObject { }
    public class Floor : HostObject { }
    public class RoofBase : HostObject { }

    public class Wall : HostObject
    {
        public double Width { get; set; } = 0.5;
        public XYZ Orientation { get; set; } = XYZ.BasisY;
        public bool Flipped { get; set; }
        public WallType WallType => Document.GetElement(TypeId) as WallType;

        /// <summary>The face on the Orientation side (1) or the other (-1), at half the width from the location line.</summary>
        internal PlanarFace SideFace(int side)
        {
            if (!(Location is LocationCurve lc)) return null;
            XYZ normal = Orientation * side, origin = lc.Curve.Evaluate(0.5, true) + normal * (Width / 2);
            return new PlanarFace { Origin = origin, FaceNormal = normal, Reference = new Reference(this) { GlobalPoint = origin } };
        }

        /// <summary>
        /// Chooses the side by the reference's global point: a point more than half the width
        /// behind the Orientation face gives the other face. Revit resolves a reference by its
        /// stable identity, not by a point.
        /// </summary>
        public override GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            var face = SideFace(1);
            if (face == null || reference?.GlobalPoint == null) return null;
            return (reference.GlobalPoint - face.Origin).DotProduct(face.FaceNormal) < -Width / 2 ? SideFace(-1) : face;
        }
    }

    public class WallType : ElementType { public double Width { get; set; } }

    public class CurveElement : Element
    {
        public Curve GeometryCurve => (Location as LocationCurve)?.Curve;
        public GraphicsStyle LineStyle { get; set; }
    }

    public class DetailCurve : CurveElement { }
    public class DetailLine : DetailCurve { }
    public class ModelCurve : CurveElement { }
    public class GraphicsStyle : Element { public Category GraphicsStyleCategory { get; set; } }
    public class FillPattern { public bool IsSolidFill { get; set; } }
    public class FillPatternElement : Element { public FillPattern Pattern { get; set; } = new FillPattern(); public FillPattern GetFillPattern() => Pattern; }

    public class SpatialElement : Element
    {
        public string Number { get; set; }
        public double Area { get; set; }
        public Level Level => Document.GetElement(LevelId) as Level;
        /// <summary>Stand-in setup: the space's boundary loops.</summary>
        public List<List<BoundarySegment>> Boundary { get; } = new List<List<BoundarySegment>>();
        /// <summary>
        /// The options are ignored, so the boundary location (finish, center, core) makes no
        /// difference here, as it does in Revit.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            Boundary.Select(l => (IList<BoundarySegment>)l.ToList()).ToList();

        /// <summary>
        /// Revit also tests the point's height against the space's volume; here only the plan
        /// position counts.
        /// </summary>
        public bool IsPointInSpace(XYZ point)
        {
            // Even-odd rule over the first loop, in plan.
            if (Boundary.Count == 0) return false;
            bool inside = false;
            foreach (var seg in Boundary[0])
            {
                XYZ a = seg.GetCurve().GetEndPoint(0), b = seg.GetCurve().GetEndPoint(1);
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }
    }

    public class BoundarySegment
    {
        private readonly Curve _curve;
        public BoundarySegment(Curve curve, ElementId elementId) { _curve = curve; ElementId = elementId; }
        public ElementId ElementId { get; }
        /// <summary>
        /// Always invalid here. In Revit, a segment bounded by an element of a linked model carries
        /// that element's id.
        /// </summary>
        public ElementId LinkElementId => ElementId.InvalidElementId;
        public Curve GetCurve() => _curve;
    }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class View : Element
    {
        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();
        public Dictionary<ElementId, OverrideGraphicSettings> Overrides { get; } = new Dictionary<ElementId, OverrideGraphicSettings>();
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public int Scale { get; set; } = 50;
        public bool IsTemplate { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public Level GenLevel { get; set; }
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public BoundingBoxXYZ CropBox { get; set; }
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public SketchPlane SketchPlane { get; set; }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Electrical;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool CanBePrinted => true;
        public void HideElements(ICollection<ElementId> ids) { foreach (var id in ids) _hidden.Add(id); }
        public void UnhideElements(ICollection<ElementId> ids) { foreach (var id in ids) _hidden.Remove(id); }
        public bool IsElementHidden(ElementId id) => _hidden.Contains(id);
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) => Overrides[id] = settings;
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => Overrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
        /// <summary>
        /// The option is ignored, and MemberwiseClone leaves the copy sharing the hidden set, the
        /// Overrides dictionary and the crop box with the source, so hiding or overriding in one
        /// view changes both. A Revit duplicate is independent and copies detailing according to
        /// the option.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            var copy = (View)MemberwiseClone();
            copy.Name = Name + " Cópia 1";
            return Document.Add(copy).Id;
        }
        /// <summary>
        /// Always true, whereas Revit returns false for categories that a view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public void SetCategoryHidden(ElementId categoryId, bool hide) { if (hide) _hidden.Add(categoryId); else _hidden.Remove(categoryId); }
        public bool GetCategoryHidden(ElementId categoryId) => _hidden.Contains(categoryId);
    }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public class ViewPlan : View
    {
        public PlanViewRange ViewRange { get; } = new PlanViewRange();
        public PlanViewRange GetViewRange() => ViewRange;
    }
    public class ViewSection : View { }
    public class ViewDrafting : View { }
    public class ViewSheet : View { public string SheetNumber { get; set; } }

    public class View3D : View
    {
        public bool IsPerspective => false;
        public bool IsLocked { get; private set; }
        public bool IsSectionBoxActive { get; set; }
        public BoundingBoxXYZ SectionBox { get; private set; }
        public void SetSectionBox(BoundingBoxXYZ box) { SectionBox = box; IsSectionBoxActive = true; }
        public BoundingBoxXYZ GetSectionBox() => SectionBox;
        /// <summary>
        /// The view family type is neither checked nor used; Revit requires a valid
        /// three-dimensional view family type.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
            document.Add(new View3D { ViewType = ViewType.ThreeD, Name = "{3D}" });
        /// <summary>
        /// Locks even when CanSaveOrientation is false, where Revit throws.
        /// </summary>
        public void SaveOrientationAndLock() => IsLocked = true;
        /// <summary>Revit's own default 3D view must be renamed before its orientation can be saved.</summary>
        public bool CanSaveOrientation() => Name != "{3D}";
        public ViewOrientation3D Orientation { get; private set; }
        public void SetOrientation(ViewOrientation3D orientation) => Orientation = orientation;
        public void Unlock() => IsLocked = false;
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class ViewFamilyType : ElementType { public ViewFamily ViewFamily { get; set; } }

    public class SketchPlane : Element
    {
        public Plane Plane { get; private set; }
        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { Plane = plane });
    }

    public class IndependentTag : Element
    {
        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public ElementId TaggedLocalElementId { get; set; }
        public XYZ LeaderEnd { get; set; }
        public XYZ LeaderElbow { get; set; }
        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId> { TaggedLocalElementId };
        public ISet<ElementId> GetTaggedElementIds() => new HashSet<ElementId> { TaggedLocalElementId };
        public Element GetTaggedLocalElement() => Document.GetElement(TaggedLocalElementId);
        public ICollection<Element> GetTaggedLocalElements() => new List<Element> { GetTaggedLocalElement() };
        public IList<Reference> GetTaggedReferences() => GetTaggedLocalElements().Where(e => e != null).Select(e => new Reference(e)).ToList();
        /// <summary>
        /// Gives the tag type's name, whereas Revit's TagText is the text the tag displays.
        /// </summary>
        public string TagText => Document.GetElement(TypeId)?.Name ?? "";
        /// <summary>
        /// The reference and LeaderEndCondition are ignored; Revit throws when the leader end is
        /// attached rather than free.
        /// </summary>
        public void SetLeaderEnd(Reference reference, XYZ point) => LeaderEnd = point;
        public XYZ GetLeaderEnd(Reference reference) => LeaderEnd;
        public void SetLeaderElbow(Reference reference, XYZ point) => LeaderElbow = point;
        public XYZ GetLeaderElbow(Reference reference) => LeaderElbow;
        public bool HasLeaderElbow(Reference reference) => LeaderElbow != null;
        public LeaderEndCondition LeaderEndCondition { get; set; }
        public void ChangeTypeId(ElementId typeId) => TypeId = typeId;

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId viewId, Reference reference, bool addLeader, TagOrientation orientation, XYZ point)
        {
            var tag = new IndependentTag
            {
                TypeId = symbolId, OwnerViewId = viewId, TaggedLocalElementId = reference.ElementId, HasLeader = addLeader,
                TagOrientation = orientation, TagHeadPosition = point
            };
            tag.Category = (document.GetElement(symbolId) as FamilySymbol)?.Family?.FamilyCategory;
            return document.Add(tag);
        }

        /// <summary>
        /// The tag mode is ignored and the tag gets no type id. Revit picks the default tag type
        /// for the tagged element's category.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId viewId, Reference reference, bool addLeader, TagMode mode, TagOrientation orientation, XYZ point) =>
            Create(document, ElementId.InvalidElementId, viewId, reference, addLeader, orientation, point);
    }

    public enum LeaderEndCondition { Attached, Free }

    public class Dimension : Element
    {
        public ReferenceArray References { get; set; }
        public Curve Curve { get; set; }
        public double? Value { get; set; }
        public DimensionSegmentArray Segments { get; } = new DimensionSegmentArray();
        public int NumberOfSegments => Segments.Count;
        public DimensionType DimensionType => Document.GetElement(TypeId) as DimensionType;
    }

    public class DimensionSegment { public double? Value { get; set; } public XYZ TextPosition { get; set; } }
    public class DimensionSegmentArray : List<DimensionSegment> { public int Size => Count; }
    public class DimensionType : ElementType { public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear; }
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, Diameter, LinearFixed }

    public class TextNote : Element
    {
        public string Text { get; set; }
        public XYZ Coord { get; set; }
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Text = text, TypeId = typeId });
    }

    public class TextNoteType : ElementType { }

    public class RevitLinkInstance : Element
    {
        public Document LinkedDocument { get; set; }
        /// <summary>
        /// Always the identity, whereas Revit returns the link's placement in the host model.
        /// </summary>
        public Transform GetTotalTransform() => Transform.Identity;
        public Document GetLinkDocument() => LinkedDocument;
    }

    public class AnnotationSymbol : FamilyInstance
    {
        private readonly List<Leader> _leaders = new List<Leader>();
        public void addLeader() => _leaders.Add(new Leader());
        public IList<Leader> GetLeaders() => _leaders;
    }

    public class Leader
    {
        public XYZ End { get; set; }
        public XYZ Elbow { get; set; }
    }

    /// <summary>Moves and rotates an element's location (point, curve or tag head).</summary>
    public static class ElementTransformUtils
    {
        /// <summary>Copies a conduit or cable tray: same type, level and parameters, shifted by translation.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId id, XYZ translation)
        {
            // Only conduits and cable trays can be copied, because any other element fails this
            // cast; Revit copies elements of any kind.
            var source = (MEPCurve)document.GetElement(id);
            var curve = ((LocationCurve)source.Location).Curve;
            var copy = MEPCurve.Build((MEPCurve)Activator.CreateInstance(source.GetType()), document, source.TypeId,
                curve.GetEndPoint(0) + translation, curve.GetEndPoint(1) + translation, source.LevelId, (BuiltInCategory)source.Category.Id.Value);
            source.CopyParametersTo(copy);
            return new List<ElementId> { copy.Id };
        }
        public static void MoveElement(Document document, ElementId id, XYZ translation) =>
            Apply(document.GetElement(id), Transform.CreateTranslation(translation), 0);
        public static void MoveElements(Document document, ICollection<ElementId> ids, XYZ translation)
        {
            foreach (var id in ids) MoveElement(document, id, translation);
        }
        public static void RotateElement(Document document, ElementId id, Line axis, double angle) =>
            Apply(document.GetElement(id), Transform.CreateRotationAtPoint(axis.Direction, angle, axis.GetEndPoint(0)), angle);

        /// <summary>
        /// Elements with any other kind of location are left unchanged without error, and curves
        /// are transformed without using the angle. Revit moves or rotates every movable element.
        /// </summary>
        private static void Apply(Element element, Transform t, double angle)
        {
            if (element?.Location is LocationPoint lp) { lp.Point = t.OfPoint(lp.Point); lp.Rotation += angle; }
            else if (element?.Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(t);
            else if (element is IndependentTag tag) tag.TagHeadPosition = t.OfPoint(tag.TagHeadPosition);
            else if (element is TextNote note) note.Coord = t.OfPoint(note.Coord);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class WireType : ElementType { }

    /// <summary>
    /// A board's panel schedule: one circuit-table row per slot, column 1; a cell holds a circuit
    /// whose start slot is that row, or a spare made by AddSpare.
    /// </summary>
    public class PanelScheduleView : View
    {
        public ElementId PanelId { get; set; } = ElementId.InvalidElementId;
        public int Slots { get; set; } = 12;
        public ElementId GetPanel() => PanelId;
        public bool IsRowInCircuitTable(int row) => row >= 1 && row <= Slots;
        /// <summary>
        /// The column is ignored, and only a circuit's start slot matches, so the further rows of a
        /// multi-pole circuit read as empty. In Revit such a circuit fills all its rows.
        /// </summary>
        public ElectricalSystem GetCircuitByCell(int row, int column) =>
            Document.Elements.OfType<ElectricalSystem>().FirstOrDefault(s => s.BaseEquipment?.Id == PanelId && s.StartSlot == row
                && s.CircuitType == CircuitType.Circuit);
        public bool IsSpare(int row, int column) => Spare(row) != null;
        public void AddSpare(int row, int column)
        {
            if (!IsRowInCircuitTable(row) || GetCircuitByCell(row, column) != null || IsSpare(row, column))
                throw new Exceptions.InvalidOperationException("The cell is not free.");
            Document.Add(new ElectricalSystem { CircuitType = CircuitType.Spare, StartSlot = row, CircuitNumber = row.ToString() })
                .SetBase(Document.GetElement(PanelId) as FamilyInstance);
        }
        public void RemoveSpare(int row, int column) => Document.Delete(Spare(row).Id);
        private ElectricalSystem Spare(int row) =>
            Document.Elements.OfType<ElectricalSystem>().FirstOrDefault(s => s.BaseEquipment?.Id == PanelId && s.StartSlot == row
                && s.CircuitType == CircuitType.Spare);
    }

    public class ElectricalEquipment : MEPModel { internal ElectricalEquipment(FamilyInstance owner) : base(owner) { } }

    public enum ElectricalSystemType { UndefinedSystemType, Data, PowerCircuit, PowerBalanced, PowerUnBalanced, Telephone, Security, FireAlarm, NurseCall, Controls, Communication }
    public enum CircuitType { Circuit, Spare, Space }

    public class Conduit : MEPCurve
    {
        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            if (!(document.GetElement(conduitTypeId) is ConduitType)) throw new ArgumentException("The conduit type is not valid.");
            var conduit = Build(new Conduit(), document, conduitTypeId, startPoint, endPoint, levelId, BuiltInCategory.OST_Conduit);
            conduit.AddParameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, 0.0);
            return conduit;
        }
    }

    public class ConduitType : ElementType { }

    public class CableTray : MEPCurve
    {
        /// <summary>
        /// Unlike Conduit.Create, the type is not checked here; Revit rejects an id that is not a
        /// cable tray type.
        /// </summary>
        public static CableTray Create(Document document, ElementId cableTrayTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Build(new CableTray(), document, cableTrayTypeId, startPoint, endPoint, levelId, BuiltInCategory.OST_CableTray);
    }

    public class CableTrayType : ElementType { }

    public class DistributionSysType : ElementType { }

    /// <summary>A circuit: its elements, the panel that feeds it and its number on that panel.</summary>
    public class ElectricalSystem : MEPSystem
    {
        private readonly List<ElementId> _members = new List<ElementId>();

        public ElectricalSystemType SystemType { get; set; } = ElectricalSystemType.PowerCircuit;
        public CircuitType CircuitType { get; set; } = CircuitType.Circuit;
        public FamilyInstance BaseEquipment { get; private set; }
        public string CircuitNumber { get; set; } = "";
        public string PanelName => BaseEquipment?.Name ?? "";
        public string LoadName
        {
            get => LookupParameter(nameof(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME))?.AsString() ?? "";
            set => AddParameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME, value);
        }
        public int PolesNumber { get; set; } = 1;
        public double Voltage { get; set; } = 127;
        public double Rating { get; set; } = 16;
        public double ApparentLoad { get; set; }
        public double Length { get; set; }
        public int StartSlot { get; set; }
        public ElementSet Elements
        {
            get { var s = new ElementSet(); s.AddRange(_members.Select(Document.GetElement).Where(e => e != null)); return s; }
        }
        internal bool Contains(ElementId id) => _members.Contains(id);
        internal void Forget(ElementId id) { _members.Remove(id); if (BaseEquipment?.Id == id) BaseEquipment = null; }

        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType systemType)
        {
            // Only emptiness is checked; Revit also rejects elements that cannot join a circuit of
            // this system type.
            if (electricalComponents == null || electricalComponents.Count == 0)
                throw new ArgumentException("The circuit needs at least one element.");
            var system = new ElectricalSystem { SystemType = systemType, Category = Category.GetCategory(document, BuiltInCategory.OST_ElectricalCircuit) };
            document.Add(system);
            system._members.AddRange(electricalComponents);
            // As in Revit, the circuit takes the voltage and poles of its loads, sums their
            // apparent load and starts with an empty Load Name.
            var carga = document.GetElement(electricalComponents[0]);
            system.Voltage = carga?.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE)?.AsDouble() ?? system.Voltage;
            system.PolesNumber = carga?.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES)?.AsInteger() ?? system.PolesNumber;
            system.AddParameter(BuiltInParameter.RBS_ELEC_VOLTAGE, system.Voltage);
            system.AddParameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, system.PolesNumber);
            system.AddParameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME, "");
            system.SomarCarga();
            return system;
        }

        private void SomarCarga() => AddParameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD,
            Elements.Cast<Element>().Sum(e => e.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD)?.AsDouble() ?? 0));

        public static ElectricalSystem Create(Connector connector, ElectricalSystemType systemType) =>
            Create(connector.Owner.Document, new List<ElementId> { connector.Owner.Id }, systemType);

        public void SelectPanel(FamilyInstance panel)
        {
            BaseEquipment = panel;
            // Takes one past the highest slot used on the panel, counting a circuit's extra poles:
            // circuits "1" with one pole and "3" with two give max(1, 4) + 1 = 5. Non-numeric
            // numbers count as 0, and the panel's slot count is never checked, unlike Revit, which
            // refuses a full panel.
            int next = 1 + Document.Elements.OfType<ElectricalSystem>().Where(s => s != this && s.BaseEquipment == panel)
                .Select(s => int.TryParse(s.CircuitNumber, out int n) ? n + s.PolesNumber - 1 : 0).DefaultIfEmpty(0).Max();
            StartSlot = next;
            CircuitNumber = next.ToString();
        }

        public void DisconnectPanel() { BaseEquipment = null; CircuitNumber = ""; }
        internal void SetBase(FamilyInstance panel) => BaseEquipment = panel;

        public bool AddToCircuit(ElementSet components)
        {
            foreach (Element e in components) if (!_members.Contains(e.Id)) _members.Add(e.Id);
            SomarCarga();
            return true;
        }

        /// <summary>A circuit left without elements stops existing.</summary>
        public void RemoveFromCircuit(ElementSet components)
        {
            foreach (Element e in components) _members.Remove(e.Id);
            if (_members.Count == 0) Document.Delete(Id);
            else SomarCarga();
        }
    }
}
