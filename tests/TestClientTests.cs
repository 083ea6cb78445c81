/*
 * Tests the BrarariaTest client flow on a live client installed fresh from the fixture in each
 * test: copying live into a separate test folder, preparing and sealing it for the test channel,
 * rebuilding, removing, handling a changed game language, and refusing foreign folders, denied
 * tokens and unapproved executables. TestSessionAsync walks from live sign-in to a test-gateway
 * session whose token GatedChannelHandler presents to the gated channel.
 */
using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

[Collection("stand-in")]
public class TestClientTests(StandInFixture standIn)
{
    private static readonly Uri ChannelManifest = new(Brararia.Stubs.TestChannel.Base + "manifest.json");

    /// <summary>A live client installed from the stand-in, and its signed manifest.</summary>
    private async Task<(TempFolder Live, LegacyManifest Manifest)> LiveClientAsync()
    {
        // The caller disposes the returned folder; the manifest's Integrity map holds the hash of
        // each file.
        var offer = await InstallTests.OfferAsync(standIn.Http);
        var live = new TempFolder();
        await InstallTests.InstallAsync(live.Path, offer, standIn.Http);
        return (live, offer.Latest);
    }

    /// <summary>The BrarariaTest session token, through the live gateway's test access; the profile's pin.</summary>
    private async Task<(string Token, LauncherServerProfile Profile)> TestSessionAsync(string testGameSha256)
    {
        // Sign-in at the live gateway, test-server lookup and test access creation, then exchange
        // at the profile's own auth gateway, each step sending the same hardware identity and game
        // hash.
        var live = new AuthAdmissionClient(standIn.Http, new Uri("https://game-portal.example/gateway/"));
        var session = await live.SignInAsync(new SignInRequest("player", "brararia-secret", HardwareIdentity.Collect(), testGameSha256), default);
        var profile = await live.GetAvailableTestServerAsync(session, default);
        var access = await live.CreateTestAccessAsync(session, profile, HardwareIdentity.Collect(), testGameSha256, default);
        var test = await new AuthAdmissionClient(standIn.Http, new Uri(profile.AuthGatewayBaseUrl))
            .ExchangeTestAccessAsync(access, HardwareIdentity.Collect(), testGameSha256, default);
        Assert.True(test.DirectNative);
        return (test.SessionToken, profile);
    }

    /// <summary>
    /// Pairs the fixture client with a second client that sends the bearer through
    /// GatedChannelHandler; the last argument reports BrarariaTest as not in use.
    /// </summary>
    private TestFlowContext Context(TestClientRoot root, string bearer) => new(root, standIn.Http,
        new HttpClient(new GatedChannelHandler(() => bearer, standIn.Services.CreateHandler())),
        standIn.PublicKey, TestChannelKey.PublicKey, new DownloadBandwidthLimiter(), new Progress<PatchProgress>(),
        _ => Task.FromResult(false));

    [Fact]
    public async Task SeedPrepareRebuildAndRemoveLeaveTheLiveClientAlone()
    {
        var (live, manifest) = await LiveClientAsync();
        using var _ = live;
        using var test = new TempFolder();
        // The test root sits in its own temp folder, apart from live.
        var root = TestClientRoot.Create(live.Path, test["BrarariaTest"]);
        var (bearer, profile) = await TestSessionAsync(manifest.Integrity["release/ge.exe"]);
        var context = Context(root, bearer);
        // The profile's signed patch manifest, checked with the fixture key and update client id,
        // is the pin RequireIndependentClient later compares with the channel snapshot.
        var pinText = await new SignedChannel(standIn.Http).FetchTextAsync(new Uri(profile.PatchManifestUrl),
            standIn.PublicKey, profile.UpdateClientId);

        // A default the player changed in live comes from the store instead; player files come as they are.
        live.Write("release/serverlist_local.xml", "changed by the player");
        live.Write("release/user/keys.cfg", "player keys");
        // The copy takes serverlist_local.xml from the stored defaults, not live's changed file,
        // keeps keys.cfg as the player left it, and leaves the marker Seeding.
        var copied = await TestClientFlow.EnsureCopiedAsync(context, manifest, manifest.LatestVersion, default);
        Assert.Equal(File.ReadAllText(Path.Combine(StandInFixture.DataFolder, "defaults/release/serverlist_local.xml")),
            File.ReadAllText(Path.Combine(root.Root, "release/serverlist_local.xml")));
        Assert.Equal("player keys", File.ReadAllText(Path.Combine(root.Root, "release/user/keys.cfg")));
        Assert.Equal(ClientMarkerState.Seeding, copied.State);
        Assert.Equal(File.ReadAllText(live["release/ge.exe"]), File.ReadAllText(Path.Combine(root.Root, "release/ge.exe")));
        // Every live file's content, compared at the end to show nothing below changed live.
        var liveFiles = Directory.GetFiles(live.Path, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText);
        var snapshot = await TestClientFlow.FetchChannelAsync(context, TestChannelPolicy.ReadManifestUrl(pinText)!, default);
        TestChannelPolicy.RequireIndependentClient(profile, LegacyManifest.Parse(pinText), snapshot);
        // A copy whose live base moved is not rebuilt under a running BrarariaTest.
        ClientMarker.WriteUnsealed(root.Root, copied with { BaseLiveVersion = copied.BaseLiveVersion - 1, ListVersion = copied.ListVersion - 1 });
        // With TestInUseAsync answering true, the stale copy fails with GameOpen instead of
        // rebuilding.
        var open = await Assert.ThrowsAsync<TestClientException>(() => TestClientFlow.PrepareForChannelAsync(
            context with { TestInUseAsync = _ => Task.FromResult(true) }, snapshot, manifest, manifest.LatestVersion, default));
        Assert.Equal(TestClientCodes.GameOpen, open.Code);
        // Restoring the marker lets preparation seal the copy; a second call reports
        // AlreadySealed.
        ClientMarker.WriteUnsealed(root.Root, copied);
        Assert.Equal(TestPreparation.Sealed, await TestClientFlow.PrepareForChannelAsync(context, snapshot, manifest, manifest.LatestVersion, default));
        Assert.Equal(ClientMarkerState.Sealed, root.ReadMarker()!.State);
        Assert.Equal(TestPreparation.AlreadySealed, await TestClientFlow.PrepareForChannelAsync(context, snapshot, manifest, manifest.LatestVersion, default));
        // The sealed copy's executable hash equals the manifest's hash for release/ge.exe.
        Assert.Equal(manifest.Integrity["release/ge.exe"], await TestClientFlow.ExecutableHashAsync(root, default));

        // A rebuild from live restores a file the test copy lost.
        File.Delete(Path.Combine(root.Root, "release/data.txt"));
        await TestClientFlow.RebuildFromLiveAsync(context, manifest, manifest.LatestVersion, default);
        Assert.True(File.Exists(Path.Combine(root.Root, "release/data.txt")));

        // Remove returns a positive count and deletes the whole test root, leaving live's files as
        // snapshotted.
        Assert.True(TestClientService.Remove(root) > 0);
        Assert.False(Directory.Exists(root.Root));
        Assert.Equal(liveFiles, Directory.GetFiles(live.Path, "*", SearchOption.AllDirectories).ToDictionary(path => path, File.ReadAllText));
    }

    [Fact]
    public async Task TheChosenGameLanguageIsAppliedToLiveAndRestoredBeforeASeed()
    {
        var (live, manifest) = await LiveClientAsync();
        using var _ = live;
        using var test = new TempFolder();
        var context = Context(TestClientRoot.Create(live.Path, test["BrarariaTest"]), "");
        // The main window's language choice, then the live PLAY's pack step.
        Assert.True(GameLanguageStore.ForGame(live.Path).Save("ko"));
        var languages = new LanguagePackService(live.Path, standIn.Http);
        var catalog = await LanguagePackCatalog.FetchAsync(new SignedChannel(standIn.Http), manifest, standIn.PublicKey);
        // The applied ko pack changes live files, so copying is refused as TEST-CLIENT-LIVE-DIRTY.
        Assert.Equal(LanguageOutcome.Applied, await languages.EnsureAsync(catalog, manifest, languages.ChosenLanguage(), null));
        var dirty = await Assert.ThrowsAsync<TestClientException>(() =>
            TestClientFlow.EnsureCopiedAsync(context, manifest, manifest.LatestVersion, default));
        Assert.Equal("TEST-CLIENT-LIVE-DIRTY", dirty.Code);

        // BrarariaTest setup, rebuild and PLAY restore English in live first.
        Assert.True(await languages.HasAppliedPackAsync());
        // After RestoreEnglishAsync the same copy succeeds and leaves the marker Seeding.
        Assert.True(await languages.RestoreEnglishAsync());
        var copied = await TestClientFlow.EnsureCopiedAsync(context, manifest, manifest.LatestVersion, default);
        Assert.Equal(ClientMarkerState.Seeding, copied.State);
    }

    [Fact]
    public async Task ForeignAndNestedFoldersAndARefusedTokenAreRefused()
    {
        var (live, manifest) = await LiveClientAsync();
        using var _ = live;
        // A test root inside the live folder is refused when it is created.
        Assert.Throws<TestClientException>(() => TestClientRoot.Create(live.Path, live["BrarariaTest"]));
        using var other = new TempFolder();
        // A folder holding someone's file passes Create but is refused as ForeignFolder when
        // copying, and the file survives.
        other.Write("BrarariaTest/notes.txt", "someone else's");
        var root = TestClientRoot.Create(live.Path, other["BrarariaTest"]);
        // The channel refuses this 40-character bearer, which FetchChannelAsync reports as
        // TEST-CLIENT-CHANNEL-DENIED.
        var refused = Context(root, new string('x', 40));
        var error = await Assert.ThrowsAsync<TestClientException>(() =>
            TestClientFlow.EnsureCopiedAsync(refused, manifest, manifest.LatestVersion, default));
        Assert.Equal(TestClientCodes.ForeignFolder, error.Code);
        var denied = await Assert.ThrowsAsync<TestClientException>(() => TestClientFlow.FetchChannelAsync(refused, ChannelManifest, default));
        Assert.Equal("TEST-CLIENT-CHANNEL-DENIED", denied.Code);
        Assert.True(File.Exists(other["BrarariaTest/notes.txt"]));

        // A sign-in refused for an executable the pin does not approve names its recovery.
        var refusal = new InvalidOperationException("Sign-in was refused. Check your account details.");
        // A hash other than the manifest's ge.exe hash maps the refusal to ExeNotApproved; with
        // the manifest's own hash the same exception object is returned.
        Assert.Equal(TestClientCodes.ExeNotApproved,
            Assert.IsType<TestClientException>(TestClientFlow.MapTestAccessRefusal(refusal, new string('0', 64), manifest)).Code);
        Assert.Same(refusal, TestClientFlow.MapTestAccessRefusal(refusal, manifest.Integrity["release/ge.exe"], manifest));

        // A live archive the list does not name is moved aside, not deleted.
        live.Write("ge/extra.ipf", "a mod archive");
        // The signed live list does not name ge/extra.ipf, so it is found as unlisted, and moving
        // it aside puts it under _brararia_removed with its content intact.
        var list = (await TestClientService.FetchLiveListAsync(new SignedChannel(standIn.Http), manifest, standIn.PublicKey)).List;
        Assert.Equal(["ge/extra.ipf"], TestClientService.UnlistedLiveArchives(live.Path, list));
        TestClientService.MoveAsideLiveArchives(live.Path, list, ["ge/extra.ipf"]);
        Assert.Empty(TestClientService.UnlistedLiveArchives(live.Path, list));
        Assert.Contains(Directory.EnumerateFiles(live["_brararia_removed"], "*", SearchOption.AllDirectories),
            path => File.ReadAllText(path) == "a mod archive");
    }
}
