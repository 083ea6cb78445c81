/*
 * Runs the install welcome window as three panels (choose, busy and message), with ShowPanel
 * keeping exactly one visible. On load it prepares an offer holding the terms and file list, then
 * either resumes a client whose marker already records the current terms hash or shows the choose
 * panel. The primary button routes by the folder check's content: an existing or broken client is
 * adopted or repaired, and anything else becomes a fresh install or an accepted resume. Every
 * operation runs through RunGuardedAsync, which holds _busy, turns cancellation into a paused
 * message and other errors into a coded failure, and carries out a close that was requested
 * mid-operation. Each successful path ends in a handover: hash the folder's launcher, release
 * ownership, start that launcher and shut down.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brararia.Launcher.Core;

namespace Brararia.Launcher;

/// <summary>The welcome Window: where to install, what the terms say, install-on-desktop,
/// and the one button that either places the client or adopts an existing one. Once a
/// fresh client is placed, this Window has finished its job — the launcher restarts as
/// the client and the user watches that instead.</summary>
internal sealed partial class InstallWindow : Window
{
    /// <summary>
    /// Static brushes shared by every instance; Gold is also the default foreground of Text and of
    /// non-primary buttons.
    /// </summary>
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(233, 212, 161));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(182, 173, 155));
    private static readonly Brush Warning = new SolidColorBrush(Color.FromRgb(226, 192, 120));
    private static readonly Brush Problem = new SolidColorBrush(Color.FromRgb(229, 154, 137));

    /// <summary>
    /// Holds the start kind and root; it decides the heading, whether the folder is editable,
    /// whether existing clients are offered and whether the primary button resumes.
    /// </summary>
    private readonly StartDecision _start;
    private readonly InstallServices _services;
    private readonly ComboBox _language, _gameLanguage;
    private readonly TextBlock _gameLanguageLabel;
    /// <summary>
    /// Becomes true once the user picks a game language; _settingGameLanguage is raised only while
    /// code sets the selection, so OnGameLanguageChanged can tell the two apart.
    /// </summary>
    private bool _gameLanguageChosen;
    private bool _settingGameLanguage;
    private readonly TextBlock _heading, _intro, _status, _detail;
    private readonly TextBlock _folderLabel, _folderMessage, _space;
    private readonly TextBlock _termsLabel, _messageTitle, _messageText, _existingLabel;
    private readonly TextBox _folder, _terms;
    private readonly CheckBox _accept, _desktop;

    // What the current panel needs re-read from, on a live language change.
    private Func<string>? _messageFactory, _titleFactory;
    private readonly Run _termsLabelRun;
    private readonly Button _change, _suggestion, _primary, _repair, _cancel, _stop, _retry, _downloadPage, _close;
    private readonly Hyperlink _termsLink;
    private readonly ProgressBar _progress;
    private readonly StackPanel _choosePanel, _busyPanel, _messagePanel, _existing;

    /// <summary>
    /// _offer is set by Prepare in StartCoreAsync, and the install paths dereference it with !, so
    /// they rely on start having completed first.
    /// </summary>
    private InstallOffer? _offer;
    private InstallFolderCheck? _check;
    /// <summary>
    /// The current operation's cancellation source; NewOperation replaces it, and both Stop and a
    /// guarded close cancel it.
    /// </summary>
    private CancellationTokenSource? _operation;
    private string? _suggested;
    /// <summary>
    /// _busy is held by RunGuardedAsync for the length of one operation; _closeRequested records a
    /// close that arrived while busy.
    /// </summary>
    private bool _busy, _closeRequested;

    internal Button PrimaryButton => _primary;
    internal Button RepairButton => _repair;
    internal CheckBox AcceptBox => _accept;
    internal CheckBox DesktopBox => _desktop;
    internal TextBox FolderBox => _folder;
    internal TextBox TermsBox => _terms;
    internal TextBlock FolderMessage => _folderMessage;
    internal TextBlock SpaceText => _space;
    internal StackPanel ChoosePanel => _choosePanel;
    internal StackPanel BusyPanel => _busyPanel;
    internal StackPanel MessagePanel => _messagePanel;
    internal TextBlock MessageTitle => _messageTitle;

    /// <summary>Completes once the start sequence has run; failures inside are surfaced to
    /// the user here, never to the caller.</summary>
    internal Task Started { get; private set; } = Task.CompletedTask;

    private async Task StartAsync()
    {
        // The task is stored before it is awaited, so Started already reflects a run that is still
        // in progress.
        var started = StartCoreAsync();
        Started = started;
        await started;
    }

    /// <summary>Every failure below is shown on this Window and recorded, never silent.</summary>
    private async Task StartCoreAsync()
    {
        // If another guarded operation is running, the whole start sequence is skipped.
        await RunGuardedAsync(async () =>
        {
            ShowBusy("Install.checking");
            UninstallPlan.CleanStaleHelper(_services.SelfPath, _services.UninstallHelperFolder);
            using var operation = NewOperation();
            // NewOperation enables Stop, so fetching the offer can be cancelled, which shows the
            // paused message.
            _offer = await _services.Prepare(operation.Token);
            _terms.Text = _offer.TermsText;

            // Resumes without asking only when started as InstallResume and the folder's marker
            // records exactly the current terms hash (ordinal compare); if the published terms
            // changed, the choose panel asks for acceptance again.
            if (_start.Kind == StartKind.InstallResume
                && ClientMarker.TryRead(_start.Root) is { } mine
                && string.Equals(mine.TosSha256, _offer.TermsSha256, StringComparison.Ordinal))
            {
                // A resumed client keeps the preferences it was told about last time;
                // these checkboxes only have something to ask on a fresh install.
                await ResumeAsync(mine);
                return;
            }
            ShowChoose();
        });
    }

    private void ShowChoose()
    {
        // Any start other than InstallChoose fixes the folder: the box is read-only and Change is
        // hidden.
        var resume = _start.Kind != StartKind.InstallChoose;
        _folder.IsReadOnly = resume;
        _change.Visibility = resume ? Visibility.Collapsed : Visibility.Visible;
        BuildExistingOffers();
        ShowPanel(_choosePanel);
        Validate();
    }

    /// <summary>
    /// Fills the existing-installs area with buttons for known folders, and only on an
    /// InstallChoose start.
    /// </summary>
    private void BuildExistingOffers()
    {
        _existing.Children.Clear();
        if (_start.Kind != StartKind.InstallChoose)
        {
            _existing.Visibility = Visibility.Collapsed;
            return;
        }

        // Candidates are every root in the store plus the registry apps entry's install location;
        // registry read errors are swallowed so the store's folders still appear.
        var seen = new List<string>();
        foreach (var install in _services.Store.Load().Installs)
            seen.Add(install.Root);
        try
        {
            if (_services.Registry is { } reader && AppsEntry.InnoInstallLocation(reader) is { } legacy)
                seen.Add(legacy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        // Duplicates are dropped case-insensitively, and only the first four distinct folders are
        // examined, before filtering, so at most four buttons appear.
        foreach (var folder in seen.Distinct(StringComparer.OrdinalIgnoreCase).Take(4))
        {
            InstallFolderContent content;
            // A folder that cannot be classified is skipped rather than failing the whole list.
            try { content = InstallFolderRules.Classify(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { continue; }

            // Counts as complete only when classified as an existing client and both the settings
            // file and the launcher exe are present; a resumable install gets a Resume button, and
            // anything else gets none.
            var complete = content == InstallFolderContent.ExistingClient
                && File.Exists(Path.Combine(folder, "launcher.settings.json"))
                && File.Exists(Path.Combine(folder, "BrarariaLauncher.exe"));
            if (!complete && content != InstallFolderContent.ResumableInstall)
                continue;

            var button = Button(false);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(0, 0, 0, 6);
            var target = folder;
            UiText.Bind(button, ContentControl.ContentProperty,
                complete ? "Install.open" : "Install.resume",
                target);
            // A complete client is opened at once; a resumable one only fills the folder box,
            // which revalidates through OnFolderTextChanged.
            button.Click += (_, _) =>
            {
                if (complete)
                    _ = RunGuardedAsync(() => OpenExistingAsync(target));
                else
                    _folder.Text = target;
            };
            _existing.Children.Add(button);
        }
        // The label is inserted at the top only when at least one button was added.
        if (_existing.Children.Count > 0)
            _existing.Children.Insert(0, _existingLabel);
        _existing.Visibility = _existing.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Hashes the folder's launcher and hands over to it without placing or materialising anything.
    /// </summary>
    private async Task OpenExistingAsync(string folder)
    {
        // The same verified handover a fresh install ends with: one started confirmation,
        // one ownership release.
        var exe = Path.Combine(folder, "BrarariaLauncher.exe");
        SafePaths.EnsureSafeFileSystemPath(exe);
        using var operation = NewOperation();
        // The hash is passed to StartLauncher together with the folder.
        var hash = await ClientInstaller.HashAsync(exe, operation.Token);
        _services.ReleaseInstance();
        _services.StartLauncher(folder, hash, Array.Empty<string>());
        ShutDownAfterHandover();
    }

    /// <summary>
    /// _busy is cleared before Shutdown, so OnClosing does not cancel a close that Shutdown
    /// triggers.
    /// </summary>
    private void ShutDownAfterHandover()
    {
        _busy = false;
        _services.Shutdown();
    }

    private async Task PrimaryAsync()
    {
        // Does nothing until a folder check exists, or while the primary button is disabled.
        if (_check is null || !_primary.IsEnabled)
            return;
        switch (_check.Content)
        {
            case InstallFolderContent.ExistingClient:
                await RunGuardedAsync(() => AdoptOrRepairAsync(false));
                break;
            case InstallFolderContent.BrokenClient:
                await RunGuardedAsync(() => AdoptOrRepairAsync(true));
                break;
            // Any other content, such as an empty or resumable folder, installs fresh, or resumes
            // when started as InstallResume.
            default:
                if (_start.Kind == StartKind.InstallResume)
                    await RunGuardedAsync(AcceptAndResumeAsync);
                else
                    await RunGuardedAsync(FreshAsync);
                break;
        }
    }

    /// <summary>Marks the folder, places the launcher in it and hands over; the placed
    /// launcher continues the install.</summary>
    private async Task FreshAsync()
    {
        var offer = _offer!;
        var folder = _check!.Path;
        ShowBusy("Install.preparing", folder);
        // The folder is probed and reclassified here because it may have changed since it was
        // validated; only an empty or resumable folder continues.
        InstallFolderRules.ProbeWritable(folder);
        var content = InstallFolderRules.Classify(folder);
        if (content is not (InstallFolderContent.Empty or InstallFolderContent.ResumableInstall))
            throw new ClientInstallException(InstallCodes.Folder, "The folder changed.", null);
        using var operation = NewOperation();

        string hash;
        // The lease covers writing the marker and placing the launcher; it is released at the end
        // of the block, before the handover starts the placed launcher.
        using (var lease = GameInstallationLease.TryAcquire(folder)
            ?? throw new ClientInstallException(InstallCodes.Busy, "Another launcher is using this folder.", null))
        {
            var existing = ClientMarker.TryRead(folder);
            // An installation marker left in the Installing state is reused so that its earlier
            // fields survive and only the terms, acceptance time and shortcut choice are
            // refreshed. Any other marker, or none, is replaced by a fresh live-install marker.
            var marker = existing is null || existing.Kind != ClientKind.Live
                || existing.State != ClientMarkerState.Installing
                ? ClientMarker.NewLiveInstall(offer.List.Version, offer.TermsSha256,
                    DateTimeOffset.UtcNow, desktopShortcut: _desktop.IsChecked == true)
                : existing with
                {
                    TosSha256 = offer.TermsSha256,
                    TosAcceptedUtc = DateTimeOffset.UtcNow,
                    DesktopShortcut = _desktop.IsChecked == true,
                };
            ClientMarker.WriteUnsealed(folder, marker);
            // The store records the folder as Installing before the launcher is copied, so it is
            // already known as an install if placing fails.
            _services.Store.RecordInstall(folder, ClientMarkerState.Installing);
            SaveLanguage(folder, newInstall: true);

            ShowBusy("Install.placing");
            // PlaceLauncherAsync's Sha256 is kept and given to StartLauncher for the placed exe.
            hash = (await ClientInstaller.PlaceLauncherAsync(_services.SelfPath, _services.SelfVersion,
                offer.Root.SelfUpdate, folder, _services.Http, _services.Limiter, new Progress<PatchProgress>(ShowProgress), operation.Token)).Sha256;
        }

        _services.Log("HANDOVER");
        _services.ReleaseInstance();
        // --install-continue makes the placed launcher pick up the install from here.
        _services.StartLauncher(folder, hash, new[] { "--install-continue" });
        ShutDownAfterHandover();
    }

    /// <summary>The second run of the same flow, after the user has accepted the published terms.</summary>
    private async Task AcceptAndResumeAsync()
    {
        // Requires the resumed folder's marker; only the terms hash, acceptance time and desktop
        // choice are updated before materialising.
        var root = _start.Root!;
        var marker = ClientMarker.TryRead(root)
            ?? throw new ClientInstallException(InstallCodes.Folder, "The install marker is missing.", null);
        marker = marker with
        {
            TosSha256 = _offer!.TermsSha256,
            TosAcceptedUtc = DateTimeOffset.UtcNow,
            DesktopShortcut = _desktop.IsChecked == true,
        };
        ClientMarker.WriteUnsealed(root, marker);
        SaveLanguage(root, newInstall: true);
        await ResumeAsync(marker);
    }

    /// <summary>Integrates if that has not happened yet, materialises, hands over.</summary>
    private async Task ResumeAsync(ClientMarker marker)
    {
        var offer = _offer!;
        var root = _start.Root!;
        // A shortcut refusal is logged, never a reason to stop materialising.
        if (marker.Shortcuts.Count == 0 && marker.AppsEntry is null)
        {
            var (stamped, shortcutFailures) = ClientInstaller.Integrate(root, marker, offer.List.Version, offer.RequiredBytes,
                _services.Registry, _services.StartMenu, _services.Desktop);
            foreach (var failure in shortcutFailures)
                _services.Log($"INSTALL-SHORTCUT {failure.GetType().Name} HResult=0x{failure.HResult:x8}");
            marker = stamped;
            ClientMarker.WriteUnsealed(root, marker);
        }

        ShowBusy("Install.downloadingTitle");
        using var operation = NewOperation();
        // The fresh plan is built from the offer and the integrated marker; files come from the
        // offer's FilesBase through the rate limiter.
        var plan = ClientInstaller.BuildFreshPlan(offer, marker);
        await ClientInstaller.MaterializeAsync(root, plan, new RemoteContentSource(_services.Http, offer.List.FilesBase, _services.Limiter),
            _services.Http, _services.Limiter, new Progress<PatchProgress>(ShowProgress), operation.Token);
        // Installed is recorded only after materialising completes; a failure or pause leaves the
        // store's earlier state.
        _services.Store.RecordInstall(root, ClientMarkerState.Installed);
        _services.Log("INSTALLED");
        await RestartAsync(root);
    }

    private async Task AdoptOrRepairAsync(bool repair)
    {
        var offer = _offer!;
        var folder = _check!.Path;
        ShowBusy("Install.preparing", folder);
        using var operation = NewOperation();

        // A Live marker is kept and refreshed, so its other fields survive; no marker or another
        // non-Test kind gets a new live-install marker.
        var existing = ClientMarker.TryRead(folder);
        // A folder whose marker is of the Test kind is refused for adoption and repair.
        if (existing is not null && existing.Kind == ClientKind.Test)
            throw new ClientInstallException(InstallCodes.Folder, "This folder is a BrarariaTest client.", null);

        var marker = existing is not null && existing.Kind == ClientKind.Live
            ? existing with
            {
                TosSha256 = offer.TermsSha256,
                TosAcceptedUtc = DateTimeOffset.UtcNow,
                DesktopShortcut = _desktop.IsChecked == true,
            }
            : ClientMarker.NewLiveInstall(offer.List.Version, offer.TermsSha256,
                DateTimeOffset.UtcNow, desktopShortcut: _desktop.IsChecked == true);
        using (var lease = GameInstallationLease.TryAcquire(folder)
            ?? throw new ClientInstallException(InstallCodes.Busy, "Another launcher is using this folder.", null))
        {
            // When this launcher already runs from the folder's BrarariaLauncher.exe, it is not
            // copied over itself.
            if (!Path.GetFullPath(_services.SelfPath).Equals(Path.Combine(folder, "BrarariaLauncher.exe"), StringComparison.OrdinalIgnoreCase))
            {
                ShowBusy("Install.placing");
                await ClientInstaller.PlaceLauncherAsync(_services.SelfPath, _services.SelfVersion,
                    offer.Root.SelfUpdate, folder, _services.Http, _services.Limiter, new Progress<PatchProgress>(ShowProgress), operation.Token);
            }

            // Unlike ResumeAsync, adopt and repair always integrate, and do it while the lease is
            // held.
            var (stamped, shortcutFailures) = ClientInstaller.Integrate(folder, marker, offer.List.Version, offer.RequiredBytes,
                _services.Registry, _services.StartMenu, _services.Desktop);
            foreach (var failure in shortcutFailures)
                _services.Log($"INSTALL-SHORTCUT {failure.GetType().Name} HResult=0x{failure.HResult:x8}");
            marker = stamped;
        }

        // newInstall false keeps the client's game language unless the user picked one on this
        // screen.
        SaveLanguage(folder, newInstall: false);

        ShowBusy(repair ? "Install.repairingTitle" : "Install.preparing", folder);
        // Repair builds a repair plan for the folder; otherwise an adopt plan does; both then
        // materialise from the same remote source.
        var plan = repair ? ClientInstaller.BuildRepairPlan(offer, folder, marker)
                          : ClientInstaller.BuildAdoptPlan(offer, folder, marker);
        await ClientInstaller.MaterializeAsync(folder, plan, new RemoteContentSource(_services.Http, offer.List.FilesBase, _services.Limiter),
            _services.Http, _services.Limiter, new Progress<PatchProgress>(ShowProgress), operation.Token);
        _services.Store.RecordInstall(folder, ClientMarkerState.Installed);
        _services.Log(repair ? "REPAIRED" : "ADOPTED");
        await RestartAsync(folder);
    }

    /// <summary>
    /// Hashes the folder's exe without the operation token, then performs the same release, start
    /// and shutdown as the other handovers.
    /// </summary>
    private async Task RestartAsync(string root)
    {
        var hash = await ClientInstaller.HashAsync(Path.Combine(root, "BrarariaLauncher.exe"));
        _services.ReleaseInstance();
        _services.StartLauncher(root, hash, Array.Empty<string>());
        ShutDownAfterHandover();
    }

    /// <summary>What this choice means until the user next changes it: interface language,
    /// and the game's presentation language — defaulted from the interface choice, and asked
    /// per client.</summary>
    internal void SaveLanguage(string root, bool newInstall)
    {
        // The interface language is always saved and marked as chosen, whatever the game-language
        // branch does.
        var preferences = _services.Preferences.Load();
        _services.Preferences.Save(preferences with { LanguageCode = UiText.LanguageCode, LanguageChosen = true });
        // The game language is saved only when a per-client store exists and a string code is
        // selected.
        if (_services.GameLanguageFor is not null && _gameLanguage.SelectedValue is string gameCode)
        {
            // On a fresh install the user is shown the value and committed to it by
            // finishing; a resume inherits what that client already had.
            if (newInstall || _gameLanguageChosen)
                _services.GameLanguageFor(root).Save(gameCode);
        }
    }

    /// <summary>The default follows the interface choice where the game supports it.</summary>
    internal static string DefaultGameLanguage(string uiLanguage) =>
        uiLanguage is "zh-CN" or "zh-TW" or "ko" or "ru" ? uiLanguage : GameLanguages.English;

    private void SetGameLanguage(string code)
    {
        // The flag brackets the assignment so the selection handler does not count it as a user
        // choice; finally clears it even if the assignment throws.
        _settingGameLanguage = true;
        try { _gameLanguage.SelectedValue = code; }
        finally { _settingGameLanguage = false; }
    }

    internal ComboBox GameLanguageBox => _gameLanguage;
    internal ComboBox LanguageBox => _language;

    private CancellationTokenSource NewOperation()
    {
        // The previous source is disposed, so each operation gets a fresh token; Stop is
        // re-enabled for it.
        _operation?.Dispose();
        _operation = new CancellationTokenSource();
        _stop.IsEnabled = true;
        return _operation;
    }

    private async Task RunGuardedAsync(Func<Task> action)
    {
        // Re-entry is dropped: while an operation runs, a second click or retry returns without
        // doing anything.
        if (_busy)
            return;
        _busy = true;
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_operation?.IsCancellationRequested == true)
        {
            _services.Log("PAUSED");
            ShowMessage("Install.pausedTitle", "Install.pausedHelp", retry: true, download: false);
        }
        catch (Exception error)
        {
            ShowFailure(error);
        }
        finally
        {
            // Clearing _busy first lets a deferred Close go through OnClosing; otherwise an open
            // choose panel is revalidated.
            _busy = false;
            if (_closeRequested)
                Close();
            else if (_choosePanel.Visibility == Visibility.Visible)
                Validate();
        }
    }

    private void ShowFailure(Exception error)
    {
        // An unclassified exception falls back to InstallCodes.Error; the code is logged and picks
        // the text family.
        var code = ClientInstaller.Classify(error) ?? InstallCodes.Error;
        _services.Log(code);
        var family = UiText.FailureFamily(code);
        // The download page is offered only for the ListMissing, Outdated and Offline codes.
        var download = code is InstallCodes.ListMissing or InstallCodes.Outdated or InstallCodes.Offline;
        ShowMessage(family + ".title", family + ".help", retry: true, download: download, code: code);
    }

    private void ShowMessage(string titleKey, string textKey, bool retry, bool download, string? code = null)
    {
        // A factory, not a string: the panel re-reads after a mid-screen language change.
        _titleFactory = () => code is null ? UiText.T(titleKey) : UiText.T(titleKey) + " · " + code;
        _messageFactory = () => UiText.T(textKey);
        UiText.BindDynamic(_messageTitle, TextBlock.TextProperty, _titleFactory);
        UiText.BindDynamic(_messageText, TextBlock.TextProperty, _messageFactory);
        _retry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        _downloadPage.Visibility = download ? Visibility.Visible : Visibility.Collapsed;
        ShowPanel(_messagePanel);
    }

    private void ShowBusy(string key, params object[] arguments)
    {
        UiText.SetText(_status, key, arguments);
        UiText.SetText(_detail, "Install.keepOpen");
        // The bar stays indeterminate until ShowProgress receives the first report.
        _progress.IsIndeterminate = true;
        ShowPanel(_busyPanel);
    }

    private void ShowProgress(PatchProgress progress)
    {
        // A Progress<T> post already in flight when the window closes would run on a
        // closed view.
        if (_closeRequested)
            return;
        _progress.IsIndeterminate = false;
        // Percent is clamped, so 104.2 shows as 100 and -1 as 0.
        _progress.Value = Math.Clamp(progress.Percent, 0, 100);
        // The report is captured in the bindings so a language change re-renders the latest
        // report; the detail falls back to keepOpen when Describe returns null.
        var kept = progress;
        UiText.BindDynamic(_status, TextBlock.TextProperty, () => PatchProgressText.Message(kept));
        UiText.BindDynamic(_detail, TextBlock.TextProperty, () => PatchProgressText.Describe(kept) ?? UiText.T("Install.keepOpen"));
    }

    private void ShowPanel(StackPanel panel)
    {
        foreach (var candidate in new[] { _busyPanel, _choosePanel, _messagePanel })
            candidate.Visibility = ReferenceEquals(candidate, panel) ? Visibility.Visible : Visibility.Collapsed;
        // Stop shows only on the busy panel and only while a guarded operation runs.
        _stop.Visibility = ReferenceEquals(panel, _busyPanel) && _busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private static TextBlock Text(double size) => new() { FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Gold };

    /// <summary>
    /// Primary buttons are gold with black text; others are dark with Gold text.
    /// </summary>
    private static Button Button(bool primary) => new()
    {
        MinHeight = 36,
        MinWidth = 110,
        Padding = new Thickness(14, 6, 14, 6),
        FontSize = 13,
        Background = primary ? new SolidColorBrush(Color.FromRgb(186, 150, 87)) : new SolidColorBrush(Color.FromRgb(41, 48, 38)),
        Foreground = primary ? Brushes.Black : Gold,
        BorderBrush = new SolidColorBrush(Color.FromRgb(153, 118, 69))
    };

    // --- live language ---

    private void RefreshTexts()
    {
        // Reapplies every static text in the current language, then calls Validate.
        UiText.Bind(this, TitleProperty, "Install.title");
        UiText.SetText(_heading, _start.Kind == StartKind.InstallChoose
            ? "Install.heading" : "Install.headingContinue");
        UiText.SetText(_intro, "Install.intro");
        UiText.SetText(_folderLabel, "Install.folder");
        UiText.SetText(_gameLanguageLabel, "Prefs.gameLanguage");
        UiText.SetText(_existingLabel, "Install.existing");
        UiText.Bind(_termsLabelRun, Run.TextProperty, "Install.terms");
        // The link's Run is rebuilt here because its text is set once from UiText.T rather than
        // bound.
        _termsLink.Inlines.Clear();
        _termsLink.Inlines.Add(new Run(UiText.T("Install.termsOnline")));
        UiText.Bind(_accept, ContentControl.ContentProperty, "Install.accept");
        UiText.Bind(_desktop, ContentControl.ContentProperty, "Install.desktop");
        UiText.Bind(_change, ContentControl.ContentProperty, "Install.change");
        UiText.Bind(_repair, ContentControl.ContentProperty, "Install.repair");
        UiText.Bind(_cancel, ContentControl.ContentProperty, "Install.cancel");
        UiText.Bind(_stop, ContentControl.ContentProperty, "Install.cancel");
        UiText.Bind(_retry, ContentControl.ContentProperty, "Install.retry");
        UiText.Bind(_downloadPage, ContentControl.ContentProperty, "Install.downloadPage");
        UiText.Bind(_close, ContentControl.ContentProperty, "Install.close");
        Validate();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // While busy, the close is cancelled, remembered and the operation cancelled;
        // RunGuardedAsync then closes once the operation has unwound.
        if (!_busy)
            return;
        e.Cancel = true;
        _closeRequested = true;
        _operation?.Cancel();
    }

    private void OpenLink(string url) => OpenLink(url, _services.Log);

    internal static void OpenLink(string? url, Action<string> log)
    {
        // Only absolute https URLs are opened, and anything else is ignored silently; a failed
        // shell launch is logged as LINK.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { log("LINK"); }
        }
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e) {
            // SetLanguage receives the selected value, or null when it is not a string.
            UiText.SetLanguage(_language.SelectedValue as string);
            RefreshTexts();
            // Until the user has picked a game language, it follows the interface choice.
            if (!_gameLanguageChosen)
                SetGameLanguage(DefaultGameLanguage(UiText.LanguageCode));
        }
    private void OnGameLanguageChanged(object sender, SelectionChangedEventArgs e) {
            // Only user selections mark the game language as chosen; SetGameLanguage's own changes
            // are filtered out.
            if (!_settingGameLanguage)
                _gameLanguageChosen = true;
        }
    private void OnTermsLinkClick(object sender, RoutedEventArgs e) {
            OpenLink(ClientInstaller.TermsPage);
        }
    private void OnFolderTextChanged(object sender, TextChangedEventArgs e) { Validate(); }
    private void OnAcceptChecked(object sender, RoutedEventArgs e) { Validate(); }
    private void OnAcceptUnchecked(object sender, RoutedEventArgs e) { Validate(); }
    private void OnChangeClick(object sender, RoutedEventArgs e) {
            var picked = _services.PickFolder(this, _folder.Text);
            // A null from the picker means the dialog was cancelled, and the folder stays
            // unchanged.
            if (picked is not null)
                _folder.Text = picked;
        }
    private void OnSuggestionClick(object sender, RoutedEventArgs e) { if (_suggested is not null) _folder.Text = _suggested; }
    /// <summary>
    /// PrimaryAsync's failures are handled inside RunGuardedAsync and reach the window as a
    /// message.
    /// </summary>
    private async void OnPrimaryClick(object sender, RoutedEventArgs e) { await PrimaryAsync(); }
    private async void OnRepairClick(object sender, RoutedEventArgs e) { await RunGuardedAsync(() => AdoptOrRepairAsync(repair: true)); }
    private void OnCancelClick(object sender, RoutedEventArgs e) { Close(); }
    private void OnCloseClick(object sender, RoutedEventArgs e) { Close(); }
    /// <summary>
    /// Stop disables itself before cancelling, so repeated clicks cancel once; NewOperation
    /// re-enables it.
    /// </summary>
    private void OnStopClick(object sender, RoutedEventArgs e) { _stop.IsEnabled = false; _operation?.Cancel(); }
    /// <summary>
    /// Retry reruns the whole start sequence, including fetching the offer again.
    /// </summary>
    private async void OnRetryClick(object sender, RoutedEventArgs e) { await StartAsync(); }
    private void OnDownloadPageClick(object sender, RoutedEventArgs e) { OpenLink(ClientInstaller.DownloadPage); }
    /// <summary>
    /// Loading the window starts the sequence.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) { await StartAsync(); }
}
