/*
 * Rewrites a game client's release/client.xml so its ServerListURL attribute names this
 * installation's release/serverlist_local.xml as a file URL, can undo that, and can move certain
 * link attributes from legacy origins to the current origin. Every edit goes through ParseClient,
 * which decodes the file as Latin1 and locates the attribute value by both an XML parse and a
 * regex, so that only the value's characters change and every other byte is kept. EnsureLocalAsync
 * runs only while the guard from GameIntegrityService is held and the installed launcher version
 * matches the signed manifest. It keeps the pre-relocation file at a fixed backup path, which
 * RestoreOriginal later writes back. client.xml is only replaced through ReplaceAtomically, which
 * refuses to act if the file no longer matches the bytes read earlier. The public methods rewrap
 * I/O, parsing and URI errors as ClientRelocationException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Brararia.Launcher.Core;

public static class ClientRelocationService
{
    /// <summary>
    /// Upper bound in bytes for client.xml, its backup and the server list; it also serves as the
    /// XML reader's character cap, which agrees because Latin1 maps one byte to one character.
    /// </summary>
    private const int MaximumXmlBytes = 1024 * 1024;
    private const string ClientRelative = "release/client.xml";
    private const string ListRelative = "release/serverlist_local.xml";
    /// <summary>
    /// Holds client.xml as it was before relocation; RestoreOriginal does nothing unless this file
    /// exists.
    /// </summary>
    private const string BackupRelative = "release/client.xml.brararia-relocation.bak";
    /// <summary>
    /// When an existing backup differs from the client.xml being relocated and that client.xml
    /// doesn't match the manifest digest, the old backup is copied here before it is overwritten.
    /// </summary>
    internal const string StaleBackupRelative = "release/client.xml.brararia-relocation.bak.old";
    private const string CurrentOrigin = "https://portal.example/";
    /// <summary>
    /// Captures the raw ServerListURL value between matching quotes; the value may not contain
    /// either quote character or angle brackets, and the one-second timeout raises
    /// RegexMatchTimeoutException, which the public methods wrap.
    /// </summary>
    private static readonly Regex UrlAttribute = new(
        """(?<prefix>\bServerListURL\s*=\s*)(?<quote>["'])(?<value>[^"'<>]*)(?<close>\k<quote>)""",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));
    /// <summary>
    /// Attributes whose legacy origin RewriteLinks may replace; ServerListURL is not among them.
    /// </summary>
    private static readonly string[] LinkAttributes =
    [
        "NewAccountURL", "PaymentURL", "PasswordChangeURL", "CashPageURL",
        "AccountInfoURL", "HomePageURL", "QuestBannerURL"
    ];
    private static readonly string[] LegacyOrigins =
    [
        "https://legacy.example/", "http://legacy.example/", "https://www.legacy.example/", "http://www.legacy.example/"
    ];

    /// <summary>
    /// Returns false when ServerListURL already names this installation's server list, and true
    /// after rewriting client.xml. The existing URL must already be a local file URL ending in
    /// release/serverlist_local.xml, possibly under another folder; anything else throws.
    /// </summary>
    public static async Task<bool> EnsureLocalAsync(string gameRoot, string executable,
        LegacyManifest authenticatedManifest, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(authenticatedManifest);
        if (string.IsNullOrWhiteSpace(gameRoot) || !Path.IsPathFullyQualified(gameRoot))
            throw new ClientRelocationException("The game directory must be an absolute path.");
        if (!string.Equals(executable.Replace('\\', '/'), "release/ge.exe", StringComparison.OrdinalIgnoreCase))
            throw new ClientRelocationException("Only release/ge.exe is approved for this client.");

        // The guard stays open until the method returns, so every read and the replacement happen
        // while it is held.
        using var transactionGuard = await GameIntegrityService.OpenVerifiedAsync(
            gameRoot, executable, authenticatedManifest, token);
        token.ThrowIfCancellationRequested();
        try
        {
            var launcherVersion = PatchService.ReadVersionDocument(SafePaths.Resolve(gameRoot, "LauncherVersion.ini"));
            if (LegacyManifest.ParseVersion(launcherVersion.Get("Launcher", "LauncherVersion"),
                    "[Launcher] LauncherVersion in LauncherVersion.ini") != authenticatedManifest.LatestVersion)
                throw new ClientRelocationException("The client must finish its signed game updates before its server-list path can be prepared.");

            var clientPath = SafePaths.Resolve(gameRoot, ClientRelative);
            var listPath = SafePaths.Resolve(gameRoot, ListRelative);
            var backupPath = SafePaths.Resolve(gameRoot, BackupRelative);
            EnsureListExists(listPath);
            var original = ReadBounded(clientPath);
            var parsed = ParseClient(original);
            var currentUri = CheckLocalServerListUri(parsed.Value);
            // The new URL must pass the same checks as the current one and resolve back to
            // listPath, so an install path that can't round-trip through a file URL is rejected
            // before anything is written.
            var localUrl = new Uri(listPath).AbsoluteUri;
            if (!Path.GetFullPath(CheckLocalServerListUri(localUrl).LocalPath).Equals(listPath, StringComparison.OrdinalIgnoreCase))
                throw new ClientRelocationException("Cannot form a local server-list URL for this installation.");
            // Already pointing here, compared case-insensitively: nothing is written and the
            // backup is left alone.
            if (Path.GetFullPath(currentUri.LocalPath).Equals(listPath, StringComparison.OrdinalIgnoreCase))
                return false;

            var updated = ReplaceValue(parsed, localUrl);
            // Re-parsing the spliced bytes throws if the new URL broke the XML or the
            // single-attribute rule, before any file is touched.
            ParseClient(updated);
            var backupExists = File.Exists(backupPath);
            var createNewBackup = false;
            // An existing backup equal to the current bytes is kept. One that differs is replaced
            // by the current file; first it is copied to StaleBackupRelative, unless the current
            // file's SHA-256, compared as hex case-insensitively, matches the manifest's
            // relocation digest.
            if (backupExists)
            {
                var existing = ReadBounded(backupPath);
                if (!existing.AsSpan().SequenceEqual(original))
                {
                    var expectedDigest = authenticatedManifest.RelocationClientXmlSha256;
                    if (expectedDigest is null ||
                        !Convert.ToHexString(SHA256.HashData(original)).Equals(expectedDigest, StringComparison.OrdinalIgnoreCase))
                    {
                        var stalePath = SafePaths.Resolve(gameRoot, StaleBackupRelative);
                        if (Directory.Exists(stalePath))
                            throw new ClientRelocationException("The stale client.xml relocation backup path is a directory.");
                        // overwrite: true means any earlier stale copy is lost.
                        File.Copy(backupPath, stalePath, overwrite: true);
                    }
                    createNewBackup = true;
                }
            }
            else if (Directory.Exists(backupPath))
                throw new ClientRelocationException("The client.xml relocation backup path is a directory.");

            token.ThrowIfCancellationRequested();
            // Passing null keeps the existing backup and gives File.Replace a throwaway backup;
            // passing backupPath makes File.Replace move the current client.xml into the backup.
            ReplaceAtomically(gameRoot, clientPath, original, updated, backupExists && !createNewBackup ? null : backupPath);
            return true;
        }
        catch (ClientRelocationException) { throw; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or XmlException or ArgumentException or NotSupportedException or RegexMatchTimeoutException)
        {
            throw new ClientRelocationException("Cannot safely prepare release/client.xml for this installation: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Returns false when there is no backup or client.xml already equals it. It restores only when
    /// client.xml is exactly the backup with ServerListURL pointed at this installation, with or
    /// without link rewriting; any other content counts as a later edit and is refused.
    /// </summary>
    public static bool RestoreOriginal(string gameRoot)
    {
        if (string.IsNullOrWhiteSpace(gameRoot) || !Path.IsPathFullyQualified(gameRoot))
            throw new ClientRelocationException("The game directory must be an absolute path.");
        try
        {
            var clientPath = SafePaths.Resolve(gameRoot, ClientRelative);
            var backupPath = SafePaths.Resolve(gameRoot, BackupRelative);
            var listPath = SafePaths.Resolve(gameRoot, ListRelative);
            if (!File.Exists(backupPath))
                return false;
            var backup = ReadBounded(backupPath);
            var current = ReadBounded(clientPath);
            // The backup must itself hold a valid local ServerListURL, otherwise restoring throws
            // here.
            var backupParsed = ParseClient(backup);
            CheckLocalServerListUri(backupParsed.Value);
            var updatedLocalBackup = ReplaceValue(backupParsed, new Uri(listPath).AbsoluteUri);
            if (current.AsSpan().SequenceEqual(backup))
                return false;
            if (!current.AsSpan().SequenceEqual(updatedLocalBackup) &&
                !current.AsSpan().SequenceEqual(RewriteLinks(updatedLocalBackup)))
                throw new ClientRelocationException("client.xml changed after relocation; restore refused to overwrite later edits.");
            // With a null backup path the relocated file is discarded, while the backup file stays
            // in place.
            ReplaceAtomically(gameRoot, clientPath, current, backup, null);
            return true;
        }
        catch (ClientRelocationException) { throw; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or XmlException or ArgumentException or NotSupportedException or RegexMatchTimeoutException)
        {
            throw new ClientRelocationException("Cannot safely restore release/client.xml: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Returns true only when at least one link attribute was moved to CurrentOrigin.
    /// </summary>
    public static bool EnsureCurrentLinks(string gameRoot)
    {
        if (string.IsNullOrWhiteSpace(gameRoot) || !Path.IsPathFullyQualified(gameRoot))
            throw new ClientRelocationException("The game directory must be an absolute path.");
        try
        {
            var path = SafePaths.Resolve(gameRoot, ClientRelative);
            var original = ReadBounded(path);
            var updated = RewriteLinks(original);
            if (updated.AsSpan().SequenceEqual(original))
                return false;
            // Repair only the parsed homepage/ops attributes; ServerListURL keeps its exact bytes.
            ReplaceAtomically(gameRoot, path, original, updated, null);
            return true;
        }
        catch (ClientRelocationException) { throw; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or XmlException or ArgumentException or NotSupportedException or RegexMatchTimeoutException)
        {
            throw new ClientRelocationException("Cannot safely update the client.xml links: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Transforms bytes without writing any file: points ServerListURL at the full path of
    /// serverList, then rewrites legacy link origins. The path must name serverlist_local.xml
    /// inside a folder called release, per CheckLocalServerListUri.
    /// </summary>
    internal static byte[] WithServerList(byte[] original, string serverList)
    {
        try
        {
            var parsed = ParseClient(original);
            var listPath = Path.GetFullPath(serverList);
            var localUrl = new Uri(listPath).AbsoluteUri;
            if (!Path.GetFullPath(CheckLocalServerListUri(localUrl).LocalPath).Equals(
                    listPath, StringComparison.OrdinalIgnoreCase))
                throw new ClientRelocationException("Cannot form a local server-list URL for this folder.");
            return RewriteLinks(ReplaceValue(parsed, localUrl));
        }
        catch (ClientRelocationException) { throw; }
        catch (Exception exception) when (exception is XmlException or ArgumentException or UriFormatException or RegexMatchTimeoutException)
        {
            throw new ClientRelocationException("Cannot prepare client.xml for the BrarariaTest 64 folder: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Returns the same array it was given when no attribute changes.
    /// </summary>
    internal static byte[] RewriteLinks(byte[] bytes)
    {
        var parsed = ParseClient(bytes);
        // Keep client.xml byte-compatible except for just-validated origins.
        var text = parsed.Text;
        using var xmlReader = XmlReader.Create(new StringReader(text), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumXmlBytes
        });
        var gameOption = XDocument.Load(xmlReader).Descendants("GameOption").Single();
        var edits = new List<(int Index, int Length, string Value)>();
        foreach (var attribute in LinkAttributes)
        {
            // The raw text is searched anywhere in the file. An attribute is edited only when it
            // occurs exactly once and its raw value equals the parsed GameOption value, which ties
            // the match to GameOption and skips values written with entity references.
            var matches = Regex.Matches(text, $@"\b{attribute}\s*=\s*([""'])(?<value>[^""'<>]*)\1",
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (matches.Count != 1)
                continue;
            var group = matches[0].Groups["value"];
            if (!string.Equals(gameOption.Attribute(attribute)?.Value, group.Value, StringComparison.Ordinal))
                continue;
            foreach (var origin in LegacyOrigins)
            {
                if (group.Value.StartsWith(origin, StringComparison.OrdinalIgnoreCase))
                {
                    edits.Add((group.Index, group.Length,
                        CurrentOrigin + group.Value[origin.Length..]));
                    break;
                }
            }
        }
        if (edits.Count == 0)
            return bytes;
        var builder = new StringBuilder(text);
        foreach (var edit in edits.OrderByDescending(e => e.Index))
            builder.Remove(edit.Index, edit.Length).Insert(edit.Index, edit.Value);
        var rewritten = Encoding.Latin1.GetBytes(builder.ToString());
        // Confirms the link edits left ServerListURL's value untouched.
        if (!string.Equals(ParseClient(rewritten).Value, parsed.Value, StringComparison.Ordinal))
            throw new ClientRelocationException("Updating the client.xml links would change ServerListURL.");
        return rewritten;
    }

    private static void EnsureListExists(string path)
    {
        if (!File.Exists(path)) throw new ClientRelocationException(ListRelative + " is missing.");
        var length = new FileInfo(path).Length;
        // A zero-length list is invalid, just like an oversized one.
        if (length is <= 0 or > MaximumXmlBytes)
            throw new ClientRelocationException(ListRelative + " has an invalid size.");
    }

    private static byte[] ReadBounded(string path)
    {
        // FileShare.Read admits other readers but blocks writers while the bytes are read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan);
        // Also keeps the int cast below in range.
        if (stream.Length is <= 0 or > MaximumXmlBytes)
            throw new ClientRelocationException("release/client.xml or its backup has an invalid size.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns the whole text plus the position of the raw ServerListURL value; because Latin1 maps
    /// each byte to one char, ValueIndex and ValueLength are byte offsets too.
    /// </summary>
    private static ClientUrl ParseClient(byte[] bytes)
    {
        // Latin1 keeps replacement byte-for-byte unchanged.
        var text = Encoding.Latin1.GetString(bytes);
        using var textReader = new StringReader(text);
        // DTDs are prohibited and no resolver is set, so parsed values come only from the text
        // itself.
        using var xmlReader = XmlReader.Create(textReader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumXmlBytes
        });
        var options = XDocument.Load(xmlReader).Descendants("GameOption").ToArray();
        if (options.Length != 1)
            throw new ClientRelocationException("client.xml must have exactly one GameOption element.");
        var value = options[0].Attribute("ServerListURL")?.Value;
        if (string.IsNullOrWhiteSpace(value)) throw new ClientRelocationException("client.xml has no ServerListURL.");
        var attributes = UrlAttribute.Matches(text);
        // One regex match whose raw value equals the parsed value means splicing that span changes
        // exactly what the XML parser reads; a value written with &amp;, for example, parses
        // differently from its raw text and is rejected.
        if (attributes.Count != 1 || !string.Equals(attributes[0].Groups["value"].Value, value, StringComparison.Ordinal))
            throw new ClientRelocationException("client.xml ServerListURL cannot be changed without altering other XML bytes.");
        var group = attributes[0].Groups["value"];
        return new ClientUrl(text, value, group.Index, group.Length);
    }

    /// <summary>
    /// Accepts only an absolute, non-UNC file URL with no query, fragment or user info whose path
    /// ends in a release folder holding serverlist_local.xml; any drive or parent folder is
    /// allowed.
    /// </summary>
    private static Uri CheckLocalServerListUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !uri.IsFile || uri.IsUnc ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.UserInfo.Length != 0)
            throw new ClientRelocationException("client.xml ServerListURL must be a local file:/// URL.");
        var local = Path.GetFullPath(uri.LocalPath);
        if (!Path.GetFileName(local).Equals("serverlist_local.xml", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(Path.GetDirectoryName(local)), "release", StringComparison.OrdinalIgnoreCase))
            throw new ClientRelocationException("client.xml ServerListURL does not point to " + ListRelative + ".");
        return uri;
    }

    /// <summary>
    /// Replaces only the old value's characters, so the quotes and the rest of the file stay as
    /// they were.
    /// </summary>
    private static byte[] ReplaceValue(ClientUrl parsed, string url) =>
        Encoding.Latin1.GetBytes(parsed.Text[..parsed.ValueIndex] + url +
            parsed.Text[(parsed.ValueIndex + parsed.ValueLength)..]);

    /// <summary>
    /// Replaces destination only if it still holds expected, writing replacement to a temporary
    /// file in release and swapping it in with File.Replace. When backupPath is null, the displaced
    /// file goes to a random temporary backup that is deleted afterwards.
    /// </summary>
    private static void ReplaceAtomically(string root, string destination, byte[] expected, byte[] replacement,
        string? backupPath)
    {
        var current = ReadBounded(destination);
        if (!current.AsSpan().SequenceEqual(expected))
            throw new ClientRelocationException("client.xml changed during preparation; no file was replaced.");
        var temporary = SafePaths.Resolve(root, $"release/.client-relocation-{Guid.NewGuid():N}.tmp");
        var temporaryBackup = backupPath is null ? SafePaths.Resolve(root, $"release/.client-relocation-{Guid.NewGuid():N}.bak.tmp") : null;
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(replacement);
                // Flushed to disk before the swap so the new contents are durable when client.xml
                // is switched.
                stream.Flush(flushToDisk: true);
            }
            File.Replace(temporary, destination, backupPath ?? temporaryBackup);
        }
        finally
        {
            // Runs on success too; by then File.Replace has consumed the temporary file, so this
            // only removes leftovers from a failed write or swap.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (temporaryBackup is not null && File.Exists(temporaryBackup)) File.Delete(temporaryBackup);
        }
    }

    /// <summary>
    /// Text is the Latin1-decoded file, and ValueIndex and ValueLength locate the raw ServerListURL
    /// value within it.
    /// </summary>
    private sealed record ClientUrl(string Text, string Value, int ValueIndex, int ValueLength);
}
