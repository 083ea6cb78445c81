/*
 * Redirects a game installation's server-list files to one endpoint for the life of a lease, then
 * puts the original bytes back. Activation checks that client.xml reads
 * release/serverlist_local.xml, rewrites every Server0/Server1 IP and port in each allowed list,
 * and re-parses the result to confirm nothing was missed. Originals and rewrites are saved to a
 * JSON journal before any list is overwritten. Restore, called from Dispose or after a failed
 * activation, writes originals back only where a file still holds its original or rewritten bytes,
 * then deletes the journal. A leftover journal blocks any new activation until Restore succeeds.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Brararia.Launcher.Core;

/// <summary>Temporarily makes an unsigned native title client connect to the authenticated local relay.</summary>
public sealed class GameServerListLease : IDisposable
{
    /// <summary>
    /// Index 0 is the list client.xml must point at and must exist; index 1 is rewritten only if
    /// present.
    /// </summary>
    private static readonly string[] Allowed =
        ["release/serverlist_local.xml", "release/serverlist_recent.xml"];
    private readonly string _root;
    private bool _disposed;
    /// <summary>
    /// While this file exists a lease is outstanding or unrecovered, and ActivateBarrack refuses to
    /// start.
    /// </summary>
    private const string JournalName = ".brararia-relay.json";

    private GameServerListLease(string root) => _root = root;

    public static GameServerListLease Activate(string root, IReadOnlyList<GameRoute> routes)
    {
        // No barrack route throws InvalidDataException; more than one makes SingleOrDefault throw
        // InvalidOperationException.
        var barrack = routes.SingleOrDefault(r => r.Name.Equals("barrack", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Gateway has no barrack route.");
        return ActivateBarrack(root, "127.0.0.1", barrack.LocalPort);
    }

    /// <summary>Points the unsigned client at an approved public barrack endpoint.</summary>
    public static GameServerListLease ActivateDirect(string root, string address, int port)
    {
        // The endpoint is validated before any file is read or written.
        GameRoutePolicy.RequirePublicNativeEndpoint(address, port);
        return ActivateBarrack(root, address, port);
    }

    internal static GameServerListLease ActivateDirect(string root, string address, int port, Uri gatewayUri)
    {
        GameRoutePolicy.RequirePublicNativeEndpoint(address, port);
        // Only the BrarariaTest gateway may relabel the temporary server entry.
        var testRealm = LauncherDomains.IsTestRealmGateway(gatewayUri);
        return ActivateBarrack(root, address, port, testRealm);
    }

    private static GameServerListLease ActivateBarrack(
        string root, string address, int port, bool testRealm = false)
    {
        // An absolute root lets the ServerListURL check below compare full paths.
        root = Path.GetFullPath(root);
        var journal = SafePaths.Resolve(root, JournalName);
        if (File.Exists(journal))
        {
            throw new IOException("Recover the previous game relay configuration before signing in.");
        }

        var config = ReadXml(SafePaths.Resolve(root, "release/client.xml"));
        var configured = config.Descendants("GameOption").FirstOrDefault()?.Attribute("ServerListURL")?.Value;
        // The URL must be an absolute file URI whose local path equals
        // release/serverlist_local.xml under this root, compared case-insensitively.
        if (!Uri.TryCreate(configured, UriKind.Absolute, out var configuredUri)
            || !configuredUri.IsFile
            || !Path.GetFullPath(configuredUri.LocalPath).Equals(
                   SafePaths.Resolve(root, Allowed[0]), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Secure mode requires client.xml ServerListURL to reference release/serverlist_local.xml in this installation.");
        }

        var backups = new List<Backup>();
        foreach (var relative in Allowed)
        {
            var path = SafePaths.Resolve(root, relative);
            if (!File.Exists(path))
            {
                continue;
            }

            // Lists over 1 MiB are refused, matching the size checks in Restore.
            if (new FileInfo(path).Length > 1 * 1024 * 1024)
            {
                throw new InvalidDataException("Server list is too large.");
            }

            var originalBytes = File.ReadAllBytes(path);
            // Latin-1 maps each byte to one char and back, so edits are made on the raw text and
            // untouched bytes keep their exact layout.
            var text = Encoding.Latin1.GetString(originalBytes);
            // Parsing here only validates the file; the rewrite itself works on the text.
            var document = ReadXml(path);
            if (!document.Descendants("server").Any())
            {
                throw new InvalidDataException("Server list has no server entry.");
            }

            // Replace every IP/port pair independently; native shard enumeration must not see stale endpoints.
            text = Regex.Replace(text, @"(Server[01]_IP\s*=\s*"")[^""]*("")",
                m => m.Groups[1].Value + address + m.Groups[2].Value,
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            text = Regex.Replace(text, @"(Server[01]_Port\s*=\s*"")[^""]*("")",
                m => m.Groups[1].Value + port + m.Groups[2].Value,
                RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (testRealm)
            {
                // The test realm needs exactly one server element carrying NAME, NICKNAME and
                // Desc.
                var testEntries = ReadXmlText(text).Descendants("server").ToArray();
                if (testEntries.Length != 1
                    || new[] { "NAME", "NICKNAME", "Desc" }.Any(name => testEntries[0].Attribute(name) is null))
                {
                    throw new InvalidDataException("The test realm requires one complete server-list entry.");
                }
                // The outer pattern finds each server start tag, and the inner one replaces only
                // the three name attribute values inside it.
                text = Regex.Replace(text, @"(<server\s[^>]*?)(/?>)", match =>
                    Regex.Replace(match.Value,
                        @"(\s(?:NAME|NICKNAME|Desc)\s*=\s*"")[^""]*("")",
                        field => field.Groups[1].Value + "BrarariaTest" + field.Groups[2].Value,
                        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)),
                    RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                // The file is parsed again after the rename to prove every name attribute now
                // reads "BrarariaTest".
                if (new[] { "NAME", "NICKNAME", "Desc" }.Any(
                        name => ReadXmlText(text).Descendants("server").Single()
                            .Attribute(name)?.Value != "BrarariaTest"))
                {
                    throw new InvalidDataException("The temporary test server name could not be applied completely.");
                }
            }

            // These bytes are what gets written and journaled, but only after the check below
            // passes.
            var redirectedBytes = Encoding.Latin1.GetBytes(text);
            foreach (var server in ReadXmlText(text).Descendants("server"))
            {
                foreach (var id in new[] { 0, 1 })
                {
                    // A missing attribute also fails, because null never equals the address; both
                    // ids 0 and 1 must be present on every server element.
                    if (server.Attribute($"Server{id}_IP")?.Value != address ||
                        server.Attribute($"Server{id}_Port")?.Value !=
                            port.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    {
                        throw new InvalidDataException("Server list could not be completely redirected to the authenticated relay.");
                    }
                }
            }

            // Both versions are kept so Restore can tell whether the file was changed after the
            // lease took it.
            backups.Add(new Backup(relative, Convert.ToBase64String(originalBytes),
                Convert.ToBase64String(redirectedBytes)));
        }

        if (!backups.Any(b => b.Relative == Allowed[0]))
        {
            throw new FileNotFoundException("Local server list is missing.");
        }

        // The journal is written before any list, so a crash part-way still leaves enough to
        // recover from.
        AtomicWrite(journal, JsonSerializer.SerializeToUtf8Bytes(backups));
        try
        {
            foreach (var backup in backups)
            {
                AtomicWrite(SafePaths.Resolve(root, backup.Relative), Convert.FromBase64String(backup.Redirected));
            }

            return new GameServerListLease(root);
        }
        catch
        {
            // A list not yet overwritten still matches its original and is left alone; one already
            // written matches its redirected bytes and is put back.
            Restore(root);
            throw;
        }
    }

    /// <summary>
    /// Without a journal this does nothing, so calling it when no lease is active is harmless.
    /// </summary>
    public static void Restore(string root)
    {
        var journal = SafePaths.Resolve(root, JournalName);
        if (!File.Exists(journal))
        {
            return;
        }

        // Two lists of 1 MiB, each stored twice in base64 (about 1.4 MB per copy), come to about
        // 5.6 MB, under this cap.
        if (new FileInfo(journal).Length > 6 * 1000 * 1000)
        {
            throw new InvalidDataException("Relay recovery journal is invalid.");
        }

        var backups = JsonSerializer.Deserialize<List<Backup>>(File.ReadAllBytes(journal))
            ?? throw new InvalidDataException("Relay recovery journal is invalid.");
        // The journal must hold one or two distinct entries, each naming one of the allowed lists.
        if (backups.Count is < 1 or > 2 ||
            backups.Select(x => x.Relative).Distinct().Count() != backups.Count ||
            backups.Any(x => !Allowed.Contains(x.Relative)))
        {
            throw new InvalidDataException("Relay journal contains an unexpected path.");
        }

        foreach (var backup in backups)
        {
            var original = Convert.FromBase64String(backup.Original);
            var redirected = Convert.FromBase64String(backup.Redirected);
            if (original.Length > 1 * 1024 * 1024 || redirected.Length > 1 * 1024 * 1024)
            {
                throw new InvalidDataException("Relay backup is invalid.");
            }

            var path = SafePaths.Resolve(root, backup.Relative);
            if (new FileInfo(path).Length > 1 * 1024 * 1024)
            {
                throw new InvalidDataException("Current server list is too large to recover safely.");
            }

            var current = File.ReadAllBytes(path).AsSpan();
            // A file already holding its original bytes needs no write.
            if (!current.SequenceEqual(original))
            {
                // Any other content is left in place and the journal kept; only the recent list
                // may differ from the rewrite by line endings alone.
                if (!current.SequenceEqual(redirected) &&
                    !(backup.Relative == Allowed[1] && OnlyLineEndingsDiffer(current, redirected)))
                {
                    throw new IOException(
                        "The server list changed while the launcher was active. Restore it manually from .brararia-relay.json before continuing.");
                }

                AtomicWrite(path, original);
            }
        }

        // The journal is deleted only after every entry has been checked and restored; any earlier
        // throw keeps it for a later attempt.
        File.Delete(journal);
    }

    private static bool OnlyLineEndingsDiffer(ReadOnlySpan<byte> current, byte[] redirected)
    {
        if (current.Length > 1024 * 1024)
        {
            return false;
        }

        // Runs of CR before LF, and lone CRs, become LF; for example "a\r\r\nb" and "a\rb" both
        // normalize to "a\nb".
        static string Normalize(string text) => Regex.Replace(
            text, @"\r*\n|\r", "\n", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        return Normalize(Encoding.Latin1.GetString(current)) ==
               Normalize(Encoding.Latin1.GetString(redirected));
    }

    private static XDocument ReadXml(string path) => ReadXmlText(Encoding.Latin1.GetString(File.ReadAllBytes(path)));

    /// <summary>
    /// DTDs are refused, no external resolver is used and the document is capped at 1,048,576
    /// characters.
    /// </summary>
    private static XDocument ReadXmlText(string value)
    {
        using var reader = new StringReader(value);
        using var xml = XmlReader.Create(reader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 1024 * 1024
        });
        return XDocument.Load(xml);
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        // A random suffix keeps concurrent writers from sharing a temp file, and CreateNew fails
        // instead of reusing one.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The data is flushed to disk before the rename replaces the target.
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // If writing or moving failed, the temp file is removed; after a successful move it no
            // longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// If Restore throws, _disposed stays false, so a later Dispose tries again.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            Restore(_root);
            _disposed = true;
        }
    }

    /// <summary>
    /// Relative is one of the allowed paths; Original and Redirected hold base64 of the file before
    /// and after the rewrite.
    /// </summary>
    private sealed record Backup(string Relative, string Original, string Redirected);
}
