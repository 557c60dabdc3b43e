/*
 * Checks LoopbackLivePattern.Write, which repeats an MPEG-TS clip into a stream until cancelled.
 * Each pass moves PCR, PTS and DTS one pass later, and continuity counters keep running across
 * passes. The helpers build 188-byte packets and write and read the 33-bit timestamps.
 */
namespace PrilaTra.Tests.Providers;

public class LoopbackLivePatternTests
{
    /// <summary>
    /// Wrap is 2^33, where a 33-bit timestamp rolls over.
    /// </summary>
    const long Pass = 1_260_000, Wrap = 1L << 33;

    // A PES timestamp: prefix nibble, 33 bits split 3/15/15, each part closed by a marker bit.
    static byte[] Stamp(int prefix, long v) =>
        [(byte)(prefix << 4 | (int)(v >> 29 & 0x0E) | 1), (byte)(v >> 22), (byte)(v >> 14 & 0xFE | 1), (byte)(v >> 7), (byte)(v << 1 & 0xFE | 1)];
    /// <summary>
    /// Reverses Stamp, dropping the prefix nibble and the three marker bits.
    /// </summary>
    static long Read(byte[] b, int p) =>
        (long)(b[p] & 0x0E) << 29 | (long)b[p + 1] << 22 | (long)(b[p + 2] & 0xFE) << 14 | (long)b[p + 3] << 7 | (long)b[p + 4] >> 1;
    /// <summary>
    /// Reads the 33-bit PCR base from the first five bytes of the PCR field.
    /// </summary>
    static long Pcr(byte[] b, int p) => (long)b[p] << 25 | (long)b[p + 1] << 17 | (long)b[p + 2] << 9 | (long)b[p + 3] << 1 | (long)b[p + 4] >> 7;

    static byte[] Packet(int flags, int counter, bool start, byte[] body)
    {
        // 0xFF fills the rest as stuffing. The header carries the sync byte 0x47, PID 1, an
        // optional start bit 0x40, then the flags over the 4-bit counter.
        var packet = Enumerable.Repeat((byte)0xFF, 188).ToArray();
        (packet[0], packet[1], packet[2], packet[3]) = (0x47, (byte)((start ? 0x40 : 0) | 0x01), 0x00, (byte)(flags << 4 | counter));
        body.CopyTo(packet, 4);
        return packet;
    }

    /// <summary>
    /// Cancels the token once enough bytes have been written, so Write's endless loop ends with
    /// OperationCanceledException.
    /// </summary>
    sealed class Sink(CancellationTokenSource stop, int enough) : MemoryStream
    {
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        {
            Write(data.Span);
            if (Length >= enough) stop.Cancel();
            return ValueTask.CompletedTask;
        }
    }

    [Fact]
    public async Task Each_pass_of_the_clip_moves_its_clocks_one_pass_later_and_keeps_counters_running()
    {
        // Adaptation field with a PCR, then a PES header with PTS near the 33-bit wrap and a DTS.
        byte[] first = [7, 0x10, 0, 0, 0x01, 0xF4, 0x7E, 0x00, 0, 0, 1, 0xE0, 0, 0, 0x80, 0xC0, 10, .. Stamp(3, Wrap - 10), .. Stamp(1, 5000)];
        // Counters 5, 9, 9: flags 3 is adaptation plus payload, 1 payload only, and 2 adaptation
        // only.
        byte[] clip = [.. Packet(3, 5, true, first), .. Packet(1, 9, false, []), .. Packet(2, 9, false, [183, 0])];
        using var stop = new CancellationTokenSource();
        using var sink = new Sink(stop, clip.Length * 2);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LoopbackLivePattern.Write(sink, clip, stop.Token));

        var output = sink.ToArray();
        Assert.Equal(clip.Length * 2, output.Length);
        // The adaptation-only packet does not advance the counter, so the first pass reads 5, 6, 6
        // and the second continues 7, 8, 8.
        Assert.Equal([5, 6, 6, 7, 8, 8], Enumerable.Range(0, 6).Select(i => output[i * 188 + 3] & 0x0F));
        // In the second pass, a PTS of Wrap-10 plus Pass wraps to Pass-10.
        Assert.Equal((1000 + Pass, Pass - 10, 5000 + Pass), (Pcr(output, 188 * 3 + 6), Read(output, 188 * 3 + 21), Read(output, 188 * 3 + 26)));
        // Prefix nibbles 3 and 1, the marker bits and the low bits after the PCR base stay as they
        // were.
        Assert.Equal((0x31, 0x11, 0x7E), (output[188 * 3 + 21] & 0xF1, output[188 * 3 + 26] & 0xF1, output[188 * 3 + 10] & 0x7F));
        // Packets without a PES start are passed through untouched apart from their counter.
        Assert.Equal(clip[188..], output[(188 * 4)..].Select((b, i) => i % 188 == 3 ? clip[188 + i] : b));
    }
}
