using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Who a runner's bearer secret acts as: a pool provisioned by a pairing token, or a runner under
/// a user's linked device token.
/// </summary>
public sealed record WorkerIdentity(
    WorkerTokenId? TokenId,
    DeviceTokenId? DeviceTokenId,
    string? OwnerExternalId);

/// <summary>
/// Carries the raw bearer secret a runner presents; the result says which credential, and which
/// owner if any, it acts as.
/// </summary>
public sealed record AuthenticateWorkerCommand(string Secret) : ICommand<WorkerIdentity>;
