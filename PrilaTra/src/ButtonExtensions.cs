using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PrilaTra;

internal static class ButtonExtensions
{
    /// <summary>
    /// Marks the button with a named state through its Tag, which styles can trigger on; turning
    /// the state off clears the Tag only when it still holds that state.
    /// </summary>
    internal static void SetClass(this Button button, string name, bool on)
    {
        if (on) button.Tag = name;
        else if (Equals(button.Tag, name)) button.Tag = null;
    }

    /// <summary>Runs the button's Click handlers as a press would.</summary>
    internal static void RaisePressedEvent(this Button button) =>
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
}
