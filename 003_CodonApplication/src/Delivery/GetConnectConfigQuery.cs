/*
 * Answers a connect-config query by resolving the public web and gRPC URLs for the request origin,
 * using instance settings.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Instance;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

/// <summary>Connection settings for a project's delivery server, minted for a user.</summary>
public sealed record GetConnectConfigQuery(string RequestOrigin) : IQuery<ConnectConfig>;

public sealed class GetConnectConfigQueryHandler(IInstanceSettingsAccessor settings)
    : IQueryHandler<GetConnectConfigQuery, ConnectConfig>
{
    /// <summary>
    /// Both URLs come from one ConnectTokenMinting call, which takes the request's origin into
    /// account, and are returned unchanged.
    /// </summary>
    public async Task<ConnectConfig> HandleAsync(GetConnectConfigQuery query, CancellationToken cancellationToken)
    {
        (string publicBaseUrl, string publicGrpcUrl) =
            await ConnectTokenMinting.ResolveAsync(settings, query.RequestOrigin, cancellationToken);
        return new ConnectConfig(publicBaseUrl, publicGrpcUrl);
    }
}
