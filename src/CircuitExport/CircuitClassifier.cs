/*
 * Splits a list of electrical circuits into four sets and counts them by LevelKind. Classify sends
 * circuits named "Reserva" to the reserved set, circuits listed in a caller group to that group,
 * the remaining selected ones to the secondary set and the rest to the primary set. It builds one
 * CircuitNode per placement through CreateNode. CreateNode takes the LevelKind from an integer
 * parameter or, when that is 0, from how many of three numeric parameters are positive, and a
 * level index from the first positive one. The result is a CircuitSummary with these lists and
 * per-LevelKind counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace CircuitExport
{
    /// <summary>
    /// One placement of a circuit; groupIndex stays -1 outside groups, and a circuit listed in two
    /// groups gets one node in each.
    /// </summary>
    public class CircuitNode
    {
        public ElectricalSystem GetCircuit() { return circuit; }
        public void SetCircuit(ElectricalSystem value) { circuit = value; }
        public LevelKind GetRank() { return rank; }
        public void SetRank(LevelKind value) { rank = value; }
        public int GetLevel() { return level; }
        public void SetLevel(int value) { level = value; }
        public bool GetIsAlternate() { return isAlternate; }
        public void SetIsAlternate(bool value) { isAlternate = value; }
        public bool GetIsSecondary() { return isSecondary; }
        public void SetIsSecondary(bool value) { isSecondary = value; }
        public int GetGroupIndex() { return groupIndex; }
        public void SetGroupIndex(int value) { groupIndex = value; }

        private ElectricalSystem circuit;
        private LevelKind rank;
        private int level;
        private bool isAlternate;
        private bool isSecondary;
        private int groupIndex = -1;
    }

    /// <summary>
    /// Index is the position in the caller's group list, so indices can skip values when an empty
    /// group is dropped.
    /// </summary>
    public class CircuitGroup
    {
        public int GetIndex() { return index; }
        public void SetIndex(int value) { index = value; }
        public List<CircuitNode> GetMembers() { return members; }
        public void SetMembers(List<CircuitNode> value) { members = value; }
        public LevelKind GetRank() { return rank; }
        public void SetRank(LevelKind value) { rank = value; }

        private int index;
        private List<CircuitNode> members = new List<CircuitNode>();
        private LevelKind rank;
    }

    /// <summary>
    /// Total counters count every node in all four lists; Secondary counters count secondary nodes
    /// plus one per group.
    /// </summary>
    public class CircuitSummary
    {
        public List<CircuitNode> GetPrimary() { return primary; }
        public void SetPrimary(List<CircuitNode> value) { primary = value; }
        public List<CircuitNode> GetSecondary() { return secondary; }
        public void SetSecondary(List<CircuitNode> value) { secondary = value; }
        public List<CircuitGroup> GetGroups() { return groups; }
        public void SetGroups(List<CircuitGroup> value) { groups = value; }
        public List<CircuitNode> GetReserved() { return reserved; }
        public void SetReserved(List<CircuitNode> value) { reserved = value; }
        public int GetTotalRankOne() { return totalRankOne; }
        public void SetTotalRankOne(int value) { totalRankOne = value; }
        public int GetTotalRankTwo() { return totalRankTwo; }
        public void SetTotalRankTwo(int value) { totalRankTwo = value; }
        public int GetTotalRankThree() { return totalRankThree; }
        public void SetTotalRankThree(int value) { totalRankThree = value; }
        public int GetSecondaryRankOne() { return secondaryRankOne; }
        public void SetSecondaryRankOne(int value) { secondaryRankOne = value; }
        public int GetSecondaryRankTwo() { return secondaryRankTwo; }
        public void SetSecondaryRankTwo(int value) { secondaryRankTwo = value; }
        public int GetSecondaryRankThree() { return secondaryRankThree; }
        public void SetSecondaryRankThree(int value) { secondaryRankThree = value; }

        private List<CircuitNode> primary = new List<CircuitNode>();
        private List<CircuitNode> secondary = new List<CircuitNode>();
        private List<CircuitGroup> groups = new List<CircuitGroup>();
        private List<CircuitNode> reserved = new List<CircuitNode>();
        private int totalRankOne;
        private int totalRankTwo;
        private int totalRankThree;
        private int secondaryRankOne;
        private int secondaryRankTwo;
        private int secondaryRankThree;
    }

    public static class CircuitClassifier
    {
        public static CircuitSummary Classify(List<ElectricalSystem> systems, HashSet<ElementId> selectedIds, List<List<ElementId>> groups)
        {
            // A null selection or null groups count as empty; ToDictionary below throws if two
            // systems share an Id.
            selectedIds = selectedIds ?? new HashSet<ElementId>();
            groups = groups ?? new List<List<ElementId>>();
            Dictionary<ElementId, ElectricalSystem> systemById = systems.ToDictionary(s => s.Id, s => s);
            HashSet<ElementId> clipIds = new HashSet<ElementId>(systems.Where(s => IsReserved(s)).Select(s => s.Id));
            // Reserved circuits are kept out of grouping even when a group lists them, and a
            // grouped id wins over the selection, so each circuit falls into exactly one of the
            // three lists below.
            HashSet<ElementId> gridIds = new HashSet<ElementId>(groups.SelectMany(g => g).Where(id => !clipIds.Contains(id)));

            CircuitSummary summary = new CircuitSummary();

            List<ElectricalSystem> primary = systems.Where(s => !clipIds.Contains(s.Id) && !selectedIds.Contains(s.Id) && !gridIds.Contains(s.Id)).ToList();
            List<ElectricalSystem> secondary = systems.Where(s => !clipIds.Contains(s.Id) && selectedIds.Contains(s.Id) && !gridIds.Contains(s.Id)).ToList();
            List<ElectricalSystem> reserved = systems.Where(s => clipIds.Contains(s.Id)).ToList();

            // One counter runs across primary, secondary, groups and reserved in that order. Three
            // primary circuits get 0, 1 and 2, and the first secondary gets 3.
            int order = 0;
            foreach (ElectricalSystem s in primary)
                summary.GetPrimary().Add(CreateNode(s, order++, false, -1));
            foreach (ElectricalSystem s in secondary)
                summary.GetSecondary().Add(CreateNode(s, order++, true, -1));

            for (int gi = 0; gi < groups.Count; gi++)
            {
                CircuitGroup gm = new CircuitGroup();
                gm.SetIndex(gi);
                foreach (ElementId phId in groups[gi])
                {
                    // Ids missing from the given systems are skipped without error.
                    if (!clipIds.Contains(phId) && systemById.TryGetValue(phId, out ElectricalSystem s))
                        gm.GetMembers().Add(CreateNode(s, order++, false, gi));
                }
                if (gm.GetMembers().Count > 0)
                {
                    // The group's LevelKind is the member maximum by enum value; groups with no
                    // valid member are dropped.
                    gm.SetRank(gm.GetMembers().Max(x => x.GetRank()));
                    summary.GetGroups().Add(gm);
                }
            }

            foreach (ElectricalSystem s in reserved)
                summary.GetReserved().Add(CreateNode(s, order++, false, -1));

            // A circuit listed in several groups is counted once per appearance.
            foreach (CircuitNode sp in summary.GetPrimary().Concat(summary.GetSecondary()).Concat(summary.GetGroups().SelectMany(m => m.GetMembers())).Concat(summary.GetReserved()))
            {
                switch (sp.GetRank())
                {
                    case LevelKind.Primary: summary.SetTotalRankOne(summary.GetTotalRankOne() + 1); break;
                    case LevelKind.Alternate: summary.SetTotalRankTwo(summary.GetTotalRankTwo() + 1); break;
                    case LevelKind.Secondary: summary.SetTotalRankThree(summary.GetTotalRankThree() + 1); break;
                }
            }
            foreach (CircuitNode sp in summary.GetSecondary())
            {
                switch (sp.GetRank())
                {
                    case LevelKind.Primary: summary.SetSecondaryRankOne(summary.GetSecondaryRankOne() + 1); break;
                    case LevelKind.Alternate: summary.SetSecondaryRankTwo(summary.GetSecondaryRankTwo() + 1); break;
                    case LevelKind.Secondary: summary.SetSecondaryRankThree(summary.GetSecondaryRankThree() + 1); break;
                }
            }
            // Each group adds one to the secondary counters by its own LevelKind, whatever its
            // member count.
            foreach (CircuitGroup m in summary.GetGroups())
            {
                switch (m.GetRank())
                {
                    case LevelKind.Primary: summary.SetSecondaryRankOne(summary.GetSecondaryRankOne() + 1); break;
                    case LevelKind.Alternate: summary.SetSecondaryRankTwo(summary.GetSecondaryRankTwo() + 1); break;
                    case LevelKind.Secondary: summary.SetSecondaryRankThree(summary.GetSecondaryRankThree() + 1); break;
                }
            }
            return summary;
        }

        private static CircuitNode CreateNode(ElectricalSystem system, int order, bool isSecondary, int groupIndex)
        {
            // An integer of 1, 2, or 3 and above picks the LevelKind directly. A value of 0, which
            // a missing or valueless parameter also gives, falls back to counting positive
            // doubles; negatives fall back too.
            int include = GetIntParameter(system, (BuiltInParameter)(-1140100L));
            bool l = GetDoubleParameter(system, (BuiltInParameter)(-1140053L)) > 0.0;
            bool r = GetDoubleParameter(system, (BuiltInParameter)(-1140054L)) > 0.0;
            bool c = GetDoubleParameter(system, (BuiltInParameter)(-1140055L)) > 0.0;
            LevelKind axis;
            if (include >= 3) axis = LevelKind.Secondary;
            else if (include == 2) axis = LevelKind.Alternate;
            else if (include == 1) axis = LevelKind.Primary;
            else
            {
                // Example: integer 0 with the first and third doubles positive gives weight 2, so
                // Alternate.
                int weight = (l ? 1 : 0) + (r ? 1 : 0) + (c ? 1 : 0);
                if (weight >= 3) axis = LevelKind.Secondary;
                else if (weight == 2) axis = LevelKind.Alternate;
                else axis = LevelKind.Primary;
            }
            // The level is the position 0, 1 or 2 of the first positive double, or 0 when none is
            // positive. With only the third double positive, the node is Primary at level 2.
            int include2;
            if (l) include2 = 0;
            else if (r) include2 = 1;
            else if (c) include2 = 2;
            else include2 = 0;
            // Clamped to what the LevelKind allows: with the second and third positive, the node
            // is Alternate at 1; with all three, Secondary at 0.
            include2 = NormalizeLevel(include2, axis);
            CircuitNode node = new CircuitNode();
            node.SetCircuit(system);
            node.SetRank(axis);
            node.SetLevel(include2);
            // True for even positions of the shared counter, independent of the LevelKind.
            node.SetIsAlternate(order % 2 == 0);
            node.SetIsSecondary(isSecondary);
            node.SetGroupIndex(groupIndex);
            return node;
        }

        private static int GetIntParameter(Element element, BuiltInParameter parameter)
        {
            Parameter p = element.get_Parameter(parameter);
            // A missing or valueless parameter reads as 0, which makes CreateNode use the weight
            // fallback.
            return p == null || !p.HasValue ? 0 : p.AsInteger();
        }

        /// <summary>Limita o nível a 0..2; Secondary fica em 0 e Alternate no máximo em 1.</summary>
        public static int NormalizeLevel(int level, LevelKind rank)
        {
            // Example: level 5 for Primary clamps to 2, level 2 for Alternate returns 1, and -1
            // becomes 0.
            if (level < 0) level = 0;
            if (level > 2) level = 2;
            if (rank == LevelKind.Secondary) return 0;
            if (rank == LevelKind.Alternate && level > 1) return 1;
            return level;
        }

        private static double GetDoubleParameter(Element element, BuiltInParameter parameter)
        {
            Parameter p = element.get_Parameter(parameter);
            // A missing or valueless parameter reads as 0.0, so it never counts as positive.
            return p == null || !p.HasValue ? 0.0 : p.AsDouble();
        }

        /// <summary>Circuito "Reserva" pelo parâmetro de nome ou, na falta dele, por Element.Name.</summary>
        public static bool IsReserved(ElectricalSystem system)
        {
            if (system == null) return false;
            // Falls back to Name when the parameter is missing or holds no string; an empty string
            // does not fall back and never matches.
            string name = ((Element)system).get_Parameter((BuiltInParameter)(-1140089L))?.AsString() ?? ((Element)system).Name;
            name = name ?? "";
            // Surrounding spaces and letter case are ignored, so " reserva " matches.
            return (name.Trim()).Equals("Reserva", StringComparison.OrdinalIgnoreCase);
        }
    }
}
