/*
 * Holds the licensing server's JSON reply and interprets its access and reason strings. Serialized
 * properties map directly to JSON fields. The JsonIgnore properties derive flags from the reason
 * text by case-insensitive comparison. Two methods judge the decision against a supplied UTC time.
 */
using System;
using Newtonsoft.Json;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Server-authoritative access decision for this Windows user.
    /// </summary>
    internal sealed class Entitlement
    {
        [JsonProperty("access")]
        public string Access { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("plan")]
        public string Plan { get; set; }

        [JsonProperty("trialEndsAt")]
        public DateTime? TrialEndsAtUtc { get; set; }

        [JsonProperty("licenseEndsAt")]
        public DateTime? LicenseEndsAtUtc { get; set; }

        [JsonProperty("billingInterval")]
        public string BillingInterval { get; set; }

        [JsonProperty("cancelAtPeriodEnd")]
        public bool CancelAtPeriodEnd { get; set; }

        [JsonProperty("delayedFirstCharge")]
        public bool DelayedFirstCharge { get; set; }

        [JsonProperty("activeDeviceId")]
        public string ActiveDeviceId { get; set; }

        [JsonProperty("deviceBoundAt")]
        public DateTime? DeviceBoundAtUtc { get; set; }

        /// <summary>
        /// Access counts as granted for either the word allowed or the text true, in any letter
        /// case. Anything else, including null, denies access.
        /// </summary>
        [JsonIgnore]
        public bool IsAllowed =>
            string.Equals(Access, "allowed", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Access, "true", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsTrial => string.Equals(Reason, "trial_active", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore] public bool IsLicensed => string.Equals(Reason, "licensed_active", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A trial whose first charge is delayed.
        /// </summary>
        [JsonIgnore] public bool IsDelayedBilling => IsTrial && DelayedFirstCharge;

        [JsonIgnore]
        public bool PresentsAsPaying => IsLicensed || IsDelayedBilling;

        /// <summary>
        /// A trial needs a known end date still in the future. A licence with no end date stays
        /// valid. A past-due payment stays valid regardless of dates. Any other reason is outside.
        /// </summary>
        public bool IsWithinAuthoritativeEnd(DateTime utcNow)
        {
            // The stored date is converted to UTC before it is compared with utcNow, which the
            // caller must supply in UTC.
            if (IsTrial)
                return TrialEndsAtUtc.HasValue && utcNow < TrialEndsAtUtc.Value.ToUniversalTime();
            if (IsLicensed)
                return !LicenseEndsAtUtc.HasValue || utcNow < LicenseEndsAtUtc.Value.ToUniversalTime();
            if (IsPaymentPastDue)
                return true;
            return false;
        }

        public int GetTrialDaysRemaining(DateTime utcNow)
        {
            if (!IsTrial || !TrialEndsAtUtc.HasValue) return 0;
            // Partial days round up: 1.2 days left gives 2. An end passed by half a day gives 0
            // through the ceiling of -0.5, and longer overdue periods give negative counts.
            return (int)Math.Ceiling((TrialEndsAtUtc.Value.ToUniversalTime() - utcNow).TotalDays);
        }

        /// <summary>
        /// True when Reason equals any of the given values, ignoring case. A null Reason matches
        /// none.
        /// </summary>
        private bool ReasonIs(params string[] values)
        {
            foreach (string value in values)
                if (string.Equals(Reason, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        [JsonIgnore]
        public bool IsPaymentPastDue => ReasonIs("payment_past_due");

        [JsonIgnore]
        public bool IsExpired => ReasonIs("trial_expired", "license_expired", "expired");

        [JsonIgnore]
        public bool IsCancelled => ReasonIs("license_cancelled", "cancelled");

        [JsonIgnore]
        public bool IsRevoked => ReasonIs("license_revoked", "revoked");

        [JsonIgnore]
        public bool IsRegistered => ReasonIs("registered");

        [JsonIgnore]
        public bool IsActiveOnAnotherDevice => ReasonIs("active_on_another_device");
    }
}
