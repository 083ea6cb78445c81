/*
 * Checks a game executable against hashes from an authenticated manifest and can keep the file
 * open afterwards. OpenVerifiedAsync looks up the expected SHA-256 under the path with forward
 * slashes, hashes the file, and then checks MD5 when the manifest also lists one. VerifyAsync only
 * returns the hash and closes the file again.
 */
using System.Security.Cryptography;

namespace Brararia.Launcher.Core;

public static class GameIntegrityService
{
	public static async Task<string> VerifyAsync(
		string gameRoot, string executable, LegacyManifest authenticatedManifest,
		CancellationToken token = default)
	{
		using var lease = await OpenVerifiedAsync(gameRoot, executable, authenticatedManifest, token);
		return lease.Sha256;
	}

	public static async Task<VerifiedExecutableLease> OpenVerifiedAsync(
		string gameRoot, string executable, LegacyManifest authenticatedManifest,
		CancellationToken token = default)
	{
		var relative = executable.Replace('\\', '/');
		if (!authenticatedManifest.Integrity.TryGetValue(relative, out var expected))
			throw new InvalidDataException("This game executable has no approved SHA-256 in the signed manifest.");
		var path = SafePaths.Resolve(gameRoot, relative);
		// FileShare.Read blocks other writers for as long as the returned lease keeps this stream
		// open, so the verified bytes cannot change underneath it.
		var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
			128 * 1024, useAsync: true);
		try {
			var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, token));
			if (!hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException(
					"The game executable has been modified. Restore release/ge.exe from the approved client or update package.");
			if (authenticatedManifest.IntegrityMd5.TryGetValue(relative, out var legacyHash)) {
				// Hashing with SHA-256 read the stream to its end, so it is rewound before the MD5
				// pass.
				file.Position = 0;
				var md5 = Convert.ToHexString(await MD5.HashDataAsync(file, token));
				if (!md5.Equals(legacyHash, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Game executable MD5 mismatch.");
			}
			return new VerifiedExecutableLease(file, hash);
		} catch {
			file.Dispose();
			throw;
		}
	}
}

/// <summary>
/// Owns the verified stream, and disposing the lease ends the write protection on the executable.
/// </summary>
public sealed class VerifiedExecutableLease(FileStream file, string sha256) : IDisposable
{
	private FileStream _file = file;
	public string Sha256 { get; } = sha256;
	public void Dispose() => _file.Dispose();
}
