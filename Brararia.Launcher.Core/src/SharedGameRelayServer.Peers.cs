using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;

namespace Brararia.Launcher.Core;

public static partial class SharedGameRelayServer
{
    private sealed partial class Broker
    {
        /// <summary>Accepts game connections on one route; each holds a global slot until owned.</summary>
        private async Task AcceptGameAsync(TcpListener listener, GameRoute route)
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await _connectionLimit.WaitAsync(_stop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception error) when (error is OperationCanceledException or SocketException
                    or ObjectDisposedException)
                {
                    _connectionLimit.Release();
                    if (_stop.IsCancellationRequested) return;
                    continue;
                }
                Track(OwnConnectionAsync(client, route));
            }
        }

        /// <summary>Serves every launcher that connects to this installation's pipe.</summary>
        private async Task AcceptPeersAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(SharedRelayWindows.PipeName(root), PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try
                {
                    await pipe.WaitForConnectionAsync(_stop.Token);
                }
                catch (Exception error) when (error is OperationCanceledException or IOException
                    or ObjectDisposedException)
                {
                    await pipe.DisposeAsync();
                    if (_stop.IsCancellationRequested) return;
                    continue;
                }
                Track(ServePeerAsync(pipe));
            }
        }

        /// <summary>
        /// One launcher's conversation: it must run this same approved build; then probe,
        /// register, launch, detach-for-realm-switch and dispose, each reply echoing its request.
        /// </summary>
        private async Task ServePeerAsync(NamedPipeServerStream pipe)
        {
            Interlocked.Increment(ref _activeHandlers);
            Peer? peer = null;
            Task? launch = null;
            var gate = new SemaphoreSlim(1, 1);
            Task Reply(SharedRelayMessage message) =>
                SharedRelayProtocol.WriteAsync(pipe, message, peer?.Writes ?? gate, _stop.Token);
            try
            {
                var launcher = SharedRelayWindows.Identity(SharedRelayWindows.PipeProcessId(pipe, requireElevated: false))
                    ?? throw new IOException("Cannot identify the launcher on the relay pipe.");
                await SharedGameRelayClient.VerifyBrokerIdentityAsync(launcher, hostHash, _stop.Token);
                while (!_stop.IsCancellationRequested)
                {
                    var message = await SharedRelayProtocol.ReadAsync(pipe, peer?.Stop.Token ?? _stop.Token);
                    fixtureCommandReceived?.Invoke(message.Command);
                    var ok = new SharedRelayMessage("ok", message.RequestId);
                    switch (message.Command)
                    {
                        case "probe":
                            await Reply(ok with { RegisteredPeers = _registry.Count, RunningGames = _games.Count });
                            break;
                        case "register" when peer is null && message.Registration is { } registration:
                            try
                            {
                                peer = await RegisterAsync(pipe, registration, launcher);
                                await Reply(ok);
                            }
                            catch (Exception error) when (error is InvalidDataException or InvalidOperationException
                                or HttpRequestException or IOException or OperationCanceledException && !_stop.IsCancellationRequested)
                            {
                                await Reply(new SharedRelayMessage("error", message.RequestId, Error: error.Message));
                            }
                            break;
                        case "launch" when peer is not null:
                            // A launcher starts one game; a second request is refused while or after
                            // the first runs.
                            if (launch is not null)
                            {
                                await Reply(Failed(message.RequestId,
                                    new InvalidOperationException("This launcher already started its game.")));
                                break;
                            }
                            launch = LaunchAndReplyAsync(peer, message, Reply);
                            Track(launch);
                            break;
                        case "detach-for-realm-switch" when peer is not null:
                            if (await TryDetachForRealmSwitchAsync(peer, peer.Stop.Token))
                            {
                                await Reply(ok);
                                return;
                            }
                            await Reply(new SharedRelayMessage("error", message.RequestId,
                                LaunchFailure: GameRelayLaunchFailure.Busy));
                            break;
                        case "dispose":
                            return;
                        default:
                            await Reply(new SharedRelayMessage("error", message.RequestId, Error: "Unexpected relay request."));
                            break;
                    }
                }
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or InvalidDataException
                or JsonException or ObjectDisposedException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
            }
            finally
            {
                if (peer is not null) await EndPeerAsync(peer);
                else await pipe.DisposeAsync();
                Interlocked.Decrement(ref _activeHandlers);
            }
        }

        private async Task<Peer> RegisterAsync(NamedPipeServerStream pipe, SharedGameRelayRegistration registration,
            SharedRelayProcessIdentity launcher)
        {
            ValidateRegistration(root, registration);
            await EnsureConfigurationAsync(registration, _stop.Token);
            var http = httpFactory?.Invoke() ?? new HttpClient();
            var peer = new Peer(Guid.NewGuid(), pipe, registration, new AuthAdmissionClient(http, registration.GatewayUri),
                http, CancellationTokenSource.CreateLinkedTokenSource(_stop.Token), launcher);
            try
            {
                if (!await IsAuthorizedAsync(peer, _stop.Token))
                    throw new InvalidOperationException("Launcher authorization was revoked.");
                _registry.Add(peer.Id, launcher);
                _peers[peer.Id] = peer;
                if (fixtureGameOwner is not null) _registry.AttachGame(peer.Id, fixtureGameOwner);
            }
            catch
            {
                _registry.Remove(peer.Id);
                _peers.TryRemove(peer.Id, out _);
                http.Dispose();
                peer.Stop.Dispose();
                throw;
            }
            _hasServedPeer = true;
            peer.Health = HealthAsync(peer);
            return peer;
        }

        private async Task LaunchAndReplyAsync(Peer peer, SharedRelayMessage request, Func<SharedRelayMessage, Task> reply)
        {
            SharedRelayMessage answer;
            try
            {
                if (peer.Stop.IsCancellationRequested)
                    throw new InvalidOperationException("Launcher authorization is no longer active.");
                var game = await LaunchAsync(peer, request.Windowed, peer.Stop.Token);
                answer = new SharedRelayMessage("ok", request.RequestId, ProcessId: game?.ProcessId ?? 0,
                    CreationTimeUtcTicks: game?.CreationTimeUtcTicks ?? 0);
            }
            catch (OperationCanceledException) when (!peer.Stop.IsCancellationRequested)
            {
                // The launch budget ran out, which in practice is another launcher holding the files.
                answer = Failed(request.RequestId,
                    new InvalidOperationException("Another launcher is changing game files. Try again when it finishes."));
            }
            catch (Exception error)
            {
                answer = Failed(request.RequestId, error);
            }
            await reply(answer);
        }

        private static SharedRelayMessage Failed(int requestId, Exception error) =>
            new("error", requestId, Error: error.Message, LaunchFailure: ClassifyLaunchFailure(error));

        /// <summary>
        /// Forgets a launcher: no connection resolves to it any more, its health loop stops, and a
        /// direct native game whose launcher is gone is ended; the server list goes back once idle.
        /// </summary>
        private async Task EndPeerAsync(Peer peer)
        {
            _peers.TryRemove(peer.Id, out _);
            _registry.Remove(peer.Id);
            CancelPeer(peer);
            try
            {
                await peer.Health;
            }
            catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
            {
            }
            if (peer.Game is { } game && peer.Registration.Session.DirectNative
                && SharedRelayWindows.Identity(peer.Launcher!.ProcessId) != peer.Launcher)
                TerminateVerifiedGame(game);
            if (peer.NativeRevocations is not null)
                await peer.NativeRevocations.RetryAsync(_stop.Token);
            peer.Http.Dispose();
            await peer.Pipe.DisposeAsync();
            peer.Stop.Dispose();
            await RestoreIfIdleAsync();
        }
    }
}
