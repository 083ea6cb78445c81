using System.Globalization;

namespace Brararia.Launcher.Core;

/// <summary>
/// Immutable file list parsed from a signed payload; every entry has passed path, hash and size
/// checks before construction.
/// </summary>
public sealed class ClientFileBaseline
{
    public const string ClientId = "brararia-thai-files";
    public const int MaximumFiles = 2000;
    /// <summary>
    /// Per-file cap of 8 GiB; the 11-digit length limit in ParseEntry keeps parsing well inside
    /// long range.
    /// </summary>
    public const long MaximumFileBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Sum of all entry lengths may not exceed 64 GiB; Parse enforces this with checked addition.
    /// </summary>
    public const long MaximumTotalBytes = 64L * 1024 * 1024 * 1024;

    private ClientFileBaseline(uint version, Uri filesBase, IReadOnlyList<ClientFileEntry> files)
    {
        Version = version;
        FilesBase = filesBase;
        Files = files;
        TotalBytes = files.Sum(file => file.Length);
    }

    public uint Version { get; }
    public Uri FilesBase { get; }
    public IReadOnlyList<ClientFileEntry> Files { get; }
    public long TotalBytes { get; }

    /// <summary>
    /// Files are addressed by content hash, so the URI is the lowercase SHA-256 resolved against
    /// the directory base, which must end in '/'.
    /// </summary>
    public Uri DownloadUri(ClientFileEntry file) => new(FilesBase, file.Sha256);

    public static Uri LocationFor(LegacyManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The list lives in a sibling "files" folder of the patch base; version 0x1A becomes
        // "client-files-0x0000001a.json".
        return new Uri(manifest.PatchBaseUri, $"../files/client-files-0x{manifest.LatestVersion:x8}.json");
    }

    public static Task<ClientFileBaseline> FetchAsync(
        SignedChannel channel,
        LegacyManifest manifest,
        string publicKeyPem,
        CancellationToken token = default) =>
        FetchAsync(channel, manifest, publicKeyPem, ClientId, token);

    public static async Task<ClientFileBaseline> FetchAsync(
        SignedChannel channel,
        LegacyManifest manifest,
        string publicKeyPem,
        string expectedClientId,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // Signature checking happens in the channel before Parse sees the text; agreement with the
        // manifest is checked after.
        var baseline = Parse(await channel.FetchSignedPayloadAsync(LocationFor(manifest), publicKeyPem, token), expectedClientId);
        RequireAgreement(baseline, manifest);
        return baseline;
    }

    public static void RequireAgreement(ClientFileBaseline baseline, LegacyManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(manifest);
        if (baseline.Version != manifest.LatestVersion)
        {
            throw new InvalidDataException("The signed file list belongs to a different game version.");
        }

        var manifestBase = manifest.PatchBaseUri;
        // Scheme, IDN host and port must match the manifest's patch base so a signed list cannot
        // send downloads to another server; the path may differ.
        if (!manifestBase.Scheme.Equals(baseline.FilesBase.Scheme, StringComparison.OrdinalIgnoreCase)
            || !manifestBase.IdnHost.Equals(baseline.FilesBase.IdnHost, StringComparison.OrdinalIgnoreCase)
            || manifestBase.Port != baseline.FilesBase.Port)
        {
            throw new InvalidDataException("The signed file list points outside the update channel.");
        }

        foreach (var file in baseline.Files)
        {
            // Only paths the manifest pins are compared; unpinned files pass without a check here.
            if (manifest.Integrity.TryGetValue(file.Path, out var expected)
                && !expected.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The signed file list disagrees with the channel's executable pin: " + file.Path);
            }
        }
    }

    public static ClientFileBaseline Parse(string payload) =>
        Parse(payload, ClientId);

    public static ClientFileBaseline Parse(string payload, string expectedClientId)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedClientId);
        // CRLF is folded to LF so a trailing '\r' never becomes part of a key, hash or path.
        var lines = payload.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var section = "";
        var sections = new List<string>();
        string? clientId = null;
        string? version = null;
        string? filesBase = null;
        string? count = null;
        var files = new List<ClientFileEntry>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // A new section header switches where later lines are routed; repeats are rejected
                // so values cannot be overridden later.
                section = line[1..^1];
                if (section is not ("Channel" or "Files" or "List") || sections.Contains(section, StringComparer.Ordinal))
                {
                    throw new InvalidDataException("The signed file list has an unexpected or repeated section.");
                }

                sections.Add(section);
                continue;
            }

            if (section is "Channel" or "Files")
            {
                var separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    throw new InvalidDataException("The signed file list has an invalid line.");
                }

                var key = line[..separator];
                var value = line[(separator + 1)..];
                // Starts as a ref to clientId only so the ref local is initialized; every branch
                // reassigns it or throws.
                ref var slot = ref clientId;
                if (section == "Channel" && key == "ClientId") { slot = ref clientId; }
                else if (section == "Files" && key == "Version") { slot = ref version; }
                else if (section == "Files" && key == "Base") { slot = ref filesBase; }
                else if (section == "Files" && key == "Count") { slot = ref count; }
                else { throw new InvalidDataException("The signed file list has an unknown key."); }
                // Each key may appear once; a second value throws instead of silently replacing
                // the first.
                if (slot is not null)
                {
                    throw new InvalidDataException("The signed file list repeats a key.");
                }

                slot = value;
            }
            else if (section == "List")
            {
                // Entries are checked while parsing and the count cap is tested on every add, so
                // an oversized list fails early.
                files.Add(ParseEntry(line, paths));
                if (files.Count > MaximumFiles)
                {
                    throw new InvalidDataException("The signed file list is too long.");
                }
            }
            else
            {
                throw new InvalidDataException("The signed file list has data outside a section.");
            }
        }

        // Exactly Channel, Files, List in that order; an empty payload fails here because no
        // section was seen.
        if (!sections.SequenceEqual(["Channel", "Files", "List"]))
        {
            throw new InvalidDataException("The signed file list sections are missing or out of order.");
        }

        if (!string.Equals(clientId, expectedClientId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The signed payload is not a client file list.");
        }

        var parsedVersion = LegacyManifest.ParseVersion(version, "[Files] Version");
        // NumberStyles.None rejects signs, spaces and separators; the count must be at least 1 and
        // equal the entries read.
        if (!int.TryParse(count, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedCount)
            || parsedCount < 1 || parsedCount != files.Count)
        {
            throw new InvalidDataException("The signed file list count does not match its entries.");
        }

        // The base must be a bare HTTPS directory: no credentials, query or fragment, and a
        // trailing '/' so relative hashes resolve inside it.
        if (!Uri.TryCreate(filesBase, UriKind.Absolute, out var parsedBase)
            || parsedBase.Scheme != Uri.UriSchemeHttps
            || parsedBase.UserInfo.Length != 0
            || parsedBase.Query.Length != 0
            || parsedBase.Fragment.Length != 0
            || !parsedBase.AbsolutePath.EndsWith('/'))
        {
            throw new InvalidDataException("The signed file list storage must be an HTTPS directory URL.");
        }

        long total = 0;
        foreach (var file in files)
        {
            // checked guards against long overflow, though the per-file cap and file limit keep
            // the sum far below it.
            total = checked(total + file.Length);
            if (total > MaximumTotalBytes)
            {
                throw new InvalidDataException("The signed file list is too large.");
            }
        }

        return new ClientFileBaseline(parsedVersion, parsedBase, files);
    }

    private static ClientFileEntry ParseEntry(string line, HashSet<string> paths)
    {
        var first = line.IndexOf(' ');
        var second = first < 0 ? -1 : line.IndexOf(' ', first + 1);
        // Format is "<64 hex> <length> <path>"; the path is everything after the second space, so
        // it may itself contain spaces.
        if (first != 64 || second < 0)
        {
            throw new InvalidDataException("The signed file list has an invalid entry.");
        }

        var sha256 = line[..first];
        var rawLength = line[(first + 1)..second];
        var path = line[(second + 1)..];
        // Only lowercase hex is accepted, so hashes have one canonical form for download URIs.
        if (!sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            throw new InvalidDataException("The signed file list has an invalid SHA-256.");
        }

        if (rawLength.Length is 0 or > 11
            || !long.TryParse(rawLength, NumberStyles.None, CultureInfo.InvariantCulture, out var length)
            || length is <= 0 or > MaximumFileBytes)
        {
            throw new InvalidDataException("The signed file list has an invalid file length.");
        }

        if (!IsAllowedPath(path))
        {
            throw new InvalidDataException("The signed file list names a file it may not repair: " + path);
        }

        // The set is case-insensitive, so entries differing only in letter case count as
        // duplicates.
        if (!paths.Add(path))
        {
            throw new InvalidDataException("The signed file list repeats a file: " + path);
        }

        return new ClientFileEntry(path, length, sha256);
    }

    private static readonly string[] ProtectedFiles =
    [
        "release/client.xml",
        "release/user.xml",
        "release/serverlist_local.xml",
        "release/serverlist_recent.xml"
    ];

    private static readonly string[] ProtectedFolders =
    [
        "release/user/",
        "release/patch/",
        "release/client_log/",
        "release/replay/",
        "release/screenshot/"
    ];

    /// <summary>
    /// Accepts only forward-slash relative paths under "ge/" or "release/" that are valid Windows
    /// file names and avoid user-owned files and folders.
    /// </summary>
    public static bool IsAllowedPath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 240
            || path.Contains('\\') || path.Contains(':'))
        {
            return false;
        }

        if (!path.StartsWith("ge/", StringComparison.Ordinal)
            && !path.StartsWith("release/", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var segment in path.Split('/'))
        {
            // Empty, "." and ".." segments stop traversal; trailing dots or spaces and reserved
            // characters are rejected because Windows would strip or refuse them.
            if (segment.Length == 0 || segment is "." or ".."
                || segment.EndsWith('.') || segment.EndsWith(' ') || segment.StartsWith(' ')
                || segment.StartsWith(".brararia", StringComparison.OrdinalIgnoreCase)
                || segment.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0
                || segment.Any(c => c < ' '))
            {
                return false;
            }
        }

        // Protected entries hold user settings and logs and must never be overwritten by a repair;
        // compared case-insensitively.
        if (ProtectedFiles.Any(file => file.Equals(path, StringComparison.OrdinalIgnoreCase))
            || ProtectedFolders.Any(folder => path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return true;
    }
}
