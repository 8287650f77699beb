/*
 * Mints a worker connect token for a platform admin. It checks admin rights, validates the label
 * and optional expiry, then makes a fresh secret and resolves the server and gateway URLs from
 * instance settings and the request origin. The token is saved before the combined connect string
 * is built and returned.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Instance;
using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record GenerateWorkerTokenCommand(
    string Label,
    int? ExpiresInDays,
    string RequestOrigin) : ICommand<GeneratedWorkerToken>;

public sealed class GenerateWorkerTokenCommandHandler(
    IWorkerTokenRepository tokens,
    IWorkerTokenGenerator generator,
    IPlatformAdminPolicy admin,
    ICurrentUser currentUser,
    IUnitOfWork unitOfWork,
    IInstanceSettingsAccessor settings) : ICommandHandler<GenerateWorkerTokenCommand, GeneratedWorkerToken>
{
    public async Task<GeneratedWorkerToken> HandleAsync(GenerateWorkerTokenCommand command, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("manage workers", cancellationToken);

        var label = TokenMinting.ValidateLabel(command.Label, "worker token");
        var expiresAt = TokenMinting.ValidateExpiry(command.ExpiresInDays);

        // The plain secret exists only in memory here and in the returned connect string.
        var secret = generator.NewSecret();
        var (serverUrl, gatewayUrl) = await ConnectTokenMinting.ResolveAsync(settings, command.RequestOrigin, cancellationToken);

        // Only the hash of the secret goes into the stored token.
        var token = WorkerToken.Create(label, generator.Hash(secret), currentUser.ExternalId, expiresAt);
        tokens.Add(token);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // Built after saving, so the token id it carries is already persisted.
        var combined = ConnectToken.Format(token.Id.Value, "worker", serverUrl, gatewayUrl, secret);
        return new GeneratedWorkerToken(token.Id.Value, combined, serverUrl, gatewayUrl);
    }
}
