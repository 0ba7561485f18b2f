/*
 * Orders the steps of replacing an existing shape with a newly built candidate without depending
 * on Office types. Prepare builds and readies the candidate and disposes of it on any failure.
 * Commit then renames both shapes and deletes the original through an adapter, undoing the renames
 * when the original survives an error but keeping the candidate when the original is already gone.
 * The two z-order helpers compute positions and step directions for moving the candidate.
 */
using System;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Office-independent commit ordering for replacing a Bririto shape.
    /// The caller supplies transaction-specific steps.
    /// </summary>
    public static class ReplacementTransaction
    {
        /// <summary>
        /// Creates, validates and prepares in that order. If a step after creation throws, the
        /// candidate is cleaned up, errors from cleanup are swallowed and the first exception is
        /// rethrown; if creation itself throws, nothing is cleaned up.
        /// </summary>
        public static T Prepare<T>(
            Func<T> createCandidate,
            Action<T> validateCandidate,
            Action<T> prepareCandidate,
            Action<T> cleanupCandidate)
            where T : class
        {
            if (createCandidate == null) throw new ArgumentNullException("createCandidate");
            if (validateCandidate == null) throw new ArgumentNullException("validateCandidate");
            if (prepareCandidate == null) throw new ArgumentNullException("prepareCandidate");
            if (cleanupCandidate == null) throw new ArgumentNullException("cleanupCandidate");

            T candidate = default(T);
            try
            {
                candidate = createCandidate();
                if (candidate == null)
                    throw new InvalidOperationException("Candidate creation returned no object.");
                validateCandidate(candidate);
                prepareCandidate(candidate);
                return candidate;
            }
            catch
            {
                if (candidate != null)
                {
                    try { cleanupCandidate(candidate); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// A candidate inserted directly above an original at position N sits at N + 1, and it
        /// moves down to N once the original below it is deleted; checked arithmetic throws
        /// OverflowException at int.MaxValue.
        /// </summary>
        public static int CandidateZOrderBeforeDelete(int originalZOrder)
        {
            if (originalZOrder < 1) throw new ArgumentOutOfRangeException("originalZOrder");
            return checked(originalZOrder + 1);
        }

        /// <summary>
        /// Returns the step sign toward target: (3, 5) gives 1, (5, 3) gives -1, and equal
        /// positions give 0.
        /// </summary>
        public static int ZOrderDirection(int current, int target)
        {
            if (current < 1) throw new ArgumentOutOfRangeException("current");
            if (target < 1) throw new ArgumentOutOfRangeException("target");
            if (current < target) return 1;
            return current > target ? -1 : 0;
        }

        public static void Commit(
            IReplacementCommitAdapter adapter,
            Action<string> lateCommitLogger = null)
        {
            if (adapter == null) throw new ArgumentNullException("adapter");

            // Set only after the first rename succeeds, so a failure in that rename never triggers
            // a name restore.
            bool originalRenamed = false;
            try
            {
                adapter.RenameOriginalForRollback();
                originalRenamed = true;
                adapter.RenameCandidateForCommit();
                adapter.DeleteOriginal();
            }
            catch
            {
                // Whether the original still exists decides between rolling back and keeping the
                // replacement.
                bool originalExists;
                try
                {
                    originalExists = adapter.OriginalExists();
                }
                catch
                {
                    // If existence cannot be determined, only the rename is undone and the
                    // candidate is left in place.
                    if (originalRenamed)
                        TryRollback(adapter.RestoreOriginalName);
                    throw;
                }

                // The original survived, so the candidate is deleted and the original's name
                // restored before the error is rethrown; the candidate is deleted even when its
                // own rename never ran.
                if (originalExists)
                {
                    TryRollback(adapter.DeleteCandidate);
                    if (originalRenamed)
                        TryRollback(adapter.RestoreOriginalName);
                    throw;
                }

                // The shape is gone even though the adapter reported an error.
                // Preserve the completed replacement; rolling back here could
                // delete the only surviving visual.
                if (lateCommitLogger != null)
                    lateCommitLogger(
                        "Replacement commit reported an error after the original chart was removed; candidate retained.");
            }
        }

        /// <summary>
        /// Rollback steps are best effort so the caller sees the first exception, not one raised
        /// during undo.
        /// </summary>
        private static void TryRollback(Action action)
        {
            try { action(); } catch { }
        }
    }
}
