/*
 * Creates and starts one CopilotClient on first request and returns that same instance to every
 * later caller. GetClientAsync reads the field without locking, then takes a one-slot semaphore
 * and checks again, so only one caller builds the client; blank base-directory and token settings
 * are left unset. The field is assigned only after StartAsync finishes, so a failed or cancelled
 * start leaves it null and the next call tries again. DisposeAsync disposes a started client, then
 * the semaphore.
 */
using Codon.Application.Agents;
using GitHub.Copilot;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Codon.Agents;

/// <summary>
/// Owns one process-wide <see cref="CopilotClient"/> and its lazily started runtime,
/// so the Copilot runtime is shared by every session.
/// </summary>
public sealed partial class CopilotClientHost(
    IOptions<CopilotAgentOptions> options,
    ILogger<CopilotClientHost> logger) : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);

    private CopilotClient? _client;

    /// <summary>Returns the shared client, starting the runtime on first use.</summary>
    public async Task<CopilotClient> GetClientAsync(CancellationToken cancellationToken)
    {
        if (_client is not null)
        {
            return _client;
        }

        // Awaited outside the try, so a cancelled wait that never took the slot does not release
        // it.
        await _gate.WaitAsync(cancellationToken);

        try
        {
            // Another caller may have started the client while this one waited for the slot.
            if (_client is null)
            {
                CopilotAgentOptions settings = options.Value;
                CopilotClientOptions copilotOptions = new()
                {
                    UseLoggedInUser = settings.UseLoggedInUser
                };

                if (!string.IsNullOrWhiteSpace(settings.BaseDirectory))
                {
                    copilotOptions.BaseDirectory = settings.BaseDirectory;
                }

                if (!string.IsNullOrWhiteSpace(settings.GitHubToken))
                {
                    copilotOptions.GitHubToken = settings.GitHubToken;
                }

                CopilotClient client = new(copilotOptions);
                await client.StartAsync(cancellationToken);
                _client = client;
                LogRuntimeStarted();
            }
        }
        finally
        {
            _gate.Release();
        }

        return _client;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_client is not null)
        {
            await _client.DisposeAsync();
        }

        _gate.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Copilot runtime started.")]
    private partial void LogRuntimeStarted();
}
