using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PrilaTra;

/// <summary>
/// Helpers of the parental lock pages (ChannelLocks in Skin.ParentalAccessAndReportTools.cs; the menu's actions are
/// ParentRail's in Skin.ReportStatusAndParentalLocks.cs), and the folder loader of FolderLocks (Skin.ReportStatusAndParentalLocks.cs).
/// </summary>
internal sealed partial class Skin
{
    /// <summary>
    /// Answers the PIN prompt the next step opens, from the dispatcher queue (the self-test's
    /// keyboard). PinProbe fails the step if the prompt opens a window of its own.
    /// </summary>
    void AnswerPin(int wins, bool setup, string digits, bool cancel) =>
        new PinProbe { skin = this, wins = wins }.Type(setup, digits, cancel);

    /// <summary>
    /// Whether the playlist shows any of the named sections; section names compare without case,
    /// as the hidden lists store them.
    /// </summary>
    bool GroupsFlag(object account, params string[] sections) =>
        !options.Hidden.TryGetValue(Txt(account, "Id"), out var hidden) ||
        sections.Any(section => !hidden.Contains(section, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A switch row. A change that fails to apply is logged by type and reported, like SettingRow.
    /// </summary>
    void Toggle(Panel panel, string label, bool on, Action<bool> changed)
    {
        var box = new CheckBox { Content = label, IsChecked = on, Foreground = Brush("#FFFFFF"), Margin = new Thickness(0, 6, 0, 6) };
        AutomationProperties.SetName(box, label);
        box.Click += (_, _) =>
        {
            try { changed(box.IsChecked == true); }
            catch (Exception error)
            {
                Hook.Log("SETTING_TOGGLE " + error.GetBaseException().GetType().Name);
                Message(L("The setting was not saved.", "تنظیم ذخیره نشد."));
            }
        };
        panel.Children.Add(box);
    }

    /// <summary>
    /// Lock lists use the round selector light; children inherit it from the panel.
    /// </summary>
    static void Rings(Panel panel, bool round) => SelectorSpotlight.SetRound(panel, round);

    static void Ring(UIElementCollection rows)
    {
        foreach (UIElement row in rows) SelectorSpotlight.SetRound(row, true);
    }

    private sealed partial class FolderLocks
    {
        /// <summary>
        /// Reads the section's folders through FillPlaylistFolders (Skin.PinPromptAndToolRows.cs). A failure shows
        /// its notice and Retry in a panel inside the rows.
        /// </summary>
        internal void Loader()
        {
            rows.Children.Clear();
            var notice = new WrapPanel();
            rows.Children.Add(notice);
            Hint(notice, skin.L("Reading folders…", "در حال خواندن پوشه‌ها…"));
            _ = skin.FillPlaylistFolders(p, section, notice, ct, Folders, Reload);
        }
    }
}
