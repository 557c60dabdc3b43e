/*
 * Classifies live playback health from periodic samples by comparing each one with the previous
 * one. It records when media time, bytes read, decoded video and displayed pictures last advanced.
 * Ineligible samples and counter discontinuities restart the baseline, so the timers run from that
 * sample. Until the first progress, only a startup timeout can be reported. After that, the
 * detector tells input, decode and output stops apart by which timestamps stopped advancing.
 */
namespace PrilaTra.Core;

public sealed class LiveStallDetector
{
    public const long StartupTimeoutMs = 25_000;
    public const long StallTimeoutMs = 12_000;
    public const long MaximumSampleGapMs = 5_000;

    /// <summary>
    /// Previous sample; null means the next eligible sample only seeds the baseline.
    /// </summary>
    private LiveHealthReading? last;
    public bool HasProgress => progressed;
    long startedAt;
    long lastTimeAt;
    long lastReadAt;
    long lastDecodeAt;
    long lastDisplayAt;
    /// <summary>
    /// Number of samples since the baseline in which displayed pictures increased.
    /// </summary>
    int displayAdvances;
    /// <summary>
    /// Decoded-video count at the last display advance, used to measure decoding that never reaches
    /// the screen.
    /// </summary>
    int decodedAtDisplay;
    bool progressed;
    /// <summary>
    /// True only for the sample that advanced media time or displayed pictures.
    /// </summary>
    public bool FreshProgress { get; private set; }

    public void Reset(long now)
    {
        last = null;
        startedAt = lastTimeAt = lastReadAt = lastDecodeAt = lastDisplayAt = now;
        displayAdvances = 0;
        decodedAtDisplay = 0;
        progressed = false;
        FreshProgress = false;
    }

    /// <summary>
    /// False when either value is null, so a missing counter never counts as a drop.
    /// </summary>
    static bool Fell(long? before, long? after) => before is not null && after is not null && after < before;

    public LiveStall Observe(LiveHealthReading sample, bool eligible)
    {
        FreshProgress = false;
        if (!eligible)
        {
            Reset(sample.At);
            return LiveStall.None;
        }

        if (last is not { } before)
        {
            Reset(sample.At);
            last = sample;
            decodedAtDisplay = sample.DecodedVideo ?? 0;
            return LiveStall.None;
        }

        var elapsed = sample.At - before.At;
        // A baseline restart happens when the gap is not in (0, 5 000], when a counter fell, or
        // when media time went back more than 600 or forward more than elapsed + 1 800. Example:
        // elapsed 1 000 and media time 10 000 to 12 900 gives a jump of 2 900, which is over 2
        // 800, so the baseline restarts.
        var counterReset = elapsed <= 0 || elapsed > MaximumSampleGapMs ||
            Fell(before.ReadBytes, sample.ReadBytes) || Fell(before.DecodedVideo, sample.DecodedVideo) ||
            Fell(before.DisplayedPictures, sample.DisplayedPictures) ||
            (before.MediaTime >= 0 && sample.MediaTime >= 0 &&
             (sample.MediaTime < before.MediaTime - 600 || sample.MediaTime - before.MediaTime > elapsed + 1_800));
        if (counterReset)
        {
            Reset(sample.At);
            last = sample;
            decodedAtDisplay = sample.DecodedVideo ?? 0;
            return LiveStall.None;
        }

        last = sample;
        if (sample.MediaTime >= 0 && sample.MediaTime > before.MediaTime)
        {
            lastTimeAt = sample.At;
            progressed = true;
            FreshProgress = true;
        }
        // Lifted comparisons are false when either side is null, so missing counters never record
        // activity.
        if (sample.ReadBytes > before.ReadBytes) lastReadAt = sample.At;
        if (sample.DecodedVideo > before.DecodedVideo) lastDecodeAt = sample.At;
        if (sample.DisplayedPictures > before.DisplayedPictures)
        {
            lastDisplayAt = sample.At; decodedAtDisplay = sample.DecodedVideo ?? 0;
            displayAdvances++;
            progressed = true; FreshProgress = true;
        }

        // Before any progress, StartupTimeout is returned once 25 000 has passed since the
        // baseline.
        if (!progressed) return sample.At - startedAt >= StartupTimeoutMs ? LiveStall.StartupTimeout : LiveStall.None;

        var inputAndAudioStopped = sample.At - lastTimeAt >= StallTimeoutMs;
        var videoOutputStopped = sample.At - lastDisplayAt >= StallTimeoutMs;
        // Holds whenever the byte counter is positive; it decides whether the read timestamp or
        // the Buffering flag is checked below.
        var inputStopped = sample.ReadBytes is > 0;
        // Requires at least three display advances since the baseline and positive counters, which
        // also guarantees DecodedVideo is non-null for the ! below.
        var videoInputActive = sample.VideoExpected && displayAdvances >= 3 &&
            sample.DisplayedPictures is > 0 && sample.DecodedVideo is > 0;
        // InputStopped needs the display to be stopped, and either media time stopped or active
        // video that is buffering, plus reads idle for 12 000 or, with no usable byte counter,
        // Buffering.
        if ((inputAndAudioStopped || (videoInputActive && sample.Buffering)) && videoOutputStopped)
        {
            if (inputStopped && sample.At - lastReadAt >= StallTimeoutMs ||
                !inputStopped && sample.Buffering) return LiveStall.InputStopped;
        }
        // Reads must be recent, so the input is still flowing while the display has stopped.
        if (videoInputActive && inputStopped && sample.At - lastReadAt <= MaximumSampleGapMs &&
            videoOutputStopped)
        {
            if (inputAndAudioStopped && sample.At - lastDecodeAt >= StallTimeoutMs)
                return LiveStall.DecodeStopped;
            // OutputStopped when at least 30 frames have been decoded since the last display
            // advance and decoding advanced within the last 5 000.
            if (sample.DecodedVideo!.Value - decodedAtDisplay >= 30 &&
                sample.At - lastDecodeAt <= MaximumSampleGapMs)
                return LiveStall.OutputStopped;
        }
        return LiveStall.None;
    }
}
