/*
 * Runs the circuit-path window's queued requests inside Revit's API context. Execute drains the
 * queue, hands each request to Processar, and passes the last status, the pending-changes flag and
 * a refresh back to the WPF window through its Dispatcher. The mark and removal loops edit a
 * per-circuit staged RoutePreferences buffer that GarantirStaged loads from storage.
 * ConfirmarAlteracoes then saves that buffer, re-runs the wiring pipeline and restores the old
 * preferences if the route could not be honoured; otherwise it resizes every circuit of the panel.
 * Highlighting records each overridden id and its view so that ResetarDestaques can revert them
 * before each repaint or on request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CircuitExport;
using FenbeLio.UI;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace FenbeLio.Commands
{
    /// <summary>
    /// Handler do ExternalEvent da janela de caminho do circuito. Todo acesso ao
    /// Document roda aqui, no contexto de API do Revit.
    ///
    /// Destaque 3D: os trechos sugeridos (azul), preferidos (verde) e bloqueados (vermelho)
    /// de um circuito são pintados na view ativa via override de gráficos (Transaction própria).
    /// </summary>
    public class CaminhoCircuitoHandler : IExternalEventHandler
    {
        /// <summary>
        /// Concurrent because the window thread enqueues requests while Execute dequeues them in
        /// the API context; a request only waits here until Execute runs.
        /// </summary>
        private readonly ConcurrentQueue<RequisicaoCaminho> _fila = new();

        /// <summary>Rotas preferidas/bloqueadas ainda NÃO gravadas no circuito.</summary>
        private RoutePreferences _staged;
        /// <summary>
        /// True once a mark or removal has changed the buffer since it was loaded; Execute sends it
        /// to the window to enable the confirm button.
        /// </summary>
        private bool _stagedDirty;
        /// <summary>
        /// Circuit the buffer belongs to; setting it to InvalidElementId forces the next
        /// GarantirStaged call to reload from storage.
        /// </summary>
        private ElementId _stagedCircuitoId = ElementId.InvalidElementId;

        /// <summary>Overrides de gráficos destacados na view ativa (LimparDestaque reverte).</summary>
        private readonly HashSet<ElementId> _idsDestacados = new();
        /// <summary>
        /// View that received the overrides; the reset uses this view rather than the current
        /// active view, so a highlight is reverted even after the user changes views.
        /// </summary>
        private ElementId _viewDestacadaId = ElementId.InvalidElementId;

        /// <summary>
        /// Painted in the order blue, green, red; an id in more than one list keeps the colour
        /// applied last, because each SetElementOverrides call replaces the previous override.
        /// </summary>
        private static readonly Color CorCaminho = new Color(30, 90, 220);
        private static readonly Color CorPreferido = new Color(40, 170, 60);
        private static readonly Color CorBloqueado = new Color(220, 40, 40);

        /// <summary>
        /// Window, Doc and QuadroId are set from outside; Execute checks Doc and QuadroId before
        /// doing any work.
        /// </summary>
        public CaminhoCircuitoWindow Window { get; set; }
        public Document Doc { get; set; }
        public ElementId QuadroId { get; set; }

        public void Enfileirar(RequisicaoCaminho req) => _fila.Enqueue(req);

        public string GetName() => "BrasaVo — Caminho do Circuito";

        public void Execute(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            var doc   = uidoc?.Document;
            // The active document must be the one the window was opened for, and the panel must
            // still exist as a FamilyInstance; otherwise pending requests are dropped and the
            // window is closed.
            if (doc == null || !doc.Equals(Doc) || doc.GetElement(QuadroId) is not FamilyInstance)
            {
                // Empties the queue without processing, so stale requests don't run against
                // another document.
                while (_fila.TryDequeue(out _)) { }
                Window?.Dispatcher.Invoke(() => Window.FecharPorDocumentoInvalido());
                return;
            }

            string status = null;
            // Requests run in queue order and each result overwrites status, so only the last one
            // is shown; a null result, such as from LimparDestaque, clears an earlier message.
            // Per-request catches keep one failure from stopping the rest.
            while (_fila.TryDequeue(out var req))
            {
                try { status = Processar(uidoc, doc, req); }
                catch (OperationCanceledException) { status = "Operação cancelada."; }
                catch (Exception ex) { status = "Erro: " + ex.Message; }
            }

            // Copied to a local before the UI call so the lambda reports the value at the end of
            // this batch.
            bool pendente = _stagedDirty;
            // Invoke is synchronous, so Execute returns only after the window has reloaded
            // circuits and re-enabled its buttons.
            Window?.Dispatcher.Invoke(() =>
            {
                Window.RecarregarCircuitos();
                Window.SetConfirmarHabilitado(pendente);
                if (status != null) Window.SetStatus(status);
                Window.ReabilitarBotoes();
            });
        }

        private string Processar(UIDocument uidoc, Document doc, RequisicaoCaminho req)
        {
            // Unknown request types return null and leave no status.
            switch (req.Tipo)
            {
                case TipoRequisicaoCaminho.DestacarCaminho:
                    return DestacarCircuito(uidoc, doc, req.CircuitoId);
                case TipoRequisicaoCaminho.AdicionarRota:
                    return MarcarRota(uidoc, doc, req.CircuitoId, bloquear: false);
                case TipoRequisicaoCaminho.BloquearRota:
                    return MarcarRota(uidoc, doc, req.CircuitoId, bloquear: true);
                case TipoRequisicaoCaminho.RemoverRota:
                    return RemoverRota(uidoc, doc, req.CircuitoId);
                case TipoRequisicaoCaminho.ConfirmarAlteracoes:
                    return ConfirmarAlteracoes(uidoc, doc, req.CircuitoId);
                case TipoRequisicaoCaminho.LimparDestaque:
                    return LimparDestaque(doc);
                default:
                    return null;
            }
        }

        /// <summary>Carrega (ou reaproveita) as preferências gravadas como buffer editável.</summary>
        private void GarantirStaged(Document doc, ElementId circuitoId)
        {
            // Reusing the buffer for the same circuit keeps unconfirmed marks across requests.
            // Choosing another circuit replaces the buffer and resets the dirty flag, so unsaved
            // marks of the previous circuit are dropped.
            if (_stagedCircuitoId == circuitoId && _staged != null) return;
            var sistema = doc.GetElement(circuitoId);
            // Works on the Clone of the stored preferences, falling back to empty preferences when
            // the element has none stored.
            _staged = RouteStorage.LoadPreferences(sistema)?.Clone() ?? new RoutePreferences();
            _stagedCircuitoId = circuitoId;
            _stagedDirty = false;
        }

        /// <summary>
        /// Indica se um registro de circuito do log da fiação pertence ao circuito de número
        /// <paramref name="numero"/>: o próprio número ou o número seguido de sufixo não numérico.
        /// </summary>
        private static bool RegistroDoCircuito(string registro, string numero)
        {
            // Examples with numero "2": "2" matches; "2A" and "2B" match; "20" fails at '0'; "2A1"
            // also fails, because every character after the prefix is checked and '1' is a digit.
            if (string.IsNullOrEmpty(registro) || string.IsNullOrEmpty(numero)) return false;
            if (registro == numero) return true;
            if (!registro.StartsWith(numero, StringComparison.Ordinal)) return false;
            // Impede "2" de casar com "20"/"21"; permite "2A"/"2B" (sufixos por fase multifásica).
            for (int i = numero.Length; i < registro.Length; i++)
            {
                if (char.IsDigit(registro[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Rota atual do circuito no último Documentar Fiação do pavimento da view: os sufixos
        /// multifásicos (2A, 2B…) por quadro são dobrados no número da base. Retorna
        /// null quando não há log para o pavimento da view.
        /// </summary>
        private List<string> CurvasDoCircuitoNoLog(Document doc, View view, ElectricalSystem sistema)
        {
            // Only plan views have GenLevel; any other view gives no level and so a null result.
            var level = (view as ViewPlan)?.GenLevel;
            var log = level != null ? DiagnosticsWriter.Ler(doc, level.Id) : null;
            // Null means no log for this level, while an empty list means a log exists but the
            // circuit isn't in it; DestacarCircuito reports the two cases differently.
            if (log?.Trechos == null) return null;

            var numero = sistema.CircuitNumber ?? "";
            var qdUid = doc.GetElement(QuadroId)?.UniqueId;
            var curvas = new List<string>();
            foreach (var grupo in log.Trechos)
            {
                if (grupo?.ConduitUniqueIds == null || grupo.Circuitos == null) continue;
                // A group counts if any record matches the number and either names no panel or
                // names this panel's UniqueId, so records of a same-numbered circuit on another
                // panel are excluded.
                bool eDoCircuito = grupo.Circuitos.Any(c =>
                    RegistroDoCircuito(c.NumeroCircuito, numero)
                    && (c.QuadroUid == null || string.Equals(c.QuadroUid, qdUid, StringComparison.Ordinal)));
                // The same curve can be added from several groups; ComFittings removes the
                // duplicates.
                if (eDoCircuito) curvas.AddRange(grupo.ConduitUniqueIds);
            }
            return curvas;
        }

        /// <summary>
        /// Roteiro do circuito = curvas MEP (eletrodutos/eletrocalhas) + as conexões de eletroduto
        /// e de eletrocalha ligadas a cada curva, estas últimas para que saiam com a mesma cor
        /// do trecho (ordem: curvas primeiro).
        /// </summary>
        private static List<ElementId> ComFittings(Document doc, IEnumerable<Element> curvas)
        {
            // The seen-set covers both curves and fittings, so each id appears once in the result.
            var ids = new List<ElementId>();
            var vistos = new HashSet<ElementId>();
            foreach (var curva in curvas)
            {
                if (curva == null || !vistos.Add(curva.Id)) continue;
                ids.Add(curva.Id);

                // Elements that aren't MEPCurve keep their own id but contribute no fittings.
                var cm = (curva as MEPCurve)?.ConnectorManager;
                if (cm == null) continue;
                // A connector error only skips the remaining fittings of this curve; its own id is
                // already in the list.
                try
                {
                    foreach (Connector c in cm.Connectors)
                    {
                        foreach (Connector r in c.AllRefs)
                        {
                            var owner = r?.Owner;
                            if (owner == null) continue;
                            // An owner without a category gets 0, which matches neither fitting
                            // category and is skipped.
                            long catId = owner.Category == null ? 0 : CategoryIds.GetIdValue(owner.Category.Id);
                            if (catId != (long)BuiltInCategory.OST_ConduitFitting
                                && catId != (long)BuiltInCategory.OST_CableTrayFitting)
                                continue;
                            if (vistos.Add(owner.Id)) ids.Add(owner.Id);
                        }
                    }
                }
                catch { }
            }
            return ids;
        }

        /// <summary>
        /// Pinta o trecho da fiação + rotas preferidas/bloqueadas do circuito na view ativa.
        /// Sem log da fiação na view, mostra só as preferências.
        /// </summary>
        private string DestacarCircuito(UIDocument uidoc, Document doc, ElementId circuitoId)
        {
            // Without an active view nothing is painted and no status is returned.
            var view = uidoc.ActiveView;
            if (view == null) return null;
            if (doc.GetElement(circuitoId) is not ElectricalSystem sistema)
                return "Circuito não encontrado.";
            // Loads the buffer so that unconfirmed green and red marks are shown, not only saved
            // ones.
            GarantirStaged(doc, circuitoId);

            var numero = sistema.CircuitNumber ?? "";

            // Resolves the stored UniqueIds to elements and drops those that no longer exist in
            // the document.
            List<ElementId> IdsDoTrecho(IEnumerable<string> uids)
                => ComFittings(doc, uids.Select(uid => doc.GetElement(uid)).Where(e => e != null));

            // Sufixos multifásicos (2A, 2B…) dobram no número da base.
            var curvasSugeridas = CurvasDoCircuitoNoLog(doc, view, sistema);
            List<ElementId> sugeridas = curvasSugeridas != null
                ? IdsDoTrecho(curvasSugeridas)
                : new List<ElementId>();
            var preferidas = new List<ElementId>();
            foreach (var g in _staged.GetPreferredGroups()) preferidas.AddRange(IdsDoTrecho(g));
            var bloqueadas = new List<ElementId>();
            foreach (var g in _staged.GetBlockedGroups()) bloqueadas.AddRange(IdsDoTrecho(g));

            using (var tx = new Transaction(doc, "BrasaVo — Destacar Caminho"))
            {
                tx.Start();
                try
                {
                    // Clears the previous highlight, possibly of another circuit or view, inside
                    // the same transaction before repainting.
                    ResetarDestaques(doc);
                    Pintar(view, sugeridas, CorCaminho);
                    Pintar(view, preferidas, CorPreferido);
                    Pintar(view, bloqueadas, CorBloqueado);
                    // Recorded so that a later reset targets this view.
                    _viewDestacadaId = view.Id;
                    tx.Commit();
                }
                catch { tx.RollBack(); return null; }
            }

            // The missing-log message takes priority even when preferences were painted.
            if (curvasSugeridas == null)
                return "Sem registro de fiação neste pavimento. Execute \"Documentar Fiação\" nesta view antes de visualizar o caminho.";
            // Example: circuit 5 with a log that doesn't list it and no marks gives the "não passa
            // por nenhum eletroduto" message.
            if (sugeridas.Count == 0 && preferidas.Count == 0 && bloqueadas.Count == 0)
                return $"O circuito {numero} não passa por nenhum eletroduto neste pavimento (segundo o último Documentar Fiação).";
            return $"Circuito {numero}: azul = rota atual"
                 + (preferidas.Count > 0 ? ", verde = rota escolhida" : "")
                 + (bloqueadas.Count > 0 ? ", vermelho = rota bloqueada" : "") + ".";
        }

        private void Pintar(View view, IEnumerable<ElementId> ids, Color cor)
        {
            // One settings object is built per colour and shared by every id.
            var ogs = MontarOverride(cor);
            foreach (var id in ids)
            {
                // Ids that reject the override are skipped and not recorded, so a reset only
                // touches elements that were actually overridden.
                try { view.SetElementOverrides(id, ogs); }
                catch { continue; }
                _idsDestacados.Add(id);
            }
        }

        private static OverrideGraphicSettings MontarOverride(Color cor)
        {
            // The colours are set before the try, so if setting the weight or patterns fails, the
            // override still carries the line colours.
            var ogs = new OverrideGraphicSettings()
                .SetProjectionLineColor(cor)
                .SetCutLineColor(cor);
            try
            {
                ogs.SetProjectionLineWeight(6);
                ogs.SetSurfaceForegroundPatternColor(cor);
                ogs.SetCutForegroundPatternColor(cor);
            }
            catch { /* só as cores ainda valem */ }
            return ogs;
        }

        private string LimparDestaque(Document doc)
        {
            // Nothing to revert, so no transaction is opened.
            if (_idsDestacados.Count == 0) return null;
            using (var tx = new Transaction(doc, "BrasaVo — Limpar Destaque"))
            {
                tx.Start();
                try { ResetarDestaques(doc); tx.Commit(); }
                catch { tx.RollBack(); }
            }
            return null;
        }

        /// <summary>
        /// Has to run inside an open transaction because it changes view overrides; both callers
        /// provide one.
        /// </summary>
        private void ResetarDestaques(Document doc)
        {
            if (_idsDestacados.Count == 0) return;
            // If the recorded view no longer exists, the ids are simply forgotten.
            if (doc.GetElement(_viewDestacadaId) is View view)
            {
                var limpo = new OverrideGraphicSettings();
                foreach (var id in _idsDestacados)
                {
                    try { view.SetElementOverrides(id, limpo); } catch { }
                }
            }
            _idsDestacados.Clear();
            _viewDestacadaId = ElementId.InvalidElementId;
        }

        // ------------------------------------------------- escolher trecho + marcar rotas

        /// <summary>
        /// Pede ao usuário para escolher um eletroduto/eletrocalha e devolve o trecho completo
        /// (curvas conectadas da view ativa). ESC lança OperationCanceledException;
        /// null = o elemento escolhido não pertence a nenhum trecho da view.
        /// </summary>
        private List<MEPCurve> EscolherTrecho(UIDocument uidoc, Document doc, string prompt)
        {
            // ESC makes PickObject throw OperationCanceledException, which the marking loops use
            // as their exit.
            var reference = uidoc.Selection.PickObject(ObjectType.Element, new EletrodutoSelectionFilter(), prompt);

            if (reference == null) return null;
            var escolhido = doc.GetElement(reference);
            if (escolhido == null) return null;

            var view = uidoc.ActiveView;
            // Groups the raceways of the active view into connected runs and returns the first run
            // that contains the picked element; a pick outside any run gives null.
            var trechos = CircuitCollector.GroupConnectedCurves(CircuitCollector.CollectRaceways(doc, view));
            return trechos.FirstOrDefault(t => t.Any(c => c.Id == escolhido.Id));
        }

        /// <summary>
        /// Two runs count as the same if they share at least one UniqueId, not only if they are
        /// identical.
        /// </summary>
        private static bool MesmoTrecho(List<string> grupo, HashSet<string> uidsTrecho)
            => grupo != null && grupo.Any(uidsTrecho.Contains);

        /// <summary>
        /// Laço de escolhas: a cada eletroduto escolhido, o trecho vira preferido (verde) ou
        /// bloqueado (vermelho) — qualquer marcação conflitante do mesmo trecho é removida.
        /// Nada é gravado no Revit até <see cref="ConfirmarAlteracoes"/>.
        /// </summary>
        private string MarcarRota(UIDocument uidoc, Document doc, ElementId circuitoId, bool bloquear)
        {
            if (doc.GetElement(circuitoId) is not ElectricalSystem sistema)
                return "Circuito não encontrado.";
            GarantirStaged(doc, circuitoId);
            var numero = sistema.CircuitNumber ?? "";
            string acao = bloquear ? "bloquear" : "preferir";

            int marcados = 0;
            // Repeats pick, mark and repaint until the user presses ESC.
            while (true)
            {
                // Status goes to the window before PickObject blocks, so the prompt is visible in
                // both places.
                Window?.Dispatcher.Invoke(() => Window.SetStatus(
                    $"Selecione o eletroduto a {acao} para o circuito {numero} (ESC para encerrar)."));

                List<MEPCurve> trecho;
                try
                {
                    trecho = EscolherTrecho(uidoc, doc,
                        $"Selecione o eletroduto a {acao} para o circuito {numero} (ESC para encerrar).");
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // A pick outside every run of the view is reported, and the loop asks again
                // instead of ending.
                if (trecho == null)
                {
                    Window?.Dispatcher.Invoke(() => Window.SetStatus("O eletroduto selecionado não está visível na view ativa."));
                    continue;
                }

                // The whole connected run is stored as one group of UniqueIds, not only the picked
                // element.
                var uids = new HashSet<string>(trecho.Select(c => c.UniqueId));
                // Remove marcação conflitante (preferido + bloqueado) do mesmo trecho.
                _staged.GetPreferredGroups().RemoveAll(g => MesmoTrecho(g, uids));
                _staged.GetBlockedGroups().RemoveAll(g => MesmoTrecho(g, uids));

                // Edits go directly into the list returned by the getter, and that is how the
                // buffer changes.
                var lista = (bloquear ? _staged.GetBlockedGroups() : _staged.GetPreferredGroups());
                lista.Add(uids.ToList());
                _stagedDirty = true;
                marcados++;

                // Redesenha o destaque com a marcação já aplicada antes do próximo pick.
                DestacarCircuito(uidoc, doc, circuitoId);
            }

            // ESC on the first pick lands here.
            if (marcados == 0) return "Nenhum trecho marcado.";
            return bloquear
                ? $"{marcados} trecho(s) bloqueado(s) (vermelho) para o circuito {numero}. Clique em \"Confirmar alterações\" para recalcular."
                : $"{marcados} trecho(s) adicionado(s) à rota (verde) do circuito {numero}. Clique em \"Confirmar alterações\" para recalcular.";
        }

        /// <summary>Laço de remoção de marcações (verde ou vermelho) de um eletroduto escolhido.</summary>
        private string RemoverRota(UIDocument uidoc, Document doc, ElementId circuitoId)
        {
            if (doc.GetElement(circuitoId) is not ElectricalSystem sistema)
                return "Circuito não encontrado.";
            GarantirStaged(doc, circuitoId);
            var numero = sistema.CircuitNumber ?? "";

            // The loop also stops by itself once the last group has been removed.
            if (_staged.HasNoGroups())
                return $"O circuito {numero} não tem rotas marcadas para remover.";

            int removidos = 0;
            while (!_staged.HasNoGroups())
            {
                Window?.Dispatcher.Invoke(() => Window.SetStatus(
                    "Selecione o eletroduto marcado (verde ou vermelho) a desmarcar (ESC para encerrar)."));
                List<MEPCurve> trecho;
                try
                {
                    trecho = EscolherTrecho(uidoc, doc, "Selecione o eletroduto marcado (verde ou vermelho) a desmarcar (ESC para encerrar).");
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (trecho == null)
                {
                    Window?.Dispatcher.Invoke(() => Window.SetStatus("O eletroduto selecionado não está visível na view ativa."));
                    continue;
                }

                var uids = new HashSet<string>(trecho.Select(c => c.UniqueId));
                // A single pick can remove several groups that overlap the run. Example: two green
                // groups and one red group touch it, 3 before minus 0 after gives delta 3.
                int antes = _staged.GetPreferredGroups().Count + _staged.GetBlockedGroups().Count;
                _staged.GetPreferredGroups().RemoveAll(g => MesmoTrecho(g, uids));
                _staged.GetBlockedGroups().RemoveAll(g => MesmoTrecho(g, uids));
                int delta = antes - (_staged.GetPreferredGroups().Count + _staged.GetBlockedGroups().Count);
                // A run with no overlapping group changes nothing, so the dirty flag is left as it
                // was.
                if (delta == 0)
                {
                    Window?.Dispatcher.Invoke(() => Window.SetStatus("O eletroduto selecionado não tem marcação neste circuito."));
                    continue;
                }

                removidos += delta;
                _stagedDirty = true;
                // Repaints so the user sees the mark disappear before the next pick.
                DestacarCircuito(uidoc, doc, circuitoId);
            }

            if (removidos == 0) return "Nenhuma marcação removida.";
            return $"{removidos} marcação(ões) removida(s) do circuito {numero}. Clique em \"Confirmar alterações\" para recalcular.";
        }

        /// <summary>
        /// Grava as preferências no circuito e re-roteia a fiação. Se a rota do circuito não
        /// pôde ser honrada, desfaz a gravação das preferências e reporta.
        /// Depois de gravado, atualiza o F.C.A de TODOS os circuitos do quadro, redimensiona
        /// disjuntor e seção (mesmas regras do Dimensionar Quadro) e redesenha o destaque
        /// com a rota nova.
        /// </summary>
        private string ConfirmarAlteracoes(UIDocument uidoc, Document doc, ElementId circuitoId)
        {
            var view = uidoc.ActiveView;
            if (doc.GetElement(circuitoId) is not ElectricalSystem sistema)
                return "Circuito não encontrado.";
            GarantirStaged(doc, circuitoId);
            var numero = sistema.CircuitNumber ?? "";

            // Read before saving so it can be written back if the route fails; it may be null, and
            // null is then saved back.
            var preferenciasAntigas = RouteStorage.LoadPreferences(sistema);
            // The staged preferences are committed in their own transaction before RepassarFiacao
            // runs.
            using (var tx = new Transaction(doc, "BrasaVo — Preferências de Rota"))
            {
                tx.Start();
                RouteStorage.SavePreferences(sistema, _staged);
                tx.Commit();
            }

            string erro = RepassarFiacao(doc, view, out bool rotaHonrada, numero, circuitoId);
            // On a pipeline failure the new preferences stay saved and the dirty flag stays set.
            if (erro != null) return erro;

            // Undo path: restore the old preferences, re-run the wiring, and invalidate the
            // buffer. DestacarCircuito then reloads it through GarantirStaged, which also clears
            // the dirty flag.
            if (!rotaHonrada)
            {
                // Restaura o estado anterior das preferências.
                using (var tx = new Transaction(doc, "BrasaVo — Desfazer Preferências"))
                {
                    tx.Start();
                    RouteStorage.SavePreferences(sistema, preferenciasAntigas);
                    tx.Commit();
                }
                RepassarFiacao(doc, view, out _, numero, circuitoId);
                _stagedCircuitoId = ElementId.InvalidElementId;
                DestacarCircuito(uidoc, doc, circuitoId);
                return $"Um dos eletrodutos escolhidos não conecta o quadro às cargas do circuito {numero} — as alterações foram desfeitas.";
            }

            // Runs only after the new route was accepted, so the resizing uses the rerouted
            // wiring.
            string msgFca = AtualizarFcaDoQuadro(doc);
            _stagedDirty = false;
            // Forces the repaint to reload the buffer from the preferences just saved.
            _stagedCircuitoId = ElementId.InvalidElementId;
            DestacarCircuito(uidoc, doc, circuitoId);
            string msg = $"Rota do circuito {numero} confirmada — fiação recalculada; F.C.A, disjuntor e seção atualizados.";
            // A circuit still listed as blocked kept its blocked segment because no alternative
            // exists; the message replaces the success text, but the block stays saved.
            if (WiringRouter.GetBlockedCircuits().Contains(numero))
                msg = $"Circuito {numero}: não há rota alternativa — a fiação ainda passa pelo trecho bloqueado (o bloqueio fica salvo). F.C.A, disjuntor e seção atualizados.";
            if (msgFca != null) msg += " " + msgFca;
            return msg;
        }

        /// <summary>
        /// Atualiza F.C.A (agrupamento), disjuntor e seção de todos os circuitos do quadro —
        /// mesmas regras (<see cref="DimensionarQuadroCommand"/>) e parâmetros
        /// (<see cref="CircuitGroupingCalculator"/>) do Dimensionar Quadro.
        /// Null = quadro/circuitos não encontrados ou sem avisos; mensagem em caso de avisos
        /// ou de falha (a transação é revertida).
        /// </summary>
        private string AtualizarFcaDoQuadro(Document doc)
        {
            var qd = doc.GetElement(QuadroId) as FamilyInstance;
            if (qd == null) return null;

            // Circuits fed by this panel with a non-blank number; circuits without a number are
            // left out of grouping and sizing.
            var circuitos = new FilteredElementCollector(doc)
                .OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>()
                .Where(s => s.BaseEquipment != null && s.BaseEquipment.Id == qd.Id
                         && !string.IsNullOrWhiteSpace(s.CircuitNumber))
                .ToList();
            if (circuitos.Count == 0) return null;

            // Lengths are computed once, outside the transaction, and shared by the FCA write and
            // by both sizing calls.
            var comprimentos = CircuitGroupingCalculator.CalculateFromWiring(doc, qd, circuitos);
            using (var tx = new Transaction(doc, "BrasaVo — Atualizar F.C.A / Disjuntor / Seção"))
            {
                tx.Start();
                try
                {
                    int escritos = CircuitGroupingCalculator.EscreverFca(circuitos, comprimentos);
                    // Regenerates so the sizing below sees the FCA values just written; a
                    // regeneration failure is ignored.
                    try { doc.Regenerate(); } catch { }

                    var avisos = new List<string>();
                    foreach (var s in circuitos)
                    {
                        var metodo = CircuitGroupingCalculator.LerMetodo(s);
                        DimensionarQuadroCommand.DimensionarDisjuntorCircuito(s, metodo, comprimentos, avisos);
                        DimensionarQuadroCommand.DimensionarSecaoCircuito(doc, qd, s, metodo, comprimentos, avisos, null);
                    }
                    tx.Commit();
                    // A failed FCA write takes priority over any warning count, even though the
                    // sizing was committed.
                    if (escritos == 0) return "(Não foi possível gravar o F.C.A — parâmetro ausente no template.)";
                    return avisos.Count > 0
                        ? $"({avisos.Count} aviso(s) no redimensionamento — rode o Dimensionar Quadro para o relatório completo.)"
                        : null;
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    return "(Falha ao atualizar F.C.A/disjuntor/seção: " + ex.Message + ")";
                }
            }
        }

        /// <summary>
        /// Repassa a fiação pelo mesmo pipeline do PassarFiacao, com o circuito confirmado
        /// sinalizado ao roteador durante a execução.
        /// rotaHonrada = o circuito confirmado não ficou entre os circuitos cuja rota não
        /// pôde ser honrada.
        /// </summary>
        private static string RepassarFiacao(Document doc, View view, out bool rotaHonrada, string numeroCircuito, ElementId circuitoId)
        {
            // Defaults to true; only a successful pipeline run sets the real value.
            rotaHonrada = true;
            // Missing public config falls back to a default FiacaoConfig.
            var cfg = FiacaoConfigProvider.CarregarConfigPublica()
                      ?? new FenbeLio.Revit.Services.FiacaoConfig();

            // Both router flags are set for this run only and cleared in finally, so a throwing
            // pipeline doesn't leave them on; the exception still reaches Execute's catch.
            WiringRouter.SetFrozenRoutesEnabled(true);
            WiringRouter.SetExcludedElementId(circuitoId);
            ResultadoFiacao resultado;
            try
            {
                // The preferred panel comes from the config's UniqueId and is null when it is
                // blank or can't be resolved.
                var qdId = !string.IsNullOrEmpty(cfg.QuadroId) ? doc.GetElement(cfg.QuadroId)?.Id : null;
                resultado = PassarFiacaoCommand.ExecutarPipeline(
                    doc, view, cfg.ToNamingConfig(), cfg.Theta, cfg.Alvo, quadroIdPreferido: qdId);
            }
            finally
            {
                WiringRouter.SetFrozenRoutesEnabled(false);
                WiringRouter.SetExcludedElementId(null);
            }
            if (!resultado.Sucesso)
                return "Não foi possível repassar a fiação: " + (resultado.Mensagem ?? "erro desconhecido.");
            // Checked by circuit number, the same key used by GetBlockedCircuits in the caller.
            rotaHonrada = !WiringRouter.GetUnhonoredCircuits().Contains(numeroCircuito);
            return null;
        }

        // ------------------------------------------------------- helpers de leitura (modal)

        public static List<LinhaCircuito> ColetarCircuitos(Document doc, FamilyInstance qd)
            => EditarCircuitosHandler.ColetarCircuitosDoQuadro(doc, qd);

        public static string ResumoRota(Document doc, ElementId sistemaId)
        {
            // No stored preferences gives "Automática".
            var rota = RouteStorage.LoadPreferences(doc.GetElement(sistemaId));
            if (rota == null) return "Automática";
            var partes = new List<string>();
            // Example: two preferred groups and one blocked group give "2 rota(s) · 1 bloq.".
            if (rota.GetPreferredGroups().Count > 0) partes.Add(rota.GetPreferredGroups().Count + " rota(s)");
            if (rota.GetBlockedGroups().Count > 0) partes.Add(rota.GetBlockedGroups().Count + " bloq.");
            return partes.Count > 0 ? string.Join(" · ", partes) : "Automática";
        }

        public static string FcaFormatado(Document doc, ElementId sistemaId)
        {
            var fca = CircuitGroupingCalculator.LerFca(doc.GetElement(sistemaId) as ElectricalSystem);
            // Positive values use the pt-BR format, so 0.8 becomes "0,80"; zero or a negative
            // value shows a dash.
            return fca > 0 ? fca.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) : "—";
        }
    }
}
