#pragma warning disable CS9113
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Codon.Contracts.Assistant;

namespace Codon.Cli;

/// <summary>
/// Renders one conversation for one reader, as terminal text or as JSON lines, and tracks which
/// runs a caller is waiting on. The seen sets, waiters, writers and sub-agent buffers are touched
/// only under _writeLock, because hub callbacks and the caller's own calls can arrive on different
/// threads.
/// </summary>
internal sealed class AssistantSession
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AssistantClient _client;
    private readonly Guid _conversationId;
    private readonly string _myName;
    private readonly bool _json;
    private readonly object _writeLock = new();
    private CancellationToken _shutdown = CancellationToken.None;
    private readonly HashSet<Guid> _seenMessages = [];
    private readonly HashSet<string> _seenEvents = [];
    private readonly HashSet<Guid> _streamedRuns = [];
    private readonly HashSet<Guid> _cancelledRuns = [];
    private readonly Dictionary<Guid, TaskCompletionSource<RunOutcome>> _runEnded = [];
    private readonly Dictionary<Guid, (string Name, StringBuilder Output)> _subAgents = [];
    private TerminalText.Writer? _messageWriter;
    private TerminalText.Writer? _reasoningWriter;
    private Guid? _labeledRunId;
    private AssistantQuestionSet? _pendingQuestion;

    public event Func<AssistantQuestionSet, Task>? QuestionAsked;

    public Guid? ActiveRunId { get; private set; }

    public AssistantSession(AssistantClient client, Guid conversationId,
        string myName, bool json)
    {
        _client = client;
        _conversationId = conversationId;
        _myName = myName;
        _json = json;
    }

    public async Task OpenAsync(AssistantStream stream, ConversationDetail detail,
        CancellationToken cancellationToken)
    {
        // Kept for the history refresh that follows a reconnect.
        _shutdown = cancellationToken;
        stream.MessageReceived += OnMessage;
        stream.RunEventsReceived += OnRunEvents;
        stream.Reconnected += OnReconnected;
        Emit("conversation", new { id = detail.Id, title = detail.Title });
        Emit("history", detail);
        // Runs after the handlers are attached, so live traffic arriving meanwhile queues on
        // _writeLock and is deduplicated against the snapshot by message id and run:seq.
        Reapply(detail);
    }

    public async Task<Guid> SendAsync(string text, CancellationToken cancellationToken)
    {
        // Echoed locally in text mode; the same message coming back from the stream is suppressed
        // in OnMessage by author name.
        if (!_json) Print($"You: {text}");
        var runId = await _client.SendMessageAsync(_conversationId, text, cancellationToken);
        // Publishing the id and registering the waiter share one critical section with
        // Reapply's ActiveRunId/Waiter pair. Without it the waiter could land in
        // _runEnded behind a reconcile that has just finished evaluating; the reconcile
        // sees no active run, settles nothing, and the waiter hangs.
        lock (_writeLock)
        {
            ActiveRunId = runId;
            Waiter(runId);
        }
        return runId;
    }

    public async Task<RunOutcome> WaitUntilRunEndsAsync(Guid runId, CancellationToken cancellationToken)
    {
        TaskCompletionSource<RunOutcome> waiter;
        // A run whose end was already processed has no waiter left, so one created here settles
        // only through a later snapshot with no active run, Abort, or cancellation.
        lock (_writeLock) waiter = Waiter(runId);
        // A cancelled wait surfaces as a cancellation at the await.
        using var registration = cancellationToken.Register(() => waiter.TrySetCanceled());
        try
        {
            return await waiter.Task;
        }
        finally
        {
            // Removing both entries lets the same run id be waited on again without inheriting
            // this wait's waiter or cancelled flag.
            lock (_writeLock)
            {
                _runEnded.Remove(runId);
                _cancelledRuns.Remove(runId);
            }
        }
    }

    public async Task<bool> RequestCancelAsync(Guid runId, CancellationToken cancellationToken)
    {
        // Marked before the request goes out, so a terminal event that races the HTTP call is
        // still reported as cancelled.
        lock (_writeLock) _cancelledRuns.Add(runId);
        try
        {
            await _client.CancelRunAsync(runId, cancellationToken);
            return true;
        }
        catch (AssistantHttpError)
        {
            // The run may have finished a moment ago; the next wait observes that.
            return false;
        }
    }

    // Settles every outstanding wait as failed instead of leaving it to the channel.
    public void Abort()
    {
        lock (_writeLock)
        {
            // Copied first because the loop removes entries from the dictionary it walks.
            foreach (var (runId, waiter) in _runEnded.ToList())
            {
                waiter.TrySetResult(RunOutcome.Failed);
                _runEnded.Remove(runId);
            }
        }
    }

    public async Task AnswerAsync(AssistantAnswerSet answers, CancellationToken cancellationToken)
    {
        // The stream will report this accepted answer a moment from now; holding the
        // pending question until then would let a blank line read back its own answer.
        if (_pendingQuestion?.QuestionId == answers.QuestionId) _pendingQuestion = null;
        await _client.AnswerQuestionAsync(_conversationId, answers, cancellationToken);
    }

    // Called from SendAsync, Reapply and WaitUntilRunEndsAsync, with _writeLock
    // already held in each case, so the registration is atomic with whatever token
    // that caller observed under the same lock.
    private TaskCompletionSource<RunOutcome> Waiter(Guid runId)
    {
        if (!_runEnded.TryGetValue(runId, out var waiter))
        {
            // RunContinuationsAsynchronously stops the awaiting caller's continuation from running
            // inline inside TrySetResult, which is always called here with _writeLock held.
            waiter = new TaskCompletionSource<RunOutcome>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _runEnded[runId] = waiter;
        }
        return waiter;
    }

    // Applies a conversation snapshot: ended runs, messages, already seen events and
    // the active run, if any.
    private void Reapply(ConversationDetail detail)
    {
        lock (_writeLock)
        {
            foreach (var ended in detail.EndedRuns)
            {
                // Any status other than "Failed" is reported as stopped.
                var state = ended.Status == "Failed" ? "failed" : "was stopped";
                Notice(TerminalText.Sanitize(
                    $"A previous assistant reply {state}" +
                    (string.IsNullOrWhiteSpace(ended.Message)
                        ? "."
                        : $": {ended.Message}")));
            }
            foreach (var message in detail.Messages) OnMessage(message);
            // Seeded before the join's own replay arrives, so a redundant snapshot
            // taken across it cannot reprint a gap the replay already accounted for.
            foreach (var runEvent in detail.HistoryEvents) _seenEvents.Add($"{runEvent.RunId}:{runEvent.Seq}");
            if (detail.ActiveRun is { } active)
            {
                ActiveRunId = active.Id;
                Waiter(active.Id);
                // ApplyEvent skips anything already in _seenEvents, so these gap events may
                // overlap what live delivery printed.
                foreach (var gapped in detail.ActiveRunEvents) ApplyEvent(gapped);
            }
            else
            {
                // Nothing is running any longer, but the run ended while the channel
                // was down and its RunEnded will never arrive. Settle any outstanding
                // waiter from the ended runs here - a quiet, successful completion
                // leaves no trace there.
                foreach (var (runId, waiter) in _runEnded.ToList())
                {
                    waiter.TrySetResult(detail.EndedRuns.Any(f => f.Id == runId)
                        ? RunOutcome.Failed : RunOutcome.Completed);
                    _runEnded.Remove(runId);
                }
            }
        }
    }

    private void OnMessage(ChatMessageView message)
    {
        lock (_writeLock)
        {
            // A stream can deliver the same message twice, and a person reading their own
            // scrollback has no use for two identical lines.
            if (!_seenMessages.Add(message.Id)) return;
            Emit("message", message);
            if (_json) return;
            switch (message.Role)
            {
                case "User":
                    // Not a reply to this reader's own prompt - someone else is talking
                    // in the same conversation, and would otherwise be rendered as an
                    // assistant turn.
                    if (message.Author?.Name != _myName)
                        Print(TerminalText.Sanitize(
                            $"{message.Author?.Name ?? "Someone"}: {message.Content}"));
                    break;
                case "Assistant":
                    // Written into the writers as the deltas arrive; printing the
                    // text again here would say it twice. A message with no streamed run
                    // still gets its word.
                    if (message.RunId is { } ran && _streamedRuns.Contains(ran)) break;
                    Print(TerminalText.Emphasize("Assistant"));
                    // A message may have no content; the label has
                    // still been printed just above.
                    if (!string.IsNullOrWhiteSpace(message.Content)) Print(TerminalText.Render(message.Content));
                    break;
            }
        }
    }

    internal void OnRunEvents(IReadOnlyList<RunEventView> events)
    {
        // Events already applied from a snapshot are skipped by run and Seq.
        lock (_writeLock)
        {
            foreach (var runEvent in events) ApplyEvent(runEvent);
        }
    }

    private void ApplyEvent(RunEventView runEvent)
    {
        // Checked before the JSON/text split, so a duplicate is neither emitted nor rendered.
        if (!_seenEvents.Add($"{runEvent.RunId}:{runEvent.Seq}")) return;
        Emit("run_event", runEvent);
        if (_json)
        {
            // JSON mode writes no terminal text; the finished flag is all a wrapper needs.
            if (IsTerminalKind(runEvent.Kind)) FinishRun(runEvent.RunId, runEvent.Kind == "Error");
            return;
        }
        switch (runEvent.Kind)
        {
            case "TextDelta":
                if (runEvent.Text is not { Length: > 0 } text) break;
                Label(runEvent.RunId);
                _streamedRuns.Add(runEvent.RunId);
                // Writers are created on first use and never reset; Finish flushes but leaves them
                // in place, which Label relies on to decide on the spacer row.
                _messageWriter ??= new TerminalText.Writer(Console.Out);
                _messageWriter.Feed(text);
                break;
            case "Reasoning":
                if (runEvent.Text is not { Length: > 0 } thought) break;
                Label(runEvent.RunId);
                // Reasoning has its own writer, indented two spaces, so thought text and reply
                // text keep separate holdback state.
                _reasoningWriter ??= new TerminalText.Writer(Console.Out, "  ", true);
                _reasoningWriter.Feed(thought);
                break;
            case "ToolStarted":
                // Partial streamed text is flushed so it prints before the tool arrow.
                FlushWriters();
                Print(TerminalText.Dim($"  → {TerminalText.Sanitize(runEvent.ToolName ?? "tool")}"));
                break;
            case "ToolCompleted":
                var outcome = ParseToolCompletion(runEvent.Data);
                Print(TerminalText.Dim(
                    $"  {(outcome.Ok ? "✓" : "✗")} " +
                    $"{TerminalText.Sanitize(runEvent.ToolName ?? "tool")}" +
                    (outcome.Ok || string.IsNullOrWhiteSpace(outcome.Detail)
                         ? ""
                         : $" — {TerminalText.Sanitize(outcome.Detail)}")));
                break;
            case "SubAgentStarted":
                // Flushed before the header: a holdback clump that has not met a
                // complete line yet would otherwise print after the delegation
                // announced itself.
                FlushWriters();
                var subAgentName = TerminalText.Sanitize(runEvent.Text ?? "specialist");
                // Keyed by run id, so a second start in the same run replaces the buffered output
                // of the first without printing it.
                _subAgents[runEvent.RunId] = (subAgentName, new StringBuilder());
                Print(TerminalText.Dim($"  specialist: {subAgentName}"));
                break;
            case "SubAgentDelta":
                // Deltas arriving before a start, or after the completion, are dropped.
                if (!_subAgents.TryGetValue(runEvent.RunId, out var growing)) break;
                growing.Output.Append(TerminalText.Sanitize(runEvent.Text ?? string.Empty));
                break;
            case "SubAgentCompleted":
                if (!_subAgents.Remove(runEvent.RunId, out var finished)) break;
                // Printed only at completion, each line indented four spaces; a trailing newline
                // leaves an empty last piece that prints as an indented blank row.
                foreach (var line in finished.Output.ToString().Split('\n'))
                    Print(TerminalText.Dim($"    {line.TrimEnd()}"));
                break;
            case "QuestionAsked":
                if (!QuestionPrompt.TryParseQuestionSet(runEvent.Data, out var wanted)) break;
                _pendingQuestion = wanted;
                // Invoked with _writeLock held and not awaited, so only the handler's synchronous
                // part runs before the next event is applied.
                QuestionAsked?.Invoke(wanted);
                break;
            case "QuestionAnswered":
                if (!QuestionPrompt.TryParseQuestionSet(runEvent.Data, out var settled)) break;
                // An answer to a question this reader no longer holds prints nothing, including
                // one AnswerAsync already cleared.
                if (_pendingQuestion?.QuestionId != settled.QuestionId) break;
                _pendingQuestion = null;
                Print(TerminalText.Dim("Answered elsewhere."));
                break;
            case "Error":
                // Alone on the diagnostic stream.
                FlushWriters();
                Error(TerminalText.Sanitize(
                    "The assistant run failed" +
                    (string.IsNullOrWhiteSpace(runEvent.Text) ? "." : $": {runEvent.Text}")));
                FinishRun(runEvent.RunId, failed: true);
                break;
            case "Completed":
            case "Message":
                FlushWriters();
                // Only "Completed" adds the trailing blank row; "Message" ends without one.
                if (runEvent.Kind == "Completed") Print("");
                FinishRun(runEvent.RunId, failed: false);
                break;
        }
    }

    // Names whose reply is following. Several runs in a conversation keep their own
    // continuity, so the name is repeated whenever the speaker changes rather than
    // once for the turn.
    private void Label(Guid runId)
    {
        // The same run keeps its existing header; a change of run flushes and relabels.
        if (_labeledRunId == runId) return;
        FlushWriters();
        // A row under the previous header needs pushing clear before the next one.
        if (_messageWriter is not null || _reasoningWriter is not null) Print("");
        Print(TerminalText.Emphasize("Assistant"));
        _labeledRunId = runId;
    }

    private static bool IsTerminalKind(string kind) =>
        kind is "Error" or "Message" or "Completed";

    private void FinishRun(Guid runId, bool failed)
    {
        // Only a run with a registered waiter emits "finished"; other runs end without it, apart
        // from clearing ActiveRunId below.
        if (_runEnded.Remove(runId, out var waiter))
        {
            // The outcome travels on the event rather than being inferred from
            // printed prose.
            Emit("finished", new
            {
                status = _cancelledRuns.Contains(runId)
                    ? "cancelled" : failed ? "failed" : "completed",
            });
            // Cancelled is not a success: the exit code must say the stop worked
            // rather than reading as though the answer ran to the end.
            waiter.TrySetResult(failed || _cancelledRuns.Contains(runId)
                ? RunOutcome.Failed : RunOutcome.Completed);
        }
        // Cleared even when nobody was waiting on the run.
        if (ActiveRunId == runId) ActiveRunId = null;
    }

    private async Task OnReconnected(AssistantJoinFailure? failure)
    {
        if (failure is null)
        {
            Notice("Reconnected; replaying missed updates.");
            // The join replays its own gaps; what it cannot say is that messages landed
            // while the socket was down, which the history endpoint answers for free.
            try
            {
                // Uses the token captured in OpenAsync, since the reconnect handler receives none.
                Reapply(await _client.GetConversationAsync(_conversationId, _shutdown));
            }
            catch (Exception)
            {
                Notice("Reconnected, but the conversation could not be refreshed.");
            }
            return;
        }
        // Neither refusal recovers; replaying history over a connection with no stream
        // would print messages and then leave the next prompt sitting unanswered.
        Notice(failure == AssistantJoinFailure.AccessDenied
            ? "Reconnected, but you no longer have access to this conversation."
            : "Reconnected, but the conversation was not found; live updates have stopped.");
    }

    // One JSON event per line in JSON mode, named, so a wrapper never has to
    // scrape prose.
    private void Emit(string name, object payload)
    {
        if (!_json) return;
        try
        {
            // Tagged here, once, unless the payload already carries an event name.
            var record = JsonSerializer.SerializeToNode(payload, Json)!.AsObject();
            record["event"] ??= name;
            lock (_writeLock)
            {
                // Web defaults write camelCase names, so detail.Id appears as "id".
                Console.Out.WriteLine(record.ToJsonString(Json));
                Console.Out.Flush();
            }
        }
        // A serialization failure must not take down the subscription the rest of
        // this loop depends on.
        catch (Exception) { }
    }

    private void Print(string line)
    {
        lock (_writeLock)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }

    private void Notice(string line)
    {
        lock (_writeLock)
        {
            Console.Error.WriteLine(TerminalText.Styling ? TerminalText.Dim(line) : line);
            Console.Error.Flush();
        }
    }

    private void Error(string line)
    {
        lock (_writeLock)
        {
            Console.Error.WriteLine(line);
            Console.Error.Flush();
        }
    }

    // Under the lock the callers already hold; the two writers and every other write
    // to Console.Out share _writeLock.
    private void FlushWriters()
    {
        _messageWriter?.Finish();
        _reasoningWriter?.Finish();
    }

    // Data without these fields, or data that is not valid JSON, reads as a plain success.
    private static (bool Ok, string? Detail) ParseToolCompletion(string? data)
    {
        if (string.IsNullOrWhiteSpace(data)) return (true, null);
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            // Once the data parses, a missing or non-true "ok" counts as failure: {"detail":"x"}
            // gives (false, "x"), and "ok": "true" is not true.
            var ok = root.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True;
            var detail = root.TryGetProperty("detail", out var detailElement)
                                  && detailElement.ValueKind == JsonValueKind.String
                ? detailElement.GetString()
                : null;
            return (ok, detail);
        }
        catch (JsonException)
        {
            return (true, null);
        }
    }
}
