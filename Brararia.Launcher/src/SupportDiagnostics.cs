using System.IO.Compression;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>
/// Maps launcher exceptions to a stable failure code, a short title and player advice. The order of
/// the checks decides which code wins when an exception matches more than one rule.
/// </summary>
internal static class SupportDiagnostics
{
    /// <summary>
    /// The result depends on the activity only for relay, data-verification, IO and
    /// invalid-operation errors. Every other branch gives the same failure whatever the activity.
    /// </summary>
    internal static LauncherFailure Describe(Exception error, LauncherActivity activity)
    {
        ArgumentNullException.ThrowIfNull(error);

        if (error is ClientInstallException install)
        {
            return new LauncherFailure(
                install.Code,
                "Brararia could not be installed",
                "Follow the instructions in the install window, then try again.");
        }

        if (error is TestClientException test)
        {
            return new LauncherFailure(
                test.Code,
                "BrarariaTest could not be prepared",
                "Follow the BrarariaTest message; Preferences can rebuild BrarariaTest from Brararia.");
        }

        // The low 16 bits of an HRESULT carry the Win32 error number. For example 0x80070020 gives
        // 32 (sharing violation) and 0x80070070 gives 112 (disk full).
        int win32 = error.HResult & 0xFFFF;
        // Checked before the type checks, so a locked file that surfaces as an IOException gets
        // FILE-LOCKED rather than UPDATE-IO.
        if (win32 is 32 or 33)
        {
            return new LauncherFailure("FILE-LOCKED", "A file is in use",
                "Close both games and launchers, then try again. If it persists, restart Windows.");
        }

        // Codes 39 and 112 both mean the disk is full, so both map to DISK-FULL.
        if (win32 is 39 or 112)
        {
            return new LauncherFailure("DISK-FULL", "Not enough disk space",
                "Free space on the game drive, then try again.");
        }

        // TaskCanceledException is counted as a network timeout here. A cancelled HTTP call
        // therefore reads as NETWORK, not as a user cancel.
        if (error is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            return new LauncherFailure(
                "NETWORK",
                "Connection unavailable",
                "Check your internet connection and retry. If the service is down, try again later.");
        }

        if (error is ClientRelocationException)
        {
            return new LauncherFailure(
                "CLIENT-LOCATION",
                "Game client could not be prepared",
                "Close both games and launchers. Restore release/client.xml and release/serverlist_local.xml from the approved client if they were changed, check that the game folder is writable, then run CHECK UPDATES.");
        }

        if (error is AdmissionRateLimitedException)
        {
            return new LauncherFailure(
                "SIGNIN-RATE-LIMIT",
                "Too many sign-in attempts",
                "Wait a few minutes before trying again. Check that you are using the correct account before retrying.");
        }

        if (error is AdmissionSessionRejectedException)
        {
            return new LauncherFailure(
                "SESSION-REVOKED",
                "Session is no longer authorized",
                "Sign in again. If your account or device is blocked, contact support.");
        }

        if (error is TestClientIncompatibleException)
        {
            return new LauncherFailure(
                "TEST-CLIENT-VERSION",
                "BrarariaTest requires the current live client",
                "Run CHECK UPDATES for Brararia. If this persists, the test server needs a compatible client version.");
        }
        // A busy relay is reported in every activity. Other relay failures are only described
        // during Launch, further down.
        if (error is GameRelayLaunchException { Failure: GameRelayLaunchFailure.Busy })
        {
            return DescribeRelayLaunchFailure(GameRelayLaunchFailure.Busy);
        }

        if (error is AnotherLauncherUpdateException)
        {
            return new LauncherFailure(
                "UPDATE-OTHER-LAUNCHER",
                "Another launcher or game is open",
                "Close the other Brararia Launcher and both games, then return to this window and press CHECK UPDATES or REPAIR GE.EXE again.");
        }

        if (error is GameRunningUpdateException)
        {
            return new LauncherFailure(
                "UPDATE-GAME-OPEN",
                "Close the game before updating",
                "Close all Granado Espada game clients, then return to this launcher and press CHECK UPDATES again.");
        }

        // Outside Launch, relay failures other than Busy fall through to the generic type checks
        // below.
        if (error is GameRelayLaunchException relayFailure && activity == LauncherActivity.Launch)
        {
            return DescribeRelayLaunchFailure(relayFailure.Failure);
        }

        // Checked before the IOException branch, so a data fault is never reported as an IO one.
        if (error is InvalidDataException)
        {
            return activity switch
            {
                LauncherActivity.SignIn => new LauncherFailure(
                    "SIGNIN-VERIFY",
                    "Sign-in response could not be verified",
                    "Retry sign-in. If this persists, contact support."),
                LauncherActivity.Launch => new LauncherFailure(
                    "GAME-VERIFY",
                    "Game verification failed",
                    "Close both games and use REPAIR GE.EXE. If that does not resolve it, export diagnostics."),
                _ => new LauncherFailure(
                    "UPDATE-VERIFY",
                    "Update verification failed",
                    "Retry CHECK UPDATES. If release/ge.exe is missing or changed, use REPAIR GE.EXE; otherwise export diagnostics.")
            };
        }

        // Both types derive from IOException, so this check has to stay above the general
        // IOException branch.
        if (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return new LauncherFailure(
                "GAME-MISSING",
                "Game files are missing",
                "Check that the launcher points to the correct game folder and restore any missing client files from an approved installation.");
        }

        if (error is UnauthorizedAccessException)
        {
            return new LauncherFailure(
                "FILE-ACCESS",
                "Game files cannot be changed",
                "Check folder permissions and whether another program is using the game files, then retry.");
        }

        if (error is IOException)
        {
            return activity == LauncherActivity.SignIn
                ? new LauncherFailure(
                    "SIGNIN-SERVICE",
                    "Sign-in service unavailable",
                    "Check your connection and try signing in again later.")
                : new LauncherFailure(
                    "UPDATE-IO",
                    "File operation could not finish",
                    "Close both games and launchers, then retry. Export diagnostics if the error persists.");
        }

        // During sign-in, an InvalidOperationException is taken as a refusal from the service.
        if (error is InvalidOperationException && activity == LauncherActivity.SignIn)
        {
            return new LauncherFailure(
                "SIGNIN-REFUSED",
                "Sign-in was not accepted",
                "Check your account and password. If the account or device is blocked, contact support.");
        }

        // Launch-time InvalidOperationExceptions are classified by their exact message text.
        // Rewording a message where it is thrown silently turns it into GAME-START.
        if (error is InvalidOperationException && activity == LauncherActivity.Launch)
        {
            return DescribeLaunchState(error.Message);
        }
        if (error is InvalidOperationException && activity == LauncherActivity.Update)
        {
            return new LauncherFailure("UPDATE-STATE", "Client changed during update",
                "Close both games and the other launcher, then run CHECK UPDATES again.");
        }

        // Reached for any activity with no match above, including InvalidOperationException
        // outside SignIn, Launch and Update.
        return new LauncherFailure(
            "LAUNCHER-ERROR",
            "Launcher could not continue",
            "Retry the action. If it persists, export diagnostics and contact support.");
    }

    /// <summary>
    /// Matches messages by exact, case-sensitive equality. The codes here mirror
    /// DescribeRelayLaunchFailure so that both paths give the player the same advice.
    /// </summary>
    private static LauncherFailure DescribeLaunchState(string message) => message switch
    {
        "Two game clients are already running on this PC." => new LauncherFailure(
            "GAME-LIMIT",
            "Two game clients are already running",
            "Close one game client before starting another."),
        "Another game launch is still in progress." or "This launcher already has a running game." or "This launcher already started its game." or "Game process is already owned." => new LauncherFailure(
            "GAME-BUSY",
            "Game launch is already in progress",
            "Wait for the current game launch to finish. If needed, close the running game and retry."),
        "Another launcher is changing game files. Try again when it finishes." => new LauncherFailure(
            "GAME-FILES-BUSY",
            "Game files are in use",
            "Wait for the other launcher to finish its update, then retry."),
        "The game installation requires repair before launch." => new LauncherFailure(
            "GAME-REPAIR",
            "Game installation needs repair",
            "Run CHECK UPDATES. If this persists, restore the approved client files and export diagnostics."),
        "The launcher closed before its game could start." or "Launcher authorization has expired." or "Launcher authorization was revoked." or "Launcher authorization is no longer active." => new LauncherFailure(
            "GAME-SESSION",
            "Game session expired",
            "Sign in again and keep this launcher open while starting the game."),
        "The authorized game relay is unavailable." or "The local relay refused the request." => new LauncherFailure(
            "GAME-RELAY",
            "Secure game connection is unavailable",
            "Sign out, close the launcher, then reopen it and sign in again."),
        "Cannot verify the number of running game clients." => new LauncherFailure(
            "GAME-PROCESS-CHECK",
            "Running games could not be checked",
            "Close other game clients and retry. If this persists, export diagnostics."),
        _ => new LauncherFailure(
            "GAME-START",
            "Game could not start",
            "Retry once. If this persists, export diagnostics and contact support.")
    };

    /// <summary>
    /// Any enum value not listed, including one added later, falls back to GAME-START.
    /// </summary>
    private static LauncherFailure DescribeRelayLaunchFailure(GameRelayLaunchFailure failure) => failure switch
    {
        GameRelayLaunchFailure.Busy => new LauncherFailure(
            "GAME-BUSY", "Game launch is already in progress",
            "Wait for the current game launch to finish. If needed, close the running game and retry."),
        GameRelayLaunchFailure.Limit => new LauncherFailure(
            "GAME-LIMIT", "Two game clients are already running", "Close one game client before starting another."),
        GameRelayLaunchFailure.FilesBusy => new LauncherFailure(
            "GAME-FILES-BUSY", "Game files are in use", "Wait for the other launcher to finish its update, then retry."),
        GameRelayLaunchFailure.Repair => new LauncherFailure(
            "GAME-REPAIR", "Game installation needs repair",
            "Run CHECK UPDATES. If this persists, restore the approved client files and export diagnostics."),
        GameRelayLaunchFailure.Session => new LauncherFailure(
            "GAME-SESSION", "Game session expired", "Sign in again and keep this launcher open while starting the game."),
        GameRelayLaunchFailure.ProcessCheck => new LauncherFailure(
            "GAME-PROCESS-CHECK", "Running games could not be checked",
            "Close other game clients and retry. If this persists, export diagnostics."),
        GameRelayLaunchFailure.Verify => new LauncherFailure(
            "GAME-VERIFY", "Game verification failed", "Close both games and use REPAIR GE.EXE, then run CHECK UPDATES."),
        GameRelayLaunchFailure.FileLocked => new LauncherFailure(
            "FILE-LOCKED", "A game file is in use", "Close both games and launchers, then retry. If it persists, restart Windows."),
        GameRelayLaunchFailure.DiskFull => new LauncherFailure(
            "DISK-FULL", "Not enough disk space", "Free space on the game drive, then retry."),
        GameRelayLaunchFailure.FileAccess => new LauncherFailure(
            "FILE-ACCESS", "Game files cannot be accessed",
            "Check that your account can read and write the game folder, then retry."),
        GameRelayLaunchFailure.FileMissing => new LauncherFailure(
            "GAME-MISSING", "Game files are missing", "Restore the approved client files, then run CHECK UPDATES."),
        GameRelayLaunchFailure.MissingDependency => new LauncherFailure(
            "GAME-DEPENDENCY", "A game library is missing", "Restore the approved client files and required game libraries, then retry."),
        GameRelayLaunchFailure.InvalidExecutable => new LauncherFailure(
            "GAME-EXECUTABLE", "Windows cannot run the game executable",
            "Restore the approved release/ge.exe and run CHECK UPDATES. If this persists, export diagnostics."),
        GameRelayLaunchFailure.ElevationRequired => new LauncherFailure(
            "GAME-ELEVATION", "Windows requires game elevation",
            "The game executable requests administrator access. Export diagnostics and contact support before changing permissions."),
        GameRelayLaunchFailure.WindowsStart => new LauncherFailure(
            "GAME-WINDOWS-START", "Windows could not start the game",
            "Run CHECK UPDATES and retry. If this persists, export diagnostics."),
        GameRelayLaunchFailure.FileIo => new LauncherFailure(
            "GAME-IO", "Game files could not be read", "Close other game processes and retry. If this persists, export diagnostics."),
        GameRelayLaunchFailure.InstallationIo => new LauncherFailure(
            "GAME-INSTALL-IO", "Game folder could not be prepared",
            "Check that the game folder is writable, then reopen the launcher and retry. Export diagnostics if this persists."),
        GameRelayLaunchFailure.VerificationIo => new LauncherFailure(
            "GAME-VERIFY-IO", "Game executable could not be read",
            "Run CHECK UPDATES, then retry. If this persists, check that the game file is available locally and export diagnostics."),
        GameRelayLaunchFailure.PrestartIo => new LauncherFailure(
            "GAME-PRESTART-IO", "Game files could not be prepared",
            "Run CHECK UPDATES and retry. If this persists, export diagnostics."),
        GameRelayLaunchFailure.EarlyExit => new LauncherFailure(
            "GAME-EARLY-EXIT", "Game closed immediately after starting",
            "Check the game's local files and libraries, then run CHECK UPDATES. Export diagnostics if this persists."),
        GameRelayLaunchFailure.GameIdentityUnavailable => new LauncherFailure(
            "GAME-IDENTITY", "Started game could not be verified",
            "Close the launcher and game, then retry. If this persists, export diagnostics."),
        GameRelayLaunchFailure.GameIdentityMismatch => new LauncherFailure(
            "GAME-IDENTITY-MISMATCH", "Started game did not match the approved client",
            "Restore the approved client, run CHECK UPDATES, and export diagnostics if this persists."),
        _ => new LauncherFailure(
            "GAME-START", "Game could not start",
            "Retry once. If this persists, export diagnostics and contact support.")
    };
    /// <summary>
    /// Validates the whole snapshot before the file is created, so a rejected snapshot never
    /// truncates or creates a file at path.
    /// </summary>
    internal static void WritePackage(string path, LauncherDiagnosticSnapshot snapshot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        ArgumentNullException.ThrowIfNull(snapshot);
        // Every free-form field must fit a strict shape, so the report can only carry the values
        // these patterns allow. The activity must also be a named enum member; a numeric string
        // like "7" parses but fails IsDefined.
        if (!Version.TryParse(snapshot.LauncherVersion, out _)
            || !Version.TryParse(snapshot.WindowsVersion, out _)
            || !Enum.TryParse<LauncherActivity>(snapshot.Activity, ignoreCase: false, out var activity)
            || !Enum.IsDefined(activity)
            || snapshot.ErrorCode is { } code && !Regex.IsMatch(code, "^[A-Z0-9-]{1,32}$")
            || snapshot.ClientVersion is { } version && !Regex.IsMatch(version, "^0x[0-9a-fA-F]{8}$"))
        {
            throw new InvalidDataException("Diagnostic snapshot contains an unexpected value.");
        }

        // FileMode.Create overwrites an existing package. FileShare.None keeps other processes out
        // while the zip is being written.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: false);

        var entry = archive.CreateEntry("report.json", CompressionLevel.Optimal);
        // The entry stream must be disposed before the next CreateEntry call, because create-mode
        // archives allow only one open entry at a time.
        using (var stream = entry.Open())
        {
            JsonSerializer.Serialize(stream, snapshot, new JsonSerializerOptions { WriteIndented = true });
        }

        var readme = archive.CreateEntry("README.txt", CompressionLevel.Optimal);
        // UTF-8 without a byte order mark. The writer is disposed before the archive, which
        // flushes the note before the zip directory is written.
        using var writer = new StreamWriter(readme.Open(), new UTF8Encoding(false));
        writer.Write(
            "Brararia Launcher diagnostics. This package contains only report.json and this note. It excludes logs, credentials, account names, tokens, hardware identifiers, and local paths. Review it before sharing with support.\n");
    }
}
