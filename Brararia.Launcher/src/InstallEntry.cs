using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>What one start of the executable should do.</summary>
internal enum StartKind
{
    /// <summary>A managed, already installed launcher: run normally.</summary>
    Main,
    /// <summary>A previous install attempt left a resumable marker in its own folder.</summary>
    InstallResume,
    /// <summary>A complete client is here: install onto it.</summary>
    InstallAdopt,
    /// <summary>No client: show the guide and offer to download one.</summary>
    InstallChoose,
    /// <summary>Remove this launcher, its folder and every shortcut, then exit.</summary>
    Uninstall
}

/// <summary>
/// Root is the folder to work on, null when there is none; Continue carries the --install-continue
/// flag.
/// </summary>
internal sealed record StartDecision(StartKind Kind, string? Root, bool Continue)
{
    public static StartDecision Main { get; } = new(StartKind.Main, null, false);
}

internal static class InstallEntry
{
    public const string ContinueArgument = "--install-continue";
    public const string UninstallArgument = "--uninstall";
    public const string UninstallApplyArgument = "--uninstall-apply";

    /// <summary>
    /// How the running executable should behave.
    /// </summary>
    public static StartDecision Decide(string exeDirectory, System.Collections.Generic.IReadOnlyList<string> args)
        => Decide(exeDirectory, args, System.IO.File.Exists, ClientMarker.TryRead);

    public static StartDecision Decide(
        string exeDirectory,
        System.Collections.Generic.IReadOnlyList<string> args,
        System.Func<string, bool> fileExists,
        System.Func<string, ClientMarker?> readMarker)
    {
        // Uninstall is recognised only as the first argument and wins over every other check.
        if (args.Count > 0 && args[0] == UninstallArgument)
            return new(StartKind.Uninstall, exeDirectory, false);

        // A settings file beside the executable marks an installed launcher, and this check comes
        // before the install checks.
        if (fileExists(System.IO.Path.Combine(exeDirectory, "launcher.settings.json")))
            return StartDecision.Main;

        // Preview runs always start the launcher normally.
        if (args.Contains("--preview"))
            return StartDecision.Main;

        bool resume = args.Contains(ContinueArgument);

        // An interrupted install always resumes where it stood.
        ClientMarker? marker;
        // The reader is injected so tests can supply markers or throw without touching disk.
        try { marker = readMarker(exeDirectory); }
        catch (System.Exception ex) when (ex is System.IO.InvalidDataException or System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A damaged marker is treated as absent.
            marker = null;
        }

        // Only a live marker still in the Installing state resumes; other kinds or states fall
        // through to the adopt check.
        if (marker != null && marker.Kind == ClientKind.Live && marker.State == ClientMarkerState.Installing)
            return new(StartKind.InstallResume, exeDirectory, resume);

        // A complete client is already here: adopt it.
        if (fileExists(System.IO.Path.Combine(exeDirectory, "release", "ge.exe")))
            return new(StartKind.InstallAdopt, exeDirectory, resume);

        // With nothing to resume or adopt, no root is chosen yet and the continue flag is dropped.
        return new(StartKind.InstallChoose, null, false);
    }

}

/// <summary>
/// Everything the install wizard touches, injected so it can be replaced in tests.
/// </summary>
internal sealed class InstallServices
{
    public required System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<InstallOffer>> Prepare { get; init; }
    public System.Func<string, GameLanguageStore>? GameLanguageFor { get; init; }
    public required System.Net.Http.HttpClient Http { get; init; }
    public required string SelfPath { get; init; }
    public required System.Version SelfVersion { get; init; }
    public IAppsRegistry? Registry { get; init; }
    public string? StartMenu { get; init; }
    public string? Desktop { get; init; }
    public DownloadBandwidthLimiter Limiter { get; init; } = new(0);
    public string? UninstallHelperFolder { get; init; }

    public static InstallServices CreateDefault()
    {
        // Redirects are not followed automatically; the ten-minute timeout covers large client
        // downloads.
        var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.TimeSpan.FromMinutes(10) };
        // Without an assembly version, 0.1.0 is used; ToString(3) gives a three-part user agent
        // such as "BrarariaLauncher/0.1.0".
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new System.Version(0, 1, 0);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BrarariaLauncher/" + version.ToString(3));
        return new InstallServices
        {
            Http = http, SelfPath = System.Environment.ProcessPath ?? throw new System.IO.IOException("Cannot resolve the running launcher."), SelfVersion = version,
            Prepare = ct => ClientInstaller.PrepareAsync(http, new System.Uri(ClientInstaller.LiveRootManifestUrl), UpdateTrust.PublicKey, UpdateTrust.ClientId, version, ct),
            Registry = System.OperatingSystem.IsWindows() ? new WindowsAppsRegistry() : null,
            GameLanguageFor = GameLanguageStore.ForGame,
            StartMenu = System.OperatingSystem.IsWindows() ? ShellShortcuts.StartMenuFolder : null,
            Desktop = System.OperatingSystem.IsWindows() ? ShellShortcuts.DesktopFolder : null
        };
    }

    public ClientRegistryStore Store { get; init; } = new();
    public PlayerPreferencesStore Preferences { get; init; } = new();
    public string DefaultFolder { get; init; } = InstallFolderRules.DefaultFolder;

    /// <summary>Seam for instance ownership; the WPF step backs it with the real lease.</summary>
    public System.Action ReleaseInstance { get; init; } = () => (System.Windows.Application.Current as App)?.InstanceLease?.Dispose();
    public System.Action Shutdown { get; init; } = () => System.Windows.Application.Current.Shutdown();
    public System.Func<System.Windows.Window, string, string?> PickFolder { get; init; } = (owner, initial) =>
    {
        var picker = new Microsoft.Win32.OpenFolderDialog { Multiselect = false };
        try
        {
            string? start = initial;
            while (start != null && !System.IO.Directory.Exists(start)) start = System.IO.Path.GetDirectoryName(start);
            if (start != null) picker.InitialDirectory = start;
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.IO.IOException) { }
        // Cancelling the dialog gives null.
        return picker.ShowDialog(owner) == true ? picker.FolderName : null;
    };
    public System.Action<string> Log { get; init; } = InstallLog.Write;

    /// <summary>Starts the installed launcher.</summary>
    public System.Action<string, string, string[]> StartLauncher { get; init; } = ClientInstaller.StartLauncher;
}

/// <summary>One line per install-time event. Codes only; never a registry value or a user path.</summary>
internal static class InstallLog
{
    public static void Write(string code)
    {
        try
        {
            string file = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BrarariaLauncher", "launcher.log");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            // Each line is a UTC round-trip timestamp, "Install" and the code; any write failure
            // is ignored so logging never stops an install.
            System.IO.File.AppendAllText(file, $"{System.DateTimeOffset.UtcNow:O} Install {code}\n");
        }
        catch { }
    }
}
