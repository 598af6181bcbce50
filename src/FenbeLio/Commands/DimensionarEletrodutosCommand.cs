using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using App.Electrical;
using CircuitExport;
using FenbeLio.Auth;
using FenbeLio.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FenbeLio.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class DimensionarEletrodutosCommand : IExternalCommand
    {
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
        private const int MinimoRigidoMm = 20;
        private const double Tolerancia1MmEmPes = 1.0 / 304.8;

        private static readonly string[] SufixosFiacao =
            { "_Fase A", "_Fase B", "_Fase C", "_Neutro", "_Retorno", "_Terra" };

        /*
         * Execução em duas fases:
         *   1. PLANEJAR: percorre todos os trechos, calcula o diâmetro-alvo e separa os
         *      que excedem a tabela / ficam abaixo do mínimo — sem tocar no Revit.
         *   2. EXECUTAR: aplica o novo diâmetro no conduíte e em todos os seus fittings
         *      conectados, tentando, em ordem: o parâmetro de diâmetro do fitting,
         *      o raio direto do conector, e por fim a troca para outro Tipo da mesma
         *      família que tenha o diâmetro desejado.
         */
        private class PlanoTrecho
        {
            public int Indice;
            public List<Conduit> Trecho;
            public double SomaAreaMm2;
            public int DiametroMm;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AuthGate.Require(commandData.Application)) return Result.Cancelled;

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;

            try
            {
                FamilyLoader.EnsureFamilyLoaded(doc, "");

                DimensionarEletrodutosWindow janela = new DimensionarEletrodutosWindow();
                if (janela.ShowDialog() != true) return Result.Cancelled;

                bool permitirPequenos = janela.PermitirDiametrosMenores;
                int diametroMinimo = permitirPequenos ? 16 : 25;

                /* 1. Lê os conduítes da view ativa e os agrupa em trechos conectados. */
                var eletrodutos = CircuitCollector.CollectConduits(doc, view);
                if (eletrodutos.Count == 0)
                {
                    TaskDialog.Show("Dimensionar Eletrodutos", "Nenhum eletroduto encontrado na view ativa.");
                    return Result.Cancelled;
                }

                var conjuntos = CircuitCollector.GroupConnectedCurves(eletrodutos);
                if (conjuntos.Count == 0)
                {
                    TaskDialog.Show("Dimensionar Eletrodutos",
                        "Nenhum trecho de eletroduto pôde ser agrupado.");
                    return Result.Cancelled;
                }

                /* 2. FASE DE PLANEJAMENTO — só leitura, nada é tocado no Revit aqui. */
                var planosOk = new List<PlanoTrecho>(conjuntos.Count);
                int semFiacao = 0, excedemCapacidade = 0, bloqueadosPorMinimo = 0, elevadosPorRigido = 0;
                var excedemDetalhes = new List<string>();
                var bloqueadosDetalhes = new List<string>();

                for (int indice = 0; indice < conjuntos.Count; indice++)
                {
                    var trecho = conjuntos[indice];
                    if (trecho.Count == 0) continue;

                    double somaAreaMm2 = SomarAreaCabosNoTrecho(trecho[0]);
                    if (somaAreaMm2 <= 0)
                    {
                        semFiacao++;
                        continue;
                    }

                    /* Eletroduto rígido não tem curva menor que 20mm: para esses trechos
                       o diâmetro mínimo sobe para MinimoRigidoMm. */
                    bool ehRigido = EhEletrodutoRigido(doc, trecho);
                    int diametroMinParaTrecho = ehRigido
                        ? Math.Max(diametroMinimo, MinimoRigidoMm)
                        : diametroMinimo;

                    /* Devolve null quando nenhum diâmetro a partir do mínimo comporta a área. */
                    int? diametroCalc = CableTable.FindSmallestRating(somaAreaMm2, diametroMinParaTrecho);
                    if (diametroCalc.HasValue && ehRigido && diametroCalc.Value == MinimoRigidoMm
                        && (CableTable.FindSmallestRating(somaAreaMm2, diametroMinimo) ?? MinimoRigidoMm) < MinimoRigidoMm)
                        elevadosPorRigido++;
                    if (diametroCalc == null)
                    {
                        int? diametroSemMinimo = CableTable.FindSmallestRating(somaAreaMm2, 16);
                        if (!diametroSemMinimo.HasValue)
                        {
                            excedemCapacidade++;
                            excedemDetalhes.Add($"Trecho #{indice + 1} (Σárea = {somaAreaMm2.ToString("0.0", PtBr)} mm²) excede a capacidade " +
                                $"máxima da tabela ({CableTable.MaxLoad().ToString("0", PtBr)} mm² " +
                                $"em eletroduto de {CableTable.MaxAmpacity()}mm).");
                        }
                        else
                        {
                            bloqueadosPorMinimo++;
                            bloqueadosDetalhes.Add($"Trecho #{indice + 1} (Σárea = {somaAreaMm2.ToString("0.0", PtBr)} mm²) caberia em {diametroSemMinimo}mm, mas foi bloqueado pela opção \"mínimo 25mm\".");
                        }
                        continue;
                    }

                    planosOk.Add(new PlanoTrecho
                    {
                        Indice = indice,
                        Trecho = trecho,
                        SomaAreaMm2 = somaAreaMm2,
                        DiametroMm = diametroCalc.Value
                    });
                }

                if (planosOk.Count == 0 && semFiacao == conjuntos.Count)
                {
                    TaskDialog.Show("Dimensionar Eletrodutos",
                        "Nenhum trecho possui contagens de fiação gravadas.\n\n" +
                        "Execute o comando \"Quantitativo de Cabos\" antes de dimensionar os eletrodutos.");
                    return Result.Cancelled;
                }

                /* FASE DE EXECUÇÃO — aplica o diâmetro-alvo em cada trecho do plano.
                   Cada trecho é executado dentro de um try, para que uma falha
                   inesperada num trecho não aborte o restante. */
                int trechosDimensionados = 0, conduitsAlterados = 0;
                var contagemPorDiametro = new Dictionary<int, int>();
                int tagsOk = 0, tagsOmitidas25 = 0, tagsRemovidas = 0;
                var errosConduit = new List<string>();
                var errosTag = new List<string>();
                var errosInesperados = new List<string>();

                using (var t = new Transaction(doc, "Dimensionar Eletrodutos"))
                {
                    t.Start();
                    try
                    {
                        /* Remove as tags antigas da view ativa antes de qualquer nova. A remoção
                           fica na mesma transação, então um rollback também as restaura. */
                        tagsRemovidas = ConduitTagger.RemoveExistingTags(doc, view);

                        var idsTagsImpedindoAreaBBOX = new List<BoundingBoxXYZ>();

                        foreach (var plano in planosOk)
                        {
                            try
                            {
                                double diamFeet = CableTable.MillimetersToFeet(plano.DiametroMm);
                                int alteradosNoTrecho = 0;

                                foreach (var conduit in plano.Trecho)
                                {
                                    Parameter diametroParam = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                                    if (diametroParam == null)
                                    {
                                        errosConduit.Add($"Trecho #{plano.Indice + 1}, conduit Id {CategoryIds.GetIdValue(conduit.Id)}: " +
                                            $"parâmetro de diâmetro ausente na família.");
                                        continue;
                                    }

                                    if (diametroParam.IsReadOnly)
                                    {
                                        errosConduit.Add($"Trecho #{plano.Indice + 1}, conduit Id {CategoryIds.GetIdValue(conduit.Id)}: " +
                                            $"parâmetro de diâmetro é somente-leitura.");
                                        continue;
                                    }

                                    try
                                    {
                                        diametroParam.Set(diamFeet);
                                        alteradosNoTrecho++;
                                    }
                                    catch (Exception ex)
                                    {
                                        string tipoAtual = doc.GetElement(conduit.GetTypeId()) is ElementType conduitType
                                            ? conduitType.Name : "?";
                                        errosConduit.Add($"Trecho #{plano.Indice + 1}, conduit Id {CategoryIds.GetIdValue(conduit.Id)}: " +
                                            $"tipo \"{tipoAtual}\" não comporta {plano.DiametroMm}mm ({ex.Message}).");
                                        continue;
                                    }
                                }

                                conduitsAlterados += alteradosNoTrecho;

                                if (alteradosNoTrecho > 0)
                                {
                                    trechosDimensionados++;
                                    if (!contagemPorDiametro.ContainsKey(plano.DiametroMm))
                                        contagemPorDiametro[plano.DiametroMm] = 0;
                                    contagemPorDiametro[plano.DiametroMm]++;
                                }

                                /* Os fittings conectados acompanham o diâmetro do trecho. */
                                AplicarDiametroNosFittings(doc, plano.Trecho, diamFeet);

                                /* Tag com o tamanho em milímetros; trechos de 25mm não recebem tag
                                   quando 25mm é o mínimo. */
                                if (alteradosNoTrecho > 0)
                                {
                                    if (plano.DiametroMm == 25 && !permitirPequenos)
                                    {
                                        tagsOmitidas25++;
                                    }
                                    else
                                    {
                                        var tag = ConduitTagger.TagConduitRun(doc, view, plano.Trecho, idsTagsImpedindoAreaBBOX);
                                        if (tag.Success) tagsOk++;
                                        else errosTag.Add($"Trecho #{plano.Indice + 1}: tag não colocada ({tag.Message}).");
                                    }
                                }
                            }
                            catch (Exception exTrecho)
                            {
                                errosInesperados.Add($"Trecho #{plano.Indice + 1}: {exTrecho.GetType().Name} — {exTrecho.Message}");
                            }
                        }

                        t.Commit();
                    }
                    catch (Exception exFatal)
                    {
                        t.RollBack();
                        message = "Erro fatal ao dimensionar eletrodutos: " + exFatal.Message;
                        return Result.Failed;
                    }
                }

                MostrarRelatorio(
                    totalTrechos: conjuntos.Count,
                    trechosDimensionados: trechosDimensionados,
                    trechosSemFiacao: semFiacao,
                    trechosExcedemCapacidade: excedemCapacidade,
                    trechosBloqueadosPorMinimo: bloqueadosPorMinimo,
                    trechosElevadosPorRigido: elevadosPorRigido,
                    conduitsAlterados: conduitsAlterados,
                    tagsOk: tagsOk,
                    tagsOmitidas25: tagsOmitidas25,
                    tagsRemovidasPreExistentes: tagsRemovidas,
                    contagemPorDiametro: contagemPorDiametro,
                    diametroMinimo: diametroMinimo,
                    excedemDetalhes: excedemDetalhes,
                    bloqueadosDetalhes: bloqueadosDetalhes,
                    falhasConduitDetalhes: errosConduit,
                    falhasTagDetalhes: errosTag,
                    errosInesperadosDetalhes: errosInesperados);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /* ------------------------------------------------------------------
         *   Captura dos cabos gravados nos conduítes
         * ------------------------------------------------------------------ */

        /// <summary>Soma das áreas dos cabos gravados no conduíte, em mm².</summary>
        private static double SomarAreaCabosNoTrecho(Conduit conduit)
        {
            double total = 0;
            foreach (double bitola in WiringRouter.StandardSizesMm2)
            {
                if (!CableTable.SectionAreaTable.TryGetValue(bitola, out double areaUnit)) continue;
                string prefix = bitola.ToString("0.0", PtBr) + "mm²";
                foreach (string sufixo in SufixosFiacao)
                {
                    int n = LerParamInt(conduit, prefix + sufixo);
                    if (n > 0) total += n * areaUnit;
                }
            }
            return total;
        }

        private static int LerParamInt(Element el, string paramName)
        {
            Parameter p = el.LookupParameter(paramName);
            if (p == null) return 0;
            try
            {
                if (p.StorageType == StorageType.Integer) return p.AsInteger();
                /* Contagem gravada como número real. */
                if (p.StorageType == StorageType.Double) return (int)Math.Round(p.AsDouble());
                return 0;
            }
            catch { return 0; }
        }

        /* ------------------------------------------------------------------
         *   Fittings conectados ao conduíte
         * ------------------------------------------------------------------ */

        /// <summary>
        /// Aplica o diâmetro-alvo nos fittings de eletroduto conectados aos conduítes do trecho.
        /// </summary>
        private static void AplicarDiametroNosFittings(Document doc, List<Conduit> trecho, double diamFeetAlvo)
        {
            var fittings = new List<FamilyInstance>();
            var vistos = new HashSet<ElementId>();
            foreach (Conduit c in trecho)
            {
                foreach (Connector cn in c.ConnectorManager.Connectors)
                {
                    foreach (Connector remoto in cn.AllRefs)
                    {
                        if (!(remoto.Owner is FamilyInstance fi)) continue;
                        Category cat = fi.Category;
                        if (cat == null || CategoryIds.GetIdValue(cat.Id) != (long)BuiltInCategory.OST_ConduitFitting) continue;
                        if (vistos.Add(fi.Id)) fittings.Add(fi);
                    }
                }
            }
            if (fittings.Count == 0) return;

            try { doc.Regenerate(); } catch { /* tenta com o estado atual mesmo assim */ }

            BuiltInParameter[] tams_ou_diam =
            {
                BuiltInParameter.RBS_FITTING_END_DIAMETER_PARAM,
                BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM
            };

            foreach (FamilyInstance fi in fittings)
            {
                if (Math.Abs(ObterDiametroFitting(fi) - diamFeetAlvo) <= Tolerancia1MmEmPes) continue;

                bool ok = false;
                foreach (BuiltInParameter bip in tams_ou_diam)
                {
                    Parameter p = fi.get_Parameter(bip);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) continue;
                    try
                    {
                        p.Set(diamFeetAlvo);
                        ok = true;
                        break;
                    }
                    catch
                    {
                        /* parâmetro recusou o valor — tenta o próximo */
                    }
                }

                if (!ok) ok = TentarSetarViaConnectorRadius(fi, diamFeetAlvo, out _);
                if (!ok) TentarTrocarSymbolPorDiametro(doc, fi, diamFeetAlvo, out _);
            }

            try { doc.Regenerate(); } catch { }
        }

        /// <summary>Fallback: fittings sem parâmetro de diâmetro ajustável tem o tamanho controlado
        /// pelo raio dos conectores do MEP (Connector.Radius, em pés).</summary>
        private static bool TentarSetarViaConnectorRadius(FamilyInstance fi, double diamFeet, out string ultimoErro)
        {
            ultimoErro = null;
            ConnectorManager cm = fi.MEPModel?.ConnectorManager;
            if (cm == null) { ultimoErro = "fitting sem ConnectorManager"; return false; }
            bool aplicado = false;
            double raio = diamFeet / 2.0;
            foreach (Connector cn in cm.Connectors)
            {
                try
                {
                    if (cn.Shape != ConnectorProfileType.Round) continue;
                    cn.Radius = raio;
                    aplicado = true;
                }
                catch (Exception ex) { ultimoErro = ex.Message; }
            }
            return aplicado;
        }

        /// <summary>
        /// Último recurso: troca o fitting para outro Tipo da MESMA família cujo diâmetro
        /// nominal seja o diâmetro-alvo.
        /// </summary>
        private static bool TentarTrocarSymbolPorDiametro(Document doc, FamilyInstance fi, double diamFeet, out string ultimoErro)
        {
            ultimoErro = null;
            try
            {
                Family fam = fi.Symbol?.Family;
                if (fam == null) { ultimoErro = "sem Family"; return false; }

                foreach (ElementId idSym in fam.GetFamilySymbolIds())
                {
                    if (!(doc.GetElement(idSym) is FamilySymbol sym)) continue;
                    double symDiam = ObterDiametroNominalDoSymbol(sym);
                    if (symDiam <= 0) continue;
                    if (Math.Abs(symDiam - diamFeet) > Tolerancia1MmEmPes) continue;

                    if (!sym.IsActive) sym.Activate();
                    fi.Symbol = sym;
                    return true;
                }
                ultimoErro = "nenhum tipo da família com diâmetro alvo";
                return false;
            }
            catch (Exception ex) { ultimoErro = ex.Message; return false; }
        }

        private static double ObterDiametroNominalDoSymbol(FamilySymbol sym)
        {
            BuiltInParameter[] tams_ou_diam =
            {
                BuiltInParameter.RBS_FITTING_END_DIAMETER_PARAM,
                BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM
            };
            foreach (BuiltInParameter bip in tams_ou_diam)
            {
                Parameter p = sym.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            return 0;
        }

        private static double ObterDiametroFitting(FamilyInstance fi)
        {
            BuiltInParameter[] tams_ou_diam =
            {
                BuiltInParameter.RBS_FITTING_END_DIAMETER_PARAM,
                BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM
            };
            foreach (BuiltInParameter bip in tams_ou_diam)
            {
                Parameter p = fi.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            return 0;
        }

        /* ------------------------------------------------------------------
         *   Regras regionais de eletroduto
         * ------------------------------------------------------------------ */

        /// <summary>
        /// Eletroduto rígido, identificado por "RIGIDO" no nome da família ou do Tipo,
        /// com os acentos removidos.
        /// </summary>
        private static bool EhEletrodutoRigido(Document doc, List<Conduit> trecho)
        {
            foreach (Conduit c in trecho)
            {
                if (!(doc.GetElement(c.GetTypeId()) is ElementType tipo)) continue;
                string nome = SwitchClassifier.RemoveDiacritics(tipo.FamilyName + " " + tipo.Name);
                if (nome.IndexOf("RIGIDO", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static void MostrarRelatorio(
            int totalTrechos,
            int trechosDimensionados,
            int trechosSemFiacao,
            int trechosExcedemCapacidade,
            int trechosBloqueadosPorMinimo,
            int trechosElevadosPorRigido,
            int conduitsAlterados,
            int tagsOk,
            int tagsOmitidas25,
            int tagsRemovidasPreExistentes,
            Dictionary<int, int> contagemPorDiametro,
            int diametroMinimo,
            List<string> excedemDetalhes,
            List<string> bloqueadosDetalhes,
            List<string> falhasConduitDetalhes,
            List<string> falhasTagDetalhes,
            List<string> errosInesperadosDetalhes)
        {
            string diamDesc = contagemPorDiametro.Count == 0
                ? "—"
                : string.Join(", ", contagemPorDiametro
                    .OrderBy(kv => kv.Key)
                    .Select(kv => $"{kv.Value}× {kv.Key}mm"));

            var resumo = new StringBuilder();
            resumo.AppendLine($"Total de trechos analisados: {totalTrechos}");
            resumo.AppendLine($"Dimensionados com sucesso: {trechosDimensionados} ({diamDesc})");
            resumo.AppendLine($"Sem fiação (ignorados): {trechosSemFiacao}");
            resumo.AppendLine($"Excedem capacidade máxima: {trechosExcedemCapacidade}");
            resumo.AppendLine($"Bloqueados pelo mínimo {diametroMinimo}mm: {trechosBloqueadosPorMinimo}");
            if (trechosElevadosPorRigido > 0)
                resumo.AppendLine($"Elevados a {MinimoRigidoMm}mm por serem eletroduto rígido " +
                    "(não há curva menor): " + trechosElevadosPorRigido);
            resumo.AppendLine($"Tags colocadas: {tagsOk}" +
                (tagsOmitidas25 > 0 ? $" ({tagsOmitidas25} omitida(s) — 25mm é o mínimo)" : ""));
            if (tagsRemovidasPreExistentes > 0)
                resumo.AppendLine($"Tags de execuções anteriores removidas: {tagsRemovidasPreExistentes}");
            resumo.AppendLine($"Conduítes com diâmetro alterado: {conduitsAlterados}");

            var detalhes = new StringBuilder();
            AppendSecao(detalhes, "Trechos que excedem a capacidade máxima", excedemDetalhes);
            AppendSecao(detalhes, $"Trechos bloqueados pela opção \"mínimo {diametroMinimo}mm\"", bloqueadosDetalhes);
            AppendSecao(detalhes, "Conduítes individuais que falharam ao alterar diâmetro", falhasConduitDetalhes);
            AppendSecao(detalhes, "Falhas ao colocar tag", falhasTagDetalhes);
            AppendSecao(detalhes, "Erros inesperados", errosInesperadosDetalhes);

            bool temDetalhe = detalhes.Length > 0;
            var td = new TaskDialog("Dimensionar Eletrodutos — Relatório")
            {
                MainInstruction = trechosDimensionados>0
                    ? $"Dimensionamento concluído: {trechosDimensionados} trecho(s) atualizado(s)."
                    : "Nenhum trecho foi dimensionado.",
                MainContent = resumo.ToString()
            };
            if (temDetalhe) td.ExpandedContent = detalhes.ToString();
            td.Show();
        }

        private static void AppendSecao(StringBuilder sb, string titulo, List<string> linhas)
        {
            if (linhas == null || linhas.Count == 0) return;
            sb.AppendLine($"── {titulo} ({linhas.Count}) ──");
            foreach (string l in linhas) sb.AppendLine("• " + l);
            sb.AppendLine();
        }
    }
}
