using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace CircuitExport;

public static class WiringTagger
{
    public const string PowerDeviceFamily = "Fiação - Dispositivos Elétricos_NB_Tools_";

    public const string LightingDeviceFamily = "Fiação - Dispositivos de Iluminação_NB_Tools_";

    private const double DefaultTagWidth = 1.2;

    private const double DefaultTagHeight = 0.5;

    private const double TagSpacingFactor = -0.35;

    private const double HorizontalGapFactor = 0.15;

    private const double VerticalGapFactor = 0.04;

    private const int MaxSearchRings = 10;

    private const double LeaderElbowFactor = 0.1;

    private const double SectionTolerance = 0.01;

    private static readonly string[] LegacyFamilyNames = new string[]
    {
        "Fiação - Dispositivos Elétricos_NB_Tools",
        "Fiação - Dispositivos de Iluminação_NB_Tools"
    };

    private static readonly string[] SectionParameterNames = new string[]
    {
        "Seção do Condutor Adotado",
        "Seção do Condutor Adotado (mm²)",
        "Secao do Condutor Adotado",
        "Seção do Condutor",
        "Secao do Condutor",
        "Seção do Condutor (Pré-dimensionado)",
        "Bitola do Condutor",
        "Bitola",
        "Tomada_Central_Seção do Condutor Adotado"
    };

    private static ElementId cachedViewId;
    private static HashSet<ElementId> cachedViewDevices;

    public static List<string> Warnings { get; private set; } = new List<string>();

    public static int CreatedTagCount { get; private set; }

    public static void Reset()
    {
        Warnings = new List<string>();
        CreatedTagCount = 0;
        cachedViewId = null;
        cachedViewDevices = null;
    }

    // Null = sem filtro (fallback). Mapeado 1x por view (cache).
    private static HashSet<ElementId> GetViewDeviceIds(Document doc, View view)
    {
        if (view == null)
        {
            return null;
        }

        if (cachedViewDevices != null && cachedViewId == view.Id)
        {
            return cachedViewDevices;
        }

        List<BuiltInCategory> categories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_CommunicationDevices,
            BuiltInCategory.OST_DataDevices
        };
        try
        {
            cachedViewDevices = new HashSet<ElementId>(new FilteredElementCollector(doc, view.Id).WherePasses(new ElementMulticategoryFilter(categories)).WhereElementIsNotElementType()
                .ToElementIds());
        }
        catch
        {
            cachedViewDevices = null;
        }

        cachedViewId = view.Id;
        return cachedViewDevices;
    }

    // Sem set (fallback) = sempre passa.
    private static bool IsInView(SymbolPlacement placement, HashSet<ElementId> viewDevices)
    {
        if (viewDevices == null)
        {
            return true;
        }

        Element host = placement.HostInstance();
        if (host != null && viewDevices.Contains(host.Id))
        {
            return true;
        }

        Element symbol = placement.SymbolInstance();
        return symbol != null && viewDevices.Contains(symbol.Id);
    }

    private static bool IsInView(Element element, HashSet<ElementId> viewDevices)
    {
        if (viewDevices == null || element == null)
        {
            return true;
        }

        if (viewDevices.Contains(element.Id))
        {
            return true;
        }

        Element parent = (element as FamilyInstance)?.SuperComponent;
        return parent != null && viewDevices.Contains(parent.Id);
    }

    private static void AddWarning(string message)
    {
        if (!Warnings.Contains(message))
        {
            Warnings.Add(message);
        }
    }

    public static bool HasWiringFamilies(Document doc)
    {
        return GetFamilyTypes(doc, PowerDeviceFamily).Count > 0 || GetFamilyTypes(doc, LightingDeviceFamily).Count > 0;
    }

    public static int DeleteWiringTags(Document doc, View view)
    {
        List<ElementId> ids = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(IndependentTag))
            .Cast<IndependentTag>()
            .Where(tag => IsWiringTag(doc, tag))
            .Select(tag => tag.Id)
            .ToList();
        if (ids.Count == 0)
        {
            return 0;
        }

        doc.Delete(ids);
        return ids.Count;
    }

    private static bool IsWiringTag(Document doc, IndependentTag tag)
    {
        string familyName = (doc.GetElement(tag.GetTypeId()) as FamilySymbol)?.Family?.Name;
        if (familyName == null)
        {
            return false;
        }

        return string.Equals(familyName, PowerDeviceFamily, StringComparison.OrdinalIgnoreCase)
            || string.Equals(familyName, LightingDeviceFamily, StringComparison.OrdinalIgnoreCase)
            || LegacyFamilyNames.Any(name => string.Equals(familyName, name, StringComparison.OrdinalIgnoreCase));
    }

    public static int PlaceWiringTags(Document doc, View view, ViewFrame plane, XYZ blockPoint, List<CircuitSpec> circuits, GridPlacer placer, bool forceSectionWrite, StringBuilder log)
    {
        if (circuits == null || circuits.Count == 0)
        {
            return 0;
        }

        circuits = MergeGroupedCircuits(circuits);
        List<IndependentTag> tags = new List<IndependentTag>();
        List<Reference> references = new List<Reference>();
        XYZ initialHead = plane.Snap(blockPoint);
        int created = 0;
        foreach (CircuitSpec circuit in circuits)
        {
            bool lighting = !(circuit.Grounds > 0 && circuit.Returns == 0)
                && (circuit.Returns > 0 || circuit.IsGrouped || HasPrimaryOrSecondaryMember(circuit.Anchor));
            HashSet<ElementId> viewDevices = GetViewDeviceIds(doc, view);
            Element anchor = FindAnchor(circuit.Anchor, lighting, blockPoint, viewDevices);
            if (anchor == null && circuit.Anchor != null)
            {
                anchor = FindAnchor(circuit.Anchor, !lighting, blockPoint, viewDevices);
                if (anchor != null)
                {
                    lighting = !lighting;
                }
            }

            if (anchor == null)
            {
                AddWarning("Circuito " + (circuit.CircuitName ?? "(?)") + ": nenhum dispositivo do circuito para ancorar a tag de fiação — trecho não documentado.");
                continue;
            }

            string note;
            FamilySymbol symbol = ChooseTagType(doc, circuit, lighting, out note);
            if (note != null)
            {
                AddWarning("Circuito " + (circuit.CircuitName ?? "(?)") + ": " + note);
            }

            if (symbol == null)
            {
                if (note == null)
                {
                    AddWarning("Família \"" + (lighting ? LightingDeviceFamily : PowerDeviceFamily) + "\" não está no projeto — tags de fiação 3D não foram criadas.");
                }

                continue;
            }

            if (!symbol.IsActive)
            {
                symbol.Activate();
            }

            if (!IsInView(anchor, viewDevices))
            {
                CreatedTagCount++;
            }

            WriteConductorSection(anchor, circuit.Anchor?.Distance() ?? 0d, forceSectionWrite, circuit.CircuitName);
            Reference reference = new Reference(anchor);
            IndependentTag tag;
            try
            {
                tag = IndependentTag.Create(doc, symbol.Id, view.Id, reference, false, TagOrientation.Horizontal, initialHead);
            }
            catch (Exception ex)
            {
                AddWarning("Circuito " + (circuit.CircuitName ?? "(?)") + ": IndependentTag.Create recusada — " + ex.GetType().Name + ": " + ex.Message);
                continue;
            }

            tags.Add(tag);
            references.Add(reference);
            created++;
            if (log != null)
            {
                log.AppendLine($"  Tag 3D: {symbol.Name} ({(lighting ? "iluminação" : "tomadas")}) circ={circuit.CircuitName} âncora={CategoryIds.GetIdValue(anchor.Id)}");
            }
        }

        if (tags.Count == 0)
        {
            return 0;
        }

        doc.Regenerate();
        for (int i = 0; i < tags.Count; i++)
        {
            references[i] = GetTaggedReference(tags[i]) ?? references[i];
        }

        double[] widths = new double[tags.Count];
        double[] heights = new double[tags.Count];
        double[] offsetsU = new double[tags.Count];
        double[] offsetsV = new double[tags.Count];
        double maxHeight = 0d;
        for (int i = 0; i < tags.Count; i++)
        {
            GetTagExtents(tags[i], view, plane, out widths[i], out heights[i], out offsetsU[i], out offsetsV[i]);
            if (heights[i] > maxHeight)
            {
                maxHeight = heights[i];
            }
        }

        double spacing = maxHeight * TagSpacingFactor;
        double totalWidth = widths.Sum() + spacing * (tags.Count - 1);
        UV slot = FindTagSlot(plane, blockPoint, placer, totalWidth, maxHeight);
        double u = slot.U - totalWidth * 0.5;
        XYZ[] heads = new XYZ[tags.Count];
        for (int i = 0; i < tags.Count; i++)
        {
            double headU = u - offsetsU[i];
            double headV = slot.V - offsetsV[i] - heights[i] * 0.5;
            heads[i] = plane.PointAt(headU, headV);
            try
            {
                tags[i].TagHeadPosition = heads[i];
            }
            catch (Exception ex)
            {
                AddWarning("TagHeadPosition: " + ex.GetType().Name + ": " + ex.Message);
            }

            u += widths[i] + spacing;
        }

        bool leftward = plane.ToUV(blockPoint).U <= slot.U;
        int leaderIndex = leftward ? 0 : tags.Count - 1;
        AttachLeader(tags[leaderIndex], references[leaderIndex], plane, blockPoint, heads[leaderIndex], slot, leftward, totalWidth, maxHeight);
        return created;
    }

    private static void WriteConductorSection(Element element, double section, bool forceWrite, string circuitName)
    {
        if (element == null || section <= 0d)
        {
            return;
        }

        bool clear = !forceWrite && Math.Abs(section - 2.5) < SectionTolerance;
        CultureInfo culture = CultureInfo.GetCultureInfo("pt-BR");
        string text = clear ? string.Empty : "#" + section.ToString("0.##", culture);
        foreach (string parameterName in SectionParameterNames)
        {
            Parameter parameter = element.LookupParameter(parameterName);
            if (parameter == null || parameter.IsReadOnly)
            {
                continue;
            }

            try
            {
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        parameter.Set(text);
                        return;
                    case StorageType.Double:
                        parameter.Set(clear ? 0d : section);
                        return;
                    case StorageType.Integer:
                        parameter.Set(clear ? 0 : (int)Math.Round(section));
                        return;
                    default:
                        continue;
                }
            }
            catch (Exception ex)
            {
                AddWarning($"Circuito {circuitName ?? "(?)"}: não foi possível gravar \"{parameterName}\" " + $"em {CategoryIds.GetIdValue(element.Id)} — {ex.GetType().Name}: {ex.Message}");
                break;
            }
        }
    }

    private static void AttachLeader(IndependentTag tag, Reference reference, ViewFrame plane, XYZ leaderEnd, XYZ head, UV slot, bool leftward, double totalWidth, double height)
    {
        if (tag == null || reference == null)
        {
            return;
        }

        TryApply("TagHeadPosition", () => tag.TagHeadPosition = head);
        TryApply("HasLeader", () =>
        {
            if (!tag.HasLeader)
            {
                tag.HasLeader = true;
            }
        });
        TryApply("LeaderEndCondition", () => tag.LeaderEndCondition = LeaderEndCondition.Free);
        double direction = leftward ? -1d : 1d;
        double elbowU = slot.U + direction * (totalWidth * 0.5 + height * LeaderElbowFactor);
        XYZ elbow = plane.PointAt(elbowU, slot.V);
        TryApply("SetLeaderEnd", () => tag.SetLeaderEnd(reference, leaderEnd));
        TryApply("SetLeaderElbow", () => tag.SetLeaderElbow(reference, elbow));
    }

    private static void TryApply(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            AddWarning(step + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static UV FindTagSlot(ViewFrame plane, XYZ blockPoint, GridPlacer placer, double width, double height)
    {
        UV origin = plane.ToUV(blockPoint);
        double offsetU = width * 0.5 + height * HorizontalGapFactor;
        double offsetV = height * 0.5 + height * VerticalGapFactor;
        UV preferred = new UV(origin.U + offsetU, origin.V + offsetV);
        if (placer == null)
        {
            return preferred;
        }

        return placer.FindSlot(preferred, width, height, CandidateSlots(origin, offsetU, offsetV, height));
    }

    private static IEnumerable<UV> CandidateSlots(UV origin, double offsetU, double offsetV, double step)
    {
        (int, int)[] directions = new (int, int)[] { (1, 1), (-1, 1), (1, -1), (-1, -1) };
        if (step < 1e-06)
        {
            step = offsetV;
        }

        for (int ring = 0; ring < MaxSearchRings; ring++)
        {
            foreach ((int du, int dv) in directions)
            {
                yield return new UV(origin.U + du * offsetU, origin.V + dv * (offsetV + ring * step));
            }
        }
    }

    private static void GetTagExtents(IndependentTag tag, View view, ViewFrame plane, out double width, out double height, out double offsetU, out double offsetV)
    {
        width = DefaultTagWidth;
        height = DefaultTagHeight;
        offsetU = -0.6;
        offsetV = -0.25;
        try
        {
            BoundingBoxXYZ box = tag.get_BoundingBox(view);
            XYZ head = tag.TagHeadPosition;
            if (box == null || head == null)
            {
                return;
            }

            double boxWidth, boxHeight, boxOffsetU, boxOffsetV;
            plane.GetBoxExtents(box, head, out boxWidth, out boxHeight, out boxOffsetU, out boxOffsetV);
            if (boxWidth < 1e-06 || boxHeight < 1e-06)
            {
                return;
            }

            width = boxWidth;
            height = boxHeight;
            offsetU = boxOffsetU;
            offsetV = boxOffsetV;
        }
        catch
        {
        }
    }

    private static Reference GetTaggedReference(IndependentTag tag)
    {
        try
        {
            IList<Reference> references = tag.GetTaggedReferences();
            if (references != null)
            {
                foreach (Reference reference in references)
                {
                    return reference;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static List<CircuitSpec> MergeGroupedCircuits(List<CircuitSpec> circuits)
    {
        if (circuits.Count < 2)
        {
            return circuits;
        }

        List<object> order = new List<object>();
        Dictionary<object, List<CircuitSpec>> buckets = new Dictionary<object, List<CircuitSpec>>();
        foreach (CircuitSpec circuit in circuits)
        {
            object key = (object)circuit.Anchor ?? circuit.CircuitName ?? new object();
            List<CircuitSpec> bucket;
            if (!buckets.TryGetValue(key, out bucket))
            {
                bucket = new List<CircuitSpec>();
                buckets[key] = bucket;
                order.Add(key);
            }

            bucket.Add(circuit);
        }

        List<CircuitSpec> result = new List<CircuitSpec>();
        foreach (object key in order)
        {
            List<CircuitSpec> bucket = buckets[key];
            List<CircuitSpec> ungrouped = bucket.Where(c => !c.IsGrouped).ToList();
            List<CircuitSpec> grouped = bucket.Where(c => c.IsGrouped).ToList();
            if (grouped.Count == 0)
            {
                result.AddRange(ungrouped);
                continue;
            }

            CircuitSpec merged = new CircuitSpec
            {
                Returns = grouped.Sum(c => c.Returns),
                IsGrouped = true,
                CircuitName = grouped[0].CircuitName,
                Anchor = grouped[0].Anchor
            };
            foreach (CircuitSpec circuit in ungrouped)
            {
                if (circuit.Grounds > 0)
                {
                    result.Add(circuit);
                }
                else
                {
                    merged.Phases = Math.Max(merged.Phases, circuit.Phases);
                    merged.Neutrals = Math.Max(merged.Neutrals, circuit.Neutrals);
                    merged.CircuitName = circuit.CircuitName;
                    merged.IsGrouped = false;
                    merged.Anchor = merged.Anchor ?? circuit.Anchor;
                }
            }

            result.Add(merged);
        }

        return result;
    }

    private static bool HasPrimaryOrSecondaryMember(WiringGroup group)
    {
        if (group?.Members() == null)
        {
            return false;
        }

        return group.Members().Any(m => m.Circuit() == ModeKind.Alternate || m.Circuit() == ModeKind.Secondary);
    }

    private static Element FindAnchor(WiringGroup group, bool lighting, XYZ referencePoint, HashSet<ElementId> viewDevices = null)
    {
        if (group?.Members() == null)
        {
            return null;
        }

        List<SymbolPlacement> candidates = lighting
            ? group.Members().Where(m => m.Circuit() == ModeKind.Alternate).ToList()
            : group.Members().Where(m => m.Circuit() == ModeKind.Primary).ToList();
        if (!lighting && candidates.Count == 0)
        {
            candidates = group.Members().Where(m => m.Circuit() == ModeKind.Tertiary).ToList();
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        SymbolPlacement best = candidates
            .OrderBy(m => IsInView(m, viewDevices) ? 0 : 1)
            .ThenBy(m => referencePoint != null && m.Position() != null ? m.Position().DistanceTo(referencePoint) : 0d)
            .ThenBy(m =>
            {
                FamilyInstance instance = m.HostInstance() ?? m.SymbolInstance();
                return instance == null ? 0L : CategoryIds.GetIdValue(instance.Id);
            })
            .First();
        return best.HostInstance() ?? best.SymbolInstance();
    }

    private static FamilySymbol ChooseTagType(Document doc, CircuitSpec circuit, bool lighting, out string note)
    {
        note = null;
        string familyName = lighting ? LightingDeviceFamily : PowerDeviceFamily;
        List<FamilySymbol> types = GetFamilyTypes(doc, familyName);
        if (types.Count == 0)
        {
            return null;
        }

        bool hasGround = FamilyHasConductor(types, 'T');
        bool hasReturn = FamilyHasConductor(types, 'R');
        int phases = circuit.Phases;
        int neutrals = circuit.Neutrals;
        int grounds = hasGround ? circuit.Grounds : 0;
        int returns = hasReturn ? circuit.Returns : 0;
        List<string> missing = new List<string>();
        if (!hasGround && circuit.Grounds > 0)
        {
            missing.Add("terra");
        }

        if (!hasReturn && circuit.Returns > 0)
        {
            missing.Add("retorno");
        }

        if (lighting && hasReturn && phases > 0 && neutrals == 0 && returns == 0)
        {
            returns = 1;
        }

        string expected = FormatComposition(phases, neutrals, grounds, returns);
        FamilySymbol closest = null;
        int bestScore = int.MaxValue;
        foreach (FamilySymbol type in types)
        {
            int typePhases, typeNeutrals, typeGrounds, typeReturns;
            if (!TryParseComposition(type.Name, out typePhases, out typeNeutrals, out typeGrounds, out typeReturns))
            {
                continue;
            }

            if (typePhases == phases && typeNeutrals == neutrals && typeGrounds == grounds && typeReturns == returns)
            {
                if (missing.Count > 0)
                {
                    note = $"composição {FormatComposition(circuit.Phases, circuit.Neutrals, circuit.Grounds, circuit.Returns)} " + $"documentada como \"{type.Name}\" ({string.Join(" e ", missing)} não existe nesta família).";
                }

                return type;
            }

            int score = Math.Abs(typePhases - phases) + Math.Abs(typeNeutrals - neutrals) + Math.Abs(typeGrounds - grounds) + Math.Abs(typeReturns - returns);
            if (score < bestScore)
            {
                bestScore = score;
                closest = type;
            }
        }

        if (closest == null)
        {
            note = string.Concat($"nenhum tipo de \"{familyName}\" tem nome legível como composição de fiação " + $"(esperado algo como \"{expected}\") — tag não criada. ", "Tipos encontrados: ", string.Join(", ", types.Select(t => "\"" + t.Name + "\"")));
            return null;
        }

        note = $"não há tipo \"{expected}\" em \"{familyName}\" — usado o mais próximo, \"{closest.Name}\".";
        return closest;
    }

    private static bool FamilyHasConductor(List<FamilySymbol> types, char conductor)
    {
        foreach (FamilySymbol type in types)
        {
            int phases, neutrals, grounds, returns;
            if (TryParseComposition(type.Name, out phases, out neutrals, out grounds, out returns))
            {
                if (conductor == 'T' ? grounds > 0 : returns > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string FormatComposition(int phases, int neutrals, int grounds, int returns)
    {
        List<string> parts = new List<string>();
        if (phases > 0)
        {
            parts.Add((phases > 1 ? phases.ToString() : "") + "F");
        }

        if (neutrals > 0)
        {
            parts.Add((neutrals > 1 ? neutrals.ToString() : "") + "N");
        }

        if (grounds > 0)
        {
            parts.Add((grounds > 1 ? grounds.ToString() : "") + "T");
        }

        if (returns > 0)
        {
            parts.Add((returns > 1 ? returns.ToString() : "") + "R");
        }

        if (parts.Count != 0)
        {
            return string.Join("+", parts);
        }

        return "(vazio)";
    }

    private static string StripListPrefix(string name)
    {
        int separator = name.IndexOfAny(new char[] { '.', ')' });
        if (separator <= 0 || separator > 2)
        {
            return name;
        }

        if (separator + 1 >= name.Length || name[separator + 1] != ' ')
        {
            return name;
        }

        for (int i = 0; i < separator; i++)
        {
            if (!char.IsLetterOrDigit(name[i]))
            {
                return name;
            }
        }

        return name.Substring(separator + 1);
    }

    private static bool TryParseComposition(string name, out int phases, out int neutrals, out int grounds, out int returns)
    {
        phases = neutrals = grounds = returns = 0;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        name = StripListPrefix(name);
        bool found = false;
        int i = 0;
        while (i < name.Length)
        {
            if (!char.IsDigit(name[i]) && !char.IsLetter(name[i]))
            {
                i++;
                continue;
            }

            int digitsStart = i;
            while (i < name.Length && char.IsDigit(name[i]))
            {
                i++;
            }

            int count = 1;
            if (i > digitsStart && !int.TryParse(name.Substring(digitsStart, i - digitsStart), out count))
            {
                count = 1;
            }

            int lettersStart = i;
            while (i < name.Length && char.IsLetter(name[i]))
            {
                i++;
            }

            if (i - lettersStart != 1)
            {
                continue;
            }

            switch (char.ToUpperInvariant(name[lettersStart]))
            {
                case 'F':
                    phases += count;
                    found = true;
                    break;
                case 'N':
                    neutrals += count;
                    found = true;
                    break;
                case 'T':
                    grounds += count;
                    found = true;
                    break;
                case 'R':
                    returns += count;
                    found = true;
                    break;
            }
        }

        return found;
    }

    private static List<FamilySymbol> GetFamilyTypes(Document doc, string familyName)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(s => s.Family != null && string.Equals(s.Family.Name, familyName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public class CircuitSpec
    {
        public int Phases;
        public int Neutrals;
        public int Grounds;
        public int Returns;
        public bool IsGrouped;
        public string CircuitName;
        public WiringGroup Anchor;
    }
}
