namespace Brararia.Launcher.Core;

/// <summary>
/// A tracked client file that is missing or fails verification against the client's own baseline.
/// </summary>
/// <param name="File">The tracked file (path, expected length, hash, update policy).</param>
/// <param name="Missing">The file is gone (as opposed to present but wrong).</param>
/// <remarks>
/// File presence is the single source of truth here. The client runs unsigned, so a
/// forged version number can only ever do self-harm; judging the client by what is actually on
/// disk is what makes the check tamper-proof. Note that these hashes are the client's INTEGRITY
/// contract — a different thing from the launcher's marker seal in <see cref="ClientMarker" />,
/// which only stops a local user exploiting the update policies to bypass a server update.
/// </remarks>
public sealed record ClientFileProblem(ClientFileEntry File, bool Missing);

/// <summary>
/// The outcome of checking a client's tracked files against its own baseline.
/// </summary>
/// <param name="Baseline">
/// The baseline in effect. Null only when no usable baseline shipped with the client (a
/// developer tree), in which case there is nothing to verify against, so nothing is flagged.
/// </param>
/// <param name="InstalledVersion">The client's own version number, for diagnostics and telemetry.</param>
/// <param name="Problems">The tracked files that are missing or modified.</param>
public sealed record ClientFileCheck(ClientFileBaseline? Baseline, uint InstalledVersion,
    IReadOnlyList<ClientFileProblem> Problems)
{
    /// <summary>Bytes the repair will move: what the game has to fetch to get back to normal.</summary>
    public long RepairBytes => Problems.Sum(problem => problem.File.Length);
}
