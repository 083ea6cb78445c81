// Stand-in update portal (https://game-portal.example/updates/thai/): the signed manifest, the
// signed client file list and client defaults, and every file by SHA-256 (with Range), all
// computed from the data folder at request time.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Brararia.Stubs;

public static class Portal
{
    public const string Base = "https://game-portal.example/updates/thai/";
    public const string Content = Base + "content/";

    public static void Map(WebApplication app, DataFolder data)
    {
        var portal = app.MapGroup("/updates/thai").RequireHost("game-portal.example");
        portal.MapGet("/manifest.json", () => Signed(data, Manifest(data)));
        // A data folder without client files publishes no list.
        portal.MapGet("/files/client-files-0x{version}.json", (string version) =>
            version == $"{data.Version:x8}" && data.Files("client").Count > 0
                ? Signed(data, FileList(data)) : Results.NotFound());
        portal.MapGet("/files/client-defaults.json", () => Signed(data, Defaults(data)));
        portal.MapGet("/lang/lang-0x{version}.json", (string version) =>
            version == $"{data.Version:x8}" ? Signed(data, LanguageCatalog(data)) : Results.NotFound());
        // Every file by its SHA-256, under content/ and, for the English game text, files/.
        foreach (var folder in new[] { "/content/{sha256}", "/files/{sha256}" })
            portal.MapGet(folder, (string sha256) =>
                data.FindContent(sha256) is { } path
                    ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                    : Results.NotFound());
    }

    internal static IResult Signed(DataFolder data, string payload) =>
        Results.Bytes(data.Sign(payload), "application/json");

    internal static string Manifest(DataFolder data)
    {
        var version = $"0x{data.Version:x8}";
        var ge = data.Files("client").SingleOrDefault(file => file.Path == "release/ge.exe");
        var image = data.Files("selfupdate").Single();
        return new StringBuilder()
            .Append("[Channel]\nClientId=brararia-thai\n")
            .Append($"[Patch]\nVersion={version}\nVersionLimit={version}\nDomain={Base}patch/\n")
            .Append($"[SelfUpdate]\nVersion={data.Setting("Portal", "SelfUpdateVersion")}\nUrl={Content}{image.Sha256}\nSHA256={image.Sha256}\n")
            .Append("[Admission]\nEnabled=1\nBaseUrl=https://game-portal.example/gateway/\n")
            .Append(ge is null ? "" : $"[Integrity]\nrelease/ge.exe={ge.Sha256}\n")
            .Append($"[ConnectionCheck]\nHost={data.Setting("ConnectionCheck", "Host")}\nBarrackPort={data.Setting("ConnectionCheck", "BarrackPort")}\n")
            .ToString();
    }

    internal static string FileList(DataFolder data)
    {
        var files = data.Files("client");
        return $"[Channel]\nClientId=brararia-thai-files\n[Files]\nVersion=0x{data.Version:x8}\nBase={Content}\nCount={files.Count}\n[List]\n"
               + string.Concat(files.Select(file => $"{file.Sha256} {file.Length} {file.Path}\n"));
    }

    /// <summary>The signed language catalog: English is the client's own archive, each lang/ folder a pack.</summary>
    internal static string LanguageCatalog(DataFolder data)
    {
        var english = data.Files("client").Single(file => file.Path == "ge/dictionary.ipf");
        return $"[Channel]\nClientId=brararia-thai-lang\n[Language]\nVersion=0x{data.Version:x8}\nArchive=ge/dictionary.ipf\n"
               + $"English={english.Sha256} {english.Length}\nBase={Content}\n[Packs]\n"
               + string.Concat(data.Files("lang").Select(pack => $"{pack.Path.Split('/')[0]}={pack.Sha256} {pack.Length}\n"));
    }

    internal static string Defaults(DataFolder data)
    {
        var files = data.Files("defaults");
        return $"[Channel]\nClientId=brararia-thai-defaults\n[Defaults]\nRevision=1\nBase={Content}\nCount={files.Count}\n"
               + "Terms=Brararia-Terms.txt\nWorkingSpaceBytes=1048576\n[List]\n"
               + string.Concat(files.Select(file => $"{file.Sha256} {file.Length} {file.Path}\n"))
               + "[Dirs]\nrelease/screenshot\n";
    }
}
