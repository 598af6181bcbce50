/*
 * Welcomes a newly registered user and tells when the free trial ends.
 */
using System;
using System.Windows;

namespace FenbeLio.UI
{
    public partial class WelcomeTrialWindow : Window
    {
        public WelcomeTrialWindow(DateTime trialEndsAt)
        {
            InitializeComponent();
            MessageText.Text = "Cadastro concluído! Seu período de teste vai até " +
                               trialEndsAt.ToLocalTime().ToString("dd/MM/yyyy") + ".";
        }

        private void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
