/*
 * Builds an AppNotification for job failures, job approvals, run outcomes, assistant questions and
 * autopilot planning, and publishes it to the project through the realtime notifier. The
 * repositories are used only to look up work item and milestone titles for headlines. After
 * publishing, most paths send the same kind, title and message to devices through the
 * runtime-notice signaller. Those device notices carry a schedule link, except assistant
 * questions, which link to the conversation, and autopilot planning, which sends no device notice.
 * Free-text details such as errors and approval descriptions are cut to DetailLength characters by
 * Truncate.
 */
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Realtime;
using Codon.Contracts.Assistant;
using Codon.Contracts.Projects;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Delivery;

// Composes user-facing app notifications for delivery outcomes and publishes them on the project group.
public sealed class AppNotificationComposer
{
    private readonly IMilestoneRepository _milestones;
    private readonly IWorkItemRepository _workItems;
    private readonly IRealtimeNotifier _notifier;
    private readonly IDeviceRuntimeNoticeSignaller _deviceNotices;

    /// <summary>
    /// Character cap applied by Truncate to error text, approval descriptions and the first
    /// assistant question.
    /// </summary>
    private const int DetailLength = 300;

    public AppNotificationComposer(
        IMilestoneRepository milestones,
        IWorkItemRepository workItems,
        IRealtimeNotifier notifier,
        IDeviceRuntimeNoticeSignaller deviceNotices)
    {
        _milestones = milestones;
        _workItems = workItems;
        _notifier = notifier;
        _deviceNotices = deviceNotices;
    }

    // A job failed. Carries its error and, unless it is a milestone merge or revert, the retry action.
    public async Task JobFailedAsync(Job job, string error, CancellationToken cancellationToken)
    {
        // Falls back to a label based on the job kind when the job has no work item id or the
        // repository returns null for it. For example, a Docs job without a work item gives the
        // title "Job failed: Docs pass".
        var title = job.WorkItemId is { } id && await _workItems.GetAsync(id, cancellationToken) is { } workItem
            ? workItem.Title
            : JobTitle(job.Kind);
        var notification = new AppNotification(
            Guid.NewGuid(),
            "job-failed",
            job.ProjectId.Value,
            $"Job failed: {title}",
            Truncate(error),
            JobId: job.Id.Value,
            RunId: job.RunId.Value,
            MilestoneId: null,
            ConversationId: null,
            OccurredAt: DateTimeOffset.UtcNow,
            Action: job.Kind is JobKind.MilestoneMerge or JobKind.MilestoneRevert
                ? null
                : "retry-job");
        // Publishing is awaited first, so if it throws, the device notice is never sent.
        await _notifier.PublishNotificationAsync(job.ProjectId, notification, cancellationToken);
        await SignalDeviceAsync(notification, job.RunId.Value, cancellationToken);
    }

    /// <summary>
    /// The kind picks the headline through BuildHeadline, and detail only shapes that headline. The
    /// action is passed through unchanged, and an explicit message is not truncated.
    /// </summary>
    public async Task RunOutcomeAsync(
        DevelopmentRun run,
        string kind,
        string? detail = null,
        string? action = null,
        string? message = null,
        CancellationToken cancellationToken = default)
    {
        // The milestone may be missing. In that case the title reads "the milestone" and the id
        // falls back to the run's own MilestoneId, so the notification always carries a milestone
        // id.
        var milestone = await _milestones.GetAsync(run.MilestoneId, cancellationToken);
        var milestoneTitle = milestone?.Title ?? "the milestone";
        // For example, kind "qa-verdict" with detail "findings" and milestone "Login" gives ("QA
        // findings", "Login needs fixes.").
        var (title, defaultMessage) = BuildHeadline(kind, detail, milestoneTitle);

        // An explicit message replaces the headline's default message.
        var notification = new AppNotification(
            Guid.NewGuid(),
            kind,
            run.ProjectId.Value,
            title,
            message ?? defaultMessage,
            JobId: null,
            RunId: run.Id.Value,
            MilestoneId: milestone?.Id.Value ?? run.MilestoneId.Value,
            ConversationId: null,
            Action: action,
            OccurredAt: DateTimeOffset.UtcNow);

        await _notifier.PublishNotificationAsync(run.ProjectId, notification, cancellationToken);
        await SignalDeviceAsync(notification, run.Id.Value, cancellationToken);
    }

    // The assistant asked the user a question; the answer lets it continue.
    public async Task AssistantQuestionAsync(
        ProjectId projectId,
        Guid runId,
        Guid conversationId,
        string questionsJson,
        CancellationToken cancellationToken)
    {
        var notification = new AppNotification(
            Guid.NewGuid(),
            "assistant-question",
            projectId.Value,
            "The assistant is asking you a question",
            QuestionSummary(questionsJson),
            JobId: null,
            RunId: runId,
            MilestoneId: null,
            ConversationId: conversationId,
            Action: null,
            OccurredAt: DateTimeOffset.UtcNow);

        // The device link opens the conversation rather than the schedule, so this method calls
        // the signaller directly instead of going through SignalDeviceAsync.
        var actionUri = AppNotificationLink.AssistantUri(projectId.Value, conversationId);

        await _notifier.PublishNotificationAsync(projectId, notification, cancellationToken);
        await _deviceNotices.SignalRunOutcomeAsync(
            projectId.Value, runId, notification.Kind, notification.Title, notification.Message,
            actionUri, cancellationToken);
    }

    // A job is waiting on a human to approve or reject it.
    public async Task JobNeedsApprovalAsync(
        Job job, JobApproval approval, CancellationToken cancellationToken)
    {
        // A null or whitespace description gives a null message.
        var notification = new AppNotification(
            Guid.NewGuid(),
            "job-needs-approval",
            job.ProjectId.Value,
            "A job needs your approval",
            Truncate(approval.Description),
            JobId: job.Id.Value,
            RunId: job.RunId.Value,
            MilestoneId: null,
            ConversationId: null,
            Action: null,
            OccurredAt: DateTimeOffset.UtcNow);

        await _notifier.PublishNotificationAsync(job.ProjectId, notification, cancellationToken);
        await SignalDeviceAsync(notification, job.RunId.Value, cancellationToken);
    }

    // Autopilot asked the assistant to plan the next iteration. Published to the project only, with no device signal.
    public async Task AutopilotPlanningAsync(ProjectId projectId, CancellationToken cancellationToken)
    {
        var notification = new AppNotification(
            Guid.NewGuid(),
            "autopilot-planning",
            projectId.Value,
            "Autopilot planning",
            "Autopilot asked the assistant to plan the next iteration.",
            JobId: null,
            RunId: null,
            MilestoneId: null,
            ConversationId: null,
            Action: null,
            OccurredAt: DateTimeOffset.UtcNow);

        await _notifier.PublishNotificationAsync(projectId, notification, cancellationToken);
    }

    // Phone push via the runtime-notice relay.
    private Task SignalDeviceAsync(
        AppNotification notification, Guid runId, CancellationToken cancellationToken)
        => _deviceNotices.SignalRunOutcomeAsync(
            notification.ProjectId,
            runId,
            notification.Kind,
            notification.Title,
            notification.Message,
            AppNotificationLink.ScheduleUri(
                notification.ProjectId, notification.JobId, notification.MilestoneId, notification.RunId),
            cancellationToken);

    // Returns (title, default message).
    private static (string Title, string Message) BuildHeadline(string kind, string? detail, string milestoneTitle)
        => kind switch
        {
            "qa-verdict" when detail == "findings"
                => ("QA findings", $"{milestoneTitle} needs fixes."),
            "qa-verdict"
                => ("QA passed", $"{milestoneTitle} is ready to merge."),
            "docs-pass-completed" when detail == "no doc changes"
                => ("Docs up to date", $"{milestoneTitle}: no doc changes."),
            "docs-pass-completed"
                => ("Docs updated", $"{milestoneTitle}: updated {detail}."),
            "run-needs-human"
                => ("Needs your attention", $"{milestoneTitle} is waiting for you."),
            "docs-pass-failed"
                => ("Docs pass failed", $"{milestoneTitle}: {detail?.TrimEnd('.')}. The merge proceeded."),
            "milestone-merged"
                => ("Milestone merged", $"{milestoneTitle} was merged."),
            "milestone-rollback-requested"
                => ("Milestone rollback requested", $"{milestoneTitle} is being rolled back."),
            "milestone-rollback-completed"
                => ("Milestone rolled back", $"{milestoneTitle} was rolled back."),
            "run-paused"
                => ("Run paused", milestoneTitle),
            "run-cancelled"
                => ("Run cancelled", milestoneTitle),
            _ => (kind, detail ?? milestoneTitle),
        };

    /// <summary>
    /// Job kinds not listed here, and failed jobs without a resolvable work item, get the generic
    /// "Work item" label.
    /// </summary>
    private static string JobTitle(JobKind kind) => kind switch
    {
        JobKind.MilestoneMerge => "Milestone merge",
        JobKind.MilestoneRevert => "Milestone revert",
        JobKind.SecurityReview => "Security review",
        JobKind.ApplicationTesting => "Application testing",
        JobKind.Docs => "Docs pass",
        _ => "Work item",
    };

    // One-line summary of the first question in the questions payload.
    private static string? QuestionSummary(string questionsJson)
    {
        // Malformed JSON gives a null message instead of failing the notification. A missing or
        // empty question list, or an empty first question, also gives null.
        try
        {
            var set = System.Text.Json.JsonSerializer.Deserialize<AssistantQuestionSet>(questionsJson);
            var first = set?.Questions is { Count: > 0 } questions ? questions[0].Question : null;
            return Truncate(first);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null or whitespace input gives null. Longer text keeps its first 300 characters plus an
    /// ellipsis, so a 450-character error becomes 301 characters.
    /// </summary>
    private static string? Truncate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.Length <= DetailLength ? value : value[..DetailLength] + "…";
    }
}
