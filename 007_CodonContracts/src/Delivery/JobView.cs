using System.Text.Json.Serialization;

namespace Codon.Contracts.Delivery;

/// <summary>
/// One job/run row as shown in the CLI's <c>job</c>/<c>run</c> screens.
/// </summary>
public sealed record JobView(
    Guid Id,
    Guid? WorkItemId,
    string? WorkItemTitle,
    string Kind,
    string Status,
    int Order,
    string? Branch,
    long TokensUsed,
    string? Phase,
    int ReviewRound,
    int Attempts,
    WaitingReason Waiting,
    // The model this job's prior attempts ran on.
    string? LlmModel,
    // The job's current model override, or null when it tracks the phase default.
    string? LlmModelOverride = null,
    // True when this job is waiting for an approval.
    bool ApprovalPending = false);
