/*
 * Password reset: sends a code to the e-mail, then sets the new password with that code once both
 * new passwords match, and raises Success.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FenbeLio.Auth;

namespace FenbeLio.UI.ViewModels
{
    public class ForgotPasswordViewModel : ViewModelBase
    {
        public ForgotPasswordViewModel()
        {
            // Each command wraps one of the async methods in AsyncCommand, which turns off that
            // command while its own call runs.
            SendCodeCommand = new AsyncCommand(SendCodeAsync);
            ResetCommand = new AsyncCommand(ResetAsync);
        }

        /// <summary>
        /// Raised only after the server call that sets the new password has returned without an
        /// exception.
        /// </summary>
        public event Action Success;

        private string _email;
        public string Email { get => _email; set => Set(ref _email, value); }
        /// <summary>
        /// Set to true only after the code request succeeds. It goes through Set, so bound controls
        /// update.
        /// </summary>
        private bool _codeSent;
        public bool CodeSent { get => _codeSent; set => Set(ref _codeSent, value); }
        /// <summary>
        /// These three are plain auto-properties: changing them raises no PropertyChanged, and
        /// ResetAsync reads them only when it runs.
        /// </summary>
        public string Code { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
        public ICommand SendCodeCommand { get; }
        public ICommand ResetCommand { get; }

        public async Task SendCodeAsync()
        {
            // Clears the earlier error first, so any message shown belongs to the latest attempt.
            ErrorMessage = null;
            if (string.IsNullOrWhiteSpace(Email))
            {
                ErrorMessage = "Informe o e-mail.";
                return;
            }
            try
            {
                await AuthClient.RequestPasswordResetAsync(Email.Trim());
                CodeSent = true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Não foi possível enviar o código: " + ex.Message;
            }
        }

        public async Task ResetAsync()
        {
            ErrorMessage = null;
            // The code must hold a non-blank character, but the password only has to be non-empty.
            // A password of spaces passes this check and is sent untrimmed.
            if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrEmpty(NewPassword))
            {
                ErrorMessage = "Informe o código e a nova senha.";
                return;
            }
            if (NewPassword != ConfirmPassword)
            {
                ErrorMessage = "As senhas não conferem.";
                return;
            }
            try
            {
                // Email is not checked in this method, so a null Email reaches the server call as
                // null.
                await AuthClient.ResetPasswordAsync(Email?.Trim(), Code.Trim(), NewPassword);
                Success?.Invoke();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Não foi possível redefinir a senha: " + ex.Message;
            }
        }
    }
}
