/*
 * Declares the immutable request records for delivery runs, jobs and work items. Queries return
 * single or listed run, event and review views, and two commands act on one job.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record GetDevelopmentRunQuery(DevelopmentRunId RunId) : IQuery<DevelopmentRunView>;

public sealed record GetActiveMilestoneRunQuery(ProjectId ProjectId, MilestoneId MilestoneId) : IQuery<DevelopmentRunView>;

public sealed record GetProjectScheduleQuery(ProjectId ProjectId) : IQuery<IReadOnlyList<DevelopmentRunView>>;

public sealed record GetWorkItemActivityQuery(ProjectId ProjectId, WorkItemId WorkItemId, int Limit) : IQuery<IReadOnlyList<JobEventView>>;

public sealed record GetWorkItemReviewQuery(ProjectId ProjectId, WorkItemId WorkItemId) : IQuery<IReadOnlyList<ReviewEntryView>>;

/// <summary>
/// Only AfterSeq is required; BeforeSeq and Limit default to null when omitted.
/// </summary>
public sealed record GetJobEventsQuery(
    JobId JobId,
    long AfterSeq,
    long? BeforeSeq = null,
    int? Limit = null
) : IQuery<IReadOnlyList<JobEventView>>;

public sealed record GetJobReviewQuery(JobId JobId) : IQuery<IReadOnlyList<ReviewEntryView>>;

/// <summary>
/// Unit as the result means the caller gets no data back, only completion.
/// </summary>
public sealed record RetryJobCommand(JobId JobId) : ICommand<Unit>;

/// <summary>
/// Model is nullable, so null is a legal value here.
/// </summary>
public sealed record SetJobModelCommand(
    ProjectId ProjectId,
    JobId JobId,
    string? Model
) : ICommand<JobView>;
