/*
 * Watches the project's most recent assistant conversation in the background and turns each new
 * question from its active run into one prompt. With a terminal, the prompt reads and sends an
 * answer; without one, it prints a web link. Start launches a loop that lists conversations,
 * connects a stream to the newest one and replays its current run events. It then waits until the
 * stream is lost or shutdown is requested, and retries after one of two delays. Stream callbacks,
 * the prompt task and the CLI's own calls share the open prompt, its question id, the handled ids
 * and the redraw flag under one lock. DisposeAsync stops and awaits the loop first, and only then
 * cancels and awaits any prompt.
 */
using System.Net.Http;
using Codon.Contracts.Assistant;
using Codon.Contracts.Projects;

namespace Codon.Cli;

/// <summary>
/// Listens for assistant questions while the CLI is occupied by a non-interactive run (`ask`
/// or `send --wait`). It prompts only when this terminal has an operator. Otherwise it prints
/// where the question can be answered.
/// </summary>
internal sealed class AssistantQuestionWatcher : IAsyncDisposable
{
    private readonly AssistantClient _client;
    private readonly Uri _server;
    private readonly string _token;
    private readonly string _projectId;
    /// <summary>
    /// When false, no answer is read here; PromptAsync prints where the question can be answered
    /// instead.
    /// </summary>
    private readonly bool _hasTty;
    private readonly Func<CancellationToken, Task<string>> _readLine;
    private readonly Func<Uri, string, Guid, CancellationToken, Task<IAssistantConversationStream>> _connect;
    /// <summary>
    /// Wait before the next scan after a conversation was watched, whether its stream was lost or
    /// failed to connect.
    /// </summary>
    private readonly TimeSpan _streamRetryDelay;
    /// <summary>
    /// Wait before the next scan when no conversation exists yet or listing failed with a transient
    /// error.
    /// </summary>
    private readonly TimeSpan _conversationScanInterval;
    /// <summary>
    /// Guards every mutable field below except _generation, which is read and written with
    /// Interlocked and Volatile instead.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Ids of questions already prompted for or seen answered; the set only grows. HashSet.Add
    /// returning false is what stops a replayed QuestionAsked, for example after a reconnect, from
    /// prompting twice.
    /// </summary>
    private readonly HashSet<string> _handledQuestionIds = [];
    private CancellationTokenSource? _shutdown;
    private Task? _watchTask;
    /// <summary>
    /// Non-null while a prompt counts as open; CancelPromptLocked and DisposeAsync clear it before
    /// the prompt task has necessarily finished.
    /// </summary>
    private CancellationTokenSource? _promptCancellation;
    private Task? _promptTask;
    /// <summary>
    /// The read last published by ArmRedisplay; nothing clears it, so it may belong to a read that
    /// has already ended.
    /// </summary>
    private CancellationTokenSource? _activeRead;
    private string? _pendingQuestionId;
    /// <summary>
    /// Question this terminal just answered, so the server's QuestionAnswered echo for it is not
    /// reported as answered elsewhere.
    /// </summary>
    private string? _selfAnswered;
    /// <summary>
    /// Conversation of the current stream; BeginPromptLocked needs it to send the answer or build
    /// the link, and does nothing while it is null.
    /// </summary>
    private Guid? _conversationId;
    /// <summary>
    /// Keeps transient failures from being printed on every retry; reset after each successful
    /// connect.
    /// </summary>
    private bool _failureAnnounced;
    private bool _redisplayRequested;
    /// <summary>
    /// Counts watched streams so reconnect handlers of earlier streams can tell they are stale.
    /// </summary>
    private int _generation;

    internal AssistantQuestionWatcher(
        AssistantClient client,
        Uri server,
        string token,
        string projectId,
        bool? hasTty = null,
        Func<CancellationToken, Task<string>>? readLine = null,
        Func<Uri, string, Guid, CancellationToken, Task<IAssistantConversationStream>>? connect = null,
        TimeSpan? streamRetryDelay = null,
        TimeSpan? conversationScanInterval = null)
    {
        _client = client;
        _server = server;
        _token = token;
        _projectId = projectId;
        // By default the terminal counts as interactive when standard input is not redirected.
        _hasTty = hasTty ?? !Console.IsInputRedirected;
        _readLine = readLine ?? QuestionPrompt.ReadLineAsync;
        _connect = connect ?? ConnectConversationAsync;
        _streamRetryDelay = streamRetryDelay ?? TimeSpan.FromSeconds(5);
        _conversationScanInterval = conversationScanInterval ?? TimeSpan.FromSeconds(30);
    }

    public bool PromptPending
    {
        get { lock (_gate) return _promptCancellation is not null; }
    }

    public void Start(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Linked source, so either the caller's token or DisposeAsync stops the loop.
            _shutdown = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _shutdown.Token;
            // The loop observes its token itself; the task is started with CancellationToken.None
            // so it is never cancelled before it runs.
            _watchTask = Task.Run(() => WatchAsync(token), CancellationToken.None);
        }
    }

    /// <summary>
    /// Called before the CLI writes to the terminal: interrupts the open prompt's read so the
    /// prompt is drawn again afterwards. A redraw requested before the read exists is kept
    /// until the read is armed.
    /// </summary>
    public void RedisplayPending()
    {
        lock (_gate)
        {
            // Nothing is open, so there is nothing to redraw and no request is kept.
            if (_promptCancellation is null)
            {
                return;
            }

            var read = _activeRead;
            if (read is not null)
            {
                try
                {
                    // Cancelling the live read makes the prompt draw itself again, so no deferred
                    // request is needed.
                    read.Cancel();
                    _redisplayRequested = false;
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // The read finished between the snapshot and the cancel; the next read is
                    // interrupted instead.
                }
            }

            // No read is live yet, or the last one already ended; ArmRedisplay cancels the next
            // read as soon as it is published.
            _redisplayRequested = true;
        }
    }

    /// <summary>
    /// Ctrl+C while a prompt is open cancels the prompt, not the assistant run behind it: the
    /// run keeps waiting for its answer. Says so, and reports whether the keypress was taken.
    /// </summary>
    public bool CancelPendingPrompt()
    {
        lock (_gate)
        {
            if (_promptCancellation is null)
            {
                return false;
            }

            Console.Error.WriteLine(
                "The prompt was cancelled; the assistant run keeps waiting for its answer. " +
                "Press Ctrl+C again to stop the runtime.");
            // The explanation has already been written above, so no note is passed.
            CancelPromptLocked(note: null);
            return true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? shutdown;
        CancellationTokenSource? promptCancellation;
        Task? watch;
        Task? prompt;
        lock (_gate)
        {
            shutdown = _shutdown;
            watch = _watchTask;
            promptCancellation = _promptCancellation;
            prompt = _promptTask;
            // Cleared at once so PromptPending turns false and late QuestionAnswered events no
            // longer match an open prompt.
            _promptCancellation = null;
            _pendingQuestionId = null;
        }

        // The loop is stopped and awaited before the prompt is cancelled.
        shutdown?.Cancel();
        if (watch is not null)
        {
            await watch.ConfigureAwait(false);
        }

        // Cancelling the prompt's source aborts both its read and any answer request still in
        // flight.
        promptCancellation?.Cancel();
        if (prompt is not null)
        {
            await prompt.ConfigureAwait(false);
        }
    }

    private async Task WatchAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Finished means stop for good: shutdown, or an error that retrying cannot cure.
            var (finished, conversationId) = await TryFindConversationAsync(token).ConfigureAwait(false);
            if (finished)
            {
                return;
            }

            var delay = _conversationScanInterval;
            if (conversationId is { } id)
            {
                // After a watched stream ends, scanning resumes sooner: by default 5 seconds
                // instead of 30.
                delay = _streamRetryDelay;
                try
                {
                    await WatchConversationAsync(id, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (AssistantHttpError error) when (error.Kind is AssistantErrorKind.Unauthorized
                    or AssistantErrorKind.AccessDenied)
                {
                    Console.Error.WriteLine(error.UserMessage(_server));
                    return;
                }
            }

            // DelayAsync returns false only when shutdown cancelled the wait.
            if (!await DelayAsync(delay, token).ConfigureAwait(false))
            {
                return;
            }
        }
    }

    private async Task<(bool Finished, Guid? ConversationId)> TryFindConversationAsync(
        CancellationToken token)
    {
        try
        {
            var conversations = await _client.ListConversationsAsync(_projectId, token).ConfigureAwait(false);
            // An empty list means nothing to watch yet; the loop scans again after the scan
            // interval.
            return (false, conversations.Count == 0 ? null : AssistantCommand.MostRecent(conversations).Id);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return (true, null);
        }
        catch (AssistantHttpError error) when (error.Kind is AssistantErrorKind.Unauthorized
            or AssistantErrorKind.AccessDenied or AssistantErrorKind.BadRequest)
        {
            Console.Error.WriteLine(error.UserMessage(_server));
            return (true, null);
        }
        catch (AssistantHttpError error)
        {
            AnnounceOnce(error.UserMessage(_server));
            return (false, null);
        }
    }

    private async Task WatchConversationAsync(Guid conversationId, CancellationToken token)
    {
        IAssistantConversationStream stream;
        try
        {
            stream = await _connect(_server, _token, conversationId, token).ConfigureAwait(false);
        }
        catch (AssistantHttpError error) when (error.Kind is AssistantErrorKind.Unauthorized
            or AssistantErrorKind.AccessDenied)
        {
            // Rethrown so WatchAsync prints it and ends instead of retrying.
            throw;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            AnnounceConnectFailure(error);
            return;
        }

        lock (_gate)
        {
            // A working connection re-enables failure messages, so a later outage is reported
            // again.
            _failureAnnounced = false;
        }

        try
        {
            await WatchStreamAsync(stream, conversationId, token).ConfigureAwait(false);
        }
        finally
        {
            if (stream is not null)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task WatchStreamAsync(
        IAssistantConversationStream stream,
        Guid conversationId,
        CancellationToken token)
    {
        // Taken before the handlers are attached, so this stream's reconnect handler captures its
        // own generation and handlers of earlier streams ignore themselves.
        var generation = Interlocked.Increment(ref _generation);
        lock (_gate)
        {
            _conversationId = conversationId;
        }

        // Runs continuations asynchronously so the wait below does not resume on the stream's
        // callback thread.
        var lost = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Handlers are attached before the detail is fetched, so events arriving during the fetch
        // are not missed; duplicates are filtered through _handledQuestionIds.
        stream.RunEventsReceived += OnRunEvents;
        stream.Reconnected += failure => OnReconnectedAsync(conversationId, generation, failure, token);
        stream.ConnectionLost += _ => lost.TrySetResult(true);

        ConversationDetail detail;
        try
        {
            detail = await _client.GetConversationAsync(conversationId, token).ConfigureAwait(false);
        }
        catch (AssistantHttpError error) when (error.Kind is AssistantErrorKind.Unauthorized
            or AssistantErrorKind.AccessDenied)
        {
            throw;
        }
        catch (AssistantHttpError error)
        {
            AnnounceOnce(error.UserMessage(_server));
            return;
        }

        // Replays the active run's events so a question asked before the stream connected still
        // prompts.
        ApplyDetail(detail);
        // WhenAny does not throw when the infinite delay is cancelled, so shutdown returns
        // normally and WatchAsync's DelayAsync then sees the cancellation.
        await Task.WhenAny(lost.Task, Task.Delay(Timeout.Infinite, token)).ConfigureAwait(false);
    }

    private async Task OnReconnectedAsync(
        Guid conversationId,
        int generation,
        AssistantJoinFailure? failure,
        CancellationToken token)
    {
        // A newer stream has since been watched; this handler belongs to an earlier one.
        if (Volatile.Read(ref _generation) != generation)
        {
            return;
        }

        if (failure is AssistantJoinFailure.AccessDenied)
        {
            Console.Error.WriteLine("Reconnected, but you no longer have access to this conversation.");
            return;
        }

        if (failure is not null)
        {
            Console.Error.WriteLine("Reconnected, but the conversation was not found; the assistant watch will reconnect.");
            return;
        }

        try
        {
            // Fetches the conversation again to pick up events missed while the connection was
            // down.
            ApplyDetail(await _client.GetConversationAsync(conversationId, token).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
        catch (AssistantHttpError)
        {
            Console.Error.WriteLine("Reconnected, but the conversation could not be refreshed.");
        }
    }

    private void ApplyDetail(ConversationDetail detail)
    {
        lock (_gate)
        {
            _conversationId = detail.Id;
            // First pass records every answered id, so the second pass does not prompt for a
            // question answered later in the same list. For example, with Asked q1, Answered q1,
            // Asked q2, only q2 prompts.
            foreach (var runEvent in detail.ActiveRunEvents)
            {
                if (runEvent.Kind == "QuestionAnswered" &&
                    QuestionPrompt.TryParseQuestionSet(runEvent.Data, out var answered))
                {
                    _handledQuestionIds.Add(answered.QuestionId);
                }
            }

            foreach (var runEvent in detail.ActiveRunEvents)
            {
                ApplyEventLocked(runEvent);
            }
        }
    }

    private void OnRunEvents(IReadOnlyList<RunEventView> runEvents)
    {
        lock (_gate)
        {
            foreach (var runEvent in runEvents)
            {
                ApplyEventLocked(runEvent);
            }
        }
    }

    private void ApplyEventLocked(RunEventView runEvent)
    {
        if (runEvent.Kind == "QuestionAnswered")
        {
            if (!QuestionPrompt.TryParseQuestionSet(runEvent.Data, out var answered))
            {
                return;
            }

            _handledQuestionIds.Add(answered.QuestionId);
            // The echo of this terminal's own answer is consumed once and prints nothing.
            if (_selfAnswered == answered.QuestionId)
            {
                _selfAnswered = null;
                return;
            }

            // Another client answered the open question, so the prompt is closed with a note.
            if (_pendingQuestionId == answered.QuestionId)
            {
                Console.Out.WriteLine(TerminalText.Dim("Answered elsewhere."));
                CancelPromptLocked(note: null);
            }

            return;
        }

        // Unparsable events and questions already in the handled set are skipped; adding the id
        // here is the dedupe.
        if (runEvent.Kind != "QuestionAsked" ||
            !QuestionPrompt.TryParseQuestionSet(runEvent.Data, out var question) ||
            !_handledQuestionIds.Add(question.QuestionId))
        {
            return;
        }

        BeginPromptLocked(question);
    }

    private void BeginPromptLocked(AssistantQuestionSet set)
    {
        if (_conversationId is not { } conversationId)
        {
            return;
        }

        // One prompt at a time: a newer question replaces any open prompt.
        CancelPromptLocked(note: null);
        // A pending redraw belonged to the replaced prompt.
        _redisplayRequested = false;
        var cancellation = new CancellationTokenSource();
        _promptCancellation = cancellation;
        _pendingQuestionId = set.QuestionId;
        // The prompt runs off the lock and keeps its own source, so its finally block can tell
        // whether it is still current.
        _promptTask = Task.Run(() => PromptAsync(set, conversationId, cancellation));
    }

    private void CancelPromptLocked(string? note)
    {
        var cancellation = _promptCancellation;
        if (cancellation is null)
        {
            return;
        }

        // Cleared before cancelling, so the prompt task's finally sees a different source and
        // leaves newer state alone.
        _promptCancellation = null;
        _pendingQuestionId = null;
        if (note is not null)
        {
            Console.Out.WriteLine(note);
        }

        cancellation.Cancel();
    }

    private async Task PromptAsync(
        AssistantQuestionSet set,
        Guid conversationId,
        CancellationTokenSource cancellation)
    {
        try
        {
            if (_hasTty)
            {
                var answer = await QuestionPrompt.AskAsync(
                    set, Console.Out, _readLine, ArmRedisplay, cancellation.Token).ConfigureAwait(false);

                // A null answer sends nothing; the finally block then closes the prompt.
                if (answer is not null)
                {
                    lock (_gate)
                    {
                        // Set before sending, because the QuestionAnswered echo can arrive while
                        // the request is still in flight.
                        _selfAnswered = set.QuestionId;
                    }

                    // Uses the prompt's token so cancelling the prompt also aborts the request.
                    await _client.AnswerQuestionAsync(conversationId, answer, cancellation.Token).ConfigureAwait(false);
                    return;
                }
            }
            else
            {
                Console.Error.WriteLine(
                    "The assistant asked a question that needs an interactive answer. Answer it in the web app or in 'codon assistant':");
                Console.Error.WriteLine(
                    $"{Program.Display(_server)}/{AppNotificationLink.AssistantUri(_projectId, conversationId)}");
            }
        }
        catch (OperationCanceledException)
        {
            // Superseded or disposed.
        }
        catch (AssistantHttpError error)
        {
            Console.Error.WriteLine(error.UserMessage(_server));
        }
        finally
        {
            lock (_gate)
            {
                // Only the current prompt resets shared state; a superseded prompt would otherwise
                // clear the newer one's. Once cleared, a late echo matches neither id and prints
                // nothing.
                if (ReferenceEquals(_promptCancellation, cancellation))
                {
                    _promptCancellation = null;
                    _pendingQuestionId = null;
                    _selfAnswered = null;
                }
            }
        }
    }

    /// <summary>
    /// The prompt publishes its read here so <see cref="RedisplayPending"/> can interrupt it.
    /// A redraw that arrived before the read existed is honoured now.
    /// </summary>
    private void ArmRedisplay(CancellationTokenSource read)
    {
        lock (_gate)
        {
            _activeRead = read;
            if (_redisplayRequested)
            {
                _redisplayRequested = false;
                read.Cancel();
            }
        }
    }

    private void AnnounceOnce(string message)
    {
        lock (_gate)
        {
            if (_failureAnnounced)
            {
                return;
            }

            _failureAnnounced = true;
        }

        Console.Error.WriteLine(message);
    }

    private void AnnounceConnectFailure(Exception exception)
    {
        // HTTP errors carry their own message; other exceptions are worded by
        // AssistantStream.ConnectFailure.
        AnnounceOnce(exception is AssistantHttpError assistantError
            ? assistantError.UserMessage(_server)
            : AssistantStream.ConnectFailure(_server, exception));
    }

    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as false rather than thrown, so WatchAsync can end without
            // a catch.
            return false;
        }
    }

    /// <summary>
    /// Default connector, used when the constructor is given none.
    /// </summary>
    private static async Task<IAssistantConversationStream> ConnectConversationAsync(
        Uri server,
        string token,
        Guid conversationId,
        CancellationToken cancellationToken)
        => await AssistantStream.ConnectAsync(server, token, conversationId, cancellationToken).ConfigureAwait(false);
}
