// Stand-in for the Revit 2025 database API (Autodesk.Revit.DB): an in-memory document with its
// elements, enough for the add-in's commands to run outside Revit.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long value) { Value = value; }
        public long Value { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public class Element
    {
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string Name { get; set; }
    }

    public class ElementSet : List<Element> { }

    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1000;

        public string Title { get; set; } = "Modelo";
        public IEnumerable<Element> Elements => _elements.Values;

        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            return element;
        }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
    }
}
