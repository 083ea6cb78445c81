/*
 * Drives the launcher's self-update through files that sit next to the launcher executable: the
 * target, a `.previous` backup, and a `.self-update-pending.json` marker that records the new and
 * old SHA-256 pair and a startup-attempt count. `StageAsync` downloads and checks the update into
 * a folder named after its hash. `StartReplacement` re-hashes the staged copy and starts it with
 * `--apply-self-update`. `ApplyAsync` runs inside that staged process: it waits for the parent
 * launcher, swaps the target while keeping a backup, restarts the target and watches it. The
 * restarted launcher calls `RegisterStartupAsync` and then `ConfirmStartupAsync`, which deletes
 * the backup and the marker. `StartRollback`, `RollbackAsync` and `RestorePreviousAsync` put the
 * backup back, but only when the marker names exactly the hash pair that was given.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brararia.Launcher.Core;

/// <summary>Downloads, verifies, and atomically stages a signed launcher update.</summary>
public sealed class SelfUpdateService(
    HttpClient http, string? stagingRoot = null, DownloadBandwidthLimiter? downloadLimiter = null
)
{
    private readonly HttpClient http = http;
    /// <summary>
    /// When this is null, `StageAsync` builds the staging root under LocalApplicationData instead.
    /// </summary>
    private readonly string? stagingRoot = stagingRoot;
    private readonly DownloadBandwidthLimiter? downloadLimiter = downloadLimiter;

    /// <summary><c>null</c> when the signed channel does not contain a launcher update.</summary>
    public async Task<string?> StageAsync(
        SelfUpdateDescriptor? update, Version currentVersion,
        IProgress<PatchProgress>? progress, CancellationToken token
    )
    {
        // An equal version counts as no update, so a descriptor for 2.1 seen by a 2.1 launcher
        // returns null before any download.
        if (update is null || update.Version <= currentVersion)
        {
            return null;
        }

        // The URL and the hash format are checked before any directory is created, so a bad
        // descriptor leaves nothing on disk.
        SignedChannel.RequireHttps(update.Url, "Launcher update URL");
        if (!SignedChannel.IsSha256(update.Sha256))
        {
            throw new InvalidDataException("Launcher update SHA-256 is invalid.");
        }

        string parent = stagingRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrarariaLauncher", "SelfUpdate");
        SafePaths.EnsureSafeFileSystemPath(parent);
        // The folder is keyed by the lowercased digest, so the same digest written in either case
        // maps to one folder and different digests never share staging files.
        string directory = Path.Combine(
            parent, "sha256-" + update.Sha256.ToLowerInvariant());
        Directory.CreateDirectory(directory);
        string staged = Path.Combine(directory, "BrarariaLauncher.Update.exe");
        string partial = Path.Combine(directory, "BrarariaLauncher.Update.exe.partial");

        // The size argument works out to 314,572,800 bytes. The callback below decides whether a
        // downloaded file is accepted.
        return await VerifiedDownload.GetAsync(
            http, update.Url, staged, partial, 300L * 1024 * 1024, true, true,
            async (path, cancellation) =>
            {
                try
                {
                    // A hash mismatch becomes a false result instead of an exception, so the
                    // download helper gets to decide what a rejected file means.
                    await VerifyAsync(path, update.Sha256, cancellation);
                }
                catch (InvalidDataException)
                {
                    return false;
                }
                using FileStream stream = File.OpenRead(path);
                // The file must also start with the "MZ" signature of a Windows executable.
                // `ReadByte` returns -1 at end of file, so a file shorter than two bytes fails
                // this check.
                return stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
            },
            "Launcher update", (downloaded, total) =>
            {
                // When the total is null or 0, only the downloaded byte count is shown and the
                // reported percentage stays at 0.
                string size = total is > 0
                    ? StorageCapacity.FormatBytes(downloaded) + " / " + StorageCapacity.FormatBytes(total.Value)
                    : StorageCapacity.FormatBytes(downloaded);
                // For example, 50 MiB of 200 MiB reports 25. The clamp keeps the value within
                // 0–100 even if more bytes arrive than announced.
                progress?.Report(new PatchProgress(
                    "Downloading launcher update (" + size + ")",
                    total is > 0 ? Math.Clamp(100d * downloaded / total.Value, 0d, 100) : 0));
            },
            token, downloadLimiter);
    }

    /// <summary>
    /// Starts the staged executable as the replacement helper. It passes the target path, the
    /// expected hash and this process's id, so the helper can wait for this launcher to exit before
    /// touching the target.
    /// </summary>
    public static void StartReplacement(string staged, string target, string hash)
    {
        var process = new ProcessStartInfo(staged)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(staged),
        };
        foreach (string argument in new[]
        {
            "--apply-self-update", target, hash, Environment.ProcessId.ToString(),
        })
        {
            process.ArgumentList.Add(argument);
        }

        // The replacement helper verifies this exact staged inode object.
        SafePaths.EnsureSafeFileSystemPath(staged);
        SafePaths.EnsureSafeFileSystemPath(target);
        using FileStream stream = new(
            staged, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream is opened with FileShare.Read, which keeps writers out while this handle is
        // open. The handle stays open until the method returns, which covers the `Process.Start`
        // call.
        string? actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!actual.Equals(hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Launcher update changed before startup.");
        }
        // The staged file's length is the free space required at the target's location.
        StorageCapacity.EnsureFree(
            target, stream.Length, "launcher replacement");
        if (Process.Start(process) is null)
        {
            throw new IOException(
                "Could not start the verified launcher update.");
        }
    }

    /// <summary>Replaces a verified launcher executable without ever copying over a running file.</summary>
    public static async Task ApplyAsync(string target, string hash, int parentProcessId)
    {
        // Inside the helper, the process path is the staged update itself, and that is the file
        // that gets copied into place.
        string self = Environment.ProcessPath
            ?? throw new IOException("Cannot resolve update executable.");
        target = Path.GetFullPath(target);
        // A target that is the helper's own path is rejected, because the helper would otherwise
        // copy itself onto itself. Both checks ignore case.
        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || target.Equals(self, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Invalid launcher replacement target.");
        }

        // The parent id must be a real other process, because the helper waits for that process to
        // exit.
        if (parentProcessId <= 0 || parentProcessId == Environment.ProcessId)
        {
            throw new InvalidDataException("Invalid parent launcher process.");
        }

        SafePaths.EnsureSafeFileSystemPath(self);
        SafePaths.EnsureSafeFileSystemPath(target);
        // The helper's own bytes are checked against the expected hash before anything else
        // happens.
        await VerifyAsync(self, hash, CancellationToken.None);
        // `GetProcessById` throws `ArgumentException` when no process has that id. If the
        // 30-second timeout expires, the cancellation exception is not caught, so `ApplyAsync`
        // fails before the target is modified.
        try
        {
            using Process parent = Process.GetProcessById(parentProcessId);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await parent.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException)
        {
            // The parent already exited before this helper could attach.
        }

        // The N format gives 32 hex digits, so each attempt gets its own temporary file in the
        // target's folder.
        string temporary = target + $".{Guid.NewGuid():N}.new";
        // The backup and marker names are derived from the target path in the same way as in
        // `RegisterStartupAtAsync`, `ConfirmStartupAtAsync` and `RestorePreviousAsync`.
        string backup = target + ".previous";
        string pending = PendingPath(target);
        SafePaths.EnsureSafeFileSystemPath(temporary);
        SafePaths.EnsureSafeFileSystemPath(backup);
        SafePaths.EnsureSafeFileSystemPath(pending);
        StorageCapacity.EnsureFree(
            target, new FileInfo(self).Length, "launcher replacement");
        // These flags tell the catch block what to undo: `replaced` triggers restoring the target,
        // and `wrotePending` allows the marker to be deleted.
        bool replaced = false;
        bool hadOriginal = false;
        bool wrotePending = false;
        string? previousHash = null;
        Process? restarted = null;
        try
        {
            // The helper retains the update verified before copying it to a
            // target-local staging file; no post-verification source copy.
            File.Copy(self, temporary, overwrite: false);
            await VerifyAsync(temporary, hash, CancellationToken.None);
            // A path reparse check is not a substitute for per-operation
            // handle validation, but it blocks redirected replacement slots.
            SafePaths.EnsureSafeFileSystemPath(target);
            hadOriginal = File.Exists(target);
            if (hadOriginal)
            {
                // An existing marker means an earlier attempt was never confirmed or rolled back.
                // The helper refuses to stack a second update on top of it.
                if (File.Exists(pending))
                {
                    throw new IOException(
                        "A previous launcher update still needs recovery.");
                }
                // Record a verified rollback boundary before any replace
                // can leave either executable name temporarily absent.
                previousHash = await HashAsync(target, CancellationToken.None);
                // A count of 0 records that the restarted launcher has not registered a startup
                // yet.
                await WritePendingAsync(pending, new(hash, previousHash, 0),
                    CancellationToken.None);
                wrotePending = true;
                // `File.Replace` moves the current target to `.previous` and the temporary file to
                // the target name. Sharing failures are retried.
                await ReplaceWithSharingRetryAsync(temporary, target, backup);
                replaced = true;
                // This confirms that the backup holds exactly the bytes hashed before the replace.
                await VerifyAsync(backup, previousHash, CancellationToken.None);
            }
            else
            {
                // When there was no original, no marker or previous hash exists. The restart then
                // gets no confirm arguments and is not monitored.
                File.Move(temporary, target);
                replaced = true;
            }

            var startInfo = new ProcessStartInfo(target)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(target),
            };
            if (previousHash is not null)
            {
                startInfo.ArgumentList.Add("--confirm-self-update");
                startInfo.ArgumentList.Add(hash);
                startInfo.ArgumentList.Add(previousHash);
            }
            // The read-shared, verified handle is held only while the process starts, so the file
            // being launched cannot be rewritten between the check and the start.
            using (OpenVerifiedExecutable(target, hash))
            {
                restarted = Process.Start(startInfo)
                    ?? throw new IOException(
                        "Updated launcher could not restart.");
            }
        }
        catch (Exception updateError)
        {
            // A rollback runs only when the target was already changed. If the target existed
            // before, the backup is copied back over it (and not moved), so `.previous` remains.
            // If the target is new, it is deleted only if it still holds the update's hash.
            if (replaced)
            {
                try
                {
                    SafePaths.EnsureSafeFileSystemPath(target);
                    if (hadOriginal)
                    {
                        SafePaths.EnsureSafeFileSystemPath(backup);
                        if (previousHash is not null)
                        {
                            await VerifyAsync(backup, previousHash,
                                CancellationToken.None);
                        }
                        File.Copy(backup, target, overwrite: true);
                    }
                    else if (File.Exists(target))
                    {
                        await VerifyAsync(target, hash, CancellationToken.None);
                        File.Delete(target);
                    }
                }
                catch (Exception rollbackError)
                {
                    // If the rollback itself fails, both exceptions are reported together, so the
                    // caller sees that the target may be in an unknown state.
                    throw new AggregateException(
                        "Launcher update failed and automatic rollback could not finish.",
                        updateError, rollbackError);
                }
            }
            // Only a marker written by this run is deleted. A marker that blocked the update
            // earlier is left in place for recovery.
            if (wrotePending && File.Exists(pending))
            {
                File.Delete(pending);
            }
            throw;
        }
        finally
        {
            // After a successful replace or move, the temporary file no longer exists. This block
            // therefore only removes leftovers from a failure.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
        // Monitoring only happens when a previous version exists to fall back to.
        if (restarted is not null && previousHash is not null)
        {
            using Process ownedRestarted = restarted;
            await MonitorRestartAsync(ownedRestarted, target, hash, previousHash);
        }
    }

    /// <summary>Registers a successful self-update startup and detects an interrupted previous attempt.</summary>
    public static Task<StartupState?> RegisterStartupAsync(
        string? expectedCurrentHash, string? expectedPreviousHash,
        bool anotherInstance, CancellationToken token = default
    )
    {
        // The running executable's own path is the launcher whose startup is being registered.
        string current = Environment.ProcessPath
            ?? throw new IOException("Cannot resolve the running launcher.");
        return RegisterStartupAtAsync(current, expectedCurrentHash,
            expectedPreviousHash, anotherInstance, token);
    }

    internal static async Task<StartupState?> RegisterStartupAtAsync(
        string current, string? expectedCurrentHash, string? expectedPreviousHash,
        bool anotherInstance,
        CancellationToken token = default)
    {
        // A non-.exe process path returns null without reading or writing any files.
        if (!current.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string previous = current + ".previous";
        string pendingPath = PendingPath(current);
        SafePaths.EnsureSafeFileSystemPath(current);
        SafePaths.EnsureSafeFileSystemPath(previous);
        SafePaths.EnsureSafeFileSystemPath(pendingPath);
        // A missing marker and an invalid one both come back as null. The check below tells them
        // apart with `File.Exists`.
        PendingState? state = await ReadPendingAsync(pendingPath, token);
        // Recover only the conservative successful-apply crash window:
        // no pending marker and both exact executables.
        // All other interrupted transitions fail closed.
        if (state is null && !File.Exists(pendingPath)
            && SignedChannel.IsSha256(expectedCurrentHash)
            && SignedChannel.IsSha256(expectedPreviousHash)
            && File.Exists(previous))
        {
            // If either file has different bytes, the method returns null without recreating the
            // marker. Only hash mismatches are caught here.
            try
            {
                await VerifyAsync(current, expectedCurrentHash, token);
                await VerifyAsync(previous, expectedPreviousHash, token);
                state = new(expectedCurrentHash, expectedPreviousHash, 0);
                await WritePendingAsync(pendingPath, state, token);
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }
        // An unreadable marker also ends here and stays on disk, unchanged.
        if (state is null)
        {
            return null;
        }
        if (!File.Exists(previous))
        {
            // A pending marker without its rollback executable is invalid.
            // Delete it only when the current executable is either intended
            // generation; otherwise preserve unowned launcher files.
            bool currentMatches = await HashMatchesAsync(
                current, state.CurrentHash, token);
            // The marker is removed only if the current executable hashes to the new or the old
            // version named in it.
            if (!currentMatches)
            {
                currentMatches = await HashMatchesAsync(
                    current, state.PreviousHash, token);
            }
            if (currentMatches)
            {
                File.Delete(pendingPath);
            }
            return null;
        }
        // An expected hash that is null skips its comparison. One that is given must match the
        // marker exactly, ignoring case.
        if ((expectedCurrentHash is not null
                && !state.CurrentHash.Equals(
                    expectedCurrentHash, StringComparison.OrdinalIgnoreCase))
            || (expectedPreviousHash is not null
                && !state.PreviousHash.Equals(
                    expectedPreviousHash, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        // Here only the marker is deleted. The `.previous` file is left as it is.
        if (await HashMatchesAsync(current, state.PreviousHash, token))
        {
            // Already rolled back by the helper.
            File.Delete(pendingPath);
            return null;
        }
        try
        {
            // A mismatch returns null and leaves the marker and backup untouched.
            await VerifyAsync(current, state.CurrentHash, token);
            await VerifyAsync(previous, state.PreviousHash, token);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        // A second instance reports the state but does not count as a startup attempt, so it can
        // never trigger a rollback.
        if (anotherInstance)
        {
            return new(state.CurrentHash, state.PreviousHash, false);
        }
        // The first registration moves the count from 0 to 1 and returns `RollbackRequired` false.
        // If another registration finds the count at 1 while the marker still exists, it returns
        // true.
        bool rollback = state.StartupAttempts > 0;
        if (!rollback)
        {
            await WritePendingAsync(pendingPath, state with
            {
                StartupAttempts = 1,
            }, token);
        }
        return new(state.CurrentHash, state.PreviousHash, rollback);
    }

    /// <summary>Confirms only an exact pending-update generation and removes its only rollback marker.</summary>
    public static Task<bool> ConfirmStartupAsync(
        string expectedCurrentHash, string expectedPreviousHash,
        CancellationToken token = default)
    {
        string current = Environment.ProcessPath
            ?? throw new IOException("Cannot resolve the running launcher.");
        return ConfirmStartupAtAsync(current, expectedCurrentHash,
            expectedPreviousHash, token);
    }

    internal static async Task<bool> ConfirmStartupAtAsync(
        string current, string expectedCurrentHash, string expectedPreviousHash,
        CancellationToken token = default)
    {
        // Malformed hashes or a non-.exe path return false before any path is touched.
        if (!SignedChannel.IsSha256(expectedCurrentHash)
            || !SignedChannel.IsSha256(expectedPreviousHash)
            || !current.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string previous = current + ".previous";
        string pendingPath = PendingPath(current);
        SafePaths.EnsureSafeFileSystemPath(current);
        SafePaths.EnsureSafeFileSystemPath(previous);
        SafePaths.EnsureSafeFileSystemPath(pendingPath);
        // A malformed confirmation must never erase a complete rollback point.
        PendingState? state = await ReadPendingAsync(pendingPath, token);
        // Confirmation needs the marker to name this exact pair and the backup to exist. In every
        // other case both files are kept.
        if (state is null || !File.Exists(previous)
            || !state.CurrentHash.Equals(expectedCurrentHash, StringComparison.OrdinalIgnoreCase)
            || !state.PreviousHash.Equals(expectedPreviousHash, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            await VerifyAsync(current, expectedCurrentHash, token);
            await VerifyAsync(previous, expectedPreviousHash, token);
        }
        catch (InvalidDataException)
        {
            // Do not destroy the rollback point merely because files changed
            // after startup; the caller can decide whether to roll back.
            return false;
        }
        // This is the last point where cancellation can stop the method before it deletes
        // anything.
        token.ThrowIfCancellationRequested();
        // Remove the only executable rollback copy before clearing the marker.
        File.Delete(previous);
        // Once the backup is gone, deleting the marker finishes the update, and a later
        // `RegisterStartupAtAsync` returns null.
        File.Delete(pendingPath);
        return true;
    }

    /// <summary>
    /// Starts a rollback helper made from a copy of the running launcher. The hashes are passed
    /// through so the helper can check them against the marker.
    /// </summary>
    public static void StartRollback(string currentHash, string previousHash)
    {
        if (!SignedChannel.IsSha256(currentHash)
            || !SignedChannel.IsSha256(previousHash))
        {
            throw new InvalidDataException("Invalid launcher rollback hash.");
        }
        string target = Environment.ProcessPath
            ?? throw new IOException("Cannot resolve the running launcher.");
        // This folder uses the default staging layout from `StageAsync`, built from
        // LocalApplicationData. A custom staging root plays no part here.
        string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "BrarariaLauncher", "SelfUpdate", "sha256-" + currentHash.ToLowerInvariant());
        string helper = Path.Combine(folder, "BrarariaLauncher.Rollback.exe");
        SafePaths.EnsureSafeFileSystemPath(helper);
        Directory.CreateDirectory(folder);
        // An existing helper file is reused rather than replaced. The hash check below rejects it
        // if its bytes differ from the running launcher's expected hash.
        if (!File.Exists(helper))
        {
            File.Copy(target, helper, overwrite: false);
        }

        var start = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
        };
        foreach (string arg in new[]
        {
            "--rollback-self-update", target, currentHash, previousHash, Environment.ProcessId.ToString(),
        })
        {
            start.ArgumentList.Add(arg);
        }

        using FileStream currentHelperObject = OpenVerifiedExecutable(
            helper, currentHash);
        if (Process.Start(start) is null)
        {
            throw new IOException("Could not start launcher rollback helper.");
        }
    }

    public static async Task RollbackAsync(
        string target, string currentHash, string previousHash, int parentProcessId)
    {
        // This check matches the one in `ApplyAsync`: the parent must be another process with a
        // positive id.
        if (parentProcessId <= 0 || parentProcessId == Environment.ProcessId)
        {
            throw new InvalidDataException("Invalid rollback parent process.");
        }
        // A missing parent is ignored. If the parent does not exit within 30 seconds, the
        // cancellation propagates and nothing is restored.
        try
        {
            using Process parent = Process.GetProcessById(parentProcessId);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await parent.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException)
        {
            // The failed update process can exit before this helper starts.
        }
        // A false result means the marker, the hashes or the backup did not match, and no file was
        // changed.
        if (!await RestorePreviousAsync(target, currentHash, previousHash, restart: true))
        {
            throw new InvalidDataException(
                "Launcher rollback record or backup does not match.");
        }
    }

    /// <summary>
    /// Monitors a just-restarted release. Startup itself marks success after a
    /// grace period, preventing normal manual launcher closure from undoing it.
    /// </summary>
    private static async Task MonitorRestartAsync(
        Process restarted, string target, string currentHash, string previousHash)
    {
        // The marker is polled every 250 ms for 25 seconds, which is about 100 checks.
        string pending = PendingPath(target);
        DateTime until = DateTime.UtcNow + TimeSpan.FromSeconds(25);
        while (DateTime.UtcNow < until)
        {
            // Startup deleted this exact pending marker after its grace period.
            if (!File.Exists(pending))
            {
                // The marker has disappeared, which means confirmation succeeded, so there is
                // nothing to watch.
                return;
            }
            if (restarted.HasExited)
            {
                // If the new launcher exits while the marker still exists, the previous version is
                // restored and restarted, and then an error is raised.
                if (!await RestorePreviousAsync(
                        target, currentHash, previousHash, restart: true))
                {
                    throw new InvalidDataException(
                        "Launcher rollback record or backup does not match.");
                }
                throw new IOException(
                    "Updated launcher exited before startup health was confirmed; previous version restored.");
            }
            // If the 25 seconds pass while the launcher is still running and the marker is still
            // present, the loop simply ends. `RegisterStartupAtAsync` then handles the marker on a
            // later start.
            await Task.Delay(250);
        }
    }

    internal static async Task<bool> RestorePreviousAsync(
        string target, string currentHash, string previousHash, bool restart)
    {
        // These checks return false without throwing, so callers can treat a mismatch as "nothing
        // restored".
        if (!SignedChannel.IsSha256(currentHash) || !SignedChannel.IsSha256(previousHash)
            || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        target = Path.GetFullPath(target);
        string previous = target + ".previous";
        string pending = PendingPath(target);
        SafePaths.EnsureSafeFileSystemPath(target);
        SafePaths.EnsureSafeFileSystemPath(previous);
        SafePaths.EnsureSafeFileSystemPath(pending);
        // A helper that survives a launcher restart reloads its exact marker.
        // Never infer another pair from file contents.
        PendingState? state = await ReadPendingAsync(pending, CancellationToken.None);
        if (state is null
            || !state.CurrentHash.Equals(currentHash, StringComparison.OrdinalIgnoreCase)
            || !state.PreviousHash.Equals(previousHash, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(previous))
        {
            return false;
        }
        // Both files must still hold the expected bytes before anything is overwritten. A mismatch
        // throws `InvalidDataException`.
        await VerifyAsync(target, currentHash, CancellationToken.None);
        await VerifyAsync(previous, previousHash, CancellationToken.None);

        string temporary = target + $".{Guid.NewGuid():N}.rollback";
        SafePaths.EnsureSafeFileSystemPath(temporary);
        try
        {
            // The backup is copied instead of moved, so `.previous` survives if any later step
            // fails.
            File.Copy(previous, temporary, overwrite: false);
            await VerifyAsync(temporary, previousHash, CancellationToken.None);
            // Without a backup name, `File.Move` with overwrite replaces the target directly.
            await ReplaceWithSharingRetryAsync(temporary, target, backup: null);
            await VerifyAsync(target, previousHash, CancellationToken.None);
            if (restart)
            {
                var process = new ProcessStartInfo(target)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(target),
                };
                using FileStream restoredObject = OpenVerifiedExecutable(
                    target, previousHash);
                if (Process.Start(process) is null)
                {
                    throw new IOException("Could not restart the previous launcher.");
                }
            }

            // The marker and the backup are deleted only after the restore and any restart have
            // succeeded. If `Process.Start` throws, both remain for another attempt.
            File.Delete(pending);
            File.Delete(previous);
            return true;
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Every marker path is built by appending this suffix to the full executable path.
    /// </summary>
    private static string PendingPath(string target) => target + ".self-update-pending.json";

    /// <summary>
    /// Returns null for a missing, oversized, malformed or out-of-range marker. I/O errors other
    /// than JSON failures propagate to the caller.
    /// </summary>
    private static async Task<PendingState?> ReadPendingAsync(
        string path, CancellationToken token)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var file = File.OpenRead(path);
            // A valid record is small, so any file over 1024 bytes is treated as invalid rather
            // than parsed.
            const int maxLength = 1024;
            if (file.Length > maxLength)
            {
                return null;
            }
            PendingState? state = await JsonSerializer
                .DeserializeAsync<PendingState>(file, cancellationToken: token)
                ;
            // `StartupAttempts` must be 0 or 1, which are the only values this class writes.
            return state is not null && SignedChannel.IsSha256(state.CurrentHash)
                && SignedChannel.IsSha256(state.PreviousHash)
                && state.StartupAttempts is >= 0 and <= 1
                    ? state
                    : null;
        }
        catch (JsonException)
        {
            // A malformed marker fails closed.
            return null;
        }
    }

    /// <summary>
    /// Writes the marker through a temporary file, so readers see either the old or the new
    /// complete record.
    /// </summary>
    private static async Task WritePendingAsync(
        string path, PendingState state, CancellationToken token)
    {
        string temporary = path + $".{Guid.NewGuid():N}.tmp";
        SafePaths.EnsureSafeFileSystemPath(temporary);
        try
        {
            await using (var file = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(file, state, cancellationToken: token);
                await file.FlushAsync(token);
                // `Flush(true)` asks the operating system to write the bytes to disk before the
                // swap happens.
                file.Flush(true);
            }
            // `File.Replace` needs an existing destination, so the first write uses `Move`
            // instead.
            if (File.Exists(path))
            {
                File.Replace(temporary, path, null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        finally
        {
            // This cleans up the temporary file only when the serialize or the swap failed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// `Convert.ToHexString` produces uppercase hex, which is why every comparison against it
    /// ignores case.
    /// </summary>
    private static async Task<string> HashAsync(string file, CancellationToken token)
    {
        await using var stream = File.OpenRead(file);
        byte[] hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash);
    }

    /// <summary>Opens an executable read-shared and verifies its SHA-256 while the handle stays open.</summary>
    internal static FileStream OpenVerifiedExecutable(string path, string expectedHash)
    {
        if (!SignedChannel.IsSha256(expectedHash))
        {
            throw new InvalidDataException("Launcher update SHA-256 is invalid.");
        }
        SafePaths.EnsureSafeFileSystemPath(path);
        FileStream stream = new(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Launcher update SHA-256 mismatch.");
            }
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A missing file returns false instead of throwing the `FileNotFoundException` that
    /// `File.OpenRead` would raise.
    /// </summary>
    private static async Task<bool> HashMatchesAsync(
        string file, string expected, CancellationToken token)
    {
        if (!File.Exists(file))
        {
            return false;
        }
        return (await HashAsync(file, token)).Equals(
            expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only a hash mismatch becomes `InvalidDataException`. A missing file raises
    /// `FileNotFoundException`, which the `InvalidDataException` catches in this class do not
    /// handle.
    /// </summary>
    private static async Task VerifyAsync(string file, string expected, CancellationToken token)
    {
        if (!(await HashAsync(file, token)).Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Launcher update SHA-256 mismatch.");
        }
    }

    /// <summary>Release-generation helpers/readers can briefly hold an executable.</summary>
    private static async Task ReplaceWithSharingRetryAsync(
        string source, string target, string? backup)
    {
        // The delay is 50 + 25 × attempt ms, capped at 2000 ms: 75 ms after the first failure, and
        // the cap is reached at attempt 78. Across 79 waits that totals about 82.9 seconds before
        // the 80th failure is rethrown.
        const int attempts = 80;
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                if (backup is null)
                {
                    File.Move(source, target, overwrite: true);
                }
                else
                {
                    // The final true argument tells `File.Replace` to ignore errors when merging
                    // file metadata.
                    File.Replace(source, target, backup, true);
                }
                return;
            }
            catch (IOException)
            {
                if (attempt == attempts)
                {
                    throw;
                }
                await Task.Delay(Math.Min(2000, 50 + attempt * 25));
            }
        }
    }

    /// <param name="RollbackRequired">Startup failed before grace; restore <c>backup</c> before resuming.</param>
    public sealed record StartupState(
        string CurrentHash, string PreviousHash, bool RollbackRequired);

    /// <summary>
    /// This is the JSON shape of the pending marker. `StartupAttempts` counts registrations by the
    /// restarted launcher and is kept at 0 or 1.
    /// </summary>
    private sealed record PendingState(
        string CurrentHash, string PreviousHash, int StartupAttempts);
}
