using System.Globalization;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>Progress reports as the player reads them, in the interface language.</summary>
internal static class PatchProgressText
{
    /// <summary>The status line: the step with its percentage.</summary>
    public static string Message(PatchProgress progress) =>
        UiText.T("Progress.message", progress.Message, Math.Clamp(progress.Percent, 0, 100));

    /// <summary>Bytes, speed and time left, as far as they are known; null when none is.</summary>
    public static string? Describe(PatchProgress progress)
    {
        var parts = new List<string>();
        if (progress.DownloadedBytes is { } done)
            parts.Add(progress.DownloadTotalBytes is { } total
                ? UiText.T("Progress.bytes", FormatBytes(done), FormatBytes(total))
                : FormatBytes(done));
        if (progress.BytesPerSecond is { } speed)
            parts.Add(UiText.T("Progress.speed", FormatBytes((long)speed)));
        if (progress.EstimatedRemaining is { } remaining)
            parts.Add(UiText.T("Progress.remaining", remaining));
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>KiB under 1 MiB, MiB under 1 GiB, GiB above: 1536 gives "1.5 KiB".</summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        < 1L << 20 => string.Format(CultureInfo.InvariantCulture, "{0:0.0} KiB", bytes / 1024.0),
        < 1L << 30 => string.Format(CultureInfo.InvariantCulture, "{0:0.0} MiB", bytes / (1024.0 * 1024)),
        _ => string.Format(CultureInfo.InvariantCulture, "{0:0.0} GiB", bytes / (1024.0 * 1024 * 1024)),
    };
}
