/*
 * Refuses an operation before any bytes are written when the path's volume lacks room for the
 * payload plus a fixed 16 MiB margin. EnsureFree compares AvailableBytes against
 * RequiredWithSafety. It throws an IOException whose message shows both sizes through FormatBytes.
 */
using System.IO;

namespace Brararia.Launcher.Core;

/// <summary>Conservative local capacity checks for update downloads.
/// Failing before staging avoids a partially applied update.
/// </summary>
internal static class StorageCapacity
{
    private const long SafetyBytes = 16L << 20;

    internal static void EnsureFree(string path, long additionalBytes, string operation)
    {
        if (additionalBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(additionalBytes));
        // The root is resolved here only for the error message; AvailableBytes resolves it again.
        var root = Path.GetPathRoot(Path.GetFullPath(path))
            ?? throw new IOException($"Cannot determine the volume for {operation}.");
        var available = AvailableBytes(path);
        var required = RequiredWithSafety(additionalBytes);
        if (available < required)
            throw new IOException(
                $"Not enough free disk space for {operation}. Need at least "
                    + $"{FormatBytes(required)} free on {root}; available "
                    + $"{FormatBytes(available)}."
            );
    }

    internal static long AvailableBytes(string path)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path))
            ?? throw new IOException("Cannot determine the volume for the update.");
        return new DriveInfo(root).AvailableFreeSpace;
    }

    internal static long RequiredWithSafety(long additionalBytes)
    {
        if (additionalBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(additionalBytes));
        // Saturates instead of overflowing. Example: 100 MiB becomes 116 MiB, while anything
        // within 16 MiB of long.MaxValue becomes long.MaxValue.
        return additionalBytes > long.MaxValue - SafetyBytes
            ? long.MaxValue
            : additionalBytes + SafetyBytes;
    }

    internal static string FormatBytes(long bytes)
    {
        // Example: 1536 bytes shows as "1.5 KiB"; 1 MiB and above show in MiB.
        return bytes < 1024L * 1024
            ? $"{bytes / 1024.0:0.0} KiB"
            : $"{bytes / (1024.0 * 1024):0.0} MiB";
    }
}
