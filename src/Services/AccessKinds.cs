namespace Bririto.Addin.Services
{
    public enum AuthOperationStatus
    {
        Success,
        InvalidCredentials,
        NetworkUnavailable,
        Error,
        SessionExpired
    }

    public enum EntitlementRequestStatus
    {
        Success,
        Unauthorized,
        Error,
        NetworkUnavailable
    }

    // Only TrialActive and LicensedActive, with an allowed entitlement, let Bririto be used.
    public enum BriritoAccessState
    {
        CheckingEntitlement,
        LoginRequired,
        LoginCancelled,
        ActivationRequired,
        NetworkUnavailable,
        TrialActive,
        LicensedActive
    }
}
