/*
 * Hosts the sign-in and registration tabs, each bound to its own view model. A successful login
 * closes the window with a true dialog result. Registration first answers the view model's
 * confirmation request with a confirmation window and passes its trial end date back; on success
 * it may show a welcome window before closing the same way. The code-behind also copies password
 * boxes into the view models, masks the document-number and phone boxes as digits arrive, and
 * opens the reset dialog and a support chat link.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenbeLio.UI.ViewModels;

namespace FenbeLio.UI
{
    public partial class LoginWindow : Window
    {
        private readonly LoginViewModel    _loginVm    = new LoginViewModel();
        private readonly RegisterViewModel _registerVm = new RegisterViewModel();

        public LoginWindow()
        {
            // Registered before InitializeComponent so that resource lookups made while the markup
            // loads can find it.
            Resources.Add("NullToCollapsed", new NullToCollapsedConverter());
            InitializeComponent();

            LoginPanel.DataContext    = _loginVm;
            RegisterPanel.DataContext = _registerVm;

            _loginVm.Success += () =>
            {
                DialogResult = true;
                Close();
            };
            // This handler calls NotifySuccess only when the confirmation window returns true;
            // closing it any other way leaves the register tab open.
            _registerVm.ConfirmationRequested += (req) =>
            {
                var cw = new ConfirmRegistrationWindow(req) { Owner = this };
                if (cw.ShowDialog() == true)
                {
                    _registerVm.NotifySuccess(cw.TrialEndsAt);
                }
            };
            _registerVm.Success += () =>
            {
                // Mostra modal de boas-vindas com a data de término do teste.
                var trialEnds = FenbeLio.Auth.AuthState.Current?.TrialEndsAt;
                if (trialEnds.HasValue)
                    new WelcomeTrialWindow(trialEnds.Value) { Owner = this }.ShowDialog();
                DialogResult = true;
                Close();
            };
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so each change is copied into the view model
        /// by hand.
        /// </summary>
        private void LoginPwd_Changed(object s, RoutedEventArgs e) =>
            _loginVm.Password = LoginPwd.Password;
        private void RegPwd_Changed(object s, RoutedEventArgs e) =>
            _registerVm.Password = RegPwd.Password;
        private void RegPwdConfirm_Changed(object s, RoutedEventArgs e) =>
            _registerVm.ConfirmPassword = RegPwdConfirm.Password;

        // ── Máscara CPF (###.###.###-## ou ##.###.###/####-##) ──────────────
        private bool _cpfFormatting;
        /// <summary>
        /// Shared by both masks to accept typed input made only of digits.
        /// </summary>
        private static readonly Regex _digitsOnly = new Regex(@"^\d+$", RegexOptions.Compiled);

        private void CpfBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!_digitsOnly.IsMatch(e.Text)) e.Handled = true;
        }

        private void CpfBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting tb.Text below raises TextChanged again; this flag makes that nested call
            // return at once.
            if (_cpfFormatting) return;
            var tb = (TextBox)sender;
            // Rebuilds from digits alone, so separators that are typed or pasted are discarded and
            // the mask is reapplied from scratch.
            string raw = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (raw.Length > 14) raw = raw.Substring(0, 14);

            string formatted;
            // More than 11 digits switches to the 14-digit pattern, so 12345678000195 becomes
            // 12.345.678/0001-95. Eleven digits take the next branch instead, so 12345678901
            // becomes 123.456.789-01.
            if (raw.Length > 11)
                formatted = raw.Substring(0, 2) + "." +
                            raw.Substring(2, Math.Min(3, raw.Length - 2)) + "." +
                            raw.Substring(5, Math.Min(3, raw.Length - 5)) + "/" +
                            raw.Substring(8, Math.Min(4, raw.Length - 8)) +
                            (raw.Length > 12 ? "-" + raw.Substring(12) : "");
            else if (raw.Length > 9)
                formatted = raw.Substring(0, Math.Min(3, raw.Length)) + "." +
                            raw.Substring(3, Math.Min(3, raw.Length - 3)) + "." +
                            raw.Substring(6, Math.Min(3, raw.Length - 6)) + "-" +
                            raw.Substring(9);
            else if (raw.Length > 6)
                formatted = raw.Substring(0, Math.Min(3, raw.Length)) + "." +
                            raw.Substring(3, Math.Min(3, raw.Length - 3)) + "." +
                            raw.Substring(6);
            else if (raw.Length > 3)
                formatted = raw.Substring(0, Math.Min(3, raw.Length)) + "." +
                            raw.Substring(3);
            else
                formatted = raw;

            // When the text is already formatted nothing is rewritten, so the caret stays where it
            // is.
            if (formatted == tb.Text) return;
            _cpfFormatting = true;
            int savedCaret = formatted.Length;
            tb.Text = formatted;
            // The caret always goes to the end of the text, even after an edit in the middle.
            tb.CaretIndex = savedCaret;
            _cpfFormatting = false;
        }

        // ── Máscara telefone (nacional WhatsApp) ────────────────────────────
        private bool _phoneFormatting;

        private void PhoneBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!_digitsOnly.IsMatch(e.Text)) e.Handled = true;
        }

        /// <summary>
        /// Formata pelo padrão WhatsApp brasileiro:
        /// 1-2       → "(99"
        /// 3-6       → "(99) 9999"
        /// 7-10      → "(99) 9999-9999"
        /// 11        → "(99) 99999-9999"
        /// </summary>
        private void PhoneBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_phoneFormatting) return;
            var tb = (TextBox)sender;
            string raw = new string(tb.Text.Where(char.IsDigit).ToArray());
            if (raw.Length > 11) raw = raw.Substring(0, 11);

            string formatted;
            // For example, 11 becomes (11, 119876 becomes (11) 9876, 1198765432 becomes (11)
            // 9876-5432 and 11987654321 becomes (11) 98765-4321; digits past the eleventh were
            // already dropped.
            if (raw.Length == 0)
                formatted = "";
            else if (raw.Length <= 2)
                formatted = "(" + raw;        // ao digitar o 1º algarismo, mostra "(" para o usuário ver
            else if (raw.Length <= 6)
                formatted = $"({raw.Substring(0,2)}) {raw.Substring(2)}";
            else if (raw.Length <= 10)
                formatted = $"({raw.Substring(0,2)}) {raw.Substring(2,Math.Min(4,raw.Length-2))}" +
                            (raw.Length > 6 ? "-" + raw.Substring(6) : "");
            else
                formatted = $"({raw.Substring(0,2)}) {raw.Substring(2,5)}-{raw.Substring(7)}";

            // Follows the same guard pattern as the document-number mask: unchanged text is
            // skipped, and the rewrite happens under _phoneFormatting so the nested TextChanged is
            // ignored.
            if (formatted == tb.Text) return;
            _phoneFormatting = true;
            tb.Text = formatted;
            tb.CaretIndex = formatted.Length;
            _phoneFormatting = false;
        }

        private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
        {
            // Passes the login email so the reset dialog starts with it; the dialog's result is
            // not used.
            var win = new ForgotPasswordWindow(_loginVm.Email) { Owner = this };
            win.ShowDialog();
        }

        private void OnSupportWhatsAppClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure to launch the browser is swallowed, and the click then does nothing.
                Process.Start(new ProcessStartInfo
                {
                    FileName       = "https://wa.me/5500900000000",
                    UseShellExecute = true
                });
            }
            catch { }
        }
    }

    /// <summary>
    /// Hides an element when the bound value is a null or empty string; any value that is not a
    /// string also collapses it. It works one way only, because ConvertBack leaves the source
    /// unchanged.
    /// </summary>
    internal class NullToCollapsedConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object v, Type t, object p, System.Globalization.CultureInfo c)
            => string.IsNullOrEmpty(v as string) ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c)
            => System.Windows.Data.Binding.DoNothing;
    }
}
