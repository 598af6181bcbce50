/*
 * Gathers circuit data from a Revit document so the wiring can be drawn or exported.
 * CollectCircuitsWithLog walks every ElectricalSystem, filters its members by category and view
 * level, and wraps each member in a CircuitModule. ClassifyDerivedSwitches then adjusts the
 * ratings of switches that share a switch id. Only after that are the modules copied into
 * SymbolPlacements and a WiringGroup, which also carries pole counts, phase flags and conductor
 * section. Separate collectors return switch-like devices and connected fixtures in a view, and
 * conduits and cable trays in a view or the whole document. GroupConnectedCurves and
 * GetConduitConnectedElements follow connector references, crossing one fitting per hop, to build
 * networks of connected curves and find the loads and outlets those networks reach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
namespace CircuitExport
{
    /// <summary>
    /// Has no static fields, so every method depends only on its arguments and the document, and
    /// the public methods can be called in any order.
    /// </summary>
    public static class CircuitCollector
    {
        /// <summary>Coleta todos os circuitos elétricos presentes na view ativa e seus módulos/interruptores.</summary>
        public static List<WiringGroup> CollectCircuits(Autodesk.Revit.DB.Document doc2, View view2)
        {
            string text;
            // The debug text is discarded here; passing false means no StringBuilder is created at
            // all.
            return CollectCircuitsWithLog(doc2, view2, false, out text);
        }

        /// <summary>Coleta todos os circuitos elétricos presentes na view ativa e seus módulos/interruptores.</summary>
        public static List<WiringGroup> CollectCircuitsWithLog(Autodesk.Revit.DB.Document doc2, View view2, bool debugMode, out string debugLog, Autodesk.Revit.DB.ElementId panelId = null)
        {
            // Only plan views supply a reference level. Other views leave it invalid, and the
            // level filter then falls back to each panel's own level.
            ElementId viewLevelId = (view2 as ViewPlan)?.GenLevel?.Id ?? ElementId.InvalidElementId;
            // Sections and 3D views show elements from many levels, so the member level filter
            // below is skipped for them.
            bool isElevationOrSection = view2 is ViewSection || view2 is View3D;
            var groups = new List<WiringGroup>();
            // The builder exists only in debug mode; every sb?. call below does nothing otherwise,
            // and the returned log becomes an empty string.
            var sb = debugMode ? new StringBuilder() : null;
            sb?.AppendLine("=== DEBUG COLETA DE CIRCUITOS ===");
            sb?.AppendLine($"View: {view2.Name}");
            sb?.AppendLine();
            // Scans every electrical system in the whole document, not only those visible in the
            // view; view2 supplies only the reference level and the debug header.
            foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem system in new FilteredElementCollector(doc2).OfClass(typeof(Autodesk.Revit.DB.Electrical.ElectricalSystem)).Cast<Autodesk.Revit.DB.Electrical.ElectricalSystem>())
            {
                FamilyInstance baseEquipment = system.BaseEquipment;
                // Circuits without a panel are dropped. A null or invalid panelId means no panel
                // filter; any other value lets through only circuits fed by that panel.
                if (baseEquipment == null || (panelId != null && panelId != ElementId.InvalidElementId && baseEquipment.Id != panelId))
                {
                    continue;
                }
                string circuitNumber = system.CircuitNumber;
                // Unnumbered circuits are skipped because the circuit number labels each placement
                // and group built below.
                if (string.IsNullOrWhiteSpace(circuitNumber))
                {
                    continue;
                }
                // The panel position goes into the group, so a panel without a resolvable point
                // drops its whole circuit.
                XYZ panelPosition = GetLocationPoint(baseEquipment);
                if (panelPosition == null)
                {
                    continue;
                }
                // The view level wins when there is one; otherwise members are compared against
                // the level of the panel that feeds them.
                ElementId levelId = ((viewLevelId != ElementId.InvalidElementId) ? viewLevelId : baseEquipment.LevelId);
                var placements = new List<SymbolPlacement>();
                var modules = new List<CircuitModule>();
                foreach (Element member in system.Elements)
                {
                    // Members that are not FamilyInstances have no symbol or category test here
                    // and are ignored.
                    FamilyInstance familyInstance = member as FamilyInstance;
                    if (familyInstance == null)
                    {
                        continue;
                    }
                    // A null category maps to 0, which matches none of the accepted categories, so
                    // the member is dropped at the check below.
                    long categoryId = familyInstance.Category == null ? 0L : CategoryIds.GetIdValue(familyInstance.Category.Id);
                    bool isEquipment = categoryId == (long)BuiltInCategory.OST_ElectricalEquipment;
                    // The feeding panel can appear among the system's members when it is
                    // equipment; it is skipped so it is not treated as a load.
                    if (isEquipment && familyInstance.Id == baseEquipment.Id)
                    {
                        continue;
                    }
                    // Keeps only the four load categories also named in IsLoadModule: electrical
                    // devices, lighting devices, luminaires and electrical equipment.
                    if (!(categoryId == (long)BuiltInCategory.OST_ElectricalFixtures || categoryId == (long)BuiltInCategory.OST_LightingDevices || categoryId == (long)BuiltInCategory.OST_LightingFixtures || isEquipment))
                    {
                        continue;
                    }
                    // A member is dropped only when all of these hold: plan-type view, not
                    // equipment, both level ids valid, ids differ, and their elevations differ by
                    // more than the IsSameLevel tolerance. Equipment on any level is kept.
                    if (!isElevationOrSection && !isEquipment && levelId != ElementId.InvalidElementId && familyInstance.LevelId != ElementId.InvalidElementId && familyInstance.LevelId != levelId && !IsSameLevel(doc2, familyInstance.LevelId, levelId))
                    {
                        continue;
                    }
                    // Members whose position cannot be resolved (no location and no bounding box)
                    // are skipped and produce no module.
                    XYZ position = GetLocationPoint(familyInstance);
                    if (position == null)
                    {
                        continue;
                    }
                    // The same instance is passed twice, and its own category id is cast to
                    // BuiltInCategory for the category argument.
                    ModeKind role = ClassifyMode(familyInstance, familyInstance, (BuiltInCategory)categoryId);
                    string switchId = ReadSwitchId(familyInstance);
                    // Defaults for every role other than Alternate; only Alternate modules get
                    // their rating from the switch rules below.
                    RouteKind rating = RouteKind.Primary;
                    bool isDefault = false;
                    // The sensor test runs first, so a device that matches both the sensor and the
                    // button test counts only as a sensor.
                    bool isSensor = role == ModeKind.Alternate && SwitchClassifier.IsSensor(familyInstance);
                    bool isButton = !isSensor && role == ModeKind.Alternate && SwitchClassifier.IsButton(familyInstance);
                    if (isSensor || isButton)
                    {
                        rating = RouteKind.Alternate;
                    }
                    else if (role == ModeKind.Alternate)
                    {
                        // Plain switches take their rating and default flag from the switch spec;
                        // ClassifyDerivedSwitches may overwrite the rating afterwards.
                        SwitchSpec spec = SwitchClassifier.GetSwitchSpec(familyInstance);
                        rating = spec.PrimaryWay();
                        isDefault = spec.IsDefault();
                    }
                    // The constructor's last three parameters are named sensor, pushButton and
                    // derived, so isDefault fills the sensor slot, isSensor the push-button slot
                    // and isButton the derived slot; IsSensor(), IsPushButton() and IsDerived()
                    // return them in that order.
                    modules.Add(new CircuitModule(familyInstance, role, position, switchId, rating, isDefault, isSensor, isButton));
                }
                // Must run before placements are built, because each SymbolPlacement takes the
                // module's rating at the moment it is created.
                ClassifyDerivedSwitches(modules);
                foreach (CircuitModule module in modules)
                {
                    // The last two arguments are IsPushButton() and IsDerived(), which hold this
                    // circuit's isSensor and isButton values, matching the argument order used in
                    // CollectDevices.
                    placements.Add(new SymbolPlacement(module.GetDevice(), circuitNumber, module.GetRole(), module.GetPosition(), module.GetSwitchId(), module.GetRating(), module.IsPushButton(), module.IsDerived()));
                    sb?.AppendLine($"  [{module.GetDevice().Id}] \"{module.GetDevice().Symbol?.Family?.Name}\" inst:\"{module.GetDevice().Name}\" circuito:{circuitNumber} tipo:{module.GetRole()} switchId:{module.GetSwitchId()} chav:{module.GetRating()}" + (module.IsPushButton() ? " (sensor)" : "") + (module.IsDerived() ? " (pulsador)" : "") + (module.IsSensor() ? " (derivado)" : ""));
                }
                // A circuit with no qualifying members produces no group at all.
                if (placements.Count <= 0)
                {
                    continue;
                }
                // Counts come from circuit parameters, with a pole-based fallback when all three
                // read zero.
                GetPoleConfiguration(system, out var switchCount, out var outletCount, out var fullCount);
                // The three phase flags use the same parameters that GetPoleConfiguration counts
                // in its fallback.
                bool phaseA = IsChannelActive(system, (BuiltInParameter)(-1140053L));
                bool phaseB = IsChannelActive(system, (BuiltInParameter)(-1140054L));
                bool phaseC = IsChannelActive(system, (BuiltInParameter)(-1140055L));
                // Returns 0 when the shared section parameter is missing or unset, so the group
                // always gets a number.
                double conductorSection = ReadConductorSection(system);
                List<WiringGroup> target = groups;
                WiringGroup group = new WiringGroup(circuitNumber, baseEquipment.Id, panelPosition, placements, switchCount, outletCount, fullCount, phaseA, phaseB, phaseC, conductorSection);
                // The system id is attached after construction, linking the group back to its
                // circuit element.
                group.SetTargetId(system.Id);
                target.Add(group);
                sb?.AppendLine($"  TOTAL circuito {circuitNumber} → {placements.Count} módulo(s) coletado(s){Environment.NewLine}");
            }
            // Empty when debug is off, so callers always receive a non-null log.
            debugLog = sb?.ToString() ?? string.Empty;
            return groups;
        }

        /// <summary>Retorna os interruptores, sensores e botões da view ativa, excluindo os que possuem SubComponents.</summary>
        public static List<SymbolPlacement> CollectDevices(Autodesk.Revit.DB.Document doc2, View view2)
        {
            // Filters by three categories first and then by the switch classifier; the view-scoped
            // collector returns only elements visible in view2.
            List<FamilyInstance> devices = (from x in new FilteredElementCollector(doc2, view2.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                                            where (x.Category == null ? 0L : CategoryIds.GetIdValue(x.Category.Id)) is (long)BuiltInCategory.OST_LightingDevices or (long)BuiltInCategory.OST_ElectricalFixtures or (long)BuiltInCategory.OST_LightingFixtures
                                            where SwitchClassifier.IsSwitch(x) || SwitchClassifier.IsSensor(x) || SwitchClassifier.IsButton(x)
                                            select x).ToList();
            // Ids of every candidate, used to find hosts that nest another candidate.
            HashSet<ElementId> iDs = new HashSet<ElementId>(devices.Select((FamilyInstance x) => x.Id));
            List<SymbolPlacement> placements = new List<SymbolPlacement>();
            foreach (FamilyInstance device in devices)
            {
                ICollection<ElementId> subComponentIds = device.GetSubComponentIds();
                // A device whose sub-components include another collected device is dropped. The
                // nested device is kept, so the same control is not listed once for the host and
                // again for the nested device.
                if (subComponentIds != null && subComponentIds.Any((ElementId id) => iDs.Contains(id)))
                {
                    continue;
                }
                XYZ position = GetLocationPoint(device);
                if (position != null)
                {
                    // Same precedence as circuit collection, with the sensor test beating the
                    // button test. Either flag gives RouteKind.Alternate; plain switches get
                    // Primary without reading the switch spec.
                    bool isSensor = SwitchClassifier.IsSensor(device);
                    bool isButton = !isSensor && SwitchClassifier.IsButton(device);
                    // An empty circuit number marks the placement as not tied to any circuit.
                    placements.Add(new SymbolPlacement(device, "", ModeKind.Alternate, position, ReadSwitchId(device), (isSensor || isButton) ? RouteKind.Alternate : RouteKind.Primary, isSensor, isButton));
                }
            }
            return placements;
        }

        /// <summary>Retorna os dispositivos elétricos com conector elétrico da view ativa que não são interruptores nem sensores, excluindo os que possuem SubComponents.</summary>
        public static List<SymbolPlacement> CollectCategoryDevices(Autodesk.Revit.DB.Document doc2, View view2)
        {
            // Only electrical fixtures. Switches and sensors are excluded but buttons are not
            // tested here, and each device must have an electrical connector.
            List<FamilyInstance> devices = (from x in new FilteredElementCollector(doc2, view2.Id).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                                            .Cast<FamilyInstance>()
                                            where !SwitchClassifier.IsSwitch(x) && !SwitchClassifier.IsSensor(x) && HasElectricalConnector(x)
                                            select x).ToList();
            HashSet<ElementId> iDs = new HashSet<ElementId>(devices.Select((FamilyInstance x) => x.Id));
            List<SymbolPlacement> placements = new List<SymbolPlacement>();
            foreach (FamilyInstance device in devices)
            {
                ICollection<ElementId> subComponentIds = device.GetSubComponentIds();
                // Same nesting rule as CollectDevices: hosts of another collected fixture are
                // dropped.
                if (subComponentIds != null && subComponentIds.Any((ElementId id) => iDs.Contains(id)))
                {
                    continue;
                }
                XYZ position = GetLocationPoint(device);
                if (position != null)
                {
                    // Every fixture gets role Primary, rating Primary, no switch id and no sensor
                    // or button flag.
                    placements.Add(new SymbolPlacement(device, "", ModeKind.Primary, position, "", RouteKind.Primary, false, false));
                }
            }
            return placements;
        }

        /// <summary>Retorna true se o FamilyInstance possui conector elétrico (Domain.DomainElectrical).</summary>
        private static bool HasElectricalConnector(FamilyInstance fi)
        {
            // Instances without an MEP model or connector manager count as having no connector.
            ConnectorManager connectorManager = fi?.MEPModel?.ConnectorManager;
            if (connectorManager == null)
            {
                return false;
            }
            // Any exception while reading connectors is swallowed, and the method returns false.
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

        /// <summary>Verifica se dois LevelIds se referem ao mesmo nível ou níveis com elevação equivalente (tolerância de 1 metro).</summary>
        private static bool IsSameLevel(Autodesk.Revit.DB.Document doc2, ElementId id0, ElementId id1)
        {
            // Identical ids return true before any element lookup.
            if (id0 == id1)
            {
                return true;
            }
            double? elevation0 = (doc2.GetElement(id0) as Level)?.Elevation;
            double? elevation1 = (doc2.GetElement(id1) as Level)?.Elevation;
            // If either id does not resolve to a Level, the levels count as different.
            if (!elevation0.HasValue || !elevation1.HasValue)
            {
                return false;
            }
            // Revit stores lengths in feet, so 3.2808 ft is the 1 m tolerance: levels at 10.0 ft
            // and 12.5 ft match, while 10.0 ft and 14.0 ft do not.
            return Math.Abs(elevation0.Value - elevation1.Value) <= 3.2808;
        }

        /// <summary>
        /// Resolves one representative point. Point-based elements give their insertion point, and
        /// curve-based ones give the curve midpoint at normalized parameter 0.5. Anything else
        /// gives the centre of its model bounding box. Null means none is available, and every
        /// caller skips such elements.
        /// </summary>
        private static XYZ GetLocationPoint(Element el)
        {
            if ((((el != null) ? el.Location : null) as LocationPoint) is LocationPoint locationPoint)
            {
                return locationPoint.Point;
            }
            if ((((el != null) ? el.Location : null) as LocationCurve) is LocationCurve locationCurve && locationCurve.Curve is Curve curve)
            {
                return curve.Evaluate(0.5, normalized: true);
            }
            // Passing null for the view asks for the model-space box rather than a view-specific
            // one.
            BoundingBoxXYZ boundingBoxXYZ = el?.get_BoundingBox(null);
            if (boundingBoxXYZ != null)
            {
                return (boundingBoxXYZ.Min + boundingBoxXYZ.Max) * 0.5;
            }
            return null;
        }

        /// <summary>Coleta todos os eletrodutos presentes na view ativa.</summary>
        public static List<Conduit> CollectConduits(Autodesk.Revit.DB.Document doc2, View view2)
        {
            return new FilteredElementCollector(doc2, view2.Id).OfClass(typeof(Conduit)).Cast<Conduit>().ToList();
        }

        /// <summary>Coleta todas as Electrical.CableTray presentes na view ativa.</summary>
        public static List<Autodesk.Revit.DB.MEPCurve> CollectCableTrays(Autodesk.Revit.DB.Document doc2, View view2)
        {
            // Cast to MEPCurve so cable trays and conduits can share one list in CollectRaceways.
            return new FilteredElementCollector(doc2, view2.Id).OfClass(typeof(CableTray)).Cast<Autodesk.Revit.DB.MEPCurve>().ToList();
        }

        /// <summary>Coleta todas as MEPCurves de infraestrutura (eletrodutos + eletrocalhas) da view ativa.</summary>
        public static List<Autodesk.Revit.DB.MEPCurve> CollectRaceways(Autodesk.Revit.DB.Document doc2, View view2)
        {
            List<Autodesk.Revit.DB.MEPCurve> list = new List<Autodesk.Revit.DB.MEPCurve>();
            // Conduits come first and cable trays after them, so the list order follows that
            // split.
            list.AddRange(CollectConduits(doc2, view2).Cast<Autodesk.Revit.DB.MEPCurve>());
            list.AddRange(CollectCableTrays(doc2, view2));
            return list;
        }

        /// <summary>Coleta todas as MEPCurves de infraestrutura (eletrodutos + eletrocalhas) em todo o documento.</summary>
        public static List<Autodesk.Revit.DB.MEPCurve> CollectAllRaceways(Autodesk.Revit.DB.Document doc2)
        {
            List<Autodesk.Revit.DB.MEPCurve> list = new List<Autodesk.Revit.DB.MEPCurve>();
            // Document-wide, so elements are included whatever their visibility in any view.
            list.AddRange(new FilteredElementCollector(doc2).OfClass(typeof(Conduit)).Cast<Autodesk.Revit.DB.MEPCurve>());
            list.AddRange(new FilteredElementCollector(doc2).OfClass(typeof(CableTray)).Cast<Autodesk.Revit.DB.MEPCurve>());
            return list;
        }

        /// <summary>ElementIds de todos os eletrodutos e eletrocalhas da view ativa.</summary>
        public static HashSet<ElementId> GetRacewayIds(Autodesk.Revit.DB.Document doc2, View view2)
        {
            // A set so callers can test membership of a raceway id directly.
            return new HashSet<ElementId>(CollectRaceways(doc2, view2).Select((Autodesk.Revit.DB.MEPCurve e) => e.Id));
        }

        /// <summary>
        /// BFS: retorna grupos de eletrodutos conectados entre si.
        /// </summary>
        public static List<List<Conduit>> GroupConnectedCurves(List<Conduit> tubos)
        {
            // Wraps the MEPCurve overload and casts each group back. The cast succeeds because the
            // search only ever returns curves that are in the input index, and here that index
            // holds only conduits.
            return (from g in GroupConnectedCurves(tubos.Cast<Autodesk.Revit.DB.MEPCurve>().ToList())
                    select g.Cast<Conduit>().ToList()).ToList();
        }

        /// <summary>
        /// BFS generico: agrupa MEPCurves conectadas entre si pela topologia de conectores,
        /// atravessando também as conexões (fittings).
        /// Funciona com Conduíte e CableTray misturados.
        /// </summary>
        public static List<List<Autodesk.Revit.DB.MEPCurve>> GroupConnectedCurves(List<Autodesk.Revit.DB.MEPCurve> tubos)
        {
            // Index of the curves allowed in groups; curves outside the input are never added.
            // ToDictionary throws if the input repeats an element id.
            Dictionary<ElementId, Autodesk.Revit.DB.MEPCurve> dictionary = tubos.ToDictionary((Autodesk.Revit.DB.MEPCurve t) => t.Id);
            HashSet<ElementId> visited = new HashSet<ElementId>();
            var groups = new List<List<Autodesk.Revit.DB.MEPCurve>>();
            // Each still-unvisited curve seeds a new breadth-first search, so every input curve
            // ends up in exactly one group. Example: A and B joined directly, B and C through an
            // elbow, D alone gives [A, B, C] and [D].
            foreach (Autodesk.Revit.DB.MEPCurve start in tubos)
            {
                if (visited.Contains(start.Id))
                {
                    continue;
                }
                var group = new List<Autodesk.Revit.DB.MEPCurve>();
                Queue<Autodesk.Revit.DB.MEPCurve> queue = new Queue<Autodesk.Revit.DB.MEPCurve>();
                queue.Enqueue(start);
                // Marking on enqueue rather than dequeue stops a curve from being queued twice
                // when two neighbors both reach it.
                visited.Add(start.Id);
                while (queue.Count > 0)
                {
                    Autodesk.Revit.DB.MEPCurve cur = queue.Dequeue();
                    group.Add(cur);
                    foreach (Autodesk.Revit.DB.MEPCurve neighbor in GetConnectedCurves(cur, dictionary))
                    {
                        if (!visited.Contains(neighbor.Id))
                        {
                            visited.Add(neighbor.Id);
                            queue.Enqueue(neighbor);
                        }
                    }
                }
                if (group.Count > 0)
                {
                    groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>Retorna as MEPCurves do índice ligadas aos conectores da curva, diretamente ou através de uma conexão.</summary>
        private static IEnumerable<Autodesk.Revit.DB.MEPCurve> GetConnectedCurves(Autodesk.Revit.DB.MEPCurve cur, Dictionary<ElementId, Autodesk.Revit.DB.MEPCurve> index)
        {
            // Yields neighbors in connector order. The same neighbor may be yielded more than
            // once, and the caller's visited set absorbs the repeats.
            foreach (Connector c in cur.ConnectorManager.Connectors)
            {
                foreach (Connector connected in c.AllRefs)
                {
                    Element owner = connected.Owner;
                    // Self-links are skipped, and only curves present in the index count as
                    // neighbors.
                    if (owner is Autodesk.Revit.DB.MEPCurve mec
                        && mec.Id != cur.Id
                        && index.ContainsKey(mec.Id))
                    {
                        yield return mec;
                    }
                    else if (IsPassThroughFitting(owner))
                    {
                        // A pass-through fitting is crossed one hop only: curves on the fitting's
                        // own connectors are returned, but a fitting joined directly to another
                        // fitting is not followed.
                        foreach (Autodesk.Revit.DB.MEPCurve next in GetFittingCurves(owner as FamilyInstance, cur.Id, index))
                        {
                            yield return next;
                        }
                    }
                }
            }
        }

        /// <summary>Retorna as MEPCurves do índice ligadas a uma conexão, exceto a curva de origem.</summary>
        private static IEnumerable<Autodesk.Revit.DB.MEPCurve> GetFittingCurves(FamilyInstance fitting, ElementId excludedId, Dictionary<ElementId, Autodesk.Revit.DB.MEPCurve> index)
        {
            // Fittings without an MEP model or connector manager yield nothing.
            ConnectorManager connectorManager = fitting.MEPModel?.ConnectorManager;
            if (connectorManager == null)
            {
                yield break;
            }
            foreach (Connector c in connectorManager.Connectors)
            {
                foreach (Connector connected in c.AllRefs)
                {
                    // The curve that led into the fitting is excluded so it is not returned as its
                    // own neighbor.
                    if (connected.Owner is Autodesk.Revit.DB.MEPCurve mec
                        && mec.Id != excludedId
                        && index.ContainsKey(mec.Id))
                    {
                        yield return mec;
                    }
                }
            }
        }

        /// <summary>
        /// Coleta os módulos de carga e as saídas de eletrocalha para eletroduto ligados às curvas do grupo,
        /// incluindo os alcançados através de conexões.
        /// </summary>
        public static List<Element> GetConduitConnectedElements(List<Autodesk.Revit.DB.MEPCurve> tubos)
        {
            // visited spans the whole call, so a load or outlet reached from several curves or
            // fittings is listed once.
            List<Element> list = new List<Element>();
            HashSet<ElementId> visited = new HashSet<ElementId>();
            HashSet<ElementId> eliveTodos = new HashSet<ElementId>(tubos.Select((Autodesk.Revit.DB.MEPCurve t) => t.Id));
            foreach (Autodesk.Revit.DB.MEPCurve tubo in tubos)
            {
                foreach (Connector connector in tubo.ConnectorManager.Connectors)
                {
                    foreach (Connector allRef in connector.AllRefs)
                    {
                        Element owner = allRef.Owner;
                        // visited.Add both tests and records. If the load is already listed, the
                        // else branches run, but they only match fitting categories, so nothing
                        // more is added.
                        if (IsLoadModule(owner) && visited.Add(owner.Id))
                        {
                            list.Add(owner);
                        }
                        else if (IsCableTrayConduitOutlet(owner))
                        {
                            if (visited.Add(owner.Id))
                            {
                                list.Add(owner);
                            }
                        }
                        else if (IsPassThroughFitting(owner))
                        {
                            // One fitting hop only: loads and outlets on the fitting's connectors
                            // are returned, but fittings behind it are not explored.
                            foreach (Element found in GetModulesThroughFitting(owner as FamilyInstance, eliveTodos, visited))
                            {
                                list.Add(found);
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Retorna os módulos de carga e as saídas de eletrocalha para eletroduto ligados a uma conexão.
        /// </summary>
        private static IEnumerable<Element> GetModulesThroughFitting(FamilyInstance ki, HashSet<ElementId> eliveTodos, HashSet<ElementId> vistos)
        {
            ConnectorManager connectorManager = ki.MEPModel?.ConnectorManager;
            if (connectorManager == null)
            {
                yield break;
            }
            foreach (Connector connector in connectorManager.Connectors)
            {
                foreach (Connector conectado in connector.AllRefs)
                {
                    Element owner = conectado.Owner;
                    // Shares the caller's visited set, so an item found both directly and through
                    // a fitting appears once.
                    if (IsLoadModule(owner) && vistos.Add(owner.Id))
                    {
                        yield return owner;
                    }
                    else if (IsCableTrayConduitOutlet(owner) && vistos.Add(owner.Id))
                    {
                        yield return owner;
                    }
                }
            }
        }

        /// <summary>
        /// Coleta os módulos de carga ligados aos eletrodutos, incluindo os alcançados
        /// através de conexões de eletroduto.
        /// </summary>
        public static List<Element> GetConduitConnectedElements(List<Conduit> tubos)
        {
            // Conduit-only variant: it crosses only conduit fittings and never reports cable-tray
            // outlets.
            var result = new List<Element>();
            var vistos = new HashSet<ElementId>();
            var eliveTodos = new HashSet<ElementId>(tubos.Select(t => t.Id));

            foreach (var tubo in tubos)
            {
                foreach (Connector conector in tubo.ConnectorManager.Connectors)
                {
                    foreach (Connector conectado in conector.AllRefs)
                    {
                        var owner = conectado.Owner;
                        if (IsLoadModule(owner) && vistos.Add(owner.Id))
                        {
                            result.Add(owner);
                        }
                        else if (IsConduitFitting(owner))
                        {
                            foreach (var found in GetModulesThroughConduitFitting(owner as FamilyInstance, eliveTodos, vistos))
                            {
                                result.Add(found);
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Retorna os módulos de carga ligados a uma conexão de eletroduto.
        /// </summary>
        private static IEnumerable<Element> GetModulesThroughConduitFitting(FamilyInstance ki, HashSet<ElementId> eliveTodos, HashSet<ElementId> vistos)
        {
            ConnectorManager connectorManager = ki.MEPModel?.ConnectorManager;
            if (connectorManager == null)
            {
                yield break;
            }
            foreach (Connector c in connectorManager.Connectors)
            {
                foreach (Connector conectado in c.AllRefs)
                {
                    Element owner = conectado.Owner;
                    if (IsLoadModule(owner) && vistos.Add(owner.Id))
                    {
                        yield return owner;
                    }
                }
            }
        }

        /// <summary>
        /// Lê as quantidades configuradas no circuito. Se todas forem zero, usa o número de polos
        /// (ou, na falta dele, o número de fases ativas), limitado a 3, e assume 1 para as demais.
        /// </summary>
        public static void GetPoleConfiguration(Autodesk.Revit.DB.Electrical.ElectricalSystem es, out int numInterruptores, out int numTomadas, out int numFulls)
        {
            // Missing or non-integer parameters read as 0, so an absent parameter looks the same
            // as a stored zero.
            numInterruptores = ReadIntParameter(es, (BuiltInParameter)(-1140100L));
            numTomadas = ReadIntParameter(es, (BuiltInParameter)(-1140099L));
            numFulls = ReadIntParameter(es, (BuiltInParameter)(-1140098L));
            // The fallback runs only when all three are zero; any nonzero value keeps all three
            // exactly as read, zeros included.
            if (numInterruptores == 0 && numTomadas == 0 && numFulls == 0)
            {
                int poles = ReadIntParameter(es, (BuiltInParameter)(-1140001L));
                if (poles <= 0)
                {
                    // Counts active phase parameters. Example: A and B active and C inactive gives
                    // 2.
                    int activePhases = (IsChannelActive(es, (BuiltInParameter)(-1140053L)) ? 1 : 0) + (IsChannelActive(es, (BuiltInParameter)(-1140054L)) ? 1 : 0) + (IsChannelActive(es, (BuiltInParameter)(-1140055L)) ? 1 : 0);
                    // Never below 1, even with no phase data.
                    poles = ((activePhases <= 0) ? 1 : activePhases);
                }
                // Capped at three. Example: a stored pole value of 4 becomes 3, giving counts (3,
                // 1, 1); a stored value of 2 gives (2, 1, 1).
                if (poles > 3)
                {
                    poles = 3;
                }
                numInterruptores = poles;
                numTomadas = 1;
                numFulls = 1;
            }
        }

        /// <summary>Lê um parâmetro inteiro do circuito; retorna 0 se não existe ou não é inteiro.</summary>
        private static int ReadIntParameter(Autodesk.Revit.DB.Electrical.ElectricalSystem es, BuiltInParameter bip)
        {
            // A parameter stored as text or double is treated as absent rather than converted.
            Parameter parameter = es.get_Parameter(bip);
            if (parameter != null && parameter.StorageType == StorageType.Integer)
            {
                return parameter.AsInteger();
            }
            return 0;
        }

        /// <summary>
        /// Lê o valor efetivo do parâmetro shared
        /// "Seção do Condutor Adotado (mm²)" do circuito.
        /// </summary>
        private static double ReadConductorSection(Autodesk.Revit.DB.Electrical.ElectricalSystem es)
        {
            // Found by display name rather than a built-in id; a missing parameter or an unset
            // value gives 0.
            Parameter parameter = es.LookupParameter("Seção do Condutor Adotado (mm²)");
            if (parameter == null || !parameter.HasValue)
            {
                return 0.0;
            }
            if (parameter.StorageType == StorageType.Double)
            {
                // Returned as stored by AsDouble, with no unit conversion.
                return parameter.AsDouble();
            }
            if (parameter.StorageType == StorageType.Integer)
            {
                // Integer storage is widened to double; any other storage type gives 0.
                return parameter.AsInteger();
            }
            return 0.0;
        }

        /// <summary>Verifica se um parâmetro do circuito está ativo: Double > 0 ou valor textual que não começa com "0".</summary>
        private static bool IsChannelActive(Autodesk.Revit.DB.Electrical.ElectricalSystem es, BuiltInParameter bip)
        {
            Parameter parameter = es.get_Parameter(bip);
            if (parameter == null || !parameter.HasValue)
            {
                return false;
            }
            // Doubles above 1e-9 count as active at once; a zero double falls through to its
            // formatted text.
            if (parameter.StorageType == StorageType.Double && parameter.AsDouble() > 1E-09)
            {
                return true;
            }
            // Example: formatted text "127 V" is active, while "0 V" or "0.00" is not; leading
            // spaces are trimmed before the test.
            string valueText = parameter.AsValueString();
            if (string.IsNullOrWhiteSpace(valueText))
            {
                return false;
            }
            return !valueText.TrimStart().StartsWith("0");
        }

        /// <summary>
        /// Classifica o papel do módulo no circuito: interruptores, sensores e botões → Alternate;
        /// equipamentos elétricos → Tertiary; dispositivos de iluminação e luminárias → Secondary;
        /// demais → Primary.
        /// </summary>
        private static ModeKind ClassifyMode(FamilyInstance fi, FamilyInstance source, BuiltInCategory cat)
        {
            // The category is read from fi itself; the cat argument is used only in the later
            // lighting test.
            long categoryId = fi.Category == null ? 0L : CategoryIds.GetIdValue(fi.Category.Id);
            // Order matters: the sensor and button tests come before the category rules, so a
            // sensor in the equipment category is still Alternate.
            if (SwitchClassifier.IsSensor(fi))
            {
                return ModeKind.Alternate;
            }
            if (SwitchClassifier.IsButton(fi))
            {
                return ModeKind.Alternate;
            }
            if (categoryId == (long)BuiltInCategory.OST_ElectricalEquipment)
            {
                return ModeKind.Tertiary;
            }
            // In this category a switch is Alternate and anything else is Secondary, so these
            // devices never reach the family-name test.
            if (categoryId == (long)BuiltInCategory.OST_LightingDevices)
            {
                if (SwitchClassifier.IsSwitch(fi))
                {
                    return ModeKind.Alternate;
                }
                return ModeKind.Secondary;
            }
            if (categoryId == (long)BuiltInCategory.OST_LightingFixtures)
            {
                return ModeKind.Secondary;
            }
            // Switches in other categories, such as electrical devices, are also Alternate.
            if (SwitchClassifier.IsSwitch(fi))
            {
                return ModeKind.Alternate;
            }
            if (cat == BuiltInCategory.OST_LightingDevices || cat == BuiltInCategory.OST_LightingFixtures)
            {
                return ModeKind.Secondary;
            }
            // Last resort: a family name containing INTERRUPTOR, compared in upper case, marks the
            // device as a switch. In the circuit collector, source is the same instance as fi.
            if ((source.Symbol?.Family?.Name?.ToUpperInvariant() ?? "").Contains("INTERRUPTOR"))
            {
                return ModeKind.Alternate;
            }
            return ModeKind.Primary;
        }

        /// <summary>
        /// Lê o identificador de comando do módulo (texto ou inteiro); retorna vazio se ausente.
        /// </summary>
        private static string ReadSwitchId(FamilyInstance fi)
        {
            // Text and integer storage are both accepted; a missing parameter or other storage
            // gives an empty id, which ClassifyDerivedSwitches ignores.
            Parameter parameter = fi.get_Parameter((BuiltInParameter)(-1140110L));
            if (parameter == null)
            {
                return "";
            }
            if (parameter.StorageType == StorageType.String)
            {
                return parameter.AsString() ?? "";
            }
            if (parameter.StorageType == StorageType.Integer)
            {
                return parameter.AsInteger().ToString();
            }
            return "";
        }

        /// <summary>
        /// Retorna o tipo de acionamento do interruptor.
        /// </summary>
        private static RouteKind ReadRouteKind(FamilyInstance fi)
        {
            // Delegates to SwitchClassifier; switches collected in circuits take their rating from
            // GetSwitchSpec instead.
            return SwitchClassifier.GetWayOfSwitch(fi);
        }

        /// <summary>
        /// Agrupa os interruptores pelo identificador de comando e classifica os marcados:
        /// um único interruptor → Alternate; dois → Secondary; mais de dois → os dois mais
        /// distantes entre si recebem Secondary e os demais Tertiary.
        /// </summary>
        private static void ClassifyDerivedSwitches(List<CircuitModule> itens)
        {
            // Only Alternate modules with neither the push-button nor the derived flag and with a
            // non-empty switch id take part. They are grouped by exact switch id text, so "1" and
            // "01" form separate groups.
            foreach (IGrouping<string, CircuitModule> group in from x in itens
                                                               where x.GetRole() == ModeKind.Alternate && !x.HasSwitchFlag() && !string.IsNullOrEmpty(x.GetSwitchId())
                                                               group x by x.GetSwitchId())
            {
                List<CircuitModule> members = group.ToList();
                // flagged holds modules whose IsSensor() is true, which in circuit collection
                // carries the switch spec's default flag; groups with none flagged are left
                // untouched.
                List<CircuitModule> flagged = members.FindAll((CircuitModule x) => x.IsSensor());
                if (flagged.Count == 0)
                {
                    continue;
                }
                int count = members.Count;
                // Because flagged is non-empty here, this branch means exactly one member.
                if (count <= 1)
                {
                    foreach (CircuitModule module in flagged)
                    {
                        module.SetRating(RouteKind.Alternate);
                    }
                    continue;
                }
                // With two members, every flagged one becomes Secondary.
                if (count == 2)
                {
                    foreach (CircuitModule module in flagged)
                    {
                        module.SetRating(RouteKind.Secondary);
                    }
                    continue;
                }
                // For three or more members, find the pair farthest apart. The comparison uses
                // squared distance in plan, ignoring height. Strict > keeps the first pair found
                // on ties.
                int first = 0;
                int second = 1;
                double maxDistance = -1.0;
                for (int i = 0; i < count; i++)
                {
                    for (int j = i + 1; j < count; j++)
                    {
                        double dx = members[i].GetPosition().X - members[j].GetPosition().X;
                        double dy = members[i].GetPosition().Y - members[j].GetPosition().Y;
                        // Example: positions (0,0), (3,4) and (1,0) give squared distances 25, 1
                        // and 20, so members 0 and 1 form the pair.
                        double distance = dx * dx + dy * dy;
                        if (distance > maxDistance)
                        {
                            maxDistance = distance;
                            first = i;
                            second = j;
                        }
                    }
                }
                for (int k = 0; k < count; k++)
                {
                    if (members[k].IsSensor())
                    {
                        // Only flagged members change. In the example, a flagged member 2 becomes
                        // Tertiary, while flagged members 0 and 1 become Secondary; unflagged
                        // members keep their spec rating.
                        members[k].SetRating((k == first || k == second) ? RouteKind.Secondary : RouteKind.Tertiary);
                    }
                }
            }
        }

        /// <summary>
        /// Retorna os ElementIds dos dispositivos elétricos e de iluminação ligados a algum
        /// sistema de interruptores do documento.
        /// </summary>
        public static HashSet<ElementId> FindPrimaryDevices(Autodesk.Revit.DB.Document doc2, out string debugLog)
        {
            // Holds the ids of lighting and electrical devices found on switch-system connectors;
            // the set removes repeats.
            HashSet<ElementId> switchIds = new HashSet<ElementId>();
            StringBuilder sb = new StringBuilder();
            var switchSystems = new FilteredElementCollector(doc2)
                .OfCategory(BuiltInCategory.OST_SwitchSystem)
                .WhereElementIsNotElementType()
                .ToList();
            sb.AppendLine($"SwitchSystems encontrados: {switchSystems.Count}");

            foreach (var elem in switchSystems)
            {
                // Only switch-system elements that are MEPSystems with a connector manager can be
                // walked.
                if (!(elem is MEPSystem ss)) continue;
                var mgr = ss.ConnectorManager;
                if (mgr == null) continue;

                foreach (Connector conn in mgr.Connectors)
                {
                    // A null AllRefs is skipped instead of being enumerated.
                    if (conn.AllRefs == null) continue;
                    foreach (Connector linked in conn.AllRefs)
                    {
                        var owner = linked.Owner;
                        if (!(owner is FamilyInstance fi)) continue;
                        long categoryId = fi.Category == null ? 0L : CategoryIds.GetIdValue(fi.Category.Id);
                        // Only lighting devices and electrical devices are collected; luminaires
                        // and equipment on the same system are ignored.
                        if (categoryId == (long)BuiltInCategory.OST_LightingDevices || categoryId == (long)BuiltInCategory.OST_ElectricalFixtures)
                        {
                            switchIds.Add(fi.Id);
                            // Logged on every link, so a device reached through several connectors
                            // appears more than once in the log but only once in the set.
                            sb.AppendLine($"  Primário: [{fi.Id}] \"{fi.Symbol?.Family?.Name}\"");
                        }
                    }
                }
            }

            sb.AppendLine($"\nTotal primários: {switchIds.Count}");
            debugLog = sb.ToString();
            return switchIds;
        }

        /// <summary>Retorna true se o elemento é um módulo de carga: dispositivo elétrico, dispositivo de iluminação, luminária ou equipamento elétrico.</summary>
        private static bool IsLoadModule(Element elem)
        {
            // Owners that are not FamilyInstances, such as curves or systems, are never loads.
            if (!(elem is FamilyInstance fi)) return false;
            long cat = fi.Category == null ? 0L : CategoryIds.GetIdValue(fi.Category.Id);
            return cat == (long)BuiltInCategory.OST_ElectricalFixtures // Dispositivos elétricos
                || cat == (long)BuiltInCategory.OST_LightingDevices // Dispositivos de iluminação
                || cat == (long)BuiltInCategory.OST_LightingFixtures // Luminárias
                || cat == (long)BuiltInCategory.OST_ElectricalEquipment; // Equipamentos elétricos
        }

        /// <summary>Retorna true se o elemento é uma conexão de eletroduto (OST_ConduitFitting).</summary>
        private static bool IsConduitFitting(Element elem)
        {
            if (!(elem is FamilyInstance fi)) return false;
            var cat = fi.Category;
            if (cat == null) return false;
            // Compares the category id with the conduit-fitting id.
            return CategoryIds.GetIdValue(cat.Id) == (long)BuiltInCategory.OST_ConduitFitting;
        }

        /// <summary>
        /// Retorna true se o elemento é uma conexão de eletrocalha (OST_CableTrayFitting).
        /// </summary>
        private static bool IsCableTrayFitting(Element elem)
        {
            if (!(elem is FamilyInstance)) return false;
            long? categoryId;
            if (elem.Category == null)
            {
                categoryId = null;
            }
            else
            {
                categoryId = CategoryIds.GetIdValue(elem.Category.Id);
            }
            // A null category becomes 0 through GetValueOrDefault and fails the comparison.
            return categoryId.GetValueOrDefault() == (long)BuiltInCategory.OST_CableTrayFitting;
        }

        /// <summary>
        /// Retorna true se a conexão deve ser atravessada na busca: conexão de eletroduto,
        /// ou conexão de eletrocalha que não é saída para eletroduto.
        /// </summary>
        private static bool IsPassThroughFitting(Element elem)
        {
            // Conduit fittings are always crossed. Cable-tray fittings are crossed unless they are
            // conduit outlets, which the searches treat as endpoints.
            if (IsConduitFitting(elem)) return true;
            return IsCableTrayFitting(elem) && !IsCableTrayConduitOutlet(elem);
        }

        /// <summary>
        /// Verifica se uma conexão de eletrocalha é uma saída para eletroduto: possui conector
        /// de eletrocalha/eletroduto ligado a um eletroduto, ou pertence à família de saída.
        /// </summary>
        private static bool IsCableTrayConduitOutlet(Element elem)
        {
            if (!(elem is FamilyInstance fi)) return false;
            // Only cable-tray fittings qualify; every other element returns false at once.
            if (fi.Category == null || CategoryIds.GetIdValue(fi.Category.Id) != (long)BuiltInCategory.OST_CableTrayFitting) return false;
            ConnectorManager cm = fi.MEPModel?.ConnectorManager;
            if (cm != null)
            {
                foreach (Connector c in cm.Connectors)
                {
                    // A cable-tray/conduit-domain connector that is connected and links to a
                    // Conduit owner marks the fitting as an outlet.
                    if (c.Domain == Domain.DomainCableTrayConduit && c.IsConnected)
                    {
                        foreach (Connector cc in c.AllRefs)
                        {
                            if (cc.Owner is Autodesk.Revit.DB.Electrical.Conduit) return true;
                        }
                    }
                }
            }
            // Fallback for outlets with no connected conduit: an exact family-name match, ignoring
            // case.
            string familyName = fi.Symbol?.Family?.Name;
            return string.Equals(familyName, "Eletrocalha_Emenda Interna Saida Eletrocalha_Eletroduto", StringComparison.OrdinalIgnoreCase);
        }

        // Classe auxiliar usada na classificação dos módulos de um circuito
        private sealed class CircuitModule
        {
            /// <summary>
            /// Holds one circuit member while ratings are adjusted. Rating is the only mutable
            /// field, and it is changed through SetRating during ClassifyDerivedSwitches.
            /// </summary>
            private readonly FamilyInstance device;
            private readonly ModeKind role;
            private readonly XYZ position;
            private readonly string switchId;
            private RouteKind rating;
            private readonly bool isSensor;
            private readonly bool isPushButton;
            private readonly bool isDerived;

            /// <summary>Retorna o FamilyInstance associado.</summary>
            public FamilyInstance GetDevice() => device;

            /// <summary>Retorna o tipo de equipamento determinado na coleta.</summary>
            public ModeKind GetRole() => role;

            /// <summary>Retorna a coordenada XYZ do equipamento na planta.</summary>
            public XYZ GetPosition() => position;

            /// <summary>Retorna o identificador de comando associado ao equipamento.</summary>
            public string GetSwitchId() => switchId;

            /// <summary>Retorna a classificação atual.</summary>
            public RouteKind GetRating() => rating;

            /// <summary>Define a classificação.</summary>
            public void SetRating(RouteKind value) => rating = value;

            public bool IsSensor() => isSensor;

            public bool IsPushButton() => isPushButton;

            public bool IsDerived() => isDerived;

            /// <summary>
            /// True when either of the last two constructor flags is set; ClassifyDerivedSwitches
            /// leaves such modules out of its groups.
            /// </summary>
            public bool HasSwitchFlag() => this.IsPushButton() || this.IsDerived();

            public CircuitModule(FamilyInstance device, ModeKind role, XYZ position, string switchId, RouteKind rating, bool sensor, bool pushButton = false, bool derived = false)
            {
                this.device = device;
                this.role = role;
                this.position = position;
                this.switchId = switchId;
                // The initial rating goes through SetRating, the same path as later changes.
                this.SetRating(rating);
                isSensor = sensor;
                isPushButton = pushButton;
                isDerived = derived;
            }
        }
    }
}
