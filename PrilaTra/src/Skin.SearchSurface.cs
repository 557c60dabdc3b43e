using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Hides the open source surface without closing it; the catalog overlay's publish step shows it
    /// again.
    /// </summary>
    private void Hide()
    {
        if (sourceSurface != null) sourceSurface.Visibility = Visibility.Collapsed;
    }

    /// <summary>One key of the on-screen search keyboard, as the surface's closure SearchEditor draws it.</summary>
    private Button KeyCap(string label, Action press) => new SearchEditor { owner = this }.KeyButton(label, press);

    /// <summary>
    /// Moves the layout index to the next layout, wrapping, whose code is allowed; with none allowed
    /// the index stays.
    /// </summary>
    private static void Cycle(ref int index, Func<string, bool> allowed)
    {
        for (int step = 1; step <= SearchLayouts.All.Length; step++)
        {
            int next = (index + step) % SearchLayouts.All.Length;
            if (allowed(SearchLayouts.All[next].Code)) { index = next; return; }
        }
    }

    /// <summary>A Persian letter is a letter on the Persian keyboard layout.</summary>
    private static bool IsPersian(char c) => char.IsLetter(c) && SearchLayouts.All.Single(layout => layout.Code == "FA").Keys.Contains(c);

    /// <summary>Whether the text has a Persian letter.</summary>
    private static bool Has(string text) => text.Any(IsPersian);

    private static bool IsDown(Key key) => key == Key.Down;

    /// <summary>Whether the element is the open source surface or inside it.</summary>
    private bool IsSearchFocus(DependencyObject? element)
    {
        for (DependencyObject? node = element; node != null;
             node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
            if (ReferenceEquals(node, sourceSurface)) return true;
        return false;
    }
}
