/*
 * The window side of a request queue. Each button builds a RequisicaoCircuito from the selected
 * row and from the name, voltage and pole text boxes, queues it on the handler it shares with the
 * external event, and raises that event. The edit then runs later, outside the click. The button
 * panel stays disabled from that raise until the handler calls ReabilitarBotoes. The circuit list
 * is read straight from the document when the window is built and again on each
 * RecarregarCircuitos.
 */
using System.Globalization;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Commands;

namespace FenbeLio.UI
{
    /// <summary>
    /// Lists one board's circuits and queues every edit for EditarCircuitosHandler, which runs it on
    /// the Revit API thread and calls back to reload the list, show the status and re-enable the
    /// buttons.
    /// </summary>
    public partial class EditarCircuitosWindow : Window
    {
        private readonly Document _doc;
        private readonly FamilyInstance _quadro;
        private readonly ExternalEvent _exEvent;
        private readonly EditarCircuitosHandler _handler;

        public EditarCircuitosWindow(Document doc, FamilyInstance quadro, ExternalEvent exEvent, EditarCircuitosHandler handler)
        {
            InitializeComponent();
            _doc = doc;
            _quadro = quadro;
            _exEvent = exEvent;
            _handler = handler;
            Title += " — " + quadro.Name;
            // The list is filled before the window is shown, so a row can be selected as soon as
            // it opens.
            RecarregarCircuitos();
        }

        public void RecarregarCircuitos() =>
            GridCircuitos.ItemsSource = EditarCircuitosHandler.ColetarCircuitosDoQuadro(_doc, _quadro);

        public void SetStatus(string text) => TxtStatus.Text = text;

        public void ReabilitarBotoes() => PainelBotoes.IsEnabled = true;

        public void FecharPorDocumentoInvalido()
        {
            MessageBox.Show("O projeto ou o quadro desta janela não está mais ativo.", "Editar Circuitos");
            Close();
        }

        /// <summary>
        /// precisaCircuito is false only for creating a circuit and for clearing the highlight.
        /// Those requests are queued with no row selected, and CircuitoId is then null.
        /// </summary>
        private void Enviar(TipoRequisicaoCircuito tipo, bool precisaCircuito = true)
        {
            var linha = GridCircuitos.SelectedItem as LinhaCircuito;
            if (precisaCircuito && linha == null)
            {
                SetStatus("Selecione um circuito na lista.");
                return;
            }
            // A decimal comma becomes a dot and the text is parsed invariantly, so "127,5" gives
            // 127.5. Text that fails to parse leaves tensao at 0, and polos likewise at 0, and the
            // request is still queued with those zeros.
            double.TryParse(TxtTensao.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double tensao);
            int.TryParse(TxtPolos.Text, out int polos);
            _handler.Enfileirar(new RequisicaoCircuito
            {
                Tipo = tipo, CircuitoId = linha?.SistemaId, NovoNome = TxtNome.Text, TensaoVolts = tensao, Polos = polos
            });
            // The panel is disabled before the raise, so no second edit can be queued until the
            // handler re-enables it through ReabilitarBotoes.
            PainelBotoes.IsEnabled = false;
            _exEvent.Raise();
        }

        private void OnCriarClick(object sender, RoutedEventArgs e) => Enviar(TipoRequisicaoCircuito.CriarCircuito, false);
        private void OnAdicionarClick(object sender, RoutedEventArgs e) => Enviar(TipoRequisicaoCircuito.AdicionarElementos);
        private void OnRemoverClick(object sender, RoutedEventArgs e) => Enviar(TipoRequisicaoCircuito.RemoverElementos);
        private void OnExcluirClick(object sender, RoutedEventArgs e) => Enviar(TipoRequisicaoCircuito.ExcluirCircuito);
        private void OnDestacarClick(object sender, RoutedEventArgs e) => Enviar(TipoRequisicaoCircuito.DestacarCircuito);
        private void OnLimparClick(object sender, RoutedEventArgs e) => Enviar(TipoRequisicaoCircuito.LimparDestaque, false);
        private void OnRenomearClick(object sender, RoutedEventArgs e) => Enviar(TipoRequisicaoCircuito.RenomearCircuito);
    }
}
