/*
 * Supplies game files by copying them from an existing local client folder into a cache, checking
 * length and SHA-256 both during the copy and after writing. AcquireAsync reuses a matching cached
 * file. Otherwise it streams the source into the partial path and moves that file over the final
 * path only once both checks pass. A missing or altered source raises LocalSourceDirtyException,
 * and the partial file is deleted on any failure.
 */
using System.IO;
using System.Security.Cryptography;

namespace Brararia.Launcher.Core;

/// <summary>
/// Missing separates a source file that is absent from one whose length or content no longer
/// matches the expected file.
/// </summary>
public sealed class LocalSourceDirtyException(string relativePath, bool missing)
    : Exception((missing ? "The local client file is missing: " : "The local client file changed: ") + relativePath)
{
    public string RelativePath { get; } = relativePath;
    public bool Missing { get; } = missing;
}

public sealed class LocalCopySource : IMaterializeSource, ILocalOriginSource
{
    private readonly string _source;

    /// <summary>
    /// Both roots are made absolute and stripped of a trailing separator before the overlap test,
    /// so the source may not equal the target, contain it or sit inside it.
    /// </summary>
    public LocalCopySource(string sourceRoot, string targetRoot)
    {
        _source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceRoot));
        string target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetRoot));
        if (!Directory.Exists(_source)) throw new DirectoryNotFoundException("The source client folder does not exist.");
        SafePaths.EnsureSafeFileSystemPath(_source);
        if (PhysicalPaths.Overlap(_source, target))
            throw new InvalidDataException("The target folder must not be the source folder, inside it, or contain it.");
    }

    public string SourceRoot => _source;

    /// <summary>
    /// Returns the resolved source path, or null when no file exists there.
    /// </summary>
    public string? LocateOriginal(string relativePath)
    {
        string source = SafePaths.Resolve(_source, relativePath);
        return File.Exists(source) ? source : null;
    }

    public async Task<string> AcquireAsync(MaterializeFile file, string cacheFinal, string cachePartial,
        IProgress<long> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A final cache file that already matches is returned without touching the source.
        if (File.Exists(cacheFinal) && await PatchService.FileMatchesAsync(cacheFinal, file.Length, file.Sha256, token))
            return cacheFinal;
        string source = SafePaths.Resolve(_source, file.Path);
        if (!File.Exists(source))
            throw new LocalSourceDirtyException(file.Path, true);
        Directory.CreateDirectory(Path.GetDirectoryName(cachePartial)!);
        SafePaths.EnsureSafeFileSystemPath(cachePartial);
        bool good = false;
        try
        {
            await using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // Length is compared before any copying, so a resized source fails fast without
                // writing anything.
                if (input.Length != file.Length) throw new LocalSourceDirtyException(file.Path, false);
                StorageCapacity.EnsureFree(cachePartial, file.Length, "local client copy");
                await using (FileStream output = new(cachePartial, FileMode.Create, FileAccess.Write, FileShare.None,
                    1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    // Hashing bytes as they are copied checks what was actually read from the
                    // source. A mismatch means the source changed and is reported as dirty, not as
                    // a write error.
                    using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    byte[] buffer = new byte[1 << 20];
                    long copied = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        sha.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        copied += read;
                        progress?.Report(copied);
                    }
                    await output.FlushAsync(token);
                    // Flush(true) asks the OS to commit the data to disk before the file is reread
                    // and moved.
                    output.Flush(true);
                    if (copied != file.Length || !Convert.ToHexStringLower(sha.GetHashAndReset())
                            .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new LocalSourceDirtyException(file.Path, false);
                }
            }
            // Rereading the written file catches a bad write, which is reported as
            // InvalidDataException rather than as a dirty source.
            if (!await PatchService.FileMatchesAsync(cachePartial, file.Length, file.Sha256, token))
                throw new InvalidDataException("A local copy was not written correctly: " + file.Path);
            File.Move(cachePartial, cacheFinal, true);
            good = true;
            return cacheFinal;
        }
        finally
        {
            // good is set only after the move, so any exception or cancellation before that point
            // removes the partial file.
            if (!good && File.Exists(cachePartial)) File.Delete(cachePartial);
        }
    }
}
