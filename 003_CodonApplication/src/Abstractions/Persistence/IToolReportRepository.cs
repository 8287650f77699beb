using Codon.Domain.Diagnostics;

namespace Codon.Application.Abstractions.Persistence;

public interface IToolReportRepository
{
    /// <summary>The report with that id, or <c>null</c>.</summary>
    Task<ToolReport> GetAsync(ToolReportId id, CancellationToken cancellationToken = default);

    /// <summary>Every retained report, oldest first — operators read the queue top to bottom. The set
    /// is bounded by the retention sweep, so reading all of it stays small.</summary>
    Task<IReadOnlyList<ToolReport>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Queues a report for insertion. The retention sweep keeps the retained set small enough for
    /// ListAsync to read in full.
    /// </summary>
    void Add(ToolReport report);
    void Remove(ToolReport report);
}
