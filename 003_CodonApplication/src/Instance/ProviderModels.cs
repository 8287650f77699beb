using System.Net;
using System.Net.Sockets;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Instance;
using Codon.Domain.Common;

namespace Codon.Application.Instance;

/// <summary>
/// Lists the models an OpenAI-compatible provider exposes, so the settings page can populate a
/// dropdown instead of asking operators to guess a catalog ID.
///
/// Probing the <strong>configured</strong> provider is open to all project members: Codon already
/// spends that provider's tokens on their behalf and the key never leaves the server. Probing an
/// <strong>ad-hoc</strong> base URL and key is an admin action, and even then we refuse hosts that
/// resolve to private, loopback or link-local addresses so the page cannot be aimed at an
/// internal service.
/// </summary>
public sealed record ListProviderModelsQuery(string? BaseUrl, string? ApiKey, bool ForceRefresh) : IQuery<ProviderModelsResult>;

public sealed record ListProjectProviderModelsQuery(ProjectId ProjectId) : IQuery<ProviderModelsResult>;

public sealed class SystemProviderHostResolver : IProviderHostResolver
{
    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken)
        => await Dns.GetHostAddressesAsync(host, cancellationToken);
}

public sealed class ListProviderModelsQueryHandler(
    IPlatformAdminPolicy admin,
    IInstanceSettingsAccessor settings,
    ProviderModelsClient models,
    IProviderHostResolver hosts) : IQueryHandler<ListProviderModelsQuery, ProviderModelsResult>
{
    public async Task<ProviderModelsResult> HandleAsync(ListProviderModelsQuery query, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("view provider models", cancellationToken);

        var configured = await settings.GetAiAsync(cancellationToken);
        var candidate = Clean(query.BaseUrl);
        var apiKey = Clean(query.ApiKey);

        // An endpoint other than the saved one is an ad-hoc probe: admin only, key required, host screened.
        if (candidate is not null && !SameBaseUrl(candidate, configured.BaseUrl))
        {
            var uri = ProviderModelsClient.RequireBaseUrl(candidate);
            if (apiKey is null)
            {
                throw new DomainException("An API key is required to probe a provider base URL that differs from the configured one.");
            }

            await EnsurePublicHostAsync(uri, hosts, cancellationToken);
            return await models.GetModelsAsync(candidate, apiKey, query.ForceRefresh, cancellationToken);
        }

        // A key typed on the page replaces the saved key, but only against the saved URL.
        return await models.GetModelsAsync(configured.BaseUrl, apiKey ?? configured.ApiKey, query.ForceRefresh, cancellationToken);
    }

    private static bool SameBaseUrl(string candidate, string configured)
        => Uri.TryCreate(candidate, UriKind.Absolute, out var left)
            && Uri.TryCreate(configured, UriKind.Absolute, out var right)
            && left.AbsoluteUri == right.AbsoluteUri;

    private static async Task EnsurePublicHostAsync(Uri uri, IProviderHostResolver hosts, CancellationToken cancellationToken)
    {
        IReadOnlyList<IPAddress> addresses;
        try
        {
            addresses = await hosts.ResolveAsync(uri.Host, cancellationToken);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            throw new DomainException("The provider host could not be resolved. Check the base URL and try again.");
        }

        // The host is refused if any one of its addresses is blocked, not only if the first one
        // is.
        if (addresses.Any(IsBlockedAddress))
        {
            throw new DomainException("The provider base URL must not resolve to a private, loopback or link-local address.");
        }
    }

    private static bool IsBlockedAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            var first = bytes[0];
            bool blocked =
                first == 10                                                          // 10.0.0.0/8
                || first == 127                                                      // loopback
                || first == 0                                                        // this network
                || (bytes[0] == 100 && bytes[1] is >= 64 and <= 127)                 // carrier-grade NAT
                || (bytes[0] == 169 && bytes[1] == 254)                              // link-local
                || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31)                  // 172.16.0.0/12
                || (bytes[0] == 192 && bytes[1] == 168)                              // 192.168.0.0/16
                || (bytes[0] == 198 && bytes[1] is 18 or 19)                         // benchmarking
                || first >= 224;                                                     // multicast / reserved
            return blocked;
        }

        // The mask covers fc00::/7: 0xFC and 0xFD both give 0xFC after "& 0xFE".
        return IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)
            || address.IsIPv6LinkLocal || address.IsIPv6Multicast
            || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;                        // unique local
    }

    /// <summary>
    /// Whitespace-only input becomes null, so "  " counts as not supplied.
    /// </summary>
    private static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed?.Length > 0 ? trimmed : null;
    }
}

public sealed class ListProjectProviderModelsQueryHandler(
    IProjectAccessPolicy access,
    IInstanceSettingsAccessor settings,
    ProviderModelsClient models) : IQueryHandler<ListProjectProviderModelsQuery, ProviderModelsResult>
{
    public async Task<ProviderModelsResult> HandleAsync(ListProjectProviderModelsQuery query, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        var configured = await settings.GetAiAsync(cancellationToken);
        // Only the saved URL and key are used, and a forced refresh is never asked for; just the
        // admin query can request one.
        return await models.GetModelsAsync(configured.BaseUrl, configured.ApiKey, false, cancellationToken);
    }
}
