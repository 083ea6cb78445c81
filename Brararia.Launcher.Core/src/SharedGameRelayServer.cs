/*
 * Runs a Windows-only local relay broker that launchers of one game installation share. A
 * launcher's registration is validated, and the broker then points the game's server list at
 * loopback listeners or at a direct native barrack address. It starts the hash-verified game
 * executable and relays each loopback TCP connection from a game process over a
 * bearer-authenticated WebSocket tunnel. Peers, games, the server-list lease and the active route
 * map are shared by accept loops, health checks and exit watchers. The _configuration semaphore
 * serializes lease and route-map changes, and file-touching steps run under an installation lease.
 * The broker exits once it falls idle and restores the server list when no peers or games remain.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brararia.Launcher.Core;

public static partial class SharedGameRelayServer
{
    /// <summary>
    /// Checks run in order, and each failure throws InvalidDataException. First come the required
    /// fields and the installation directory. Next, the executable must resolve under root, the
    /// gateway must be HTTPS, and the argument, hash and session-token rules must hold. Then comes
    /// the native-admission topology, and last the optional server-list override.
    /// </summary>
    internal static void ValidateRegistration(string root, SharedGameRelayRegistration registration)
    {
        if (string.IsNullOrWhiteSpace(registration.GameDirectory) ||
            string.IsNullOrWhiteSpace(registration.Executable) || registration.GatewayUri is null)
            throw new InvalidDataException("Relay registration is incomplete.");
        // GetFullPath normalizes the registered directory, and it is then compared
        // case-insensitively with root. So root must already be a full path in the same form,
        // which is what RunAsync supplies.
        if (!Path.GetFullPath(registration.GameDirectory).Equals(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Game installation differs.");
        // The resolved path is discarded; the call only serves to throw when the executable would
        // fall outside root.
        SafePaths.Resolve(root, registration.Executable);
        SignedChannel.RequireHttps(registration.GatewayUri, "Authentication URL");
        // This rejects a gateway URL carrying any query, and a null Arguments or one with more
        // than 32 entries. It also rejects any argument that is null, longer than 2048 characters
        // or contains NUL. The expected hash must be exactly 64 ASCII hex digits.
        if (registration.GatewayUri.Query.Length != 0 ||
            registration.Arguments is not { Length: <= 32 } ||
            registration.Arguments.Any(a => a is null || a.Length > 2048 || a.Contains('\0')) ||
            registration.ExpectedGeSha256 is not { Length: 64 } expected ||
            expected.Any(c => !char.IsAsciiHexDigit(c)))
            throw new InvalidDataException("Relay registration is invalid.");
        // A null session fails the property pattern. Otherwise the expiry must be non-default,
        // routes non-null, and the token 32 to 256 characters drawn only from ASCII letters,
        // digits, '-' and '_'.
        if (registration.Session is not { ExpiresUtc: var expires, SessionToken: var token, Routes: not null } session || expires == default || token is null || token.Length is < 32 or > 256 || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new InvalidDataException("Gateway did not authorize the verified native route map.");
        if (registration.UseMiddleLogin && !MiddleLoginKeyEncoder.IsValidAccount(session.MemberId))
            throw new InvalidDataException("The authorized account cannot be passed to the native client.");
        GameRoutePolicy.RequireAdmissionTopology(session);
        // A direct-native session is only accepted together with the middle-login handoff, so the
        // native path always passes the member identity to the client.
        if (session.DirectNative && !registration.UseMiddleLogin)
            throw new InvalidDataException("Direct native admission requires the verified game handoff.");
        // A server-list endpoint override is only allowed for a direct-native session on a
        // test-realm gateway. It must also name the session's own native barrack address and a
        // port from 1024 to 65535.
        if (registration.ServerListEndpoint is { } endpoint &&
            (!session.DirectNative || !LauncherDomains.IsTestRealmGateway(registration.GatewayUri) ||
             endpoint.Address != session.NativeBarrackAddress || endpoint.Port is < 1024 or > ushort.MaxValue))
            throw new InvalidDataException("Relay registration is invalid.");
    }

    /// <summary>
    /// Looks up the current identity of the expected process id and compares it with ==. A missing
    /// or different identity throws, and ClassifyLaunchFailure maps that message to Session. Tests
    /// can inject the identity provider.
    /// </summary>
    internal static void RequireLauncherAlive(SharedRelayProcessIdentity expected,
        Func<int, SharedRelayProcessIdentity?>? identityProvider = null) =>
        _ = (identityProvider ?? SharedRelayWindows.Identity)(expected.ProcessId) == expected
            ? 0
            : throw new InvalidOperationException("The launcher closed before its game could start.");

    /// <summary>
    /// Hashes the executable through the same FileStream that the returned lease keeps open. It
    /// opens with FileShare.Read, so other handles may only read the file while the lease lives.
    /// The image that was hashed is therefore the one left on disk for the launch.
    /// </summary>
    internal static async Task<VerifiedExecutableLease> OpenVerifiedGameImageAsync(string root,
        string executable, string expectedSha256, CancellationToken token)
    {
        if (!SignedChannel.IsSha256(expectedSha256))
            throw new InvalidDataException("Game integrity check failed.");
        var destinationPath = SafePaths.Resolve(root, executable);
        var file = new FileStream(destinationPath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
        try
        {
            // Convert.ToHexString yields uppercase hex, and the comparison ignores case, so a
            // lowercase expected hash still matches.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
            if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Game integrity check failed.");
            return new VerifiedExecutableLease(file, actual);
        }
        catch
        {
            // On a hash mismatch, an I/O error or cancellation, the stream is closed before
            // rethrowing, because no lease takes ownership of it.
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Arm order matters. LaunchStageException returns its stored classification, and
    /// Win32Exception codes are matched before the generic WindowsStart arm. FileNotFoundException
    /// and DirectoryNotFoundException must precede the IOException arm. Other IOExceptions are
    /// split on the low 16 bits of HResult using the same locked and disk-full codes.
    /// InvalidOperationException is matched by exact message text, so rewording a thrown message
    /// elsewhere silently turns it into Unknown.
    /// </summary>
    internal static GameRelayLaunchFailure ClassifyLaunchFailure(Exception error) => error switch
    {
        LaunchStageException staged => staged.Failure,
        Win32Exception { NativeErrorCode: 2 or 3 } => GameRelayLaunchFailure.FileMissing,
        Win32Exception { NativeErrorCode: 5 } => GameRelayLaunchFailure.FileAccess,
        Win32Exception { NativeErrorCode: 32 or 33 } => GameRelayLaunchFailure.FileLocked,
        Win32Exception { NativeErrorCode: 126 or 1157 } => GameRelayLaunchFailure.MissingDependency,
        Win32Exception { NativeErrorCode: 193 or 216 } => GameRelayLaunchFailure.InvalidExecutable,
        Win32Exception { NativeErrorCode: 740 } => GameRelayLaunchFailure.ElevationRequired,
        Win32Exception => GameRelayLaunchFailure.WindowsStart,
        AdmissionSessionRejectedException => GameRelayLaunchFailure.Session,
        InvalidDataException => GameRelayLaunchFailure.Verify,
        FileNotFoundException or DirectoryNotFoundException => GameRelayLaunchFailure.FileMissing,
        UnauthorizedAccessException => GameRelayLaunchFailure.FileAccess,
        IOException { HResult: var hresult } => (hresult & 0xffff) switch
        {
            32 or 33 => GameRelayLaunchFailure.FileLocked,
            39 or 112 => GameRelayLaunchFailure.DiskFull,
            _ => GameRelayLaunchFailure.FileIo
        },
        InvalidOperationException { Message: "Two game clients are already running on this PC." } => GameRelayLaunchFailure.Limit,
        InvalidOperationException { Message: "Another game launch is still in progress." or "This launcher already has a running game." or "This launcher already started its game." or "Game process is already owned." } => GameRelayLaunchFailure.Busy,
        InvalidOperationException { Message: "Another launcher is changing game files. Try again when it finishes." } => GameRelayLaunchFailure.FilesBusy,
        InvalidOperationException { Message: "The game installation requires repair before launch." } => GameRelayLaunchFailure.Repair,
        InvalidOperationException { Message: "Cannot verify the number of running game clients." } => GameRelayLaunchFailure.ProcessCheck,
        InvalidOperationException { Message: "The launcher closed before its game could start." or "Launcher authorization has expired." or "Launcher authorization was revoked." or "Launcher authorization is no longer active." } => GameRelayLaunchFailure.Session,
        _ => GameRelayLaunchFailure.Unknown
    };

    /// <summary>
    /// Keeps a specific I/O classification but replaces the generic FileIo with the launch stage.
    /// For example, an IOException whose low HResult word is 112 stays DiskFull, while one with an
    /// unlisted code during verification becomes VerificationIo.
    /// </summary>
    internal static GameRelayLaunchFailure ClassifyStageIo(IOException error,
        GameRelayLaunchFailure stage) => ClassifyLaunchFailure(error) is GameRelayLaunchFailure.FileIo ? stage : ClassifyLaunchFailure(error);

    /// <summary>
    /// The unchecked casts are needed because these exit-code constants exceed int.MaxValue. Only
    /// the listed codes are narrowed, and any other early exit reports EarlyExit.
    /// </summary>
    internal static GameRelayLaunchFailure ClassifyEarlyGameExit(int exitCode) => exitCode switch
    {
        unchecked((int)0xC000007B) => GameRelayLaunchFailure.InvalidExecutable,
        unchecked((int)0xC0000135) or unchecked((int)0xC0000139) => GameRelayLaunchFailure.MissingDependency,
        _ => GameRelayLaunchFailure.EarlyExit
    };

    private static LaunchStageException StageIo(IOException error, GameRelayLaunchFailure stage) =>
        new(ClassifyStageIo(error, stage));

    /// <summary>
    /// The named lock is keyed by installation, so only one broker runs per game directory. The
    /// broker is declared inside the lock's scope, so it is disposed, and its server list restored,
    /// before the lock is released.
    /// </summary>
    public static async Task RunAsync(string hostExecutable, string gameDirectory,
        CancellationToken token = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The shared game relay requires Windows.");
        using (await SharedRelayWindows.LockAsync(
                   "broker-" + SharedRelayWindows.InstallationKey(gameDirectory), token))
        {
            var root = Path.GetFullPath(gameDirectory);
            // The host executable's hash is handed to the broker.
            var hostHash = await SharedRelayWindows.HashAsync(hostExecutable, token);
            await using var broker = new Broker(root, hostHash);
            await broker.RunAsync(token);
        }
    }

    /// <summary>
    /// Test entry without the installation lock or running-game inspection. It binds two fixed
    /// routes on port 0, so the OS picks free ports, and can force a chosen launch failure.
    /// </summary>
    internal static async Task RunFixtureAsync(string hostExecutable, string gameDirectory,
        Func<HttpClient> httpFactory, CancellationToken token,
        GameRelayLaunchFailure fixtureLaunchFailure = GameRelayLaunchFailure.None)
    {
        var root = Path.GetFullPath(gameDirectory);
        var hostHash = await SharedRelayWindows.HashAsync(hostExecutable, token);
        await using var broker = new Broker(root, hostHash,
            [new GameRoute("barrack", 0), new GameRoute("zone-reb", 0)],
            httpFactory, false, fixtureLaunchFailure);
        await broker.RunAsync(token);
    }

    internal static async Task RunDynamicFixtureAsync(string hostExecutable, string gameDirectory,
        Func<HttpClient> httpFactory, Action<GameRoute, IPEndPoint> listenerBound,
        CancellationToken token, SharedRelayProcessIdentity? fixtureGameOwner = null,
        TimeSpan? fixtureHealthInterval = null, TimeSpan? fixtureHealthOutageGrace = null,
        Action<string>? fixtureCommandReceived = null)
    {
        var root = Path.GetFullPath(gameDirectory);
        var hostHash = await SharedRelayWindows.HashAsync(hostExecutable, token);
        // With listenerRoutes null, listeners are bound from the first session's routes in
        // EnsureConfigurationAsync. The port provider returns 0, and listenerBound reports each
        // OS-assigned endpoint to the test.
        await using var broker = new Broker(root, hostHash, null, httpFactory, false,
            GameRelayLaunchFailure.None, _ => 0, listenerBound, fixtureGameOwner,
            fixtureHealthInterval, fixtureHealthOutageGrace, fixtureCommandReceived);
        await broker.RunAsync(token);
    }

    /// <summary>
    /// Carries an already decided failure category, which ClassifyLaunchFailure returns unchanged.
    /// </summary>
    private sealed class LaunchStageException : Exception
    {
        public LaunchStageException(GameRelayLaunchFailure failure) : base("The game launch stopped at a known stage.")
        {
            Failure = failure;
        }

        public GameRelayLaunchFailure Failure { get; }
    }

    /// <summary>
    /// Holds the per-launcher state. Stop cancels all of a peer's work, Writes serializes messages
    /// on its pipe, and Game is set by LaunchAsync and cleared by WatchGameAsync.
    /// </summary>
    private sealed class Peer(
        Guid id, NamedPipeServerStream pipe, SharedGameRelayRegistration registration,
        AuthAdmissionClient admission, HttpClient http, CancellationTokenSource stop,
        SharedRelayProcessIdentity launcher)
    {
        public Guid Id { get; } = id;
        public NamedPipeServerStream Pipe { get; } = pipe;
        public SharedGameRelayRegistration Registration { get; } = registration;
        public AuthAdmissionClient Admission { get; } = admission;
        public HttpClient Http { get; } = http;
        public CancellationTokenSource Stop { get; } = stop;
        public SharedRelayProcessIdentity? Launcher { get; } = launcher;
        /// <summary>
        /// Only direct-native sessions get a revocation queue for native launch tickets; it stays
        /// null otherwise.
        /// </summary>
        public NativeGrantRevocationQueue? NativeRevocations { get; } = registration.Session.DirectNative
            ? new NativeGrantRevocationQueue(admission, registration.Session) : null;
        public SemaphoreSlim Writes { get; } = new(1, 1);
        /// <summary>
        /// Caps one peer at 32 concurrently relayed game connections. OwnConnectionAsync takes a
        /// slot without waiting, so further connections are dropped.
        /// </summary>
        public SemaphoreSlim Connections { get; } = new(32, 32);
        public SharedRelayProcessIdentity? Game;
        public Task Health { get; set; } = Task.CompletedTask;
    }

    private sealed partial class Broker(
        string root, string hostHash, IReadOnlyList<GameRoute>? listenerRoutes = null,
        Func<HttpClient>? httpFactory = null, bool inspectRunningGames = true,
        GameRelayLaunchFailure fixtureLaunchFailure = GameRelayLaunchFailure.None,
        Func<GameRoute, int>? listenerPort = null,
        Action<GameRoute, IPEndPoint>? listenerBound = null,
        SharedRelayProcessIdentity? fixtureGameOwner = null,
        TimeSpan? fixtureHealthInterval = null,
        TimeSpan? fixtureHealthOutageGrace = null,
        Action<string>? fixtureCommandReceived = null) : IAsyncDisposable
    {
        /// <summary>
        /// Maps connection owners to peer ids and tracks attached games. FailPeerAsync removes a
        /// peer here first, so its connections stop resolving.
        /// </summary>
        private readonly SharedRelaySessionRegistry _registry = new();
        private readonly ConcurrentDictionary<Guid, Peer> _peers = new();
        /// <summary>
        /// Running game identities keyed by process id, shared by all peers and counted toward the
        /// two-client limit.
        /// </summary>
        private readonly ConcurrentDictionary<int, SharedRelayProcessIdentity> _games = new();
        /// <summary>
        /// Background tasks keyed by an increasing id so DisposeAsync can wait for whatever is
        /// still running.
        /// </summary>
        private readonly ConcurrentDictionary<long, Task> _tasks = new();
        private readonly List<TcpListener> _listeners = [];
        private readonly List<Task> _acceptors = [];
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Serializes configuration, realm detachment and restoration, so the lease and the active
        /// route fields change one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _configuration = new(1, 1);
        /// <summary>
        /// A broker-wide budget of 64 connections. OwnConnectionAsync releases one slot in its
        /// finally, so each call must be preceded by a successful wait.
        /// </summary>
        private readonly SemaphoreSlim _connectionLimit = new(64, 64);
        /// <summary>
        /// Non-null while the game's server list points at this relay; disposing it restores the
        /// list.
        /// </summary>
        private GameServerListLease? _lease;
        /// <summary>
        /// These _active fields record the first configured route map and are only assigned while
        /// _activeRoutes is null. RequireCompatibleRealm makes later registrations match them.
        /// </summary>
        private IReadOnlyList<GameRoute>? _activeRoutes;
        private bool _activeDirectNative;
        private bool _activeTestRealm;
        private string? _activeNativeAddress;
        private int _activeNativePort;
        private GameServerListEndpoint? _activeServerList;
        private long _nextTask;
        private int _activeHandlers;
        /// <summary>
        /// Once any peer has been served, the idle loop in RunAsync exits on its first idle tick
        /// instead of waiting 20 seconds.
        /// </summary>
        private bool _hasServedPeer;
        /// <summary>
        /// Set when a direct-native peer detaches its lease for a realm switch. LaunchAsync then
        /// refuses with Busy.
        /// </summary>
        private bool _realmSwitching;
        private DateTimeOffset _lastBusy = DateTimeOffset.UtcNow;

        /// <summary>
        /// Binds any fixed listener routes up front, starts the peer acceptor, then polls every 500
        /// ms. A tick with peers, games or active handlers refreshes _lastBusy. An idle tick exits
        /// at once after a peer was served, or otherwise once 20 seconds pass since the last busy
        /// moment. For example, with no peer ever connecting, the broker stops about 20 s after
        /// construction.
        /// </summary>
        public async Task RunAsync(CancellationToken token)
        {
            // Outer cancellation is forwarded into _stop, so every loop observing _stop.Token ends
            // together.
            await using var registration =
                token.Register(() => _stop.Cancel());
            try
            {
                if (listenerRoutes is not null)
                    foreach (var route in listenerRoutes)
                    {
                        var listener = new TcpListener(IPAddress.Loopback, route.LocalPort);
                        // Exclusive use keeps another socket from binding the same loopback port
                        // while the game connects to it.
                        listener.Server.ExclusiveAddressUse = true;
                        listener.Start(32);
                        _listeners.Add(listener);
                        _acceptors.Add(AcceptGameAsync(listener, route));
                    }
                _acceptors.Add(AcceptPeersAsync());
                while (!_stop.IsCancellationRequested)
                {
                    // Task.Delay throws when _stop is canceled, and the filtered catch turns that
                    // into a normal exit.
                    await Task.Delay(500, _stop.Token);
                    if (!_peers.IsEmpty || !_games.IsEmpty || Volatile.Read(ref _activeHandlers) != 0)
                        _lastBusy = DateTimeOffset.UtcNow;
                    else if (_hasServedPeer ||
                             DateTimeOffset.UtcNow - _lastBusy > TimeSpan.FromSeconds(20))
                        break;
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
            }
            finally
            {
                // Stopping in finally ends the acceptors even when the loop leaves by break or by
                // an unexpected exception.
                _stop.Cancel();
            }
        }

        /// <summary>
        /// Registers a task for DisposeAsync and removes it when it completes. Reading Exception
        /// marks a fault as observed, so it does not surface as an unobserved task exception.
        /// </summary>
        private void Track(Task task)
        {
            var id = Interlocked.Increment(ref _nextTask);
            _tasks[id] = task;
            _ = task.ContinueWith(completed =>
            {
                _tasks.TryRemove(id, out _);
                _ = completed.Exception;
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Under _configuration, every registration is first checked against the active realm. An
        /// existing lease ends the call there. Otherwise, within 30 s and holding the installation
        /// lease, it does four things in order. It refuses while a game from this root runs,
        /// restores any leftover server list, and binds listeners for a first relay-mode map. It
        /// then activates the direct or relayed server list and records the active map.
        /// </summary>
        private async Task EnsureConfigurationAsync(SharedGameRelayRegistration registration,
            CancellationToken token)
        {
            var session = registration.Session;
            await _configuration.WaitAsync(token);
            try
            {
                RequireCompatibleRealm(registration);
                if (_lease is not null) return;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                using var installation = await GameInstallationLease.AcquireAsync(root, timeout.Token);
                if (inspectRunningGames)
                    foreach (var process in GameLaunchService.GameProcessNames
                                 .SelectMany(Process.GetProcessesByName))
                        using (process)
                        {
                            var owner = SharedRelayWindows.Identity(process.Id);
                            // The root gets a trailing separator before the prefix test, so a game
                            // under "C:\Game2" is not taken for root "C:\Game".
                            if (owner is not null &&
                                owner.ExecutablePath.StartsWith(
                                    root.TrimEnd(Path.DirectorySeparatorChar) +
                                    Path.DirectorySeparatorChar,
                                    StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("Close the existing game before recovering the local relay.");
                        }
                // Any server list left by an earlier lease is restored before a new one is
                // activated.
                GameServerListLease.Restore(root);

                var listeners = new List<(GameRoute Route, TcpListener Listener)>();
                try
                {
                    // Listeners are only bound for the first route map and only in relay mode.
                    // Direct-native sessions point the game straight at the barrack, and fixed
                    // test listeners are already bound by RunAsync.
                    if (_activeRoutes is null && listenerRoutes is null && !session.DirectNative)
                        foreach (var route in session.Routes)
                        {
                            var listener = new TcpListener(IPAddress.Loopback,
                                listenerPort?.Invoke(route) ?? route.LocalPort);
                            listener.Server.ExclusiveAddressUse = true;
                            listener.Start(32);
                            listeners.Add((route, listener));
                        }
                    var endpoint = registration.ServerListEndpoint;
                    // The validated override endpoint, when present, replaces the session's native
                    // barrack address and port.
                    _lease = session.DirectNative
                        ? GameServerListLease.ActivateDirect(root,
                            endpoint?.Address ?? session.NativeBarrackAddress,
                            endpoint?.Port ?? session.NativeBarrackPort,
                            registration.GatewayUri)
                        : GameServerListLease.Activate(root, session.Routes);
                    // After a restore, a later activation reuses the listeners of the first map.
                    // RequireCompatibleRealm has already forced the new routes to equal it.
                    if (_activeRoutes is null)
                    {
                        _activeRoutes = [.. session.Routes];
                        _activeDirectNative = session.DirectNative;
                        _activeTestRealm = IsTestRealm(registration.GatewayUri);
                        _activeNativeAddress = session.NativeBarrackAddress;
                        _activeNativePort = session.NativeBarrackPort;
                        _activeServerList = endpoint;
                        foreach (var (route, listener) in listeners)
                        {
                            _listeners.Add(listener);
                            _acceptors.Add(AcceptGameAsync(listener, route));
                            listenerBound?.Invoke(route, (IPEndPoint)listener.LocalEndpoint);
                        }
                    }
                    return;
                }
                catch
                {
                    // Only listeners bound in this call are stopped; already recorded ones belong
                    // to the running map.
                    foreach (var (_, listener) in listeners) listener.Stop();
                    throw;
                }

            }
            finally
            {
                _configuration.Release();
            }
        }

        private static bool IsTestRealm(Uri gateway) => LauncherDomains.IsTestRealmGateway(gateway);

        /// <summary>
        /// A registration must agree with every connected peer and with the recorded map on test
        /// realm and on direct-native mode. In direct-native mode it must also match the barrack
        /// address, port and server-list override; in relay mode it must have the same route map by
        /// GameRoutePolicy.SameMap.
        /// </summary>
        private void RequireCompatibleRealm(SharedGameRelayRegistration registration)
        {
            var session = registration.Session;
            if (_peers.Values.Any(peer => IsTestRealm(peer.Registration.GatewayUri) != IsTestRealm(registration.GatewayUri) ||
                    peer.Registration.Session.DirectNative != session.DirectNative ||
                    (session.DirectNative
                        ? peer.Registration.Session.NativeBarrackAddress != session.NativeBarrackAddress ||
                          peer.Registration.Session.NativeBarrackPort != session.NativeBarrackPort ||
                          peer.Registration.ServerListEndpoint != registration.ServerListEndpoint
                        : !GameRoutePolicy.SameMap(peer.Registration.Session.Routes, session.Routes))) ||
                _activeRoutes is not null && (_activeTestRealm != IsTestRealm(registration.GatewayUri) ||
                    _activeDirectNative != session.DirectNative ||
                    (session.DirectNative
                        ? _activeNativeAddress != session.NativeBarrackAddress ||
                          _activeNativePort != session.NativeBarrackPort ||
                          _activeServerList != registration.ServerListEndpoint
                        : !GameRoutePolicy.SameMap(_activeRoutes, session.Routes))))
                throw new InvalidDataException("The active game relay uses a different authorized route map.");
        }

        /// <summary>
        /// Gives up the server-list lease so a lone direct-native peer can switch realms. It
        /// returns false, rather than throwing, when the 30 s budget runs out or any precondition
        /// fails. The conditions are that this peer is the only registered one and no game runs or
        /// is attached. It also must have no pending native revocations.
        /// </summary>
        private async Task<bool> TryDetachForRealmSwitchAsync(Peer peer, CancellationToken token)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                // A timeout while waiting yields false, but cancellation of the caller's own token
                // propagates.
                await _configuration.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return false;
            }
            try
            {
                if (_realmSwitching || !peer.Registration.Session.DirectNative || !_activeDirectNative ||
                    _lease is null || _registry.Count != 1 || _peers.Count != 1 ||
                    !_peers.ContainsKey(peer.Id) || !_games.IsEmpty || peer.Game is not null ||
                    (peer.NativeRevocations?.Count ?? 0) != 0)
                    return false;
                using var installation = await GameInstallationLease.AcquireAsync(root, timeout.Token);
                // The same conditions are checked again after the awaited installation lease.
                // _games, _peers and peer.Game change outside _configuration and may differ by
                // then.
                if (_realmSwitching || peer.Registration.Session.DirectNative is false ||
                    !_activeDirectNative || _lease is null || _registry.Count != 1 ||
                    _peers.Count != 1 || !_peers.ContainsKey(peer.Id) ||
                    !_games.IsEmpty || peer.Game is not null ||
                    (peer.NativeRevocations?.Count ?? 0) != 0)
                    return false;
                if (inspectRunningGames)
                    foreach (var process in GameLaunchService.GameProcessNames
                                 .SelectMany(Process.GetProcessesByName))
                        using (process)
                        {
                            var owner = SharedRelayWindows.Identity(process.Id);
                            if (owner is not null &&
                                owner.ExecutablePath.StartsWith(
                                    root.TrimEnd(Path.DirectorySeparatorChar) +
                                    Path.DirectorySeparatorChar,
                                    StringComparison.OrdinalIgnoreCase))
                                return false;
                        }
                // The flag is set before the lease is disposed, so a concurrent LaunchAsync sees
                // Busy rather than starting against a missing server list.
                _realmSwitching = true;
                _lease.Dispose();
                _lease = null;
                return true;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return false;
            }
            finally
            {
                _configuration.Release();
            }
        }

        /// <summary>
        /// Launches the peer's game within a 30 s budget while holding the installation lease. It
        /// first checks for a realm switch, a forced fixture failure, an existing game for this
        /// peer, heartbeat authorization and the two-client limit. It then validates the settings
        /// and hash-verifies the image, keeping it locked. The process is started, and its identity
        /// must match the verified path before it is registered and watched. I/O errors at each
        /// stage are classified by StageIo.
        /// </summary>
        private async Task<SharedRelayProcessIdentity?> LaunchAsync(Peer peer,
            bool windowed, CancellationToken token)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            GameInstallationLease acquired;
            try
            {
                acquired = await GameInstallationLease.AcquireAsync(root, timeout.Token);
            }
            catch (IOException error)
            {
                throw StageIo(error, GameRelayLaunchFailure.InstallationIo);
            }
            using var installation = acquired;
            if (_realmSwitching)
                throw new LaunchStageException(GameRelayLaunchFailure.Busy);
            if (fixtureLaunchFailure is not GameRelayLaunchFailure.None)
                throw new LaunchStageException(fixtureLaunchFailure);
            if (peer.Game is not null)
                throw new InvalidOperationException("This launcher already has a running game.");
            if (!await IsAuthorizedAsync(peer, timeout.Token))
                throw new InvalidOperationException("Launcher authorization has expired.");
            // Queued native revocations count as running clients. For example, one running game
            // plus one unrevoked ticket already reaches 2 and refuses the launch.
            if (_games.Count + _peers.Values.Sum(p => p.NativeRevocations?.Count ?? 0) >= 2)
                throw new InvalidOperationException("Two game clients are already running on this PC.");
            var registration = peer.Registration;
            var launcher = new GameLaunchService(new LauncherSettings
            {
                GameDirectory = root,
                Executable = registration.Executable,
                Arguments = registration.Arguments,
                UseMiddleLogin = registration.UseMiddleLogin
            });
            IReadOnlyList<string> validationIssues;
            try
            {
                validationIssues = launcher.Validate();
            }
            catch (IOException error)
            {
                throw StageIo(error, GameRelayLaunchFailure.PrestartIo);
            }
            if (validationIssues.Count != 0)
                throw new InvalidOperationException("The game installation requires repair before launch.");
            string executable;
            VerifiedExecutableLease image;
            try
            {
                // The resolved path is kept to compare against the executable path of the started
                // process's identity.
                executable = SafePaths.Resolve(root, registration.Executable);
                image = await OpenVerifiedGameImageAsync(root, registration.Executable,
                    registration.ExpectedGeSha256, timeout.Token);
            }
            catch (IOException error)
            {
                throw StageIo(error, GameRelayLaunchFailure.VerificationIo);
            }
            // The verified image stays open, and so unwritable, until this method returns,
            // covering both the start and the identity check.
            using var verified = image;
            token.ThrowIfCancellationRequested();
            RequireLauncherAlive(peer.Launcher);
            string? grantedTicket = null;
            Process processStarted;
            try
            {
                // The synchronous launch runs on the thread pool. If Launch invokes the callback,
                // it rechecks cancellation and the launcher. For direct-native sessions it then
                // obtains a native grant ticket synchronously and stores it so the failure paths
                // below can revoke it.
                processStarted = await Task.Run(() => launcher.Launch(windowed,
                    registration.Session.MemberId, () =>
                    {
                        timeout.Token.ThrowIfCancellationRequested();
                        RequireLauncherAlive(peer.Launcher);
                        if (!registration.Session.DirectNative) return null;
                        grantedTicket = peer.Admission.CreateNativeLaunchGrantAsync(
                            registration.Session, timeout.Token).GetAwaiter().GetResult().Ticket;
                        return grantedTicket;
                    }), timeout.Token);
            }
            catch (IOException error)
            {
                // A ticket granted before the launch failed is revoked, or queued when revocation
                // cannot complete.
                await RevokeOrQueueNativeTicketAsync(peer, grantedTicket);
                throw StageIo(error, GameRelayLaunchFailure.PrestartIo);
            }
            catch
            {
                await RevokeOrQueueNativeTicketAsync(peer, grantedTicket);
                throw;
            }
            SharedRelayProcessIdentity? identity;
            try
            {
                // A process that is already gone is classified by its exit code.
                if (processStarted.HasExited) throw new LaunchStageException(
                    ClassifyEarlyGameExit(processStarted.ExitCode));
                identity = await WaitForGameIdentityAsync(processStarted, timeout.Token);
                // No identity means the process exited, which is classified by exit code, or could
                // not be identified, which counts as a mismatch.
                if (identity is null)
                    throw new LaunchStageException(processStarted.HasExited
                        ? ClassifyEarlyGameExit(processStarted.ExitCode)
                        : GameRelayLaunchFailure.GameIdentityMismatch);
                if (!identity.ExecutablePath.Equals(executable, StringComparison.OrdinalIgnoreCase))
                    throw new LaunchStageException(GameRelayLaunchFailure.GameIdentityMismatch);
                // The game is attached in the registry, on the peer and in _games before its
                // watcher starts, so the watcher's cleanup always finds all three.
                _registry.AttachGame(peer.Id, identity);
                peer.Game = identity;
                _games[identity.ProcessId] = identity;
                Track(WatchGameAsync(peer, processStarted, identity, grantedTicket));
            }
            catch
            {
                // Any failure after start kills the process and waits for it. The ticket is only
                // revoked once the process has really exited; if the wait is canceled and it still
                // runs, the ticket is left alone.
                try { if (!processStarted.HasExited) processStarted.Kill(); }
                catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
                try { await processStarted.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { }
                if (processStarted.HasExited)
                    await RevokeOrQueueNativeTicketAsync(peer, grantedTicket);
                processStarted.Dispose();
                throw;
            }
            return identity;
        }

        /// <summary>
        /// Polls up to 10 times, 50 ms apart, with no delay after the last try, so it waits about
        /// 450 ms at most. It returns null as soon as the process exits or when no identity
        /// appears.
        /// </summary>
        private static async Task<SharedRelayProcessIdentity?> WaitForGameIdentityAsync(
            Process process, CancellationToken token)
        {
            for (var attempt = 0; attempt < 10; attempt++)
            {
                if (process.HasExited) return null;
                var identity = SharedRelayWindows.Identity(process.Id);
                if (identity is not null) return identity;
                if (attempt < 9) await Task.Delay(50, token);
            }
            return null;
        }

        /// <summary>
        /// Kills only when the identity still matches and the process start time equals the
        /// recorded creation ticks, so a reused process id is left alone. Errors from a vanished or
        /// inaccessible process are ignored.
        /// </summary>
        private static void TerminateVerifiedGame(SharedRelayProcessIdentity game)
        {
            if (SharedRelayWindows.Identity(game.ProcessId) != game) return;
            try
            {
                using var process = Process.GetProcessById(game.ProcessId);
                if (!process.HasExited &&
                    process.StartTime.ToUniversalTime().Ticks == game.CreationTimeUtcTicks)
                    process.Kill();
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
            {
            }
        }

        /// <summary>
        /// Waits for the game to exit. If the broker stops first, it returns and skips cleanup,
        /// since the finally block is guarded by the same token. After an exit, the grant ticket is
        /// queued for revocation and the game is removed from _games, the registry and the peer.
        /// Revocations are then retried and the server list restored if nothing remains.
        /// </summary>
        private async Task WatchGameAsync(Peer peer, Process process,
            SharedRelayProcessIdentity identity, string? nativeTicket)
        {
            var exited = false;
            using (process)
            {
                try
                {
                    await process.WaitForExitAsync(_stop.Token);
                    exited = process.HasExited;
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                finally
                {
                    if (!_stop.IsCancellationRequested)
                    {
                        if (exited && nativeTicket is not null)
                            peer.NativeRevocations?.Add(nativeTicket);
                        _games.TryRemove(identity.ProcessId, out _);
                        _registry.DetachGame(peer.Id, identity);
                        // Only the identity this watcher owns is cleared, so a newer game on the
                        // same peer is kept.
                        if (peer.Game == identity) peer.Game = null;
                    }
                }
            }
            if (exited && peer.NativeRevocations is not null)
                await peer.NativeRevocations.RetryAsync(peer.Stop.Token);
            await RestoreIfIdleAsync();
        }

        /// <summary>
        /// The ticket is queued before the attempt, so while it stays in the queue it counts toward
        /// the two-client limit in LaunchAsync.
        /// </summary>
        private static async Task RevokeOrQueueNativeTicketAsync(Peer peer, string? ticket)
        {
            if (ticket is null || peer.NativeRevocations is null) return;
            peer.NativeRevocations.Add(ticket);
            await peer.NativeRevocations.RetryAsync(peer.Stop.Token);
        }

        /// <summary>
        /// Every 15 seconds (or the fixture interval), retries pending revocations and sends a
        /// heartbeat. A direct-native peer with a running game fails as soon as its launcher
        /// process is gone. A rejected heartbeat fails the peer, except when a direct-native game
        /// is running. Network errors are tolerated for a running direct game while the launcher
        /// lives. Otherwise they are tolerated only for the outage grace.
        /// </summary>
        private async Task HealthAsync(Peer peer)
        {
            long? offlineSince = null;
            try
            {
                while (!peer.Stop.IsCancellationRequested)
                {
                    await Task.Delay(fixtureHealthInterval ?? TimeSpan.FromSeconds(15),
                        peer.Stop.Token);
                    if (peer.Registration.Session.DirectNative && peer.Game is not null &&
                        SharedRelayWindows.Identity(peer.Launcher!.ProcessId) != peer.Launcher)
                    {
                        await FailPeerAsync(peer);
                        return;
                    }
                    if (peer.NativeRevocations is not null)
                        await peer.NativeRevocations.RetryAsync(peer.Stop.Token);
                    try
                    {
                        if (!await IsAuthorizedAsync(peer, peer.Stop.Token))
                        {
                            if (peer.Registration.Session.DirectNative && peer.Game is not null)
                                continue;
                            await FailPeerAsync(peer);
                            return;
                        }
                        // A successful heartbeat resets the outage clock.
                        offlineSince = null;
                    }
                    catch (Exception error) when (error is IOException or HttpRequestException or OperationCanceledException)
                    {
                        if (peer.Stop.IsCancellationRequested) return;
                        if (peer.Registration.Session.DirectZones ||
                            peer.Registration.Session.DirectNative)
                            if (peer.Game is not null)
                            {
                                var local = SharedRelayWindows.Identity(peer.Launcher!.ProcessId);
                                if (local == peer.Launcher) continue;
                                await FailPeerAsync(peer);
                                return;
                            }
                        // The clock starts at the first failure and is not moved by later ones.
                        // With the 15-minute grace and checks every 15 s, the peer fails on the
                        // first failed check at least 15 minutes after the first.
                        offlineSince ??= Stopwatch.GetTimestamp();
                        if (Stopwatch.GetElapsedTime(offlineSince.Value) >=
                            (fixtureHealthOutageGrace ?? TimeSpan.FromMinutes(15)))
                        {
                            await FailPeerAsync(peer);
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (peer.Stop.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Posts a heartbeat with the session token. A redirect to another scheme, host or port, a
        /// 401 or 403, or any 3xx status means not authorized. Other non-success statuses throw
        /// IOException, so HealthAsync treats them as an outage.
        /// </summary>
        private static async Task<bool> IsAuthorizedAsync(Peer peer, CancellationToken token)
        {
            var registration = peer.Registration;
            var origin = new Uri(registration.GatewayUri.AbsoluteUri.TrimEnd('/') + "/");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                new Uri(origin, "v1/launch-sessions/heartbeat"));
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", registration.Session.SessionToken);
            using var response = await peer.Http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token);
            // The final request URI reflects any redirects HttpClient followed, so this catches a
            // response served from a different origin.
            var final = response.RequestMessage?.RequestUri;
            if (final is null || final.Scheme != Uri.UriSchemeHttps ||
                final.Host != origin.Host || final.Port != origin.Port)
                return false;
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                    or System.Net.HttpStatusCode.Forbidden ||
                (int)response.StatusCode is >= 300 and < 400)
                return false;
            if (!response.IsSuccessStatusCode)
                throw new IOException("The authorization service is temporarily unavailable.");
            return true;
        }

        /// <summary>
        /// Removes the peer from the registry first, so new connections from its game stop
        /// resolving. It then tries for up to one second to tell the launcher that the relay
        /// failed, and cancels the peer even if that write fails.
        /// </summary>
        private async Task FailPeerAsync(Peer peer)
        {
            _registry.Remove(peer.Id);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                await SharedRelayProtocol.WriteAsync(peer.Pipe,
                    new SharedRelayMessage("failed", 0, null), peer.Writes, timeout.Token);
            }
            catch (Exception error) when (error is IOException or OperationCanceledException
                or ObjectDisposedException)
            {
            }
            CancelPeer(peer);
        }

        private static void CancelPeer(Peer peer)
        {
            try { peer.Stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Finds the peer that owns a loopback connection, retrying the registry up to 50 times at
        /// 100 ms, about 5 seconds. Connections with no owner, an unknown peer or no free per-peer
        /// slot are closed. The broker-wide slot is released on every path.
        /// </summary>
        private async Task OwnConnectionAsync(TcpClient client, GameRoute route)
        {
            try
            {
                using (client)
                {
                    Guid? id = null;
                    for (var attempt = 0; attempt < 50 && !_stop.IsCancellationRequested; attempt++)
                    {
                        id = _registry.Resolve(SharedRelayWindows.Owner(client));
                        if (id is not null) break;
                        await Task.Delay(100, _stop.Token);
                    }
                    if (id is null || !_peers.TryGetValue(id.Value, out var peer) ||
                        !peer.Connections.Wait(0)) return;
                    try
                    {
                        await RelayAsync(client, peer, route);
                    }
                    finally
                    {
                        peer.Connections.Release();
                    }
                }
            }
            catch (Exception error) when (error is OperationCanceledException or SocketException
                or IOException or ObjectDisposedException)
            {
            }
            finally
            {
                _connectionLimit.Release();
            }
        }

        /// <summary>
        /// Opens one WebSocket tunnel for a game connection and copies data both ways until either
        /// side ends.
        /// </summary>
        private async Task RelayAsync(TcpClient client, Peer peer, GameRoute route)
        {
            using var socket = new ClientWebSocket();
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _stop.Token, peer.Stop.Token);
            try
            {
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                // The 15 s limit covers only the ticket request and the WebSocket handshake; the
                // copy loops use the cancellation token alone.
                connect.CancelAfter(TimeSpan.FromSeconds(15));
                // Ownership is rechecked before and after the ticket request, so a peer failed in
                // between gets no tunnel. A null resolve result never equals the peer id.
                if (!_registry.Resolve(SharedRelayWindows.Owner(client)).Equals(peer.Id)) return;
                var ticket = await peer.Admission.CreateRouteTicketAsync(
                    peer.Registration.Session, route.Name, connect.Token);
                if (!_registry.Resolve(SharedRelayWindows.Owner(client)).Equals(peer.Id)) return;
                socket.Options.SetRequestHeader("Authorization", "Bearer " + ticket.Ticket);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                await socket.ConnectAsync(peer.Admission.TunnelUri(route.Name), connect.Token);
                client.NoDelay = true;
                var stream = client.GetStream();
                var outbound = CopyToWebSocketAsync(stream, socket, cancellation.Token);
                var inbound = CopyFromWebSocketAsync(socket, stream, cancellation.Token);
                // When either direction finishes, both are canceled and both sockets closed, so
                // the other copy loop cannot block forever. The expected errors from both tasks
                // are then collected and ignored.
                await Task.WhenAny(outbound, inbound);
                cancellation.Cancel();
                socket.Abort();
                client.Close();
                try { await Task.WhenAll(outbound, inbound); }
                catch (Exception error) when (error is OperationCanceledException
                    or IOException or WebSocketException or ObjectDisposedException)
                {
                }
            }
            catch (Exception error) when (error is OperationCanceledException or IOException
                or WebSocketException or SocketException or InvalidOperationException
                or HttpRequestException or JsonException)
            {
            }
        }

        /// <summary>
        /// Each TCP read is sent as one complete binary message; a zero-byte read means the game
        /// closed its side and ends the loop.
        /// </summary>
        private static async Task CopyToWebSocketAsync(NetworkStream stream,
            ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[64 * 1024];
            int count;
            while ((count = await stream.ReadAsync(buffer, token)) != 0)
                await socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary,
                    true, token);
        }

        /// <summary>
        /// Writes tunnel data to the game, ending on a Close frame. Non-binary frames are rejected,
        /// and so is any message whose fragments total more than 64 KiB. For example, 40 KiB then
        /// 30 KiB without EndOfMessage reach 70 KiB and throw.
        /// </summary>
        private static async Task CopyFromWebSocketAsync(ClientWebSocket socket,
            NetworkStream stream, CancellationToken token)
        {
            var buffer = new byte[64 * 1024];
            long messageBytes = 0;
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), token);
                if (result.MessageType == WebSocketMessageType.Close) return;
                if (result.MessageType != WebSocketMessageType.Binary ||
                    (messageBytes += result.Count) > 64 * 1024)
                    throw new InvalidDataException("Game tunnel received an invalid message.");
                await stream.WriteAsync(buffer.AsMemory(0, result.Count), token);
                // The size counter resets only at a message boundary, so the limit applies to
                // whole messages rather than to single frames.
                if (result.EndOfMessage) messageBytes = 0;
            }
        }

        /// <summary>
        /// Restores the original server list once no peers or games remain and a lease is active.
        /// It holds _configuration and takes the installation lease within 30 s. Failures are
        /// swallowed and the lease kept, so a later idle call can try again.
        /// </summary>
        private async Task RestoreIfIdleAsync()
        {
            // The wait takes no token, so restoration still runs after _stop was canceled,
            // including from DisposeAsync.
            await _configuration.WaitAsync();
            try
            {
                if (!_peers.IsEmpty || !_games.IsEmpty || _lease is null) return;
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var installation = await GameInstallationLease.AcquireAsync(root, timeout.Token);
                _lease.Dispose();
                _lease = null;
            }
            catch (Exception error) when (error is IOException or InvalidDataException
                or OperationCanceledException)
            {
            }
            finally
            {
                _configuration.Release();
            }
        }

        /// <summary>
        /// Stops acceptors and listeners, then removes and cancels every peer. It waits at most 6
        /// seconds for acceptors and tracked tasks; a timeout leaves them running. It then tries
        /// restoring the server list, and disposes _stop last because the waits above still use its
        /// token.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            foreach (var listener in _listeners) listener.Stop();
            foreach (var peer in _peers.Values)
            {
                _registry.Remove(peer.Id);
                CancelPeer(peer);
            }
            try
            {
                await Task.WhenAll(_acceptors.Concat(_tasks.Values)).WaitAsync(TimeSpan.FromSeconds(6));
            }
            catch (Exception error) when (error is OperationCanceledException or TimeoutException
                or IOException or SocketException or ObjectDisposedException)
            {
            }
            await RestoreIfIdleAsync();
            _stop.Dispose();
        }
    }
}
