using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using DockStyle = System.Windows.Forms.DockStyle;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace PrilaTra.Desktop;

/// <summary>
/// The sample film in a dialog of its own: the window's engine, but a player of its own, so what
/// the main player holds is left as it is.
/// </summary>
internal sealed class SampleMovieWindow : Window
{
    // The public web copy that Skin's "Play sample video" rows and the empty home open.
    private const string PublicCopy = "https://download.blender.org/peach/bigbuckbunny_movies/BigBuckBunny_320x180.mp4";

    internal SampleMovieWindow(Window owner, LibVLC engine, bool localOnly)
    {
        Owner = owner; Title = "PrilaTra · Sample film"; Width = 854; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.Black;
        var player = new MediaPlayer(engine);
        var view = new VideoView { MediaPlayer = player, Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Black };
        var status = new TextBlock { Foreground = Brushes.White, Margin = new(8) };
        var root = new DockPanel(); DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status); root.Children.Add(new WindowsFormsHost { Child = view });
        Content = root;
        // localOnly keeps the film off the network: only a copy installed beside the program plays.
        string local = Path.Combine(AppContext.BaseDirectory, "runtime", "sample", "BigBuckBunny_320x180.mp4");
        Uri? source = !localOnly ? new Uri(PublicCopy) : File.Exists(local) ? new Uri(local) : null;
        Media? media = source is null ? null : new Media(engine, source, ":http-user-agent=PrilaTra/1.1.48");
        if (media is null) status.Text = "The sample film is not installed on this computer.";
        player.EncounteredError += (_, _) => Dispatcher.InvokeAsync(() => status.Text = "The sample film could not be played.");
        Loaded += (_, _) =>
        {
            if (media is null) return;
            // Bound before Play, so the engine never opens a window of its own.
            player.Hwnd = view.Handle;
            player.Play(media);
        };
        // As in the main window: the view lets go of the player first, and the engine work runs
        // off the UI thread.
        Closed += (_, _) =>
        {
            view.MediaPlayer = null;
            Task.Run(() => { try { player.Stop(); } finally { player.Dispose(); media?.Dispose(); } });
        };
    }
}
