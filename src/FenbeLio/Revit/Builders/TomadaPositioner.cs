/*
 * Reads the finish-face boundary of a Space, keeps its largest loop and turns it into a list of
 * segments, each with its length and any bounding wall. TomadaSizing turns the perimeter in metres
 * and the area in square metres into the outlet count and powers. Each outlet gets a target
 * distance along the perimeter, is clamped off corners, shifted out of opening zones, created on a
 * wall or unhosted, turned to face inward and moved so its solid meets the insertion point. Powers
 * are written afterwards in placement order, and the method returns the created count along with
 * skipped and diag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using FenbeLio.Core;

namespace FenbeLio.Revit.Builders;

/// <summary>
/// Posiciona as tomadas ao longo do contorno do ambiente, encostadas nas paredes.
/// 
/// Como? Sobre o contorno (perímetro) do Space escolhido a gente caminha, distribuindo
/// as tomadas de forma uniforme, recuadas dos cantos e fora dos vãos. Cada tomada é
/// hospedada na parede do segmento (ou na mais próxima) e virada para dentro do ambiente.
/// A altura é gravada em "Elevação do Ponto" e a potência em "Potência Aparente".
/// </summary>
public static class TomadaPositioner
{
    // Tolerâncias.
    private const double MetroPorPe        = 0.3048;               // pés internos -> metros
    /// <summary>
    /// Lengths below this count as zero, both in the perimeter check and for degenerate tangents or
    /// seating offsets.
    /// </summary>
    private const double EpsilonFt         = 1.0e-6;               // ~0 pés
    /// <summary>
    /// Distance in internal feet kept from each end of a segment; segments no longer than twice
    /// this value get their outlet at the midpoint instead.
    /// </summary>
    private const double RecuoCantoFt      = 0.9842519685039369;   // 0,30 m do canto
    /// <summary>
    /// Passed to ColetorVaos.Coletar as the margin kept around openings.
    /// </summary>
    private const double MargemVaoFt       = 0.49212598425196846;  // 0,15 m em volta dos vãos
    /// <summary>
    /// Together with MaxPassosBusca, the search for a free spot reaches at most 30 × 0.656 ≈ 19.7
    /// ft to each side of the starting point.
    /// </summary>
    private const double PassoBuscaFt      = 0.6561679790026247;   // 0,20 m por passo de busca
    private const int    MaxPassosBusca    = 30;

    /// <summary>Coloca <paramref name="diag"/> com o motivo quando não conseguir inserir nada.</summary>
    public static int Place(
        Document doc,
        FamilySymbol symbol,
        Autodesk.Revit.DB.Mechanical.Space space,
        Level level,
        double alturaFeet,
        TipoInstalacao tipo,
        out int skipped,
        out string? diag)
    {
        // The return value is the number of instances created; skipped counts outlets that found
        // no free position or could not be created.
        skipped = 0;
        diag    = null;

        // NewFamilyInstance needs an active FamilySymbol, so the symbol is activated and the
        // document regenerated before anything is created.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            doc.Regenerate();
        }

        // Finish places the boundary on the wall finish faces, so the computed points lie on the
        // room side of the walls.
        var opt = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };

        IList<IList<BoundarySegment>> segmentos;
        // If the boundary cannot be read, the call ends with zero and the exception message in
        // diag.
        try { segmentos = space.GetBoundarySegments(opt); }
        catch (Exception ex)
        {
            diag = $"Falha ao ler o contorno: {ex.Message}";
            return 0;
        }

        if (segmentos is null || segmentos.Count == 0)
        {
            diag = "Espaço sem contorno fechado (verifique se o Space está delimitado por paredes).";
            return 0;
        }

        // Ambiente com margens internas (pilar, entalhe, ilha) tem mais de um contorno: fica o maior,
        // o externo — o interno é descartado. Pela área (|área assinada|), que dispensa comparar pontos.
        IList<BoundarySegment>? maior = null;
        // Starting at -1 lets the first loop be taken even when its area is zero.
        double maiorArea = -1;
        List<XYZ>? melhorPolygon = null;
        foreach (var c in segmentos)
        {
            var poly = GeometriaContorno.PolyPolygon(c);
            double ar = Math.Abs(GeometriaContorno.PolygonArea(poly));
            if (ar > maiorArea) { maiorArea = ar; maior = c; melhorPolygon = poly; }
        }
        if (maior is null || melhorPolygon is null)
        {
            diag = "Não foi possível identificar o contorno do espaço.";
            return 0;
        }

        // Segmentos do contorno com a parede (quando houver) e o comprimento de cada um.
        var segs = new List<SegmentoContorno>();
        foreach (var seg in maior)
        {
            Curve curva;
            // Segments whose curve cannot be read or is null are dropped, so the perimeter is the
            // sum over the remaining ones only.
            try { curva = seg.GetCurve(); }
            catch { continue; }
            if (curva is null)
                continue;

            // The element behind the segment is kept only when it is a Wall; otherwise Parede
            // stays null and a nearby wall is chosen later.
            var wall = doc.GetElement(seg.ElementId) as Wall;
            segs.Add(new SegmentoContorno { Curva = curva, Parede = wall, Comprimento = curva.Length });
        }

        if (segs.Count == 0)
        {
            diag = "Contorno sem segmentos válidos.";
            return 0;
        }

        double perim = segs.Sum(s => s.Comprimento);
        if (perim < EpsilonFt)
        {
            diag = "Perímetro nulo.";
            return 0;
        }

        // Centro do ambiente (verificação da orientação).
        var center = GeometriaContorno.Centroide(melhorPolygon)
                     ?? (space.Location as LocationPoint)?.Point;
        // The centroid of the chosen polygon comes first and the Space's location point is the
        // fallback; without either, the inward side cannot be decided.
        if (center is null)
        {
            diag = "Não foi possível determinar o centro do ambiente.";
            return 0;
        }

        // --- Potências das tomadas (NBR 5410) ---
        double perimetroMetros = perim * MetroPorPe;
        // One square foot is 0.09290304 m²; this is the Space's own area, not the area of the
        // chosen loop.
        double areaM2          = space.Area * 0.09290304;   // pés² internos -> m²
        IReadOnlyList<int> potencias = TomadaSizing.Calcular(tipo, perimetroMetros, areaM2);
        int total = potencias.Count;
        // When the sizing returns no powers, the method returns zero without setting diag.
        if (total == 0)
            return 0;

        // Candidatos de hospedagem: segmentos do contorno que têm parede.
        var segsComParede = segs.Where(s => s.Parede is not null).ToList();

        // --- Posiciona cada tomada ao longo do perímetro ---
        var placed = new List<FamilyInstance>();
        // Opening zones are collected once and reused for every outlet.
        var vaos   = ColetorVaos.Coletar(doc, MargemVaoFt);

        for (int i = 0; i < total; i++)
        {
            // Posição ao longo do contorno proporcional (i + 0,5).
            double targetDist = (i + 0.5) / total * perim;
            // Each outlet sits in the middle of its share of the perimeter; with 4 outlets and a
            // 40 ft perimeter the targets are 5, 15, 25 and 35 ft.
            double acCum      = 0;
            // Defaulting to the last segment covers a target past the summed lengths; with four 10
            // ft segments, a target of 15 ft stops at k=1 with acCum=10, which leaves d=5.
            int idx           = segs.Count - 1;
            for (int k = 0; k < segs.Count; k++)
            {
                if (targetDist <= acCum + segs[k].Comprimento) { idx = k; break; }
                acCum += segs[k].Comprimento;
            }

            var seg   = segs[idx];
            double d  = targetDist - acCum;
            // Clamping keeps d within the chosen segment.
            if (d < 0)                d = 0;
            if (d > seg.Comprimento)  d = seg.Comprimento;

            // Lance comprido: mantém o recuo dos cantos de cada lado.
            // Lance curto: ponto médio entre os vértices.
            if (seg.Comprimento > 2.0 * RecuoCantoFt)
            {
                // On a 10 ft segment, d is held between about 0.98 and 9.02 ft; a 1.5 ft segment,
                // shorter than twice the setback, puts the outlet at 0.75 ft.
                if (d < RecuoCantoFt) d = RecuoCantoFt;
                else if (d > seg.Comprimento - RecuoCantoFt) d = seg.Comprimento - RecuoCantoFt;
            }
            else
                d = seg.Comprimento * 0.5;

            // Desloca para fora dos vãos; sem posição livre, a tomada é pulada.
            double ajustado = AjustarForaDeVaos(seg, d, vaos);
            // A negative result means no free position exists on this segment, so the outlet
            // counts as skipped and the next target is tried.
            if (ajustado < 0)
            {
                skipped++;
                continue;
            }
            d = ajustado;

            // Ponto sobre o contorno.
            double cAt = seg.Comprimento > EpsilonFt ? d / seg.Comprimento : 0d;
            // Evaluate with normalized parameters expects 0..1, so d is divided by the segment
            // length.
            var p      = seg.Curva.Evaluate(cAt, true);

            // The first derivative gives the tangent; it is flattened to plan and replaced by the
            // X axis when its length vanishes.
            var tan = GeometriaContorno.Achatar(seg.Curva.ComputeDerivatives(cAt, true).BasisX);
            if (tan.GetLength() < EpsilonFt)
                tan = XYZ.BasisX;
            tan = tan.Normalize();

            // Normal ao contorno virada para o centro do ambiente.
            var normal      = new XYZ(-tan.Y, tan.X, 0).Normalize();
            // Rotating the tangent 90° gives a plan normal, so tangent (1,0,0) yields (0,1,0); it
            // is negated when it points away from the centre.
            var dirInterna  = normal.DotProduct(GeometriaContorno.Achatar(center) - GeometriaContorno.Achatar(p)) > 0
                ? normal
                : normal.Negate();

            // Parede do segmento; sem ela, a parede mais próxima entre as do contorno.
            var hostWall = seg.Parede ?? GeometriaContorno.ParedeMaisProxima(doc, p, segsComParede);
            // The point is projected onto the host wall; without a wall, the boundary point itself
            // is used.
            var naParede = hostWall is not null ? GeometriaContorno.ProjetarNaParede(hostWall, p) : p;
            // Insertion happens at the level elevation; the mounting height is written later
            // through Elevação do Ponto.
            var host     = new XYZ(naParede.X, naParede.Y, level.Elevation);

            // Insere hospedada na parede escolhida.
            FamilyInstance? fi = null;
            bool hospedada = false;
            if (hostWall is not null)
            {
                try
                {
                    fi = doc.Create.NewFamilyInstance(
                        host,
                        symbol,
                        hostWall,
                        level,
                        StructuralType.NonStructural);
                    // hospedada records whether the wall-hosted creation produced an instance,
                    // which later selects the flip path over free rotation.
                    hospedada = fi is not null;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { fi = null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { fi = null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { fi = null; }
            }

            // Sem parede ou a inserção hospedada falhou: insere sem hospedeiro.
            if (fi is null)
            {
                try
                {
                    // Unhosted fallback, used for segments with no wall or after a rejected hosted
                    // insertion.
                    fi = doc.Create.NewFamilyInstance(
                        host,
                        symbol,
                        level,
                        StructuralType.NonStructural);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { fi = null; }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { fi = null; }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { fi = null; }
            }

            // Nothing could be created at this position, so it counts as skipped.
            if (fi is null) { skipped++; continue; }

            try
            {
                // Regeneration makes FacingOrientation reflect the new instance before it is
                // compared with the inward direction.
                doc.Regenerate();

                // A API (FacingOrientation) é a autoridade da orientação.
                var facing = GeometriaContorno.Achatar(fi.FacingOrientation);
                if (facing.GetLength() > EpsilonFt)
                {
                    facing = facing.Normalize();

                    if (hospedada)
                    {
                        // Hospedada: vira a hospedagem; se não resolver, gira 180° sobre a inserção.
                        if (facing.DotProduct(dirInterna) < 0)
                        {
                            bool virou;
                            try { virou = fi.flipFacing(); }
                            catch { virou = false; }
                            doc.Regenerate();
                            // If flipFacing fails or the facing still points away after
                            // regenerating, a 180° rotation about the insertion point is applied.
                            if (!virou || GeometriaContorno.Achatar(fi.FacingOrientation).DotProduct(dirInterna) < 0)
                                GeometriaContorno.Rotacionar(doc, fi, host, Math.PI);
                        }
                    }
                    else
                    {
                        // Sem hospedagem: gira sobre a inserção até apontar para dentro do ambiente.
                        double angulo = GeometriaContorno.AnguloAssinado(facing, dirInterna);
                        // Angles under 0.0001 rad are treated as already aligned.
                        if (Math.Abs(angulo) > 0.0001)
                            GeometriaContorno.Rotacionar(doc, fi, host, angulo);
                    }
                }
            }
            catch { /* orientação best-effort */ }

            // Encosta o fundo do sólido da tomada no ponto de inserção.
            try
            {
                // MedirRecuo gives the smallest signed distance of the solid's edge points along
                // dirInterna, and moving by minus that amount puts the back of the solid on the
                // insertion point. For example, a back 0.1 ft inside the room is moved 0.1 ft
                // toward the wall.
                if (MedirRecuo(fi, host, dirInterna, out double recuo) && Math.Abs(recuo) > EpsilonFt)
                {
                    ElementTransformUtils.MoveElement(doc, fi.Id, dirInterna.Multiply(-recuo));
                    doc.Regenerate();
                }
            }
            catch { /* ajuste best-effort */ }

            // The height is written even when orientation or seating failed, since those steps
            // swallow their exceptions.
            ParamWriter.SetElevacaoDoPonto(fi, alturaFeet);
            placed.Add(fi);
        }

        // --- Potências por tomada ---
        for (int i = 0; i < placed.Count; i++)
        {
            // Powers follow placement order, so when outlets were skipped, the leading values of
            // the list go to the outlets actually created.
            int pot = i < potencias.Count ? potencias[i] : potencias[^1];
            ParamWriter.SetPotenciaAparente(placed[i], pot);

            // 600 VA => tomada 20 A (especial).
            ParamWriter.SetTomada20A(placed[i], pot == 600);
        }

        int inseridas = placed.Count;
        if (inseridas == 0 && diag is null)
        {
            // The message depends on whether any boundary segment had a wall.
            diag = segsComParede.Count == 0
                ? "Nenhuma parede no contorno do espaço."
                : "Família não pôde ser inserida (verifique se é uma família de tomada hospedável).";
        }

        return inseridas;
    }

    /// <summary>
    /// Procura, a partir de <paramref name="d"/>, a posição mais próxima no segmento que fique fora dos vãos,
    /// alternando os lados em passos fixos e respeitando o recuo dos cantos. Retorna -1 se não houver.
    /// </summary>
    private static double AjustarForaDeVaos(SegmentoContorno seg, double d, List<ZonaVao> vaos)
    {
        // With no opening zones, the already clamped position is returned unchanged.
        if (vaos is null || vaos.Count == 0)
            return d;

        double comprimento = seg.Comprimento;
        double minimo, maximo;
        // These are the same bounds as the corner clamp in Place, so the search never moves into
        // the corner setback.
        if (comprimento > 2.0 * RecuoCantoFt)
        {
            minimo = RecuoCantoFt;
            maximo = comprimento - RecuoCantoFt;
        }
        else
            minimo = maximo = comprimento * 0.5;

        if (Livre(d))
            return d;

        // A short segment has a single allowed position, so if that position is blocked there is
        // nothing to search.
        if (maximo - minimo < EpsilonFt)
            return -1;

        // At each distance, forward is tried before backward; from d=5 ft the candidates are 5.66,
        // 4.34, 6.31, 3.69 ft and so on.
        for (int i = 1; i <= MaxPassosBusca; i++)
        {
            double passo = i * PassoBuscaFt;

            double frente = d + passo;
            if (frente <= maximo && Livre(frente))
                return frente;

            double tras = d - passo;
            if (tras >= minimo && Livre(tras))
                return tras;

            // Once both directions have left the allowed range, further steps cannot succeed.
            if (d + passo > maximo && d - passo < minimo)
                break;
        }
        return -1;

        // Tests the boundary point at distance dist against every opening zone; a point the curve
        // cannot evaluate counts as blocked.
        bool Livre(double dist)
        {
            double t = comprimento > EpsilonFt ? dist / comprimento : 0d;
            XYZ ponto;
            try { ponto = seg.Curva.Evaluate(t, true); }
            catch { return false; }

            foreach (var vao in vaos)
            {
                if (vao.Contem(ponto))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Menor projeção, ao longo de <paramref name="direcao"/>, dos pontos das arestas do sólido da
    /// instância em relação a <paramref name="origem"/>. Falso se não houver geometria.
    /// </summary>
    private static bool MedirRecuo(FamilyInstance fi, XYZ origem, XYZ direcao, out double recuo)
    {
        recuo = 0;

        // Geometry is read without references or hidden objects, since only edge positions are
        // needed.
        var opt = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false };
        GeometryElement geo;
        try { geo = fi.get_Geometry(opt); }
        catch { return false; }
        if (geo is null)
            return false;

        double menor = double.MaxValue;
        bool achou   = false;

        foreach (GeometryObject obj in geo)
        {
            if (obj is Solid solido)
            {
                Acumular(solido);
            }
            else if (obj is GeometryInstance inst)
            {
                GeometryElement? sub;
                // Nested family geometry is read through GetInstanceGeometry, which returns it in
                // model coordinates, so its points compare directly with origem.
                try { sub = inst.GetInstanceGeometry(); }
                catch { sub = null; }
                if (sub is null)
                    continue;

                foreach (GeometryObject o in sub)
                {
                    if (o is Solid s)
                        Acumular(s);
                }
            }
        }

        // Without any solid edge point, no correction is reported.
        if (!achou)
            return false;

        recuo = menor;
        return true;

        void Acumular(Solid solido)
        {
            // Solids with no faces are ignored, which leaves out empty solids.
            if (solido is null || solido.Faces.Size == 0)
                return;

            foreach (Edge aresta in solido.Edges)
            {
                // Tessellated edge points stand in for the solid's extent; each one lowers menor
                // when its projection along direcao is smaller.
                foreach (XYZ ponto in aresta.Tessellate())
                {
                    double h = direcao.DotProduct(ponto - origem);
                    if (h < menor)
                        menor = h;
                    achou = true;
                }
            }
        }
    }
}
