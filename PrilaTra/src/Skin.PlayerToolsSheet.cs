using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrilaTra;

/// <summary>The player's options sheet (tracks, screen, more) and the track readings it shows.</summary>
internal sealed partial class Skin
{
    string ToolsTitle(string tab) => tab switch
    {
        "screen" => L("Picture", "تصویر"),
        "more" => L("More", "بیشتر"),
        "reminders" => L("Programme reminders", "یادآوری برنامه‌ها"),
        _ => L("Audio & subtitles", "صدا و زیرنویس"),
    };

    /// <summary>The player's audio or subtitle tracks; the "disable" entry (id -1) is left out.</summary>
    static List<TrackChoice> Tracks(object player, bool audio) =>
        Items(Prop(player, audio ? "AudioTrackDescription" : "SpuDescription"))
            .Select(d => new TrackChoice(Convert.ToInt32(Prop(d, "Id")), Txt(d, "Name")))
            .Where(t => t.Id >= 0).ToList();

    /// <summary>The selected audio or subtitle track id; -1 when none is selected.</summary>
    static int Track(object player, bool audio) => Convert.ToInt32(Prop(player, audio ? "AudioTrack" : "Spu") ?? -1);

    /// <summary>
    /// Opens the options sheet on a page, building it the first time: a panel anchored to the
    /// bottom right over the video, in its own window kept above the player. The transport hides
    /// while it is open. The subtitle shortcut opens the tracks page on its subtitle rows.
    /// </summary>
    void OpenTools(string tab)
    {
        toolsTab = tab == "subtitle" ? "tracks" : tab;
        toolsSig = "";
        if (toolsWindow == null)
        {
            toolsHeading = Text("", 20, "#FFFFFF", true);
            var back = ActionButton(L("Back", "بازگشت"), CloseTools);
            back.Style = PlayerStyle("PlayerOption");
            AutomationProperties.SetAutomationId(back, "tools-back");
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(back, Dock.Left);
            header.Children.Add(back);
            toolsHeading.VerticalAlignment = VerticalAlignment.Center;
            toolsHeading.Margin = new Thickness(12, 0, 0, 0);
            header.Children.Add(toolsHeading);
            toolsBody = new StackPanel();
            var layout = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            layout.Children.Add(header);
            layout.Children.Add(Scroll(toolsBody));
            toolsSheet = new Border
            {
                Child = layout, Background = Brush("#F0101016"), BorderBrush = Brush("#54414B"), BorderThickness = new Thickness(1),
                Padding = new Thickness(14), Width = 380, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            };
            toolsWindow = new Window
            {
                Owner = window, Content = toolsSheet, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
            };
            window.LocationChanged += Bounds;
            window.SizeChanged += Resize;
        }
        toolsWindow.Topmost = window.Topmost;
        transportBeforeTools ??= controlsFrame.Visibility;
        controlsFrame.Visibility = Visibility.Hidden;
        PlaceTools();
        toolsWindow.Show();
        DrawTools(true);
        FocusToolRow(tab == "subtitle" ? "sub-off" : null);
    }

    /// <summary>Hides the sheet and gives the transport back the visibility it had.</summary>
    void CloseTools()
    {
        toolsWindow?.Hide();
        if (transportBeforeTools is { } before) controlsFrame.Visibility = before;
        transportBeforeTools = null;
    }

    /// <summary>
    /// A MORE row presses the player's own button of that name, so the player runs its usual
    /// action; the sheet closes first so what the action opens is not covered. Reminders have no
    /// button: they open as the guide does, on the skin's own side.
    /// </summary>
    void RunPlayerAction(Window sheet, string id)
    {
        if (sheet == toolsWindow) CloseTools();
        if (id == "reminders") OpenReminders();
        else NativeButton(id);
    }
}
