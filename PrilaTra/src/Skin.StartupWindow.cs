using System.Windows;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The window opens at 1280×760, more than some laptop work areas hold. Before it is first
    /// shown it is shrunk to fit, never below its minimum size; CenterScreen then places it.
    /// </summary>
    internal static void FitStartupWindow(Window window)
    {
        Rect area = SystemParameters.WorkArea;
        window.Width = Math.Max(window.MinWidth, Math.Min(window.Width, area.Width));
        window.Height = Math.Max(window.MinHeight, Math.Min(window.Height, area.Height));
    }
}
