using Brararia.Launcher.Core;
using Brararia.Stubs;

namespace Brararia.Launcher.Tests;

[Collection("stand-in")]
public class InstallTests(StandInFixture standIn)
{
    /// <summary>
    /// Fetches and verifies the root manifest with the project's public key and client id,
    /// presenting launcher version 1.0.
    /// </summary>
    internal static Task<InstallOffer> OfferAsync(HttpClient http) => ClientInstaller.PrepareAsync(http,
        UpdateChannelTests.RootManifest, UpdateTrust.PublicKey, UpdateTrust.ClientId, new Version(1, 0), CancellationToken.None);

    /// <summary>
    /// The marker is only used to build a plan and is not written to disk.
    /// </summary>
    private static ClientMarker Installing(InstallOffer offer) =>
        ClientMarker.NewLiveInstall(offer.List.Version, offer.TermsSha256, DateTimeOffset.UtcNow, false);

    private Task<MaterializeResult> MaterializeAsync(string root, MaterializePlan plan, InstallOffer offer) =>
        ClientInstaller.MaterializeAsync(root, plan, new RemoteContentSource(standIn.Http, offer.List.FilesBase),
            standIn.Http, new DownloadBandwidthLimiter(), null, CancellationToken.None);

    /// <summary>A fresh install as the wizard runs it: the folder marked first, then materialized.</summary>
    internal static async Task InstallAsync(string root, InstallOffer offer, HttpClient http)
    {
        var marker = ClientMarker.NewLiveInstall(offer.List.Version, offer.TermsSha256, DateTimeOffset.UtcNow, false);
        ClientMarker.WriteUnsealed(root, marker);
        await ClientInstaller.MaterializeAsync(root, ClientInstaller.BuildFreshPlan(offer, marker),
            new RemoteContentSource(http, offer.List.FilesBase), http, new DownloadBandwidthLimiter(), null, CancellationToken.None);
    }

    [Fact]
    public async Task FreshInstallMaterializesTheListAndRepairRestoresIt()
    {
        var offer = await OfferAsync(standIn.Http);
        Assert.Contains("terms of service", offer.TermsText);
        using var client = new TempFolder();
        // No marker was written to the folder, so materializing is refused with the Folder code.
        var unmarked = await Assert.ThrowsAsync<ClientInstallException>(() =>
            MaterializeAsync(client.Path, ClientInstaller.BuildFreshPlan(offer, Installing(offer)), offer));
        Assert.Equal(InstallCodes.Folder, unmarked.Code);
        await InstallAsync(client.Path, offer, standIn.Http);

        // Default files are turned into ClientFileEntry so that they are checked by length and
        // SHA-256 along with the listed files.
        foreach (var file in offer.List.Files.Concat(offer.Defaults.Files.Select(f => new ClientFileEntry(f.Path, f.Length, f.Sha256))))
            Assert.True(await PatchService.FileMatchesAsync(client[file.Path], file.Length, file.Sha256, CancellationToken.None), file.Path);
        // A successful run leaves the marker Installed, records the offer's version, leaves no
        // open transaction and makes the folder an existing client.
        Assert.Equal(ClientMarkerState.Installed, ClientMarker.TryRead(client.Path)!.State);
        Assert.Equal(offer.List.Version, new PatchService(client.Path, standIn.Http).ReadInstalledVersion());
        Assert.False(PatchService.HasIncompleteTransactions(client.Path));
        Assert.Equal(InstallFolderContent.ExistingClient, InstallFolderRules.Classify(client.Path));

        // A repair brings back a changed and a missing file and keeps the player's own settings.
        client.Write("release/data.txt", "changed by the player");
        File.Delete(client["ge/common.ipf"]);
        client.Write("launcher.settings.json", "{\"gameDirectory\":\".\"}");
        var marker = ClientMarker.TryRead(client.Path)!;
        // The repair plan is built from what is on disk, so only the changed and the missing
        // listed files are fetched again; launcher.settings.json is not listed and is left alone.
        await MaterializeAsync(client.Path, ClientInstaller.BuildRepairPlan(offer, client.Path, marker), offer);
        foreach (var file in offer.List.Files)
            Assert.True(await PatchService.FileMatchesAsync(client[file.Path], file.Length, file.Sha256, CancellationToken.None), file.Path);
        Assert.Equal("{\"gameDirectory\":\".\"}", File.ReadAllText(client["launcher.settings.json"]));
    }

    [Fact]
    public async Task AnOfferWithoutItsListIsListMissing()
    {
        using var copy = new TempFolder();
        foreach (var file in Directory.EnumerateFiles(Path.Combine(StandInFixture.RepositoryRoot, "stubs"), "*", SearchOption.AllDirectories)
                     .Where(path => path.Contains("/data/") || path.Contains("/keys/")))
            copy.Write(Path.GetRelativePath(Path.Combine(StandInFixture.RepositoryRoot, "stubs"), file), File.ReadAllText(file));
        Directory.Delete(copy["data/client"], true);
        await using var bare = await StandIn.StartAsync(copy["data"]);
        using var http = bare.CreateClient();
        var error = await Assert.ThrowsAsync<ClientInstallException>(() => OfferAsync(http));
        // With the client list deleted, preparing the offer fails with ListMissing.
        Assert.Equal(InstallCodes.ListMissing, error.Code);
    }

    [Fact]
    public async Task UninstallRemovesOurClientAndRefusesAnotherFolder()
    {
        var offer = await OfferAsync(standIn.Http);
        using var client = new TempFolder();
        await InstallAsync(client.Path, offer, standIn.Http);
        client.Write("release/user/keep.cfg", "player file");
        // A materialize run interrupted while placing files blocks the uninstall.
        client.Write(".brararia-transaction.json", "{\"state\":\"Pending\"}");
        // A transaction file in Pending state makes Build refuse with the reason "transaction".
        Assert.Equal("transaction", Assert.Throws<UninstallRefusedException>(() => UninstallPlan.Build(client.Path)).Reason);
        File.Delete(client[".brararia-transaction.json"]);
        var plan = UninstallPlan.Build(client.Path);
        // Files from the list are deleted, while a file the player added is kept.
        Assert.Contains("release/ge.exe", plan.Delete);
        Assert.Contains("release/user/keep.cfg", plan.Keep);
        Assert.Empty(plan.Apply().Failed);
        // The lock and any folders left empty go only after Apply has reported no failures.
        plan.RemoveLockAndEmptyFolders();
        Assert.False(File.Exists(client["release/ge.exe"]));
        Assert.True(File.Exists(client["release/user/keep.cfg"]));

        // The helper copy that runs the removal from outside the folder.
        var self = client.Write("launcher/BrarariaLauncher.exe", "MZ running launcher");
        // The helper is a byte-for-byte copy of the running launcher in a folder outside the
        // client.
        var helper = UninstallPlan.PrepareHelper(self, client["helper"]);
        Assert.Equal("MZ running launcher", File.ReadAllText(helper));
        // CleanStaleHelper removes the helper copy.
        UninstallPlan.CleanStaleHelper(self, client["helper"]);
        Assert.False(File.Exists(helper));

        using var other = new TempFolder();
        other.Write("notes.txt", "someone else's");
        // A folder without our marker is refused with the reason "not-ours".
        Assert.Equal("not-ours", Assert.Throws<UninstallRefusedException>(() => UninstallPlan.Build(other.Path)).Reason);
    }

    [Fact]
    public async Task APartialUninstallKeepsTheMarkerSoARetryFinishes()
    {
        var offer = await OfferAsync(standIn.Http);
        using var client = new TempFolder();
        await InstallAsync(client.Path, offer, standIn.Http);
        // The plan is built before the change, so it still lists ge/common.ipf as a plain file.
        var plan = UninstallPlan.Build(client.Path);
        // A listed file that became a link after planning cannot be removed.
        File.Delete(client["ge/common.ipf"]);
        File.CreateSymbolicLink(client["ge/common.ipf"], client["release/data.txt"]);
        // A listed file that was replaced by a link is reported as failed instead of being
        // followed.
        Assert.Equal(["ge/common.ipf"], plan.Apply().Failed);
        // The marker stays after a partial uninstall, so the folder is still recognized as ours.
        Assert.NotNull(ClientMarker.TryRead(client.Path));

        File.Delete(client["ge/common.ipf"]);
        client.Write("ge/common.ipf", "stand-in game archive");
        // A new plan built after the link is replaced by a plain file removes everything.
        var retry = UninstallPlan.Build(client.Path);
        Assert.Empty(retry.Apply().Failed);
        Assert.False(File.Exists(client["ge/common.ipf"]));
    }

    [Fact]
    public async Task TheSignedLauncherIsPlacedInTheFolder()
    {
        var offer = await OfferAsync(standIn.Http);
        using var folder = new TempFolder();
        var self = folder.Write("installer/Setup.exe", "MZ an older unsigned installer");
        // Starting from an older unsigned installer, the signed launcher from the offer's
        // SelfUpdate is placed in the client folder, and its path and hash are returned.
        var (path, sha256) = await ClientInstaller.PlaceLauncherAsync(self, new Version(1, 0), offer.Root.SelfUpdate,
            folder["client"], standIn.Http, new DownloadBandwidthLimiter(), null, CancellationToken.None);
        Assert.Equal(offer.Root.SelfUpdate!.Sha256, sha256);
        Assert.Equal(Path.Combine(folder["client"], "BrarariaLauncher.exe"), path);
        // The returned hash is that of the file on disk, not only the value from the offer.
        Assert.Equal(sha256, await ClientInstaller.HashAsync(path));
    }

    [Fact]
    public async Task AContendedFolderIsBusy()
    {
        var offer = await OfferAsync(standIn.Http);
        using var client = new TempFolder();
        using var held = GameInstallationLease.TryAcquire(client.Path);
        Assert.NotNull(held);
        // A lease is exclusive, so a second acquire on the same folder gives null.
        Assert.Null(GameInstallationLease.TryAcquire(client.Path));
        var error = await Assert.ThrowsAsync<ClientInstallException>(() =>
            MaterializeAsync(client.Path, ClientInstaller.BuildFreshPlan(offer, Installing(offer)), offer));
        // The folder also has no marker, yet the code is Busy rather than Folder, so the lease is
        // checked before the marker.
        Assert.Equal(InstallCodes.Busy, error.Code);
    }
}
