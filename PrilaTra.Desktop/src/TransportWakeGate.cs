namespace PrilaTra.Desktop;

/// <summary>Where focus goes once a wake key is released.</summary>
internal enum TransportFocusDestination { Remembered, First, Last }

/// <summary>
/// The fullscreen transport hides three seconds after the last input, while something is loaded
/// (paused too) and nothing holds it: a seek or drag, a pending wake, an open menu.
/// </summary>
internal static class TransportVisibilityPolicy
{
    internal const long HideAfterMs = 3000;

    internal static bool ShouldHide(long now, long lastInput, bool fullScreen, bool playing, bool active, bool interacting, bool menuOpen) =>
        fullScreen && playing && active && !interacting && !menuOpen && now - lastInput >= HideAfterMs;
}

/// <summary>
/// A key that reaches the fullscreen video while the transport is hidden only wakes the
/// transport: it must not also act on the player or move focus while held (auto-repeat
/// included). Focus moves once every wake key is up. Tab enters at the first control, Shift+Tab
/// at the last, Up, Down and Enter at the one used before. Left and Right stay seek keys.
/// </summary>
internal sealed class TransportWakeGate
{
    private const int Tab = 0x09, Enter = 0x0D, Up = 0x26, Down = 0x28;
    private readonly HashSet<int> held = new();
    private TransportFocusDestination destination;

    internal static bool IsNavigationKey(int virtualKey) => virtualKey is Tab or Enter or Up or Down;

    internal bool IsPending => held.Count != 0;

    /// <summary>
    /// True when the key belongs to a wake: it starts one, or joins the one pending (a repeat,
    /// or a second key held with it).
    /// </summary>
    internal bool Begin(int virtualKey, bool fullScreenStarted, bool shift, bool control, bool alt)
    {
        if (!IsNavigationKey(virtualKey)) return false;
        if (IsPending) { held.Add(virtualKey); return true; }
        if (!fullScreenStarted || control || alt || (shift && virtualKey != Tab)) return false;
        held.Add(virtualKey);
        destination = virtualKey != Tab ? TransportFocusDestination.Remembered : shift ? TransportFocusDestination.Last : TransportFocusDestination.First;
        return true;
    }

    internal bool Contains(int virtualKey) => held.Contains(virtualKey);

    /// <summary>
    /// True when the released key was part of the wake; the wake is over (IsPending false) once
    /// its last key is up.
    /// </summary>
    internal bool Release(int virtualKey, out TransportFocusDestination destination)
    {
        destination = this.destination;
        return held.Remove(virtualKey);
    }

    internal void Cancel() => held.Clear();
}
