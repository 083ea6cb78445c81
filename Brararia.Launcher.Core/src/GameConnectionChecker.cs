/*
 * Probes how reachable one to four game endpoints are: each endpoint is resolved, a TCP connection
 * is tried on its port, and then a fixed number of ICMP echoes are sent, with all endpoints
 * checked at the same time. GameConnectionChecker runs these stages in that order through an
 * IGameConnectionTransport, which is the system one unless another is passed in. Each transport
 * call is wrapped in BoundedAsync so that the matching timeout from the options applies to it.
 * Network-type failures become outcomes and messages in the result, and only cancellation by the
 * caller escapes as an exception.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Brararia.Launcher.Core;

public sealed record GameConnectionReport(
	DateTimeOffset CheckedUtc, IReadOnlyList<GameEndpointConnectionResult> Endpoints);

public sealed record GameConnectionCheckOptions
{
	public TimeSpan DnsTimeout { get; init; } = TimeSpan.FromSeconds(4);
	public TimeSpan TcpTimeout { get; init; } = TimeSpan.FromSeconds(3);
	public TimeSpan IcmpTimeout { get; init; } = TimeSpan.FromMilliseconds(1500);
	public TimeSpan IcmpInterval { get; init; } = TimeSpan.FromMilliseconds(150);
	public int IcmpAttempts { get; init; } = 5;

	/// <summary>
	/// Allowed ranges are DNS and TCP timeouts in (0, 10 s], ICMP timeout in (0, 5 s], interval in
	/// [0, 1 s] and 1 to 5 attempts. With the defaults, the worst case for one endpoint is about 4
	/// + 3 + 5 × 1.5 + 4 × 0.15 = 15.1 s.
	/// </summary>
	internal void Validate()
	{
		if (
			DnsTimeout <= TimeSpan.Zero || DnsTimeout > TimeSpan.FromSeconds(10)
			|| TcpTimeout <= TimeSpan.Zero || TcpTimeout > TimeSpan.FromSeconds(10)
			|| IcmpTimeout <= TimeSpan.Zero || IcmpTimeout > TimeSpan.FromSeconds(5)
			|| IcmpInterval < TimeSpan.Zero || IcmpInterval > TimeSpan.FromSeconds(1)
			|| IcmpAttempts is < 1 or > 5
		) {
			throw new ArgumentException(
				"Connection checks must use bounded timeouts and at most five ICMP probes.");
		}
	}
}

public sealed class SystemGameConnectionTransport : IGameConnectionTransport
{
	public async Task<IReadOnlyList<IPAddress>> ResolveAsync(
		string host, CancellationToken cancellationToken)
	{
		// A literal IP address skips DNS entirely and yields exactly that one address.
		if (IPAddress.TryParse(host, out var literal)) return [literal];
		return await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
	}

	public async Task<TcpConnectionSample> ConnectAsync(
		IReadOnlyList<IPAddress> addresses, int port, CancellationToken cancellationToken)
	{
		// A dual-mode IPv6 socket lets one client try both IPv4 and IPv6 addresses from the
		// resolved list.
		using var client = new TcpClient(Socket.OSSupportsIPv6
			? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
		if (Socket.OSSupportsIPv6) client.Client.DualMode = true;
		var timer = Stopwatch.StartNew();
		// The array overload tries the addresses in turn until one connects, so the measured time
		// includes any failed attempts before it.
		await client.ConnectAsync(addresses.ToArray(), port, cancellationToken).ConfigureAwait(false);
		timer.Stop();
		var endpoint = (IPEndPoint)client.Client.RemoteEndPoint!;
		// A dual-mode socket reports IPv4 peers as IPv4-mapped IPv6 addresses, so they are mapped
		// back to plain IPv4 for the report and the ping target.
		var address = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
		return new TcpConnectionSample(address, timer.Elapsed.TotalMilliseconds);
	}

	public async Task<IcmpConnectionSample> PingAsync(
		IPAddress address, TimeSpan timeout, CancellationToken cancellationToken)
	{
		using var ping = new Ping();
		var options = new PingOptions(128, dontFragment: true);
		var reply = await ping.SendPingAsync(address, timeout, new byte[16], options, cancellationToken)
			.ConfigureAwait(false);
		// A round-trip time is kept only on success; every other status carries null.
		return new IcmpConnectionSample(reply.Status, reply.Status == IPStatus.Success ? reply.RoundtripTime : null);
	}
}

public sealed class GameConnectionChecker
{
	private readonly IGameConnectionTransport _transport;
	private readonly GameConnectionCheckOptions _options;

	public GameConnectionChecker(
		IGameConnectionTransport? transport = null, GameConnectionCheckOptions? options = null)
	{
		_transport = transport ?? new SystemGameConnectionTransport();
		_options = options ?? new GameConnectionCheckOptions();
		// Options are validated here, so out-of-range values throw at construction rather than
		// during a check.
		_options.Validate();
	}

	public async Task<GameConnectionReport> CheckAsync(
		IReadOnlyList<GameConnectionEndpoint> endpoints,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(endpoints);
		if (endpoints.Count is < 1 or > 4 || endpoints.Any(endpoint => endpoint is null))
			throw new ArgumentException("Choose between one and four configured game endpoints.", nameof(endpoints));
		// Hosts are compared case-insensitively and ports exactly, so "Host.A":7000 and
		// "host.a":7000 count as the same endpoint and are rejected.
		if (endpoints.Select(endpoint => (endpoint.Host.ToLowerInvariant(), endpoint.Port)).Distinct().Count()
			!= endpoints.Count) {
			throw new ArgumentException("Duplicate game endpoints are not needed.", nameof(endpoints));
		}

		cancellationToken.ThrowIfCancellationRequested();
		// Task.WhenAll keeps the results in the same order as the input endpoints.
		var results = await Task.WhenAll(endpoints.Select(
			endpoint => CheckEndpointAsync(endpoint, cancellationToken))).ConfigureAwait(false);
		return new GameConnectionReport(
			DateTimeOffset.UtcNow, results);
	}

	private async Task<GameEndpointConnectionResult> CheckEndpointAsync(
		GameConnectionEndpoint endpoint, CancellationToken cancellationToken)
	{
		IPAddress[] addresses;
		try {
			var resolved = await BoundedAsync(
				token => _transport.ResolveAsync(endpoint.Host, token),
				_options.DnsTimeout, cancellationToken).ConfigureAwait(false);
			// Only IPv4 and IPv6 addresses are kept, with duplicates removed and at most eight
			// addresses. An empty list is turned into a HostNotFound error, so it takes the same
			// failure path as a lookup error.
			addresses = resolved.Where(address => address is not null
				&& address.AddressFamily is AddressFamily.InterNetwork
					or AddressFamily.InterNetworkV6)
				.Distinct().Take(8).ToArray();
			if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
		} catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
			throw;
		} catch (Exception error) when (IsNetworkFailure(error)) {
			var hostFailure = error is TimeoutException or OperationCanceledException
				? "Host lookup timed out."
				: "The game host could not be resolved.";
			// A failed lookup skips both TCP and ICMP, and the report gets empty ping statistics.
			return new GameEndpointConnectionResult(endpoint, [],
				hostFailure,
				new TcpConnectionResult(ConnectionProbeOutcome.NotMeasured, null, null,
					"TCP was not checked because host lookup failed."),
				null,
				PingStatistics.FromSamples([]));
		}

		// The ping target is the first resolved address unless TCP connects, in which case the
		// peer that actually answered is used instead.
		var pingAddress = addresses[0];
		TcpConnectionResult tcp;
		try {
			var sample = await BoundedAsync(token =>
				_transport.ConnectAsync(addresses, endpoint.Port, token),
				_options.TcpTimeout, cancellationToken).ConfigureAwait(false);
			// Since the transport can be swapped out, its sample is checked here. A bad sample is
			// turned into an IOException, which ends up as a Failed outcome.
			if (sample.RemoteAddress is null || !double.IsFinite(sample.Milliseconds) || sample.Milliseconds < 0)
				throw new IOException("Invalid TCP probe result.");
			pingAddress = sample.RemoteAddress;
			tcp = new TcpConnectionResult(ConnectionProbeOutcome.Success,
				sample.Milliseconds, sample.RemoteAddress.ToString(),
				"Game port reachable. Connection setup time is not gameplay ping.");
		} catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
			throw;
		} catch (Exception error) when (IsNetworkFailure(error)) {
			var timedOut = error is TimeoutException or OperationCanceledException;
			tcp = new TcpConnectionResult(
				timedOut ? ConnectionProbeOutcome.TimedOut : ConnectionProbeOutcome.Failed,
				null, null,
				timedOut ? "Game port connection timed out." : "Game port was not reachable during this check.");
		}

		// Failed pings are recorded as samples, so the list ends with exactly IcmpAttempts entries
		// unless the caller cancels. The delay runs only between attempts, so 5 attempts with 150
		// ms give 4 delays totalling 600 ms.
		var icmp = new List<IcmpConnectionSample>(_options.IcmpAttempts);
		for (var attempt = 0; attempt < _options.IcmpAttempts; attempt++) {
			cancellationToken.ThrowIfCancellationRequested();
			try {
				icmp.Add(await BoundedAsync(
					token => _transport.PingAsync(pingAddress, _options.IcmpTimeout, token),
					_options.IcmpTimeout, cancellationToken).ConfigureAwait(false));
			} catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
				throw;
			} catch (Exception error) when (IsNetworkFailure(error)) {
				icmp.Add(new IcmpConnectionSample(
					error is TimeoutException or OperationCanceledException
						? IPStatus.TimedOut : IPStatus.Unknown, null));
			}
			if (attempt < _options.IcmpAttempts - 1 && _options.IcmpInterval > TimeSpan.Zero)
				await Task.Delay(_options.IcmpInterval, cancellationToken).ConfigureAwait(false);
		}

		return new GameEndpointConnectionResult(endpoint,
			addresses.Select(address => address.ToString()).ToArray(), null, tcp,
			pingAddress.ToString(), PingStatistics.FromSamples(icmp));
	}

	/// <summary>
	/// Links the caller's token with a timeout, and WaitAsync returns on timeout even if the
	/// operation ignores its token. A timeout surfaces as OperationCanceledException while the
	/// caller's token is still not cancelled.
	/// </summary>
	private static async Task<T> BoundedAsync<T>(
		Func<CancellationToken, Task<T>> operation, TimeSpan timeout,
		CancellationToken cancellationToken)
	{
		using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeoutSource.CancelAfter(timeout);
		var task = operation(timeoutSource.Token);
		try {
			return await task.WaitAsync(timeoutSource.Token).ConfigureAwait(false);
		} finally {
			if (!task.IsCompleted) {
				// Abandoned operations may complete later; observe their faults
				// without waiting for them here.
				_ = task.ContinueWith(completed => completed.Exception,
					CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
						| TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
					TaskScheduler.Default);
			}
		}
	}

	/// <summary>
	/// Exceptions outside this set, such as ArgumentException, are not caught by the checks and
	/// escape from CheckAsync.
	/// </summary>
	private static bool IsNetworkFailure(Exception error) => error
		is SocketException or PingException or TimeoutException or OperationCanceledException
			or IOException or UnauthorizedAccessException or PlatformNotSupportedException
			or InvalidOperationException or System.ComponentModel.Win32Exception;
}
