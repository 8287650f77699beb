using System.Collections.Concurrent;
using Codon.Worker.Contracts;
using Grpc.Core;

namespace Codon.Worker;

/// <summary>
/// One open gateway stream. Sends are serialized, because the heartbeat, the job and approval
/// questions write concurrently and a gRPC stream takes one write at a time. Requests wait for the
/// reply with their request id, which the stream's reader hands over through
/// <see cref="Complete"/> and <see cref="CompleteApproval"/>.
/// </summary>
public sealed class WorkerSession(AsyncDuplexStreamingCall<WorkerMessage, ServerMessage> call) : IWorkerGateway, IDisposable
{
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _requests = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ApprovalDecision>> _approvals = new();

    public ServerMessage CurrentMessage => call.ResponseStream.Current;

    // A read whose wait was cancelled stays pending, message and all, for the next reader. MoveNext
    // gets no token: cancelling one would cancel the whole call, and the stream outlives each job's
    // listener.
    private Task<bool>? _pendingRead;

    public async Task<bool> ReadNextAsync(CancellationToken cancellationToken)
    {
        var read = _pendingRead ??= call.ResponseStream.MoveNext(CancellationToken.None);
        var more = await read.WaitAsync(cancellationToken);
        _pendingRead = null;
        return more;
    }

    public async Task SendAsync(WorkerMessage message, CancellationToken cancellationToken)
    {
        // The token bounds only the wait for the gate: like a read's, a write's token would cancel the whole call.
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            await call.RequestStream.WriteAsync(message);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>Sends <paramref name="message"/> and waits for the server's answer to <paramref name="requestId"/>.</summary>
    public Task<string> RequestAsync(WorkerMessage message, string requestId, CancellationToken cancellationToken)
        => AwaitReplyAsync(_requests, message, requestId, cancellationToken);

    public Task<ApprovalDecision> RequestApprovalAsync(WorkerMessage message, string requestId, CancellationToken cancellationToken)
        => AwaitReplyAsync(_approvals, message, requestId, cancellationToken);

    // A reply for a request nobody waits on (any more) is dropped.
    public void Complete(string requestId, string message)
    {
        if (_requests.TryRemove(requestId, out var waiter))
            waiter.TrySetResult(message);
    }

    public void CompleteApproval(string requestId, bool approved, string answeredBy)
    {
        if (_approvals.TryRemove(requestId, out var waiter))
            waiter.TrySetResult(new ApprovalDecision(approved, answeredBy));
    }

    /// <summary>Fails every request still waiting: no reply can arrive once the stream is gone.</summary>
    public void Dispose()
    {
        foreach (var waiter in _requests.Values)
            waiter.TrySetException(new InvalidOperationException("The gateway stream closed before the server answered."));
        foreach (var waiter in _approvals.Values)
            waiter.TrySetException(new InvalidOperationException("The gateway stream closed before the question was answered."));
        _requests.Clear();
        _approvals.Clear();
    }

    private async Task<T> AwaitReplyAsync<T>(
        ConcurrentDictionary<string, TaskCompletionSource<T>> pending, WorkerMessage message, string requestId,
        CancellationToken cancellationToken)
    {
        // Registered before the send, so a reply that comes back at once still finds its waiter.
        var reply = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[requestId] = reply;
        try
        {
            await SendAsync(message, cancellationToken);
            return await reply.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            pending.TryRemove(requestId, out _);
        }
    }
}
