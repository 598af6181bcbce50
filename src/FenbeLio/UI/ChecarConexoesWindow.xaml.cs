/*
 * Shows a modeless, grouped list of the items the check found without a conduit route to the panel
 * or without a circuit in the view. Verify, highlight and clear requests are queued on
 * ChecarConexoesHandler, and the ExternalEvent is raised so Revit runs them. Results come back
 * through AtualizarListas, which refills the list, sets the status line and re-enables the Verify
 * button that OnVerificarNovamente disabled.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Commands;

namespace FenbeLio.UI
{
    /// <summary>
    /// Janela modeless não-bloqueante do "Checar Conexões" (QD). Lista o que está sem rota
    /// de eletroduto até o QD e o que está sem circuito na view. Clicar num item destaca o
    /// elemento na view. Toda interação com o Revit passa pelo ExternalEvent.
    /// </summary>
    public partial class ChecarConexoesWindow : Window
    {
        private readonly ExternalEvent _externalEvent;
        private readonly ChecarConexoesHandler _handler;
        private readonly ObservableCollection<ItemChecagem> _itens = new ObservableCollection<ItemChecagem>();

        public ChecarConexoesWindow(Document doc, FamilyInstance qd,
            ExternalEvent ev, ChecarConexoesHandler handler)
        {
            InitializeComponent();
            _externalEvent = ev;
            _handler = handler;

            // Only the panel's name is used, and the window keeps no reference to the document or
            // the panel.
            TxtSubtitulo.Text = $"Quadro: {qd.Name}";

            // The ListCollectionView groups rows by each ItemChecagem's Grupo property, and this
            // produces the group headers that the click handler skips.
            var view = new ListCollectionView(_itens);
            view.GroupDescriptions.Add(new PropertyGroupDescription("Grupo"));
            ListItens.ItemsSource = view;

            SetStatus("Pronto.");
        }

        /// <summary>Preenche a lista (agrupada) a partir do resultado da checagem.</summary>
        public void AtualizarListas(ResultadoChecagem resultado)
        {
            _itens.Clear();
            // Rows without a route are added before rows without a circuit, so they come first in
            // the source order.
            foreach (var s in resultado.SemRota) _itens.Add(s);
            foreach (var s in resultado.SemCircuito) _itens.Add(s);

            // The OK panel depends only on the list, while the status also counts disconnected
            // conduits. With no rows and 2 disconnected conduits, the panel shows, but the status
            // line still gives the counts 0, 0 and 2.
            bool tudoOk = _itens.Count == 0;
            PanelTudoOk.Visibility = tudoOk ? Visibility.Visible : Visibility.Collapsed;

            int desc = resultado.CurvasDesconectadas.Count;
            SetStatus(tudoOk && desc == 0
                ? "Tudo conectado."
                : $"{resultado.SemRota.Count} sem rota até o QD, {resultado.SemCircuito.Count} sem circuito na view, {desc} eletroduto(s) desconectado(s) em vermelho.");

            // Re-enabled here because OnVerificarNovamente disables the button until a result
            // arrives.
            BtnVerificar.IsEnabled = true;
        }

        public void SetStatus(string texto)
        {
            TxtStatus.Text = texto ?? "";
        }

        public void FecharPorDocumentoInvalido()
        {
            MessageBox.Show(this,
                "O documento foi trocado ou o quadro não existe mais. A janela será fechada.",
                "Checar Conexões", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }

        private void Disparar(RequisicaoChecagem req)
        {
            _handler.Enfileirar(req);
            _externalEvent.Raise();
        }

        private void OnVerificarNovamente(object sender, RoutedEventArgs e)
        {
            BtnVerificar.IsEnabled = false;
            SetStatus("Verificando...");
            Disparar(new RequisicaoChecagem { Tipo = TipoRequisicaoChecagem.Verificar });
        }

        private void OnListaClick(object sender, MouseButtonEventArgs e)
        {
            // Identifica qual item da lista foi clicado (evita disparar no clique da barra de grupo).
            if (!(e.OriginalSource is DependencyObject source)) return;
            var container = ItemsControl.ContainerFromElement(ListItens, source);
            // Clicks on a group header or on empty space find no ListBoxItem and send nothing.
            if (!(container is ListBoxItem lbi)) return;
            if (!(lbi.DataContext is ItemChecagem item)) return;

            Disparar(new RequisicaoChecagem
            {
                Tipo = TipoRequisicaoChecagem.DestacarElemento,
                ElementoId = item.Id
            });
        }

        private void OnFechar(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            try
            {
                // Clears the highlight after the window closes, and any exception from queuing or
                // raising is swallowed.
                _handler.Enfileirar(new RequisicaoChecagem { Tipo = TipoRequisicaoChecagem.LimparDestaque });
                _externalEvent.Raise();
            }
            catch
            {
                // Documento já fechado: nada a limpar.
            }
        }
    }
}
