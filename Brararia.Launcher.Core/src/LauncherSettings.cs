namespace Brararia.Launcher.Core;

/// <summary>
/// The launcher's settings file, launcher.settings.json (camelCase JSON), beside the client.
/// </summary>
public sealed class LauncherSettings
{
    /// <summary>The game folder; "." is the launcher's own folder.</summary>
    public string GameDirectory { get; set; } = ".";

    /// <summary>The game executable, relative to the game folder.</summary>
    public string Executable { get; set; } = "release/ge.exe";

    /// <summary>Extra game arguments; "{windowmode}" becomes 1 or 0.</summary>
    public string[] Arguments { get; set; } = [];

    public bool UseMiddleLogin { get; set; }

    /// <summary>The game's settings program, relative to the game folder.</summary>
    public string SettingsExecutable { get; set; } = "release/geConfig.exe";

    public string? PatchManifestUrl { get; set; }

    public bool RequireLauncherAuthentication { get; set; }

    public string UpdateClientId { get; set; } = "";

    public string? WebsiteUrl { get; set; }

    public string? RegisterUrl { get; set; }

    public string? NewsUrl { get; set; }

    public string? RankingsUrl { get; set; }
}
