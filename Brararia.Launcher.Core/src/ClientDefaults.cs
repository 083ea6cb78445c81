/*
 * Reads a signed, line-based client-defaults record, checks every section, key, file entry and
 * folder against fixed rules, and downloads listed files one at a time with length and digest
 * checks. FetchAsync derives the record's location from the legacy manifest and hands the
 * channel's payload to Parse. It then requires the files base to share the manifest's scheme, host
 * and port. Parse builds the immutable instance only after all checks pass, using ParseEntry,
 * IsAllowedPath, IsAllowedDirectory and IsPlainRelative to decide which entries and folders are
 * acceptable. Callers can then check overlap with a signed file list, validate the settings bytes
 * with RequirePortableSettings, and fetch each entry with FetchSmallAsync.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Brararia.Launcher.Core;

/// <summary>
/// The signed, complete set of files needed to build a normal client of this update channel. A fetch
/// either verifies against the distributor's key or fails.
/// </summary>
public sealed class ClientDefaults
{
    /// <summary>
    /// Parse rejects the payload unless Channel.ClientId equals this value exactly, compared
    /// ordinally.
    /// </summary>
    public const string ClientId = "brararia-thai-defaults";
    public const string FileName = "client-defaults.json";
    public const string SettingsPath = "launcher.settings.json";
    /// <summary>
    /// The same cap of 64 applies separately to the List entries and to the Dirs folders.
    /// </summary>
    public const int MaximumFiles = 64;
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. ParseEntry rejects any larger length, which also keeps the int
    /// cast in FetchSmallAsync in range.
    /// </summary>
    public const long MaximumFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// These are the only paths allowed without a slash, and the comparison is ordinal, so case
    /// must match exactly.
    /// </summary>
    private static readonly string[] RootFiles =
        ["LauncherConfig.ini", "libcurl.dll", "launcher.settings.json", "Brararia-Terms.txt", "Brararia-Readme.txt"];

    /// <summary>
    /// Instances come only from Parse, after every check on the payload has passed.
    /// </summary>
    private ClientDefaults(int revision, Uri filesBase, string terms, long workingSpace,
        IReadOnlyList<ClientDefaultEntry> files, IReadOnlyList<string> directories)
    {
        Revision = revision;
        FilesBase = filesBase;
        TermsPath = terms;
        WorkingSpaceBytes = workingSpace;
        Files = files;
        Directories = directories;
        // There are at most 64 entries of at most 64 MiB each, so the sum stays below 4 GiB and
        // fits comfortably in a long.
        TotalBytes = files.Sum(file => file.Length);
    }

    public int Revision { get; }
    public Uri FilesBase { get; }
    public string TermsPath { get; }
    public long WorkingSpaceBytes { get; }
    public IReadOnlyList<ClientDefaultEntry> Files { get; }
    public IReadOnlyList<string> Directories { get; }
    public long TotalBytes { get; }

    /// <summary>
    /// Single throws on zero or several matches. Parse guarantees the path is listed, and its
    /// case-insensitive duplicate check leaves at most one entry with that exact path.
    /// </summary>
    public ClientDefaultEntry Terms => Files.Single(file => file.Path == TermsPath);
    public ClientDefaultEntry Settings => Files.Single(file => file.Path == SettingsPath);

    /// <summary>The content-addressed address of a file, joined without normalizing it away.</summary>
    public Uri DownloadUri(ClientDefaultEntry file) => new(FilesBase, file.Sha256);

    /// <summary>
    /// The client-defaults record lives beside the patch location, in the files folder of the updates origin.
    /// </summary>
    public static Uri LocationFor(LegacyManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new Uri(manifest.PatchBaseUri, "../files/" + FileName);
    }

    public static async Task<ClientDefaults> FetchAsync(SignedChannel channel, LegacyManifest manifest,
        string publicKeyPem, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // A null manifest throws inside LocationFor. Parse runs on the returned text before any
        // origin check.
        var defaults = Parse(await channel.FetchSignedPayloadAsync(LocationFor(manifest), publicKeyPem, token));
        // The origin check can only run after parsing, because FilesBase comes from the payload.
        defaults.RequireSameOrigin(manifest);
        return defaults;
    }

    /// <summary>The files are served from the update channel's own origin, nowhere else.</summary>
    public void RequireSameOrigin(LegacyManifest manifest)
    {
        var channel = manifest.PatchBaseUri;
        if (!(channel.Scheme.Equals(FilesBase.Scheme, StringComparison.OrdinalIgnoreCase)
            && channel.IdnHost.Equals(FilesBase.IdnHost, StringComparison.OrdinalIgnoreCase)
            && channel.Port == FilesBase.Port))
        {
            throw new InvalidDataException("The signed client defaults point outside the update channel.");
        }
    }

    /// <summary>A default may only fill a hole; a signed file of the list to apply always wins.</summary>
    public void RequireNoOverlap(ClientFileBaseline list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // Paths are compared ignoring case, like Parse's own duplicate rule, so "Release/a.dat" in
        // the list collides with "release/a.dat" here.
        var applied = new HashSet<string>(list.Files.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            if (applied.Contains(file.Path))
            {
                throw new InvalidDataException("A client default overlaps the signed file list: " + file.Path);
            }
        }
    }

    /// <summary>The launcher settings to publish must be text this workspace could have written itself.</summary>
    public static void RequirePortableSettings(byte[] content, Uri rootManifestUri)
    {
        ArgumentNullException.ThrowIfNull(content);
        string text;
        try
        {
            // With throwOnInvalidBytes, malformed UTF-8 throws DecoderFallbackException instead of
            // being replaced by U+FFFD characters.
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content);
        }
        catch (DecoderFallbackException fault)
        {
            throw new InvalidDataException("The default launcher settings are not UTF-8.", fault);
        }

        LauncherSettings settings;
        try
        {
            // A JSON literal null deserializes to null and is reported as empty. That exception is
            // not a JsonException, so it passes the catch below unchanged.
            settings = JsonSerializer.Deserialize<LauncherSettings>(text, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true
            }) ?? throw new InvalidDataException("The default launcher settings are empty.");
        }
        catch (JsonException fault)
        {
            throw new InvalidDataException("The default launcher settings are not valid JSON.", fault);
        }

        // The settings must point at the game folder itself ("."), at this channel's root manifest
        // after legacy domain mapping, at release/ge.exe and at the "brararia-thai" client, with
        // launcher authentication on. Any other value makes the published client unlike one this
        // workspace would write.
        if (settings.GameDirectory != "." || !string.Equals(
                LauncherDomains.MapLegacy(settings.PatchManifestUrl), rootManifestUri.AbsoluteUri, StringComparison.Ordinal)
            || !string.Equals(settings.Executable, "release/ge.exe", StringComparison.Ordinal)
            || !string.Equals(settings.UpdateClientId, "brararia-thai", StringComparison.Ordinal)
            || !settings.RequireLauncherAuthentication)
        {
            throw new InvalidDataException("The default launcher settings are not a portable client of this update channel.");
        }
    }

    public static ClientDefaults Parse(string payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // CRLF becomes LF before splitting. A lone trailing CR is still removed later by TrimEnd.
        var lines = payload.Replace("\r\n", "\n").Split('\n');
        // The section stays empty until the first header, so any data before it reaches the
        // default branch and throws.
        var section = "";
        var sectionsSeen = new List<string>();
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        var files = new List<ClientDefaultEntry>();
        var directories = new List<string>();
        // This set is shared with ParseEntry so that duplicate file paths are caught ignoring
        // case.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in lines)
        {
            // Only trailing whitespace is trimmed, so a header or key line with leading spaces is
            // treated differently from one without.
            var line = source.TrimEnd();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1];
                // Each of the four known sections may appear once. Their order is checked after
                // the loop.
                if ((section is not ("Channel" or "Defaults" or "List" or "Dirs")) || sectionsSeen.Contains(section))
                {
                    throw new InvalidDataException("The signed client defaults have an unexpected or repeated section.");
                }

                sectionsSeen.Add(section);
                continue;
            }

            switch (section)
            {
                case "Channel" or "Defaults":
                    // A split of -1 means no '=' and 0 means an empty key, and both are rejected.
                    // The value may be empty or contain further '=' signs, since only the first
                    // one splits.
                    var split = line.IndexOf('=');
                    if (split <= 0)
                    {
                        throw new InvalidDataException("The signed client defaults have an invalid line.");
                    }

                    // Qualifying the key with its section means ClientId is valid only under
                    // [Channel] and the other keys only under [Defaults].
                    var key = section + "." + line[..split];
                    if (key is not ("Channel.ClientId" or "Defaults.Revision" or "Defaults.Base" or "Defaults.Count"
                            or "Defaults.Terms" or "Defaults.WorkingSpaceBytes"))
                    {
                        throw new InvalidDataException("The signed client defaults have an unknown key.");
                    }

                    if (!keys.TryAdd(key, line[(split + 1)..]))
                    {
                        throw new InvalidDataException("The signed client defaults repeat a key.");
                    }

                    continue;
                case "List":
                    // The cap is checked after adding, so the 65th entry throws.
                    files.Add(ParseEntry(line, paths));
                    if (files.Count > MaximumFiles)
                    {
                        throw new InvalidDataException("The signed client defaults list too many files.");
                    }

                    continue;
                case "Dirs":
                    // Folder duplicates are checked ignoring case, but folders are not compared
                    // with file paths.
                    if (!IsAllowedDirectory(line) || directories.Contains(line, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("The signed client defaults name a folder they may not create: " + line);
                    }

                    directories.Add(line);
                    if (directories.Count > MaximumFiles)
                    {
                        throw new InvalidDataException("The signed client defaults list too many folders.");
                    }

                    continue;
                default:
                    throw new InvalidDataException("The signed client defaults have data outside a section.");
            }
        }

        // All four sections must appear in exactly this order. A header with no lines under it
        // still counts as present.
        if (!sectionsSeen.SequenceEqual(["Channel", "Defaults", "List", "Dirs"]))
        {
            throw new InvalidDataException("The signed client defaults sections are missing or out of order.");
        }

        if (!keys.TryGetValue("Channel.ClientId", out var clientId) || clientId != ClientId)
        {
            throw new InvalidDataException("The signed payload is not a client defaults list.");
        }

        // NumberStyles.None allows digits only, so "+3", " 3" and values above int.MaxValue all
        // fail. Zero is rejected separately.
        if (!keys.TryGetValue("Defaults.Revision", out var revisionText)
            || !int.TryParse(revisionText, NumberStyles.None, CultureInfo.InvariantCulture, out var revision) || revision < 1)
        {
            throw new InvalidDataException("The signed client defaults have an invalid revision.");
        }

        // Count must be at least 1 and equal the number of List entries, so Count=5 with four
        // entry lines fails.
        if (!keys.TryGetValue("Defaults.Count", out var countText)
            || !int.TryParse(countText, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
            || count < 1 || count != files.Count)
        {
            throw new InvalidDataException("The signed client defaults count does not match their entries.");
        }

        if (!keys.TryGetValue("Defaults.Base", out var baseText) || !Uri.TryCreate(baseText, UriKind.Absolute, out var filesBase)
            || filesBase.Scheme != Uri.UriSchemeHttps || filesBase.UserInfo.Length != 0 || filesBase.Query.Length != 0
            || filesBase.Fragment.Length != 0 || !filesBase.AbsolutePath.EndsWith('/'))
        {
            throw new InvalidDataException("The signed client defaults storage must be an HTTPS directory URL.");
        }

        // Terms must equal one listed path exactly, compared ordinally, which is what the Terms
        // property relies on.
        if (!keys.TryGetValue("Defaults.Terms", out var terms) || !files.Any(file => file.Path == terms))
        {
            throw new InvalidDataException("The signed client defaults do not name their terms of service file.");
        }

        // SettingsPath is also one of RootFiles, so the launcher settings must be listed as a root
        // file.
        if (!files.Any(file => file.Path == SettingsPath))
        {
            throw new InvalidDataException("The signed client defaults have no launcher settings.");
        }

        // Accepts 0 up to 64 GiB (68,719,476,736 bytes), inclusive.
        if (!keys.TryGetValue("Defaults.WorkingSpaceBytes", out var spaceText)
            || !long.TryParse(spaceText, NumberStyles.None, CultureInfo.InvariantCulture, out var workingSpace)
            || workingSpace < 0 || workingSpace > 64L * 1024 * 1024 * 1024)
        {
            throw new InvalidDataException("The signed client defaults have an invalid working space.");
        }

        return new ClientDefaults(revision, filesBase, terms, workingSpace, files, directories);
    }

    private static ClientDefaultEntry ParseEntry(string line, HashSet<string> paths)
    {
        // An entry is the digest, a space, the decimal length, a space, then the path. Everything
        // after the second space is the path, so inner spaces inside segments survive.
        var first = line.IndexOf(' ');
        var second = first < 0 ? -1 : line.IndexOf(' ', first + 1);
        // The first space must sit at index 64, which is exactly the 64 hex characters of a
        // 32-byte SHA-256.
        if (first != 64 || second < 0)
        {
            throw new InvalidDataException("The signed client defaults have an invalid entry.");
        }

        var sha = line[..first];
        var lengthText = line[(first + 1)..second];
        var path = line[(second + 1)..];
        // Only lowercase hex is accepted, which lets FetchSmallAsync compare digests ordinally.
        if (!sha.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            throw new InvalidDataException("The signed client defaults have an invalid SHA-256.");
        }

        // The text must be 1 to 11 digits with no sign. Zero-length files and anything over
        // MaximumFileBytes are refused.
        if (lengthText.Length is > 11 or 0 || !long.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var length)
            || length <= 0 || length > MaximumFileBytes)
        {
            throw new InvalidDataException("The signed client defaults have an invalid file length.");
        }

        if (!IsAllowedPath(path))
        {
            throw new InvalidDataException("The signed client defaults name a file they may not create: " + path);
        }

        // Add returns false when a path differing only in case was already listed.
        if (!paths.Add(path))
        {
            throw new InvalidDataException("The signed client defaults repeat a file: " + path);
        }

        return new ClientDefaultEntry(path, length, sha);
    }

    /// <summary>
    /// Root files of the game flat to the game folder; everything under release/ is the EXE's payload,
    /// except the EXE itself.
    /// </summary>
    public static bool IsAllowedPath(string path)
    {
        if (!IsPlainRelative(path))
        {
            return false;
        }

        // A path with a slash must start with lowercase "release/" and must not be release/ge.exe
        // in any case; otherwise it must be one of RootFiles. So "release/data/a.ipf" passes,
        // while "Release/a.ipf" and "release/GE.EXE" fail.
        return path.Contains('/')
            ? path.StartsWith("release/", StringComparison.Ordinal) && !path.Equals("release/ge.exe", StringComparison.OrdinalIgnoreCase)
            : RootFiles.Contains(path, StringComparer.Ordinal);
    }

    /// <summary>
    /// A folder must lie under release/, so "release" alone, without a slash, fails.
    /// </summary>
    private static bool IsAllowedDirectory(string path) => IsPlainRelative(path) && path.StartsWith("release/", StringComparison.Ordinal);

    private static bool IsPlainRelative(string path)
    {
        // Paths are limited to 240 characters. Rejecting backslash and colon keeps out Windows
        // separators and drive or stream syntax.
        if (string.IsNullOrEmpty(path) || path.Length > 240 || path.Contains('\\') || path.Contains(':'))
        {
            return false;
        }

        foreach (var segment in path.Split('/'))
        {
            // Empty segments reject leading, trailing or doubled slashes. Names starting with
            // ".brararia" and the two launcher file names are refused at any depth, as are
            // Windows-reserved and control characters.
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ')
                || segment.StartsWith(' ') || segment.StartsWith(".brararia", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("LauncherVersion.ini", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("BrarariaLauncher.exe", StringComparison.OrdinalIgnoreCase)
                || segment.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0 || segment.Any(c => c < ' '))
            {
                return false;
            }
        }

        // A top-level "ge" or "Patch" folder is refused in any case. For a root file, the top
        // segment is the whole name.
        var top = path.Split('/')[0];
        return !top.Equals("ge", StringComparison.OrdinalIgnoreCase) && !top.Equals("Patch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A client default is a small file, fetched whole and checked against its signed length and SHA-256.
    /// </summary>
    public async Task<byte[]> FetchSmallAsync(HttpClient http, ClientDefaultEntry file, CancellationToken token = default)
    {
        // FilesBase always ends with '/', so the digest resolves as a file directly inside that
        // folder.
        var url = DownloadUri(file);
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
        {
            var status = (int)response.StatusCode;
            // A 3xx reaches this check only when the handler does not follow redirects itself.
            if (status is >= 300 and < 400)
            {
                throw new InvalidDataException("The client file location tried to redirect: " + url.AbsoluteUri);
            }

            // Only a 200 whose Content-Length equals the signed length passes. A missing header
            // compares as null and fails.
            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength != file.Length)
            {
                throw new InvalidDataException("The client file has the wrong content length: " + url.AbsoluteUri);
            }

            // Partial-content ranges and chunked transfer are both refused, since the whole file
            // must arrive with a declared length.
            if (response.Content.Headers.ContentRange is not null || response.Headers.TransferEncodingChunked == true)
            {
                throw new InvalidDataException("The client file names an invalid byte range: " + url.AbsoluteUri);
            }

            byte[] content;
            using (var stream = await response.Content.ReadAsStreamAsync(token))
            using (var memory = new MemoryStream(checked((int)file.Length)))
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                while (true)
                {
                    var count = await stream.ReadAsync(buffer, token);
                    if (count <= 0)
                    {
                        break;
                    }

                    total += count;
                    // The read stops as soon as the body exceeds the signed length, rather than
                    // reading the remainder.
                    if (total > file.Length)
                    {
                        throw new InvalidDataException("The client file is larger than its signed length: " + url.AbsoluteUri);
                    }

                    await memory.WriteAsync(buffer.AsMemory(0, count), token);
                }

                // A body that ends early, for example 900 bytes against a signed 1,000, is
                // rejected here.
                if (total != file.Length)
                {
                    throw new InvalidDataException("The client file is smaller than its signed length: " + url.AbsoluteUri);
                }

                content = memory.ToArray();
            }

            // The comparison is ordinal, so it succeeds only when Sha256.Bytes yields the same
            // lowercase hex form that ParseEntry required.
            var sha = Sha256.Bytes(content);
            if (!string.Equals(sha, file.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The client file has the wrong SHA-256: " + url.AbsoluteUri);
            }

            return content;
        }
    }
}

/// <summary>One file of a signed client file list: its place inside the game folder, its signed size and its digest.</summary>
public sealed record ClientFileEntry(string Path, long Length, string Sha256);
