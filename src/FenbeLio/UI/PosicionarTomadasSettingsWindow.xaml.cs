using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Commands;

namespace FenbeLio.UI
{
    /// <summary>
    /// Modeless settings for TomadaPlacementHandler: outlet family, room kind and height. The button
    /// raises the external event, and the handler reports back through SetStatus.
    /// </summary>
    public partial class PosicionarTomadasSettingsWindow : Window
    {
        private readonly ExternalEvent _exEvent;

        /// <summary>
        /// Set when the document holds no electrical fixture type, so there is nothing to place.
        /// </summary>
        public bool AbortShow { get; }

        public ElementId SelectedSymbolId => (CmbFamilia.SelectedItem as Item<ElementId>)?.Value;

        public DrawingMode SelectedTipo => (CmbTipo.SelectedItem as Item<DrawingMode>)?.Value ?? DrawingMode.Primary;

        public PosicionarTomadasSettingsWindow(Document doc, ExternalEvent exEvent, TomadaPlacementHandler handler)
        {
            InitializeComponent();
            _exEvent = exEvent;

            var symbols = Simbolos(doc, BuiltInCategory.OST_ElectricalFixtures);
            if (symbols.Count == 0)
            {
                MessageBox.Show("Nenhuma família de tomada carregada no projeto.", "BrasaVo");
                AbortShow = true;
                return;
            }
            CmbFamilia.ItemsSource = symbols;
            CmbFamilia.SelectedIndex = 0;

            CmbTipo.ItemsSource = new[]
            {
                new Item<DrawingMode>("Geral (1 a cada 5 m de perímetro)", DrawingMode.Primary),
                new Item<DrawingMode>("Cozinha / área de serviço (1 a cada 3,5 m)", DrawingMode.Alternate),
                new Item<DrawingMode>("Banheiro (1 tomada de 600 VA)", DrawingMode.Secondary),
            };
            CmbTipo.SelectedIndex = 0;
        }

        public bool TryGetAlturaMetros(out double metros) => LerMetros(TxtAltura.Text, out metros);

        /// <summary>A non-negative number of metres, with a comma or a dot for decimals.</summary>
        internal static bool LerMetros(string texto, out double metros) =>
            double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out metros) && metros >= 0;

        /// <summary>The family types of a category, named "family : type", in name order.</summary>
        internal static List<Item<ElementId>> Simbolos(Document doc, BuiltInCategory categoria) =>
            new FilteredElementCollector(doc)
                .OfCategory(categoria)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Select(s => new Item<ElementId>($"{s.FamilyName} : {s.Name}", s.Id))
                .OrderBy(i => i.DisplayName)
                .ToList();

        /// <summary>
        /// Callable from the Revit API thread; the text is set on the window's own thread.
        /// </summary>
        public void SetStatus(string text) => Dispatcher.Invoke(() => TxtStatus.Text = text);

        private void OnSelecionarClick(object sender, RoutedEventArgs e)
        {
            SetStatus("Selecione um Space MEP — ESC para encerrar.");
            _exEvent.Raise();
        }

        public sealed class Item<T>
        {
            public Item(string displayName, T value) { DisplayName = displayName; Value = value; }
            public string DisplayName { get; }
            public T Value { get; }
        }
    }
}
