using Codon.Domain.Assistant;
using Codon.Domain.Common;

namespace Codon.Application.Assistant;

/// <summary>Persists and reads a run's durable progress events.
/// <para>
/// The client consumes it in two after-seq trips (Compaction watermark — persisted by that event —
/// sits on <see cref="RunEvent"/>): the event-count progress disclosure
/// (<see cref="RunEventKind.ToolStarted"/> / <see cref="RunEventKind.ToolCompleted"/> /
/// <see cref="RunEventKind.Info"/> / <see cref="RunEventKind.Error"/> /
/// <see cref="RunEventKind.Compaction"/>, a bounded window per poll) and the
/// "Show detail" trace (that plus the <see cref="RunEventKind.TextDelta" /> chunks and
/// <see cref="RunEventKind.Reasoning"/> exchanges — a second after-seq pass — behind the explicit
/// turn toggle).
/// </para></summary>
public interface IRunEventLog
{
    /// <summary>Appends an event, assigning its seq in the database rather than in memory, so two
    /// inserts racing each other — whether within this process or across an API replica and a worker,
    /// both of whom report progress for the same run — can't both take the same number. Seqs are
    /// per-run, so the highest one stored for the run is the next one.</summary>
    Task<RunEvent> AppendAsync(AgentRunId runId, RunEventKind kind, string? text = null, string? toolName = null, string? data = null, CancellationToken cancellationToken = default);

    /// <summary>The run's events with seq greater than <paramref name="afterSeq"/>, oldest first — the
    /// client's incremental read.</summary>
    Task<IReadOnlyList<RunEvent>> ListSinceAsync(AgentRunId runId, long afterSeq, CancellationToken cancellationToken = default);

    /// <summary>The detail trace for the conversation's turns in one query: every event of a detail
    /// kind, across the given runs, in seq order. A run produces only a handful of events in a turn,
    /// so reading them server-side beats shipping the whole conversation's events down and filtering
    /// in the browser — one round trip regardless of the run count.</summary>
    Task<IReadOnlyList<RunEvent>> ListDetailByRunsAsync(IReadOnlyCollection<AgentRunId> runIds, CancellationToken cancellationToken = default);
}
