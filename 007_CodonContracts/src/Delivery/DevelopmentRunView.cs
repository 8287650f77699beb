using System;
using System.Collections.Generic;

namespace Codon.Contracts.Delivery;

/// <summary>Phase 15.1: one development run with its jobs and, where relevant, the waiting reason or a merge outcome.</summary>
public sealed record DevelopmentRunView(
    Guid Id,
    Guid MilestoneId,
    string MilestoneTitle,
    string BaseBranch,
    string IntegrationBranch,
    string LocalCheckoutPath,
    string Executor,
    bool ExecutorOnline,
    string Status,
    string Stage,
    string? FlagReason,
    DateTimeOffset CreatedAt,
    IReadOnlyList<JobView> Jobs,
    WaitingReason Waiting,
    MergeOutcome MergeOutcome,
    RollbackRecordView? Rollback = null,
    DocsPassOutcome? DocsOutcome = null);
