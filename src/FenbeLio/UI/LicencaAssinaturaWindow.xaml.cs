/*
 * Shows the signed-in user's subscription and acts on it. The constructor first refreshes the
 * shared AuthState session from the server; Render then fills the labels and chooses which buttons
 * show from the status string. The cancel action repeats that refresh-then-render pair so the
 * screen follows the server. The subscribe button opens either a pending invoice link kept in
 * _pendingInvoiceUrl or a checkout link for a plan picked in a dialog, and logout clears the
 * stored and shared session before closing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenbeLio.Auth;

namespace FenbeLio.UI
{
    public partial class LicencaAssinaturaWindow : Window
    {
        /// <summary>
        /// Set only by RefreshFromServer. When non-empty, it turns the subscribe button into a
        /// pay-invoice button, and OnSubscribeClick opens it directly instead of asking for a plan.
        /// </summary>
        private string? _pendingInvoiceUrl;

        public LicencaAssinaturaWindow()
        {
            InitializeComponent();
            // Must run before Render, which only reads AuthState and _pendingInvoiceUrl and makes
            // no network calls.
            RefreshFromServer();
            Render();
        }

        /// <summary>
        /// Busca os dados de assinatura mais frescos no servidor e
        /// atualiza a sessão local + AuthState. Re-render é chamado pelo caller.
        /// </summary>
        private void RefreshFromServer()
        {
            var s = AuthState.Current;
            // Without a session or token there is nothing to ask, and _pendingInvoiceUrl keeps its
            // previous value.
            if (s is null || string.IsNullOrEmpty(s.AccessToken)) return;
            try
            {
                // Waits synchronously on the UI thread, so the window stays unresponsive until the
                // request finishes or fails.
                var me = AuthClient.MeAsync(s.AccessToken).GetAwaiter().GetResult();
                if (me is not null)
                {
                    // Status, trial end and subscribe link are overwritten only when the server
                    // sends them. ValidUntil and the cancelled flag are always copied, so a null
                    // ValidUntil from the server clears the local one.
                    if (!string.IsNullOrEmpty(me.SubscriptionStatus))
                        s.SubscriptionStatus = me.SubscriptionStatus;
                    if (me.TrialEndsAt.HasValue) s.TrialEndsAt = me.TrialEndsAt;
                    s.ValidUntil = me.ValidUntil;
                    s.SubscriptionCancelled = me.SubscriptionCancelled;
                    if (!string.IsNullOrEmpty(me.SubscribeUrl)) s.SubscribeUrl = me.SubscribeUrl;
                    SessionStore.Save(s);
                    AuthState.LastCheckedAt = DateTime.UtcNow;
                }
            }
            catch { /* mantém o que está em memória */ }

            // Busca fatura pendente para exibir botão de pagamento
            _pendingInvoiceUrl = null;
            try
            {
                // The invoice link was cleared just above, so a paid invoice or a failed request
                // leaves no stale link. This call runs even when the profile request failed.
                var inv = AuthClient.PendingInvoiceAsync(s.AccessToken).GetAwaiter().GetResult();
                // Both the pending flag and a non-empty URL are required; a pending invoice
                // without a link shows the normal active-subscription text.
                if (inv?.HasPending == true && !string.IsNullOrEmpty(inv.Url))
                    _pendingInvoiceUrl = inv.Url;
            }
            catch { /* sem faturas pendentes ou erro de rede */ }
        }

        /// <summary>
        /// Chooses among three layouts keyed on the lower-cased status: "trial", "active" (split by
        /// the cancelled flag and by a pending invoice), and any other value including null, which
        /// is treated as no subscription.
        /// </summary>
        private void Render()
        {
            var s = AuthState.Current;
            if (s is null)
            {
                EmailText.Text       = "(não autenticado)";
                StatusText.Text      = "—";
                DateValue.Text       = "—";
                RemainingValue.Text  = "—";
                HintText.Text        = "Faça login para visualizar sua assinatura.";
                SubscribeButton.IsEnabled = false;
                return;
            }

            EmailText.Text = string.IsNullOrEmpty(s.Email) ? "—" : s.Email;

            string ss = (s.SubscriptionStatus ?? "").ToLowerInvariant();
            var nowUtc = DateTime.UtcNow;

            // Reset estado
            CancelSubButton.Visibility = Visibility.Collapsed;
            // Render runs again after a cancellation, so colours and visibility changed by an
            // earlier pass are restored here before the branches below adjust them.
            var green = new SolidColorBrush(Color.FromRgb(0x00, 0xAA, 0x77));
            SubscribeButton.Background  = green;
            SubscribeButton.BorderBrush = green;
            SubscribeButton.Visibility = Visibility.Visible;

            if (ss == "trial")
            {
                StatusText.Text       = "Período de teste";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x80, 0x00));
                DateLabel.Text        = "Teste termina em:";
                DateValue.Text        = FormatLocal(s.TrialEndsAt);
                RemainingValue.Text   = FormatRemaining(s.TrialEndsAt, nowUtc);
                HintText.Text         = "Você está no período gratuito de avaliação. Assine antes do fim do teste para não perder o acesso.";
                SubscribeButton.Content   = "Assinar agora";
                SubscribeButton.IsEnabled = true;
            }
            else if (ss == "active")
            {
                // A cancelled subscription still reports "active", so the date shows how long
                // access lasts and both action buttons are hidden.
                if (s.SubscriptionCancelled)
                {
                    StatusText.Text       = "Assinatura cancelada";
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x80, 0x00));
                    DateLabel.Text        = "Acesso até:";
                    DateValue.Text        = s.ValidUntil.HasValue ? FormatLocal(s.ValidUntil) : "—";
                    RemainingValue.Text   = s.ValidUntil.HasValue ? FormatRemaining(s.ValidUntil, nowUtc) : "—";
                    CancelSubButton.Visibility = Visibility.Collapsed;
                    HintText.Text         = "Sua assinatura foi cancelada. Você terá acesso até a data acima.";
                    SubscribeButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    StatusText.Text       = "Assinatura ativa";
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xA0, 0x60));
                    DateLabel.Text        = "Próximo vencimento:";
                    DateValue.Text        = s.ValidUntil.HasValue ? FormatLocal(s.ValidUntil) : "Sem data de vencimento";
                    RemainingValue.Text   = s.ValidUntil.HasValue ? FormatRemaining(s.ValidUntil, nowUtc) : "—";
                    CancelSubButton.Visibility = Visibility.Visible;
                    // An open invoice reuses the subscribe button with a pay label and a different
                    // colour; OnSubscribeClick then opens the invoice link instead of the plan
                    // dialog.
                    if (!string.IsNullOrEmpty(_pendingInvoiceUrl))
                    {
                        HintText.Text        = "Há uma fatura em aberto. Pague para manter sua assinatura ativa.";
                        SubscribeButton.Content    = "Faturas pendentes";
                        SubscribeButton.Background  = new SolidColorBrush(Color.FromRgb(0xD9, 0x82, 0x00));
                        SubscribeButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xD9, 0x82, 0x00));
                        SubscribeButton.Visibility  = Visibility.Visible;
                        SubscribeButton.IsEnabled   = true;
                    }
                    else
                    {
                        HintText.Text        = "Sua assinatura está ativa. Obrigado por usar o BrasaVo Tools!";
                        SubscribeButton.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                // Covers any status other than trial or active, including null. No remaining-days
                // count is shown even when ValidUntil lies in the future.
                CancelSubButton.Visibility = Visibility.Collapsed;
                StatusText.Text       = "Sem assinatura ativa";
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x00, 0x00));
                DateLabel.Text        = "Vencimento:";
                DateValue.Text        = s.ValidUntil.HasValue ? FormatLocal(s.ValidUntil) : "—";
                RemainingValue.Text   = "—";
                HintText.Text         = "Para continuar usando o BrasaVo Tools, ative sua assinatura.";
                SubscribeButton.Content   = "Assinar agora";
                SubscribeButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns day/month/year in local time. A value whose Kind is not Utc is relabelled as UTC
        /// without shifting, so values with Unspecified kind are still converted. For example,
        /// 02:00 UTC in a zone three hours behind UTC falls on the previous local day.
        /// </summary>
        private static string FormatLocal(DateTime? utc)
        {
            if (utc is null) return "—";
            var local = utc.Value.Kind == DateTimeKind.Utc ? utc.Value.ToLocalTime() : DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc).ToLocalTime();
            return local.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Counts whole days rounded up: 1.2 days left gives "2 dias", 0.4 days gives "1 dia", and
        /// zero or negative time gives "Expirado". The caller passes nowUtc in, so every label in
        /// one Render uses the same instant.
        /// </summary>
        private static string FormatRemaining(DateTime? whenUtc, DateTime nowUtc)
        {
            if (whenUtc is null) return "—";
            var remaining = whenUtc.Value - nowUtc;
            if (remaining.TotalSeconds <= 0) return "Expirado";
            int days = (int)Math.Ceiling(remaining.TotalDays);
            return days == 1 ? "1 dia" : $"{days} dias";
        }

        private void OnSubscribeClick(object sender, RoutedEventArgs e)
        {
            var s = AuthState.Current;
            // A pending invoice takes priority: its link is opened as is, skipping plan choice and
            // checkout.
            string? url = _pendingInvoiceUrl; // reutiliza fatura pendente se existir

            if (string.IsNullOrEmpty(url))
            {
                // Nova assinatura: abre dialog de planos
                var planoDlg = new PlanoAssinaturaDialog { Owner = this };
                bool? confirmed = planoDlg.ShowDialog();
                // Closing the dialog or returning no plan ends the click without any message.
                if (confirmed != true || string.IsNullOrEmpty(planoDlg.SelectedPlan)) return;

                // With no token the url stays empty, and the generic failure message below is
                // shown.
                if (s is not null && !string.IsNullOrEmpty(s.AccessToken))
                {
                    try
                    {
                        // Disabled during the blocking checkout call; the finally block re-enables
                        // it even when the catch returns early.
                        SubscribeButton.IsEnabled = false;
                        var co = AuthClient.CheckoutUrlAsync(s.AccessToken, planoDlg.SelectedPlan).GetAwaiter().GetResult();
                        if (co is not null && !string.IsNullOrEmpty(co.Url))
                            url = co.Url;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Não foi possível abrir o pagamento:\n{ex.Message}",
                            "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    finally
                    {
                        SubscribeButton.IsEnabled = true;
                    }
                }
            }

            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show("Não foi possível gerar o link de pagamento. Tente novamente em instantes.",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // UseShellExecute lets the URL open in the default browser rather than being
                // started as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Não foi possível abrir o navegador:\n{ex.Message}",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCancelSubscriptionClick(object sender, RoutedEventArgs e)
        {
            var s = AuthState.Current;
            if (s is null || string.IsNullOrEmpty(s.AccessToken)) return;

            // Taken before the call, so both messages show the date the session held when the user
            // confirmed.
            string expDate = s.ValidUntil.HasValue ? FormatLocal(s.ValidUntil) : "—";
            var confirm = MessageBox.Show(
                $"Cancelar a renovação automática da sua assinatura?\n\n" +
                $"Você continuará com acesso até {expDate} (fim do ciclo já pago).\n" +
                $"Após essa data, será necessário assinar novamente para continuar usando.",
                "BrasaVo — Cancelar assinatura",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                CancelSubButton.IsEnabled = false;
                AuthClient.CancelSubscriptionAsync(s.AccessToken).GetAwaiter().GetResult();
                MessageBox.Show($"Assinatura cancelada. Você terá acesso até {expDate}.",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Information);
                // Refreshes and then re-renders so the window switches to the cancelled layout
                // with the server's ValidUntil.
                RefreshFromServer();
                Render();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Não foi possível cancelar a assinatura:\n{ex.Message}",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs even when the call fails, so the user can retry.
                CancelSubButton.IsEnabled = true;
            }
        }

        private void OnLogoutClick(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Deseja sair da conta? Você precisará fazer login novamente para usar o plugin.",
                "BrasaVo — Sair da conta",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            // Drops both the stored and the in-memory session, and moves LastCheckedAt back to its
            // minimum so it records no check. The window then closes without a dialog result.
            SessionStore.Clear();
            AuthState.Current = null;
            AuthState.LastCheckedAt = DateTime.MinValue;
            Close();
        }
    }
}
