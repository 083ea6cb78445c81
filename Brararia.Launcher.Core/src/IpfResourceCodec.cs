using System.IO.Compression;
using System.IO.Hashing;

namespace Brararia.Launcher.Core;

/// <summary>
/// How the launcher reads IPF entries: names and contents of unencrypted entries in full. The
/// game's own archive key is not part of this build, so an encrypted entry is refused.
/// </summary>
public static class IpfResourceCodec
{
    public static IpfArchiveReadOptions ReadOptions { get; } = new()
    {
        EncryptedNameDecoder = _ => throw new InvalidDataException(
            "Encrypted IPF entries need the game's archive key, which this launcher does not carry."),
    };

    /// <summary>The entry's name as resources compare: '\' as '/', upper-case.</summary>
    public static string CanonicalName(IpfArchiveEntry entry)
    {
        IpfArchiveReader.ValidateResourceName(entry.DecodedName);
        return entry.DecodedName.Replace('\\', '/').ToUpperInvariant();
    }

    /// <summary>
    /// Reads the entry's data (stored or deflated) and requires its length and CRC-32 to be the
    /// header's; a directory must be empty.
    /// </summary>
    public static async Task ValidateEntryContentsAsync(Stream archive, IpfArchiveEntry entry, CancellationToken token)
    {
        if ((entry.Flags & 1) != 0)
            throw new InvalidDataException("Encrypted IPF entries need the game's archive key, which this launcher does not carry.");
        if (entry.IsDirectory && entry.UncompressedLength != 0)
            throw new InvalidDataException("An IPF directory entry carries data.");
        archive.Position = entry.DataOffset;
        var data = new byte[entry.CompressedLength];
        await archive.ReadExactlyAsync(data, token);
        using Stream contents = entry.CompressionMethod == 8
            ? new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)
            : new MemoryStream(data);
        var crc = new Crc32();
        var buffer = new byte[128 * 1024];
        long produced = 0;
        int read;
        try
        {
            while ((read = await contents.ReadAsync(buffer, token)) > 0)
            {
                produced += read;
                if (produced > entry.UncompressedLength) break;
                crc.Append(buffer.AsSpan(0, read));
            }
        }
        catch (InvalidDataException e)
        {
            throw new InvalidDataException("An IPF entry does not inflate.", e);
        }
        if (produced != entry.UncompressedLength || crc.GetCurrentHashAsUInt32() != entry.Crc32)
            throw new InvalidDataException("An IPF entry fails its length or CRC-32 check.");
    }
}
