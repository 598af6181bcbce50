using System.Windows;

namespace FenbeLio.UI
{
    public enum CriarCotasModo { SelecionarNaVista, PorAmbiente }

    /// <summary>
    /// Asks how Criar Cotas takes its points: picked in the view, or space by space.
    /// </summary>
    public partial class CriarCotasModoWindow : Window
    {
        public CriarCotasModo Modo => RbAmbiente.IsChecked == true ? CriarCotasModo.PorAmbiente : CriarCotasModo.SelecionarNaVista;

        public CriarCotasModoWindow()
        {
            InitializeComponent();
        }

        private void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
