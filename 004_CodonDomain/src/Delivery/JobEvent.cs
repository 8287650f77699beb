namespace Codon.Domain.Delivery;

/// <summary>
/// One parsed runtime-wire transcript event kept as a queryable per-job timeline row,
/// so read models can aggregate a job's events in SQL instead of loading its whole transcript.
/// </summary>
/// <remarks>
/// One simple type by design: the same row carries every event shape via <see cref="Kind"/> +
/// <see cref="Data"/> rather than a class hierarchy. <c>Seq</c> orders events within a job:
/// rows persist per polled batch, so timestamps alone could not order two events that landed
/// in the same poll.
/// </remarks>
public sealed class JobEvent
{
    /// <summary>The <see cref="Kind"/> of the marker row a trimmed event timeline collapses into.</summary>
    public const string TrimmedKind = "trimmed";

    /// <summary>The <see cref="Kind"/> of a row that carries blocker reasons.</summary>
    public const string ReasonsKind = "reasons";

    private JobEvent() { }

    /// <summary>
    /// These are version 7 GUIDs, which sort by creation time only to the millisecond. Events from
    /// one poll can share that instant, so ordering goes by Seq.
    /// </summary>
    public Guid Id { get; private init; }
    public JobId JobId { get; private init; }
    /// <summary>
    /// The caller supplies this value and nothing here generates it or enforces uniqueness within a
    /// job. Create trims the kind, so " tool " and "tool" store alike.
    /// </summary>
    public long Seq { get; private init; }
    /// <summary>The transcript event type, e.g. "tool", "message", "control" or "marker";
    /// "log" when none was given.</summary>
    public string Kind { get; private init; } = null!;
    /// <summary>The event's human line — an agent message, a tool command, or a control verdict;
    /// null when there is none.</summary>
    public string? Text { get; private init; }
    /// <summary>Structured payload for the event; null when the whole signal was in <c>Text</c>.</summary>
    public string? Data { get; private init; }
    /// <summary>
    /// Stamped when the row is built, not taken from the transcript event, so every row in one
    /// batch gets near-identical times.
    /// </summary>
    public DateTimeOffset CreatedAt { get; private init; }

    /// <summary>
    /// Build one event row. A blank kind becomes "log"; the caller caps text before this point.
    /// </summary>
    public static JobEvent Create(JobId jobId, long seq, string kind, string? text = null, string? data = null) => new()
    {
        Id = Guid.CreateVersion7(),
        JobId = jobId,
        Seq = seq,
        Kind = string.IsNullOrWhiteSpace(kind) ? "log" : kind.Trim(),
        Text = text,
        Data = data,
        CreatedAt = DateTimeOffset.UtcNow,
    };
}
