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

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTrayFitting = -2001000,
        OST_CommunicationDevices = -2001001,
        OST_Conduit = -2001002,
        OST_ConduitFitting = -2001003,
        OST_ConduitTags = -2001004,
        OST_DataDevices = -2001005,
        OST_DetailComponents = -2001006,
        OST_Doors = -2001007,
        OST_ElectricalEquipment = -2001008,
        OST_ElectricalFixtureTags = -2001009,
        OST_ElectricalFixtures = -2001010,
        OST_GenericAnnotation = -2001011,
        OST_GenericModel = -2001012,
        OST_LightingDeviceTags = -2001013,
        OST_LightingDevices = -2001014,
        OST_LightingFixtureTags = -2001015,
        OST_LightingFixtures = -2001016,
        OST_MEPSpaces = -2001017,
        OST_MultiCategoryTags = -2001018,
        OST_RvtLinks = -2001019,
        OST_SwitchSystem = -2001020,
        OST_Walls = -2001021,
        OST_Windows = -2001022,
        OST_CableTray = -2001023
    }
}
