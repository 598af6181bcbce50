using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using CircuitExport;

namespace App.Electrical
{
    public static class CircuitTagger
    {
        public const string DeviceAnnotationLabel   = "Anotação Dispositivos Elétricos_NB_Tools";
        public const string CircuitNumberLabel = "Nº do Circuito";
        public const string OutletAnnotationLabel  = "Anotação Tomadas NB_Tools";
        public const string CircuitPowerAnnotationLabel = "Anotação Circuito + VA + Comentário";
        private const double LateralOffset = 0.0;
        private const double BaseOffset = 1.2;
        private const double StackSpacing = 0.6;
        private const double NestedExtraOffset  = 0.8;
        private const double PowerBucketSize  = 0.5;

        public static bool IsSessionActive()
        {
            return TagFamilyStore.Current().Primary?.IsComplete() ?? false;
        }

        public static TagResult TagCircuits(
            Document document,
            View view,
            List<WiringGroup> designScopes,
            GridPlacer placer = null)
        {
            var stats = new TagResult();

            FamilyReference selection = TagFamilyStore.Current().Primary;
            TagFamilyStore.ResolveTags(
                selection,
                DeviceAnnotationLabel,
                CircuitNumberLabel,
                out string rotuloUnico,
                out string rotuloUnicoCalculado);
            TagFamilyStore.ResolveTags(
                selection,
                OutletAnnotationLabel,
                CircuitPowerAnnotationLabel,
                out string rotuloDominio,
                out string rotuloDominioCompletoAdicionado);

            stats.PrimaryFamilyName = rotuloUnico;
            stats.PrimaryTypeName = rotuloUnicoCalculado;
            stats.SecondaryFamilyName = rotuloDominio;
            stats.SecondaryTypeName = rotuloDominioCompletoAdicionado;

            FamilySymbol unifiedSymbolPreferred = FindSymbol(document, rotuloUnico, rotuloUnicoCalculado);
            FamilySymbol unifiedSymbolFallback = FindSymbol(document, rotuloDominio, rotuloDominioCompletoAdicionado);
            stats.PrimarySymbolMissing = unifiedSymbolPreferred == null;
            stats.SecondarySymbolMissing = unifiedSymbolFallback == null;

            if (unifiedSymbolPreferred != null && !unifiedSymbolPreferred.IsActive)
                unifiedSymbolPreferred.Activate();
            if (unifiedSymbolFallback != null && !unifiedSymbolFallback.IsActive)
                unifiedSymbolFallback.Activate();

            stats.DeletedTagCount = DeleteExistingTags(document, view, rotuloUnico, rotuloUnicoCalculado, rotuloDominio, rotuloDominioCompletoAdicionado);

            var deviceRecords = designScopes
                .SelectMany(scope => scope.Members())
                .Where(bloco => bloco.Circuit() == ModeKind.Primary)
                .ToList();

            var taggedKeys = new HashSet<ElementId>(deviceRecords
                .Select(device => ResolveHostElement(device)?.Id)
                .Where(id => id != null && id != ElementId.InvalidElementId));

            foreach (SymbolPlacement exclusionRecord in CircuitCollector.CollectCategoryDevices(document, view))
            {
                ElementId prospectiveId = ResolveHostElement(exclusionRecord)?.Id;
                if (prospectiveId == null || prospectiveId == ElementId.InvalidElementId)
                    continue;

                if (taggedKeys.Contains(prospectiveId))
                    continue;

                deviceRecords.Add(exclusionRecord);
                taggedKeys.Add(prospectiveId);
            }

            var groups = deviceRecords
                .GroupBy(device =>
                {
                    Element mainElement = ResolveHostElement(device);
                    return (
                        mainElement?.Id ?? ElementId.InvalidElementId,
                        device.Label() ?? string.Empty,
                        PowerBucket(GetApparentPower(device.HostInstance())));
                })
                .ToList();

            var instanceCounter = new Dictionary<ElementId, int>();

            ViewFrame frame = ViewFrame.Create(document, view);
            if (frame.IsNonPlanView && placer == null)
                placer = new GridPlacer();
            if (frame.IsNonPlanView)
                groups = groups.OrderBy(grupo => GetSortKey(grupo.First(), frame)).ToList();

            foreach (var dispositivo in groups)
            {
                SymbolPlacement representative = dispositivo.First();
                Element family = ResolveHostElement(representative);
                if (family == null)
                {
                    stats.MissingElementCount++;
                    continue;
                }

                Element compared = representative.HostInstance() ?? family;

                XYZ basePlacementLocation = (family.Location as LocationPoint)?.Point
                                            ?? (compared.Location as LocationPoint)?.Point;
                if (basePlacementLocation == null)
                {
                    stats.MissingLocationCount++;
                    continue;
                }

                double porcentagem = Math.Abs(GetApparentPower(representative.HostInstance()) - 100d);
                bool anotacaoUnica = porcentagem < 0.5;

                FamilySymbol selectedTagSymbol = anotacaoUnica ? unifiedSymbolPreferred : unifiedSymbolFallback;
                if (selectedTagSymbol == null)
                {
                    if (anotacaoUnica)
                        stats.MissingPrimarySymbolCount++;
                    else
                        stats.MissingSecondarySymbolCount++;

                    continue;
                }

                int indiceNaPar = instanceCounter.TryGetValue(family.Id, out int atualCount) ? atualCount : 0;
                instanceCounter[family.Id] = indiceNaPar + 1;

                XYZ anotacaoVertice;
                XYZ deslocamentoOrigemAnotacao = basePlacementLocation;

                if (frame.IsNonPlanView)
                {
                    deslocamentoOrigemAnotacao = TagLeaderLayout.GetAnchorPoint(compared, view)
                                                ?? TagLeaderLayout.GetAnchorPoint(family, view)
                                                ?? basePlacementLocation;
                    anotacaoVertice = TagLeaderLayout.ComputeTagPoint(frame, deslocamentoOrigemAnotacao, indiceNaPar, placer);
                }
                else
                {
                    GetPlanAxes(family, out XYZ auxiliaryFacing, out XYZ auxiliaryWidthVector);
                    double symbolTypeOffsetExtra = CountSubComponents(family) > 1 ? NestedExtraOffset : LateralOffset;

                    anotacaoVertice = basePlacementLocation
                                      + auxiliaryWidthVector * LateralOffset
                                      + auxiliaryFacing * (BaseOffset + symbolTypeOffsetExtra + indiceNaPar * StackSpacing);

                    anotacaoVertice = new XYZ(anotacaoVertice.X, anotacaoVertice.Y, basePlacementLocation.Z);
                }

                var referenceA = new Reference(compared);

                IndependentTag mintedTag = IndependentTag.Create(
                    document,
                    selectedTagSymbol.Id,
                    view.Id,
                    referenceA,
                    frame.IsNonPlanView,
                    TagOrientation.Horizontal,
                    anotacaoVertice
                );

                if (frame.IsNonPlanView)
                {
                    document.Regenerate();
                    TagLeaderLayout.PlaceTagLeader(document, mintedTag, referenceA, deslocamentoOrigemAnotacao, anotacaoVertice, frame);
                }

                stats.PlacedTagCount++;
            }

            return stats;
        }

        private static double GetSortKey(SymbolPlacement record, ViewFrame plane)
        {
            FamilyInstance representativeInstance = record?.HostInstance() ?? record?.SymbolInstance();
            XYZ basePoint = representativeInstance == null
                            ? null
                            : TagLeaderLayout.GetAnchorPoint(representativeInstance, null)
                              ?? (representativeInstance.Location as LocationPoint)?.Point;

            if (basePoint is null)
                return 0.0;

            return -basePoint.DotProduct(plane.Normal);
        }

        private static void GetPlanAxes(Element element, out XYZ facing, out XYZ width)
        {
            facing = XYZ.BasisY;
            width = XYZ.BasisX;

            if (!(element is FamilyInstance challengeInstance))
                return;

            XYZ[] candidates;
            try
            {
                Transform instanceTransform = challengeInstance.GetTransform();
                candidates = new[]
                {
                    challengeInstance.FacingOrientation,
                    instanceTransform?.BasisZ,
                    instanceTransform?.BasisY
                };
            }
            catch
            {
                candidates = new[] { challengeInstance.FacingOrientation };
            }

            XYZ preferredFacing = null;
            foreach (XYZ candidate in candidates)
            {
                if (candidate is null || candidate.IsZeroLength())
                    continue;

                var plana = new XYZ(candidate.X, candidate.Y, 0.0);
                if (plana.GetLength() < 1e-6)
                    continue;

                preferredFacing = plana.Normalize();
                break;
            }

            if (preferredFacing is not null)
                facing = preferredFacing;

            XYZ preferredWidthAxis = null;
            XYZ candidateHand = challengeInstance.HandOrientation;
            if (candidateHand is not null && !candidateHand.IsZeroLength())
            {
                var handPlanar = new XYZ(candidateHand.X, candidateHand.Y, 0.0);
                if (handPlanar.GetLength() >= 1e-6)
                {
                    preferredWidthAxis = handPlanar.Normalize();
                }
            }

            width = preferredWidthAxis ?? new XYZ(facing.Y, -facing.X, 0.0);
        }

        private static int DeleteExistingTags(
            Document document,
            View view,
            string preferredFamilyName,
            string preferredTypeName,
            string fallbackFamilyName,
            string fallbackTypeName)
        {
            var collected = new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>()
                .Where(IsTagOfTargetSymbol)
                .Select(tag => tag.Id)
                .ToList();

            if (collected.Count == 0)
                return 0;

            document.Delete(collected);
            return collected.Count;

            bool IsTagOfTargetSymbol(IndependentTag tag)
            {
                if (!(document.GetElement(tag.GetTypeId()) is FamilySymbol type) || type.Family is null)
                    return false;

                string familyName = type.Family.Name;
                string typeName = type.Name;

                return (string.Equals(familyName, preferredFamilyName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(typeName, preferredTypeName, StringComparison.OrdinalIgnoreCase))
                    || (string.Equals(familyName, fallbackFamilyName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(typeName, fallbackTypeName, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static Element ResolveHostElement(SymbolPlacement record)
        {
            if (record == null) return null;

            FamilyInstance challenge = record.HostInstance();
            if (challenge != null)
            {
                if (challenge.SuperComponent is FamilyInstance nestedHost)
                    return nestedHost;
            }

            return record.SymbolInstance() ?? challenge;
        }

        private static int CountSubComponents(Element element)
        {
            if (!(element is FamilyInstance famA))
                return 0;

            try
            {
                return famA.GetSubComponentIds()?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        private static int PowerBucket(double nativoFt)
        {
            if (double.IsNaN(nativoFt)) return int.MinValue;
            return (int)Math.Round(nativoFt / Math.Max(0.5, 0.0001));
        }

        private static double GetApparentPower(FamilyInstance instance)
        {
            if (instance == null) return double.NaN;

            Parameter parameter = instance.LookupParameter("Potência Aparente (VA)");
            if (parameter == null || !parameter.HasValue)
                parameter = instance.LookupParameter("Tomada_Central_Potência Aparente");

            if (parameter == null || !parameter.HasValue)
                return double.NaN;

            switch (parameter.StorageType)
            {
                case StorageType.Integer:
                    return parameter.AsInteger();
                case StorageType.Double:
                    return UnitUtils.ConvertFromInternalUnits(
                        parameter.AsDouble(),
                        UnitTypeId.VoltAmperes);
                default:
                    return double.NaN;
            }
        }

        private static FamilySymbol FindSymbol(Document document, string familyName, string typeName)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault(symbol =>
                    symbol.Family != null
                    && string.Equals(symbol.Family.Name, familyName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(symbol.Name, typeName, StringComparison.OrdinalIgnoreCase));
        }

        public class TagResult
        {
            public int PlacedTagCount;
            public int DeletedTagCount;
            public int MissingElementCount;
            public int MissingLocationCount;
            public int MissingPrimarySymbolCount;
            public int MissingSecondarySymbolCount;
            public bool PrimarySymbolMissing;
            public bool SecondarySymbolMissing;
            public string PrimaryFamilyName;
            public string PrimaryTypeName;
            public string SecondaryFamilyName;
            public string SecondaryTypeName;
        }
    }
}
