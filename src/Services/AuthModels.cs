/*
 * Carries a signed-in session's tokens, identity and optional UTC expiry, and wraps an auth call's
 * status, session and error message.
 */
namespace Bririto.Addin.Services
{
    public sealed class AuthSession
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public System.DateTime? AccessTokenExpiresAtUtc { get; set; }
    }

    public sealed class AuthOperationResult
    {
        public AuthOperationStatus Status { get; set; }
        public AuthSession Session { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Success also requires a non-null Session.
        /// </summary>
        public bool Success => this.Status == AuthOperationStatus.Success && this.Session != null;
    }
}
