/*
 * Parses a ZIP32-format IPF archive from a file or a seekable stream and returns the layout of
 * each entry's record. It first scans the file's tail backward for the end record. It then walks
 * the central directory, validating and decoding each header into a CentralEntry. Finally it reads
 * each local record, checks it against its central header and bounds it by the next record's
 * start, absorbing a matching data descriptor into its length. Any inconsistency is raised as
 * InvalidDataException from Invalid, and entries that share raw name bytes are told apart by an
 * occurrence counter.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace Brararia.Launcher.Core;

/// <summary>Reads the exact resource identities that IMC validation and IMC delta comparison contain.</summary>
public static partial class IpfArchiveReader
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    public const int MaxCentralDirectoryBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Standard ZIP signatures, read little-endian: local header, central header, end of central
    /// directory, and the optional data descriptor.
    /// </summary>
    private const uint LocalSignature = 0x04034b50;
    private const uint CentralSignature = 0x02014b50;
    private const uint EndSignature = 0x06054b50;
    private const uint DescriptorSignature = 0x08074b50;
    /// <summary>
    /// Throws on malformed UTF-8 instead of silently replacing bytes, so two different raw names
    /// cannot decode to the same text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Opens the file read-only with read sharing, and disposes of it once the stream overload has
    /// returned.
    /// </summary>
    public static IpfArchiveInfo Read(string path, IpfArchiveReadOptions? options = null)
    { using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return Read(input, options); }

    /// <summary>
    /// Parses a ZIP32 IPF: the end record found from the end of the file, every central header in
    /// order, and each local record with its data descriptor; names decode by their flags
    /// (encrypted through the options' decoder, bit 11 as strict UTF-8, otherwise Latin-1).
    /// </summary>
    public static IpfArchiveInfo Read(Stream input, IpfArchiveReadOptions? options = null)
    {
        options ??= new IpfArchiveReadOptions();
        var length = input.Length;
        // 22 bytes is the fixed size of an end record with an empty comment.
        if (length < 22) throw Invalid("IPF is too short to hold an end record.");
        // An end record's comment is at most 65,535 bytes, so the record starts within the last 22
        // + 65,535 bytes; a shorter file is read whole. For example, a 100-byte file gives
        // tailLength 100, and the scan starts at index 78.
        var tailLength = (int)Math.Min(length, 22 + ushort.MaxValue);
        var tail = ReadAt(input, length - tailLength, tailLength);
        var end = tailLength - 22;
        // The end record is the last signature whose comment reaches exactly to the end of file.
        while (end >= 0 && (U32(tail, end) != EndSignature || end + 22 + U16(tail, end + 20) != tailLength)) end--;
        if (end < 0) throw Invalid("IPF end record is missing.");
        var endOffset = length - tailLength + end;
        int count = U16(tail, end + 10);
        long centralLength = U32(tail, end + 12), centralOffset = U32(tail, end + 16);
        // Both disk numbers must be zero and the two entry counts must be equal. No field may hold
        // its all-ones value, which ZIP uses to defer to ZIP64. The central directory must end
        // exactly where the end record begins: an offset of 1000 and a length of 200 require the
        // end record at 1200.
        if (U16(tail, end + 4) != 0 || U16(tail, end + 6) != 0 || U16(tail, end + 8) != count || count == ushort.MaxValue
            || centralLength == uint.MaxValue || centralOffset == uint.MaxValue || centralLength > MaxCentralDirectoryBytes
            || centralOffset + centralLength != endOffset)
            throw Invalid("IPF end record is invalid.");
        // This cast cannot overflow, because centralLength was capped at MaxCentralDirectoryBytes
        // just above.
        var central = ReadAt(input, centralOffset, (int)centralLength);
        var entries = new List<CentralEntry>(count);
        // Keyed by the base64 of the raw name bytes, so repeated names get occurrences 0, 1, 2 and
        // so on, in directory order.
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var cursor = 0;
        for (var index = 0; index < count; index++)
        {
            // 46 bytes is the fixed central header size; comparing against central.Length - 46
            // checks that the fixed part fits before any field is read.
            if (cursor > central.Length - 46 || U32(central, cursor) != CentralSignature) throw Invalid("IPF central header is invalid.");
            int nameLength = U16(central, cursor + 28), extraLength = U16(central, cursor + 30), commentLength = U16(central, cursor + 32);
            RequireRange(cursor + 46, nameLength + extraLength + commentLength, central.Length, "IPF central header is truncated.");
            ushort flags = U16(central, cursor + 8), method = U16(central, cursor + 10);
            uint compressed = U32(central, cursor + 20), uncompressed = U32(central, cursor + 24), offset = U32(central, cursor + 42);
            // A local record must start before the central directory, and the disk-start field
            // must be zero.
            if (nameLength == 0 || U16(central, cursor + 34) != 0 || offset >= centralOffset
                || compressed == uint.MaxValue || uncompressed == uint.MaxValue)
                throw Invalid("IPF central entry is invalid.");
            CheckFlags(flags, method);
            CheckExtra(central[(cursor + 46 + nameLength)..(cursor + 46 + nameLength + extraLength)]);
            var encrypted = (flags & 1) != 0;
            // Encryption adds a 12-byte header that is counted in the compressed size. A stored
            // entry must therefore have a compressed size equal to its uncompressed size plus 12
            // when encrypted: 100 bytes stored with encryption needs 112.
            if ((encrypted && compressed < 12) || (method == 0 && compressed != uncompressed + (encrypted ? 12u : 0u)))
                throw Invalid("IPF central entry sizes are inconsistent.");
            var name = central[(cursor + 46)..(cursor + 46 + nameLength)];
            string decoded;
            try
            {
                // The decoder gets a copy, so it cannot alter the bytes that are kept as Name and
                // compared later against the local name.
                decoded = encrypted
                    ? (options.EncryptedNameDecoder ?? throw Invalid("IPF entry names are encrypted."))((byte[])name.Clone())
                    : (flags & 0x0800) != 0 ? StrictUtf8.GetString(name) : Encoding.Latin1.GetString(name);
            }
            catch (DecoderFallbackException e) { throw new InvalidDataException("IPF entry name is not UTF-8.", e); }
            if (options.ValidateResourceNames) ValidateResourceName(decoded);
            var raw = Convert.ToBase64String(name);
            var occurrence = occurrences.GetValueOrDefault(raw);
            occurrences[raw] = occurrence + 1;
            // The CRC, time and date come from central offsets 16, 12 and 14. A name that ends in
            // a slash, after backslashes are turned into slashes, marks a directory.
            entries.Add(new CentralEntry(index, raw, occurrence, offset, compressed, uncompressed, flags, method,
                U32(central, cursor + 16), U16(central, cursor + 12), U16(central, cursor + 14), name, decoded,
                decoded.Replace('\\', '/').EndsWith('/')));
            cursor += 46 + nameLength + extraLength + commentLength;
        }
        // The central directory must be used up exactly by its count of headers, with no trailing
        // bytes.
        if (cursor != central.Length) throw Invalid("IPF central directory length is inconsistent.");

        // Records are bounded by the next record's start, or the central directory for the last.
        var starts = entries.Select(e => (long)e.Offset).Append(centralOffset).Order().ToArray();
        // Every offset was checked to lie below centralOffset, so the First call below always
        // finds a larger start. A repeated start would mean that two entries share one local
        // record.
        if (starts.Distinct().Count() != starts.Length) throw Invalid("IPF records overlap.");
        var result = new IpfArchiveEntry[entries.Count];
        foreach (var entry in entries)
        {
            var boundary = starts.First(start => start > entry.Offset);
            // 30 bytes is the fixed local header size.
            RequireRange(entry.Offset, 30, boundary, "IPF local header is out of bounds.");
            var local = ReadAt(input, entry.Offset, 30);
            // Flag bit 3 means the CRC and sizes follow the data. The local header may then hold
            // zeros, which Matches accepts.
            var descriptor = (entry.Flags & 8) != 0;
            int localName = U16(local, 26), localExtra = U16(local, 28);
            if (U32(local, 0) != LocalSignature || U16(local, 8) != entry.Method || !Matches(U32(local, 14), entry.Crc, descriptor)
                || !Matches(U32(local, 18), entry.Compressed, descriptor) || !Matches(U32(local, 22), entry.Uncompressed, descriptor))
                throw Invalid("IPF local header disagrees with its central header.");
            var data = entry.Offset + 30L + localName + localExtra;
            // The compressed data must end at or before the next record's start.
            RequireRange(data, entry.Compressed, boundary, "IPF record overlaps the next one.");
            if (!ReadAt(input, entry.Offset + 30L, localName).AsSpan().SequenceEqual(entry.Name))
                throw Invalid("IPF local name disagrees with its central header.");
            CheckExtra(ReadAt(input, entry.Offset + 30L + localName, localExtra));
            var recordEnd = data + entry.Compressed;
            // A descriptor needs at least 12 bytes before the boundary. When neither form matches,
            // the record ends with its data.
            if (descriptor && boundary - recordEnd >= 12)
            {
                // The descriptor belongs to the record only when its values match the central
                // header: 16 bytes with its signature, or 12 without.
                var probe = ReadAt(input, recordEnd, (int)Math.Min(16, boundary - recordEnd));
                if (probe.Length == 16 && U32(probe, 0) == DescriptorSignature && U32(probe, 4) == entry.Crc
                    && U32(probe, 8) == entry.Compressed && U32(probe, 12) == entry.Uncompressed)
                    recordEnd += 16;
                else if (U32(probe, 0) == entry.Crc && U32(probe, 4) == entry.Compressed && U32(probe, 8) == entry.Uncompressed)
                    recordEnd += 12;
            }
            // The record length covers the header, name, extra field, data and any matched
            // descriptor.
            result[entry.Index] = new IpfArchiveEntry(entry.Index, entry.RawName, entry.Occurrence, entry.Offset,
                recordEnd - entry.Offset, data, entry.Compressed, entry.Uncompressed, entry.Flags, entry.Method,
                entry.Crc, entry.Decoded, entry.Directory);
        }
        // The bytes after the 22-byte end record are the archive comment.
        return new IpfArchiveInfo(length, centralOffset, centralLength, tail[(end + 22)..], result);
    }

    /// <summary>
    /// Empty segments, "." and ".." are refused, except that one empty final segment is allowed, so
    /// a trailing slash can mark a directory. For example, "a/b/" passes, while "a//b" and "./a"
    /// are refused.
    /// </summary>
    public static void ValidateResourceName(string name)
    {
        // Length is capped at ushort.MaxValue because the archive stores name lengths in 16 bits.
        if (string.IsNullOrEmpty(name) || name.Length > ushort.MaxValue || name.Any(c => char.IsControl(c) || c is ':' or '\0'))
            throw Invalid("IPF resource name is unsafe.");
        var normalized = name.Replace('\\', '/');
        if (normalized.StartsWith('/')) throw Invalid("IPF resource name is rooted.");
        var parts = normalized.Split('/');
        for (var i = 0; i < parts.Length; i++)
            if ((i != parts.Length - 1 || parts[i].Length != 0) && (parts[i].Length == 0 || parts[i] is "." or ".."))
                throw Invalid("IPF resource name contains an unsafe path component.");
    }

    internal static void CheckFlags(ushort flags, ushort method)
    {
        // Method 0 is stored and method 8 is deflate.
        if (method is not 0 and not 8) throw Invalid("Only stored and deflated IPF entries are supported.");
        // Only bits 0–3 and 11 (UTF-8 names) may be set; bits 1–2 select deflate options and make
        // no sense for stored entries.
        if ((flags & ~0x080F) != 0 || method == 0 && (flags & 0x06) != 0)
            throw Invalid("IPF encryption or compression flags are unsupported.");
    }

    internal static void CheckExtra(byte[] extra)
    {
        // Walks the extra field as blocks of a 2-byte id, a 2-byte size and that many data bytes,
        // which must fill it exactly.
        for (var offset = 0; offset < extra.Length;)
        {
            if (extra.Length - offset < 4) throw Invalid("IPF extra field is truncated.");
            var id = U16(extra, offset);
            var size = U16(extra, offset + 2);
            // Header id 1 marks ZIP64 extended information.
            if (id == 1) throw Invalid("ZIP64 IPFs are not supported by delta format v1.");
            offset += 4;
            // Compared as remaining length, so offset plus size cannot overflow.
            if (size > extra.Length - offset) throw Invalid("IPF extra field is truncated.");
            offset += size;
        }
    }

    /// <summary>
    /// With a descriptor, a zero in the local header stands for the real value found after the
    /// data.
    /// </summary>
    private static bool Matches(uint local, uint central, bool descriptor)
        => local == central || (descriptor && local == 0);

    /// <summary>
    /// ReadExactly throws if the stream ends early, and setting Position needs a seekable stream.
    /// </summary>
    private static byte[] ReadAt(Stream input, long offset, int length)
    { var buffer = new byte[length]; input.Position = offset; input.ReadExactly(buffer); return buffer; }

    /// <summary>
    /// The length is compared with boundary - offset rather than added to offset, so large values
    /// cannot overflow.
    /// </summary>
    private static void RequireRange(long offset, long length, long boundary, string error)
    { if (offset < 0 || length < 0 || offset > boundary || length > boundary - offset) throw Invalid(error); }

    private static ushort U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));
    private static uint U32(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
    private static InvalidDataException Invalid(string message) => new(message);

    /// <summary>
    /// Holds the parsed central-header values between the central pass and the local-record pass.
    /// </summary>
    private sealed record CentralEntry(
        int Index, string RawName, int Occurrence, uint Offset, uint Compressed, uint Uncompressed,
        ushort Flags, ushort Method, uint Crc, ushort Time, ushort Date, byte[] Name, string Decoded, bool Directory);
}
