/*
 * ResolveJob uses ForJob to turn a job's kind and phase into a role. It then takes the first
 * non-null of the job override, the project's role model, the project's general model, and what
 * Resolve returns for that role.
 */
using Codon.Domain.Delivery;
using Codon.Domain.Instance;

namespace Codon.Application.Instance;

/// <summary>Picks the model for a role or a job, falling back from the most specific setting
/// to the instance default and then the environment's model.</summary>
public static class RoleModelRouting
{
    public static string? Resolve(ModelRole role, InstanceSettings? settings, string? envModel)
    {
        // Any role without its own case here reads SpecialistModel.
        var specific = role switch
        {
            ModelRole.Assistant => settings?.AssistantModel,
            ModelRole.Coder => settings?.CoderModel,
            ModelRole.Reviewer => settings?.ReviewerModel,
            ModelRole.Qa => settings?.QaModel,
            ModelRole.Triage => settings?.TriageModel,
            ModelRole.Docs => settings?.DocsModel,
            _ => settings?.SpecialistModel,
        };

        return specific ?? settings?.Model ?? envModel;
    }

    /// <summary>
    /// Any other kind gets Reviewer only in the Reviewing phase and Coder otherwise.
    /// </summary>
    public static ModelRole ForJob(JobKind kind, JobPhase phase) => kind switch
    {
        JobKind.Review or JobKind.Qa => ModelRole.Qa,
        JobKind.Build => ModelRole.Coder,
        JobKind.Docs => ModelRole.Docs,
        _ => phase == JobPhase.Reviewing ? ModelRole.Reviewer : ModelRole.Coder,
    };

    public static string? ResolveJob(
        JobKind kind,
        JobPhase phase,
        ProjectSettings? project,
        InstanceSettings? settings,
        string? envModel,
        string? jobOverride = null)
    {
        // Only null falls through, so an empty override string is still returned.
        if (jobOverride is not null)
            return jobOverride;

        var role = ForJob(kind, phase);
        // Only Coder, Reviewer and Qa have project fields, so a Docs job goes straight to
        // project.Model.
        var byProject = role switch
        {
            ModelRole.Coder => project?.CoderModel,
            ModelRole.Reviewer => project?.ReviewerModel,
            ModelRole.Qa => project?.QaModel,
            _ => null,
        };
        return byProject ?? project?.Model ?? Resolve(role, settings, envModel);
    }
}
