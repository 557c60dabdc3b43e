/*
 * Stores a playlist's rows in an encrypted per-key file, split by media kind so that one section
 * can be read without decoding the others. On write, rows are sorted into four buckets and a
 * one-byte-per-row kind list is kept. Each bucket is gzipped as prefixed JSON lines, and every
 * part plus a trailing size manifest is sealed with purposes built from the key, a per-write
 * generation and the slot. The result is written to a temp file and then moved into place. On
 * read, the magic and manifest are checked, and the code either rebuilds the full list in its
 * original order or decodes a single section, reusing an earlier result while the generation is
 * unchanged. Files with no recognized header, or with the older magic, are decoded and then
 * rewritten in the current layout.
 */
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using PrilaTra.Core;

namespace PrilaTra;

// One per playlist. The rows array is kind-grouped, so an entire section
// can be served from a single bounded request range.
internal sealed class PlainSnapshot
{
    private string key;
    private Type channelType;
    private readonly string path;
    /// <summary>
    /// This 256 MiB cap is checked against the file length on read, the compressed output while
    /// encoding, and the file position while writing.
    /// </summary>
    private const int Limit = 256 * 1024 * 1024;
    private const int Parts = 5;
    /// <summary>
    /// There are four row buckets in slots 0–3, and the kind list sits in slot 4, so Order is both
    /// the bucket count and the kind list's slot.
    /// </summary>
    private const int Order = Parts - 1;
    /// <summary>
    /// The fixed prefix is 8 magic bytes, a 16-byte generation and an 8-byte manifest offset, which
    /// adds up to 32.
    /// </summary>
    private const int PrefixBytes = 32;

    public PlainSnapshot(string root, string key, Type channelType)
    {
        this.key = key;
        this.channelType = channelType;
        path = System.IO.Path.Combine(root, "galreto-playlists", key + ".bin");
    }

    internal bool Exists => File.Exists(path);
    /// <summary>
    /// Finds WindowsDataProtection in the assembly that defines channelType and invokes its static
    /// Protect or Unprotect, passing the UTF-8 bytes of key plus purpose as the second argument;
    /// exceptions thrown inside surface as TargetInvocationException, which the readers catch.
    /// </summary>
    private byte[] Crypt(string method, byte[] input, string purpose = "") =>
        (byte[])channelType.Assembly.GetType("PrilaTra.Core.WindowsDataProtection", true)!.GetMethod(method,
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)!.Invoke(null,
            [input, Encoding.UTF8.GetBytes(key + purpose)])!;

    /// <summary>
    /// Read and delete sharing lets other readers, and a Save that replaces the file by moving over
    /// it, proceed while this handle is open.
    /// </summary>
    private FileStream Open() =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);

    internal (DateTime When, IEnumerable Rows)? Load(CancellationToken ct)
    {
        try
        {
            using var file = Open();
            if (file.Length > Limit)
                return null;
            var stamp = File.GetLastWriteTimeUtc(path);
            var header = ReadHeader(file, (bytes, part) => Crypt("Unprotect", bytes, part));
            // Without a recognized header, the whole file is unsealed as one blob with an empty
            // purpose and decoded as a single gzip stream.
            if (header is null)
            {
                file.Position = 0;
                var old = new byte[file.Length];
                file.ReadExactly(old);
                return (stamp, Upgrade(Decode(Crypt("Unprotect", old), channelType, ct), ct));
            }
            var rows = ReadAll(file, header, channelType,
                (bytes, part) => Crypt("Unprotect", bytes, part), ct);
            // Files with the older magic share this layout but still pass through Upgrade, so they
            // are reclassified and rewritten under the current magic.
            return (stamp, header.Legacy ? Upgrade(rows, ct) : rows);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException
            or System.Reflection.TargetInvocationException)
        {
            // Read, access, format, JSON and unseal failures all report no cache instead of
            // throwing.
            return null;
        }
    }

    // A v1 write cannot be lost merely because it came from an old cache.
    // Persist the upgraded v2 image before exposing the normalized rows.
    private IEnumerable Upgrade(IEnumerable rows, CancellationToken ct)
    {
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            // Only Channel rows are reclassified; other rows are saved unchanged.
            if (row is Channel channel)
                PlaylistService.ReclassifyCached(channel);
        }
        // If the rewrite fails, the rows are still returned and the file keeps its old format, so
        // the next load attempts the upgrade again.
        try { Save(rows, ct); } catch (IOException) { }
        return rows;
    }

    /// <summary>
    /// The sealed size of one section's rows in the file; 0 when there is no file, no such section
    /// or the file cannot be read.
    /// </summary>
    internal long SectionBytes(string kind)
    {
        // Live and replays both read the Live bucket that WriteContainer fills.
        var slot = kind switch { "live" or "replays" => 0, "movies" => 1, "series" => 2, _ => -1 };
        if (slot < 0) return 0;
        try
        {
            using var file = Open();
            // Only the header and manifest are read, so the result is the sealed (compressed and
            // encrypted) length, not a row count.
            return ReadHeader(file, (bytes, part) => Crypt("Unprotect", bytes, part))?.Sizes[slot] ?? 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Reflection.TargetInvocationException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns null for an unknown kind, a missing or unreadable file, or a file without the
    /// current magic, so callers need Load for those cases.
    /// </summary>
    internal SectionRows? LoadSection(string kind, SectionRows? previous,
        CancellationToken ct)
    {
        try
        {
            using var file = Open();
            return ReadSection(file, kind, previous, channelType,
                (bytes, part) => Crypt("Unprotect", bytes, part), ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException
            or System.Reflection.TargetInvocationException)
        {
            return null;
        }
    }

    private static ReadOnlySpan<byte> Magic => "ZGMAPLS3"u8;
    /// <summary>
    /// For example, slot 1 yields "|playlist-v2|" followed by 32 hex digits, then "|1"; the
    /// manifest uses slot -1.
    /// </summary>
    private static string Purpose(Guid generation, int slot) =>
        "|playlist-v2|" + generation.ToString("N") + "|" + slot;

    /// <summary>
    /// Sizes holds the five sealed part lengths in slot order, and Legacy marks the ZGMAPLS2 magic.
    /// </summary>
    internal sealed record Header(Guid Generation, int[] Sizes, bool Legacy = false);
    /// <summary>
    /// Generation and Slot record what was decoded so that ReadSection can hand back the same
    /// instance.
    /// </summary>
    internal sealed record SectionRows(Guid Generation, int Slot, IEnumerable Rows);

    internal static Header? ReadHeader(Stream file,
        Func<byte[], string, byte[]> unseal)
    {
        // A file that is too short or too large returns null rather than an error, which sends
        // Load down the headerless path.
        if (file.Length < PrefixBytes || file.Length > Limit)
            return null;
        file.Position = 0;
        using var reader = new BinaryReader(file, Encoding.UTF8, leaveOpen: true);
        var magic = reader.ReadBytes(Magic.Length);
        var isOld = magic.AsSpan().SequenceEqual("ZGMAPLS2"u8);
        if (!isOld && !magic.AsSpan().SequenceEqual(Magic))
            return null;
        var generation = new Guid(reader.ReadBytes(16));
        var manifestOffset = reader.ReadInt64();
        // The manifest must start after the prefix, lie inside the file and be no longer than 64
        // KiB.
        if (manifestOffset < PrefixBytes || manifestOffset >= file.Length ||
            file.Length - manifestOffset > 65536)
            throw new InvalidDataException();
        file.Position = manifestOffset;
        // The manifest runs from its offset to the end of the file.
        var manifest = unseal(reader.ReadBytes((int)(file.Length - manifestOffset)),
            Purpose(generation, -1));
        // Five int32 sizes make 20 bytes.
        if (manifest.Length != Parts * sizeof(int))
            throw new InvalidDataException();
        using var m = new BinaryReader(new MemoryStream(manifest));
        var sizes = new int[Parts];
        long end = PrefixBytes;
        for (var i = 0; i < Parts; i++)
        {
            sizes[i] = m.ReadInt32();
            if (sizes[i] < 0) throw new InvalidDataException();
            end += sizes[i];
        }
        // The parts must be contiguous: for example, sizes 100, 0, 50, 0, 10 place the manifest at
        // 32 + 160 = 192.
        if (end != manifestOffset) throw new InvalidDataException();
        return new Header(generation, sizes, isOld);
    }

    private static byte[] Part(Stream file, Header header, int slot,
        Func<byte[], string, byte[]> unseal)
    {
        // Empty slots are written with zero bytes and were never sealed, so nothing is unsealed
        // for them.
        if (header.Sizes[slot] == 0) return [];
        long offset = PrefixBytes;
        // For example, slot 2 with sizes 100 and 0 before it starts at 32 + 100 = 132.
        for (var i = 0; i < slot; i++) offset += header.Sizes[i];
        file.Position = offset;
        var bytes = new byte[header.Sizes[slot]];
        file.ReadExactly(bytes);
        return unseal(bytes, Purpose(header.Generation, slot));
    }

    private static List<object> Bucket(Stream file, Header header, int slot,
        Type channelType, Func<byte[], string, byte[]> unseal, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
        return header.Sizes[slot] == 0 ? [] :
            Decode(Part(file, header, slot, unseal), channelType, ct);
    }

    internal static SectionRows? ReadSection(Stream file, string kind,
        SectionRows? previous, Type channelType,
        Func<byte[], string, byte[]> unseal, CancellationToken ct)
    {
        var slot = kind switch
        {
            "live" or "replays" => 0,
            "movies" => 1,
            "series" => 2,
            _ => -1,
        };
        var header = slot < 0 ? null : ReadHeader(file, unseal);
        if (header is null || header.Legacy) return null;
        if (ct.IsCancellationRequested) ct.ThrowIfCancellationRequested();
        // Matching generation and slot mean the file has not been rewritten since previous was
        // decoded, so its rows are reused without unsealing.
        return previous?.Generation == header.Generation && previous.Slot == slot
            ? previous
            : new SectionRows(header.Generation, slot,
                Bucket(file, header, slot, channelType, unseal, ct));
    }

    internal static IEnumerable ReadAll(Stream file, Header header,
        Type channelType, Func<byte[], string, byte[]> unseal, CancellationToken ct)
    {
        // The kind list holds one byte per row, in the original row order.
        var kinds = Part(file, header, Order, unseal);
        var buckets = new List<object>[Order];
        var cursor = new int[Order];
        for (var i = 0; i < Order; i++)
            buckets[i] = Bucket(file, header, i, channelType, unseal, ct);
        // The total across all buckets must equal the number of kind bytes.
        if (kinds.Length != buckets.Sum(bucket => bucket.Count))
            throw new InvalidDataException();
        var result = new List<object>(kinds.Length);
        // For example, kinds 1, 0, 1 yield movies[0], then live[0], then movies[1].
        foreach (var kind in kinds)
        {
            // Cancellation is checked once every 256 rows.
            if ((result.Count & 0xFF) == 0) ct.ThrowIfCancellationRequested();
            // A kind above 3, or more rows of a kind than its bucket holds, means the file is
            // inconsistent.
            if (kind >= Order || cursor[kind] >= buckets[kind].Count)
                throw new InvalidDataException();
            result.Add(buckets[kind][cursor[kind]++]);
        }
        return result;
    }

    internal static void WriteContainer(Stream file, IEnumerable rows, Type channelType,
        Func<byte[], string, byte[]> seal, CancellationToken ct)
    {
        // A fresh generation per write changes every purpose and tells ReadSection that earlier
        // results are stale.
        var generation = Guid.NewGuid();
        var buckets = new List<object>[Order];
        for (var i = 0; i < Parts - 1; i++) buckets[i] = [];
        using var kinds = new MemoryStream();
        foreach (var row in rows)
        {
            if ((kinds.Length & 0xFF) == 0) ct.ThrowIfCancellationRequested();
            // Anything other than Live, Movie or Series, including a null MediaKind, goes to
            // bucket 3, which no section kind maps to.
            byte kind = Index.Get(row, "MediaKind")?.ToString() switch
            {
                "Live" => 0,
                "Movie" => 1,
                "Series" => 2,
                _ => 3,
            };
            buckets[kind].Add(row);
            kinds.WriteByte(kind);
        }
        using var writer = new BinaryWriter(file, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(generation.ToByteArray());
        writer.Write(0L); // patched after all variable-length fields are written
        using var manifest = new MemoryStream();
        using var sizes = new BinaryWriter(manifest, Encoding.UTF8, leaveOpen: true);
        for (var slot = 0; slot < Parts; slot++)
        {
            ct.ThrowIfCancellationRequested();
            // Slot 4 stores the raw kind bytes; the other slots store encoded buckets.
            var plain = slot == Order ? kinds.ToArray() :
                buckets[slot].Count == 0 ? [] : Encode(buckets[slot], channelType, ct);
            // Empty content produces a zero-length part with a recorded size of 0 and no seal
            // call.
            var sealed_ = plain.Length == 0 ? [] : seal(plain, Purpose(generation, slot));
            writer.Write(sealed_);
            sizes.Write(sealed_.Length);
            if (file.Position > Limit) throw new IOException("Playlist cache too large");
        }
        var manifestOffset = file.Position;
        // The five part lengths are sealed with slot -1 and placed last, where ReadHeader expects
        // them.
        writer.Write(seal(manifest.ToArray(), Purpose(generation, -1)));
        if (file.Position > Limit) throw new IOException("Playlist cache too large");
        // The offset field sits at byte 24, right after the magic and the generation.
        file.Position = Magic.Length + 16;
        writer.Write(manifestOffset);
        file.Position = file.Length;
    }

    /// <summary>
    /// Reads gzip text line by line; the first character of each line is a flag and the rest is
    /// JSON.
    /// </summary>
    internal static List<object> Decode(byte[] data, Type channelType,
        CancellationToken ct)
    {
        using var source = new MemoryStream(data, writable: false);
        using var gzip = new GZipStream(source, CompressionMode.Decompress);
        var list = new List<object>();
        using var reader = new StreamReader(gzip);
        String line;

        while ((line = reader.ReadLine()) is not null)
        {
            ct.ThrowIfCancellationRequested();
            // The flags are 0 for a plain record, 1 for the default group, 2 for an archive then
            // the record, and 3 for both; each line needs the flag plus at least one character.
            if (line.Length < 2 || line[0] is not ('0' or '1' or '2' or '3'))
                throw new InvalidDataException("Invalid playlist cache record");
            var start = 1;
            M3uArchive? archive = null;
            if (line[0] is '2' or '3')
            {
                var tab = line.IndexOf('\t', 1);
                // At least one character of archive JSON must come before the tab.
                if (tab < 2)
                    throw new InvalidDataException("Invalid playlist cache record");
                archive = JsonSerializer.Deserialize<M3uArchive>(line.AsSpan(1, tab - 1));
                start = tab + 1;
                // The archive's Days must be between 1 and 3650.
                if (archive is null || archive.Days is < 1 or > 3650)
                    throw new InvalidDataException("Invalid playlist cache record");
            }
            var record = JsonSerializer.Deserialize(line.AsSpan(start), channelType);
            if (record is null) throw new InvalidDataException("Invalid playlist cache record");
            if (line[0] is '1' or '3')
                LiveMap.Declare(record, "Uncategorized");
            if (archive is not null)
                M3uArchive.Attach(record, archive);
            list.Add(record);
        }
        return list;
    }

    /// <summary>
    /// Builds the inverse of Decode; for example, a record with an archive and the default group
    /// becomes "3", then the archive JSON, a tab and the record JSON.
    /// </summary>
    internal static byte[] Encode(IEnumerable rows, Type channelType, CancellationToken ct)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
        using (var writer = new StreamWriter(gzip, new UTF8Encoding(false)))
        {
            foreach (var record in rows)
            {
                ct.ThrowIfCancellationRequested();
                var defaultGroup = LiveMap.DefaultLabel(
                    LiveMap.GroupOf(record, Index.Get(record, "Group")?.ToString()));
                var archive = M3uArchive.For(record);
                if (archive is not null)
                {
                    writer.Write(defaultGroup ? '3' : '2');
                    writer.Write(JsonSerializer.Serialize(archive));
                    writer.Write('\t');
                }
                else writer.Write(defaultGroup ? '1' : '0');
                writer.WriteLine(JsonSerializer.Serialize(record, channelType));
                // This checks only the compressed bytes that have reached output so far.
                if (output.Length > Limit) throw new IOException("Playlist cache too large");
            }
        }
        // Checked again after the gzip stream has been completed by disposal.
        ct.ThrowIfCancellationRequested();
        return output.ToArray();
    }

    internal void Save(IEnumerable rows, CancellationToken ct)
    {
        // The unique temp name sits beside the target, so the later move stays within one
        // directory.
        var temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // CreateNew throws rather than reusing an existing file.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                WriteContainer(output, rows, channelType,
                    (bytes, part) => Crypt("Protect", bytes, part), ct);
            // Cancelling here leaves the previous file in place, and the finally block removes the
            // temp file.
            ct.ThrowIfCancellationRequested();
            // A single move replaces the target, so this method never leaves it partly written.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name is gone, so this delete does nothing; after a
            // failure it removes the partial file.
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Deleting a missing file, or one that is locked or denied, is silently ignored.
    /// </summary>
    internal void Remove()
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
