/*
 * The licence gate that every command passes first. It takes the shared or stored session and has
 * the server confirm it (at most every 15 minutes); a refused session is dropped. Without a session
 * it opens LoginWindow. Require also needs a running trial or an active subscription, and otherwise
 * shows SubscriptionBlockedWindow; RequireAuthOnly stops at the login.
 */
using System;
using Autodesk.Revit.UI;
using FenbeLio.UI;

namespace FenbeLio.Auth
{
    public static class AuthGate
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);

        public static bool Require(UIApplication app) => Check(app, true);

        public static bool RequireAuthOnly(UIApplication app) => Check(app, false);

        private static bool Check(UIApplication app, bool requireSubscription)
        {
            var session = AuthState.Current ?? SessionStore.Load();
            if (session != null && DateTime.UtcNow - AuthState.LastCheckedAt > CheckInterval && !Refresh(session))
            {
                SessionStore.Clear();
                session = null;
            }
            AuthState.Current = session;

            if (session == null)
            {
                if (!TryShow(() => new LoginWindow().ShowDialog() == true)) return false;
                session = AuthState.Current;
                if (session == null) return false;
            }
            if (!requireSubscription || HasLicence(session)) return true;

            TryShow(() => new SubscriptionBlockedWindow(session.SubscribeUrl).ShowDialog() == true);
            return false;
        }

        /// <summary>Asks the server for the session's subscription; false when it refuses.</summary>
        private static bool Refresh(AuthSession session)
        {
            try
            {
                var me = AuthClient.MeAsync(session.AccessToken).GetAwaiter().GetResult();
                if (me == null) return false;
                session.SubscriptionStatus = me.SubscriptionStatus;
                session.TrialEndsAt = me.TrialEndsAt;
                session.ValidUntil = me.ValidUntil;
                session.SubscriptionCancelled = me.SubscriptionCancelled;
                if (!string.IsNullOrEmpty(me.SubscribeUrl)) session.SubscribeUrl = me.SubscribeUrl;
                SessionStore.Save(session);
                AuthState.LastCheckedAt = DateTime.UtcNow;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasLicence(AuthSession session)
        {
            var now = DateTime.UtcNow;
            switch ((session.SubscriptionStatus ?? "").ToLowerInvariant())
            {
                case "trial": return session.TrialEndsAt.HasValue && session.TrialEndsAt.Value > now;
                case "active": return !session.ValidUntil.HasValue || session.ValidUntil.Value > now;
                default: return false;
            }
        }

        /// <summary>Shows a window; where no window can open, the gate says so and refuses.</summary>
        private static bool TryShow(Func<bool> show)
        {
            try
            {
                return show();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("BrasaVo", "Faça login para usar o BrasaVo. " + ex.Message);
                return false;
            }
        }
    }
}
