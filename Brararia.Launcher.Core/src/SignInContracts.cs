/*
 * Records for sign-in: the request sends credentials, a hardware report and a game hash; the
 * response returns a session token, its expiry, game routes and optional direct-connection
 * settings that default to empty, off or zero.
 */
namespace Brararia.Launcher.Core
{
    public sealed record SignInRequest(
        string UserName,
        string Password,
        HardwareReport Hardware,
        string GameSha256,
        int DirectZoneProtocol = 0);

    public sealed record GameRoute(string Name, int LocalPort);

    public sealed record SignInResponse(
        string SessionToken,
        DateTimeOffset ExpiresUtc,
        IReadOnlyList<GameRoute> Routes,
        string MemberId = "",
        bool DirectZones = false,
        bool DirectNative = false,
        string NativeBarrackAddress = "",
        int NativeBarrackPort = 0);
}
