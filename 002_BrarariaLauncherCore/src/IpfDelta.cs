using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brararia.Launcher.Core;

/// <summary>
/// Portable, ordered delta for an .IPF archive: hashes and lengths of the base
/// and result archives, the byte segments to copy, and the ordered journal of
/// entry operations.
/// </summary>
public sealed record IpfDeltaDescriptor
{
    /// <summary>
    /// Written into Format by default, so a descriptor built in code carries this identifier unless
    /// another value is set.
    /// </summary>
    public const string FormatName = "brararia-ipf-delta-v1";
    [JsonRequired]
    public string Format { get; init; } = FormatName;
    [JsonRequired]
    public string BaseSha256 { get; init; } = "";
    [JsonRequired]
    public string ResultSha256 { get; init; } = "";
    [JsonRequired]
    public long BaseLength { get; init; }
    [JsonRequired]
    public long ResultLength { get; init; }
    [JsonRequired]
    public string PayloadSha256 { get; init; } = "";
    [JsonRequired]
    public long PayloadLength { get; init; }
    [JsonRequired]
    public List<IpfDeltaSegment> Segments { get; init; } = [];
    [JsonRequired]
    public List<IpfDeltaOperation> Operations { get; init; } = [];
}

public sealed record IpfDeltaSegment
{
    [JsonRequired]
    public string Source { get; init; } = "";
    [JsonRequired]
    public long Offset { get; init; }
    [JsonRequired]
    public long Length { get; init; }
    [JsonRequired]
    public string Sha256 { get; init; } = "";
}

/// <summary>
/// One journal step for one archive entry. Kind is free text here, and the occurrence and
/// record-hash fields are nullable, so a step may carry only the base side, only the result side,
/// or both.
/// </summary>
public sealed record IpfDeltaOperation
{
    [JsonRequired]
    public string Kind { get; init; } = "";
    /// <summary>Raw ZIP filename bytes, Base64.</summary>
    [JsonRequired]
    public string RawNameBase64 { get; init; } = "";
    public int? BaseOccurrence { get; init; }
    public int? ResultOccurrence { get; init; }
    public string? BaseRecordSha256 { get; init; }
    public string? ResultRecordSha256 { get; init; }
}

public sealed class IpfArchiveReadOptions
{
    /// <summary>
    /// Optional; when left null, no decoder is supplied.
    /// </summary>
    public Func<byte[], string>? EncryptedNameDecoder { get; init; }
    /// <summary>
    /// Defaults to true, so resource names are validated unless a caller turns this off.
    /// </summary>
    public bool ValidateResourceNames { get; init; } = true;
}

public sealed record IpfArchiveInfo(
    long Length,
    long CentralDirectoryOffset,
    long CentralDirectoryLength,
    byte[] Comment,
    IReadOnlyList<IpfArchiveEntry> Entries);
