using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brararia.Launcher.Core;

/// <summary>
/// Brings a client folder to a <see cref="MaterializePlan" />: every listed file is acquired into
/// the folder's stage (resumable), verified, and only then placed. Placing is a transaction: its
/// journal says Pending until the plan's marker (sealed ones included) is written last, so a run
/// interrupted while placing is seen as incomplete. The caller holds the folder's
/// <see cref="GameInstallationLease" />.
/// </summary>
public sealed class PatchService
{
    private const string JournalName = ".brararia-transaction.json";
    /// <summary>The launcher's own download area in a client (reserved, and removed on uninstall).</summary>
    private const string StageFolder = "Patch";
    private const string VersionFile = "LauncherVersion.ini";
    private const int MaximumVersionFileBytes = 64 * 1024;

    private readonly string _root;
    private readonly HttpClient _http;
    private readonly DownloadBandwidthLimiter? _limiter;

    public PatchService(string root, HttpClient http, DownloadBandwidthLimiter? limiter = null)
    {
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _limiter = limiter;
    }

    /// <summary>The client version LauncherVersion.ini records ([Launcher] LauncherVersion).</summary>
    public uint ReadInstalledVersion() => LegacyManifest.ParseVersion(
        ReadVersionDocument(SafePaths.Resolve(_root, VersionFile)).Get("Launcher", "LauncherVersion"),
        "[Launcher] LauncherVersion");

    public async Task<MaterializeResult> MaterializeAsync(
        MaterializePlan plan,
        IMaterializeSource source,
        int parallel = ClientInstaller.ParallelDownloads,
        IProgress<PatchProgress>? progress = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(source);
        if (RunningGameClients() != 0)
            throw new IOException("Close all running game clients before the game files change.");
        // A new client is built only where its flow first marked the folder as being built.
        if (plan.Mode == MaterializeMode.Fresh
            && ClientMarker.TryRead(_root)?.State is not (ClientMarkerState.Installing or ClientMarkerState.Seeding))
            throw new MaterializeFolderException("The folder is not marked for a new client.");
        string stage;
        try
        {
            Directory.CreateDirectory(_root);
            SafePaths.EnsureSafeFileSystemPath(_root);
            stage = SafePaths.Resolve(_root, StageFolder);
            Directory.CreateDirectory(stage);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            throw new MaterializeFolderException("The client folder cannot be used: " + e.Message, e);
        }

        // A file already in place is kept: a listed one when it matches, a default whenever the
        // player has one.
        var pending = new List<(MaterializeFile File, string Target)>();
        foreach (var file in plan.Files)
        {
            var target = Target(file.Path);
            if (File.Exists(target) && (file.Policy == DefaultPolicy.IfAbsent
                                        || await FileMatchesAsync(target, file.Length, file.Sha256, token)))
                continue;
            pending.Add((file, target));
        }
        var distinct = pending.Select(p => p.File).DistinctBy(f => f.Sha256.ToLowerInvariant()).ToList();
        long total = distinct.Sum(f => f.Length);
        StorageCapacity.EnsureFree(_root, total, "the game files");

        var telemetry = new PatchTransferTelemetry();
        var received = new long[distinct.Count];
        void Report()
        {
            long done = 0;
            for (var i = 0; i < received.Length; i++) done += Interlocked.Read(ref received[i]);
            lock (telemetry)
                if (telemetry.ShouldReport(done, total, out var speed, out var remaining))
                    progress?.Report(new PatchProgress("Downloading game files",
                        total > 0 ? 100.0 * done / total : 100, done, total, speed, remaining));
        }
        var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await Parallel.ForEachAsync(Enumerable.Range(0, distinct.Count),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel), CancellationToken = token },
            async (index, cancellation) =>
            {
                var file = distinct[index];
                var final = Path.Combine(stage, file.Sha256.ToLowerInvariant());
                var acquired = await source.AcquireAsync(file, final, final + ".partial",
                    new InlineProgress(bytes => { Interlocked.Exchange(ref received[index], bytes); Report(); }),
                    cancellation);
                // Checked before the file replaces anything, whatever the source promised.
                if (!await FileMatchesAsync(acquired, file.Length, file.Sha256, cancellation))
                    throw new MaterializeVerifyException("A game file failed its size or SHA-256 check: " + file.Path);
                Interlocked.Exchange(ref received[index], file.Length);
                lock (staged) staged[file.Sha256] = acquired;
            });
        Report();

        // From here the folder changes, so the run counts as incomplete until its marker is written.
        WriteJournal("Pending");
        progress?.Report(new PatchProgress("Placing game files", 100));
        var placed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (file, target) in pending)
        {
            Place(target, () =>
            {
                // The first target of a content takes the staged file; later ones copy it.
                if (placed.TryGetValue(file.Sha256, out var first)) File.Copy(first, target, true);
                else File.Move(staged[file.Sha256], target, true);
            });
            placed[file.Sha256] = target;
        }
        if (source is ILocalOriginSource origin)
            foreach (var relative in plan.CopyAsIs)
                if (origin.LocateOriginal(relative) is { } original)
                {
                    var target = Target(relative);
                    Place(target, () => File.Copy(original, target, true));
                }
        foreach (var directory in plan.Directories)
            Place(Target(directory), () => Directory.CreateDirectory(Target(directory)));
        foreach (var relative in plan.Deletions)
        {
            var target = Target(relative);
            Place(target, () => File.Delete(target));
        }
        foreach (var seal in plan.SealFiles)
            WriteAtomically(Target(seal.Path), seal.Content);
        var version = Target(VersionFile);
        switch (plan.Version.Kind)
        {
            case VersionActionKind.Set:
                WriteAtomically(version, Encoding.UTF8.GetBytes($"[Launcher]\r\nLauncherVersion=0x{plan.Version.Value:x8}\r\n"));
                break;
            case VersionActionKind.Remove:
                Place(version, () => File.Delete(version));
                break;
        }
        // The marker is written last: only a complete run claims the folder in its new state.
        WriteAtomically(Target(ClientMarker.FileName), plan.MarkerAfter.Serialize());
        WriteJournal("Committed");
        try
        {
            File.Delete(Target(JournalName));
            Directory.Delete(stage, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new MaterializeResult(pending.Count, plan.Files.Count - pending.Count, plan.MarkerAfter);
    }

    /// <summary>True only when the file exists with exactly this length and SHA-256.</summary>
    public static async Task<bool> FileMatchesAsync(string path, long length, string sha256, CancellationToken token)
    {
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The length is compared first, so a wrong-sized file is never hashed.
            if (stream.Length != length) return false;
            var hash = await SHA256.HashDataAsync(stream, token);
            return Convert.ToHexStringLower(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// True while a materialize run in <paramref name="root" /> has not committed: its journal
    /// says Pending, or cannot be read.
    /// </summary>
    public static bool HasIncompleteTransactions(string root)
    {
        var journal = SafePaths.Resolve(root, JournalName);
        if (!File.Exists(journal)) return false;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(journal));
            return document.RootElement.GetProperty("state").GetString() != "Committed";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
                                      or InvalidOperationException or KeyNotFoundException)
        {
            return true;
        }
    }

    /// <summary>Reads a LauncherVersion.ini; a missing, oversized or malformed one throws.</summary>
    public static IniDocument ReadVersionDocument(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaximumVersionFileBytes)
            throw new InvalidDataException("The version file is too large.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return IniDocument.Parse(reader.ReadToEnd());
    }

    /// <summary>How many game clients run on this PC.</summary>
    public static int RunningGameClients() => GameLaunchService.CountRunningGameClients();

    private string Target(string relative)
    {
        try
        {
            return SafePaths.Resolve(_root, relative);
        }
        catch (InvalidDataException e)
        {
            throw new MaterializeFolderException("A target path cannot be used: " + relative, e);
        }
    }

    private static void Place(string target, Action write)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            write();
        }
        catch (UnauthorizedAccessException e)
        {
            throw new MaterializeFolderException("A target path cannot be written: " + target, e);
        }
    }

    private void WriteJournal(string state) =>
        WriteAtomically(Target(JournalName), JsonSerializer.SerializeToUtf8Bytes(new { state }));

    private static void WriteAtomically(string target, byte[] content)
    {
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Place(temporary, () =>
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, target, true);
        });
    }

    /// <summary>Reports on the reading thread, unlike Progress, which posts to a context.</summary>
    private sealed class InlineProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
