using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace PrilaTra.Desktop;

/// <summary>The buffered part of a live stream, in ms since its buffer began.</summary>
internal readonly record struct TimeshiftWindow(long Start, long End);

/// <summary>
/// Keeps the last seconds of a live MPEG-TS stream in memory while it plays, so the player can go
/// back in it and return to live without opening the source again: one connection fills the
/// buffer, and every seek is a new Reader over it. Times are arrival times, which a live source
/// delivers at its own pace.
/// </summary>
internal sealed class LiveTimeshift : IDisposable
{
    private const int Packet = 188;
    // A source that delivers faster than live (a file behind a live address) must not fill memory.
    private const long MaxBytes = 512L * 1024 * 1024;
    private readonly record struct Chunk(long Offset, long AtMs, byte[] Data);
    private readonly object gate = new();
    private readonly List<Chunk> chunks = new();
    private readonly CancellationTokenSource stop = new();
    private readonly long began = Environment.TickCount64;
    private readonly long capacityMs;
    private long written, held;
    private bool ended;
    private volatile bool unsupported;

    /// <summary>
    /// HLS and DASH addresses name a playlist rather than a byte stream, so they play directly.
    /// </summary>
    internal static bool Supports(Uri uri) => uri.Scheme is "http" or "https" &&
        Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() is not (".m3u8" or ".m3u" or ".mpd");

    internal LiveTimeshift(Uri source, int seconds)
    {
        // The range the settings page offers.
        capacityMs = Math.Clamp(seconds, 10, 600) * 1000L;
        _ = Task.Run(() => Fill(source));
    }

    /// <summary>True once the source turned out not to be a transport stream.</summary>
    internal bool Unsupported => unsupported;

    internal TimeshiftWindow Window { get { lock (gate) return WindowLocked(); } }

    private TimeshiftWindow WindowLocked() => chunks.Count == 0 ? default : new(chunks[0].AtMs, chunks[^1].AtMs);

    /// <summary>
    /// A reader starting behindLiveMs behind the newest data, kept inside the window. It starts
    /// at least cacheMs behind, so the player opens with that much in hand, as network caching
    /// would give it on a direct address.
    /// </summary>
    internal Reader Cursor(long behindLiveMs, int cacheMs)
    {
        lock (gate)
        {
            var window = WindowLocked();
            long at = Math.Clamp(window.End - Math.Max(behindLiveMs, cacheMs), window.Start, window.End);
            long offset = written;
            foreach (var chunk in chunks) if (chunk.AtMs >= at) { offset = chunk.Offset; break; }
            // Offsets count from the first packet's sync byte, so a multiple of 188 starts a packet.
            return new Reader(this, offset - offset % Packet, at, cacheMs);
        }
    }

    private async Task Fill(Uri source)
    {
        try
        {
            using var client = new HttpClient(new SocketsHttpHandler { UseCookies = false, UseProxy = !source.IsLoopback }) { Timeout = Timeout.InfiniteTimeSpan };
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            // The agent the player itself sends on a direct address.
            request.Headers.UserAgent.ParseAdd("PrilaTra/1.1.48");
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token);
            // A refusal only ends the readers: it would fail the same way on a direct address, so
            // the player's own failure and recovery path takes over.
            if (!response.IsSuccessStatusCode) return;
            if (response.Content.Headers.ContentType?.MediaType is { } type &&
                (type.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) || type.Contains("dash", StringComparison.OrdinalIgnoreCase))) { unsupported = true; return; }
            using var body = await response.Content.ReadAsStreamAsync(stop.Token);
            var head = new MemoryStream();
            var buffer = new byte[64 * 1024];
            bool synced = false;
            int read;
            // Reads are gathered to at least 16 KiB, so a long window stays a few thousand chunks.
            while ((read = await body.ReadAtLeastAsync(buffer, 16 * 1024, false, stop.Token)) > 0)
            {
                if (synced) { Append(buffer[..read]); continue; }
                head.Write(buffer, 0, read);
                var bytes = head.GetBuffer().AsSpan(0, (int)head.Length);
                int sync = Sync(bytes);
                if (sync >= 0) { synced = true; Append(bytes[sync..].ToArray()); }
                else if (head.Length > 64 * 1024) break;
            }
            if (!synced) unsupported = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) { }
        finally { lock (gate) { ended = true; Monitor.PulseAll(gate); } }
    }

    /// <summary>The first offset where three packets in a row start with the sync byte, or -1.</summary>
    private static int Sync(ReadOnlySpan<byte> data)
    {
        for (int i = 0; i + 2 * Packet < data.Length; i++)
            if (data[i] == 0x47 && data[i + Packet] == 0x47 && data[i + 2 * Packet] == 0x47) return i;
        return -1;
    }

    private void Append(byte[] data)
    {
        lock (gate)
        {
            if (ended) return;
            long now = Environment.TickCount64 - began;
            chunks.Add(new(written, now, data));
            written += data.Length; held += data.Length;
            // The oldest data leaves once it falls out of the window; the newest chunk always stays.
            int expired = 0;
            while (expired < chunks.Count - 1 && (now - chunks[expired].AtMs > capacityMs || held > MaxBytes)) held -= chunks[expired++].Data.Length;
            chunks.RemoveRange(0, expired);
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>Copies from the buffer at position; 0 when nothing is there yet.</summary>
    private int CopyLocked(ref long position, IntPtr destination, uint length)
    {
        if (chunks.Count == 0) return 0;
        long first = chunks[0].Offset;
        // A reader the window left behind goes on at the oldest packet still kept.
        if (position < first) position = first + (Packet - first % Packet) % Packet;
        int low = 0, high = chunks.Count - 1;
        while (low <= high)
        {
            int middle = (low + high) / 2; var chunk = chunks[middle];
            if (position < chunk.Offset) high = middle - 1;
            else if (position >= chunk.Offset + chunk.Data.Length) low = middle + 1;
            else
            {
                int from = (int)(position - chunk.Offset), count = (int)Math.Min(length, (uint)(chunk.Data.Length - from));
                Marshal.Copy(chunk.Data, from, destination, count);
                position += count;
                return count;
            }
        }
        return 0;
    }

    public void Dispose()
    {
        stop.Cancel();
        lock (gate) { ended = true; chunks.Clear(); held = 0; Monitor.PulseAll(gate); }
    }

    /// <summary>
    /// Serves the buffer to the player from one point on, waiting at the live edge for new data.
    /// StartMs is where on the buffer's clock it began, so the player's own time added to it
    /// gives the live position.
    /// </summary>
    internal sealed class Reader : MediaInput
    {
        private readonly LiveTimeshift buffer;
        private long position;
        private volatile bool interrupted;

        internal long StartMs { get; }
        internal long TargetLatencyMs { get; }

        internal Reader(LiveTimeshift buffer, long position, long startMs, long targetLatencyMs)
        {
            this.buffer = buffer; this.position = position;
            StartMs = startMs; TargetLatencyMs = targetLatencyMs;
            CanSeek = false;
        }

        public override bool Open(out ulong size) { size = ulong.MaxValue; return true; }

        public override int Read(IntPtr buf, uint len)
        {
            lock (buffer.gate)
            {
                while (true)
                {
                    if (interrupted) return 0;
                    int copied = buffer.CopyLocked(ref position, buf, len);
                    if (copied > 0) return copied;
                    if (buffer.ended) return 0;
                    Monitor.Wait(buffer.gate, 500);
                }
            }
        }

        public override bool Seek(ulong offset) => false;

        public override void Close() { }

        /// <summary>Ends a read waiting at the live edge, so the engine can stop.</summary>
        internal void Interrupt()
        {
            interrupted = true;
            lock (buffer.gate) Monitor.PulseAll(buffer.gate);
        }

        protected override void Dispose(bool disposing)
        {
            Interrupt();
            base.Dispose(disposing);
        }
    }
}
