/*
 * Creates one diameter tag per conduit run in a view and can first delete earlier tags of the same
 * family from it. ColocarTagNoTrecho looks up the tag type by family and type name, picks an
 * anchor conduit with ObterConduitMaisHorizontal, and places the tag at an offset from that
 * conduit's midpoint. The offset runs in the view plane, perpendicular to the conduit, as given by
 * CalcularPerpendicularNoPlanoDaView. It then slides the tag along the conduit until its box
 * clears the boxes in a caller-owned list. Each placed box is added to that list, so reusing one
 * list across runs makes later tags avoid earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FenbeLio.Revit.Builders;

public static class ConduitDiameterTagger
{
    public const string TagConduitFamilia = "Eletroduto_Nômade_BIM_Tools";
    public const string TagConduitTipo = "Ø em Milímetro";

    private const double Altura_taggerAcimaEletrodutoMetros = 0.6;
    private const double Recuo_inicioTaggerMetros = 0.164;
    private const double Tolerancia_colisaoMetros = 0.05;
    private const int Tentativas_afastamentoMaximo = 6;
    private const double Passo_afastamentoMetros = 0.8;

    /// <summary>
    /// Result of one placement attempt; Motivo is filled only when Sucesso is false.
    /// </summary>
    public class ResultadoTag
    {
        public bool Sucesso;
        public string Motivo;
    }

    /// <summary>
    /// Deletes every conduit tag in the view whose family name matches TagConduitFamilia, ignoring
    /// case, whatever its type, and returns how many were deleted. Deleting changes the document,
    /// so Revit requires an open transaction.
    /// </summary>
    public static int RemoverTagsExistentes(Document doc, View view)
    {
        List<ElementId> idsParaExcluir = new FilteredElementCollector(doc, view.Id)
            .OfClass(typeof(IndependentTag))
            .OfCategory(BuiltInCategory.OST_ConduitTags)
            .Cast<IndependentTag>()
            .Where(tag =>
            {
                FamilySymbol tipoTag = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                return tipoTag?.Family != null
                       && string.Equals(tipoTag.Family.Name, TagConduitFamilia, StringComparison.OrdinalIgnoreCase);
            })
            .Select(tag => tag.Id)
            .ToList();

        if (idsParaExcluir.Count > 0)
        {
            doc.Delete(idsParaExcluir);
        }

        return idsParaExcluir.Count;
    }

    /// <summary>
    /// bboxTagsJaColocadas must not be null because it is read and extended here. When every slide
    /// attempt still collides, the tag is left at its last position and the result is still
    /// Sucesso.
    /// </summary>
    public static ResultadoTag ColocarTagNoTrecho(
        Document doc,
        View view,
        List<Conduit> trecho,
        List<BoundingBoxXYZ> bboxTagsJaColocadas)
    {
        if (trecho == null || trecho.Count == 0)
        {
            return new ResultadoTag { Sucesso = false, Motivo = "trecho vazio" };
        }

        FamilySymbol tipoTag = ObterTipoTagCustomizada(doc);
        if (tipoTag == null)
        {
            return new ResultadoTag
            {
                Sucesso = false,
                Motivo = $"tag \"{TagConduitFamilia}\" / tipo \"{TagConduitTipo}\" não carregada no projeto"
            };
        }

        // An inactive symbol has to be activated before Revit can place it.
        if (!tipoTag.IsActive)
        {
            tipoTag.Activate();
        }

        // Returns null only when no conduit in the run has a LocationCurve.
        Conduit conduitAncora = ObterConduitMaisHorizontal(trecho);
        if (conduitAncora == null)
        {
            return new ResultadoTag { Sucesso = false, Motivo = "trecho sem geometria de curva" };
        }

        Curve curveAncora = (conduitAncora.Location as LocationCurve)?.Curve;
        if (curveAncora == null)
        {
            return new ResultadoTag { Sucesso = false, Motivo = "conduit âncora sem LocationCurve" };
        }

        XYZ p0 = curveAncora.GetEndPoint(0);
        XYZ p1 = curveAncora.GetEndPoint(1);
        XYZ midPoint = (p0 + p1) * 0.5;

        XYZ direcaoEletroduto = p1 - p0;
        double comprimentoEletroduto = direcaoEletroduto.GetLength();
        // Endpoints closer than 1e-6 give no usable direction to normalize or slide along.
        if (comprimentoEletroduto < 1e-6)
        {
            return new ResultadoTag { Sucesso = false, Motivo = "conduit âncora com comprimento nulo" };
        }

        direcaoEletroduto = direcaoEletroduto / comprimentoEletroduto;

        XYZ perpendicularNoPlanoDaView = CalcularPerpendicularNoPlanoDaView(direcaoEletroduto, view);

        // The two constants add up to 0.764 metres of offset from the midpoint, along the
        // view-plane perpendicular.
        double elevacaoEfetivaTaggerMetros = UnitUtils.ConvertToInternalUnits(Altura_taggerAcimaEletrodutoMetros + Recuo_inicioTaggerMetros, UnitTypeId.Meters);
        XYZ taggerHead = midPoint + perpendicularNoPlanoDaView * elevacaoEfetivaTaggerMetros;

        Reference referenciaConduit = new Reference(conduitAncora);

        IndependentTag tagCriada = null;
        try
        {
            tagCriada = IndependentTag.Create(
                doc,
                tipoTag.Id,
                view.Id,
                referenciaConduit,
                false,
                TagOrientation.Horizontal,
                taggerHead);
        }
        catch (Exception ex)
        {
            return new ResultadoTag { Sucesso = false, Motivo = $"falha ao criar tag: {ex.Message}" };
        }

        // Regenerate so the new tag has an up-to-date bounding box.
        doc.Regenerate();

        BoundingBoxXYZ bboxInicial = tagCriada.get_BoundingBox(view);
        if (bboxInicial != null)
        {
            // The tag's box centre can differ from the point given to Create. Moving the box
            // centre onto taggerHead makes taggerHead the visual centre used by the later offsets.
            XYZ centroBboxInicial = (bboxInicial.Min + bboxInicial.Max) * 0.5;
            XYZ deslocamentoParaTaggerHead = taggerHead - centroBboxInicial;
            if (deslocamentoParaTaggerHead.GetLength() > 1e-9)
            {
                ElementTransformUtils.MoveElement(doc, tagCriada.Id, deslocamentoParaTaggerHead);
                doc.Regenerate();
            }
        }

        int tentativa = 0;
        while (tentativa < Tentativas_afastamentoMaximo)
        {
            BoundingBoxXYZ bboxAtual = tagCriada.get_BoundingBox(view);
            if (bboxAtual == null)
            {
                break;
            }

            // Any box within Tolerancia_colisaoMetros of a placed box also counts as a collision.
            bool hasColisao = bboxTagsJaColocadas.Any(b => BoundingBoxesIntersect(bboxAtual, b, UnitUtils.ConvertToInternalUnits(Tolerancia_colisaoMetros, UnitTypeId.Meters)));
            if (!hasColisao)
            {
                bboxTagsJaColocadas.Add(bboxAtual);
                return new ResultadoTag { Sucesso = true };
            }

            // Offsets alternate from the midpoint position and are not cumulative. With a step of
            // 0.8, tries 0 to 5 give +0.8, -0.8, +1.6, -1.6, +2.4 and -2.4 along the conduit.
            int sinal = tentativa % 2 == 0 ? 1 : -1;
            int incremento = (tentativa / 2) + 1;

            XYZ novaHead = taggerHead + direcaoEletroduto * (sinal * incremento * UnitUtils.ConvertToInternalUnits(Passo_afastamentoMetros, UnitTypeId.Meters));

            // Subtracting the start point, raised by the same perpendicular offset, leaves a
            // vector whose dot product with the unit direction is the distance from p0 along the
            // conduit. For a conduit 2.0 long, the midpoint sits at 1.0, so +1.6 gives 2.6 and
            // stops the search.
            XYZ projecaoFinal = novaHead - (p0 + perpendicularNoPlanoDaView * elevacaoEfetivaTaggerMetros);
            double projecaoNoEletroduto = projecaoFinal.DotProduct(direcaoEletroduto);
            if (projecaoNoEletroduto < 0 || projecaoNoEletroduto > comprimentoEletroduto)
            {
                // Leaving the loop here skips the remaining tries, including the opposite side.
                break;
            }

            try
            {
                tagCriada.TagHeadPosition = novaHead;
                doc.Regenerate();
            }
            catch
            {
                break;
            }

            tentativa++;
        }

        // This box is recorded even if it still collides, so later tags treat it as taken.
        BoundingBoxXYZ bboxFinal = tagCriada.get_BoundingBox(view);
        if (bboxFinal != null)
        {
            bboxTagsJaColocadas.Add(bboxFinal);
        }

        return new ResultadoTag { Sucesso = true };
    }

    private static FamilySymbol ObterTipoTagCustomizada(Document doc)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_ConduitTags)
            .Cast<FamilySymbol>()
            .FirstOrDefault(tipo =>
                tipo.Family != null
                && string.Equals(tipo.Family.Name, TagConduitFamilia, StringComparison.OrdinalIgnoreCase)
                && string.Equals(tipo.Name, TagConduitTipo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The cross product of the view direction and the conduit direction lies in the view plane and
    /// is perpendicular to the conduit.
    /// </summary>
    private static XYZ CalcularPerpendicularNoPlanoDaView(XYZ direcaoEletroduto, View view)
    {
        XYZ viewDirection = view.ViewDirection;
        XYZ viewUp = view.UpDirection;

        XYZ perpendicular = viewDirection.CrossProduct(direcaoEletroduto);
        double comprimento = perpendicular.GetLength();

        // The conduit runs along the view direction, for example a vertical conduit in a plan
        // view, so the cross product is near zero. It falls back to the opposite of the view's up
        // direction, or to -Y when there is no up direction.
        if (comprimento < 1e-9)
        {
            if (viewUp != null && viewUp.GetLength() > 1e-9)
            {
                return -viewUp.Normalize();
            }
            return new XYZ(0, -1, 0);
        }

        perpendicular = perpendicular.Normalize();

        // Flips the vector so it never points along the view's up direction; its dot product with
        // up ends non-positive.
        if (viewUp != null && perpendicular.DotProduct(viewUp) > 0)
        {
            perpendicular = -perpendicular;
        }

        return perpendicular;
    }

    /// <summary>
    /// Picks the longest conduit whose unit direction has |Z| below 0.3 (a slope under about 17
    /// degrees). If none qualifies, it picks the longest conduit with a curve. Ties keep the first
    /// conduit because the comparisons are strict.
    /// </summary>
    private static Conduit ObterConduitMaisHorizontal(List<Conduit> trecho)
    {
        Conduit melhorHorizontal = null;
        double melhorComprimentoHorizontal = -1;

        Conduit melhorQualquer = null;
        double melhorComprimentoQualquer = -1;

        foreach (Conduit conduit in trecho)
        {
            Curve curve = (conduit.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                continue;
            }

            double comprimento = curve.Length;
            if (comprimento > melhorComprimentoQualquer)
            {
                melhorComprimentoQualquer = comprimento;
                melhorQualquer = conduit;
            }

            // Zero-length curves can still win the overall choice but are never treated as
            // horizontal.
            XYZ direcao = curve.GetEndPoint(1) - curve.GetEndPoint(0);
            if (direcao.GetLength() < 1e-9)
            {
                continue;
            }
            direcao = direcao.Normalize();

            double componenteZ = Math.Abs(direcao.Z);
            if (componenteZ < 0.3 && comprimento > melhorComprimentoHorizontal)
            {
                melhorComprimentoHorizontal = comprimento;
                melhorHorizontal = conduit;
            }
        }

        return melhorHorizontal ?? melhorQualquer;
    }

    /// <summary>
    /// Compares only X and Y and ignores Z. Each side is widened by the tolerance, so a.Max.X = 1.0
    /// and b.Min.X = 1.04 overlap with a tolerance of 0.05. A null box never collides.
    /// </summary>
    private static bool BoundingBoxesIntersect(BoundingBoxXYZ a, BoundingBoxXYZ b, double tolerancia)
    {
        if (a == null || b == null)
        {
            return false;
        }

        if (a.Max.X + tolerancia < b.Min.X) return false;
        if (b.Max.X + tolerancia < a.Min.X) return false;
        if (a.Max.Y + tolerancia < b.Min.Y) return false;
        if (b.Max.Y + tolerancia < a.Min.Y) return false;

        return true;
    }
}
