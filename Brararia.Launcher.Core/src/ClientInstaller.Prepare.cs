using System.IO.Compression;
using System.Security.Cryptography;

namespace Brararia.Launcher.Core;

public static partial class ClientInstaller
{
    /// <summary>
    /// Fetches and verifies everything an install needs: the signed manifest chain, the latest
    /// file list, the client defaults with their terms and launcher settings. Every failure is a
    /// ClientInstallException carrying its install code.
    /// </summary>
    public static async Task<InstallOffer> PrepareAsync(HttpClient http, Uri rootManifest, string publicKeyPem,
        string clientId, Version selfVersion, CancellationToken token)
    {
        try
        {
            var channel = new SignedChannel(http);
            var chain = await channel.FetchChainAsync(rootManifest, publicKeyPem, clientId, token);
            var latest = chain[^1];
            var list = await ClientFileBaseline.FetchAsync(channel, latest, publicKeyPem, token);
            var defaults = await ClientDefaults.FetchAsync(channel, latest, publicKeyPem, token);
            defaults.RequireNoOverlap(list);
            var terms = await defaults.FetchSmallAsync(http, defaults.Terms, token);
            var settings = await defaults.FetchSmallAsync(http, defaults.Settings, token);
            ClientDefaults.RequirePortableSettings(settings, rootManifest);
            return new InstallOffer(rootManifest, chain[0], latest, list, defaults, terms, settings);
        }
        catch (Exception error) when (Classify(error, token) is { } code)
        {
            // A broken connection is no file fault: the offer is offline.
            throw new ClientInstallException(
                code == InstallCodes.Error && Network(error, token) ? InstallCodes.Offline : code, error.Message, error);
        }
    }
}

/// <summary>
/// Raised when the installed file version differs from the one the manifest record expects; both
/// values are kept for the caller.
/// </summary>
public sealed class ClientFileVersionException(uint installed, uint listed)
    : InvalidOperationException($"Installed files are version {installed}; the manifest record expected {listed}.")
{
    public uint Installed { get; } = installed;
    public uint Listed { get; } = listed;
}

/// <summary>
/// Stable error codes shown to users; All lists every code, so a new code must be added there too.
/// </summary>
public static class InstallCodes
{
    public const string Offline = "INSTALL-OFFLINE";
    public const string ListMissing = "INSTALL-LIST-MISSING";
    public const string Folder = "INSTALL-FOLDER";
    public const string Space = "INSTALL-SPACE";
    public const string Busy = "INSTALL-BUSY";
    public const string Verify = "INSTALL-VERIFY";
    public const string Outdated = "INSTALL-OUTDATED";
    public const string Shortcut = "INSTALL-SHORTCUT";
    public const string Game = "INSTALL-GAME-OPEN";
    public const string Error = "INSTALL-ERROR";
    public static readonly string[] All =
    [
        Offline, ListMissing, Folder, Space, Busy, Verify,
        Outdated, Shortcut, Game, Error
    ];
}
