/*
 * Keeps an authentication session and a cached entitlement in one per-user registry key. Tokens
 * and the entitlement JSON are encrypted with Windows DPAPI under the current user's scope, while
 * the user id, email and timestamps are stored as plain strings. Save methods create the key when
 * it is missing. Readers open it read-only and return null or false when the key or a value is
 * absent. Registry and decryption failures are logged through Log.Error rather than thrown; only
 * SaveSession's argument check reaches the caller.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Bririto.Addin.Services
{
    public static class TokenStorageService
    {
        /// <summary>
        /// Every value lives under this subkey, so ClearAll removes the session and the entitlement
        /// cache together.
        /// </summary>
        private const string RegistryPath = @"Software\Bririto\License";
        private const string AccessTokenName = "AuthToken";
        private const string RefreshTokenName = "RefreshToken";
        private const string UserIdName = "UserId";
        private const string UserEmailName = "UserEmail";
        private const string AccessExpiryName = "AccessTokenExpiresAt";
        private const string EntitlementName = "Entitlement";
        private const string EntitlementCheckedAtName = "EntitlementCheckedAt";

        public static void SaveSession(AuthSession session)
        {
            // This check sits outside the try, so the ArgumentException reaches the caller, while
            // registry failures below are only logged.
            if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                throw new ArgumentException("A valid session is required.", nameof(session));
            }

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    // If CreateSubKey returns null, nothing is written and no error is reported.
                    if (key == null) return;

                    WriteProtected(key, AccessTokenName, session.AccessToken);
                    // A null refresh token is stored as an encrypted empty string, so GetSession
                    // reads it back as "" rather than null.
                    WriteProtected(key, RefreshTokenName, session.RefreshToken ?? string.Empty);
                    key.SetValue(UserIdName, session.UserId ?? string.Empty);
                    key.SetValue(UserEmailName, session.Email ?? string.Empty);
                    // When the session has no expiry, any expiry value already in the key is left
                    // as it is.
                    if (session.AccessTokenExpiresAtUtc.HasValue)
                    {
                        // The round-trip "O" format in UTC lets ParseUtc, with RoundtripKind,
                        // recover the same instant.
                        key.SetValue(AccessExpiryName, session.AccessTokenExpiresAtUtc.Value.ToUniversalTime().ToString("O"));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to save session", ex);
            }
        }

        public static AuthSession GetSession()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null) return null;

                    var accessToken = ReadProtected(key, AccessTokenName);
                    // A stored session without an access token is treated as no session, which
                    // matches what SaveSession requires.
                    if (string.IsNullOrWhiteSpace(accessToken)) return null;

                    return new AuthSession
                    {
                        AccessToken = accessToken,
                        RefreshToken = ReadProtected(key, RefreshTokenName),
                        UserId = key.GetValue(UserIdName)?.ToString(),
                        Email = key.GetValue(UserEmailName)?.ToString(),
                        AccessTokenExpiresAtUtc = ParseUtc(key.GetValue(AccessExpiryName)?.ToString())
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to retrieve session", ex);
                return null;
            }
        }

        /// <summary>
        /// Each call reads and decrypts the whole session from the registry again; nothing is
        /// cached in memory.
        /// </summary>
        public static string GetToken()
        {
            return GetSession()?.AccessToken;
        }

        public static string GetUserEmail()
        {
            return GetSession()?.Email;
        }

        /// <summary>
        /// The check time is stamped with the current UTC time, and TryGetRecentEntitlement
        /// measures the cache's age from this stamp.
        /// </summary>
        internal static void SaveEntitlement(Entitlement entitlement)
        {
            if (entitlement == null) return;
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key == null) return;
                    WriteProtected(key, EntitlementName, JsonConvert.SerializeObject(entitlement));
                    key.SetValue(EntitlementCheckedAtName, DateTime.UtcNow.ToString("O"));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to cache entitlement", ex);
            }
        }

        /// <summary>
        /// For example, with a maximumAge of 15 minutes, an entitlement checked 10 minutes ago goes
        /// on to be validated, while one checked 20 minutes ago returns false.
        /// </summary>
        internal static bool TryGetRecentEntitlement(TimeSpan maximumAge, out Entitlement entitlement)
        {
            entitlement = null;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null) return false;
                    var checkedAt = ParseUtc(key.GetValue(EntitlementCheckedAtName)?.ToString());
                    // A missing or unparsable timestamp counts as expired.
                    if (!checkedAt.HasValue || DateTime.UtcNow - checkedAt.Value > maximumAge) return false;
                    var serialized = ReadProtected(key, EntitlementName);
                    if (string.IsNullOrWhiteSpace(serialized)) return false;
                    entitlement = JsonConvert.DeserializeObject<Entitlement>(serialized);
                    // The out value stays set to the deserialized entitlement even when this
                    // returns false because it is not allowed or is past its end.
                    return entitlement != null
                        && entitlement.IsAllowed
                        && entitlement.IsWithinAuthoritativeEnd(DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to read cached entitlement", ex);
                return false;
            }
        }

        internal static void ClearEntitlement()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
                {
                    // The false argument makes absent values a no-op. A missing key leaves key
                    // null, so both deletes are skipped.
                    key?.DeleteValue(EntitlementName, false);
                    key?.DeleteValue(EntitlementCheckedAtName, false);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clear entitlement cache", ex);
            }
        }

        public static void ClearAll()
        {
            try
            {
                // The false argument ignores a missing key. DeleteSubKey throws if the key has
                // child subkeys, and that exception is logged here.
                Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clear tokens", ex);
            }
        }

        private static void WriteProtected(RegistryKey key, string name, string value)
        {
            // CurrentUser scope ties the ciphertext to the Windows account, so decrypting under
            // another account throws, and the callers catch that.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? string.Empty), null, DataProtectionScope.CurrentUser);
            key.SetValue(name, data, RegistryValueKind.Binary);
        }

        private static string ReadProtected(RegistryKey key, string name)
        {
            // A value of any other registry type fails the "as byte[]" cast and is treated as
            // missing.
            var encrypted = key.GetValue(name) as byte[];
            if (encrypted == null) return null;
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        private static DateTime? ParseUtc(string value)
        {
            // Null or empty input fails to parse and yields null. A stamp without zone information
            // comes back Unspecified, and ToUniversalTime treats it as local time.
            if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                return parsed.ToUniversalTime();
            }
            return null;
        }
    }
}
