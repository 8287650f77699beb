using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Instance;
using Codon.Domain.Common;

namespace Codon.Application.Diagnostics;

/// <summary>
/// The one place assistant-facing tool-report access is decided. It requires
/// the platform tool-report feature, a project setting that opts in, and the
/// same project access the assistant itself has. Every assistant read/triage
/// handler runs it first.
/// </summary>
public sealed class AssistantToolReportAccessGuard(
    IProjectSettingsRepository settings,
    IProjectAccessPolicy access,
    IInstanceSettingsAccessor instanceSettings,
    IAgentExecutionContext execution,
    IProjectAccessChecker checker)
{
    /// <summary>
    /// Checks run in a fixed order: trusted run, project access, platform switch, project opt-in.
    /// The first check that fails throws, so later checks never run.
    /// </summary>
    public async Task EnsureAsync(CancellationToken cancellationToken)
    {
        // The project comes only from the execution context, never from the request. Outside an
        // assistant run it is null, and access is refused.
        var projectId = execution.TrustedProjectId
            ?? throw new AccessDeniedException("Tool report access is only available inside an assistant run.");

        await access.EnsureCanAccessAsync(projectId, cancellationToken);

        if (!(await instanceSettings.GetReportToolAsync(cancellationToken)).Enabled)
        {
            throw new AccessDeniedException(
                "The platform tool-report feature is disabled, so tool reports cannot be accessed.");
        }

        var projectSettings = await settings.GetAsync(projectId, cancellationToken);
        // A missing settings row and a null flag both count as "not enabled", so access must be
        // switched on explicitly.
        if (projectSettings?.AssistantToolReportAccess != true)
        {
            throw new AccessDeniedException(
                "Tool report access is not enabled for this project's assistant.");
        }
    }

    /// <summary>
    /// Whether the triggering user could read the report on top of this —
    /// the assistant's project access does not automatically grant access to
    /// another project's reports, a general report has no project to check,
    /// and an anonymous run has no user to check against.
    /// </summary>
    public async Task<bool> CanReadReportAsync(ProjectId? reportProjectId, CancellationToken cancellationToken)
        => reportProjectId is null
            || (execution.UserExternalId is { } userExternalId
                && await checker.CanUserAccessAsync(userExternalId, reportProjectId.Value, cancellationToken));

    /// <summary>
    /// Whether the triggering user could triage the report. Only a report that
    /// belongs to a project qualifies, and only with read access on it. The
    /// duplicates pointed at it are checked one by one by the caller (see
    /// <see cref="TriageAssistantToolReportsCommandHandler"/>).
    /// </summary>
    public async Task<bool> CanTriageReportAsync(ProjectId? reportProjectId, CancellationToken cancellationToken)
        => reportProjectId is not null && await CanReadReportAsync(reportProjectId, cancellationToken);
}
