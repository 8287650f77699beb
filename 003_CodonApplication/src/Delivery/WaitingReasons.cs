/*
 * Builds WaitingReason values, each made of a kind string, a message, an action label and a link.
 * ForShortage maps a worker-shortage classification onto one of the three worker reasons.
 * NoCapableMessage chooses its wording from the executor and the requirement flags. The budget
 * reasons add a suffix to the ceiling text from SpendBudget.
 */
namespace Codon.Application.Delivery;

using Codon.Contracts.Delivery;
using Codon.Domain.Common;

/// <summary>
/// Converts shared waiting-reason kinds into the persisted human-readable domain payload.
/// Delivery modules enrich these with live worker classification, but avoid importing another
/// module's private constants to agree on the same kind strings.
/// </summary>
public static class WaitingReasons
{
    /// <summary>
    /// The one link shared by every worker-related reason.
    /// </summary>
    private const string WorkersUrl = "/workers";

    /// <summary>
    /// A null flag reason falls back to the generic human-decision message.
    /// </summary>
    public static WaitingReason AwaitingHuman(string projectId, string? flagReason)
        => new(
            "awaiting-human",
            flagReason ?? "A human decision is needed before this run can continue.",
            "Open the schedule",
            ScheduleUrl(projectId));

    public static WaitingReason AiNotConfigured()
        => new(
            "ai-not-configured",
            "No AI provider is configured, so new jobs cannot run until one is.",
            "Configure the provider",
            "/settings");

    public static WaitingReason NoWorkers()
        => new(
            "no-workers",
            "No workers are connected, so jobs wait until a worker connects.",
            "View workers",
            WorkersUrl);

    /// <summary>
    /// Shares its message text with the delivery page's no-capability hint through
    /// NoCapableMessage.
    /// </summary>
    public static WaitingReason NoCapableWorker(RunExecutorKind executor, JobRequirement requirement)
        => new("no-capable-worker", NoCapableMessage(executor, requirement), "View workers", WorkersUrl);

    public static WaitingReason NoFreeCapacity()
        => new(
            "no-free-capacity",
            "Workers that can run these jobs are connected, but all their slots are busy.",
            "View workers",
            WorkersUrl);

    /// <summary>
    /// The message is SpendBudget's item-ceiling text plus a retry suffix, and the action links to
    /// the project's settings page.
    /// </summary>
    public static WaitingReason ItemBudgetSpent(string projectId, long spentTokens, long ceilingTokens)
        => new(
            "item-budget-spent",
            SpendBudget.WorkItemCeilingReason(spentTokens, ceilingTokens) +
                "; retries wait until the item budget is raised.",
            "Raise the item budget",
            $"/project/{projectId}/settings");

    /// <summary>
    /// Built the same way as the item reason, but from SpendBudget's review-ceiling text.
    /// </summary>
    public static WaitingReason ReviewBudgetSpent(string projectId, long spentTokens, long ceilingTokens)
        => new(
            "review-budget-spent",
            SpendBudget.ReviewCeilingReason(spentTokens, ceilingTokens) +
                "; review work waits until the review budget is raised.",
            "Raise the review budget",
            $"/project/{projectId}/settings");

    /// <summary>
    /// Passes both ids, so the link opens the schedule focused on this run and job.
    /// </summary>
    public static WaitingReason NeedsReview(string projectId, Guid runId, Guid jobId)
        => new(
            "needs-review",
            "This job is waiting for a human review decision.",
            "Open the job",
            ScheduleUrl(projectId, runId, jobId));

    /// <summary>The waiting reason matching a worker shortage classification.</summary>
    public static WaitingReason ForShortage(WorkerShortage shortage, RunExecutorKind executor, JobRequirement requirement)
        => shortage switch
        {
            WorkerShortage.NoWorkersConnected => NoWorkers(),
            WorkerShortage.NoCapableWorker => NoCapableWorker(executor, requirement),
            _ => NoFreeCapacity(),
        };

    /// <summary>The phrase shared by waiting labels and the delivery page's no-capability hint.</summary>
    private static string NoCapableMessage(RunExecutorKind executor, JobRequirement requirement)
    {
        // A native executor is checked first, so its message ignores the requirement flags
        // entirely.
        if (executor == RunExecutorKind.Native)
        {
            return "Needs a native worker: the run executes in the starter's local checkout, so it waits " +
                "for that machine's worker to connect.";
        }

        // Desktop off with browser on asks for Docker with browser automation. Both off asks for
        // any execution backend. Desktop on with browser off asks for a desktop environment. Both
        // on falls through to the combined message below.
        if (!requirement.DesktopEnvironment || !requirement.BrowserAutomation)
        {
            return !requirement.DesktopEnvironment
                ? requirement.BrowserAutomation
                    ? "Needs a worker that can run Docker with browser automation."
                    : "Needs a worker with an execution backend such as Docker or native."
                : "Needs a worker that can run Docker with a desktop environment.";
        }

        return "Needs a worker that can run Docker with a desktop environment and browser automation.";
    }

    /// <summary>
    /// The run and job query parameters are added only when both ids are given, formatted as 32 hex
    /// digits without hyphens. With either one missing, the plain schedule link is returned.
    /// </summary>
    private static string ScheduleUrl(string projectId, Guid? runId = null, Guid? jobId = null)
        => runId is { } run && jobId is { } job
            ? $"/project/{projectId}/schedule?run={run:N}&job={job:N}"
            : $"/project/{projectId}/schedule";
}
