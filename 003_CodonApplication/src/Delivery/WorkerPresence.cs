using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// One runtime's reported presence: its worker, owner, served project, checkout path,
/// capabilities, and last heartbeat.
/// </summary>
public sealed record WorkerPresence(
    WorkerNodeId WorkerId,
    string? OwnerExternalId,
    string? ServedProjectId,
    string CheckoutPath,
    WorkerCapabilities? Capabilities,
    DateTimeOffset LastHeartbeatAt);
