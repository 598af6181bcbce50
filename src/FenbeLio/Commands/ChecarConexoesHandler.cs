/*
 * Runs the Checar Conexões window's requests on the Revit API thread, against one panel. A check
 * walks the conduit and cable tray runs of the active view from the panel: the elements of the
 * panel's circuits that no run reaches have no route to it, power loads in the view that belong to no
 * circuit are listed apart, and conduits with a free end are painted red until the highlight is
 * cleared. Clicking a listed element selects it and brings it into view.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using CircuitExport;
using FenbeLio.UI;

namespace FenbeLio.Commands
{
    public enum TipoRequisicaoChecagem { Verificar, DestacarElemento, LimparDestaque }

    public class RequisicaoChecagem
    {
        public TipoRequisicaoChecagem Tipo { get; set; }
        public ElementId ElementoId { get; set; }
    }

    /// <summary>One listed element; the window groups the items by Grupo and shows ToString.</summary>
    public class ItemChecagem
    {
        public ElementId Id { get; set; }
        public string Grupo { get; set; }
        public string Nome { get; set; }
        public override string ToString() => Nome;
    }

    public class ResultadoChecagem
    {
        public List<ItemChecagem> SemRota { get; } = new List<ItemChecagem>();
        public List<ItemChecagem> SemCircuito { get; } = new List<ItemChecagem>();
        public List<ElementId> CurvasDesconectadas { get; } = new List<ElementId>();
    }

    public class ChecarConexoesHandler : IExternalEventHandler
    {
        private const string GrupoSemRota = "Sem rota de eletroduto até o QD";
        private const string GrupoSemCircuito = "Sem circuito na view";

        private readonly ConcurrentQueue<RequisicaoChecagem> _fila = new ConcurrentQueue<RequisicaoChecagem>();
        private readonly HashSet<ElementId> _pintados = new HashSet<ElementId>();
        private ElementId _viewPintadaId = ElementId.InvalidElementId;

        public ChecarConexoesWindow Window { get; set; }
        public Document Doc { get; set; }
        public ElementId QuadroId { get; set; }

        public void Enfileirar(RequisicaoChecagem req) => _fila.Enqueue(req);

        public string GetName() => "BrasaVo — Checar Conexões";

        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            FamilyInstance qd = uidoc?.Document == Doc ? Doc.GetElement(QuadroId) as FamilyInstance : null;
            if (qd == null)
            {
                while (_fila.TryDequeue(out _)) { }
                Window?.Dispatcher.Invoke(() => Window.FecharPorDocumentoInvalido());
                return;
            }
            while (_fila.TryDequeue(out RequisicaoChecagem req))
            {
                if (req.Tipo == TipoRequisicaoChecagem.Verificar)
                {
                    ResultadoChecagem resultado = Checar(Doc, uidoc.ActiveView, qd);
                    Pintar(Doc, uidoc.ActiveView, resultado.CurvasDesconectadas);
                    Window?.Dispatcher.Invoke(() => Window.AtualizarListas(resultado));
                }
                else if (req.Tipo == TipoRequisicaoChecagem.DestacarElemento && Doc.GetElement(req.ElementoId) != null)
                {
                    uidoc.Selection.SetElementIds(new List<ElementId> { req.ElementoId });
                    uidoc.ShowElements(new List<ElementId> { req.ElementoId });
                }
                else if (req.Tipo == TipoRequisicaoChecagem.LimparDestaque)
                {
                    Pintar(Doc, null, new List<ElementId>());
                }
            }
        }

        /// <summary>
        /// Read-only check of the active view. Runs and elements are joined through the elements
        /// each run touches (nested instances count through their host); the search starts at the
        /// panel and never passes through another board.
        /// </summary>
        public static ResultadoChecagem Checar(Document doc, View view, FamilyInstance qd)
        {
            var resultado = new ResultadoChecagem();
            // The routes walk the same raceways as the wiring: conduits and cable trays.
            List<MEPCurve> eletrocalhasETubos = CircuitCollector.CollectRaceways(doc, view);
            List<Conduit> eletrodutos = eletrocalhasETubos.OfType<Conduit>().ToList();
            List<List<MEPCurve>> trechos = CircuitCollector.GroupConnectedCurves(eletrocalhasETubos);
            List<List<Element>> elementosPorTrecho = trechos.Select(CircuitCollector.GetConduitConnectedElements).ToList();

            var alcancados = new HashSet<ElementId> { qd.Id };
            var trechosVistos = new HashSet<int>();
            var fila = new Queue<ElementId>(alcancados);
            while (fila.Count > 0)
            {
                ElementId atual = fila.Dequeue();
                if (atual != qd.Id && EhQuadro(doc.GetElement(atual))) continue;
                for (int ti = 0; ti < trechos.Count; ti++)
                {
                    if (trechosVistos.Contains(ti) || !elementosPorTrecho[ti].Any(e => e.Id == atual)) continue;
                    trechosVistos.Add(ti);
                    foreach (Element e in elementosPorTrecho[ti])
                        if (alcancados.Add(e.Id)) fila.Enqueue(e.Id);
                }
            }

            List<FamilyInstance> naView = new FilteredElementCollector(doc, view.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            var idsNaView = new HashSet<ElementId>(naView.Select(f => f.Id));
            IEnumerable<ElectricalSystem> circuitos = new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem))
                .Cast<ElectricalSystem>().Where(s => s.BaseEquipment?.Id == qd.Id);
            foreach (ElectricalSystem circuito in circuitos)
                foreach (FamilyInstance fi in circuito.Elements.OfType<FamilyInstance>())
                {
                    bool alcancado = false;
                    for (FamilyInstance f = fi; f != null && !alcancado; f = f.SuperComponent as FamilyInstance) alcancado = alcancados.Contains(f.Id);
                    if (!alcancado && idsNaView.Contains(fi.Id))
                        resultado.SemRota.Add(new ItemChecagem { Id = fi.Id, Grupo = GrupoSemRota, Nome = $"{fi.Name} — circuito {circuito.CircuitNumber}" });
                }

            foreach (FamilyInstance fi in naView)
                if (!EhQuadro(fi) && CargaElegivelFilter.TemConectorDeForca(fi) && !CargaElegivelFilter.JaCircuitado(fi))
                    resultado.SemCircuito.Add(new ItemChecagem { Id = fi.Id, Grupo = GrupoSemCircuito, Nome = fi.Name });

            foreach (Conduit c in eletrodutos)
                if (c.ConnectorManager.Connectors.Cast<Connector>().Any(k => k.ConnectorType == ConnectorType.End && !k.IsConnected))
                    resultado.CurvasDesconectadas.Add(c.Id);
            return resultado;
        }

        internal static bool EhQuadro(Element e) =>
            e?.Category != null && CategoryIds.GetIdValue(e.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment;

        /// <summary>
        /// Clears the earlier red overrides and, with a view, paints the given conduits red in it,
        /// in one transaction.
        /// </summary>
        private void Pintar(Document doc, View view, List<ElementId> ids)
        {
            if (_pintados.Count == 0 && ids.Count == 0) return;
            using (var tx = new Transaction(doc, "BrasaVo — Checar Conexões"))
            {
                tx.Start();
                if (doc.GetElement(_viewPintadaId) is View anterior)
                    foreach (ElementId id in _pintados.Where(i => doc.GetElement(i) != null))
                        anterior.SetElementOverrides(id, new OverrideGraphicSettings());
                _pintados.Clear();
                var vermelho = new Color(220, 30, 30);
                foreach (ElementId id in ids)
                {
                    view.SetElementOverrides(id, new OverrideGraphicSettings().SetProjectionLineColor(vermelho).SetCutLineColor(vermelho));
                    _pintados.Add(id);
                }
                _viewPintadaId = view?.Id ?? ElementId.InvalidElementId;
                tx.Commit();
            }
        }
    }
}
