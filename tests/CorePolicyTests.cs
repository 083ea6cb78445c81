using System.Diagnostics;
using Brararia.Launcher.Core;

namespace Brararia.Launcher.Tests;

public class AccountStandingPolicyTests
{
    [Fact]
    public void NoStrikesClearsEveryDetail()
    {
        // With zero strikes, Normalize drops both timestamps and the note even though the input
        // carries them.
        var standing = new AccountStandingResponse(0, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, "note");
        Assert.Equal(new AccountStandingResponse(0, null, null, null!), AccountStandingPolicy.Normalize(standing));
    }

    [Fact]
    public void NoteIsCollapsedStrippedOfBidiAndCapped()
    {
        // The bidi override U+202E is removed, the tab and newline fold with the spaces into one
        // space, and the ends are trimmed, leaving "a b".
        Assert.Equal("a b", AccountStandingPolicy.CleanNote("  a \u202e\t\n b  "));
        // A note that holds only whitespace and the bidi mark U+200E cleans to null, not to an
        // empty string.
        Assert.Null(AccountStandingPolicy.CleanNote(" \u200e "));
        // 299 'x' plus one emoji is 301 UTF-16 units; the result stops before the emoji, so its
        // surrogate pair is dropped whole rather than split.
        var capped = AccountStandingPolicy.CleanNote(new string('x', 299) + "\U0001F600");
        Assert.Equal(new string('x', 299), capped);
    }
}

public class StorageCapacityTests
{
    [Fact]
    public void SafetyMarginSaturatesAndRefusesNegative()
    {
        // 16L << 20 is 16,777,216 bytes, the margin that is required even when nothing else is.
        Assert.Equal(16L << 20, StorageCapacity.RequiredWithSafety(0));
        // Adding the margin to long.MaxValue - 1 would overflow, so the sum saturates at
        // long.MaxValue instead of wrapping negative.
        Assert.Equal(long.MaxValue, StorageCapacity.RequiredWithSafety(long.MaxValue - 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => StorageCapacity.RequiredWithSafety(-1));
        // No temp drive has that much free space, so EnsureFree reports the shortfall as an
        // IOException.
        Assert.Throws<IOException>(() => StorageCapacity.EnsureFree(Path.GetTempPath(), long.MaxValue - 1, "the test"));
    }
}

public class DownloadBandwidthLimiterTests
{
    [Fact]
    public async Task LimitedReadsFollowTheRate()
    {
        var limiter = new DownloadBandwidthLimiter(2000);
        var source = new MemoryStream(new byte[600]);
        var buffer = new byte[1000];
        var watch = Stopwatch.StartNew();
        var total = 0;
        int read;
        while ((read = await limiter.ReadAsync(source, buffer, CancellationToken.None)) > 0)
        {
            // The buffer holds 1000 bytes, but at 2000 bytes per second no single read returns
            // more than 200.
            Assert.True(read <= 200);
            total += read;
        }
        Assert.Equal(600, total);
        // 600 bytes at 2000 per second take about 300 ms; the check asks for only half of that, so
        // it tolerates timer jitter but still fails if reads are not slowed at all.
        Assert.True(watch.Elapsed >= TimeSpan.FromMilliseconds(150), watch.Elapsed.ToString());
        Assert.Throws<ArgumentOutOfRangeException>(() => limiter.BytesPerSecond = -1);
    }
}

public class GameRoutePolicyTests
{
    private static readonly GameRoute Barrack = new("barrack", 20001);

    [Fact]
    public void NativeMapNeedsBarrackAndZones()
    {
        // A barrack plus one zone on port 7001 is a valid native map.
        GameRoutePolicy.RequireNativeMap([Barrack, new GameRoute("zone-1", 7001)]);
        Assert.Throws<InvalidDataException>(() => GameRoutePolicy.RequireNativeMap([Barrack]));
        // The same zone on port 6001 is refused, while 7001 above is accepted.
        Assert.Throws<InvalidDataException>(() =>
            GameRoutePolicy.RequireNativeMap([Barrack, new GameRoute("zone-1", 6001)]));
        // Zone names that differ only in case count as duplicates.
        Assert.Throws<InvalidDataException>(() =>
            GameRoutePolicy.RequireNativeMap([Barrack, new GameRoute("zone-a", 7001), new GameRoute("ZONE-A", 7002)]));
        // With directZones, the barrack alone is enough.
        GameRoutePolicy.RequireNativeMap([Barrack], directZones: true);
    }

    [Fact]
    public void DirectNativeNeedsAPublicEndpointAndNoRoutes()
    {
        // A direct-native admission with a public barrack address and an empty route list passes.
        var direct = new SignInResponse("t", DateTimeOffset.UtcNow, [], DirectNative: true,
            NativeBarrackAddress: "8.8.4.4", NativeBarrackPort: 20001);
        GameRoutePolicy.RequireAdmissionTopology(direct);
        Assert.Throws<InvalidDataException>(() =>
            GameRoutePolicy.RequireAdmissionTopology(direct with { NativeBarrackAddress = "192.168.1.2" }));
        Assert.Throws<InvalidDataException>(() =>
            GameRoutePolicy.RequireAdmissionTopology(direct with { DirectNative = false }));
    }
}
