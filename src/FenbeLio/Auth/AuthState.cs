/*
 * The signed-in session shared by the gate and the windows, and its copy on disk
 * (%APPDATA%/BrasaVo/session.json) that keeps the user signed in between Revit sessions.
 */
using System;
using System.IO;
using System.Text.Json;

namespace FenbeLio.Auth
{
    public class AuthSession
    {
        public string AccessToken { get; set; }
        public string Email { get; set; }
        public string SubscriptionStatus { get; set; }
        public DateTime? TrialEndsAt { get; set; }
        public DateTime? ValidUntil { get; set; }
        public bool SubscriptionCancelled { get; set; }
        public string SubscribeUrl { get; set; }
    }

    public static class AuthState
    {
        public static AuthSession Current { get; set; }

        /// <summary>When the server last confirmed Current; DateTime.MinValue records no check.</summary>
        public static DateTime LastCheckedAt { get; set; } = DateTime.MinValue;
    }

    public static class SessionStore
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVo", "session.json");

        public static AuthSession Load()
        {
            try
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(FilePath)) : null;
            }
            catch { return null; }
        }

        public static void Save(AuthSession session)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(session));
        }

        public static void Clear()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
