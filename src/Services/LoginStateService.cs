/*
 * Keeps login state in static fields shared across the process: SetLoggedIn records the email,
 * SetLoggedOut clears everything, and feature access is set separately.
 */
namespace Bririto.Addin.Services
{
    public static class LoginStateService
    {
        private static bool _isLoggedIn;
        private static string _userEmail;
        private static bool _canUseFeatures;

        public static bool IsLoggedIn => _isLoggedIn;
        public static string UserEmail => _userEmail;
        public static bool CanUseFeatures => _canUseFeatures;

        public static void SetLoggedIn(string userEmail)
        {
            _isLoggedIn = true;
            _userEmail = userEmail;
            Log.Write($"LoginStateService: User logged in as {userEmail}");
        }

        public static void SetLoggedOut()
        {
            _isLoggedIn = false;
            _userEmail = null;
            _canUseFeatures = false;
            Log.Write("LoginStateService: User logged out");
        }

        /// <summary>
        /// Logging in does not touch this flag, so it stays as last set until SetFeatureAccess or
        /// SetLoggedOut changes it.
        /// </summary>
        public static void SetFeatureAccess(bool allowed)
        {
            _canUseFeatures = allowed;
        }
    }
}
