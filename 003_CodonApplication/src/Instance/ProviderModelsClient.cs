using System.Net.Http.Headers;
using System.Text.Json;
using Codon.Contracts.Instance;
using Codon.Domain.Common;

namespace Codon.Application.Instance;

/// <summary>
/// Lists a chat-completions provider's models from its <c>GET {base}/models</c> endpoint for
/// the Instance settings pickers, reading the OpenAI models shape.
///
/// <para>Transport and HTTP failures come back as a <see cref="ProviderModelsException"/>; a body
/// in an unexpected shape yields an empty list with a reason the page can show. A read that
/// returned is cached per base URL and key for a minute, because the picker asks on every
/// settings visit and the provider's catalog rarely moves while a page is open. A transient
/// network failure is never remembered.</para>
/// </summary>
public sealed class ProviderModelsClient(IHttpClientFactory clients)
{
    /// <summary>The named factory client this reads through.</summary>
    public const string ClientName = "provider-models";

    /// <summary>Hard ceiling per call, so a hanging provider never stalls the settings page.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(1);
    private static readonly string TimeoutMessage =
        "The model provider did not respond in time. Check that the base URL is reachable and try again.";

    private const int MaxCacheEntries = 16;

    private readonly object _gate = new();
    private readonly Dictionary<string, (DateTimeOffset At, ProviderModelsResult Result)> _cache =
        new(StringComparer.Ordinal);

    public Task<ProviderModelsResult> GetModelsAsync(
        string baseUrl, string? apiKey, bool forceRefresh, CancellationToken cancellationToken)
    {
        var url = RequireBaseUrl(baseUrl);
        // forceRefresh skips only the cache read; the fresh answer is still stored, so it replaces
        // the old entry for the next minute.
        if (!forceRefresh && Find(url, apiKey) is { } cached)
            return Task.FromResult(cached);

        return FetchAndCacheAsync(url, apiKey, cancellationToken);
    }

    private async Task<ProviderModelsResult> FetchAndCacheAsync(
        Uri baseUrl, string? apiKey, CancellationToken cancellationToken)
    {
        // Store runs only after FetchAsync returns, so a thrown ProviderModelsException is never
        // cached. A wrong-shape or empty result is returned, not thrown, so it is cached.
        var result = await FetchAsync(baseUrl, apiKey, cancellationToken);
        Store(baseUrl, apiKey, result);
        return result;
    }

    private async Task<ProviderModelsResult> FetchAsync(
        Uri baseUrl, string? apiKey, CancellationToken cancellationToken)
    {
        using var client = clients.CreateClient(ClientName);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUrl.OriginalString + "/models"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // When a key is given it goes as an `Authorization: Bearer` header.
        if (!string.IsNullOrEmpty(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        try
        {
            using var response = await client.SendAsync(request, cancellationToken);
            // The body is read before the status check so an error message can quote it.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Redact runs before Truncate, so a key that straddles the 200-character cut is
                // already masked and no part of it shows.
                throw new ProviderModelsException(
                    ProviderModelsFailure.ProviderError,
                    ($"The model provider answered {(int)response.StatusCode} {response.StatusCode}. " +
                     Truncate(Redact(body, apiKey), 200)).TrimEnd());
            }

            return ParseModels(body);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Our ceiling fired rather than the caller — the provider is slow or unreachable.
            throw new ProviderModelsException(ProviderModelsFailure.Timeout, TimeoutMessage);
        }
        catch (HttpRequestException transport)
        {
            // A timeout surfacing as the inner exception of a transport failure is still reported
            // as Timeout, not Unreachable.
            var timedOut = transport.InnerException is OperationCanceledException;
            throw new ProviderModelsException(
                timedOut ? ProviderModelsFailure.Timeout : ProviderModelsFailure.Unreachable,
                timedOut
                    ? TimeoutMessage
                    : $"The model provider at {baseUrl.Host}:{baseUrl.Port} could not be reached " +
                      $"({Truncate(transport.Message, 200)}). Check the base URL and network.");
        }
    }

    /// <summary>Checks that the base URL is an absolute http(s) URL, without a trailing slash.</summary>
    public static Uri RequireBaseUrl(string? baseUrl)
    {
        // Configuration problems throw DomainException, not ProviderModelsException, and nothing
        // is fetched or cached.
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new DomainException("No model provider base URL is configured.");

        if (!Uri.TryCreate(baseUrl.TrimEnd('/'), UriKind.Absolute, out var url) ||
            url.Scheme is not ("http" or "https"))
        {
            throw new DomainException($"The model provider base URL '{baseUrl}' is not a valid http(s) URL.");
        }

        return url;
    }

    // Reads the OpenAI `{ "data": [{ "id": ... }] }` shape, keeping each distinct non-blank id once.
    private static ProviderModelsResult ParseModels(string body)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            // Invalid JSON throws and so is never cached. Valid JSON in the wrong shape returns
            // below and is cached.
            throw new ProviderModelsException(
                ProviderModelsFailure.Unparseable,
                "The model provider returned a body that is not valid JSON, so its models could not be listed.");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("data", out var entries) ||
                entries.ValueKind != JsonValueKind.Array)
            {
                // An empty list always carries a reason; a non-empty list has a null reason.
                return new ProviderModelsResult(
                    [],
                    "The model provider's response was not in the OpenAI models shape, so no models were listed.");
            }

            var ids = new List<string>();
            foreach (var entry in entries.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object ||
                    !entry.TryGetProperty("id", out var id) ||
                    id.ValueKind != JsonValueKind.String ||
                    string.IsNullOrWhiteSpace(id.GetString()) ||
                    ids.Contains(id.GetString()!))
                {
                    continue;
                }

                ids.Add(id.GetString()!);
            }

            return ids.Count > 0
                ? new ProviderModelsResult(ids, null)
                : new ProviderModelsResult([], "The model provider's response contained no recognizable model ids.");
        }
    }

    private ProviderModelsResult? Find(Uri baseUrl, string? apiKey)
    {
        // An expired entry reads as a miss but stays in the dictionary until the next Store prunes
        // it.
        lock (_gate)
            return _cache.TryGetValue(Key(baseUrl, apiKey), out var entry) &&
                   DateTimeOffset.UtcNow - entry.At < CacheLifetime
                ? entry.Result
                : null;
    }

    private void Store(Uri baseUrl, string? apiKey, ProviderModelsResult result)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            // Expired entries go first, so the Clear below fires only when 16 unexpired entries
            // remain.
            foreach (var stale in _cache.Where(entry => now - entry.Value.At >= CacheLifetime).Select(entry => entry.Key).ToList())
                _cache.Remove(stale);

            // Bounded without bookkeeping: a handful of base URLs cover every configuration
            // a deployment can have, so an over-full cache simply starts over.
            if (_cache.Count >= MaxCacheEntries)
                _cache.Clear();

            // Overwriting an existing key also resets its timestamp.
            _cache[Key(baseUrl, apiKey)] = (now, result);
        }
    }

    private static string Redact(string body, string? apiKey) =>
        string.IsNullOrEmpty(apiKey) ? body : body.Replace(apiKey, "******");

    // The key is part of the identity: "bad key" and "right key" must never share a remembered
    // answer. Ordinal on both sides, so nul cannot appear in a URL and cannot collide with a real key.
    private static string Key(Uri url, string? apiKey) => url.OriginalString + "\0" + (apiKey ?? string.Empty);

    /// <summary>
    /// The ellipsis is added after the cut, so the result can be maxLength + 1 characters.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "…";
    }
}
