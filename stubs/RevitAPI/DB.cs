// Stand-in for the Revit 2025 database API (Autodesk.Revit.DB): an in-memory document with its
// elements, parameters, categories, families, levels, views, collectors and transactions, enough
// for the add-in's commands to run outside Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
        public long Value { get; }
        public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GetDataType() => DataType;
    }

    public class Parameter
    {
        private object _value;
        internal object Value => _value;
        public Parameter(Element owner, string name, StorageType type, object value = null)
        {
            Element = owner;
            Definition = new Definition { Name = name };
            StorageType = type;
            _value = value;
        }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool HasValue => _value != null;
        public BuiltInParameter BuiltInParam { get; set; } = BuiltInParameter.INVALID;
        /// <summary>
        /// Always false in this stub; in Revit, a shared parameter reports true.
        /// </summary>
        public bool IsShared => false;
        public ElementId Id => new ElementId((long)BuiltInParam);
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0;
        public int AsInteger() => _value is int i ? i : _value is double d ? (int)d : 0;
        public string AsString() => StorageType == StorageType.String ? (string)_value : _value?.ToString();
        /// <summary>
        /// Doubles are printed with at most two decimals in invariant culture, with no unit
        /// conversion or symbol; Revit formats the value with the document's units.
        /// </summary>
        public string AsValueString() => StorageType == StorageType.Double ? AsDouble().ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : AsString();
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// None of these setters check for an open transaction here; in Revit, changing a parameter
        /// outside one throws ModificationOutsideTransactionException.
        /// </summary>
        public bool Set(double v) { if (IsReadOnly) return false; _value = StorageType == StorageType.Integer ? (object)(int)v : v; return true; }
        public bool Set(int v) { if (IsReadOnly) return false; _value = StorageType == StorageType.Double ? (object)(double)v : v; return true; }
        public bool Set(string v) { if (IsReadOnly) return false; _value = v; return true; }
        public bool Set(ElementId v) { if (IsReadOnly) return false; _value = v; return true; }
        /// <summary>
        /// Stores the text unchanged through Set(string) here; Revit parses it as a value with
        /// units for the parameter's type.
        /// </summary>
        public bool SetValueString(string v) => Set(v);
    }

    public class ParameterSet : List<Parameter> { public int Size => Count; }

    public class Category
    {
        public Category(BuiltInCategory category, string name) { BuiltInCategory = category; Id = new ElementId(category); Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        /// <summary>
        /// Always Model in this stub; in Revit, annotation categories such as tags and dimensions
        /// report Annotation.
        /// </summary>
        public CategoryType CategoryType => CategoryType.Model;
        public static Category GetCategory(Document document, BuiltInCategory category) => new Category(category, category.ToString().Substring(4));
        public static Category GetCategory(Document document, ElementId id) => GetCategory(document, (BuiltInCategory)id.Value);
        public override bool Equals(object obj) => obj is Category c && c.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Element
    {
        private readonly Dictionary<string, Parameter> _parameters = new Dictionary<string, Parameter>();
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; }
        /// <summary>
        /// Built from the id here; in Revit the UniqueId is a GUID-based string.
        /// </summary>
        public string UniqueId => "uid-" + Id;
        public Category Category { get; set; }
        public Location Location { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool Pinned { get; set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        public BoundingBoxXYZ BoundingBox { get; set; }
        public ParameterSet Parameters { get { var s = new ParameterSet(); s.AddRange(_parameters.Values); return s; } }

        public ElementId GetTypeId() => TypeId;
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public bool IsHidden(View view) => view.IsElementHidden(Id);
        public Parameter LookupParameter(string name) => _parameters.TryGetValue(name, out var p) ? p : null;
        public IList<Parameter> GetParameters(string name) => _parameters.TryGetValue(name, out var p) ? new List<Parameter> { p } : new List<Parameter>();
        public Parameter get_Parameter(BuiltInParameter parameter) => LookupParameter(parameter.ToString());

        /// <summary>Stand-in setup: adds (or replaces) a parameter with a value.</summary>
        public Parameter AddParameter(string name, object value, bool readOnly = false)
        {
            StorageType type = value is int ? StorageType.Integer : value is double ? StorageType.Double
                : value is ElementId ? StorageType.ElementId : StorageType.String;
            var p = new Parameter(this, name, type, value) { IsReadOnly = readOnly };
            _parameters[name] = p;
            return p;
        }

        internal void CopyParametersTo(Element target)
        {
            foreach (Parameter p in Parameters) target.AddParameter(p.Definition.Name, p.Value, p.IsReadOnly).BuiltInParam = p.BuiltInParam;
        }

        public Parameter AddParameter(BuiltInParameter parameter, object value, bool readOnly = false)
        {
            var p = AddParameter(parameter.ToString(), value, readOnly);
            p.BuiltInParam = parameter;
            return p;
        }

        public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();
        public void SetEntity(Entity entity) => _entities[entity.Schema.GUID] = entity;
        public bool DeleteEntity(Schema schema) => _entities.Remove(schema.GUID);
        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
        /// <summary>
        /// The filter argument is ignored here; Revit returns only the dependents that pass it.
        /// </summary>
        public virtual ICollection<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e.OwnerId == Id).Select(e => e.Id).ToList();
        internal ElementId OwnerId { get; set; }
        /// <summary>
        /// Always empty here; Revit returns the element's actual geometry.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement();
        public virtual GeometryObject GetGeometryObjectFromReference(Reference reference) => null;
    }

    public class ElementFilter { }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class GeometryElement : List<GeometryObject> { }

    public class GeometryInstance : GeometryObject
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public GeometryElement GetInstanceGeometry() => new GeometryElement();
        public GeometryElement GetSymbolGeometry() => new GeometryElement();
    }

    public class ElementSet : List<Element>
    {
        public int Size => Count;
        public bool IsEmpty => Count == 0;
        public void Insert(Element e) => Add(e);
        public new bool Contains(Element e) => this.Any(x => x.Id == e.Id);
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; }

        /// <summary>A copy of the type under a new name, with its parameters; the name must be free.</summary>
        public ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new ArgumentException("The name is already in use.");
            var copy = (ElementType)Activator.CreateInstance(GetType());
            copy.Name = name;
            copy.FamilyName = FamilyName;
            if (copy is FamilySymbol symbol) symbol.Family = ((FamilySymbol)this).Family;
            Document.Add(copy);
            CopyParametersTo(copy);
            return copy;
        }
    }

    public class Family : Element
    {
        public Category FamilyCategory { get; set; }
        public bool IsEditable => true;
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
        /// <summary>Stand-in setup: connectors that each placed instance gets (domain, offset, direction).</summary>
        public List<Tuple<Domain, XYZ, XYZ>> ConnectorTemplates { get; } = new List<Tuple<Domain, XYZ, XYZ>>();
        /// <summary>Stand-in setup: the family's instance parameters, which each placed instance gets with these values.</summary>
        public Element InstanceParameters { get; } = new Element();
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation => Elevation;
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; set; }
        public Reference CreateLinkReference(RevitLinkInstance link) =>
            new Reference(link) { LinkedElementId = ElementId, GlobalPoint = GlobalPoint == null ? null : link.GetTotalTransform().OfPoint(GlobalPoint) };
        public string ConvertToStableRepresentation(Document document) => "ref:" + ElementId;
        public static Reference ParseFromStableRepresentation(Document document, string representation) =>
            new Reference(document.GetElement(new ElementId(long.Parse(representation.Substring(4)))));
    }

    public class ReferenceArray : List<Reference>
    {
        public void Append(Reference r) => Add(r);
        public int Size => Count;
        public bool IsEmpty => Count == 0;
        public Reference get_Item(int i) => this[i];
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => true;
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public int ProjectionLineWeight { get; private set; } = -1;
        public bool Halftone { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int w) { ProjectionLineWeight = w; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
        /// <summary>
        /// These setters ignore their argument and store nothing here; Revit keeps each setting in
        /// the override.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetCutLineColor(Color c) => this;
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color c) => this;
        public OverrideGraphicSettings SetCutBackgroundPatternColor(Color c) => this;
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) => this;
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) => this;
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        /// <summary>
        /// A collector with no filter applied can be enumerated here; Revit throws when one is used
        /// that way.
        /// </summary>
        public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }
        /// <summary>
        /// Here a view collector only checks the owner view and drops types and views; Revit
        /// gathers the elements visible in the view.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Legend and drafting views show none of the model, only what they own.
            var view = document.GetElement(viewId) as View;
            bool semModelo = view != null && (view.ViewType == ViewType.Legend || view.ViewType == ViewType.DraftingView);
            _items = document.Elements.Where(e => !(e is ElementType) && !(e is View)
                && (e.OwnerViewId == viewId || !semModelo && e.OwnerViewId == ElementId.InvalidElementId)).ToList();
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> ids)
        {
            _items = ids.Select(document.GetElement).Where(e => e != null).ToList();
        }

        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));
        public FilteredElementCollector OfCategoryId(ElementId id)
        {
            _items = _items.Where(e => e.Category != null && e.Category.Id == id
                || e is FamilySymbol s && s.Family?.FamilyCategory?.Id == id && e.Category == null);
            return this;
        }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _items = _items.Where(e => e is ElementType); return this; }
        /// <summary>
        /// A filter of any type not matched below leaves the collection unchanged here, so it
        /// passes every element; Revit applies each filter.
        /// </summary>
        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter is ElementCategoryFilter c) _items = _items.Where(e => e.Category != null && c.Matches(e.Category.Id));
            else if (filter is ElementMulticategoryFilter m) _items = _items.Where(e => e.Category != null && m.Ids.Contains(e.Category.Id));
            else if (filter is ElementClassFilter k) _items = _items.Where(k.Type.IsInstanceOfType);
            else if (filter is BoundingBoxIntersectsFilter b) _items = _items.Where(b.Matches);
            else if (filter is ElementIsElementTypeFilter t) _items = _items.Where(e => (e is ElementType) != t.Inverted);
            return this;
        }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { _items = _items.Where(e => !ids.Contains(e.Id)); return this; }
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => FirstElement()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _id;
        private readonly bool _inverted;
        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) { _id = new ElementId(category); _inverted = inverted; }
        internal bool Matches(ElementId id) => (id == _id) != _inverted;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { Ids = categories.Select(c => new ElementId(c)).ToList(); }
        internal List<ElementId> Ids { get; }
    }

    public class ElementClassFilter : ElementFilter
    {
        public ElementClassFilter(Type type) { Type = type; }
        internal Type Type { get; }
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter(bool inverted = false) { Inverted = inverted; }
        internal bool Inverted { get; }
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
        /// <summary>
        /// Point-located elements are tested by their point, and other elements by X and Y overlap
        /// only; Revit tests the 3D bounding box against the outline.
        /// </summary>
        internal bool Matches(Element e)
        {
            XYZ p = (e.Location as LocationPoint)?.Point;
            if (p != null) return _outline.Contains(p, 1e-6);
            var box = e.get_BoundingBox(null);
            return box != null && box.Min.X <= _outline.MaximumPoint.X && box.Max.X >= _outline.MinimumPoint.X
                && box.Min.Y <= _outline.MaximumPoint.Y && box.Max.Y >= _outline.MinimumPoint.Y;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>Rolling back removes the elements created since Start and brings back the deleted ones.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private List<Element> _before;
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        public Transaction(Document document, string name = null) { _document = document; Name = name; }
        public string Name { get; set; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => Status;
        public bool HasStarted() => Status == TransactionStatus.Started;
        public bool HasEnded() => Status == TransactionStatus.Committed || Status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (_document.ActiveTransaction != null && _document.ActiveTransaction != this && _document.ActiveTransaction.HasStarted())
                throw new InvalidOperationException("A transaction is already open.");
            // Only the element list is saved, so RollBack here undoes additions and deletions but
            // keeps parameter and property changes made meanwhile; Revit undoes every change.
            _before = _document.Elements.ToList();
            _document.ActiveTransaction = this;
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        /// <summary>
        /// The failures preprocessor set in the options is never called here; Revit runs failure
        /// handling on commit.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _document.ActiveTransaction = null;
            return Status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _document.Restore(_before);
            _document.ActiveTransaction = null;
            return Status = TransactionStatus.RolledBack;
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Transaction _inner;
        public SubTransaction(Document document) { _inner = new Transaction(document); }
        /// <summary>
        /// This and the group below do nothing, so their RollBack keeps all changes, unlike Revit.
        /// </summary>
        public TransactionStatus Start() { _inner.Status.ToString(); return TransactionStatus.Started; }
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name = null) { }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Assimilate() => TransactionStatus.Committed;
        public TransactionStatus Commit() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessor = p; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool value) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool value) => this;
        public FailureHandlingOptions SetDelayedMiniWarnings(bool value) => this;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public class FailureMessageAccessor
    {
        public FailureSeverity Severity { get; set; }
        public string Description { get; set; }
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public ICollection<ElementId> GetFailingElementIds() => new List<ElementId>();
    }

    public class FailuresAccessor
    {
        public List<FailureMessageAccessor> Messages { get; } = new List<FailureMessageAccessor>();
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages;
        public void DeleteWarning(FailureMessageAccessor m) => Messages.Remove(m);
        public void DeleteAllWarnings() => Messages.RemoveAll(m => m.Severity == FailureSeverity.Warning);
        public void ResolveFailure(FailureMessageAccessor m) => Messages.Remove(m);
        public FailureSeverity GetSeverity() => Messages.Count == 0 ? FailureSeverity.None : Messages.Max(m => m.Severity);
    }

    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1000;

        public Document() { Create = new Creation.Document(this); }
        public string Title { get; set; } = "Modelo";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument => false;
        public bool IsReadOnly => false;
        public bool IsModified { get; set; }
        public Creation.Document Create { get; }
        public View ActiveView { get; set; }
        public IEnumerable<Element> Elements => _elements.Values;
        internal Transaction ActiveTransaction { get; set; }
        public bool IsModifiable => ActiveTransaction != null;

        /// <summary>
        /// Adds without checking for an open transaction; in Revit, creating elements outside one
        /// throws.
        /// </summary>
        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            return element;
        }

        internal void Restore(List<Element> elements)
        {
            _elements.Clear();
            foreach (var e in elements) _elements[e.Id.Value] = e;
        }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            if (ActiveTransaction == null) throw new Exceptions.ModificationOutsideTransactionException("Delete needs an open transaction.");
            var gone = new List<ElementId>();
            if (!_elements.Remove(id.Value)) throw new ArgumentException("The element does not exist in the document.");
            gone.Add(id);
            foreach (var dependent in _elements.Values.Where(e => e.OwnerId == id || e is IndependentTag t && t.TaggedLocalElementId == id).ToList())
                gone.AddRange(Delete(dependent.Id));
            foreach (var c in _elements.Values.OfType<Electrical.ElectricalSystem>()) c.Forget(id);
            return gone;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var gone = new List<ElementId>();
            foreach (var id in ids) if (_elements.ContainsKey(id.Value)) gone.AddRange(Delete(id));
            return gone;
        }

        public void Regenerate() { }
        /// <summary>
        /// Picks a type whose name equals the enum name here; Revit returns the document's default
        /// type for the group.
        /// </summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            _elements.Values.OfType<ElementType>().FirstOrDefault(t => t.Name == group.ToString())?.Id ?? ElementId.InvalidElementId;

        public bool LoadFamily(string path, out Family family)
        {
            family = null;
            // Only the file's existence is read; the family gets the file name, no category and
            // one type of the same name, while Revit loads the family's content from the file.
            if (!System.IO.File.Exists(path)) return false;
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            if (_elements.Values.OfType<Family>().Any(f => f.Name == name)) return false;
            family = Add(new Family { Name = name });
            Add(new FamilySymbol { Name = name, FamilyName = name, Family = family });
            return true;
        }

        public bool LoadFamily(string path) => LoadFamily(path, out _);
        public bool LoadFamilySymbol(string path, string symbolName) => LoadFamily(path, out _);
    }

    public static class DocumentValidation
    {
        public static bool CanDeleteElement(Document document, ElementId elementId) => document.GetElement(elementId) != null;
    }

    public enum ElementTypeGroup { LinearDimensionType, TextNoteType, DimensionType, ConduitType, CableTrayType, LineStyle, DetailComponentType }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / unit.FeetFactor;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * unit.FeetFactor;
    }

    public class ForgeTypeId
    {
        internal ForgeTypeId(string id, double feetFactor) { TypeId = id; FeetFactor = feetFactor; }
        public string TypeId { get; }
        internal double FeetFactor { get; }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId ElectricalPotential { get; } = new ForgeTypeId("electricalPotential", 1);
        public static ForgeTypeId Length { get; } = new ForgeTypeId("length", 1);
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("feet", 1);
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("meters", 0.3048);
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("centimeters", 30.48);
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("millimeters", 304.8);
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("squareMeters", 0.09290304);
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("degrees", 180 / Math.PI);
        public static ForgeTypeId Volts { get; } = new ForgeTypeId("volts", 1);
        public static ForgeTypeId Amperes { get; } = new ForgeTypeId("amperes", 1);
        public static ForgeTypeId VoltAmperes { get; } = new ForgeTypeId("voltAmperes", 1);
        public static ForgeTypeId Watts { get; } = new ForgeTypeId("watts", 1);
    }
}

namespace Autodesk.Revit.DB
{
    public enum ShellLayerType { Exterior, Interior }
    public enum FindReferenceTarget { Element, Face, Edge, Curve, All }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }

    public class PlanViewRange
    {
        public Dictionary<PlanViewPlane, double> Offsets { get; } = new Dictionary<PlanViewPlane, double>();
        public double GetOffset(PlanViewPlane plane) => Offsets.TryGetValue(plane, out var v) ? v : 0;
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
            hostObject is Wall wall && wall.SideFace(side == ShellLayerType.Exterior ? 1 : -1) is PlanarFace face
                ? new List<Reference> { face.Reference } : new List<Reference>();
    }

    public class ReferenceWithContext
    {
        private readonly Reference _reference;
        public ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }

    /// <summary>Casts a ray against the side faces of the walls of the view's document.</summary>
    public class ReferenceIntersector
    {
        private readonly View3D _view;
        /// <summary>
        /// The filter, the target and the link setting are ignored, and only wall side faces are
        /// hit; Revit casts the ray against the elements that pass the filter.
        /// </summary>
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget target, View3D view) { _view = view; }
        public bool FindReferencesInRevitLinks { get; set; }
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            ReferenceWithContext best = null;
            foreach (var wall in _view.Document.Elements.OfType<Wall>())
                foreach (int side in new[] { 1, -1 })
                {
                    if (!(wall.SideFace(side) is PlanarFace face)) continue;
                    double along = direction.DotProduct(face.FaceNormal);
                    if (Math.Abs(along) < 1e-9) continue;
                    double t = (face.Origin - origin).DotProduct(face.FaceNormal) / along;
                    var line = ((LocationCurve)wall.Location).Curve;
                    XYZ hit = origin + direction * t, a = line.GetEndPoint(0), ab = line.GetEndPoint(1) - a;
                    double u = (hit - a).DotProduct(ab) / ab.DotProduct(ab);
                    if (t > 0 && u >= 0 && u <= 1 && (best == null || t < best.Proximity))
                        best = new ReferenceWithContext(new Reference(wall) { GlobalPoint = hit }, t);
                }
            return best;
        }
    }
}
