using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brararia.Launcher.Core;

/// <summary>Pure decisions behind "where does the client go", so that every problem is caught before a single byte is downloaded.</summary>
public static class InstallFolderRules
{
    /// <summary>
    /// Offered as the starting choice; it still has to pass Check like any typed folder, since
    /// nothing here exempts it.
    /// </summary>
    public const string DefaultFolder = @"C:\Games\Brararia";

    /// <summary>The longest install folder path that is accepted.</summary>
    public const int MaximumPathLength = 150;

    /// <summary>How much room updates are expected to take from here on.</summary>
    public const long FutureUpdateReserveBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>
    /// These codes are the only reasons a refusal carries; a check that is not refused has a null
    /// reason and may still carry warning codes.
    /// </summary>
    public const string RefuseRelative = "relative";
    public const string RefuseUnc = "unc";
    public const string RefuseRoot = "root";
    public const string RefuseLength = "length";
    public const string RefuseCharacters = "characters";
    public const string RefuseLink = "link";
    public const string RefuseFile = "file";
    public const string RefuseSystem = "system";
    public const string WarnOneDrive = "onedrive";
    public const string WarnNotNtfs = "ntfs";

    public static InstallFolderCheck Check(string path, Func<string, string?>? environment = null)
    {
        environment ??= name => Environment.GetEnvironmentVariable(name);
        // Null or blank input is reported as relative, and a null path is returned as an empty
        // string so the result never holds null.
        if (string.IsNullOrWhiteSpace(path)) return Refused(path ?? "", RefuseRelative);
        var trimmed = path.Trim();
        // Both slash forms are caught before qualification, since a network share would otherwise
        // pass as fully qualified.
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal))
            return Refused(trimmed, RefuseUnc);
        if (!Path.IsPathFullyQualified(trimmed)) return Refused(trimmed, RefuseRelative);

        string full;
        // Trimming the separator makes "C:\Games\" and "C:\Games" compare and measure alike in
        // every later check.
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Refused(trimmed, RefuseCharacters);
        }
        // control characters, DEL, and everything outside ASCII are refused
        if (full.Any(c => c < 0x20 || c > 0x7E)) return Refused(full, RefuseCharacters);
        // Measured after normalisation, so ".." segments or a trailing separator cannot hide a
        // longer or shorter real path.
        if (full.Length > MaximumPathLength) return Refused(full, RefuseLength);
        var root = Path.GetPathRoot(full);
        // Any of the three tests marks a drive root: no root at all, nothing past the root, or
        // only the root without its backslash.
        if (root == null || full.Length <= Path.TrimEndingDirectorySeparator(root).Length || full.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return Refused(full, RefuseRoot); // refused, not "safe": a client in the root of any drive is unsupported
        // no segment may be reserved by Windows however this was reached: ":stream" would be the {app} folder's
        // alternate data stream (keys, ticket, markers); "NUL" or "COM1" can never be created or deleted
        if (full[root.Length..].Split(Path.DirectorySeparatorChar).Any(segment => !IsSafeSegment(segment))) return Refused(full, RefuseCharacters);
        // a junction or symlink anywhere on the way is what the installation would write through, so it is refused
        try { SafePaths.EnsureSafeFileSystemPath(full); }
        catch (InvalidDataException) { return Refused(full, RefuseLink); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Refused(full, RefuseLink); } // unreadable proves nothing
        // Checked before the file test, so a system folder is reported as system even where a file
        // of that name exists.
        if (IsSystemFolder(full, environment)) return Refused(full, RefuseSystem);
        if (File.Exists(full)) return Refused(full, RefuseFile); // not a folder and not ours to replace

        var warnings = new List<string>();
        foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            // the environment variable is how OneDrive tells processes where it is
            var anchor = environment(name);
            // One OneDrive warning is enough; the loop stops at the first variable that contains
            // the folder.
            if (anchor is { Length: > 0 } && IsSameOrInside(full, anchor)) { warnings.Add(WarnOneDrive); break; }
        }
        try
        {
            // A drive that is not ready is not warned about, since its format cannot be known.
            var drive = new DriveInfo(root);
            if (drive.IsReady && !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
                warnings.Add(WarnNotNtfs); // a warning only, not a refusal
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { /* not refused on what cannot be read */ }

        // Classified only after every refusal, so a refused path is always reported as Foreign
        // without being read.
        InstallFolderContent content;
        try { content = Classify(full); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Refused(full, RefuseLink); } // unreadable proves nothing
        // a sub-folder to suggest when the chosen folder holds something foreign
        string? showSubFolder = null;
        if (content == InstallFolderContent.Foreign)
        {
            showSubFolder = Path.Combine(full, "Brararia");
            // only where it is worth showing: too long or something foreign there too would be the same chooser again
            if (showSubFolder.Length > MaximumPathLength || Classify(showSubFolder) == InstallFolderContent.Foreign)
                showSubFolder = null;
        }
        return new InstallFolderCheck(full, content, null, warnings, showSubFolder);
    }

    /// <summary>What is in there, and what it says about whether it is ours.</summary>
    public static InstallFolderContent Classify(string folder)
    {
        // A missing folder counts as empty: the install will create it.
        if (!Directory.Exists(folder) || !Directory.EnumerateFileSystemEntries(folder).Any())
            return InstallFolderContent.Empty;
        try
        {
            // Only an interrupted install still expanding is resumable; any other marker falls
            // through to the client tests below.
            if (ClientMarker.TryRead(folder) is { Kind: ClientKind.Live, State: ClientMarkerState.Installing })
                return InstallFolderContent.ResumableInstall;
        }
        catch (InvalidDataException) { return InstallFolderContent.Foreign; } // our-named but untrustworthy: the naming chooser says so

        var gamePresent = File.Exists(Path.Combine(folder, "release", "ge.exe"));
        var defaultsPresent = File.Exists(Path.Combine(folder, "LauncherVersion.ini"));
        if (gamePresent && defaultsPresent)
        {
            // both have to be trusted, not merely present: "ge.exe plus a defaults document"
            // with a garbage LauncherVersion is a broken client
            try
            {
                LegacyManifest.ParseVersion(
                    PatchService.ReadVersionDocument(Path.Combine(folder, "LauncherVersion.ini")).Get("Launcher", "LauncherVersion"),
                    "LauncherVersion.ini");
                return InstallFolderContent.ExistingClient;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException) { return InstallFolderContent.BrokenClient; }
        }
        // The game alone, without a trusted defaults document, is a broken client rather than
        // foreign content.
        return gamePresent ? InstallFolderContent.BrokenClient : InstallFolderContent.Foreign;
    }

    /// <summary>The space a client install needs, in one place so there is one answer wherever a client gets written.</summary>
    public static long RequiredBytes(long listBytes, long defaultsBytes, long launcherBytes, long workingSpaceBytes)
        => checked(listBytes + defaultsBytes + launcherBytes + workingSpaceBytes);

    public static long AvailableBytes(string folder)
        => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)) ?? throw new IOException("Cannot determine the drive.")).AvailableFreeSpace;

    /// <summary>Throws when the folder cannot take a file, so that stops here instead of after downloading.</summary>
    public static void ProbeWritable(string folder)
    {
        // Created first so the link check and the probe run on a folder that exists.
        Directory.CreateDirectory(folder);
        SafePaths.EnsureSafeFileSystemPath(folder);
        // A fresh GUID name with CreateNew never overwrites or opens an existing file.
        var probe = Path.Combine(folder, $".brararia-write-probe-{Guid.NewGuid():N}.tmp");
        using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.WriteByte((byte)'S'); }
        File.Delete(probe);
    }
    private static bool IsSafeSegment(string segment)
    {
        if (segment.Length == 0 || segment == "." || segment == ".."
            || segment.EndsWith('.') || segment.EndsWith(' ')                 // the API reports success while ignoring both
            || segment.IndexOfAny(new[] { '<', '>', ':', '"', '|', '?', '*', '/' }) >= 0) return false;
        // Windows reserves device names whatever follows the first dot, so "nul.txt" is refused as
        // well as "NUL".
        var stem = segment.Split('.')[0];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)) return false;
        // Matches COM0–COM9 and LPT0–LPT9; "COM10" has a five-letter stem and passes.
        return !(stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                 && stem[3] is >= '0' and <= '9');
    }

    private static InstallFolderCheck Refused(string path, string reason)
        => new(path, InstallFolderContent.Foreign, reason, Array.Empty<string>(), null);

    private static bool IsSameOrInside(string path, string folder)
    {
        // Adding the separator makes "C:\Games" not count as inside "C:\Gam".
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        var anchor = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return full.StartsWith(anchor, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSystemFolder(string full, Func<string, string?> environment)
    {
        // the variables Windows itself sets: where a client must never be installed
        foreach (var name in new[] { "WINDIR", "ProgramFiles", "ProgramFiles(x86)", "ProgramData" })
        {
            var anchor = environment(name);
            if (anchor is { Length: > 0 } && IsSameOrInside(full, anchor)) return true;
        }
        return false;
    }
}

/// <summary>
/// The verdict on a chosen install folder: its full path, what it holds, the refusal code (null
/// when usable), warnings, and a sub-folder worth suggesting instead.
/// </summary>
public sealed record InstallFolderCheck(
    string Path,
    InstallFolderContent Content,
    string? Refusal,
    IReadOnlyList<string> Warnings,
    string? SuggestedFolder);
