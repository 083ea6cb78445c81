/*
 * Throttles stream reads to a configurable byte rate with a token bucket guarded by one lock.
 * ReadAsync passes reads straight through when the rate is zero. Otherwise ReadLimitedAsync
 * reserves tokens, waits until enough have accrued, reads at most the reserved count and refunds
 * any unread part. Changing BytesPerSecond refills at the old rate, clamps the bucket, bumps a
 * version counter and completes a signal task, so pending waits recompute at the new rate. Time
 * comes from an injectable TimeProvider.
 */
namespace Brararia.Launcher.Core;

public sealed class DownloadBandwidthLimiter
{
    /// <summary>
    /// Upper limit for the rate, one GiB per second; zero means unlimited.
    /// </summary>
    public const long MaxBytesPerSecond = 1024L * 1024L * 1024L;

    private const int MaximumReadBytes = 128 * 1024;
    /// <summary>
    /// Bucket ceiling; BurstBytes further limits it to a tenth of a second's worth of the rate.
    /// </summary>
    private const long MaximumBurstBytes = 16L * 1024 * 1024;
    private static readonly TimeSpan MinimumWait = TimeSpan.FromMilliseconds(1);
    /// <summary>
    /// Caps each sleep so a waiting reader rechecks the bucket at least every 100 ms.
    /// </summary>
    private static readonly TimeSpan MaximumWait = TimeSpan.FromMilliseconds(100);

    private readonly object _sync = new();
    private readonly TimeProvider _timeProvider;
    private long _bytesPerSecond;
    private long _lastTimestamp;
    private double _availableBytes;
    /// <summary>
    /// Incremented on each rate change; a refund after a read is dropped if the version has moved.
    /// </summary>
    private long _rateVersion;
    /// <summary>
    /// Completed and replaced on each rate change to wake readers sleeping in WaitAsync.
    /// </summary>
    private TaskCompletionSource _changed = NewChangeSignal();

    public DownloadBandwidthLimiter(long bytesPerSecond = 0)
        : this(bytesPerSecond, TimeProvider.System)
    {
    }

    internal DownloadBandwidthLimiter(long bytesPerSecond, TimeProvider timeProvider)
    {
        ValidateRate(bytesPerSecond);
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _bytesPerSecond = bytesPerSecond;
        // Starts full, so the first reads proceed without waiting.
        _availableBytes = BurstBytes(bytesPerSecond);
        _lastTimestamp = _timeProvider.GetTimestamp();
    }

    public long BytesPerSecond
    {
        get => Volatile.Read(ref _bytesPerSecond);
        set
        {
            ValidateRate(value);
            TaskCompletionSource previous;
            lock (_sync)
            {
                if (_bytesPerSecond == value)
                    return;
                Refill();
                // Coming from unlimited (rate 0), the bucket starts empty; otherwise leftover
                // tokens are kept up to the new burst.
                _availableBytes = _bytesPerSecond == 0
                    ? 0
                    : Math.Min(_availableBytes, BurstBytes(value));
                Volatile.Write(ref _bytesPerSecond, value);
                _rateVersion++;
                previous = _changed;
                _changed = NewChangeSignal();
            }
            // Completed outside the lock, and the source runs continuations asynchronously, so
            // woken readers don't run inside this setter.
            previous.TrySetResult();
        }
    }

    internal ValueTask<int> ReadAsync(Stream source, Memory<byte> buffer, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(source);
        token.ThrowIfCancellationRequested();
        // The rate can change before ReadLimitedAsync runs; it re-reads the rate under the lock
        // and treats zero as unlimited.
        return BytesPerSecond == 0 || buffer.IsEmpty
            ? source.ReadAsync(buffer, token)
            : ReadLimitedAsync(source, buffer, token);
    }

    private async ValueTask<int> ReadLimitedAsync(Stream source, Memory<byte> buffer, CancellationToken token)
    {
        int count;
        long version;
        bool reserved;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            TimeSpan wait;
            Task changed;

            lock (_sync)
            {
                var rate = _bytesPerSecond;
                version = _rateVersion;
                reserved = rate != 0;
                // Chunks are at most a tenth of a second's worth: at 1,000,000 B/s, a 1 MiB buffer
                // gets 100,000 bytes per call.
                count = reserved ? Math.Min(buffer.Length, ReadBytes(rate)) : buffer.Length;
                Refill();

                if (!reserved || _availableBytes >= 1)
                {
                    if (reserved)
                    {
                        // A partly filled bucket still allows a read: with 2,500.7 tokens and
                        // count 100,000, 2,500 bytes are reserved and 0.7 tokens remain.
                        count = (int)Math.Min(count, Math.Floor(_availableBytes));
                        _availableBytes -= count;
                    }
                    wait = TimeSpan.Zero;
                }
                else
                {
                    // Waits for the whole chunk, clamped between MinimumWait and MaximumWait: at
                    // 1,000 B/s, count 100 and 0.4 tokens give 99.6 ms.
                    var seconds = (count - _availableBytes) / rate;
                    var ticks = (long)Math.Ceiling(Math.Min(seconds, MaximumWait.TotalSeconds) * TimeSpan.TicksPerSecond);
                    wait = TimeSpan.FromTicks(Math.Max(MinimumWait.Ticks, ticks));
                }
                changed = _changed.Task;
            }

            if (wait == TimeSpan.Zero)
                break;
            await WaitAsync(wait, changed, token);
        }

        var read = await source.ReadAsync(buffer[..count], token);
        // Unread bytes are refunded up to the burst: reserving 4,096 and reading 1,000 returns
        // 3,096 tokens.
        if (reserved && read < count)
        {
            lock (_sync)
            {
                if (_rateVersion == version)
                {
                    Refill();
                    _availableBytes = Math.Min(BurstBytes(_bytesPerSecond), _availableBytes + count - read);
                }
            }
        }
        return read;
    }

    private async Task WaitAsync(TimeSpan delay, Task changed, CancellationToken token)
    {
        using var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        var elapsed = Task.Delay(delay, _timeProvider, delayCancellation.Token);
        // If the change signal wins, the delay is cancelled through the linked source and the loop
        // recomputes; a cancelled caller token surfaces from the awaited delay or from the check
        // below.
        if (await Task.WhenAny(elapsed, changed) == elapsed)
            await elapsed;
        else
            delayCancellation.Cancel();
        token.ThrowIfCancellationRequested();
    }

    private void Refill()
    {
        var now = _timeProvider.GetTimestamp();
        if (_bytesPerSecond != 0)
        {
            // Negative elapsed time is clamped to zero. The timestamp advances even at rate 0, so
            // unlimited periods never build up credit.
            var elapsed = Math.Max(0, _timeProvider.GetElapsedTime(_lastTimestamp, now).TotalSeconds);
            _availableBytes = Math.Min(BurstBytes(_bytesPerSecond), _availableBytes + elapsed * _bytesPerSecond);
        }
        _lastTimestamp = now;
    }

    private static double BurstBytes(long rate) =>
        rate == 0 ? 0 : Math.Max(1, Math.Min(MaximumBurstBytes, rate / 10d));

    private static int ReadBytes(long rate) =>
        (int)Math.Max(1, Math.Min(MaximumReadBytes, rate / 10));

    private static TaskCompletionSource NewChangeSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static void ValidateRate(long rate)
    {
        if (rate is < 0 or > MaxBytesPerSecond)
            throw new ArgumentOutOfRangeException(
                nameof(rate),
                $"Download bandwidth must be between zero and {MaxBytesPerSecond} bytes per second.");
    }
}
