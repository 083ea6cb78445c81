/*
 * Keeps per-transfer state across successive ShouldReport calls, so one instance serves one
 * transfer. Each call turns a byte count into average throughput since the baseline and an
 * estimated time left. It then decides whether the sample is worth reporting: an unchanged sample
 * is dropped, and reports are at least 250 ms apart unless the total has been reached.
 */
using System.Diagnostics;

namespace Brararia.Launcher.Core;

/// <summary>Coalesces transport progress into useful operator telemetry.
/// A stalled link still produces periodic samples, while a fast link is not
/// reported for every socket read.
/// </summary>
internal sealed class PatchTransferTelemetry
{
    private long _startedAt;
    private long _initialBytes;
    private long _lastBytes;
    private long _lastReportedAt;
    private long _lastReportedBytes = -1;
    private long? _lastReportedTotal;

    internal bool ShouldReport(
        long downloaded,
        long? total,
        out double? bytesPerSecond,
        out TimeSpan? remaining
    )
    {
        var now = Stopwatch.GetTimestamp();
        // Fewer bytes than last time means the transfer restarted. The baseline moves here, and
        // clearing _lastReportedAt lets the next report through at once.
        if (_startedAt == 0 || downloaded < _lastBytes)
        {
            _startedAt = now;
            _initialBytes = downloaded;
            _lastReportedAt = 0;
        }
        _lastBytes = downloaded;

        // Do not present a cold network handshake or a tiny sample as
        // throughput.
        var seconds = Stopwatch.GetElapsedTime(_startedAt, now).TotalSeconds;
        var transferred = downloaded - _initialBytes;
        // The negated comparison also yields null for NaN. Example: 64 KiB over 0.5 s gives 131072
        // bytes per second.
        bytesPerSecond =
            !(seconds >= 0.25) || transferred < 32 * 1024
                ? null
                : transferred / seconds;
        // Example: total 1,000,000, downloaded 500,000 at 100,000 bytes per second gives 5 s,
        // capped at 30 days.
        remaining =
            total is > 0 && downloaded < total.Value && bytesPerSecond is > 0
                ? TimeSpan.FromSeconds(
                    Math.Min(
                        TimeSpan.FromDays(30).TotalSeconds,
                        (total.Value - downloaded) / bytesPerSecond.Value
                    )
                )
                : null;
        // Reaching the total skips the 250 ms throttle, so completion is not swallowed.
        var categoricalChange = total.HasValue && downloaded >= total.Value;
        if (
            _lastReportedBytes == downloaded
            && _lastReportedTotal == total
        )
        {
            return false;
        }
        if (
            _lastReportedAt != 0
            && !categoricalChange
            && Stopwatch.GetElapsedTime(_lastReportedAt, now) < TimeSpan.FromMilliseconds(250)
        )
        {
            return false;
        }
        _lastReportedAt = now;
        _lastReportedBytes = downloaded;
        _lastReportedTotal = total;
        return true;
    }
}
