using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PrilaTra.Core;

namespace PrilaTra;

internal sealed partial class Skin
{
    static GridLength Auto => GridLength.Auto;

    /// <summary>
    /// The window asks for this before it retunes the item on show, so the tracks and delay the
    /// viewer picked can be put back on the new media.
    /// </summary>
    void CapturePlaybackPreferences()
    {
        object? player = NativePlayer;
        string key = CurrentKey();
        if (player == null || key == "") return;
        sessionSound = new ChannelSound(new TrackChoice(Track(player, true), ""), new TrackChoice(Track(player, false), ""), Delay(player));
        sessionSoundKey = key;
    }

    /// <summary>
    /// The window loads the selected playlist's guide on first use; its guide button opens it.
    /// </summary>
    async void OpenGuide(string account)
    {
        if (!Access(account)) return;
        if (await Host.PrepareGuideAsync() && account == Selected) NativeButton("GuideGridButton");
        else Message(L("No programme guide is available for this playlist.", "راهنمای برنامه برای این پلی‌لیست در دسترس نیست."));
    }

    /// <summary>
    /// Puts the player's own transport row in place of the window's stock buttons: Back, the
    /// play-order and seek steps, Play/Pause, and the Screen, Settings and More sheets.
    /// </summary>
    void InstallPlaybackActions()
    {
        if (galretoActions != null || (window.FindName("PlayPauseButton") as FrameworkElement)?.Parent is not FrameworkElement { Parent: DockPanel stock }
            || stock.Parent is not Grid bar) return;
        stockActions = stock;
        stockBefore = stock.Visibility;
        stock.Visibility = Visibility.Collapsed;
        galretoActions = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
        Grid.SetRow(galretoActions, Grid.GetRow(stock));
        bar.Children.Add(galretoActions);
        // A step past either end of the play order does nothing.
        void Step(int by)
        {
            int next = playIndex + by;
            if (playOrder == null || next < 0 || next >= playOrder.Count) return;
            playIndex = next;
            PlayTile(playOrder[next]);
        }
        playerBack = ActionVisual("back", "Back", "بازگشت", LeavePlayer);
        prevItem = ActionVisual("previous", "Previous", "قبلی", () => Step(-1));
        back10 = ActionVisual("rewind", "Back 10 s", "۱۰ ثانیه عقب", () => Seek(-10000));
        playSwitch = ActionVisual("play", "Play / Pause", "پخش / توقف", () => NativeButton("PlayPauseButton"));
        next10 = ActionVisual("forward", "Forward 10 s", "۱۰ ثانیه جلو", () => Seek(10000));
        nextItem = ActionVisual("next", "Next", "بعدی", () => Step(1));
        pictureSwitch = ActionVisual("screen", "Screen", "صفحه", () => OpenTools("screen"));
        optionsSwitch = ActionVisual("settings", "Settings", "تنظیمات", () => OpenTools("tracks"));
        moreSwitch = ActionVisual("more", "More", "بیشتر", () => OpenTools("more"));
        timeLabel = Caption("", 13, "#DBD3DF");
        timeLabel.HorizontalAlignment = HorizontalAlignment.Center;
        galretoActions.Children.Add(timeLabel);
        window.SizeChanged += (_, _) => Fit();
        Fit();
        // The options sheet hides the window's transport bar while it is open.
        controlsFrame = (Border)window.FindName("ControlsBar");
        // The player's clock runs for the window's life and stops as the window closes, before
        // the engine is let go.
        trackClock.Tick += (_, _) => TrackPlayer();
        Host.ShellCommand += command => { if (command == DesktopCommand.Closing) trackClock.Stop(); };
        trackClock.Start();
    }

    // Opening the Recently Played pick is done once the playlist it belongs to is selected.
    void ResumeHistorySelection() => _ = OpenPendingRecentAsync();

    /// <summary>
    /// The playlist's recordings, newest first; each opens its file in the Windows player.
    /// </summary>
    Grid RecordingsPage(string id)
    {
        var page = Page("RECORDINGS", NameOf(id), out var content);
        var list = ListIn(content);
        var entries = Host.ProfileStore.LoadRecordingIndex(id).Entries.OrderByDescending(e => e.RequestedStartUtc).ToList();
        if (entries.Count == 0) Hint(list, L("No recordings for this playlist yet.", "هنوز ضبطی برای این پلی‌لیست وجود ندارد."));
        foreach (RecordingEntry entry in entries)
        {
            string path = entry.FilePath;
            string title = entry.DisplayName != "" ? entry.DisplayName : entry.ChannelName;
            list.Children.Add(Choice(title, () =>
            {
                if (!File.Exists(path)) { Message(L("This recording file is no longer available.", "این فایل ضبط‌شده دیگر در دسترس نیست.")); return; }
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }, entry.RequestedStartUtc.ToLocalTime().ToString("g") + " · " + (entry.IsActive ? L("Recording", "در حال ضبط") : entry.Status)));
        }
        return page;
    }
}
