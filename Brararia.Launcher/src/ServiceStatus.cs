/*
 * Fetches the live service status over HTTPS and turns it into a snapshot whose Label and
 * Description supply player-facing text. FetchAsync reads the body into a size-capped buffer,
 * checks it against the expected protocol surface and hands the UTF-8 text to the parser; each
 * rejection yields the Unknown snapshot. Network failures and cancellation are not caught here and
 * reach the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brararia.Launcher;

internal sealed record ServiceStatusSnapshot(string State, string Login, string Zones, DateTimeOffset CheckedAtUtc)
{
    internal static ServiceStatusSnapshot Unknown => new("unknown", "unknown", "unknown", DateTimeOffset.UtcNow);
    /// <summary>
    /// Any state outside the four known strings, including "unknown", falls to the status-unknown
    /// text; Description uses the same mapping.
    /// </summary>
    internal string Label => State switch { "online" => "SERVER · ONLINE", "degraded" => "SERVER · SOME ZONES DOWN", "offline" => "SERVER · OFFLINE", "maintenance" => "SERVER · MAINTENANCE", _ => "SERVER · STATUS UNKNOWN" };
    internal string Description => State switch
    {
        "online" => "Login and configured Zone listeners are reachable. Individual maps are not checked.",
        "degraded" => "Login is reachable, but one or more configured Zone listeners are unavailable.",
        "offline" => "Login or Barrack is unavailable. Try again when service is restored.",
        "maintenance" => "The server operator has announced maintenance.",
        _ => "Live service status is unavailable. This does not change game authorization."
    };
}

internal static class ServiceStatusClient
{
    internal static async Task<ServiceStatusSnapshot> FetchAsync(HttpClient http, Uri baseUri, CancellationToken token)
    {
        // Relative or plain-HTTP bases return Unknown before any request is sent.
        if (!baseUri.IsAbsoluteUri || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return ServiceStatusSnapshot.Unknown;
        var requestUri = new Uri(baseUri, ProtocolInfo.ServicesStatusEndpoint);
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        var advertised = response.Content.Headers.ContentLength;
        // A missing Content-Length (null) matches neither pattern, so such responses continue and
        // only the read loop bounds them; zero or oversized advertised lengths stop here.
        if (!response.IsSuccessStatusCode || advertised is <= 0 or > ProtocolInfo.MaximumServiceStatusCatalogBytes)
            return ServiceStatusSnapshot.Unknown;
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        await using var bounded = new MemoryStream(checked((int)Math.Min(advertised ?? ProtocolInfo.MaximumServiceStatusCatalogBytes, ProtocolInfo.MaximumServiceStatusCatalogBytes)));
        var bytes = new byte[4096];
        while (true)
        {
            var count = await stream.ReadAsync(bytes, token);
            if (count == 0) break;
            // Checked before writing, so the buffer never exceeds the maximum even when the server
            // sends more than it advertised.
            if (bounded.Length + count > ProtocolInfo.MaximumServiceStatusCatalogBytes) return ServiceStatusSnapshot.Unknown;
            await bounded.WriteAsync(bytes.AsMemory(0, count), token);
        }
        // GetBuffer can be longer than the written data, so only the first Length bytes are
        // validated and decoded.
        if (!ProtocolSurfaceValidator.AcceptExpected(bounded.GetBuffer().AsSpan(0, checked((int)bounded.Length)), ProtocolSurfaceValidator.V76ServiceStatus)) return ServiceStatusSnapshot.Unknown;
        var json = Encoding.UTF8.GetString(bounded.GetBuffer(), 0, checked((int)bounded.Length));
        return ServiceStatusParser.Parse(json);
    }
}
