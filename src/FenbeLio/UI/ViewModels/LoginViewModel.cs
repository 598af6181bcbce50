/*
 * Sign-in tab: checks that e-mail and password are filled, asks the server, and on success keeps
 * the session (shared and stored) and raises Success.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using FenbeLio.Auth;

namespace FenbeLio.UI.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        public LoginViewModel() { LoginCommand = new AsyncCommand(LoginAsync); }

        public event Action Success;

        private string _email;
        public string Email { get => _email; set => Set(ref _email, value); }
        public string Password { get; set; }
        public ICommand LoginCommand { get; }

        public async Task LoginAsync()
        {
            ErrorMessage = null;
            // The password is tested with IsNullOrEmpty and sent untrimmed, so spaces in it count.
            // Only the e-mail is trimmed.
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Informe e-mail e senha.";
                return;
            }
            try
            {
                var session = await AuthClient.LoginAsync(Email.Trim(), Password);
                // The new session replaces the shared one. LastCheckedAt goes back to
                // DateTime.MinValue, so no time from an earlier check carries over to it.
                AuthState.Current = session;
                AuthState.LastCheckedAt = DateTime.MinValue;
                SessionStore.Save(session);
                Success?.Invoke();
            }
            catch (Exception ex)
            {
                // Any exception lands here, including one from the save after the shared session
                // was already set, and its message is shown after the fixed prefix.
                ErrorMessage = "Não foi possível entrar: " + ex.Message;
            }
        }
    }
}
