/*
 * Keeps one device identifier per Windows user in the current-user registry hive and caches it for
 * the process. GetOrCreate reuses a stored value only if it parses as a GUID. Otherwise it
 * generates a new one and tries to write it back. The lock makes concurrent callers receive the
 * same value. ResetCacheForTests clears only the in-memory copy, so the next call reads the
 * registry again.
 */
using System;
using Microsoft.Win32;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Creates and reads the persistent device identifier stored for the
    /// current Windows user and used for licensing.
    /// </summary>
    internal static class DeviceIdentityService
    {
        private static readonly object Sync = new object();
        private const string RegistryPath = @"Software\Bririto\Device";
        private const string DeviceIdName = "DeviceId";
        private static string _cached;

        /// <summary>
        /// Returns the existing device id, or creates and persists one.
        /// A registry failure still returns a stable in-memory value for this
        /// process.
        /// </summary>
        internal static string GetOrCreate()
        {
            lock (Sync)
            {
                // Once a value is cached, the registry is not read again, even if the stored value
                // later changes.
                if (!string.IsNullOrWhiteSpace(_cached))
                    return _cached;

                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    {
                        string existing = key?.GetValue(DeviceIdName) as string;
                        // A missing key, a missing value, a non-string value or unparsable text
                        // all fall through to creating a fresh identifier.
                        if (IsWellFormed(existing))
                        {
                            _cached = existing;
                            return _cached;
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.Error("Failed to read device id", exception);
                }

                string created = Guid.NewGuid().ToString("D");
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                    {
                        key?.SetValue(DeviceIdName, created);
                    }
                    Log.Write("Created a new Bririto device identifier.");
                }
                catch (Exception exception)
                {
                    Log.Error("Failed to persist device id", exception);
                }

                // The new value is cached even when writing failed, so this process keeps one id
                // while a later process would generate another.
                _cached = created;
                return _cached;
            }
        }

        private static bool IsWellFormed(string value)
        {
            Guid parsed;
            return !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value, out parsed);
        }

        internal static void ResetCacheForTests()
        {
            lock (Sync)
            {
                _cached = null;
            }
        }
    }
}
