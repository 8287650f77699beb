using System.Collections.Concurrent;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Providers;
using Codon.Application.Security;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Microsoft.Extensions.Logging;

namespace Codon.Application.Delivery;

/// <summary>
/// Hands out — and keeps renewed — the clone URL a run pushes its work
/// through.
/// </summary>
/// <remarks>
/// <para>
/// A <b>hosted</b> run's jobs each clone or push on their own worker, so
/// each installation token outlives exactly one job. A <b>local</b> run
/// (<c>LocalCheckoutPath != ""</c>) works in one checkout shared by every
/// job, read and push alike, so its GitHub App token has to stay valid for
/// the run's whole lifetime: mint once when it starts, renew as it nears
/// expiry, revoke when it ends.
/// </para>
/// <para>
/// Against a run that is still alive, this returns the credential already
/// stored for it while that credential is not close to expiry, so jobs of
/// the same run share one token. A finished run is issued no credential.
/// </para>
/// <para>
/// The gates in this class serialise one run's credential handling within
/// this <b>process</b> only: they guard retiring the credential a token
/// replaced, and revoking a token while a caller is still handed it.
/// </para>
/// </remarks>
public sealed partial class RunCredentials(
    IRunCredentialIssuer issuer,
    IGitCodeReader reader,
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    ISecretProtector protector,
    IUnitOfWork unitOfWork,
    ILogger<RunCredentials> logger)
{
    /// <summary>
    /// The lock below is taken only for local runs; a hosted run never touches the shared
    /// credential or the gates.
    /// </summary>
    public async Task<string> CloneUrlForRunAsync(DevelopmentRun run, CancellationToken cancellationToken)
    {
        if (run.LocalCheckoutPath.Length == 0)
        {
            // A hosted run mints per job, against that job's own repository.
            return await reader.GetAuthenticatedCloneUrlAsync(run.ProjectId.Value, cancellationToken) ?? "";
        }

        // Held across read, mint and store, so two jobs of one run that both find the token near
        // expiry do not each mint a replacement.
        var gate = await AcquireGateAsync(run.Id.Value, cancellationToken);
        try
        {
            // Re-read rather than trusting the handle in hand: another job
            // may have attached a fresher credential since it was loaded.
            var persisted = await runs.GetLocalCredentialAsync(run.Id, cancellationToken)
                ?? throw new DomainException($"The development run '{run.Id.Value}' no longer exists.");

            // This check comes before reuse, so a finished run is refused even while its stored
            // token is still valid.
            if (IsFinished(persisted.Status))
            {
                throw new DomainException(
                    $"The development run '{run.Id.Value}' has ended, so no credential is issued for it.");
            }

            if (persisted.TokenId.Length > 0 && !ExpiringSoon(persisted.ExpiresAt))
            {
                // Keeps the entity in hand in step with what is stored. Its URL stays in protected
                // form; only the returned copy is unprotected.
                run.SetLocalCredential(persisted.Url, persisted.TokenId, persisted.ExpiresAt);
                return protector.Unprotect(persisted.Url);
            }

            var credential = await issuer.IssueAsync(
                run.ProjectId.Value,
                run.StartedByExternalId,
                $"codon run {run.Id.Value.ToString("N")[..8]}",
                CredentialLifetime,
                cancellationToken);

            try
            {
                run.SetLocalCredential(protector.Protect(credential.CloneUrl), credential.TokenId, credential.ExpiresAt);
                await unitOfWork.SaveChangesAsync(cancellationToken);
            }
            catch
            {
                // The token was minted but never stored, so nothing would
                // ever hand it to the run. Revoke it while its handle is
                // still in our hand, even if the caller was cancelled;
                // failing that, the token's own expiry will reclaim it.
                await TryRevokeAsync(run, credential.TokenId, CancellationToken.None);
                // Drops the unsaved token from the entity too, so it cannot be saved later by some
                // other change.
                run.ClearLocalCredential();
                throw;
            }

            // The token this one replaces is retired only once nothing this
            // process runs is still driving a job against it.
            if (persisted.TokenId.Length > 0
                && await jobs.CountActiveByRunAsync(run.Id, cancellationToken) == 0)
            {
                await TryRevokeAsync(run, persisted.TokenId, cancellationToken);
            }

            return credential.CloneUrl;
        }
        finally
        {
            gate.Semaphore.Release();
            LeaveGate(run.Id.Value, gate);
        }
    }

    /// <summary>
    /// Serialises one run's credential handling within this process, with
    /// every holder — waiting or not — counted.
    /// </summary>
    private static async ValueTask<Gate> AcquireGateAsync(Guid runId, CancellationToken cancellationToken)
    {
        Gate gate;
        while (true)
        {
            gate = Gates.GetOrAdd(runId, _ => new Gate());
            var holders = Interlocked.Increment(ref gate.Holders);

            // Another caller's LeaveGate may have closed (a count below one) or evicted this gate
            // after GetOrAdd returned it. Waiting on such a gate would not exclude newer callers,
            // so the loop retries.
            if (holders > 0 && Gates.GetValueOrDefault(runId) == gate)
            {
                break;
            }

            // Removed between lookup and count: a newer call took a fresh
            // gate, so this one is let go again.
            LeaveGate(runId, gate);
        }

        try
        {
            // The holder count was raised before waiting, so a waiting caller keeps the gate from
            // being evicted.
            await gate.Semaphore.WaitAsync(cancellationToken);
            return gate;
        }
        catch
        {
            // The semaphore was never acquired here, so only the holder count is undone.
            LeaveGate(runId, gate);
            throw;
        }
    }

    private static void LeaveGate(Guid runId, Gate gate)
    {
        // Only the last holder evicts, and only if the map still holds this same gate.
        if (Interlocked.Decrement(ref gate.Holders) == 0
            && Interlocked.CompareExchange(ref gate.Holders, int.MinValue, 0) == 0)
        {
            Gates.TryRemove(new KeyValuePair<Guid, Gate>(runId, gate));
        }
    }

    public async Task ReleaseAsync(DevelopmentRun run, CancellationToken cancellationToken)
    {
        var gate = await AcquireGateAsync(run.Id.Value, cancellationToken);
        try
        {
            var persisted = await runs.GetLocalCredentialAsync(run.Id, cancellationToken);
            // With no stored run or no token, nothing is revoked, but the in-memory handle below
            // is still cleared.
            if (persisted is { TokenId.Length: > 0 })
            {
                await TryRevokeAsync(run, persisted.TokenId, cancellationToken);
                // Forget it, or the run would later be handed a token that
                // was just invalidated.
                await runs.ClearLocalCredentialAsync(run.Id, cancellationToken);
            }

            run.ClearLocalCredential();
        }
        finally
        {
            gate.Semaphore.Release();
            LeaveGate(run.Id.Value, gate);
        }
    }

    private async Task TryRevokeAsync(DevelopmentRun run, string tokenId, CancellationToken cancellationToken)
    {
        try
        {
            await issuer.RevokeAsync(run.ProjectId.Value, tokenId, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogRevokeFailed(exception, run.Id.Value);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Could not revoke the local-run credential for run {RunId}; it will lapse on its own.")]
    private partial void LogRevokeFailed(Exception exception, Guid runId);

    private static bool IsFinished(RunStatus status)
        => status is RunStatus.Completed or RunStatus.Failed or RunStatus.Stopped;

    // A credential is renewed once less than an hour of its lifetime remains.
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromHours(1);

    /// <summary>
    /// With the 24-hour lifetime, a token due to expire in 50 minutes is replaced, while one due in
    /// 2 hours is reused. A fresh token therefore serves for about 23 hours.
    /// </summary>
    private static bool ExpiringSoon(DateTimeOffset? expiresAt)
        // An unknown expiry cannot be trusted as "still valid".
        => expiresAt is not { } value || value - DateTimeOffset.UtcNow < RenewalMargin;

    private static readonly TimeSpan CredentialLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// One per live run. The reference count is what makes eviction safe: a
    /// gate whose <c>Wait</c> is in progress must never be pulled out from
    /// under it, or the next caller would take a fresh gate and run
    /// alongside the waiter.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Gate> Gates = new();

    private sealed class Gate
    {
        public int Holders;
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
    }
}
