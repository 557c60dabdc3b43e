using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using VlcPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>The player window's own full screen, which it keeps in a field.</summary>
    private bool NativeVideoFullscreen => Field(window, "_isFullScreen") is true;

    /// <summary>
    /// Entering the player: from now on the options sheet follows the window as it moves or is
    /// resized. Removing first keeps a repeated start from hooking the handlers twice.
    /// </summary>
    private void StartTools()
    {
        window.LocationChanged -= Bounds; window.LocationChanged += Bounds;
        window.SizeChanged -= Resize; window.SizeChanged += Resize;
    }

    /// <summary>
    /// Leaving the player closes the options sheet and gives the native transport back the
    /// visibility it had before the sheet. With resume the same media goes on in the live
    /// preview, so what was observed of it still holds; otherwise the next player starts afresh.
    /// </summary>
    private void StopTools(bool resume)
    {
        window.LocationChanged -= Bounds; window.SizeChanged -= Resize;
        var sheet = toolsWindow;
        toolsWindow = null; toolsBody = null; toolsSheet = null; toolsHeading = null; toolsSig = "";
        toolCommands.Clear();
        sheet?.Close();
        if (transportBeforeTools is { } before) { controlsFrame.Visibility = before; transportBeforeTools = null; }
        if (!resume) { observed = observedMedia = null; soundKey = ""; }
    }

    /// <summary>
    /// The sheet window covers the player's content area exactly, so the sheet anchored in it
    /// keeps its corner of the video. Screen pixels are turned into the units windows are placed in.
    /// </summary>
    private void PlaceTools()
    {
        var sheet = toolsWindow;
        if (sheet == null || PresentationSource.FromVisual(root) is not { CompositionTarget: { } target }) return;
        var origin = target.TransformFromDevice.Transform(root.PointToScreen(new Point(0, 0)));
        sheet.Left = origin.X; sheet.Top = origin.Y;
        sheet.Width = root.ActualWidth; sheet.Height = root.ActualHeight;
    }

    /// <summary>A player button named by its label; the caller gives it its style.</summary>
    private Button ActionButton(string label, Action action)
    {
        var button = new Button { Content = label };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A transport face: the icon over a short caption. The icon strokes in the button's own
    /// foreground so it follows the style like the caption does.
    /// </summary>
    private static void Face(Button button, string icon, string label)
    {
        var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var glyph = new System.Windows.Shapes.Path { Data = Geometry.Parse(icon), Stretch = Stretch.Uniform, Width = 22, Height = 22, StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center };
        glyph.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new Binding(nameof(Button.Foreground)) { Source = button });
        face.Children.Add(glyph);
        face.Children.Add(new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 3, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis });
        button.Content = face;
    }

    /// <summary>Selects an audio or subtitle track; subtitle id -1 turns subtitles off.</summary>
    private static bool SelectTrack(object player, bool audio, int id) =>
        player is VlcPlayer mp && (audio ? mp.SetAudioTrack(id) : mp.SetSpu(id));

    /// <summary>The player's audio delay in milliseconds; the player keeps it in microseconds.</summary>
    private static int Delay(object player) => player is VlcPlayer mp ? (int)(mp.AudioDelay / 1000) : 0;

    /// <summary>
    /// Records the sound of the current item: a given choice replaces what the player now has, the
    /// rest is read from the player. It always holds for this session; it is saved for the item
    /// when remember is asked or the item is already remembered.
    /// </summary>
    private void SaveSound(object player, bool remember, TrackChoice? audio, TrackChoice? subtitle, int? delay)
    {
        var key = CurrentKey(); if (key == "") return;
        int audioId = Track(player, true), subtitleId = Track(player, false);
        var sound = new ChannelSound(
            audio ?? Tracks(player, true).FirstOrDefault(t => t.Id == audioId) ?? new TrackChoice(audioId, ""),
            subtitle ?? Tracks(player, false).FirstOrDefault(t => t.Id == subtitleId) ?? new TrackChoice(subtitleId, subtitleId < 0 ? "Off" : ""),
            delay ?? Math.Clamp(Delay(player), -5000, 5000));
        sessionSound = sound; sessionSoundKey = key;
        if (!remember && !options.SoundMemory.ContainsKey(key)) return;
        options.SoundMemory[key] = sound;
        Persist();
    }

    /// <summary>
    /// The player's clock (trackClock): it follows the active tune, puts the item's session or
    /// remembered sound and its picture size on each new media, and keeps the time label and an
    /// open options sheet current. A new player, media or item key starts the sound afresh.
    /// </summary>
    private void TrackPlayer()
    {
        object? player = NativePlayer;
        ObserveTune(player);
        object? media = Field(Field(window, "_tuner"), "_activeMedia");
        string key = CurrentKey();
        if (player is not VlcPlayer mp || media == null || key == "") { timeLabel.Text = ""; return; }
        if (observed != player || observedMedia != media || soundKey != key)
        {
            observed = player; observedMedia = media; soundKey = key;
            audioSet = subtitleSet = delaySet = false; playbackSeen = DateTime.MaxValue;
        }
        // The engine may pick its own tracks as the media opens, so the choice is put back until
        // it has played for a while (ApplyTrackPreference); playbackSeen is when it was first seen playing.
        if (mp.IsPlaying && playbackSeen == DateTime.MaxValue) playbackSeen = DateTime.UtcNow;
        if (mp.IsPlaying && PlayerPrefs.EffectiveSound(key, sessionSoundKey, sessionSound, options.SoundMemory.GetValueOrDefault(key)) is { } sound)
        {
            ApplyTrackPreference(true, sound.Audio, ref audioSet, mp);
            ApplyTrackPreference(false, sound.Subtitle, ref subtitleSet, mp);
            if (!delaySet) delaySet = mp.SetAudioDelay(PlayerPrefs.DelayUs(sound.DelayMs));
        }
        ApplyFit(mp);
        timeLabel.Text = string.Join("  ·  ", new[] { mp.Length > 0 ? Time(mp.Time) + " / " + Time(mp.Length) : "", DetectedDefinition(mp) }.Where(s => s != ""));
        if (toolsWindow?.IsVisible == true) DrawTools(false);
    }

    /// <summary>
    /// Steps through the stream: live goes through the host's timeshift rules, other media moves
    /// within its length.
    /// </summary>
    private void Seek(long deltaMs)
    {
        if (Host.CanSeekLive) { Host.SeekLive(deltaMs); return; }
        if (NativePlayer is VlcPlayer mp && mp.IsSeekable && mp.Length > 0) mp.Time = Math.Clamp(mp.Time + deltaMs, 0, mp.Length);
    }
}
