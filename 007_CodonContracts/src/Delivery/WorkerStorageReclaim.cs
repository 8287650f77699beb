/*
 * Immutable records reporting a worker storage reclaim request: its overall status and total
 * bytes, plus outcomes that each carry a scope, state and byte count.
 */
namespace Codon.Contracts.Delivery;

public sealed record WorkerReclaimOutcomeView(
    string Scope,
    string State,
    long BytesReclaimed,
    string Detail);

/// <summary>
/// CompletedAtUtc may be null, whereas RequestedAtUtc is non-nullable and always carries a time.
/// </summary>
public sealed record WorkerStorageReclaimView(
    Guid Id,
    Guid WorkerId,
    string RequestedByExternalId,
    IReadOnlyList<string> Scopes,
    string Status,
    long BytesReclaimed,
    IReadOnlyList<WorkerReclaimOutcomeView> Outcomes,
    string Message,
    DateTimeOffset RequestedAtUtc,
    DateTimeOffset? CompletedAtUtc);
