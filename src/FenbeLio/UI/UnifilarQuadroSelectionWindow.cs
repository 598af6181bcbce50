/*
 * Lets the user pick a target board and, optionally, a supply source for it. Every board is also
 * offered as a source tagged Alternate, and meters are added as Secondary only when requested. The
 * source combo is rebuilt on each board selection to leave out the chosen board, and each
 * selection also fires an optional callback. OK stores the board and, only when the supply panel
 * is shown, its checkbox is ticked and a source is selected, the supply details.
 */
using App.Electrical;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FenbeLio.UI
{
    /// <summary>
    /// Seleção de quadro de destino + fonte de alimentação opcional.
    /// Primeiro escolhe o QD, depois pode informar o quadro que o alimenta ou um medidor.
    /// </summary>
    public partial class UnifilarQuadroSelectionWindow : Window
    {
        /// <summary>
        /// Set only by OnOkClick and null after a cancel.
        /// </summary>
        public ElementId SelectedQuadroId { get; private set; }
        /// <summary>
        /// Assigned after construction, so the callback misses the first-item selection made inside
        /// the constructor. Exceptions it throws are swallowed.
        /// </summary>
        public Action<ElementId> QuadroSelecionadoCallback { get; set; }

        /// <summary>True se o usuário marcou a caixinha de Alimentação e escolheu um alvo válido.</summary>
        public bool TemAlimentacao { get; private set; }

        /// <summary>Id do quadro ou medidor que alimenta o QD selecionado (null se sem alimentação).</summary>
        public ElementId AlimentacaoId { get; private set; }

        /// <summary>Tipo da fonte de alimentação. Alternate = alimentado por quadro, Secondary = alimentado por medidor.</summary>
        public CircuitStatus AlimentacaoTipo { get; private set; }

        /// <summary>
        /// Built once in the constructor; the combo receives filtered copies of this list.
        /// </summary>
        private readonly List<AlimentacaoItem> _todasFontes;
        private readonly bool _mostrarAlimentacao;

        /// <summary>
        /// The short form shows no supply panel and no meters, and a non-blank title replaces the
        /// XAML one.
        /// </summary>
        public UnifilarQuadroSelectionWindow(IEnumerable<FamilyInstance> quadros, string titulo = null)
            : this(quadros, null, false, false)
        {
            if (!string.IsNullOrWhiteSpace(titulo)) Title = titulo;
        }

        /// <param name="quadros">Quadros candidatos a QD (destino do unifilar).</param>
        /// <param name="medidores">Medidores disponíveis para alimentar o QD selecionado.</param>
        /// <param name="mostrarAlimentacao">Quando false, o painel todo de alimentação some.</param>
        /// <param name="incluirMedidor">Quando true, a lista de alimentação inclui medidores.</param>
        public UnifilarQuadroSelectionWindow(
            IEnumerable<FamilyInstance> quadros,
            IEnumerable<FamilyInstance> medidores,
            bool mostrarAlimentacao,
            bool incluirMedidor)
        {
            InitializeComponent();

            _mostrarAlimentacao = mostrarAlimentacao;

            // Null sequences are treated as empty lists.
            var listaQuadros = quadros?.ToList() ?? new List<FamilyInstance>();
            var listaMedidores = medidores?.ToList() ?? new List<FamilyInstance>();

            _todasFontes = new List<AlimentacaoItem>();
            foreach (var q in listaQuadros)
                _todasFontes.Add(new AlimentacaoItem
                {
                    Id = q.Id,
                    DisplayName = q.Name,
                    Kind = CircuitStatus.Alternate
                });
            // Meters passed in are ignored unless incluirMedidor is true. Their display names get
            // a suffix so they can be told apart from boards.
            if (incluirMedidor)
            {
                foreach (var m in listaMedidores)
                    _todasFontes.Add(new AlimentacaoItem
                    {
                        Id = m.Id,
                        DisplayName = m.Name + "  (Medidor)",
                        Kind = CircuitStatus.Secondary
                    });
            }

            if (!_mostrarAlimentacao)
            {
                // With the panel collapsed, AtualizarFontesAlimentacao does nothing and OnOkClick
                // ignores the checkbox.
                PanelAlimentacao.Visibility = Visibility.Collapsed;
            }

            var itensQuadro = listaQuadros.Select(q => new QuadroItem
            {
                Id = q.Id,
                DisplayName = q.Name
            }).ToList();

            ListQuadros.ItemsSource = itensQuadro;
            // Selecting index 0 fires OnQuadroSelectionChanged right away. The explicit refresh
            // below still covers an empty board list, where no selection event occurs.
            if (itensQuadro.Count > 0) ListQuadros.SelectedIndex = 0;

            AtualizarFontesAlimentacao();
        }

        private void OnQuadroSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarFontesAlimentacao();

            if (ListQuadros.SelectedItem is QuadroItem qi && qi.Id != null)
            {
                // The callback is best-effort: a failure here must not stop the window's own
                // selection handling.
                try { QuadroSelecionadoCallback?.Invoke(qi.Id); }
                catch { /* callback é best-effort, não pode matar a seleção da janela */ }
            }
        }

        /// <summary>Enable/disable do CmbAlimentacao conforme CheckBox.</summary>
        private void OnChkAlimentacaoChanged(object sender, RoutedEventArgs e)
        {
            CmbAlimentacao.IsEnabled = ChkAlimentacao.IsChecked == true;
            // Ticking the box on an empty selection picks the first source so OK has something to
            // use.
            if (CmbAlimentacao.IsEnabled && CmbAlimentacao.SelectedIndex < 0 && CmbAlimentacao.Items.Count > 0)
                CmbAlimentacao.SelectedIndex = 0;
        }

        /// <summary>
        /// Reconstrói o ItemsSource do ComboBox, excluindo o QD atualmente selecionado.
        /// </summary>
        private void AtualizarFontesAlimentacao()
        {
            if (!_mostrarAlimentacao) return;

            var selecionadoId = (ListQuadros.SelectedItem as QuadroItem)?.Id;
            // Leaves out the selected board so it cannot feed itself. For example, with boards A,
            // B, C and meter M, selecting B offers A, C and M.
            var fonts = _todasFontes
                .Where(f => selecionadoId == null || f.Id != selecionadoId)
                .ToList();

            CmbAlimentacao.ItemsSource = fonts;
            if (fonts.Count > 0)
            {
                // Só seleciona o primeiro item automaticamente se o usuário já marcou o checkbox.
                // Caso contrário, deixa o ComboBox limpo até ele escolher.
                if (ChkAlimentacao.IsChecked == true)
                    CmbAlimentacao.SelectedIndex = 0;
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            var selecionado = ListQuadros.SelectedItem as QuadroItem;
            if (selecionado == null)
            {
                // With no board selected, OK behaves like cancel.
                DialogResult = false;
                return;
            }

            SelectedQuadroId = selecionado.Id;

            // All three conditions must hold; otherwise TemAlimentacao stays false and
            // AlimentacaoId stays null.
            if (_mostrarAlimentacao && ChkAlimentacao.IsChecked == true &&
                CmbAlimentacao.SelectedItem is AlimentacaoItem fonte)
            {
                TemAlimentacao = true;
                AlimentacaoId = fonte.Id;
                // Kind was fixed in the constructor: Alternate for boards, Secondary for meters.
                AlimentacaoTipo = fonte.Kind;
            }

            DialogResult = true;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnListDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click on a board acts as OK. The null event args are fine because OnOkClick
            // never reads them.
            if (ListQuadros.SelectedItem is QuadroItem)
                OnOkClick(sender, null);
        }

        private class QuadroItem
        {
            public ElementId Id { get; set; }
            public string DisplayName { get; set; }
        }

        private class AlimentacaoItem
        {
            public ElementId Id { get; set; }
            public string DisplayName { get; set; }
            public CircuitStatus Kind { get; set; }
        }
    }
}
