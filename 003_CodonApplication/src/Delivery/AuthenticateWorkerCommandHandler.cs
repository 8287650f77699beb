/*
 * Authenticates a presented connect token by extracting its secret, hashing it with the generator,
 * and looking up that hash among worker enrollment tokens and, for the command, then among device
 * tokens. The command path marks the matched token used and saves it. It returns an identity
 * holding either the worker token id, or the device token id plus the device token's creator
 * external id. The query path checks only worker tokens and changes no state. Both paths throw
 * AccessDeniedException when no active token matches.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed record AuthenticateWorkerTokenQuery(string Secret) : IQuery<WorkerIdentity>;

public sealed class AuthenticateWorkerCommandHandler(
    IWorkerTokenRepository workerTokens,
    IDeviceTokenRepository deviceTokens,
    IWorkerTokenGenerator generator,
    IUnitOfWork unitOfWork) : ICommandHandler<AuthenticateWorkerCommand, WorkerIdentity>
{
    public async Task<WorkerIdentity> HandleAsync(AuthenticateWorkerCommand command, CancellationToken cancellationToken)
    {
        var hash = generator.Hash(ConnectToken.ExtractSecret(command.Secret));
        var workerToken = await workerTokens.GetByHashAsync(hash, cancellationToken);
        if (workerToken is not null)
        {
            // A matching worker token that is not active throws here rather than falling through
            // to the device-token lookup.
            if (!workerToken.IsActive(DateTimeOffset.UtcNow))
            {
                throw new AccessDeniedException("The worker enrollment token is not active.");
            }

            // MarkUsed only changes the tracked entity, so the save that follows is what persists
            // it.
            workerToken.MarkUsed();
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return new WorkerIdentity(workerToken.Id, null, null);
        }

        var deviceToken = await deviceTokens.GetByHashAsync(hash, cancellationToken);
        // A missing device token and an inactive one fail with the same message, so the caller
        // cannot tell which case occurred.
        if (deviceToken is null || !deviceToken.IsActive(DateTimeOffset.UtcNow))
        {
            throw new AccessDeniedException("The presented token is not an active worker or device token.");
        }

        deviceToken.MarkUsed();
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return new WorkerIdentity(null, deviceToken.Id, deviceToken.CreatedByExternalId);
    }
}

public sealed class AuthenticateWorkerTokenQueryHandler(
    IWorkerTokenRepository workerTokens,
    IWorkerTokenGenerator generator) : IQueryHandler<AuthenticateWorkerTokenQuery, WorkerIdentity>
{
    public async Task<WorkerIdentity> HandleAsync(AuthenticateWorkerTokenQuery query, CancellationToken cancellationToken)
    {
        var hash = generator.Hash(ConnectToken.ExtractSecret(query.Secret));
        var workerToken = await workerTokens.GetByHashAsync(hash, cancellationToken);
        // Unlike the command handler, nothing is marked used or saved here, so repeated checks
        // leave token usage unchanged.
        if (workerToken is null || !workerToken.IsActive(DateTimeOffset.UtcNow))
        {
            throw new AccessDeniedException("The presented token is not an active worker token.");
        }

        return new WorkerIdentity(workerToken.Id, null, null);
    }
}
