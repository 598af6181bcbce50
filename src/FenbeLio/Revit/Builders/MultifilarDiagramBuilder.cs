/*
 * Builds a multi-wire diagram of one electrical board in a legend view. Desenhar finds and
 * activates the annotation symbols, clears the view and collects the board's circuits.
 * MultifilarLayoutService then sorts those circuits into loose, individually protected, grouped
 * and spare sections. Before anything is placed, AgruparCircuitosPorFase runs once per RCD unit
 * and fills two dictionaries keyed by circuit id with the rounded RCD current and pole count; both
 * the circuit symbols and the group RCD symbols read them later. Symbols are stacked downward by a
 * shared cursorY that local functions advance. The board symbol, its green feed lines and a busbar
 * line are drawn around that stack. Every parameter write goes through helpers that skip missing
 * or read-only parameters and adapt to the parameter's storage type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using FenbeLio.Core;
using FenbeLio.Revit.Services;

namespace FenbeLio.Revit.Builders;

/// <summary>
/// Construtor do diagrama multifilar do quadro elétrico numa vista de legenda.
/// Insere as famílias de anotação do quadro, dos circuitos e dos DR e desenha as linhas de ligação.
/// </summary>
public static class MultifilarDiagramBuilder
{
    // Famílias de anotação (quadro, circuitos, DR).
    private const string FAM_QUADRO = "BrasaVo_Multifilar_Quadro";
    /// <summary>
    /// Symbols are matched by exact family name in BuscarSimbolo, so a loaded family with a
    /// different name is not found; the three circuit families are chosen per circuit type in
    /// DesenharTitleBlockMultifilar.
    /// </summary>
    private const string FAM_CIRC_MONO = "BrasaVo_Multifilar_Monofasico";
    private const string FAM_CIRC_BI = "BrasaVo_Multifilar_Bifasico";
    private const string FAM_CIRC_TRI = "BrasaVo_Multifilar_Trifasico";
    /// <summary>
    /// The RCD family is optional: without it the diagram is still drawn, only the group RCD
    /// symbols are left out.
    /// </summary>
    private const string FAM_DR = "BrasaVo_Multifilar_DR";

    /// <summary>
    /// Desenha o diagrama multifilar na legenda: quadro no topo, depois circuitos avulsos,
    /// individuais com DR, grupos de DR com seus circuitos e reservas, empilhados para baixo.
    /// </summary>
    /// <param name="circuitosComDR">Conjunto de circuitos com DR individual.</param>
    /// <param name="gruposDR">Lista de grupos de circuitos que compartilham um DR.</param>
    /// <param name="alimentacao">Alimentador de (Outro QD) quando aplicável; preenchido no quadro.</param>
    /// <param name="alimentacaoTipo">Tipo de alimentação do quadro.</param>
    public static void Desenhar(
        Document doc,
        View legendView,
        Element quadro,
        HashSet<ElementId>? circuitosComDR = null,
        List<List<ElementId>>? gruposDR = null,
        Element? alimentacao = null,
        AlimentacaoKind alimentacaoTipo = AlimentacaoKind.Nenhuma)
    {
        // Null arguments become empty collections, so the layout service and the loops below can
        // iterate without null checks.
        circuitosComDR ??= new HashSet<ElementId>();
        gruposDR ??= new List<List<ElementId>>();

        // These locals are captured by the local functions AvancarCursor and
        // CalcularAlturaTitleBlock at the end of the method; ALT_TAB and passoTitleBlock get their
        // real values only after the provisional measurement in step 5, before any cursor
        // movement.
        double ALT_TAB = 0;
        double passoTitleBlock = 0;
        // cursorY is the Y of the next symbol to place; it moves downward while stacking and is
        // raised only by the excess correction after the groups.
        double cursorY = 0;

        // Passo 1: verificar e ativar famílias.
        var symQuadro = BuscarSimbolo(doc, FAM_QUADRO);
        var symMono = BuscarSimbolo(doc, FAM_CIRC_MONO);
        var symBi = BuscarSimbolo(doc, FAM_CIRC_BI);
        var symTri = BuscarSimbolo(doc, FAM_CIRC_TRI);
        var symDR = BuscarSimbolo(doc, FAM_DR);

        // The RCD symbol is not part of this check, so a missing RCD family does not stop the
        // drawing, although the message still lists it among the families to load.
        if (symQuadro == null || symMono == null || symBi == null || symTri == null)
        {
            TaskDialog.Show("Diagrama Multifilar",
                $"Famílias de anotação não encontradas.\n\n" +
                $"Carregue: {FAM_QUADRO}, {FAM_CIRC_MONO}, {FAM_CIRC_BI}, {FAM_CIRC_TRI}, {FAM_DR}.");
            // Returning here happens before any deletion or creation, so the legend keeps its
            // previous content.
            return;
        }

        // Symbols must be active before NewFamilyInstance can place them; AtivarSimbolo
        // regenerates only when it actually activates one.
        AtivarSimbolo(doc, symQuadro);
        AtivarSimbolo(doc, symMono);
        AtivarSimbolo(doc, symBi);
        AtivarSimbolo(doc, symTri);
        if (symDR != null)
            AtivarSimbolo(doc, symDR);

        // Passo 2: limpar anotações e recoletar circuitos.
        LimparAnotacoesDeLegenda(doc, legendView);

        // Circuits arrive sorted by numeric prefix and then by full number text, so the layout
        // service receives them in natural order.
        var circuitos = ObterCircuitosDoQuadro(doc, quadro);
        // The result splits circuits into Avulsos, IndividuaisComDR, Grupos and Reservas, which
        // are drawn in that order below; its per-type counts also feed the board symbol.
        var layout = MultifilarLayoutService.Calcular(circuitos, circuitosComDR, gruposDR);

        // Passo 3: pré-processamento de corrente/polos do DR.
        // Chaves do dicionário: ElementId do circuito; valores: corrente/polos finais após agrupamento por fase.
        var cargasPorCircuito = new Dictionary<ElementId, double>();
        // Both dictionaries hold entries only for circuits that belong to an RCD unit; for any
        // other circuit the later TryGetValue reads yield a current of 0 and 0 poles.
        var polosDRPorCircuito = new Dictionary<ElementId, int>();

        // Individuais com DR próprio: cada circuito é agrupado sozinho.
        foreach (var infoDR in layout.IndividuaisComDR)
            AgruparCircuitosPorFase(new List<ElectricalSystem> { infoDR.Sistema }, cargasPorCircuito, polosDRPorCircuito);
        // Grupos: os circuitos do grupo compartilham o mesmo DR.
        foreach (var grupo in layout.Grupos)
            AgruparCircuitosPorFase(grupo.Circuitos.Select(c => c.Sistema).ToList(), cargasPorCircuito, polosDRPorCircuito);

        // The board phase count is the number of distinct phases A, B and C carrying current in
        // any circuit, falling back to the board's per-phase loads and finally to 1.
        int faseCount = ObterFasesQuadro(quadro, circuitos);

        // Passo 4: config do quadro (topo).
        FamilyInstance instanciaTopo = doc.Create.NewFamilyInstance(XYZ.Zero, symQuadro, legendView);
        // This call writes Num_Fases first, so for an OutroQD feed the write just below replaces
        // the board phase count with the feeder's.
        PreencherParametrosTopo(instanciaTopo, quadro, circuitos, layout, faseCount);

        // Circuito de alimentação (apenas se Outro QD).
        if (alimentacaoTipo == AlimentacaoKind.OutroQD && alimentacao != null)
        {
            // The feeder element's name and its own phase count from ObterFases are written only
            // when the board is fed from another board and a feeder element was given.
            PreencherParametroString(instanciaTopo, "Circuito de Alimentação", alimentacao.Name);
            PreencherParametroInteiro(instanciaTopo, "Num_Fases", ObterFases(alimentacao));
        }

        // Regenera para calcular bounding box real da instância recém-criada.
        doc.Regenerate();

        // The bounding box reflects the new instance only after the Regenerate above; when Revit
        // returns null, the green feed lines are skipped.
        var boundingBoxTopo = instanciaTopo.get_BoundingBox(legendView);
        if (boundingBoxTopo != null)
        {
            // Fixed distances in meters are converted to internal units; the horizontal width
            // depends on whether the board has exactly 2 phases, and for 2 phases the horizontal
            // segment is also moved 0.125 m lower.
            double offsetRede = UnitUtils.ConvertToInternalUnits(4.2946, UnitTypeId.Meters);
            double largura = UnitUtils.ConvertToInternalUnits(faseCount == 2 ? 6.714 : 6.839, UnitTypeId.Meters);
            double altura = UnitUtils.ConvertToInternalUnits(4.7475, UnitTypeId.Meters);
            double tamanhoL = faseCount == 2 ? -UnitUtils.ConvertToInternalUnits(0.125, UnitTypeId.Meters) : 0;

            // The three segments form one path: down the left edge from offsetRede below the box
            // top to the box bottom, then right to largura past the box, then vertically to altura
            // below the box top.
            XYZ pontoInferior = new XYZ(boundingBoxTopo.Min.X, boundingBoxTopo.Max.Y - offsetRede, 0);
            XYZ ponto1 = new XYZ(boundingBoxTopo.Min.X, boundingBoxTopo.Min.Y + tamanhoL, 0);
            XYZ ponto2 = new XYZ(boundingBoxTopo.Max.X + largura, boundingBoxTopo.Min.Y + tamanhoL, 0);
            XYZ ponto3 = new XYZ(boundingBoxTopo.Max.X + largura, boundingBoxTopo.Max.Y - altura, 0);

            DetailCurve linha1 = doc.Create.NewDetailCurve(legendView, Line.CreateBound(pontoInferior, ponto1));
            DetailCurve linha2 = doc.Create.NewDetailCurve(legendView, Line.CreateBound(ponto1, ponto2));
            DetailCurve linha3 = doc.Create.NewDetailCurve(legendView, Line.CreateBound(ponto2, ponto3));

            // The green colour is an element override stored on the legend view for each of the
            // three lines, not a change to the line style.
            var ogsVerde = new OverrideGraphicSettings();
            ogsVerde.SetProjectionLineColor(new Color(0, 200, 0));
            legendView.SetElementOverrides(linha1.Id, ogsVerde);
            legendView.SetElementOverrides(linha2.Id, ogsVerde);
            legendView.SetElementOverrides(linha3.Id, ogsVerde);
        }

        // Passo 5: medir a tabela de circuito numa instância provisória (valores padrão se não houver circuitos).
        ALT_TAB = UnitUtils.ConvertToInternalUnits(10.0, UnitTypeId.Millimeters);
        double LARG_TAB = UnitUtils.ConvertToInternalUnits(50.0, UnitTypeId.Millimeters);

        if (circuitos.Count > 0)
        {
            // A provisional single-phase symbol is placed 1000 table heights below the origin and
            // deleted after measuring. Only that family is measured, and its height becomes
            // ALT_TAB for every circuit type.
            var tabelaPlaceholder = doc.Create.NewFamilyInstance(new XYZ(0, -ALT_TAB * 1000, 0), symMono, legendView);
            doc.Regenerate();
            var bboxTab = tabelaPlaceholder.get_BoundingBox(legendView);
            if (bboxTab != null)
            {
                double altAtual = bboxTab.Max.Y - bboxTab.Min.Y;
                double largAtual = bboxTab.Max.X - bboxTab.Min.X;
                // Only positive measurements replace the defaults.
                if (altAtual > 0) ALT_TAB = altAtual;
                if (largAtual > 0) LARG_TAB = largAtual;
            }
            doc.Delete(tabelaPlaceholder.Id);
        }

        // The lateral offset is 0.00001 of the table width, about 1.6e-6 ft for a 50 mm table, so
        // circuit symbols sit practically on X = 0; the sign is chosen per side in
        // DesenharTitleBlockMultifilar, and lateralVert is the negative offset used for group RCD
        // symbols.
        double larguraX = LARG_TAB * 0.00001;
        double lateralVert = -LARG_TAB * 0.00001;
        double GAP_CIRC = ALT_TAB;
        // passoTitleBlock is ALT_TAB / 3.5. With ALT_TAB = 10 mm it is about 2.86 mm, so a
        // single-phase group circuit takes exactly 10 mm, a two-phase one about 12.9 mm and a
        // three-phase one about 15.7 mm.
        passoTitleBlock = ALT_TAB / 3.5;
        // Stacking starts half a table height below the origin, where the board symbol was
        // inserted.
        cursorY = -ALT_TAB * 0.5;

        // 1. Circuitos avulsos — sempre sem DR
        foreach (var infoEsq in layout.Avulsos)
        {
            // Loose circuits are drawn with temDR false, and each takes exactly one table height
            // whatever its type.
            DesenharTitleBlockMultifilar(doc, legendView, infoEsq, cursorY, larguraX,
                symMono, symBi, symTri, false, faseCount,
                cargasPorCircuito,
                polosDRPorCircuito);
            AvancarCursor();
        }

        // 2. Individuais, cada com seu DR próprio
        if (layout.IndividuaisComDR.Count > 0 && layout.Avulsos.Count > 0)
            cursorY -= GAP_CIRC; // Gap entre avulsos e individuais com DR
        // The gap above is added only when both sections have circuits. Here temDR is true, so
        // each symbol shows its own RCD with the current and poles computed for that circuit
        // alone.
        foreach (var infoDR in layout.IndividuaisComDR)
        {
            DesenharTitleBlockMultifilar(doc, legendView, infoDR, cursorY, larguraX,
                symMono, symBi, symTri, true, faseCount,
                cargasPorCircuito, polosDRPorCircuito);
            AvancarCursor();
        }

        // 3. Grupos com DR
        for (int gIdx = 0; gIdx < layout.Grupos.Count; gIdx++)
        {
            var grupo = layout.Grupos[gIdx];
            // Every group, the first included, starts one table height lower, so a group never
            // touches the section above it.
            cursorY -= GAP_CIRC; // Gap entre grupos com DR

            // DR do grupo, acima dos circuitos do grupo
            if (symDR != null)
            {
                XYZ posTitleBlockDR = new XYZ(lateralVert, cursorY, 0);
                var instDR = doc.Create.NewFamilyInstance(posTitleBlockDR, symDR, legendView);
                // The values are read from the dictionaries that were already filled for the whole
                // group, so the RCD symbol shows the same current and poles as its member
                // circuits.
                PreencherParametrosDR(doc, instDR, grupo.Circuitos, faseCount, cargasPorCircuito, polosDRPorCircuito);
            }
            // The cursor advances even when no RCD symbol was placed, so the spacing does not
            // depend on the RCD family being loaded.
            AvancarCursor();

            // An extra 20 cm drop applies only to a three-phase circuit in the first position of a
            // group; it lowers that symbol without moving the cursor itself.
            double groupGap = UnitUtils.ConvertToInternalUnits(20.0, UnitTypeId.Centimeters);

            for (int i = 0; i < grupo.Circuitos.Count; i++)
            {
                var info = grupo.Circuitos[i];
                double cirLat = (i == 0 && info.Tipo == TipoCircuito.Trifasico) ? cursorY - groupGap : cursorY;

                // Group circuits get temDR false because the protection is shown by the group RCD
                // symbol above them.
                DesenharTitleBlockMultifilar(doc, legendView, info, cirLat, larguraX,
                    symMono, symBi, symTri, false, faseCount,
                    cargasPorCircuito, polosDRPorCircuito);
                // Group circuits advance by a type-dependent height rather than ALT_TAB. With
                // ALT_TAB = 10 mm, a group of one three-phase and two single-phase circuits moves
                // the cursor about 15.7 + 10 + 10 = 35.7 mm.
                cursorY -= CalcularAlturaTitleBlock(info.Tipo);
            }
        }

        // Devolve o excesso de altura do último circuito do último grupo.
        if (layout.Grupos.Count > 0 && layout.Grupos.Last().Circuitos.Count > 0)
        {
            // The excess is the extra height taken by a two- or three-phase last circuit, and it
            // is given back so the spares start as if that circuit had taken one ALT_TAB. For a
            // three-phase last circuit with ALT_TAB = 10 mm, the excess is 15.7 - 10 = about 5.7
            // mm; for a single-phase one it is 0 and nothing changes.
            double excesso = CalcularAlturaTitleBlock(layout.Grupos.Last().Circuitos.Last().Tipo) - ALT_TAB;
            if (excesso > 0)
                cursorY += excesso;
        }

        // 4. Reservas
        if (layout.Reservas.Count > 0)
            cursorY -= GAP_CIRC * 0.1;

        // Spares follow a gap of one tenth of a table height and are drawn without RCD.
        // PreencherParametrosCircuito blanks the number and zeroes power and breaker of any
        // circuit named Reserva.
        foreach (var infoRes in layout.Reservas)
        {
            DesenharTitleBlockMultifilar(doc, legendView, infoRes, cursorY, larguraX,
                symMono, symBi, symTri, false, faseCount,
                cargasPorCircuito,
                polosDRPorCircuito);
            AvancarCursor();
        }

        // 5. Linha de barramento principal em X=0, do topo até o último titleblock.
        {
            // Any exception while drawing the busbar is swallowed, so the symbols already placed
            // stay in the document.
            try
            {
                // The busbar ends one table height above the cursor, at the top of the last placed
                // slot. With three loose circuits and ALT_TAB = 10 mm, the cursor is at -35 mm and
                // the line runs from 0 to -25 mm.
                double lastYFinal = cursorY + ALT_TAB;

                XYZ pInicial = new XYZ(0, 0, 0);
                XYZ pFinal = new XYZ(0, lastYFinal, 0);

                // A near-zero length skips the line, because Line.CreateBound rejects segments
                // shorter than Revit's tolerance.
                if (pInicial.DistanceTo(pFinal) > 0.000001)
                {
                    doc.Create.NewDetailCurve(legendView, Line.CreateBound(pInicial, pFinal));
                }
            }
            catch
            {
                // Falha ao desenhar o barramento não interrompe a execução.
            }
        }

        // Avança o cursor uma altura de tabela para baixo.
        void AvancarCursor()
        {
            // Every section calls this, and each call moves the cursorY captured from Desenhar.
            cursorY -= ALT_TAB;
        }

        // Altura ocupada por um circuito do grupo conforme o tipo.
        double CalcularAlturaTitleBlock(TipoCircuito tipo)
        {
            // Heights are multiples of passoTitleBlock = ALT_TAB / 3.5, so single-phase and any
            // unlisted type take exactly ALT_TAB.
            return tipo switch
            {
                TipoCircuito.Bifasico  => 4.5 * passoTitleBlock,
                TipoCircuito.Trifasico => 5.5 * passoTitleBlock,
                _                      => 3.5 * passoTitleBlock
            };
        }
    }

    /// <summary>
    /// Insere a família de circuito correspondente ao tipo e preenche seus parâmetros.
    /// </summary>
    private static void DesenharTitleBlockMultifilar(
        Document doc,
        View view,
        CircuitoMultifilarInfo info,
        double origemY,
        double offsetLateral,
        FamilySymbol symMono,
        FamilySymbol symBi,
        FamilySymbol symTri,
        bool temDR,
        int fasesQuadro,
        Dictionary<ElementId, double> cargasPorCircuito,
        Dictionary<ElementId, int> polosDRPorCircuito)
    {
        // Any type other than two- or three-phase uses the single-phase family.
        FamilySymbol symbolCorreto = info.Tipo switch
        {
            TipoCircuito.Bifasico  => symBi,
            TipoCircuito.Trifasico => symTri,
            _                      => symMono
        };

        // Right-side circuits get the positive lateral offset and the others the negative one; the
        // same Direita flag is also written to the symbol as a parameter.
        double offsetAbertura = info.Direita
            ? offsetLateral // Direita positivo
            : -offsetLateral; // Esquerda negativo

        XYZ posInsercao = new XYZ(offsetAbertura, origemY, 0);

        var instancia = doc.Create.NewFamilyInstance(posInsercao, symbolCorreto, view);
        // origemY is the cursor, or the cursor minus 20 cm for a three-phase circuit first in its
        // group.
        PreencherParametrosCircuito(instancia, info, temDR, fasesQuadro, cargasPorCircuito, polosDRPorCircuito);
    }

    // ======================================================================
    // Métodos auxiliares de cálculo e preenchimento
    // ======================================================================

    /// <summary>
    /// Escolhe o próximo padrão comercial de disjuntor maior ou igual à corrente.
    /// Lista comercial: 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125.
    /// </summary>
    private static readonly int[] DISJUNTORES_COMERCIAIS = { 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125 };

    /// <summary>
    /// The scan over the ascending table returns the first rating at or above the current: 17.3 A
    /// gives 20, exactly 16 gives 16 and 0 gives 6. Above 125 A it returns 125.
    /// </summary>
    private static int SelecionarDisjuntorComercial(double correnteNecessaria)
    {
        foreach (int padrao in DISJUNTORES_COMERCIAIS)
        {
            if (padrao >= correnteNecessaria)
                return padrao;
        }
        // Fallback: maior padrão comercial se ultrapassar todos.
        return DISJUNTORES_COMERCIAIS[DISJUNTORES_COMERCIAIS.Length - 1];
    }

    /// <summary>
    /// This is a bit set of phases that carry current; combining with |= counts each phase once,
    /// however many circuits use it.
    /// </summary>
    [Flags]
    private enum FaseFlags
    {
        None = 0,
        A = 1,
        B = 2,
        C = 4
    }

    /// <summary>
    /// Calcula quantos polos DR mostrar: 4 com três fases, 4 com duas fases e neutro,
    /// 2 nos demais casos.
    /// </summary>
    private static int CalcularPolosDR(FaseFlags faseFlags, bool temNeutro)
    {
        // The bits A, B and C are counted. A unit that loads phases A and B with a neutral wire
        // gives 2 phases with neutral and so 4 poles; the same unit without a neutral gives 2
        // poles.
        int phaseCount = ((faseFlags & FaseFlags.A) != 0 ? 1 : 0) +
                         ((faseFlags & FaseFlags.B) != 0 ? 1 : 0) +
                         ((faseFlags & FaseFlags.C) != 0 ? 1 : 0);

        if (phaseCount >= 3)
            return 4;
        if (phaseCount == 2)
            return temNeutro ? 4 : 2;
        return 2;
    }

    /// <summary>
    /// Extrai o número do circuito para ordenação natural (ignora letras no sufixo).
    /// Ex: "2a" → 2, "10" → 10, "1b" → 1.
    /// </summary>
    private static int ExtrairNumeroCircuito(string? num)
    {
        // Empty input, and text without a leading digit such as "A3", sort last as int.MaxValue. A
        // digit run too long for int also fails TryParse and maps to int.MaxValue.
        if (string.IsNullOrEmpty(num)) return int.MaxValue;
        var digitos = new string(num.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digitos, out int n) ? n : int.MaxValue;
    }

    /// <summary>
    /// Lê a bitola (seção em mm²) do sistema nos parâmetros de projeto, com fallback
    /// para o tamanho de fio nativo.
    /// </summary>
    private static double ObterBitolaCondutor(ElectricalSystem sistema)
    {
        // Names are tried in order and the first usable one wins. A number parameter is returned
        // as stored, even zero, while a text one is used only when it parses to a positive number.
        string[] nomesParam =
        {
            "Seção do Condutor Adotado (mm²)",
            "Seção do Condutor Adotado",
            "Seção do Condutor",
            "Bitola",
            "Bitola_Circuito"
        };

        foreach (var nomeParam in nomesParam)
        {
            var param = sistema.LookupParameter(nomeParam);
            if (param == null || !param.HasValue) continue;

            // Number: em mm²
            if (param.StorageType == StorageType.Double)
                return param.AsDouble();

            // String: remover sufixos como "mm²" ou "mm" e converter
            if (param.StorageType == StorageType.String)
            {
                string valorStr = param.AsString();
                double num = ParseNumeroDoTexto(valorStr);
                if (num > 0) return num;
            }
        }

        // Fallback final: tamanho de fio nativo (texto).
        var presetParam = sistema.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM);
        // The built-in wire size text is the last source. A result of 0 means no section was
        // found, which PreencherParametroBitola writes as an empty text.
        if (presetParam != null && presetParam.HasValue && presetParam.StorageType == StorageType.String)
        {
            string valorTxt = presetParam.AsString();
            double num = ParseNumeroDoTexto(valorTxt);
            if (num > 0) return num;
        }

        return 0;
    }

    /// <summary>
    /// Extrai número de uma string, removendo caracteres não-numéricos (como #, mm²).
    /// </summary>
    private static double ParseNumeroDoTexto(string? texto)
    {
        // Commas become dots and every character other than an ASCII-style decimal digit or dot is
        // dropped before parsing, so "2,5 mm²" becomes 2.5. Text with two dots fails to parse and
        // returns 0.
        if (string.IsNullOrWhiteSpace(texto)) return 0;

        // Remover tudo que não é dígito ou ponto (vírgula vira ponto)
        var numeroLimpo = new System.Text.StringBuilder();
        string textoInvariante = texto.Replace(',', '.');
        foreach (char c in textoInvariante)
        {
            if (char.IsDigit(c) || c == '.')
                numeroLimpo.Append(c);
        }

        return double.TryParse(numeroLimpo.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double resultado) ? resultado : 0;
    }

    /// <summary>Lê parâmetro inteiro.</summary>
    private static int ObterParamInteger(Element elem, BuiltInParameter bip)
    {
        // A missing or empty parameter reads as 0.
        var p = elem.get_Parameter(bip);
        if (p == null || !p.HasValue) return 0;
        return p.AsInteger();
    }

    /// <summary>Lê parâmetro double bruto. Retorna 0 se ausente.</summary>
    private static double ObterParamDouble(Element elem, BuiltInParameter bip)
    {
        var p = elem.get_Parameter(bip);
        if (p == null || !p.HasValue) return 0;
        return p.AsDouble();
    }

    /// <summary>Lê parâmetro de corrente em Ampères. Retorna 0 se ausente, NaN ou negativo.</summary>
    private static double ObterCorrenteAmperes(Element elem, BuiltInParameter bip)
    {
        // The NaN and negative check runs on the internal value before conversion to amperes;
        // absent parameters already come back as 0 from ObterParamDouble.
        double valor = ObterParamDouble(elem, bip);
        if (double.IsNaN(valor) || valor < 0) return 0;
        return UnitUtils.ConvertFromInternalUnits(valor, UnitTypeId.Amperes);
    }

    /// <summary>
    /// Lê parâmetro double por nome de LookupParameter.
    /// </summary>
    private static double ObterParamDouble(Element elem, string nome)
    {
        // The raw internal-unit value is returned, so callers such as PreencherParametrosTopo
        // convert units themselves; an absent or empty parameter gives 0.
        var p = elem.LookupParameter(nome);
        if (p == null || !p.HasValue) return 0;
        return p.AsDouble();
    }

    /// <summary>
    /// Lê a carga aparente (VA) por fase do QD. Procura BuiltIns conhecidos primeiro
    /// e cai para LookupParameter com texto legível (ex: "Carga aparente fase A").
    /// </summary>
    private static double ObterCargaPorFase(Element elem, char fase)
    {
        string faseChar = fase.ToString();

        // 1) BuiltIns que podem conter o valor, conforme a versão.
        foreach (var nomeBip in new[]
        {
            $"RBS_ELEC_APPARENT_LOAD_PHASE{faseChar}",
            $"RBS_ELEC_PANEL_TOTALLOAD_PHASE{faseChar}_PARAM",
            $"RBS_ELEC_PANELBOARD_TOTAL_LOAD_PHASE{faseChar}"
        })
        {
            // Names are resolved at run time with Enum.TryParse, so a name the loaded enum lacks
            // is skipped rather than breaking the build; exceptions from get_Parameter are
            // swallowed too.
            if (Enum.TryParse<BuiltInParameter>(nomeBip, out var bip))
            {
                try
                {
                    var p = elem.get_Parameter(bip);
                    if (p != null && p.HasValue)
                    {
                        double v = LerValorAparenteVA(p);
                        // A zero value does not end the search, so the next built-in name and then
                        // the named parameter are still tried.
                        if (v != 0) return v;
                    }
                }
                catch { /* ignorar e tentar outros */ }
            }
        }

        // 2) LookupParameter legível como último recurso.
        var pNome = elem.LookupParameter($"Carga aparente fase {fase}");
        // The named fallback is returned even when it reads as zero.
        if (pNome != null && pNome.HasValue)
            return LerValorAparenteVA(pNome);

        return 0;
    }

    /// <summary>
    /// Lê o valor exibido pelo projeto (ValueString). Fallback para conversão em VoltAmperes.
    /// </summary>
    private static double LerValorAparenteVA(Parameter p)
    {
        // The display string comes first, so the number follows the project's display units. Only
        // when that string is blank or has no digits is the internal value converted to
        // volt-amperes.
        string? valorHumano = null;
        try { valorHumano = p.AsValueString(); } catch { }

        if (!string.IsNullOrWhiteSpace(valorHumano))
        {
            // Extrair apenas o primeiro número da string (ignora "VA", "kVA", "A", etc).
            var numero = new System.Text.StringBuilder();
            bool temPonto = false;
            // The first run of digits is taken, with at most one decimal separator that may be a
            // dot or a comma, and reading stops at the next other character. "220,5 VA" yields
            // 220.5 and "3 kVA" yields 3.
            foreach (char c in valorHumano)
            {
                if (char.IsDigit(c)) numero.Append(c);
                else if ((c == '.' || c == ',') && numero.Length > 0 && !temPonto) { numero.Append('.'); temPonto = true; }
                else if (numero.Length > 0) break; // terminou o valor
            }
            if (numero.Length > 0 &&
                double.TryParse(numero.ToString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double v))
                return v;
        }

        // Fallback: converte de unidades internas para VA.
        try { return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.VoltAmperes); }
        catch { return 0; }
    }

    /// <summary>Lê parâmetro string.</summary>
    private static string? ObterParamString(Element elem, BuiltInParameter bip)
    {
        // The result is null when the parameter is absent, and the caller then uses the system
        // name.
        var p = elem.get_Parameter(bip);
        return p?.AsString();
    }

    /// <summary>Preenche um parâmetro string no titleblock se existir e não for readonly.</summary>
    private static void PreencherParametroString(FamilyInstance inst, string nomeParam, string? valor)
    {
        // Nothing happens when the family lacks the parameter, when it is read-only or when its
        // storage is not text; a null value is written as an empty string.
        var p = inst.LookupParameter(nomeParam);
        if (p != null && !p.IsReadOnly)
        {
            if (p.StorageType == StorageType.String)
                p.Set(valor ?? "");
        }
    }

    /// <summary>Preenche um parâmetro inteiro no titleblock se existir e não for readonly.</summary>
    private static void PreencherParametroInteiro(FamilyInstance inst, string nomeParam, int valor)
    {
        // Integer storage receives the value directly and number storage receives it as a double,
        // so one name works with either definition; other storage types are ignored.
        var p = inst.LookupParameter(nomeParam);
        if (p != null && !p.IsReadOnly)
        {
            if (p.StorageType == StorageType.Integer)
                p.Set(valor);
            else if (p.StorageType == StorageType.Double)
                p.Set((double)valor);
        }
    }

    /// <summary>Preenche um parâmetro double no titleblock se existir e não for readonly.</summary>
    private static void PreencherParametroDouble(FamilyInstance inst, string nomeParam, double valor)
    {
        // Integer storage receives Math.Round's default midpoint-to-even result, so 2.5 becomes 2
        // and 3.5 becomes 4.
        var p = inst.LookupParameter(nomeParam);
        if (p != null && !p.IsReadOnly)
        {
            if (p.StorageType == StorageType.Double)
                p.Set(valor);
            else if (p.StorageType == StorageType.Integer)
                p.Set((int)Math.Round(valor));
        }
    }

    /// <summary>Preenche um parâmetro bool no titleblock se existir e não for readonly.</summary>
    private static void PreencherParametroBool(FamilyInstance inst, string nomeParam, bool valor)
    {
        // Only integer storage, which is the form of Revit Yes/No parameters, is written, as 1 or
        // 0.
        var p = inst.LookupParameter(nomeParam);
        if (p != null && !p.IsReadOnly)
        {
            if (p.StorageType == StorageType.Integer)
                p.Set(valor ? 1 : 0);
        }
    }

    /// <summary>
    /// Preenche a bitola: número direto ou texto "#seção" (vazio quando não há seção).
    /// </summary>
    private static void PreencherParametroBitola(FamilyInstance inst, string nomeParam, double valor)
    {
        // A number parameter receives the section as it is, including 0. A text parameter receives
        // "#" plus the value in pt-BR format, so 2.5 becomes "#2,5" and 10 becomes "#10"; a value
        // of 0 or less gives an empty string.
        var p = inst.LookupParameter(nomeParam);
        if (p == null || p.IsReadOnly)
            return;

        if (p.StorageType == StorageType.Double)
        {
            p.Set(valor);
            return;
        }

        if (p.StorageType == StorageType.String)
        {
            if (valor <= 0)
            {
                p.Set("");
                return;
            }
            string texto = "#" + valor.ToString("0.##", new System.Globalization.CultureInfo("pt-BR"));
            p.Set(texto);
        }
    }

    /// <summary>
    /// Preenche o titleblock de DR do grupo com a corrente e os polos já calculados
    /// para o grupo e a contagem de circuitos por tipo.
    /// </summary>
    private static void PreencherParametrosDR(
        Document doc,
        FamilyInstance inst,
        List<CircuitoMultifilarInfo> circuitos,
        int fasesQuadro,
        Dictionary<ElementId, double> cargasPorCircuito,
        Dictionary<ElementId, int> polosDRPorCircuito)
    {
        doc.Regenerate();

        double maiorCarga = 0;
        int polosDRGrupo = 0;
        if (circuitos.Count > 0)
        {
            // The group's current and poles are read from its first circuit, and both stay 0 for
            // an empty group. maiorCarga holds a current in amperes already rounded to a
            // commercial rating.
            var primeiroId = circuitos[0].Sistema.Id;
            cargasPorCircuito.TryGetValue(primeiroId, out maiorCarga);
            polosDRPorCircuito.TryGetValue(primeiroId, out polosDRGrupo);
        }

        // Per-type counts of the group's circuits are written, together with the total, under both
        // the Num_ and N_ names.
        int nMono = circuitos.Count(c => c.Tipo == TipoCircuito.Monofasico);
        int nBi = circuitos.Count(c => c.Tipo == TipoCircuito.Bifasico);
        int nTri = circuitos.Count(c => c.Tipo == TipoCircuito.Trifasico);

        PreencherParametrosInteiros(inst, fasesQuadro, polosDRGrupo, maiorCarga, circuitos.Count, nMono, nBi, nTri);
        doc.Regenerate();
    }

    private static void PreencherParametrosInteiros(
        FamilyInstance inst,
        int fasesQuadro,
        int polosDR,
        double maiorCarga,
        int totalCircuitos,
        int nMono,
        int nBi,
        int nTri)
    {
        // Each value is written under every listed name, and names missing from the instance are
        // skipped by the fill helpers. Both spellings, and both DR_Corrente and DR, get identical
        // values.
        PreencherParametroInteiro(inst, "Num_Fases_Quadro", fasesQuadro);
        PreencherParametroInteiro(inst, "Num_Fases", fasesQuadro);
        PreencherParametroInteiro(inst, "N_Polos_DR", polosDR);
        PreencherParametroDouble(inst, "DR_Corrente", maiorCarga);
        PreencherParametroDouble(inst, "DR", maiorCarga);
        PreencherParametroInteiro(inst, "Num_Circuitos", totalCircuitos);
        PreencherParametroInteiro(inst, "Num_Circ_Mono", nMono);
        PreencherParametroInteiro(inst, "Num_Circ_Bi", nBi);
        PreencherParametroInteiro(inst, "Num_Circ_Tri", nTri);
        PreencherParametroInteiro(inst, "N_Circ_Mono", nMono);
        PreencherParametroInteiro(inst, "N_Circ_Bi", nBi);
        PreencherParametroInteiro(inst, "N_Circ_Tri", nTri);
    }

    /// <summary>
    /// Extrai o número de fases de um elemento pelo parâmetro "N° de Fases",
    /// com fallback para verificação de cargas A/B/C.
    /// </summary>
    private static int ObterFases(Element sistema)
    {
        // The named parameter counts only when it holds 1 to 3, read as an integer or a rounded
        // number. Otherwise the number of phases with positive load decides, so loads on A and C
        // give 2, and no load at all gives 1.
        var faseParam = sistema.LookupParameter("N° de Fases");
        if (faseParam != null && faseParam.HasValue)
        {
            int fases = 0;
            if (faseParam.StorageType == StorageType.Integer)
                fases = faseParam.AsInteger();
            else if (faseParam.StorageType == StorageType.Double)
                fases = (int)Math.Round(faseParam.AsDouble());

            if (fases >= 1 && fases <= 3) return fases;
        }

        // Fallback: verificar cargas A/B/C para inferir número de fases.
        int fallback = 0;
        if (ObterCargaPorFase(sistema, 'A') > 0) fallback++;
        if (ObterCargaPorFase(sistema, 'B') > 0) fallback++;
        if (ObterCargaPorFase(sistema, 'C') > 0) fallback++;
        return fallback == 0 ? 1 : fallback;
    }

    private static int ObterFasesQuadro(Element quadro, List<ElectricalSystem> circuitos)
    {
        // A phase counts when any circuit of the board has positive apparent current on it.
        // Single-phase circuits on A and B with nothing on C give 2.
        var flags = FaseFlags.None;
        if (circuitos != null)
        {
            foreach (var c in circuitos)
            {
                if (ObterCorrenteAmperes(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM) > 0) flags |= FaseFlags.A;
                if (ObterCorrenteAmperes(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEB_PARAM) > 0) flags |= FaseFlags.B;
                if (ObterCorrenteAmperes(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEC_PARAM) > 0) flags |= FaseFlags.C;
            }
        }

        int count = ((flags & FaseFlags.A) != 0 ? 1 : 0) + ((flags & FaseFlags.B) != 0 ? 1 : 0) + ((flags & FaseFlags.C) != 0 ? 1 : 0);
        // The board's own per-phase loads decide only when no circuit shows phase current; if both
        // sources give zero phases, the result is 1.
        if (count == 0)
        {
            double faseA = ObterCargaPorFase(quadro, 'A');
            double faseB = ObterCargaPorFase(quadro, 'B');
            double faseC = ObterCargaPorFase(quadro, 'C');
            if (faseA > 0) count++;
            if (faseB > 0) count++;
            if (faseC > 0) count++;
        }

        return count == 0 ? 1 : count;
    }

    private static void PreencherParametrosTopo(
        FamilyInstance inst,
        Element quadro,
        List<ElectricalSystem> circuitos,
        LayoutMultifilarResult layout,
        int faseCount)
    {
        // Every counter is first reset to 0 and then written again with the final value below; the
        // Num_ and N_ names receive the same numbers.
        PreencherParametroString(inst, "Nome do Quadro de Medição", quadro.Name);
        PreencherParametroInteiro(inst, "Num_Circ_Mono", 0);
        PreencherParametroInteiro(inst, "Num_Circ_Bi", 0);
        PreencherParametroInteiro(inst, "Num_Circ_Tri", 0);
        PreencherParametroInteiro(inst, "Num_DR_Mono", 0);
        PreencherParametroInteiro(inst, "Num_DR_Bi", 0);
        PreencherParametroInteiro(inst, "Num_DR_Tri", 0);
        PreencherParametroInteiro(inst, "N_DR_Mono", 0);
        PreencherParametroInteiro(inst, "N_DR_Bi", 0);
        PreencherParametroInteiro(inst, "N_DR_Tri", 0);

        PreencherParametroInteiro(inst, "Num_Fases", faseCount);
        PreencherParametroInteiro(inst, "Num_Circ_Mono", layout.NumCircMono);
        PreencherParametroInteiro(inst, "Num_Circ_Bi", layout.NumCircBi);
        PreencherParametroInteiro(inst, "Num_Circ_Tri", layout.NumCircTri);
        // The count of groups is reported as three-phase RCDs and the single- and two-phase RCD
        // counts stay 0; individually protected circuits are not counted here.
        int drTri = layout.Grupos.Count;
        PreencherParametroInteiro(inst, "Num_DR_Mono", 0);
        PreencherParametroInteiro(inst, "Num_DR_Bi", 0);
        PreencherParametroInteiro(inst, "Num_DR_Tri", drTri);
        PreencherParametroInteiro(inst, "N_DR_Mono", 0);
        PreencherParametroInteiro(inst, "N_DR_Bi", 0);
        PreencherParametroInteiro(inst, "N_DR_Tri", drTri);

        // These are the board's per-phase apparent loads, and their sum is written as installed
        // power; a phase without a readable load adds 0.
        double faseA = ObterCargaPorFase(quadro, 'A');
        double faseB = ObterCargaPorFase(quadro, 'B');
        double faseC = ObterCargaPorFase(quadro, 'C');

        PreencherParametroDouble(inst, "Pot. Fase A", faseA);
        PreencherParametroDouble(inst, "Pot. Fase B", faseB);
        PreencherParametroDouble(inst, "Pot. Fase C", faseC);
        PreencherParametroDouble(inst, "Pot. Inst", faseA + faseB + faseC);

        // The connected current is read by name, converted to amperes and passed to
        // DisjuntoresComerciais.SelecionarComercial. The surge protector breaker goes through the
        // same call with half of that result.
        double corrQuadroAmp = UnitUtils.ConvertFromInternalUnits(ObterParamDouble(quadro, "Total de corrente conectada"), UnitTypeId.Amperes);
        int qdPadrao = DisjuntoresComerciais.SelecionarComercial(corrQuadroAmp);
        int dpsPadrao = DisjuntoresComerciais.SelecionarComercial(qdPadrao / 2.0);

        PreencherParametroDouble(inst, "Disjuntor", qdPadrao);
        PreencherParametroString(inst, "Disj_DPS_Corrente", dpsPadrao.ToString());
        PreencherParametroDouble(inst, "Corrente_DPS", 45.0);
        PreencherParametroDouble(inst, "Tensao DPS", 275.0);

        // Any board with fewer than 3 phases, single-phase included, is written as 2 in the
        // incoming cable text ("2#10(10) + 10 mm²"); 3 or more gives "3#10(10) + 10 mm²".
        int numFasesQd = faseCount >= 3 ? 3 : 2;
        PreencherParametroString(inst, "Bitola_Conduite", "40");
        PreencherParametroString(inst, "Bitola_Cabos_Entrada", $"{numFasesQd}#10(10) + 10 mm²");
    }

    private static void PreencherParametrosCircuito(
        FamilyInstance inst,
        CircuitoMultifilarInfo info,
        bool comDR,
        int fasesQuadro,
        Dictionary<ElementId, double> cargasPorCircuito,
        Dictionary<ElementId, int> polosDRPorCircuito)
    {
        var sistema = info.Sistema;

        PreencherParametroInteiro(inst, "Num_Fases_Quadro", fasesQuadro);

        // Descrição: nome do circuito, com fallback para o nome do sistema.
        string? nomeCircuito = ObterParamString(sistema, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME) ?? sistema.Name;

        // Reserva não leva número de circuito.
        bool ehReserva = string.Equals((nomeCircuito ?? "").Trim(), "Reserva", StringComparison.OrdinalIgnoreCase);
        PreencherParametroString(inst, "Num_Circuito", ehReserva ? "" : sistema.CircuitNumber);
        PreencherParametroString(inst, "Nome_Circuito", nomeCircuito);
        PreencherParametroString(inst, "Descricao", nomeCircuito);

        PreencherParametroBool(inst, "Direita", info.Direita);

        // Primeira fase (A/B/C) validada para o tipo do circuito.
        string? primeiraFase = MultifilarLayoutService.ValidarPrimeiraFase(info.PrimeiraFase, info.Tipo);
        PreencherParametroString(inst, "Primeira_Fase", primeiraFase);

        // Potência e Disjuntor.
        double potenciaVA = UnitUtils.ConvertFromInternalUnits(ObterParamDouble(sistema, BuiltInParameter.RBS_ELEC_APPARENT_LOAD), UnitTypeId.VoltAmperes);
        PreencherParametroDouble(inst, "Potencia", ehReserva ? 0 : potenciaVA);
        double disjuntor = UnitUtils.ConvertFromInternalUnits(ObterParamDouble(sistema, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM), UnitTypeId.Amperes);
        PreencherParametroDouble(inst, "Disjuntor", ehReserva ? 0 : disjuntor);

        // Bitola do condutor.
        double secao = ObterBitolaCondutor(sistema);
        PreencherParametroBitola(inst, "Secao_Circuito", secao);

        // DR: corrente e polos pré-calculados por agrupamento.
        bool temDR = !ehReserva && comDR;
        PreencherParametroBool(inst, "Tem_DR", temDR);
        double correnteOriginal;
        cargasPorCircuito.TryGetValue(sistema.Id, out correnteOriginal);
        int polosOriginal;
        polosDRPorCircuito.TryGetValue(sistema.Id, out polosOriginal);
        PreencherParametroDouble(inst, "DR_Corrente", correnteOriginal);
        PreencherParametroDouble(inst, "DR", correnteOriginal); // DR aceita double (A)
        PreencherParametroInteiro(inst, "N_Polos_DR", polosOriginal);
    }

    // ======================================================================
    // Métodos de coleta e limpeza
    // ======================================================================

    /// <summary>
    /// Remove todas as FamilyInstances, TextNotes e CurveElements da legenda para desenho limpo.
    /// </summary>
    private static void LimparAnotacoesDeLegenda(Document doc, View legendView)
    {
        // Every family instance, text note and curve element the collector returns for the legend
        // view is gathered, so earlier diagram lines and symbols are removed before redrawing.
        var idsParaDeletar = new List<ElementId>();
        idsParaDeletar.AddRange(new FilteredElementCollector(doc, legendView.Id)
            .OfClass(typeof(FamilyInstance))
            .Select(e => e.Id));
        idsParaDeletar.AddRange(new FilteredElementCollector(doc, legendView.Id)
            .OfClass(typeof(TextNote))
            .Select(e => e.Id));
        idsParaDeletar.AddRange(new FilteredElementCollector(doc, legendView.Id)
            .OfClass(typeof(CurveElement))
            .Select(e => e.Id));
        foreach (var id in idsParaDeletar)
        {
            // Elements are deleted one at a time and failures are ignored, so an element already
            // removed along with an earlier one does not stop the clean-up.
            try { doc.Delete(id); } catch { }
        }
        doc.Regenerate();
    }

    /// <summary>
    /// Busca FamilySymbol de anotação genérica por nome exato da família.
    /// </summary>
    private static FamilySymbol? BuscarSimbolo(Document doc, string nomeFamilia)
    {
        // Only generic annotation symbols are searched, and when a family has several types the
        // first one found is used.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_GenericAnnotation)
            .Cast<FamilySymbol>()
            .FirstOrDefault(s => s.Family?.Name == nomeFamilia);
    }

    /// <summary>Ativa o FamilySymbol se ainda não estiver ativo.</summary>
    private static void AtivarSimbolo(Document doc, FamilySymbol simbolo)
    {
        // Regeneration runs only after an actual activation.
        if (!simbolo.IsActive)
        {
            simbolo.Activate();
            doc.Regenerate();
        }
    }

    /// <summary>
    /// Coleta todos os circuitos (ElectricalSystems) alimentados pelo quadro.
    /// Ignora sistemas sem CircuitNumber. Ordena por número natural.
    /// </summary>
    private static List<ElectricalSystem> ObterCircuitosDoQuadro(Document doc, Element quadro)
    {
        // Circuits match by base equipment id and need a non-blank number. Sorting by numeric
        // prefix and then by number text puts "2" before "10" and "1a" before "1b".
        return new FilteredElementCollector(doc)
            .OfClass(typeof(ElectricalSystem))
            .Cast<ElectricalSystem>()
            .Where(c => c.BaseEquipment != null && c.BaseEquipment.Id == quadro.Id && !string.IsNullOrWhiteSpace(c.CircuitNumber))
            .OrderBy(c => ExtrairNumeroCircuito(c.CircuitNumber))
            .ThenBy(c => c.CircuitNumber)
            .ToList();
    }

    /// <summary>
    /// Soma as correntes de fase dos circuitos, adota o disjuntor comercial acima da maior
    /// fase como corrente do DR e calcula os polos; grava ambos para cada circuito.
    /// </summary>
    private static void AgruparCircuitosPorFase(
        List<ElectricalSystem> circuitos,
        Dictionary<ElementId, double> cargasPorCircuito,
        Dictionary<ElementId, int> polosDRPorCircuito)
    {
        // Each phase is summed over all of the unit's circuits, and the RCD current is the largest
        // sum rounded up to a commercial rating. Circuits with 8 A on A, 9 A on B and 5 A on A
        // give sums of 13, 9 and 0, so 13 A becomes 16 A; phases A and B without a neutral give 2
        // poles.
        double somaA = 0, somaB = 0, somaC = 0;
        FaseFlags faseFlags = FaseFlags.None;
        bool temNeutro = false;

        foreach (var c in circuitos)
        {
            double a = ObterCorrenteAmperes(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEA_PARAM);
            double b = ObterCorrenteAmperes(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEB_PARAM);
            double cc = ObterCorrenteAmperes(c, BuiltInParameter.RBS_ELEC_APPARENT_CURRENT_PHASEC_PARAM);
            somaA += a;
            somaB += b;
            somaC += cc;
            if (a > 0) faseFlags |= FaseFlags.A;
            if (b > 0) faseFlags |= FaseFlags.B;
            if (cc > 0) faseFlags |= FaseFlags.C;
            // One circuit with a neutral wire is enough for the whole unit to count as having a
            // neutral.
            if (ObterParamInteger(c, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_NEUTRALS_PARAM) > 0)
                temNeutro = true;
        }

        double correnteFinal = Math.Max(somaA, Math.Max(somaB, somaC));
        int correnteRoundUp = SelecionarDisjuntorComercial(correnteFinal);
        int polosDR = CalcularPolosDR(faseFlags, temNeutro);

        foreach (var c in circuitos)
        {
            // Every circuit in the unit gets the same rounded current and pole count, replacing
            // any earlier entry for the same id.
            cargasPorCircuito[c.Id] = correnteRoundUp;
            polosDRPorCircuito[c.Id] = polosDR;
        }
    }
}
