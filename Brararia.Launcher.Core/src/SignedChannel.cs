/*
 * Downloads signed update manifests over HTTPS, checks their Ed25519 envelope signature and, for
 * channel manifests, validates the payload before parsing it into a LegacyManifest. FetchTextAsync
 * streams the body through FetchEnvelopeAsync, capped at 4 MiB, then hands it to VerifyEnvelope,
 * which first checks the signature in VerifySignedPayload and then the client ID, HTTPS URLs and
 * SHA-256 coverage in ValidatePayload. The chain methods start from an already fetched root and
 * fetch at most one delegated child or one bootstrap bridge. That manifest must not delegate
 * further, must line up with the root's version range, and must repeat the root's operational
 * settings. Retryable failures in either fetch loop are retried three times after the first
 * attempt, with delays from TransientHttp.
 */
using System.IO;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Brararia.Launcher.Core;

public sealed partial class SignedChannel
{
    /// <summary>
    /// 4 MiB is 4,194,304 bytes. The same limit is applied to the declared Content-Length, to the
    /// bytes actually streamed and to any envelope given to VerifyEnvelope.
    /// </summary>
    public const int MaximumEnvelopeBytes = 4 * 1024 * 1024;
    private readonly HttpClient _http;

    public SignedChannel(HttpClient httpClient)
    {
        // Every request goes through this one client, so redirect handling and timeouts come from
        // how the caller configured it.
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<LegacyManifest> FetchAsync(
        Uri url,
        string publicKeyPem,
        string clientId,
        CancellationToken cancellationToken = default)
    {
        // The text returned here has already passed signature and payload validation, so Parse
        // only sees verified content.
        string payload = await FetchTextAsync(url, publicKeyPem, clientId, cancellationToken)
            .ConfigureAwait(false);
        return LegacyManifest.Parse(payload);
    }

    public async Task<IReadOnlyList<LegacyManifest>> FetchChainAsync(
        Uri rootUri,
        string publicKeyPem,
        string clientId,
        CancellationToken cancellationToken = default)
    {
        LegacyManifest root = await FetchAsync(rootUri, publicKeyPem, clientId, cancellationToken)
            .ConfigureAwait(false);
        // The root is fetched and verified first, so its delegation URIs come from signed content
        // before any child is requested.
        return await FetchChainFromRootAsync(
                rootUri,
                root,
                publicKeyPem,
                clientId,
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<LegacyManifest>> FetchChainFromRootAsync(
        Uri rootUri,
        LegacyManifest root,
        string publicKeyPem,
        string clientId,
        CancellationToken cancellationToken = default)
    {
        // The root may come from the caller rather than from FetchChainAsync, so its URL is held
        // to the HTTPS rule here as well.
        RequireHttps(rootUri, "Root manifest URL");
        Uri? childUri = root.IpfDeltaManifestUri;
        if (childUri is null)
        {
            // A root with no delegation is a one-element chain.
            return [root];
        }
        if (childUri.Equals(rootUri))
        {
            throw new InvalidDataException("IPF delta delegation cannot reference the root manifest itself.");
        }

        LegacyManifest child = await FetchAsync(
                childUri,
                publicKeyPem,
                clientId,
                cancellationToken)
            .ConfigureAwait(false);
        // Delegation is one level deep: a child that names its own child or bridge is rejected, so
        // the chain never has more than two manifests.
        if (child.IpfDeltaManifestUri is not null || child.IpfBootstrapBridgeUri is not null)
        {
            throw new InvalidDataException("IPF update delegation may contain only one child channel.");
        }
        // The child must start exactly where the root ends and may not go backwards. For example,
        // if the root's LatestVersion is 0x200, the child's MinimumVersion must be 0x200 and its
        // LatestVersion at least 0x200.
        if (child.MinimumVersion != root.LatestVersion || child.LatestVersion < root.LatestVersion)
        {
            throw new InvalidDataException("IPF child channel does not continue the bootstrap version exactly.");
        }
        RequireOperationalAgreement(root, child, "IPF child channel");
        return [root, child];
    }

    public async Task<LegacyManifest> FetchBootstrapBridgeAsync(
        Uri rootUri,
        LegacyManifest root,
        string publicKeyPem,
        string clientId,
        CancellationToken cancellationToken = default)
    {
        RequireHttps(rootUri, "Root manifest URL");
        // Calling this on a root without a bridge URI is an error rather than a null result.
        Uri bridgeUri = root.IpfBootstrapBridgeUri
            ?? throw new InvalidDataException("The root channel has no compact bootstrap bridge.");
        // The bridge must be a third, distinct address. Equals with a null IpfDeltaManifestUri is
        // simply false, so a root without a child still passes.
        if (bridgeUri.Equals(rootUri) || bridgeUri.Equals(root.IpfDeltaManifestUri))
        {
            throw new InvalidDataException("Compact bootstrap bridge cannot reference the root or child channel.");
        }
        LegacyManifest bridge = await FetchAsync(
                bridgeUri,
                publicKeyPem,
                clientId,
                cancellationToken)
            .ConfigureAwait(false);
        if (bridge.IpfDeltaManifestUri is not null || bridge.IpfBootstrapBridgeUri is not null)
        {
            throw new InvalidDataException("Compact bootstrap bridge cannot delegate another channel.");
        }
        // Unlike the child, the bridge must have exactly the root's MinimumVersion and
        // LatestVersion.
        if (bridge.MinimumVersion != root.MinimumVersion || bridge.LatestVersion != root.LatestVersion)
        {
            throw new InvalidDataException("Compact bootstrap bridge must cover the exact bootstrap version range.");
        }
        // The bridge cannot point patch downloads at a different directory from the root.
        if (bridge.PatchBaseUri != root.PatchBaseUri)
        {
            throw new InvalidDataException("Compact bootstrap bridge changed the approved patch directory.");
        }
        RequireOperationalAgreement(root, bridge, "Compact bootstrap bridge");
        return bridge;
    }

    private static void RequireOperationalAgreement(
        LegacyManifest root,
        LegacyManifest channel,
        string label)
    {
        // Admission, integrity digests, the relocation hash and the connection-check endpoint must
        // all be equal. A delegated channel therefore changes only its own patch list and version
        // range.
        if (root.SelfUpdate != channel.SelfUpdate
            || root.AdmissionEnabled != channel.AdmissionEnabled
            || !Equals(root.AdmissionBaseUri, channel.AdmissionBaseUri)
            || !SameDigests(root.Integrity, channel.Integrity)
            || !SameDigests(root.IntegrityMd5, channel.IntegrityMd5)
            || !string.Equals(
                root.RelocationClientXmlSha256,
                channel.RelocationClientXmlSha256,
                StringComparison.Ordinal)
            || !Equals(root.ConnectionCheckEndpoint, channel.ConnectionCheckEndpoint))
        {
            throw new InvalidDataException(label + " operational settings differ from the bootstrap channel.");
        }
        // This applies only when the root has a patch at this version. The channel must then have
        // an equal descriptor; if it lacks one or has a different one, it is rejected.
        if (root.TryGetPatch(0x0100011Au, out PatchDescriptor rootPatch)
            && (!channel.TryGetPatch(0x0100011Au, out PatchDescriptor channelPatch)
                || rootPatch != channelPatch))
        {
            throw new InvalidDataException(label + " must retain the bootstrap executable repair package metadata.");
        }
    }

    private static bool SameDigests(
        IReadOnlyDictionary<string, string> first,
        IReadOnlyDictionary<string, string> second)
    {
        // Equal counts plus every key of first found in second with an ordinally equal value means
        // both maps hold the same pairs. Key lookup uses second's comparer.
        return first.Count == second.Count && first.All(item =>
            second.TryGetValue(item.Key, out string? value) &&
                string.Equals(item.Value, value, StringComparison.Ordinal));
    }

    public async Task<string> FetchTextAsync(
        Uri url,
        string publicKeyPem,
        string clientId,
        CancellationToken cancellationToken = default)
    {
        // The check runs once before the loop, because the URL does not change between attempts.
        RequireHttps(url, "Manifest URL");
        int retries = 0;
        while (true)
        {
            try
            {
                byte[] envelope = await FetchEnvelopeAsync(url, cancellationToken).ConfigureAwait(false);
                // A signature or validation failure throws InvalidDataException. It is retried
                // only if TransientHttp.IsRetryable says so.
                return VerifyEnvelope(envelope, publicKeyPem, clientId);
            }
            catch (Exception ex) when (TransientHttp.IsRetryable(ex, cancellationToken))
            {
                // Trace: attempt 1 fails with retries 0, so it waits and sets retries to 1.
                // Attempts 2 and 3 do the same, reaching 3. A fourth failure rethrows the original
                // exception, so there are four attempts in all. Non-retryable exceptions skip this
                // block and propagate at once.
                if (retries >= 3)
                    TransientHttp.RethrowOriginal(ex);
                await TransientHttp.DelayAsync(retries, cancellationToken).ConfigureAwait(false);
            }
            retries++;
        }
    }

    public async Task<string> FetchSignedPayloadAsync(
        Uri url,
        string publicKeyPem,
        CancellationToken cancellationToken = default)
    {
        // Only the signature is checked on this path: no client ID, URL or digest checks from
        // ValidatePayload.
        return (await FetchSignedEnvelopeAsync(url, publicKeyPem, cancellationToken)
            .ConfigureAwait(false)).Payload;
    }

    internal async Task<(byte[] Envelope, string Payload)> FetchSignedEnvelopeAsync(
        Uri url,
        string publicKeyPem,
        CancellationToken cancellationToken = default)
    {
        RequireHttps(url, "Signed file URL");
        int retries = 0;
        while (true)
        {
            try
            {
                byte[] envelope = await FetchEnvelopeAsync(url, cancellationToken).ConfigureAwait(false);
                // The raw envelope bytes are returned alongside the verified payload, so the
                // caller can keep the exact signed file.
                string payload = VerifySignedPayload(envelope, publicKeyPem);
                return (envelope, payload);
            }
            catch (Exception ex) when (TransientHttp.IsRetryable(ex, cancellationToken))
            {
                if (retries >= 3)
                    TransientHttp.RethrowOriginal(ex);
                await TransientHttp.DelayAsync(retries, cancellationToken).ConfigureAwait(false);
            }
            retries++;
        }
    }

    private async Task<byte[]> FetchEnvelopeAsync(
        Uri url,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http.GetAsync(
            url,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // The URI recorded on the response's request is checked, falling back to url. This holds a
        // redirect target to the same HTTPS rule as the original address.
        RequireHttps(response.RequestMessage?.RequestUri ?? url, "Manifest redirect URL");
        response.EnsureSuccessStatusCode();
        // A declared oversize body is rejected before any of it is read. Bodies with no
        // Content-Length are caught by the loop limit below.
        if (response.Content.Headers.ContentLength is > MaximumEnvelopeBytes)
        {
            throw new InvalidDataException("Signed update manifest exceeds 4 MiB.");
        }
        Stream networkInput;
        try
        {
            networkInput = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            // Network IOExceptions are wrapped as NetworkReadException so they can be told apart
            // from content errors, which are InvalidDataException.
            throw new NetworkReadException(ex);
        }
        await using Stream input = networkInput;
        using var output = new MemoryStream();
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            int count;
            try
            {
                count = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new NetworkReadException(ex);
            }
            if (count == 0) break;
            // The limit is checked before writing. For example, with 4 MiB minus 10 bytes already
            // buffered, another 64 KiB read throws instead of growing the buffer.
            if (output.Length + count > MaximumEnvelopeBytes)
            {
                throw new InvalidDataException("Signed update manifest exceeds 4 MiB.");
            }
            output.Write(buffer, 0, count);
        }
        // A body shorter or longer than its declared length is reported as a network read error,
        // not as a bad manifest.
        if (response.Content.Headers.ContentLength is long exactLength &&
            output.Length != exactLength)
        {
            throw new NetworkReadException(
                new IOException("Signed update manifest response was truncated."));
        }
        return output.ToArray();
    }

    public static string VerifyEnvelope(
        ReadOnlySpan<byte> envelope,
        string publicKeyPem,
        string clientId)
    {
        // An empty envelope is refused here, before JSON parsing.
        if (envelope.Length is 0 || envelope.Length > MaximumEnvelopeBytes)
        {
            throw new InvalidDataException("Signed update manifest has an invalid size.");
        }
        if (string.IsNullOrWhiteSpace(clientId))
        {
            throw new ArgumentException("Client ID is required.", nameof(clientId));
        }
        // The signature is checked before the payload is parsed, so ValidatePayload only reads
        // signed text.
        string payload = VerifySignedPayload(envelope, publicKeyPem);
        ValidatePayload(payload, clientId);
        return payload;
    }

    /// <summary>
    /// Every signed file is this UTF-8 JSON envelope: the exact payload text, and the base64
    /// Ed25519 signature over the payload's UTF-8 bytes.
    /// <code>{"payload":"[Channel]\nClientId=...","signature":"base64..."}</code>
    /// </summary>
    private sealed record Envelope(
        [property: JsonPropertyName("payload")] string? Payload,
        [property: JsonPropertyName("signature")] string? Signature);

    /// <summary>
    /// Checks the envelope's signature with the SPKI PEM public key and returns the payload text.
    /// Any failure is an InvalidDataException.
    /// </summary>
    internal static string VerifySignedPayload(ReadOnlySpan<byte> envelope, string publicKeyPem)
    {
        try
        {
            // A JSON null literal deserializes to null and is reported as an empty file. Missing
            // properties show up as null fields.
            Envelope parsed = JsonSerializer.Deserialize<Envelope>(envelope)
                ?? throw new InvalidDataException("Signed file is empty.");
            if (parsed.Payload is null || parsed.Signature is null)
                throw new InvalidDataException("Signed file lacks its payload or signature.");
            // PemEncoding.Find throws ArgumentException when the text holds no PEM block; the
            // catch below turns that into InvalidDataException.
            PemFields pem = PemEncoding.Find(publicKeyPem);
            // Only an SPKI "PUBLIC KEY" block whose key BouncyCastle decodes as Ed25519 is
            // accepted. Other key types are rejected even if they parse.
            if (publicKeyPem[pem.Label] is not "PUBLIC KEY" ||
                PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyPem[pem.Base64Data]))
                    is not Ed25519PublicKeyParameters key)
                throw new InvalidDataException("The signing key is not an Ed25519 public key.");
            // The signature is checked over the UTF-8 bytes of the JSON-decoded payload string,
            // not over the raw JSON text of the envelope.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(parsed.Payload);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(data, 0, data.Length);
            if (!verifier.VerifySignature(Convert.FromBase64String(parsed.Signature)))
                throw new InvalidDataException("Signature verification failed.");
            return parsed.Payload;
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            // Base64, JSON and key-decoding errors all become one InvalidDataException with the
            // original as inner exception. InvalidDataExceptions thrown above pass through
            // unchanged.
            throw new InvalidDataException("Signed file is malformed or its signature is invalid.", ex);
        }
    }

    private static void ValidatePayload(string text, string clientId)
    {
        IniDocument document = IniDocument.Parse(text);
        // The comparison is ordinal and case-sensitive. A payload with no ClientId cannot match,
        // because VerifyEnvelope has already rejected a blank clientId.
        if (!string.Equals(
                document.Get("Channel", "ClientId"),
                clientId,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("Signed update channel belongs to a different client.");
        }
        LegacyManifest manifest = LegacyManifest.Parse(text);
        RequireHttps(manifest.PatchBaseUri, "Patch Domain");

        // Keys are parsed to numbers, so two [SHA256] keys naming the same version are caught as
        // duplicates even when the text differs.
        var digests = new Dictionary<uint, string>();
        foreach (KeyValuePair<string, string> entry in document.GetSection("SHA256"))
        {
            uint version = LegacyManifest.ParseVersion(entry.Key, "[SHA256] version");
            if (!IsSha256(entry.Value))
            {
                throw new InvalidDataException("Invalid SHA-256 for patch " + entry.Key + ".");
            }
            if (!digests.TryAdd(version, entry.Value))
            {
                throw new InvalidDataException("Duplicate numeric SHA-256 version " + entry.Key + ".");
            }
        }
        foreach (KeyValuePair<string, string> entry in document.GetSection("Patch"))
        {
            // Only keys starting with 0x are treated as patch versions; any other [Patch] key is
            // skipped here.
            if (!entry.Key.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                continue;
            uint version = LegacyManifest.ParseVersion(entry.Key, "[Patch] version");
            if (!digests.ContainsKey(version))
            {
                throw new InvalidDataException(
                    "Signed manifest is missing SHA-256 for patch " + entry.Key + ".");
            }
        }
        // Every patch the plan would download from MinimumVersion must be HTTPS and have a digest,
        // not only the entries listed in [Patch].
        foreach (PatchDescriptor patch in manifest.BuildPlan(manifest.MinimumVersion))
        {
            RequireHttps(patch.Url, "Patch URL");
            if (!digests.ContainsKey(patch.Version))
            {
                throw new InvalidDataException(
                    $"Signed manifest is missing SHA-256 for patch 0x{patch.Version:x8}.");
            }
        }

        string? selfUrl = document.Get("SelfUpdate", "Url");
        // Self-update is optional, but if a URL is present, an absolute HTTPS URL and a valid
        // SHA-256 are both required.
        if (selfUrl is not null)
        {
            if (!Uri.TryCreate(selfUrl, UriKind.Absolute, out Uri? uri))
            {
                throw new InvalidDataException("Self-update URL is invalid.");
            }
            RequireHttps(uri, "Self-update URL");
            if (!IsSha256(document.Get("SelfUpdate", "SHA256")))
            {
                throw new InvalidDataException("Self-update SHA-256 is invalid.");
            }
        }
    }

    public static bool IsSha256(string? value)
    {
        // Hex digits of either case pass. Null fails, because the null-propagated length does not
        // equal 64.
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    public static void RequireHttps(Uri uri, string label)
    {
        // IsAbsoluteUri is tested first because reading Scheme on a relative Uri throws. URLs with
        // user info or a fragment are rejected.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
        {
            throw new InvalidDataException(label + " must be an absolute HTTPS URL without credentials or a fragment.");
        }
    }
}
