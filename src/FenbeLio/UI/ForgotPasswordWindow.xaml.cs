/*
 * Runs the password-reset dialog. The constructor seeds the view model with an optional trimmed
 * email, binds it to the panel, and closes with a true dialog result once the view model signals
 * success; the password boxes and the digits-only code filter feed values into it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenbeLio.UI.ViewModels;

namespace FenbeLio.UI
{
    public partial class ForgotPasswordWindow : Window
    {
        private readonly ForgotPasswordViewModel _vm = new ForgotPasswordViewModel();

        public ForgotPasswordWindow(string? prefilledEmail = null)
        {
            Resources.Add("NullToCollapsed", new NullToCollapsedConverter());
            Resources.Add("BoolToVis", new System.Windows.Controls.BooleanToVisibilityConverter());
            InitializeComponent();
            // Blank or whitespace-only emails leave the view model's own default in place.
            if (!string.IsNullOrWhiteSpace(prefilledEmail))
                _vm.Email = prefilledEmail.Trim();
            RootPanel.DataContext = _vm;
            _vm.Success += () =>
            {
                MessageBox.Show(this,
                    "Senha redefinida com sucesso. Faça login com a nova senha.",
                    "BrasaVo", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            };
        }

        private void NewPwd_Changed(object s, RoutedEventArgs e) =>
            _vm.NewPassword = NewPwd.Password;
        private void ConfirmPwd_Changed(object s, RoutedEventArgs e) =>
            _vm.ConfirmPassword = ConfirmPwd.Password;

        private void CodeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that contains a non-digit.
            if (!e.Text.All(char.IsDigit)) e.Handled = true;
        }
    }
}
