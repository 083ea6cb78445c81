/*
 * Shows an uninstall prompt for one installation folder and carries out the removal across two
 * processes. On load the window builds an UninstallPlan and reports the folder, file count and
 * total size. Remove checks again for running games, other Launcher instances and an active shared
 * relay, then copies this executable out as a helper and starts it with the folder and this
 * process's id. The helper runs ApplyAsync, which waits for this process to exit, takes the
 * installation lease, checks games again, removes shortcuts and the Apps entry where possible, and
 * then applies the plan.
 */
using System.Diagnostics;
using System.IO;
using Brararia.Launcher.Core;
using W = System.Windows;
using Win = System.Windows.Controls;

namespace Brararia.Launcher;

/// <summary>
/// Asks to remove the files an installation folder's plan lists, then hands the work
/// to a helper copy of the Launcher that runs outside the folder.
/// </summary>
internal sealed class UninstallWindow : W.Window
{
    private static readonly W.Media.Brush Gold =
        new W.Media.SolidColorBrush(W.Media.Color.FromRgb(0xE9, 0xD4, 0xA1));

    /// <summary>
    /// Full path without a trailing separator; passed to the helper and used as the base for the
    /// plan's relative entries.
    /// </summary>
    private readonly string _root;
    private readonly Win.TextBlock _heading = Text(22);
    private readonly Win.TextBlock _body = Text(12);
    private readonly Win.TextBlock _status = Text(12);
    private readonly Win.Button _remove = new() { MinHeight = 36, MinWidth = 120, Padding = new(14, 6, 14, 6) };
    private readonly Win.Button _cancel = new()
    {
        MinHeight = 36, MinWidth = 100, Padding = new(14, 6, 14, 6),
        Margin = new(8, 0, 0, 0)
    };
    /// <summary>
    /// Stays null until Prepare builds a plan; RemoveAsync does nothing without one, and Refuse
    /// uses it to decide whether to replace the body.
    /// </summary>
    private UninstallPlan? _plan;

    internal UninstallWindow(string root)
    {
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Width = 560;
        SizeToContent = W.SizeToContent.Height;
        ResizeMode = W.ResizeMode.NoResize;
        WindowStartupLocation = W.WindowStartupLocation.CenterScreen;
        Background = new W.Media.SolidColorBrush(W.Media.Color.FromRgb(0x11, 0x16, 0x11));
        Foreground = Gold;
        FontFamily = new("Segoe UI");
        // Loads the saved language preference so the window's texts appear in it.
        UiText.SetLanguage(new PlayerPreferencesStore(null).Load().LanguageCode);
        UiText.Bind(this, TitleProperty, "Uninstall.title");
        var layout = new Win.StackPanel { Margin = new(26, 20, 26, 20) };
        _heading.FontFamily = new("Georgia");
        layout.Children.Add(_heading);
        _body.Margin = new(0, 10, 0, 0);
        layout.Children.Add(_body);
        _status.Margin = new(0, 10, 0, 0);
        _status.Foreground = new W.Media.SolidColorBrush(W.Media.Color.FromRgb(0xE5, 0x9A, 0x89));
        layout.Children.Add(_status);
        var buttons = new Win.WrapPanel
        {
            HorizontalAlignment = W.HorizontalAlignment.Right,
            Margin = new(0, 18, 0, 0)
        };
        _remove.Background = new W.Media.SolidColorBrush(W.Media.Color.FromRgb(0xBA, 0x96, 0x57));
        _remove.Foreground = W.Media.Brushes.Black;
        _cancel.Background = new W.Media.SolidColorBrush(W.Media.Color.FromRgb(0x29, 0x30, 0x26));
        _cancel.Foreground = Gold;
        buttons.Children.Add(_remove);
        buttons.Children.Add(_cancel);
        layout.Children.Add(buttons);
        Content = layout;
        UiText.SetText(_heading, "Uninstall.heading");
        UiText.Bind(_remove, ContentProperty, "Uninstall.remove");
        UiText.Bind(_cancel, ContentProperty, "Install.cancel");
        _cancel.Click += (_, _) => Close();
        _remove.Click += async (_, _) => await RemoveAsync();
        // The plan is built only once the window is shown, so a refusal raised during Prepare
        // appears in its status line.
        Loaded += (_, _) => Prepare();
    }

    private void Prepare()
    {
        try
        {
            _plan = UninstallPlan.Build(_root);
            // The total size sums the files the plan will delete, with their paths combined onto
            // the root.
            var bytes = _plan.Delete.Sum(path =>
            {
                try
                {
                    return new FileInfo(Path.Combine(_root, path)).Length;
                }
                catch (IOException)
                {
                    // A file that is missing or raises another IO error counts as zero bytes
                    // instead of cancelling the prompt.
                    return 0L;
                }
            });
            UiText.SetText(_body, "Uninstall.body", _root, _plan.Delete.Count,
                PatchProgressText.FormatBytes(bytes));
            _remove.IsEnabled = true;
        }
        catch (UninstallRefusedException ex) { Refuse(ex.Reason); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { Refuse(UninstallRefusals.Busy); }
    }

    private async Task RemoveAsync()
    {
        if (_plan == null)
            return;
        // Stays disabled for the whole attempt; every refusal keeps it disabled, and success ends
        // this process.
        _remove.IsEnabled = false;
        try
        {
            // These checks run again at click time because games, Launchers or the relay may have
            // started since the prompt opened.
            if (GameLaunchService.CountRunningGameClients() != 0)
            { Refuse(UninstallRefusals.GameRunning); return; }
            if ((W.Application.Current as App)?.InstanceLease is { } lease && lease.HasOtherInstances())
            { Refuse(UninstallRefusals.OtherLauncher); return; }
            var relay = await SharedGameRelayClient.ProbeAsync(Environment.ProcessPath!, _root);
            if (relay.Active)
            { Refuse(UninstallRefusals.Relay); return; }

            // A running file cannot remove itself, so the work is handed to a helper copy
            // of this binary started outside the folder.
            var helper = UninstallPlan.PrepareHelper(Environment.ProcessPath!);
            var start = new ProcessStartInfo(helper)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(helper)
            };
            // The helper's arguments are the apply switch, the folder, and this process's id so
            // that it can wait for this process to exit.
            foreach (var argument in new[] { "--uninstall-apply", _root, Environment.ProcessId.ToString() })
                start.ArgumentList.Add(argument);
            (W.Application.Current as App)?.InstanceLease?.Dispose();
            // A null process means nothing started; the IOException lands in the catch below and
            // shows the busy refusal.
            if (Process.Start(start) == null)
                throw new IOException("The uninstall helper could not start.");
            InstallLog.Write("UNINSTALL-START");
            // This process exits so that the helper, which waits on its id, can proceed.
            W.Application.Current!.Shutdown();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or System.ComponentModel.Win32Exception)
        {
            InstallLog.Write("UNINSTALL-ERROR");
            // Any listed IO, access, data or Win32 failure is logged and then shown as the busy
            // refusal.
            Refuse(UninstallRefusals.Busy);
        }
    }

    private void Refuse(string reason)
    {
        _remove.IsEnabled = false;
        UiText.SetText(_status, "Uninstall.refused." + reason);
        // The body is replaced only when no plan exists, so a refusal at click time keeps the
        // count and size on screen.
        if (_plan == null)
            UiText.SetText(_body, "Uninstall.cannot", _root);
    }

    /// <summary>
    /// Runs in the helper copy once the parent has exited. The folder's lease is taken
    /// and running games are checked again before the plan is applied; the lock and
    /// empty folders go last.
    /// </summary>
    internal static async Task ApplyAsync(string root, int parentProcessId)
    {
        UiText.SetLanguage(new PlayerPreferencesStore(null).Load().LanguageCode);
        // Nothing is checked or touched until the parent process has gone.
        await UninstallPlan.WaitForParentAsync(parentProcessId);
        // Normalized as in the constructor, so the root taken from the command line names the
        // folder the same way.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        UninstallPlan plan;
        using (var installation = GameInstallationLease.TryAcquire(root))
        {
            // A null lease means the folder is already held elsewhere; the helper shows the busy
            // text and removes nothing.
            if (installation == null)
            {
                W.MessageBox.Show(UiText.T("Uninstall.refused.busy"), UiText.T("Uninstall.title"));
                return;
            }
            if (GameLaunchService.CountRunningGameClients() != 0)
            {
                W.MessageBox.Show(UiText.T("Uninstall.refused.game-running"),
                    UiText.T("Uninstall.title"));
                return;
            }
            // The plan is rebuilt here under the lease rather than reused from the parent, so it
            // reflects the folder as it is now.
            plan = UninstallPlan.Build(root);
            foreach (var shortcut in plan.Marker.Shortcuts)
                try
                {
                    // A shortcut is deleted only on Windows and only when DeleteIfOurs accepts it
                    // for this root; an IO or access failure skips just that shortcut.
                    if (OperatingSystem.IsWindows())
                        ShellShortcuts.DeleteIfOurs(shortcut, root);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { /* a stale entry is not worth the rest of the work */ }
            if (plan.Marker.AppsEntry is { } key && OperatingSystem.IsWindows())
                try
                {
                    // Removing the registry entry is best effort; an IO, access or security error
                    // leaves the entry behind.
                    new WindowsAppsRegistry().Delete(key);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                { /* a leftover Apps entry does not stop the removal */ }
            // The marker, the record, the lock and the folders go only when every file went, as Apply says.
            var (_, failed) = plan.Apply();
            // Reports how many files failed and returns before any bookkeeping is removed.
            if (failed.Count != 0)
            {
                W.MessageBox.Show(UiText.T("Uninstall.failed", failed.Count), UiText.T("Uninstall.title"));
                return;
            }
            // The marker path is resolved through SafePaths against the normalized root.
            File.Delete(SafePaths.Resolve(root, ClientMarker.FileName));
            new ClientRegistryStore(null).RemoveInstall(root);
        }
        // Runs after the using block has disposed the installation lease.
        plan.RemoveLockAndEmptyFolders();
        InstallLog.Write("UNINSTALLED");
        W.MessageBox.Show(UiText.T("Uninstall.done", root), UiText.T("Uninstall.title"));
    }

    /// <summary>
    /// Shared factory for the window's wrapped gold text blocks, where only the font size differs.
    /// </summary>
    private static Win.TextBlock Text(double size) => new()
    {
        FontSize = size,
        TextWrapping = W.TextWrapping.Wrap,
        Foreground = Gold
    };
}
