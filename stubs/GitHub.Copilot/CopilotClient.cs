// Stand-in for the GitHub Copilot SDK (not served by NuGet here). CopilotClient creates and
// resumes CopilotSessions in this process; no Copilot runtime or model is started, so the sign-in
// and home-directory options are accepted and not used.
namespace GitHub.Copilot;

public sealed class CopilotClientOptions
{
    public bool UseLoggedInUser { get; set; }
    public string? BaseDirectory { get; set; }
    public string? GitHubToken { get; set; }
}

public sealed class CopilotClient(CopilotClientOptions options) : IAsyncDisposable
{
    private bool _started;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _started = true;
        return Task.CompletedTask;
    }

    public Task<CopilotSession> CreateSessionAsync(SessionConfig config, CancellationToken cancellationToken) =>
        OpenAsync(Guid.NewGuid().ToString(), config);

    // The stand-in keeps no transcript, so any id resumes as an empty session under that id.
    public Task<CopilotSession> ResumeSessionAsync(string sessionId, ResumeSessionConfig config, CancellationToken cancellationToken) =>
        OpenAsync(sessionId, config);

    private Task<CopilotSession> OpenAsync(string sessionId, SessionConfigBase config) => _started
        ? Task.FromResult(new CopilotSession(sessionId, config))
        : throw new InvalidOperationException("The Copilot client is not started; call StartAsync first.");

    public ValueTask DisposeAsync()
    {
        _started = false;
        return ValueTask.CompletedTask;
    }
}
