using System;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeLio.Auth;
using FenbeLio.UI.ViewModels;
using Stubs.Servers;
using Xunit;

namespace FenbeLio.Tests
{
    /// <summary>Runs against the refusing licence server stand-in, with the session kept in a temporary folder.</summary>
    public sealed class LicenceServerFixture : IDisposable
    {
        /// <summary>
        /// The port is fixed at 5091, and the fixture is built once per collection, so only one
        /// listener ever binds it.
        /// </summary>
        public readonly RefusingLicenseServer Server = new RefusingLicenseServer(5091);

        public LicenceServerFixture()
        {
            Environment.SetEnvironmentVariable("BRASAVO_AUTH_URL", Server.Url);
            // A new GUID on every run gives a folder that no earlier run has written a session
            // into.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "brasavo-tests-" + Guid.NewGuid()));
        }

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// Classes tagged with this collection name share the single fixture instance, and xUnit does
    /// not run them in parallel with one another.
    /// </summary>
    [CollectionDefinition("auth")]
    public class AuthCollection : ICollectionFixture<LicenceServerFixture> { }

    [Collection("auth")]
    public class AuthGateTests
    {
        private static UIApplication App() => new UIApplication(new Document());

        [Fact]
        public void Gate_refuses_without_a_session_and_drops_a_stored_session_that_the_server_refuses()
        {
            // Both the in-memory session and the stored one are cleared, so whatever an earlier
            // test in the collection left behind cannot let the gate pass.
            AuthState.Current = null;
            SessionStore.Clear();
            Assert.False(AuthGate.Require(App()));
            Assert.False(AuthGate.RequireAuthOnly(App()));

            SessionStore.Save(new AuthSession { AccessToken = "token", Email = "a@b.c", SubscriptionStatus = "active" });
            // Setting the last check to DateTime.MinValue makes it as old as possible. The asserts
            // then expect RequireAuthOnly to refuse the saved token and leave neither a stored nor
            // a current session.
            AuthState.LastCheckedAt = DateTime.MinValue;
            Assert.False(AuthGate.RequireAuthOnly(App()));
            Assert.Null(SessionStore.Load());
            Assert.Null(AuthState.Current);
        }
    }

    [Collection("auth")]
    public class ViewModelTests
    {
        [Fact]
        public async Task Login_asks_for_email_and_password_and_reports_the_refusal()
        {
            // An email of only a space is expected to count as missing, giving the same message as
            // an empty one.
            var vm = new LoginViewModel { Email = " ", Password = "x" };
            bool success = false;
            vm.Success += () => success = true;
            await vm.LoginAsync();
            Assert.Equal("Informe e-mail e senha.", vm.ErrorMessage);

            vm.Email = "a@b.c";
            await vm.LoginAsync();
            Assert.StartsWith("Não foi possível entrar: Acesso recusado", vm.ErrorMessage);
            Assert.False(success);
            Assert.Null(AuthState.Current);
        }

        [Fact]
        public async Task Register_and_reset_refuse_mismatched_passwords()
        {
            var register = new RegisterViewModel { Name = "Ana", Email = "a@b.c", Password = "123456", ConfirmPassword = "654321" };
            await register.RegisterAsync();
            Assert.Equal("As senhas não conferem.", register.ErrorMessage);
            // The passwords still differ here, yet the missing-field message is expected, so the
            // empty-field check wins over the mismatch check.
            register.Name = "";
            await register.RegisterAsync();
            Assert.Equal("Preencha nome, e-mail e senha.", register.ErrorMessage);

            var reset = new ForgotPasswordViewModel { Email = "a@b.c", Code = "1234", NewPassword = "abc", ConfirmPassword = "abd" };
            await reset.ResetAsync();
            Assert.Equal("As senhas não conferem.", reset.ErrorMessage);
            reset.Email = "";
            await reset.SendCodeAsync();
            Assert.Equal("Informe o e-mail.", reset.ErrorMessage);
        }
    }
}
