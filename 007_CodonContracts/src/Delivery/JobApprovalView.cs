/*
 * Immutable record carrying one job approval; its decider and decision time may be null.
 */
namespace Codon.Contracts.Delivery;

public sealed record JobApprovalView(Guid Id, string RequestId, string Kind, string Description,
    string? Detail, string Status, string? DecidedBy, DateTimeOffset? DecidedAt, DateTimeOffset CreatedAt);
