/*
 * Tells the user the subscription is inactive and, on Assinar, runs the checkout. It requires a
 * session with an access token, asks for a plan in a modal dialog owned by this window, requests a
 * checkout URL for that plan, and opens it in the default browser. Each failing step shows a
 * warning and stops, leaving this window open.
 */
using System;
using System.Diagnostics;
using System.Windows;
using FenbeLio.Auth;

namespace FenbeLio.UI
{
    public partial class SubscriptionBlockedWindow : Window
    {
        private readonly string _subscribeUrl;

        public SubscriptionBlockedWindow(string subscribeUrl, string customMessage = null)
        {
            InitializeComponent();
            _subscribeUrl = subscribeUrl;
            // A null or empty message keeps the default text from the markup.
            if (!string.IsNullOrEmpty(customMessage)) MessageText.Text = customMessage;
        }

        // Abre o diálogo de escolha de plano e, em seguida, o link de pagamento no navegador.
        private void OnSubscribeClick(object sender, RoutedEventArgs e)
        {
            string? url = null;
            var session = AuthState.Current;
            if (session == null || string.IsNullOrEmpty(session.AccessToken))
            {
                MessageBox.Show("Sua sessão expirou. Feche e faça login novamente para assinar.",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new PlanoAssinaturaDialog { Owner = this };
            bool? ok = dlg.ShowDialog();
            if (ok != true || string.IsNullOrEmpty(dlg.SelectedPlan)) return; // cancelou

            try
            {
                // The request is awaited synchronously, so the window stays unresponsive until the
                // checkout URL arrives or the call throws.
                var resp = AuthClient.CheckoutUrlAsync(session.AccessToken, dlg.SelectedPlan).GetAwaiter().GetResult();
                if (resp != null && !string.IsNullOrEmpty(resp.Url)) url = resp.Url;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o pagamento:\n" + ex.Message,
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Reached when the call succeeded but returned no usable Url.
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show("Não foi possível gerar o link de pagamento. Tente novamente em instantes.",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // UseShellExecute must be true for a URL to open in the default browser on .NET 8.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o navegador:\n" + ex.Message,
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
