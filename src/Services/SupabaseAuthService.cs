/*
 * Signs users in and refreshes sessions against a Supabase auth endpoint over one shared
 * HttpClient with a 20-second timeout; the base URL comes from BRIRITO_AUTH_URL when that variable
 * is set. LoginWithEmail and RefreshSession both post to the token endpoint through
 * CreateTokenRequest, differing only in grant type and payload. Both turn a successful body into
 * an AuthSession through ParseSuccessfulSession. They never throw: error statuses, network errors,
 * timeouts and other exceptions become AuthOperationResult values with a status and message.
 * ValidateToken reads the current user with a bearer token, and Logout only clears stored tokens
 * through TokenStorageService.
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
    public static class SupabaseAuthService
    {
        // Shared connection pooling instance
        private static readonly HttpClient Client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Maps the token endpoint's JSON; fields not listed here are ignored.
        /// </summary>
        private sealed class AuthResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }

            [JsonProperty("refresh_token")]
            public string RefreshToken { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }

            [JsonProperty("user")]
            public UserInfo User { get; set; }
        }

        private sealed class UserInfo
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("email")]
            public string Email { get; set; }
        }

        public static async Task<AuthOperationResult> LoginWithEmail(string email, string password)
        {
            try
            {
                Log.Write("Supabase: Attempting login for " + email);
                // The anonymous object serialises to a JSON object with email and password
                // properties.
                var request = CreateTokenRequest("password", new { email, password });
                var response = await Client.SendAsync(request);
                string responseBody = await response.Content.ReadAsStringAsync();
                Log.Write($"Supabase login status: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    return ParseSuccessfulSession(responseBody);
                }

                // Any non-success status is reported as InvalidCredentials, whatever the code; the
                // message comes from the body when it carries one.
                return Failure(AuthOperationStatus.InvalidCredentials, ReadSafeError(responseBody, "The email or password is incorrect."));
            }
            catch (HttpRequestException ex)
            {
                Log.Error("Supabase login network error", ex);
                return Failure(AuthOperationStatus.NetworkUnavailable, "Bririto could not connect to the sign-in service.");
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its 20-second timeout as TaskCanceledException, hence the
                // timeout message.
                Log.Error("Supabase login timeout", ex);
                return Failure(AuthOperationStatus.NetworkUnavailable, "The sign-in service did not respond in time.");
            }
            catch (Exception ex)
            {
                Log.Error("Supabase login failed", ex);
                return Failure(AuthOperationStatus.Error, ex.Message);
            }
        }

        public static async Task<AuthOperationResult> RefreshSession(string refreshToken)
        {
            // A blank token returns SessionExpired without a network call.
            if (string.IsNullOrWhiteSpace(refreshToken))
                return Failure(AuthOperationStatus.SessionExpired, "No refresh token is available.");

            try
            {
                var request = CreateTokenRequest("refresh_token", new { refresh_token = refreshToken });
                var response = await Client.SendAsync(request);
                string responseBody = await response.Content.ReadAsStringAsync();
                Log.Write($"Supabase refresh status: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    return ParseSuccessfulSession(responseBody);
                }

                // A 400 or 401 response maps to SessionExpired; every other failing code maps to
                // Error.
                var status = response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized
                    ? AuthOperationStatus.SessionExpired
                    : AuthOperationStatus.Error;
                return Failure(status, ReadSafeError(responseBody, "The saved session could not be refreshed."));
            }
            catch (HttpRequestException ex)
            {
                Log.Error("Supabase refresh network error", ex);
                return Failure(AuthOperationStatus.NetworkUnavailable, "Bririto could not connect to the sign-in service.");
            }
            catch (TaskCanceledException ex)
            {
                Log.Error("Supabase refresh timeout", ex);
                return Failure(AuthOperationStatus.NetworkUnavailable, "The sign-in service did not respond in time.");
            }
            catch (Exception ex)
            {
                Log.Error("Supabase refresh failed", ex);
                return Failure(AuthOperationStatus.Error, ex.Message);
            }
        }

        /// <summary>
        /// Returns (true, email) when the user endpoint accepts the token and the body parses; any
        /// non-success status or exception yields (false, null).
        /// </summary>
        public static async Task<(bool isValid, string email)> ValidateToken(string token)
        {
            try
            {
                var getRequest = new HttpRequestMessage(HttpMethod.Get, (Environment.GetEnvironmentVariable("BRIRITO_AUTH_URL") ?? "https://auth-project.example") + "/auth/v1/user");
                getRequest.Headers.Add("Authorization", "Bearer " + token);
                getRequest.Headers.Add("apikey", "YOUR_SUPABASE_ANON_KEY");
                
                var getResponse = await Client.SendAsync(getRequest);
                if (!getResponse.IsSuccessStatusCode) return (false, null);

                string responseBody = await getResponse.Content.ReadAsStringAsync();
                var user = JsonConvert.DeserializeObject<UserInfo>(responseBody);
                // A body of JSON null deserialises to null and counts as invalid.
                return (user != null, user?.Email);
            }
            catch (Exception ex)
            {
                Log.Error("Token validation error", ex);
                return (false, null);
            }
        }

        public static void Logout()
        {
            TokenStorageService.ClearAll();
        }

        /// <summary>
        /// The grant type goes into the query string, for example grant_type=refresh_token, and the
        /// payload is sent as UTF-8 JSON.
        /// </summary>
        private static HttpRequestMessage CreateTokenRequest(string grantType, object payload)
        {
            return new HttpRequestMessage(HttpMethod.Post, (Environment.GetEnvironmentVariable("BRIRITO_AUTH_URL") ?? "https://auth-project.example") + "/auth/v1/token?grant_type=" + grantType)
            {
                Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json"),
                Headers = { { "apikey", "YOUR_SUPABASE_ANON_KEY" } }
            };
        }

        private static AuthOperationResult ParseSuccessfulSession(string body)
        {
            var auth = JsonConvert.DeserializeObject<AuthResponse>(body);
            // A successful body missing the user or either token is reported as Error, so a
            // success result always holds both tokens.
            if (auth?.User == null || string.IsNullOrWhiteSpace(auth.AccessToken) || string.IsNullOrWhiteSpace(auth.RefreshToken))
            {
                return Failure(AuthOperationStatus.Error, "Supabase returned an incomplete session.");
            }

            Log.Write("Supabase authentication succeeded for " + auth.User.Email);
            // Expiry is computed locally from expires_in with a 60-second floor: expires_in 3600
            // gives now plus 3600 seconds, while 0 or a negative value gives now plus 60 seconds.
            return new AuthOperationResult
            {
                Status = AuthOperationStatus.Success,
                Session = new AuthSession
                {
                    AccessToken = auth.AccessToken,
                    RefreshToken = auth.RefreshToken,
                    UserId = auth.User.Id,
                    Email = auth.User.Email,
                    AccessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, auth.ExpiresIn))
                }
            };
        }

        private static AuthOperationResult Failure(AuthOperationStatus status, string error)
        {
            return new AuthOperationResult { Status = status, Error = error };
        }

        /// <summary>
        /// Tries msg, then message, then error_description, and returns the first non-null value. A
        /// body that is not a JSON object, or that has none of these keys, yields the fallback.
        /// </summary>
        private static string ReadSafeError(string body, string fallback)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
                if (payload != null)
                {
                    foreach (string key in new[] { "msg", "message", "error_description" })
                    {
                        object value;
                        if (payload.TryGetValue(key, out value) && value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch { }

            return fallback;
        }
    }
}
