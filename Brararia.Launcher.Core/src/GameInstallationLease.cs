/*
 * Gives one holder at a time a lock file in the game root. TryAcquire returns null while another
 * handle holds the file, and AcquireAsync retries every 250 ms until it succeeds or the token is
 * cancelled.
 */
namespace Brararia.Launcher.Core;

// Exclusive share-mode lock on a lock file in the game installation.
public sealed class GameInstallationLease : IDisposable
{
	private readonly FileStream _file;

	private GameInstallationLease(FileStream file) => _file = file;

	public static GameInstallationLease? TryAcquire(string gameRoot)
	{
		var path = SafePaths.Resolve(gameRoot, ".brararia-install.lock");
		try {
			// OpenOrCreate creates the lock file on first use, and FileShare.None makes every
			// other open of it fail while this stream lives.
			return new(new FileStream(path, FileMode.OpenOrCreate,
				FileAccess.ReadWrite, FileShare.None));
		} catch (IOException error) when (
			(error.HResult & 0xffff) is 32 or 33
			|| (!OperatingSystem.IsWindows() && (error.HResult & 0xffff) is 11)) {
			return null; // Lock file is held elsewhere.
		}
	}

	public static async Task<GameInstallationLease> AcquireAsync(
		string gameRoot, CancellationToken token = default)
	{
		while (true) {
			token.ThrowIfCancellationRequested();
			if (TryAcquire(gameRoot) is { } lease) return lease;
			await Task.Delay(250, token);
		}
	}

	/// <summary>
	/// Closing the stream releases the lock but leaves the file in place.
	/// </summary>
	public void Dispose() => _file.Dispose();
}
