/*
 * Records that describe a game server endpoint and the results of connecting to it and pinging it.
 * The endpoint constructor trims and validates the host, port and label, so every instance holds a
 * usable target. FromSamples turns ICMP samples into reply counts, timing figures and a loss
 * percentage. GameEndpointConnectionResult puts the endpoint, its resolved addresses, the TCP
 * result and those ping statistics together.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Brararia.Launcher.Core;

public sealed record GameConnectionEndpoint
{
    public GameConnectionEndpoint(string host, int port, string label)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(label);
        // The checks run on the trimmed values, and the trimmed values are what get stored, so "
        // example.com " becomes "example.com".
        host = host.Trim();
        label = label.Trim();
        // Rejects URL-like input such as "host/path" or "user@host", and anything
        // Uri.CheckHostName cannot classify.
        if (host.Length is < 1 or > 253
            || host.Any(char.IsWhiteSpace)
            || host.IndexOfAny(['/', '\\', '@', '?', '#', '%']) >= 0
            || Uri.CheckHostName(host) == UriHostNameType.Unknown)
            throw new ArgumentException(
                "A hostname or IP address is required.",
                nameof(host));
        // Only literal IP addresses reach this check; wildcard, broadcast and IPv6 multicast
        // addresses are refused.
        if (IPAddress.TryParse(host, out IPAddress? address) && (address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.Broadcast)
            || address.IsIPv6Multicast))
            throw new ArgumentException(
                "A specific host address is required.",
                nameof(host));
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        // After trimming, the label must be 1 to 80 characters long with no control characters.
        if (label.Length is < 1 or > 80 || label.Any(char.IsControl))
            throw new ArgumentException(
                "A short endpoint label is required.",
                nameof(label));
        Host = host;
        Port = port;
        Label = label;
    }

    public string Host { get; }
    public int Port { get; }
    public string Label { get; }
}

public sealed record TcpConnectionSample(IPAddress RemoteAddress, double Milliseconds);

public sealed record IcmpConnectionSample(IPStatus Status, double? Milliseconds);

public sealed record TcpConnectionResult(
    ConnectionProbeOutcome Outcome,
    double? Milliseconds,
    string? RemoteAddress,
    string Detail);

public sealed record PingStatistics(
    int Attempts,
    int Replies,
    double? MedianMilliseconds,
    double? MinimumMilliseconds,
    double? MaximumMilliseconds,
    double? LossPercentage)
{
    public static PingStatistics FromSamples(IReadOnlyList<IcmpConnectionSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        // Keeps only successful replies that have a finite, non-negative time, sorted so the
        // median, minimum and maximum can be read by index.
        double[] successful = samples
            .Where(sample => sample.Status == IPStatus.Success
                && sample.Milliseconds is { } milliseconds
                && double.IsFinite(milliseconds)
                && milliseconds >= 0)
            .Select(sample => sample.Milliseconds!.Value)
            .OrderBy(value => value)
            .ToArray();
        // Without valid replies, including when samples is empty, every timing field and the loss
        // are null, which also avoids dividing by zero.
        if (successful.Length == 0)
            return new PingStatistics(samples.Count, 0, null, null, null, null);
        int middle = successful.Length / 2;
        // For times 10, 20, 30 and 40, middle is 2, so the median is (20+30)/2 = 25.
        double median = successful.Length % 2 == 1
            ? successful[middle]
            : (successful[middle - 1] + successful[middle]) / 2;
        // Loss counts every sample without a valid time, so 4 attempts with 3 replies give 25.
        return new PingStatistics(
            samples.Count,
            successful.Length,
            median,
            successful[0],
            successful[^1],
            100d * (samples.Count - successful.Length) / samples.Count);
    }
}

public sealed record GameEndpointConnectionResult(
    GameConnectionEndpoint Endpoint,
    IReadOnlyList<string> ResolvedAddresses,
    string? ResolutionError,
    TcpConnectionResult Tcp,
    string? IcmpAddress,
    PingStatistics Ping);
