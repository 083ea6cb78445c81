using System.Diagnostics.CodeAnalysis;

namespace Brararia.Launcher.Core;

/// <summary>
/// Exactly what the patch flow must do for the current <see cref="MaterializeMode" />, produced
/// by <see cref="MaterializePlanner" /> and carried out by the launcher. Keeping the list here
/// makes the flow's security invariants singly tested instead of branched in two places: every
/// download destination, stage path and seal file the launcher writes is a field of this plan.
/// </summary>
/// <param name="Mode">The planned mode.</param>
/// <param name="Files">The patch-chain entries to download and verify.</param>
/// <param name="CopyAsIs">Paths copied byte-for-byte from the staged client (config, mods).</param>
/// <param name="Directories">Directories to create (possibly empty) for the client to write into.</param>
/// <param name="Deletions">Paths the stage asked to remove; the destination mirrors it.</param>
/// <param name="Version">How the <c>version</c> file changes.</param>
/// <param name="SealFiles">Files the launcher writes OUTSIDE the client's own control.</param>
/// <param name="MarkerAfter">The declared state at the END of the run.</param>
public sealed record MaterializePlan(
    MaterializeMode Mode,
    IReadOnlyList<MaterializeFile> Files,
    IReadOnlyList<string> CopyAsIs,
    IReadOnlyList<string> Directories,
    IReadOnlyList<string> Deletions,
    VersionAction Version,
    IReadOnlyList<SealFile> SealFiles,
    ClientMarker MarkerAfter);

/// <summary>One verified file the materializer must land at <see cref="MaterializeFile.Path" />.</summary>
/// <param name="Path">Client-root relative target; the launcher confines it under the client root.</param>
/// <param name="Length">Exact expected length.</param>
/// <param name="Sha256">Expected lowercase SHA-256 (checked before the file replaces anything).</param>
/// <param name="Policy">How the file may later be reused after an update.</param>
/// <param name="SourceBase">The patch server's base URI, or null for baseline-sourced files.</param>
public sealed record MaterializeFile(
    string Path,
    long Length,
    string Sha256,
    DefaultPolicy Policy,
    [SuppressMessage("Design", "CA1056:URI-like properties should be strings",
        Justification = "Absent from JSON when absent (the baseline's own representation); the launcher needs a Uri to resolve per-file URLs, and a string here would only push the conversion onto every consumer.")] Uri? SourceBase = null);

/// <summary>What happens to the <c>version</c> number file during the run.</summary>
/// <param name="Kind">The action.</param>
/// <param name="Value">The number to write for <see cref="VersionActionKind.Set" />.</param>
public sealed record VersionAction(VersionActionKind Kind, uint Value = 0)
{
    /// <summary>Leave the file alone.</summary>
    public static VersionAction Keep { get; } = new(VersionActionKind.Keep);

    /// <summary>Remove the file (a degraded client declares its version undetermined).</summary>
    public static VersionAction Remove { get; } = new(VersionActionKind.Remove);

    /// <summary>Replace the file with <paramref name="version" />.</summary>
    public static VersionAction Set(uint version) => new(VersionActionKind.Set, version);
}

/// <summary>A launcher-written file outside the client's own control.</summary>
/// <param name="Path">Client-root relative target; the launcher confines it under the client root.</param>
/// <param name="Content">The exact bytes (UTF-8, written atomically).</param>
public sealed record SealFile(string Path, byte[] Content);

/// <summary>What a materialize run did: files placed, files already in place, and the marker it wrote.</summary>
public sealed record MaterializeResult(int Placed, int Unchanged, ClientMarker Marker);

/// <summary>The client root or a target path in it cannot be used or written.</summary>
public sealed class MaterializeFolderException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>A placed file failed its length or SHA-256 check.</summary>
public sealed class MaterializeVerifyException(string message, Exception? inner = null) : Exception(message, inner);
