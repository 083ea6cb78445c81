using System;
using System.IO;

namespace Brararia.Launcher;

/// A normalized player-visible failure rendered through static catalog text.
internal sealed record LauncherFailure(string Code, string Title, string Guidance);

/// Another launcher already owns an update. No game starts and no .old file from
/// its transaction is restored or deleted.
internal sealed class AnotherLauncherUpdateException : IOException
{
}

/// The launcher/game pair changed while the aggregate lock was held. Actual game
/// termination is verified by that second snapshot; this exception prevents a
/// self update swap but never mutates or kills the game process.
internal sealed class GameRunningUpdateException : IOException
{
}

/// <summary>
/// Plain values only, so a diagnostic can be built and shown without touching launcher state;
/// GameRunning records the state at CreatedUtc.
/// </summary>
internal sealed record LauncherDiagnosticSnapshot(
    DateTimeOffset CreatedUtc,
    string LauncherVersion,
    string WindowsVersion,
    string Activity,
    string? ErrorCode,
    string? ClientVersion,
    bool ManifestVerified,
    bool GatewayEnabled,
    bool GameRunning);
