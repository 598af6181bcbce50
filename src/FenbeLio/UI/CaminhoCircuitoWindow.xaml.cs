/*
 * Shows a modeless list of the circuits fed by one panel, with each circuit's current route
 * status. List clicks and button presses become RequisicaoCaminho requests, queued on
 * CaminhoCircuitoHandler before the ExternalEvent is raised, so Revit runs them later in its own
 * API context. Rows are read from the document through static helpers on the handler and are
 * rebuilt by RecarregarCircuitos. Two shared flags shape the flow: _recarregando mutes selection
 * events during a rebuild, and _pendente, set from outside through SetConfirmarHabilitado, gates
 * Confirm and triggers the discard prompt on switching circuits or closing. The public methods let
 * callers reload rows and report status and results back.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Commands;

namespace FenbeLio.UI
{
    /// <summary>
    /// Janela modeless do "Caminho do Circuito" (QD). Lista os circuitos do quadro, o status
    /// da rota atual (automática / sem rota / Manual) e as ações de adicionar, bloquear,
    /// remover e confirmar rotas. Toda interação com o Revit passa pelo ExternalEvent.
    /// </summary>
    public partial class CaminhoCircuitoWindow : Window
    {
        /// <summary>
        /// Each row is bound in the list, one per circuit returned by ColetarCircuitos, and holds
        /// text that is already formatted.
        /// </summary>
        public class CircuitoCaminhoItem
        {
            public ElementId SistemaId { get; set; }
            public string Numero { get; set; }
            public string Nome { get; set; }
            public string Carga { get; set; }
            public string Fca { get; set; }
            /// <summary>Status da rota atual: "Automática" / "Sem rota" / "Manual: …".</summary>
            public string RotaTexto { get; set; }

            private static readonly Brush CorRotaFixada = new SolidColorBrush(Color.FromRgb(0x1E, 0x6A, 0xD9));
            private static readonly Brush CorRotaAuto = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF));
            /// <summary>
            /// Only the exact text "Automática" gets grey. Every other status, including "Sem rota"
            /// and "Manual: …", gets blue. The brushes are static, so all rows share the same two
            /// instances.
            /// </summary>
            public Brush RotaCor => RotaTexto == "Automática" ? CorRotaAuto : CorRotaFixada;
        }

        private readonly Document _doc;
        /// <summary>
        /// Only the panel's id is kept, so every reload fetches the element again and finds out
        /// whether it still exists.
        /// </summary>
        private readonly ElementId _qdId;
        private readonly ExternalEvent _externalEvent;
        private readonly CaminhoCircuitoHandler _handler;
        private readonly ObservableCollection<CircuitoCaminhoItem> _linhas =
            new ObservableCollection<CircuitoCaminhoItem>();

        /// <summary>
        /// Stays true while rows are rebuilt, so the SelectionChanged and click handlers ignore
        /// events caused by Clear and by restoring the selection.
        /// </summary>
        private bool _recarregando;
        private bool _pendente; // há marcações não confirmadas (confirmar habilitado)

        public CaminhoCircuitoWindow(Document doc, FamilyInstance qd,
            ExternalEvent ev, CaminhoCircuitoHandler handler)
        {
            InitializeComponent();
            _doc = doc;
            _qdId = qd.Id;
            _externalEvent = ev;
            _handler = handler;

            TxtSubtitulo.Text = $"Quadro: {qd.Name} — clique num circuito para ver a rota da fiação (azul) na view.";
            ListCircuitos.ItemsSource = _linhas;

            RecarregarCircuitos();
            SetStatus("Pronto.");
        }

        public void RecarregarCircuitos()
        {
            // Set before Clear because clearing the collection can raise SelectionChanged on the
            // list.
            _recarregando = true;
            // The selected id is read before Clear, which drops the selection. The rebuilt rows
            // are new objects, so the match below is made by SistemaId.
            var selected = (ListCircuitos.SelectedItem as CircuitoCaminhoItem)?.SistemaId;
            _linhas.Clear();

            var qd = _doc.GetElement(_qdId) as FamilyInstance;
            // If the panel no longer exists, the list stays empty and the empty-state text is
            // shown.
            if (qd != null)
            {
                foreach (
                    var c in CaminhoCircuitoHandler.ColetarCircuitos(_doc, qd)
                )
                {
                    // FCA and route text are computed for each row from the document, so a reload
                    // after a route change shows the new status.
                    _linhas.Add(new CircuitoCaminhoItem
                    {
                        SistemaId = c.SistemaId,
                        Numero = c.Numero,
                        Nome = c.Nome,
                        Carga = c.Carga,
                        Fca = CaminhoCircuitoHandler.FcaFormatado(_doc, c.SistemaId),
                        RotaTexto = CaminhoCircuitoHandler.ResumoRota(_doc, c.SistemaId)
                    });
                }
            }

            // Mantém o circuito que estava selecionado.
            if (selected != null)
            {
                foreach (var item in _linhas)
                {
                    // If the previously selected circuit is no longer listed, nothing is selected
                    // and the buttons end up disabled.
                    if (item.SistemaId == selected)
                    {
                        ListCircuitos.SelectedItem = item;
                        break;
                    }
                }
            }

            TxtVazio.Visibility = _linhas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _recarregando = false;
            // The buttons are updated here because the flag suppressed the selection event raised
            // by restoring the selection.
            AtualizarBotoes();
        }

        public void SetStatus(string texto)
        {
            TxtStatus.Text = texto ?? "";
        }

        /// <summary>Marcações não confirmadas (Confirmar habilitado / descartar no trocar).</summary>
        public void SetConfirmarHabilitado(bool pendente)
        {
            _pendente = pendente;
            AtualizarBotoes();
        }

        /// <summary>Reabilita a lista e os botões após um resultado (ou Esc).</summary>
        public void ReabilitarBotoes()
        {
            ListCircuitos.IsEnabled = true;
            AtualizarBotoes();
        }

        public void FecharPorDocumentoInvalido()
        {
            MessageBox.Show(this,
                "O documento foi trocado ou o quadro não existe mais. A janela será fechada.",
                "Caminho do Circuito", MessageBoxButton.OK, MessageBoxImage.Information);
            // _pendente is cleared first so that OnClosing closes the window without asking to
            // discard.
            _pendente = false;
            Close();
        }

        private void AtualizarBotoes()
        {
            // Add, Block and Remove need only a selected circuit, while Confirm also needs pending
            // marks.
            bool temSel = ListCircuitos.SelectedItem is CircuitoCaminhoItem;
            BtnAdicionarRota.IsEnabled = temSel;
            BtnBloquearRota.IsEnabled = temSel;
            BtnRemoverRota.IsEnabled = temSel;
            BtnConfirmar.IsEnabled = temSel && _pendente;
        }

        /// <summary>Desabilita a UI enquanto o Revit está ocupado com uma seleção guiada.</summary>
        private void DesabilitarDuranteSelecao()
        {
            // Used for Add, Block and Remove, which start a guided selection in Revit. The UI
            // stays disabled until ReabilitarBotoes is called.
            ListCircuitos.IsEnabled = false;
            BtnAdicionarRota.IsEnabled = false;
            BtnBloquearRota.IsEnabled = false;
            BtnRemoverRota.IsEnabled = false;
            BtnConfirmar.IsEnabled = false;
        }

        private void Disparar(RequisicaoCaminho req, bool desabilitarUI)
        {
            if (desabilitarUI) DesabilitarDuranteSelecao();
            // The request is queued before Raise so that it is already waiting when Revit calls
            // the handler.
            _handler.Enfileirar(req);
            _externalEvent.Raise();
        }

        private void OnSelecaoAlterada(object sender, SelectionChangedEventArgs e)
        {
            if (_recarregando) return;
            // Só habilita os botões. O destaque só é disparado ao clicar em cima de um
            // circuito (OnListaClick).
            AtualizarBotoes();
        }

        /// <summary>
        /// Clique em cima de um circuito: antes de a seleção mudar, confere se há marcações não
        /// confirmadas (descarta / cancela). Se não descartar, bloqueia a troca.
        /// </summary>
        private void OnListaMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Runs before the selection changes. During a rebuild, or with no pending marks, the
            // click goes through untouched.
            if (_recarregando || !_pendente) return;
            if (!(e.OriginalSource is DependencyObject dep)) return;
            if (!(ItemsControl.ContainerFromElement(ListCircuitos, dep) is ListBoxItem item)) return;
            if (!(item.DataContext is CircuitoCaminhoItem circuito)) return;
            // Clicking the circuit that is already selected does not ask, since the selection
            // would not change.
            if (ListCircuitos.SelectedItem is CircuitoCaminhoItem atual && circuito.SistemaId == atual.SistemaId)
                return;

            var r = MessageBox.Show(this,
                "Há marcações não confirmadas neste circuito.\n\nDescartar as alterações e trocar de circuito?",
                "Caminho do Circuito", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes)
            {
                // Marking the event handled stops the list from changing the selection, so the
                // pending marks stay with the current circuit.
                e.Handled = true;
                return;
            }
            // Sim: a seleção muda normalmente.
            _pendente = false;
        }

        /// <summary>
        /// Sends a highlight for the clicked row even when it is already selected, and the list
        /// stays enabled meanwhile.
        /// </summary>
        private void OnListaClick(object sender, MouseButtonEventArgs e)
        {
            if (_recarregando) return;
            if (!(e.OriginalSource is DependencyObject dep)) return;
            // Clicks on empty space, or anywhere outside a row, find no ListBoxItem and do
            // nothing.
            if (!(ItemsControl.ContainerFromElement(ListCircuitos, dep) is ListBoxItem item)) return;
            if (!(item.DataContext is CircuitoCaminhoItem circuito)) return;
            // Clique em cima de um circuito: destaca a rota dele.
            Disparar(new RequisicaoCaminho
            {
                Tipo = TipoRequisicaoCaminho.DestacarCaminho,
                CircuitoId = circuito.SistemaId
            }, false);
        }

        private void DispararComSelecao(TipoRequisicaoCaminho tipo, bool desabilitarUI)
        {
            // With nothing selected, no request is queued, which matches the buttons being
            // disabled in that state.
            if (!(ListCircuitos.SelectedItem is CircuitoCaminhoItem circuito)) return;
            Disparar(new RequisicaoCaminho { Tipo = tipo, CircuitoId = circuito.SistemaId },
                desabilitarUI);
        }

        private void OnAdicionarRota(object sender, RoutedEventArgs e)
            => DispararComSelecao(TipoRequisicaoCaminho.AdicionarRota, true);

        private void OnBloquearRota(object sender, RoutedEventArgs e)
            => DispararComSelecao(TipoRequisicaoCaminho.BloquearRota, true);

        private void OnRemoverRota(object sender, RoutedEventArgs e)
            => DispararComSelecao(TipoRequisicaoCaminho.RemoverRota, true);

        /// <summary>
        /// Unlike the three route actions, Confirm does not disable the UI.
        /// </summary>
        private void OnConfirmar(object sender, RoutedEventArgs e)
            => DispararComSelecao(TipoRequisicaoCaminho.ConfirmarAlteracoes, false);

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Não confirmado: avisa antes de fechar (descarta as alterações).
            if (_pendente)
            {
                var r = MessageBox.Show(this,
                    "Há marcações não confirmadas.\n\nFechar e descartar as alterações?",
                    "Caminho do Circuito", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes)
                {
                    // Answering No cancels the close and keeps the window open with its marks.
                    e.Cancel = true;
                    return;
                }
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            try
            {
                // After the window is gone, the highlight is cleared through the same queue. Any
                // exception from queuing or raising is swallowed.
                _handler.Enfileirar(new RequisicaoCaminho { Tipo = TipoRequisicaoCaminho.LimparDestaque });
                _externalEvent.Raise();
            }
            catch
            {
                // Documento já fechado: nada a limpar.
            }
        }
    }
}
