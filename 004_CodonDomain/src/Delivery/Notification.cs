using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// An advisory notification detected during a job or on attention/failure (spec section 13, spec C).
/// Notifications carry pointers to the underlying domain object, never the object itself; their
/// only lifecycle here is creation — <i>cleared</i> and <i>muted</i> are preferences a user sets
/// on those pointers without changing the notification.
/// </summary>
public sealed class Notification
{
    /// <summary>
    /// Private so notifications are only built through Create.
    /// </summary>
    private Notification() { }

    /// <summary>
    /// A deterministic id derived from the notification's identifying facts (e.g.
    /// <c>{kind}:{jobId}:{subject}[:attempt]</c>, hashed — see
    /// <c>NotificationProvider.IdOf</c>). The same underlying issue always has the same id, so
    /// re-evaluating notifications is idempotent: the store's create path treats an existing id as
    /// already recorded and does nothing.
    /// </summary>
    public Guid Id { get; private init; }

    public ProjectId ProjectId { get; private init; }

    /// <summary>
    /// Open vocabulary rather than a closed enum: new kinds (e.g. <c>questions</c>,
    /// <c>milestone_review_stuck</c>) appear without changing this type.
    /// </summary>
    public string Kind { get; private init; }

    public string Title { get; private init; }

    public string Message { get; private init; }

    public Guid? JobId { get; private init; }

    public Guid? RunId { get; private init; }

    public Guid? MilestoneId { get; private init; }

    public Guid? ConversationId { get; private init; }

    /// <summary>A short UI hint ("Open job", "See conversation", "Let it retry"), not behavior.</summary>
    public string? Action { get; private init; }

    public DateTimeOffset OccurredAt { get; private init; }

    /// <summary>
    /// The caller supplies the id instead of it being generated here, so the same facts keep
    /// producing the same id. Only kind and title must be non-blank; message, action and every
    /// pointer are stored as given.
    /// </summary>
    public static Notification Create(
        Guid id,
        ProjectId projectId,
        string kind,
        string title,
        string message,
        Guid? jobId,
        Guid? runId,
        Guid? milestoneId,
        Guid? conversationId,
        string? action,
        DateTimeOffset occurredAt) =>
        new()
        {
            Id = id,
            ProjectId = projectId,
            Kind = Guard.NotBlank(kind),
            Title = Guard.NotBlank(title),
            Message = message,
            JobId = jobId,
            RunId = runId,
            MilestoneId = milestoneId,
            ConversationId = conversationId,
            Action = action,
            OccurredAt = occurredAt,
        };
}
