using Codon.Contracts.Providers;
using Codon.Domain.Delivery;

namespace Codon.Contracts.Delivery;

/// <summary>
/// One merge of a run, as shown in the rollback preview. <paramref name="Sha"/> is the
/// merge commit on the base branch.
/// </summary>
public sealed record RollbackPreviewMerge(string Sha, string Subject, string? Author, DateTimeOffset? MergedAt);

/// <summary>
/// Read-only rollback preview for a run: the merged commit's identity, the commits that
/// merge brought onto the base branch, the net file change it introduced, last-known
/// consequences (newer base-branch commits that touched the same files, classified by
/// risk), and a dry-run assessment of whether simply reverting the merge is likely clean.
/// <para>
/// <see cref="CleanRevertDisclaimer"/> goes verbatim wherever the revert assessment is
/// shown — it is a considered prediction, not a guarantee the revert applies cleanly.
/// </para>
/// </summary>
public sealed record RunRollbackPreview(
    bool MergeRecorded,
    string? UnavailableReason,
    RollbackPreviewMerge? Merge,
    IReadOnlyList<GitCommitInfo>? BroughtInCommits,
    IReadOnlyList<GitFileChange>? ChangedFiles,
    bool Truncated,
    bool MergeCommitOnBase,
    bool CleanRevertLikely,
    IReadOnlyList<GitCommitInfo>? ConflictRiskCommits)
{
    /// <summary>
    /// Being a const, this text is copied into every assembly that reads it at compile time, so an
    /// edited wording reaches other projects only once they are rebuilt. It names touched paths as
    /// the basis, so keep it matched to how CleanRevertLikely is decided.
    /// </summary>
    public const string CleanRevertDisclaimer =
        "This is an assessment from which paths base-branch commits after the merge touched, not a guarantee the revert will apply cleanly.";
}
