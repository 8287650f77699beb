// Stand-in for the Codon server, which is not among the parts and is not rebuilt: the assistant's
// REST routes and SignalR hub, kept in memory. A sent message starts a run that streams the text
// back; a message starting "ask:" first asks that question and streams back the answer.
using System.Text.Json;
using System.Text.RegularExpressions;
using Codon.Contracts.Assistant;
using Microsoft.AspNetCore.SignalR;

namespace Codon.StandIn.Server;

/// <summary>A client joins a conversation here and then hears its "message" and "runEvent" calls.</summary>
public sealed class AssistantHub(Conversations conversations) : Hub
{
    public async Task<bool> JoinConversation(string conversationId)
    {
        if (Guid.TryParse(conversationId, out var id) && conversations.Exists(id))
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, id.ToString());
            return true;
        }
        // 0 is ConversationNotFound; the reason goes out before the false.
        await Clients.Caller.SendAsync("joinConversationFailed", 0);
        return false;
    }
}

public sealed class Conversations(IHubContext<AssistantHub> hub)
{
    private sealed class Conversation(Guid id, string projectId, string? title)
    {
        public Guid Id => id;
        public string ProjectId => projectId;
        public string? Title => title;
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
        public List<ChatMessageView> Messages { get; } = [];
        public List<RunEventView> History { get; } = [];
        public List<EndedRunView> Ended { get; } = [];
        public Run? Active { get; set; }
    }

    private sealed class Run(Conversation conversation)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Conversation Conversation => conversation;
        public List<RunEventView> Events { get; } = [];
        public CancellationTokenSource Stop { get; } = new();
        public TaskCompletionSource<AssistantAnswerSet> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string? QuestionId { get; set; }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly IResult NoConversation = Results.Problem("No such conversation.", statusCode: 404);
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Conversation> _conversations = [];
    private readonly Dictionary<Guid, Run> _runs = [];

    public static void Map(WebApplication app)
    {
        var c = app.Services.GetRequiredService<Conversations>();
        app.MapGet("/api/projects/{projectId}/assistant/conversations", (string projectId) => c.List(projectId));
        app.MapPost("/api/projects/{projectId}/assistant/conversations",
            (string projectId, StartConversationRequest request) => new { id = c.Start(projectId, request.Title) });
        app.MapGet("/api/assistant/conversations/{id:guid}", (Guid id) => c.Detail(id));
        app.MapPost("/api/assistant/conversations/{id:guid}/messages", (Guid id, SendMessageRequest request) => c.Send(id, request.Text));
        app.MapPost("/api/assistant/runs/{runId:guid}/cancel", (Guid runId) => c.Cancel(runId));
        app.MapPost("/api/assistant/conversations/{id:guid}/answers", (Guid id, AnswerQuestionRequest request) => c.Answer(id, request));
    }

    public bool Exists(Guid id)
    {
        lock (_gate) return _conversations.ContainsKey(id);
    }

    private ConversationSummary[] List(string projectId)
    {
        lock (_gate)
            return [.. _conversations.Values.Where(c => c.ProjectId == projectId)
                .Select(c => new ConversationSummary(c.Id, c.Title, c.CreatedAt, c.UpdatedAt))];
    }

    // A project has one conversation: starting again returns the one it has. A blank or missing
    // title becomes "Assistant"; others are trimmed.
    private Guid Start(string projectId, string? title)
    {
        lock (_gate)
        {
            if (_conversations.Values.FirstOrDefault(c => c.ProjectId == projectId) is { } existing) return existing.Id;
            var conversation = new Conversation(Guid.NewGuid(), projectId, string.IsNullOrWhiteSpace(title) ? "Assistant" : title.Trim());
            _conversations[conversation.Id] = conversation;
            return conversation.Id;
        }
    }

    private IResult Detail(Guid id)
    {
        lock (_gate)
        {
            if (!_conversations.TryGetValue(id, out var c)) return NoConversation;
            return Results.Ok(new ConversationDetail(c.Id, c.Title, [.. c.Messages],
                c.Active is { } run ? new ActiveRunView(run.Id, "Running") : null, [.. c.Active?.Events ?? []],
                [.. c.History], [.. c.Ended], null, null));
        }
    }

    private IResult Send(Guid id, string text)
    {
        Run run;
        ChatMessageView message;
        lock (_gate)
        {
            if (!_conversations.TryGetValue(id, out var c)) return NoConversation;
            if (c.Active is not null) return Results.Problem("A run is already active.", statusCode: 409);
            run = c.Active = new Run(c);
            _runs[run.Id] = run;
            message = AddMessage(c, "User", text, null);
        }
        _ = Task.Run(async () =>
        {
            await hub.Clients.Group(id.ToString()).SendAsync("message", message);
            await RunAsync(run, text);
        });
        return Results.Ok(new { runId = run.Id });
    }

    private IResult Cancel(Guid runId)
    {
        lock (_gate)
        {
            if (!_runs.TryGetValue(runId, out var run)) return Results.Problem("No such active run.", statusCode: 404);
            run.Stop.Cancel();
            return Results.NoContent();
        }
    }

    private IResult Answer(Guid id, AnswerQuestionRequest request)
    {
        Run run;
        lock (_gate)
        {
            if (!_conversations.TryGetValue(id, out var c)) return NoConversation;
            if (c.Active is not { } active || active.QuestionId != request.QuestionId)
                return Results.Problem("No open question with that id.", statusCode: 409);
            run = active;
            run.QuestionId = null;
        }
        run.Answer.TrySetResult(new AssistantAnswerSet(request.QuestionId, request.Answers));
        return Results.NoContent();
    }

    private async Task RunAsync(Run run, string text)
    {
        var token = run.Stop.Token;
        try
        {
            // The sender gets the run id and registers its wait before anything streams.
            await Task.Delay(100, token);
            var reply = text;
            if (text.StartsWith("ask:", StringComparison.Ordinal))
            {
                var question = new AssistantQuestionSet(Guid.NewGuid().ToString("N"),
                    [new AssistantQuestion("ask", text[4..].Trim(), string.Empty, [], false, true)]);
                lock (_gate) run.QuestionId = question.QuestionId;
                await EmitAsync(run, "QuestionAsked", data: JsonSerializer.Serialize(question, Json));
                var answers = await run.Answer.Task.WaitAsync(token);
                await EmitAsync(run, "QuestionAnswered", data: JsonSerializer.Serialize(answers, Json));
                reply = string.Join("; ", answers.Answers.Select(a => a.FreeformText ?? string.Join(", ", a.SelectedOptions)));
            }
            foreach (var piece in Regex.Split(reply, @"(?<=\s)"))
            {
                await EmitAsync(run, "TextDelta", piece);
                await Task.Delay(20, token);
            }
            ChatMessageView message;
            lock (_gate) message = AddMessage(run.Conversation, "Assistant", reply, run.Id);
            await hub.Clients.Group(run.Conversation.Id.ToString()).SendAsync("message", message);
            await EmitAsync(run, "Message", reply);
            await EmitAsync(run, "Completed");
            End(run, null);
        }
        catch (OperationCanceledException)
        {
            await EmitAsync(run, "Error", "The run was cancelled.");
            End(run, new EndedRunView(run.Id, "Ended", "Cancelled.", DateTimeOffset.UtcNow));
        }
    }

    // runEvent always goes out as an array.
    private async Task EmitAsync(Run run, string kind, string? text = null, string? data = null)
    {
        RunEventView view;
        lock (_gate)
        {
            view = new RunEventView(run.Id, run.Events.Count + 1, kind, text, null, data);
            run.Events.Add(view);
        }
        await hub.Clients.Group(run.Conversation.Id.ToString()).SendAsync("runEvent", new[] { view });
    }

    private void End(Run run, EndedRunView? ended)
    {
        lock (_gate)
        {
            var c = run.Conversation;
            c.History.AddRange(run.Events);
            if (ended is not null) c.Ended.Add(ended);
            c.Active = null;
            c.UpdatedAt = DateTimeOffset.UtcNow;
            _runs.Remove(run.Id);
        }
    }

    private static ChatMessageView AddMessage(Conversation c, string role, string text, Guid? runId)
    {
        var author = role == "User"
            ? new ChatAuthor(ServerTokens.UserName, ServerTokens.UserName, null)
            : new ChatAuthor("assistant", "Assistant", null);
        var message = new ChatMessageView(Guid.NewGuid(), c.Messages.Count + 1, role, text, author, runId, DateTimeOffset.UtcNow);
        c.Messages.Add(message);
        c.UpdatedAt = message.CreatedAt;
        return message;
    }
}
