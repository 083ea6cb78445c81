// Stand-in game server behind the tunnel: a loopback TCP server that answers the stand-in game's
// greeting ("HELLO <key>") with "WELCOME <account>" once it has read the account from the key.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Brararia.Stubs;

public sealed class GameServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();

    public GameServer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>The routes a routed session gets: the player's loopback ports for each server.</summary>
    public IReadOnlyDictionary<string, int> Routes { get; } =
        new Dictionary<string, int> { ["barrack"] = 20001, ["zone-1"] = 20011 };

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public bool IsListening => !_stop.IsCancellationRequested;

    /// <summary>The accounts whose game has greeted this server, in order.</summary>
    public ConcurrentQueue<string> Greeted { get; } = new();

    public async Task<TcpClient> ConnectAsync()
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, Port);
        return client;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = GreetAsync(client);
        }
    }

    private async Task GreetAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                var line = await reader.ReadLineAsync(_stop.Token);
                var account = line is not null && line.StartsWith("HELLO ", StringComparison.Ordinal) ? Account(line[6..]) : null;
                await stream.WriteAsync(Encoding.ASCII.GetBytes(account is null ? "DENIED\n" : $"WELCOME {account}\n"), _stop.Token);
                if (account is null) return;
                Greeted.Enqueue(account);
                // The connection stays open, as a game's does, until the game closes it.
                await reader.ReadToEndAsync(_stop.Token);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    /// <summary>The account a -KEY value carries (base64url of "account" or "account:ticket").</summary>
    private static string? Account(string key)
    {
        try
        {
            var padded = key.Replace('-', '+').Replace('_', '/');
            padded += new string('=', (4 - padded.Length % 4) % 4);
            return Encoding.UTF8.GetString(Convert.FromBase64String(padded)).Split(':')[0];
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
