using System.Globalization;
using System.Windows;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Commands;

namespace FenbeLio.UI
{
    /// <summary>
    /// Modeless settings for LuminariaPlacementHandler: fixture family, height (the project's ceiling
    /// height to start with), grid rows and columns, switch count and the load pre-sizing flag. Each
    /// button sets the handler's pick mode and raises the external event.
    /// </summary>
    public partial class PosicionarLuminariasSettingsWindow : Window
    {
        private readonly ExternalEvent _exEvent;
        private readonly LuminariaPlacementHandler _handler;

        /// <summary>
        /// Set when the document holds no lighting fixture type, so there is nothing to place.
        /// </summary>
        public bool AbortShow { get; }

        public ElementId SelectedSymbolId => (CmbFamilia.SelectedItem as PosicionarTomadasSettingsWindow.Item<ElementId>)?.Value;
        public bool PredimensionarVA => ChkPredimensionar.IsChecked == true;
        public int NumLinhas => int.TryParse(TxtLinhas.Text, out int n) ? n : 0;
        public int NumColunas => int.TryParse(TxtColunas.Text, out int n) ? n : 0;
        public int NumInterruptores => int.TryParse(TxtInterruptores.Text, out int n) ? n : 0;

        public PosicionarLuminariasSettingsWindow(Document doc, ExternalEvent exEvent, LuminariaPlacementHandler handler)
        {
            InitializeComponent();
            _exEvent = exEvent;
            _handler = handler;

            var symbols = PosicionarTomadasSettingsWindow.Simbolos(doc, BuiltInCategory.OST_LightingFixtures);
            if (symbols.Count == 0)
            {
                MessageBox.Show("Nenhuma família de luminária carregada no projeto.", "BrasaVo");
                AbortShow = true;
                return;
            }
            CmbFamilia.ItemsSource = symbols;
            CmbFamilia.SelectedIndex = 0;
            TxtAltura.Text = ProjectOrigin.BaseXMeters().ToString("F2", CultureInfo.InvariantCulture);
        }

        public bool TryGetAlturaMetros(out double metros) => PosicionarTomadasSettingsWindow.LerMetros(TxtAltura.Text, out metros);

        /// <summary>
        /// Callable from the Revit API thread; the text is set on the window's own thread.
        /// </summary>
        public void SetStatus(string text) => Dispatcher.Invoke(() => TxtStatus.Text = text);

        private void OnAreaClick(object sender, RoutedEventArgs e) => Raise(LuminariaPlacementHandler.ActionType.PickArea);

        private void OnEspacoClick(object sender, RoutedEventArgs e) => Raise(LuminariaPlacementHandler.ActionType.PickSpace);

        private void Raise(LuminariaPlacementHandler.ActionType action)
        {
            _handler.PendingAction = action;
            _exEvent.Raise();
        }
    }
}
