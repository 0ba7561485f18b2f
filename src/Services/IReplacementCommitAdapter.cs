namespace Bririto.Addin.Services
{
    // The steps ReplacementTransaction.Commit takes to swap a redrawn shape in for the original.
    public interface IReplacementCommitAdapter
    {
        void RenameOriginalForRollback();
        void RenameCandidateForCommit();
        void DeleteOriginal();
        bool OriginalExists();
        void RestoreOriginalName();
        void DeleteCandidate();
    }
}
