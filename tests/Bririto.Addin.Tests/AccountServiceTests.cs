/*
 * Exercises sign-in, session storage, refresh and the licence check end to end against an
 * AccountServer on a random local port. The server is seeded with one email and password pair.
 * Each test instance starts its own server in a field initializer. The constructor then points
 * both service URLs at it and clears the static token store and login state. Dispose restores the
 * earlier environment values, stops the server and clears that static state again. Because the
 * services share process-wide environment variables and static state, each test relies on this
 * setup and teardown around it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Bririto.Addin.Services;
using Bririto.Stubs;
using Xunit;

namespace Bririto.Addin.Tests
{
    /// <summary>
    /// Sign-in and licence check through the add-in's own services, pointed at the stand-in server
    /// (stubs/AccountServer) by BRIRITO_AUTH_URL and BRIRITO_LICENSE_URL.
    /// </summary>
    public sealed class AccountServiceTests : IDisposable
    {
        /// <summary>
        /// The only credentials StartServer seeds into the server; any other pair is refused, which
        /// RefusedSignInReportsInvalidCredentialsWithTheServersMessage relies on.
        /// </summary>
        private const string Email = "reviewer@example.com";
        private const string Password = "correct horse battery";

        /// <summary>
        /// Field initializers run before the constructor body, so the server is already listening
        /// when PointServicesAt reads its BaseAddress.
        /// </summary>
        private readonly AccountServer _server = StartServer();
        /// <summary>
        /// Captured before the constructor overwrites the variables, so Dispose can put back
        /// whatever the process had. A null value removes the variable again.
        /// </summary>
        private readonly string _previousAuthUrl = Environment.GetEnvironmentVariable("BRIRITO_AUTH_URL");
        private readonly string _previousLicenseUrl = Environment.GetEnvironmentVariable("BRIRITO_LICENSE_URL");

        public AccountServiceTests()
        {
            PointServicesAt(_server.BaseAddress);
            // The token store and login state are static, so a session saved by an earlier test
            // would otherwise still be visible here.
            TokenStorageService.ClearAll();
            LoginStateService.SetLoggedOut();
        }

        public void Dispose()
        {
            // The variables are restored before the server stops, so nothing later in the process
            // keeps pointing at a port that is about to close.
            Environment.SetEnvironmentVariable("BRIRITO_AUTH_URL", _previousAuthUrl);
            Environment.SetEnvironmentVariable("BRIRITO_LICENSE_URL", _previousLicenseUrl);
            _server.Dispose();
            TokenStorageService.ClearAll();
            LoginStateService.SetLoggedOut();
        }

        [Fact]
        public async Task SignInIsSavedThenRestoredAndRefreshedAtTheNextStart()
        {
            var login = await SupabaseAuthService.LoginWithEmail(Email, Password);

            Assert.True(login.Success, login.Error);
            Assert.Equal(Email, login.Session.Email);
            // An access token issued now must report an expiry between 59 and 61 minutes later,
            // which allows a minute of clock drift either way.
            Assert.InRange(login.Session.AccessTokenExpiresAtUtc.Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
            // Saving through TokenStorageService lets GetSession below read the session back as a
            // restart would, rather than reusing the in-memory object.
            TokenStorageService.SaveSession(login.Session);

            // The next start (Connect.InitializeLicenseAsync): the stored session is read back and refreshed.
            var restored = TokenStorageService.GetSession();
            // ValidateToken yields a tuple of validity and email; the restored access token must
            // still resolve to the signed-in email.
            Assert.Equal((true, Email), await SupabaseAuthService.ValidateToken(restored.AccessToken));

            // The refresh uses the refresh token read from storage. It must keep the same UserId
            // and yield an access token that validates to the same email.
            var refresh = await SupabaseAuthService.RefreshSession(restored.RefreshToken);
            Assert.True(refresh.Success, refresh.Error);
            Assert.Equal(login.Session.UserId, refresh.Session.UserId);
            Assert.Equal((true, Email), await SupabaseAuthService.ValidateToken(refresh.Session.AccessToken));
        }

        /// <summary>
        /// A wrong password maps to InvalidCredentials. The server's message is passed through
        /// unchanged, and no session is returned.
        /// </summary>
        [Theory]
        [InlineData(Email, "wrong password")]
        public async Task RefusedSignInReportsInvalidCredentialsWithTheServersMessage(string email, string password)
        {
            var login = await SupabaseAuthService.LoginWithEmail(email, password);

            Assert.Equal(AuthOperationStatus.InvalidCredentials, login.Status);
            Assert.Equal("Invalid login credentials", login.Error);
            Assert.Null(login.Session);
            Assert.False(login.Success);
        }

        /// <summary>
        /// Both rows must map to SessionExpired. A null token gets its own message, and a token the
        /// server never issued gets the server's message.
        /// </summary>
        [Theory]
        [InlineData(null, "No refresh token is available.")]
        [InlineData("never-issued", "Invalid Refresh Token: Refresh Token Not Found")]
        public async Task UnusableRefreshTokenMeansTheSessionExpired(string? refreshToken, string error)
        {
            var refresh = await SupabaseAuthService.RefreshSession(refreshToken);

            Assert.Equal(AuthOperationStatus.SessionExpired, refresh.Status);
            Assert.Equal(error, refresh.Error);
            // Refresh tokens, or an unknown string in the null row, must not pass as access
            // tokens: validation answers (false, null).
            Assert.Equal((false, (string)null), await SupabaseAuthService.ValidateToken(refreshToken ?? "never-issued"));
        }

        [Fact]
        public async Task WithNoServerListeningEveryCallReportsNetworkUnavailable()
        {
            // Signing in while the real server is up supplies real tokens for the calls made after
            // the services are pointed elsewhere.
            var login = await SupabaseAuthService.LoginWithEmail(Email, Password);
            // Starting and immediately disposing a second server yields an address that was
            // bindable a moment ago and now has no listener, so connections fail instead of
            // reaching the first server.
            var stopped = StartServer();
            stopped.Dispose();
            PointServicesAt(stopped.BaseAddress);

            var refresh = await SupabaseAuthService.RefreshSession(login.Session.RefreshToken);
            Assert.Equal(AuthOperationStatus.NetworkUnavailable, refresh.Status);
            Assert.Equal("Bririto could not connect to the sign-in service.", refresh.Error);
            // Login, refresh and entitlement resolution must all report NetworkUnavailable, and
            // each service uses its own connection message.
            Assert.Equal(AuthOperationStatus.NetworkUnavailable, (await SupabaseAuthService.LoginWithEmail(Email, Password)).Status);
            var resolve = await EntitlementService.ResolveAsync(login.Session.AccessToken, freshLogin: false);
            Assert.Equal(EntitlementRequestStatus.NetworkUnavailable, resolve.Status);
            Assert.Equal("Bririto could not connect to the licensing service.", resolve.Error);
        }

        /// <summary>
        /// The seeded account is registered but holds no licence, so the licensing call succeeds
        /// while refusing access.
        /// </summary>
        [Fact]
        public async Task LicensingServerRefusesAndTheCoordinatorGrantsNoAccess()
        {
            var session = (await SupabaseAuthService.LoginWithEmail(Email, Password)).Session;
            var coordinator = new BriritoAccessCoordinator();
            LoginStateService.SetLoggedIn(session.Email);

            // Connect.ResolveAndPresentEntitlementAsync: checking, resolve, then the branch the reason picks.
            coordinator.SetChecking();
            var result = await EntitlementService.ResolveAsync(session.AccessToken, freshLogin: true);

            Assert.Equal(EntitlementRequestStatus.Success, result.Status);
            var entitlement = result.Entitlement;
            Assert.False(entitlement.IsAllowed);
            Assert.True(entitlement.IsRegistered);
            // Every reason flag is false, which leaves "registered but not entitled" as the only
            // explanation, so the test follows the SetActivationRequired branch.
            Assert.False(entitlement.IsTrial || entitlement.PresentsAsPaying || entitlement.IsPaymentPastDue
                || entitlement.IsActiveOnAnotherDevice || entitlement.IsRevoked || entitlement.IsExpired || entitlement.IsCancelled);
            coordinator.SetActivationRequired(entitlement);
            Assert.Equal(BriritoAccessState.ActivationRequired, coordinator.State);
            Assert.Same(entitlement, coordinator.CurrentEntitlement);
            Assert.False(coordinator.CanUseBririto);
            // Even after SetLoggedIn, LoginStateService reports no feature access while the
            // coordinator refuses.
            Assert.False(LoginStateService.CanUseFeatures);

            // Neither the coordinator's own rule nor the cached copy of the refusal grants access.
            coordinator.Grant(entitlement);
            // Grant with a disallowed entitlement leaves the state at ActivationRequired, and
            // TryGrantOfflineCache must not turn the cached refusal into access.
            Assert.Equal(BriritoAccessState.ActivationRequired, coordinator.State);
            Assert.False(coordinator.TryGrantOfflineCache());
            Assert.False(coordinator.CanUseBririto);
        }

        /// <summary>
        /// The first key has 16 characters without dashes, and the server answers that it is
        /// invalid. The second has only 12 and gets the format message.
        /// </summary>
        [Theory]
        [InlineData("7K9M-Q2WX-8RHF-T6NP", "That licence key is invalid.")]
        [InlineData("7K9M-Q2WX-8RHF", "Enter a valid 16-character Bririto licence key.")]
        public async Task RedeemingAKeyIsRefused(string licenseKey, string error)
        {
            var session = (await SupabaseAuthService.LoginWithEmail(Email, Password)).Session;

            var result = await EntitlementService.RedeemLicenseAsync(session.AccessToken, licenseKey);

            Assert.Equal(EntitlementRequestStatus.Error, result.Status);
            Assert.Equal(error, result.Error);
            Assert.Null(result.Entitlement);
        }

        /// <summary>
        /// Both variables take the same address because one AccountServer answers both the sign-in
        /// and the licensing requests.
        /// </summary>
        private static void PointServicesAt(string address)
        {
            Environment.SetEnvironmentVariable("BRIRITO_AUTH_URL", address);
            Environment.SetEnvironmentVariable("BRIRITO_LICENSE_URL", address);
        }

        // HttpListener cannot bind port 0: try random high ports until one is free.
        private static AccountServer StartServer()
        {
            // Random.Next excludes its upper bound, so ports run from 20000 to 59999.
            var random = new Random();
            for (int attempt = 1; ; attempt++)
            {
                // Each attempt builds a fresh server with the single seeded credential pair, so a
                // retry starts from a clean listener.
                var server = new AccountServer(random.Next(20000, 60000), new[] { new KeyValuePair<string, string>(Email, Password) });
                try
                {
                    server.Start();
                    return server;
                }
                catch (HttpListenerException) when (attempt < 20)
                {
                    // The exception filter stops at the 20th attempt, so the 20th bind failure
                    // propagates and fails the test instead of looping forever. Failed attempts
                    // are disposed before the next try.
                    server.Dispose();
                }
            }
        }
    }
}
