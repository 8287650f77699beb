using System.Text.Json;
using Codon.Contracts.Assistant;
using Microsoft.AspNetCore.SignalR.Client;

namespace Codon.Cli;

/// <summary>
/// Wraps one SignalR hub connection for one conversation, turning hub calls into events; it joins
/// on connect and again after every automatic reconnect.
/// </summary>
internal sealed class AssistantStream : IAssistantConversationStream, IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Automatic reconnect tries three times, after 1, 5 and 30 seconds; after the last failed
    /// attempt the hub closes and Closed fires.
    /// </summary>
    private static readonly TimeSpan[] ReconnectDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30)];
    private readonly HubConnection _hub;
    private readonly Guid _conversationId;
    // Set before the connection is torn down on every path out, so the close a dispose
    // itself causes is never reported as a lost stream.
    private bool _stopped;
    // Why a JoinConversation answered false, as the server reported it; -1 while unknown.
    private int _joinFailure = -1;
    public const string RejoinAccessLost =
        "Reconnected, but you no longer have access to this conversation.";

    public static string ConnectFailure(Uri server, Exception exception) =>
        $"Could not connect to the assistant stream at {Program.Display(server)}: {exception.Message}";

    public event Action<ChatMessageView>? MessageReceived;
    public event Action<IReadOnlyList<RunEventView>>? RunEventsReceived;
    // Receives the refusal - null once the re-join itself succeeded, AccessDenied or
    // NotFound otherwise - so a handler that will never hear live messages again can
    // say so instead of replaying history as though that restored the link.
    public event Func<AssistantJoinFailure?, Task>? Reconnected;
    public event Action<Exception?>? ConnectionLost;

    public AssistantJoinFailure? JoinFailure =>
        _joinFailure < 0 ? null : (AssistantJoinFailure)_joinFailure;

    public Guid ConversationId => _conversationId;

    public static async Task<AssistantStream> ConnectAsync(Uri server, string token,
        Guid conversationId, CancellationToken cancellationToken)
    {
        var hub = new HubConnectionBuilder()
            .WithUrl(HubUrl(server), options => options.Headers.Add(
                "Authorization", $"Bearer {token}"))
            .WithAutomaticReconnect(ReconnectDelays)
            .Build();
        var stream = new AssistantStream(hub, conversationId);
        hub.On<ChatMessageView>("message", stream.OnMessage);
        hub.On<JsonElement>("runEvent", stream.OnRunEvents);
        // Registered before StartAsync: the refusal reason must be recorded by the time
        // JoinConversation returns false, or the connect path reads it as not found.
        hub.On<JsonElement>("joinConversationFailed", stream.OnJoinRefused);
        hub.Reconnected += _ => stream.OnReconnectedAsync();
        hub.Closed += error => stream.OnClosed(error);
        try
        {
            await hub.StartAsync(cancellationToken);
            if (!await hub.InvokeAsync<bool>(
                    "JoinConversation", conversationId.ToString(), cancellationToken))
            {
                // The hub reports false rather than throwing; a false without a
                // reported denial reads as not found.
                var reason = stream.JoinFailure;
                throw new AssistantHttpError(
                    reason is AssistantJoinFailure.AccessDenied
                        ? AssistantErrorKind.Forbidden : AssistantErrorKind.NotFound,
                    conversationId.ToString());
            }
            return stream;
        }
        catch
        {
            await stream.DisposeAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        Volatile.Write(ref _stopped, true);
        // Handlers are cleared before the hub is disposed so a late callback finds no subscriber.
        MessageReceived = null;
        RunEventsReceived = null;
        Reconnected = null;
        ConnectionLost = null;
        await _hub.DisposeAsync();
    }

    private AssistantStream(HubConnection hub, Guid conversationId) =>
        (_hub, _conversationId) = (hub, conversationId);

    private const string HubPath = "/hubs/assistant";

    private static string HubUrl(Uri server) =>
        server.GetLeftPart(UriPartial.Authority) + server.AbsolutePath.TrimEnd('/') + HubPath;

    private void OnMessage(ChatMessageView message) => MessageReceived?.Invoke(message);

    private Task OnClosed(Exception? error)
    {
        if (Volatile.Read(ref _stopped)) return Task.CompletedTask;
        ConnectionLost?.Invoke(error);
        return Task.CompletedTask;
    }

    private void OnRunEvents(JsonElement payload)
    {
        // Non-array payloads are ignored and null items skipped; a batch with nothing left raises
        // no event.
        if (payload.ValueKind != JsonValueKind.Array) return;
        var events = new List<RunEventView>();
        foreach (var item in payload.EnumerateArray())
        {
            var runEvent = JsonSerializer.Deserialize<RunEventView>(item, Json);
            if (runEvent is not null) events.Add(runEvent);
        }
        if (events.Count > 0) RunEventsReceived?.Invoke(events);
    }

    // Stored under Volatile.Write: this write comes from a different thread than
    // the property's reader.
    private void OnJoinRefused(JsonElement payload)
    {
        var reason = ReasonOf(payload);
        // Unrecognised numbers leave the stored value as it was, so JoinFailure stays null when
        // nothing valid was reported. The value is never reset, so a later refusal without a
        // reason reports the last recorded one.
        if (Enum.IsDefined(typeof(AssistantJoinFailure), reason))
            Volatile.Write(ref _joinFailure, reason);
    }

    // AssistantJoinFailure's value, or -1 when the payload carries no number.
    private static int ReasonOf(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.Array)
            return payload.GetArrayLength() > 0 && payload[0].ValueKind == JsonValueKind.Number
                ? payload[0].GetInt32() : -1;
        return payload.ValueKind == JsonValueKind.Number ? payload.GetInt32() : -1;
    }

    // A failed re-join means this connection no longer carries this conversation.
    private async Task OnReconnectedAsync()
    {
        AssistantJoinFailure? failure = null;
        try
        {
            if (!await _hub.InvokeAsync<bool>("JoinConversation", _conversationId.ToString()))
                failure = JoinFailure ?? AssistantJoinFailure.ConversationNotFound;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            failure = JoinFailure ?? AssistantJoinFailure.ConversationNotFound;
        }
        // Read once into a local so a dispose nulling the event cannot race the null check.
        if (Reconnected is { } reconnected) await reconnected(failure);
    }
}
