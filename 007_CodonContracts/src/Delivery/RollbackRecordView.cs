using System;

namespace Codon.Contracts.Delivery;

/// <summary>Phase 15.7: the rollback record carried on <see cref="DevelopmentRunView"/> when a rollback has been attempted.</summary>
public sealed record RollbackRecordView(
    string? ActorExternalId,
    string? ActorName,
    string Reason,
    DateTimeOffset RequestedAt,
    string MergeCommitSha,
    string? RevertCommitSha,
    string Outcome,
    string? FailureDetail);
