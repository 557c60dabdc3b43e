/*
 * Picks a name's flow direction from its first letter, which decides RightToLeft when it lies in a
 * right-to-left script code range.
 */
using System.Windows;

namespace PrilaTra;

internal sealed partial class Skin
{
    internal static FlowDirection NameDirection(string name)
    {
        // Only the first letter counts: digits, spaces and punctuation are skipped, so "12 שלום"
        // reads right-to-left.
        foreach (char c in name.Where(char.IsLetter))
            return c >= '\u0590' && c <= '\u08ff' || c >= 0xfb1d && c <= 0xfefc
                ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // An empty name, or one with no letters, stays left-to-right.
        return FlowDirection.LeftToRight;
    }
}
