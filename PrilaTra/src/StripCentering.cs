using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrilaTra;

internal static class StripCentering
{
    /// <summary>
    /// Lines a horizontal page strip up with the button it opens from: the strip takes at least
    /// that button's height, and the scroll viewer around it brings the button of the zero-based
    /// page index to the middle. Values are written only when they change, since this runs on
    /// layout passes.
    /// </summary>
    internal static void CenterOnSelectedIndex(this StackPanel strip, int index, double height)
    {
        if (strip.MinHeight != height) strip.MinHeight = height;
        if (strip.Parent is not ScrollViewer viewer) return;
        string label = (index + 1).ToString();
        if (strip.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Content, label)) is not { IsLoaded: true } button) return;
        double middle = button.TranslatePoint(new Point(button.ActualWidth / 2, 0), strip).X;
        double offset = System.Math.Max(0, System.Math.Min(viewer.ScrollableWidth, middle - viewer.ViewportWidth / 2));
        if (System.Math.Abs(viewer.HorizontalOffset - offset) > .5) viewer.ScrollToHorizontalOffset(offset);
    }
}
