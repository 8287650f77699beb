using Codon.Contracts.Assistant;

namespace Codon.Cli;

/// <summary>
/// What was asked of <c>codon assistant</c>. At most one of <see cref="ConversationId"/> /
/// <see cref="New"/> is set once the options have been validated; <see cref="Message"/> is the text
/// given after the options, and null means the conversation is open for interactive use.
/// </summary>
internal sealed record AssistantOptions
{
    public string? Project { get; init; }
    public Guid? ConversationId { get; init; }
    public bool New { get; init; }
    public string? Title { get; init; }
    public string? Server { get; init; }
    public bool Json { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// <c>codon assistant</c> -- chat with a project's assistant from the terminal. Replies stream in
/// as the agent works, and questions the assistant asks are answered right here too.
///
/// Started with a message it runs one turn and exits with the run's outcome; without one it stays
/// open for a conversation until /exit, end of input or ctrl+c.
/// </summary>
internal static class AssistantCommand
{
    /// <summary>
    /// Reads the arguments that follow <c>assistant</c>. Pure -- no hub call, no file access.
    /// </summary>
    internal static AssistantOptions ParseOptions(IReadOnlyList<string> args)
    {
        string? project = null;
        string? title = null;
        string? server = null;
        string? message = null;
        Guid? conversationId = null;
        var startNew = false;
        var json = false;

        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "-p" or "--project":
                    project = Value(args, i, ref i);
                    break;
                case "-c" or "--conversation":
                {
                    var text = Value(args, i, ref i);
                    if (!Guid.TryParse(text, out var id))
                        throw new UsageException($"'{text}' is not a conversation id.");
                    conversationId = id;
                    break;
                }
                case "-t" or "--title":
                    title = Value(args, i, ref i);
                    break;
                case "-s" or "--server":
                    server = Value(args, i, ref i);
                    break;
                case "-n" or "--new":
                    startNew = true;
                    break;
                case "--json":
                    json = true;
                    break;
                default:
                    // Any unrecognized argument starting with '-' is rejected, so a message cannot
                    // begin with '-'.
                    if (args[i].StartsWith('-'))
                        throw new UsageException($"unknown option '{args[i]}'. Run 'codon assistant --help' for usage.");
                    if (message is not null)
                        throw new UsageException("pass a single message after the options.");
                    message = args[i];
                    break;
            }
        }

        // These checks run after the loop, so option order does not matter.
        if (startNew && conversationId is not null)
            throw new UsageException("--new and --conversation cannot both be given.");
        if (title is not null && !startNew)
            throw new UsageException("--title can only be used with --new.");
        if (project is null && conversationId is null)
            throw new UsageException("pass --project <id>, or --conversation <id> to open a known conversation.");

        return new AssistantOptions
        {
            Project = project,
            ConversationId = conversationId,
            New = startNew,
            Title = title,
            Server = server,
            Json = json,
            Message = message,
        };
    }

    public static async Task<int> ExecuteAsync(AssistantOptions options, CancellationToken cancellationToken)
    {
        var config = AuthStore.Load();
        if (config is null)
        {
            Console.Error.WriteLine("You are not logged in. Run 'codon auth login <token>' first.");
            return 1;
        }

        // parts may be null, and then only the other two sources pick the server.
        var parts = Program.TokenParts(config.Token);
        var server = Program.ResolveServer(options.Server, parts?.ServerUrl, config.Server);

        using var auth = new DeviceAuthClient();
        VerifyResult verification;
        try
        {
            verification = await auth.VerifyAsync(server, config.Token, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // 130 is the usual exit code for an interrupt by Ctrl+C (128 + SIGINT 2).
            return 130;
        }

        if (verification.Status == VerifyStatus.Invalid)
        {
            Console.Error.WriteLine(
                $"Your token for {Program.Display(server)} is invalid or revoked. Run 'codon auth logout' and log in again.");
            return 1;
        }
        if (verification.Status == VerifyStatus.Unreachable)
        {
            Console.Error.WriteLine($"Could not reach {Program.Display(server)}: {TerminalText.Sanitize(verification.Detail ?? string.Empty)}");
            return 1;
        }

        // Styling is off for --json and for redirected output, so no terminal styling lands in
        // JSON or piped text.
        TerminalText.Styling = !options.Json && !Console.IsOutputRedirected;

        using var client = new AssistantClient(server, config.Token);

        Guid conversationId;
        ConversationDetail detail;
        try
        {
            conversationId = await ResolveConversationAsync(client, options, cancellationToken);
            detail = await client.GetConversationAsync(conversationId, cancellationToken);
        }
        catch (AssistantHttpError ex)
        {
            Console.Error.WriteLine(ex.UserMessage(server));
            return 1;
        }
        catch (OperationCanceledException)
        {
            return 130;
        }

        // Listen before sending, so nothing the agent says is lost in the gap.
        AssistantStream stream;
        try
        {
            // The catches go from most to least specific: hub errors get their own message, any
            // other connect failure a generic one, and cancellation exits 130 without a message.
            stream = await AssistantStream.ConnectAsync(server, config.Token, detail.Id, cancellationToken);
        }
        catch (AssistantHttpError ex)
        {
            Console.Error.WriteLine(ex.UserMessage(server));
            return 1;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine(AssistantStream.ConnectFailure(server, ex));
            return 1;
        }
        catch (OperationCanceledException)
        {
            return 130;
        }

        stream.ConnectionLost += _ =>
        {
            if (options.Json)
            {
                // In JSON mode the loss is reported as an event on stdout and flushed at once, so
                // a reader sees it before the run ends.
                Console.Out.WriteLine("{\"event\":\"stream_lost\"}");
                Console.Out.Flush();
            }
            else
            {
                Console.Error.WriteLine("Lost the connection to the assistant; live updates have stopped. Ctrl+C to leave.");
            }
        };

        var session = new AssistantSession(client, detail.Id, verification.User?.Name, options.Json);

        // A question can only be answered in front of a real terminal; a piped or redirected stdin
        // carries a script's input and cannot answer one.
        var hasTty = !Console.IsInputRedirected;
        // In JSON mode stdout carries only JSON events, so prompts and pickers go to stderr.
        var prompt = options.Json ? Console.Error : Console.Out;
        session.QuestionAsked += question => PromptForQuestionAsync(
            session, server, hasTty, prompt, question, cancellationToken);

        // Without a message on a terminal, say how to talk to the assistant.
        if (options.Message is null && hasTty)
        {
            Console.Error.WriteLine(
                "Type a message and press Enter. Ctrl+C stops a running reply and leaves; /exit also leaves.");
        }

        await session.OpenAsync(stream, detail, cancellationToken);

        await using (stream)
        {
            if (options.Message is string message)
                return await RunOneShotAsync(session, server, message, cancellationToken);

            // With no message and no terminal there is nothing to read, so the command exits 0
            // after opening. In --json mode it stays silent.
            if (!hasTty)
            {
                if (!options.Json)
                    Console.Error.WriteLine(
                        $"Opened '{TerminalText.Sanitize(detail.Title)}' (id {detail.Id}). Pass a message after the options to send one.");
                return 0;
            }

            return await RunInteractiveAsync(session, server, cancellationToken);
        }
    }

    /// <summary>
    /// Sends one message, waits until the run it starts ends, and exits non-zero when the agent failed.
    /// Ctrl+C asks the agent to stop and exits 130.
    /// </summary>
    private static async Task<int> RunOneShotAsync(
        AssistantSession session,
        Uri server,
        string message,
        CancellationToken cancellationToken)
    {
        Guid runId;
        try
        {
            runId = await session.SendAsync(message, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return 130;
        }
        catch (AssistantHttpError ex)
        {
            Console.Error.WriteLine(ex.UserMessage(server));
            return 1;
        }

        try
        {
            // Only RunOutcome.Completed exits 0; every other outcome exits 1.
            return await session.WaitUntilRunEndsAsync(runId, cancellationToken) == RunOutcome.Completed ? 0 : 1;
        }
        catch (OperationCanceledException)
        {
            return await InterruptAsync(session);
        }
    }

    /// <summary>
    /// An open conversation: each line typed is one turn, and replies stream in as the agent works.
    /// Ctrl+C stops a reply and leaves; so does <c>/exit</c> or end of input.
    /// </summary>
    private static async Task<int> RunInteractiveAsync(
        AssistantSession session,
        Uri server,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            string? line;
            try
            {
                line = await QuestionPrompt.ReadLineAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return 130;
            }

            // A null line means end of input, which leaves without interrupting.
            if (line is null)
                return 0;

            var text = line.Trim();
            if (text.Length == 0)
                continue;
            if (text is "/exit" or "/quit")
                return 0;

            Guid runId;
            try
            {
                runId = await session.SendAsync(text, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return 130;
            }
            catch (AssistantHttpError ex)
            {
                Console.Error.WriteLine(ex.UserMessage(server));
                // A failed send reports the error and keeps the conversation open. The typed line
                // is not retried.
                continue;
            }

            try
            {
                await session.WaitUntilRunEndsAsync(runId, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Ctrl+C while a reply runs leaves the loop so InterruptAsync can ask the server
                // to stop that run. Ctrl+C while reading or sending returns 130 directly, because
                // no run has started yet.
                break;
            }
        }

        return await InterruptAsync(session);
    }

    private static async Task<int> InterruptAsync(AssistantSession session)
    {
        if (session.ActiveRunId is Guid runId)
        {
            Console.Error.WriteLine("Stopping the reply…");
            // The command's token is already cancelled when this runs, so the stop request gets
            // CancellationToken.None; the cancelled token would end the request before it was
            // sent.
            if (!await session.RequestCancelAsync(runId, CancellationToken.None))
                Console.Error.WriteLine("The reply could not be stopped; it will finish on its own.");
        }

        return 130;
    }

    /// <summary>
    /// Picks the conversation to continue: the one asked for; a fresh one when the project has none;
    /// a picker on an interactive terminal; otherwise the newest one. Asking for a new conversation
    /// while one exists continues that one and says so out loud.
    /// </summary>
    internal static async Task<Guid> ResolveConversationAsync(
        AssistantClient client,
        AssistantOptions options,
        CancellationToken cancellationToken)
    {
        if (options.ConversationId is Guid known)
            return known;

        // ParseOptions rejects a missing project when no conversation id is given, so Project is
        // set here.
        var project = options.Project!;
        var conversations = await client.ListConversationsAsync(project, cancellationToken);
        if (conversations.Count == 0)
            return await client.StartConversationAsync(project, options.New ? options.Title : null, cancellationToken);

        if (options.New)
        {
            var existing = MostRecent(conversations);
            Console.Error.WriteLine(
                $"Project {project} already has a conversation, '{TerminalText.Sanitize(existing.Title)}'; opening it " +
                $"instead of starting a new one{(options.Title is null ? string.Empty : ", so the title '" + options.Title + "' is ignored")}.");
            return existing.Id;
        }

        // The picker appears only when no message was given and stdin is a terminal. Otherwise the
        // newest conversation is used without asking.
        if (options.Message is null && !Console.IsInputRedirected)
            return await SelectConversationAsync(conversations, options.Json ? Console.Error : Console.Out, cancellationToken);

        return MostRecent(conversations).Id;
    }

    /// <summary>
    /// First throws on an empty list, so callers must pass at least one conversation.
    /// OrderByDescending is stable, so among equal UpdatedAt values the earlier entry in the list
    /// wins.
    /// </summary>
    internal static ConversationSummary MostRecent(IReadOnlyList<ConversationSummary> conversations) =>
        conversations.OrderByDescending(c => c.UpdatedAt).First();

    private static async Task<Guid> SelectConversationAsync(
        IReadOnlyList<ConversationSummary> conversations,
        TextWriter console,
        CancellationToken cancellationToken)
    {
        // This uses the same order as MostRecent, so Enter or "1" picks the same conversation a
        // non-interactive run would use.
        var ordered = conversations.OrderByDescending(c => c.UpdatedAt).ToList();

        console.WriteLine("Conversations:");
        for (var i = 0; i < ordered.Count; i++)
            console.WriteLine($"  {i + 1}. {TerminalText.Sanitize(ordered[i].Title)}  ({RelativeTime(ordered[i].UpdatedAt)})");
        console.Write("Select a conversation (Enter for 1): ");
        console.Flush();

        while (true)
        {
            var line = await QuestionPrompt.ReadLineAsync(cancellationToken);
            // End of input takes the newest conversation, just as Enter does.
            if (line is null)
                return ordered[0].Id;

            var answer = line.Trim();
            if (answer.Length == 0)
                return ordered[0].Id;

            // The list is shown 1-based, so a number from 1 to Count maps to index number - 1.
            // Anything else asks again.
            if (int.TryParse(answer, System.Globalization.CultureInfo.InvariantCulture, out var number)
                && number >= 1 && number <= ordered.Count)
            {
                return ordered[number - 1].Id;
            }

            Console.Error.WriteLine("Enter a number from the list.");
        }
    }

    private static async Task PromptForQuestionAsync(
        AssistantSession session,
        Uri server,
        bool hasTty,
        TextWriter prompt,
        AssistantQuestionSet set,
        CancellationToken cancellationToken)
    {
        // Redirected stdin cannot answer a question, so the session is aborted and nothing is
        // read.
        if (!hasTty)
        {
            Console.Error.WriteLine(
                "The assistant asked a question that needs an interactive answer. Open this conversation in a terminal (or in the web app) to answer it.");
            session.Abort();
            return;
        }

        try
        {
            var answer = await QuestionPrompt.AskAsync(set, prompt, QuestionPrompt.ReadLineAsync, null, cancellationToken);
            // A null answer sends nothing to the session.
            if (answer is not null)
                await session.AnswerAsync(answer, cancellationToken);
        }
        catch (AssistantHttpError ex)
        {
            Console.Error.WriteLine(ex.UserMessage(server));
        }
        catch (OperationCanceledException)
        {
            // The session was left before the question was answered; nothing to do.
        }
    }

    private static string RelativeTime(DateTimeOffset at)
    {
        // Values are truncated, not rounded: an age of 90 minutes gives TotalHours 1.5, so it
        // falls to the day branch and prints "1 h ago". A timestamp in the future has a negative
        // age and prints "just now". From 30 days on, the local date is shown.
        var age = DateTimeOffset.Now - at;
        return age switch
        {
            { TotalMinutes: < 1 } => "just now",
            { TotalHours: < 1 } => $"{(int)age.TotalMinutes} min ago",
            { TotalDays: < 1 } => $"{(int)age.TotalHours} h ago",
            { TotalDays: < 30 } => $"{(int)age.TotalDays} d ago",
            _ => at.LocalDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>The value following the option at <paramref name="index"/>, advancing the cursor.</summary>
    private static string Value(IReadOnlyList<string> args, int index, ref int i)
    {
        // Advancing i makes the loop skip the value. For ["-p", "x"] at i = 0, this returns "x"
        // and the loop continues at 2. index keeps the option's position for the error message. A
        // value that starts with '-' is still accepted.
        i++;
        if (i >= args.Count)
            throw new UsageException($"{args[index]} requires a value.");
        return args[i];
    }
}
