namespace Brararia.Launcher.Core;

/// <summary>The launcher's own web origins.</summary>
public static class LauncherDomains
{
    /// <summary>The BrarariaTest (realm "solacetest") admission gateway's host.</summary>
    public const string TestRealmGatewayHost = "test-gateway.game-portal.example";

    private const string CurrentOrigin = "https://game-portal.example/";

    private static readonly string[] LegacyOrigins =
    [
        "https://legacy.example/", "http://legacy.example/", "https://www.legacy.example/", "http://www.legacy.example/"
    ];

    /// <summary>True only for the BrarariaTest gateway: https on the default port, exact host.</summary>
    public static bool IsTestRealmGateway(Uri gateway)
        => gateway is { IsAbsoluteUri: true, Scheme: "https", IsDefaultPort: true, UserInfo: "" }
           && string.Equals(gateway.IdnHost, TestRealmGatewayHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>A URL on a legacy origin moved to the current one; any other URL as it is.</summary>
    public static string? MapLegacy(string? url)
    {
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;
        var origin = uri.GetLeftPart(UriPartial.Authority) + "/";
        return LegacyOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase)
            ? new Uri(new Uri(CurrentOrigin), uri.PathAndQuery).AbsoluteUri
            : url;
    }
}
