using Codon.Domain.Common;

namespace Codon.Application.Access;

/// <summary>
/// Single enforcement point for project-level access control. Injected into every handler
/// and service that must check whether the CURRENT USER may see or act on a project.
/// The user identity comes from <see cref="ICurrentUser"/> and the user's forwarded
/// git-provider access token (<see cref="IAccessTokenProvider"/>), so different users
/// passing through the same API get different answers.
/// </summary>
public interface IProjectAccessPolicy
{
    /// <summary>True when the current user may see AND act on the project.</summary>
    Task<bool> CanAccessAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the project exists on its git provider, even if the current
    /// user cannot read it there. Lets callers tell "this project does not
    /// exist" apart from "exists, but you have no access".
    /// </summary>
    Task<bool> ProjectExistsAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The same answer as <see cref="CanAccessAsync"/>, as a verdict (see <see cref="ProjectAccessVerdicts"/>).
    /// </summary>
    Task<ProjectAccessVerdict> CheckAccessVerdictAsync(ProjectId projectId, CancellationToken cancellationToken = default)
    {
        // This is a default interface method, so implementers get the verdict from CanAccessAsync.
        // Overriding CanAccessAsync changes both answers together.
        return ProjectAccessVerdicts.FromBoolAsync(this.CanAccessAsync(projectId, cancellationToken));
    }
}

/// <summary>
/// Stateless access check for a specific user + access token. Implemented in api so it can do
/// live git-provider lookups; used for resources such as SignalR connections where <see cref="ICurrentUser"/>
/// is not ambient.
/// </summary>
public interface IProjectAccessChecker
{
    /// <summary>
    /// True when the user passing the supplied forwarded token may see AND act on the project on
    /// its git provider. A user signed in through the BFF has no token — use
    /// <see cref="CanUserAccessAsync"/> for those.
    /// </summary>
    Task<bool> CanAccessAsync(string userExternalId, string accessToken, ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the user is a member of the project's owning group. This is the access that survives
    /// without a git token, so it is what a SignalR connection can be checked against. It says
    /// nothing about public/private visibility — a group member can read a project that is private on
    /// its own.
    /// </summary>
    Task<bool> CanUserAccessAsync(string userExternalId, ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>Whether the project exists on its git provider, even if the user cannot read it there.</summary>
    Task<bool> ProjectExistsAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The same answer as <see cref="CanAccessAsync"/>, as a verdict (see <see cref="ProjectAccessVerdicts"/>).
    /// </summary>
    Task<ProjectAccessVerdict> CheckAccessVerdictAsync(string userExternalId, string? accessToken, ProjectId projectId, CancellationToken cancellationToken = default)
    {
        // This delegates to CanAccessAsync, so the verdict and the bool agree unless an
        // implementer overrides this method.
        return ProjectAccessVerdicts.FromBoolAsync(this.CanAccessAsync(userExternalId, accessToken, projectId, cancellationToken));
    }

    /// <summary>
    /// The membership gate (<see cref="CanUserAccessAsync"/>), as a verdict.
    /// </summary>
    Task<ProjectAccessVerdict> CheckMemberVerdictAsync(string userExternalId, ProjectId projectId, CancellationToken cancellationToken = default)
    {
        // This is membership only, the gate a tokenless SignalR connection is checked against. It
        // says nothing about public or private visibility.
        return ProjectAccessVerdicts.FromBoolAsync(this.CanUserAccessAsync(userExternalId, projectId, cancellationToken));
    }
}

/// <summary>Shared adapter between the bool interfaces and the verdict overloads.</summary>
internal static class ProjectAccessVerdicts
{
    /// <summary>Maps a granted answer to Granted and a refused one to Denied.</summary>
    internal static async Task<ProjectAccessVerdict> FromBoolAsync(Task<bool> granted)
    {
        // A faulted check rethrows here rather than turning into Denied. ConfigureAwait(false)
        // means the continuation needs no captured context.
        return await granted.ConfigureAwait(false) ? ProjectAccessVerdict.Granted : ProjectAccessVerdict.Denied;
    }
}

/// <summary>Thrown when the current user is authenticated but cannot see/act on a project.</summary>
public sealed class AccessDeniedException : Exception
{
    /// <summary>
    /// The message reaches the caller unchanged, so it should name what was refused.
    /// </summary>
    public AccessDeniedException(string message) : base(message) { }
}

/// <summary>
/// Raised when the user's git session has expired and they must sign in again.
/// </summary>
public sealed class AccessTokenExpiredException : Exception
{
    /// <summary>
    /// The message is fixed; callers only need the type to prompt a new sign-in.
    /// </summary>
    public AccessTokenExpiredException() : base("The git session has expired; sign in again.") { }
}
