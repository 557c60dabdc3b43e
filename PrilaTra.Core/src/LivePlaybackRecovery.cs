/*
 * LiveReconnectBudget limits reconnect attempts within a sliding window, spaces them with a
 * doubling delay, and opens a circuit that refuses all further attempts until Reset.
 * LiveInputCache raises the playback cache after each input stall, capped, and never below the
 * configured value.
 */
namespace PrilaTra.Core;

public sealed class LiveReconnectBudget
{
    readonly Queue<long> attempts = new();
    public bool CircuitOpen { get; private set; }
    public int AttemptsInWindow => attempts.Count;

    public void Reset() { attempts.Clear(); CircuitOpen = false; }

    /// <summary>
    /// Checks without recording. The maximum is clamped to 0..5, and 0 refuses at once. Delay is
    /// 2^(count+1) seconds capped at 15: 0 prior attempts gives 2 s, 2 gives 8 s, 3 gives 16 s,
    /// capped to 15 s.
    /// </summary>
    public bool TryPlan(long now, int configuredMaximum, out TimeSpan delay)
    {
        delay = TimeSpan.Zero;
        var maximum = Math.Clamp(configuredMaximum, 0, 5);
        if (CircuitOpen || maximum == 0) return false;
        // A clock earlier than the oldest stamp opens the circuit rather than letting the window
        // logic misbehave.
        if (attempts.TryPeek(out var oldest) && now < oldest) { CircuitOpen = true; return false; }
        while (attempts.TryPeek(out var stamp) && now - stamp >= 300_000) attempts.Dequeue();
        if (attempts.Count >= maximum) { CircuitOpen = true; return false; }
        delay = TimeSpan.FromSeconds(Math.Min(15, Math.Pow(2, attempts.Count + 1)));
        return true;
    }

    /// <summary>
    /// Records now only when TryPlan allows the attempt.
    /// </summary>
    public bool TryReserve(long now, int configuredMaximum, out TimeSpan delay)
    {
        if (!TryPlan(now, configuredMaximum, out delay)) return false;
        attempts.Enqueue(now);
        return true;
    }
}

public sealed class LiveInputCache
{
    int incrementMs;
    public void Reset() => incrementMs = 0;
    /// <summary>
    /// Each stall adds 750, so three stalls reach the 2 250 cap.
    /// </summary>
    public void NoteInputStall() => incrementMs = Math.Min(incrementMs + 750, 2_250);

    /// <summary>
    /// Example: configured 1 500, increment 2 250, protected route adds 1 000, giving 4 750, capped
    /// at 4 000. With configured 5 000, Max returns 5 000, so the cap never goes below the
    /// configured value.
    /// </summary>
    public int Effective(int configuredMs, bool protectedRoute = false)
    {
        var baseCache = Math.Clamp(configuredMs, 300, 10_000);
        var increment = incrementMs + (protectedRoute ? 1_000 : 0);
        return Math.Max(baseCache, Math.Min(baseCache + increment, 4_000));
    }
}
