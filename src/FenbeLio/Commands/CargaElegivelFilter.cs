/*
 * Selection filters for picking whole elements, never references. CargaElegivelFilter accepts load
 * candidates for a chosen distribution board, and its two static helpers decide whether an element
 * has a power connector and whether it is already on a power circuit. ElementosDoCircuitoFilter
 * limits picking to a fixed set of element ids.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using CircuitExport;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Aceita apenas famílias de categorias elétricas/iluminação com conector do domínio
    /// Electrical cujo ElectricalSystemType = PowerCircuit (6), PowerBalanced (30) ou
    /// PowerUnBalanced (31) e que ainda não estejam circuitadas.
    /// </summary>
    public class CargaElegivelFilter : ISelectionFilter
    {
        /// <summary>
        /// Id of the board being edited, so the board can never be picked as one of its own loads.
        /// </summary>
        private readonly ElementId _qdId;

        public CargaElegivelFilter(ElementId qdId) { _qdId = qdId; }

        public bool AllowElement(Element elem)
        {
            if (elem is not FamilyInstance fi) return false;
            if (fi.Id == _qdId) return false;

            // A missing category maps to 0, and built-in category values are negative, so such
            // elements fail the category test below.
            long catId = fi.Category == null ? 0 : CategoryIds.GetIdValue(fi.Category.Id);
            bool isFixture = catId == (long)BuiltInCategory.OST_ElectricalFixtures ||
                             catId == (long)BuiltInCategory.OST_LightingDevices ||
                             catId == (long)BuiltInCategory.OST_LightingFixtures ||
                             catId == (long)BuiltInCategory.OST_ElectricalEquipment;
            if (!isFixture) return false;

            // Requisito: conector de força que ainda NÃO esteja circuitado
            if (!TemConectorDeForca(fi)) return false;
            // The connector check runs first, so elements with no power connector are rejected
            // before their circuits are read.
            if (JaCircuitado(fi)) return false;

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position) => false;

        /// <summary>
        /// Returns true at the first electrical-domain connector whose system type is one of the
        /// three power types. Data, lighting or other connector types are skipped, and any
        /// exception while reading the connectors counts as no power connector.
        /// </summary>
        internal static bool TemConectorDeForca(FamilyInstance fi)
        {
            var cm = fi?.MEPModel?.ConnectorManager;
            if (cm == null) return false;
            try
            {
                foreach (Connector c in cm.Connectors)
                {
                    if (c.Domain != Domain.DomainElectrical) continue;
                    var t = c.ElectricalSystemType;
                    if (t == ElectricalSystemType.PowerCircuit ||
                        t == ElectricalSystemType.PowerBalanced ||
                        t == ElectricalSystemType.PowerUnBalanced)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when the instance is on a power circuit that it does not itself feed. For example,
        /// a board feeding circuits A and B and fed by C yields systems {A, B, C} and assigned {A,
        /// B}, so C makes it true. With only A and B it is false.
        /// </summary>
        internal static bool JaCircuitado(FamilyInstance fi)
        {
            var mep = fi.MEPModel;
            if (mep == null) return false;

            System.Collections.Generic.ISet<ElectricalSystem> systems;
            // If the systems can't be read, the element is treated as not circuited and stays
            // selectable.
            try { systems = mep.GetElectricalSystems(); }
            catch { return false; }

            if (systems == null || systems.Count == 0) return false;

            // IDs dos circuitos cujo BaseEquipment é este próprio quadro
            var qdCircuitIds = new System.Collections.Generic.HashSet<ElementId>();

            // Only equipment can be the base of circuits, so other loads keep an empty exclusion
            // set.
            if (mep is ElectricalEquipment qd)
            {
                try
                {
                    var assigned = qd.GetAssignedElectricalSystems();
                    if (assigned != null)
                        foreach (ElectricalSystem c in assigned)
                            qdCircuitIds.Add(c.Id);
                }
                catch { }
            }

            foreach (ElectricalSystem c in systems)
            {
                // Non-power systems, such as data circuits, don't make an element count as
                // circuited.
                if (c.SystemType != ElectricalSystemType.PowerCircuit) continue;
                // Ignora circuitos onde este quadro é o BaseEquipment (são circuitados pelo quadro)
                if (qdCircuitIds.Contains(c.Id)) continue;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Rejects null and accepts an element only if its id is in the set passed at construction.
    /// </summary>
    public class ElementosDoCircuitoFilter(System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> ids) : Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        // Aceita apenas os elementos do set; rejeita todo o resto
        public bool AllowElement(Autodesk.Revit.DB.Element elem) => elem != null && ids.Contains(elem.Id);
        public bool AllowReference(Autodesk.Revit.DB.Reference reference, XYZ position) => false;
    }
}
