// Stand-in gated BrarariaTest channel (https://dl.updates.example/updates/solacetest/): served
// only to a Bearer token of a live BrarariaTest session, signed with the development key as the
// test-channel key; its manifest is computed from the data folder at request time.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Brararia.Stubs;

public static class TestChannel
{
    public const string Base = "https://dl.updates.example/updates/solacetest/";
    public const string ClientId = "YOUR_TEST_CHANNEL_CLIENT_ID";

    /// <summary>The signed pin on the public host: the test realm's admission and the gated manifest.</summary>
    public const string Pin = "https://game-portal.example/updates/solacetest/pin.json";
    public const string PinClientId = "brararia-solacetest";

    public static void Map(WebApplication app, DataFolder data, Gateway gateway)
    {
        app.MapGet("/updates/solacetest/pin.json", () => Portal.Signed(data, PinManifest(data)))
            .RequireHost("game-portal.example");
        app.MapGet("/updates/solacetest/manifest.json", (HttpRequest request) =>
                gateway.IsTestSession(request) ? Portal.Signed(data, Manifest(data)) : Results.Unauthorized())
            .RequireHost("dl.updates.example");
    }

    internal static string PinManifest(DataFolder data)
    {
        var version = $"0x{data.Version:x8}";
        var check = data.Section("ConnectionCheck");
        var ge = data.Files("client").Single(file => file.Path == "release/ge.exe");
        return $"[Channel]\nClientId={PinClientId}\n[Patch]\nVersion={version}\nVersionLimit={version}\nDomain={Portal.Base}patch/\n"
               + "[Admission]\nEnabled=1\nBaseUrl=https://test-gateway.game-portal.example/\n"
               + $"[ConnectionCheck]\nHost={check["Host"]}\nBarrackPort={check["BarrackPort"]}\n"
               + $"[Integrity]\nrelease/ge.exe={ge.Sha256}\n[TestChannel]\nManifestUrl={Base}manifest.json\n";
    }

    internal static string Manifest(DataFolder data)
    {
        var version = data.Setting("TestChannel", "Version");
        var ge = data.Files("client").Single(file => file.Path == "release/ge.exe");
        var check = data.Section("ConnectionCheck");
        var liveList = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Portal.FileList(data))));
        return new StringBuilder()
            .Append($"[Channel]\nClientId={ClientId}\n")
            .Append($"[Patch]\nVersion={version}\nVersionLimit={version}\nDomain={Base}patch/\n")
            .Append("[Admission]\nEnabled=1\nBaseUrl=https://test-gateway.game-portal.example/\n")
            .Append($"[Integrity]\nrelease/ge.exe={ge.Sha256}\n")
            .Append($"[IntegrityMD5]\nrelease/ge.exe={Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(ge.FullPath)))}\n")
            .Append($"[ConnectionCheck]\nHost={check["Host"]}\nBarrackPort={check["BarrackPort"]}\n")
            .Append($"[TestBase]\nLiveVersion=0x{data.Version:x8}\nLiveListPayloadSha256={liveList}\nPeakStagingBytes=0\n")
            .ToString();
    }
}
