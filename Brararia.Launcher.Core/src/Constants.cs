/*
 * Holds fixed codes: two integer values under GameAdmissionProtocol and six distinct lowercase
 * string values under UninstallRefusals.
 */
namespace Brararia.Launcher.Core;

public static class GameAdmissionProtocol
{
    public const int DirectZones = 1;
    public const int DirectNative = 2;
}

/// <summary>
/// Each refusal value is distinct, so one ordinal string comparison identifies which refusal was
/// given.
/// </summary>
public static class UninstallRefusals
{
    public const string NotOurs = "not-ours";
    public const string GameRunning = "game-running";
    public const string Transaction = "transaction";
    public const string OtherLauncher = "other-launcher";
    public const string Relay = "relay";
    public const string Busy = "busy";
}
