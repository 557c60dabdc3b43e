namespace PrilaTra.Tests.Playback;

/// <summary>The displayed-picture stall evidence the player samples every 2 s during playback.</summary>
public class FreezeTimelineTests
{
    static VideoSample Sample(long at, long read, int decoded, int displayed, bool buffering = false, string route = "direct", double cpu = 0) =>
        new(at, at, read, decoded, displayed, 0, 0, buffering, route, route + "|scope|1", cpu > 0 ? new(at, cpu, 300, 40, 2_000, false) : default);

    /// <summary>Plays normally up to 10 s (or <paramref name="steady"/>), then feeds the stall samples to <paramref name="until"/>.</summary>
    static FreezeTimeline Play(Func<long, VideoSample> stall, long until, long steady = 10_000)
    {
        var timeline = new FreezeTimeline();
        for (long at = 0; at <= steady; at += 2_000) timeline.Add(Sample(at, 1_000 + at * 100, (int)at / 40, (int)at / 40));
        for (var at = steady + 2_000; at <= until; at += 2_000) timeline.Add(stall(at));
        return timeline;
    }

    [Fact]
    public void A_picture_that_stops_while_decoding_goes_on_is_reported_as_an_output_stall_until_it_resumes()
    {
        var timeline = Play(at => Sample(at, 1_000 + at * 100, (int)at / 40, 250), 14_000);
        var report = timeline.Latest!.Report().ToList();
        Assert.Equal("Displayed-picture stall measured for at least 4.0 s · 3 VLC readings · direct · recovery unobserved", report[0]);
        Assert.Equal("During sampled stall: input bytes +400000, decoded +100, displayed +0, demux corrupt +0, discontinuities +0.", report[1]);
        Assert.StartsWith("Pinned evidence: before-window partial, after-window collecting", report[2]);
        Assert.StartsWith("Video output (low evidence)", report[3]);

        timeline.Add(Sample(16_000, 1_000 + 16_000 * 100, 400, 300));
        Assert.EndsWith("display later resumed", timeline.Latest!.Report().First());
    }

    [Theory]
    [InlineData(true, true, false, 0, "Video output")]
    [InlineData(true, false, false, 0, "Decoder or stream")]
    [InlineData(false, false, true, 0, "Delivery path")]
    [InlineData(false, false, false, 90, "Resource contention (low evidence): high normalized process CPU coincided")]
    [InlineData(false, false, false, 0, "Cause unknown")]
    public void The_counters_that_kept_moving_name_the_stage_that_stalled(bool bytes, bool decoding, bool buffering, double cpu, string cause)
    {
        // Decoding, where it goes on, resumes only after one still interval: the latest reading decides.
        var timeline = Play(at => Sample(at, bytes ? 1_000 + at * 100 : 1_001_000, decoding && at > 12_000 ? (int)at / 40 : 250, 250, buffering, cpu: cpu), 14_000);
        var causes = timeline.Latest!.Report().Where(l => l.Contains(" evidence): ") || l.StartsWith("Cause unknown"));
        Assert.StartsWith(cause, Assert.Single(causes));
    }

    [Fact]
    public void A_pinned_capture_closes_30_s_after_detection_or_when_the_session_breaks()
    {
        // Onset at 40 s, detected at 44 s: the capture holds 10 s .. 74 s.
        var timeline = Play(at => Sample(at, 1_000 + at * 100, (int)at / 40, 1_000), 74_000, steady: 40_000);
        var capture = Assert.Single(timeline.PinnedCaptures());
        Assert.Equal("onsetMs=40000 detectedMs=44000 preComplete=True postComplete=True stop=complete samples=33", capture.Dump().First());
        // Samples off the window's exact edge: the last one before it opens the capture.
        Assert.True(new FreezeCapture(40_000, 44_000, [Sample(9_000, 0, 0, 0), Sample(11_000, 0, 0, 0)]).HasFullPreWindow);

        // A different route is another session: the open capture stops, counters are not combined.
        timeline = Play(at => Sample(at, 1_000 + at * 100, (int)at / 40, 250, route: at < 16_000 ? "direct" : "relay"), 18_000);
        Assert.Equal("interrupted", Assert.Single(timeline.PinnedCaptures()).StopReason);
        Assert.Contains(timeline.Latest!.Report(), l => l.Contains("after-window interrupted"));
    }
}
