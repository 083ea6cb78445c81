/*
 * Turns the update channel's INI text into a validated view of patch versions, patch digests and
 * optional service endpoints, then works out which patch files an installed version needs. Parse
 * checks each section it reads and throws InvalidDataException on the first bad, missing or
 * duplicate value, so a constructed instance has already passed those checks. Patch versions are
 * 0x-prefixed hexadecimal uints. Each numbered patch carries an MD5 that goes into its file name
 * and may also carry a SHA-256 digest. BuildPlan, GetPatch and TryGetPatch read only the version
 * bounds, the two digest maps and PatchBaseUri.
 */
using System.Globalization;
using System.IO;

namespace Brararia.Launcher.Core;

public sealed class LegacyManifest
{
    /// <summary>
    /// MD5 hex per patch version, lowercased, taken from the 0x-keyed entries of [Patch]. A version
    /// is downloadable only if it appears here.
    /// </summary>
    private readonly Dictionary<uint, string> _hashes;
    /// <summary>
    /// Optional SHA-256 hex per patch version from [SHA256]. A patch without an entry still
    /// resolves, with a null digest.
    /// </summary>
    private readonly Dictionary<uint, string> _sha256;
    public uint LatestVersion { get; }
    /// <summary>
    /// Lowest installed version BuildPlan accepts. Parse guarantees it is not above LatestVersion.
    /// </summary>
    public uint MinimumVersion { get; }
    /// <summary>
    /// Always ends in '/', so patch names resolve beneath it as an extra path segment.
    /// </summary>
    public Uri PatchBaseUri { get; }
    public Dictionary<string, string> Links { get; }
    public SelfUpdateDescriptor? SelfUpdate { get; }
    public Uri? AdmissionBaseUri { get; }
    /// <summary>
    /// True when [Admission] Enabled is 1 or absent; only an explicit 0 disables it.
    /// </summary>
    public bool AdmissionEnabled { get; }
    public IReadOnlyDictionary<string, string> Integrity { get; }
    public IReadOnlyDictionary<string, string> IntegrityMd5 { get; }
    public string? RelocationClientXmlSha256 { get; }
    public Uri? IpfDeltaManifestUri { get; }
    public Uri? IpfBootstrapBridgeUri { get; }
    public GameConnectionEndpoint? ConnectionCheckEndpoint { get; }

    private LegacyManifest(uint latest, uint minimum, Uri domain,
        Dictionary<uint, string> hashes, Dictionary<uint, string> sha256,
        Dictionary<string, string> links,
        SelfUpdateDescriptor? selfUpdate,
        Dictionary<string, string> integrity,
        Dictionary<string, string> integrityMd5,
        Uri? admissionBaseUri,
        bool admissionEnabled,
        string? relocationClientXmlSha256,
        Uri? ipfDeltaManifestUri,
        GameConnectionEndpoint? connectionCheckEndpoint,
        Uri? ipfBootstrapBridgeUri)
    {
        LatestVersion = latest;
        MinimumVersion = minimum;
        PatchBaseUri = domain;
        _hashes = hashes;
        _sha256 = sha256;
        Links = links;
        SelfUpdate = selfUpdate;
        Integrity = integrity;
        IntegrityMd5 = integrityMd5;
        AdmissionBaseUri = admissionBaseUri;
        AdmissionEnabled = admissionEnabled;
        RelocationClientXmlSha256 = relocationClientXmlSha256;
        IpfDeltaManifestUri = ipfDeltaManifestUri;
        IpfBootstrapBridgeUri = ipfBootstrapBridgeUri;
        ConnectionCheckEndpoint = connectionCheckEndpoint;
    }

    /// <summary>
    /// Validates sections in a fixed order and stops at the first failure. [Patch] Version,
    /// VersionLimit and Domain are required. SelfUpdate, Admission, Relocation, IPFDelta, IPFBridge
    /// and ConnectionCheck are each checked only when present. Integrity and IntegrityMD5 are read
    /// last, while the result is being built.
    /// </summary>
    public static LegacyManifest Parse(string text)
    {
        var ini = IniDocument.Parse(text);
        // Reads a digest section that may name only release/ge.exe, with backslashes accepted as
        // separators. It returns that path mapped to its lowercased hex digest of the given
        // length: 64 for SHA-256, 32 for MD5. A section with no entries yields an empty map.
        Dictionary<string, string> ReadIntegrity(string section, int length)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in ini.GetSection(section))
            {
                // Normalizing first means release\ge.exe and release/ge.exe become the same key.
                var rel = pair.Key.Replace('\\', '/');
                if (!rel.Equals("release/ge.exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"[{section}] may contain only release/ge.exe.");
                _ = SafePaths.Resolve(Path.GetTempPath(), rel);
                // Requires the exact length and hex-only characters. Letter case is accepted here
                // and normalized below.
                if (pair.Value.Length != length || !pair.Value.All(Uri.IsHexDigit))
                    throw new InvalidDataException($"Invalid [{section}] digest for {rel}.");
                // The map ignores case, so spellings such as release/ge.exe and RELEASE\GE.EXE
                // collide here and are rejected.
                if (!result.TryAdd(rel, pair.Value.ToLowerInvariant()))
                    throw new InvalidDataException($"Duplicate [{section}] entry for {rel}.");
            }
            return result;
        }
        // Both bounds go through ParseVersion, so each must be written as 0x-prefixed hex, for
        // example 0x1F for 31.
        uint latest = ParseVersion(ini.Get("Patch", "Version"), "[Patch] Version");
        uint minimum = ParseVersion(ini.Get("Patch", "VersionLimit"), "[Patch] VersionLimit");
        // Equal bounds are allowed; BuildPlan then accepts only that single installed version.
        if (minimum > latest) throw new InvalidDataException("Patch VersionLimit exceeds Version.");
        // Domain must be an absolute http or https URL with no user info, query or fragment,
        // because patch file names are appended to it by relative URI resolution.
        if (!Uri.TryCreate(ini.Get("Patch", "Domain") ?? throw new InvalidDataException("Missing [Patch] Domain."), UriKind.Absolute, out var domain) ||
            domain.Scheme is not ("http" or "https") || domain.UserInfo.Length != 0 || domain.Query.Length != 0 || domain.Fragment.Length != 0)
            throw new InvalidDataException("Patch Domain must be an absolute HTTP(S) directory URL.");
        if (!domain.AbsolutePath.EndsWith('/'))
            domain = new Uri(domain.AbsoluteUri + "/");
        var md5 = new Dictionary<uint, string>();
        foreach (var pair in ini.GetSection("Patch"))
        {
            // Non-numbered keys such as Version, VersionLimit and Domain share this section and
            // are skipped by the prefix test.
            if (!pair.Key.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) continue;
            var version = ParseVersion(pair.Key, "patch version key");
            if (!LegacyHash.IsValid(pair.Value))
                throw new InvalidDataException($"Invalid MD5 for patch {pair.Key}.");
            // Different spellings of one number, such as 0x10 and 0x0010, parse to the same
            // version and are rejected as duplicates.
            if (!md5.TryAdd(version, pair.Value.ToLowerInvariant()))
                throw new InvalidDataException($"Duplicate numeric patch version {pair.Key}.");
        }
        var links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every section with a url value becomes a link keyed by the section name. The map ignores
        // case, so section names differing only in case share one link and the later one wins.
        foreach (var section in ini.SectionNames)
        {
            var url = ini.Get(section, "url");
            if (url != null) links[section] = url;
        }
        var digests = new Dictionary<uint, string>();
        // Unlike [Patch], every key here must be a version. A digest may exist for a version that
        // has no MD5, but TryGetPatch uses it only when the MD5 is present.
        foreach (var pair in ini.GetSection("SHA256"))
        {
            var version = ParseVersion(pair.Key, "SHA256 version key");
            if (pair.Value.Length != 64 || !pair.Value.All(Uri.IsHexDigit))
                throw new InvalidDataException($"Invalid SHA256 for patch {pair.Key}.");
            if (!digests.TryAdd(version, pair.Value.ToLowerInvariant()))
                throw new InvalidDataException($"Duplicate numeric SHA256 version {pair.Key}.");
        }
        SelfUpdateDescriptor? selfUpdate = null;
        // The section is optional, but once present its Version, HTTPS Url and 64-character SHA256
        // are all required.
        if (ini.SectionNames.Contains("SelfUpdate", StringComparer.OrdinalIgnoreCase))
        {
            if (!Version.TryParse(ini.Get("SelfUpdate", "Version"), out var version) || version.Major < 0 || version.Minor < 0)
                throw new InvalidDataException("Invalid [SelfUpdate] Version.");
            if (!Uri.TryCreate(ini.Get("SelfUpdate", "Url"), UriKind.Absolute, out var url) ||
                url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0)
                throw new InvalidDataException("[SelfUpdate] Url must use HTTPS without embedded credentials.");
            // A missing SHA256 becomes empty and fails the length test below with the same error
            // as a malformed one.
            var hash = ini.Get("SelfUpdate", "SHA256") ?? "";
            if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid [SelfUpdate] SHA256.");
            selfUpdate = new SelfUpdateDescriptor(version, url, hash.ToLowerInvariant());
        }
        Uri? admissionBaseUri = null;
        var admissionEnabled = ini.Get("Admission", "Enabled");
        // Only the exact strings 0 and 1 are allowed. An absent key is valid and later counts as
        // enabled.
        if (admissionEnabled is not null && admissionEnabled is not ("0" or "1"))
            throw new InvalidDataException("[Admission] Enabled must be 0 or 1.");
        var admissionBase = ini.Get("Admission", "BaseUrl");
        // The URL must be absolute, is passed to SignedChannel.RequireHttps, and may not carry a
        // query.
        if (admissionBase is not null)
        {
            if (!Uri.TryCreate(admissionBase, UriKind.Absolute, out admissionBaseUri))
                throw new InvalidDataException("Invalid [Admission] BaseUrl.");
            SignedChannel.RequireHttps(admissionBaseUri, "Admission base URL");
            if (admissionBaseUri.Query.Length != 0)
                throw new InvalidDataException("Admission base URL cannot contain a query.");
        }
        var clientXml = ini.Get("Relocation", "ClientXmlSha256");
        // Optional 64-character hex digest, lowercased when the manifest is built.
        if (clientXml is not null && (clientXml.Length != 64 || !clientXml.All(Uri.IsHexDigit)))
            throw new InvalidDataException("Invalid [Relocation] ClientXmlSha256.");
        Uri? ipfDeltaManifestUri = null;
        // When present, the section must hold exactly one entry, ManifestUrl, so an extra key is
        // an error rather than being ignored.
        if (ini.SectionNames.Contains("IPFDelta", StringComparer.OrdinalIgnoreCase))
        {
            var section = ini.GetSection("IPFDelta");
            if (section.Count != 1 || !section.TryGetValue("ManifestUrl", out var value) ||
                !Uri.TryCreate(value, UriKind.Absolute, out ipfDeltaManifestUri))
                throw new InvalidDataException("[IPFDelta] must contain one absolute ManifestUrl.");
            SignedChannel.RequireHttps(ipfDeltaManifestUri, "IPF delta manifest URL");
            if (ipfDeltaManifestUri.Query.Length != 0)
                throw new InvalidDataException("IPF delta manifest URL cannot contain a query.");
        }
        Uri? ipfBootstrapBridgeUri = null;
        // Applies the same single-entry rule and URL checks as [IPFDelta].
        if (ini.SectionNames.Contains("IPFBridge", StringComparer.OrdinalIgnoreCase))
        {
            var section = ini.GetSection("IPFBridge");
            if (section.Count != 1 || !section.TryGetValue("ManifestUrl", out var value) ||
                !Uri.TryCreate(value, UriKind.Absolute, out ipfBootstrapBridgeUri))
                throw new InvalidDataException("[IPFBridge] must contain one absolute ManifestUrl.");
            SignedChannel.RequireHttps(ipfBootstrapBridgeUri, "IPF bootstrap bridge URL");
            if (ipfBootstrapBridgeUri.Query.Length != 0)
                throw new InvalidDataException("IPF bootstrap bridge URL cannot contain a query.");
        }
        GameConnectionEndpoint? connectionCheckEndpoint = null;
        if (ini.SectionNames.Contains("ConnectionCheck", StringComparer.OrdinalIgnoreCase))
        {
            var section = ini.GetSection("ConnectionCheck");
            // Requires exactly two entries, Host and BarrackPort. NumberStyles.None accepts digits
            // only, so 2000 passes while +2000, -1 or a value with spaces is rejected; numbers
            // above int.MaxValue also fail.
            if (section.Count != 2 || !section.TryGetValue("Host", out var host) ||
                !section.TryGetValue("BarrackPort", out var port) ||
                !int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var barrackPort))
                throw new InvalidDataException("[ConnectionCheck] must contain a game Host and numeric BarrackPort.");
            // Endpoint validation happens in the GameConnectionEndpoint constructor. Its
            // ArgumentException is rewrapped so callers see a single manifest error type.
            try { connectionCheckEndpoint = new GameConnectionEndpoint(host, barrackPort, "Barrack"); }
            catch (ArgumentException ex) { throw new InvalidDataException("[ConnectionCheck] contains an invalid game endpoint.", ex); }
        }
        // ReadIntegrity runs here, after all other sections have passed, and admissionEnabled !=
        // "0" turns a missing key into true.
        return new LegacyManifest(latest, minimum, domain, md5, digests, links, selfUpdate,
            ReadIntegrity("Integrity", 64), ReadIntegrity("IntegrityMD5", 32), admissionBaseUri,
            admissionEnabled != "0", clientXml?.ToLowerInvariant(),
            ipfDeltaManifestUri, connectionCheckEndpoint, ipfBootstrapBridgeUri);
    }

    /// <summary>
    /// Returns one descriptor per version from installedVersion + 1 through LatestVersion, in
    /// order; an up-to-date install gets an empty list. Versions below MinimumVersion or above
    /// LatestVersion throw, and any gap in the numbered patches throws through GetPatch, so no
    /// partial plan is ever returned. Example: installed 0x10 with latest 0x12 gives patches 0x11
    /// and 0x12.
    /// </summary>
    public IReadOnlyList<PatchDescriptor> BuildPlan(uint installedVersion)
    {
        if (installedVersion < MinimumVersion)
            throw new InvalidDataException($"Installed version 0x{installedVersion:x8} predates minimum 0x{MinimumVersion:x8}. A compatible full client is required.");
        if (installedVersion > LatestVersion)
            throw new InvalidDataException($"Installed version 0x{installedVersion:x8} is newer than this update channel.");
        List<PatchDescriptor> plan = new();
        // The counter is ulong so that a LatestVersion of uint.MaxValue ends the loop at 2^32
        // instead of wrapping to 0 and never finishing.
        for (ulong version = installedVersion + 1ul; version <= LatestVersion; version++)
            plan.Add(GetPatch((uint)version));
        return plan;
    }

    /// <summary>
    /// Throwing counterpart of TryGetPatch, used by BuildPlan so that a missing version aborts the
    /// whole plan.
    /// </summary>
    public PatchDescriptor GetPatch(uint version)
    {
        if (version > LatestVersion)
            throw new InvalidDataException($"Patch 0x{version:x8} is newer than this update channel.");
        if (!TryGetPatch(version, out PatchDescriptor? patch))
            throw new InvalidDataException($"Update channel is missing patch 0x{version:x8}; no files were changed.");
        return patch!;
    }

    /// <summary>
    /// Fails for versions above LatestVersion or without an MD5. Versions below MinimumVersion are
    /// not rejected here.
    /// </summary>
    public bool TryGetPatch(uint version, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PatchDescriptor? patch)
    {
        patch = null;
        if (version > LatestVersion || !_hashes.TryGetValue(version, out var hash)) return false;
        // The name combines the zero-padded lowercase version with the MD5: version 0x1A with hash
        // abc gives 0x0000001a-abc.bin, resolved under PatchBaseUri.
        string name = $"0x{version:x8}-{hash}.bin";
        // A missing SHA-256 leaves sha null, and the descriptor is still created.
        _sha256.TryGetValue(version, out var sha);
        patch = new PatchDescriptor(version, hash, new Uri(PatchBaseUri, name), name, sha);
        return true;
    }

    /// <summary>
    /// Trims the value, then requires a 0x or 0X prefix followed by hex that fits a uint. So 0x1F
    /// gives 31, while 1F, 0x and 0x100000000 all throw with the label in the message.
    /// </summary>
    public static uint ParseVersion(string? value, string label)
    {
        string? trimmed = value?.Trim();
        if (trimmed is null || !trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
            !uint.TryParse(trimmed.AsSpan(2), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out uint result))
            throw new InvalidDataException($"Invalid or missing {label}; expected 0x-prefixed game patch version.");
        return result;
    }
}
