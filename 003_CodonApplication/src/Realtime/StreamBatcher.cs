using Microsoft.Extensions.Logging;

namespace Codon.Application.Realtime;

/// <summary>
/// Coalesces a live stream into timed batches per key (one job or host), so a
/// viewer and the run list stay live without flooding the socket per model token.
/// </summary>
public sealed partial class StreamBatcher<T> : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly Func<string, IReadOnlyList<T>, CancellationToken, Task> _sendBatch;
    private readonly int _cap;
    private readonly TimeSpan _window;
    private readonly object _gate = new();
    private readonly Dictionary<string, Buffer> _buffers = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly Task _timer;

    /// <param name="options">Flush window and batch cap.</param>
    /// <param name="sendBatch">
    /// Delivers a batch for <c>key</c> (a job id or <c>host:</c> id) directly to
    /// whoever can see that key — e.g. one job group or an owner's indicator group.
    /// </param>
    /// <param name="logger">Receives drop and failure warnings; defaults to none.</param>
    public StreamBatcher(
        RealtimeBatchOptions options,
        Func<string, IReadOnlyList<T>, CancellationToken, Task> sendBatch,
        ILogger? logger = null)
    {
        _sendBatch = sendBatch ?? throw new ArgumentNullException(nameof(sendBatch));
        // A cap of zero or less becomes 1, so every item then starts a drain as soon as it is
        // enqueued.
        _cap = Math.Max(1, options.BatchCap);
        // Floored to 1 ms because PeriodicTimer rejects a zero or negative period. Fractions are
        // truncated, so 0.5 ms becomes 1 ms.
        _window = TimeSpan.FromMilliseconds(Math.Max(1L, (long)options.FlushWindow.TotalMilliseconds));
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<StreamBatcher<T>>.Instance;
        // The timer loop runs from construction until DisposeAsync cancels it.
        _timer = Task.Run(TimerLoopAsync);
    }

    /// <summary>
    /// Buffers an item for <paramref name="key"/>. A terminal item or a full batch
    /// starts a drain at once instead of waiting for the timer window.
    /// </summary>
    public Task EnqueueAsync(
        string key,
        T item,
        bool terminal = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(key))
        {
            throw new ArgumentException("A stream key is required.", nameof(key));
        }

        bool flushImmediately;
        lock (_gate)
        {
            if (!_buffers.TryGetValue(key, out var buffer))
            {
                buffer = new Buffer();
                _buffers[key] = buffer;
            }

            // Items are dropped only while a drain is already sending and the buffer is at the
            // cap. Terminal items are always kept, so a buffer can exceed the cap by its terminal
            // items.
            if (buffer.Items.Count >= _cap && buffer.Flushing && !terminal)
            {
                // A stalled socket must not grow memory without bound; the late
                // terminal delta still forces the current item batch out.
                buffer.Dropped++;
                return Task.CompletedTask;
            }

            buffer.Items.Add(item);
            // Reaching the cap with no drain running starts one at once, so an idle stream never
            // drops.
            flushImmediately = terminal || buffer.Items.Count >= _cap;
        }

        if (flushImmediately)
        {
            _ = StartDrain(key);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Waits for any drain for <paramref name="key"/>, starting one if items are
    /// pending and none is running.
    /// </summary>
    public Task FlushAsync(string key, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Task? work = null;
        lock (_gate)
        {
            if (_buffers.TryGetValue(key, out var buffer))
            {
                // StartDrain takes _gate again here, which Monitor allows on the same thread. A
                // running drain loops until the buffer is empty, so awaiting it also covers items
                // enqueued after this call.
                work = buffer.Flushing ? buffer.Drain : StartDrain(key);
            }
        }

        return work ?? Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Only the timer loop is awaited. In-flight drains see the cancelled token in their next
        // send and stop, leaving any unsent items.
        _stopping.Cancel();
        return new ValueTask(_timer);
    }

    private Task? StartDrain(string key)
    {
        lock (_gate)
        {
            if (!_buffers.TryGetValue(key, out var buffer))
            {
                return null;
            }
            if (buffer.Flushing)
            {
                return buffer.Drain;
            }
            if (buffer.Items.Count == 0)
            {
                // Empty buffers are removed so keys of finished streams do not accumulate.
                _buffers.Remove(key);
                return null;
            }

            buffer.Flushing = true;
            buffer.Drain = DrainAsync(key, buffer);
            return buffer.Drain;
        }
    }

    private async Task DrainAsync(string key, Buffer buffer)
    {
        // A socket send can take seconds on a bad network. The lock is released
        // while sending so other streams continue.
        try
        {
            var moreWork = true;
            while (moreWork)
            {
                moreWork = await TrySendNextAsync(key, buffer).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (_gate)
            {
                // If the key was removed or replaced by a newer buffer, that newer buffer's state
                // is left alone.
                if (_buffers.TryGetValue(key, out var current) && ReferenceEquals(current, buffer))
                {
                    buffer.Flushing = false;
                    buffer.Drain = null;
                }
            }
        }
    }

    private async Task<bool> TrySendNextAsync(string key, Buffer buffer)
    {
        List<T> batch;
        lock (_gate)
        {
            if (!_buffers.TryGetValue(key, out var current) || !ReferenceEquals(current, buffer))
            {
                return false;
            }

            // Drops are reported before the next batch, then the count restarts.
            if (buffer.Dropped > 0)
            {
                LogDrops(buffer.Dropped, key);
                buffer.Dropped = 0;
            }
            if (buffer.Items.Count == 0)
            {
                _buffers.Remove(key);
                return false;
            }

            // The list is swapped under the lock, so the send reads a list that no enqueue can
            // touch.
            batch = buffer.Items;
            buffer.Items = new List<T>();
        }

        return await SendBatchAsync(key, batch).ConfigureAwait(false);
    }

    private async Task<bool> SendBatchAsync(string key, List<T> batch)
    {
        try
        {
            await _sendBatch(key, batch, _stopping.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the drain loop. Items still buffered stay for a later drain.
            return false;
        }
        catch (Exception exception)
        {
            LogSendFailure(exception, key, batch.Count);
            // A failed batch is discarded after logging, but the drain carries on with whatever
            // has queued since.
            return true;
        }
    }

    private async Task TimerLoopAsync()
    {
        using var timer = new PeriodicTimer(_window);
        try
        {
            // Each tick starts drains only for idle keys with items. Keys already draining are
            // emptied by their own loop.
            while (await timer.WaitForNextTickAsync(_stopping.Token).ConfigureAwait(false))
            {
                foreach (var key in PendingKeys())
                {
                    _ = StartDrain(key);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private List<string> PendingKeys()
    {
        lock (_gate)
        {
            return _buffers
                .Where(pair => !pair.Value.Flushing && pair.Value.Items.Count > 0)
                .Select(pair => pair.Key)
                .ToList();
        }
    }

    private sealed class Buffer
    {
        public List<T> Items { get; set; } = new();
        public bool Flushing { get; set; }
        public Task? Drain { get; set; }
        public int Dropped { get; set; }
    }

    [LoggerMessage(
        EventId = 0,
        Level = LogLevel.Warning,
        Message = "Dropped {Dropped} pending item(s) for stream {Key}; the realtime sink is not keeping up.")]
    private partial void LogDrops(int dropped, string key);

    [LoggerMessage(
        EventId = 1,
        Level = LogLevel.Warning,
        Message = "Discarded a {Count}-item batch for stream {Key}; delivery failed.")]
    private partial void LogSendFailure(Exception exception, string key, int count);
}

/// <summary>Tuning for the batched live stream. Read from config with safe defaults.</summary>
public sealed class RealtimeBatchOptions
{
    /// <summary>
    /// Configuration section name. With the defaults of 50 ms and 100 items, a stream under about
    /// 2000 items per second flushes on the timer, and a faster one hits the cap first.
    /// </summary>
    public const string SectionName = "RealtimeBatch";

    /// <summary>How often batched deltas are flushed when a viewer is connected.</summary>
    public TimeSpan FlushWindow { get; set; } = TimeSpan.FromMilliseconds(50);

    /// <summary>Maximum deltas per batch before a forced early flush.</summary>
    public int BatchCap { get; set; } = 100;
}
