/*
 * Tests the update channel end to end through a shared fixture that supplies an HttpClient, a
 * public key and the service data files. They cover fetching and verifying the signed manifest,
 * refusing an altered payload or another client id, resuming a cut download and rejecting a failed
 * check, the self-update stage, apply, confirm and rollback cycle, and game integrity, config
 * relocation and server-list leasing on copied files. Tests in the same xUnit collection share one
 * fixture instance and do not run in parallel with each other.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

[Collection("stand-in")]
public class UpdateChannelTests(StandInFixture standIn)
{
    /// <summary>
    /// Every fetch sends this URL through standIn.Http, so whatever handler that client uses
    /// decides the answer.
    /// </summary>
    public static readonly Uri RootManifest = new(ClientInstaller.LiveRootManifestUrl);

    /// <summary>
    /// Fetches the single manifest, verified against the fixture's key and the launcher client id,
    /// for the tests that need a manifest to work from.
    /// </summary>
    private Task<LegacyManifest> ManifestAsync() =>
        new SignedChannel(standIn.Http).FetchAsync(RootManifest, standIn.PublicKey, UpdateTrust.ClientId);

    [Fact]
    public async Task ChainIsFetchedAndVerified()
    {
        var chain = await new SignedChannel(standIn.Http).FetchChainAsync(RootManifest, standIn.PublicKey, UpdateTrust.ClientId);
        // Assert.Single requires the chain to hold exactly one manifest.
        var manifest = Assert.Single(chain);
        Assert.Equal(standIn.Services.Data.Version, manifest.LatestVersion);
        Assert.True(manifest.Integrity.ContainsKey("release/ge.exe"));
        Assert.Equal(UpdateTrust.Baseline.Integrity["release/ge.exe"], manifest.Integrity["release/ge.exe"]);
    }

    [Fact]
    public async Task TamperedPayloadAndOtherClientAreRefused()
    {
        var envelope = await standIn.Http.GetByteArrayAsync(RootManifest);
        var json = JsonNode.Parse(envelope)!;
        // Editing the payload text after signing, at every occurrence of the marker, must make the
        // signature check throw InvalidDataException.
        json["payload"] = json["payload"]!.GetValue<string>().Replace("VersionLimit=", "VersionLimit=0x0;");
        Assert.Throws<InvalidDataException>(() => SignedChannel.VerifyEnvelope(
            Encoding.UTF8.GetBytes(json.ToJsonString()), standIn.PublicKey, UpdateTrust.ClientId));
        // The untouched envelope must still be refused when a different client id is expected, so
        // the id takes part in verification.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new SignedChannel(standIn.Http).FetchAsync(RootManifest, standIn.PublicKey, "brararia-other"));
    }

    [Fact]
    public async Task DownloadResumesAfterACutAndRefusesAWrongHash()
    {
        var file = standIn.Services.Data.Files("client").Single(entry => entry.Path == "release/data.txt");
        var url = new Uri(Brararia.Stubs.Portal.Content + file.Sha256);
        // Wraps the fixture's handler so the first response stops after four bytes.
        var cutting = new CuttingHandler(standIn.Services.CreateHandler());
        using var http = new HttpClient(cutting);
        using var folder = new TempFolder();
        var previousDelay = VerifiedDownload.RetryDelay;
        // RetryDelay is static and shared, so it is swapped for a no-op to retry at once and put
        // back in the finally block.
        VerifiedDownload.RetryDelay = (_, _) => Task.CompletedTask;
        try
        {
            // The callback decides whether a finished file is accepted by checking it against the
            // expected length and SHA-256.
            var path = await VerifiedDownload.GetAsync(http, url, folder["data.txt"], folder["data.txt.partial"], 1024,
                true, true, (candidate, token) => PatchService.FileMatchesAsync(candidate, file.Length, file.Sha256, token),
                "test file", null, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(file.FullPath), File.ReadAllBytes(path));
            // Trace: the first request has no Range header and records null, then it is cut after
            // four bytes. The retry asks from byte 4, which shows those bytes were kept in the
            // partial file.
            Assert.Equal([null, 4L], cutting.RangeStarts);

            // This check always answers false, so even a complete download is rejected and no
            // final file may be left behind.
            await Assert.ThrowsAsync<InvalidDataException>(() => VerifiedDownload.GetAsync(standIn.Http, url,
                folder["wrong.txt"], folder["wrong.txt.partial"], 1024, true, true,
                (_, _) => Task.FromResult(false), "test file", null, CancellationToken.None));
            Assert.False(File.Exists(folder["wrong.txt"]));
        }
        finally
        {
            VerifiedDownload.RetryDelay = previousDelay;
        }
    }

    [Fact]
    public async Task SelfUpdateIsStagedAppliedConfirmedAndRolledBack()
    {
        var manifest = await ManifestAsync();
        using var folder = new TempFolder();
        // Staging against an older current version returns the path of the staged image, whose
        // text starts with the PE "MZ" signature.
        var staged = await new SelfUpdateService(standIn.Http, folder["staging"])
            .StageAsync(manifest.SelfUpdate, new Version(1, 0), null, CancellationToken.None);
        Assert.StartsWith("MZ", File.ReadAllText(staged!));
        // When the current version already equals the offered one there is nothing to stage, so
        // the result is null.
        Assert.Null(await new SelfUpdateService(standIn.Http, folder["staging"])
            .StageAsync(manifest.SelfUpdate, manifest.SelfUpdate!.Version, null, CancellationToken.None));

        // The state the apply helper leaves: the new image in place, the old one beside it.
        var target = folder["BrarariaLauncher.exe"];
        File.Copy(staged!, target);
        File.WriteAllText(target + ".previous", "MZ previous launcher");
        var current = manifest.SelfUpdate.Sha256;
        var previous = Sha256.Bytes(File.ReadAllBytes(target + ".previous"));
        // The first registration after apply reports no rollback.
        var first = await SelfUpdateService.RegisterStartupAtAsync(target, current, previous, false);
        Assert.False(first!.RollbackRequired);
        // A second registration without a confirmation in between reports that a rollback is
        // required.
        var second = await SelfUpdateService.RegisterStartupAtAsync(target, null, null, false);
        Assert.True(second!.RollbackRequired);
        Assert.True(await SelfUpdateService.RestorePreviousAsync(target, current, previous, restart: false));
        Assert.Equal("MZ previous launcher", File.ReadAllText(target));

        // The copy must overwrite here because the target still exists from the rollback run.
        File.Copy(staged!, target, true);
        File.WriteAllText(target + ".previous", "MZ previous launcher");
        await SelfUpdateService.RegisterStartupAtAsync(target, current, previous, false);
        // Confirming the new image deletes the kept .previous copy.
        Assert.True(await SelfUpdateService.ConfirmStartupAtAsync(target, current, previous));
        Assert.False(File.Exists(target + ".previous"));
    }

    [Fact]
    public async Task IntegrityRelocationAndServerListLeaseWorkOnRealFiles()
    {
        var manifest = await ManifestAsync();
        using var client = new TempFolder();
        foreach (var part in new[] { "client", "defaults" })
            foreach (var file in standIn.Services.Data.Files(part))
                client.Write(file.Path, File.ReadAllText(file.FullPath));
        // The version is written as eight lowercase hex digits, so 298 becomes 0x0000012a.
        client.Write("LauncherVersion.ini", $"[Launcher]\nLauncherVersion=0x{manifest.LatestVersion:x8}\n");

        Assert.Equal(manifest.Integrity["release/ge.exe"], await GameIntegrityService.VerifyAsync(client.Path, "release/ge.exe", manifest));
        // The original text is kept so that RestoreOriginal can be checked against it.
        var clientXml = File.ReadAllText(client["release/client.xml"]);
        Assert.True(await ClientRelocationService.EnsureLocalAsync(client.Path, "release/ge.exe", manifest));
        Assert.Contains(new Uri(client["release/serverlist_local.xml"]).AbsoluteUri, File.ReadAllText(client["release/client.xml"]));

        var list = File.ReadAllText(client["release/serverlist_local.xml"]);
        // The lease rewrites the local server list with the route ports only while it is active.
        // Disposing it restores the earlier text exactly.
        using (GameServerListLease.Activate(client.Path, [new GameRoute("barrack", 20001), new GameRoute("zone-1", 7002)]))
            Assert.Contains("Server0_Port=\"20001\"", File.ReadAllText(client["release/serverlist_local.xml"]));
        Assert.Equal(list, File.ReadAllText(client["release/serverlist_local.xml"]));

        Assert.True(ClientRelocationService.RestoreOriginal(client.Path));
        Assert.Equal(clientXml, File.ReadAllText(client["release/client.xml"]));

        // Any change to the file's bytes alters its hash, so verification must throw.
        client.Write("release/ge.exe", "MZ changed");
        await Assert.ThrowsAsync<InvalidDataException>(() => GameIntegrityService.VerifyAsync(client.Path, "release/ge.exe", manifest));
    }

    /// <summary>Cuts the first answer after four bytes and records each request's range start.</summary>
    private sealed class CuttingHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Null entries stand for requests sent without a Range header.
        /// </summary>
        public List<long?> RangeStarts { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            RangeStarts.Add(request.Headers.Range?.Ranges.Single().From);
            var response = await base.SendAsync(request, token);
            // Only the first response is cut. Retries pass through untouched.
            if (RangeStarts.Count > 1) return response;
            var head = new byte[4];
            await (await response.Content.ReadAsStreamAsync(token)).ReadExactlyAsync(head, token);
            var cut = new StreamContent(new CutStream(head));
            // Copying the original content headers keeps the advertised length at full size, so
            // the short body looks like a dropped transfer.
            foreach (var header in response.Content.Headers) cut.Headers.TryAddWithoutValidation(header.Key, header.Value);
            response.Content = cut;
            return response;
        }
    }

    /// <summary>
    /// Once the four head bytes have been read, the stream throws IOException where a normal stream
    /// would report end of data.
    /// </summary>
    private sealed class CutStream(byte[] head) : MemoryStream(head)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            var read = await base.ReadAsync(buffer, token);
            return read > 0 ? read : throw new IOException("connection cut");
        }
    }
}
