/*
 * Frames relay messages on a stream as a 4-byte little-endian length followed by the message's
 * UTF-8 JSON, capped at 64 KiB in both directions. Writers share a semaphore so one message's
 * prefix and body never interleave with another's. Reads take no lock, so callers must not read
 * one stream concurrently.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;

namespace Brararia.Launcher.Core;

public sealed record SharedGameRelayProbe(bool Active, int RegisteredPeers, int RunningGames);

/// <summary>Raised when the local relay fails a launch request.</summary>
public sealed class GameRelayLaunchException : InvalidOperationException
{
	public GameRelayLaunchException(GameRelayLaunchFailure failure) : base("The local game relay could not start the game.")
	{
		// Undefined or None values become HostUnavailable, so Failure always names a concrete
		// failure.
		Failure = Enum.IsDefined(failure) && failure != GameRelayLaunchFailure.None ? failure : GameRelayLaunchFailure.HostUnavailable;
	}

	public GameRelayLaunchFailure Failure { get; }
}

internal sealed record SharedRelayMessage(
	string Command,
	int RequestId = 0,
	SharedGameRelayRegistration Registration = null,
	bool Windowed = false,
	int ProcessId = 0,
	long CreationTimeUtcTicks = 0,
	int RegisteredPeers = 0,
	int RunningGames = 0,
	string Error = null,
	GameRelayLaunchFailure LaunchFailure = GameRelayLaunchFailure.None);

internal static class SharedRelayProtocol
{
	/// <summary>
	/// Web defaults use camelCase names and case-insensitive matching; both ends rely on these same
	/// options.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

	public static async Task WriteAsync(Stream pipe, SharedRelayMessage message, SemaphoreSlim gate, CancellationToken token)
	{
		var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
		// Checked before waiting on the gate, so an oversized message fails without taking the
		// lock.
		if (bytes.Length > 64 * 1024)
		{
			throw new InvalidDataException("Local relay message is too large.");
		}
		var size = new byte[4];
		BinaryPrimitives.WriteInt32LittleEndian(size, bytes.Length);
		// One gate spans the prefix, body and flush, keeping each frame contiguous.
		await gate.WaitAsync(token);
		try
		{
			await pipe.WriteAsync(size, token);
			await pipe.WriteAsync(bytes, token);
			await pipe.FlushAsync(token);
		}
		finally { gate.Release(); }
	}

	public static async Task<SharedRelayMessage> ReadAsync(Stream pipe, CancellationToken token)
	{
		var size = new byte[4];
		await pipe.ReadExactlyAsync(size, token);
		var length = BinaryPrimitives.ReadInt32LittleEndian(size);
		// Rejects zero, negative or oversized lengths before allocating, such as a corrupt prefix
		// decoding to -1.
		if (length is < 1 or > 64 * 1024)
		{
			throw new InvalidDataException("Local relay message is invalid.");
		}
		var bytes = new byte[length];
		await pipe.ReadExactlyAsync(bytes, token);
		// A JSON literal null deserializes to null and is reported as an error.
		return JsonSerializer.Deserialize<SharedRelayMessage>(bytes, JsonOptions)
			?? throw new InvalidDataException("Local relay message is empty.");
	}
}
