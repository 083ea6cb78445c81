using Microsoft.Web.WebView2.Core;

namespace Brararia.Launcher;

/// <summary>
/// Keeps the first control surface narrow: launcher HTTPS content from approved hosts
/// is rendered in-app, everything else is handed to the ordinary browser.
/// </summary>
internal static class EmbeddedBrowserPolicy
{
    /// <summary>
    /// Exact host names only: subdomains other than www are not approved.
    /// </summary>
    private static readonly string[] ApprovedHosts =
    [
        "game-portal.example",
        "www.game-portal.example",
        "community-hub.example",
        "www.community-hub.example"
    ];

    internal static bool IsApprovedStartPage(string? address)
        => TryGetHttpsUri(address, out Uri uri) && IsApprovedHost(uri);

    internal static bool IsApprovedNavigation(string? address, string? startPage)
    {
        // Navigation is allowed only while the start page itself is approved; a null or unapproved
        // start page refuses everything.
        if (!IsApprovedStartPage(startPage) || !TryGetHttpsUri(address, out Uri uri))
            return false;

        // Inside an approved page, navigation stays on the start page's host and port.
        var start = new Uri(startPage!, UriKind.Absolute);
        // The target must match the start page's host, not merely any approved host, so a page on
        // one approved site cannot move to another.
        return uri.IdnHost.Equals(start.IdnHost, StringComparison.OrdinalIgnoreCase)
            && uri.Port == start.Port;
    }

    /// <summary>
    /// Script-driven navigations never open an outside browser; only a user action does.
    /// </summary>
    internal static bool IsUserExternalLink(string? address, bool userInitiated)
        => userInitiated && TryGetHttpsUri(address, out _);

    /// <summary>
    /// Maps an approved launcher page to its public counterpart on the same host.
    /// </summary>
    internal static string? PublicPanelAddress(string? address)
    {
        // Returns null for anything that is not an approved start page.
        if (!IsApprovedStartPage(address))
            return null;

        var uri = new Uri(address!, UriKind.Absolute);
        var builder = new UriBuilder(uri);

        // News lives at the site root; rankings and server info map to the front page.
        if (uri.AbsolutePath.Equals("/launcher/news.php", StringComparison.OrdinalIgnoreCase))
            builder.Path = "/news.php";
        else if (uri.AbsolutePath.Equals("/launcher/rankings.php", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath.Equals("/launcher/serverinfo.php", StringComparison.OrdinalIgnoreCase))
            builder.Path = "/";

        // Paths other than the three listed keep their path; query and fragment are carried over
        // unchanged.
        return builder.Uri.AbsoluteUri;
    }

    private static bool IsApprovedHost(Uri uri)
    {
        foreach (string host in ApprovedHosts)
        {
            if (uri.IdnHost.Equals(host, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool TryGetHttpsUri(string? address, out Uri uri)
    {
        // The out value is only meaningful when the method returns true.
        uri = null!;

        // Reject userinfo outright: it is how a host can be disguised
        // ("https://game-portal.example@attacker.example/") while reporting a trusted-looking host.
        return Uri.TryCreate(address, UriKind.Absolute, out uri!)
            && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && uri.Port == 443
            && string.IsNullOrEmpty(uri.UserInfo);
    }
}

/// <summary>Attaches deny-by-default navigation handling to the embedded launcher browser.</summary>
internal static class EmbeddedBrowserSecurity
{
    internal static void ConfigureNavigation(
        CoreWebView2 browser,
        string? startPage,
        Action<string> openExternalLink,
        Action<bool> navigationCompleted)
    {
        // Tracks navigations this code cancelled so their completion events are not reported as
        // load results.
        var cancelledNavigations = new HashSet<ulong>();

        browser.NavigationStarting += (_, args) =>
        {
            if (EmbeddedBrowserPolicy.IsApprovedNavigation(args.Uri, startPage))
                return;

            args.Cancel = true;
            // The id is recorded so the matching NavigationCompleted, which still fires for a
            // cancelled navigation, is swallowed.
            cancelledNavigations.Add(args.NavigationId);

            if (EmbeddedBrowserPolicy.IsUserExternalLink(args.Uri, args.IsUserInitiated))
                openExternalLink(args.Uri);
        };

        browser.FrameNavigationStarting += (_, args) =>
        {
            if (!EmbeddedBrowserPolicy.IsApprovedNavigation(args.Uri, startPage))
                args.Cancel = true;
        };

        browser.NewWindowRequested += (_, args) =>
        {
            args.Handled = true;
            if (EmbeddedBrowserPolicy.IsUserExternalLink(args.Uri, args.IsUserInitiated))
                openExternalLink(args.Uri);
        };

        browser.NavigationCompleted += (_, args) =>
        {
            // Remove both checks and clears the entry, so the set does not grow with each refused
            // navigation.
            if (!cancelledNavigations.Remove(args.NavigationId))
                navigationCompleted(args.IsSuccess);
        };
    }

    internal static void Configure(CoreWebView2 browser)
    {
        var settings = browser.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;

        browser.DownloadStarting += (_, args) =>
        {
            // Every download is cancelled and the default download UI suppressed.
            args.Cancel = true;
            args.Handled = true;
        };

        browser.PermissionRequested += (_, args) =>
        {
            // All permission requests are denied, with no prompt shown.
            args.State = CoreWebView2PermissionState.Deny;
            args.Handled = true;
        };
    }
}
