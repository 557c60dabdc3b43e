using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>Presses a button the way a pointer click does, running its Click handlers.</summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));

    /// <summary>
    /// Sends real wheel messages to a window handle at the target's centre. The player takes no
    /// mouse input, so the saved and the native volume must both stay where they were.
    /// </summary>
    private async Task CheckVolumeOn(IntPtr hwnd, FrameworkElement target, int volume, object native)
    {
        const uint WheelMessage = 0x020A;
        var centre = target.PointToScreen(new Point(target.ActualWidth / 2, target.ActualHeight / 2));
        // The cursor position goes in lParam as two 16-bit screen coordinates, the wheel delta in
        // the high word of wParam.
        nint at = ((int)centre.Y << 16) | ((int)centre.X & 0xFFFF);
        foreach (var delta in new[] { 120, -120 })
        {
            SendWheelMessage(hwnd, WheelMessage, delta << 16, at);
            await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
            await Task.Delay(120);
            if (Convert.ToInt32(Prop(State, "VolumeLevel")) != volume || !Equals(Prop(NativePlayer, "Volume"), native))
                throw new Exception($"Mouse wheel over {target.GetType().Name} {System.Windows.Automation.AutomationProperties.GetName(target)} changed the volume");
        }
    }
}
