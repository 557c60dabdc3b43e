using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrilaTra;

/// <summary>
/// The home screen's backdrop behind header, content and footer; Home hides it on catalog pages.
/// It takes no input, so everything above it stays clickable.
/// </summary>
public sealed class Sky : Border
{
    public Sky()
    {
        IsHitTestVisible = false;
        Background = new LinearGradientBrush(Color.FromRgb(0x1B, 0x12, 0x2E), Color.FromRgb(0x05, 0x05, 0x0A), 90);
    }
}
