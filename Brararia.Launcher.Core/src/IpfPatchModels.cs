/*
 * Immutable records describe a prepared patch package: each archive pairs a delta descriptor with
 * its zip payload entry and variants, and the package carries encoded and result byte totals.
 */
using System.IO.Compression;

namespace Brararia.Launcher.Core;

public sealed record IpfPreparedVariant(
    IpfPatchArchive Archive,
    IpfDeltaDescriptor Delta,
    ZipArchiveEntry PayloadEntry);

public sealed record IpfPreparedArchive(
    IpfPatchArchive Archive,
    IpfDeltaDescriptor Delta,
    ZipArchiveEntry PayloadEntry)
{
    /// <summary>
    /// Starts as null, so callers must set it in an initializer before reading it.
    /// </summary>
    public IReadOnlyList<IpfPreparedVariant> Variants { get; init; } = null!;
    public bool IsVerifiedTarget { get; init; }
    public bool RebuildByResource { get; init; }
    public string? ObservedInputSha256 { get; init; }
    public long? ObservedInputLength { get; init; }
    /// <summary>
    /// Without an observed hash, the delta's expected base hash is used; InputLength falls back the
    /// same way.
    /// </summary>
    public string InputSha256 => ObservedInputSha256 ?? Delta.BaseSha256;
    public long InputLength => ObservedInputLength ?? Delta.BaseLength;
}

public sealed record IpfPreparedPackage(
    IReadOnlyList<IpfPreparedArchive> Archives,
    long EncodedBytes,
    long ResultBytes)
{
    public int FormatVersion { get; init; } = 1;
}
