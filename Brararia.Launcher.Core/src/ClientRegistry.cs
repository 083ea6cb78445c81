/*
 * Keeps a per-user JSON file of client install roots and their paired test-client records, and
 * returns them as an immutable ClientRegistry snapshot. Load and every change run inside WithLock,
 * which holds a named mutex derived from the file path. Each change is a read-modify-write:
 * LoadCore parses and validates the whole file, the change is applied with a record `with`
 * expression, and Save writes the result through a temporary file that replaces the target.
 * Storage-class exceptions become an empty registry on read and a false result on write. Lists are
 * kept newest-first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Brararia.Launcher.Core;

/// <summary>A validated, immutable snapshot of the launcher's bounded client registry.</summary>
public sealed record ClientRegistry(
    IReadOnlyList<RegisteredInstall> Installs,
    IReadOnlyList<RegisteredTestClient> TestClients)
{
    /// <summary>An empty registry.</summary>
    public static ClientRegistry Empty { get; } = new([], []);
}

/// <summary>File-backed, per-user record of client installs and their test clients.</summary>
/// <remarks>
/// Every public operation is serialized with a named mutex and bounded by 64 entries.
/// Missing, oversized, malformed, or unavailable storage is treated as empty.
/// </remarks>
public sealed class ClientRegistryStore
{
    /// <summary>
    /// Files of zero bytes or larger than 256 KiB are read as empty rather than parsed.
    /// </summary>
    private const int MaximumBytes = 256 * 1024;
    /// <summary>
    /// Each list is capped separately. LoadCore rejects a longer array, and the record methods keep
    /// only the first 64 entries after inserting at the front.
    /// </summary>
    private const int MaximumEntries = 64;
    private readonly string _mutexName;
    private readonly string _path;

    /// <summary>Initializes a per-user store, optionally in a private test directory.</summary>
    public ClientRegistryStore(string? directory = null)
    {
        // A null directory means LocalApplicationData\BrarariaLauncher. GetFullPath makes a
        // relative test directory absolute, so the path and the mutex name stay stable.
        var directoryPath = Path.GetFullPath(directory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrarariaLauncher"));
        _path = Path.Combine(directoryPath, "clients-v1.json");
        // Windows paths ignore case, so upper-casing makes different spellings of one path share a
        // mutex.
        var mutexIdentity = OperatingSystem.IsWindows() ? _path.ToUpperInvariant() : _path;
        // The Local\ prefix scopes the mutex to the session. The name carries the first 12 bytes
        // of the path's SHA-256 as 24 hex characters, so it stays short whatever the path length.
        _mutexName = @"Local\BrarariaLauncher.Clients."
            + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mutexIdentity))[..12]);
    }

    /// <summary>The JSON store path.</summary>
    public string FilePath => _path;

    /// <summary>Loads a validated snapshot, deliberately discarding unsafe or unreadable records.</summary>
    public ClientRegistry Load() => WithLock(LoadCore, ClientRegistry.Empty);

    /// <summary>Adds or updates one client root. Never throws for storage failures.</summary>
    public bool RecordInstall(string root, ClientMarkerState state) => WithLock(() =>
    {
        // "C:\Games\Client\" and "C:\Games\Client" normalize to the same string, and the
        // comparison below also ignores case.
        var full = Normalize(root);
        var registry = LoadCore();
        var installs = registry.Installs
            .Where(item => !item.Root.Equals(full, StringComparison.OrdinalIgnoreCase)).ToList();
        // Removing any match and then inserting at index 0 moves an updated root to the front. The
        // state is stored as the enum name, which LoadCore later checks with Enum.TryParse.
        installs.Insert(0, new RegisteredInstall(full, state.ToString()));
        // With 64 installs already stored, adding a new root drops the oldest, the last one.
        return Save(registry with { Installs = installs.Take(MaximumEntries).ToArray() });
    }, false);

    /// <summary>Removes one install record. This deliberately does not delete any client contents.</summary>
    public bool RemoveInstall(string root) => WithLock(() =>
    {
        var full = Normalize(root);
        var registry = LoadCore();
        // When nothing matches, the unchanged registry is still written, and the result is true if
        // the save succeeds.
        return Save(registry with
        {
            Installs = registry.Installs
                .Where(item => !item.Root.Equals(full, StringComparison.OrdinalIgnoreCase)).ToArray(),
        });
    }, false);

    /// <summary>Gets the test client record for a live root.</summary>
    public RegisteredTestClient? FindTestClient(string liveRoot)
    {
        // Normalize can throw for a malformed path. That case returns null, the same as a missing
        // record.
        string full;
        try { full = Normalize(liveRoot); }
        catch (Exception error) when (IsStorageError(error)) { return null; }
        // Load takes the lock itself. Saves keep at most one entry per live root, so the first
        // match is the only one.
        return Load().TestClients.FirstOrDefault(item =>
            item.LiveRoot.Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Records the test client root paired with a live client root.</summary>
    public bool RecordTestClient(string liveRoot, string testRoot) => WithLock(() =>
    {
        var live = Normalize(liveRoot); var test = Normalize(testRoot);
        var registry = LoadCore();
        // The previous entry's LastRealm and Kr64Client carry over, so pairing a live root with a
        // new test root keeps those choices.
        var previous = registry.TestClients.FirstOrDefault(item =>
            item.LiveRoot.Equals(live, StringComparison.OrdinalIgnoreCase));
        var tests = registry.TestClients.Where(item =>
            !item.LiveRoot.Equals(live, StringComparison.OrdinalIgnoreCase)).ToList();
        tests.Insert(0, new RegisteredTestClient(live, test, previous?.LastRealm, previous?.Kr64Client ?? false));
        return Save(registry with { TestClients = tests.Take(MaximumEntries).ToArray() });
    }, false);

    /// <summary>Records the last realm chosen for a live client root.</summary>
    public bool RecordLastRealm(string liveRoot, string realm) => WithLock(() =>
    {
        // Only these two realm names are accepted. Any other value returns false without touching
        // the file.
        if (realm != "brararia" && realm != "solacetest") return false;
        var live = Normalize(liveRoot);
        var registry = LoadCore();
        // When no test client matches, the list is rewritten unchanged and true can still be
        // returned.
        var tests = registry.TestClients.Select(item =>
            item.LiveRoot.Equals(live, StringComparison.OrdinalIgnoreCase)
                ? item with { LastRealm = realm } : item).ToArray();
        return Save(registry with { TestClients = tests });
    }, false);

    /// <summary>Records whether the KR64 client is chosen for a live client root.</summary>
    public bool RecordKr64Client(string liveRoot, bool chosen) => WithLock(() =>
    {
        var live = Normalize(liveRoot);
        var registry = LoadCore();
        // Returns false when the live root has no test-client record, so this flag can only be set
        // after RecordTestClient.
        if (!registry.TestClients.Any(item => item.LiveRoot.Equals(live, StringComparison.OrdinalIgnoreCase))) return false;
        var tests = registry.TestClients.Select(item =>
            item.LiveRoot.Equals(live, StringComparison.OrdinalIgnoreCase)
                ? item with { Kr64Client = chosen } : item).ToArray();
        return Save(registry with { TestClients = tests });
    }, false);

    /// <summary>Removes a test client record without deleting any client files.</summary>
    public bool RemoveTestClient(string liveRoot) => WithLock(() =>
    {
        var live = Normalize(liveRoot);
        var registry = LoadCore();
        return Save(registry with
        {
            TestClients = registry.TestClients
                .Where(item => !item.LiveRoot.Equals(live, StringComparison.OrdinalIgnoreCase)).ToArray(),
        });
    }, false);

    /// <summary>
    /// Validation covers the whole file: one bad field makes the entire result empty rather than a
    /// partial list.
    /// </summary>
    private ClientRegistry LoadCore()
    {
        try
        {
            SafePaths.EnsureSafeFileSystemPath(_path);
            if (!File.Exists(_path)) return ClientRegistry.Empty;
            using var source = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Checking the length before allocating bounds the buffer to 256 KiB.
            if (source.Length is <= 0 or > MaximumBytes) return ClientRegistry.Empty;
            var bytes = new byte[(int)source.Length]; source.ReadExactly(bytes);
            // Depth 4 fits root object, array, entry object and value. Deeper nesting throws
            // JsonException, which is caught below.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return ClientRegistry.Empty;
            var properties = root.EnumerateObject().Select(p => p.Name).ToArray();
            // Requires exactly these three top-level keys with no duplicates or extras.
            // JsonDocument accepts repeated names, which Distinct catches. Sorting makes the key
            // order in the file irrelevant.
            if (properties.Length != 3 || properties.Distinct(StringComparer.Ordinal).Count() != 3
                || !properties.Order(StringComparer.Ordinal).SequenceEqual(["installs", "schema", "testClients"]))
                return ClientRegistry.Empty;
            // Only the JSON integer 1 passes. A string "1" or the number 2 yields empty.
            if (!root.GetProperty("schema").TryGetInt32(out var schema) || schema != 1) return ClientRegistry.Empty;

            var installs = new List<RegisteredInstall>();
            foreach (var item in Array(root.GetProperty("installs")))
            {
                var installRoot = Text(item, "root"); var state = Text(item, "state");
                // A single install with an empty, over-long or relative root, or an unknown state
                // name, invalidates the whole registry.
                if (installRoot == null || state == null || !Path.IsPathFullyQualified(installRoot)
                    || !Enum.TryParse<ClientMarkerState>(state, out _)) return ClientRegistry.Empty;
                installs.Add(new RegisteredInstall(installRoot, state));
            }
            var tests = new List<RegisteredTestClient>();
            foreach (var item in Array(root.GetProperty("testClients")))
            {
                var live = Text(item, "liveRoot"); var testRoot = Text(item, "testRoot");
                if (live == null || testRoot == null || !Path.IsPathFullyQualified(live) || !Path.IsPathFullyQualified(testRoot))
                    return ClientRegistry.Empty;
                // lastRealm is optional, and a non-string value reads as null. It is not checked
                // against the realm names here.
                string? realm = item.TryGetProperty("lastRealm", out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null;
                // Only a literal true sets the flag. Absent, false or other kinds mean false,
                // matching Save, which omits the property when it is false.
                var kr64Client = item.TryGetProperty("kr64Client", out value) && value.ValueKind == JsonValueKind.True;
                tests.Add(new RegisteredTestClient(live, testRoot, realm, kr64Client));
            }
            return new ClientRegistry(installs, tests);
        }
        catch (Exception error) when (IsStorageError(error)) { return ClientRegistry.Empty; }
    }

    private bool Save(ClientRegistry registry)
    {
        string? temp = null;
        try
        {
            SafePaths.EnsureSafeFileSystemPath(_path);
            // The GUID in the temp name, together with CreateNew, keeps concurrent writers from
            // sharing a temp file.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!); temp = $"{_path}.{Guid.NewGuid():N}.tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = 1,
                installs = registry.Installs.Select(item => new { root = item.Root, state = item.State }),
                testClients = registry.TestClients.Select(item => (object)(item.Kr64Client
                    ? new { liveRoot = item.LiveRoot, testRoot = item.TestRoot, lastRealm = item.LastRealm, kr64Client = true }
                    : new { liveRoot = item.LiveRoot, testRoot = item.TestRoot, lastRealm = item.LastRealm })),
            }, new JsonSerializerOptions { WriteIndented = true });
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // flushToDisk asks the OS to persist the bytes before the file is renamed into
                // place.
                output.Write(bytes); output.Flush(flushToDisk: true);
            }
            // After the move the temp path no longer exists, so the delete in finally only matters
            // when an earlier step failed.
            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception error) when (IsStorageError(error)) { return false; }
        finally { try { if (temp != null) File.Delete(temp); } catch (Exception error) when (IsStorageError(error)) { } }
    }

    /// <summary>
    /// A non-array or an array of more than 64 items throws InvalidDataException, which LoadCore
    /// turns into an empty registry.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaximumEntries)
            throw new InvalidDataException("The client registry has an invalid list.");
        return value.EnumerateArray();
    }
    private static string? Text(JsonElement item, string name)
    {
        // Yields the string only from an object holding a non-empty string property of at most
        // 1024 characters, otherwise null.
        return item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 and <= 1024 } text ? text : null;
    }
    /// <summary>
    /// A root such as "C:\" keeps its separator, because only a separator beyond the root is
    /// trimmed.
    /// </summary>
    private static string Normalize(string root) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    /// <summary>
    /// Runs the action only if the mutex is acquired within 500 ms, otherwise returns fallback. An
    /// abandoned mutex still grants ownership, so it counts as acquired. Storage errors from the
    /// mutex or the action also give fallback, and other exceptions propagate.
    /// </summary>
    private T WithLock<T>(Func<T> action, T fallback)
    {
        Mutex? mutex = null; var owned = false;
        try
        {
            mutex = new Mutex(initiallyOwned: false, _mutexName);
            try { owned = mutex.WaitOne(TimeSpan.FromMilliseconds(500)); }
            catch (AbandonedMutexException) { owned = true; }
            return owned ? action() : fallback;
        }
        catch (Exception error) when (IsStorageError(error)) { return fallback; }
        finally { if (owned) mutex!.ReleaseMutex(); mutex?.Dispose(); }
    }
    /// <summary>
    /// Only these exception types count as expected storage failures; any other exception passes
    /// through to the caller.
    /// </summary>
    private static bool IsStorageError(Exception error) => error is IOException or UnauthorizedAccessException
        or JsonException or InvalidDataException or ArgumentException or InvalidOperationException
        or NotSupportedException or KeyNotFoundException or System.Security.SecurityException;
}
