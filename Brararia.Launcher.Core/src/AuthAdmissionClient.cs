/*
 * Client for the launcher admission HTTP service. Sign-in returns a session, and that session's
 * token is sent as a bearer credential on later calls for server lists, test access, route
 * tickets, native launch grants, heartbeats, standing checks and revocation. Each response first
 * has its final URI checked against the base origin. Its status is then mapped to a specific
 * exception, its body is read under a size cap and parsed with web JSON defaults, and its fields
 * are validated before being returned. The test path chains the available-server lookup, then test
 * access, then an exchange that yields a native-admission session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
namespace Brararia.Launcher.Core;
/// <summary>
/// Thrown when the heartbeat or the native-grant request gets a status meaning the session no
/// longer exists. Callers can tell this apart from a general outage.
/// </summary>
public sealed class AdmissionSessionRejectedException : Exception { public AdmissionSessionRejectedException() : base("The authorized launcher session is no longer available.") { } }
public sealed class AuthAdmissionClient
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    /// <summary>
    /// 16 KiB. It serves as the standing-body cap, the maximum assertion length and the read buffer
    /// size in SendAsync.
    /// </summary>
    private const int StandingResponseLimit = 16 * 1024;
    public AuthAdmissionClient(HttpClient http, Uri baseUri) { SignedChannel.RequireHttps(baseUri, "Authentication URL"); if (!string.IsNullOrEmpty(baseUri.Query)) throw new InvalidDataException("Authentication URL cannot contain a query."); _http = http; _base = new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/"); }
    public async Task<SignInResponse> SignInAsync(SignInRequest request, CancellationToken token)
    {
        // Protocols 0, 1 and 2 may be requested. ValidateSessionResponse then checks that the
        // gateway's choice fits the requested one.
        if (request.DirectZoneProtocol is not (0 or 1 or 2)) throw new InvalidDataException("Unsupported native admission protocol.");
        using HttpRequestMessage message = new(HttpMethod.Post, new Uri(_base, "v1/launch-sessions")) { Content = JsonContent.Create(request) };
        return ValidateSessionResponse(await SendAsync<SignInResponse>(message, token), request.DirectZoneProtocol);
    }

    private static SignInResponse ValidateSessionResponse(SignInResponse session, int protocol)
    {
        RequireToken(session.SessionToken);
        if (session.ExpiresUtc == default) throw new InvalidDataException("Authentication returned a missing session expiry.");
        // The label may be empty but may not be longer than 20 characters or contain control
        // characters.
        if (session.MemberId is null || session.MemberId.Length > 20 || session.MemberId.Any(char.IsControl)) throw new InvalidDataException("Authentication returned an invalid account label.");
        // Direct zones need protocol 1 or 2, and direct native needs exactly 2. For example, a
        // request with protocol 1 whose response has DirectNative set is rejected.
        if (session.DirectZones && protocol is not (1 or 2)) throw new InvalidDataException("Gateway selected an unsupported direct-zone admission protocol.");
        if (session.DirectNative && protocol != 2) throw new InvalidDataException("Gateway did not select the requested direct native admission protocol.");
        GameRoutePolicy.RequireAdmissionTopology(session);
        return session;
    }

    public async Task<LauncherServerProfile> GetAvailableTestServerAsync(SignInResponse liveSession, CancellationToken token)
    {
        RequireToken(liveSession.SessionToken);
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(_base, "v1/available-servers"));
        request.Headers.Authorization = new("Bearer", liveSession.SessionToken);
        AvailableServersResponse response = await SendAsync<AvailableServersResponse>(request, token);
        return LauncherServerProfilePolicy.Validate(response, _base);
    }

    public async Task<TestAccessResponse> CreateTestAccessAsync(SignInResponse liveSession, LauncherServerProfile profile, HardwareReport hardware, string testGameSha256, CancellationToken token)
    {
        // The caller's profile is wrapped in a one-element response so that it passes the same
        // checks as a freshly fetched list.
        LauncherServerProfilePolicy.Validate(new([profile]), _base);
        RequireToken(liveSession.SessionToken);
        RequireGameDigest(testGameSha256);
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_base, "v1/test-access"))
        {
            Content = JsonContent.Create(new TestAccessRequest(profile.Id, hardware, testGameSha256, 2))
        };
        request.Headers.Authorization = new("Bearer", liveSession.SessionToken);
        TestAccessResponse response = await SendAsync<TestAccessResponse>(request, token);
        RequireAssertion(response.Assertion);
        if (response.ExpiresUtc == default) throw new InvalidDataException("Test admission returned no expiry.");
        return response;
    }

    public async Task<SignInResponse> ExchangeTestAccessAsync(TestAccessResponse access, HardwareReport hardware, string testGameSha256, CancellationToken token)
    {
        RequireAssertion(access.Assertion);
        RequireGameDigest(testGameSha256);
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_base, "v1/test-launch-sessions")) { Content = JsonContent.Create(new TestLaunchSessionRequest(access.Assertion, hardware, testGameSha256, 2)) };
        // Validation uses protocol 2, and DirectNative is then required, so every test session
        // returned here is a native-admission session.
        SignInResponse session = ValidateSessionResponse(await SendAsync<SignInResponse>(request, token), 2);
        if (!session.DirectNative) throw new InvalidDataException("The test service did not authorize native admission.");
        return session;
    }

    private static void RequireGameDigest(string digest) { if (!SignedChannel.IsSha256(digest)) throw new InvalidDataException("The test game digest is invalid."); }
    /// <summary>
    /// The assertion must be 64 to 16384 characters of ASCII letters, digits, '-', '_' and '.'. It
    /// must contain exactly one dot, and that dot cannot be the first or last character.
    /// </summary>
    private static void RequireAssertion(string assertion) { if (assertion is null || assertion.Length is < 64 or > StandingResponseLimit || assertion.Count(c => c == '.') != 1 || assertion.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')) || assertion.StartsWith('.') || assertion.EndsWith('.')) throw new InvalidDataException("The test access assertion is invalid."); }
    public async Task<RouteTicketResponse> CreateRouteTicketAsync(SignInResponse session, string route, CancellationToken token)
    {
        RequireToken(session.SessionToken);
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_base, "v1/route-tickets")) { Content = JsonContent.Create(new { route }) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.SessionToken);
        RouteTicketResponse ticket = await SendAsync<RouteTicketResponse>(request, token);
        RequireToken(ticket.Ticket);
        if (ticket.ExpiresUtc == default) throw new InvalidDataException("Game route ticket has a missing expiry.");
        return ticket;
    }
    public async Task<NativeLaunchGrantResponse> CreateNativeLaunchGrantAsync(SignInResponse session, CancellationToken token)
    {
        if (!session.DirectNative) throw new InvalidOperationException("Direct native admission is not active.");
        RequireToken(session.SessionToken);
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_base, "v1/native-launch-grants")); request.Headers.Authorization = new("Bearer", session.SessionToken);
        // The nativeGrant flag makes 401 and 403 raise AdmissionSessionRejectedException instead
        // of the generic sign-in refusal.
        NativeLaunchGrantResponse grant = await SendAsync<NativeLaunchGrantResponse>(request, token, nativeGrant: true);
        // A grant ticket must be exactly 32 uppercase hex characters and must carry an expiry.
        if (grant.Ticket is not { Length: 32 } || grant.Ticket.Any(c => !char.IsAsciiHexDigitUpper(c)) || grant.ExpiresUtc == default) throw new InvalidDataException("The direct native launch ticket is invalid.");
        return grant;
    }
    public async Task RevokeNativeLaunchGrantAsync(SignInResponse session, string ticket, CancellationToken token)
    {
        // The ticket gets the same shape check before anything is sent, and the session must still
        // be native.
        if (!session.DirectNative || ticket is not { Length: 32 } || ticket.Any(c => !char.IsAsciiHexDigitUpper(c))) throw new InvalidDataException("The direct native launch ticket is invalid.");
        RequireToken(session.SessionToken);
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_base, "v1/native-launch-grants/revoke")) { Content = JsonContent.Create(new { ticket }) };
        request.Headers.Authorization = new("Bearer", session.SessionToken);
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        RequireOrigin(response); RequireRevocationConfirmation(response);
    }
    public Uri TunnelUri(string route) => new UriBuilder(new Uri(_base, "v1/game-tunnel")) { Scheme = "wss", Query = "route=" + Uri.EscapeDataString(route), Port = _base.IsDefaultPort ? -1 : _base.Port }.Uri;
    public async Task RevokeAsync(SignInResponse session, CancellationToken token)
    {
        RequireToken(session.SessionToken);
        using HttpRequestMessage request = new(HttpMethod.Delete, new Uri(_base, "v1/launch-sessions"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.SessionToken);
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // The origin is checked before the status, so a redirected response is never treated as a
        // confirmation.
        RequireOrigin(response);
        RequireRevocationConfirmation(response);
    }
    public async Task HeartbeatAsync(SignInResponse session, CancellationToken token)
    {
        RequireToken(session.SessionToken);
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_base, "v1/launch-sessions/heartbeat"));
        request.Headers.Authorization = new("Bearer", session.SessionToken);
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        RequireOrigin(response);
        // These statuses mean the session is gone, and they raise the dedicated exception. Any
        // other failure keeps its status code inside an HttpRequestException.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone) throw new AdmissionSessionRejectedException();
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The launcher session heartbeat service is unavailable.", null, response.StatusCode);
    }
    public async Task<AccountStandingResponse?> GetStandingAsync(SignInResponse session, CancellationToken token)
    {
        RequireToken(session.SessionToken);
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(_base, "v1/account/standing"));
        request.Headers.Authorization = new("Bearer", session.SessionToken);
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        RequireOrigin(response);
        // Any status other than 200, including 204, yields null rather than an error. The origin
        // has already been verified at this point.
        if (response.StatusCode != HttpStatusCode.OK) return null;
        // This declared-length check only rejects early. The loop below still counts bytes because
        // the header may be missing or wrong.
        if (response.Content.Headers.ContentLength is > StandingResponseLimit) throw new InvalidDataException("Account standing response is too large.");
        using Stream body = await response.Content.ReadAsStreamAsync(token); using MemoryStream data = new();
        byte[] buffer = new byte[4096]; int read;
        while ((read = await body.ReadAsync(buffer, token)) > 0) { if (data.Length + read > StandingResponseLimit) throw new InvalidDataException("Account standing response is too large."); data.Write(buffer, 0, read); }
        AccountStandingResponse standing = System.Text.Json.JsonSerializer.Deserialize<AccountStandingResponse>(data.ToArray(), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("Account standing response is empty.");
        // The deserialized standing passes through AccountStandingPolicy.Normalize, and its result
        // is what gets returned.
        return AccountStandingPolicy.Normalize(standing);
    }
    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken token, bool nativeGrant = false)
    {
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        RequireOrigin(response);
        // This applies only to native-grant calls. The pattern covers both 401 and 403.
        if (nativeGrant && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new AdmissionSessionRejectedException();
        // For every other call, 401 becomes an InvalidOperationException carrying a user-facing
        // sign-in message.
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("Sign-in was refused. Check your account details or contact support if your account or device is blocked.");
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new AdmissionRateLimitedException();
        // Statuses other than 401, 429 and success all end here as an IOException.
        if (!response.IsSuccessStatusCode) throw new IOException("The sign-in service is unavailable.");
        using Stream body = await response.Content.ReadAsStreamAsync(token); using MemoryStream data = new(); byte[] buffer = new byte[StandingResponseLimit]; int read;
        // Reads use the 16 KiB buffer, but the total body cap is 64 KiB. Exceeding it throws
        // before the extra bytes are stored.
        while ((read = await body.ReadAsync(buffer, token)) > 0) { if (data.Length + read > 64 * 1024) throw new InvalidDataException("Authentication response is too large."); data.Write(buffer, 0, read); }
        // A JSON null body deserializes to null and is turned into an exception.
        return System.Text.Json.JsonSerializer.Deserialize<T>(data.ToArray(), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) ?? throw new InvalidDataException("Authentication response is empty.");
    }
    /// <summary>
    /// Tokens must be 32 to 256 characters long and use only ASCII letters, digits, '-' and '_'.
    /// </summary>
    private static void RequireToken(string token) { if (string.IsNullOrEmpty(token) || token.Length is < 32 or > 256 || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) throw new InvalidDataException("Authentication token has an invalid format."); }
    /// <summary>
    /// Both 204 and 401 count as revoked, since 401 means the token is already unusable. An error
    /// status throws from EnsureSuccessStatusCode, and any other success code such as 200 reaches
    /// the IOException.
    /// </summary>
    private static void RequireRevocationConfirmation(HttpResponseMessage response) { if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.Unauthorized) return; response.EnsureSuccessStatusCode(); throw new IOException("The authentication service did not confirm revocation."); }
    /// <summary>
    /// HttpClient's handler updates RequestMessage.RequestUri after following redirects, so this
    /// compares the URI that actually answered with the base. It requires https and the same host
    /// and port as the base.
    /// </summary>
    private void RequireOrigin(HttpResponseMessage response) { Uri? actual = response.RequestMessage?.RequestUri; if (actual is null || actual.Scheme != "https" || actual.Host != _base.Host || actual.Port != _base.Port) throw new InvalidDataException("Authentication redirected away from its trusted HTTPS origin."); }
}
