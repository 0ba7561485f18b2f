/*
 * Posts licensing requests as JSON to named server functions and turns each reply into a status,
 * an optional entitlement and a user-facing message. Resolving sends this device's identifier and
 * whether the login is fresh. Redeeming first normalises the licence key locally and sends it only
 * when it is well formed. Every request goes through SendAsync, which saves a successful
 * entitlement through token storage. It maps 401, other failures, network errors and timeouts to
 * distinct statuses instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Outcome of one licensing call. Entitlement is set only on success, and Error only on
    /// failure.
    /// </summary>
    internal sealed class EntitlementRequestResult
    {
        public EntitlementRequestStatus Status { get; set; }
        public Entitlement Entitlement { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Calls the Bririto licensing Edge Functions using the user's
    /// Supabase session token.
    /// </summary>
    internal static class EntitlementService
    {
        /// <summary>
        /// One client is shared by all calls. A request taking over 20 seconds is cancelled and
        /// reported as a timeout.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Resolves the entitlement for this device and session.
        /// </summary>
        internal static Task<EntitlementRequestResult> ResolveAsync(string accessToken, bool freshLogin)
        {
            // Getting the device id may touch the registry, and it happens before any network
            // work.
            var payload = new ResolveEntitlementRequest
            {
                DeviceId = DeviceIdentityService.GetOrCreate(),
                FreshLogin = freshLogin
            };

            return SendAsync(
                "resolve-entitlement",
                accessToken,
                payload);
        }

        internal static Task<EntitlementRequestResult> RedeemLicenseAsync(string accessToken, string licenseKey)
        {
            string canonical;
            string groupCode;
            // A key that fails local normalisation is rejected without contacting the server, and
            // only the canonical form is sent.
            if (!LicenseKeyFormat.TryNormalize(licenseKey, out canonical, out groupCode))
            {
                return Task.FromResult(Error("Enter a valid 16-character Bririto licence key."));
            }

            return SendAsync(
                "redeem-license",
                accessToken,
                new { licenseKey = canonical });
        }

        internal sealed class ResolveEntitlementRequest
        {
            [JsonProperty("device_id")]
            public string DeviceId { get; set; }

            [JsonProperty("fresh_login")]
            public bool FreshLogin { get; set; }
        }

        private static async Task<EntitlementRequestResult> SendAsync(
            string functionName,
            string accessToken,
            object payload)
        {
            try
            {
                // The base address comes from the BRIRITO_LICENSE_URL environment variable when it
                // is set, with the function name appended after the functions path.
                var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    (Environment.GetEnvironmentVariable("BRIRITO_LICENSE_URL") ?? "https://licensing.example") + "/functions/v1/" + functionName)
                {
                    Content = new StringContent(
                        JsonConvert.SerializeObject(payload),
                        Encoding.UTF8,
                        "application/json")
                };

                // The caller's session token authorises the call, and a 401 reply from the server
                // is reported below as Unauthorized.
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                request.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");

                var response = await Client.SendAsync(request);
                // The body is read for every status, since both the success path and the error
                // path parse it.
                var body = await response.Content.ReadAsStringAsync();
                Log.Write("Entitlement " + functionName + " status: " + response.StatusCode);

                if (response.IsSuccessStatusCode)
                {
                    // A success body that deserialises to null, such as the literal null, is
                    // treated as an error and is not stored.
                    var entitlement = JsonConvert.DeserializeObject<Entitlement>(body);
                    if (entitlement == null)
                        return Error("The licensing service returned an invalid response.");
                    // The entitlement is persisted before returning, so storage holds the latest
                    // server decision.
                    TokenStorageService.SaveEntitlement(entitlement);
                    return new EntitlementRequestResult
                    {
                        Status = EntitlementRequestStatus.Success,
                        Entitlement = entitlement
                    };
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new EntitlementRequestResult
                    {
                        Status = EntitlementRequestStatus.Unauthorized,
                        Error = "Your Bririto session has expired."
                    };
                }

                return new EntitlementRequestResult
                {
                    Status = EntitlementRequestStatus.Error,
                    Error = ReadSafeError(body, "The licensing service rejected the request.")
                };
            }
            catch (HttpRequestException exception)
            {
                // Connection failures and timeouts share the NetworkUnavailable status but carry
                // different messages.
                Log.Error("Entitlement " + functionName + " network error", exception);
                return new EntitlementRequestResult
                {
                    Status = EntitlementRequestStatus.NetworkUnavailable,
                    Error = "Bririto could not connect to the licensing service."
                };
            }
            catch (TaskCanceledException exception)
            {
                Log.Error("Entitlement " + functionName + " timeout", exception);
                return new EntitlementRequestResult
                {
                    Status = EntitlementRequestStatus.NetworkUnavailable,
                    Error = "The licensing service did not respond in time."
                };
            }
            catch (Exception exception)
            {
                Log.Error("Entitlement " + functionName + " failed", exception);
                // Any other exception, including a parse failure of a success body, returns the
                // exception's own message.
                return Error(exception.Message);
            }
        }

        private static EntitlementRequestResult Error(string message)
        {
            return new EntitlementRequestResult
            {
                Status = EntitlementRequestStatus.Error,
                Error = message
            };
        }

        private static string ReadSafeError(string body, string fallback)
        {
            try
            {
                // The error body is read as a flat JSON object. The first of message, error or msg
                // that is present and non-null supplies the text.
                var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
                if (json != null)
                {
                    foreach (string key in new[] { "message", "error", "msg" })
                    {
                        object value;
                        if (json.TryGetValue(key, out value) && value != null)
                            return FriendlyError(value.ToString());
                    }
                }
            }
            catch
            {
                // Never surface raw server payloads to end users.
            }

            return fallback;
        }

        /// <summary>
        /// Known server error codes become readable sentences. Any other text, such as a plain
        /// message, passes through unchanged.
        /// </summary>
        private static string FriendlyError(string code)
        {
            switch (code)
            {
                case "invalid_license_key":
                    return "That licence key is invalid.";
                case "license_key_already_redeemed":
                    return "That licence key has already been used by another account.";
                case "license_key_expired":
                    return "That licence key has expired.";
                case "redemption_failed":
                    return "Bririto could not redeem the licence key. Please try again.";
                case "entitlement_unavailable":
                    return "The Bririto licensing service is temporarily unavailable.";
                default:
                    return code;
            }
        }
    }
}
