using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

public class SafePathsTests
{
    [Fact]
    public void ResolveRefusesEscapesAndLinks()
    {
        using var root = new TempFolder();
        // A backslash separator is accepted, and the result is the native path under the root.
        Assert.Equal(Path.Combine(root.Path, "release", "ge.exe"), SafePaths.Resolve(root.Path, "release\\ge.exe"));
        // Each of these is refused: empty, rooted, parent steps even after a valid segment, a "."
        // segment, a drive-relative form and a control character.
        foreach (var unsafePath in new[] { "", "/etc/passwd", "../x", "a/../../x", "a/./b", "C:x", "a\u0001" })
            Assert.Throws<InvalidDataException>(() => SafePaths.Resolve(root.Path, unsafePath));
        var outside = Directory.CreateTempSubdirectory("brararia-outside-").FullName;
        try
        {
            Directory.CreateSymbolicLink(root["linked"], outside);
            // The link points outside the root, so resolving through it is refused even though the
            // path text stays inside.
            Assert.Throws<InvalidDataException>(() => SafePaths.Resolve(root.Path, "linked/file"));
            // A path is refused when an existing ancestor is a link, even if its deeper parts do
            // not exist yet.
            Assert.Throws<InvalidDataException>(() => SafePaths.EnsureSafeFileSystemPath(root["linked/deeper/file"]));
            // Missing parts with no link above them are accepted, so a folder can be checked
            // before it is created.
            SafePaths.EnsureSafeFileSystemPath(root["not/yet/there"]);
        }
        finally
        {
            Directory.Delete(outside);
        }
    }
}

public class ClientMarkerTests
{
    [Fact]
    public void LiveAndTestMarkersRoundTripOnlyInTheirOwnStates()
    {
        var installing = ClientMarker.NewLiveInstall(7, new string('A', 64), DateTimeOffset.UnixEpoch, true);
        var installed = installing with { State = ClientMarkerState.Installed };
        // An Installed live marker survives Serialize and Parse unchanged.
        Assert.Equal(installed, ClientMarker.Parse(installed.Serialize()));
        // Sealed is the state a test-kind marker round-trips in.
        var sealedTest = installed with { Kind = ClientKind.Test, State = ClientMarkerState.Sealed };
        Assert.Equal(sealedTest, ClientMarker.Parse(sealedTest.Serialize()));
        // Serialize refuses a live marker in Sealed and a test marker in Installing, so neither
        // pairing can reach disk.
        Assert.Throws<InvalidDataException>(() => (installed with { State = ClientMarkerState.Sealed }).Serialize());
        Assert.Throws<InvalidDataException>(() => (sealedTest with { State = ClientMarkerState.Installing }).Serialize());

        using var root = new TempFolder();
        ClientMarker.WriteUnsealed(root.Path, installing);
        // TryRead returns the marker that WriteUnsealed just wrote.
        Assert.Equal(installing, ClientMarker.TryRead(root.Path));
        // Once a marker is in place, a further unsealed write, here with an Installed marker, is
        // refused as an invalid operation rather than as bad data.
        Assert.Throws<InvalidOperationException>(() => ClientMarker.WriteUnsealed(root.Path, installed));
    }
}

public class IniDocumentTests
{
    [Fact]
    public void ParsesSectionsExactlyAndRefusesAmbiguity()
    {
        // The BOM and the ";" and "#" comment lines are skipped, keys and values are trimmed and
        // CRLF is accepted; [Patch] and [patch] stay two separate sections.
        var ini = IniDocument.Parse("\uFEFF; comment\n[Patch]\n Version = 0x1 \n[patch]\nVersion=0x2\r\n# note\n");
        Assert.Equal("0x1", ini.Get("Patch", "Version"));
        Assert.Equal("0x2", ini.Get("patch", "Version"));
        // Key lookup is case-sensitive as well, so "version" finds nothing.
        Assert.Null(ini.Get("Patch", "version"));
        // A missing section gives an empty result, not null.
        Assert.Empty(ini.GetSection("Missing"));
        // SectionNames keeps the order of the file.
        Assert.Equal(["Patch", "patch"], ini.SectionNames);
        // A repeated key, a key before any section and a line without "=" are each refused rather
        // than guessed at.
        Assert.Throws<InvalidDataException>(() => IniDocument.Parse("[A]\nk=1\nk=2\n"));
        Assert.Throws<InvalidDataException>(() => IniDocument.Parse("k=outside\n"));
        Assert.Throws<InvalidDataException>(() => IniDocument.Parse("[A]\nno separator\n"));
    }
}

public class LegacyManifestTests
{
    private const string Md5 = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The current version is 0x3 and VersionLimit is 0x1; patches 0x2 and 0x3 carry the same MD5,
    /// the second in upper case.
    /// </summary>
    private static string Manifest(string extra = "") =>
        "[Channel]\nClientId=brararia-thai\n[Patch]\nVersion=0x3\nVersionLimit=0x1\nDomain=https://game-portal.example/patch\n"
        + $"0x2={Md5}\n0x3={Md5.ToUpperInvariant()}\n" + extra;

    [Fact]
    public void BuildPlanWalksTheChainAndRefusesGaps()
    {
        var manifest = LegacyManifest.Parse(Manifest($"[SHA256]\n0x2={new string('b', 64)}\n"));
        // From installed version 1, the plan steps through 2 and then 3.
        var plan = manifest.BuildPlan(1);
        Assert.Equal([2u, 3u], plan.Select(patch => patch.Version));
        // Version 3 becomes 0x00000003 and the MD5 is lowered; a "/" joins the domain, which has
        // no trailing slash, to "0x00000003-<md5>.bin".
        Assert.Equal(new Uri($"https://game-portal.example/patch/0x00000003-{Md5}.bin"), plan[1].Url);
        Assert.Equal(new string('b', 64), plan[0].Sha256);
        // Only 0x2 has an entry in the [SHA256] section, so patch 3 carries no SHA-256.
        Assert.Null(plan[1].Sha256);
        // A client already at the current version gets an empty plan.
        Assert.Empty(manifest.BuildPlan(3));
        // Version 0 is below VersionLimit 0x1, so no plan is built.
        Assert.Throws<InvalidDataException>(() => manifest.BuildPlan(0));
        // Without 0x2 the chain from 1 to 3 has a gap, which BuildPlan refuses.
        Assert.Throws<InvalidDataException>(() => LegacyManifest.Parse(Manifest().Replace($"0x2={Md5}\n", "")).BuildPlan(1));
        // 0x03 names version 3 again in another spelling, which Parse refuses.
        Assert.Throws<InvalidDataException>(() => LegacyManifest.Parse(Manifest($"0x03={Md5}\n")));
        // Two integrity paths that differ only in their separator count as the same file.
        Assert.Throws<InvalidDataException>(() => LegacyManifest.Parse(
            Manifest($"[Integrity]\nrelease/ge.exe={new string('a', 64)}\nrelease\\ge.exe={new string('a', 64)}\n")));
    }
}

public class InstallFolderRulesTests
{
    [Fact]
    public void ClassifiesARealFolder()
    {
        using var root = new TempFolder();
        // A folder that does not exist yet classifies as Empty.
        Assert.Equal(InstallFolderContent.Empty, InstallFolderRules.Check(root["new"]).Content);
        Assert.Equal(InstallFolderRules.RefuseRelative, InstallFolderRules.Check("relative/folder").Refusal);
        root.Write("other/readme.txt", "not a client");
        var foreign = InstallFolderRules.Check(root["other"]);
        Assert.Equal(InstallFolderContent.Foreign, foreign.Content);
        // For a folder with other files, the suggestion is a Brararia subfolder inside it.
        Assert.Equal(root["other/Brararia"], foreign.SuggestedFolder);
        root.Write("client/release/ge.exe", "MZ");
        // ge.exe alone, without LauncherVersion.ini, is a broken client.
        Assert.Equal(InstallFolderContent.BrokenClient, InstallFolderRules.Check(root["client"]).Content);
        root.Write("client/LauncherVersion.ini", "[Launcher]\nLauncherVersion=0x00000001\n");
        Assert.Equal(InstallFolderContent.ExistingClient, InstallFolderRules.Check(root["client"]).Content);
        ClientMarker.WriteUnsealed(root["client"],
            ClientMarker.NewLiveInstall(1, new string('a', 64), DateTimeOffset.UnixEpoch, false));
        // An unsealed marker outranks the client files and makes the folder a resumable install.
        Assert.Equal(InstallFolderContent.ResumableInstall, InstallFolderRules.Check(root["client"]).Content);
    }
}

public class LauncherDomainsTests
{
    [Fact]
    public void LegacyAddressesMoveAndOnlyTheTestGatewayIsTheTestRealm()
    {
        // The old HTTP manifest address maps to the current live root manifest.
        Assert.Equal(ClientInstaller.LiveRootManifestUrl, LauncherDomains.MapLegacy("http://www.legacy.example/updates/thai/manifest.json"));
        // Other addresses pass through unchanged, and null stays null.
        Assert.Equal("https://elsewhere.example/x", LauncherDomains.MapLegacy("https://elsewhere.example/x"));
        Assert.Null(LauncherDomains.MapLegacy(null));
        Assert.True(LauncherDomains.IsTestRealmGateway(new Uri("https://test-gateway.game-portal.example/")));
        // The explicit port 8443 makes this a different origin, so the test-realm match includes
        // the port.
        Assert.False(LauncherDomains.IsTestRealmGateway(new Uri("https://test-gateway.game-portal.example:8443/")));
        Assert.False(LauncherDomains.IsTestRealmGateway(new Uri("https://game-portal.example/gateway/")));
    }
}
