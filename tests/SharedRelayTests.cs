/*
 * Tests the pieces behind the shared game relay: the registry tying game processes to relay
 * sessions, the grant revocation queue, the pipe broker's refusal of an unidentified peer, and
 * message framing. A process identity holds an id, a creation time in ticks and a path, so one id
 * with another start time is a different process.
 */
using System.IO.Pipelines;
using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

[Collection("stand-in")]
public class SharedRelayTests(StandInFixture standIn)
{
    private static readonly SharedRelayProcessIdentity Launcher = new(10, 100, "/games/BrarariaLauncher.exe");
    private static readonly SharedRelayProcessIdentity Game = new(11, 110, "/games/release/ge.exe");

    [Fact]
    public void RegistryMatchesEachGameToTheLauncherThatStartedIt()
    {
        // The two sessions belong to launchers differing only in process id; a game resolves to
        // nothing until attached, then to first, and not once its creation time differs.
        var registry = new SharedRelaySessionRegistry();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        registry.Add(first, Launcher);
        registry.Add(second, Launcher with { ProcessId = 20 });
        Assert.Null(registry.Resolve(Game));
        registry.AttachGame(first, Game);
        Assert.Equal(first, registry.Resolve(Game));
        Assert.Null(registry.Resolve(Game with { CreationTimeUtcTicks = 999 }));
        // A game already attached to first cannot join second, and that exception classifies as
        // Busy.
        var owned = Assert.Throws<InvalidOperationException>(() => registry.AttachGame(second, Game));
        Assert.Equal(GameRelayLaunchFailure.Busy, SharedGameRelayServer.ClassifyLaunchFailure(owned));
        // Detaching clears the game's mapping but keeps the session; after Remove only second is
        // left, and attaching to the removed session classifies as Session.
        registry.DetachGame(first, Game);
        Assert.Null(registry.Resolve(Game));
        registry.Remove(first);
        Assert.Equal(1, registry.Count);
        var gone = Assert.Throws<InvalidOperationException>(() => registry.AttachGame(first, Game));
        Assert.Equal(GameRelayLaunchFailure.Session, SharedGameRelayServer.ClassifyLaunchFailure(gone));
    }

    [Fact]
    public async Task RevocationQueueRevokesAtTheGatewayAndNeverThrows()
    {
        // Both clients share the fixture's HttpClient; live's test access is exchanged at the test
        // gateway, which then issues the grant.
        var gateway = new AuthAdmissionClient(standIn.Http, new Uri("https://test-gateway.game-portal.example/"));
        var live = new AuthAdmissionClient(standIn.Http, new Uri("https://game-portal.example/gateway/"));
        var digest = new string('a', 64);
        var session = await live.SignInAsync(new SignInRequest("player", "brararia-secret", HardwareIdentity.Collect(), digest), default);
        var access = await live.CreateTestAccessAsync(session, await live.GetAvailableTestServerAsync(session, default),
            HardwareIdentity.Collect(), digest, default);
        var test = await gateway.ExchangeTestAccessAsync(access, HardwareIdentity.Collect(), digest, default);
        var grant = await gateway.CreateNativeLaunchGrantAsync(test, default);
        Assert.Contains(grant.Ticket, standIn.Services.Gateway.Grants);

        using var down = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(2) };
        // Port 1 on localhost gets no connection within the two-second timeout; RetryAsync does
        // not throw and keeps the ticket queued.
        var unreachable = new NativeGrantRevocationQueue(new AuthAdmissionClient(down, new Uri("https://localhost:1/")), test);
        unreachable.Add(grant.Ticket);
        await unreachable.RetryAsync(default);
        Assert.Equal(1, unreachable.Count);

        var queue = new NativeGrantRevocationQueue(gateway, test);
        queue.Add(grant.Ticket);
        // The duplicate ticket is queued once; a successful retry empties the queue and removes
        // the grant at the gateway.
        queue.Add(grant.Ticket);
        Assert.Equal(1, queue.Count);
        await queue.RetryAsync(default);
        Assert.Equal(0, queue.Count);
        Assert.DoesNotContain(grant.Ticket, standIn.Services.Gateway.Grants);
    }

    [Fact]
    public async Task TheBrokerRefusesALauncherItCannotIdentify()
    {
        // Off Windows the pipe peer cannot be identified, so the fixture broker hangs up before
        // any command is read.
        using var game = new TempFolder();
        var host = game.Write("BrarariaLauncher.exe", "MZ host");
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var commands = new List<string>();
        // The broker serves the pipe named after the game folder until stop is cancelled; commands
        // collects each command it reads.
        var broker = SharedGameRelayServer.RunDynamicFixtureAsync(host, game.Path, () => standIn.Http, (_, _) => { },
            stop.Token, fixtureCommandReceived: commands.Add);
        await using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", SharedRelayWindows.PipeName(game.Path),
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(stop.Token);
        using var gate = new SemaphoreSlim(1, 1);
        // The broker may already have hung up, so a failed write is ignored; the read must then
        // fail with no command recorded.
        try { await SharedRelayProtocol.WriteAsync(pipe, new SharedRelayMessage("probe", 1), gate, stop.Token); }
        catch (IOException) { }
        await Assert.ThrowsAnyAsync<Exception>(() => SharedRelayProtocol.ReadAsync(pipe, stop.Token));
        Assert.Empty(commands);
        stop.Cancel();
        await broker;
    }

    [Fact]
    public async Task PipeFramesRoundTripAndRefuseABadPrefix()
    {
        // An in-memory Pipe joins writer and reader, so a written frame is read back and compared
        // by record equality, optional fields included.
        var pipe = new Pipe();
        using var gate = new SemaphoreSlim(1, 1);
        var message = new SharedRelayMessage("error", 7, LaunchFailure: GameRelayLaunchFailure.FilesBusy, Error: "busy");
        await SharedRelayProtocol.WriteAsync(pipe.Writer.AsStream(), message, gate, default);
        Assert.Equal(message, await SharedRelayProtocol.ReadAsync(pipe.Reader.AsStream(), default));

        // These four bytes are not an acceptable frame prefix, so ReadAsync throws
        // InvalidDataException.
        await pipe.Writer.WriteAsync(new byte[] { 0, 0, 2, 0 });
        await Assert.ThrowsAsync<InvalidDataException>(() => SharedRelayProtocol.ReadAsync(pipe.Reader.AsStream(), default));
        // Given None, the exception reports HostUnavailable instead.
        Assert.Equal(GameRelayLaunchFailure.HostUnavailable, new GameRelayLaunchException(GameRelayLaunchFailure.None).Failure);
    }
}
