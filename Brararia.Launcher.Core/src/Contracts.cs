using System.Net;

namespace Brararia.Launcher.Core;

/// <summary>Reads, writes and removes entries of the Apps list.</summary>
public interface IAppsRegistry
{
    /// <summary>
    /// Implementations decide which key names they accept; the Windows one throws for names
    /// IsOwnKeyName refuses.
    /// </summary>
    void Write(string keyName, IReadOnlyDictionary<string, object> values);
    IReadOnlyDictionary<string, object>? Read(string keyName);
    /// <summary>
    /// True only when an entry was there and has been removed.
    /// </summary>
    bool Delete(string keyName);
}

/// <summary>Name resolution, TCP connect and ping used to probe the game's connection.</summary>
public interface IGameConnectionTransport
{
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken);
    Task<TcpConnectionSample> ConnectAsync(IReadOnlyList<IPAddress> addresses, int port, CancellationToken cancellationToken);
    Task<IcmpConnectionSample> PingAsync(IPAddress address, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>Finds an original local copy of a client file.</summary>
public interface ILocalOriginSource
{
    string? LocateOriginal(string relativePath);
}

/// <summary>Acquires a client file into the cache.</summary>
public interface IMaterializeSource
{
    Task<string> AcquireAsync(MaterializeFile file, string cacheFinal, string cachePartial,
        IProgress<long> progress, CancellationToken token);
}
