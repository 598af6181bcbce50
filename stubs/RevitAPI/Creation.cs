// Stand-in for Revit 2025's Autodesk.Revit.Creation.Document, Autodesk.Revit.DB.ExtensibleStorage
// and Autodesk.Revit.Exceptions: element creation into the in-memory document, data schemas kept
// per element, and the exceptions that the add-in catches.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly DB.Document _document;
        internal Document(DB.Document document) { _document = document; }

        private FamilyInstance Place(XYZ point, FamilySymbol symbol, Element host, Level level, View view)
        {
            if (_document.ActiveTransaction == null) throw new Exceptions.ModificationOutsideTransactionException("Creation needs an open transaction.");
            // There is no check that the symbol is active here. Revit throws when an inactive
            // FamilySymbol is placed.
            if (symbol == null) throw new ArgumentNullException(nameof(symbol));
            var instance = new FamilyInstance
            {
                Symbol = symbol, TypeId = symbol.Id, Name = symbol.Name, Host = host,
                LevelId = level?.Id ?? view?.GenLevel?.Id ?? ElementId.InvalidElementId,
                OwnerViewId = view?.Id ?? ElementId.InvalidElementId,
                Category = symbol.Category ?? symbol.Family?.FamilyCategory,
                Location = new LocationPoint { Point = point }
            };
            if (host is Wall wall) instance.FacingOrientation = wall.Orientation;
            _document.Add(instance);
            symbol.InstanceParameters.CopyParametersTo(instance);
            foreach (var c in symbol.ConnectorTemplates)
                instance.AddConnector(c.Item1, instance.GetTransform().OfPoint(c.Item2), instance.GetTransform().OfVector(c.Item3));
            return instance;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) => Place(location, symbol, null, null, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) => Place(location, symbol, null, level, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) => Place(location, symbol, host, null, null);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) => Place(location, symbol, host, level, null);
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView) => Place(origin, symbol, null, null, specView);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType)
        {
            var fi = Place(location, symbol, host, null, null);
            fi.HandOrientation = referenceDirection.Normalize();
            return fi;
        }
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var fi = Place(location, symbol, _document.GetElement(reference), null, null);
            fi.HostFace = reference;
            fi.HandOrientation = referenceDirection.Normalize();
            return fi;
        }
        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, View specView)
        {
            var fi = Place(line.GetEndPoint(0), symbol, null, null, specView);
            fi.Location = new LocationCurve { Curve = line };
            return fi;
        }

        /// <summary>
        /// Adds the element without checking for an open transaction. Revit throws
        /// ModificationOutsideTransactionException for any change outside a transaction.
        /// NewDimension and the fittings below skip that check too.
        /// </summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) =>
            _document.Add(new DetailLine { OwnerViewId = view.Id, Location = new LocationCurve { Curve = geometryCurve }, Category = Category.GetCategory(_document, BuiltInCategory.OST_Lines) });

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (references == null || references.Count < 2) throw new ArgumentException("A dimension needs at least two references.");
            if (view is View3D || view.ViewType == ViewType.Schedule) throw new Exceptions.InvalidOperationException("Dimensions can't be created in this view.");
            var d = new Dimension
            {
                OwnerViewId = view.Id, Curve = line, References = references, TypeId = dimensionType?.Id ?? ElementId.InvalidElementId,
                Category = Category.GetCategory(_document, BuiltInCategory.OST_Dimensions)
            };
            // Each segment measures the distance between consecutive references along the line.
            var positions = references.Select(r => Position(r, line)).ToList();
            for (int i = 0; i + 1 < positions.Count; i++)
                d.Segments.Add(new DimensionSegment { Value = Math.Abs(positions[i + 1] - positions[i]) });
            d.Value = positions.Count == 2 ? d.Segments[0].Value : null;
            return _document.Add(d);
        }

        private double Position(Reference r, Line line)
        {
            XYZ p = r.GlobalPoint;
            var e = _document.GetElement(r);
            if (p == null && e?.Location is LocationPoint lp) p = lp.Point;
            if (p == null && e?.Location is LocationCurve lc) p = lc.Curve.Evaluate(0.5, true);
            return p == null ? 0 : (p - line.GetEndPoint(0)).DotProduct(line.Direction);
        }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => Fitting(connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
        {
            var fitting = Fitting(connector1, connector2);
            var c = fitting.AddConnector(connector3.Domain, connector3.Origin);
            c.ConnectTo(connector3);
            return fitting;
        }

        private FamilyInstance Fitting(Connector a, Connector b)
        {
            if (a.Origin.DistanceTo(b.Origin) > 1e-3) throw new Exceptions.InvalidOperationException("The connectors are not at the same point.");
            var fitting = _document.Add(new FamilyInstance
            {
                Name = "Curva", Location = new LocationPoint { Point = a.Origin },
                Category = Category.GetCategory(_document, a.Owner is DB.Electrical.CableTray ? BuiltInCategory.OST_CableTrayFitting : BuiltInCategory.OST_ConduitFitting)
            });
            fitting.AddConnector(a.Domain, a.Origin).ConnectTo(a);
            fitting.AddConnector(b.Domain, b.Origin).ConnectTo(b);
            return fitting;
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string name, Type type) { FieldName = name; ValueType = type; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class FieldBuilder
    {
        internal FieldBuilder() { }
        /// <summary>
        /// The documentation text is ignored here, while Revit keeps it on the field.
        /// </summary>
        public FieldBuilder SetDocumentation(string text) => this;
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid, string name, List<Field> fields) { GUID = guid; SchemaName = name; Fields = fields; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        internal List<Field> Fields { get; }
        public Field GetField(string name) => Fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => Fields.ToList();
        public static Schema Lookup(Guid guid) => Registry.TryGetValue(guid, out var s) ? s : null;
        internal static Schema Register(Schema s) { Registry[s.GUID] = s; return s; }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private string _name;
        private readonly List<Field> _fields = new List<Field>();
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        /// <summary>
        /// The access levels, vendor id and documentation are accepted and ignored here, while
        /// Revit stores them on the schema.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetDocumentation(string text) => this;
        public FieldBuilder AddSimpleField(string name, Type type) { _fields.Add(new Field(name, type)); return new FieldBuilder(); }
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields));
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid guid) { Schema = Schema.Lookup(guid); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// Get does not check the field against the schema here. Revit throws an ArgumentException
        /// for a field name that the schema lacks.
        /// </summary>
        public T Get<T>(string fieldName) => _values.TryGetValue(fieldName, out var v) ? (T)v : default(T);
        public T Get<T>(Field field) => Get<T>(field.FieldName);
        public void Set<T>(string fieldName, T value)
        {
            if (Schema?.GetField(fieldName) == null) throw new Exceptions.ArgumentException("The field is not in the schema.");
            _values[fieldName] = value;
        }
        public void Set<T>(Field field, T value) => Set(field.FieldName, value);
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string message = null) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message = null) : base(message) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string message = null) : base(message) { } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException(string message = null) : base(message) { } }
    public class ArgumentsInconsistentException : ArgumentException { public ArgumentsInconsistentException(string message = null) : base(message) { } }
    public class ArgumentOutOfRangeException : ArgumentException { public ArgumentOutOfRangeException(string message = null) : base(message) { } }
    public class InvalidObjectException : InvalidOperationException { public InvalidObjectException(string message = null) : base(message) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string message = null) : base(message) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message = null) : base(message) { } }
}
