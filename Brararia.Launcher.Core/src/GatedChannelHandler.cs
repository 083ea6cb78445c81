/*
 * Wraps an HTTP handler so it sends only GET or HEAD requests to gated test-channel addresses,
 * each carrying a bearer token read from a callback at send time. Before each send a shared
 * sliding-window budget may delay the request, and afterwards a response from another address or
 * with a 3xx status is disposed and turned into an exception. CreateClient builds an HttpClient
 * with redirects, cookies and default credentials off, and Map turns HTTP failures into
 * test-client error codes.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Brararia.Launcher.Core;

/// <summary>The BrarariaTest channel client: gated GET/HEAD requests with a bearer attached and a
/// local per-minute request budget. Redirects are rejected outright.</summary>
public sealed class GatedChannelHandler : DelegatingHandler
{
    /// <summary>The default limit: 20 requests per minute.</summary>
    public const int RequestsPerMinute = 20;

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    private readonly Func<string> _bearer;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly int _limit;
    /// <summary>
    /// Send times of requests admitted within the last window, oldest first.
    /// </summary>
    private readonly Queue<DateTimeOffset> _sent = new();
    /// <summary>
    /// Holds ThrottleAsync to one caller at a time, including while it waits, so callers queue in
    /// turn.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public GatedChannelHandler(Func<string> bearer, HttpMessageHandler inner,
        Func<DateTimeOffset>? now = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        int requestsPerMinute = RequestsPerMinute) : base(inner)
    {
        ArgumentNullException.ThrowIfNull(bearer);
        // An inner HttpClientHandler or SocketsHttpHandler with auto-redirect on is refused at
        // construction.
        if (inner is HttpClientHandler { AllowAutoRedirect: true }
            or SocketsHttpHandler { AllowAutoRedirect: true })
        {
            throw new ArgumentException("The gated channel handler must not follow redirects.", nameof(inner));
        }

        // The budget must be from 1 to 30 requests per minute.
        if (requestsPerMinute is < 1 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(requestsPerMinute));
        }

        _bearer = bearer;
        // The clock and delay can be replaced; by default they use UTC time and Task.Delay.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? ((wait, token) => Task.Delay(wait, token));
        _limit = requestsPerMinute;
    }

    /// <summary>The named client configuration: no cookies, no credentials, no redirects.</summary>
    public static HttpClient CreateClient(Func<string> bearer, string userAgent)
    {
        var inner = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            PreAuthenticate = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        // HttpClient's timeout covers the whole send, including time spent waiting in the
        // throttle.
        var client = new HttpClient(new GatedChannelHandler(bearer, inner))
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return client;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This client refuses everything but a gated GET/HEAD.
        if (!TestChannelTrust.IsGated(request.RequestUri)
            || (request.Method != HttpMethod.Get && request.Method != HttpMethod.Head))
        {
            throw new InvalidOperationException(
                "The BrarariaTest channel client only reads the gated test channel.");
        }

        var bearer = _bearer();
        // The token must be 32 to 256 characters of ASCII letters, digits, '-' or '_'.
        if (bearer is null or { Length: < 32 or > 256 }
            || bearer.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
        {
            throw new TestClientException(
                TestClientCodes.ChannelDenied, "No BrarariaTest session is active for the test channel.");
        }

        // A budget slot is spent before sending, even if the request then fails.
        await ThrottleAsync(token);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var response = await base.SendAsync(request, token);
        // A response whose request URI differs from the one sent is refused.
        var answered = response.RequestMessage?.RequestUri;
        if (answered is not null && answered != request.RequestUri)
        {
            response.Dispose();
            throw new InvalidDataException("The BrarariaTest channel answered from another address.");
        }

        if ((int)response.StatusCode is >= 300 and < 400)
        {
            response.Dispose();
            throw new InvalidDataException("The BrarariaTest channel tried to redirect; redirects are never followed.");
        }

        return response;
    }

    /// <summary>The blocking local budget: block until a slot is free.</summary>
    private async Task ThrottleAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            while (true)
            {
                var now = _now();
                // Send times at least one window old no longer count toward the budget.
                while (_sent.Count > 0 && now - _sent.Peek() >= Window)
                {
                    _sent.Dequeue();
                }

                if (_sent.Count < _limit)
                {
                    _sent.Enqueue(now);
                    return;
                }

                // With a limit of 20 and the oldest send at t=0, a request at t=30s waits 60-30 =
                // 30s, then the loop checks again.
                var wait = Window - (now - _sent.Peek());
                // A zero or negative wait becomes 10 ms so the loop never spins without a pause.
                await _delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(10), token);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Maps a channel exception to the names the UI reports.</summary>
    public static Exception Map(Exception error) => error switch
    {
        TestClientException => error,
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
            new TestClientException(
                TestClientCodes.ChannelDenied, "The BrarariaTest channel refused this session.", error),
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } =>
            new TestClientException(
                TestClientCodes.Unavailable, "Nothing is published on the BrarariaTest channel.", error),
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests
            or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } =>
            new TestClientException(
                TestClientCodes.ChannelDown, "The BrarariaTest channel is unavailable.", error),
        _ => error
    };

    /// <summary>
    /// Disposes the throttle gate along with the inner handler.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _gate.Dispose();
        }

        base.Dispose(disposing);
    }
}
