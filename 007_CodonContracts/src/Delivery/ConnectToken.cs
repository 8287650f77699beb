using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Codon.Contracts.Delivery;

/// <summary>
/// The unified voter connect token — the one credential a voter channel mints
/// and the operator pastes into <c>codon use device</c> or <c>codon use worker</c>.
///
/// Wire form: <c>codon1_&lt;base64url(json payload)&gt;.&lt;secret&gt;</c>.
/// The payload carries the voter/worker lifecycle <see cref="System.Guid"/>, the credential
/// <c>kind</c> (<c>"device"</c> or <c>"worker"</c>), and the issuing node's server +
/// gateway URLs, so a remote operator can connect without first knowing the
/// deployment.
/// </summary>
public static class ConnectToken
{
    public const int Version = 1;
    public const string Prefix = "codon1_";
    public const string DeviceKind = "device";
    public const string WorkerKind = "worker";
    public const int MaxLength = 2048;

    /// <summary>Formats the wire token. <paramref name="secret"/> is the bearer value
    /// appended after the payload; <paramref name="id"/> is the lifecycle
    /// <see cref="System.Guid"/> it authenticates.</summary>
    public static string Format(Guid id, string kind, string serverUrl, string gatewayUrl, string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secret);
        string server = NormalizeUrl(serverUrl);
        string gateway = NormalizeUrl(gatewayUrl);
        // The match is ordinal and case-sensitive, so "Device" is rejected.
        if (kind != DeviceKind && kind != WorkerKind)
        {
            throw new ArgumentException($"The token kind must be '{DeviceKind}' or '{WorkerKind}'.", nameof(kind));
        }

        using MemoryStream buffer = new();
        // Disposing the writer flushes its output into buffer. ToArray at the return must come
        // after this block, or the payload would be empty or cut short.
        using (Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", Version);
            writer.WriteString("id", id.ToString("D"));
            writer.WriteString("k", kind);
            writer.WriteString("s", server);
            writer.WriteString("g", gateway);
            writer.WriteEndObject();
        }

        return Prefix + EncodeBase64Url(buffer.ToArray()) + "." + secret;
    }

    /// <summary>
    /// Parses a wire token without verifying its secret — a structural check for the
    /// client's own display and diagnostics. The part after the dot is returned as
    /// <see cref="ConnectTokenParts.Secret"/>.
    /// </summary>
    public static bool TryParse(string? token, out ConnectTokenParts? parts)
    {
        parts = null;
        // The length cap is checked before any decoding, which bounds the work done on pasted
        // input.
        if (token is null || token.Length > MaxLength || token.Length == 0 || !token.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The search starts after the prefix and takes the first dot. Base64url never contains a
        // dot, so any later dots stay part of the secret.
        int dot = token.IndexOf('.', Prefix.Length);
        // This also rejects -1 (no dot) and an empty payload right after the prefix.
        if (dot <= Prefix.Length)
        {
            return false;
        }

        string encodedPayload = token[Prefix.Length..dot];
        string encodedSig = token[(dot + 1)..];
        if (encodedSig.Length == 0)
        {
            return false;
        }

        byte[]? json = DecodeBase64Url(encodedPayload);
        if (json is null)
        {
            return false;
        }

        if (!TryReadPayload(json, out Guid id, out string? kind, out string? serverUrl, out string? gatewayUrl))
        {
            return false;
        }

        // Re-normalizing keeps parsed URLs in the same form Format writes. It cannot throw here
        // because blank URLs were already rejected.
        parts = new ConnectTokenParts(
            id,
            kind!,
            NormalizeUrl(serverUrl!),
            NormalizeUrl(gatewayUrl!),
            encodedSig);
        return true;
    }

    private static bool TryReadPayload(byte[] json, out Guid id, out string? kind, out string? serverUrl, out string? gatewayUrl)
    {
        id = Guid.Empty;
        kind = string.Empty;
        serverUrl = string.Empty;
        gatewayUrl = string.Empty;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // Only a payload whose integer "v" equals Version is accepted.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("v", out JsonElement v)
                || v.ValueKind != JsonValueKind.Number
                || !v.TryGetInt32(out int version)
                || version != Version
                || !root.TryGetProperty("id", out JsonElement idElement)
                || idElement.ValueKind != JsonValueKind.String
                || !Guid.TryParse(idElement.GetString(), out id)
                || !root.TryGetProperty("k", out JsonElement k)
                || k.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            string? k2 = k.GetString();
            if (k2 != DeviceKind && k2 != WorkerKind)
            {
                return false;
            }

            if (!root.TryGetProperty("s", out JsonElement s)
                || s.ValueKind != JsonValueKind.String
                || s.GetString() is not { } s2
                || !root.TryGetProperty("g", out JsonElement g)
                || g.ValueKind != JsonValueKind.String
                || g.GetString() is not { } g2
                || string.IsNullOrWhiteSpace(s2)
                || string.IsNullOrWhiteSpace(g2))
            {
                return false;
            }

            kind = k2;
            serverUrl = s2;
            gatewayUrl = g2;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The secret part of a unified token, without verifying it. Returns the input
    /// unchanged when it is not a unified token — the caller then treats it as a raw secret.</summary>
    public static string ExtractSecret(string presented)
    {
        // Any string that fails TryParse, including a bare secret, is returned as is.
        return TryParse(presented, out ConnectTokenParts? parts)
            ? parts!.Secret
            : presented;
    }

    public static string NormalizeUrl(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        return url.Trim().TrimEnd('/');
    }

    public static bool IsLoopbackUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        return uri.IsLoopback
               || (IPAddress.TryParse(uri.DnsSafeHost, out IPAddress? address) && IPAddress.IsLoopback(address));
    }

    private static string EncodeBase64Url(ReadOnlySpan<byte> data)
    {
        // Removing padding and swapping '+' and '/' keeps the payload free of '=', '+', '/' and
        // '.', so the first dot always ends it.
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[]? DecodeBase64Url(string value)
    {
        string normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding stripped on encode. A 10-character payload gets (4 - 2) % 4 =
        // 2, and a multiple of 4 gets none.
        int padding = (4 - normalized.Length % 4) % 4;
        try
        {
            return Convert.FromBase64String(normalized.PadRight(normalized.Length + padding, '='));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
