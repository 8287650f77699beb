using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// An agent paused at a tool-level require-approval rule, awaiting a human
/// decision. The runtime GET-polls <c>GET /worker/approvals/{requestId}</c>; the portal's decision
/// lands here, and the runtime's next poll resumes or ends the paused tool call. A pending
/// approval that is never decided is expired by the runner sweep.
/// </summary>
public sealed class JobApproval
{
    // Columns bounds, mirrored from the migration: request ids 200, descriptions 2000,
    // detail 8000 (generous — prompt excerpt / page text).
    private const int MaxRequestIdLength = 200;
    private const int MaxDescriptionLength = 2000;
    private const int MaxDetailLength = 8000;
    private const int MaxDecidedByLength = 200;

    private JobApproval() { }

    public JobApprovalId Id { get; private init; }
    public ProjectId ProjectId { get; private init; }
    public JobId JobId { get; private init; }
    /// <summary>The runtime-minted correlation id the worker's poll carries (the runtime-wire requestId).</summary>
    public string RequestId { get; private init; } = null!;
    public ApprovalKind Kind { get; private init; }
    /// <summary>The portal's one-line approval context ("run_hook: bash -c node deploy.js").</summary>
    public string Description { get; private init; } = null!;
    /// <summary>Optional detail — the prompt excerpt, the URL; null when there is none.</summary>
    public string? Detail { get; private init; }
    public ApprovalStatus Status { get; private set; }
    /// <summary>The portal operator that decided; null while pending (and for expired sweeps).</summary>
    public string? DecidedBy { get; private set; }
    public DateTimeOffset? DecidedAt { get; private set; }
    public DateTimeOffset CreatedAt { get; private init; }

    public bool IsPending => Status == ApprovalStatus.Pending;

    /// <summary>The operator's decision — a pending approval only; a second or late decision
    /// is refused.</summary>
    public void Decide(bool approved, string decidedBy)
    {
        // This also covers expired rows: once the sweep expires an approval, a late operator
        // decision throws instead of overriding it.
        if (!IsPending)
            throw new DomainException("The approval was already decided.");
        Status = approved ? ApprovalStatus.Approved : ApprovalStatus.Rejected;
        DecidedBy = decidedBy;
        DecidedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The runner sweep's timeout: the row leaves pending with no DecidedBy — the runtime's
    /// next poll reads Expired and ends the paused tool call. No-op when already decided.
    /// </summary>
    public void Expire()
    {
        // This makes the sweep idempotent and keeps it from overwriting a human decision that
        // landed first.
        if (!IsPending)
            return;
        Status = ApprovalStatus.Expired;
        // DecidedAt records the expiry time while DecidedBy stays null, which is how an expired
        // row differs from a decided one.
        DecidedAt = DateTimeOffset.UtcNow;
    }

    public static JobApproval Create(
        ProjectId projectId,
        JobId jobId,
        string requestId,
        ApprovalKind kind,
        string description,
        string? detail) => new()
        {
            Id = JobApprovalId.New(),
            ProjectId = projectId,
            JobId = jobId,
            RequestId = ValidateRequestId(requestId),
            Kind = kind,
            Description = ValidateDescription(description),
            Detail = ValidateDetail(detail),
            Status = ApprovalStatus.Pending,
            CreatedAt = DateTimeOffset.UtcNow,
        };

    private static string ValidateRequestId(string requestId)
    {
        var value = Guard.NotBlank(requestId, nameof(requestId));
        Guard.MaximumLength(value, nameof(requestId), MaxRequestIdLength);
        return value;
    }

    private static string ValidateDescription(string description)
    {
        var value = Guard.NotBlank(description, nameof(description));
        Guard.MaximumLength(value, nameof(description), MaxDescriptionLength);
        return value;
    }

    private static string? ValidateDetail(string? detail)
    {
        // Null, empty and whitespace-only detail are all stored as null; any other detail is
        // stored trimmed.
        if (string.IsNullOrWhiteSpace(detail))
            return null;
        Guard.MaximumLength(detail, nameof(detail), MaxDetailLength);
        return detail.Trim();
    }
}
