using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Brararia.Launcher.Core;

/// <summary>
/// A plan is built once per uninstall: Delete and Keep hold root-relative, forward-slash paths
/// sorted case-insensitively, and Marker is the client marker that justified building it.
/// </summary>
public sealed record UninstallPlan(
    string Root,
    IReadOnlyList<string> Delete,
    IReadOnlyList<string> Keep,
    ClientMarker Marker
)
{
    // Files the launcher itself places at the client root.
    private static readonly string[] RootFiles =
    [
        "BrarariaLauncher.exe",
        "launcher.settings.json",
        "LauncherVersion.ini",
        "libcurl.dll",
        "Brararia-Terms.txt",
        "Brararia-Readme.txt",
    ];

    /// <summary>
    /// Only these defaults under release/patch are removable; anything else the user or patcher
    /// placed there is kept.
    /// </summary>
    private static readonly string[] PatchDefaults =
    [
        "release/patch/BugTrap.dll",
        "release/patch/patch.ini",
        "release/patch/patch_updater.skin.swf",
    ];

    /// <summary>
    /// Config files and relocation backups at release/ that belong to the install; other non-binary
    /// files at that level are kept.
    /// </summary>
    private static readonly string[] ReleaseConfig =
    [
        "release/client.xml",
        "release/client.xml.brararia-relocation.bak",
        "release/client.xml.brararia-relocation.bak.old",
        "release/serverlist_local.xml",
        "release/serverlist_recent.xml",
    ];

    /// <summary>Enumerate the root instead of trusting a manifest - the
    /// original-release footprint (ge/*.ipf, release/cef) is not in any
    /// manifest, and a clean re-install already ships a modified manifest.
    /// </summary>
    public static UninstallPlan Build(string root)
    {
        // Normalising first means every later relative path and prefix comparison works against
        // the same absolute root without a trailing separator.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        SafePaths.EnsureSafeFileSystemPath(root);
        // A missing marker, an unreadable marker and a non-client marker all refuse with the same
        // reason, so a folder without a valid client marker is never planned for deletion.
        ClientMarker marker;
        try
        {
            marker =
                ClientMarker.TryRead(root)
                ?? throw new UninstallRefusedException(UninstallRefusals.NotOurs);
        }
        catch (InvalidDataException)
        {
            throw new UninstallRefusedException(UninstallRefusals.NotOurs);
        }
        if (marker.Kind != ClientKind.Live)
            throw new UninstallRefusedException(UninstallRefusals.NotOurs);
        // An incomplete directory-swap repair needs the launcher to recover
        // the real client; removing it first would strand the backup. A
        // journal is only incomplete while its manifest stays Pending or
        // Interrupted: a Committed record that survived a failed cleanup
        // would otherwise block every future uninstall forever.
        if (PatchService.HasIncompleteTransactions(root))
            throw new UninstallRefusedException(UninstallRefusals.Transaction);
        // Every enumerated file lands in exactly one list, so Keep shows what will survive and
        // Delete never needs a second check.
        var delete = new List<string>();
        var keep = new List<string>();
        foreach (
            var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        )
        {
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // Symlinks and junctions are reported as files; deleting one
            // would operate on the link path and may remove only the link.
            // A parent junction must be caught too: the link itself can be a
            // regular file while its children live outside the installation.
            SafePaths.EnsureSafeFileSystemPath(file);
            (IsRemovable(relative) ? delete : keep).Add(relative);
        }
        // Sorting makes the plan deterministic for display and comparison, independent of file
        // system enumeration order.
        delete.Sort(StringComparer.OrdinalIgnoreCase);
        keep.Sort(StringComparer.OrdinalIgnoreCase);
        return new UninstallPlan(root, delete, keep, marker);
    }

    /// <summary>
    /// Expects a root-relative path with forward slashes, as Build produces; a backslash path is
    /// treated as a single root-level name.
    /// </summary>
    public static bool IsRemovable(string relative)
    {
        var parts = relative.Split('/');
        var first = parts[0];
        // Root-level files are removable only when listed, when they are launcher side files such
        // as "BrarariaLauncher.exe.old", or when they start with ".brararia-".
        if (parts.Length == 1)
            return RootFiles.Contains(relative, StringComparer.OrdinalIgnoreCase)
                || relative.StartsWith(
                    "BrarariaLauncher.exe.",
                    StringComparison.OrdinalIgnoreCase
                )
                || relative.StartsWith(".brararia-", StringComparison.OrdinalIgnoreCase);
        if (first.Equals("Patch", StringComparison.OrdinalIgnoreCase)) return true;
        if (first.Equals(".brararia-lang", StringComparison.OrdinalIgnoreCase))
            return true;
        // Only top-level archives count: "ge/data.ipf" is removable, but "ge/sub/data.ipf" and
        // "ge/notes.txt" are kept.
        if (first.Equals("ge", StringComparison.OrdinalIgnoreCase))
            return parts.Length == 2
                && relative.EndsWith(".ipf", StringComparison.OrdinalIgnoreCase);
        if (!first.Equals("release", StringComparison.OrdinalIgnoreCase)) return false;
        // Directly under release/, binaries and the listed configs go; deeper paths go only under
        // cef, res or as listed patch defaults.
        if (parts.Length == 2)
            return relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || ReleaseConfig.Contains(
                    relative,
                    StringComparer.OrdinalIgnoreCase
                );
        return parts[1].Equals("cef", StringComparison.OrdinalIgnoreCase)
            || parts[1].Equals("res", StringComparison.OrdinalIgnoreCase)
            || PatchDefaults.Contains(relative, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Best-effort file removal. Returns the failures; the lock and
    /// the marker are removed by the caller only when this list is empty.
    /// </summary>
    public (int Removed, IReadOnlyList<string> Failed) Apply()
    {
        var failed = new List<string>();
        var removed = 0;
        foreach (var relative in Delete)
        {
            // The install lock is skipped here and removed by RemoveLockAndEmptyFolders, so it
            // stays in place until every listed file is handled; the marker is skipped too, so a
            // partial failure leaves a folder that a retry still plans.
            if (
                relative.Equals(
                    ".brararia-install.lock",
                    StringComparison.OrdinalIgnoreCase
                )
                || relative.Equals(ClientMarker.FileName, StringComparison.OrdinalIgnoreCase)
            )
                continue;
            try
            {
                // A relative path cannot leave the root, and Resolve
                // re-checks reparse points the enumeration already vetted.
                var path = SafePaths.Resolve(Root, relative);
                // A file that vanished since planning is neither counted nor reported as a
                // failure.
                if (!File.Exists(path)) continue;
                // Clearing attributes first keeps a read-only file from failing the delete.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                removed++;
            }
            catch (Exception e)
                when (e is IOException
                    or UnauthorizedAccessException
                    or InvalidDataException
                )
            {
                // One failure does not stop the pass; the rest are still attempted, and the caller
                // decides from the list.
                failed.Add(relative);
            }
        }
        return (removed, failed);
    }

    public void RemoveLockAndEmptyFolders()
    {
        // The lock lives outside the plan; remove it before its folder so
        // the folder can drain fully. Ignore failures: the marker is gone
        // already, so the launcher no longer claims this folder.
        try
        {
            var lockPath = SafePaths.Resolve(Root, ".brararia-install.lock");
            if (File.Exists(lockPath))
                File.Delete(lockPath);
        }
        catch (Exception e)
            when (e is IOException or UnauthorizedAccessException) { }
        // The root may already be gone if an earlier step emptied and removed it.
        if (!Directory.Exists(Root)) return;
        // Deepest first, so folders drain bottom-up.
        foreach (
            var dir in Directory
                .EnumerateDirectories(Root, "*", SearchOption.AllDirectories)
                .OrderByDescending(path => path.Length)
        )
            try
            {
                // A folder that became a junction after planning is left alone rather than deleted
                // through.
                SafePaths.EnsureSafeFileSystemPath(dir);
                // Only empty folders are deleted, so files that were kept also keep their parent
                // folders.
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }
            catch (Exception e)
                when (e is IOException
                    or UnauthorizedAccessException
                    or InvalidDataException
                ) { }
        try
        {
            // The root itself is removed last, and only when nothing (kept files included)
            // remains.
            if (!Directory.EnumerateFileSystemEntries(Root).Any())
                Directory.Delete(Root);
        }
        catch (Exception e)
            when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Copy this process to a stable temp path so the real exe can
    /// be deleted by a process that is not itself the target.
    /// </summary>
    public static string PrepareHelper(string selfPath, string? helperFolder = null)
    {
        var folder =
            helperFolder
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrarariaLauncher",
                "Uninstall"
            );
        // The folder is created before the path check so that the check runs against an existing
        // directory.
        Directory.CreateDirectory(folder);
        SafePaths.EnsureSafeFileSystemPath(folder);
        var target = Path.Combine(folder, "BrarariaLauncher.Uninstall.exe");
        // Copying to a partial file keeps a half-written helper from ever sitting at the final
        // name.
        var partial = target + ".partial";
        using (
            var inSource = new FileStream(
                selfPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read
            )
        )
        using (
            var outTarget = new FileStream(
                partial,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None
            )
        )
        {
            inSource.CopyTo(outTarget);
            outTarget.Flush(flushToDisk: true);
        }
        string Hash(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        // The hash comparison proves the copy matches the running executable before it can replace
        // the previous helper.
        if (!Hash(selfPath).Equals(Hash(partial), StringComparison.Ordinal))
        {
            File.Delete(partial);
            throw new IOException("The uninstall helper could not be prepared.");
        }
        // Overwrite replaces a stale helper from an earlier run in one move.
        File.Move(partial, target, overwrite: true);
        return target;
    }

    /// <summary>Remove a helper left behind by an earlier uninstall, unless
    /// it is the process that is running now.
    /// </summary>
    public static void CleanStaleHelper(
        string currentProcessPath,
        string? helperFolder = null
    )
    {
        try
        {
            var helper = Path.Combine(
                helperFolder
                    ?? Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData
                        ),
                        "BrarariaLauncher",
                        "Uninstall"
                    ),
                "BrarariaLauncher.Uninstall.exe"
            );
            // The running helper cannot delete its own image, so a launch from the helper path
            // skips it; failures are ignored because a leftover helper is harmless.
            if (
                File.Exists(helper)
                && !Path.GetFullPath(helper)
                    .Equals(
                        Path.GetFullPath(currentProcessPath),
                        StringComparison.OrdinalIgnoreCase
                    )
            )
                File.Delete(helper);
        }
        catch (Exception e)
            when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The helper must not start deleting until its parent has
    /// actually returned control and released its file handle.
    /// </summary>
    public static async Task WaitForParentAsync(int parentProcessId)
    {
        // Rejects non-positive ids and its own id, which would make the helper wait on itself.
        if (parentProcessId <= 0 || parentProcessId == Environment.ProcessId)
            throw new InvalidDataException("Invalid parent process.");
        try
        {
            // An ArgumentException here means the parent has already exited, which is the
            // condition being waited for.
            using var parent = Process.GetProcessById(parentProcessId);
            // After 30 seconds the wait throws OperationCanceledException to the caller rather
            // than continuing to delete.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await parent.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException) { }
    }
}

/// <summary>
/// Reason carries a short code such as "not-ours" or "transaction" rather than a message.
/// </summary>
public sealed class UninstallRefusedException(string reason) : InvalidOperationException
{
    public string Reason { get; } = reason;
}
