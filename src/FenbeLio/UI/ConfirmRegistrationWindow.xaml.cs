/*
 * Confirms a registration with the code that the server e-mailed. On success the new session is
 * kept (shared and stored), TrialEndsAt holds the end of the trial and the dialog returns true.
 */
using System;
using System.Windows;
using FenbeLio.Auth;

namespace FenbeLio.UI
{
    public partial class ConfirmRegistrationWindow : Window
    {
        private readonly RegistrationRequest _request;

        public ConfirmRegistrationWindow(RegistrationRequest request)
        {
            InitializeComponent();
            _request = request;
            InfoText.Text = "Digite o código enviado para " + request.Email + ".";
        }

        public DateTime? TrialEndsAt { get; private set; }

        private async void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            ConfirmButton.IsEnabled = false;
            try
            {
                var session = await AuthClient.ConfirmRegistrationAsync(_request.Email, CodeBox.Text.Trim());
                AuthState.Current = session;
                SessionStore.Save(session);
                TrialEndsAt = session.TrialEndsAt;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Não foi possível confirmar: " + ex.Message;
                ConfirmButton.IsEnabled = true;
            }
        }
    }
}
