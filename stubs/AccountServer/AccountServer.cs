// Stand-in for the two services the add-in calls over HTTP, on loopback:
// - the Supabase sign-in service (auth/v1) called by src/Services/SupabaseAuthService.cs:
//   POST auth/v1/token?grant_type=password, POST auth/v1/token?grant_type=refresh_token, GET auth/v1/user;
// - the Bririto licensing Edge Functions (functions/v1) called by src/Services/EntitlementService.cs:
//   POST functions/v1/resolve-entitlement, POST functions/v1/redeem-license.
// Sign-in checks the accounts the server was started with and issues random tokens; a refresh token is
// accepted once and rotated. The licence endpoints refuse every request: no account has a trial or licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bririto.Stubs
{
    public sealed class AccountServer : IDisposable
    {
        private const int AccessTokenLifetimeSeconds = 3600;

        private readonly object _sync = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (Account Account, DateTime ExpiresAtUtc)> _accessTokens = new Dictionary<string, (Account, DateTime)>();
        private readonly Dictionary<string, Account> _refreshTokens = new Dictionary<string, Account>();
        private readonly HashSet<string> _usedRefreshTokens = new HashSet<string>();

        private sealed class Account
        {
            public string Id;
            public string Email;
            public string Password;
        }

        /// <param name="accounts">email → password of the accounts that can sign in.</param>
        public AccountServer(int port, IEnumerable<KeyValuePair<string, string>> accounts)
        {
            BaseAddress = "http://127.0.0.1:" + port;
            foreach (var pair in accounts)
                _accounts[pair.Key] = new Account { Id = Guid.NewGuid().ToString("D"), Email = pair.Key, Password = pair.Value };
            _listener.Prefixes.Add(BaseAddress + "/");
        }

        /// <summary>The address without a trailing slash, as the add-in's settings take it.</summary>
        public string BaseAddress { get; }

        /// <summary>Starts listening; throws HttpListenerException when the port is taken.</summary>
        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (!_listener.IsListening) { return; }

                int status;
                object body;
                try { status = Handle(context.Request, out body); }
                catch (JsonReaderException ex) { status = 400; body = new { msg = "Could not parse request body as JSON: " + ex.Message }; }
                catch (Exception ex) { status = 500; body = new { msg = ex.Message }; }

                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception) { context.Response.Abort(); }
            }
        }

        /// <summary>
        /// Requests are routed by path and method alone. Supabase's gateway refuses auth/v1
        /// requests that carry no apikey header, but this stub reads no header except
        /// Authorization, so any key, or none, gets through.
        /// </summary>
        private int Handle(HttpListenerRequest request, out object body)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            bool post = request.HttpMethod == "POST";
            bool get = request.HttpMethod == "GET";

            if (post && path == "/auth/v1/token")
            {
                JObject payload = ReadJson(request);
                switch (request.QueryString["grant_type"])
                {
                    case "password": return SignIn((string)payload["email"], (string)payload["password"], out body);
                    case "refresh_token": return Refresh((string)payload["refresh_token"], out body);
                }
                body = new { error_code = "unsupported_grant_type", msg = "Unsupported grant type." };
                return 400;
            }
            if (get && path == "/auth/v1/user")
                return GetUser(request.Headers["Authorization"], out body);
            if (post && path == "/functions/v1/resolve-entitlement")
            {
                // Every account here is registered without a trial or a licence.
                body = new { access = "denied", reason = "registered", status = "registered" };
                return 200;
            }
            if (post && path == "/functions/v1/redeem-license")
            {
                // No licence key is known here, so none can be redeemed.
                body = new { error = "invalid_license_key" };
                return 400;
            }

            body = new { msg = "Not found: " + request.HttpMethod + " " + path };
            return 404;
        }

        private int SignIn(string email, string password, out object body)
        {
            lock (_sync)
            {
                if (email != null && _accounts.TryGetValue(email, out Account account) && account.Password == password)
                {
                    body = IssueSession(account);
                    return 200;
                }
            }
            body = new { error_code = "invalid_credentials", msg = "Invalid login credentials" };
            return 400;
        }

        private int Refresh(string refreshToken, out object body)
        {
            lock (_sync)
            {
                if (refreshToken != null && _refreshTokens.TryGetValue(refreshToken, out Account account))
                {
                    _refreshTokens.Remove(refreshToken);
                    _usedRefreshTokens.Add(refreshToken);
                    body = IssueSession(account);
                    return 200;
                }
                bool used = refreshToken != null && _usedRefreshTokens.Contains(refreshToken);
                body = new
                {
                    error_code = used ? "refresh_token_already_used" : "refresh_token_not_found",
                    msg = used ? "Invalid Refresh Token: Already Used" : "Invalid Refresh Token: Refresh Token Not Found"
                };
                return 400;
            }
        }

        private int GetUser(string authorization, out object body)
        {
            const string prefix = "Bearer ";
            string token = authorization != null && authorization.StartsWith(prefix, StringComparison.Ordinal)
                ? authorization.Substring(prefix.Length)
                : null;
            lock (_sync)
            {
                if (token != null && _accessTokens.TryGetValue(token, out var issued) && DateTime.UtcNow < issued.ExpiresAtUtc)
                {
                    body = UserBody(issued.Account);
                    return 200;
                }
            }
            body = new { error_code = "bad_jwt", msg = "invalid JWT: the access token is unknown or has expired" };
            return 401;
        }

        // Called under _sync.
        private object IssueSession(Account account)
        {
            string accessToken = NewToken();
            string refreshToken = NewToken();
            _accessTokens[accessToken] = (account, DateTime.UtcNow.AddSeconds(AccessTokenLifetimeSeconds));
            _refreshTokens[refreshToken] = account;
            return new
            {
                access_token = accessToken,
                token_type = "bearer",
                expires_in = AccessTokenLifetimeSeconds,
                refresh_token = refreshToken,
                user = UserBody(account)
            };
        }

        private static object UserBody(Account account)
        {
            return new { id = account.Id, email = account.Email };
        }

        /// <summary>
        /// Tokens are 64 random lowercase hex characters that mean something only as keys of the
        /// token tables here. Supabase's access token is a signed JWT, so code that decodes its
        /// claims finds nothing to decode with this stub.
        /// </summary>
        private static string NewToken()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        private static JObject ReadJson(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
        }
    }
}
