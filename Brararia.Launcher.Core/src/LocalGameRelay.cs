/*
 * Forwards local game TCP connections to remote game routes over authenticated WebSocket tunnels.
 * Start opens one loopback listener per session route. For each accepted connection, the relay
 * gets a route ticket from the admission client and connects a WebSocket with that ticket as a
 * bearer header, then pumps bytes both ways until either side ends. A shared semaphore caps live
 * tunnels at 32, and a shared cancellation source stops all loops. DisposeAsync closes the
 * listeners and waits briefly for the accept loops and tunnels. Failures outside shutdown raise
 * ConnectionFailed.
 */
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Collections.Concurrent;

namespace Brararia.Launcher.Core;

public sealed class LocalGameRelay : IAsyncDisposable
{
    private readonly AuthAdmissionClient _admission;
    private readonly SignInResponse _session;
    private readonly Func<ClientWebSocket>? _socketFactory;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly List<Task> _acceptors = new();
    /// <summary>
    /// Live relay tasks by id, kept so DisposeAsync can wait for them. Each entry is removed when
    /// its task ends.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _connections = new();
    /// <summary>
    /// One slot per live tunnel, taken before each accept and returned when that tunnel's task
    /// completes.
    /// </summary>
    private readonly SemaphoreSlim _limit = new(MaximumConcurrentTunnels, MaximumConcurrentTunnels);
    private long _next;
    private const int MaximumConcurrentTunnels = 32;
    /// <summary>
    /// Also sets the read buffer size, so each TCP read fits into one outgoing message.
    /// </summary>
    private const int MaximumTunnelMessageBytes = 64 * 1024;

    public LocalGameRelay(AuthAdmissionClient admission, SignInResponse session,
        Func<ClientWebSocket>? socketFactory = null)
    {
        _admission = admission;
        _session = session;
        _socketFactory = socketFactory;
    }

    public event Action? ConnectionFailed;

    /// <summary>
    /// A second call throws while listeners exist. If a listener fails to bind, the cancellation
    /// source is tripped and each listener started so far is stopped before the error is rethrown.
    /// </summary>
    public void Start()
    {
        if (_listeners.Count != 0) throw new InvalidOperationException("Game relay is already running.");
        GameRoutePolicy.RequireValidStructure(_session.Routes);
        try
        {
            foreach (GameRoute route in _session.Routes)
            {
                TcpListener listener = new(System.Net.IPAddress.Loopback, route.LocalPort);
                // ExclusiveAddressUse keeps another socket from binding the same loopback port.
                listener.Server.ExclusiveAddressUse = true;
                listener.Start(8);
                _listeners.Add(listener);
                _acceptors.Add(AcceptAsync(listener, route));
            }
        }
        catch
        {
            _stop.Cancel();
            foreach (TcpListener listener in _listeners) listener.Stop();
            throw;
        }
    }

    private async Task AcceptAsync(TcpListener listener, GameRoute route)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient? client = null;
            // Waiting for a slot before accepting means that while 32 tunnels are open, new
            // connections queue in the listener backlog of 8 until one closes.
            await _limit.WaitAsync(_stop.Token).ConfigureAwait(false);
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                long id = Interlocked.Increment(ref _next);
                Task task = RelayAsync(client, route);
                // The task is recorded before the continuation is attached, so the removal in the
                // continuation always runs after this insert.
                _connections[id] = task;
                // The continuation runs however the relay ends, faulted or not, so the slot is
                // returned once per accepted connection.
                _ = task.ContinueWith(_ =>
                {
                    _connections.TryRemove(id, out _);
                    _limit.Release();
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            catch (OperationCanceledException) { client?.Dispose(); _limit.Release(); break; }
            catch (Exception ex)
            {
                // Any other accept error ends this route's loop for good after reporting it,
                // unless shutdown is already under way.
                client?.Dispose();
                _limit.Release();
                if (_stop.IsCancellationRequested) break;
                ConnectionFailed?.Invoke();
                BrarariaDiagnostics.Write("Warning", $"Game relay listener stopped: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// The ticket request and the WebSocket connect share a 15-second limit. Copying data
    /// afterwards has no timeout and stops only on end of stream, an error or shutdown.
    /// </summary>
    private async Task RelayAsync(TcpClient client, GameRoute route)
    {
        using (client)
        using (ClientWebSocket socket = _socketFactory?.Invoke() ?? new ClientWebSocket())
        using (CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
        {
            try
            {
                using CancellationTokenSource connectTimeout =
                    CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                RouteTicketResponse ticket = await _admission.CreateRouteTicketAsync(
                    _session, route.Name, connectTimeout.Token);
                socket.Options.SetRequestHeader("Authorization", "Bearer " + ticket.Ticket);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                await socket.ConnectAsync(_admission.TunnelUri(route.Name),
                    connectTimeout.Token);
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                Task outbound = CopyToWebSocketAsync(
                    stream, socket, cancellation.Token);
                Task inbound = CopyFromWebSocketAsync(
                    socket, stream, cancellation.Token);
                // Whichever direction finishes first ends the tunnel. Cancelling, aborting the
                // socket and closing the TCP client unblock the other pump, whose expected
                // exceptions are then swallowed.
                await Task.WhenAny(outbound, inbound);
                cancellation.Cancel();
                socket.Abort();
                client.Close();
                try
                {
                    await Task.WhenAll(outbound, inbound);
                }
                catch (Exception ex) when (ex is OperationCanceledException or IOException or WebSocketException
                    or ObjectDisposedException) { }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or WebSocketException
                or SocketException or InvalidOperationException or HttpRequestException or System.Text.Json.JsonException
                or InvalidDataException)
            {
                // Errors during shutdown are silent; otherwise subscribers are told the connection
                // failed.
                if (!_stop.IsCancellationRequested) ConnectionFailed?.Invoke();
            }
        }
    }

    /// <summary>
    /// Each TCP read becomes one complete binary message of at most 64 KiB. A read of 0 means the
    /// game closed its side and ends this direction.
    /// </summary>
    private static async Task CopyToWebSocketAsync(NetworkStream stream, ClientWebSocket socket,
        CancellationToken token)
    {
        byte[] buffer = new byte[MaximumTunnelMessageBytes];
        int count;
        while ((count = await stream.ReadAsync(buffer, token)) != 0)
            await socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, token);
    }

    /// <summary>
    /// Writes each received fragment to the TCP stream as it arrives. A close message ends this
    /// direction normally, while a text message throws.
    /// </summary>
    private static async Task CopyFromWebSocketAsync(ClientWebSocket socket, NetworkStream stream,
        CancellationToken token)
    {
        byte[] buffer = new byte[MaximumTunnelMessageBytes];
        long messageBytes = 0;
        while (true)
        {
            ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (result.MessageType == WebSocketMessageType.Close) return;
            if (result.MessageType != WebSocketMessageType.Binary)
                throw new InvalidDataException("Game tunnel received a non-binary message.");
            // The running total covers all fragments of one message and resets at its end.
            // Fragments of 40000 and then 30000 bytes with no end in between reach 70000, which is
            // above 65536, and throw.
            messageBytes += result.Count;
            if (messageBytes > MaximumTunnelMessageBytes)
                throw new InvalidDataException("Game tunnel message is too large.");
            await stream.WriteAsync(buffer.AsMemory(0, result.Count), token);
            if (result.EndOfMessage) messageBytes = 0;
        }
    }

    /// <summary>
    /// Cancelling and stopping the listeners unblocks pending accepts. The wait for accept loops
    /// and tunnels is capped at 5 seconds and a timeout is ignored, after which the cancellation
    /// source is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        foreach (TcpListener listener in _listeners) listener.Stop();
        try
        {
            await Task.WhenAll(_acceptors.Concat(_connections.Values)).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or SocketException or ObjectDisposedException) { }
        _stop.Dispose();
    }
}
