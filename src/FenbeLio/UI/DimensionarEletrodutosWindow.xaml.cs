using System.Windows;

namespace FenbeLio.UI
{
    /// <summary>
    /// Asks whether conduit sizing may go below the 25 mm minimum.
    /// </summary>
    public partial class DimensionarEletrodutosWindow : Window
    {
        public bool PermitirDiametrosMenores => ChkPermitirMenores.IsChecked == true;

        public DimensionarEletrodutosWindow()
        {
            InitializeComponent();
        }

        private void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
