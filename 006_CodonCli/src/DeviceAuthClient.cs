using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Codon.Contracts.Delivery;

namespace Codon.Cli;

/// <summary>
/// HTTP client for device auth verification and connect config fetch — the CLI side
/// of ADR-035. The server identifies a login by its worker token alone
/// (<c>Authorization: Bearer</c>, base64url); <c>userName</c> is the fixed
/// account every worker token belongs to, and <c>username</c> (CLI)
/// is a display label only. Reachability is assumed via Tailscale — a rate-limited
/// request is retried, but there is no offline path.
/// </summary>
internal sealed class DeviceAuthClient : IDisposable
{
    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public DeviceAuthClient() : this(new HttpClientHandler())
    {
    }

    /// <summary>Injectable for tests; defaults to a plain <see cref="HttpClientHandler"/>.</summary>
    internal DeviceAuthClient(HttpMessageHandler handler)
    {
        // The 15 s timeout applies to each send. With four sends plus retry waits, one call can
        // take well over a minute. An expired timeout surfaces as TaskCanceledException.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>Checks a worker token against the server. POSTs the token in the body to
    /// <c>/auth/device/verify</c>; a <c>200</c> answer carries the account it authenticates as.
    /// A <c>401</c> is a definitive "the server says no" (<see cref="VerifyStatus.Invalid"/>);
    /// anything short of a usable answer — a proxy/DPI block, DNS failure, timeout, rate limit,
    /// or 5xx — is <see cref="VerifyStatus.Unreachable"/> and says nothing about the token.</summary>
    public async Task<VerifyResult> VerifyAsync(Uri server, string token, CancellationToken cancellationToken)
    {
        var url = $"{server.GetLeftPart(UriPartial.Authority)}{server.AbsolutePath.TrimEnd('/')}/auth/device/verify";
        HttpResponseMessage response;
        try
        {
            // The factory builds fresh JSON content on every attempt, because a sent request and
            // its content cannot be reused.
            response = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new VerifyRequest(token), options: _jsonOptions),
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // This separates the caller's cancellation from the HttpClient timeout, which throws
            // the same TaskCanceledException type.
            if (cancellationToken.IsCancellationRequested)
                throw; // the caller's own cancellation is not a reachability problem
            return VerifyResult.Unreachable(ex.Message);
        }

        using (response)
        {
            // 401 is the only status that marks the token Invalid. A 429 only reaches the check
            // below once the retries are used up.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return VerifyResult.Invalid();

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return VerifyResult.Unreachable("the server is rate-limiting this network; try again in a minute");

            if (!response.IsSuccessStatusCode)
                return VerifyResult.Unreachable($"server responded {(int)response.StatusCode}");

            // A 200 whose body is JSON null or lacks fields still counts as Valid. The missing
            // values show as "unknown".
            VerifyResponse? body;
            try
            {
                body = await response.Content.ReadFromJsonAsync<VerifyResponse>(_jsonOptions, cancellationToken);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // A body that is not JSON (such as a proxy's challenge page) is no usable answer.
                return VerifyResult.Unreachable(ex.Message);
            }
            return VerifyResult.Valid(new VerifiedUser(
                Name: body?.UserName ?? "unknown",
                Label: body?.Label ?? "unknown"));
        }
    }

    /// <summary>Fetches the server's connectivity config (gateway + a minted GitHub token) for
    /// the current worker token. <c>GET /auth/connect/config</c> is worker-token-authenticated
    /// like every other connected-work call (ADR-048); it returns <c>null</c> when the server
    /// holds no config, the response cannot be read, or the server is unreachable — start/resume
    /// then fall back to the locally installed Copilot login.</summary>
    public async Task<ConnectConfig?> FetchConnectConfigAsync(Uri server, string token, CancellationToken cancellationToken)
    {
        // Built the same way as the verify URL, so a base path on the server is kept.
        var url = $"{server.GetLeftPart(UriPartial.Authority)}{server.AbsolutePath.TrimEnd('/')}/auth/connect/config";
        HttpResponseMessage response;
        try
        {
            // Here the token travels as a Bearer header, whereas verify sends it in the request
            // body.
            response = await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, url)
            {
                Headers = { Authorization = new("Bearer", token) },
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Timeouts and network failures return null, but the caller's own cancellation still
            // propagates.
            if (cancellationToken.IsCancellationRequested)
                throw; // the caller's own cancellation is not a reachability problem
            return null;
        }

        using (response)
        {
            // Every non-success status returns null. That includes 401 and a 429 that outlasted
            // the retries, so none of them raise an error here.
            if (!response.IsSuccessStatusCode)
                return null;

            try
            {
                return await response.Content.ReadFromJsonAsync<ConnectConfig>(_jsonOptions, cancellationToken);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // An unreadable config body is treated the same as no config.
                return null;
            }
        }
    }

    /// <summary>
    /// Sends the request, retrying a <c>429</c> up to <see cref="HttpRetry.MaxRetries"/> times
    /// after <see cref="HttpRetry.DelayFor"/> — a plan-login burst trips the same
    /// login tarpit the device link signs in through. <paramref name="createRequest"/>
    /// rebuilds the request each attempt (a sent <see cref="HttpRequestMessage"/> cannot be
    /// resent). Returns the final response, including a <c>429</c> that outlasted the retries.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(
        Func<HttpRequestMessage> createRequest,
        CancellationToken cancellationToken)
    {
        // The loop exits only by returning a response or by an exception. ShouldRetry caps it at
        // four sends.
        for (var attempt = 0; ; attempt++)
        {
            // Each attempt builds and disposes its own request message.
            using var request = createRequest();
            var response = await _http.SendAsync(request, cancellationToken);
            if (!HttpRetry.ShouldRetry(response, attempt))
                return response;
            // The wait honours the caller's token. Cancelling mid-wait throws
            // TaskCanceledException, which both callers rethrow.
            await Task.Delay(HttpRetry.DelayFor(response, attempt), cancellationToken);
        }
    }

    public void Dispose() => _http.Dispose();

    // ---- wire shapes ---------------------------------------------------------

    private sealed record VerifyRequest(string Token);

    /// <summary>
    /// Web defaults bind "userName" and "label" case-insensitively.
    /// </summary>
    private sealed record VerifyResponse(string UserName, string Label);
}
