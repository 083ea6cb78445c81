using System.Net;
using System.Net.Http;

namespace Brararia.Launcher.Core;

/// <summary>
/// Machine-readable code a surface uses to pick the exact recovery for a BrarariaTest failure. The core
/// owns the recovery; the codes only let surfaces say which of them applies and never put it in different words.
/// </summary>
public static class TestClientCodes
{
    /// <summary>No space or drive for the copy; free space or choose another drive.</summary>
    public const string Space = "TEST-CLIENT-SPACE";
    /// <summary>The interrupted seed cannot continue; start again and clear the damaged copy.</summary>
    public const string Seed = "TEST-CLIENT-SEED";
    /// <summary>The live client is not at its installed version; let Brararia finish its updates, then prepare BrarariaTest again.</summary>
    public const string LiveDirty = "TEST-CLIENT-LIVE-DIRTY";
    /// <summary>The BrarariaTest channel is behind this test folder.</summary>
    public const string Rebuilding = "TEST-CLIENT-REBUILDING";
    /// <summary>The test credential failed; updates still install, but sign-in needs fresh terms.</summary>
    public const string ChannelDenied = "TEST-CLIENT-CHANNEL-DENIED";
    /// <summary>The BrarariaTest channel is temporarily unavailable; installed play is not licensed right now.</summary>
    public const string ChannelDown = "TEST-CLIENT-CHANNEL-DOWN";
    /// <summary>Brararia itself has no updater publication, so the copy cannot be prepared or updated.</summary>
    public const string Unavailable = "TEST-CLIENT-UNAVAILABLE";
    /// <summary>The arriving game executable was not the approved copy.</summary>
    public const string ExeNotApproved = "TEST-CLIENT-EXE-NOT-APPROVED";
    /// <summary>The BrarariaTest folder holds other files; empty it or choose another one.</summary>
    public const string ForeignFolder = "TEST-CLIENT-FOREIGN-FOLDER";
    /// <summary>The game is open; close it before BrarariaTest is updated.</summary>
    public const string GameOpen = "TEST-CLIENT-GAME-OPEN";
    /// <summary>The live client is busy with another motion; close its task, then come back.</summary>
    public const string Busy = "TEST-CLIENT-BUSY";
    /// <summary>The BrarariaTest folder cannot be used; choose another one.</summary>
    public const string Folder = "TEST-CLIENT-FOLDER";
    /// <summary>The BrarariaTest copy has not been finished yet; prepare it first.</summary>
    public const string NotPrepared = "TEST-CLIENT-NOT-PREPARED";
    public const string Error = "TEST-CLIENT-ERROR";
    /// <summary>The BrarariaTest channel does not yet offer this version's KR64 acceleration release.</summary>
    public const string Kr64Outdated = "TEST-CLIENT-KR64-OUTDATED";
    /// <summary>KR64 acceleration is temporarily unavailable; this BrarariaTest launch stays on-machine.</summary>
    public const string Kr64Unavailable = "TEST-CLIENT-KR64-UNAVAILABLE";
    /// <summary>This BrarariaTest copy cannot accept KR64 acceleration; restore the required protected figures and update again.</summary>
    public const string Kr64Xigncode = "TEST-CLIENT-KR64-XIGNCODE";

    /// <summary>
    /// This lists every code once. A new constant must also be added here or it is left out of
    /// anything that enumerates All.
    /// </summary>
    public static readonly string[] All =
    [
        Space, Seed, LiveDirty, Rebuilding, ChannelDenied, ChannelDown, Unavailable, ExeNotApproved,
        ForeignFolder, GameOpen, Busy, Folder, NotPrepared, Error, Kr64Outdated, Kr64Unavailable, Kr64Xigncode
    ];
}

/// <summary>
/// Code is one of the TestClientCodes values, and surfaces choose their recovery from it. The
/// message is only descriptive text.
/// </summary>
public sealed class TestClientException(string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public string Code { get; } = code;
}

/// <summary>The BrarariaTest client cannot be prepared from the live client as it stands.</summary>
public sealed class TestClientIncompatibleException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// The BrarariaTest channel's pinned constants and the check that a URL names one of the gated origin's objects.
/// </summary>
public static class TestChannelTrust
{
    /// <summary>The credential the gated origin checks before it streams the manifest or a patch.</summary>
    public const string ChannelClientId = "YOUR_TEST_CHANNEL_CLIENT_ID";
    /// <summary>The live client's file-list credential.</summary>
    public const string FileListClientId = "YOUR_TEST_FILES_CLIENT_ID";
    /// <summary>
    /// IsGated compares this against IdnHost ignoring case, so the host must be written in its
    /// ASCII form.
    /// </summary>
    public const string GatedHost = "dl.updates.example";
    public const string GatedPrefix = "/updates/solacetest/";
    public const string ManifestPath = GatedPrefix + "manifest.json";
    public const string PatchPrefix = GatedPrefix + "patch/";
    public const string FilesPrefix = GatedPrefix + "files/";
    /// <summary>The BrarariaTest client folder's default name.</summary>
    public const string DefaultFolderName = "BrarariaTest";
    /// <summary>The resource holding the Ed25519 public key the BrarariaTest channel manifest is signed against.</summary>
    public const string PublicKeyResource = "Brararia.TestChannelPublicKey";

    /// <summary>KR64 acceleration objects, published on the same gated BrarariaTest channel.</summary>
    public const string Kr64Prefix = GatedPrefix + "kr64/";
    /// <summary>
    /// The regex below spells these paths out literally. Renaming any prefix here needs the same
    /// change in GatedPath, or IsGated stops accepting the URL.
    /// </summary>
    public const string Kr64DescriptorPath = Kr64Prefix + "kr64.json";
    /// <summary>The credential the gated origin checks for KR64 objects.</summary>
    public const string Kr64ClientId = "YOUR_KR64_CLIENT_ID";

    // The sanctioned origin's sanctioned objects: the manifest plus paths the signed manifest could actually name.
    // Full anchoring, no wildcards, no trailing slash — a sibling object under the same prefix is NOT sanctioned.
    private static readonly System.Text.RegularExpressions.Regex GatedPath = new(
        "^/updates/solacetest/(manifest[.]json|patch/0x[0-9a-f]{8}-[0-9a-f]{32}[.]bin|files/client-files-0x[0-9a-f]{8}[.]json" +
        "|kr64/kr64[.]json|kr64/[0-9a-f]{64}[.]bin)$",
        System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>True only for an https URL on the exact gated host whose absolute path resolves inside the
    /// sanctioned prefix WITHOUT ever decoding, collapsing, or escaping it — <c>%2e%2e</c>, backslashes,
    /// and duplicate or dot segments are refused before the allow-list ever runs.</summary>
    public static bool IsGated(Uri? uri)
    {
        // Any port, user info, query or fragment is refused outright, so the only thing left to
        // vary is the path.
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort
            || !uri.IdnHost.Equals(GatedHost, StringComparison.OrdinalIgnoreCase)
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return false;
        // Refuse the RAW text itself first, so no encoded, doubled, or dot segment ever reaches the allow-list.
        string original = uri.OriginalString;
        // Only the text after "://" is scanned, so the scheme separator itself is never mistaken
        // for a doubled slash. With no "://" the whole string is scanned.
        int authority = original.IndexOf("://", StringComparison.Ordinal);
        string afterAuthority = authority < 0 ? original : original[(authority + 3)..];
        // These checks run on the raw text because Uri normalises AbsolutePath. A "/../" or
        // "%2e%2e" could collapse into a path that matches the allow-list while the text the
        // caller wrote points elsewhere.
        if (afterAuthority.Contains('%') || afterAuthority.Contains('\\') || afterAuthority.Contains("//", StringComparison.Ordinal)
            || afterAuthority.Contains("/./", StringComparison.Ordinal) || afterAuthority.Contains("/../", StringComparison.Ordinal)
            || afterAuthority.EndsWith("/.", StringComparison.Ordinal) || afterAuthority.EndsWith("/..", StringComparison.Ordinal))
            return false;
        // The pattern is fully anchored and its hex runs are fixed-length lowercase. For example
        // "patch/0x0000000a-" followed by 32 hex digits and ".bin" passes, while an uppercase
        // digit or a shorter run does not.
        return GatedPath.IsMatch(uri.AbsolutePath);
    }

    /// <summary>
    /// The path must equal ManifestPath exactly, so a gated patch, files or KR64 URL is refused
    /// here even though IsGated accepts it.
    /// </summary>
    public static bool IsManifestUrl(Uri? uri) => IsGated(uri) && uri!.AbsolutePath == ManifestPath;
}

/// <summary>
/// Everything the BrarariaTest channel operations need that the surfaces do not create themselves.
/// <para>Two HTTP surfaces: the gated one fetches the signed channel manifest, and the public one
/// fetches the Brararia file list, the client defaults, and the files they name.</para>
/// </summary>
public sealed record TestFlowContext(
    TestClientRoot Root,
    HttpClient PublicHttp,
    HttpClient GatedHttp,
    string LivePublicKey,
    string TestPublicKey,
    DownloadBandwidthLimiter Limiter,
    IProgress<PatchProgress> Progress,
    Func<CancellationToken, Task<bool>> TestInUseAsync);

/// <summary>What one BrarariaTest update moved. <see cref="ReAdmitted"/> is true only when this exact update changed the executable.</summary>
public sealed record TestUpdateResult(
    uint InstalledVersion,
    string ExecutableSha256,
    int AppliedVersions,
    bool ReAdmitted);

/// <summary>
/// The BrarariaTest core motions, testable without a renderer:
/// <list type="bullet">
/// <item><description><see cref="EnsureCopiedAsync"/> — first-time seed and interruption recovery (idempotent).</description></item>
/// <item><description><see cref="RebuildFromLiveAsync"/> — the live-client-driven rebuild;</description></item>
/// <item><description><see cref="PrepareForChannelAsync"/> — the zero-byte sign-in re-anchor and the readiness predicate.</description></item>
/// </list>
/// </summary>
public static class TestClientFlow
{
    // ------------------------------------------------------------------ seed and recovery

    /// <summary>
    /// Brings the test folder to a copied-and-valid state with no user decision:
    /// an empty folder is seeded; an interrupted seed resumes; an already copied live baseline or a sealed
    /// folder is a no-op; and a copy based on another live version rebuilds itself from the live client.
    /// </summary>
    public static async Task<ClientMarker> EnsureCopiedAsync(
        TestFlowContext context, LegacyManifest liveManifest, uint liveInstalled, CancellationToken token)
    {
        TestClientRoot root = context.Root;
        // Inspect runs before the marker is read, so a foreign folder is never read or written.
        TestFolderState state = root.Inspect();
        if (state == TestFolderState.Foreign)
            // A folder that holds another game's files is refused rather than acted on as if it were the test client's.
            throw new TestClientException(TestClientCodes.ForeignFolder, "The chosen BrarariaTest folder holds other files.");
        ClientMarker? marker = state == TestFolderState.Own ? root.ReadMarker() : null;

        // A sealed folder is returned as it is, even when its live base differs from
        // liveInstalled. Rebasing a sealed folder is left to PrepareForChannelAsync.
        if (marker?.State == ClientMarkerState.Sealed)
            return marker;
        // A copied folder is a no-op only while it is based on the same live version. Any other
        // base falls through to a rebuild plan.
        if (TestClientService.IsCopied(marker) && marker!.BaseLiveVersion == liveInstalled)
            return marker;

        // Both lists are fetched before anything is written, so a LiveDirty or Unavailable failure
        // leaves an empty folder with no marker.
        TestLiveList live = await FetchLiveAsync(context, liveManifest, liveInstalled, token);
        ClientDefaults defaults = await FetchDefaultsAsync(context, liveManifest, live, token);
        var space = TestClientService.Space(root, live, defaults, TestClientService.DefaultPeakStagingBytes);
        if (marker is null)
        {
            // The folder's own first committed object is the unsealed marker.
            Directory.CreateDirectory(root.Root);
            // The free-space check asks for the plan's whole required figure, so a seed that
            // cannot fit is refused before anything is copied.
            StorageCapacity.EnsureFree(root.Root, space.RequiredStagingBytes, "BrarariaTest copy");
            marker = TestClientService.SeedingMarker(root, DateTimeOffset.UtcNow);
            // The unsealed marker is written before any copied file, so a crash after this point
            // is seen as an interrupted seed and resumed rather than taken for a foreign folder.
            ClientMarker.WriteUnsealed(root.Root, marker);
        }

        // A marker that is already copied but on another base is rebuilt, never under a running
        // BrarariaTest. Otherwise the seed plan resumes from whatever the marker records.
        if (TestClientService.IsCopied(marker) && await context.TestInUseAsync(token))
            throw new TestClientException(TestClientCodes.GameOpen, "BrarariaTest is running.");
        var plan = TestClientService.IsCopied(marker)
            ? TestClientService.BuildRebuildPlan(root, live, marker)
            : TestClientService.BuildSeedPlan(root, live, defaults, marker!);
        await TestClientService.RunAsync(root, plan, TestClientService.Source(root, context.PublicHttp, defaults, context.Limiter),
            context.PublicHttp, context.Limiter, context.Progress, token);
        // After a successful run the marker must exist. Its absence is reported as a failed seed,
        // with the recovery to start over.
        return root.ReadMarker() ?? throw new TestClientException(TestClientCodes.Seed,
            "The BrarariaTest copy has no marker.");
    }

    /// <summary>
    /// Rebuilds the test copy from the CURRENT live client. A folder without a marker, or with an
    /// unfinished seed, is handed to <see cref="EnsureCopiedAsync"/> instead.
    /// </summary>
    public static async Task<ClientMarker?> RebuildFromLiveAsync(
        TestFlowContext context, LegacyManifest liveManifest, uint liveInstalled, CancellationToken token)
    {
        TestClientRoot root = context.Root;
        if (root.Inspect() == TestFolderState.Foreign)
            throw new TestClientException(TestClientCodes.ForeignFolder, "The BrarariaTest folder holds other files.");
        ClientMarker? marker = root.ReadMarker();
        // "&&" binds tighter than "||", so this reads as: no marker, or a seeding marker that is
        // not yet copied. Both cases go through the seed path instead.
        if (marker is null || marker.State == ClientMarkerState.Seeding && !TestClientService.IsCopied(marker))
            return await EnsureCopiedAsync(context, liveManifest, liveInstalled, token);
        TestLiveList live = await FetchLiveAsync(context, liveManifest, liveInstalled, token);
        // The in-use check comes after the live list is fetched and just before any bytes move, so
        // a game opened while the fetch was running is still caught.
        if (await context.TestInUseAsync(token))
            throw new TestClientException(TestClientCodes.GameOpen, "BrarariaTest is running.");
        // The source gets no client defaults here. A rebuild only draws on live files, unlike the
        // seed plan.
        await TestClientService.RunAsync(root, TestClientService.BuildRebuildPlan(root, live, marker),
            TestClientService.Source(root, context.PublicHttp, null, context.Limiter),
            context.PublicHttp, context.Limiter, context.Progress, token);
        return root.ReadMarker();
    }

    // ------------------------------------------------------------------ channel and readiness

    /// <summary>The gated origin's copy of the pinned manifest, through the gated surface only.</summary>
    public static async Task<TestChannelSnapshot> FetchChannelAsync(
        TestFlowContext context, Uri manifestUrl, CancellationToken token)
    {
        // The URL is checked before any request is made, so the gated credential is never sent to
        // any other URL.
        if (!TestChannelTrust.IsManifestUrl(manifestUrl))
            throw new InvalidDataException("The BrarariaTest channel URL is not the gated manifest.");
        try
        {
            var channel = new SignedChannel(context.GatedHttp);
            return TestChannelPolicy.ReadChannel(await channel.FetchTextAsync(
                manifestUrl, context.TestPublicKey, TestChannelTrust.ChannelClientId, token));
        }
        catch (Exception error) when (GatedChannelHandler.Map(error) is TestClientException mapped && !ReferenceEquals(mapped, error))
        {
            throw mapped;
        }
    }

    /// <summary>
    /// The readiness predicate plus its zero-byte re-anchor. A folder without a marker refuses (seed first).
    /// A sealed folder whose installed version lies within the channel's range is already ready; an older
    /// sealed folder is rebased; a copied folder is first rebuilt when its live base moved, then sealed.
    /// </summary>
    public static async Task<TestPreparation> PrepareForChannelAsync(
        TestFlowContext context, TestChannelSnapshot snapshot, LegacyManifest liveManifest,
        uint liveInstalled, CancellationToken token)
    {
        TestClientRoot root = context.Root;
        ClientMarker marker = root.ReadMarker()
            ?? throw new TestClientException(TestClientCodes.NotPrepared, "The BrarariaTest folder is not prepared.");
        LegacyManifest channel = snapshot.Channel;

        if (marker.State == ClientMarkerState.Sealed)
        {
            var installed = new PatchService(root.Root, context.PublicHttp);
            uint installedBase = installed.ReadInstalledVersion();
            // The check is inclusive at both ends. With a minimum of 10 and a latest of 14, an
            // installed version of 10 or 14 is already ready.
            if (installedBase >= channel.MinimumVersion && installedBase <= channel.LatestVersion)
                return TestPreparation.AlreadySealed;
            // A folder newer than the channel is never rolled back. The user waits for the channel
            // instead.
            if (installedBase > channel.LatestVersion)
                throw new TestClientException(TestClientCodes.Rebuilding,
                    "The BrarariaTest channel is behind this test folder.");
            // Older than the current manifest's own base: re-based with NO byte motion.
            TestLiveList rebasedLive = await FetchLiveAsync(context, liveManifest, liveInstalled, token);
            // A rebase is allowed only when the snapshot was built against this same live base,
            // since it moves no bytes and relies on the files already matching.
            TestChannelPolicy.RequireSameLiveBase(snapshot, liveInstalled, rebasedLive);
            if (await context.TestInUseAsync(token))
                throw new TestClientException(TestClientCodes.GameOpen, "BrarariaTest is running.");
            await TestClientService.RunAsync(root, TestClientService.BuildResetPlan(root, rebasedLive, marker, snapshot),
                TestClientService.Source(root, context.PublicHttp, null, context.Limiter), context.PublicHttp, context.Limiter,
                context.Progress, token);
            return TestPreparation.Rebased;
        }

        // An unfinished seed is refused rather than resumed, so readiness never starts a seed of
        // its own.
        if (!TestClientService.IsCopied(marker))
            throw new TestClientException(TestClientCodes.NotPrepared, "The BrarariaTest copy is not finished.");

        TestLiveList live = await FetchLiveAsync(context, liveManifest, liveInstalled, token);
        // The live-base check runs before any rebuild, so a snapshot for another live version
        // fails before the folder is touched.
        TestChannelPolicy.RequireSameLiveBase(snapshot, liveInstalled, live);
        bool rebuilt = false;
        if (marker.BaseLiveVersion != liveInstalled)
        {
            if (await context.TestInUseAsync(token))
                throw new TestClientException(TestClientCodes.GameOpen, "BrarariaTest is running.");
            await TestClientService.RunAsync(root, TestClientService.BuildRebuildPlan(root, live, marker),
                TestClientService.Source(root, context.PublicHttp, null, context.Limiter),
                context.PublicHttp, context.Limiter, context.Progress, token);
            // The rebuild rewrites the marker, so it is read again here. The seal plan must be
            // built from the new base, not the stale one.
            marker = root.ReadMarker()!;
            rebuilt = true;
        }

        await TestClientService.RunAsync(root, TestClientService.BuildSealPlan(root, marker, snapshot),
            TestClientService.Source(root, context.PublicHttp, null, context.Limiter),
            context.PublicHttp, context.Limiter, context.Progress, token);
        return rebuilt ? TestPreparation.RebuiltAndSealed : TestPreparation.Sealed;
    }

    public static Task<string> ExecutableHashAsync(TestClientRoot root, CancellationToken token)
        => SharedRelayWindows.HashAsync(SafePaths.Resolve(root.Root, "release/ge.exe"), token);

    /// <summary>
    /// A sign-in refusal against an executable that differs from the pinned one: its named recovery is
    /// replacing it. Any other error is returned unchanged.
    /// </summary>
    public static Exception MapTestAccessRefusal(Exception error, string testExecutableSha256, LegacyManifest pin)
    {
        // This depends on the exact message prefix. If that text changes, the refusal passes
        // through unchanged. An executable that matches the pin, or a pin with no ge.exe entry,
        // also passes through unchanged.
        if (error is InvalidOperationException
            && error.Message.StartsWith("Sign-in was refused", StringComparison.Ordinal)
            && pin.Integrity.TryGetValue("release/ge.exe", out string? pinned)
            && !pinned.Equals(testExecutableSha256, StringComparison.OrdinalIgnoreCase))
            return new TestClientException(
                TestClientCodes.ExeNotApproved,
                "The BrarariaTest game executable is not approved.", error);
        return error;
    }

    // ------------------------------------------------------------------ shared composition

    /// <summary>
    /// The fresh, verified live file list, which must match the live client's installed version.
    /// </summary>
    private static async Task<TestLiveList> FetchLiveAsync(
        TestFlowContext context, LegacyManifest liveManifest, uint liveInstalled, CancellationToken token)
    {
        TestLiveList live;
        try
        {
            live = await TestClientService.FetchLiveListAsync(
                new SignedChannel(context.PublicHttp), liveManifest, context.LivePublicKey, token);
        }
        catch (HttpRequestException error) when (error.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new TestClientException(TestClientCodes.Unavailable, "The Brararia file list is not published.", error);
        }
        // The live client's own installed version must equal the list's version. A client still
        // mid-update would otherwise seed a mixed copy.
        if (live.List.Version != liveInstalled)
            throw new TestClientException(TestClientCodes.LiveDirty,
                "Brararia must finish its updates before BrarariaTest is prepared.");
        return live;
    }

    private static async Task<ClientDefaults> FetchDefaultsAsync(
        TestFlowContext context, LegacyManifest liveManifest, TestLiveList live, CancellationToken token)
    {
        ClientDefaults defaults;
        try
        {
            defaults = await ClientDefaults.FetchAsync(new SignedChannel(context.PublicHttp), liveManifest, context.LivePublicKey, token);
            // Defaults that name a file already in the live list are rejected before any plan is
            // built.
            defaults.RequireNoOverlap(live.List);
            return defaults;
        }
        catch (HttpRequestException error) when (error.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new TestClientException(TestClientCodes.Unavailable, "The Brararia client defaults are not published.", error);
        }
    }

}
