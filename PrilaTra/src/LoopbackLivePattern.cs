namespace PrilaTra;

/// <summary>
/// Generates the loopback live stream: a TS clip replayed at real time, whose PCR, PTS and DTS
/// are shifted forward by one pass length for every repetition. The player therefore always
/// sees a continuous, monotonic stream instead of the same recording starting over at 00:00.
/// </summary>
internal static class LoopbackLivePattern
{
    /// <summary>
    /// Transport stream packets are a fixed 188 bytes; the offsets below assume every packet starts
    /// on a multiple of this.
    /// </summary>
    private const int Packet = 188;

    /// <summary>How long one pass through the loop lasts, paced at real time.</summary>
    private const int DurationMs = 14_000;

    /// <summary>33-bit MPEG clock mask.</summary>
    private const long ClockMask = (1L << 33) - 1;

    /// <summary>
    /// Streams the clip over and over, shifting PCR and PTS/DTS forward a little more each
    /// time, until cancelled. Continuity counters are kept running per PID.
    /// </summary>
    internal static async Task Write(System.IO.Stream destination, byte[] clip, CancellationToken cancellation)
    {
        // One slot per 13-bit PID (0 to 8191); -1 means the PID has not been seen yet, so its
        // first counter is taken from the clip as is.
        var continuity = new int[8192];
        Array.Fill(continuity, -1);
        // One working copy of the clip, refilled and re-stamped on every pass.
        var pass = new byte[clip.Length];

        // The pacing clock is a Stopwatch rather than DateTime.UtcNow: the wall clock can jump,
        // and a backwards jump would turn every Delay below into an effectively unbounded wait.
        // Stopwatch is monotonic, so the pace can only stall, never run away.
        var clockStarted = System.Diagnostics.Stopwatch.StartNew();
        for (var loop = 0; ; loop++)
        {
            cancellation.ThrowIfCancellationRequested();

            // Each repetition moves the timestamps one pass length further (DurationMs in
            // 90 kHz ticks), so no two passes ever carry the same value.
            System.Array.Copy(clip, pass, clip.Length);
            // 1,260,000 ticks is 14,000 ms at 90 kHz, so pass 3 carries timestamps 3,780,000 ticks
            // (42 s) ahead of the recording.
            ShiftClock(pass, loop * 1_260_000L, continuity);

            // 1316 bytes is seven 188-byte packets per write.
            for (var written = 0; written < pass.Length; written += 1316)
            {
                // One pass is DurationMs long no matter how big the clip is.
                var due = loop * (long)DurationMs + written * (long)DurationMs / pass.Length - clockStarted.ElapsedMilliseconds;
                // Behind schedule gives zero or less; the chunk is written at once to catch up
                // rather than waiting.
                if (due > 0)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(due), cancellation).ConfigureAwait(false);
                }
                await destination.WriteAsync(pass.AsMemory(written, Math.Min(1316, pass.Length - written)), cancellation)
                                 .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Walks the packets of the whole buffer: keeps each PID's continuity counter running, then
    /// lifts every PCR and every PTS/DTS by <c>shift</c> ticks.
    /// </summary>
    private static void ShiftClock(byte[] data, long shift, int[] continuity)
    {
        for (var offset = 0; offset + Packet <= data.Length; offset += Packet)
        {
            // The low 5 bits of byte 1 plus byte 2 form the 13-bit PID.
            var pid = (data[offset + 1] & 0x1F) * 256 + data[offset + 2];
            var flags = data[offset + 3] >> 4;
            // Bit 0 of the upper nibble is the payload flag; only packets with a payload advance
            // the counter.
            var pusi = (flags & 0b01) != 0;

            // Continuity counting has to stay coherent across the forced clip boundary, so
            // every packet is renumbered — including the first pass.
            var counter = continuity[pid] < 0 ? data[offset + 3] & 0x0F : (continuity[pid] + (pusi ? 1 : 0)) & 0x0F;
            continuity[pid] = counter;
            data[offset + 3] = (byte)((data[offset + 3] & 0xF0) | counter);

            var cursor = offset + 4;
            // Bit 1 of the upper nibble says an adaptation field follows, and the payload begins
            // after it.
            if ((flags & 0b10) != 0)
            {
                // adaptation field: field length, then flags
                var afLength = data[cursor];
                // A PCR needs 6 bytes after the flags byte, so a shorter field is not read.
                if (afLength >= 7 && (data[cursor + 1] & 0x10) != 0)
                {
                    // 33-bit PCR base moves by shift; the 9-bit extension is left alone
                    var base_ = cursor + 2;
                    var value = ((long)data[base_] << 25)
                                | ((long)data[base_ + 1] << 17)
                                | ((long)data[base_ + 2] << 9)
                                | ((long)data[base_ + 3] << 1)
                                | ((uint)data[base_ + 4] >> 7);
                    // The mask wraps the base at 2^33 as the MPEG clock does, instead of carrying
                    // into unrelated bits.
                    value = (value + shift) & ClockMask;
                    data[base_] = (byte)(value >> 25);
                    data[base_ + 1] = (byte)(value >> 17);
                    data[base_ + 2] = (byte)(value >> 9);
                    data[base_ + 3] = (byte)(value >> 1);
                    // rest of byte 5 (extension + reserved) is untouched
                    data[base_ + 4] = (byte)((data[base_ + 4] & 0x7F) | ((int)(value & 1) << 7));
                }
                cursor += 1 + afLength;
            }

            // Only a packet whose payload-unit-start bit (0x40 in byte 1) is set begins a PES
            // header.
            if (!pusi || (data[offset + 1] & 0x40) == 0)
            {
                continue;
            }

            // PES header: start code prefix, then optional PTS/DTS at fixed offsets
            if (cursor + 14 > offset + Packet || data[cursor] != 0 || data[cursor + 1] != 0 || data[cursor + 2] != 1)
            {
                continue;
            }
            // The top two bits of the PES flags byte: 2 means PTS only, 3 means PTS and DTS.
            var ptsDtsFlags = data[cursor + 7] >> 6;
            if (ptsDtsFlags is 2 or 3)
            {
                ShiftPesTime(data, cursor + 9, shift);          // PTS, present with or without DTS
            }
            // The DTS sits 5 bytes after the PTS and is shifted only if it fits inside this
            // packet.
            if (ptsDtsFlags == 3 && cursor + 19 <= offset + Packet)
            {
                ShiftPesTime(data, cursor + 14, shift);         // DTS, only when flagged separately
            }
        }
    }

    /// <summary>A PES timestamp: 5 bytes, 33 bits over 90 kHz, with the "0011" prefix intact.</summary>
    private static void ShiftPesTime(byte[] data, int p, long shift)
    {
        // PTS/DTS is 33 bits over 90 kHz: same budget as the PCR
        var value = ((long)(data[p] & 0x0E) << 29)
                    | ((long)data[p + 1] << 22)
                    | ((long)(data[p + 2] & 0xFE) << 14)
                    | ((long)data[p + 3] << 7)
                    | ((uint)data[p + 4] >> 1);
        value = (value + shift) & ClockMask;
        // Bits 32 to 30 go into the 0x0E slot; the prefix and marker bit in 0xF1 stay as recorded.
        data[p] = (byte)((data[p] & 0xF1) | (int)((value >> 29) & 0x0E));
        data[p + 1] = (byte)(value >> 22);
        data[p + 2] = (byte)(((value >> 14) & 0xFE) | 0x01);   // marker bit
        data[p + 3] = (byte)(value >> 7);
        data[p + 4] = (byte)(((value << 1) & 0xFE) | 0x01);    // marker bit
    }
}
