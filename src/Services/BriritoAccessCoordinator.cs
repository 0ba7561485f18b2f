/*
 * Tracks whether the add-in's features may be used by keeping one access state and the entitlement
 * behind it, both guarded by _sync. Callers move it forward through the Set methods or Grant, and
 * every change goes through SetState. SetState pushes the resulting CanUseBririto value to
 * LoginStateService, writes a log line and raises StateChanged.
 */
using System;

namespace Bririto.Addin.Services
{
    internal sealed class BriritoAccessCoordinator
    {
        internal static readonly TimeSpan OfflineAllowance = TimeSpan.FromHours(24);

        private readonly object _sync = new object();
        private BriritoAccessState _state;
        private Entitlement _entitlement;

        internal event Action StateChanged;

        internal BriritoAccessState State { get { lock (_sync) return _state; } }
        internal Entitlement CurrentEntitlement { get { lock (_sync) return _entitlement; } }

        /// <summary>
        /// Access needs an active trial or licence state together with an entitlement that is
        /// allowed and still within its authoritative end at the moment of reading. Because of the
        /// time check, this can turn false later without any state change.
        /// </summary>
        internal bool CanUseBririto
        {
            get
            {
                lock (_sync)
                {
                    return (_state == BriritoAccessState.TrialActive || _state == BriritoAccessState.LicensedActive) &&
                           _entitlement != null &&
                           _entitlement.IsAllowed &&
                           _entitlement.IsWithinAuthoritativeEnd(DateTime.UtcNow);
                }
            }
        }

        internal bool IsUiVisible { get { return CanUseBririto; } }

        internal void SetChecking() { SetState(BriritoAccessState.CheckingEntitlement, null); }
        internal void SetLoginRequired() { SetState(BriritoAccessState.LoginRequired, null); }
        internal void SetLoginCancelled() { SetState(BriritoAccessState.LoginCancelled, null); }
        internal void SetActivationRequired(Entitlement entitlement = null) { SetState(BriritoAccessState.ActivationRequired, entitlement); }
        internal void SetNetworkUnavailable() { SetState(BriritoAccessState.NetworkUnavailable, null); }

        /// <summary>
        /// A null entitlement leads to ActivationRequired, and so does one that is not allowed,
        /// that is neither trial, licensed nor payment past due, or that has passed its end; in
        /// those cases the entitlement is kept with the state. For example, a trial with delayed
        /// billing becomes LicensedActive rather than TrialActive, and a past-due payment also
        /// becomes LicensedActive.
        /// </summary>
        internal void Grant(Entitlement entitlement)
        {
            if (entitlement == null || !entitlement.IsAllowed || (!entitlement.IsTrial && !entitlement.IsLicensed && !entitlement.IsPaymentPastDue) || !entitlement.IsWithinAuthoritativeEnd(DateTime.UtcNow))
            {
                SetActivationRequired(entitlement);
            }
            else
            {
                SetState((entitlement.IsTrial && !entitlement.IsDelayedBilling) ? BriritoAccessState.TrialActive : BriritoAccessState.LicensedActive, entitlement);
            }
        }

        /// <summary>
        /// Reuses the cached entitlement only when it is within the
        /// 24-hour offline allowance.
        /// </summary>
        internal bool TryGrantOfflineCache()
        {
            // Returns false when the cache has nothing younger than the allowance. Otherwise the
            // result reports whether Grant actually made access usable, so an expired or
            // disallowed cached entitlement still yields false.
            if (!TokenStorageService.TryGetRecentEntitlement(OfflineAllowance, out Entitlement entitlement)) return false;
            Grant(entitlement);
            Log.Write("Access granted from the bounded offline entitlement cache.");
            return CanUseBririto;
        }

        private void SetState(BriritoAccessState state, Entitlement entitlement)
        {
            Action changed;
            // The handler is copied inside the lock and invoked after it is released, so
            // subscribers run without holding _sync. CanUseBririto is read again after the lock is
            // left.
            lock (_sync) { _state = state; _entitlement = entitlement; changed = StateChanged; }
            LoginStateService.SetFeatureAccess(CanUseBririto);
            Log.Write("Bririto access state: " + state);
            changed?.Invoke();
        }
    }
}
