/*
 * Connects this launcher to one local named-pipe relay broker for each game directory, on Windows
 * only. A probe under a per-installation lock decides whether the broker must first be started
 * from a cached copy of the launcher that has been checked by hash. The pipe server's process
 * image is hashed and tied to its process identity before anything is sent, and then the session
 * is registered. After that, LaunchAsync, DetachForRealmSwitchAsync and DisposeAsync share the
 * pipe. Writes are serialized by one semaphore, and a single background reader matches replies to
 * waiting requests by request ID. When the reader fails, every pending request fails and
 * ConnectionFailed is raised at most once.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brararia.Launcher.Core;

/// <summary>
/// Sent as the payload of the "register" request at the end of ConnectAsync.
/// </summary>
public sealed record SharedGameRelayRegistration(
    string GameDirectory,
    string Executable,
    string[] Arguments,
    Uri GatewayUri,
    SignInResponse Session,
    string ExpectedGeSha256,
    bool UseMiddleLogin = false,
    GameServerListEndpoint? ServerListEndpoint = null);

public sealed record GameServerListEndpoint(
    string Address,
    int Port);

public sealed class SharedGameRelayClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly SemaphoreSlim _writes = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Waiters keyed by request ID. RequestAsync adds and removes them, and ReadAsync completes or
    /// fails them.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<SharedRelayMessage>> _requests = new();
    private Task _reader = Task.CompletedTask;
    private int _nextRequest;
    /// <summary>
    /// These int flags are read and set with Interlocked or Volatile. _disposed and _failed go from
    /// 0 to 1 in this class and are never reset. _intentionalDetach hides reader failures from
    /// ConnectionFailed while a realm switch is running.
    /// </summary>
    private int _disposed;
    private int _failed;
    private int _intentionalDetach;

    public event Action? ConnectionFailed;
    public bool IsHealthy => Volatile.Read(ref _failed) == 0 && Volatile.Read(ref _disposed) == 0;

    private SharedGameRelayClient(NamedPipeClientStream pipe) => _pipe = pipe;

    public static async Task<SharedGameRelayClient> ConnectAsync(
        string hostExecutable,
        SharedGameRelayRegistration registration,
        CancellationToken token = default)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The shared game relay requires Windows.");

        hostExecutable = Path.GetFullPath(hostExecutable);
        string hostHash = await SharedRelayWindows.HashAsync(hostExecutable, token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 60-second budget covers the lock, probe, broker startup, pipe connect, verification
        // and registration together.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));

        // The lock is keyed by installation, so concurrent launchers for the same game directory
        // cannot both find no broker and both start one. It is released before this client
        // connects.
        using (var startupLock = await SharedRelayWindows.LockAsync(
                   "startup-" + SharedRelayWindows.InstallationKey(registration.GameDirectory),
                   timeout.Token))
        {
            if (!(await ProbeAsync(
                      hostExecutable,
                      registration.GameDirectory,
                      timeout.Token).ConfigureAwait(false)).Active)
            {
                await StartBrokerAsync(
                    hostExecutable,
                    hostHash,
                    registration.GameDirectory,
                    timeout.Token);
            }
        }

        var pipe = NewPipe(registration.GameDirectory);
        try
        {
            await pipe.ConnectAsync(10_000, timeout.Token);
            await VerifyServerAsync(pipe, hostHash, timeout.Token);
            var client = new SharedGameRelayClient(pipe);
            // The reader has to be running before the register request is written, or its reply
            // would never complete the waiter.
            client._reader = client.ReadAsync();
            try
            {
                await client.RequestAsync(new SharedRelayMessage(
                    "register", 0, registration, false, 0, 0, 0, 0, null),
                    timeout.Token);
                return client;
            }
            catch
            {
                // Disposing the client also sends "dispose" and stops the reader, which was
                // already started.
                await client.DisposeAsync();
                throw;
            }
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    public static async Task<SharedGameRelayProbe> ProbeAsync(
        string hostExecutable,
        string gameDirectory,
        CancellationToken token = default)
    {
        // Off Windows, the probe reports that no broker is active instead of throwing.
        if (!OperatingSystem.IsWindows()) return new(false, 0, 0);
        var pipe = NewPipe(gameDirectory);
        try
        {
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A missing broker is reported as inactive after at most 700 ms. A cancellation by the
            // caller still propagates.
            connectTimeout.CancelAfter(TimeSpan.FromMilliseconds(700));
            try { await pipe.ConnectAsync(connectTimeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return new(false, 0, 0);
            }
            catch (TimeoutException) { return new(false, 0, 0); }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Once a server has accepted the connection, a timeout becomes an IOException rather
            // than "inactive". The unresponsive broker is treated as still holding the
            // installation.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                string expected = await SharedRelayWindows.HashAsync(
                    Path.GetFullPath(hostExecutable), timeout.Token);
                await VerifyServerAsync(pipe, expected, timeout.Token);
                // This semaphore is local because the probe writes on its own pipe, which no
                // instance shares.
                using var gate = new SemaphoreSlim(1);
                await SharedRelayProtocol.WriteAsync(pipe, new(
                    "probe", 1, null, false, 0, 0, 0, 0, null), gate, timeout.Token);
                var reply = await SharedRelayProtocol.ReadAsync(pipe, timeout.Token);
                if (reply.Command != "ok")
                    throw new IOException("Cannot inspect the local game relay.");
                // The reply reports how many peers are registered and how many games are running.
                return new(true, reply.RegisteredPeers, reply.RunningGames);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new IOException(
                    "The existing local relay did not answer safely. Its game configuration remains leased.");
            }
        }
        finally { pipe.Dispose(); }
    }

    private static NamedPipeClientStream NewPipe(string gameDirectory)
    {
        // The pipe name comes from the game directory, so each installation has its own broker.
        // CurrentUserOnly limits the connection to a server run by the same user.
        return new(
            ".",
            SharedRelayWindows.PipeName(gameDirectory),
            PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    private static async Task VerifyServerAsync(
        NamedPipeClientStream pipe,
        string expectedHash,
        CancellationToken token)
        => await VerifyBrokerIdentityAsync(
            SharedRelayWindows.Identity(
                SharedRelayWindows.PipeProcessId(pipe, requireElevated: false)) ??
                throw new IOException("Cannot verify the local relay process."),
            expectedHash,
            token);

    internal static async Task VerifyBrokerIdentityAsync(
        SharedRelayProcessIdentity identity,
        string expectedHash,
        CancellationToken token,
        Func<int, SharedRelayProcessIdentity?>? identityProvider = null)
    {
        // Hash once, then bind that image to kernel creation time and path. A second path query closes
        // PID reuse and any later replacement of the relay executable.
        var actual = await SharedRelayWindows.HashAsync(identity.ExecutablePath, token);
        // Hex hashes are compared ignoring case. The second identity lookup must equal the first
        // under the type's != operator. identityProvider lets a caller replace
        // SharedRelayWindows.Identity.
        if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase) ||
            (identityProvider ?? SharedRelayWindows.Identity)(identity.ProcessId) != identity)
            throw new InvalidDataException("The local relay process is not this approved launcher build.");
    }

    private static async Task StartBrokerAsync(
        string hostExecutable,
        string hash,
        string gameDirectory,
        CancellationToken token)
    {
        // Only the executable file is copied into the cache. A build that has a
        // .runtimeconfig.json or .dll beside it is therefore refused.
        if (File.Exists(Path.ChangeExtension(hostExecutable, ".runtimeconfig.json")) ||
            File.Exists(Path.ChangeExtension(hostExecutable, ".dll")))
            throw new InvalidOperationException(
                "The shared game relay requires the published standalone launcher.");

        // The cache folder is named by the launcher's hash, so each build keeps its own copy. A
        // copy is only refreshed when it is missing or its hash differs.
        string hosts = Path.Combine(SharedRelayWindows.StateDirectory, "hosts", hash);
        Directory.CreateDirectory(hosts);
        string cachedHost = Path.Combine(hosts, Path.GetFileName(hostExecutable));
        bool prepareHost = !File.Exists(cachedHost);
        if (!prepareHost)
            prepareHost = !string.Equals(
                await SharedRelayWindows.HashAsync(cachedHost, token),
                hash,
                StringComparison.OrdinalIgnoreCase);
        if (prepareHost)
        {
            // Copying to a uniquely named temporary file and hashing it before the move keeps a
            // partial or changed copy out of cachedHost. The finally only deletes the temporary
            // file when the move did not happen.
            string temporary = cachedHost + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(hostExecutable, temporary);
                if (!string.Equals(await SharedRelayWindows.HashAsync(temporary, token), hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The launcher changed while preparing the relay.");
                File.Move(temporary, cachedHost, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        var start = new ProcessStartInfo(cachedHost)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(hostExecutable)!
        };
        start.ArgumentList.Add("--relay-broker");
        start.ArgumentList.Add(Path.GetFullPath(gameDirectory));
        // This stream stays open through Process.Start, and FileShare.Read keeps other writers out
        // while the cached image is hashed again and started.
        await using var verifiedHost = new FileStream(
            cachedHost,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            useAsync: true);
        byte[] hostHash = await SHA256.HashDataAsync(verifiedHost, token);
        if (!Convert.ToHexString(hostHash).Equals(hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The cached launcher changed before relay startup.");
        using var process = Process.Start(start) ??
            throw new IOException("Windows could not start the local relay.");
        // Polls up to 100 times, 100 ms apart, which is about 10 seconds plus probe time, and
        // still within ConnectAsync's 60-second budget. A broker that exits stops the wait at
        // once.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            if (process.HasExited) throw new IOException("The local relay could not start.");
            // The probe hashes the original hostExecutable, which has the same hash as the cached
            // copy that was just checked.
            if ((await ProbeAsync(hostExecutable, gameDirectory, token)).Active)
                return;
            await Task.Delay(100, token);
        }
        throw new IOException("The local relay startup timed out.");
    }

    public async Task<Process> LaunchAsync(bool windowed, CancellationToken token = default)
    {
        var reply = await RequestAsync(
            new SharedRelayMessage("launch", 0, null, windowed, 0, 0, 0, 0, null),
            token);
        // The broker reports the game's process ID and creation time, and both are checked against
        // this machine's process table.
        return VerifyLaunchedProcess(reply.ProcessId, reply.CreationTimeUtcTicks);
    }

    public async Task DetachForRealmSwitchAsync(CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        token.ThrowIfCancellationRequested();
        // Only one detach may run at a time. The flag also keeps the reader's failure after the
        // broker closes the pipe from raising ConnectionFailed.
        if (Interlocked.CompareExchange(ref _intentionalDetach, 1, 0) != 0)
            throw new InvalidOperationException("Another realm switch is already in progress.");

        try
        {
            // The 35-second limit is not linked to the caller's token, which is only checked
            // before the detach starts.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            await RequestAsync(new SharedRelayMessage(
                "detach-for-realm-switch", 0, null, false, 0, 0, 0, 0, null),
                timeout.Token).ConfigureAwait(false);
            // Waits for the broker to close its end, which ends the reader, and only then
            // disposes.
            await _reader.WaitAsync(timeout.Token).ConfigureAwait(false);
            await DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // On failure, failure reporting is turned back on. A reader failure that was hidden
            // during the attempt is raised now, unless the client is disposed.
            Volatile.Write(ref _intentionalDetach, 0);
            if (Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _failed) != 0)
                ConnectionFailed?.Invoke();
            throw;
        }
    }

    internal static Process VerifyLaunchedProcess(int processId, long creationTimeUtcTicks)
    {
        // A value of zero or less means the broker could not give the game's identity.
        if (processId <= 0 || creationTimeUtcTicks <= 0)
            throw new GameRelayLaunchException(GameRelayLaunchFailure.GameIdentityUnavailable);

        Process process;
        // GetProcessById throws ArgumentException when no such process is running, so the game is
        // treated as already exited.
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { throw new GameRelayLaunchException(GameRelayLaunchFailure.EarlyExit); }
        try
        {
            if (process.HasExited) throw new GameRelayLaunchException(GameRelayLaunchFailure.EarlyExit);
            var identity = SharedRelayWindows.Identity(processId) ??
                throw new GameRelayLaunchException(
                    process.HasExited
                        ? GameRelayLaunchFailure.EarlyExit
                        : GameRelayLaunchFailure.GameIdentityUnavailable);
            // A matching creation time rules out a later process that reused the same ID.
            if (identity.CreationTimeUtcTicks != creationTimeUtcTicks)
            {
                throw new GameRelayLaunchException(GameRelayLaunchFailure.GameIdentityMismatch);
            }
            return process;
        }
        catch
        {
            // The caller owns the Process only when it is returned, so every failure path releases
            // the handle here.
            process.Dispose();
            throw;
        }
    }

    private async Task<SharedRelayMessage> RequestAsync(
        SharedRelayMessage request,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // IDs start at 1 for each client. The RequestId in the caller's message is replaced below.
        int id = Interlocked.Increment(ref _nextRequest);
        var completion = new TaskCompletionSource<SharedRelayMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the write, so a reply that arrives right away still
        // finds it.
        _requests[id] = completion;
        try
        {
            await SharedRelayProtocol.WriteAsync(_pipe, request with { RequestId = id }, _writes, token);
            // A reader that already ended completes no new waiter, so its end fails the request too.
            if (await Task.WhenAny(completion.Task, _reader).WaitAsync(token) != completion.Task)
                throw new IOException("The authorized game relay is no longer available.");
            var reply = await completion.Task;
            if (reply.Command == "error")
            {
                // Launch and detach errors carry a specific LaunchFailure, while other refusals
                // become a generic InvalidOperationException.
                if (request.Command is "launch" or "detach-for-realm-switch")
                {
                    throw new GameRelayLaunchException(reply.LaunchFailure);
                }
                throw new InvalidOperationException("The local relay refused the request.");
            }
            if (reply.Command != "ok")
                throw new IOException("The local relay response is invalid.");
            return reply;
        }
        finally { _requests.TryRemove(id, out _); }
    }

    private async Task ReadAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var message = await SharedRelayProtocol.ReadAsync(_pipe, _stop.Token);
                // A "failed" message from the broker ends the reader through the same path as a
                // broken pipe.
                if (message.Command == "failed")
                    throw new IOException("The authorized game relay is no longer available.");
                // Replies with unknown or already removed IDs are dropped.
                if (_requests.TryGetValue(message.RequestId, out var completion))
                    completion.TrySetResult(message);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or JsonException
                                              or InvalidDataException)
        {
            foreach (var completion in _requests.Values)
                completion.TrySetException(
                    new IOException("The authorized game relay is no longer available."));
            // The Exchange lets ConnectionFailed fire only on the first failure. It is skipped
            // while disposing or during an intentional detach.
            if (_disposed == 0 &&
                Interlocked.Exchange(ref _failed, 1) == 0 &&
                Volatile.Read(ref _intentionalDetach) == 0)
            {
                ConnectionFailed?.Invoke();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The Exchange makes repeated or concurrent calls return at once after the first.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        try
        {
            // The client asks the broker to release it and waits up to 12 seconds for the reader
            // to end. Timeouts and pipe errors are ignored, because the finally cancels the reader
            // and closes the pipe anyway.
            await SharedRelayProtocol.WriteAsync(_pipe, new SharedRelayMessage(
                "dispose", 0, null, false, 0, 0, 0, 0, null), _writes, timeout.Token);
            await _reader.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or ObjectDisposedException) { }
        finally
        {
            _stop.Cancel();
            _pipe.Dispose();
        }
        // The reader catches its own pipe errors, so only a cancellation can escape it here. The
        // cancellation source is disposed after the reader has stopped using its token.
        try { await _reader.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _stop.Dispose();
    }
}
