using System.Text;
using System.Text.Json;

namespace Brararia.Launcher;

/// <summary>The service status document's protocol facts.</summary>
internal static class ProtocolInfo
{
    /// <summary>Relative to the sign-in gateway's base, like its other v1 paths.</summary>
    public const string ServicesStatusEndpoint = "v1/services/status";
    public const long MaximumServiceStatusCatalogBytes = 16 * 1024;
}

/// <summary>A response shape: the exact members its JSON object carries.</summary>
internal sealed record ProtocolSurface(IReadOnlyList<string> Members);

/// <summary>Refuses a response whose shape is not exactly the expected one, before decoding it.</summary>
internal static class ProtocolSurfaceValidator
{
    /// <summary>The service status (protocol 76): state, login, zones and when it was checked.</summary>
    public static readonly ProtocolSurface V76ServiceStatus = new(["state", "login", "zones", "checkedAtUtc"]);

    public static bool AcceptExpected(ReadOnlySpan<byte> body, ProtocolSurface surface)
    {
        try
        {
            _ = new UTF8Encoding(false, true).GetString(body);
            using var document = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions { MaxDepth = 2 });
            var names = document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.EnumerateObject().Select(member => member.Name).ToList()
                : null;
            return names is not null && names.Count == surface.Members.Count && names.All(surface.Members.Contains);
        }
        catch (Exception error) when (error is JsonException or DecoderFallbackException)
        {
            return false;
        }
    }
}

/// <summary>Reads the service status document; anything unexpected is Unknown.</summary>
internal static class ServiceStatusParser
{
    private static readonly string[] States = ["online", "degraded", "offline", "maintenance"];

    public static ServiceStatusSnapshot Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var state = root.GetProperty("state").GetString();
            return States.Contains(state)
                ? new ServiceStatusSnapshot(state!, root.GetProperty("login").GetString() ?? "unknown",
                    root.GetProperty("zones").GetString() ?? "unknown", root.GetProperty("checkedAtUtc").GetDateTimeOffset())
                : ServiceStatusSnapshot.Unknown;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return ServiceStatusSnapshot.Unknown;
        }
    }
}
