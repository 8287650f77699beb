using Codon.Contracts.Delivery;

namespace Codon.Worker;

/// <summary>
/// The outcome of one reclaim request: the bytes freed in total, each scope's
/// own outcome, and a summary message.
/// </summary>
/// <param name="BytesReclaimed">The total bytes freed across all scopes.</param>
/// <param name="Scopes">Each requested scope's outcome, in request order.</param>
/// <param name="Message">A short summary of the request.</param>
public sealed record ReclaimResult(
    long BytesReclaimed,
    IReadOnlyList<ReclaimScopeOutcome> Scopes,
    string Message);
