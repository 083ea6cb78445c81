using System.Net;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.IO.Compression;
using System.Text.Json.Serialization;

namespace Brararia.Launcher.Core;

/// <summary>
/// Creates, refreshes, covers, makes consistent and removes the optional
/// <c>BrarariaTest</c> beside the installed Brararia folder.
/// </summary>
public static class TestClientService
{
    /// <summary>The one gibibyte of working head-room.</summary>
    public const long WorkingSpaceBytes = 1_073_741_824L;

    /// <summary>The peak staging volume assumed until a real one is kept.</summary>
    public const long DefaultPeakStagingBytes = 3_221_225_472L;

    /// <summary>Launcher-written player files accepted from the live folder.</summary>
    public const int MaximumPlayerFiles = 256;

    /// <summary>Per-file ceiling for one copied player file.</summary>
    public const long MaximumPlayerFileBytes = 16_777_216L;

    /// <summary>
    /// Fixed player files checked by exact relative path; everything else under release/user is
    /// found by enumeration.
    /// </summary>
    private static readonly string[] PlayerRootFiles =
        ["LauncherConfig.ini", "release/user.xml"];

    /// <summary>
    /// Fetches and disk-level-checks the live channel's list, without touching
    /// Brararia or the test folder.
    /// </summary>
    public static async Task<TestLiveList> FetchLiveListAsync(
        SignedChannel channel,
        LegacyManifest liveManifest,
        string livePublicKey,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(channel);
        string listPayload = await channel.FetchSignedPayloadAsync(
            ClientFileBaseline.LocationFor(liveManifest), livePublicKey, token);
        ClientFileBaseline list = ClientFileBaseline.Parse(listPayload, ClientFileBaseline.ClientId);
        ClientFileBaseline.RequireAgreement(list, liveManifest);
        byte[] bytes = Encoding.UTF8.GetBytes(listPayload);
        // The hash is taken over the exact UTF-8 text that was fetched and parsed, so the same
        // list always yields the same lowercase hex digest.
        return new TestLiveList(list, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// The player files present in the live folder right now — read before
    /// anything changes, so the adoption check can run.
    /// </summary>
    public static IReadOnlyList<string> PlayerFiles(string liveRoot)
    {
        List<string> found = [];
        foreach (string rootFile in PlayerRootFiles)
        {
            if (File.Exists(SafePaths.Resolve(liveRoot, rootFile)))
            {
                found.Add(rootFile);
            }
        }

        string userFolder = SafePaths.Resolve(liveRoot, "release/user");
        if (Directory.Exists(userFolder))
        {
            foreach (string path in Directory.EnumerateFiles(
                userFolder, "*", SearchOption.AllDirectories))
            {
                FileInfo info = new(path);
                // Links and files above 16 MiB are skipped rather than failing the whole scan.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0
                    || info.Length > MaximumPlayerFileBytes)
                {
                    continue;
                }
                string relative = Path.GetRelativePath(liveRoot, path).Replace('\\', '/');
                // Launcher bookkeeping (.brararia*), temporaries (*.tmp) and anything with .bak in a
                // segment name are never treated as player files.
                if (relative.Split('/').Any(segment =>
                        segment.StartsWith(".brararia", StringComparison.OrdinalIgnoreCase)
                        || segment.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                        || segment.Contains(".bak", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                try
                {
                    // Resolve throws InvalidDataException for a path it rejects; such a file is
                    // skipped, not reported.
                    SafePaths.Resolve(liveRoot, relative);
                }
                catch (InvalidDataException)
                {
                    continue;
                }
                found.Add(relative);
                // The cap counts the root files too, so at most 256 entries are returned in all.
                if (found.Count >= MaximumPlayerFiles)
                {
                    break;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// The live <c>ge/*.ipf</c> archives the agreed list does not name. Empty
    /// when the channel folder does not exist; nothing is written.
    /// </summary>
    public static IReadOnlyList<string> UnlistedLiveArchives(
        string liveRoot, ClientFileBaseline liveList)
    {
        string gePhysical = SafePaths.Resolve(liveRoot, "ge");
        if (!Directory.Exists(gePhysical))
        {
            return [];
        }
        HashSet<string> listed = new(
            liveList.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateFiles(gePhysical, "*.ipf", SearchOption.TopDirectoryOnly)
            .Select(path => "ge/" + Path.GetFileName(path))
            .Where(path => !listed.Contains(path))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Moves unlisted live archives aside — a rename within the installation
    /// folder, loss-free — so the files can be read at all. The destination
    /// name is the archive's base name; a name collision appends a short tag
    /// rather than overwriting.
    /// </summary>
    public static IReadOnlyList<string> MoveAsideLiveArchives(
        string liveRoot,
        ClientFileBaseline liveList,
        IReadOnlyList<string> agreed)
    {
        HashSet<string> unlisted = UnlistedLiveArchives(liveRoot, liveList)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Checked after listing but before any move, so an open client leaves every archive in
        // place.
        if (PatchService.RunningGameClients() != 0)
        {
            throw new TestClientException(
                TestClientCodes.GameOpen, "Close all game clients before moving files.");
        }
        string removedFolder = SafePaths.Resolve(liveRoot, "_brararia_removed");
        List<string> moved = [];
        foreach (string relative in agreed)
        {
            // Every agreed path must still be unlisted now; one stale entry stops the loop,
            // leaving earlier moves done.
            if (!unlisted.Contains(relative))
            {
                throw new InvalidDataException(
                    "Only unlisted live archives can be moved aside: " + relative);
            }
            Directory.CreateDirectory(removedFolder);
            string destination = Path.Combine(removedFolder, Path.GetFileName(relative));
            if (File.Exists(destination))
            {
                // A collision gets an 8-hex-digit suffix, so "ge/a.ipf" may become
                // "_brararia_removed/a-1f2e3d4c.ipf" instead of overwriting.
                destination = Path.Combine(
                    removedFolder,
                    Path.GetFileNameWithoutExtension(relative) + "-"
                        + Guid.NewGuid().ToString("N")[..8] + ".ipf");
            }
            SafePaths.EnsureSafeFileSystemPath(destination);
            File.Move(SafePaths.Resolve(liveRoot, relative), destination);
            moved.Add(relative);
        }
        return moved;
    }

    /// <summary>Refresh must remove these too — a discarded edit would linger in the copy.</summary>
    public static IReadOnlyList<string> TestOnlyGameFiles(
        TestClientRoot root, ClientFileBaseline liveList)
    {
        HashSet<string> listed = new(
            liveList.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        List<string> extras = [];
        foreach (string folder in new[] { "ge", "release" })
        {
            string physical = SafePaths.Resolve(root.Root, folder);
            if (!Directory.Exists(physical))
            {
                continue;
            }
            foreach (string path in Directory.EnumerateFiles(
                physical, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(root.Root, path).Replace('\\', '/');
                // Only covered paths count, so player data under release/user is never removed as
                // an extra; .brararia bookkeeping files are kept too.
                if (IsCovered(relative) && !listed.Contains(relative)
                    && !relative.Contains(".brararia", StringComparison.OrdinalIgnoreCase))
                {
                    extras.Add(relative);
                }
            }
        }
        return extras.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static bool IsCovered(string relative)
    {
        string[] parts = relative.Split('/');
        // A bare top-level file such as "release" alone is never covered.
        if (parts.Length < 2)
        {
            return false;
        }
        if (parts[0].Equals("ge", StringComparison.OrdinalIgnoreCase))
        {
            // Under ge only direct .ipf children count; "ge/sub/x.ipf" is not covered.
            return parts.Length == 2
                && relative.EndsWith(".ipf", StringComparison.OrdinalIgnoreCase);
        }
        if (!parts[0].Equals("release", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (parts.Length == 2)
        {
            return relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        }
        // Any depth under release/cef or release/res is covered, whatever the extension.
        return parts[1].Equals("cef", StringComparison.OrdinalIgnoreCase)
            || parts[1].Equals("res", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The seeding marker, written — and made durable — before any copying
    /// begins, recording the bases being copied.
    /// </summary>
    public static ClientMarker SeedingMarker(TestClientRoot root, DateTimeOffset now) =>
        new()
        {
            Kind = ClientKind.Test,
            State = ClientMarkerState.Seeding,
            CreatedUtc = now,
            RootPhysical = root.RootPhysical,
            LiveRootPhysical = root.LivePhysical,
        };

    /// <summary>
    /// True only when the marker records a finished copy — <c>seeding</c> with
    /// the two bases present — so a multi-gibibyte crash is resumed, not
    /// restarted.
    /// </summary>
    public static bool IsCopied(ClientMarker? marker) =>
        marker is { Kind: ClientKind.Test, State: ClientMarkerState.Seeding }
        && marker.BaseLiveVersion is not null
        && marker.ListVersion is not null
        && marker.BaseLiveVersion == marker.ListVersion;

    /// <summary>The materializer plan that turns nothing into a listed copy of <paramref name="live"/>.</summary>
    public static MaterializePlan BuildSeedPlan(
        TestClientRoot root, TestLiveList live, ClientDefaults defaults, ClientMarker seeding)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Seeding requires the marker to already be in the seeding state for this folder pair.
        RequireOwnMarker(root, seeding, ClientMarkerState.Seeding);
        defaults.RequireNoOverlap(live.List);
        // Listed files are copied from live; defaults are only written when absent, so an existing
        // player file wins.
        IEnumerable<MaterializeFile> entries = ListedFiles(live).Concat(TestDefaults(defaults));
        return new MaterializePlan(
            MaterializeMode.Fresh,
            entries.ToArray(),
            PlayerFiles(root.LiveRoot),
            defaults.Directories,
            [],
            VersionAction.Keep,
            [],
            Copied(seeding, live.List.Version));
    }

    /// <summary>
    /// Seal — the plan carries no files, no player files and no defaults; only
    /// the protocol version is set, and the marker is sealed with the recorded
    /// generation stated.
    /// </summary>
    public static MaterializePlan BuildSealPlan(
        TestClientRoot root, ClientMarker copied, TestChannelSnapshot snapshot)
    {
        RequireOwnMarker(root, copied, ClientMarkerState.Seeding);
        // Sealing a copy of another live version would stamp the wrong generation, so it is
        // refused.
        if (!IsCopied(copied) || copied.BaseLiveVersion != snapshot.Base.LiveVersion)
        {
            throw new TestClientException(
                TestClientCodes.Rebuilding, "The BrarariaTest copy is not of the generation's live version.");
        }
        return new MaterializePlan(
            MaterializeMode.Existing,
            [],
            [],
            [],
            [],
            VersionAction.Set(snapshot.Channel.MinimumVersion),
            [],
            Sealed(copied, snapshot.Base.LiveVersion, snapshot.Channel.MinimumVersion));
    }

    /// <summary>Refresh — the listed files again, extras removed, the protocol version set.</summary>
    public static MaterializePlan BuildResetPlan(
        TestClientRoot root, TestLiveList live, ClientMarker current, TestChannelSnapshot snapshot)
    {
        RequireOwnMarker(root, current, null);
        // Refresh only proceeds when the generation and the fetched list name the same live
        // version.
        if (snapshot.Base.LiveVersion != live.List.Version)
        {
            throw new TestClientException(
                TestClientCodes.Rebuilding, "The BrarariaTest generation is built on another Brararia version.");
        }
        return new MaterializePlan(
            MaterializeMode.Existing,
            ListedFiles(live).ToArray(),
            [],
            [],
            TestOnlyGameFiles(root, live.List),
            VersionAction.Set(snapshot.Channel.MinimumVersion),
            [],
            Sealed(current, live.List.Version, snapshot.Channel.MinimumVersion));
    }

    /// <summary>
    /// Rebuild reads the listed live files again, the test-only game files
    /// removed — and the protocol version removed with the rest, the marker
    /// back to copied-in-progress so the standard seeding check owns the next
    /// pass.
    /// </summary>
    public static MaterializePlan BuildRebuildPlan(
        TestClientRoot root, TestLiveList live, ClientMarker current)
    {
        RequireOwnMarker(root, current, null);
        return new MaterializePlan(
            MaterializeMode.Existing,
            ListedFiles(live).ToArray(),
            [],
            [],
            TestOnlyGameFiles(root, live.List),
            VersionAction.Remove,
            [],
            Copied(current with
            {
                State = ClientMarkerState.Seeding,
                GenerationBase = null,
                TestOnlyPaths = [],
            }, live.List.Version));
    }

    private sealed class RoutedSource : IMaterializeSource, ILocalOriginSource
    {
        private readonly LocalCopySource _listed;
        private readonly IMaterializeSource _defaults;

        public RoutedSource(LocalCopySource listed, IMaterializeSource defaults)
        {
            _listed = listed;
            _defaults = defaults;
        }

        public Task<string> AcquireAsync(
            MaterializeFile file,
            string cacheFinal,
            string cachePartial,
            IProgress<long> progress,
            CancellationToken token) =>
            file.Policy == DefaultPolicy.Listed
                ? _listed.AcquireAsync(file, cacheFinal, cachePartial, progress, token)
                : _defaults.AcquireAsync(file, cacheFinal, cachePartial, progress, token);

        public string? LocateOriginal(string relativePath) =>
            _listed.LocateOriginal(relativePath);
    }

    /// <summary>The copy sources: the live folder for listed files, defaults fetched otherwise.</summary>
    public static IMaterializeSource Source(
        TestClientRoot root, HttpClient? http, ClientDefaults? defaults,
        DownloadBandwidthLimiter? limiter)
    {
        LocalCopySource listed = new(root.LiveRoot, root.Root);
        if (defaults is null)
        {
            return listed;
        }
        // Live is tried first so a default already present locally avoids a download; http is
        // required whenever defaults are given.
        IMaterializeSource bundle = new ChainedSource(
            listed, new RemoteContentSource(http!, defaults.FilesBase, limiter));
        return new RoutedSource(listed, bundle);
    }

    /// <summary>
    /// Materializes under the locks: the live folder, then the test folder;
    /// refused outright while a game client is open, before the lease wait can
    /// end in BUSY.
    /// </summary>
    public static async Task<MaterializeResult> RunAsync(
        TestClientRoot root,
        MaterializePlan plan,
        IMaterializeSource source,
        HttpClient http,
        DownloadBandwidthLimiter? limiter,
        IProgress<PatchProgress> progress,
        CancellationToken token,
        TimeSpan? leaseTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Checked before waiting on leases, so an open client reports GAME-OPEN instead of timing
        // out as BUSY.
        if (PatchService.RunningGameClients() != 0)
        {
            throw new TestClientException(
                TestClientCodes.GameOpen, "Close all game clients before BrarariaTest files change.");
        }
        Directory.CreateDirectory(root.Root);
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 30-second default budget covers both lease waits together, not each separately.
        timeout.CancelAfter(leaseTimeout ?? TimeSpan.FromSeconds(30));
        // Live is locked before the test folder; keeping this order across callers avoids two
        // launchers each holding one lock.
        using var liveLease = await GetLeaseAsync(
            root.LiveRoot, timeout.Token, token, "Another launcher is changing the Brararia files.");
        using var testLease = await GetLeaseAsync(
            root.Root, timeout.Token, token, "Another launcher is changing the BrarariaTest files.");
        // Checked under the live lease, so no update can start between this check and the copy.
        if (PatchService.HasIncompleteTransactions(root.LiveRoot))
        {
            throw new TestClientException(
                TestClientCodes.LiveDirty, "An interrupted Brararia update must finish first.");
        }
        try
        {
            return await new PatchService(root.Root, http, limiter)
                .MaterializeAsync(plan, source, progress: progress, token: token);
        }
        catch (Exception error) when (Classify(error, token) is { } code)
        {
            throw new TestClientException(code, error.Message, error);
        }
    }

    private static async Task<GameInstallationLease> GetLeaseAsync(
        string directory, CancellationToken timeout, CancellationToken callerToken, string busyMessage)
    {
        try
        {
            return await GameInstallationLease.AcquireAsync(directory, timeout);
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            throw new TestClientException(TestClientCodes.Busy, busyMessage);
        }
    }

    /// <summary>Maps an error to its test-client error code; null for a caller cancellation.</summary>
    public static string? Classify(Exception error, CancellationToken token = default)
    {
        if (error is OperationCanceledException && token.IsCancellationRequested)
        {
            return null;
        }
        // The low 16 bits of the HRESULT hold the Win32 code: 39 and 112 mean disk full, 32 and 33
        // sharing or lock violations.
        int win32 = error.HResult & 0xFFFF;
        // Arm order matters: specific HTTP 404 before other HttpRequestException, and space before
        // BUSY.
        return error switch
        {
            TestClientException typed => typed.Code,
            LocalSourceDirtyException => TestClientCodes.LiveDirty,
            MaterializeFolderException or UnauthorizedAccessException => TestClientCodes.Folder,
            MaterializeVerifyException or InvalidDataException => TestClientCodes.Seed,
            HttpRequestException { StatusCode: HttpStatusCode.NotFound } => TestClientCodes.Unavailable,
            HttpRequestException or TaskCanceledException or TimeoutException => TestClientCodes.ChannelDown,
            IOException when win32 is 39 or 112
                || error.Message.StartsWith("Not enough free disk space", StringComparison.Ordinal)
                => TestClientCodes.Space,
            IOException when error.Message.StartsWith("Close all", StringComparison.Ordinal)
                => TestClientCodes.GameOpen,
            IOException when win32 is 32 or 33 => TestClientCodes.Busy,
            _ => TestClientCodes.Error,
        };
    }

    /// <summary>
    /// Removes an owned test copy, refusing — before the first deletion — when a
    /// game process has either installation's files open. Two steps: the
    /// launcher's own files are removed through the installation lock, which
    /// excludes a concurrent materialization and fails a second Remove with a
    /// gateable busy error; the folder itself is deleted last, only once empty,
    /// the lock file with it.
    /// </summary>
    public static int Remove(TestClientRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Checked before anything is touched so a folder not owned by this pair is never deleted.
        if (root.Inspect() == TestFolderState.Foreign)
        {
            throw new TestClientException(
                TestClientCodes.ForeignFolder, "The folder is not a BrarariaTest client of this Brararia folder.");
        }
        if (!Directory.Exists(root.Root))
        {
            return 0;
        }
        SafePaths.EnsureSafeFileSystemPath(root.Root);
        int removed = 0;
        using (GameInstallationLease.TryAcquire(root.Root)
                   ?? throw new TestClientException(
                       TestClientCodes.Busy, "Another launcher is using the BrarariaTest folder."))
        {
            if (PatchService.RunningGameClients() != 0)
            {
                GameLaunchService inspector = new(
                    new LauncherSettings { GameDirectory = root.Root });
                if (inspector.IsGameRunning())
                {
                    throw new TestClientException(
                        TestClientCodes.GameOpen, "BrarariaTest is running.");
                }
            }
            string[] entries = Directory.EnumerateFileSystemEntries(
                root.Root, "*", SearchOption.AllDirectories).ToArray();
            foreach (string entry in entries)
            {
                // Any link anywhere aborts before the first deletion, so removal never follows a
                // link outside the folder.
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new TestClientException(
                        TestClientCodes.Folder, "The BrarariaTest folder contains a filesystem link; remove it by hand.");
                }
            }
            string lockFile = Path.Combine(root.Root, ".brararia-install.lock");
            string marker = Path.Combine(root.Root, ClientMarker.FileName);
            foreach (string path in entries.Where(File.Exists)
                         .Where(path =>
                             !path.Equals(lockFile, StringComparison.OrdinalIgnoreCase)
                             && !path.Equals(marker, StringComparison.OrdinalIgnoreCase)))
            {
                // Clearing read-only first lets File.Delete succeed on such files.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                removed++;
            }
            // The marker goes after the other files, so an interrupted removal still leaves the
            // folder recognisable as owned.
            if (File.Exists(marker))
            {
                File.Delete(marker);
                removed++;
            }
            foreach (string directory in entries.Where(Directory.Exists)
                         .OrderByDescending(path => path.Length))
            {
                Directory.Delete(directory);
            }
        }
        // The lock leaves with the folder it guards.
        string lockLeftover = Path.Combine(root.Root, ".brararia-install.lock");
        // Deleted only after the lease is disposed, since the open lock file cannot be removed
        // while held.
        if (File.Exists(lockLeftover))
        {
            File.Delete(lockLeftover);
        }
        // The folder is removed only when empty; a file that appeared meanwhile leaves it in
        // place.
        if (!Directory.EnumerateFileSystemEntries(root.Root).Any())
        {
            Directory.Delete(root.Root);
        }
        return removed;
    }

    /// <summary>The staging volume the run needs, and whether the game volume cannot hold both sets.</summary>
    public static (long RequiredStagingBytes, bool GameVolumeTight) Space(
        TestClientRoot root, TestLiveList live, ClientDefaults? defaults, long peakStagingBytes,
        Func<string, long>? available = null)
    {
        available ??= InstallFolderRules.AvailableBytes;
        // checked throws OverflowException rather than wrapping; e.g. 10 GiB list + 3 GiB peak + 1
        // GiB working = 14 GiB required.
        long required = checked(live.List.TotalBytes + (defaults?.TotalBytes ?? 0)
            + peakStagingBytes + WorkingSpaceBytes);
        bool sameVolume = string.Equals(
            Path.GetPathRoot(root.RootPhysical), Path.GetPathRoot(root.LivePhysical),
            StringComparison.OrdinalIgnoreCase);
        long largest = live.List.Files.Count == 0
            ? 0L
            : live.List.Files.Max(f => f.Length);
        // Tight means that, after the required bytes, under twice the largest file remains; with a
        // 2 GiB largest file, 3 GiB left is tight.
        bool tight = sameVolume
            && available(root.LiveRoot) - required < 2L * largest;
        return (required, tight);
    }

    private static IEnumerable<MaterializeFile> ListedFiles(TestLiveList live) =>
        live.List.Files.Select(f => new MaterializeFile(
            f.Path, f.Length, f.Sha256, DefaultPolicy.Listed, null));

    private static IEnumerable<MaterializeFile> TestDefaults(ClientDefaults defaults) =>
        defaults.Files
            .Where(f => !InstallOnlyDefaults.Contains(f.Path, StringComparer.OrdinalIgnoreCase))
            .Select(f => new MaterializeFile(
                f.Path, f.Length, f.Sha256, DefaultPolicy.IfAbsent, defaults.FilesBase));

    private static readonly string[] InstallOnlyDefaults =
        ["launcher.settings.json", "Brararia-Terms.txt", "Brararia-Readme.txt"];

    private static ClientMarker Copied(ClientMarker marker, uint liveVersion) =>
        marker with
        {
            State = ClientMarkerState.Seeding,
            BaseLiveVersion = liveVersion,
            ListVersion = liveVersion,
            GenerationBase = null,
        };

    private static ClientMarker Sealed(ClientMarker marker, uint liveVersion, uint generation) =>
        marker with
        {
            State = ClientMarkerState.Sealed,
            BaseLiveVersion = liveVersion,
            ListVersion = liveVersion,
            GenerationBase = generation,
            TestOnlyPaths = [],
        };

    private static void RequireOwnMarker(
        TestClientRoot root, ClientMarker marker, ClientMarkerState? state)
    {
        ArgumentNullException.ThrowIfNull(marker);
        if (!root.OwnedBy(marker) || (state is not null && marker.State != state))
        {
            throw new TestClientException(
                TestClientCodes.ForeignFolder, "The BrarariaTest marker does not belong to this folder pair.");
        }
    }
}
