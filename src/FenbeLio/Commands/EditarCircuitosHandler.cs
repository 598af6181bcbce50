/*
 * Runs the circuit edits that the editing window queues, on Revit's API thread, against one panel.
 * The window puts requests in a concurrent queue and raises the external event. Execute then
 * checks that the active document and the panel still match, empties the queue through Processar,
 * keeps the last status and hands it back to the window through its Dispatcher. Each change to the
 * model runs in its own transaction, and element picks are limited by selection filters. The
 * highlight state (overridden ids, their view, the current cycle circuit and step) stays in fields
 * between calls, so later highlight or clear requests can undo overrides in the view where they
 * were applied. ColetarCircuitosDoQuadro is static and builds the rows the window lists for the
 * panel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CircuitType = Autodesk.Revit.DB.Electrical.CircuitType;
using FenbeLio.UI;
using CircuitExport;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Handler de ExternalEvent da janela Editar Circuitos. Toda operação que altera o modelo
    /// (criar / adicionar / remover / excluir / renomear circuitos, destaque visual) roda no contexto da
    /// API Revit por este handler, enfileirada por <see cref="Enfileirar"/>.
    /// 
    /// Novo circuito é sempre Circuito de derivação (<see cref="ElectricalSystemType.PowerCircuit"/>).
    /// Toda modificação no modelo é feita dentro de uma <see cref="Transaction"/> própria. Em caso de
    /// erro da API, a transação é revertida (RollBack) e o erro devolvido como status.
    /// </summary>
    public class EditarCircuitosHandler : IExternalEventHandler
    {
        /// <summary>
        /// Janela dona deste handler — recebe o retorno pós-operação (recarregar, status, reabilitar botões)
        /// pelo Dispatcher. Se for null, as operações rodam mesmo assim, sem retorno de UI.
        /// </summary>
        public EditarCircuitosWindow Window { get; set; }

        /// <summary>Documento dono do quadro que a janela está editando — destino das operações.</summary>
        public Document Doc { get; set; }

        /// <summary>Id do QD escolhido na janela.</summary>
        public ElementId QuadroId { get; set; }

        /// <summary>
        /// Enfileira uma requisição para o próximo disparo do external event. A janela é responsável por
        /// chamar <see cref="ExternalEvent.Raise()"/> logo depois.
        /// </summary>
        public void Enfileirar(RequisicaoCircuito req) => _fila.Enqueue(req);

        public string GetName() => "BrasaVo — Editar Circuitos";

        /// <summary>
        /// Revit calls this after the window raises the event. One call empties the whole queue, so
        /// several requests queued before a single Raise all run here in queue order.
        /// </summary>
        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            // A null document or a different active document means the window's target is not the
            // open model, so nothing may run against it.
            if (doc == null || !doc.Equals(Doc))
            {
                // Pending requests are thrown away so they cannot run on a later Raise against a
                // model they were not built for.
                while (_fila.TryDequeue(out _)) { }
                Window?.Dispatcher.Invoke(() => Window.FecharPorDocumentoInvalido());
                return;
            }
            // The panel may have been deleted since the window opened. The `as` cast also gives
            // null if the id now points at a non-family element.
            FamilyInstance? qd = doc.GetElement(QuadroId) as FamilyInstance;
            if (qd == null)
            {
                while (_fila.TryDequeue(out _)) { }
                Window?.Dispatcher.Invoke(() => Window.FecharPorDocumentoInvalido());
                return;
            }

            // Each request overwrites this value, so only the last request's message reaches the
            // window. With two queued requests, the first one's status is never shown.
            string? status = null;
            while (_fila.TryDequeue(out RequisicaoCircuito? req))
            {
                try
                {
                    // uidoc cannot be null here, because doc came from it and was checked above.
                    status = Processar(uidoc!, doc, qd, req);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pick cancelado (ESC no modelo) — não é erro do usuário.
                    status = "Operação cancelada.";
                }
                catch (Exception ex)
                {
                    // Other failures become a status line, and the loop goes on with the next
                    // queued request.
                    status = "Erro: " + ex.Message;
                }
            }

            // Dispatcher.Invoke is synchronous, so this waits until the UI thread has reloaded the
            // list. The reload shows the model after every transaction in this pass has committed
            // or rolled back.
            Window?.Dispatcher.Invoke(() =>
            {
                Window.RecarregarCircuitos();
                // A null status leaves the window's current text alone. An empty string, which
                // DestacarCircuito returns when it frames the whole circuit, clears it.
                if (status != null) Window.SetStatus(status);
                Window.ReabilitarBotoes();
            });
        }

        private string Processar(UIDocument uidoc, Document doc, FamilyInstance qd, RequisicaoCircuito req)
        {
            // Each request type goes to one method. An unknown type returns null, which means no
            // status change.
            switch (req.Tipo)
            {
                case TipoRequisicaoCircuito.CriarCircuito:    return CriarCircuito(uidoc, doc, qd, req);
                case TipoRequisicaoCircuito.AdicionarElementos: return AdicionarElementos(uidoc, doc, qd, req);
                case TipoRequisicaoCircuito.RemoverElementos:   return RemoverElementos(uidoc, doc, req);
                case TipoRequisicaoCircuito.ExcluirCircuito:    return ExcluirCircuito(doc, req);
                case TipoRequisicaoCircuito.DestacarCircuito:   return DestacarCircuito(uidoc, doc, req);
                case TipoRequisicaoCircuito.LimparDestaque:     return LimparDestaque(doc);
                case TipoRequisicaoCircuito.RenomearCircuito:   return RenomearCircuito(doc, req);
                default: return null;
            }
        }

        // ------------------------------------------------------------------ criar

        private string CriarCircuito(UIDocument uidoc, Document doc, FamilyInstance qd, RequisicaoCircuito req)
        {
            // The status is set before PickObjects because the pick blocks this thread until the
            // user finishes or presses ESC.
            Window?.Dispatcher.Invoke(() => Window.SetStatus("Selecione os pontos do novo circuito no modelo e clique em Concluir (ESC para cancelar)."));
            // ESC makes PickObjects throw OperationCanceledException, which passes through this
            // method and is caught in Execute.
            IList<Reference> sel = uidoc.Selection.PickObjects(ObjectType.Element, new CargaElegivelFilter(qd.Id), "Selecione os pontos do novo circuito e clique em Concluir.");
            if (sel == null || sel.Count == 0) return "Nenhum elemento selecionado.";

            // ids holds the accepted elements; foraDaTensao holds one "name [id]: reason" entry
            // for each rejected one.
            List<ElementId> ids = new List<ElementId>();
            List<string> foraDaTensao = new List<string>();
            using (Progresso.Mostrar("Editar Circuitos", "Criando o circuito..."))
            using (Transaction tx = new Transaction(doc, "BrasaVo — Criar Circuito"))
            {
                // The transaction starts before the loop because PrepararTensaoPolos writes
                // parameters while it checks each element.
                tx.Start();
                try
                {
                    foreach (Reference r in sel)
                    {
                        FamilyInstance fi = doc.GetElement(r) as FamilyInstance;
                        // References that do not resolve to a FamilyInstance are skipped without
                        // being listed as rejected.
                        if (fi == null) continue;
                        // A request voltage or pole count of zero or less turns that check off
                        // inside PrepararTensaoPolos.
                        if (PrepararTensaoPolos(fi, req.TensaoVolts, req.Polos, out string motivo)) ids.Add(fi.Id);
                        else foraDaTensao.Add($"{fi.Name} [{CategoryIds.GetIdValue(fi.Id)}]: {motivo}");
                    }
                    if (ids.Count == 0)
                    {
                        // Rolling back here also undoes the parameter writes already made on the
                        // checked elements, so the model is left unchanged.
                        tx.RollBack();
                        return "Nenhum elemento compatível com a tensão/polos escolhidos. " + string.Join("; ", foraDaTensao);
                    }

                    // Regenerate runs so that ElectricalSystem.Create sees the voltage and pole
                    // values just written.
                    doc.Regenerate();
                    ElectricalSystem sistema = ElectricalSystem.Create(doc, ids, ElectricalSystemType.PowerCircuit);
                    // Create and SelectPanel share one transaction, so a failure in either rolls
                    // back the new circuit and the parameter writes together.
                    sistema.SelectPanel(qd); // vincula o circuito ao quadro selecionado
                    tx.Commit();
                    string msg = $"Circuito {sistema.CircuitNumber} criado com {ids.Count} elemento(s).";
                    if (foraDaTensao.Count > 0) msg += $" {foraDaTensao.Count} elemento(s) ficaram fora: {string.Join("; ", foraDaTensao)}";
                    return msg;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    // Only Revit ApplicationException is handled here. Other exceptions leave the
                    // using block, and disposing the uncommitted transaction rolls it back before
                    // Execute turns the exception into a status.
                    tx.RollBack();
                    return "Não foi possível criar o circuito: os elementos selecionados não são compatíveis entre si ou com o quadro (tensão/polos/sistema de distribuição). Detalhe: " + ex.Message;
                }
            }
        }

        // ------------------------------------------------------------------ adicionar / remover / excluir

        private string AdicionarElementos(UIDocument uidoc, Document doc, FamilyInstance qd, RequisicaoCircuito req)
        {
            // The circuit may have been deleted since the window listed it, so the id is looked up
            // again.
            ElectricalSystem sistema = doc.GetElement(req.CircuitoId) as ElectricalSystem;
            if (sistema == null) return "Circuito não encontrado.";

            Window?.Dispatcher.Invoke(() => Window.SetStatus("Selecione os pontos a adicionar ao circuito " + sistema.CircuitNumber + " e clique em Concluir (ESC para cancelar)."));
            IList<Reference> sel = uidoc.Selection.PickObjects(ObjectType.Element, new CargaElegivelFilter(qd.Id), "Selecione os pontos a adicionar ao circuito " + sistema.CircuitNumber + " e clique em Concluir.");
            if (sel == null || sel.Count == 0) return "Nenhum elemento selecionado.";

            using (Transaction tx = new Transaction(doc, "BrasaVo — Adicionar ao Circuito"))
            {
                tx.Start();
                try
                {
                    // Voltage and poles are read from the existing circuit, not from the request,
                    // so new elements are matched to the circuit. A value that cannot be read
                    // comes back as 0, which turns that check off.
                    double tensao = LerTensaoVolts(sistema);
                    int polos = LerPolos(sistema);
                    ElementSet add = new ElementSet();
                    List<string> foraDaTensao = new List<string>();
                    foreach (Reference r in sel)
                    {
                        Element el = doc.GetElement(r);
                        if (el == null) continue;
                        // Only family instances go through the voltage/pole check. Any other
                        // element is inserted as it is.
                        if (el is FamilyInstance fi && !PrepararTensaoPolos(fi, tensao, polos, out string motivo))
                        {
                            foraDaTensao.Add($"{fi.Name} [{CategoryIds.GetIdValue(fi.Id)}]: {motivo}");
                            continue;
                        }
                        add.Insert(el);
                    }
                    if (add.Size == 0)
                    {
                        tx.RollBack();
                        return "Nenhum elemento compatível com a tensão/polos do circuito. " + string.Join("; ", foraDaTensao);
                    }
                    // Regenerate applies the just-written parameters before AddToCircuit checks
                    // the elements against the circuit.
                    doc.Regenerate();
                    sistema.AddToCircuit(add);
                    tx.Commit();
                    string msg = $"{add.Size} elemento(s) adicionado(s) ao circuito {sistema.CircuitNumber}.";
                    if (foraDaTensao.Count > 0) msg += $" {foraDaTensao.Count} elemento(s) ficaram fora: {string.Join("; ", foraDaTensao)}";
                    return msg;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    tx.RollBack();
                    return "Não foi possível adicionar: elemento incompatível com a tensão/polos do circuito. Detalhe: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Removes picked members from a circuit. The pick is limited to the circuit's current
        /// members through ElementosDoCircuitoFilter.
        /// </summary>
        private string RemoverElementos(UIDocument uidoc, Document doc, RequisicaoCircuito req)
        {
            ElectricalSystem sistema = doc.GetElement(req.CircuitoId) as ElectricalSystem;
            if (sistema == null) return "Circuito não encontrado.";
            // The number is captured now, because the code afterwards expects the circuit element
            // to be gone once its last member is removed.
            string numero = sistema.CircuitNumber;

            HashSet<ElementId> idsNoCircuito = new HashSet<ElementId>();
            foreach (Element e in sistema.Elements) idsNoCircuito.Add(e.Id);
            // An empty circuit returns early, so the user is never asked to pick from an empty
            // set.
            if (idsNoCircuito.Count == 0) return "O circuito não possui elementos.";

            Window?.Dispatcher.Invoke(() => Window.SetStatus("Selecione os pontos a remover do circuito " + numero + " e clique em Concluir (ESC para cancelar)."));
            IList<Reference> sel;
            sel = uidoc.Selection.PickObjects(ObjectType.Element, new ElementosDoCircuitoFilter(idsNoCircuito), "Selecione os pontos a remover do circuito " + numero + " e clique em Concluir.");
            if (sel == null || sel.Count == 0) return "Nenhum elemento selecionado.";

            using (Transaction tx = new Transaction(doc, "BrasaVo — Remover do Circuito"))
            {
                tx.Start();
                try
                {
                    ElementSet remove = new ElementSet();
                    foreach (Reference r in sel)
                    {
                        Element el = doc.GetElement(r);
                        if (el != null) remove.Insert(el);
                    }
                    // RemoveFromCircuit receives every resolved pick. The filter has already
                    // limited these to members collected before the pick.
                    sistema.RemoveFromCircuit(remove);
                    tx.Commit();
                    // Circuito sem elementos deixa de existir no modelo.
                    if (doc.GetElement(req.CircuitoId) == null) return "Circuito " + numero + " removido (ficou sem elementos).";
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    tx.RollBack();
                    return "Não foi possível remover os elementos. Detalhe: " + ex.Message;
                }
            }
            // Reached only after a successful commit when the circuit still exists.
            return "Elemento(s) removido(s) do circuito " + numero + ".";
        }

        /// <summary>
        /// Deletes the circuit element itself with no pick. The number is read first, because the
        /// element cannot be read once it is deleted.
        /// </summary>
        private string ExcluirCircuito(Document doc, RequisicaoCircuito req)
        {
            ElectricalSystem sistema = doc.GetElement(req.CircuitoId) as ElectricalSystem;
            if (sistema == null) return "Circuito não encontrado.";
            string numero = sistema.CircuitNumber;
            using (Transaction tx = new Transaction(doc, "BrasaVo — Excluir Circuito"))
            {
                tx.Start();
                try
                {
                    doc.Delete(req.CircuitoId);
                    tx.Commit();
                    return $"Circuito {numero} excluído.";
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    tx.RollBack();
                    return "Não foi possível excluir o circuito. Detalhe: " + ex.Message;
                }
            }
        }

        // ------------------------------------------------------------------ sombreamento (OverrideGraphicSettings por elemento)

        /// <summary>Enquadra o bounding-box desses elementos na view ativa, com folga.</summary>
        private static void EnquadrarNoModelo(UIDocument uidoc, Document doc, View view, HashSet<ElementId> ids)
        {
            // Framing failures are swallowed so that they never undo or hide the highlight that
            // has already been committed.
            try
            {
                if (ids.Count == 0) return;
                // Zooming works only if the view is open in the UI. Otherwise the method returns
                // without zooming.
                UIView uiView = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
                if (uiView == null) return;

                XYZ min = null, max = null;
                foreach (ElementId id in ids)
                {
                    BoundingBoxXYZ bb = doc.GetElement(id)?.get_BoundingBox(view);
                    if (bb == null) continue;
                    // min and max grow into the union of every element's box in this view.
                    // Elements with no box in the view are ignored.
                    min = min == null ? bb.Min : new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                    max = max == null ? bb.Max : new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
                }
                if (min == null) return;

                // Each margin is 75% of the extent with a floor of 15 internal units (feet). A 4
                // ft wide group gets 15 ft on each side; a 40 ft group gets 30 ft. Z is left as it
                // is.
                double margemX = Math.Max((max.X - min.X) * 0.75, 15);
                double margemY = Math.Max((max.Y - min.Y) * 0.75, 15);
                uiView.ZoomAndCenterRectangle(new XYZ(min.X - margemX, min.Y - margemY, min.Z), new XYZ(max.X + margemX, max.Y + margemY, max.Z));
            }
            catch { /* enquadrar é cortesia — nunca derruba o destaque */ }
        }

        // --------------------------------------------- destaque (por ciclo — cada clique no mesmo circuito enquadra o próximo elemento)

        /// <summary>
        /// Constrói o <see cref="OverrideGraphicSettings"/> de sombreamento de um elemento: cor das linhas de
        /// projeção/corte e dos padrões de superfície/corte, preenchidos com o padrão sólido.
        /// </summary>
        private static OverrideGraphicSettings MontarOverride(Color cor, ElementId padraoSolido)
        {
            OverrideGraphicSettings ogs = new OverrideGraphicSettings()
                .SetProjectionLineColor(cor)
                .SetCutLineColor(cor);
            // Pattern colours are set inside a try. If one setter throws, the ones after it are
            // skipped, while the line colours already set stay.
            try
            {
                ogs.SetSurfaceForegroundPatternColor(cor);
                ogs.SetSurfaceBackgroundPatternColor(cor);
                ogs.SetCutForegroundPatternColor(cor);
                ogs.SetCutBackgroundPatternColor(cor);
                ogs.SetSurfaceForegroundPatternId(padraoSolido);
                ogs.SetCutForegroundPatternId(padraoSolido);
            }
            catch { }
            return ogs;
        }

        /// <summary>
        /// O próprio elemento + subcomponentes recursivos — para o destaque cobrir o componente inteiro.
        /// </summary>
        private static IEnumerable<ElementId> ComSubcomponentes(Document doc, FamilyInstance fi)
        {
            // The search goes breadth-first and lazily: the root id comes first, then each nested
            // family-instance subcomponent. Non-family subcomponents are neither yielded nor
            // searched further.
            yield return fi.Id;
            Queue<FamilyInstance> fila = new Queue<FamilyInstance>();
            fila.Enqueue(fi);
            while (fila.Count > 0)
            {
                FamilyInstance pai = fila.Dequeue();
                ICollection<ElementId> subIds = null;
                // A failing GetSubComponentIds is treated as having no children, so one bad
                // component does not stop the walk.
                try { subIds = pai.GetSubComponentIds(); } catch { }
                if (subIds == null) continue;
                foreach (ElementId subId in subIds)
                {
                    Element sub = doc.GetElement(subId);
                    if (sub is FamilyInstance fiSub)
                    {
                        yield return subId;
                        fila.Enqueue(fiSub);
                    }
                }
            }
        }

        /// <summary>
        /// Colours every eligible fixture visible in the active view: blue for members of this
        /// circuit, red for members of another circuit, black for fixtures with no circuit. It then
        /// frames either the whole circuit or one member, depending on the cycle step.
        /// </summary>
        private string DestacarCircuito(UIDocument uidoc, Document doc, RequisicaoCircuito req)
        {
            View vista = uidoc.ActiveView;
            // With no active view, this returns null and the status does not change. The cycle
            // step below has not been advanced yet.
            if (vista == null) return null;
            ElectricalSystem sistema = doc.GetElement(req.CircuitoId) as ElectricalSystem;
            if (sistema == null) return "Circuito não encontrado.";

            // The list keeps the order of sistema.Elements for stepping, and the set gives fast
            // membership tests when colouring.
            List<ElementId> idsCiclo = new List<ElementId>();
            foreach (Element e in sistema.Elements) idsCiclo.Add(e.Id);
            HashSet<ElementId> idsCircuito = new HashSet<ElementId>(idsCiclo);

            // Ciclo por circuito: lembra o circuito em destaque e o passo — trocar de circuito começa
            // do zero; o mesmo circuito re-selecionado avança para o próximo elemento da lista.
            if (req.CircuitoId == _cicloCircuitoId) _cicloPasso++;
            else { _cicloCircuitoId = req.CircuitoId; _cicloPasso = 0; }

            List<BuiltInCategory> listaPermitida = new List<BuiltInCategory> {
                BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingDevices, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_ElectricalEquipment
            };
            List<FamilyInstance> cicloFixtures;
            try
            {
                // The collector is limited to the active view, so only fixtures in that view are
                // coloured. The panel itself is left out.
                cicloFixtures = new FilteredElementCollector(doc, vista.Id)
                    .WherePasses(new ElementMulticategoryFilter(listaPermitida))
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => fi.Id != QuadroId && CargaElegivelFilter.TemConectorDeForca(fi))
                    .ToList();
            }
            catch { return null; }

            HashSet<ElementId> idsAnteriores = new HashSet<ElementId>(_idsDestacados);
            ElementId viewAnterior = _viewDestacadaId;
            using (Transaction tx = new Transaction(doc, "BrasaVo — Destacar Circuito"))
            {
                tx.Start();
                try
                {
                    // Earlier overrides, which may be in another view, are cleared in the same
                    // transaction as the new ones, so only one highlight exists at a time.
                    ResetarDestaques(doc);
                    ElementId padraoSolido = FamilyHighlighter.GetSolidFillPatternId(doc);
                    foreach (FamilyInstance f in cicloFixtures)
                    {
                        // Circuit membership is checked first. Only fixtures outside this circuit
                        // are tested with JaCircuitado to choose red or black.
                        OverrideGraphicSettings ogs = MontarOverride(idsCircuito.Contains(f.Id) ? CorDoCircuito : (CargaElegivelFilter.JaCircuitado(f) ? CorOutroCircuito : CorSemCircuito), padraoSolido);
                        foreach (ElementId id in ComSubcomponentes(doc, f))
                        {
                            vista.SetElementOverrides(id, ogs);
                            // Each overridden id, subcomponents included, is recorded so that
                            // ResetarDestaques can undo it later.
                            _idsDestacados.Add(id);
                        }
                    }
                    // The view is stored because the undo has to target this view even after the
                    // user switches views.
                    _viewDestacadaId = vista.Id;
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Any failure rolls back the colouring, restores the previous highlight record
                    // and returns the error, and the framing below is skipped.
                    tx.RollBack();
                    _idsDestacados.Clear();
                    _idsDestacados.UnionWith(idsAnteriores);
                    _viewDestacadaId = viewAnterior;
                    return "Não foi possível destacar o circuito. Detalhe: " + ex.Message;
                }
            }

            int tamanhoCiclo = idsCiclo.Count;
            // The cycle has members + 1 positions, with 0 meaning the whole circuit. With 3
            // members, steps 0, 1, 2, 3, 4 give positions 0, 1, 2, 3, 0. A circuit with 0 or 1
            // member always gets position 0.
            int posicao = tamanhoCiclo > 1 ? _cicloPasso % (tamanhoCiclo + 1) : 0;
            if (posicao == 0)
            {
                // The whole circuit is framed. An empty set returns early inside
                // EnquadrarNoModelo.
                EnquadrarNoModelo(uidoc, doc, vista, idsCircuito);
                return "";
            }
            // Position p frames the element at list index p − 1, so position 1 is the first
            // member.
            ElementId alvo = idsCiclo[posicao - 1];
            EnquadrarNoModelo(uidoc, doc, vista, new HashSet<ElementId> { alvo });

            // The target is also selected in the model so the user can see which member is
            // current.
            try { uidoc.Selection.SetElementIds(new List<ElementId> { alvo }); }
            catch { /* selecionar é cortesia — nunca derruba o destaque */ }
            return $"Circuito {sistema.CircuitNumber} — elemento {posicao} de {tamanhoCiclo}.";
        }

        /// <summary>Remove todos os sombreamentos aplicados (botão "Remover destaque" da janela).</summary>
        private string LimparDestaque(Document doc)
        {
            // With nothing recorded, no transaction is opened. This method always returns null, so
            // the window's status text stays as it was.
            if (_idsDestacados.Count == 0) return null;
            using (Transaction tx = new Transaction(doc, "BrasaVo — Limpar Destaque"))
            {
                tx.Start();
                // A failed reset is rolled back silently. The in-memory list may already have been
                // cleared by ResetarDestaques.
                try { ResetarDestaques(doc); tx.Commit(); } catch { tx.RollBack(); }
            }
            return null;
        }

        /// <summary>Reverte os overrides gráficos aplicados (SetElementOverrides por elemento). Roda
        /// dentro de transação em progresso. Os reverts vão na mesma vista dos overrides aplicados
        /// (_viewDestacadaId), não na vista ativa de agora.</summary>
        private void ResetarDestaques(Document doc)
        {
            if (_idsDestacados.Count == 0) return;
            // If the stored view no longer exists, no overrides are reverted, but the list is
            // still cleared below.
            if (doc.GetElement(_viewDestacadaId) is View vista)
            {
                // A new OverrideGraphicSettings carries no overrides, so applying it restores the
                // element's normal graphics.
                OverrideGraphicSettings clear = new OverrideGraphicSettings();
                foreach (ElementId id in _idsDestacados)
                {
                    try { vista.SetElementOverrides(id, clear); } catch { /* elemento removido da view — ok */ }
                }
            }
            // Clearing after every call keeps ids from piling up across highlights.
            _idsDestacados.Clear();
            _viewDestacadaId = ElementId.InvalidElementId;
        }

        // ------------------------------------------------------------------ renomear definição do circuito

        private string RenomearCircuito(Document doc, RequisicaoCircuito req)
        {
            // Changes the circuit's name parameter. The circuit number is left unchanged.
            ElectricalSystem sistema = doc.GetElement(req.CircuitoId) as ElectricalSystem;
            if (sistema == null) return "Circuito não encontrado.";

            Parameter p = sistema.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME);
            // A missing or read-only parameter is reported before any transaction is opened.
            if (p == null || p.IsReadOnly) return "O nome deste circuito não pode ser alterado.";

            using (Transaction tx = new Transaction(doc, "BrasaVo — Renomear Circuito"))
            {
                tx.Start();
                try
                {
                    p.Set(req.NovoNome ?? "");  // Definição do circuito → Nome (RBS_ELEC_CIRCUIT_NAME)
                    tx.Commit();
                    return $"Circuito {sistema.CircuitNumber} renomeado.";
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    tx.RollBack();
                    return "Não foi possível renomear o circuito. Detalhe: " + ex.Message;
                }
            }
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// "Prepara" um elemento elegível para entrar num circuito: grava o parâmetro de tensão e o de
        /// número de polos (quando a janela informou valores maiores que zero) com o valor pedido.
        /// Se o parâmetro não é editável por instância e o valor atual não bate com o pedido, retorna
        /// false + <paramref name="motivo"/> — o elemento é pulado em vez de virar exceção.
        /// </summary>
        private static bool PrepararTensaoPolos(FamilyInstance fi, double tensaoVolts, int polos, out string motivo)
        {
            motivo = null;
            // The voltage step runs only for a requested voltage above zero. If no matching
            // parameter is found, the element is accepted without a check.
            if (tensaoVolts > 0)
            {
                Parameter pTensao = AcharParametro(fi, BuiltInParameter.RBS_ELEC_VOLTAGE, NomesParamTensao, out bool gravavelT, RadicaisTensao);
                if (pTensao != null)
                {
                    // The requested volts are converted to the parameter's storage unit before
                    // writing. See EmUnidadeDoParam.
                    if (gravavelT) pTensao.Set(EmUnidadeDoParam(pTensao, tensaoVolts));
                    else
                    {
                        double atual = LerTensaoDoParam(pTensao);
                        // A 1 V tolerance applies. With 220 V requested, a fixed 219.5 V passes
                        // and a fixed 127 V rejects the element with a reason.
                        if (Math.Abs(atual - tensaoVolts) > 1.0)
                        {
                            motivo = $"tensão fixa em {atual:0} V (parâmetro \"{pTensao.Definition?.Name}\" não editável por instância)";
                            return false;
                        }
                    }
                }
            }
            if (polos > 0)
            {
                Parameter pPolos = AcharParametro(fi, BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, NomesParamPolos, out bool gravavelP, RadicaisPolos);
                if (pPolos != null)
                {
                    if (gravavelP)
                    {
                        // Other storage types, such as text, are not written, and the element is
                        // still accepted.
                        if (pPolos.StorageType == StorageType.Integer) pPolos.Set(polos);
                        else if (pPolos.StorageType == StorageType.Double) pPolos.Set((double)polos);
                    }
                    else
                    {
                        // Double-stored pole counts are rounded before comparing, so 2.0 matches a
                        // request of 2.
                        int atual = pPolos.StorageType == StorageType.Integer ? pPolos.AsInteger() : (int)Math.Round(pPolos.AsDouble());
                        if (atual != polos)
                        {
                            motivo = $"nº de polos fixo em {atual} (parâmetro não editável por instância)";
                            return false;
                        }
                    }
                }
            }
            // Reached when every requested value was written, matched within tolerance or had no
            // parameter.
            return true;
        }

        /// <summary>True quando o parâmetro é do tipo "Tensão elétrica". Se a consulta do tipo de dado
        /// falhar, retorna false.</summary>
        private static bool EhParamDeTensao(Parameter p)
        {
            // A parameter with no definition, or one whose GetDataType throws, counts as not being
            // a voltage parameter.
            try { return p?.Definition?.GetDataType() == SpecTypeId.ElectricalPotential; }
            catch { return false; }
        }

        /// <summary>Converte volts para a unidade de armazenamento do parâmetro: volts sem conversão quando o
        /// parâmetro não é do tipo "Tensão elétrica" (número puro); caso contrário, unidade interna do Revit.</summary>
        private static double EmUnidadeDoParam(Parameter p, double volts)
        {
            // A parameter that only stores a number, for example a Number parameter named
            // "Tensão", keeps 220 as 220. A real voltage parameter gets the internal-unit value.
            if (!EhParamDeTensao(p)) return volts;
            return UnitUtils.ConvertToInternalUnits(volts, UnitTypeId.Volts);
        }

        /// <summary>Lê o valor de tensão do parâmetro em volts, considerando o StorageType e o tipo de
        /// parâmetro.</summary>
        private static double LerTensaoDoParam(Parameter p)
        {
            // Integers are taken as volts. Any storage type other than Integer or Double reads as
            // 0, so a 220 V request against a read-only text parameter is rejected as "fixed at 0
            // V".
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            if (p.StorageType != StorageType.Double) return 0;
            if (!EhParamDeTensao(p)) return p.AsDouble();
            return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Volts);
        }

        /// <summary>
        /// Procura um parâmetro na instância por BuiltInParameter, por nome (<paramref name="nomes"/>) e, se
        /// <paramref name="radicais"/> for informado, por qualquer parâmetro Double/Integer cujo nome normalizado
        /// contenha um dos radicais. Retorna o primeiro gravável (gravavel=true); senão o primeiro encontrado
        /// (gravavel=false). Sem nenhum na instância, procura no tipo (por BuiltInParameter e por nome).
        /// </summary>
        private static Parameter AcharParametro(FamilyInstance fi, BuiltInParameter bip, string[] nomes, out bool gravavel, string[] radicais = null)
        {
            // Candidate order is the built-in parameter, then names in array order, then radical
            // matches in parameter iteration order. The same parameter can appear more than once,
            // which does not change which one is picked.
            List<Parameter> candidatos = new List<Parameter>();
            Parameter pInst = fi.get_Parameter(bip);
            if (pInst != null) candidatos.Add(pInst);
            foreach (string nome in nomes)
            {
                Parameter pNome = fi.LookupParameter(nome);
                if (pNome != null) candidatos.Add(pNome);
            }
            if (radicais != null)
            {
                // Radical matches include only numeric (Double/Integer) parameters, so text
                // parameters whose names contain a radical are ignored.
                foreach (Parameter pVar in fi.Parameters)
                {
                    if (pVar?.Definition == null) continue;
                    if (pVar.StorageType != StorageType.Double && pVar.StorageType != StorageType.Integer) continue;
                    string nomeNorm = NormalizarNomeParam(pVar.Definition.Name);
                    foreach (string rad in radicais)
                        if (nomeNorm.Contains(rad)) { candidatos.Add(pVar); break; }
                }
            }
            // The first writable candidate wins even if an earlier candidate is read-only. A
            // writable name match beats a read-only built-in parameter.
            Parameter gravavelHit = candidatos.FirstOrDefault(p => !p.IsReadOnly);
            if (gravavelHit != null) { gravavel = true; return gravavelHit; }
            gravavel = false;
            // Only when nothing is writable is the first read-only candidate returned, so the
            // caller compares instead of writing.
            if (candidatos.Count > 0) return candidatos[0];
            // estende pro tipo (FamilySymbol) — parâmetros de tipo quando a instância herda valor fixo do tipo
            FamilySymbol fs = fi.Symbol;
            if (fs != null)
            {
                Parameter pTipo = fs.get_Parameter(bip);
                if (pTipo != null) return pTipo;
                foreach (string nome in nomes)
                {
                    Parameter pTipoNome = fs.LookupParameter(nome);
                    if (pTipoNome != null) return pTipoNome;
                }
            }
            return null;
        }

        /// <summary>Normaliza o nome de um parâmetro para busca por radical: tudo maiúsculo, sem diacríticos,
        /// só alfanuméricos.</summary>
        private static string NormalizarNomeParam(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "";
            // After diacritics are removed and the text is upper-cased, every non-letter,
            // non-digit character is dropped. "Voltage (V)" becomes "VOLTAGEV", which contains the
            // radical "VOLTAGE".
            string semAcento = SwitchClassifier.RemoveDiacritics(nome).ToUpperInvariant();
            StringBuilder sb = new StringBuilder(semAcento.Length);
            foreach (char c in semAcento)
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>Lista os circuitos (sistemas elétricos) alimentados pelo QD, ordenados por número de circuito.</summary>
        public static List<LinhaCircuito> ColetarCircuitosDoQuadro(Document doc, FamilyInstance qd)
        {
            // Only power circuits fed by this panel with CircuitType.Circuit are listed. Each row
            // holds display text produced by the Formatar helpers.
            List<LinhaCircuito> linhas = new List<LinhaCircuito>();
            IEnumerable<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>()
                .Where(s => s.SystemType == ElectricalSystemType.PowerCircuit
                    && s.BaseEquipment != null && s.BaseEquipment.Id == qd.Id
                    && s.CircuitType == CircuitType.Circuit); // só circuitos normais (sem reservas/espaços)
            foreach (ElectricalSystem s in sistemas)
            {
                CircuitCollector.GetPoleConfiguration(s, out int fases, out int neutros, out int terras);
                linhas.Add(new LinhaCircuito
                {
                    SistemaId = s.Id,
                    Numero = s.CircuitNumber ?? "",
                    Nome = s.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME)?.AsString() ?? "",
                    Tensao = FormatarTensao(s),
                    Fiacao = FormatarFiacao(fases, neutros, terras),
                    Carga = FormatarCarga(s),
                    QtdElementos = s.Elements?.Size ?? 0
                });
            }
            // Numeric circuit numbers come first in numeric order, and the rest come after in
            // ordinal order. "10", "2" and "1,3" sort as 2, 10, "1,3", because "1,3" does not
            // parse as an int.
            return linhas.OrderBy(l => int.TryParse(l.Numero, out int n) ? n : int.MaxValue).ThenBy(l => l.Numero, StringComparer.Ordinal).ToList();
        }

        private static double LerTensaoVolts(ElectricalSystem s)
        {
            // The value is read as a Double in internal units. A missing, empty or near-zero value
            // returns 0, which turns off the voltage check in AdicionarElementos.
            Parameter p = s?.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE);
            if (p == null || !p.HasValue) return 0;
            double v = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Volts);
            return v > 0.000001 ? v : 0;
        }

        private static int LerPolos(ElectricalSystem s)
        {
            // A missing or empty value returns 0, which turns off the pole check. Double storage
            // is rounded to the nearest integer.
            Parameter p = s?.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
            if (p == null || !p.HasValue) return 0;
            return p.StorageType == StorageType.Integer ? p.AsInteger() : (int)Math.Round(p.AsDouble());
        }

        private static string FormatarTensao(ElectricalSystem s)
        {
            Parameter p = s.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE);
            // An em dash is shown when there is no voltage or it is effectively zero.
            if (p == null || !p.HasValue) return "\u2014";
            double v = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Volts);
            if (v < 0.000001) return "\u2014";
            // The "0" format rounds to whole volts, so 219.6 shows as "220 V".
            return v.ToString("0", PtBr) + " V";
        }

        private static string FormatarFiacao(int fases, int neutros, int terras)
        {
            // Ex.: "FF+N+T" — uma letra por condutor (F = fase, N = neutro, T = terra).
            StringBuilder sb = new StringBuilder();
            // At least one phase letter is always written. Zero phases with one neutral and one
            // ground still give "F+N+T", and three phases give "FFF+N+T".
            sb.Append(new string('F', Math.Max(fases, 1)));
            if (neutros > 0) sb.Append('+').Append(new string('N', neutros));
            if (terras > 0) sb.Append('+').Append(new string('T', terras));
            return sb.ToString();
        }

        private static string FormatarCarga(ElectricalSystem s)
        {
            Parameter p = s.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);
            if (p == null || !p.HasValue) return "\u2014";
            double va = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.VoltAmperes);
            // With the pt-BR "N0" format, 1500.4 VA shows as "1.500 VA", with a dot as the
            // thousands separator.
            return va.ToString("N0", PtBr) + " VA";
        }

        // ------------------------------------------------------------------ estado

        private readonly ConcurrentQueue<RequisicaoCircuito> _fila = new ConcurrentQueue<RequisicaoCircuito>();
        /// <summary>
        /// Every element id overridden by the last highlight, subcomponents included.
        /// ResetarDestaques empties it.
        /// </summary>
        private readonly HashSet<ElementId> _idsDestacados = new HashSet<ElementId>();
        /// <summary>
        /// The view where those overrides were applied. It is invalid when nothing is highlighted.
        /// </summary>
        private ElementId _viewDestacadaId = ElementId.InvalidElementId;
        /// <summary>
        /// The circuit the highlight cycle is currently stepping through. Only DestacarCircuito
        /// changes it; clearing the highlight does not, so highlighting the same circuit again
        /// moves on to the next step.
        /// </summary>
        private ElementId _cicloCircuitoId = ElementId.InvalidElementId;
        /// <summary>
        /// A counter that grows with each repeat highlight of the same circuit. DestacarCircuito
        /// reduces it modulo (members + 1) into a position.
        /// </summary>
        private int _cicloPasso;

        /// <summary>
        /// pt-BR formatting fixes the decimal and thousands separators used in the list, whatever
        /// the current culture is.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");
        /// <summary>
        /// Black marks fixtures in the view that belong to no circuit.
        /// </summary>
        private static readonly Color CorSemCircuito = new Color(0, 0, 0);
        /// <summary>
        /// Red marks fixtures already in some other circuit.
        /// </summary>
        private static readonly Color CorOutroCircuito = new Color(220, 30, 30);
        /// <summary>
        /// Blue marks members of the highlighted circuit.
        /// </summary>
        private static readonly Color CorDoCircuito = new Color(30, 90, 220);

        /// <summary>
        /// Exact names tried with LookupParameter after the built-in voltage parameter, in this
        /// order.
        /// </summary>
        private static readonly string[] NomesParamTensao = { "Tensão", "Tensao", "Voltage", "Tensão (V)", "Tensao (V)", "Tensão Nominal", "Tensao Nominal", "Voltage Rating", "Tensão de Alimentação", "Tensao de Alimentacao" };
        /// <summary>
        /// Exact names tried for the pole count. Names about phases are included, so a phase-count
        /// parameter is also accepted as the pole value.
        /// </summary>
        private static readonly string[] NomesParamPolos = { "Número de Polos", "Numero de Polos", "Number of Poles", "Polos", "Pólos", "N° de Fases", "Nº de Fases", "Número de Fases", "Numero de Fases", "Fases" };
        /// <summary>
        /// Radicals matched against normalised names. They must be upper-case with no accents, to
        /// match NormalizarNomeParam's output.
        /// </summary>
        private static readonly string[] RadicaisTensao = { "TENSAO", "VOLTAGE" };
        /// <summary>
        /// "POLO" and "FASE" also match plural names such as "POLOS" or "FASES", because the match
        /// is a substring test.
        /// </summary>
        private static readonly string[] RadicaisPolos = { "POLO", "FASE", "POLE", "PHASE" };
    }
}
