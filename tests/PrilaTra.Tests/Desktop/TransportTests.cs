using PrilaTra.Desktop;

namespace PrilaTra.Tests.Desktop;

/// <summary>The fullscreen transport: when it hides, and how a key wakes it.</summary>
public class TransportTests
{
    const int Tab = 0x09, Enter = 0x0D, Up = 0x26, Left = 0x25;

    [Fact]
    public void The_transport_hides_three_seconds_after_input_unless_something_holds_it()
    {
        Assert.False(TransportVisibilityPolicy.ShouldHide(12_999, 10_000, true, true, true, false, false));
        Assert.True(TransportVisibilityPolicy.ShouldHide(13_000, 10_000, true, true, true, false, false));
        // Windowed, nothing loaded, another window active, a seek or wake in progress, a menu open.
        Assert.False(TransportVisibilityPolicy.ShouldHide(20_000, 10_000, false, true, true, false, false));
        Assert.False(TransportVisibilityPolicy.ShouldHide(20_000, 10_000, true, false, true, false, false));
        Assert.False(TransportVisibilityPolicy.ShouldHide(20_000, 10_000, true, true, false, false, false));
        Assert.False(TransportVisibilityPolicy.ShouldHide(20_000, 10_000, true, true, true, true, false));
        Assert.False(TransportVisibilityPolicy.ShouldHide(20_000, 10_000, true, true, true, false, true));
    }

    [Fact]
    public void A_wake_key_only_reveals_the_transport_and_moves_focus_once_released()
    {
        var gate = new TransportWakeGate();
        // Seek keys, modified keys and windowed play are left to the player.
        Assert.False(gate.Begin(Left, true, false, false, false));
        Assert.False(gate.Begin(Tab, true, false, true, false));
        Assert.False(gate.Begin(Tab, false, false, false, false));
        Assert.False(gate.IsPending);

        // Tab held with auto-repeat is one wake; focus goes to the first control on release.
        Assert.True(gate.Begin(Tab, true, false, false, false));
        Assert.True(gate.Begin(Tab, true, false, false, false));
        Assert.True(gate.IsPending && gate.Contains(Tab));
        Assert.True(gate.Release(Tab, out var destination));
        Assert.Equal(TransportFocusDestination.First, destination);
        Assert.False(gate.IsPending);

        // Shift+Tab enters at the last control; a second key joins the wake, which ends with the last key up.
        Assert.True(gate.Begin(Tab, true, true, false, false));
        Assert.True(gate.Begin(Up, true, false, false, false));
        Assert.True(gate.Release(Tab, out _));
        Assert.True(gate.IsPending);
        Assert.True(gate.Release(Up, out destination));
        Assert.Equal(TransportFocusDestination.Last, destination);

        // Enter returns to the control used before; a cancelled wake leaves no key to release.
        Assert.True(gate.Begin(Enter, true, false, false, false));
        gate.Cancel();
        Assert.False(gate.Release(Enter, out _));
    }
}
