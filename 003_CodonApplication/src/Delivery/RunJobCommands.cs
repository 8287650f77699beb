using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// One approval decision for a job, addressed by project, job and request id. Approved carries the
/// yes-or-no answer, and the command yields a JobApprovalView.
/// </summary>
public sealed record DecideJobApprovalCommand(ProjectId ProjectId, JobId JobId, string RequestId, bool Approved) : ICommand<JobApprovalView>;

/// <summary>
/// The outcome of reserving a worker for a claim: the reserved worker, or why no worker
/// could take the run.
/// </summary>
/// <param name="WorkerId">The reserved worker, when reservation succeeded.</param>
/// <param name="Shortage">The shortage reason, when reservation failed.</param>
public sealed record WorkerReservation(WorkerNodeId? WorkerId, WorkerShortage? Shortage)
{
    /// <summary>Whether a worker was reserved.</summary>
    public bool IsReserved => WorkerId is not null;

    /// <summary>A successful reservation for the given worker.</summary>
    public static WorkerReservation Reserved(WorkerNodeId workerId) => new(workerId, Shortage: null);

    /// <summary>A failed reservation carrying its reason.</summary>
    public static WorkerReservation Unavailable(WorkerShortage shortage) => new(WorkerId: null, shortage);
}
