/*
 * Client of the BrasaVo sign-in and licence server (JSON over HTTP). The server's address is the
 * setting BRASAVO_AUTH_URL; its default points at this machine. A refusal from the server
 * arrives as an AuthException carrying the server's message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenbeLio.Auth
{
    /// <summary>
    /// Carries the server's "error" text, or a generic message with the HTTP status when the reply
    /// has none.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message) : base(message) { }
    }

    public class InvoiceResponse
    {
        public bool HasPending { get; set; }
        public string Url { get; set; }
    }

    public class UrlResponse
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Fields of a sign-up. RegisterAsync sends them with the password and reads the reply back
    /// into this shape.
    /// </summary>
    public class RegistrationRequest
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Document { get; set; }
        public string Phone { get; set; }
    }

    public static class AuthClient
    {
        /// <summary>
        /// Read on every request, so a change to the variable applies to the next call. SendAsync
        /// drops a trailing slash before appending the path.
        /// </summary>
        public static string BaseUrl =>
            Environment.GetEnvironmentVariable("BRASAVO_AUTH_URL") ?? "http://127.0.0.1:5080";

        /// <summary>
        /// One client serves all calls. A reply slower than 15 seconds ends the call with a
        /// cancellation exception rather than an AuthException.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Web defaults write camelCase names and match properties without case, so the anonymous
        /// body members Name and newPassword go out as "name" and "newPassword".
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        public static Task<AuthSession> LoginAsync(string email, string password) =>
            SendAsync<AuthSession>(HttpMethod.Post, "/auth/login", null, new { email, password });

        public static Task<RegistrationRequest> RegisterAsync(RegistrationRequest request, string password) =>
            SendAsync<RegistrationRequest>(HttpMethod.Post, "/auth/register", null,
                new { request.Name, request.Email, request.Document, request.Phone, password });

        public static Task<AuthSession> ConfirmRegistrationAsync(string email, string code) =>
            SendAsync<AuthSession>(HttpMethod.Post, "/auth/register/confirm", null, new { email, code });

        public static Task<UrlResponse> RequestPasswordResetAsync(string email) =>
            SendAsync<UrlResponse>(HttpMethod.Post, "/auth/password/forgot", null, new { email });

        public static Task<UrlResponse> ResetPasswordAsync(string email, string code, string newPassword) =>
            SendAsync<UrlResponse>(HttpMethod.Post, "/auth/password/reset", null, new { email, code, newPassword });

        /// <summary>The account's subscription, in the session's shape (without the token).</summary>
        public static Task<AuthSession> MeAsync(string token) =>
            SendAsync<AuthSession>(HttpMethod.Get, "/me", token, null);

        public static Task<InvoiceResponse> PendingInvoiceAsync(string token) =>
            SendAsync<InvoiceResponse>(HttpMethod.Get, "/billing/pending-invoice", token, null);

        public static Task<UrlResponse> CheckoutUrlAsync(string token, string plan) =>
            SendAsync<UrlResponse>(HttpMethod.Post, "/billing/checkout", token, new { plan });

        public static Task<UrlResponse> CancelSubscriptionAsync(string token) =>
            SendAsync<UrlResponse>(HttpMethod.Post, "/billing/cancel", token, null);

        private static async Task<T> SendAsync<T>(HttpMethod method, string path, string token, object body)
        {
            using (var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path))
            {
                if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // GET calls and the cancel call pass no body and send no content.
                if (body != null) request.Content = JsonContent.Create(body, options: Json);
                // ConfigureAwait(false) keeps the continuations off the caller's context. AuthGate
                // blocks on these tasks with GetResult, which could otherwise wait on the very
                // thread it holds.
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = null;
                        // Any reply that isn't JSON with a string "error" property leaves error
                        // null; for example, a 500 with an HTML page becomes "Servidor recusou a
                        // solicitação (500)."
                        try { error = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString(); } catch { }
                        throw new AuthException(error ?? "Servidor recusou a solicitação (" + (int)response.StatusCode + ").");
                    }
                    // A body of "null" gives null, which AuthGate.Refresh counts as a refused
                    // session.
                    return JsonSerializer.Deserialize<T>(text, Json);
                }
            }
        }
    }
}
