using PrilaTra.Core;

namespace PrilaTra.Tests.Core;

public class LiveRecoveryTests
{
    static LiveHealthReading Sample(long at, long time, long? read, int? decoded, int? shown, bool buffering = false) =>
        new(at, time, read, decoded, shown, buffering, VideoExpected: true);

    /// <summary>Plays normally for a while, then runs the given samples every second from 20 s.</summary>
    static LiveStall Run(LiveStallDetector detector, Func<long, LiveHealthReading> after)
    {
        detector.Reset(0);
        // The healthy phase runs 11 seconds at 10 bytes per millisecond and 25 frames per second
        // (t / 40).
        for (long t = 0; t <= 10_000; t += 1_000) detector.Observe(Sample(t, t, t * 10, (int)t / 40, (int)t / 40), true);
        var result = LiveStall.None;
        for (long t = 11_000; t <= 30_000; t += 1_000) result = detector.Observe(after(t), true);
        return result;
    }

    [Fact]
    public void A_stalled_stream_is_classified_and_the_budget_decides_the_reconnects()
    {
        var detector = new LiveStallDetector();
        // Nothing more arrives: no bytes, no time, no pictures.
        Assert.Equal(LiveStall.InputStopped, Run(detector, t => Sample(t, 10_000, 100_000, 250, 250)));

        var budget = new LiveReconnectBudget(); var cache = new LiveInputCache();
        var delays = new List<double>();
        for (var i = 0; i < 3; i++)
        {
            Assert.True(budget.TryReserve(1_000 * i, 3, out var delay));
            delays.Add(delay.TotalSeconds); cache.NoteInputStall();
        }
        // Delays double from 2 s. A fourth reservation inside the window is refused and opens the
        // circuit.
        Assert.Equal([2, 4, 8], delays);
        Assert.False(budget.TryReserve(4_000, 3, out _));
        Assert.True(budget.CircuitOpen);
        // Three input stalls lift 1,500 ms to 3,750 ms.
        Assert.Equal(3_750, cache.Effective(1_500));
    }

    [Fact]
    public void Bytes_still_arriving_point_past_the_input_stage()
    {
        var detector = new LiveStallDetector();
        // Bytes and decoding go on, pictures stop: the output stage stalled.
        Assert.Equal(LiveStall.OutputStopped, Run(detector, t => Sample(t, 10_000, t * 10, (int)t / 40, 250)));
        // Bytes go on, decoding and pictures stop.
        Assert.Equal(LiveStall.DecodeStopped, Run(detector, t => Sample(t, 10_000, t * 10, 250, 250)));
    }

    [Fact]
    public void A_stream_that_never_starts_times_out_and_a_sample_gap_starts_over()
    {
        var detector = new LiveStallDetector();
        detector.Reset(0);
        var result = LiveStall.None;
        // With no playback time and nothing decoded for 25 s, the result is StartupTimeout.
        for (long t = 0; t <= 25_000; t += 1_000) result = detector.Observe(Sample(t, -1, 0, 0, 0), true);
        Assert.Equal(LiveStall.StartupTimeout, result);
        // A gap longer than 5 s restarts tracking, and ineligible samples never report.
        Assert.Equal(LiveStall.None, detector.Observe(Sample(40_000, -1, 0, 0, 0), true));
        Assert.Equal(LiveStall.None, detector.Observe(Sample(41_000, -1, 0, 0, 0), false));
    }

    [Fact]
    public void The_budget_forgets_attempts_after_five_minutes_and_refuses_a_clock_going_back()
    {
        var budget = new LiveReconnectBudget();
        Assert.True(budget.TryReserve(0, 1, out _));
        // Once the earlier attempt is forgotten, the delay is back to 2 s.
        Assert.True(budget.TryPlan(300_000, 1, out var delay));
        Assert.Equal(2, delay.TotalSeconds);
        Assert.False(budget.TryPlan(0, 0, out _));

        var clock = new LiveReconnectBudget();
        Assert.True(clock.TryReserve(10_000, 5, out _));
        // Planning at 5 s after a reservation at 10 s opens the circuit, and only Reset clears it.
        Assert.False(clock.TryPlan(5_000, 5, out _));
        Assert.True(clock.CircuitOpen);
        clock.Reset();
        Assert.True(clock.TryPlan(5_000, 5, out _));
    }

    [Fact]
    public void The_input_cache_grows_only_up_to_its_ceiling()
    {
        var cache = new LiveInputCache();
        for (var i = 0; i < 5; i++) cache.NoteInputStall();
        // On a protected route the grown cache stops at 4,000 ms. A configured value above the
        // ceiling stays as given, and five stalls lift 100 ms to 2,550 ms.
        Assert.Equal(4_000, cache.Effective(1_500, protectedRoute: true));
        Assert.Equal(6_000, cache.Effective(6_000));
        Assert.Equal(2_550, cache.Effective(100));
    }
}
