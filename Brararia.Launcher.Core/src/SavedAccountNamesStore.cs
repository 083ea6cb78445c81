/*
 * Keeps up to two recently chosen account names, most recent first, in a small versioned JSON
 * file. Load, Remember and Forget each run their file work under a named mutex derived from a hash
 * of the file path, so processes using the same path take turns at read-modify-write. A read that
 * finds anything missing, oversized or out of shape returns an empty list. Writes go to a uniquely
 * named temporary file that then replaces the target. Lock timeouts and storage-type exceptions
 * come back as an empty list or false rather than being thrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brararia.Launcher.Core;

// Stores the account names chosen at launch in an explicitly owned local file.
// The remembered names are convenience data only: no password, token, or
// keychain entry is written by this type.
public sealed class SavedAccountNamesStore
{
    /// <summary>
    /// Caps both the list written by Remember and the array length a read will accept.
    /// </summary>
    public const int MaximumNames = 2;
    /// <summary>
    /// A file longer than this is read as empty, which also keeps the int cast in ReadNamesCore in
    /// range.
    /// </summary>
    private const int MaximumFileBytes = 2048;

    private readonly string _directory;
    private readonly string _path;
    private readonly string _mutexName;
    private readonly TimeSpan _lockTimeout;

    public SavedAccountNamesStore(string? directory = null, TimeSpan? lockTimeout = null)
    {
        _directory = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrarariaLauncher"));
        _path = Path.Combine(_directory, "remembered-accounts.json");
        // Windows paths ignore case, so upper-casing makes spellings that differ only in case
        // share one mutex.
        var normalizedPath = OperatingSystem.IsWindows() ? _path.ToUpperInvariant() : _path;
        // The mutex name is the first 24 hex characters of the path's SHA-256, and the Local\
        // prefix scopes it to the current session.
        _mutexName = @"Local\BrarariaLauncher.SavedAccounts." +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath)))[..24];
        _lockTimeout = lockTimeout ?? TimeSpan.FromMilliseconds(750);
        // Zero is allowed and means a single non-blocking attempt; anything above five seconds is
        // rejected.
        if (_lockTimeout < TimeSpan.Zero || _lockTimeout > TimeSpan.FromSeconds(5)) {
            throw new ArgumentOutOfRangeException(nameof(lockTimeout));
        }
    }

    public IReadOnlyList<string> Load()
    {
        return WithLock<IReadOnlyList<string>>(ReadNames, Array.Empty<string>());
    }

    public bool Remember(string canonicalAccountName)
    {
        if (!TryNormalize(canonicalAccountName, out var name)) {
            return false;
        }

        // Any case-insensitive match is dropped, then the new spelling goes first and the list is
        // cut to two, e.g. ["ana","Bo"] plus "Cy" gives ["Cy","ana"], and plus "bo" gives
        // ["bo","ana"].
        return WithLock(() => {
            var updated = ReadNames()
                .Where(value => !value.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Prepend(name)
                .Take(MaximumNames)
                .ToArray();
            WriteNames(updated);
            return true;
        }, false);
    }

    public bool Forget(string accountName)
    {
        if (!TryNormalize(accountName, out var name)) {
            return false;
        }

        return WithLock(() => {
            var existing = ReadNames();
            var updated = existing
                .Where(value => !value.Equals(name, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // An unchanged count means the name was not stored, so nothing is written, yet the
            // call still reports true.
            if (updated.Length == existing.Count) {
                return true;
            }
            if (updated.Length == 0) {
                // Removing the file gives the same result as an empty list, because a missing file
                // reads as no names.
                File.Delete(_path);
            } else {
                WriteNames(updated);
            }
            return true;
        }, false);
    }

    private List<string> ReadNames()
    {
        try {
            return ReadNamesCore();
        } catch (Exception error) when (error is JsonException or InvalidOperationException) {
            return [];
        }
    }

    private List<string> ReadNamesCore()
    {
        if (!File.Exists(_path)) {
            return [];
        }

        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > MaximumFileBytes) {
            return [];
        }

        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // A depth of four is enough for the object-with-array shape and rejects deeper nesting.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions {
            MaxDepth = 4
        });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) {
            return [];
        }

        var properties = root.EnumerateObject().ToArray();
        // The duplicate-name counts matter because GetProperty would otherwise silently pick one
        // of two "version" or "accountNames" keys.
        if (properties.Length != 2 ||
            properties.Count(value => value.Name == "version") != 1 ||
            properties.Count(value => value.Name == "accountNames") != 1 ||
            !root.GetProperty("version").TryGetInt32(out var version) ||
            version != 1) {
            return [];
        }

        var accounts = root.GetProperty("accountNames");
        if (accounts.ValueKind != JsonValueKind.Array || accounts.GetArrayLength() > MaximumNames) {
            return [];
        }

        var names = new List<string>(MaximumNames);
        foreach (var element in accounts.EnumerateArray()) {
            // A single bad entry discards the whole list, while case-insensitive duplicates are
            // collapsed, keeping the first.
            if (element.ValueKind != JsonValueKind.String ||
                !TryNormalize(element.GetString(), out var name)) {
                return [];
            }
            if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) {
                names.Add(name);
            }
        }
        return names;
    }

    private void WriteNames(IReadOnlyList<string> names)
    {
        Directory.CreateDirectory(_directory);
        // The random suffix together with CreateNew keeps concurrent writers from sharing a
        // temporary file.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            var envelope = new { version = 1, accountNames = names };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope);
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None)) {
                stream.Write(bytes);
                // Flushing to disk before the move means the replacement holds complete content.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, _path, overwrite: true);
        } finally {
            try {
                // After a successful move the temporary file no longer exists, so this delete only
                // matters when writing or moving failed.
                File.Delete(temporaryPath);
            } catch (Exception error) when (IsStorageError(error)) {
                // Do not surface a stale cleanup failure after the replacement
                // has already been committed.
            }
        }
    }

    private T WithLock<T>(Func<T> action, T fallback)
    {
        Mutex? mutex = null;
        var acquired = false;
        try {
            mutex = new Mutex(false, _mutexName);
            try {
                // On timeout, acquired stays false and the fallback is returned without running
                // the action.
                acquired = mutex.WaitOne(_lockTimeout);
            } catch (AbandonedMutexException) {
                // Another launcher instance ended while holding this small
                // critical section. The JSON-file transaction remains atomic.
                acquired = true;
            }
            return acquired ? action() : fallback;
        } catch (Exception error) when (IsStorageError(error)) {
            return fallback;
        } finally {
            // Releasing is guarded because releasing a mutex this thread does not own throws.
            if (acquired) {
                mutex!.ReleaseMutex();
            }
            mutex?.Dispose();
        }
    }

    private static bool TryNormalize(string? value, out string name)
    {
        name = value?.Trim() ?? "";
        // The length limit applies to the trimmed text, but control characters are checked on the
        // untrimmed input, so "bob\n" is rejected; a null input never reaches that check because
        // its length is zero.
        return name.Length is >= 1 and <= 20 && !value!.Any(char.IsControl);
    }

    private static bool IsStorageError(Exception error)
    {
        return error is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or InvalidOperationException or System.Security.SecurityException
            or NotSupportedException;
    }
}
