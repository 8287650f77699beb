using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// The reasoning trace behind a commit (Codon.md section 5.49): why one specific set of changes was
/// made, as its own durable record rather than a field on the agent's run summary, a code comment,
/// or the consideration log's ephemeral per-run scratchpad. Immutable after creation, like every
/// other provenance record (section 4.3).
/// </summary>
public sealed class CommitReason : IProjectScoped
{
    private CommitReason() { }

    /// <summary>
    /// A raw Guid rather than a typed id, but still time-ordered version 7.
    /// </summary>
    public Guid Id { get; private init; }

    public ProjectId ProjectId { get; private init; }

    /// <summary>
    /// Stored as given; no SHA format or length check is made here.
    /// </summary>
    public string CommitSha { get; private init; }

    /// <summary>
    /// Repository-relative path of the changed file this reason covers, normalized to / separators (so
    /// one filter matches the same file regardless of OS-native vs URL-encoded input -- Codon.md
    /// invariant 29) -- or, together with a null/omitted range, the literal <c>*</c> marking a
    /// whole-commit reason that applies to the entire commit rather than one file.
    /// </summary>
    public string Path { get; private init; }

    /// <summary>1-based, inclusive; null when this reason covers the whole commit rather than a line range.</summary>
    public int? StartLine { get; private init; }

    /// <summary>1-based, inclusive; null when <see cref="StartLine"/> is.</summary>
    public int? EndLine { get; private init; }

    public string Reason { get; private init; }

    /// <summary>The agent recording this trace, as recorded on the caller's API key (never self-declared per call, sections 5.3/5.46b).</summary>
    public string Agent { get; private init; }

    /// <summary>The job this reasoning trace was recorded against; absent only for the rare standalone case.</summary>
    public JobId? JobId { get; private init; } = null;

    /// <summary>The work item one specific job was working on; absent where the job itself isn't tied to one.</summary>
    public WorkItemId? WorkItemId { get; private init; } = null;

    /// <summary>When the agent recorded this trace.</summary>
    public DateTimeOffset RecordedAt { get; private init; }

    /// <summary>
    /// Server clock at creation, while RecordedAt is caller-supplied, so the two can differ.
    /// </summary>
    public DateTimeOffset CreatedAt { get; private init; }

    /// <remarks>
    /// <paramref name="path"/> is normalized (Codon.md invariant 29) by the caller, which also
    /// enforces the path-vs-range coupling (Codon.md section 5.49) before calling this -- the entity
    /// itself stays persistence-layer-free.
    /// </remarks>
    public static CommitReason Create(
        ProjectId projectId,
        string commitSha,
        string? path,
        int? startLine,
        int? endLine,
        string reason,
        string agent,
        JobId? jobId,
        WorkItemId? workItemId,
        DateTimeOffset recordedAt) =>
        new()
        {
            Id = Guid.CreateVersion7(),
            ProjectId = projectId,
            CommitSha = commitSha,
            Path = path,
            StartLine = startLine,
            EndLine = endLine,
            Reason = reason,
            Agent = agent,
            JobId = jobId,
            WorkItemId = workItemId,
            RecordedAt = recordedAt,
            CreatedAt = DateTimeOffset.UtcNow,
        };
}
