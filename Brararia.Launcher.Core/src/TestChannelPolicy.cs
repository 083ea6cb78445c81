/*
 * Reads and checks a signed test-channel manifest so it can only describe a separate test client
 * built on the live client installed locally. ReadManifestUrl takes the optional pinned channel
 * URL from pin text, and ReadChannel parses channel text into a LegacyManifest plus its [TestBase]
 * record and a SHA-256 of the exact text. RequireIndependentClient then checks the channel against
 * its pin and the server profile: version generation, no delegation or self-update, and gated
 * patch URLs. RequireSameLiveBase compares the recorded live base with the installed version and
 * live list. StrictSection is the shared reader for sections that must hold exactly a given key
 * set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Brararia.Launcher.Core
{
    /// <summary>
    /// LiveListPayloadSha256 is lowercase hex, as enforced by ReadChannel. PeakStagingBytes is
    /// between 0 and MaximumPeakStagingBytes.
    /// </summary>
    public sealed record TestBase(
        uint LiveVersion,
        string LiveListPayloadSha256,
        long PeakStagingBytes);

    /// <summary>
    /// PayloadSha256 is the lowercase hex SHA-256 of the UTF-8 channel text exactly as given.
    /// </summary>
    public sealed record TestChannelSnapshot(
        LegacyManifest Channel,
        TestBase Base,
        string PayloadSha256);

    public sealed record TestLiveList(
        ClientFileBaseline List,
        string PayloadSha256);

    public static class TestChannelPolicy
    {
        /// <summary>
        /// This is 68,719,476,736 bytes.
        /// </summary>
        public const long MaximumPeakStagingBytes = 64L << 30; // 64 GiB

        public static Uri? ReadManifestUrl(string pinText)
        {
            Dictionary<string, string>? pin = StrictSection(
                pinText,
                "TestChannel",
                ["ManifestUrl"],
                required: false);
            // With no [TestChannel] section there is no pinned test channel, which is not an
            // error.
            if (pin is null)
            {
                return null;
            }
            // StrictSection guarantees ManifestUrl is present and non-empty, so the indexer cannot
            // miss here.
            if (!Uri.TryCreate(pin["ManifestUrl"], UriKind.Absolute, out Uri? manifestUrl)
                || !TestChannelTrust.IsManifestUrl(manifestUrl))
            {
                throw new InvalidDataException(
                    "The signed BrarariaTest pin names an untrusted test channel.");
            }
            return manifestUrl;
        }

        public static TestChannelSnapshot ReadChannel(string channelText)
        {
            ArgumentNullException.ThrowIfNull(channelText);
            LegacyManifest manifest = LegacyManifest.Parse(channelText);
            Dictionary<string, string> baseInfo = StrictSection(
                channelText,
                "TestBase",
                ["LiveVersion", "LiveListPayloadSha256", "PeakStagingBytes"],
                required: true)!;
            uint liveVersion = LegacyManifest.ParseVersion(
                baseInfo["LiveVersion"],
                "[TestBase] LiveVersion");
            string listDigest = baseInfo["LiveListPayloadSha256"];
            // Only lowercase hex is accepted, which is stricter than SignedChannel.IsSha256. The
            // digest must then match RequireSameLiveBase's ordinal comparison exactly.
            if (listDigest.Length is not 64 || !listDigest.All(static c =>
                    c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                throw new InvalidDataException(
                    "[TestBase] LiveListPayloadSha256 is invalid.");
            }
            // NumberStyles.None allows digits only, so a sign, spaces or separators fail. A value
            // that overflows long also fails TryParse.
            if (!long.TryParse(
                    baseInfo["PeakStagingBytes"],
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long peakStagingBytes) ||
                peakStagingBytes is < 0 or > MaximumPeakStagingBytes)
            {
                throw new InvalidDataException(
                    "[TestBase] PeakStagingBytes is invalid.");
            }
            // The hash covers the text before any line-ending normalization, so the same content
            // with CRLF and with LF gives different digests.
            string payloadSha = Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(channelText)));
            return new TestChannelSnapshot(
                manifest,
                new TestBase(liveVersion, listDigest, peakStagingBytes),
                payloadSha);
        }

        public static void RequireIndependentClient(
            LauncherServerProfile profile,
            LegacyManifest pin,
            TestChannelSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(profile);
            ArgumentNullException.ThrowIfNull(pin);
            ArgumentNullException.ThrowIfNull(snapshot);
            LegacyManifest channel = snapshot.Channel;

            LauncherServerProfilePolicy.RequireManifest(profile, pin);
            LauncherServerProfilePolicy.RequireManifest(profile, channel);
            // Equals also treats two null admission URIs as the same service.
            if (!Equals(pin.AdmissionBaseUri, channel.AdmissionBaseUri))
            {
                throw new InvalidDataException(
                    "The BrarariaTest channel and its pin name different admission services.");
            }
            // A null pin endpoint is refused explicitly, since Equals would otherwise accept null
            // on both sides.
            if (pin.ConnectionCheckEndpoint is null ||
                !Equals(pin.ConnectionCheckEndpoint, channel.ConnectionCheckEndpoint))
            {
                throw new InvalidDataException(
                    "The BrarariaTest channel has no native endpoint pin or a different one.");
            }
            // Both versions need top byte 0x02, and the minimum must have a zero low byte. Both
            // must also share the upper 24 bits. For example, minimum 0x02000300 with latest
            // 0x020003FF passes, but latest 0x02000400 fails.
            if ((channel.MinimumVersion & 0xff000000u) is not 0x02000000u ||
                (channel.LatestVersion & 0xff000000u) is not 0x02000000u ||
                !IsGenerationBase(channel.MinimumVersion) ||
                channel.LatestVersion >> 8 != channel.MinimumVersion >> 8)
            {
                throw new InvalidDataException(
                    "The BrarariaTest channel is not one 0x02 test generation.");
            }
            if ((snapshot.Base.LiveVersion & 0xff000000u) is not 0x01000000u)
            {
                throw new InvalidDataException(
                    "The BrarariaTest generation is not based on a live client version.");
            }
            if (channel.IpfDeltaManifestUri is not null ||
                channel.IpfBootstrapBridgeUri is not null ||
                channel.SelfUpdate is not null)
            {
                throw new InvalidDataException(
                    "The BrarariaTest channel may not delegate or update the launcher.");
            }
            // The same path must be pinned in both the SHA-256 and the MD5 integrity maps.
            if (!channel.Integrity.ContainsKey("release/ge.exe") ||
                !channel.IntegrityMd5.ContainsKey("release/ge.exe"))
            {
                throw new InvalidDataException(
                    "The BrarariaTest channel does not pin its game executable.");
            }
            // Host comparison uses the IDN form and ignores case. The port must be the default and
            // the path must equal PatchPrefix exactly, not merely start with it.
            if (channel.PatchBaseUri.Scheme != Uri.UriSchemeHttps
                || !channel.PatchBaseUri.IdnHost.Equals(
                    TestChannelTrust.GatedHost,
                    StringComparison.OrdinalIgnoreCase)
                || !channel.PatchBaseUri.IsDefaultPort
                || channel.PatchBaseUri.AbsolutePath is not TestChannelTrust.PatchPrefix)
            {
                throw new InvalidDataException(
                    "The BrarariaTest channel's patches are outside the gated prefix.");
            }
            foreach (PatchDescriptor patch in channel.BuildPlan(channel.MinimumVersion))
            {
                // Each planned patch, starting from MinimumVersion, must pass the gate check and
                // carry a digest.
                if (!TestChannelTrust.IsGated(patch.Url) || patch.Sha256 is null)
                {
                    throw new InvalidDataException(
                        "A BrarariaTest patch is outside the gated prefix or unsigned.");
                }
            }
        }

        public static bool IsGenerationBase(uint version)
        {
            // For example, 0x02000300 is a base; 0x02000301 and 0x01000300 are not.
            return (version & 0xff000000u) == 0x02000000u && (version & 0xff) == 0;
        }

        public static void RequireSameLiveBase(
            TestChannelSnapshot snapshot,
            uint liveInstalled,
            TestLiveList liveList)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            ArgumentNullException.ThrowIfNull(liveList);
            // The snapshot's recorded live version, the live list's version and the installed
            // version must all agree. The live list's digest must also match ordinally.
            if (snapshot.Base.LiveVersion != liveInstalled
                || liveList.List.Version != liveInstalled
                || !snapshot.Base.LiveListPayloadSha256.Equals(
                    liveList.PayloadSha256,
                    StringComparison.Ordinal))
            {
                throw new TestClientException(
                    TestClientCodes.Rebuilding,
                    $"The BrarariaTest generation is built on 0x{snapshot.Base.LiveVersion:x8}; " +
                    $"this PC has Brararia 0x{liveInstalled:x8}.",
                    null);
            }
        }

        internal static Dictionary<string, string>? StrictSection(
            string text,
            string section,
            string[] keys,
            bool required)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int count = 0;
            bool inside = false;
            // After CRLF is normalized, Trim also removes any stray carriage return.
            foreach (string rawLine in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length is 0 || line.StartsWith(';') || line.StartsWith('#'))
                {
                    continue;
                }
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // Section names match case-insensitively. Each matching header is counted, so
                    // a repeated section fails the final check.
                    inside = line[1..^1].Trim().Equals(
                        section,
                        StringComparison.OrdinalIgnoreCase);
                    if (inside)
                    {
                        count++;
                    }
                    continue;
                }
                if (!inside)
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                // An index of zero means an empty key, and -1 means no '='. Both are rejected,
                // including a malformed header line inside the section.
                if (equals <= 0)
                {
                    throw new InvalidDataException("[" + section + "] has an invalid line.");
                }
                string key = line[..equals].Trim();
                string value = line[(equals + 1)..].Trim();
                // Keys are case-sensitive. Values must be 1 to 2048 characters after trimming.
                if (!keys.Contains(key, StringComparer.Ordinal)
                    || !result.TryAdd(key, value)
                    || value.Length is 0 or > 2048)
                {
                    throw new InvalidDataException(
                        "[" + section + "] has an unknown, repeated or empty key.");
                }
            }
            if (count is 0)
            {
                if (required)
                {
                    throw new InvalidDataException(
                        "The signed BrarariaTest channel has no [" + section + "].");
                }
                return null;
            }
            // The result must hold every listed key, so an optional section that is present must
            // still be complete.
            if (count is not 1 || result.Count != keys.Length)
            {
                throw new InvalidDataException("[" + section + "] is incomplete or repeated.");
            }
            return result;
        }
    }
}
