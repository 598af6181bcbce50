using System.Globalization;
using System.Linq;
using System.Windows;
using App.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace FenbeLio.UI
{
    /// <summary>
    /// Options of Modelar Conduíte: how the picks are paired, how routes turn in the ceiling,
    /// whether they go through the floor, and the conduit type and diameter.
    /// </summary>
    public partial class ConduitSettingsWindow : Window
    {
        public AlignmentMode SelectedRoutingMode =>
            RbAmbiente.IsChecked == true ? AlignmentMode.Secondary
            : RbQuadro.IsChecked == true ? AlignmentMode.Tertiary
            : RbMelhorRota.IsChecked == true ? AlignmentMode.Alternate
            : AlignmentMode.Primary;

        /// <summary>Primary routes freely in the ceiling; Alternate turns through 45° stubs.</summary>
        public SheetKind SelectedCeilingRoutingMode => CmbTracado.SelectedIndex == 1 ? SheetKind.Alternate : SheetKind.Primary;

        public bool RoutePeloPiso => ChkPiso.IsChecked == true;

        public ElementId SelectedConduitTypeId => (CmbTipo.SelectedItem as ConduitType)?.Id ?? ElementId.InvalidElementId;

        /// <summary>In feet, Revit's internal unit.</summary>
        public double SelectedDiameter { get; private set; }

        public ConduitSettingsWindow(Document doc)
        {
            InitializeComponent();
            CmbTipo.ItemsSource = new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>().OrderBy(t => t.Name).ToList();
            CmbTipo.SelectedIndex = 0;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            if (CmbTipo.SelectedItem == null
                || !double.TryParse(TxtDiametro.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double mm) || mm <= 0)
            {
                MessageBox.Show(this, "Escolha um tipo de eletroduto e um diâmetro válido.", "Modelar Conduíte");
                return;
            }
            SelectedDiameter = CableTable.MillimetersToFeet(mm);
            DialogResult = true;
        }
    }
}
