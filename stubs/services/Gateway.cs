// Stand-in sign-in gateway (the v1 endpoints of AuthAdmissionClient and the v1/game-tunnel
// WebSocket), live at /gateway/ and for the BrarariaTest realm at
// https://test-gateway.game-portal.example/. Sessions, tickets and grants are real state kept in
// memory; each tunnel is carried to the stand-in game server.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Brararia.Stubs;

public sealed class Gateway(DataFolder data, GameServer game)
{
    private const string TestGatewayHost = "test-gateway.game-portal.example";
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private sealed record Session(string Token, string Account, bool Native, DateTimeOffset Expires);

    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, (string Route, DateTimeOffset Expires)> _routeTickets = new();
    private readonly ConcurrentDictionary<string, string> _grants = new();
    private readonly ConcurrentDictionary<string, (string Account, DateTimeOffset Expires)> _assertions = new();
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _attempts = new();

    /// <summary>The native grants issued and not revoked.</summary>
    public ICollection<string> Grants => _grants.Keys;

    public void Map(WebApplication app)
    {
        MapRealm(app.MapGroup("/gateway/v1"), test: false);
        // The service status: the gateway answers, so login is online; zones are the game server.
        app.MapGet("/gateway/v1/services/status", () =>
        {
            var zones = game.IsListening ? "online" : "offline";
            var maintenance = data.Section("Status").GetValueOrDefault("Maintenance") == "1";
            return Results.Json(new
            {
                state = maintenance ? "maintenance" : zones == "online" ? "online" : "degraded",
                login = "online", zones, checkedAtUtc = DateTimeOffset.UtcNow,
            });
        });
        MapRealm(app.MapGroup("/v1").RequireHost(TestGatewayHost), test: true);
    }

    private void MapRealm(RouteGroupBuilder v1, bool test)
    {
        v1.MapPost("/launch-sessions", (JsonElement body) => SignIn(body, test));
        v1.MapDelete("/launch-sessions", (HttpRequest request) =>
        {
            if (Bearer(request) is { } token) _sessions.TryRemove(token, out _);
            return Results.NoContent();
        });
        v1.MapPost("/launch-sessions/heartbeat", (HttpRequest request) =>
            Authorized(request) is null ? Results.Unauthorized() : Results.NoContent());
        v1.MapGet("/account/standing", (HttpRequest request) =>
        {
            if (Authorized(request) is not { } session) return Results.Unauthorized();
            var strikes = data.Section("Strikes").TryGetValue(session.Account, out var count) ? int.Parse(count) : 0;
            var date = strikes > 0 ? DateTimeOffset.UtcNow.Date : (DateTimeOffset?)null;
            return Results.Json(new { activeStrikes = strikes, firstStrikeUtc = date, latestStrikeUtc = date,
                note = strikes > 0 ? "Strike recorded by the stand-in gateway." : null });
        });
        v1.MapPost("/route-tickets", (HttpRequest request, JsonElement body) =>
        {
            if (Authorized(request) is null) return Results.Unauthorized();
            var route = body.GetProperty("route").GetString() ?? "";
            if (!game.Routes.ContainsKey(route)) return Results.BadRequest();
            var ticket = Token();
            _routeTickets[ticket] = (route, DateTimeOffset.UtcNow.AddMinutes(1));
            return Results.Json(new { ticket, expiresUtc = DateTimeOffset.UtcNow.AddMinutes(1) });
        });
        v1.Map("/game-tunnel", Tunnel);
        v1.MapPost("/native-launch-grants", (HttpRequest request) =>
        {
            if (Authorized(request) is not { Native: true } session) return Results.Unauthorized();
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _grants[ticket] = session.Token;
            return Results.Json(new { ticket, expiresUtc = DateTimeOffset.UtcNow.AddMinutes(5) });
        });
        v1.MapPost("/native-launch-grants/revoke", (HttpRequest request, JsonElement body) =>
        {
            if (Authorized(request) is null) return Results.Unauthorized();
            _grants.TryRemove(body.GetProperty("ticket").GetString() ?? "", out _);
            return Results.NoContent();
        });
        v1.MapGet("/available-servers", (HttpRequest request) =>
            Authorized(request) is null ? Results.Unauthorized() : Results.Json(new
            {
                servers = new[]
                {
                    new
                    {
                        id = "solacetest", name = "BrarariaTest",
                        authGatewayBaseUrl = $"https://{TestGatewayHost}/",
                        patchManifestUrl = TestChannel.Pin,
                        updateClientId = TestChannel.PinClientId,
                    },
                },
            }));
        v1.MapPost("/test-access", (HttpRequest request, JsonElement body) =>
        {
            if (Authorized(request) is not { } session || body.GetProperty("serverId").GetString() != "solacetest")
                return Results.Unauthorized();
            var assertion = Token() + "." + Token();
            _assertions[assertion] = (session.Account, DateTimeOffset.UtcNow.AddMinutes(5));
            return Results.Json(new { assertion, expiresUtc = DateTimeOffset.UtcNow.AddMinutes(5) });
        });
        v1.MapPost("/test-launch-sessions", (JsonElement body) =>
            _assertions.TryRemove(body.GetProperty("assertion").GetString() ?? "", out var granted)
            && granted.Expires > DateTimeOffset.UtcNow
                ? Issue(granted.Account, native: true)
                : Results.Unauthorized());
    }

    private IResult SignIn(JsonElement body, bool test)
    {
        var account = body.GetProperty("userName").GetString() ?? "";
        // More than five attempts a minute for one account is refused as a rate limit.
        var attempts = _attempts.GetOrAdd(account, _ => []);
        lock (attempts)
        {
            attempts.RemoveAll(time => time < DateTimeOffset.UtcNow.AddMinutes(-1));
            attempts.Add(DateTimeOffset.UtcNow);
            if (attempts.Count > 5) return Results.StatusCode(StatusCodes.Status429TooManyRequests);
        }
        if (!data.Section("Accounts").TryGetValue(account, out var password)
            || password != body.GetProperty("password").GetString())
            return Results.Unauthorized();
        return Issue(account, native: test);
    }

    private IResult Issue(string account, bool native)
    {
        var session = new Session(Token(), account, native, DateTimeOffset.UtcNow.Add(Lifetime));
        _sessions[session.Token] = session;
        var gateway = data.Section("Gateway");
        return Results.Json(native
            ? new
            {
                sessionToken = session.Token, expiresUtc = session.Expires, routes = Array.Empty<object>(),
                memberId = account, directZones = false, directNative = true,
                nativeBarrackAddress = gateway["TestNativeBarrackAddress"],
                nativeBarrackPort = int.Parse(gateway["TestNativeBarrackPort"]),
            }
            : (object)new
            {
                sessionToken = session.Token, expiresUtc = session.Expires,
                routes = game.Routes.Select(route => new { name = route.Key, localPort = route.Value }).ToArray(),
                memberId = account,
            }, Web);
    }

    private async Task Tunnel(HttpContext context)
    {
        var route = context.Request.Query["route"].ToString();
        if (!context.WebSockets.IsWebSocketRequest || Bearer(context.Request) is not { } ticket
            || !_routeTickets.TryRemove(ticket, out var granted) || granted.Route != route
            || granted.Expires < DateTimeOffset.UtcNow)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        using var server = await game.ConnectAsync();
        var stream = server.GetStream();
        using var stop = new CancellationTokenSource();
        var inbound = Task.Run(async () =>
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, stop.Token)) > 0)
                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, stop.Token);
        });
        var message = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(message, stop.Token);
                if (result.MessageType != WebSocketMessageType.Binary) break;
                await stream.WriteAsync(message.AsMemory(0, result.Count), stop.Token);
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException) { }
        stop.Cancel();
        try { await inbound; } catch (Exception e) when (e is OperationCanceledException or IOException or WebSocketException) { }
    }

    /// <summary>True for the Bearer token of a live BrarariaTest (direct native) session.</summary>
    public bool IsTestSession(HttpRequest request) => Authorized(request) is { Native: true };

    private Session? Authorized(HttpRequest request) =>
        Bearer(request) is { } token && _sessions.TryGetValue(token, out var session) && session.Expires > DateTimeOffset.UtcNow
            ? session : null;

    private static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
