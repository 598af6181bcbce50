/*
 * Registration tab: checks the fields and that both passwords match, sends the registration, and
 * asks the window (ConfirmationRequested) to confirm the code that the server e-mails. The window
 * calls NotifySuccess with the trial end date once the confirmation succeeded.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FenbeLio.Auth;

namespace FenbeLio.UI.ViewModels
{
    public class RegisterViewModel : ViewModelBase
    {
        public RegisterViewModel() { RegisterCommand = new AsyncCommand(RegisterAsync); }

        public event Action<RegistrationRequest> ConfirmationRequested;
        public event Action Success;

        public string Name { get; set; }
        public string Email { get; set; }
        public string Document { get; set; }
        public string Phone { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
        public ICommand RegisterCommand { get; }

        public async Task RegisterAsync()
        {
            ErrorMessage = null;
            if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Preencha nome, e-mail e senha.";
                return;
            }
            if (Password != ConfirmPassword)
            {
                ErrorMessage = "As senhas não conferem.";
                return;
            }
            try
            {
                var request = new RegistrationRequest { Name = Name.Trim(), Email = Email.Trim(), Document = Document, Phone = Phone };
                ConfirmationRequested?.Invoke(await AuthClient.RegisterAsync(request, Password) ?? request);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Não foi possível cadastrar: " + ex.Message;
            }
        }

        public void NotifySuccess(DateTime? trialEndsAt)
        {
            if (AuthState.Current != null && trialEndsAt.HasValue) AuthState.Current.TrialEndsAt = trialEndsAt;
            Success?.Invoke();
        }
    }
}
