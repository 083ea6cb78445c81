namespace Brararia.Launcher.Core;

/// <summary>
/// The one BrarariaTest server profile a live gateway may hand out: the test realm's gateway and
/// the signed pin manifest that names the gated test channel.
/// </summary>
public static class LauncherServerProfilePolicy
{
    private const int MaximumTextLength = 64;

    /// <summary>
    /// The single profile of the answer, refused unless it names the test realm gateway and an
    /// HTTPS pin, and came from a different (live) gateway at <paramref name="adminBase" />.
    /// </summary>
    public static LauncherServerProfile Validate(AvailableServersResponse response, Uri adminBase)
    {
        if (response?.Servers is not { Count: 1 } servers || servers[0] is not { } profile)
            throw new InvalidDataException("The gateway must offer exactly one BrarariaTest server.");
        if (!IsShortText(profile.Id) || !IsShortText(profile.Name) || !IsShortText(profile.UpdateClientId))
            throw new InvalidDataException("The BrarariaTest server profile is malformed.");
        var gateway = Gateway(profile);
        if (!Uri.TryCreate(profile.PatchManifestUrl, UriKind.Absolute, out var pin) || pin.Query.Length != 0)
            throw new InvalidDataException("The BrarariaTest server profile names an invalid pin.");
        SignedChannel.RequireHttps(pin, "BrarariaTest pin URL");
        SignedChannel.RequireHttps(adminBase, "Authentication URL");
        if (LauncherDomains.IsTestRealmGateway(adminBase)
            || Uri.Compare(gateway, adminBase, UriComponents.SchemeAndServer, UriFormat.UriEscaped,
                StringComparison.OrdinalIgnoreCase) == 0)
            throw new InvalidDataException("The BrarariaTest server profile did not come from the live gateway.");
        return profile;
    }

    /// <summary>The manifest must send admission to the profile's gateway, with admission on.</summary>
    public static void RequireManifest(LauncherServerProfile profile, LegacyManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var gateway = Gateway(profile);
        if (!manifest.AdmissionEnabled || manifest.AdmissionBaseUri is not { } admission
            || !string.Equals(admission.AbsoluteUri.TrimEnd('/'), gateway.AbsoluteUri.TrimEnd('/'), StringComparison.Ordinal))
            throw new InvalidDataException("The BrarariaTest channel names another admission service.");
    }

    private static Uri Gateway(LauncherServerProfile profile)
    {
        if (!Uri.TryCreate(profile.AuthGatewayBaseUrl, UriKind.Absolute, out var gateway)
            || gateway.Query.Length != 0 || !LauncherDomains.IsTestRealmGateway(gateway))
            throw new InvalidDataException("The BrarariaTest server profile names another gateway.");
        return gateway;
    }

    private static bool IsShortText(string? value)
        => value is { Length: > 0 and <= MaximumTextLength } && !value.Any(char.IsControl);
}
