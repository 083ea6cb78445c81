/*
 * Immutable records for the launcher's admission data (tickets, launch grants, server profiles,
 * test-access requests and results, account strike standing), plus an exception carrying a fixed
 * rate-limit message.
 */
namespace Brararia.Launcher.Core;

public sealed record RouteTicketResponse(string Ticket, DateTimeOffset ExpiresUtc);

public sealed record NativeLaunchGrantResponse(
    string Ticket,
    DateTimeOffset ExpiresUtc
);

public sealed record LauncherServerProfile(
    string Id,
    string Name,
    string AuthGatewayBaseUrl,
    string PatchManifestUrl,
    string UpdateClientId
);

public sealed record AvailableServersResponse(
    IReadOnlyList<LauncherServerProfile> Servers);

/// <summary>
/// DirectZoneProtocol is 2 unless the caller passes another value.
/// </summary>
public sealed record TestAccessRequest(
    string ServerId,
    HardwareReport Hardware,
    string GameSha256,
    int DirectZoneProtocol = 2
);

public sealed record TestAccessResponse(
    string Assertion,
    DateTimeOffset ExpiresUtc
);

public sealed record TestLaunchSessionRequest(
    string Assertion,
    HardwareReport Hardware,
    string GameSha256,
    int DirectZoneProtocol = 2
);

/// <summary>
/// Both strike timestamps are nullable, so each may be absent.
/// </summary>
public sealed record AccountStandingResponse(
    int ActiveStrikes,
    DateTimeOffset? FirstStrikeUtc,
    DateTimeOffset? LatestStrikeUtc,
    string Note
);

/// <summary>
/// Has only a parameterless constructor, so every instance carries the same user-facing message.
/// </summary>
public sealed class AdmissionRateLimitedException : Exception
{
    public AdmissionRateLimitedException()
        : base("Too many sign-in attempts. Wait before trying again.")
    {
    }
}
