using Codon.Application.Instance;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

/// <summary>
/// How the server URL and gateway URL a connect token carries are chosen: the
/// operator-configured delivery settings win, and when none is set the request origin stands
/// in — but only from a loopback address, because a token handed to another machine with a
/// loopback host is unusable.
/// </summary>
internal static class ConnectTokenMinting
{
    public static async Task<(string ServerUrl, string GatewayUrl)> ResolveAsync(
        IInstanceSettingsAccessor settings,
        string? requestOrigin,
        CancellationToken cancellationToken)
    {
        var delivery = await settings.GetDeliveryAsync(cancellationToken);
        var serverUrl = Normalized(delivery.PublicBaseUrl);
        // The configured public base URL wins. The request origin is used only when nothing is
        // configured and it is a loopback address.
        if (serverUrl is null)
        {
            var origin = Normalized(requestOrigin);
            if (origin is null || !ConnectToken.IsLoopbackUrl(origin))
            {
                throw new DomainException(
                    "The instance has no public base URL and the request did not come from a loopback address, so the connect URLs cannot be derived from it. " +
                    "Set the Delivery public base URL (PublicBaseUrl) to the address devices reach the instance through.");
            }

            serverUrl = origin;
        }

        // Both the configured and the origin-derived URL must pass this check, so plain http
        // survives only for loopback hosts.
        EnsureEncrypted(serverUrl, "public base URL");
        // A blank gateway setting counts as unset and falls back to the derived port.
        var gatewayUrl = Normalized(delivery.PublicGrpcUrl) ?? GatewayUrlFrom(serverUrl);
        EnsureEncrypted(gatewayUrl, "public gRPC URL");
        return (serverUrl, gatewayUrl);
    }

    /// <summary>
    /// The gateway defaults to one port above the HTTP API on the same host.
    /// </summary>
    public static string GatewayUrlFrom(string serverUrl)
    {
        if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri) && serverUri.Scheme is "http" or "https")
        {
            var builder = new UriBuilder(serverUri) { Port = serverUri.Port + 1 };
            return ConnectToken.NormalizeUrl(builder.Uri.ToString());
        }

        throw new DomainException($"The public base URL '{serverUrl}' is not an http or https URL.");
    }

    private static string? Normalized(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : ConnectToken.NormalizeUrl(value);

    private static void EnsureEncrypted(string url, string label)
    {
        // A configured gateway URL is not otherwise validated, so its scheme is checked here as
        // well.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new DomainException($"The {label} '{url}' is not an http or https URL.");
        }

        if (uri.Scheme == Uri.UriSchemeHttp && !ConnectToken.IsLoopbackUrl(url))
        {
            throw new DomainException(
                $"The {label} '{url}' uses unencrypted HTTP for a non-loopback host, which would expose the connect token in transit. " +
                "Set it to an https address.");
        }
    }
}
