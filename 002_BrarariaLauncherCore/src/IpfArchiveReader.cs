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
    private const uint LocalSignature = 0x04034b50;
    private const uint CentralSignature = 0x02014b50;
    private const uint EndSignature = 0x06054b50;
    private const uint DescriptorSignature = 0x08074b50;
    /// <summary>
    /// Throws on malformed UTF-8 instead of silently replacing bytes, so two different raw names
    /// cannot decode to the same text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static IpfArchiveInfo Read(string path, IpfArchiveReadOptions? options = null)
    { using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return Read(input, options); }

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
        if (method is not 0 and not 8) throw Invalid("Only stored and deflated IPF entries are supported.");
        // Only bits 0–3 and 11 (UTF-8 names) may be set; bits 1–2 select deflate options and make
        // no sense for stored entries.
        if ((flags & ~0x080F) != 0 || method == 0 && (flags & 0x06) != 0)
            throw Invalid("IPF encryption or compression flags are unsupported.");
    }

    internal static void CheckExtra(byte[] extra)
    {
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

    private static bool Matches(uint local, uint central, bool descriptor)
        => local == central || (descriptor && local == 0);

    private static byte[] ReadAt(Stream input, long offset, int length)
    { var buffer = new byte[length]; input.Position = offset; input.ReadExactly(buffer); return buffer; }

    private static void RequireRange(long offset, long length, long boundary, string error)
    { if (offset < 0 || length < 0 || offset > boundary || length > boundary - offset) throw Invalid(error); }

    private static ushort U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));
    private static uint U32(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
    private static InvalidDataException Invalid(string message) => new(message);

    private sealed record CentralEntry(
        int Index, string RawName, int Occurrence, uint Offset, uint Compressed, uint Uncompressed,
        ushort Flags, ushort Method, uint Crc, ushort Time, ushort Date, byte[] Name, string Decoded, bool Directory);
}
