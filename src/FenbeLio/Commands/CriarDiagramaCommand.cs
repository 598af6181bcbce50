/*
 * Draws single-line and/or multi-line diagrams for one chosen distribution board, each in a legend
 * view. After the auth gate, the user picks the board in a dialog that highlights it live, and the
 * view zooms to it. A second dialog shows the board's circuits in numeric order, lets the user
 * pick DR circuits and groups, and sets which diagrams to make. The groups are saved on the board
 * in their own transaction, the needed families are loaded, and GerarDiagrama runs once per
 * requested diagram, each in its own transaction. Created views are then activated and listed,
 * followed by any warnings in the static DiagramBuilder.Warnings list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Electrical;
using CircuitExport;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Gera diagramas esquemáticos a partir de um Quadro de Distribuição,
    /// cada um numa Legend View:
    ///   - Unifilar,
    ///   - Multifilar.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CriarDiagramaCommand : IExternalCommand
    {
        /// <summary>
        /// The non-null prefix is what routes the multi-line diagram to CreateDiagramView; the
        /// single-line one passes null and uses GetOrCreateDiagram.
        /// </summary>
        private const string PrefixoMultifilar = "Diagrama multifilar - ";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!Auth.AuthGate.Require(commandData.Application))
                return Result.Cancelled;

            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            try
            {
                // With no board to pick the command stops before any dialog.
                var quadros = FamilyInstanceQuery.CollectIncluded(doc);
                if (quadros.Count == 0)
                {
                    TaskDialog.Show("Criar Diagrama", "Nenhum Quadro de Distribuição (Electrical Equipment) encontrado no projeto.");
                    return Result.Cancelled;
                }

                var paineis = FamilyInstanceQuery.CollectExcluded(doc);
                var dlg = new UnifilarQuadroSelectionWindow(quadros, paineis, true, incluirMedidor: true);
                dlg.Title = "Criar Diagrama";
                // Destaca na vista o quadro escolhido enquanto o dialog estiver aberto —
                // o usuário vê imediatamente qual quadro está selecionado.
                dlg.QuadroSelecionadoCallback = id => FamilyHighlighter.HighlightFamilyInstance(uidoc, doc.GetElement(id));
                bool dialogOk = dlg.ShowDialog() == true;
                // The highlight is cleared whether the dialog was confirmed or cancelled.
                FamilyHighlighter.ClearHighlight(uidoc);    // limpa o destaque ao fechar o dialog
                if (!dialogOk)
                    return Result.Cancelled;

                // An id that no longer resolves to an element cancels the command.
                var quadro = doc.GetElement(dlg.SelectedQuadroId);
                if (quadro == null)
                    return Result.Cancelled;

                // Aproxima a vista do quadro escolhido.
                FamilyHighlighter.ZoomToElement(uidoc, quadro);

                // Without a supply the element is null and the type falls back to the enum's
                // default value.
                var alimentacao = dlg.TemAlimentacao ? doc.GetElement(dlg.AlimentacaoId) : null;
                var alimentacaoTipo = dlg.TemAlimentacao ? (CircuitStatus)dlg.AlimentacaoTipo : default(CircuitStatus);

                // Circuitos do quadro, em ordem numérica, para a seleção dos grupos por DR.
                var circuitosDoQuadro = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s.BaseEquipment != null && s.BaseEquipment.Id == quadro.Id
                             && !string.IsNullOrWhiteSpace(s.CircuitNumber))
                    .OrderBy(s =>
                    {
                        // Sorts by the leading digits: "12A" gives 12 and "3" gives 3; "A1" has no
                        // leading digits and a run too long for int fails TryParse, so both go
                        // last via int.MaxValue.
                        var digits = new string(s.CircuitNumber.TakeWhile(char.IsDigit).ToArray());
                        return int.TryParse(digits, out int n) ? n : int.MaxValue;
                    })
                    .ToList();

                var janelaDR = new UnifilarCircuitosDRWindow(circuitosDoQuadro);
                // A null or false dialog result cancels the command.
                if (!janelaDR.ShowDialog().GetValueOrDefault())
                    return Result.Cancelled;

                var circuitosComDR = janelaDR.CircuitosComDR;
                var gruposDR = janelaDR.GruposDR;
                var gerarUnifilar = janelaDR.GerarUnifilar;
                var gerarMultifilar = janelaDR.GerarMultifilar;

                // Grava os grupos de DR no quadro ANTES de gerar, numa transação separada.
                try
                {
                    // Committed on its own before generation, so the groups stay saved even if a
                    // diagram later fails.
                    using (var tx = new Transaction(doc, "Salvar grupos de DR"))
                    {
                        tx.Start();
                        // Every circuit id that already belongs to some group.
                        var idsEmGrupo = new HashSet<ElementId>(
                            gruposDR.SelectMany(g => g));
                        var gruposUid = new List<List<string>>();
                        foreach (var g in gruposDR)
                        {
                            // Groups are stored by UniqueId; ids that no longer resolve are
                            // dropped and groups left empty are skipped.
                            var uids = g.Select(id => doc.GetElement(id)?.UniqueId)
                                        .Where(s => s != null).ToList();
                            if (uids.Count > 0) gruposUid.Add(uids);
                        }
                        // Selecionados sem grupo viram um grupo unitário.
                        foreach (var id in circuitosComDR.Where(i => !idsEmGrupo.Contains(i)))
                        {
                            var uid = doc.GetElement(id)?.UniqueId;
                            if (uid != null) gruposUid.Add(new List<string> { uid });
                        }
                        CircuitGroupIndex.SaveGroups(quadro, gruposUid);
                        tx.Commit();
                    }
                }
                catch { /* falha ao salvar os grupos não impede a geração */ }

                // Carrega as famílias necessárias para cada diagrama.
                if (gerarUnifilar)
                    DiagramBuilder.LoadFamilies(doc);
                // Families are loaded outside the diagram transactions, and only for the diagram
                // types requested.
                if (gerarMultifilar)
                    PanelAnnotator.EnsureFamiliesLoaded(doc);

                var viewsCriadas = new List<View>();
                var labelsCriadas = new List<string>();
                View viewAtiva = null;
                // The list is static and outlives a run, so it is cleared before generation and
                // again after it is shown.
                DiagramBuilder.Warnings.Clear();  // limpa avisos de execuções anteriores

                if (gerarUnifilar)
                {
                    // False means GerarDiagrama already set message and rolled back its
                    // transaction.
                    if (!GerarDiagrama(doc, quadro, circuitosComDR, gruposDR, alimentacao, alimentacaoTipo,
                                       prefixo: null,
                                       titulo: "Diagrama Unifilar",
                                       desenhar: (d, v, q, c, g, a, at) => DiagramBuilder.GenerateDiagram(d, v, q, c, g, a, at),
                                       viewCriada: out var viewUnifilar,
                                       nomeView: out var labelU,
                                       message: ref message))
                        return Result.Failed;

                    // A null view with a null label is the no-legend sentinel; GerarDiagrama
                    // returns true in no other case without a view.
                    if (viewUnifilar != null)
                    {
                        viewsCriadas.Add(viewUnifilar);
                        labelsCriadas.Add(labelU);
                        viewAtiva = viewUnifilar;
                    }
                    else if (labelU == null)
                    {
                        // The multi-line diagram is not attempted when no legend view exists.
                        return Result.Cancelled;
                    }
                }

                if (gerarMultifilar)
                {
                    // When this fails, a single-line view already committed above stays in the
                    // document.
                    if (!GerarDiagrama(doc, quadro, circuitosComDR, gruposDR, alimentacao, alimentacaoTipo,
                                       prefixo: PrefixoMultifilar,
                                       titulo: "Diagrama Multifilar",
                                       desenhar: (d, v, q, c, g, a, at) => PanelAnnotator.CreateSupplyPanelAnnotation(d, v, q, c, g, a, at),
                                       viewCriada: out var viewMulti,
                                       nomeView: out var labelM,
                                       message: ref message))
                        return Result.Failed;

                    if (viewMulti != null)
                    {
                        viewsCriadas.Add(viewMulti);
                        labelsCriadas.Add(labelM);
                        // The single-line view stays the active one when both are created.
                        if (viewAtiva == null) viewAtiva = viewMulti;
                    }
                    else if (labelM == null)
                    {
                        // Cancelled here still keeps any single-line diagram committed earlier.
                        return Result.Cancelled;
                    }
                }

                // Each other view is activated once so it opens, and the main one is activated
                // last; with both created, the multi-line view opens first and the single-line
                // view ends active.
                if (viewsCriadas.Count > 0)
                {
                    try
                    {
                        // Abre cada view criada e deixa ativa a principal.
                        foreach (var v in viewsCriadas)
                        {
                            if (v != viewAtiva)
                                uidoc.ActiveView = v;
                        }
                        if (viewAtiva != null)
                            uidoc.ActiveView = viewAtiva;
                    }
                    catch { /* ativação não-crítica */ }

                    // One line per created view name.
                    TaskDialog.Show("Criar Diagrama",
                        "Legend View(s) criada(s)/atualizada(s):\n\n" +
                        string.Join("\n", labelsCriadas));
                }

                // Avisos não-críticos da geração. Aparecem após o TaskDialog de
                // criação dos diagramas — só se houver algo a reportar.
                if (DiagramBuilder.Warnings.Count > 0)
                {
                    // Warnings are separated by blank lines.
                    var avisos = string.Join("\n\n", DiagramBuilder.Warnings);
                    TaskDialog.Show("Criar Diagrama", avisos);
                    DiagramBuilder.Warnings.Clear();
                }

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancellation thrown by the dialogs or builders ends the command without a
                // failure message.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Common shape that both the single-line and multi-line drawing calls are adapted to
        /// through lambdas.
        /// </summary>
        private delegate void DesenharFn(
            Document doc, View view, Element quadro,
            HashSet<ElementId> circuitosComDR,
            List<List<ElementId>> gruposDR,
            Element alimentacao, CircuitStatus alimentacaoTipo);

        /// <summary>
        /// Obtém ou cria a Legend View do diagrama e desenha o diagrama dentro dela
        /// numa transação.
        /// </summary>
        private static bool GerarDiagrama(
            Document doc,
            Element quadro,
            HashSet<ElementId> circuitosComDR,
            List<List<ElementId>> gruposDR,
            Element alimentacao,
            CircuitStatus alimentacaoTipo,
            string prefixo,
            string titulo,
            DesenharFn desenhar,
            out View viewCriada,
            out string nomeView,
            ref string message)
        {
            // The out values are set first so every return path leaves them defined.
            viewCriada = null;
            // The name is built before the transaction; the prefix picks which naming helper is
            // used.
            nomeView = prefixo != null
                ? SingleLineDiagramViews.BuildNameWithPrefix(quadro, prefixo)
                : SingleLineDiagramViews.BuildDiagramName(quadro);
            // Read in the finally block, so the no-legend dialog appears only after the
            // transaction and the progress window have been disposed.
            bool semLegendas = false;

            try
            {
                // The progress indicator is disposed when this using block exits, before the
                // finally block runs.
                using (FenbeLio.UI.Progresso.Mostrar(titulo, "Gerando o diagrama..."))
                using (var main = new Transaction(doc, "Criar " + titulo))
                {
                    main.Start();
                    try
                    {
                        var view = prefixo != null
                            ? SingleLineDiagramViews.CreateDiagramView(doc, quadro, prefixo, out var naoHaLegendas)
                            : SingleLineDiagramViews.GetOrCreateDiagram(doc, quadro, out naoHaLegendas);

                        // No legend view in the project: roll back, set the null name as the
                        // sentinel and return true, so the caller cancels instead of failing.
                        if (naoHaLegendas)
                        {
                            main.RollBack();
                            semLegendas = true;
                            nomeView = null;  // sentinel: o projeto não tem Legend View
                            return true;
                        }
                        // A null view without that flag is reported as a failure with a message.
                        if (view == null)
                        {
                            main.RollBack();
                            message = "Falha ao criar a Legend View do " +
                                      titulo.ToLower() + ".";
                            return false;
                        }

                        // Drawing runs in the same transaction as the view creation, so an
                        // exception also undoes the new view.
                        desenhar(doc, view, quadro, circuitosComDR, gruposDR,
                                 alimentacao, alimentacaoTipo);

                        main.Commit();
                        viewCriada = view;
                        return true;
                    }
                    catch (Exception exInner)
                    {
                        // Guards the rollback in case the transaction was never started or has
                        // already ended.
                        if (main.HasStarted() && !main.HasEnded())
                            main.RollBack();
                        message = "Erro ao criar " + titulo.ToLower() + ": " + exInner.Message;
                        return false;
                    }
                }
            }
            finally
            {
                // Runs on every return path, but shows the dialog only in the no-legend case.
                if (semLegendas)
                {
                    TaskDialog.Show(titulo,
                        "O projeto não possui nenhuma Legend View.\n\n" +
                        "A API do Revit não permite criar Legends do zero. Crie uma Legend vazia " +
                        "manualmente (View → Legends) e execute novamente.");
                }
            }
        }
    }
}
