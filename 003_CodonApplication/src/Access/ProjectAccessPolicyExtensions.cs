using Codon.Application.Abstractions;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Access;

/// <summary>
/// Convenience forms of <see cref="IProjectAccessPolicy"/>'s two-step access guard, for code
/// that wants a single call.
/// </summary>
public static class ProjectAccessPolicyExtensions
{
    /// <summary>
    /// Ensures the calling identity may access <paramref name="projectId"/>. When it may not, throws an
    /// <see cref="AccessDeniedException"/> if the project exists (access denied), or a
    /// <see cref="NotFoundException"/> otherwise (project unknown or no longer accessible).
    /// </summary>
    public static async Task EnsureCanAccessAsync(
        this IProjectAccessPolicy policy,
        ProjectId projectId,
        CancellationToken cancellationToken = default)
    {
        // Granted access returns at once, so the existence lookup below runs only for callers that
        // are refused.
        if (await policy.CanAccessAsync(projectId, cancellationToken))
            return;

        // Existence is checked only after a refusal, so that a refusal can be reported as either
        // denied or unknown.
        if (await policy.ProjectExistsAsync(projectId, cancellationToken))
            throw new AccessDeniedException($"Access to project '{projectId.Value}' is denied.");

        throw new NotFoundException($"Project '{projectId.Value}' was not found.");
    }

    /// <summary>
    /// Result-returning companion of <see cref="EnsureCanAccessAsync"/>: returns a failed
    /// <see cref="GitCodeResult{T}"/> when the access verdict is
    /// <see cref="ProjectAccessVerdict.Unavailable"/>; otherwise runs
    /// <see cref="EnsureCanAccessAsync"/> (which throws on denial or an unknown project) and
    /// returns <c>null</c> when access is granted.
    /// </summary>
    public static async Task<GitCodeResult<T>?> EnsureAccessAsync<T>(
        this IProjectAccessPolicy policy,
        ProjectId projectId,
        CancellationToken cancellationToken = default)
    {
        // Only an Unavailable verdict becomes a failed result. Any other verdict falls through to
        // EnsureCanAccessAsync, which asks the policy again and may throw.
        ProjectAccessVerdict verdict = await policy.CheckAccessVerdictAsync(projectId, cancellationToken);
        if (verdict == ProjectAccessVerdict.Unavailable)
            return GitCodeResults.Fail<T>(GitCodeFailure.NotFound);

        await policy.EnsureCanAccessAsync(projectId, cancellationToken);
        // A null return means access was granted. A non-null return is the failure to pass back.
        return null;
    }
}
