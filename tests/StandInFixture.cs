using Brararia.Stubs;

namespace Brararia.Launcher.Tests;

/// <summary>The stand-in services on loopback, started once for the tests that talk to it.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before the collection's tests use the fixture.
    /// </summary>
    public StandIn Services { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    /// <summary>The development public key the launcher embeds.</summary>
    public string PublicKey => UpdateTrust.PublicKey;

    public static string DataFolder => Path.Combine(RepositoryRoot, "stubs", "data");

    /// <summary>
    /// Walks up from the test binaries' folder to the first one holding BrarariaLauncher.slnx.
    /// </summary>
    public static string RepositoryRoot
    {
        get
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "BrarariaLauncher.slnx"))) folder = folder.Parent!;
            return folder.FullName;
        }
    }

    public async Task InitializeAsync()
    {
        Services = await StandIn.StartAsync(DataFolder);
        Http = Services.CreateClient();
    }

    /// <summary>
    /// The client is disposed before the services it talks to.
    /// </summary>
    public async Task DisposeAsync()
    {
        Http.Dispose();
        await Services.DisposeAsync();
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;

/// <summary>A temporary folder removed after the test.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new uniquely named folder under the system temp directory for each instance.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("brararia-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    /// <summary>
    /// Creates missing parent folders first and returns the full path.
    /// </summary>
    public string Write(string relative, string content)
    {
        var full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
        return full;
    }

    public void Dispose() => Directory.Delete(Path, true);
}
