/*
 * Asks which plan to subscribe; SelectedPlan holds the plan code of the button pressed.
 */
using System.Windows;

namespace FenbeLio.UI
{
    public partial class PlanoAssinaturaDialog : Window
    {
        public PlanoAssinaturaDialog() { InitializeComponent(); }

        public string SelectedPlan { get; private set; }

        private void OnPlanClick(object sender, RoutedEventArgs e)
        {
            SelectedPlan = (string)((FrameworkElement)sender).Tag;
            DialogResult = true;
        }
    }
}
