using Codon.Domain.Common;

namespace Codon.Domain.Assistant;

/// <summary>
/// No transition checks the current status. Every Mark method overwrites Status and timestamps,
/// even on a run that has already finished.
/// </summary>
public sealed class AgentRun : IProjectScoped
{
    private AgentRun()
    {
    }

    public AgentRunId Id { get; private init; }
    public ConversationId ConversationId { get; private init; }
    public ProjectId ProjectId { get; private init; }
    public string TriggeredByExternalId { get; private init; } = null!;

    /// <summary>
    /// True when the hub started this run itself — by resuming an autonomous conversation
    /// after the assistant detached — rather than in answer to a human message.
    /// An autonomous run has no user turn to anchor its response to, so the envelope is not
    /// stamped with one; everything else about it is ordinary.
    /// </summary>
    public bool Autonomous { get; private init; }

    public AgentRunStatus Status { get; private set; }
    public string? Model { get; private set; }
    public string? Error { get; private set; }
    public bool CancelRequested { get; private set; }
    public DateTimeOffset CreatedAt { get; private init; }
    public DateTimeOffset? StartedAt { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }

    public static AgentRun Queue(ConversationId conversationId, ProjectId projectId, string triggeredByExternalId) =>
        new()
        {
            Id = AgentRunId.New(),
            ConversationId = conversationId,
            ProjectId = projectId,
            TriggeredByExternalId = Guard.NotBlank(triggeredByExternalId, nameof(triggeredByExternalId)),
            Status = AgentRunStatus.Queued,
            CreatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// Queues a run the hub starts itself. Identical to <see cref="Queue"/> except that
    /// the directive it enacts is not a human's turn.
    /// </summary>
    public static AgentRun QueueAutonomous(ConversationId conversationId, ProjectId projectId, string triggeredByExternalId) =>
        new()
        {
            Id = AgentRunId.New(),
            ConversationId = conversationId,
            ProjectId = projectId,
            TriggeredByExternalId = Guard.NotBlank(triggeredByExternalId, nameof(triggeredByExternalId)),
            Autonomous = true,
            Status = AgentRunStatus.Queued,
            CreatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// Neither CancelRequested nor a blank model is checked here.
    /// </summary>
    public void MarkRunning(string model)
    {
        Status = AgentRunStatus.Running;
        Model = model;
        StartedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Error is left unchanged.
    /// </summary>
    public void MarkCompleted()
    {
        Status = AgentRunStatus.Completed;
        CompletedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A null message clears any earlier Error.
    /// </summary>
    public void MarkCancelled(string? message = null)
    {
        Status = AgentRunStatus.Cancelled;
        Error = message;
        CompletedAt = DateTimeOffset.UtcNow;
    }

    public void MarkFailed(string error)
    {
        Status = AgentRunStatus.Failed;
        Error = error;
        CompletedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Records that the engine must stop. While the run is queued, no engine is
    /// listening for the signal — it will never be told to begin — so the request
    /// resolves the run directly instead.
    /// </summary>
    public void RequestCancel()
    {
        // The flag is set whatever the status, even a terminal one. A running run keeps its status
        // until the engine reacts to the flag.
        CancelRequested = true;
        if (Status == AgentRunStatus.Queued)
        {
            // The run never started, so StartedAt stays null and Error stays unset.
            Status = AgentRunStatus.Cancelled;
            CompletedAt = DateTimeOffset.UtcNow;
        }
    }
}
