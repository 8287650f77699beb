/*
 * Defines the message shapes for notifications, clearing by family, muting kinds and project
 * presence rosters, plus helpers that derive a relative in-app link and a grouping key from a
 * notification's identifiers. Both helpers pick one identifier by fixed precedence: links prefer
 * job, then milestone, then run, while families prefer job, then run, then project.
 */
namespace Codon.Contracts.Projects;

public sealed record AppNotification(
        Guid Id,
        string Kind,
        string ProjectId,
        string Title,
        string Message,
        Guid? JobId,
        Guid? RunId,
        Guid? MilestoneId,
        Guid? ConversationId,
        string Action,
        DateTimeOffset OccurredAt);

public static class AppNotificationLink
{
    public static string ScheduleUri(string projectId, Guid? jobId, Guid? milestoneId, Guid? runId)
    {
        var baseUri = "project/" + Uri.EscapeDataString(projectId);
        // A job id wins over a milestone id. A run id alone reaches the bare schedule page, and no
        // ids gives the project root, so project "p 1" yields "project/p%201".
        if (jobId is { } j)
        {
            return $"{baseUri}/schedule?job={j:N}";
        }

        if (milestoneId is { } m)
        {
            return $"{baseUri}/schedule?milestone={m:N}";
        }

        return runId is not null ? baseUri + "/schedule" : baseUri;
    }

    public static string AssistantUri(string projectId, Guid conversationId)
        => $"project/{Uri.EscapeDataString(projectId)}/assistant?conversation={conversationId:N}";
}

public static class AppNotificationFamily
{
    public static string Of(AppNotification notification)
    {
        // Job outranks run, so a notification carrying both groups by job. JobNeedsApproval builds
        // the same key Of returns for kind "job-needs-approval" with that job id.
        if (notification.JobId is { } jobId)
        {
            return $"{notification.Kind}:{jobId:N}";
        }

        if (notification.RunId is { } runId)
        {
            return $"{notification.Kind}:{runId:N}";
        }

        return $"{notification.Kind}:{notification.ProjectId}";
    }

    public static string JobNeedsApproval(Guid jobId)
        => $"job-needs-approval:{jobId:N}";
}

public sealed record ClearNotificationRequest(string Family);

public sealed record SetMutedKindsRequest(string[] Kinds);

public sealed record ProjectPresenceEntry(
    string UserId,
    string Name,
    string Avatar,
    Guid? WorkItemId);

public sealed record ProjectPresenceRoster(
    IReadOnlyList<ProjectPresenceEntry> Members);

public sealed record ProjectPresenceUpdate(
    string ProjectId,
    ProjectPresenceRoster Roster);
