/*
 * Builds its whole interface in code in the constructor, reads the launcher settings from the
 * install root, and sends every button through RunAsync, which allows one action at a time under a
 * shared CancellationTokenSource that closing the window cancels. Startup fetches the signed
 * manifest chain and keeps its last entry in _manifest, which sign-in, PLAY, updates, repair and
 * the BrarariaTest actions all read. Signing in stores the gateway and session together and starts
 * a one-minute heartbeat. PLAY starts either the live game, sharing one local relay and
 * server-list lease counted across live games, or the BrarariaTest copy through a shared relay
 * registered with a separate test session. Each shown failure records its activity and code, which
 * the diagnostics export includes.
 */
#pragma warning disable CA1416
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brararia.Launcher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Brararia.Launcher;

/// <summary>
/// The installed launcher's window: language, service status, news, sign-in, PLAY (live or
/// BrarariaTest), updates, repair, the BrarariaTest client, chat and diagnostics. Every action
/// runs through RunAsync, which shows its progress and describes its failure.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Gold is the default text colour of the window, labels and secondary buttons; Problem colours
    /// the error title and Muted the detail line.
    /// </summary>
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(233, 212, 161));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(182, 173, 155));
    private static readonly Brush Problem = new SolidColorBrush(Color.FromRgb(229, 154, 137));
    /// <summary>
    /// Recorded as the last realm when PLAY chooses BrarariaTest ("brararia" otherwise); comparing
    /// against it preselects the test server in the next selection dialog.
    /// </summary>
    private const string TestRealm = "solacetest";

    /// <summary>
    /// Normalized once so that every registry lookup keyed by the install root gets the same
    /// string, whether or not the given root ended in a separator.
    /// </summary>
    private readonly string _root;
    private readonly LauncherSettings _settings;
    private readonly HttpClient _http;
    private readonly Version _version;
    /// <summary>
    /// One limiter shared by language packs, self-update, repair and BrarariaTest downloads.
    /// </summary>
    private readonly DownloadBandwidthLimiter _limiter = new();
    private readonly PlayerPreferencesStore _preferences = new();
    private readonly SavedAccountNamesStore _accounts = new();
    private readonly ClientRegistryStore _store = new();
    private readonly ComboBox _language, _account;
    private readonly PasswordBox _password = new() { MinWidth = 160, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock _serviceStatus = Text(12), _signedIn = Text(12), _standing = Text(12);
    private readonly TextBlock _status = Text(13), _detail = Text(12), _errorTitle = Text(14), _errorHelp = Text(12);
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 100, Height = 12, Margin = new Thickness(0, 6, 0, 4) };
    private readonly WebView2 _news = new() { MinHeight = 360, MinWidth = 480 };
    private readonly IEconomyBrowserSurface _newsSurface;
    /// <summary>
    /// Started by a successful sign-in and stopped by SignedOut or by closing the window.
    /// </summary>
    private readonly DispatcherTimer _heartbeat = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Every button made by Action, so RunAsync can disable all of them while one action runs.
    /// </summary>
    private readonly List<Button> _actions = [];
    private readonly Button _signIn, _signOut, _play;
    /// <summary>
    /// Holds the baseline until a signed chain is fetched; _manifestVerified stays false until
    /// then.
    /// </summary>
    private LegacyManifest _manifest = UpdateTrust.Baseline;
    /// <summary>
    /// _gateway and _session are set together on sign-in and cleared together by SignedOut;
    /// HeartbeatAsync and PLAY need both.
    /// </summary>
    private AuthAdmissionClient? _gateway;
    private SignInResponse? _session;
    private SharedGameRelayClient? _testRelay;
    /// <summary>
    /// The BrarariaTest session token; the gated channel client made in TestContext reads it
    /// through a callback, so it must be set before that client is used.
    /// </summary>
    private string? _testToken;
    /// <summary>
    /// Non-null exactly while RunAsync runs an action; it blocks re-entry and is what Closing
    /// cancels.
    /// </summary>
    private CancellationTokenSource? _operation;
    // The activity and code of the last failure, and whether a signed manifest was fetched and
    // verified: what the diagnostics export records.
    private LauncherActivity _activity = LauncherActivity.Startup;
    private string? _lastCode;
    private bool _manifestVerified;
    // The live relay and server list are shared by the live games this window started, until the
    // last one exits.
    private LocalGameRelay? _liveRelay;
    private GameServerListLease? _liveLease;
    /// <summary>
    /// Live games started with a session whose exit has not yet been released by
    /// ReleaseLiveGameAsync.
    /// </summary>
    private int _liveGames;

    internal MainWindow(string root)
    {
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A missing file or invalid JSON throws out of the constructor; JSON that is literally
        // null throws InvalidDataException instead of leaving settings null.
        _settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllBytes(Path.Combine(_root, ClientDefaults.SettingsPath)),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("The launcher settings are empty.");
        // "." and every other relative game folder are the launcher's own folder or below it.
        _settings.GameDirectory = Path.GetFullPath(Path.Combine(_root, _settings.GameDirectory));
        var services = InstallServices.CreateDefault();
        _http = services.Http;
        _version = services.SelfVersion;
        // Wraps the news WebView2 so PLAY can hide and suspend it while a game runs.
        _newsSurface = new NewsSurface(_news);

        Width = 1000;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(17, 22, 17));
        Foreground = Gold;
        FontFamily = new FontFamily("Segoe UI");
        // A failure to load the icon is ignored and the window keeps the default icon.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/brararia.ico", UriKind.Absolute)); } catch { }
        UiText.Bind(this, TitleProperty, "Main.title");

        // Items come from GameLanguages.All, the selected value is each item's Code and the shown
        // text its NativeName, starting on the current interface language.
        _language = new ComboBox
        {
            ItemsSource = GameLanguages.All, SelectedValuePath = "Code", DisplayMemberPath = "NativeName",
            SelectedValue = UiText.LanguageCode, MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Right,
        };
        _language.SelectionChanged += (_, _) =>
        {
            // A selection that is not a string code falls back to English.
            UiText.SetLanguage(_language.SelectedValue as string ?? GameLanguages.English);
            // The record is copied with only the language fields changed, so other stored
            // preferences are kept; LanguageChosen marks that the player picked one.
            _preferences.Save(_preferences.Load() with { LanguageCode = UiText.LanguageCode, LanguageChosen = true });
            // The game's language follows, so the next PLAY applies its pack.
            GameLanguageStore.ForGame(_settings.GameDirectory).Save(UiText.LanguageCode);
        };
        // Editable so a new account name can be typed; the list holds names remembered after
        // earlier successful sign-ins.
        _account = new ComboBox { IsEditable = true, ItemsSource = _accounts.Load(), MinWidth = 160, Margin = new Thickness(0, 4, 0, 4) };
        _signIn = Action("Main.signIn", LauncherActivity.SignIn, SignInAsync, primary: true);
        _signOut = Action("Main.signOut", LauncherActivity.Account, SignOutAsync);
        _play = Action("Play.start", LauncherActivity.Launch, PlayAsync, primary: true);
        _play.FontSize = 20;
        // Opens outside the launcher the page the panel currently shows, or the configured news
        // address when the panel has no source yet.
        var news = Action("Main.news", LauncherActivity.Other, _ =>
        {
            OpenExternal(EmbeddedBrowserPolicy.PublicPanelAddress(_news.Source?.AbsoluteUri ?? _settings.NewsUrl));
            return Task.CompletedTask;
        });
        var chat = Action("Main.chat", LauncherActivity.Other, _ =>
        {
            ChatWindow.ShowOrActivate(OpenExternal);
            return Task.CompletedTask;
        });

        // Order of the side column, top to bottom: account fields, sign-in row, session and
        // standing text, PLAY, then maintenance and help actions.
        var side = new StackPanel { Width = 280, Margin = new Thickness(0, 0, 20, 0) };
        foreach (var element in new UIElement[]
                 {
                     Label("Main.account"), _account, Label("Main.password"), _password, Row(_signIn, _signOut), _signedIn, _standing, _play,
                     Action("Main.checkUpdates", LauncherActivity.Update, CheckUpdatesAsync),
                     Action("Main.gameSettings", LauncherActivity.Settings, _ =>
                     {
                         // The value OpenSettings returns is disposed straight away; the action
                         // finishes as soon as it returns.
                         new GameLaunchService(_settings).OpenSettings().Dispose();
                         return Task.CompletedTask;
                     }),
                     Action("Main.connection", LauncherActivity.Other, CheckConnectionAsync),
                     Action("Main.repair", LauncherActivity.Update, RepairAsync),
                     Action("Main.testClient", LauncherActivity.Settings, SetUpTestClientAsync),
                     Action("Main.testRebuild", LauncherActivity.Settings, token => TestClientActionAsync(TestClientAction.Rebuild, token)),
                     Action("Main.testRemove", LauncherActivity.Settings, token => TestClientActionAsync(TestClientAction.Remove, token)),
                     chat, news, Action("Main.diagnostics", LauncherActivity.Other, ExportDiagnosticsAsync),
                 })
            side.Children.Add(element);
        // The language picker docks right and the service status takes the rest of the top row.
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(_language, Dock.Right);
        top.Children.Add(_language);
        top.Children.Add(_serviceStatus);
        // The side column docks left and the news panel fills the remaining width.
        var middle = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        middle.Children.Add(side);
        middle.Children.Add(_news);
        _errorTitle.Foreground = Problem;
        _detail.Foreground = Muted;
        var layout = new StackPanel { Margin = new Thickness(24, 18, 24, 18) };
        // Status, progress, detail and the two error lines sit below both panels, under the whole
        // width.
        foreach (var element in new UIElement[] { top, middle, _status, _progress, _detail, _errorTitle, _errorHelp })
            layout.Children.Add(element);
        Content = new ScrollViewer { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // HeartbeatAsync runs outside RunAsync, so a heartbeat never disables the buttons and
        // catches its own failures.
        _heartbeat.Tick += async (_, _) => await HeartbeatAsync();
        // Startup runs through RunAsync like any button, so its failures are described the same
        // way and the buttons stay disabled until it ends.
        Loaded += async (_, _) => await RunAsync(LauncherActivity.Startup, LoadAsync);
        // Cancels any running action; RunAsync swallows the cancellation it caused.
        Closing += (_, _) => _operation?.Cancel();
        Closed += async (_, _) =>
        {
            _heartbeat.Stop();
            await CloseTestRelayAsync();
        };
        // Sets the signed-out text and disables sign-out before anything has loaded.
        ShowSignedIn();
    }

    /// <summary>
    /// A configured manifest address that the legacy mapping turns into null falls back to the live
    /// root manifest.
    /// </summary>
    private Uri ManifestUri => new(LauncherDomains.MapLegacy(_settings.PatchManifestUrl) ?? ClientInstaller.LiveRootManifestUrl);

    /// <summary>
    /// Progress&lt;T&gt; captures the synchronization context current at construction, so reading
    /// this on the UI thread makes ShowProgress run there; each read creates a new instance.
    /// </summary>
    private Progress<PatchProgress> Progress => new(ShowProgress);

    /// <summary>The signed chain, then the service status and the news panel.</summary>
    private async Task LoadAsync(CancellationToken token)
    {
        // The manifest comes first because the status lookup needs its admission address; if the
        // fetch throws, neither status nor news is loaded.
        await RefreshManifestAsync(token);
        var status = _manifest.AdmissionBaseUri is { } admission
            ? await ServiceStatusClient.FetchAsync(_http, admission, token)
            : ServiceStatusSnapshot.Unknown;
        _serviceStatus.Text = status.Label;
        _serviceStatus.ToolTip = status.Description;
        await LoadNewsAsync();
    }

    private async Task RefreshManifestAsync(CancellationToken token)
    {
        // The chain is verified with the update key and client id; its last entry is the one used,
        // and only a fetch that returns sets _manifestVerified.
        _manifest = (await new SignedChannel(_http).FetchChainAsync(ManifestUri, UpdateTrust.PublicKey, _settings.UpdateClientId, token))[^1];
        _manifestVerified = true;
    }

    private async Task LoadNewsAsync()
    {
        // A news address that is not approved hides the panel without creating a browser
        // environment.
        if (!EmbeddedBrowserPolicy.IsApprovedStartPage(_settings.NewsUrl))
        {
            _news.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            // The browser keeps its data in its own News folder under the launcher's local data.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrarariaLauncher", "News"));
            await _news.EnsureCoreWebView2Async(environment);
            EmbeddedBrowserSecurity.Configure(_news.CoreWebView2);
            // The load callback uses Hidden, keeping the panel's space, while setup failures use
            // Collapsed, which removes it.
            EmbeddedBrowserSecurity.ConfigureNavigation(_news.CoreWebView2, _settings.NewsUrl, OpenExternal,
                loaded => _news.Visibility = loaded ? Visibility.Visible : Visibility.Hidden);
            _news.Source = new Uri(_settings.NewsUrl!);
        }
        catch (Exception)
        {
            // A missing WebView2 runtime leaves the launcher usable without its news.
            _news.Visibility = Visibility.Collapsed;
        }
    }

    private async Task SignInAsync(CancellationToken token)
    {
        var account = _account.Text.Trim();
        // Without an admission address in the manifest, sign-in stops before any request is made.
        var gateway = new AuthAdmissionClient(_http, _manifest.AdmissionBaseUri
            ?? throw new InvalidDataException("The update channel names no sign-in service."));
        // The game files are checked before credentials are sent, and the resulting hash travels
        // with the sign-in request.
        var gameSha256 = await GameIntegrityService.VerifyAsync(_settings.GameDirectory, _settings.Executable, _manifest, token);
        var session = await gateway.SignInAsync(new SignInRequest(account, _password.Password, HardwareIdentity.Collect(), gameSha256), token);
        // The password is cleared, and the account remembered, only after a successful sign-in; a
        // failed one leaves both for a retry.
        _password.Clear();
        _accounts.Remember(account);
        _account.ItemsSource = _accounts.Load();
        (_gateway, _session) = (gateway, session);
        _heartbeat.Start();
        ShowSignedIn();
        // Standing is shown only with one or more active strikes; the shown date falls back to now
        // and the note to empty text.
        if (await gateway.GetStandingAsync(session, token) is { ActiveStrikes: > 0 } standing)
            UiText.SetText(_standing, "Main.strikes", standing.ActiveStrikes,
                AccountStandingPolicy.ShownStrikeDate(standing) ?? DateTimeOffset.UtcNow, standing.Note ?? "");
    }

    private async Task SignOutAsync(CancellationToken token)
    {
        // The BrarariaTest relay is closed first, since it runs under this session.
        await CloseTestRelayAsync();
        // The pair is captured before SignedOut clears the fields, so the launcher shows signed
        // out even when revoking the session then fails.
        var (gateway, session) = (_gateway, _session);
        SignedOut();
        if (gateway is not null && session is not null)
            await gateway.RevokeAsync(session, token);
    }

    private void SignedOut()
    {
        // The test token goes with the session, so the gated channel has no token until a new test
        // session.
        _heartbeat.Stop();
        (_gateway, _session, _testToken) = (null, null, null);
        _standing.Text = "";
        ShowSignedIn();
    }

    private void ShowSignedIn()
    {
        if (_session is { } session) UiText.SetText(_signedIn, "Main.signedIn", session.MemberId);
        else UiText.SetText(_signedIn, "Main.signedOut");
        // Sign-out is only enabled while a session exists.
        _signOut.IsEnabled = _session is not null;
    }

    /// <summary>
    /// Keeps the session alive; a rejected one signs the player out and says why. Any other
    /// failure is shown and the player stays signed in.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        // Returns silently when nobody is signed in.
        if (_gateway is not { } gateway || _session is not { } session) return;
        try
        {
            // Not tied to an action's token, because the heartbeat runs outside RunAsync and
            // nothing would cancel it.
            await SessionHeartbeatPolicy.SendAsync(token => gateway.HeartbeatAsync(session, token), CancellationToken.None);
        }
        catch (AdmissionSessionRejectedException error)
        {
            SignedOut();
            // A rejected session is reported as a sign-in failure, any other heartbeat failure as
            // an account failure.
            ShowFailure(error, LauncherActivity.SignIn);
        }
        catch (Exception error)
        {
            ShowFailure(error, LauncherActivity.Account);
        }
    }

    private async Task PlayAsync(CancellationToken token)
    {
        var session = _session;
        // Without a session PLAY proceeds only when the settings do not require launcher sign-in.
        if (session is null && _settings.RequireLauncherAuthentication)
            throw new AdmissionSessionRejectedException();
        var test = _store.FindTestClient(_root);
        var useTest = false;
        // The live/test choice is asked only when a BrarariaTest folder is recorded for this root
        // and a session exists; otherwise the live game starts.
        if (test is not null && session is not null)
        {
            var state = TestLocalState.Of(TestClientRoot.Create(_root, test.TestRoot).ReadMarker());
            var choice = new ServerSelectionDialog(this, test.LastRealm == TestRealm, UiText.T("Test.state." + state), test.Kr64Client);
            // Cancelling the dialog starts nothing.
            if (choice.ShowDialog() != true) return;
            useTest = choice.TestSelected;
            _store.RecordLastRealm(_root, useTest ? TestRealm : "brararia");
            // The KR64 choice is recorded only when the dialog reports one.
            if (choice.Kr64Chosen is bool kr64) _store.RecordKr64Client(_root, kr64);
        }
        // useTest can only be true when both test and session are non-null, which the
        // null-forgiving operators rely on.
        var game = useTest
            ? await StartTestGameAsync(session!, TestClientRoot.Create(_root, test!.TestRoot), token)
            : await StartLiveGameAsync(session, token);
        UiText.SetText(_status, "Main.playing");
        // The news panel sleeps while the game runs; the launcher stays usable.
        _newsSurface.SetEconomyVisibility(hidden: true);
        // True only when the browser was initialized and actually suspended, which decides whether
        // it is resumed later.
        var suspended = await _newsSurface.SuspendAsync();
        // PLAY returns once the game starts, so RunAsync re-enables the buttons while it runs;
        // this continuation waits on a pool thread and marshals the cleanup back to the
        // dispatcher.
        _ = game.WaitForExitAsync().ContinueWith(_ => Dispatcher.BeginInvoke(() =>
        {
            game.Dispose();
            if (suspended) _newsSurface.Resume();
            _newsSurface.SetEconomyVisibility(hidden: false);
            _status.Text = "";
        }), TaskScheduler.Default);
    }

    /// <summary>How the signed channel's game endpoint answers from here.</summary>
    private async Task CheckConnectionAsync(CancellationToken token)
    {
        // Does nothing when the signed manifest names no endpoint to check.
        if (_manifest.ConnectionCheckEndpoint is not { } endpoint) return;
        var result = (await new GameConnectionChecker().CheckAsync([endpoint], token)).Endpoints[0];
        // A TCP result without a time is shown as 0 ms.
        UiText.SetText(_status, "Main.connectionResult", endpoint.Label, result.Tcp.Outcome, result.Tcp.Milliseconds ?? 0, result.Ping.Replies, result.Ping.Attempts);
    }

    /// <summary>
    /// The live game: the client's server list points here, the chosen game language is applied,
    /// and the game connects through the local relay while the server list is leased to it.
    /// </summary>
    private async Task<Process> StartLiveGameAsync(SignInResponse? session, CancellationToken token)
    {
        // Switching from BrarariaTest to live detaches the test relay first and forgets it.
        if (_testRelay is { } testRelay)
        {
            _testRelay = null;
            await testRelay.DetachForRealmSwitchAsync(token);
        }
        var game = _settings.GameDirectory;
        await ClientRelocationService.EnsureLocalAsync(game, _settings.Executable, _manifest, token);
        ClientRelocationService.EnsureCurrentLinks(game);
        var languages = new LanguagePackService(game, _http, _limiter);
        LanguagePackCatalog? catalog = null;
        // A 404 for the catalog means none is published and the pack step gets null; any other
        // failure stops the start.
        try { catalog = await LanguagePackCatalog.FetchAsync(new SignedChannel(_http), _manifest, UpdateTrust.PublicKey, token); }
        catch (HttpRequestException error) when (error.StatusCode == System.Net.HttpStatusCode.NotFound) { }
        await languages.EnsureAsync(catalog, _manifest, languages.ChosenLanguage(), Progress, token);
        var launcher = new GameLaunchService(_settings);
        // Without a session the game starts directly, with no relay, lease or count.
        if (session is null)
            return launcher.Launch(windowed: false);
        // Counted before the try, so the catch's release balances it when anything below throws.
        _liveGames++;
        try
        {
            // Only the first live game creates the relay and activates the server list on the
            // session's routes; later ones share them.
            if (_liveRelay is null)
            {
                _liveRelay = new LocalGameRelay(_gateway!, session);
                _liveRelay.ConnectionFailed += ShowRelayLost;
                _liveRelay.Start();
                _liveLease = GameServerListLease.Activate(game, session.Routes);
            }
            // The member id goes to the game only when the middle-login encoder accepts it as an
            // account.
            var process = launcher.Launch(false, MiddleLoginKeyEncoder.IsValidAccount(session.MemberId) ? session.MemberId : null, null);
            // The relay and the server list stay the games' until the last one exits.
            _ = process.WaitForExitAsync().ContinueWith(_ => Dispatcher.InvokeAsync(ReleaseLiveGameAsync), TaskScheduler.Default);
            return process;
        }
        catch
        {
            // Undoes this start's count and, if it was the only game, releases the relay and lease
            // before rethrowing.
            await ReleaseLiveGameAsync();
            throw;
        }
    }

    /// <summary>One live game fewer; the last one releases the relay and the server list.</summary>
    private async Task ReleaseLiveGameAsync()
    {
        // Two running games: the first exit takes the count 2→1 and returns; the second takes it
        // 1→0 and releases. The fields are cleared before awaiting disposal, so a PLAY meanwhile
        // builds fresh ones.
        if (--_liveGames > 0 || _liveRelay is not { } relay) return;
        _liveLease?.Dispose();
        (_liveRelay, _liveLease) = (null, null);
        await relay.DisposeAsync();
    }

    /// <summary>
    /// Relay failures are marshalled through the dispatcher before touching the window.
    /// </summary>
    private void ShowRelayLost() => Dispatcher.BeginInvoke(() =>
        ShowFailure(new InvalidOperationException("The authorized game relay is unavailable."), LauncherActivity.Launch));

    private async Task CloseTestRelayAsync()
    {
        if (_testRelay is not null) await _testRelay.DisposeAsync();
        _testRelay = null;
    }

    /// <summary>
    /// BrarariaTest copies the live client's listed files, so a language pack applied to live goes
    /// back to English first; the next live PLAY applies it again.
    /// </summary>
    private async Task RestoreLiveEnglishAsync(CancellationToken token)
    {
        // English is restored only when a pack is applied to the live client.
        var languages = new LanguagePackService(_settings.GameDirectory, _http, _limiter);
        if (await languages.HasAppliedPackAsync(token)) await languages.RestoreEnglishAsync(token);
    }

    /// <summary>
    /// BrarariaTest: test access through the live session, the pinned gated channel, the test
    /// copy prepared for it, and the game started by the shared relay with its native ticket.
    /// </summary>
    private async Task<Process> StartTestGameAsync(SignInResponse session, TestClientRoot root, CancellationToken token)
    {
        // A test folder without its marker cannot be started.
        if (root.ReadMarker() is null)
            throw new TestClientException(TestClientCodes.NotPrepared, "BrarariaTest is not set up.");
        // The test server profile comes from the live gateway; its manifest text is fetched and
        // verified with the update key and the profile's client id.
        var profile = await _gateway!.GetAvailableTestServerAsync(session, token);
        var pinText = await new SignedChannel(_http).FetchTextAsync(new Uri(profile.PatchManifestUrl), UpdateTrust.PublicKey, profile.UpdateClientId, token);
        var pin = LegacyManifest.Parse(pinText);
        // The hash of the test executable before preparation, sent with the access request and
        // exchange.
        var testSha256 = await TestClientFlow.ExecutableHashAsync(root, token);
        var hardware = HardwareIdentity.Collect();
        SignInResponse testSession;
        try
        {
            var access = await _gateway.CreateTestAccessAsync(session, profile, hardware, testSha256, token);
            testSession = await new AuthAdmissionClient(_http, new Uri(profile.AuthGatewayBaseUrl))
                .ExchangeTestAccessAsync(access, hardware, testSha256, token);
        }
        catch (Exception error) when (TestClientFlow.MapTestAccessRefusal(error, testSha256, pin) is TestClientException mapped)
        {
            throw mapped;
        }
        // Set before FetchChannelAsync, whose gated client reads this token.
        _testToken = testSession.SessionToken;
        var context = TestContext(root);
        var snapshot = await TestClientFlow.FetchChannelAsync(context, TestChannelPolicy.ReadManifestUrl(pinText)
            ?? throw new TestClientException(TestClientCodes.Unavailable, "The BrarariaTest pin names no channel."), token);
        // Stops the start when the profile, pin and channel snapshot fail the independent-client
        // rule.
        TestChannelPolicy.RequireIndependentClient(profile, pin, snapshot);
        await RestoreLiveEnglishAsync(token);
        // Live English is restored first because BrarariaTest copies the live client's listed
        // files.
        await TestClientFlow.PrepareForChannelAsync(context, snapshot, _manifest, InstalledLiveVersion(), token);
        var settings = root.Settings(_settings);
        // Each BrarariaTest start registers anew with this test session.
        await CloseTestRelayAsync();
        _testRelay = await SharedGameRelayClient.ConnectAsync(Environment.ProcessPath!, new SharedGameRelayRegistration(
            root.Root, settings.Executable, settings.Arguments, new Uri(profile.AuthGatewayBaseUrl), testSession,
            await TestClientFlow.ExecutableHashAsync(root, token), settings.UseMiddleLogin), token);
        _testRelay.ConnectionFailed += ShowRelayLost;
        return await _testRelay.LaunchAsync(windowed: false, token);
    }

    /// <summary>
    /// The gated client carries the current test token and the launcher's user agent; the
    /// running-game check looks at the BrarariaTest settings.
    /// </summary>
    private TestFlowContext TestContext(TestClientRoot root) => new(root, _http,
        GatedChannelHandler.CreateClient(() => _testToken ?? "", "BrarariaLauncher/" + _version.ToString(3)),
        UpdateTrust.PublicKey, TestChannelKey.PublicKey, _limiter, Progress,
        _ => Task.FromResult(new GameLaunchService(root.Settings(_settings)).IsGameRunning()));

    /// <summary>
    /// Throws when the installed version cannot be read; callers that tolerate this catch
    /// IOException and InvalidDataException.
    /// </summary>
    private uint InstalledLiveVersion() => new PatchService(_settings.GameDirectory, _http).ReadInstalledVersion();

    /// <summary>
    /// Refused while another launcher or a game runs; otherwise the signed chain, the launcher's
    /// own update, and the client brought to the latest signed file list.
    /// </summary>
    private async Task CheckUpdatesAsync(CancellationToken token)
    {
        // The other-launcher check is skipped when the app holds no instance lease, since null
        // does not equal true.
        if ((Application.Current as App)?.InstanceLease?.HasOtherInstances() == true)
            throw new AnotherLauncherUpdateException();
        if (GameLaunchService.CountRunningGameClients() != 0)
            throw new GameRunningUpdateException();
        await RefreshManifestAsync(token);
        // A staged self-update starts the replacement and shuts the launcher down; the client is
        // updated on a later check.
        if (await new SelfUpdateService(_http, null, _limiter).StageAsync(_manifest.SelfUpdate, _version, Progress, token) is { } staged)
        {
            SelfUpdateService.StartReplacement(staged, Environment.ProcessPath!, _manifest.SelfUpdate!.Sha256);
            Application.Current.Shutdown();
            return;
        }
        uint? installed;
        // An unreadable installed version becomes null, which never equals the latest version, so
        // the client is materialized.
        try { installed = InstalledLiveVersion(); }
        catch (Exception error) when (error is IOException or InvalidDataException) { installed = null; }
        // Installed 0x00000105 against latest 0x00000106 materializes; equal versions go straight
        // to up to date.
        if (installed != _manifest.LatestVersion)
            await MaterializeLatestAsync(token);
        UiText.SetText(_status, "Main.upToDate");
    }

    /// <summary>The signed file list and defaults materialized over the client, then ge.exe checked.</summary>
    private async Task RepairAsync(CancellationToken token)
    {
        // Unlike CheckUpdatesAsync, repair materializes whatever the installed version, then
        // checks the game files.
        await RefreshManifestAsync(token);
        await MaterializeLatestAsync(token);
        await GameIntegrityService.VerifyAsync(_settings.GameDirectory, _settings.Executable, _manifest, token);
        UiText.SetText(_status, "Main.repaired");
    }

    private async Task MaterializeLatestAsync(CancellationToken token)
    {
        // The offer is fetched from the signed channel again rather than taken from _manifest.
        var offer = await ClientInstaller.PrepareAsync(_http, ManifestUri, UpdateTrust.PublicKey, _settings.UpdateClientId, _version, token);
        // Repair needs the install marker written at install time; without it nothing is changed.
        var marker = ClientMarker.TryRead(_root)
            ?? throw new ClientInstallException(InstallCodes.Folder, "This client has no install marker.");
        await ClientInstaller.MaterializeAsync(_root, ClientInstaller.BuildRepairPlan(offer, _root, marker),
            new RemoteContentSource(_http, offer.List.FilesBase, _limiter), _http, _limiter, Progress, token);
    }

    /// <summary>Chooses the BrarariaTest folder, moves the agreed archives aside and seeds the copy.</summary>
    private async Task SetUpTestClientAsync(CancellationToken token)
    {
        // The signed live file list decides which archives the dialog shows as unlisted.
        var live = await TestClientService.FetchLiveListAsync(new SignedChannel(_http), _manifest, UpdateTrust.PublicKey, token);
        var setup = new TestClientSetupDialog(this, new TestClientSetupRequest(_root, TestClientRoot.DefaultFor(_root), live,
            TestClientService.UnlistedLiveArchives(_root, live.List)));
        // Cancelling or choosing no folder records and changes nothing.
        if (setup.ShowDialog() != true || setup.Chosen is not { } root) return;
        // The folder is recorded before copying, so a copy that then fails still leaves it known
        // to Rebuild and Remove.
        _store.RecordTestClient(_root, root.Root);
        TestClientService.MoveAsideLiveArchives(_root, live.List, setup.MoveAside);
        await RestoreLiveEnglishAsync(token);
        await TestClientFlow.EnsureCopiedAsync(TestContext(root), _manifest, InstalledLiveVersion(), token);
        UiText.SetText(_status, "Main.testReady");
    }

    private async Task TestClientActionAsync(TestClientAction action, CancellationToken token)
    {
        // Rebuild and Remove need a recorded BrarariaTest folder.
        if (_store.FindTestClient(_root) is not { } test)
            throw new TestClientException(TestClientCodes.NotPrepared, "BrarariaTest is not set up.");
        var root = TestClientRoot.Create(_root, test.TestRoot);
        switch (action)
        {
            case TestClientAction.Rebuild:
                await RestoreLiveEnglishAsync(token);
                await TestClientFlow.RebuildFromLiveAsync(TestContext(root), _manifest, InstalledLiveVersion(), token);
                UiText.SetText(_status, "Main.testReady");
                break;
            case TestClientAction.Remove:
                TestClientService.Remove(root);
                // The record is removed after the folder, so a failing removal leaves the record
                // in place.
                _store.RemoveTestClient(_root);
                UiText.SetText(_status, "Main.testRemoved");
                break;
        }
    }

    private Task ExportDiagnosticsAsync(CancellationToken token)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "brararia-diagnostics.zip", Filter = "Zip (*.zip)|*.zip" };
        // Cancelling the save dialog writes nothing.
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        string? client;
        // A version of 262 is written as 0x00000106; an unreadable one as null.
        try { client = $"0x{InstalledLiveVersion():x8}"; }
        catch (Exception error) when (error is IOException or InvalidDataException) { client = null; }
        SupportDiagnostics.WritePackage(dialog.FileName, new LauncherDiagnosticSnapshot(DateTimeOffset.UtcNow, _version.ToString(),
            Environment.OSVersion.Version.ToString(), _activity.ToString(), _lastCode, client, _manifestVerified,
            _manifest.AdmissionEnabled, GameLaunchService.CountRunningGameClients() != 0));
        UiText.SetText(_status, "Main.diagnosticsSaved", dialog.FileName);
        return Task.CompletedTask;
    }

    /// <summary>One action at a time; its progress is shown and its failure described.</summary>
    private async Task RunAsync(LauncherActivity activity, Func<CancellationToken, Task> action)
    {
        // A click while another action runs is ignored without any message.
        if (_operation is not null) return;
        _operation = new CancellationTokenSource();
        foreach (var button in _actions) button.IsEnabled = false;
        // Earlier error and detail text is cleared before the new action starts.
        _errorTitle.Text = _errorHelp.Text = _detail.Text = "";
        try
        {
            await action(_operation.Token);
        }
        catch (OperationCanceledException) when (_operation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            ShowFailure(error, activity);
        }
        finally
        {
            // Cleared before the buttons are re-enabled, so the next click is accepted.
            _operation.Dispose();
            _operation = null;
            foreach (var button in _actions) button.IsEnabled = true;
            _progress.Value = 0;
            ShowSignedIn();
        }
    }

    private void ShowFailure(Exception error, LauncherActivity activity)
    {
        // Records the activity and failure code the diagnostics export reports.
        var failure = SupportDiagnostics.Describe(error, activity);
        (_activity, _lastCode) = (activity, failure.Code);
        // Bound through lambdas rather than set once, so the text is produced by UiText rather
        // than fixed at this moment.
        UiText.BindDynamic(_errorTitle, TextBlock.TextProperty, () => UiText.FailureTitle(failure) + " · " + failure.Code);
        UiText.BindDynamic(_errorHelp, TextBlock.TextProperty, () => UiText.FailureGuidance(failure));
    }

    private void ShowProgress(PatchProgress progress)
    {
        // A reported 120 percent shows as 100, a negative value as 0.
        _progress.Value = Math.Clamp(progress.Percent, 0, 100);
        UiText.BindDynamic(_status, TextBlock.TextProperty, () => PatchProgressText.Message(progress));
        UiText.BindDynamic(_detail, TextBlock.TextProperty, () => PatchProgressText.Describe(progress) ?? "");
    }

    private static void OpenExternal(string? url) => InstallWindow.OpenLink(url, InstallLog.Write);

    private Button Action(string key, LauncherActivity activity, Func<CancellationToken, Task> action, bool primary = false)
    {
        // Primary buttons get a bright background with black text, others a dark one with gold
        // text.
        var button = new Button
        {
            MinHeight = 34, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 6, 6, 0),
            Background = primary ? new SolidColorBrush(Color.FromRgb(186, 150, 87)) : new SolidColorBrush(Color.FromRgb(41, 48, 38)),
            Foreground = primary ? Brushes.Black : Gold,
        };
        UiText.Bind(button, ContentControl.ContentProperty, key);
        // Every button's work runs through RunAsync under the activity given here.
        button.Click += async (_, _) => await RunAsync(activity, action);
        _actions.Add(button);
        return button;
    }

    private static TextBlock Label(string key)
    {
        var label = Text(12);
        UiText.SetText(label, key);
        return label;
    }

    private static WrapPanel Row(params UIElement[] children)
    {
        var row = new WrapPanel();
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Every text block shares the gold colour and wraps.
    /// </summary>
    private static TextBlock Text(double size) => new() { FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Gold };

    /// <summary>The news panel as the browser surface that sleeps while the game runs.</summary>
    private sealed class NewsSurface(WebView2 view) : IEconomyBrowserSurface
    {
        /// <summary>
        /// The browser counts as initialized once its core exists, which LoadNewsAsync creates only
        /// for an approved news page.
        /// </summary>
        public bool IsInitialized => view.CoreWebView2 is not null;

        public void SetEconomyVisibility(bool hidden) => view.Visibility = hidden ? Visibility.Hidden : Visibility.Visible;

        /// <summary>
        /// Returns false without trying when the browser was never initialized.
        /// </summary>
        public async Task<bool> SuspendAsync() => IsInitialized && await view.CoreWebView2.TrySuspendAsync();

        public void Resume()
        {
            // Does nothing for a browser that was never initialized.
            if (IsInitialized) view.CoreWebView2.Resume();
        }
    }
}
