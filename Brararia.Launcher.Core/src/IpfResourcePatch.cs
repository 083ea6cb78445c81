/*
 * Rebuilds a ZIP32 resource archive from a hash-checked base archive, replacing whole local
 * records with ones taken from one to 32 delta payloads that must all describe the same target.
 * Each PayloadView authenticates its payload file and rebuilds only the literal tail of the target
 * to find its end record and central directory. It then maps each target entry to exactly one
 * delta operation. BuildPlan merges the variants into replacements and deletions, reading each
 * replacement record from literal payload bytes and checking it against its operation's hash.
 * ApplyAsync streams kept source records and replacement records into a new file, writes a fresh
 * central directory with patched offsets and the base comment, and re-reads the output to verify
 * every entry.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace Brararia.Launcher.Core;

/// <summary>
/// Creates a deterministic resource archive for an explicit replacement set.
/// </summary>
public static class IpfResourcePatch
{
    /// <summary>
    /// Caps a single literal replacement record, the target central directory and the written
    /// central directory at 64 MiB each.
    /// </summary>
    private const int MaxRecordBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Upper bound of 32 GiB on the summed uncompressed sizes of all planned replacements, which
    /// bounds the content validation done for them.
    /// </summary>
    private const long MaxValidationBytes = 32L * 1024 * 1024 * 1024;
    /// <summary>
    /// ZIP local file header signature, required at the start of each literal replacement record.
    /// </summary>
    private const uint LocalSignature = 0x04034B50;
    private const uint CentralSignature = 0x02014B50;
    /// <summary>
    /// End-of-central-directory signature, searched for in the reconstructed target tail and
    /// written by EndRecord.
    /// </summary>
    private const uint EndSignature = 0x06054B50;

    /// <summary>Applies replacement inputs to a trusted staged base.</summary>
    public static async Task<long> ApplyAsync(
        string basePath,
        IReadOnlyList<IpfResourcePatchInput> inputs,
        string outputPath,
        string observedInputSha256,
        CancellationToken token = default,
        IProgress<long>? progress = null)
    {
        // An empty list is rejected here rather than failing later in BuildPlan, which reads
        // variants[0].
        ArgumentNullException.ThrowIfNull(inputs);
        if (inputs.Count is < 1 or > 32)
            throw Invalid("IPF resource patch variant count is invalid.");
        var sourcePath = Path.GetFullPath(basePath);
        var outputFull = Path.GetFullPath(outputPath);
        // Full paths are compared case-insensitively, so the output can never name the base or any
        // payload, even when spelled with a different case or relative form.
        if (StringComparer.OrdinalIgnoreCase.Equals(sourcePath, outputFull) ||
            inputs.Any(x => StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(x.PayloadPath), outputFull)))
            throw Invalid("IPF resource staging paths overlap.");
        // Set only after CreateNew succeeds; because CreateNew throws for an existing path, the
        // catch block deletes only a file this call created.
        var created = false;
        // Views hold open payload streams and are disposed in finally, including those opened
        // before a later Open failed.
        var payloads = new List<PayloadView>();
        try
        {
            await using var source = OpenInput(sourcePath);
            // The whole base is hashed again and must match the preflight hash, so a base altered
            // since preflight is rejected before any planning.
            if (!EqualHash(await HashRange(source, 0, source.Length, token).ConfigureAwait(false), observedInputSha256))
                throw Invalid("Installed IPF changed after resource preflight.");
            var sourceInfo = IpfArchiveReader.Read(source, IpfResourceCodec.ReadOptions);
            // Each source central header is kept verbatim, with its name, extra field and comment,
            // so a kept entry can be re-emitted with only its local offset changed.
            var sourceHeaders = ReadHeaders(source, sourceInfo.CentralDirectoryOffset, sourceInfo.CentralDirectoryLength, sourceInfo.Entries.Count);
            foreach (var input in inputs)
                payloads.Add(await PayloadView.Open(input, token).ConfigureAwait(false));
            var plan = await BuildPlan(payloads, sourceInfo.Entries, token).ConfigureAwait(false);
            // Hashes of untouched source records are taken before writing, so the final check can
            // prove each copied record arrived unchanged; replaced and deleted names are skipped
            // because their source bytes are never written.
            Dictionary<int, string> sourceHashes = [];
            foreach (var entry in sourceInfo.Entries)
            {
                token.ThrowIfCancellationRequested();
                var canonical = IpfResourceCodec.CanonicalName(entry);
                if (plan.Replacements.ContainsKey(canonical) || plan.Deletes.Contains(canonical))
                    continue;
                sourceHashes.Add(entry.Index, await HashRange(source, entry.LocalRecordOffset, entry.LocalRecordLength, token).ConfigureAwait(false));
            }
            // Maps each canonical name to its final source entry. A replacement is written only in
            // that slot. Example: if entries 3 and 9 share a name that has a replacement, nothing
            // is written at 3 and the record goes at 9's position.
            var last = sourceInfo.Entries.GroupBy(IpfResourceCodec.CanonicalName, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last().Index, StringComparer.Ordinal);
            HashSet<string> writtenNames = new(StringComparer.Ordinal);
            List<WrittenEntry> expected = [];
            // Opened read-write because the finished archive is re-read from this same stream for
            // verification.
            await using var output = new FileStream(outputFull, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
            created = true;
            foreach (var entry in sourceInfo.Entries)
            {
                var name = IpfResourceCodec.CanonicalName(entry);
                // A deleted name drops every source entry with that name, duplicates included.
                if (plan.Deletes.Contains(name))
                    continue;
                if (plan.Replacements.TryGetValue(name, out var replacement))
                {
                    if (last[name] != entry.Index)
                        continue;
                    await WriteReplacement(output, replacement, expected, token).ConfigureAwait(false);
                    writtenNames.Add(name);
                }
                else
                {
                    // The new local offset is captured before the copy; it later replaces the
                    // offset in a clone of the source central header.
                    var offset = output.Position;
                    await CopyRange(source, entry.LocalRecordOffset, entry.LocalRecordLength, output, token).ConfigureAwait(false);
                    expected.Add(new WrittenEntry(sourceHeaders[entry.Index], offset, sourceHashes[entry.Index], name));
                }
                // Checked after every record, so the write stops as soon as an offset would reach
                // the ZIP32 marker.
                EnsureZip32(output.Position);
                progress?.Report(output.Position);
            }
            // Replacements with no source entry of that name are appended after all source slots,
            // in target directory order, since Order is the target index.
            foreach (var replacement in plan.Replacements.Values.OrderBy(x => x.Order))
            {
                if (writtenNames.Contains(replacement.Name))
                    continue;
                await WriteReplacement(output, replacement, expected, token).ConfigureAwait(false);
                EnsureZip32(output.Position);
                progress?.Report(output.Position);
            }
            // 0xFFFF is the ZIP64 marker for the entry count, so at most 65534 entries are
            // written; EndRecord enforces the same limit.
            if (expected.Count >= 0xFFFF)
                throw Invalid("IPF resource output exceeds ZIP32 entry count.");
            var centralOffset = output.Position;
            foreach (var item in expected)
            {
                // The header array is shared with sourceHeaders or a Replacement, so it is cloned
                // before the local-header offset at byte 42 is patched.
                var header = (byte[])item.Header.Clone();
                Put32(header, 42, item.Offset);
                await output.WriteAsync(header, token).ConfigureAwait(false);
            }
            var centralLength = output.Position - centralOffset;
            if (centralLength > MaxRecordBytes)
                throw Invalid("IPF resource output directory exceeds its limit.");
            // The base archive's comment is carried over unchanged; the postcondition below
            // compares against it.
            await output.WriteAsync(EndRecord(expected.Count, centralOffset, centralLength, sourceInfo.Comment), token).ConfigureAwait(false);
            EnsureZip32(output.Length);
            await output.FlushAsync(token).ConfigureAwait(false);
            // Re-parses the written file after flushing, so the checks see the bytes actually
            // written rather than the plan.
            var result = IpfArchiveReader.Read(output, IpfResourceCodec.ReadOptions);
            if (result.Entries.Count != expected.Count || !result.Comment.AsSpan().SequenceEqual(sourceInfo.Comment.AsSpan()))
                throw Invalid("IPF resource postconditions failed.");
            // Entries must come back in write order with the expected canonical names, and each
            // local record must hash to the value taken from the source or authenticated for its
            // replacement.
            for (var i = 0; i < expected.Count; i++)
            { var entry = result.Entries[i]; if (IpfResourceCodec.CanonicalName(entry) != expected[i].Name || !EqualHash(await HashRange(output, entry.LocalRecordOffset, entry.LocalRecordLength, token).ConfigureAwait(false), expected[i].Sha256)) throw Invalid("IPF resource preservation or replacement verification failed."); }
            // The final report is the full file length, including the central directory and end
            // record.
            progress?.Report(output.Length);
            return output.Length;
        }
        catch
        {
            if (created)
            {
                try { File.Delete(outputFull); }
                // Classification cleanup only. The primary exception remains
                // the authoritative fail-closed result; no user file outside
                // the subordinate owner-derived output path is deleted here.
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
        finally { foreach (var item in payloads) item.Dispose(); }
    }

    /// <summary>
    /// A delta segment placed in target space. Offset is where it starts in the reconstructed
    /// result and End is its exclusive end, while Segment.Offset is its position in the payload
    /// file for payload segments.
    /// </summary>
    private sealed record SegmentAt(long Offset, IpfDeltaSegment Segment)
    {
        internal long End => Offset + Segment.Length;
    }

    /// <summary>
    /// One target central entry. Occurrence counts earlier entries with identical raw name bytes,
    /// starting at 0. Offset is its local header, and Boundary is the next record's offset or the
    /// directory offset, which caps how far the record may extend.
    /// </summary>
    private sealed record TargetEntry(int Index, string Name, string RawName, int Occurrence, long Offset, long Boundary, byte[] Header);

    /// <summary>
    /// An authenticated whole local record for one canonical name. Order is the target index, and
    /// Header is the target central header with its offset not yet patched.
    /// </summary>
    private sealed record Replacement(string Name, int Order, byte[] Record, byte[] Header, string Sha256);

    /// <summary>
    /// What ApplyAsync expects at one output position: the central header to emit, the new local
    /// offset, and the record hash to verify.
    /// </summary>
    private sealed record WrittenEntry(byte[] Header, long Offset, string Sha256, string Name);

    /// <summary>
    /// Owns one open payload stream together with what Open derives from it: the segment map in
    /// target space, the literal target central directory and end record, the parsed target
    /// entries, and the operation for each raw name and occurrence.
    /// </summary>
    private sealed class PayloadView : IDisposable
    {
        internal required IpfDeltaDescriptor Delta;
        internal required FileStream Stream;
        internal required List<SegmentAt> Segments;
        internal required byte[] Central;
        internal required byte[] End;
        internal required List<TargetEntry> Entries;
        /// <summary>
        /// Keyed by base64 raw name and occurrence, matching TargetEntry.RawName and Occurrence.
        /// </summary>
        internal required Dictionary<(string Raw, int Occurrence), IpfDeltaOperation> ResultOperations;
        /// <summary>
        /// Cache from base64 raw name to canonical name, seeded from target entries and extended by
        /// NameForOperation.
        /// </summary>
        private readonly Dictionary<string, string> operationNames = new(StringComparer.Ordinal);
        /// <summary>
        /// Source entries grouped by base64 raw name; BuildPlan assigns this before any
        /// NameForOperation call reads it.
        /// </summary>
        internal Dictionary<string, IpfArchiveEntry[]> SourceNames = new(StringComparer.Ordinal);

        internal static async Task<PayloadView> Open(IpfResourcePatchInput input, CancellationToken token)
        {
            // The delta is serialized to UTF-8 JSON and parsed again by IpfDelta.ParseDescriptor
            // to obtain the descriptor used below.
            var delta = IpfDelta.ParseDescriptor(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(input.Delta));
            var stream = OpenInput(input.PayloadPath);
            // On any failure the catch disposes the stream; on success the returned view owns it.
            try
            {
                // Length and whole-file hash must match the descriptor before any segment is read.
                if (stream.Length != delta.PayloadLength || !IpfResourcePatch.EqualHash(await IpfResourcePatch.HashRange(stream, 0, stream.Length, token).ConfigureAwait(false), delta.PayloadSha256))
                    throw IpfResourcePatch.Invalid("IPF resource payload hash or length is invalid.");
                List<SegmentAt> segments = [];
                long offset = 0;
                // Only payload segments are hashed against this file. Segments sit back to back in
                // target space, so each offset is the sum of earlier lengths; for example, lengths
                // 100 and 40 give offsets 0 and 100. Checked addition turns overflow into an
                // exception.
                foreach (var segment in delta.Segments)
                {
                    if (segment.Source == "payload" && !IpfResourcePatch.EqualHash(await IpfResourcePatch.HashRange(stream, segment.Offset, segment.Length, token).ConfigureAwait(false), segment.Sha256))
                        throw IpfResourcePatch.Invalid("IPF resource payload segment hash is invalid.");
                    segments.Add(new SegmentAt(offset, segment));
                    offset = checked(offset + segment.Length);
                }
                PayloadView view = new()
                {
                    Delta = delta,
                    Stream = stream,
                    Segments = segments,
                    Central = [],
                    End = [],
                    Entries = [],
                    ResultOperations = new Dictionary<(string, int), IpfDeltaOperation>(),
                };
                // 65557 is the 22-byte fixed end record plus the largest 65535-byte comment, so
                // this window holds the end record of any ZIP32 target; shorter targets use their
                // whole length.
                var tailLength = (int)Math.Min(delta.ResultLength, 65557L);
                var tailStart = delta.ResultLength - tailLength;
                var tail = new byte[tailLength];
                // Marks tail bytes filled from payload segments; bytes from other sources stay
                // zero and uncovered.
                var covered = new bool[tailLength];
                foreach (var segment in segments.Where(s => s.Segment.Source == "payload"))
                {
                    // Example: with tailStart 1000 and a segment covering 900..1100 in target
                    // space, 100 bytes are read into tail[0] from payload offset Segment.Offset +
                    // 100.
                    var overlapStart = Math.Max(tailStart, segment.Offset);
                    var overlapEnd = Math.Min(delta.ResultLength, segment.End);
                    if (overlapEnd <= overlapStart) continue;
                    var destination = (int)(overlapStart - tailStart);
                    var count = (int)(overlapEnd - overlapStart);
                    stream.Position = segment.Segment.Offset + overlapStart - segment.Offset;
                    await stream.ReadExactlyAsync(tail.AsMemory(destination, count), token).ConfigureAwait(false);
                    Array.Fill(covered, true, destination, count);
                }
                // Scans backward for the candidate nearest the end whose comment ends exactly at
                // the target end and whose bytes, comment included, all came from the payload.
                // Targets shorter than 22 bytes skip the loop and fail.
                var endLocation = -1;
                for (var p = tail.Length - 22; p >= 0; p--)
                {
                    if (IpfResourcePatch.U32(tail, p) != EndSignature || p + 22 + IpfResourcePatch.U16(tail, p + 20) != tail.Length || Array.IndexOf(covered, false, p) >= 0) continue;
                    endLocation = p;
                    break;
                }
                if (endLocation < 0) throw IpfResourcePatch.Invalid("IPF target end metadata is not wholly authenticated literal data.");
                var endBytes = tail[endLocation..];
                var countEntries = IpfResourcePatch.U16(endBytes, 10);
                var centralLength = IpfResourcePatch.U32(endBytes, 12);
                long centralOffset = IpfResourcePatch.U32(endBytes, 16);
                // Disk numbers at 4 and 6 must be zero, and the entry count at 8 must equal the
                // one at 10. ZIP64 marker values are refused, and the central directory must end
                // exactly where the end record begins.
                if (IpfResourcePatch.U16(endBytes, 4) != 0 || IpfResourcePatch.U16(endBytes, 6) != 0 || IpfResourcePatch.U16(endBytes, 8) != countEntries
                    || countEntries == 65535 || centralLength > MaxRecordBytes || centralLength == 0xFFFFFFFF || centralOffset == 0xFFFFFFFF || centralOffset + centralLength != tailStart + endLocation)
                    throw IpfResourcePatch.Invalid("IPF resource target end metadata is invalid.");
                // The central directory must itself be literal payload data; ReadLiteral throws if
                // any byte comes from another source.
                view.Central = await view.ReadLiteral(centralOffset, checked((int)centralLength), token).ConfigureAwait(false);
                view.End = endBytes;
                view.Entries = IpfResourcePatch.ParseTargetEntries(view.Central, countEntries, centralOffset);
                // ToDictionary throws on two operations with the same raw name and occurrence;
                // operations whose ResultOccurrence is null are left out.
                view.ResultOperations = delta.Operations.Where(x => x.ResultOccurrence is not null)
                    .ToDictionary(x => (x.RawNameBase64, x.ResultOccurrence!.Value));
                // Equal counts plus containment make the mapping one-to-one: every target entry
                // has exactly one operation, and no extra occurrence is named.
                if (view.ResultOperations.Count != view.Entries.Count || view.Entries.Any(e => !view.ResultOperations.ContainsKey((e.RawName, e.Occurrence))))
                    throw IpfResourcePatch.Invalid("IPF target occurrence inventory does not match its authenticated operations.");
                // When a raw name repeats, TryAdd keeps the first occurrence's canonical name.
                foreach (var entry in view.Entries) view.operationNames.TryAdd(entry.RawName, entry.Name);
                return view;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Resolves a base64 raw name by trying target entries, then plaintext source entries, and
        /// finally decoding the raw bytes with the one name encoding shared by all target entries;
        /// each result is cached.
        /// </summary>
        internal string NameForOperation(IpfDeltaOperation operation)
        {
            if (operationNames.TryGetValue(operation.RawNameBase64, out var canonical)) return canonical;
            if (SourceNames.TryGetValue(operation.RawNameBase64, out var sourceEntries) && sourceEntries.All(x => (x.Flags & 1) == 0) && Entries.All(x => (IpfResourcePatch.U16(x.Header, 8) & 1) == 0))
            {
                // Decode the canonical occurrence when the authenticated source
                // and target agree that no entry is encrypted.
                var names = sourceEntries.Select(IpfResourceCodec.CanonicalName).Distinct(StringComparer.Ordinal).ToArray();
                if (names.Length != 1) throw IpfResourcePatch.Invalid("IPF deleted plaintext resource has ambiguous local name encodings.");
                operationNames.Add(operation.RawNameBase64, names[0]);
                return names[0];
            }
            // 2049 keeps bit 0 (encrypted) and bit 11 (UTF-8 name) of the general-purpose flags.
            // All target entries must agree so the raw name decodes one way; with no target
            // entries, the name is decoded as encrypted.
            var nameFlags = Entries.Count == 0 ? (ushort)1 : (ushort)(IpfResourcePatch.U16(Entries[0].Header, 8) & 2049);
            if (Entries.Any(x => (IpfResourcePatch.U16(x.Header, 8) & 2049) != nameFlags))
                throw IpfResourcePatch.Invalid("IPF resource deletions use an ambiguous name encoding.");
            canonical = IpfResourcePatch.CanonicalRaw(Convert.FromBase64String(operation.RawNameBase64), nameFlags);
            operationNames.Add(operation.RawNameBase64, canonical);
            return canonical;
        }

        /// <summary>
        /// Reads one target entry's whole local record from literal payload bytes, including
        /// header, name, extra, compressed data and an optional data descriptor, then authenticates
        /// and structurally validates it.
        /// </summary>
        internal async Task<Replacement> ReadReplacement(TargetEntry target, string expectedSha256, CancellationToken token)
        {
            var local = await ReadLiteral(target.Offset, 30, token).ConfigureAwait(false);
            if (IpfResourcePatch.U32(local, 0) != LocalSignature) throw IpfResourcePatch.Invalid("IPF literal local header is invalid.");
            // The compressed size is taken from the central header, because a local header with
            // flag bit 3 may leave its size fields zero.
            var length = checked(target.Offset + 30 + IpfResourcePatch.U16(local, 26) + IpfResourcePatch.U16(local, 28));
            length = checked(length + IpfResourcePatch.U32(target.Header, 20));
            // Example: offset 1000, a 10-byte name, no extra and compressed size 500 give length
            // 1540 and recordLength 540; a signed descriptor makes it 556.
            var recordLength = length - target.Offset;
            // Bit 3 marks a trailing data descriptor. It is counted only if the following bytes
            // repeat the central CRC and sizes, either after the 0x08074B50 signature (16 bytes)
            // or without it (12 bytes); otherwise nothing is added.
            if ((IpfResourcePatch.U16(target.Header, 8) & 8) != 0 && target.Boundary - length >= 4)
            {
                var probeLength = (int)Math.Min(16, target.Boundary - length);
                var probe = await ReadLiteral(length, probeLength, token).ConfigureAwait(false);
                var crc = IpfResourcePatch.U32(target.Header, 16); var compressed = IpfResourcePatch.U32(target.Header, 20); var uncompressed = IpfResourcePatch.U32(target.Header, 24);
                if (probeLength == 16 && IpfResourcePatch.U32(probe, 0) == 0x08074B50 && IpfResourcePatch.U32(probe, 4) == crc && IpfResourcePatch.U32(probe, 8) == compressed && IpfResourcePatch.U32(probe, 12) == uncompressed)
                    recordLength += 16;
                else if (probeLength >= 12 && IpfResourcePatch.U32(probe, 0) == crc && IpfResourcePatch.U32(probe, 4) == compressed && IpfResourcePatch.U32(probe, 8) == uncompressed)
                    recordLength += 12;
            }
            if (recordLength <= 0 || recordLength > MaxRecordBytes || target.Offset + recordLength > target.Boundary)
                throw IpfResourcePatch.Invalid("IPF literal replacement record exceeds its bounds or size limit.");
            var record = await ReadLiteral(target.Offset, (int)recordLength, token).ConfigureAwait(false);
            // The hash covers exactly the bytes that will be written, so the operation's expected
            // hash binds the output record.
            var hash = Convert.ToHexString(SHA256.HashData(record));
            if (!IpfResourcePatch.EqualHash(hash, expectedSha256)) throw IpfResourcePatch.Invalid("IPF literal replacement record failed authentication.");
            // The offset is zeroed because the record starts at position 0 in the in-memory
            // archive built below.
            var header = (byte[])target.Header.Clone();
            IpfResourcePatch.Put32(header, 42, 0);
            using MemoryStream mini = new(record.Length + header.Length + 22);
            mini.Write(record); mini.Write(header); mini.Write(IpfResourcePatch.EndRecord(1, record.Length, header.Length, []));
            var info = IpfArchiveReader.Read(mini, IpfResourceCodec.ReadOptions);
            if (info.Entries.Count != 1 || IpfResourceCodec.CanonicalName(info.Entries[0]) != target.Name || info.Entries[0].LocalRecordLength != record.Length)
                throw IpfResourcePatch.Invalid("IPF literal replacement structure is inconsistent.");
            await IpfResourceCodec.ValidateEntryContentsAsync(mini, info.Entries[0], token).ConfigureAwait(false);
            // Returns the unpatched target header; ApplyAsync sets the real offset when writing
            // the central directory.
            return new Replacement(target.Name, target.Index, record, target.Header, hash);
        }

        /// <summary>
        /// Copies target-space bytes [offset, offset + length) out of payload segments. The bound
        /// is written as offset &gt; ResultLength - length so that no sum can overflow.
        /// </summary>
        private async Task<byte[]> ReadLiteral(long offset, int length, CancellationToken token)
        {
            if (offset < 0 || length < 0 || offset > Delta.ResultLength - length)
                throw IpfResourcePatch.Invalid("IPF target literal range exceeds recipe bounds.");
            var result = new byte[length];
            var written = 0;
            var low = 0; var high = Segments.Count;
            // Binary search for the first segment whose End lies past offset; segments are sorted
            // and contiguous because Open assigned their offsets cumulatively.
            while (low < high) { var middle = low + ((high - low) / 2); if (Segments[middle].End <= offset) low = middle + 1; else high = middle; }
            for (var p = low; p < Segments.Count; p++)
            {
                var segment = Segments[p];
                // Example: offset 100 and length 50 over segments 0..120 and 120..300 put 20 bytes
                // at result[0] and 30 at result[20].
                if (segment.Offset >= offset + length) break;
                // Any overlapping segment that does not come from the payload makes the range
                // non-literal, so the read aborts.
                if (segment.Segment.Source != "payload") throw IpfResourcePatch.Invalid("IPF required target bytes depend on a producer base.");
                var overlapStart = Math.Max(offset, segment.Offset);
                var overlapEnd = Math.Min(offset + length, segment.End);
                var count = (int)(overlapEnd - overlapStart);
                Stream.Position = segment.Segment.Offset + overlapStart - segment.Offset;
                await Stream.ReadExactlyAsync(result.AsMemory((int)(overlapStart - offset), count), token).ConfigureAwait(false);
                written += count;
            }
            // written falls short when the range runs past the last segment.
            return written == length ? result : throw IpfResourcePatch.Invalid("IPF literal range is incomplete.");
        }

        public void Dispose() => Stream.Dispose();
    }

    /// <summary>
    /// Requires every variant to describe the same target (length, hash, and central directory and
    /// end record bytes), then plans from the first variant's entries.
    /// </summary>
    private async static Task<Plan> BuildPlan(List<PayloadView> variants, IReadOnlyList<IpfArchiveEntry> sourceEntries, CancellationToken token)
    {
        var first = variants[0];
        // Every variant gets the same grouping of source entries by raw name, which
        // NameForOperation reads.
        foreach (var item in variants) item.SourceNames = sourceEntries.GroupBy(x => x.RawNameBase64).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        foreach (var variant in variants.Skip(1))
            if (variant.Delta.ResultLength != first.Delta.ResultLength || !EqualHash(variant.Delta.ResultSha256, first.Delta.ResultSha256) || !variant.Central.AsSpan().SequenceEqual(first.Central.AsSpan()) || !variant.End.AsSpan().SequenceEqual(first.End.AsSpan()))
                throw Invalid("IPF resource variants do not describe the same target inventory.");
        Plan plan = new();
        // For a duplicated canonical name only the last target entry is kept, matching the slot
        // ApplyAsync writes.
        var targets = first.Entries.GroupBy(x => x.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        HashSet<string> changedNames = new(StringComparer.Ordinal);
        long replacementBytes = 0;
        // Delete operations whose name is absent from the target become deletions. Names touched
        // by add or replace are recorded, so a change that lands only on a non-last duplicate can
        // be caught below.
        foreach (var variant in variants)
            foreach (var operation in variant.Delta.Operations)
            {
                var name = variant.NameForOperation(operation);
                if (operation.Kind is "delete" && !targets.ContainsKey(name)) plan.Deletes.Add(name);
                if (operation.Kind is "add" or "replace") changedNames.Add(name);
            }
        // Targets are visited in directory order. Every variant must report the same effective
        // record hash, and all variants whose operation is add or replace must supply
        // byte-identical records.
        foreach (var target in targets.Values.OrderBy(x => x.Index))
        {
            string? effectiveHash = null; Replacement? replacement = null;
            foreach (var variant in variants)
            {
                var operation = variant.ResultOperations[(target.RawName, target.Occurrence)];
                if (effectiveHash is not null && !EqualHash(effectiveHash, operation.ResultRecordSha256!))
                    throw Invalid("IPF resource variants disagree on the effective record.");
                effectiveHash = operation.ResultRecordSha256!;
                if (operation.Kind is not ("add" or "replace")) continue;
                if (replacement is null)
                {
                    // Charged once per target, on the first variant that supplies it. The span up
                    // to Boundary bounds record bytes held in memory (256 MiB in all), and the
                    // central uncompressed size bounds validation work.
                    checked { replacementBytes += target.Boundary - target.Offset; plan.ValidationBytes += IpfResourcePatch.U32(target.Header, 24); }
                    if (replacementBytes > 256L * 1024 * 1024 || plan.ValidationBytes > MaxValidationBytes) throw Invalid("IPF resource replacements exceed memory or validation work limits.");
                }
                var candidate = await variant.ReadReplacement(target, operation.ResultRecordSha256!, token).ConfigureAwait(false);
                if (replacement is not null && !replacement.Record.AsSpan().SequenceEqual(candidate.Record.AsSpan()))
                    throw Invalid("IPF resource variants supply conflicting replacement records.");
                replacement = candidate;
            }
            // A name changed by some operation whose last entry has no literal replacement is
            // refused, since copying the base record would leave that change out.
            if (replacement is not null) plan.Replacements.Add(target.Name, replacement);
            else if (changedNames.Contains(target.Name)) throw Invalid("IPF resource patch modifies an obsolete duplicate without a literal effective record.");
        }
        return plan;
    }

    /// <summary>
    /// Writes a replacement record at the current end and records where it landed, for the central
    /// directory and for verification.
    /// </summary>
    private static async Task WriteReplacement(FileStream output, Replacement replacement, List<WrittenEntry> expected, CancellationToken token)
    {
        var offset = output.Position;
        await output.WriteAsync(replacement.Record, token).ConfigureAwait(false);
        expected.Add(new WrittenEntry(replacement.Header, offset, replacement.Sha256, replacement.Name));
    }
    /// <summary>
    /// Replacements are keyed by canonical name; Deletes holds names whose source entries are
    /// omitted from the output.
    /// </summary>
    private sealed class Plan
    {
        /// <summary>
        /// Running sum of uncompressed sizes of planned replacements, checked against
        /// MaxValidationBytes.
        /// </summary>
        internal long ValidationBytes;
        internal Dictionary<string, Replacement> Replacements = new(StringComparer.Ordinal);
        internal HashSet<string> Deletes = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Parses target central directory bytes into entries, checking each header's bounds and
    /// fields, then derives each entry's Boundary from the sorted local offsets.
    /// </summary>
    private static List<TargetEntry> ParseTargetEntries(byte[] central, int count, long centralOffset)
    {
        List<TargetEntry> entries = new(count);
        var cursor = 0;
        Dictionary<string, int> occurrences = new(StringComparer.Ordinal);
        for (var index = 0; index < count; index++)
        {
            // Each header has a 46-byte fixed part; the name, extra and comment lengths sit at 28,
            // 30 and 32.
            if (cursor > central.Length - 46 || U32(central, cursor) != CentralSignature) throw Invalid("IPF target central header is invalid.");
            var nameLength = U16(central, cursor + 28); var extraLength = U16(central, cursor + 30); var commentLength = U16(central, cursor + 32);
            var length = 46 + nameLength + extraLength + commentLength;
            // Requires a non-empty name, a header wholly inside the buffer, starting disk 0, no
            // ZIP64 size markers, and a local offset before the central directory.
            if (nameLength == 0 || length > central.Length - cursor || U16(central, cursor + 34) != 0 || U32(central, cursor + 20) == uint.MaxValue || U32(central, cursor + 24) == uint.MaxValue || U32(central, cursor + 42) >= centralOffset)
                throw Invalid("IPF target central entry bounds are invalid.");
            var raw = central.AsSpan(cursor, length).ToArray();
            IpfArchiveReader.CheckFlags(U16(raw, 8), U16(raw, 10));
            IpfArchiveReader.CheckExtra(central.AsSpan(cursor + 46 + nameLength, extraLength).ToArray());
            long compressed = U32(raw, 20), uncompressed = U32(raw, 24);
            var encrypted = (U16(raw, 8) & 1) != 0;
            // An encrypted entry carries a 12-byte encryption header in its compressed data, so
            // its compressed size is at least 12; for method 0 (stored), compressed equals
            // uncompressed plus that header.
            if ((encrypted && compressed < 12) || (U16(raw, 10) == 0 && compressed != uncompressed + (encrypted ? 12 : 0)))
                throw Invalid("IPF target central entry sizes are inconsistent.");
            var rawName = central.AsSpan(cursor + 46, nameLength).ToArray();
            var raw64 = Convert.ToBase64String(rawName);
            var canonical = CanonicalRaw(rawName, U16(raw, 8));
            // The first entry with given raw bytes gets occurrence 0 and the next gets 1.
            var current = occurrences.GetValueOrDefault(raw64); occurrences[raw64] = current + 1;
            // Boundary is 0 here and is filled in once all offsets are known.
            entries.Add(new TargetEntry(index, canonical, raw64, current, U32(raw, 42), 0, raw));
            cursor += length;
        }
        if (cursor != central.Length) throw Invalid("IPF target central directory length is inconsistent.");
        // Example: local offsets 0, 540 and 900 with the directory at 1200 give boundaries 540,
        // 900 and 1200; two equal offsets fail as an overlap.
        var ordered = entries.OrderBy(x => x.Offset).ToArray();
        Dictionary<long, long> bounds = [];
        for (var p = 0; p < ordered.Length; p++)
        {
            var boundary = p + 1 < ordered.Length ? ordered[p + 1].Offset : centralOffset;
            if (boundary <= ordered[p].Offset) throw Invalid("IPF target records overlap.");
            bounds.Add(ordered[p].Offset, boundary);
        }
        return entries.Select(x => x with { Boundary = bounds[x.Offset] }).ToList();
    }

    private static string CanonicalRaw(byte[] raw, ushort flags)
    {
        var text = (flags & 1) != 0 ? IpfResourceCodec.ReadOptions.EncryptedNameDecoder!((byte[])raw.Clone())
            : (flags & 2048) != 0 ? new UTF8Encoding(false, true).GetString(raw)
            : Encoding.Latin1.GetString(raw);
        IpfArchiveReader.ValidateResourceName(text);
        return text.Replace('\\', '/').ToUpperInvariant();
    }

    /// <summary>
    /// Reads count headers sequentially from offset, each 46 fixed bytes plus name, extra and
    /// comment, and requires the reads to end exactly at offset + length.
    /// </summary>
    private static List<byte[]> ReadHeaders(Stream stream, long offset, long length, int count)
    {
        List<byte[]> headers = new(count);
        stream.Position = offset;
        for (var index = 0; index < count; index++)
        {
            var fixedHeader = new byte[46];
            stream.ReadExactly(fixedHeader);
            var total = 46 + U16(fixedHeader, 28) + U16(fixedHeader, 30) + U16(fixedHeader, 32);
            var raw = new byte[total];
            fixedHeader.CopyTo(raw, 0);
            stream.ReadExactly(raw.AsSpan(46));
            headers.Add(raw);
        }
        return stream.Position == checked(offset + length) ? headers : throw Invalid("IPF source central headers are inconsistent.");
    }
    /// <summary>
    /// Builds an end record with the disk fields at 4 and 6 left zero, the count in both count
    /// fields, then directory size, offset, comment length and comment; with no comment it is 22
    /// bytes.
    /// </summary>
    private static byte[] EndRecord(int count, long offset, long length, byte[] comment)
    {
        EnsureZip32(offset); EnsureZip32(length); if (count >= 65535 || comment.Length > 65535) throw Invalid("IPF ZIP32 end limits exceeded.");
        var raw = new byte[22 + comment.Length];
        Put32(raw, 0, EndSignature); System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(8), (ushort)count); System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(10), (ushort)count); Put32(raw, 12, length); Put32(raw, 16, offset); System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(raw.AsSpan(20), (ushort)comment.Length); comment.CopyTo(raw, 22);
        return raw;
    }
    /// <summary>
    /// Hashes length bytes from offset in 128 KiB pooled chunks and returns uppercase hex. A stream
    /// that ends early throws instead of hashing fewer bytes, and length 0 yields the hash of no
    /// data.
    /// </summary>
    private static async Task<string> HashRange(Stream stream, long offset, long length, CancellationToken token)
    { stream.Position = offset; using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024); try { while (length != 0) { var count = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), token).ConfigureAwait(false); if (count == 0) throw Invalid("IPF hash range is truncated."); hash.AppendData(buffer, 0, count); length -= count; } return Convert.ToHexString(hash.GetHashAndReset()); } finally { ArrayPool<byte>.Shared.Return(buffer); } }
    /// <summary>
    /// Copies length bytes from offset in pooled chunks, leaving output positioned after them,
    /// which ApplyAsync reads as the next record's offset.
    /// </summary>
    private static async Task CopyRange(Stream input, long offset, long length, Stream output, CancellationToken token)
    { input.Position = offset; var buffer = ArrayPool<byte>.Shared.Rent(128 * 1024); try { while (length != 0) { var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), token).ConfigureAwait(false); if (read == 0) throw Invalid("IPF copied record is truncated."); await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false); length -= read; } } finally { ArrayPool<byte>.Shared.Return(buffer); } }
    /// <summary>
    /// Opens with shared read access and a random-access hint for the seeking done on inputs.
    /// </summary>
    private static FileStream OpenInput(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.RandomAccess | FileOptions.Asynchronous);
    /// <summary>
    /// Both strings must be 64 characters, the hex length of SHA-256, and letter case is ignored.
    /// </summary>
    private static bool EqualHash(string a, string b) => a.Length == 64 && b.Length == 64 && a.Equals(b, StringComparison.OrdinalIgnoreCase);
    private static ushort U16(byte[] bytes, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));
    private static uint U32(byte[] bytes, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
    /// <summary>
    /// Rejects any value EnsureZip32 refuses before truncating it to 32 bits.
    /// </summary>
    private static void Put32(byte[] bytes, int offset, long value) { EnsureZip32(value); System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset, 4), (uint)value); }
    /// <summary>
    /// 0xFFFFFFFF is reserved as the ZIP64 marker, so valid values run from 0 through 0xFFFFFFFE.
    /// </summary>
    private static void EnsureZip32(long value) { if (value is < 0 or >= 0xFFFFFFFF) throw Invalid("IPF resource output exceeds ZIP32 bounds."); }
    private static InvalidDataException Invalid(string message) => new(message);
}
