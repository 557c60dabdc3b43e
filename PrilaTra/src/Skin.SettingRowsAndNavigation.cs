/*
 * Builds the settings pages and moves through the shell's pages. Each setting row runs an action
 * on click. Changes that go through ChangeSetting are applied, persisted and redrawn with
 * ShowHome, and focus then goes back to the row with the same automation name. Pages are Place
 * entries on the trail: Enter pushes one, Replace swaps the current one, GoBack pops one, and
 * RouteCore turns route keys into these moves. Access asks for a PIN once for each locked
 * playlist, and Browse either hands the visited trail to a login window or switches account before
 * filtering. CheckVpnPanel is an async self-check of the VPN panel that throws at the first
 * expectation that fails.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Drawing = System.Drawing;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Builds a normal settings frame for the tab, then swaps its scroll viewer for a two-row grid
    /// with the stage in the star row, placed in column 1 of the region. The cast of frame.Tag
    /// expects SettingsFrame to have stored a SettingsFrameParts there and throws if it did not.
    /// Left arrow returns focus to the section button unless the focused control uses arrows
    /// itself.
    /// </summary>
    private Grid InSettingsStage(string tab, UIElement stage)
    {
        Grid frame = SettingsFrame(tab, out StackPanel _);
        SettingsFrameParts parts = (SettingsFrameParts)frame.Tag!;
        var region = (Panel)parts.Region;
        ScrollViewer original = parts.Scroll;
        // The scroll viewer is taken out so the stage replaces it instead of sharing the region
        // with it.
        region.Children.Remove(original);
        var split = new Grid();
        split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(stage, 1);
        split.Children.Add(stage);
        Grid.SetColumn(split, 1);
        region.Children.Add(split);
        // PreviewKeyDown sees the key before the focused child does. Handled takes the result of
        // FocusSettingsSection, so the key still reaches the child if focus could not move.
        split.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Left && !SettingsArrowBelongsToControl(Keyboard.FocusedElement))
                e.Handled = FocusSettingsSection(parts.SectionButton);
        };
        return frame;
    }

    /// <summary>
    /// Adds a button row to the panel: an icon picked by RowSymbol(name) on the left, the value
    /// docked right, and the name filling the rest. The automation name is set to the row name, and
    /// ChangeSetting relies on it to find the row again after a redraw.
    /// </summary>
    private Button SettingRow(Panel panel, string name, string value, Action clicked)
    {
        var row = new Button { Style = (Style)home.FindResource("SettingsOption"), Cursor = Cursors.Hand };
        var grid = new DockPanel();
        Viewbox symbol = SettingSymbol(RowSymbol(name), 20, "#DED2D4");
        symbol.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(symbol, Dock.Left);
        grid.Children.Add(symbol);
        System.Windows.Controls.TextBlock state = Text(value, 15, "#B7B8C7", false);
        state.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(state, Dock.Right);
        grid.Children.Add(state);
        System.Windows.Controls.TextBlock title = Text(name, 17, "#FFFFFF", true);
        title.VerticalAlignment = VerticalAlignment.Center;
        // The title is added last, so DockPanel's last-child fill gives it the space between the
        // icon and the value.
        grid.Children.Add(title);
        row.Content = grid;
        AutomationProperties.SetName(row, name);
        row.Click += (_, _) =>
        {
            // Any exception from the action stays inside the click handler. Only the base
            // exception's type name is logged, and the user sees a generic "not saved" message.
            try { clicked(); }
            catch (Exception error)
            {
                Hook.Log("SETTING_ACTION " + error.GetBaseException().GetType().Name);
                Message(L("The setting was not saved.", "تنظیم ذخیره نشد."));
            }
        };
        panel.Children.Add(row);
        return row;
    }

    /// <summary>
    /// Records the focused control's automation name before the change, because ShowHome replaces
    /// the controls. The refocus is queued at Input priority so it runs after the rebuild. It
    /// focuses the first focusable, visible control in home.Deck with the same name. For example,
    /// picking "24-hour" leaves focus on the new "24-hour" row, which now shows the tick. If
    /// nothing named was focused, no refocus happens.
    /// </summary>
    private void ChangeSetting(Action change)
    {
        string label = Keyboard.FocusedElement is Control focused
            ? AutomationProperties.GetName(focused) : "";
        change();
        Persist();
        snapshot = "";
        ShowHome();
        if (label != "") window.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            Logical(home.Deck).OfType<Control>().FirstOrDefault(b =>
                b.Focusable && b.IsVisible && AutomationProperties.GetName(b) == label)?.Focus()));
    }

    /// <summary>
    /// Every row except "Add playlist" enters a "setup-choice" Place, and its third field picks the
    /// page that SetupChoice builds. The stored order "Newest" is shown as "New added".
    /// </summary>
    private void SetupRows(StackPanel p)
    {
        SettingRow(p, "Add playlist", "+", () => Enter(new Place("accountform", "", "")));
        SettingRow(p, "Edit playlist", "›", () => Enter(new Place("setup-choice", "", "edit")));
        SettingRow(p, "Hide / show playlists", "›", () => Enter(new Place("setup-choice", "", "hide")));
        SettingRow(p, "Delete a playlist", "›", () => Enter(new Place("setup-choice", "", "delete")));
        SettingRow(p, "Display Order", (options.DisplayOrder == "Newest" ? "New added" : options.DisplayOrder) + "  ›",
            () => Enter(new Place("setup-choice", "", "order")));
        SettingRow(p, "Clock format", options.Clock24 ? "24-hour  ›" : "12-hour  ›",
            () => Enter(new Place("setup-choice", "", "clock")));
    }

    /// <summary>
    /// Any value of what outside the five known ones falls back to the plain setup row list. The
    /// clock and order pages mark the current choice with a tick and apply a pick through
    /// ChangeSetting.
    /// </summary>
    private Grid SetupChoice(string what)
    {
        if (what is not ("clock" or "order" or "hide" or "delete" or "edit"))
        {
            Grid setup = Page("SETTINGS  /  SETUP", "Setup", out Grid same);
            SetupRows(ListIn(same));
            return setup;
        }
        string title = what switch
        {
            "edit" => "Edit playlist","clock" => "Clock format",
            "order" => L("Display Order", "ترتیب نمایش"),
            "hide" => L("Hide Playlist", "پنهان کردن پلی‌لیست"),
            _ => L("Delete Playlist", "حذف پلی‌لیست"),
        };
        Grid page = Page(L("SETTINGS  /  SETUP", "تنظیمات  /  راه‌اندازی"), title, out Grid content);
        StackPanel p = ListIn(content);
        if (what == "clock")
        {
            SettingRow(p, "12-hour", !options.Clock24 ? "✓" : "",
                () => ChangeSetting(() => options.Clock24 = false));
            SettingRow(p, "24-hour", options.Clock24 ? "✓" : "",
                () => ChangeSetting(() => options.Clock24 = true));
            return page;
        }
        if (what == "order")
        {
            // Each loop pass captures its own order, so every row's lambda stores its own value.
            // "Newest" is shown as "New added" but saved as "Newest".
            foreach (string order in new[] { "Rating", "Newest", "Oldest", "A–Z", "Z–A", "Provider" })
                SettingRow(p, order == "Newest" ? "New added" : order, options.DisplayOrder == order ? "✓" : "",
                    () => ChangeSetting(() => options.DisplayOrder = order));
            Hint(p, L("Ratings and dates are used only when present. Unrated or undated titles keep their original order at the end.", "امتیاز و تاریخ فقط وقتی موجودند استفاده می‌شوند. عنوان‌های بدون اطلاعات در انتهای فهرست می‌مانند."));
            return page;
        }
        // The hide, edit and delete pages list ManageableProfiles. Edit keeps only the profiles
        // ProviderPanel.UserCanEdit accepts, and PanelManaged counts as true only when it holds a
        // bool true.
        object[] selectable = ManageableProfiles().ToArray();
        if (what == "edit")
        {
            ProviderBindings bindings = ReadBindings();
            selectable = selectable.Where(a => ProviderPanel.UserCanEdit(bindings, Txt(a, "Id"),
                Prop(a, "PanelManaged") is bool managed && managed)).ToArray();
            if (selectable.Length == 0) Hint(p, "No manually added playlists to edit.");
        }
        foreach (object profile in selectable)
        {
            string id = Txt(profile, "Id");
            // The hide toggle writes HiddenProfiles and persists directly instead of going through
            // ChangeSetting, so the page is not redrawn on each flip.
            if (what == "hide")
                Toggle(p, Txt(profile, "Name"), options.HiddenProfiles.Contains(id), v =>
                {
                    // A refused PIN leaves HiddenProfiles unchanged and redraws via ShowHome.
                    if (!Access(id)) { ShowHome(); return; }
                    if (v) options.HiddenProfiles.Add(id); else options.HiddenProfiles.Remove(id);
                    Persist(); snapshot = ""; });
            else if (what == "edit")
                SettingRow(p, Txt(profile, "Name"), "Edit ›",
                    () => { if (Access(id)) Enter(new Place("accountform", id, "")); });
            else
                SettingRow(p, Txt(profile, "Name"), L("Remove…", "حذف…"),
                    () => RemoveManagedPlaylist(id));
        }
        return page;
    }

    /// <summary>
    /// Each row moves one field of options.Subtitle to its next value through Next. The with
    /// expression copies the record, so the other fields keep their values. The labels and the
    /// preview are read from style as it was when the rows were built.
    /// </summary>
    private void SubtitleRows(StackPanel p)
    {
        SubtitleAppearance style = options.Subtitle;
        SettingRow(p, L("Subtitle Text Size", "اندازهٔ متن زیرنویس"), $"{style.Size}%",
            () => ChangeSetting(() => options.Subtitle = style with { Size = Next(style.Size, 80, 100, 120, 140, 160) }));
        SettingRow(p, L("Subtitle Text Color", "رنگ متن زیرنویس"), style.Color,
            () => ChangeSetting(() => options.Subtitle = style with { Color = Next(style.Color, "WHITE", "YELLOW", "CYAN", "GREEN", "MAGENTA") }));
        SettingRow(p, L("Subtitle Background", "پس‌زمینهٔ زیرنویس"), style.Background,
            () => ChangeSetting(() => options.Subtitle = style with { Background = Next(style.Background, "TRANSPARENT", "BLACK", "DARK_GRAY", "WHITE") }));
        SettingRow(p, L("Subtitle Transparency", "شفافیت زیرنویس"), $"{style.Transparency}%",
            () => ChangeSetting(() => options.Subtitle = style with { Transparency = Next(style.Transparency, 0, 25, 50, 75, 100) }));
        // Preview font size is 18 scaled by Size percent using integer division, then clamped to
        // 12–30. For example, 140 gives 25, 160 gives 28 and 80 gives 14. Unknown colour names
        // show as white.
        var sample = Text(L("Text subtitle preview", "پیش‌نمایش زیرنویس متنی"),
            Math.Clamp(18 * style.Size / 100, 12, 30), style.Color switch
            {
                "YELLOW" => "#FFFF00", "CYAN" => "#00FFFF", "GREEN" => "#00FF00",
                "MAGENTA" => "#FF00FF", _ => "#FFFFFF"
            }, false);
        sample.TextAlignment = TextAlignment.Center;
        // Opacity is taken from Transparency and applies to the whole border, text included. For
        // example, 25 gives 0.75. Unknown background names give a fully transparent brush.
        Border preview = new() { Child = sample, Padding = new Thickness(10),
            Opacity = (100 - style.Transparency) / 100.0, Background = Brush(style.Background switch
            {
                "DARK_GRAY" => "#202020", "BLACK" => "#000000", "WHITE" => "#FFFFFF", _ => "#00000000"
            }) };
        p.Children.Add(preview);
        Hint(p, L("Open an SRT or WebVTT file under Player options › Subtitles to use this style. Embedded tracks can specify their own rendering. Burned-in captions cannot change.", "برای اعمال این ظاهر، در گزینه‌های پخش یک فایل SRT یا WebVTT باز کنید. ترک داخلی ممکن است سبک خودش را داشته باشد؛ زیرنویس چسبیده به تصویر تغییر نمی‌کند."));
    }

    /// <summary>
    /// Reads the stored playback values into editors once. Nothing is written until the save row is
    /// clicked, which writes every field, calls SaveNative and goes back.
    /// </summary>
    private Grid Defaults()
    {
        Grid page = Page(L("SETTINGS  /  SUBTITLE", "تنظیمات  /  زیرنویس"),
            L("Playback defaults", "پیش‌فرض‌های پخش"), out Grid content);
        StackPanel p = ListIn(content);
        TextBox audio = Input(p, L("Preferred audio language", "زبان ترجیحی صدا"), Txt(State, "PreferredAudioLanguage"));
        TextBox subtitle = Input(p, L("Preferred subtitle language", "زبان ترجیحی زیرنویس"), Txt(State, "PreferredSubtitleLanguage"));
        Hint(p, L("Example: fa or en. Leave blank for the stream default.", "نمونه: fa یا en. خالی یعنی پیش‌فرض استریم."));
        p.Children.Add(Text(L("Playback buffer (ms)", "بافر پخش (میلی‌ثانیه)"), 15, "#F3EDEE", false));
        // A stored buffer that is not one of the four choices leaves the box with nothing
        // selected, and saving then skips the buffer because SelectedItem is not an int.
        var modes = new ComboBox { ItemsSource = new[] { 1000, 3000, 6000, 10000 },
            SelectedItem = Convert.ToInt32(Prop(State, "PlaybackBufferMs")), MinHeight = 32 };
        p.Children.Add(modes);
        var rewind = new CheckBox { Content = L("Buffer live MPEG-TS for rewind", "بافر بازگشت پخش زنده MPEG-TS"),
            IsChecked = Host.Profile.TimeshiftEnabled,
            Foreground = Brush("#FFFFFF"), Margin = new Thickness(0, 10, 0, 4) };
        p.Children.Add(rewind);
        p.Children.Add(Text(L("Live rewind duration (seconds)", "مدت بافر زنده (ثانیه)"), 15, "#F3EDEE", false));
        // The stored duration is clamped to 10–600 and added to the list so it can always be
        // selected. For example, 45 gives 15, 30, 45, 60…. Distinct drops it when it equals a
        // preset.
        int storedSeconds = Math.Clamp(Host.Profile.TimeshiftSeconds, 10, 600);
        var seconds = new ComboBox { ItemsSource = new[] { 15, 30, 60, 120, 300, 600, storedSeconds }.Distinct().OrderBy(x => x),
            SelectedItem = storedSeconds, MinHeight = 32 };
        p.Children.Add(seconds);
        SettingRow(p, L("Save player settings", "ذخیرهٔ تنظیمات پخش"), "✓", () =>
        {
            Host.Profile.TimeshiftEnabled = rewind.IsChecked == true;
            // Falls back to 30 seconds when nothing is selected.
            Host.Profile.TimeshiftSeconds = (int?)seconds.SelectedItem ?? 30;
            SetValue(State, "PreferredAudioLanguage", audio.Text.Trim());
            SetValue(State, "PreferredSubtitleLanguage", subtitle.Text.Trim());
            if (modes.SelectedItem is int buffer)
            {
                // In login mode the buffer is stored in State. Otherwise it goes to the window
                // through its SetBuffer member.
                if (login) SetValue(State, "PlaybackBufferMs", buffer);
                else Call(window, "SetBuffer", buffer);
            }
            SaveNative(); GoBack(); });
        return page;
    }

    /// <summary>
    /// Checks the VPN panel that is on screen. All required labels must be present. In direct mode
    /// (no RelayHost.Core) the speed test must be disabled and "OFF" and "00:00:00" must show.
    /// Choosing Auto location must re-enable the Server location button. Only in direct mode does
    /// the check go on to open the console and verify that it opens inline at the expected size.
    /// </summary>
    private async Task CheckVpnPanel()
    {
        var visible = Logical(home.Deck).OfType<TextBlock>().Select(t => t.Text).ToHashSet();
        string[] required = { "LOCATION", ">_  ROUTE STATUS", "Active location", "Device → VPN",
            "Speed", "Connected", ">_  CONNECTION GUIDE" };
        if (!required.All(visible.Contains)) throw new Exception("Incomplete VPN route panel");
        if (RelayHost.Core == null && (NamedButton("Speed test").IsEnabled
            || !visible.Contains("OFF") || !visible.Contains("00:00:00")))
            throw new Exception("Direct mode showed an active route or speed");
        Click(NamedButton("Server location"));
        Click(NamedButton("Location: Auto - Best"));
        if (!NamedButton("Server location").IsEnabled)
            throw new Exception("Automatic location did not close");
        if (RelayHost.Core != null) return;
        int owned = window.OwnedWindows.Count;
        Click(NamedButton("Connection console"));
        // Yielding at Background priority lets queued layout and render work run, and UpdateLayout
        // settles any remaining measure before sizes are read.
        await Dispatcher.Yield(DispatcherPriority.Background);
        window.UpdateLayout();
        Border? card = WalkVisual(home.Deck).OfType<Border>()
            .SingleOrDefault(w => AutomationProperties.GetName(w) == "Inline VPN connection log");
        if (card == null || window.OwnedWindows.Count != owned)
            throw new Exception("VPN console did not open inline");
        // The expected height is the home height minus 100, clamped to 360–760, with a 2px
        // tolerance. For example, 700 gives 600 and 400 gives 360. The card must also be no wider
        // than its parent.
        double expectedHeight = Math.Clamp(home.ActualHeight - 100, 360, 760);
        if (Math.Abs(card.ActualHeight - expectedHeight) > 2 || card.ActualWidth <= 0 ||
            VisualTreeHelper.GetParent(card) is not FrameworkElement host || card.ActualWidth > host.ActualWidth + 2)
            throw new Exception($"Inline VPN console size {card.ActualWidth:F0} × {card.ActualHeight:F0}, expected height {expectedHeight:F0}");
        var diag = WalkVisual(card).OfType<TextBox>().SingleOrDefault(t =>
            AutomationProperties.GetName(t) == "VPN diagnostics");
        if (diag == null) throw new Exception("Inline VPN diagnostics textbox is missing");
        // The diagnostics box must be read-only, fit inside the card, have no horizontal scrollbar
        // set to Auto or Visible, and keep its vertical scrollbar hidden.
        if (!diag.IsReadOnly || diag.ActualHeight <= 0 || diag.ActualHeight > card.ActualHeight ||
            (diag.HorizontalScrollBarVisibility is ScrollBarVisibility.Auto or ScrollBarVisibility.Visible) ||
            diag.VerticalScrollBarVisibility != ScrollBarVisibility.Hidden)
            throw new Exception($"Inline VPN diagnostics viewport: height={diag.ActualHeight:F0}, read-only={diag.IsReadOnly}, horizontal={diag.HorizontalScrollBarVisibility}, vertical={diag.VerticalScrollBarVisibility}");
        string? proofDir = Environment.GetEnvironmentVariable("GALRETO_UI_PROOF");
        // Writes a PNG of the console only when the GALRETO_UI_PROOF variable names a directory.
        // The directory is created if it is missing.
        if (!string.IsNullOrEmpty(proofDir))
        {
            Directory.CreateDirectory(proofDir);
            var render = new RenderTargetBitmap(
                (int)card.ActualWidth, (int)card.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            render.Render(card);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(render));
            using FileStream output = File.Create(Path.Combine(proofDir, "vpn-console.png"));
            encoder.Save(output);
        }
        // After closing, dismissVpnLog must be cleared and no window may have been added.
        Click(NamedButton("Close VPN console"));
        window.UpdateLayout();
        if (dismissVpnLog != null || window.OwnedWindows.Count != owned)
            throw new Exception("Inline VPN log close");
    }

    /// <summary>
    /// Finds the account in State's Accounts by Id and returns null when no account has that Id.
    /// </summary>
    private object? Account(string id) =>
        Items(Prop(State, "Accounts")).FirstOrDefault(a => Txt(a, "Id") == id);
    private string Selected => Txt(State, "SelectedAccountId");
    private string NameOf(string id) => Txt(Account(id), "Name");
    /// <summary>
    /// Incrementing browseSerial before the push gives each entered page a new serial. Replace
    /// swaps the current place and leaves the serial unchanged.
    /// </summary>
    private void Enter(Place p)
    {
        browseSerial++;
        trail.Push(p);
        ShowHome();
    }
    private void Replace(Place p) { trail.Set(p); ShowHome(); }

    private void ConfirmExit()
    {
        // An exit shortcut must not evaporate; ask before leaving the application.
        if (MessageBox.Show(window, L("Exit PrilaTra?", "می‌خواهی از زیگما خارج شوی؟"), "PrilaTra", MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            window.Close();
    }

    /// <summary>
    /// Back is handled in order. An open VOD prompt closes first. On home, an open source surface
    /// closes, the home page asks to exit, and catalog or episodes let an open tool dismiss itself.
    /// After that the serial is bumped and the trail pops. If the trail cannot go back, nothing is
    /// redrawn.
    /// </summary>
    private void GoBack()
    {
        if (closeVodPrompt != null)
        {
            closeVodPrompt();
            return;
        }
        if (onHome && CloseSourceSurface()) return;
        // On the main screen Back/Escape exits the application after confirmation.
        if (onHome && trail.Now.Page == "home") { ConfirmExit(); return; }
        if (onHome && trail.Now.Page is "catalog" or "episodes")
            if (dismissCatalogTool?.Invoke() == true) return;
        browseSerial++;
        // Away from home: a player is left; a login dialog with an owner returns false; a visible,
        // enabled folder back button gets a click; otherwise the shell returns home.
        if (!onHome) { if (fromPlayer) LeavePlayer(); else if (login && window.Owner != null) window.DialogResult = false; else { if (!login && window.FindName("FolderBackButton") is Button folderBack && folderBack.IsVisible && folderBack.IsEnabled) { folderBack.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, folderBack)); return; } BackToHome(); } return; }
        // The current place is captured before popping so PrepareSearchBack sees both the page
        // being left and the page returned to.
        Place previous = trail.Now;
        if (trail.Back())
        {
            PrepareSearchBack(previous, trail.Now);
            ShowHome();
        }
    }

    private void Route(string key, string id)
    {
        // A rendering panel must not terminate the whole surface.
        try { RouteCore(key, id); }
        catch (Exception error)
        {
            // The route key and the base exception's type name are logged before the generic
            // message is shown.
            Hook.Log("SHELL_ROUTE_FAILED " + key + " " + error.GetBaseException().GetType().Name);
            Message("This page could not open. Details are in galreto-desktop.log.");
        }
    }

    /// <summary>
    /// Maps a route key to a navigation step, and unknown keys only redraw. "settings" pushes the
    /// setup tab when outside settings. When already under settings, it pops back to the nearest
    /// settings place, stopping if the trail cannot go back, and redraws only when the current page
    /// was not already settings. "profile" needs an existing account and passed access.
    /// </summary>
    private void RouteCore(string key, string id)
    {
        switch (key)
        {
            case "profile":
                if (Account(id) != null && Access(id)) Enter(new Place("playlist", id, ""));
                break;
            case "settings":
                if (UnderSettings)
                {
                    if (trail.Now.Page != "settings")
                    {
                        while (trail.Now.Page != "settings" && trail.Back()) { }
                        ShowHome();
                    }
                }
                else Enter(new Place("settings", "", "setup"));
                break;
            case "sample-video":
                OpenPublicSample();
                break;
            case "addplaylist":
                Enter(new Place("accountform", "", ""));
                break;
            case "manage-playlists":
                Enter(new Place("manage-playlists", "", ""));
                break;
            case "accounts":
                Enter(new Place("settings", "", "accounts"));
                break;
            case "back":
                GoBack();
                break;
            case "refresh":
                RefreshHere();
                break;
            case "vpn":
                Enter(new Place("settings", "", "vpn"));
                break;
            case "matchday":
            case "boxoffice":
                Enter(new Place(key, "", ""));
                break;
            case "favorites":
            case "recent":
                Enter(new Place("collections", "", key));
                break;
            case "card":
                OpenHomeHistory(id);
                break;
            case "window":
                ToggleDesktopScreen();
                break;
            case "exit":
                ConfirmExit();
                break;
            default:
                ShowHome();
                break;
        }
    }

    /// <summary>
    /// Access is free when the id is not locked, no PIN hash is set, or the id was already
    /// unlocked. Otherwise the PIN is asked once, and a success is kept in unlocked so later calls
    /// skip the prompt.
    /// </summary>
    private bool Access(string id)
    {
        if (!options.Locked.Contains(id) || options.PinHash.Length == 0 || unlocked.Contains(id)) return true;
        if (!AskPin()) return false;
        unlocked.Add(id);
        return true;
    }

    /// <summary>
    /// Clears pendingRecent unless the key is "recent-play". A missing account sends the user to
    /// account settings, and a known restriction blocks every key except "check".
    /// </summary>
    private void Browse(string key, string id, string card = "")
    {
        if (key != "recent-play") pendingRecent = null;
        if (Account(id) == null) { Enter(new Place("settings", "", "accounts")); return; }
        if (KnownRestricted(id) && key != "check")
        {
            Message(L("Playlist access has expired or is restricted.", "دسترسی به پلی‌لیست منقضی یا محدود شده است."));
            return;
        }
        if (!Access(id)) return;
        if (login)
        {
            // Everything already visited in this window travels with it.
            handoff = trail.Items.ToArray();
            handoffSearch = pendingSearch;
            handoffFolder = pendingFolder;
            OpenLogin(id, key == "card" ? "recent" : key);
            if (window.IsVisible) { if (window.DialogResult != true) { handoff = null; ShowHome(); } }
            return;
        }
        // The account is switched only when the id differs. Any result other than true, including
        // null, counts as failure.
        if (id != Selected && Call(window, "SwitchAccount", id) is not true)
        {
            Message(L("The playlist could not be opened.", "پلی‌لیست باز نشد."));
            return;
        }
        ExitToFilter(key, card);
    }
}
