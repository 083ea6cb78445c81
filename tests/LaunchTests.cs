/*
 * Exercises sign-in, session upkeep, launching through the local relay and connection probing
 * against the loopback services the shared fixture starts. Each test builds an AuthAdmissionClient
 * on the fixture's gateway address and signs in where it needs a session. It then follows one
 * path: heartbeat, standing and revocation; refusals and rate limiting; two game processes relayed
 * to the fixture's game server under a serverlist lease; or TCP probes of an open and a closed
 * port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

[Collection("stand-in")]
public class LaunchTests(StandInFixture standIn)
{
    /// <summary>
    /// Uses the fixture's HttpClient unless a test passes its own, so a DelegatingHandler can sit
    /// in front of the fixture services at the same gateway address.
    /// </summary>
    private AuthAdmissionClient Gateway(HttpClient? http = null) =>
        new(http ?? standIn.Http, new Uri($"https://localhost:{standIn.Services.Port}/gateway/"));

    private static SignInRequest Request(string user, string password) =>
        new(user, password, HardwareIdentity.Collect(), new string('a', 64));

    /// <summary>
    /// Socket factory for LocalGameRelay; it checks the server certificate with the fixture
    /// services' own callback, so the relay can reach the loopback TLS endpoint.
    /// </summary>
    private ClientWebSocket TrustingSocket()
    {
        var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = standIn.Services.Trusts;
        return socket;
    }

    [Fact]
    public async Task SignInKeepsTheSessionAliveShowsStandingAndSignsOut()
    {
        var gateway = Gateway();
        var session = await gateway.SignInAsync(Request("tester", "brararia-tester"), CancellationToken.None);
        Assert.Equal("tester", session.MemberId);
        using var names = new TempFolder();
        var accounts = new SavedAccountNamesStore(names.Path);
        Assert.True(accounts.Remember(session.MemberId));
        // A second store on the same folder reads the name back, which shows Remember wrote it to
        // disk.
        Assert.Equal(["tester"], new SavedAccountNamesStore(names.Path).Load());
        await SessionHeartbeatPolicy.SendAsync(token => gateway.HeartbeatAsync(session, token), CancellationToken.None);
        var standing = await gateway.GetStandingAsync(session, CancellationToken.None);
        Assert.Equal(1, standing!.ActiveStrikes);
        Assert.Equal(standing.FirstStrikeUtc, AccountStandingPolicy.ShownStrikeDate(standing));
        await gateway.RevokeAsync(session, CancellationToken.None);
        // After RevokeAsync the same session's heartbeat must fail with the rejection type, not a
        // generic error.
        await Assert.ThrowsAsync<AdmissionSessionRejectedException>(() =>
            SessionHeartbeatPolicy.SendAsync(token => gateway.HeartbeatAsync(session, token), CancellationToken.None));
    }

    [Fact]
    public async Task RefusedPasswordRateLimitAndBrokenRouteMapAreRefused()
    {
        var gateway = Gateway();
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            gateway.SignInAsync(Request("player", "wrong"), CancellationToken.None));
        // With the first wrong password these make five failures of any type; the sixth attempt,
        // with player's correct password, must then be refused as rate limited.
        for (var i = 0; i < 4; i++)
            await Assert.ThrowsAnyAsync<Exception>(() => gateway.SignInAsync(Request("player", "wrong"), CancellationToken.None));
        await Assert.ThrowsAsync<AdmissionRateLimitedException>(() =>
            gateway.SignInAsync(Request("player", "brararia-secret"), CancellationToken.None));

        // Wrapping the fixture's own handler keeps the real sign-in answer and rewrites only its
        // routes, and two routes on one local port must make SignInAsync throw
        // InvalidDataException.
        using var broken = new HttpClient(new RouteBreakingHandler(standIn.Services.CreateHandler()));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Gateway(broken).SignInAsync(Request("tester", "brararia-tester"), CancellationToken.None));
    }

    [Fact]
    public async Task RelayCarriesTheStartedGameToTheGameServerWithinTheClientLimit()
    {
        var gateway = Gateway();
        var session = await gateway.SignInAsync(Request("tester", "brararia-tester"), CancellationToken.None);
        using var client = new TempFolder();
        // Installs the full client from the fixture's offer, then puts the ge program built with
        // the tests into release so Launch starts it.
        await InstallTests.InstallAsync(client.Path, await InstallTests.OfferAsync(standIn.Http), standIn.Http);
        foreach (var part in new[] { "ge", "ge.dll", "ge.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, part), client["release/" + part]);
        // client.xml names a serverlist path under a fixed folder; pointing it at this folder's
        // file URI makes the game read this install's own serverlist_local.xml.
        client.Write("release/client.xml", File.ReadAllText(client["release/client.xml"])
            .Replace("file:///Brararia/release/serverlist_local.xml", new Uri(client["release/serverlist_local.xml"]).AbsoluteUri));
        // Linux names the game's process after its file, so the stand-in keeps the name ge here.
        var settings = new LauncherSettings { GameDirectory = client.Path, Executable = "release/ge", UseMiddleLogin = true };
        var launcher = new GameLaunchService(settings);
        // The installed client carries every library the game needs; one moved aside is named.
        Assert.Empty(launcher.Validate());
        File.Move(client["release/BugTrap.dll"], client["BugTrap.dll"]);
        Assert.Equal(["A game library is missing: BugTrap.dll"], launcher.Validate());
        File.Move(client["BugTrap.dll"], client["release/BugTrap.dll"]);

        // Disposed at the end of the method, after the finally block has killed and awaited every
        // game.
        await using var relay = new LocalGameRelay(gateway, session, TrustingSocket);
        relay.Start();
        var games = new List<Process>();
        try
        {
            using (GameServerListLease.Activate(client.Path, session.Routes))
            {
                for (var i = 0; i < 2; i++)
                    games.Add(launcher.Launch(true, session.MemberId, null));
                // Two launches succeed and the third throws InvalidOperationException, so at most
                // two clients run at once.
                Assert.Throws<InvalidOperationException>(() => launcher.Launch(true, session.MemberId, null));
                // Greetings arrive asynchronously as each game connects through the relay, so this
                // polls every 100 ms for up to 20 seconds.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (standIn.Services.Game.Greeted.Count(account => account == "tester") < 2 && DateTime.UtcNow < deadline)
                    await Task.Delay(100);
                Assert.Equal(2, standIn.Services.Game.Greeted.Count(account => account == "tester"));
                Assert.True(launcher.IsGameRunning());
            }
            Assert.Contains("Server0_Port=\"7001\"", File.ReadAllText(client["release/serverlist_local.xml"]));
        }
        finally
        {
            foreach (var game in games)
            {
                game.Kill();
                await game.WaitForExitAsync();
            }
        }
    }

    [Fact]
    public async Task ConnectionCheckMeasuresAnOpenPortAndFailsAClosedOne()
    {
        // Binding port 0 and stopping at once leaves a loopback port with no listener, which the
        // TCP probe must report as Failed.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var report = await new GameConnectionChecker(null, new GameConnectionCheckOptions { IcmpAttempts = 1 }).CheckAsync(
        [
            new GameConnectionEndpoint("localhost", standIn.Services.Game.Port, "Barrack"),
            new GameConnectionEndpoint("localhost", closedPort, "Zone"),
        ]);
        Assert.Equal(ConnectionProbeOutcome.Success, report.Endpoints[0].Tcp.Outcome);
        Assert.Equal(ConnectionProbeOutcome.Failed, report.Endpoints[1].Tcp.Outcome);
    }

    /// <summary>Gives every sign-in answer two routes with the same local port.</summary>
    private sealed class RouteBreakingHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Parses the real answer's body as JSON, replaces its routes with two entries sharing
        /// local port 20001, and returns the same response with the new body as UTF-8 JSON.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(token))!;
            json["routes"] = new JsonArray(
                new JsonObject { ["name"] = "barrack", ["localPort"] = 20001 },
                new JsonObject { ["name"] = "zone-1", ["localPort"] = 20001 });
            response.Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json");
            return response;
        }
    }
}
