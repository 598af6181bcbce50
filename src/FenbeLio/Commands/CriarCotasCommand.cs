/*
 * Places dimensions for electrical points in the active plan or section view. After the auth gate
 * and a modal mode dialog, one path loops over spaces the user picks. For each space it gathers
 * the electrical family instances whose anchor point falls inside it, dimensions them in a
 * separate transaction, and finally shows a grouped summary. The other path opens one modeless
 * selection window backed by an ExternalEvent handler. The static _openWindow field carries that
 * window across command runs: it is set when the window is shown and cleared by its Closed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Electrical;
using CircuitExport;
using FenbeLio.UI;
using System.Windows.Interop;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Criar cotas de pontos elétricos. O usuário escolhe entre dois modos:
    ///   1) Selecionar os elementos na vista, numa janela que fica aberta (modeless):
    ///      o usuário seleciona na vista, volta e itera.
    ///   2) Selecionar Espaços (ambientes) um a um: os pontos elétricos visíveis
    ///      dentro de cada espaço são cotados.
    /// Ao final do modo por espaço, um resumo mostra o resultado e os avisos.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CriarCotasCommand : IExternalCommand
    {
        /// <summary>
        /// Used both as the dialog title and as the transaction name in ExecutarEmTransacao.
        /// </summary>
        private const string Titulo = "Criar Cotas";

        /// <summary>Janela de seleção aberta (modeless), para reativar em vez de abrir duplicada.</summary>
        private static CriarCotasSelecaoWindow _openWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The gate runs before any view or document access; a refusal ends the command as
            // Cancelled.
            if (!Auth.AuthGate.Require(commandData.Application))
                return Result.Cancelled;

            var uiApp   = commandData.Application;
            var uidoc   = uiApp.ActiveUIDocument;
            var doc     = uidoc.Document;
            var view    = uidoc.ActiveView;

            try
            {
                // 3D views are rejected before the mode dialog is even shown.
                if (view is View3D)
                {
                    TaskDialog.Show(Titulo,
                        "Cotas não podem ser criadas em vista 3D. Abra uma planta ou um corte.");
                    return Result.Cancelled;
                }

                // Escolhe o modo primeiro; só daí a diante entra em cena.
                var modoJanela = new CriarCotasModoWindow();
                // Parenting the WPF dialog to Revit's main window keeps it above Revit; the helper
                // object itself is not kept.
                new WindowInteropHelper(modoJanela) { Owner = uiApp.MainWindowHandle };
                // ShowDialog returns null or false on close or cancel, and both end the command.
                if (modoJanela.ShowDialog() != true)
                    return Result.Cancelled;

                // Every mode other than PorAmbiente goes to the modeless selection window.
                return modoJanela.Modo == CriarCotasModo.PorAmbiente
                    ? CotarPorAmbiente(uidoc, doc, view)
                    : AbrirJanelaDeSelecao(uiApp, doc);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Any cancellation that escapes the per-space loop's own catch is reported to
                // Revit as Cancelled rather than Failed.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Revit displays this message when the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        // ---------- Modo "por Espaço" ----------

        /// <summary>
        /// Pede o Espaço na vista atual (repetidamente, até o usuário encerrar com ESC) e
        /// gera as cotas para cada um. Cada espaço roda na própria transação, para que um
        /// resultado ruim num deles possa ser desfeito sem perder o trabalho dos demais.
        /// </summary>
        private Result CotarPorAmbiente(UIDocument uidoc, Document doc, View view)
        {
            // Accumulates counts and warnings across all spaces picked in this run.
            var total = new SpaceDimensioner.SpaceDimensionResult();
            int espacosCotados = 0;

            // The loop ends only on ESC or when the picked element is not a Space.
            while (true)
            {
                Reference refEspaco;
                try
                {
                    refEspaco = uidoc.Selection.PickObject(
                        ObjectType.Element,
                        new SpaceOnlyFilter(),
                        "Selecione o Espaço (ambiente) a cotar — ESC para encerrar.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A pick cancelled here does not cancel the command; spaces already done are
                    // still summarised.
                    break;   // ESC: sai do laço e mostra o que foi feito
                }

                // A non-Space reference stops the loop just like ESC does.
                if (!(doc.GetElement(refEspaco) is Space espaco))
                    break;

                // Points are gathered outside the transaction; with zero points the space itself
                // is still dimensioned.
                var pontos = ColetarPontosDoEspaco(doc, view, espaco);

                // Each space gets its own transaction, which is rolled back when it yields zero
                // dimensions.
                SpaceDimensioner.SpaceDimensionResult res = ExecutarEmTransacao(doc, () =>
                    SpaceDimensioner.CreateElementDimensions(doc, view, espaco, pontos));

                // The warning is added to this space's result after its transaction, so it reaches
                // the total at the AddRange below.
                if (pontos.Count == 0)
                    res.Warnings.Add("Ambiente \"" + NomeDoEspaco(espaco) + "\": nenhum ponto elétrico encontrado "
                                 + "nesta vista; só as medidas do próprio espaço foram cotadas.");

                // Counts every picked space even if nothing was created, so Cancelled is returned
                // only when ESC comes on the first pick.
                espacosCotados++;

                total.Count += res.Count;
                total.Warnings.AddRange(res.Warnings);
                // A per-space message is demoted to a warning prefixed with the space name;
                // total.Message stays null unless set below.
                if (res.Message != null)
                    total.Warnings.Add($"Ambiente \"{NomeDoEspaco(espaco)}\": {res.Message}");
            }

            // ESC on the very first pick shows no summary.
            if (espacosCotados == 0)
                return Result.Cancelled;

            // Example: two spaces, zero dimensions, three warnings gives this headline plus the
            // warnings; with any dimension created the headline is the success line.
            if (total.Count == 0 && total.Warnings.Count > 0)
                total.Message = "Nenhuma cota pôde ser criada.";

            TaskDialog.Show(Titulo, MontarResumo(total));
            return Result.Succeeded;
        }

        /// <summary>Nome do espaço, ou "(sem nome)" quando não tem nome.</summary>
        internal static string NomeDoEspaco(Space espaco)
        {
            // Null-safe on the space; a blank or whitespace name falls through to the placeholder.
            string nome = espaco?.Name;
            if (!string.IsNullOrWhiteSpace(nome))
                return nome;

            return "(sem nome)";
        }

        /// <summary>
        /// Espaço da vista que contém mais pontos. O modo por espaço atual usa o
        /// espaço selecionado pelo usuário.
        /// </summary>
        internal static Space EspacoDosPontos(Document doc, View view, IList<Element> pontos)
        {
            // Espaços com área > 0 na vista (ignora os não posicionados).
            var espacos = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_MEPSpaces)
                .WhereElementIsNotElementType()
                .OfType<Space>()
                .Where(s => s.Area > 0)
                .ToList();

            // Only placed spaces (area > 0) visible in the view are candidates; none means null.
            if (espacos.Count == 0)
                return null;

            // Ponto de cada elemento que tem ponto de fato.
            var pontosXyz = pontos.Select(el => TagLeaderLayout.GetAnchorPoint(el, view))
                                  .Where(p => p != null)
                                  .ToList();

            // Elements without an anchor point are ignored; if none has one there is nothing to
            // match.
            if (pontosXyz.Count == 0)
                return null;

            // Espaço com mais pontos dentro.
            Space melhor = null;
            // Starting at zero means a space with no points inside can never be chosen, so the
            // result is null when no point lies in any space.
            int melhorCont = 0;
            foreach (var sp in espacos)
            {
                // Each point is tested against each space, so cost grows with spaces × points.
                int cont = pontosXyz.Count(p => SpaceDimensioner.ContainsPoint(sp, p));
                // Strict greater-than keeps the first space on ties: A with 2 points and B with 2
                // points returns A.
                if (cont > melhorCont)
                {
                    melhorCont = cont;
                    melhor = sp;
                }
            }
            return melhor;
        }

        /// <summary>
        /// Todos os pontos elétricos de interesse visíveis na vista, filtrados por categoria
        /// e pelo filtro de pontos elétricos, ficando com os que caem dentro de
        /// <paramref name="espaco"/>.
        /// </summary>
        private static List<Element> ColetarPontosDoEspaco(Document doc, View view, Space espaco)
        {
            // Only family instances in these categories are candidates; the EhPontoEletrico check
            // below narrows them further.
            var categorias = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingDevices,
                BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_ElectricalEquipment,
                BuiltInCategory.OST_ConduitFitting
            };

            var doEspaco = new List<Element>();

            // Restricting the collector to the view keeps only elements visible in it.
            var candidatos = new FilteredElementCollector(doc, view.Id)
                .WherePasses(new ElementMulticategoryFilter(categorias))
                .WhereElementIsNotElementType()
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>();
            foreach (var el in candidatos)
            {
                // Instances that pass the category filter but fail the electrical-point test are
                // skipped.
                if (!CotaSelectionFilter.EhPontoEletrico(el)) continue;
                // A null anchor point means the element cannot be located, so it is left out.
                XYZ ponto = TagLeaderLayout.GetAnchorPoint(el, view);
                if (ponto != null && SpaceDimensioner.ContainsPoint(espaco, ponto))
                    doEspaco.Add(el);
            }

            return doEspaco;
        }

        // ---------- Modo "selecionar na vista" (janela modeless) ----------

        /// <summary>
        /// Abre a janela de seleção uma vez (modeless). Reativar uma janela já aberta
        /// permite o ciclo voltar → selecionar outra vista → criar, sem reabrir a seleção.
        /// </summary>
        private Result AbrirJanelaDeSelecao(UIApplication uiApp, Document doc)
        {
            // A second run reuses the open window instead of creating a duplicate.
            if (_openWindow != null)
            {
                try
                {
                    // Restores a minimised window before bringing it forward.
                    _openWindow.WindowState = System.Windows.WindowState.Normal;
                    _openWindow.Activate();
                    // Reactivation ends this run; the existing window and its handler keep the
                    // document they were created with.
                    return Result.Succeeded;
                }
                catch
                {
                    // Janela fechada/destruída: cai para abrir uma nova.
                    _openWindow = null;
                }
            }

            // The handler is built first because the window needs its ExternalEvent; the window is
            // assigned back afterwards.
            var handler = new CriarCotasHandler { Doc = doc };
            var janela = new CriarCotasSelecaoWindow(ExternalEvent.Create(handler));
            handler.Window = janela;

            new WindowInteropHelper(janela) { Owner = uiApp.MainWindowHandle };

            // Clearing the static field on close lets the next run open a fresh window.
            janela.Closed += (s, e) => _openWindow = null;

            _openWindow = janela;
            // Execute returns immediately; later model changes must go through the ExternalEvent
            // raised from the window.
            janela.Show();   // não bloqueia: o usuário pode mexer na vista

            return Result.Succeeded;
        }

        // ---------- Compartilhados ----------

        /// <summary>
        /// Roda a criação da cota numa transação. Se nenhuma cota foi criada ou houve
        /// um erro, desfaz a transação — assim tentativas frustradas não deixam a
        /// vista atulhada de cotas ruins.
        /// </summary>
        internal static SpaceDimensioner.SpaceDimensionResult ExecutarEmTransacao(Document doc, Func<SpaceDimensioner.SpaceDimensionResult> acao)
        {
            // Expects to be called from a valid Revit API context with no other transaction open
            // on the document.
            using (var trans = new Transaction(doc, Titulo))
            {
                trans.Start();
                try
                {
                    var res = acao();

                    // A zero count rolls back everything the action did, but the result is still
                    // returned with its warnings.
                    if (res.Count == 0)
                        trans.RollBack();
                    else
                        trans.Commit();

                    return res;
                }
                catch (Exception ex)
                {
                    // The exception becomes a result with Count 0 and a message, so callers never
                    // see it; warnings gathered before the throw are lost.
                    trans.RollBack();
                    return new SpaceDimensioner.SpaceDimensionResult { Message = "Erro ao criar as cotas: " + ex.Message };
                }
            }
        }

        internal static string MontarResumo(SpaceDimensioner.SpaceDimensionResult res)
        {
            var linhas = new List<string>();

            if (res.Message != null)
            {
                // Text from "Veja os avisos" onward is cut because the warnings are listed below
                // anyway, e.g. "Falhou. Veja os avisos." becomes "Falhou."; a match at position 0
                // keeps the whole message.
                int marca = res.Message.IndexOf("Veja os avisos", StringComparison.OrdinalIgnoreCase);
                linhas.Add(marca > 0 ? res.Message.Substring(0, marca).TrimEnd() : res.Message);
            }
            else
            {
                linhas.Add("Cotas posicionadas com sucesso.");
            }

            // Avisos: agrupa os do mesmo tipo para a caixa ficar legível.
            var avisos = ResumirAvisos(res.Warnings);
            if (avisos.Count > 0)
            {
                // Blank line separating the headline from the warning list.
                linhas.Add("");
                linhas.Add(avisos.Count == 1 ? "Aviso:" : "Avisos:");
                linhas.AddRange(avisos.Select(a => "• " + a));
            }

            return string.Join("\n", linhas);
        }

        /// <summary>
        /// Transforma a lista crua de avisos num resumo por tipo, com a contagem.
        /// Mantém no máximo 5 avisos avulsos + "e mais X".
        /// </summary>
        private static List<string> ResumirAvisos(List<string> avisos)
        {
            var grupos = new List<string>();
            // Null or empty input yields an empty list, so MontarResumo prints only the headline.
            if (avisos == null || avisos.Count == 0)
                return grupos;

            // Counters for the four known warning kinds, matched by key phrases in the text.
            int abertura = 0, semCota = 0, semContorno = 0, descarregado = 0;
            var outros = new List<string>();

            foreach (var a in avisos)
            {
                // Blank warnings are dropped before classification.
                if (string.IsNullOrWhiteSpace(a)) continue;

                // The first matching branch wins: a warning containing both "face lateral" and
                // "descarregado" counts only as abertura.
                if (a.IndexOf("não é parede", StringComparison.OrdinalIgnoreCase) >= 0
                    || a.IndexOf("raio lançado", StringComparison.OrdinalIgnoreCase) >= 0
                    || a.IndexOf("face cotável", StringComparison.OrdinalIgnoreCase) >= 0
                    || a.IndexOf("face lateral", StringComparison.OrdinalIgnoreCase) >= 0)
                    abertura++;
                else if (a.IndexOf("sem referência cotável", StringComparison.OrdinalIgnoreCase) >= 0)
                    semCota++;
                else if (a.IndexOf("não devolveu contorno", StringComparison.OrdinalIgnoreCase) >= 0)
                    semContorno++;
                else if (a.IndexOf("descarregado", StringComparison.OrdinalIgnoreCase) >= 0)
                    descarregado++;
                else if (!outros.Contains(a))
                    outros.Add(a);
            }

            // Only the abertura and semCota groups show their count; the other two groups print
            // one fixed line however many times they occurred.
            if (abertura > 0)
                grupos.Add($"{abertura} extremidade(s) do ambiente não têm parede para cotar — ali o limite " +
                           "é uma linha de separação de espaço. A cota foi levada até o limite do ambiente quando possível; " +
                           "se precisar cotar até a parede, verifique se ela existe nesse trecho e se o vínculo de " +
                           "arquitetura está visível na vista.");
            if (semCota > 0)
                grupos.Add($"{semCota} elemento(s) não puderam entrar na cota: a família deles não " +
                           "expõe um plano de referência cotável. Edite a família e marque um plano como referência " +
                           "(ou cote esses pontos manualmente).");
            if (semContorno > 0)
                grupos.Add("O ambiente não devolveu contorno. Confira se o vínculo de arquitetura está carregado e " +
                           "com \"Room Bounding\" (delimitação de ambiente) ligado.");
            if (descarregado > 0)
                grupos.Add("O vínculo de arquitetura está descarregado — recarregue-o para que as paredes possam ser cotadas.");

            // At most five unclassified warnings are shown; with eight, five appear followed by
            // "(e mais 3 aviso(s) do mesmo tipo)".
            grupos.AddRange(outros.Take(5));
            if (outros.Count > 5)
                grupos.Add($"(e mais {outros.Count - 5} aviso(s) do mesmo tipo)");

            return grupos;
        }
    }
}
