/*
 * Calls the Codon server's assistant endpoints for the CLI and turns every failure into an
 * AssistantHttpError. Each public method builds a route relative to _base and goes through
 * ReadAsync when it needs a JSON answer, or straight to SendAsync when it discards the body.
 * SendAsync attaches the bearer token, maps transport failures to Unreachable and non-success
 * statuses to a kind, taking the detail text from DetailAsync. ReadAsync then deserializes the
 * body, and UserMessage later turns the kind and detail into text for the operator.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Codon.Contracts.Assistant;

namespace Codon.Cli;

/// <summary>
/// A failed assistant call, sorted into a <see cref="AssistantErrorKind"/> so callers can decide
/// whether to stop, retry or only report it.
/// </summary>
internal sealed class AssistantHttpError(AssistantErrorKind kind, string detail)
    : Exception($"{kind}: {detail}")
{
    /// <summary>
    /// Kind picks the wording in UserMessage; both values also appear in the exception's Message as
    /// "kind: detail".
    /// </summary>
    public AssistantErrorKind Kind { get; } = kind;

    public string Detail { get; } = detail;

    /// <summary>What to tell the operator about this failure against <paramref name="server"/>.</summary>
    public string UserMessage(Uri server)
    {
        var where = Program.Display(server);
        // Detail can hold text taken from the server's response body, so it goes through
        // TerminalText.Sanitize before it reaches the terminal.
        var detail = TerminalText.Sanitize(Detail);
        // The Unauthorized and RateLimited texts leave the detail out; a kind without its own arm,
        // such as Failed, gets the generic text.
        return Kind switch
        {
            AssistantErrorKind.Unreachable => $"Could not reach {where}: {detail}",
            AssistantErrorKind.Unauthorized =>
                $"Your token for {where} is invalid or revoked. Run 'codon auth logout' and log in again.",
            AssistantErrorKind.AccessDenied => $"You do not have access to this on {where}: {detail}",
            AssistantErrorKind.NotFound => $"Not found on {where}: {detail}",
            AssistantErrorKind.BadRequest => $"{where} could not accept the request: {detail}",
            AssistantErrorKind.RateLimited => $"{where} is rate-limiting this network; try again in a minute.",
            AssistantErrorKind.Rejected => $"{where} refused: {detail}",
            _ => $"The assistant request to {where} failed: {detail}",
        };
    }
}

/// <summary>
/// The assistant's REST surface on the Codon server, authenticated with the device token as a
/// bearer. Every failure, including an unreachable server, surfaces as an <see cref="AssistantHttpError"/>;
/// only the caller's own cancellation stays an <see cref="OperationCanceledException"/>.
/// </summary>
internal sealed class AssistantClient(Uri server, string token) : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, for both request bodies and
    /// answers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One HttpClient per instance, released by Dispose.
    /// </summary>
    private readonly HttpClient _http = new();
    // Built like DeviceAuthClient's URLs, so a base path on the server is kept.
    private readonly string _base = server.GetLeftPart(UriPartial.Authority) + server.AbsolutePath.TrimEnd('/') + "/";

    /// <summary>
    /// The project id is escaped so it stays one path segment; "a/b" becomes "a%2Fb".
    /// </summary>
    public async Task<IReadOnlyList<ConversationSummary>> ListConversationsAsync(string projectId, CancellationToken cancellationToken)
        => await ReadAsync<ConversationSummary[]>(HttpMethod.Get,
            $"api/projects/{Uri.EscapeDataString(projectId)}/assistant/conversations", null, cancellationToken);

    /// <summary>
    /// The server wraps the new conversation's id in an object, and only that id is returned.
    /// </summary>
    public async Task<Guid> StartConversationAsync(string projectId, string? title, CancellationToken cancellationToken)
        => (await ReadAsync<Started>(HttpMethod.Post,
            $"api/projects/{Uri.EscapeDataString(projectId)}/assistant/conversations",
            JsonContent.Create(new StartConversationRequest(title), options: Json), cancellationToken)).Id;

    public Task<ConversationDetail> GetConversationAsync(Guid conversationId, CancellationToken cancellationToken)
        => ReadAsync<ConversationDetail>(HttpMethod.Get, $"api/assistant/conversations/{conversationId}", null, cancellationToken);

    /// <summary>Posts a message; the answer is the id of the run it started.</summary>
    public async Task<Guid> SendMessageAsync(Guid conversationId, string text, CancellationToken cancellationToken)
        => (await ReadAsync<Sent>(HttpMethod.Post, $"api/assistant/conversations/{conversationId}/messages",
            JsonContent.Create(new SendMessageRequest(text), options: Json), cancellationToken)).RunId;

    public async Task CancelRunAsync(Guid runId, CancellationToken cancellationToken)
    {
        // The body is ignored and the response is disposed at once, but a failure status still
        // throws from SendAsync.
        using var _ = await SendAsync(HttpMethod.Post, $"api/assistant/runs/{runId}/cancel", null, cancellationToken);
    }

    public async Task AnswerQuestionAsync(Guid conversationId, AssistantAnswerSet answers, CancellationToken cancellationToken)
    {
        using var _ = await SendAsync(HttpMethod.Post, $"api/assistant/conversations/{conversationId}/answers",
            JsonContent.Create(new AnswerQuestionRequest(answers.QuestionId, answers.Answers), options: Json),
            cancellationToken);
    }

    public void Dispose() => _http.Dispose();

    private async Task<T> ReadAsync<T>(HttpMethod method, string route, HttpContent? content, CancellationToken cancellationToken)
    {
        // The response is disposed once the body is read, whether or not reading succeeds.
        using var response = await SendAsync(method, route, content, cancellationToken);
        try
        {
            // A body that is the JSON literal null deserializes to null and becomes a Failed
            // error.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                ?? throw new AssistantHttpError(AssistantErrorKind.Failed, "the server sent an empty answer");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
        {
            // Cancellation is not in the filter, so it still propagates as
            // OperationCanceledException.
            throw new AssistantHttpError(AssistantErrorKind.Failed, $"the server's answer could not be read: {ex.Message}");
        }
    }

    /// <summary>Sends one request; a non-success status becomes an error carrying the server's <c>detail</c>.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, HttpContent? content, CancellationToken cancellationToken)
    {
        // The request is disposed after sending, and its content goes with it.
        using var request = new HttpRequestMessage(method, _base + route) { Content = content };
        request.Headers.Authorization = new("Bearer", token);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A timeout throws the same type as the caller's cancellation; only the latter propagates.
            throw new AssistantHttpError(AssistantErrorKind.Unreachable, ex.Message);
        }

        // On success the caller owns the response and must dispose it.
        if (response.IsSuccessStatusCode)
            return response;

        // A failing response is disposed here, after its detail has been read.
        using (response)
        {
            var detail = await DetailAsync(response, cancellationToken);
            // For example, 409 becomes Rejected and 500 becomes Failed.
            throw new AssistantHttpError(response.StatusCode switch
            {
                HttpStatusCode.BadRequest => AssistantErrorKind.BadRequest,
                HttpStatusCode.Unauthorized => AssistantErrorKind.Unauthorized,
                HttpStatusCode.Forbidden => AssistantErrorKind.Forbidden,
                HttpStatusCode.NotFound => AssistantErrorKind.NotFound,
                HttpStatusCode.Conflict => AssistantErrorKind.Rejected,
                HttpStatusCode.TooManyRequests => AssistantErrorKind.RateLimited,
                _ => AssistantErrorKind.Failed,
            }, detail);
        }
    }

    /// <summary>The problem body's <c>detail</c>, or the bare status when there is none.</summary>
    private static async Task<string> DetailAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // An empty or non-JSON body makes Parse throw a JsonException, which is caught; a 502
            // with an HTML page then gives "server responded 502".
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.String)
                return detail.GetString()!;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException)
        {
        }

        return $"server responded {(int)response.StatusCode}";
    }

    /// <summary>
    /// These records mirror the server's answers for starting a conversation and sending a message.
    /// </summary>
    private sealed record Started(Guid Id);

    private sealed record Sent(Guid RunId);
}
