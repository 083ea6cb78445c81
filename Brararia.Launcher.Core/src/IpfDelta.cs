/*
 * Defines the JSON descriptor for an .IPF delta, and the checks that decide whether a parsed
 * descriptor is accepted. ParseDescriptor deserializes the bytes and checks the header fields. It
 * then walks the segments, bounding each one by the length of its source and summing their lengths
 * against ResultLength. Finally it checks each operation's name, its occurrence and hash pairing,
 * and that its result key is unique. The option and info types at the end only carry settings and
 * values.
 */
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
    /// ParseDescriptor rejects any Format that is not exactly this string.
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

/// <summary>Reads and checks the "brararia-ipf-delta-v1" descriptor.</summary>
public static class IpfDelta
{
    /// <summary>The segment source that copies bytes of the base archive.</summary>
    public const string BaseSource = "base";
    /// <summary>
    /// Segments with this source are bounded by PayloadLength instead of BaseLength.
    /// </summary>
    public const string PayloadSource = "payload";

    /// <summary>
    /// Parses the descriptor (default property names) and refuses anything its consumer cannot
    /// rely on: digests, lengths, segments that exactly cover the result, operation keys.
    /// </summary>
    public static IpfDeltaDescriptor ParseDescriptor(byte[] utf8Json)
    {
        IpfDeltaDescriptor delta;
        try
        {
            // JSON null yields null here, and a missing required property throws a JsonException,
            // which becomes an InvalidDataException below.
            delta = JsonSerializer.Deserialize<IpfDeltaDescriptor>(utf8Json)
                ?? throw new InvalidDataException("IPF delta descriptor is empty.");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("IPF delta descriptor is malformed.", e);
        }
        // Explicit JSON nulls still get past JsonRequired, so the lists are null-checked here as
        // well.
        if (delta.Format != IpfDeltaDescriptor.FormatName || !IsSha256(delta.BaseSha256) || !IsSha256(delta.ResultSha256)
            || !IsSha256(delta.PayloadSha256) || !IsLength(delta.BaseLength) || !IsLength(delta.ResultLength)
            || !IsLength(delta.PayloadLength) || delta.Segments is null || delta.Operations is null)
            throw new InvalidDataException("IPF delta descriptor header is invalid.");
        long covered = 0;
        foreach (var segment in delta.Segments)
        {
            // A null segment has a null Source, so it reaches the throwing arm and is never
            // dereferenced below.
            var limit = segment?.Source switch
            {
                PayloadSource => delta.PayloadLength,
                BaseSource => delta.BaseLength,
                _ => throw new InvalidDataException("IPF delta segment has an unknown source."),
            };
            // Comparing Length with limit minus Offset avoids overflowing Offset plus Length; for
            // example, Offset 10, Length 5 and limit 12 gives 5 > 2, so it is rejected.
            if (segment.Offset < 0 || segment.Length <= 0 || segment.Length > limit - segment.Offset || !IsSha256(segment.Sha256))
                throw new InvalidDataException("IPF delta segment is out of range.");
            // Overflow throws OverflowException rather than wrapping to a total that happens to
            // match.
            covered = checked(covered + segment.Length);
        }
        // Only the total is checked, not order or overlap: for ResultLength 100, lengths 60 and 40
        // pass, but 60 and 50 fail.
        if (covered != delta.ResultLength)
            throw new InvalidDataException("IPF delta segments do not cover the result exactly.");
        // Keys pair the Base64 text itself with ResultOccurrence, and only operations with a
        // ResultOccurrence are keyed.
        var keys = new HashSet<(string, int)>();
        foreach (var operation in delta.Operations)
        {
            byte[] name;
            try { name = Convert.FromBase64String(operation?.RawNameBase64 ?? ""); }
            catch (FormatException e) { throw new InvalidDataException("IPF delta operation name is not Base64.", e); }
            // The decoded name must be 1 to 65535 bytes, and each occurrence must be present
            // exactly when its record hash is, so BaseOccurrence 0 with no BaseRecordSha256 is
            // rejected.
            if (operation!.Kind is null || name.Length is < 1 or > ushort.MaxValue
                || operation.BaseOccurrence < 0 || operation.ResultOccurrence < 0
                || (operation.BaseOccurrence is null) != (operation.BaseRecordSha256 is null)
                || (operation.ResultOccurrence is null) != (operation.ResultRecordSha256 is null)
                || operation.BaseRecordSha256 is { } baseHash && !IsSha256(baseHash)
                || operation.ResultRecordSha256 is { } resultHash && !IsSha256(resultHash)
                || operation.ResultOccurrence is { } occurrence && !keys.Add((operation.RawNameBase64, occurrence)))
                throw new InvalidDataException("IPF delta operation is invalid.");
        }
        return delta;
    }

    /// <summary>
    /// Requires exactly 64 characters, all hex digits; Uri.IsHexDigit accepts either case.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// The accepted range is 0 to 4294967294 inclusive.
    /// </summary>
    private static bool IsLength(long value) => value is >= 0 and <= 0xFFFFFFFE;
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

public sealed record IpfDeltaOperation
{
    [JsonRequired]
    public string Kind { get; init; } = "";
    /// <summary>Raw ZIP filename bytes, Base64.</summary>
    [JsonRequired]
    public string RawNameBase64 { get; init; } = "";
    /// <summary>
    /// ParseDescriptor requires a non-negative value when set.
    /// </summary>
    public int? BaseOccurrence { get; init; }
    public int? ResultOccurrence { get; init; }
    public string? BaseRecordSha256 { get; init; }
    public string? ResultRecordSha256 { get; init; }
}

public sealed class IpfArchiveReadOptions
{
    public Func<byte[], string>? EncryptedNameDecoder { get; init; }
    public bool ValidateResourceNames { get; init; } = true;
}

public sealed record IpfArchiveInfo(
    long Length,
    long CentralDirectoryOffset,
    long CentralDirectoryLength,
    byte[] Comment,
    IReadOnlyList<IpfArchiveEntry> Entries);
