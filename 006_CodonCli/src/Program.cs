/*
 * Parses the command line and hands `run`, `mcp` and `assistant` to their own command classes,
 * while `auth login`, `logout` and `status` are handled here. For login and status, a server
 * address is chosen by precedence (flag, `$CODON_SERVER`, the token's own address, the stored
 * login, the default) and the token is verified against it. After verification, the server is
 * asked for its advertised server and gateway URLs. Either may replace the resolved one once it
 * passes the plaintext-HTTP check, and the outcome is a `ResolvedConnection` whose URL strings go
 * to `AuthStore`. Main turns the outcome into an exit code: 130 for Ctrl+C, 2 for usage errors and
 * 1 for any other failure.
 */
using Codon.Contracts.Delivery;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Codon.Cli;

/// <summary>
/// The terminal interface to Codon: signs in with a device token and runs the project's jobs natively in a local checkout.
/// <code>
///   codon auth login &lt;token&gt;
///   codon auth logout
///   codon auth status
///   codon run --project &lt;id&gt; --path &lt;checkout&gt; [--job &lt;jobId&gt;] [--yes]
/// </code>
/// Credentials are stored via <see cref="AuthStore"/>.
/// </summary>
internal static class Program
{
    /// <summary>The local Codon API when neither the flag, the environment, the token nor a stored login provides one.</summary>
    private const string DefaultServer = "http://localhost:7733";

    /// <summary>
    /// Read by `ResolveServer` and by the warning check in `LoginAsync`. When the variable is unset
    /// it reads as null and the next source in the chain is used.
    /// </summary>
    private const string ServerEnvironmentVariable = "CODON_SERVER";
    /// <summary>
    /// Read by both `ExplicitGatewayEndpoint` and `ResolveGateway`, so a value set here counts as
    /// an explicit gateway override, and `ResolveConnectionAsync` then never adopts an advertised
    /// gateway.
    /// </summary>
    private const string GatewayEnvironmentVariable = "CODON_GATEWAY";

    /// <summary>The interface in the terminal is asynchronous, so the process entry point shares that flow.</summary>
    private static async Task<int> Main(string[] args)
    {
        // One source serves the whole invocation; its token is passed into `RunAsync` and from
        // there into every awaited command, verification and terminal prompt.
        using var shutdown = new CancellationTokenSource();

        // On Ctrl+C the cancellation ends the resident run (it must not be killed mid-job) and the exit code is the
        // conventional 130, so the process reports an interrupted run rather than a clean success.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting `Cancel` keeps the runtime from ending the process at once, so control
            // unwinds through the awaited command and reaches the catch blocks below.
            eventArgs.Cancel = true;
            shutdown.Cancel();
        };

        // The filter on the first catch means only a cancellation that happens after Ctrl+C is
        // reported as "Interrupted." A cancellation thrown while the shutdown token is still
        // uncancelled falls through to the general handler and exits 1.
        try
        {
            return await RunAsync(args, shutdown.Token);
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
        {
            Console.Error.WriteLine("Interrupted.");
            return 130;
        }
        catch (UsageException e)
        {
            // Usage errors get exit code 2 and a pointer to the help. This catch has to stay ahead
            // of the general `Exception` catch, or that one would swallow them.
            Console.Error.WriteLine($"Error: {e.Message}");
            Console.Error.WriteLine("Run 'codon --help' for usage.");
            return 2;
        }
        catch (Exception e)
        {
            // Any other failure prints only its message, with no stack trace, and exits 1.
            Console.Error.WriteLine($"Error: {e.Message}");
            return 1;
        }
    }

    /// <summary>Run one Cli invocation. Any <see cref="UsageException"/> is reported by <see cref="Main"/>.</summary>
    internal static async Task<int> RunAsync(string[] args, CancellationToken cancellationToken)
    {
        // Top-level help is recognised only as the first argument, so `codon --server x help` is
        // rejected as the unknown command '--server'.
        if (args.Length == 0 || args[0] is "help" or "-h" or "--help")
        {
            PrintHelp();
            return 0;
        }

        // With a single argument the range gives an empty array, not an exception, so `codon auth`
        // reaches the usage check below.
        string[] commandArgs = args[1..];
        if (args[0] == "run")
        {
            // A help flag anywhere after the command counts, even where an option expects its
            // value. For example, `run --project --help` prints help instead of starting a run.
            if (commandArgs.Any(IsHelp))
            {
                PrintRunHelp();
                return 0;
            }

            return await RunCommand.ExecuteAsync(commandArgs, cancellationToken);
        }
        if (args[0] == "mcp")
        {
            if (commandArgs.Any(IsHelp))
            {
                PrintMcpHelp();
                return 0;
            }

            // Unlike the other commands, `mcp` runs synchronously and gets no cancellation token.
            return McpCommand.Execute(commandArgs);
        }
        if (args[0] == "assistant")
        {
            if (commandArgs.Any(IsHelp))
            {
                PrintAssistantHelp();
                return 0;
            }

            // The assistant's options are parsed before it starts, so a `UsageException` from
            // parsing exits 2 before any connection is made.
            return await AssistantCommand.ExecuteAsync(AssistantCommand.ParseOptions(commandArgs), cancellationToken);
        }
        // `auth` is the last command recognised; any other first word is a usage error with exit
        // code 2.
        if (args[0] != "auth")
        {
            throw new UsageException($"unknown command '{args[0]}'");
        }

        if (commandArgs.Any(IsHelp))
        {
            PrintAuthHelp();
            return 0;
        }

        // Bare `codon auth` has no subcommand to dispatch on.
        if (commandArgs.Length == 0)
        {
            throw new UsageException("usage: codon auth <login|logout|status>");
        }

        (string? server, string? gateway, string[] positional) = ParseOptions(commandArgs[1..]);
        // The subcommand must come first: `auth --server x login` is rejected as the unknown auth
        // command '--server'. Options are parsed for every subcommand, even `logout`, which
        // ignores them, so `auth logout --server` with no URL still fails as a usage error.
        return commandArgs[0] switch
        {
            "login" => await LoginAsync(server, gateway, positional, cancellationToken),
            "logout" => Logout(),
            "status" => await StatusAsync(server, gateway, cancellationToken),
            var other => throw new UsageException($"unknown auth command '{other}'"),
        };
    }

    private static bool IsHelp(string arg) => arg is "-h" or "--help";

    /// <summary>
    /// The token is verified before anything is written, so a failed login leaves the stored
    /// credentials as they were. A successful login always saves, whereas status saves only when
    /// something changed.
    /// </summary>
    private static async Task<int> LoginAsync(string? server, string? gateway, string[] positional, CancellationToken cancellationToken)
    {
        // Exactly one positional argument is required. An unrecognised flag such as `--foo` stays
        // positional, so `login tok --foo` fails here with a usage error.
        if (positional.Length != 1)
        {
            throw new UsageException("usage: codon auth login <token>");
        }

        string token = positional[0];
        ConnectTokenParts? parts = TokenParts(token);
        // This is only a notice: login carries on with the stored server or `DefaultServer`. It is
        // skipped whenever a flag or `$CODON_SERVER` already names the server.
        if (parts is null && server is null && Environment.GetEnvironmentVariable(ServerEnvironmentVariable) is null)
        {
            Console.Error.WriteLine("This token does not carry its own server address; using the stored server or the default. Pass --server <url> to choose the instance.");
        }

        // The stored login is read only to supply a fallback server and to reuse its gateway when
        // it was saved for the same server.
        AuthStore.AuthConfig? stored = AuthStore.Load();
        Uri endpoint = ResolveServer(server, parts?.ServerUrl, stored?.Server);
        Uri? gatewayOverride = ExplicitGatewayEndpoint(gateway);
        // `previousGateway` is the string persisted when the advertised URLs cannot be fetched. It
        // is the explicit override, else the token's gateway, else the stored gateway for this
        // server. It can be null, and then later resolution falls back further, down to the
        // derived port.
        string? previousGateway = gatewayOverride is not null ? Display(gatewayOverride) : parts?.GatewayUrl ?? StoredGateway(stored, endpoint);

        using var client = new DeviceAuthClient();
        VerifyResult? result = await client.VerifyAsync(endpoint, token, cancellationToken);
        // The pattern needs both a `Valid` status and a non-null user; a valid result without a
        // user falls through to the "could not reach" message at the end.
        if (result is { Status: VerifyStatus.Valid, User: { } user })
        {
            // `gatewayBefore` is always a concrete `Uri`, because `ResolveGateway` ends at the
            // derived next-port address when no source names one.
            Uri gatewayBefore = ResolveGateway(endpoint, gatewayOverride, parts?.GatewayUrl, StoredGateway(stored, endpoint));
            ResolvedConnection connection = await ResolveConnectionAsync(client, endpoint, token, gatewayBefore, gatewayOverride, previousGateway, cancellationToken);
            // The saved strings come from the connection and may be advertised URLs adopted by
            // `ResolveConnectionAsync`, while the message shows the endpoint the token was
            // actually verified against.
            AuthStore.Save(connection.ServerUrl, token, connection.GatewayUrl);
            Console.WriteLine($"Logged in as {user.Name} (device '{user.Label}') to {Display(endpoint)}.");
            // `GatewayUrl` is null only when the fetch failed and no previous gateway was known.
            if (connection.GatewayUrl is not null)
            {
                Console.WriteLine($"Worker gateway: {connection.GatewayUrl}");
            }

            return 0;
        }

        // A rejected token exits 1 without touching the stored credentials.
        if (result is { Status: VerifyStatus.Invalid })
        {
            Console.Error.WriteLine("Login failed: invalid or revoked token. Nothing was stored.");
            return 1;
        }

        // Any result other than `Valid` or `Invalid` is reported as a connection failure with its
        // `Detail`.
        Console.Error.WriteLine($"Login failed: could not reach {Display(endpoint)}: {result!.Detail}");
        return 1;
    }

    private static int Logout()
    {
        // The bool from `Delete` only chooses the message. The exit code is 0 either way, so
        // logging out twice is not an error.
        Console.WriteLine(AuthStore.Delete() ? "Logged out." : "Not logged in.");
        return 0;
    }

    private static async Task<int> StatusAsync(string? server, string? gateway, CancellationToken cancellationToken)
    {
        // The client is created before the login check; the `using` disposes it on the early
        // return too.
        using var client = new DeviceAuthClient();
        AuthStore.AuthConfig? config = AuthStore.Load();
        // Not being logged in is reported as information with exit code 0, not as a failure.
        if (config is null)
        {
            Console.WriteLine("Not logged in. Run 'codon auth login <token>' to log in.");
            return 0;
        }

        // The stored token is parsed again so that its minted server and gateway take part in the
        // precedence: below a flag or the environment, but above `config.Server`.
        ConnectTokenParts? parts = TokenParts(config.Token);
        Uri endpoint = ResolveServer(server, parts?.ServerUrl, config.Server);
        Uri? gatewayOverride = ExplicitGatewayEndpoint(gateway);
        VerifyResult? result = await client.VerifyAsync(endpoint, config.Token, cancellationToken);
        if (result is { Status: VerifyStatus.Valid, User: { } user })
        {
            // `StoredGateway` returns the saved gateway only when it was saved for the same server
            // as `endpoint`. After a `--server` pointing elsewhere it gives null.
            string? rememberedGateway = StoredGateway(config, endpoint);
            Uri gatewayBefore = ResolveGateway(endpoint, gatewayOverride, parts?.GatewayUrl, rememberedGateway);
            string? previousGateway = gatewayOverride is not null ? Display(gatewayOverride) : parts?.GatewayUrl ?? rememberedGateway;
            ResolvedConnection connection = await ResolveConnectionAsync(client, endpoint, config.Token, gatewayBefore, gatewayOverride, previousGateway, cancellationToken);
            // The comparison is with the stored values, so a steady status writes nothing. A
            // `--server` flag naming a different server, or an adopted advertised URL, changes
            // `ServerUrl` and rewrites the stored login.
            PersistConnection(connection, config.Token, config.Server, config.Gateway);
            Console.WriteLine($"User:    {user.Name}");
            Console.WriteLine($"Device:  {user.Label}");
            Console.WriteLine($"Server:  {Display(endpoint)}");
            // This shows the `Uri` a run would connect through, not the stored string, which may
            // be null or differ from it.
            Console.WriteLine($"Gateway: {Display(connection.Gateway)}");
            Console.WriteLine("Token:  valid");
            return 0;
        }

        // Only `Invalid` is treated as a bad token; every other status is reported as a connection
        // failure with `Detail`.
        Console.Error.WriteLine(result!.Status == VerifyStatus.Invalid
            ? $"Your token for {Display(endpoint)} is invalid or revoked. Run 'codon auth logout' and log in again."
            : $"Could not reach {Display(endpoint)}: {result.Detail}");
        return 1;
    }

    /// <summary>
    /// Splits off the optional <c>--server &lt;url&gt;</c> and <c>--gateway &lt;url&gt;</c> options (which may appear after
    /// the positional arguments); the rest keep their order.
    /// </summary>
    private static (string? Server, string? Gateway, string[] Positional) ParseOptions(string[] args)
    {
        string? server = null;
        string? gateway = null;
        var positional = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg is "--server" or "-s")
            {
                // A trailing `--server` or `-s` with nothing after it is a usage error, not a
                // silent null.
                if (i + 1 >= args.Length)
                {
                    throw new UsageException("--server requires a URL");
                }

                // The pre-increment consumes the value so it does not become positional. The value
                // is taken verbatim, even if it begins with "-".
                server = args[++i];
            }
            else if (arg is "--gateway" or "-g")
            {
                if (i + 1 >= args.Length)
                {
                    throw new UsageException("--gateway requires a URL");
                }

                gateway = args[++i];
            }
            else if (arg.StartsWith("--server=", StringComparison.Ordinal))
            {
                // `--server=` with nothing after it yields an empty string, not null. That still
                // outranks `$CODON_SERVER` in `ResolveServer` and then fails `ResolveEndpoint` as
                // an invalid URL.
                server = arg["--server=".Length..];
            }
            else if (arg.StartsWith("--gateway=", StringComparison.Ordinal))
            {
                gateway = arg["--gateway=".Length..];
            }
            else
            {
                // Anything unrecognised, including unknown flags, keeps its relative order here.
                positional.Add(arg);
            }
        }

        return (server, gateway, positional.ToArray());
    }

    /// <summary>
    /// The server address carried by <paramref name="token"/> (the <c>--server</c> value minted into the token), or
    /// <c>null</c> for a pre-upgrade token: the user confirms the CLI targets the same instance as the token.
    /// </summary>
    internal static ConnectTokenParts? TokenParts(string token)
        => ConnectToken.TryParse(token, out ConnectTokenParts? parts) ? parts : null;

    /// <summary>
    /// Where to find the Codon API: the <c>--server</c> flag, then <c>$CODON_SERVER</c>, then the address minted into the
    /// token, then the address the credentials were saved for, then the default.
    /// </summary>
    internal static Uri ResolveServer(string? flag, string? tokenServer, string? stored = null)
        => ResolveEndpoint(
            flag ?? Environment.GetEnvironmentVariable(ServerEnvironmentVariable) ?? tokenServer ?? stored ?? DefaultServer,
            "server");

    /// <summary>
    /// Gateway fallback when the instance config does not announce one: the <c>--gateway</c> flag, then
    /// <c>$CODON_GATEWAY</c>, then the address minted into the token, then the address the credentials were saved for,
    /// then the server host on the gRPC port (the port after the REST API port).
    /// </summary>
    internal static Uri ResolveGateway(Uri server, Uri? flag, string? tokenGateway, string? stored)
        => flag ?? ResolveGatewayValue(
            Environment.GetEnvironmentVariable(GatewayEnvironmentVariable) ?? tokenGateway ?? stored,
            server);

    /// <summary>The gateway that was saved for <paramref name="server"/>, or <c>null</c> when another server was saved.</summary>
    internal static string? StoredGateway(AuthStore.AuthConfig? stored, Uri server)
        => stored is not null && stored.Server == Display(server) ? stored.Gateway : null;

    /// <summary>The gateway named by <c>--gateway</c> or <c>$CODON_GATEWAY</c>; <c>null</c> when neither is set.</summary>
    internal static Uri? ExplicitGatewayEndpoint(string? flag)
    {
        string? value = flag ?? Environment.GetEnvironmentVariable(GatewayEnvironmentVariable);
        return value is null ? null : ResolveEndpoint(value, "gateway");
    }

    /// <summary>
    /// `Server` is the endpoint requested and verified in this process, and `Gateway` is the
    /// endpoint to connect through. `ServerUrl` and `GatewayUrl` are the strings to persist:
    /// `ServerUrl` may be an adopted advertised URL this process does not switch to, and
    /// `GatewayUrl` may be null.
    /// </summary>
    internal sealed record ResolvedConnection(Uri Server, Uri Gateway, string ServerUrl, string? GatewayUrl);

    /// <summary>
    /// After the token verifies, ask the server for its advertised connection URLs (see
    /// <see cref="DeviceAuthClient.FetchConnectConfigAsync"/>). An advertised gateway different from the one resolved
    /// before the request replaces it, so a token copied to a second machine reconnects through the address the server
    /// actually serves on; an advertised server URL different from the requested one is adopted the same way, with the
    /// same plaintext confirmation. Anything that cannot be used — an old server without the endpoint,
    /// or a refused insecure adoption — warns and keeps the previous resolution.
    /// </summary>
    internal static async Task<ResolvedConnection> ResolveConnectionAsync(
        DeviceAuthClient client,
        Uri server,
        string token,
        Uri gateway,
        Uri? gatewayOverride,
        string? previousGatewayUrl,
        CancellationToken cancellationToken)
    {
        string serverUrl = Display(server);
        ConnectConfig? advertised = await client.FetchConnectConfigAsync(server, token, cancellationToken);
        // On a failed fetch the record persists `previousGatewayUrl` rather than the gateway's
        // display, so a gateway that was only derived from the port is not written to storage.
        if (advertised is null)
        {
            Console.Error.WriteLine($"Warning: could not refresh the connection URLs from {serverUrl}; using {serverUrl} and {Display(gateway)}.");
            return new ResolvedConnection(server, gateway, serverUrl, previousGatewayUrl);
        }

        string adoptedServerUrl = serverUrl;
        // This is ordinal string equality, so an advertised URL that differs only by a trailing
        // slash still counts as a change and goes through vetting. The server is checked before
        // the gateway, so any prompts appear in that order.
        if (advertised.ServerUrl != serverUrl && await AcceptAdvertisedUrlAsync(advertised.ServerUrl, "server URL", cancellationToken))
        {
            // Only the persisted string changes. The returned `Server` stays the requested `Uri`,
            // so this invocation keeps talking to it and the adopted URL takes effect on the next
            // run.
            adoptedServerUrl = advertised.ServerUrl;
            Console.Error.WriteLine($"Server URL corrected by the server: {serverUrl} to {advertised.ServerUrl}");
        }

        string resolvedGatewayUrl = Display(gateway);
        Uri finalGateway = gateway;
        // An explicit `--gateway` or `$CODON_GATEWAY` always wins and is persisted. In that case
        // the advertised gateway is ignored entirely, with no comparison or prompt.
        string adoptedGatewayUrl = gatewayOverride is not null ? Display(gatewayOverride) : resolvedGatewayUrl;
        if (gatewayOverride is null
            && advertised.GatewayUrl != resolvedGatewayUrl
            && await AcceptAdvertisedUrlAsync(advertised.GatewayUrl, "gateway URL", cancellationToken))
        {
            // The accepted value goes through `ResolveEndpoint` again. An accepted plaintext,
            // non-loopback gateway therefore also prints the general unencrypted-HTTP warning.
            finalGateway = ResolveGatewayValue(advertised.GatewayUrl, server);
            adoptedGatewayUrl = advertised.GatewayUrl;
            Console.Error.WriteLine($"Gateway URL corrected by the server: {resolvedGatewayUrl} to {advertised.GatewayUrl}");
        }

        return new ResolvedConnection(server, finalGateway, adoptedServerUrl, adoptedGatewayUrl);
    }

    /// <summary>
    /// Vets an advertised URL before the CLI connects to it. Non-HTTP schemes and unparsable values are refused.
    /// Advertised plaintext from the server is held to the same bar as a <c>--server</c> flag (<c>ResolveEndpoint</c>):
    /// it would carry the bearer device token, so it is never adopted silently. Loopback plaintext
    /// (<see cref="ConnectToken.IsLoopbackUrl"/>) needs no warning; a plaintext URL for another host triggers the warning
    /// and, interactively, a confirmation.
    /// </summary>
    private static async Task<bool> AcceptAdvertisedUrlAsync(string url, string label, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
        {
            Console.Error.WriteLine($"The server advertised an invalid {label} '{url}'; keeping the {label} the connection resolved to.");
            return false;
        }

        // HTTPS to any host, or plain HTTP to a loopback address, is accepted without a warning or
        // prompt.
        if (uri.Scheme != Uri.UriSchemeHttp || ConnectToken.IsLoopbackUrl(url))
        {
            return true;
        }

        Console.Error.WriteLine($"The server advertised a {label} that would send the device token in plaintext to the non-local host '{uri.Host}': {url}");
        Console.Error.WriteLine("Anyone on the network path can intercept and steal the device token.");
        // With redirected input, a plaintext URL for a non-local host is never adopted. The
        // override hint is the only way to use it.
        if (!HasInteractiveInput())
        {
            Console.Error.WriteLine($"Refusing to use the advertised {label}. Override it explicitly with --server/--gateway or $CODON_SERVER/$CODON_GATEWAY.");
            return false;
        }

        Console.Error.Write($"Use the advertised {label} over unencrypted HTTP anyway? [y/N] ");
        string? answer = await Console.In.ReadLineAsync(cancellationToken);
        // Any trimmed answer that starts with "y" or "Y" is acceptance: "y", "Yes" and " yes" all
        // qualify. An empty line, "n" or end of input (null) is refusal.
        bool accepted = answer is not null && answer.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
        if (!accepted)
        {
            Console.Error.WriteLine($"Not using the advertised {label}; the connection keeps the resolved endpoint.");
        }

        return accepted;
    }

    /// <summary>
    /// Persists the resolved connection only when it differs from what is stored, so the next run reconnects through
    /// the adopted endpoints while a steady login does not rewrite the credentials file.
    /// </summary>
    internal static void PersistConnection(ResolvedConnection connection, string token, string? storedServer, string? storedGateway)
    {
        // Both values are compared as strings and null equals null. A connection that never
        // learned a gateway therefore matches a stored login without one, and nothing is written.
        if (connection.ServerUrl == storedServer && connection.GatewayUrl == storedGateway)
        {
            return;
        }

        // The token is written again with the same value, because `Save` takes all three fields
        // together.
        AuthStore.Save(connection.ServerUrl, token, connection.GatewayUrl);
    }

    private static Uri ResolveGatewayValue(string? value, Uri server)
        => value is not null ? ResolveEndpoint(value, "gateway") : DerivedGateway(server);

    /// <summary>
    /// The gateway is the Server process's gRPC endpoint. gRPC is always the port after REST, so the default takes the
    /// host from the Cli's Api URL and the next port.
    /// </summary>
    private static Uri DerivedGateway(Uri server)
        => new UriBuilder(server) { Port = server.Port + 1 }.Uri;

    /// <summary>
    /// This is the single validator for flag, environment, token, stored and advertised values. It
    /// accepts only absolute http or https URLs; anything else throws a `UsageException`, which
    /// exits with code 2.
    /// </summary>
    private static Uri ResolveEndpoint(string value, string label)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https")
        {
            // For an explicitly chosen endpoint, a plaintext non-loopback address only warns and
            // is still returned. Advertised URLs, by contrast, must also pass the confirmation in
            // `AcceptAdvertisedUrlAsync`.
            if (uri.Scheme == Uri.UriSchemeHttp && !ConnectToken.IsLoopbackUrl(value))
            {
                Console.Error.WriteLine($"WARNING: sending the device token over unencrypted HTTP to non-local host '{uri.Host}'.");
                Console.Error.WriteLine("Anyone on the network path can intercept and steal the device token. Use https:// for non-local servers.");
            }

            return uri;
        }

        // The label lets the message name whether the server or the gateway value was bad.
        throw new UsageException($"invalid {label} URL '{value}'");
    }

    /// <summary>The endpoint without a trailing slash on its path.</summary>
    internal static string Display(Uri uri)
        => uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/');

    /// <summary>
    /// The usage and description helpers are shared with the per-command help screens, so editing
    /// one of them changes both the top-level help and the subcommand help.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("codon — Codon command line interface");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        PrintAuthUsage();
        PrintRunUsage();
        PrintRunDescription();
        PrintAssistantUsage();
        PrintAssistantDescription();
        PrintMcpUsage();
        PrintMcpDescription();
        Console.WriteLine("  codon run --help            Show the options for codon run");
        Console.WriteLine("  codon assistant --help      Show the options for codon assistant");
        Console.WriteLine("  codon auth --help           Show the options for codon auth");
        Console.WriteLine("  codon mcp --help            Show the options for codon mcp");
        Console.WriteLine();
        Console.WriteLine("Options:");
        // The host-access and connection options are listed at the top level even though only
        // `run` and `auth` read them here.
        PrintHostAccessOption();
        PrintConnectionOptions();
        PrintCredentialsNote();
    }

    /// <summary>
    /// This is shown whenever a help flag appears anywhere in the arguments of `codon run`.
    /// </summary>
    private static void PrintRunHelp()
    {
        Console.WriteLine("codon run — run the project's jobs natively from a local checkout");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        PrintRunUsage();
        Console.WriteLine();
        Console.WriteLine("By default this is a resident device runtime: it stays connected to the worker");
        Console.WriteLine("gateway and runs each job the server assigns for the project, reconnecting if the");
        Console.WriteLine("connection drops. The agent executes with your user's privileges in the checkout,");
        Console.WriteLine("so host access is confirmed once per session, interactively unless --yes is passed.");
        Console.WriteLine("Press Ctrl+C to stop it; a job running when you do is cancelled through the job");
        Console.WriteLine("lifecycle. With --job <jobId> it runs only that job once and exits.");
        Console.WriteLine();
        Console.WriteLine("A resident runtime also watches the project's assistant conversation: when an active");
        Console.WriteLine("run asks a question, the same prompt codon assistant shows appears here and the");
        Console.WriteLine("answer is submitted from the terminal, so the Q&A loop stays on this machine. Muting");
        Console.WriteLine("the assistant-question notification silences the notice and the bell, not this prompt.");
        Console.WriteLine("With redirected input a question prints a note with the conversation link instead of");
        Console.WriteLine("prompting. While a prompt is pending, the first Ctrl+C cancels the prompt (the run keeps");
        Console.WriteLine("waiting) and the second stops the runtime. One-shot --job mode has no assistant watch.");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  --project <id>              The project to serve");
        Console.WriteLine("  --path <checkout>           Path to a local git checkout of the project");
        Console.WriteLine("  --job <jobId>               Run that job once and exit, instead of serving the project continuously");
        PrintHostAccessOption();
        PrintConnectionOptions();
        PrintCredentialsNote();
    }

    /// <summary>
    /// The same usage line is printed by both the top-level help and `codon assistant --help`.
    /// </summary>
    private static void PrintAssistantUsage() => Console.WriteLine("  codon assistant [options] [message]");

    /// <summary>
    /// The description is indented to line up under the usage column of the top-level help.
    /// </summary>
    private static void PrintAssistantDescription()
    {
        Console.WriteLine("                              The planning assistant in the terminal: it opens the project's");
        Console.WriteLine("                              conversation and streams the assistant's replies live, so");
        Console.WriteLine("                              planning, asking and answering stay on the developer's machine");
        Console.WriteLine("                              while the model and the conversations stay on the server.");
    }

    /// <summary>
    /// This help text describes options parsed by `AssistantCommand.ParseOptions`, so it has to be
    /// kept in step with that parser.
    /// </summary>
    private static void PrintAssistantHelp()
    {
        Console.WriteLine("codon assistant — the planning assistant, in the terminal");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        PrintAssistantUsage();
        Console.WriteLine();
        Console.WriteLine("Each project has one shared assistant conversation. The command opens it (or the");
        Console.WriteLine("conversation bound with --conversation; --new creates the conversation when the");
        Console.WriteLine("project has none yet) and connects to the live thread: history is replayed and the");
        Console.WriteLine("assistant's replies stream in as they are generated. Pass a message after the");
        Console.WriteLine("options to send it and exit; without a message and with a terminal, a chat prompt is");
        Console.WriteLine("used (type /exit to leave).");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  -p, --project <id>        The project the conversations belong to (required unless");
        Console.WriteLine("                            --conversation is given).");
        Console.WriteLine("  -c, --conversation <id>   Open this conversation directly.");
        Console.WriteLine("  -n, --new                 Open the project's conversation, creating it when none exists yet");
        Console.WriteLine("                            (with --title for its title). When one already exists, that one is");
        Console.WriteLine("                            opened and a note is printed; --title does not rename it.");
        Console.WriteLine("  -t, --title <title>       The title of the conversation created with --new (requires --new).");
        // The default server shown here is a literal that repeats `DefaultServer`; if that
        // constant changes, this text has to be changed by hand.
        Console.WriteLine("  -s, --server <url>        The Codon server to talk to ($CODON_SERVER, the token's server, the stored server, default: http://localhost:7733)");
        Console.WriteLine("  --json                    Emit machine-readable JSON events instead of plain text.");
        Console.WriteLine();
        Console.WriteLine("The model stays on the server, and each project's conversation is shared: everyone");
        Console.WriteLine("connected to it sees the same thread. Sign in first with 'codon auth login'.");
        Console.WriteLine();
        Console.WriteLine("Press Ctrl+C while a reply is generating to cancel the run; the conversation stays");
        Console.WriteLine("open afterwards. Questions the assistant asks are answered at a numbered prompt (a");
        Console.WriteLine("number, comma-separated numbers for multiple options, or free text); an invocation");
        Console.WriteLine("without a terminal fails for those instead of blocking.");
    }

    /// <summary>
    /// This is shown when a help flag appears anywhere after `codon mcp`.
    /// </summary>
    private static void PrintMcpHelp()
    {
        Console.WriteLine("codon mcp — manage the local MCP servers used by native agent runs");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        PrintMcpUsage();
        Console.WriteLine();
        PrintMcpDescription();
        Console.WriteLine();
        Console.WriteLine("Servers run as local processes and are offered to the agent only when the native");
        Console.WriteLine("runtime hosts a job; container runs never see them. Environment values are stored");
        Console.WriteLine("but never printed. See docs/mcp.md for the tool-naming convention and the trust note.");
        Console.WriteLine();
        Console.WriteLine("Configuration:");
        // The path comes from `McpStore`, so the help shows the location that store actually uses.
        Console.WriteLine("  " + McpStore.DefaultConfigPath);
    }

    /// <summary>
    /// These usage lines are shared by the top-level help and the `mcp` help.
    /// </summary>
    private static void PrintMcpUsage()
    {
        Console.WriteLine("  codon mcp add <key> [--env KEY=VALUE] -- <command> [args]");
        Console.WriteLine("  codon mcp list");
        Console.WriteLine("  codon mcp remove <key>");
        Console.WriteLine("  codon mcp trust <key>");
        Console.WriteLine("  codon mcp untrust <key>");
    }

    /// <summary>
    /// In the `mcp` help these descriptions print after the usage lines and a blank line.
    /// </summary>
    private static void PrintMcpDescription()
    {
        Console.WriteLine("  codon mcp add <key> [...]   Configure a server; everything after '--' is the command and its");
        Console.WriteLine("                              arguments. Adding an existing key updates it in place.");
        Console.WriteLine("  codon mcp list              Show the configured servers, their commands, whether each");
        Console.WriteLine("                              command resolves on this machine, and which are trusted");
        Console.WriteLine("  codon mcp remove <key>      Remove a configured server");
        Console.WriteLine("  codon mcp trust <key>       Trust a configured server: its tool calls run without asking");
        Console.WriteLine("  codon mcp untrust <key>     Stop trusting a configured server");
    }

    /// <summary>
    /// The auth help lists only the connection options, because login and status read only
    /// `--server` and `--gateway`.
    /// </summary>
    private static void PrintAuthHelp()
    {
        Console.WriteLine("codon auth — manage the device token used to talk to the Codon server");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        PrintAuthUsage();
        Console.WriteLine();
        Console.WriteLine("Options:");
        PrintConnectionOptions();
        PrintCredentialsNote();
    }

    /// <summary>
    /// These lines are shared by the top-level help and the `auth` help.
    /// </summary>
    private static void PrintAuthUsage()
    {
        Console.WriteLine("  codon auth login <token>    Verify and store a device token minted in the Codon web UI, against the server the token carries");
        Console.WriteLine("  codon auth logout           Remove the stored token");
        Console.WriteLine("  codon auth status           Show the connected user, device and server");
    }

    /// <summary>
    /// This run usage line is shared by the top-level help and the `run` help.
    /// </summary>
    private static void PrintRunUsage() => Console.WriteLine("  codon run --project <id> --path <checkout> [--job <jobId>] [--yes]");

    /// <summary>
    /// This is printed only in the top-level help; the `run` help has its own longer explanation.
    /// </summary>
    private static void PrintRunDescription()
    {
        Console.WriteLine("                              Run the project's jobs natively in a local checkout. Stays resident and");
        Console.WriteLine("                              keeps serving until you stop it (Ctrl+C). The agent executes with your");
        Console.WriteLine("                              user's privileges; with --job <jobId> it runs just that job and exits");
    }

    /// <summary>
    /// This option line is shared by the top-level help and the `run` help.
    /// </summary>
    private static void PrintHostAccessOption()
    {
        Console.WriteLine("  --yes, -y                   Accept native host access without prompting (asked once per session; for non-interactive use)");
    }

    private static void PrintConnectionOptions()
    {
        // The default server in this text also repeats `DefaultServer` and has to be updated
        // together with it.
        Console.WriteLine("  --server <url>, -s <url>    The Codon server to talk to ($CODON_SERVER, the token's server, the stored server, default: http://localhost:7733)");
        Console.WriteLine("  --gateway <url>, -g <url>   The gRPC worker gateway used by codon run ($CODON_GATEWAY, the token's gateway, the stored");
        // This text describes the next-port rule applied when no gateway is named.
        Console.WriteLine("                              gateway, default: the server host on the gRPC port, the port after the REST port: 8081");
        Console.WriteLine("                              for Codon.Api's 8080 and 7734 for the docker compose 7733). Pass it when the gateway is not");
        Console.WriteLine("                              on the adjacent port, e.g. --gateway http://localhost:8081");
    }

    /// <summary>
    /// This note starts with a blank line so it is set apart from the option list that comes before
    /// it in every help screen that prints it.
    /// </summary>
    private static void PrintCredentialsNote()
    {
        Console.WriteLine();
        // The path comes from `AuthStore`, so the help names the same file that login, logout and
        // status use.
        Console.WriteLine("Credentials are stored in " + AuthStore.ConfigPath + ".");
        Console.WriteLine("Local MCP servers are configured in " + McpStore.DefaultConfigPath + ".");
    }

    /// <summary>Whether reading an answer from the terminal is possible (injectable for tests).</summary>
    internal static Func<bool> HasInteractiveInput = () => !Console.IsInputRedirected;
}
