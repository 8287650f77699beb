using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Codon.Application.Instance;
using Codon.Contracts.Storage;
using Microsoft.Extensions.Options;

namespace Codon.Application.Storage;

/// <summary>Talks to the companion helper that owns the runtime host's disk.</summary>
/// <remarks>Both the free space and any deletion are asked of the helper over HTTP,
/// authenticated with the configured bearer secret. When the helper is not
/// configured or cannot be reached, the caller gets an answer saying so rather
/// than an exception.</remarks>
public sealed class HostUsageClient : IHostUsageClient
{
    /// <summary>The <c>IHttpClientFactory</c> name the helper's client is created under.</summary>
    public const string ClientName = "host-cleanup";

    /// <summary>The header carrying who asked. Not authentication, which is the
    /// bearer token, but attribution for the helper.</summary>
    public const string ActorHeader = "X-Codon-Actor";

    /// <summary>What the helper records when the caller did not say who asked.</summary>
    public const string DefaultActor = "codon-app";

    /// <summary>The longer timeout meant for a reclaim, which the caller waits on
    /// from a button rather than a list page.</summary>
    public static readonly TimeSpan ReclaimTimeout = TimeSpan.FromMinutes(10);

    private readonly IHttpClientFactory clients;
    private readonly IInstanceSettingsAccessor settings;
    private readonly IOptions<StorageOptions> fallback;

    public HostUsageClient(
        IHttpClientFactory factory,
        IInstanceSettingsAccessor settings,
        IOptions<StorageOptions> options)
    {
        clients = factory;
        this.settings = settings;
        fallback = options;
    }

    public async Task<HostUsageView?> GetUsageAsync(CancellationToken cancellationToken)
    {
        // The endpoint is read on every call, so a change to the stored instance settings applies
        // to the next request.
        Endpoint endpoint = await ResolveEndpointAsync(cancellationToken).ConfigureAwait(false);
        // A blank URL or secret means "not configured". That is returned as null rather than as an
        // exception.
        if (!Configured(endpoint))
        {
            return null;
        }

        HttpClient client = CreateClient(endpoint);
        try
        {
            HttpResponseMessage response = await client
                .GetAsync("usage", cancellationToken)
                .ConfigureAwait(false);
            // A non-success status returns null, the same answer as an unreachable helper.
            return response.IsSuccessStatusCode
                ? await response.Content
                    .ReadFromJsonAsync<HostUsageView>(cancellationToken)
                    .ConfigureAwait(false)
                : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Token cancellation and the HttpClient timeout both surface as TaskCanceledException,
            // so both end here as null.
            return null;
        }
    }

    public async Task<HostReclaimDelivery> ReclaimAsync(
        IReadOnlyList<string> scopes,
        string? actor,
        CancellationToken cancellationToken)
    {
        Endpoint endpoint = await ResolveEndpointAsync(cancellationToken).ConfigureAwait(false);
        if (!Configured(endpoint))
        {
            return new HostReclaimDelivery(
                false,
                null,
                "the host cleanup helper is not configured");
        }

        HttpClient client = CreateClient(endpoint);
        // A blank actor, or one over 128 characters, is recorded as DefaultActor.
        // IHttpClientFactory hands out a new HttpClient per call, so this header stays on this
        // request's client.
        client.DefaultRequestHeaders.Add(
            ActorHeader,
            string.IsNullOrWhiteSpace(actor) || actor.Length > 128 ? DefaultActor : actor);

        try
        {
            HttpResponseMessage response = await client
                .PostAsJsonAsync("reclaim", new ReclaimRequest(scopes), cancellationToken)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                ReclaimResultView? result = await response.Content
                    .ReadFromJsonAsync<ReclaimResultView>(cancellationToken)
                    .ConfigureAwait(false);
                // Applied is true once the helper accepts the request, even when the body reads as
                // JSON null.
                return new HostReclaimDelivery(true, result, null);
            }

            // The helper's own message is preferred. Otherwise only the status is reported, e.g.
            // "the host cleanup helper answered 403".
            string? message = await ReadErrorAsync(response, cancellationToken)
                .ConfigureAwait(false);
            return new HostReclaimDelivery(
                false,
                null,
                message ?? $"the host cleanup helper answered {(int)response.StatusCode}");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new HostReclaimDelivery(
                false,
                null,
                "the host cleanup helper is unreachable");
        }
    }

    private static async Task<string?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.Content is null)
        {
            return null;
        }

        try
        {
            // A body that is not the error envelope throws JsonException. That gives null here,
            // and the caller falls back to the status-code message.
            ErrorBody? body = await response.Content
                .ReadFromJsonAsync<ErrorBody>(cancellationToken)
                .ConfigureAwait(false);
            return body?.Error;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<Endpoint> ResolveEndpointAsync(CancellationToken cancellationToken)
    {
        try
        {
            StorageOptions configured = await settings
                .GetStorageAsync(cancellationToken)
                .ConfigureAwait(false);
            return new Endpoint(configured.HelperUrl, configured.HelperSecret);
        }
        catch (Exception)
        {
            // Any failure to read the stored settings falls back to the StorageOptions bound at
            // startup.
            return new Endpoint(fallback.Value.HelperUrl, fallback.Value.HelperSecret);
        }
    }

    private HttpClient CreateClient(Endpoint endpoint)
    {
        HttpClient client = clients.CreateClient(ClientName);
        client.BaseAddress = new Uri(endpoint.Url.TrimEnd('/') + "/");
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", endpoint.Secret);
        return client;
    }

    private static bool Configured(Endpoint endpoint) =>
        !string.IsNullOrWhiteSpace(endpoint.Secret) && !string.IsNullOrWhiteSpace(endpoint.Url);

    /// <summary>The helper's error envelope; only the message is read.</summary>
    private sealed class ErrorBody
    {
        public ErrorBody(string error)
        {
            Error = error;
        }

        [JsonPropertyName("error")]
        public string Error { get; }
    }

    private sealed record Endpoint(string Url, string Secret);
}
