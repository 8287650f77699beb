/*
 * Immutable record describing one storage reclaim: its target, requesting actor and scopes,
 * outcome, bytes reclaimed, and request time plus a completion time that may be null.
 */
namespace Codon.Contracts.Storage;

public sealed record StorageReclaimView(
    Guid Id,
    string TargetKind,
    string TargetName,
    string ActorExternalId,
    IReadOnlyList<string> Scopes,
    string Outcome,
    long BytesReclaimed,
    string Detail,
    DateTimeOffset RequestedAtUtc,
    DateTimeOffset? CompletedAtUtc);
