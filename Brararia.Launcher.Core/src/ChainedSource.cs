namespace Brararia.Launcher.Core;

/// <summary>
/// Tries the first source, then the next: a file the first cannot give as listed (missing or
/// changed there) comes from the next one. Cancellation is never swallowed.
/// </summary>
public sealed class ChainedSource(IMaterializeSource first, IMaterializeSource next) : IMaterializeSource
{
    public async Task<string> AcquireAsync(MaterializeFile file, string cacheFinal, string cachePartial,
        IProgress<long> progress, CancellationToken token)
    {
        try
        {
            return await first.AcquireAsync(file, cacheFinal, cachePartial, progress, token);
        }
        catch (LocalSourceDirtyException) when (!token.IsCancellationRequested)
        {
            return await next.AcquireAsync(file, cacheFinal, cachePartial, progress, token);
        }
    }
}
