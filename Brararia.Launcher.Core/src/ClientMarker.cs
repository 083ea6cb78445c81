/*
 * Holds a client folder's description of itself and converts it to and from a strictly checked
 * JSON file. Serialize runs Validate and then writes the fields in one fixed order. Parse accepts
 * only known fields, each at most once, with typed values and schema 2, and then runs the same
 * Validate. Equality and hashing compare those serialized bytes. TryRead loads the marker from a
 * root folder, and WriteUnsealed swaps in a new file through a temporary copy, only for the
 * Installing or Seeding states.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Brararia.Launcher.Core;

/// <summary>
/// A client's OWN description of itself, kept in its root
/// (`.brararia-client.json`).
/// </summary>
public sealed record ClientMarker
{
    /// <summary>The file's BASE name; <see cref="SafePaths"/> owns all paths.</summary>
    public const string FileName = ".brararia-client.json";
    /// <summary>The schema this build reads and writes. Unknown schemas are refused.</summary>
    public const int SchemaVersion = 2;

    /// <summary>
    /// Size cap applied both by TryRead before it allocates a buffer and by Parse for any caller's
    /// bytes: 65,536 bytes, inclusive.
    /// </summary>
    private const int MaximumBytes = 64 * 1024;
    /// <summary>
    /// Cap on the shortcuts and testOnlyPaths arrays, checked in Strings while parsing and again in
    /// Validate before writing.
    /// </summary>
    private const int MaximumListItems = 256;

    /// <summary>What the folder IS.</summary>
    public ClientKind Kind { get; init; }

    /// <summary>Where the install stands.</summary>
    public ClientMarkerState State { get; init; }

    /// <summary>The LIST version installed.</summary>
    public uint? ListVersion { get; init; }

    /// <summary>The accepted terms' SHA-256 in lower hex.</summary>
    public string? TosSha256 { get; init; }

    /// <summary>When the terms were accepted.</summary>
    public DateTimeOffset? TosAcceptedUtc { get; init; }

    /// <summary>Whether the install asked for its own desktop shortcut.</summary>
    public bool DesktopShortcut { get; init; }

    /// <summary>The absolute shortcut paths this install recorded.</summary>
    public IReadOnlyList<string> Shortcuts { get; init; } = Array.Empty<string>();

    /// <summary>This install's own per-user Apps entry, when it keeps one.</summary>
    public string? AppsEntry { get; init; }

    /// <summary>When the marker was created.</summary>
    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>The set (client folder) to which this client is bound.</summary>
    public string? RootPhysical { get; init; }

    /// <summary>The <c>.live</c> root under the bound set.</summary>
    public string? LiveRootPhysical { get; init; }

    /// <summary>The LIVE base version recorded for this client.</summary>
    public uint? BaseLiveVersion { get; init; }

    /// <summary>The generation last committed under this root.</summary>
    public uint? GenerationBase { get; init; }

    /// <summary>Relative paths found only in the test client.</summary>
    public IReadOnlyList<string> TestOnlyPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The live client's first marker, written before its seal has landed.
    /// </summary>
    /// <remarks><c>Installing</c> marks the set before any content is staged.</remarks>
    public static ClientMarker NewLiveInstall(
        uint listVersion, string tosSha256, DateTimeOffset acceptedUtc, bool desktopShortcut) => new()
        {
            Kind = ClientKind.Live,
            State = ClientMarkerState.Installing,
            ListVersion = listVersion,
            TosSha256 = tosSha256.ToLowerInvariant(),
            TosAcceptedUtc = acceptedUtc,
            DesktopShortcut = desktopShortcut,
            CreatedUtc = acceptedUtc,
        };

    /// <summary>Value equality over the SERIALIZED form, so list contents compare elementwise rather than by reference.</summary>
    public bool Equals(ClientMarker? other) =>
        other is not null && Serialize().AsSpan().SequenceEqual(other.Serialize());

    /// <summary><see cref="Equals(ClientMarker?)"/>'s hash code, derived from the serialized form.</summary>
    public override int GetHashCode() => Convert.ToHexString(Serialize()).GetHashCode(StringComparison.Ordinal);

    /// <summary>Serializes the marker as deterministic UTF-8 JSON.</summary>
    public byte[] Serialize()
    {
        // Validation comes first, so an impossible marker never produces bytes. Equals and
        // GetHashCode call this method, so they throw the same InvalidDataException for such a
        // marker.
        Validate(this);
        using var stream = new MemoryStream();
        // The output is deterministic because properties are written in a fixed order with no
        // dictionaries involved. Equals depends on this, since it compares these bytes directly.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", SchemaVersion);
            writer.WriteString("kind", Kind is ClientKind.Live ? "live" : "test");
            // The enum name is written exactly as ToString gives it, and Parse accepts only a
            // string that equals that name again.
            writer.WriteString("state", State.ToString());
            if (ListVersion is { } version)
            {
                // A version is written as a string, not a JSON number: "0x" followed by eight
                // lowercase hex digits, so 255 becomes "0x000000ff".
                writer.WriteString("listVersion", $"0x{version:x8}");
            }

            if (TosSha256 is not null)
            {
                writer.WriteString("tosSha256", TosSha256);
            }

            if (TosAcceptedUtc is { } accepted)
            {
                // The "O" format of the UTC instant keeps all seven fractional digits but drops
                // the original offset. Two markers naming the same instant with different offsets
                // therefore serialize, and compare, the same.
                writer.WriteString("tosAcceptedUtc", accepted.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            }

            writer.WriteBoolean("desktopShortcut", DesktopShortcut);
            // Shortcuts is always written, even as an empty array. testOnlyPaths below is omitted
            // when empty, and Parse restores the empty default in both cases.
            writer.WriteStartArray("shortcuts");
            foreach (var shortcut in Shortcuts)
            {
                writer.WriteStringValue(shortcut);
            }

            writer.WriteEndArray();
            if (AppsEntry is not null)
            {
                writer.WriteString("appsEntry", AppsEntry);
            }

            writer.WriteString("createdUtc", CreatedUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            if (RootPhysical is not null)
            {
                writer.WriteString("rootPhysical", RootPhysical);
            }

            if (LiveRootPhysical is not null)
            {
                writer.WriteString("liveRootPhysical", LiveRootPhysical);
            }

            if (BaseLiveVersion is { } baseLive)
            {
                writer.WriteString("baseLiveVersion", $"0x{baseLive:x8}");
            }

            if (GenerationBase is { } generation)
            {
                writer.WriteString("generationBase", $"0x{generation:x8}");
            }

            if (TestOnlyPaths.Count > 0)
            {
                writer.WriteStartArray("testOnlyPaths");
                foreach (var relativePath in TestOnlyPaths)
                {
                    writer.WriteStringValue(relativePath);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        // The writer is disposed, and so flushed, when its block ends, so the stream holds the
        // complete document here.
        return stream.ToArray();
    }

    /// <summary>Parses the bounded UTF-8 JSON document.</summary>
    /// <exception cref="InvalidDataException">The file is not exactly the supported client marker document.</exception>
    public static ClientMarker Parse(ReadOnlySpan<byte> bytes)
    {
        // Zero bytes and anything over 64 KiB are refused before any decoding work is done.
        if (bytes.Length is < 1 or > MaximumBytes)
        {
            throw new InvalidDataException("The client marker has an invalid size.");
        }

        string text;
        try
        {
            // The decoder is set to throw on invalid bytes, so malformed UTF-8 is reported instead
            // of being quietly replaced with U+FFFD.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("The client marker is not UTF-8.", exception);
        }

        try
        {
            // A depth limit of 4 is enough for this layout, which is an object holding arrays of
            // strings. Anything more deeply nested fails here as a JsonException.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                throw new InvalidDataException("The client marker must be a JSON object.");
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Optional fields collect into an immutable record through successive
            // with-expressions. The required kind, state and createdUtc are held aside and checked
            // after the loop.
            var partial = new ClientMarker();
            int? schema = null;
            string? kind = null, state = null, created = null;
            foreach (var property in root.EnumerateObject())
            {
                // JsonDocument keeps duplicate property names, so the set is what rejects a second
                // "state" or any other repeated field.
                if (!seen.Add(property.Name))
                {
                    throw new InvalidDataException("The client marker repeats a field.");
                }

                var value = property.Value;
                switch (property.Name)
                {
                    case "schema":
                        // A value such as 2.5, or one outside the int range, fails TryGetInt32 and
                        // is refused.
                        if (value.ValueKind is not JsonValueKind.Number || !value.TryGetInt32(out var parsedSchema)) throw Invalid(property.Name);
                        schema = parsedSchema;
                        break;
                    case "kind": kind = String(value, property.Name); break;
                    case "state": state = String(value, property.Name); break;
                    case "listVersion": partial = partial with { ListVersion = Version(value, property.Name) }; break;
                    case "tosSha256":
                        var terms = String(value, property.Name);
                        if (!IsLowerSha256(terms))
                        {
                            throw Invalid(property.Name);
                        }

                        partial = partial with { TosSha256 = terms };
                        break;
                    case "tosAcceptedUtc": partial = partial with { TosAcceptedUtc = Time(value, property.Name) }; break;
                    case "desktopShortcut":
                        if (value.ValueKind is not (JsonValueKind.False or JsonValueKind.True)) throw Invalid(property.Name);
                        partial = partial with { DesktopShortcut = value.GetBoolean() };
                        break;
                    case "shortcuts": partial = partial with { Shortcuts = Strings(value, property.Name) }; break;
                    case "appsEntry": partial = partial with { AppsEntry = String(value, property.Name) }; break;
                    case "createdUtc": created = String(value, property.Name); break;
                    case "rootPhysical": partial = partial with { RootPhysical = String(value, property.Name) }; break;
                    case "liveRootPhysical": partial = partial with { LiveRootPhysical = String(value, property.Name) }; break;
                    case "baseLiveVersion":
                        partial = partial with { BaseLiveVersion = Version(value, property.Name) };
                        break;
                    case "generationBase":
                        partial = partial with { GenerationBase = Version(value, property.Name) };
                        break;
                    case "testOnlyPaths": partial = partial with { TestOnlyPaths = Strings(value, property.Name) }; break;
                    // Any property name not listed above rejects the whole file, so there are no
                    // extension fields.
                    default: throw new InvalidDataException("The client marker has an unknown field.");
                }
            }

            // A missing schema leaves null, and null never equals 2, so an absent schema gets the
            // same error as a wrong one.
            if (schema != ClientMarker.SchemaVersion)
            {
                throw new InvalidDataException("The client marker has an unsupported schema.");
            }

            // An exception thrown in this block is an InvalidDataException, not a JsonException.
            // It passes through the catch below unchanged.
            var parsed = partial with
            {
                Kind = kind switch { "live" => ClientKind.Live, "test" => ClientKind.Test, _ => throw new InvalidDataException("The client marker has an unknown kind.") },
                State = Enum.TryParse<ClientMarkerState>(state, ignoreCase: false, out var markerState)
                    && Enum.IsDefined(markerState) && state == markerState.ToString()
                    ? markerState
                    : throw new InvalidDataException("The client marker has an unknown state."),
                CreatedUtc = created is not null
                    && DateTimeOffset.TryParse(
                        created,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var createdUtc)
                        ? createdUtc
                        : throw new InvalidDataException("The client marker has no creation time."),
            };
            // The relationship checks in Validate still apply, so a well-typed file with, for
            // example, kind "test" and state "Installed" is refused.
            Validate(parsed);
            return parsed;
        }
        catch (JsonException exception)
        {
            // Only parser errors are wrapped here. Every other failure above already carries its
            // own specific message.
            throw new InvalidDataException("The client marker is not valid JSON.", exception);
        }
    }

    /// <summary>Reads this client's root marker, when it has one.</summary>
    public static ClientMarker? TryRead(string root)
    {
        // A root without a marker gives null. A marker file that exists but is unreadable throws
        // instead.
        var path = SafePaths.Resolve(root, FileName);
        if (!File.Exists(path))
        {
            return null;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before the buffer is allocated, so an oversized file is never
        // loaded into memory.
        if (stream.Length is <= 0 or > MaximumBytes)
        {
            throw new InvalidDataException("The client marker has an invalid size.");
        }

        var bytes = new byte[stream.Length];
        // The whole file is read in one go, and Parse then applies its own size and content checks
        // to those bytes.
        stream.ReadExactly(bytes);
        return Parse(bytes);
    }

    /// <summary>
    /// Writes an UNSEALED marker (<c>Installing</c> or <c>Seeding</c>); a
    /// sealed marker is refused, and so is replacing an existing sealed one.
    /// </summary>
    public static void WriteUnsealed(string root, ClientMarker marker)
    {
        // Only the two unsealed states pass. Installed and Sealed are refused before anything
        // touches the disk.
        if (marker.State is not (ClientMarkerState.Installing or ClientMarkerState.Seeding))
        {
            throw new InvalidOperationException(
                "A sealed client marker is written only by the materializer's seal journal.");
        }

        // Reading the existing marker also means that a corrupt marker file makes TryRead throw,
        // which stops the write.
        var existing = TryRead(root);
        if (existing is not null && existing.State is not (ClientMarkerState.Installing or ClientMarkerState.Seeding))
        {
            // Replacing an Installing or Seeding marker is allowed. Replacing a sealed one is not.
            throw new InvalidOperationException("A sealed client folder cannot return to an unsealed marker this way.");
        }

        var path = SafePaths.Resolve(root, FileName);
        // The GUID gives each attempt its own temporary name in the same folder, and CreateNew
        // fails rather than overwrite a file that is already there.
        var temporary = SafePaths.Resolve(root, $"{FileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(marker.Serialize());
                // The bytes are forced to disk before the swap, so the file that takes the
                // marker's name is already complete.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(path))
            {
                // File.Replace is used when a target exists and File.Move when it does not. Both
                // put the whole new file under the marker's name.
                File.Replace(temporary, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporary, path);
            }
        }
        finally
        {
            // After a successful swap the temporary file is gone. This removes it only when
            // writing or swapping failed partway through.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>Rejects impossible relationships between fields.</summary>
    private static void Validate(ClientMarker marker)
    {
        // A live client may only be Installing or Installed, and a test client only Seeding or
        // Sealed. Both Serialize and Parse enforce this pairing.
        var valid = marker.Kind is ClientKind.Live
            ? marker.State is ClientMarkerState.Installed or ClientMarkerState.Installing
            : marker.State is ClientMarkerState.Sealed or ClientMarkerState.Seeding;
        // The valid pairings are live with Installing or Installed, and test with Seeding or
        // Sealed.
        if (!valid)
        {
            throw new InvalidDataException("The client marker state does not belong to its kind.");
        }

        // NewLiveInstall lowercases the hash, but a marker built any other way must already be
        // lowercase to pass.
        if (marker.TosSha256 is not null && !IsLowerSha256(marker.TosSha256))
        {
            throw new InvalidDataException("The client marker has an invalid terms hash.");
        }

        if (marker.Shortcuts.Count > MaximumListItems || marker.TestOnlyPaths.Count > MaximumListItems)
        {
            throw new InvalidDataException("The client marker lists too many items.");
        }

        // Each shortcut must be a fully qualified path ending in ".lnk", in any letter case.
        // Relative, blank or non-.lnk entries reject the marker.
        if (marker.Shortcuts.Any(static path =>
                string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
                || !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("The client marker lists an invalid shortcut.");
        }

        if (marker.AppsEntry is not null && !AppsEntryNames.IsOwnKeyName(marker.AppsEntry))
        {
            throw new InvalidDataException("The client marker names an invalid Apps entry.");
        }

        foreach (var relativePath in marker.TestOnlyPaths)
        {
            // The resolved path is discarded. The call is there only so that any path
            // SafePaths.Resolve refuses makes validation fail.
            _ = SafePaths.Resolve(Path.GetTempPath(), relativePath);
        }
    }

    /// <summary>
    /// The value must be exactly 64 characters of 0-9 or a-f, so a hash with uppercase hex is
    /// rejected.
    /// </summary>
    private static bool IsLowerSha256(string value) => value.Length == 64 &&
        value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// All field-level failures share this message, which names the field but not the value.
    /// </summary>
    private static InvalidDataException Invalid(string field) => new($"The client marker field {field} is invalid.");

    private static string String(JsonElement value, string field)
    {
        // A string must be non-empty and at most 1,024 UTF-16 characters. A JSON null, a number or
        // an empty string all fail here.
        if (value.ValueKind is not JsonValueKind.String || value.GetString() is not { Length: > 0 and <= 1024 } text)
        {
            throw Invalid(field);
        }

        return text;
    }

    private static uint Version(JsonElement value, string field)
    {
        try
        {
            // The value is first checked as a bounded string and then handed to ParseVersion. Any
            // InvalidDataException from either step is replaced with this file's uniform field
            // error.
            return LegacyManifest.ParseVersion(String(value, field), field);
        }
        catch (InvalidDataException)
        {
            throw Invalid(field);
        }
    }

    /// <summary>
    /// AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts an offset
    /// time. For example, 10:00+02:00 comes back as 08:00 with offset zero.
    /// </summary>
    private static DateTimeOffset Time(JsonElement value, string field) =>
        DateTimeOffset.TryParse(
            String(value, field),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var time)
            ? time
            : throw Invalid(field);

    private static IReadOnlyList<string> Strings(JsonElement value, string field)
    {
        // The length is checked before the array is enumerated, so an oversized list fails before
        // any item is read.
        if (value.ValueKind is not JsonValueKind.Array || value.GetArrayLength() > MaximumListItems)
        {
            throw Invalid(field);
        }

        // Every item goes through String, so an empty, non-string or overlong entry rejects the
        // whole list.
        return value.EnumerateArray().Select(item => String(item, field)).ToArray();
    }
}

/// <summary>A registered install: its root and its state.</summary>
public sealed record RegisteredInstall(string Root, string State);

/// <summary>A registered test client, with the live client it belongs to and its last realm.</summary>
public sealed record RegisteredTestClient(string LiveRoot, string TestRoot, string? LastRealm, bool Kr64Client = false);
