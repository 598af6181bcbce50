/*
 * Places diameter labels on conduit runs in a view and clears earlier labels of the same family.
 * RemoveExistingTags deletes those earlier labels. TagConduitRun then finds the label type and
 * picks an anchor conduit. It creates the label offset from the anchor's midpoint and slides it
 * along the pipe while BoundsOverlap reports a clash with the caller's list. The caller owns
 * placedBounds and passes the same list for every run, so each new label avoids the earlier ones.
 * Both public methods change the document, so they run inside a transaction the caller has opened.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitExport
{
    /// <summary>
    /// Cria a tag de eletroduto (família <see cref="FamilyName"/>, tipo <see cref="TypeName"/>)
    /// ao lado do conduíte âncora de um trecho, na vista informada.
    ///  - A tag é centralizada a uma distância fixa do eixo do tubo, no sentido oposto ao
    ///    UpDirection da vista.
    ///  - Se o bbox da tag colidir com algum bbox já registrado, a tag é deslocada ao longo do
    ///    tubo (alternando ±, em passos crescentes) até achar posição livre ou sair do tubo.
    ///  - O bbox final da tag é acrescentado à lista compartilhada do chamador.
    /// </summary>
    public static class ConduitTagger
    {
        public const string FamilyName = "Eletroduto_Nômade_BIM_Tools";
        public const string TypeName = "Ø em Milímetro";

        /// <summary>
        /// Distances are in Revit internal units (feet); TagOffset plus TagExtraOffset gives the
        /// 0.764 actually used to push the label off the pipe axis.
        /// </summary>
        private const double TagOffset = 0.6;        // distância base entre o eixo do tubo e a tag
        private const double TagExtraOffset = 0.164; // acréscimo à distância base
        /// <summary>
        /// Added to one box's Max before each comparison, so boxes up to 0.05 apart still count as
        /// colliding.
        /// </summary>
        private const double LateralOffset = 0.05;   // margem usada na checagem de colisão
        /// <summary>
        /// With StepAlong 0.8 the six tries move the label to +0.8, -0.8, +1.6, -1.6, +2.4 and -2.4
        /// from the starting head point.
        /// </summary>
        private const int MaxAttempts = 6;           // máx. de tentativas de deslocamento por conduíte
        private const double StepAlong = 0.8;        // passo de deslocamento ao longo do tubo

        /// <summary>Remove tags já existentes da família na vista (antes de recriar, para não duplicar).</summary>
        public static int RemoveExistingTags(Document doc, View view)
        {
            // Collecting with view.Id limits the search to this view; the property pattern skips
            // tags whose type is not a FamilySymbol or has no Family, and the name match ignores
            // case.
            List<ElementId> tagIds = (from tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).OfCategory(BuiltInCategory.OST_ConduitTags).Cast<IndependentTag>()
                                      where doc.GetElement(tag.GetTypeId()) is FamilySymbol { Family: { } family } && string.Equals(family.Name, FamilyName, StringComparison.OrdinalIgnoreCase)
                                      select tag.Id).ToList();
            if (tagIds.Count > 0) doc.Delete(tagIds);
            return tagIds.Count;
        }

        /// <summary>
        /// Cria a tag para um trecho de conduítes. A tag é associada ao conduíte âncora e
        /// posicionada a partir do ponto médio dele; é deslocada ao longo do tubo só quando
        /// colide com um bbox já presente em <paramref name="placedBounds"/>.
        /// </summary>
        /// <param name="doc">Documento do projeto Revit.</param>
        /// <param name="view">Vista onde a tag é criada.</param>
        /// <param name="conduits">Conduítes do trecho.</param>
        /// <param name="placedBounds">Lista compartilhada de bboxes das tags já criadas; recebe o bbox da nova tag.</param>
        /// <returns>Resultado com sucesso e, em caso de falha, a mensagem.</returns>
        public static TagResult TagConduitRun(Document doc, View view, List<Conduit> conduits, List<BoundingBoxXYZ> placedBounds)
        {
            if (conduits == null || conduits.Count == 0) return new TagResult { Success = false, Message = "trecho vazio" };
            FamilySymbol symbol = FindTagSymbol(doc);
            if (symbol == null) return new TagResult { Success = false, Message = $"tag \"{FamilyName}\" / tipo \"{TypeName}\" não carregada no projeto" };
            // Revit needs an active symbol before instances of it can be created.
            if (!symbol.IsActive) symbol.Activate();
            Conduit anchor = SelectAnchorConduit(conduits);
            if (anchor == null) return new TagResult { Success = false, Message = "trecho sem geometria de curva" };
            Autodesk.Revit.DB.Curve curve = (anchor.Location as LocationCurve)?.Curve;
            if (curve == null) return new TagResult { Success = false, Message = "conduit âncora sem LocationCurve" };
            XYZ start = curve.GetEndPoint(0);
            XYZ end = curve.GetEndPoint(1);
            // Taken from the endpoints, so for a curved anchor this is the chord midpoint, not a
            // point on the curve.
            XYZ mid = (start + end) * 0.5;
            XYZ axis = end - start;
            double length = axis.GetLength();
            // Guards the division on the next line; the unit axis is reused for both the offset
            // direction and every slide along the pipe.
            if (length < 1e-6) return new TagResult { Success = false, Message = "conduit âncora com comprimento nulo" };
            axis /= length;
            XYZ offsetDir = GetOffsetDirection(axis, view);
            double offset = TagOffset + TagExtraOffset;
            XYZ head = mid + offsetDir * offset;
            Reference reference = new Reference(anchor);
            IndependentTag tag = null;
            int attempt = 0;
            try
            {
                // A creation error returns a failure result with no label left in the document.
                tag = IndependentTag.Create(doc, symbol.Id, view.Id, reference, addLeader: false, TagOrientation.Horizontal, head);
            }
            catch (Exception ex)
            {
                return new TagResult { Success = false, Message = "falha ao criar tag: " + ex.Message };
            }
            // Regenerating makes get_BoundingBox report the new label's real extent, which can
            // differ from head.
            doc.Regenerate();
            BoundingBoxXYZ initialBounds = tag.get_BoundingBox(view);
            if (initialBounds != null)
            {
                XYZ center = (initialBounds.Min + initialBounds.Max) * 0.5;
                // Moves the box centre onto head; if the centre sits 0.1 right of head in X, the
                // shift is -0.1 in X.
                XYZ shift = head - center;
                if (shift.GetLength() > 1e-9)
                {
                    ElementTransformUtils.MoveElement(doc, tag.Id, shift);
                    doc.Regenerate();
                }
            }
            while (attempt < MaxAttempts)
            {
                BoundingBoxXYZ current = tag.get_BoundingBox(view);
                if (current == null) break;
                if (!placedBounds.Any((BoundingBoxXYZ b) => BoundsOverlap(b, current, LateralOffset)))
                {
                    placedBounds.Add(current);
                    return new TagResult { Success = true };
                }
                // The sign alternates and the step grows every second try: attempt 0 gives +1, 1
                // gives -1, 2 gives +2, 3 gives -2.
                int sign = (attempt % 2 == 0) ? 1 : -1;
                int step = attempt / 2 + 1;
                XYZ candidate = head + axis * (sign * step * StepAlong);
                // Projects the candidate onto the pipe from its start point, with the side offset
                // removed. This equals length/2 plus the slide; for a 2.0 pipe, +0.8 gives 1.8 and
                // -0.8 gives 0.2. The attempt at +1.6 gives 2.6, which falls off the pipe and
                // stops the search.
                double along = (candidate - (start + offsetDir * offset)).DotProduct(axis);
                // Stopping here leaves the label at its last tried position, which is still
                // recorded below.
                if (along < 0.0 || along > length) break;
                try
                {
                    tag.TagHeadPosition = candidate;
                    doc.Regenerate();
                }
                catch
                {
                    // If Revit rejects the new head position, the search stops with the label
                    // where it was.
                    break;
                }
                attempt++;
            }
            // A label still colliding after all tries keeps its spot and is recorded. Later labels
            // then avoid it, and the run still reports success.
            BoundingBoxXYZ finalBounds = tag.get_BoundingBox(view);
            if (finalBounds != null) placedBounds.Add(finalBounds);
            return new TagResult { Success = true };
        }

        /// <summary>Tipo de anotação de eletroduto no tipo <see cref="TypeName"/>, se já carregado.</summary>
        private static FamilySymbol FindTagSymbol(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_ConduitTags).Cast<FamilySymbol>()
                .FirstOrDefault((FamilySymbol s) => s.Family != null && string.Equals(s.Family.Name, FamilyName, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Name, TypeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Direção de afastamento da tag: perpendicular ao eixo na vista,
        /// no sentido contrário ao UpDirection da vista.
        /// </summary>
        private static XYZ GetOffsetDirection(XYZ axis, View view)
        {
            XYZ viewDir = view.ViewDirection;
            XYZ up = view.UpDirection;
            // The cross product with the view direction lies in the view plane and is
            // perpendicular to the pipe. It is zero when the pipe points along the view direction,
            // as a vertical conduit does in a plan view.
            XYZ perpendicular = viewDir.CrossProduct(axis);
            if (perpendicular.GetLength() < 1e-9)
            {
                if (up != null && up.GetLength() > 1e-9) return -up.Normalize();
                // Used only when the view has no usable UpDirection.
                return new XYZ(0.0, -1.0, 0.0);
            }
            perpendicular = perpendicular.Normalize();
            // Flips the side so the label sits opposite UpDirection; a pipe running parallel to
            // UpDirection gives a dot of 0 and keeps the cross-product side.
            if (up != null && perpendicular.DotProduct(up) > 0.0) perpendicular = -perpendicular;
            return perpendicular;
        }

        /// <summary>Seleciona o conduíte "âncora" do trecho: o maior entre os tubos horizontais; se não houver horizontal, o maior do trecho.</summary>
        private static Conduit SelectAnchorConduit(List<Conduit> conduits)
        {
            Conduit longestHorizontal = null;
            double longestHorizontalLength = -1.0;
            Conduit longest = null;
            double longestLength = -1.0;
            foreach (Conduit conduit in conduits)
            {
                Autodesk.Revit.DB.Curve curve = (conduit.Location as LocationCurve)?.Curve;
                if (curve == null) continue;
                double length = curve.Length;
                if (length > longestLength)
                {
                    longestLength = length;
                    longest = conduit;
                }
                XYZ direction = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                // A unit direction with |Z| under 0.3 counts as horizontal, a slope below about
                // 17.5 degrees; strict comparisons keep the earlier conduit when lengths tie.
                if (!(direction.GetLength() < 1e-9) && Math.Abs(direction.Normalize().Z) < 0.3 && length > longestHorizontalLength)
                {
                    longestHorizontalLength = length;
                    longestHorizontal = conduit;
                }
            }
            // Null only when no conduit in the run has a LocationCurve.
            return longestHorizontal ?? longest;
        }

        /// <summary>Interseção de dois bounding boxes 2D expandidos em <paramref name="margin"/>.</summary>
        private static bool BoundsOverlap(BoundingBoxXYZ first, BoundingBoxXYZ second, double margin)
        {
            // A missing box never blocks a position.
            if (first == null || second == null) return false;
            // Only X and Y are compared, so Z is ignored. With first.Max.X 1.0, second.Min.X 1.04
            // and margin 0.05, 1.05 is not below 1.04, so the X test does not rule out a clash.
            if (first.Max.X + margin < second.Min.X) return false;
            if (second.Max.X + margin < first.Min.X) return false;
            if (first.Max.Y + margin < second.Min.Y) return false;
            if (second.Max.Y + margin < first.Min.Y) return false;
            return true;
        }

        /// <summary>
        /// On success Message stays null; it is set only on failure.
        /// </summary>
        public class TagResult
        {
            public bool Success;
            public string Message;
        }
    }
}
