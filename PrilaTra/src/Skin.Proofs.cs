using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PrilaTra;

/// <summary>Helpers of the built-in self-test (GALRETO_SKIN_SMOKE, GALRETO_UI_PROOF).</summary>
internal sealed partial class Skin
{
    /// <summary>
    /// The button the home screen names so, in page content, footer or overlays alike. A visible
    /// one wins over one that is collapsed; a missing name fails the check.
    /// </summary>
    Button NamedButton(string name)
    {
        window.UpdateLayout();
        var named = WalkVisual(home).OfType<Button>().Where(b => AutomationProperties.GetName(b) == name).ToList();
        return named.FirstOrDefault(b => b.IsVisible) ?? named.FirstOrDefault() ?? throw new Exception("Missing button: " + name);
    }

    /// <summary>
    /// Writes name.png into the GALRETO_UI_PROOF folder, when that names one: the whole window, or
    /// only the home screen.
    /// </summary>
    void ProofImage(string name, bool wholeWindow = true)
    {
        var folder = Environment.GetEnvironmentVariable("GALRETO_UI_PROOF");
        if (string.IsNullOrWhiteSpace(folder)) return;
        Directory.CreateDirectory(folder);
        window.UpdateLayout();
        FrameworkElement shot = wholeWindow ? window : home;
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(shot.ActualWidth), (int)Math.Ceiling(shot.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(shot);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(stream);
    }

    /// <summary>
    /// The recent wall shows played entries or says why it has none, and is recorded as a proof.
    /// </summary>
    async Task CheckRecentWallProof()
    {
        // The wall focuses and fills at Input priority; waiting for idle lets it finish first.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
        bool cards = WalkVisual(home.Deck).OfType<Button>().Any(b => b.IsVisible && b.Tag is HistoryEntry);
        bool note = Logical(home.Deck).OfType<TextBlock>().Any(t => t.IsVisible
            && (t.Text.StartsWith("Nothing has been played", StringComparison.Ordinal) || t.Text.StartsWith("No recently played", StringComparison.Ordinal)));
        if (!cards && !note) throw new Exception("Recent wall shows neither history nor its empty note");
        ProofImage("recent-wall", false);
    }
}
