/*
 * Tests launcher logic that mostly runs without the network: the start-kind decision, text lookup
 * and fallback, mapping exceptions to support codes, support packages, service status, stored
 * preferences, BrarariaTest state from its marker, and detection of another running launcher. Only
 * the status test uses the fixture's services.
 */
using System.Net;
using System.Text;
using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

public class InstallEntryTests
{
    /// <summary>
    /// A marker from NewLiveInstall; cases that need another state or kind copy it with `with`.
    /// </summary>
    private static readonly ClientMarker Installing =
        ClientMarker.NewLiveInstall(1, new string('a', 64), DateTimeOffset.UnixEpoch, false);

    /// <summary>
    /// Fixes the root at /games/brararia and fakes file existence: a path exists when it ends with
    /// one of the given names.
    /// </summary>
    private static StartDecision Decide(string[] args, string[] files, Func<string, ClientMarker?> marker) =>
        InstallEntry.Decide("/games/brararia", args, path => files.Any(file => path.EndsWith(file)), marker);

    [Fact]
    public void EachStartKindIsChosenInOrder()
    {
        // --uninstall wins even though saved settings are present.
        Assert.Equal(StartKind.Uninstall, Decide(["--uninstall"], ["launcher.settings.json"], _ => null).Kind);
        // Saved settings give Main even with an install marker present.
        Assert.Equal(StartKind.Main, Decide([], ["launcher.settings.json"], _ => Installing).Kind);
        // An executable, a marker and --install-continue resume at the fixed root with Continue
        // set.
        var resume = Decide(["--install-continue"], ["ge.exe"], _ => Installing);
        Assert.Equal((StartKind.InstallResume, "/games/brararia", true), (resume.Kind, resume.Root, resume.Continue));
        // The same files with an Installed marker are adopted instead.
        Assert.Equal(StartKind.InstallAdopt, Decide([], ["ge.exe"], _ => Installing with { State = ClientMarkerState.Installed }).Kind);
        Assert.Equal(StartDecision.Main, Decide(["--preview"], [], _ => null));
        // --install-continue with nothing on disk falls back to choosing a folder, with no root
        // and Continue false.
        Assert.Equal(new StartDecision(StartKind.InstallChoose, null, false), Decide(["--install-continue"], [], _ => null));
        // A damaged marker counts as none.
        Assert.Equal(StartKind.InstallAdopt, Decide([], ["ge.exe"], _ => throw new InvalidDataException()).Kind);
    }
}

public class UiTextTests
{
    [Fact]
    public void TextTakesArgumentsAndFallsBackToEnglishThenTheKey()
    {
        // SetLanguage changes shared static state, so finally restores English for the other
        // tests.
        UiText.SetLanguage("KO");
        try
        {
            Assert.Equal("ko", UiText.LanguageCode);
            // Korean gives this key's English text with the argument filled in, and an unknown key
            // comes back as itself.
            Assert.Equal("Brararia was removed from C:\\Games.", UiText.T("Uninstall.done", "C:\\Games"));
            Assert.Equal("No.such.key", UiText.T("No.such.key"));
            // A known failure code has its own title; an unknown one falls to the generic title.
            Assert.Equal("Two game clients are already running",
                UiText.FailureTitle(new LauncherFailure("GAME-LIMIT", "", "")));
            Assert.Equal("The game could not start", UiText.FailureTitle(new LauncherFailure("SOMETHING-NEW", "", "")));
            // A repair or update that fails in the installer reads the install window's texts.
            var offline = SupportDiagnostics.Describe(new ClientInstallException(InstallCodes.Offline, "down"), LauncherActivity.Update);
            Assert.Equal(("The update service cannot be reached", "Check your internet connection, then try again."),
                (UiText.FailureTitle(offline), UiText.FailureGuidance(offline)));
        }
        finally
        {
            UiText.SetLanguage("en");
        }
        // An unsupported code normalizes to en; TryResolveKey knows Play.start but not PLAY.
        Assert.Equal("en", LauncherTextCatalog.NormalizeLanguage("xx"));
        Assert.True(LauncherTextCatalog.TryResolveKey("Play.start", out _));
        Assert.False(LauncherTextCatalog.TryResolveKey("PLAY", out _));
    }
}

public class SupportDiagnosticsTests
{
    [Fact]
    public void DescribeAppliesItsRulesInOrder()
    {
        // An IOException with this HResult is reported as FILE-LOCKED, while one without it takes
        // the activity's code: UPDATE-IO during Update, SIGNIN-SERVICE during SignIn.
        var locked = new IOException("locked", unchecked((int)0x80070020));
        Assert.Equal("FILE-LOCKED", SupportDiagnostics.Describe(locked, LauncherActivity.Update).Code);
        Assert.Equal("UPDATE-IO", SupportDiagnostics.Describe(new IOException("io"), LauncherActivity.Update).Code);
        Assert.Equal("SIGNIN-SERVICE", SupportDiagnostics.Describe(new IOException("io"), LauncherActivity.SignIn).Code);
        // InvalidDataException also splits by activity: GAME-VERIFY while launching, UPDATE-VERIFY
        // while updating.
        Assert.Equal("GAME-VERIFY", SupportDiagnostics.Describe(new InvalidDataException(), LauncherActivity.Launch).Code);
        Assert.Equal("UPDATE-VERIFY", SupportDiagnostics.Describe(new InvalidDataException(), LauncherActivity.Update).Code);
        // The relay's Limit failure is GAME-LIMIT only during Launch; under Other it becomes
        // LAUNCHER-ERROR.
        var relay = new GameRelayLaunchException(GameRelayLaunchFailure.Limit);
        Assert.Equal("GAME-LIMIT", SupportDiagnostics.Describe(relay, LauncherActivity.Launch).Code);
        Assert.Equal("LAUNCHER-ERROR", SupportDiagnostics.Describe(relay, LauncherActivity.Other).Code);
        Assert.Equal("UPDATE-OTHER-LAUNCHER", SupportDiagnostics.Describe(new AnotherLauncherUpdateException(), LauncherActivity.Update).Code);
        // The relay that carried a running game is lost.
        Assert.Equal("GAME-RELAY", SupportDiagnostics.Describe(
            new InvalidOperationException("The authorized game relay is unavailable."), LauncherActivity.Launch).Code);
        Assert.Equal("TEST-CLIENT-VERSION", SupportDiagnostics.Describe(new TestClientIncompatibleException("old"), LauncherActivity.Launch).Code);
    }

    [Fact]
    public void PackageHoldsOnlyExpectedValues()
    {
        using var folder = new TempFolder();
        var snapshot = new LauncherDiagnosticSnapshot(DateTimeOffset.UtcNow, "1.0.0", "10.0.19045", "Launch", "GAME-LIMIT",
            "0x01000001", true, true, false);
        SupportDiagnostics.WritePackage(folder["ok.zip"], snapshot);
        using (var zip = System.IO.Compression.ZipFile.OpenRead(folder["ok.zip"]))
            Assert.Equal(["report.json", "README.txt"], zip.Entries.Select(entry => entry.FullName));
        // A path in ErrorCode or a number as Activity makes WritePackage throw, and no partial
        // bad.zip remains afterwards.
        Assert.Throws<InvalidDataException>(() => SupportDiagnostics.WritePackage(folder["bad.zip"], snapshot with { ErrorCode = "C:\\Users\\me" }));
        Assert.Throws<InvalidDataException>(() => SupportDiagnostics.WritePackage(folder["bad.zip"], snapshot with { Activity = "7" }));
        Assert.False(File.Exists(folder["bad.zip"]));
    }
}

[Collection("stand-in")]
public class ServiceStatusTests(StandInFixture standIn)
{
    private static readonly Uri Gateway = new("https://game-portal.example/gateway/");

    [Fact]
    public async Task TheStandInStatusIsReadAndABadAnswerIsUnknown()
    {
        var status = await ServiceStatusClient.FetchAsync(standIn.Http, Gateway, default);
        Assert.Equal("SERVER · ONLINE", status.Label);
        // A body with only state, and one whose checkedAtUtc is 20000 characters long, are each
        // read as unknown.
        foreach (var body in new[] { "{\"state\":\"online\"}", "{\"state\":\"online\",\"login\":\"x\",\"zones\":\"x\",\"checkedAtUtc\":\"" + new string('x', 20000) + "\"}" })
        {
            using var http = new HttpClient(new ReplacingHandler(standIn.Services.CreateHandler(), body));
            Assert.Equal("unknown", (await ServiceStatusClient.FetchAsync(http, Gateway, default)).State);
        }
        // A plain http gateway address also gives unknown rather than an exception.
        Assert.Equal("unknown", (await ServiceStatusClient.FetchAsync(standIn.Http, new Uri("http://game-portal.example/gateway/"), default)).State);
    }

    private sealed class ReplacingHandler(HttpMessageHandler inner, string body) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Keeps the real response's status and headers and swaps in the given body, so FetchAsync
        /// meets a normal answer with chosen content.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            response.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return response;
        }
    }
}

public class PreferencesAndTestStateTests
{
    [Fact]
    public void PreferencesRoundTripAndADamagedFileReadsAsDefaults()
    {
        using var folder = new TempFolder();
        var store = new PlayerPreferencesStore(folder.Path);
        // Without a file Load returns en and false; zh-tw saved comes back as zh-TW, so the code
        // is normalized.
        Assert.Equal(new PlayerPreferences("en", false), store.Load());
        Assert.True(store.Save(new PlayerPreferences("zh-tw", true)));
        Assert.Equal(new PlayerPreferences("zh-TW", true), store.Load());
        // A truncated file loads as defaults instead of throwing.
        folder.Write("preferences.json", "{\"version\":1,\"languageCode\":");
        Assert.Equal(new PlayerPreferences("en", false), store.Load());
    }

    [Fact]
    public void TestClientStateFollowsItsMarker()
    {
        // A Test-kind marker in Seeding; no marker is NotPrepared, Seeding without a base live
        // version is Incomplete, with one Copied, and Sealed is Ready.
        var seeding = ClientMarker.NewLiveInstall(1, new string('a', 64), DateTimeOffset.UnixEpoch, false)
            with { Kind = ClientKind.Test, State = ClientMarkerState.Seeding };
        Assert.Equal(TestLocalStateKind.NotPrepared, TestLocalState.Of(null));
        Assert.Equal(TestLocalStateKind.Incomplete, TestLocalState.Of(seeding with { BaseLiveVersion = null }));
        Assert.Equal(TestLocalStateKind.Copied, TestLocalState.Of(seeding with { BaseLiveVersion = 1 }));
        Assert.Equal(TestLocalStateKind.Ready, TestLocalState.Of(seeding with { State = ClientMarkerState.Sealed }));
    }

    [Fact]
    public void AnotherRunningLauncherIsSeenUntilItEnds()
    {
        using var folder = new TempFolder();
        // Acquire holds this launcher's lock in the folder; a second file held open with
        // FileShare.None counts as another instance only until its stream is disposed.
        using var mine = InstanceLease.Acquire(folder.Path);
        Assert.False(mine.HasOtherInstances());
        var other = new FileStream(folder["other.lock"], FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        Assert.True(mine.HasOtherInstances());
        other.Dispose();
        Assert.False(mine.HasOtherInstances());
    }
}
