/*
 * Downloads game files from an HTTPS store where each file is addressed by its lowercased SHA-256.
 * Transfer, length and hash checks go through VerifiedDownload, with an optional bandwidth
 * limiter.
 */
using System.IO;
using System.Net.Http;

namespace Brararia.Launcher.Core;

public sealed class RemoteContentSource : IMaterializeSource
{
    private readonly HttpClient _http;
    private readonly Uri _filesBase;
    private readonly DownloadBandwidthLimiter? _limiter;

    public RemoteContentSource(HttpClient http, Uri filesBase, DownloadBandwidthLimiter? limiter = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _filesBase = RequireDirectory(filesBase);
        _limiter = limiter;
    }

    public async Task<string> AcquireAsync(MaterializeFile file, string cacheFinal, string cachePartial,
        IProgress<long> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(file);
        Uri source = new(file.SourceBase == null ? _filesBase : RequireDirectory(file.SourceBase), file.Sha256.ToLowerInvariant());
        return await VerifiedDownload.GetAsync(_http, source, cacheFinal, cachePartial,
            file.Length, true, true,
            (path, cancellation) => PatchService.FileMatchesAsync(path, file.Length, file.Sha256, cancellation),
            "Game file " + file.Path, (received, _) => progress?.Report(received),
            token, _limiter);
    }

    /// <summary>
    /// Passes the URL to SignedChannel.RequireHttps, then refuses queries and paths without a
    /// trailing slash, which would let the hash replace the last segment.
    /// </summary>
    private static Uri RequireDirectory(Uri uri)
    {
        SignedChannel.RequireHttps(uri, "Game file store");
        if (uri.Query.Length != 0 || !uri.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("The game file store must be an HTTPS directory URL.");
        return uri;
    }
}
