/*
 * Shared harness for CLI tests. CliHome points HOME at a fresh temporary directory, clears
 * CODON_SERVER and CODON_GATEWAY, and forces non-interactive input. It then invokes Program's
 * private static Main by reflection with console output captured. Its Dispose restores HOME and
 * the input hook and deletes the directory. FakeServer is a loopback HttpListener that answers
 * each request through a caller-supplied function and logs it. Because CliHome changes
 * process-wide state, tests that use it belong to the non-parallel CliCollection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Codon.Cli;

namespace Codon.Tests.Cli;

/// <summary>Tests that change HOME, the environment or the console run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CliCollection
{
    public const string Name = "Cli (HOME, env, console)";
}

/// <summary>A temporary HOME with the connection variables cleared, and the real entry point with captured output.</summary>
internal sealed class CliHome : IDisposable
{
    /// <summary>
    /// Read when the object is built, so Dispose can put back the caller's HOME.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    /// <summary>
    /// Saved so Dispose can restore the real interactive-input check that the constructor
    /// overrides.
    /// </summary>
    private readonly Func<bool> _interactive = Program.HasInteractiveInput;

    /// <summary>
    /// Main is non-public, so it is reached through reflection; it returns a Task&lt;int&gt;, which
    /// Codon awaits.
    /// </summary>
    private static readonly System.Reflection.MethodInfo Main =
        typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

    public string Home { get; } = Directory.CreateTempSubdirectory("codon-cli-").FullName;

    public string CodonDir => Path.Combine(Home, ".codon");

    public CliHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        // Cleared so that values set in the test runner's environment do not reach the CLI.
        Environment.SetEnvironmentVariable("CODON_SERVER", null);
        Environment.SetEnvironmentVariable("CODON_GATEWAY", null);
        // With this returning false, commands take their non-interactive path.
        Program.HasInteractiveInput = () => false;
    }

    /// <summary>Runs <c>codon args</c> through Main (which calls Program.RunAsync and maps errors to exit codes).</summary>
    public async Task<(int Exit, string Out, string Err)> Codon(params string[] args)
    {
        // The original writers are kept so that finally can restore them even when Main throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // Invoke hands back the task as an object; the cast and the await yield the exit code.
            var exit = await (Task<int>)Main.Invoke(null, [args])!;
            return (exit, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Program.HasInteractiveInput = _interactive;
        Directory.Delete(Home, recursive: true);
    }
}

/// <summary>An HTTP server on a free loopback port that answers each request with the given function.</summary>
internal sealed class FakeServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Uri Url { get; }

    /// <summary>Each request as "METHOD path|authorization|body".</summary>
    public List<string> Seen { get; } = [];

    public FakeServer(Func<HttpListenerRequest, string, (int Status, string? Json)> answer)
    {
        // Binding port 0 makes the OS pick a free port; the probe then stops so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = new Uri($"http://{IPAddress.Loopback}:{port}/");
        // HttpListener prefixes must end in '/', and Uri.ToString gives that here.
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        // The request loop runs in the background, and nothing awaits it. It ends when Dispose
        // closes the listener and GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // The lock guards Seen because the loop runs on a thread-pool thread.
                lock (Seen) Seen.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}|{context.Request.Headers["Authorization"]}|{body}");
                var (status, json) = answer(context.Request, body);
                context.Response.StatusCode = status;
                // When the answer has a null body, only the status code is sent.
                if (json is not null)
                {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                // Closing the response completes it for the client before the next request is
                // awaited.
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
