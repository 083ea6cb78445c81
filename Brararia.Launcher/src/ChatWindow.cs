/*
 * Hosts the community chat page in a single WPF window built on WebView2. ShowOrActivate either
 * raises the open window or builds a new one whose constructor stacks a status text under a hidden
 * browser. Loading waits for the Loaded event, where LoadAsync creates a browser profile, then
 * Configure attaches settings and handlers before the first address is set. ChatPolicy decides
 * what may load: top-level pages only on the chat host, frames on any plain HTTPS address, and
 * user-initiated HTTPS links go to the openExternal callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Brararia.Launcher;

/// <summary>In-app community chat window.</summary>
internal sealed class ChatWindow : Window
{
    /// <summary>
    /// Its host must equal ChatPolicy.Host, or NavigationStarting cancels this very first
    /// navigation and, since it is not user-initiated, nothing opens.
    /// </summary>
    internal const string ChatAddress = "https://chat.game-portal.example/";

    // Single instance: a second call only raises the existing window.
    private static ChatWindow _open;

    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _browser;
    private readonly TextBlock _status;
    private readonly Action<string> _openExternal;

    internal static void ShowOrActivate(Action<string> openExternal)
    {
        if (_open != null)
        {
            // The window is restored before Activate so that a minimized chat is actually shown
            // when raised.
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            return;
        }

        _open = new ChatWindow(openExternal);
        // Clearing the field on close lets the next ShowOrActivate build a fresh window instead of
        // activating a closed one.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    /// <summary>Closes the chat when the launcher itself closes, so no WebView2 process outlives it.</summary>
    internal static void CloseIfOpen() => _open?.Close();

    private ChatWindow(Action<string> openExternal)
    {
        _browser = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            // Hidden until the chat page has finished loading.
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 16, 24, 35),
            Visibility = Visibility.Hidden
        };

        _status = new TextBlock
        {
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(177, 167, 143)),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(30),
            TextAlignment = TextAlignment.Center
        };

        _openExternal = openExternal;

        // Built-in titlebar: the system caption stays.
        Title = UiText.T("Chat.title");
        var area = SystemParameters.WorkArea;
        // Sizes are capped by the work area: on a 1280×720 work area Width is min(1180, 1152) =
        // 1152 and Height is min(780, 648) = 648, while the minimums stay 760×520.
        Width = Math.Min(1180, area.Width * 0.9);
        Height = Math.Min(780, area.Height * 0.9);
        MinWidth = Math.Min(760, area.Width);
        MinHeight = Math.Min(520, area.Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = true;
        UseLayoutRounding = true;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 24, 35));
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/brararia.ico", UriKind.Absolute)); } catch { }

        UiText.SetText(_status, "Chat.opening");
        var grid = new Grid();
        grid.Children.Add(_status);
        // Added second, the browser draws over the status text in the same cell, so the text shows
        // only while the browser is hidden or collapsed.
        grid.Children.Add(_browser);
        Content = grid;

        // LoadAsync catches its own exceptions, so this async handler only awaits it.
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => { try { _browser.Dispose(); } catch { } };
    }

    private async Task LoadAsync()
    {
        try
        {
            // Persistent profile so the login survives; under LocalAppData, never beside the game.
            string dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrarariaLauncher", "Chat");
            // The first argument is null, so the installed WebView2 runtime is used, with
            // dataFolder as the user-data folder that keeps cookies between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await _browser.EnsureCoreWebView2Async(environment);

            Configure(_browser.CoreWebView2);
            // Source is set only after Configure, so the handlers already see and filter the first
            // navigation.
            _browser.Source = new Uri(ChatAddress);
        }
        catch (Exception)
        {
            UiText.SetText(_status, "Chat.unavailable");
        }
    }

    private void Configure(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.AreDevToolsEnabled = false;            // The in-app browser is hardened for the user.
        settings.AreDefaultContextMenusEnabled = true;  // Cut/copy/paste is required for the message box.
        settings.IsStatusBarEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsZoomControlEnabled = true;           // Ctrl +/-/0 zoom.

        core.NavigationStarting += (_, args) =>
        {
            if (ChatPolicy.IsChatAddress(args.Uri)) return;

            args.Cancel = true;
            // Only links the user clicked are opened outside, so a script redirect to another host
            // is cancelled without opening a browser.
            if (args.IsUserInitiated && ChatPolicy.IsHttps(args.Uri))
                _openExternal(args.Uri);
        };

        core.FrameNavigationStarting += (_, args) =>
        {
            // Frames may load HTTPS content; anything that is not HTTPS is refused.
            if (!ChatPolicy.IsHttps(args.Uri)) args.Cancel = true;
        };

        core.NewWindowRequested += (_, args) =>
        {
            // Marking the request handled without supplying a window suppresses the popup; unlike
            // NavigationStarting, this does not check whether the user started it.
            args.Handled = true;
            if (ChatPolicy.IsHttps(args.Uri))
                _openExternal(args.Uri);
        };

        core.PermissionRequested += (_, args) =>
        {
            // Notifications and clipboard reading are granted to the chat itself.
            // Everything else is refused.
            bool notifications = ChatPolicy.IsChatAddress(args.Uri)
                && (args.PermissionKind == CoreWebView2PermissionKind.Notifications
                    || args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead);
            // For example, a notification request from the chat host is allowed, a camera request
            // from it is denied, and a notification request from a frame on another host is
            // denied.
            args.State = notifications ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            args.Handled = true;
        };

        core.NavigationCompleted += (_, args) =>
        {
            if (args.IsSuccess)
            {
                _browser.Visibility = Visibility.Visible;
                _status.Visibility = Visibility.Collapsed;
                return;
            }

            // A cancelled navigation, such as a link just handed to the external browser, leaves
            // the current page visible instead of replacing it with the error text.
            if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                _browser.Visibility = Visibility.Hidden;
                _status.Visibility = Visibility.Visible;
                UiText.SetText(_status, "Chat.unavailable");
            }
        };

        core.DocumentTitleChanged += (_, _) =>
        {
            string title = core.DocumentTitle;
            // An empty or whitespace page title falls back to the localized window title.
            Title = string.IsNullOrWhiteSpace(title) ? UiText.T("Chat.title") : title;
        };
    }
}

internal static class ChatPolicy
{
    internal const string Host = "chat.game-portal.example";

    internal static bool IsChatAddress(string address)
        => IsHttps(address) && new Uri(address, UriKind.Absolute).IdnHost.Equals(Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>Anything that is not plain HTTPS is refused everywhere.</summary>
    internal static bool IsHttps(string address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && uri.Port == 443
            && string.IsNullOrEmpty(uri.UserInfo);
}
