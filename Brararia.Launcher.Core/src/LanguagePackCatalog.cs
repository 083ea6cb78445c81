/*
 * Parses and checks a signed, INI-like translation catalog for one client version: the English
 * dictionary archive plus per-language replacements. FetchAsync fetches the payload from
 * LocationFor through SignedChannel and hands it to Parse, which throws InvalidDataException on
 * any deviation. Parse does not consult the manifest, so RequireAgreement must be called
 * separately to tie version and host to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brararia.Launcher.Core;

/// <summary>One language archive: its SHA-256 and its length in bytes.</summary>
public sealed record LanguageArchive(string Sha256, long Length);

/// <summary>
/// The signed translation catalog for one client version.
/// </summary>
public sealed class LanguagePackCatalog
{
    /// <summary>
    /// Parse requires [Channel] ClientId to equal this exactly, so a different kind of signed
    /// payload is not read as a catalog.
    /// </summary>
    public const string ClientId = "brararia-thai-lang";
    public const string ArchivePath = "ge/dictionary.ipf";
    /// <summary>
    /// 67,108,864 bytes; ParseArchive rejects any declared length above it.
    /// </summary>
    public const long MaximumArchiveBytes = 64 * 1024 * 1024;

    private LanguagePackCatalog(
        uint version,
        Uri filesBase,
        LanguageArchive english,
        IReadOnlyDictionary<string, LanguageArchive> packs)
    {
        Version = version;
        FilesBase = filesBase;
        English = english;
        Packs = packs;
    }

    public uint Version { get; }
    public Uri FilesBase { get; }
    public LanguageArchive English { get; }
    /// <summary>Language code to its pack.</summary>
    public IReadOnlyDictionary<string, LanguageArchive> Packs { get; }

    /// <summary>
    /// The catalog of the exact client version being patched.
    /// </summary>
    public static Uri LocationFor(LegacyManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new Uri(
            manifest.PatchBaseUri,
            $"../lang/lang-0x{manifest.LatestVersion:x8}.json");
    }

    /// <summary>A second catalog location for the same client version.</summary>
    public static Uri Location2For(LegacyManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new Uri(
            manifest.PatchBaseUri,
            $"../lang/lang2-0x{manifest.LatestVersion:x8}.json");
    }

    public static async Task<LanguagePackCatalog> FetchAsync(
        SignedChannel channel,
        LegacyManifest manifest,
        string publicKeyPem,
        CancellationToken token = default)
    {
        var payload = await channel
            .FetchSignedPayloadAsync(LocationFor(manifest), publicKeyPem, token)
            .ConfigureAwait(false);
        return Parse(payload);
    }

    /// <summary>Rejects a structurally valid but unrelated catalog before a
    /// launch can silently apply another client's translation pack.</summary>
    public static void RequireAgreement(LanguagePackCatalog catalog, LegacyManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(manifest);
        // A catalog for version 25 paired with a manifest at version 26 is rejected here.
        if (catalog.Version != manifest.LatestVersion)
            throw new InvalidDataException("The language catalog describes another client version.");
        // Only the host is compared, case-insensitively; Parse has already forced HTTPS, and the
        // paths may differ.
        if (!string.Equals(
                catalog.FilesBase.Host,
                manifest.PatchBaseUri.Host,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The language archives must come from the update host.");
    }

    public static LanguagePackCatalog Parse(string payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The section starts empty, so a key=value line before any header matches no key and
        // throws.
        var section = string.Empty;
        var sections = new List<string>();
        string? clientId = null;
        string? version = null;
        string? archive = null;
        string? english = null;
        string? filesBase = null;
        var packs = new Dictionary<string, LanguageArchive>(StringComparer.Ordinal);
        var selectable = new HashSet<string>(StringComparer.Ordinal);
        // TrimEnd also drops a lone CR, but leading spaces stay part of the key.
        foreach (var rawLine in payload.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = rawLine.TrimEnd();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                // Allows only the three known headers, each at most once; their order is checked
                // after the loop.
                if (section is not ("Channel" or "Language" or "Packs") || sections.Contains(section))
                    throw new InvalidDataException("The language catalog has an unexpected or repeated section.");
                sections.Add(section);
                continue;
            }
            var separator = line.IndexOf('=');
            // Splitting at the first '=' lets a value contain '='; a line without '=' or with an
            // empty key is rejected.
            if (separator <= 0)
                throw new InvalidDataException("The language catalog has an invalid line.");
            var key = line[..separator];
            var value = line[(separator + 1)..];
            if (section == "Packs")
            {
                // English is excluded because its archive is the [Language] English entry; each
                // code may appear once, whether known or not.
                if (!IsLanguageCode(key) || key == GameLanguages.English ||
                    packs.ContainsKey(key) || selectable.Contains(key))
                    throw new InvalidDataException("The language catalog names an invalid or repeated language.");
                var archived = ParseArchive(value);
                if (GameLanguages.IsKnown(key))
                    packs[key] = archived;
                else
                    // A catalog may name languages this launcher predates.
                    // They install no pack, but their entries are still checked.
                    selectable.Add(key);
            }
            else
            {
                // slot is redirected by ref to the variable the key names, so one null check and
                // one assignment serve every scalar key.
                ref var slot = ref clientId;
                if (section == "Channel" && key == "ClientId")
                    slot = ref clientId;
                else if (section == "Language" && key == "Version")
                    slot = ref version;
                else if (section == "Language" && key == "Archive")
                    slot = ref archive;
                else if (section == "Language" && key == "English")
                    slot = ref english;
                else if (section == "Language" && key == "Base")
                    slot = ref filesBase;
                else
                    throw new InvalidDataException("The language catalog has an unknown key.");
                if (slot is not null)
                    throw new InvalidDataException("The language catalog repeats a key.");
                slot = value;
            }
        }
        // An empty payload, a missing section or a reordered one all fail here.
        if (!sections.SequenceEqual(["Channel", "Language", "Packs"]))
            throw new InvalidDataException("The language catalog sections are missing or out of order.");
        if (!string.Equals(clientId, ClientId, StringComparison.Ordinal))
            throw new InvalidDataException("The signed payload is not a language catalog.");
        if (!string.Equals(archive, ArchivePath, StringComparison.Ordinal))
            throw new InvalidDataException("The language catalog may only replace ge/dictionary.ipf.");
        var catalogVersion = LegacyManifest.ParseVersion(version, "[Language] Version");
        if (!Uri.TryCreate(filesBase, UriKind.Absolute, out var location) ||
            location.Scheme != Uri.UriSchemeHttps || location.UserInfo.Length != 0 ||
            location.Query.Length != 0 || location.Fragment.Length != 0 ||
            !location.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("The language archive storage must be an HTTPS directory URL.");
        var englishArchive = ParseArchive(english ?? throw new InvalidDataException("The language catalog has no English archive."));
        // Both digests passed ParseArchive, so a plain string comparison is exact.
        if (packs.Values.Any(pack => pack.Sha256 == englishArchive.Sha256))
            throw new InvalidDataException("A language archive is identical to the English one.");
        return new(catalogVersion, location, englishArchive, packs);
    }

    /// <summary>
    /// Total length must be 2 to 16, split into hyphen-separated parts of ASCII letters or digits:
    /// zh-CN passes, zh--CN fails on an empty part.
    /// </summary>
    private static bool IsLanguageCode(string key) =>
        key.Length is >= 2 and <= 16 &&
        key.Split('-').All(part => part.Length > 0 && part.All(char.IsAsciiLetterOrDigit));

    private static LanguageArchive ParseArchive(string value)
    {
        // The first space must sit at index 64, which fixes the digest at the 64 hex characters of
        // a SHA-256.
        var separator = value.IndexOf(' ');
        if (separator != 64)
            throw new InvalidDataException("The language catalog has an invalid archive entry.");
        var digest = value[..separator];
        var rawLength = value[(separator + 1)..];
        if (!digest.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9'))
            throw new InvalidDataException("The language catalog has an invalid SHA-256.");
        // NumberStyles.None accepts digits only, so "1048576" gives 1,048,576, while "+5", "0" or
        // "67108865" are rejected.
        if (rawLength.Length is 0 or > 11 ||
            !long.TryParse(rawLength, NumberStyles.None, CultureInfo.InvariantCulture, out var length) ||
            length is <= 0 or > MaximumArchiveBytes)
            throw new InvalidDataException("The language catalog has an invalid archive length.");
        return new(digest, length);
    }
}
