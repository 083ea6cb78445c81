using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;

namespace Brararia.Launcher.Core;

/// <summary>
/// Streams an untrusted artifact into a same-directory partial file and
/// publishes it only after the caller's authenticated verifier succeeds.
/// An existing published file that fails verification is not deleted; the
/// artifact is downloaded beside it and atomically replaces it on success.
/// </summary>
internal static partial class VerifiedDownload
{
    /// <summary>
    /// 128 KiB = 131072 bytes.
    /// </summary>
    private const int BufferSize = 128 * 1024;

    /// <summary>How long a byte-less stream may stall before the request dies.
    /// Large files can take hours, so a total timeout would reject good
    /// downloads; an idle one is a dead connection.
    /// </summary>
    internal static TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Once the network has delivered this much beyond the starting
    /// point, the retry budget is restored.
    /// </summary>
    internal const long ProgressResetBytes = 1024 * 1024;
    /// <summary>
    /// An absolute cap on requests per download, independent of the progress-based retry budget.
    /// </summary>
    internal const int MaximumRequests = 1024;

    /// <summary>How many fruitless connections are endured before the
    /// download concludes it cannot be obtained.
    /// </summary>
    internal const int RetriesWithoutProgress = 8;

    /// <summary>Exponential backoff with a ceiling, so a flapping network is
    /// not hammered but a dead one is still given the final attempts.
    /// </summary>
    internal static TimeSpan RetryWait(int retry) =>
        TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Clamp(retry, 0, 5)));

    /// <summary>
    /// Retries 0 to 5 wait 1, 2, 4, 8, 16 and 30 seconds (32 capped to 30); later retries stay at
    /// 30.
    /// </summary>
    internal static Task DefaultRetryDelayAsync(int retry, CancellationToken token) =>
        Task.Delay(RetryWait(retry), token);

    /// <summary>
    /// Settable so the delay between retries can be replaced, for example with one that does not
    /// wait.
    /// </summary>
    internal static Func<int, CancellationToken, Task> RetryDelay { get; set; } =
        DefaultRetryDelayAsync;

    internal static async Task<string> GetAsync(
        HttpClient http,
        Uri url,
        string finalPath,
        string partialPath,
        long maximumBytes,
        bool requireHttps,
        bool retainPartial,
        Func<string, CancellationToken, Task<bool>> verifier,
        string label,
        Action<long, long?>? progress,
        CancellationToken token,
        DownloadBandwidthLimiter? downloadLimiter = null
    )
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(verifier);
        if (maximumBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // Credentials in the URL are refused, and plain http is allowed only when requireHttps is
        // false.
        if (
            !url.IsAbsoluteUri
            || url.Scheme is not "http" and not "https"
            || url.UserInfo.Length != 0
            || (requireHttps && url.Scheme != Uri.UriSchemeHttps)
        )
            throw new InvalidDataException(
                $"{label} requires an authenticated HTTP(S) URL."
            );
        finalPath = Path.GetFullPath(finalPath);
        partialPath = Path.GetFullPath(partialPath);
        // The same-directory rule keeps the final Move a rename within one directory instead of a
        // cross-volume copy.
        if (
            !Path.GetDirectoryName(finalPath)!.Equals(
                Path.GetDirectoryName(partialPath)!,
                StringComparison.OrdinalIgnoreCase
            )
            || finalPath.Equals(partialPath, StringComparison.OrdinalIgnoreCase)
        )
            throw new ArgumentException(
                "The partial and completed download must be different files in one directory."
            );
        SafePaths.EnsureSafeFileSystemPath(finalPath);
        SafePaths.EnsureSafeFileSystemPath(partialPath);
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        // The lock is held for the whole call, so two callers for the same final path cannot write
        // the same partial file at once.
        await using var downloadLease = await AcquireFileLockAsync(
            finalPath + ".download.lock",
            token
        );
        // An oversized existing file skips verification and is replaced by a fresh download.
        if (File.Exists(finalPath) && new FileInfo(finalPath).Length <= maximumBytes)
        {
            var verified = await verifier(finalPath, token);
            if (verified)
            {
                progress?.Invoke(
                    new FileInfo(finalPath).Length,
                    new FileInfo(finalPath).Length
                );
                return finalPath;
            }
        }
        // An oversized partial cannot be valid or resumed, so it is dropped before any
        // verification.
        if (File.Exists(partialPath) && new FileInfo(partialPath).Length > maximumBytes)
            File.Delete(partialPath);
        // A partial that already verifies is published without touching the network.
        if (File.Exists(partialPath))
        {
            var verified = await verifier(partialPath, token);
            if (verified)
            {
                File.Move(partialPath, finalPath, overwrite: true);
                progress?.Invoke(
                    new FileInfo(finalPath).Length,
                    new FileInfo(finalPath).Length
                );
                return finalPath;
            }
        }
        // With retainPartial false, downloads always start from an empty partial file.
        if (!retainPartial && File.Exists(partialPath))
            File.Delete(partialPath);
        try
        {
            await DownloadAsync(
                http,
                url,
                partialPath,
                maximumBytes,
                requireHttps,
                retainPartial,
                label,
                progress,
                token,
                downloadLimiter
            );
            var verified = await verifier(partialPath, token);
            if (!verified)
            {
                // A rejected download is discarded even with retainPartial, so a bad partial is
                // never resumed or published.
                File.Delete(partialPath);
                throw new InvalidDataException(
                    $"{label} failed its authenticated checksum. "
                        + "No installed file was changed."
                );
            }
            // Checked again just before publishing, because the path could have changed during a
            // long download.
            SafePaths.EnsureSafeFileSystemPath(finalPath);
            File.Move(partialPath, finalPath, overwrite: true);
            var size = new FileInfo(finalPath).Length;
            progress?.Invoke(size, size);
            return finalPath;
        }
        catch
        {
            // On failure or cancellation the partial is kept only when resuming is wanted; the
            // published file is untouched.
            if (!retainPartial && File.Exists(partialPath))
                File.Delete(partialPath);
            throw;
        }
    }

    /// <summary>An exclusive lock file, waited for while another holder has it.</summary>
    internal static async Task<FileStream> AcquireFileLockAsync(
        string path,
        CancellationToken token
    )
    {
        SafePaths.EnsureSafeFileSystemPath(path);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None
                );
            }
            catch (IOException error)
                when (
                    (error.HResult & 0xFFFF)
                        is 32
                            or 33
                    // Off Windows a held lock reports EWOULDBLOCK (11) instead.
                    || (!OperatingSystem.IsWindows() && (error.HResult & 0xFFFF) is 11)
                )
            {
                // The low 16 bits 32 and 33 are the Windows sharing and lock violation codes;
                // another holder is polled every 250 ms until it releases or the token cancels.
                await Task.Delay(250, token);
            }
        }
    }

    /// <summary>
    /// Streams <paramref name="url" /> into the partial file, resuming from its length with a
    /// Range request and starting over when the server answers the whole file. Transient
    /// failures are retried: at most <see cref="RetriesWithoutProgress" /> in a row, a budget
    /// restored after every <see cref="ProgressResetBytes" /> received, and at most
    /// <see cref="MaximumRequests" /> requests in all.
    /// </summary>
    private static async Task DownloadAsync(
        HttpClient http,
        Uri url,
        string partialPath,
        long maximumBytes,
        bool requireHttps,
        bool retainPartial,
        string label,
        Action<long, long?>? progress,
        CancellationToken token,
        DownloadBandwidthLimiter? downloadLimiter
    )
    {
        await using var file = new FileStream(
            partialPath,
            retainPartial ? FileMode.OpenOrCreate : FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.Read
        );
        var buffer = new byte[BufferSize];
        var checkpoint = file.Length;
        var retries = 0;
        for (var request = 1; ; request++)
        {
            try
            {
                await RequestAsync(http, url, file, buffer, maximumBytes, requireHttps, label, progress, token, downloadLimiter);
                file.Flush(true);
                return;
            }
            catch (Exception error)
                when (TransientHttp.IsRetryable(error, token) && request < MaximumRequests)
            {
                if (file.Length - checkpoint >= ProgressResetBytes)
                {
                    retries = 0;
                    checkpoint = file.Length;
                }
                if (retries >= RetriesWithoutProgress)
                    TransientHttp.RethrowOriginal(error);
                await RetryDelay(retries++, token);
            }
        }
    }

    private static async Task RequestAsync(
        HttpClient http,
        Uri url,
        FileStream file,
        byte[] buffer,
        long maximumBytes,
        bool requireHttps,
        string label,
        Action<long, long?>? progress,
        CancellationToken token,
        DownloadBandwidthLimiter? downloadLimiter
    )
    {
        var offset = file.Length;
        using var message = new HttpRequestMessage(HttpMethod.Get, url);
        if (offset > 0)
            message.Headers.Range = new RangeHeaderValue(offset, null);
        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
        if (requireHttps && (response.RequestMessage?.RequestUri ?? url).Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException($"{label} was redirected away from HTTPS.");
        var range = response.Content.Headers.ContentRange;
        // The whole file is already here: the server refuses a range that starts at its end.
        if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && range?.Length == offset)
        {
            progress?.Invoke(offset, offset);
            return;
        }
        response.EnsureSuccessStatusCode();
        long? total;
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            if (range?.From != offset)
            {
                file.SetLength(0);
                throw new NetworkReadException(new IOException($"{label} resumed at the wrong offset."));
            }
            total = range.Length;
        }
        else
        {
            // Any other success is the whole file, so the partial starts over.
            file.SetLength(0);
            offset = 0;
            total = response.Content.Headers.ContentLength;
        }
        if (total > maximumBytes || offset + response.Content.Headers.ContentLength > maximumBytes)
            throw new InvalidDataException($"{label} is larger than its {maximumBytes}-byte limit.");
        file.Position = offset;
        await using var body = await response.Content.ReadAsStreamAsync(token);
        while (true)
        {
            // A read that delivers nothing for StallTimeout ends this request as a transient fault.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
            stall.CancelAfter(StallTimeout);
            int read;
            try
            {
                read = downloadLimiter is null
                    ? await body.ReadAsync(buffer, stall.Token)
                    : await downloadLimiter.ReadAsync(body, buffer, stall.Token);
            }
            catch (IOException error)
            {
                throw new NetworkReadException(error);
            }
            if (read == 0)
                break;
            if (file.Position + read > maximumBytes)
                throw new InvalidDataException($"{label} is larger than its {maximumBytes}-byte limit.");
            await file.WriteAsync(buffer.AsMemory(0, read), token);
            progress?.Invoke(file.Position, total);
        }
        if (total is { } expected && file.Position != expected)
            throw new NetworkReadException(new IOException($"{label} ended before its full length."));
    }
}
