using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

[Collection("stand-in")]
public class LanguagePackTests(StandInFixture standIn)
{
    private async Task<(LegacyManifest Manifest, LanguagePackCatalog Catalog, TempFolder Client)> PrepareAsync()
    {
        var channel = new SignedChannel(standIn.Http);
        var manifest = await channel.FetchAsync(UpdateChannelTests.RootManifest, standIn.PublicKey, UpdateTrust.ClientId);
        var catalog = await LanguagePackCatalog.FetchAsync(channel, manifest, standIn.PublicKey);
        LanguagePackCatalog.RequireAgreement(catalog, manifest);
        var client = new TempFolder();
        Directory.CreateDirectory(client["ge"]);
        File.Copy(Path.Combine(StandInFixture.DataFolder, "client/ge/dictionary.ipf"), client["ge/dictionary.ipf"]);
        return (manifest, catalog, client);
    }

    [Fact]
    public async Task APackIsAppliedAndEnglishRestored()
    {
        var (manifest, catalog, client) = await PrepareAsync();
        using var _ = client;
        var service = new LanguagePackService(client.Path, standIn.Http);
        Assert.Equal(LanguageOutcome.Applied, await service.EnsureAsync(catalog, manifest, "ko", null));
        // The applied file must match the catalog's Korean pack by length and SHA-256.
        Assert.True(await PatchService.FileMatchesAsync(client["ge/dictionary.ipf"], catalog.Packs["ko"].Length, catalog.Packs["ko"].Sha256, default));
        Assert.True(await service.HasAppliedPackAsync());
        Assert.Equal("ko", service.ChosenLanguage());
        // A second request for the same pack finds it already in place.
        Assert.Equal(LanguageOutcome.AlreadyApplied, await service.EnsureAsync(catalog, manifest, "ko", null));

        // After English is restored, the dictionary matches the English entry and no pack counts
        // as applied.
        Assert.True(await service.RestoreEnglishAsync());
        Assert.True(await PatchService.FileMatchesAsync(client["ge/dictionary.ipf"], catalog.English.Length, catalog.English.Sha256, default));
        Assert.False(await service.HasAppliedPackAsync());
        // The catalog has no "ru" pack, so EnsureAsync reports it as unavailable instead of
        // failing.
        Assert.Equal(LanguageOutcome.PackUnavailable, await service.EnsureAsync(catalog, manifest, "ru", null));

        Assert.True(GameLanguageStore.ForGame(client.Path).Save("ru"));
        // A new service instance reads the saved choice, so the chosen language is kept on disk
        // per game folder.
        Assert.Equal("ru", new LanguagePackService(client.Path, standIn.Http).ChosenLanguage());
    }

    [Fact]
    public async Task APackWhoseBytesDoNotMatchIsRefused()
    {
        var (manifest, catalog, client) = await PrepareAsync();
        using var _ = client;
        // The handler corrupts every content download, while the manifest and catalog were already
        // fetched in PrepareAsync.
        using var http = new HttpClient(new FlippingHandler(standIn.Services.CreateHandler()));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new LanguagePackService(client.Path, http).EnsureAsync(catalog, manifest, "ko", null));
        // After the refusal the English dictionary is still in place, byte for byte.
        Assert.True(await PatchService.FileMatchesAsync(client["ge/dictionary.ipf"], catalog.English.Length, catalog.English.Sha256, default));
    }

    /// <summary>Flips the last byte of every file served by SHA-256.</summary>
    private sealed class FlippingHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            // Only paths under /content/ are altered; every other response passes through
            // untouched.
            if (!request.RequestUri!.AbsolutePath.Contains("/content/")) return response;
            var body = await response.Content.ReadAsByteArrayAsync(token);
            // XOR with 0xFF flips all eight bits of the last byte, so the length stays the same
            // and only the hash check can catch it.
            body[^1] ^= 0xFF;
            var headers = response.Content.Headers;
            response.Content = new ByteArrayContent(body);
            // The original content headers are copied to the new content, so length and type still
            // describe the body.
            foreach (var header in headers) response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return response;
        }
    }
}

public class IpfTests
{
    /// <summary>
    /// Each entry is either stored or compressed; leaveOpen keeps the MemoryStream usable after the
    /// ZipArchive is disposed, which is when the central directory is written.
    /// </summary>
    internal static byte[] Archive(params (string Name, string Text, bool Stored)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, text, stored) in entries)
                using (var stream = zip.CreateEntry(name, stored ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open())
                    stream.Write(Encoding.UTF8.GetBytes(text));
        return memory.ToArray();
    }

    private static string Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    [Fact]
    public async Task ReadsAnArchiveAndChecksEveryEntry()
    {
        // The entries include a backslash name, a stored entry and a directory entry with a
        // trailing slash.
        var bytes = Archive(("xml/a.xml", "alpha", false), ("data\\b.txt", "beta beta beta", true), ("folder/", "", true));
        using var stream = new MemoryStream(bytes);
        var info = IpfArchiveReader.Read(stream, IpfResourceCodec.ReadOptions);
        // CanonicalName turns backslashes into slashes and upper-cases, so "data\b.txt" becomes
        // "DATA/B.TXT".
        Assert.Equal(["XML/A.XML", "DATA/B.TXT", "FOLDER/"], info.Entries.Select(IpfResourceCodec.CanonicalName));
        Assert.True(info.Entries[2].IsDirectory);
        // With no archive comment, the end-of-central-directory record is 22 bytes, so the
        // directory must end exactly 22 bytes before the end of the file.
        Assert.Equal(bytes.Length - 22, info.CentralDirectoryOffset + info.CentralDirectoryLength);
        foreach (var entry in info.Entries)
            await IpfResourceCodec.ValidateEntryContentsAsync(stream, entry, default);

        // A wrong CRC (in both headers) reads, but its contents are refused.
        var crc = (int)info.Entries[1].LocalRecordOffset + 14;
        bytes[crc] ^= 1;
        // In a central directory header the CRC-32 sits at byte 16, so both copies are changed and
        // still agree.
        bytes[(int)info.CentralDirectoryOffset + SecondCentralHeader(bytes, info) + 16] ^= 1;
        using var damaged = new MemoryStream(bytes);
        var reread = IpfArchiveReader.Read(damaged, IpfResourceCodec.ReadOptions);
        await Assert.ThrowsAsync<InvalidDataException>(() => IpfResourceCodec.ValidateEntryContentsAsync(damaged, reread.Entries[1], default));

        // An encrypted entry is refused: the game's archive key is not part of this launcher.
        bytes[(int)info.Entries[0].LocalRecordOffset + 6] |= 1;
        bytes[(int)info.CentralDirectoryOffset + 8] |= 1;
        Assert.Throws<InvalidDataException>(() => IpfArchiveReader.Read(new MemoryStream(bytes), IpfResourceCodec.ReadOptions));
        // Dropping the last byte cuts the end record short, and this read, with default options,
        // is refused as well.
        Assert.Throws<InvalidDataException>(() => IpfArchiveReader.Read(new MemoryStream(bytes.AsSpan(0, bytes.Length - 1).ToArray())));
    }

    private static int SecondCentralHeader(byte[] bytes, IpfArchiveInfo info)
    {
        var first = (int)info.CentralDirectoryOffset;
        // A central header is 46 fixed bytes plus the name, extra and comment lengths stored at
        // bytes 28, 30 and 32, so the sum is where the second header starts.
        return 46 + BitConverter.ToUInt16(bytes, first + 28) + BitConverter.ToUInt16(bytes, first + 30) + BitConverter.ToUInt16(bytes, first + 32);
    }

    [Fact]
    public async Task ADeltaReplacesAddsAndDeletesEntries()
    {
        using var folder = new TempFolder();
        // Against the original, a.txt changes, b.txt stays, c.txt is removed and d.txt is new.
        var original = Archive(("a.txt", "old a", true), ("b.txt", "kept b", false), ("c.txt", "gone c", true));
        var result = Archive(("a.txt", "new a", false), ("b.txt", "kept b", false), ("d.txt", "added d", true));
        File.WriteAllBytes(folder["base.ipf"], original);
        File.WriteAllBytes(folder["payload.bin"], result);
        var info = IpfArchiveReader.Read(new MemoryStream(result));
        // Hashes the exact local record bytes of an entry in the result file.
        string Record(IpfArchiveEntry entry) => Hex(result.AsSpan((int)entry.LocalRecordOffset, (int)entry.LocalRecordLength).ToArray());
        // The payload is the whole result file as one segment; replace, keep and add point at
        // result records by raw name and record hash, while delete names c.txt in the base.
        var delta = new IpfDeltaDescriptor
        {
            BaseSha256 = Hex(original), BaseLength = original.Length, ResultSha256 = Hex(result), ResultLength = result.Length,
            PayloadSha256 = Hex(result), PayloadLength = result.Length,
            Segments = [new IpfDeltaSegment { Source = "payload", Offset = 0, Length = result.Length, Sha256 = Hex(result) }],
            Operations =
            [
                new IpfDeltaOperation { Kind = "replace", RawNameBase64 = info.Entries[0].RawNameBase64, ResultOccurrence = 0, ResultRecordSha256 = Record(info.Entries[0]) },
                new IpfDeltaOperation { Kind = "keep", RawNameBase64 = info.Entries[1].RawNameBase64, ResultOccurrence = 0, ResultRecordSha256 = Record(info.Entries[1]) },
                new IpfDeltaOperation { Kind = "add", RawNameBase64 = info.Entries[2].RawNameBase64, ResultOccurrence = 0, ResultRecordSha256 = Record(info.Entries[2]) },
                new IpfDeltaOperation { Kind = "delete", RawNameBase64 = Convert.ToBase64String("c.txt"u8.ToArray()), BaseOccurrence = 0, BaseRecordSha256 = new string('0', 64) },
            ],
        };
        // The last argument is the expected SHA-256 of the base archive.
        await IpfResourcePatch.ApplyAsync(folder["base.ipf"], [new IpfResourcePatchInput(delta, folder["payload.bin"])],
            folder["out.ipf"], Hex(original));

        await using var output = File.OpenRead(folder["out.ipf"]);
        var written = IpfArchiveReader.Read(output, IpfResourceCodec.ReadOptions);
        // The patched archive holds the entries in the order of the operations.
        Assert.Equal(["A.TXT", "B.TXT", "D.TXT"], written.Entries.Select(IpfResourceCodec.CanonicalName));
        using var zip = new ZipArchive(output, ZipArchiveMode.Read, true);
        Assert.Equal(["new a", "kept b", "added d"], zip.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()));

        // A base hash that is not 64 hex digits is refused when the descriptor is parsed.
        Assert.Throws<InvalidDataException>(() => IpfDelta.ParseDescriptor(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(delta with { BaseSha256 = "not-a-hash" })));
        // A ResultLength one byte off from the rest of the descriptor is refused before any
        // patching.
        Assert.Throws<InvalidDataException>(() => IpfDelta.ParseDescriptor(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(delta with { ResultLength = result.Length + 1 })));
        // The same delta with a wrong expected base hash is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => IpfResourcePatch.ApplyAsync(folder["base.ipf"],
            [new IpfResourcePatchInput(delta, folder["payload.bin"])], folder["again.ipf"], new string('0', 64)));
    }
}
