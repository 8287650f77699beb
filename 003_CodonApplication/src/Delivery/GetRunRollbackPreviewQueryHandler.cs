using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Providers;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Resolves <see cref="RunRollbackPreview"/> by walking two first-parent ranges through <see cref="RepositoryReadService"/>'s commit reads. The "what the run
/// brought in" side walks from the recorded integration sha back to the run's pre-merge base sha; the "what landed after" side walks from the base branch's
/// current head back to the merge commit. Base-branch commits after the merge whose changed paths overlap the run's own changes are reported as conflict risks.
/// </summary>
public sealed class GetRunRollbackPreviewQueryHandler(
    IDevelopmentRunRepository runs,
    IProjectAccessPolicy access,
    RepositoryReadService repository)
    : IQueryHandler<GetRunRollbackPreviewQuery, GitCodeResult<RunRollbackPreview>>
{
    // Safety cap on each walk: a walk that hits it without reaching its stop sha reports `reached` false and `truncated` true.
    private const int MaxCommitWalk = 100;

    public async Task<GitCodeResult<RunRollbackPreview>> HandleAsync(GetRunRollbackPreviewQuery query, CancellationToken cancellationToken)
    {
        // A run that doesn't exist reads back as a NotFound failure; access is enforced before anything about the run is read.
        var run = await runs.GetAsync(query.RunId, cancellationToken);
        if (run is null)
        {
            return GitCodeResults.Fail<RunRollbackPreview>(GitCodeFailure.NotFound);
        }
        await access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);

        // No outcome recorded (merged commit sha, pre-merge base sha or merged integration sha unset): all three are needed for the walks and the
        // base_sha_before_merge..merged_commit_sha comparison below, so a rollback preview is unavailable.
        if (run.MergedCommitSha is null || run.BaseShaBeforeMerge is null || run.MergedIntegrationSha is null)
        {
            // This is a successful result with the available flag false, not a failure, so callers
            // still get the reason text.
            return GitCodeResults.FromValue(new RunRollbackPreview(false, "This run's merge outcome was never recorded, so a rollback of it is unavailable.",
                null, [], [], false, false, false, []));
        }

        var projectId = run.ProjectId;
        var mergeCommitResult = await repository.GetCommitAsync(new GetRepositoryCommitQuery(projectId, run.MergedCommitSha), cancellationToken);
        if (mergeCommitResult.Value is not { } mergeCommit)
        {
            // Each step returns the first failure unchanged, and no partial preview is built.
            return GitCodeResults.Fail<RunRollbackPreview>(mergeCommitResult.Failure!.Value);
        }

        // The run's own changes: base_sha_before_merge -> merged_commit_sha.
        var comparisonResult = await repository.GetComparisonAsync(new GetRepositoryComparisonQuery(projectId, run.BaseShaBeforeMerge, run.MergedCommitSha), cancellationToken);
        if (comparisonResult.Value is not { } comparison)
        {
            return GitCodeResults.Fail<RunRollbackPreview>(comparisonResult.Failure!.Value);
        }

        // This lists what the integration history added, newest first, and excludes the pre-merge
        // base commit itself.
        var broughtWalk = await WalkAsync(projectId, run.MergedIntegrationSha, run.BaseShaBeforeMerge, cancellationToken);
        if (broughtWalk.Value is not { } broughtRange)
        {
            return GitCodeResults.Fail<RunRollbackPreview>(broughtWalk.Failure!.Value);
        }

        // The branch name is resolved as a ref, so this reads the base branch's head at request
        // time.
        var baseHeadResult = await repository.GetCommitAsync(new GetRepositoryCommitQuery(projectId, run.BaseBranch), cancellationToken);
        if (baseHeadResult.Value is not { } baseHead)
        {
            return GitCodeResults.Fail<RunRollbackPreview>(baseHeadResult.Failure!.Value);
        }

        // This walks from the branch's current head back to the merge commit, newest first, and
        // excludes the merge commit itself.
        var afterWalk = await WalkAsync(projectId, baseHead.Sha, run.MergedCommitSha, cancellationToken);
        if (afterWalk.Value is not { } afterRange)
        {
            return GitCodeResults.Fail<RunRollbackPreview>(afterWalk.Failure!.Value);
        }

        var riskResult = await ConflictRiskCommitsAsync(projectId, afterRange.Commits, comparison.Changes, cancellationToken);
        if (riskResult.Value is not { } conflictRiskCommits)
        {
            return GitCodeResults.Fail<RunRollbackPreview>(riskResult.Failure!.Value);
        }

        // The no-risk flag is set only when the after-merge walk reached the merge commit. A
        // truncated or exhausted walk leaves the risk list incomplete, so the flag stays false.
        return GitCodeResults.FromValue(new RunRollbackPreview(true, null,
            new RollbackPreviewMerge(mergeCommit.Sha, mergeCommit.Title, mergeCommit.AuthorName, mergeCommit.CommittedAt),
            broughtRange.Commits,
            comparison.Changes,
            broughtRange.Truncated || afterRange.Truncated,
            afterRange.Reached,
            afterRange.Reached && conflictRiskCommits.Count == 0,
            conflictRiskCommits));
    }

    /// <summary>
    /// Of the base branch's commits this preview already walked (<paramref name="baseCommits"/>), returns those whose changed paths overlap the run's own
    /// changed paths (<paramref name="changedFiles"/>, including a rename's previous path). Each commit's paths come from <c>GetCommitDiffAsync</c>'s
    /// <c>GitCommitDiff.Files</c>, read one commit at a time; the first non-success fails the whole check.
    /// </summary>
    private async Task<GitCodeResult<IReadOnlyList<GitCommitInfo>>> ConflictRiskCommitsAsync(Domain.Common.ProjectId projectId, IReadOnlyList<GitCommitInfo> baseCommits, IReadOnlyList<GitFileChange> changedFiles, CancellationToken cancellationToken)
    {
        // Both current and previous paths go in, so a rename on either side still matches. Ordinal
        // makes the match case-sensitive.
        var mergePaths = changedFiles.SelectMany(change => new[] { change.Path, change.PreviousPath }).Where(path => path is not null).ToHashSet(StringComparer.Ordinal);
        // With nothing to compare, no diff reads are made at all.
        if (mergePaths.Count is 0 || baseCommits.Count is 0)
        {
            return GitCodeResults.FromValue<IReadOnlyList<GitCommitInfo>>([]);
        }

        var atRisk = new List<GitCommitInfo>();
        // There is one diff read per walked commit, in sequence, so this adds up to MaxCommitWalk
        // more repository calls.
        foreach (var commit in baseCommits)
        {
            var diffResult = await repository.GetCommitDiffAsync(new GetRepositoryCommitDiffQuery(projectId, commit.Sha), cancellationToken);
            if (diffResult.Value is not { } diff)
            {
                return GitCodeResults.Fail<IReadOnlyList<GitCommitInfo>>(diffResult.Failure!.Value);
            }

            // A base commit counts once however many of its files overlap.
            if (diff.Files.Any(file => mergePaths.Contains(file.Path) || (file.PreviousPath is not null && mergePaths.Contains(file.PreviousPath))))
            {
                atRisk.Add(commit);
            }
        }

        return GitCodeResults.FromValue<IReadOnlyList<GitCommitInfo>>(atRisk);
    }

    /// <summary>
    /// First-parent walk from <paramref name="fromSha"/> back until <paramref name="stopSha"/> is reached, capped at <see cref="MaxCommitWalk"/> commits.
    /// <c>Reached</c> means the stop sha was hit; <c>Truncated</c> means the cap was hit without reaching it.
    /// </summary>
    private async Task<GitCodeResult<CommitWalk>> WalkAsync(Domain.Common.ProjectId projectId, string fromSha, string stopSha, CancellationToken cancellationToken)
    {
        var commits = new List<GitCommitInfo>();
        var current = fromSha;

        // The loop stops before reading stopSha, so that commit is never listed. When fromSha
        // already equals stopSha, the walk returns no commits and Reached is true.
        while (current != stopSha && commits.Count < MaxCommitWalk)
        {
            var commitResult = await repository.GetCommitAsync(new GetRepositoryCommitQuery(projectId, current), cancellationToken);
            if (commitResult.Value is not { } commit)
            {
                return GitCodeResults.Fail<CommitWalk>(commitResult.Failure!.Value);
            }

            commits.Add(new GitCommitInfo(commit.Sha, commit.Title, commit.AuthorName, commit.CommittedAt));

            if (commit.ParentShas.Count is 0)
            {
                // Root commit before reaching stopSha: the history runs out, so the walk is reported as neither reached nor truncated.
                break;
            }
            // Only the first parent is followed, so commits reachable solely through a merge's
            // other parents are never listed or diffed.
            current = commit.ParentShas[0];
        }

        var reached = current == stopSha;
        // Hitting stopSha on the last allowed step still counts as reached, not truncated.
        var truncated = !reached && commits.Count == MaxCommitWalk;
        return GitCodeResults.FromValue(new CommitWalk(commits, reached, truncated));
    }

    private sealed record CommitWalk(IReadOnlyList<GitCommitInfo> Commits, bool Reached, bool Truncated);
}
