/*
 * Drives and checks how video-on-demand titles launch. The fixture methods send real pointer and
 * keyboard input to the episode list, the detail page and the resume card. They throw when
 * selection, prompt state, tune count or layout differ from what is expected. The runtime methods
 * open a tile in the player, show a modal resume or next-episode card, and offer the following
 * series episode once playback ends. Most of the host window's state is reached by reflection
 * through Field, Prop, Call and Txt. closeVodPrompt is non-null only while a resume card is open,
 * and most fixtures compare FixtureTuneCount before and after an action to prove that zero or one
 * tune started.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using Microsoft.Win32;
using PrilaTra.Core;
using Microsoft.Win32.SafeHandles;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Performs a real OS-level left click at the centre of the episode's row. The press alone must
    /// select the episode, and the completed click must leave it selected without a resume card,
    /// without leaving home, and without a new tune. attempts is the tune count expected
    /// throughout.
    /// </summary>
    async Task ClickEpisodeFixture(ListBox eps, EpisodeChoice episode, int attempts)
    {
        var item = (ListBoxItem)eps.ItemContainerGenerator.ContainerFromItem(episode);
        item.BringIntoView();
        window.UpdateLayout();
        // Converts the row centre from device-independent units to the screen pixels that
        // SetCursorPos and WindowFromPoint take.
        Point point = item.PointToScreen(new Point(item.ActualWidth / 2, item.ActualHeight / 2));
        var cursorPoint = new TestPoint { X = (int)point.X, Y = (int)point.Y };
        window.Activate();
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // GetAncestor with flag 2 resolves the window under the point to its top-level window. The
        // click is refused unless this window is both in the foreground and the one under the
        // pointer, so the synthetic input cannot land elsewhere.
        if (GetForegroundWindow() != hwnd || GetAncestor(WindowFromPoint(cursorPoint), 2u) != hwnd)
            throw new Exception("Episode click fixture requires its own foreground window.");
        // Saves the pointer position so the finally block can put it back. down records whether a
        // button press is still outstanding.
        TestPoint original; GetCursorPos(out original); bool down = false;
        try
        {
            if (!SetCursorPos(cursorPoint.X, cursorPoint.Y)) throw new Exception("Cannot place fixture pointer");
            // Waiting for ApplicationIdle lets pending layout and the pointer move be processed
            // before the press.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Flag 0x0002 is a left-button press at the current cursor position.
            mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero); down = true;
            // Polls up to 40 times at 20 ms, about 800 ms, for the press to select the row.
            for (int i = 0; i < 40 && !ReferenceEquals(eps.SelectedItem, episode); i++) await Task.Delay(20);
            if (!ReferenceEquals(eps.SelectedItem, episode) || !onHome
                || closeVodPrompt != null || FixtureTuneCount() != attempts)
                throw new Exception("Episode mouse-down must select without starting.");
            // Flag 0x0004 releases the button. Clearing down straight after means the finally
            // block does not send a second release.
            mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); down = false;
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (!ReferenceEquals(eps.SelectedItem, episode) || !onHome || closeVodPrompt != null
                || FixtureTuneCount() != attempts)
                throw new Exception("A completed single episode click must select without opening a resume prompt or starting playback.");
        }
        finally { if (down) mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); SetCursorPos(original.X, original.Y); }
    }
    /// <summary>
    /// Walks the series detail page against the local media fixture. It first checks that no
    /// episode is preselected and that Analysis is disabled with help text explaining why. It then
    /// requests analysis for S02E02 and switches to E03 while that reply is held back. Finally it
    /// proves the report shows only E03, that Back restores season, episode and focus, and returns
    /// the Play episode button for the launch checks.
    /// </summary>
    async Task<Button> CheckSelectedEpisodeAnalysis()
    {
        var fixture = pattern ?? throw new Exception("Missing local media fixture.");
        var seasons = NamedList("Seasons"); var episodes = NamedList("Episodes");
        var analysis = NamedButton("AI Analysis");
        var play = NamedButton("Play episode");
        // Waits up to 150 × 30 ms, 4.5 s, for the seasons to load.
        for (int i = 0; i < 150 && seasons.Items.Count == 0; i++) await Task.Delay(30);
        if (episodes.SelectedItem != null || analysis.IsEnabled || play.IsEnabled || !AutomationProperties.GetHelpText(analysis).Contains("Select an episode"))
            throw new Exception("Opening series details must explain why Analysis needs an explicit episode.");
        // Choosing season 2 must leave the episode list unselected and Analysis disabled.
        seasons.SelectedItem = seasons.Items.OfType<SeasonChoice>().Single(s => s.Number == 2);
        if (episodes.SelectedItem != null || analysis.IsEnabled) throw new Exception("Changing season silently selected an episode");
        var second = episodes.Items.OfType<EpisodeChoice>().Single(e => e.Tile.Episode == 2);
        var third = episodes.Items.OfType<EpisodeChoice>().Single(e => e.Tile.Episode == 3);
        // Baseline tune count. Analysis must never start playback, so this value is checked again
        // at the end.
        int attempts = FixtureTuneCount();
        episodes.SelectedItem = second;
        window.UpdateLayout();
        analysis.Focus(); Click(analysis);
        // The finally block releases the held E02 reply even when a check throws.
        try
        {
            // Once the fixture has received the E02 request and is holding its reply, the
            // selection changes while that request is still open. The late reply must not attach
            // to E03.
            await fixture.DelayedEpisodeReceived.Task.WaitAsync(TimeSpan.FromSeconds(5));
            episodes.SelectedItem = third;
            if (sourceSurface != null) throw new Exception("Changing selection kept the older report open.");
            // Clears the selection so that the real click below has to select E03 itself.
            episodes.SelectedItem = null;
            await ClickEpisodeFixture(episodes, third, attempts);
            analysis.Focus(); Click(analysis); window.UpdateLayout();
        }
        finally { fixture.ReleaseDelayedEpisode.TrySetResult(); }
        var report = sourceSurface ?? throw new Exception("Missing selected episode report.");
        // The report's read-only TextBox acts as the terminal, and its automation help text
        // carries the transcript.
        TextBox terminal = Logical(report).OfType<TextBox>().Single(x => x.IsReadOnly);
        string transcript = "";
        // Polls up to 220 × 45 ms, about 10 s, for the final evidence line.
        for (int i = 0; i < 220; i++)
        {
            transcript = AutomationProperties.GetHelpText(terminal);
            if (transcript.Contains("Evidence: bounded source sample")) break;
            await Task.Delay(45);
        }
        // The transcript must name E03 and not E02 and show a 206 partial response. The request
        // history must be exactly the E02 path followed by the E03 path. No Next test button may
        // appear, the report must be unchanged, and nothing may have tuned.
        if (!transcript.Contains("S02E03") || transcript.Contains("S02E02") || !transcript.Contains("HTTP: 206")
            || !transcript.Contains("does not verify video decoding")
            || fixture.EpisodeRequests.ToArray()
                is not ["/series/pattern.mp4?season=2&episode=2", "/series/pattern.mp4?season=2&episode=3"]
            || Logical(report).OfType<Button>().Any(b => b.Content?.ToString()?.StartsWith("Next test") == true)
            || report != sourceSurface || activeTune != null || FixtureTuneCount() != attempts)
            throw new Exception("The episode analysis UI, request history or delayed reply belongs to another target.");
        terminal.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(terminal), Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        ProofImage("analysis-S02E03");
        Click(home.FooterBack); window.UpdateLayout();
        // Back must close the report and restore season 2, episode 3, focus on Analysis, and a
        // Play button tagged for season 2 episode 3.
        if (sourceSurface != null || !ReferenceEquals(episodes.SelectedItem, third) || !analysis.IsKeyboardFocused
            || seasons.SelectedItem is not SeasonChoice { Number: 2 }
            || play.Tag is not Tile { Season: 2, Episode: 3 })
            throw new Exception("Back did not restore the selected season, episode and Analysis button focus.");
        CheckFolderWheel(seasons, 44d); CheckFolderWheel(episodes, 44d);
        // Scrolls both selections back into view and refocuses Analysis, leaving the page as
        // StartVodFixture reads it.
        seasons.ScrollIntoView(seasons.SelectedItem); episodes.ScrollIntoView(third);
        window.UpdateLayout(); analysis.Focus();
        return play;
    }
    /// <summary>
    /// Plants a 6000 ms bookmark on the tile behind play and launches it. For a movie, Cancel and
    /// footer Back must each close the card without a tune or lost progress; the bookmark is then
    /// lowered to 880 ms and play clicked once more. For a series, Enter must act only on key
    /// release; then a real click and the card's Resume button are used. Either way exactly one new
    /// tune must start for that item, in native fullscreen.
    /// </summary>
    async Task StartVodFixture(Button play, string kind)
    {
        var tile = (Tile)play.Tag; int before = FixtureTuneCount(); int windows = window.OwnedWindows.Count;
        Place place = trail.Now; FixtureMark(tile, 6000);
        if (kind == "Movie")
        {
            Click(play); CheckPendingVod(place, 6000, before, windows); ProofImage("resume-movie");
            Click(NamedButton("Cancel"));
            if (closeVodPrompt != null || FixtureTuneCount() != before || VodProgress.Position(HistoryLibrary(Selected), tile.Item, null) != 6000)
                throw new Exception("Cancel changed play or progress");
            Click(play); CheckPendingVod(place, 6000, before, windows); Click(home.FooterBack);
            if (closeVodPrompt != null || trail.Now != place || FixtureTuneCount() != before) throw new Exception("Back from resume opened playback");
            // After this click the final check requires a new tune and no open card, so with the
            // bookmark at 880 ms playback must start directly without prompting.
            FixtureMark(tile, 880); Click(play);
        }
        else
        {
            var eps = Logical(home.Deck).OfType<ListBox>().Single(x => AutomationProperties.GetName(x) == "Episodes");
            var episode = (EpisodeChoice)eps.SelectedItem;
            var row = (ListBoxItem)eps.ItemContainerGenerator.ContainerFromItem(episode);
            // EpisodeEnter with true sends only the Enter press on the focused row; the card must
            // not appear until the matching release.
            row.Focus(); EpisodeEnter(row, true);
            if (closeVodPrompt != null || FixtureTuneCount() != before) throw new Exception("Holding Enter opened playback before release.");
            EpisodeEnter(row, false);
            CheckPendingVod(place, 6000, before, windows); Click(home.FooterBack);
            // Moves the selection to the first episode, so the real click has to select the
            // original episode again.
            eps.SelectedItem = eps.Items.OfType<EpisodeChoice>().First(); window.UpdateLayout();
            await ClickEpisodeFixture(eps, episode, before);
            Click(play); CheckPendingVod(place, 6000, before, windows); ProofImage("resume-series");
            // The label is 6000 ms as formatted by VodProgress.Clock.
            Click(NamedButton("Resume at 00:06"));
        }
        if (closeVodPrompt != null || !fromPlayer || !NativeVideoFullscreen || FixtureTuneCount() != before + 1 || PlayingItem != tile.Item)
            throw new Exception("A single activation did not start exactly one tune for the selected VOD.");
    }
    /// <summary>
    /// Plants a 6200 ms bookmark, opens the card and picks Start over. One tune must start, the
    /// stored position must read 0, and the window's pending resume time must be cleared. The
    /// player is then left through its back control.
    /// </summary>
    void CheckStartOverFixture()
    {
        var play = NamedButton("Play episode"); Tile tile = (Tile)play.Tag; Place where = trail.Now;
        int before = FixtureTuneCount(); int windows = window.OwnedWindows.Count;
        FixtureMark(tile, 6200); Click(play); CheckPendingVod(where, 6200, before, windows);
        Click(NamedButton("Start over"));
        if (FixtureTuneCount() != before + 1 || !fromPlayer || PlayingItem != tile.Item
            || VodProgress.Position(HistoryLibrary(Selected), tile.Item, null) != 0 || Field(window, "_pendingResumeTimeMs") != null)
            throw new Exception("Start over did not clear the selected bookmark and start one tune.");
        Click(playerBack);
    }
    /// <summary>
    /// Checks the title detail layout. The stage must be black, full width, free of background
    /// images and end above the footer. Poster, heading and the four action buttons are then
    /// measured against a 1920×1080 design scaled down to the stage. The measurements run at the
    /// current size and again with the stage capped at 600×300; the caps are restored even if a
    /// check throws.
    /// </summary>
    void CheckVodGeometry(bool series)
    {
        var stage = (Grid)home.Deck.Children[0]; var target = stage.TransformToAncestor(home).TransformBounds(new Rect(stage.RenderSize));
        var footer = home.Footer.TransformToAncestor(home).TransformBounds(new Rect(home.Footer.RenderSize));
        if (stage.Background is not SolidColorBrush { Color.R: 0, Color.G: 0, Color.B: 0 } || stage.Children.OfType<Image>().Any()
            || target.Left > 1 || Math.Abs(target.Right - home.ActualWidth) > 1 || target.Bottom > footer.Top + 1)
            throw new Exception("Title detail must use a black full-width canvas above the footer");
        DependencyObject? element = Logical(stage).OfType<Image>().Single(i => i.IsHitTestVisible);
        while (element != null && element is not Border) element = VisualTreeHelper.GetParent(element);
        var cover = element as Border ?? throw new Exception("Missing detail poster frame");
        // Series pages show the show name as heading, movies the title name.
        var selection = vodSelections[trail.Now.Tab]; string name = series ? selection.Title.Show : selection.Title.Name;
        TextBlock heading = Logical(stage).OfType<TextBlock>().First(text => text.Text == name);
        var buttons = new[] { NamedButton(series ? "Play episode" : "Play"),
            Logical(stage).OfType<Button>().Single(b => AutomationProperties.GetName(b) is "Add favorite" or "Manage favorite"),
            NamedButton("AI Analysis"), NamedButton("Report") };
        double oldWidth = stage.MaxWidth, oldHeight = stage.MaxHeight;
        try
        {
            check();
            stage.MaxWidth = 600; stage.MaxHeight = 300;
            window.UpdateLayout(); check();
        }
        finally { stage.MaxWidth = oldWidth; stage.MaxHeight = oldHeight; window.UpdateLayout(); buttons[0].BringIntoView(); window.UpdateLayout(); }
        void check()
        {
            // Scale never exceeds 1 and follows the tighter axis. At exactly 600×300, width gives
            // 600/1920 = 0.3125 and height gives 300/1080 ≈ 0.278, so 0.278 is used.
            double scale = Math.Min(1, Math.Min(stage.ActualWidth / 1920, stage.ActualHeight / 1080));
            // Design values in 1920×1080 units: a 282 poster, 115 right margin, 62 bottom margin
            // and a 38 gap.
            double art = 282 * scale, right = 115 * scale, bottom = 62 * scale, gap = 38 * scale;
            double verticalCenter = stage.ActualHeight - bottom - art / 2;
            // The panel centre is half the width left of the poster, shifted half a poster further
            // left on series pages. Example for a movie at scale 1 and width 1920: (1920 − 115 −
            // 38 − 141) / 2 = 813.
            double panelCenter = (stage.ActualWidth - right - gap - art / 2) / 2 - (series ? art / 2 : 0);
            var coverTarget = cover.TransformToAncestor(stage).TransformBounds(new Rect(cover.RenderSize));
            // The poster must be 279 to 285.8 units wide and 279 to 286.8 units high, and must sit
            // inside the right and bottom margins with 1 px slack.
            if (coverTarget.Width < 279 * scale || coverTarget.Width > 285.8 * scale || coverTarget.Height < 279 * scale || coverTarget.Height > 286.8 * scale
                || coverTarget.Right > stage.ActualWidth - right + 1 || coverTarget.Bottom > stage.ActualHeight - bottom + 1)
                throw new Exception("Detail poster size/placement changed at " + stage.ActualWidth + "x" + stage.ActualHeight);
            double side = panelCenter - heading.ActualWidth / 2;
            var headingTarget = heading.TransformToAncestor(stage).TransformBounds(new Rect(heading.RenderSize));
            // The heading must start at least 90 units in, lie within 6 px of its centred position
            // horizontally, and within 12 px of the poster's vertical centre.
            if (side < 90 * scale || Math.Abs(headingTarget.Left - side) > 6 || Math.Abs(headingTarget.Right - (panelCenter + heading.ActualWidth / 2)) > 6
                || Math.Abs(headingTarget.Top + headingTarget.Height / 2 - verticalCenter) > 12)
                throw new Exception("Detail title/favorite panel is not centered in the right portion of its canvas");
            // Sets the gap between the first and second buttons: 11.5 units on series pages (66.5
            // − 55) and 20 on movie pages. The later gaps are 17.
            double bodyTop = (series ? 66.5 - 55 : 20) * scale;
            var actual = buttons.Select(button =>
            {
                var r = button.TransformToAncestor(stage).TransformBounds(new Rect(button.RenderSize));
                if (Math.Abs(r.Width - 282.6 * scale) > .8 || Math.Abs(r.Height - 55 * scale) > .8
                    || Math.Abs((r.Left + r.Right) / 2 - panelCenter) > 6)
                    throw new Exception("The four detail actions are not a centered 282.6 by 55 CSS-pixel column");
                return r;
            }).ToArray();
            // Identity render transforms on the poster and the first button rule out a leftover
            // zoom.
            if (Math.Abs(actual[1].Top - actual[0].Bottom - bodyTop) > 1
                || Math.Abs(actual[2].Top - actual[1].Bottom - 17 * scale) > 1
                || Math.Abs(actual[3].Top - actual[2].Bottom - 17 * scale) > 1
                || !cover.RenderTransform.Value.IsIdentity || !buttons[0].RenderTransform.Value.IsIdentity)
                throw new Exception("Detail vertical rhythm or unintended zoom is wrong");
        }
    }
    /// <summary>
    /// Makes Enter activate choose on key release rather than on press. An unmodified key-down arms
    /// the element, and only a following unmodified key-up fires. Both events are marked handled,
    /// so the element's own Enter handling does not also run.
    /// </summary>
    static void BindVodEnter(UIElement element, Action choose)
    {
        bool armed = false;
        element.PreviewKeyDown += delegate(object _, KeyEventArgs e) {
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
            // Auto-repeats are swallowed without re-arming, so holding Enter still gives a single
            // activation on release.
            e.Handled = true; if (!e.IsRepeat) armed = true;
        };
        element.PreviewKeyUp += delegate(object _, KeyEventArgs e) {
            if (e.Key != Key.Enter) return;
            // The arm flag is read and cleared together, so one press yields at most one choose.
            e.Handled = true; bool fire = armed; armed = false;
            if (fire && Keyboard.Modifiers == ModifierKeys.None) choose();
        };
        // Losing focus disarms, so an Enter pressed here and released after focus moved does
        // nothing.
        element.LostKeyboardFocus += delegate(object _, KeyboardFocusChangedEventArgs _) { armed = false; };
    }
    /// <summary>
    /// Shows the modal resume or next-episode card over home. It leaves the player first if needed,
    /// disables the body, the deck, and Settings and Refresh in the footer, and stores its dismiss
    /// action in closeVodPrompt. The card offers resume at position, start over, or cancel. The
    /// pending flag lets only the first of dismiss, resume or page cancellation take effect.
    /// </summary>
    void OfferVodResume(Tile tile, long position, ProtectedRecent stamp, bool next = false)
    {
        // Only one card at a time; an offer while a card is open is dropped.
        if (closeVodPrompt != null) return;
        // Play order and index are saved around LeavePlayer and put back afterwards.
        if (fromPlayer) { var order = playOrder; int index = playIndex; LeavePlayer(); playOrder = order; playIndex = index; }
        if (!onHome) { ShowHome(); }
        IInputElement? prior = Keyboard.FocusedElement as UIElement;
        // Snapshot of account, place, and the body and deck instances. Focus is restored and
        // playback started only if these are still the same when the card closes.
        string account = Selected; Place where = trail.Now; UIElement body = home.Body, deck = home.Deck;
        // Earlier enabled states, in this order, are restored on close rather than forced back to
        // true.
        bool[] enabled = { body.IsEnabled, deck.IsEnabled, home.FooterBack.IsEnabled, home.FooterSettings.IsEnabled, home.FooterRefresh.IsEnabled };
        var shade = new Grid { Background = Brush("#B4000000"), FlowDirection = FlowDirection.LeftToRight };
        // Grid row 1 and z-index 110 place the shade over the home content.
        Grid.SetRow(shade, 1); Panel.SetZIndex(shade, 110);
        AutomationProperties.SetName(shade, position > 0 ? "GALRETO resume" : "GALRETO next episode");
        // Cyclic tab and arrow navigation keep keyboard focus inside the card.
        KeyboardNavigation.SetTabNavigation(shade, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(shade, KeyboardNavigationMode.Cycle);
        var card = new HorizontalRailBorder { MaxWidth = 470, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 5, 18, 5), Padding = new Thickness(20, 13, 20, 15), Background = Brush("#111016"), BorderBrush = Brush("#765968") };
        var panel = new StackPanel(); card.Child = panel; shade.Children.Add(card);
        panel.Children.Add(Caption("GALRETO   /   " + L("PLAYBACK", "پخش"), 12, "#D2A6B6", true));
        panel.Children.Add(Text(next ? L("Next episode", "قسمت بعدی") : L("Continue watching", "ادامهٔ تماشا"), 22, "#FFF7F5", true));
        var name = Text(tile.Name, 15, "#EEE4EB", false); name.MaxHeight = 42; name.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.Children.Add(name);
        var formattedPosition = VodProgress.Clock(position);
        var buttons = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(buttons);
        home.Layout.Children.Add(shade); body.IsEnabled = deck.IsEnabled = false;
        // Footer Back stays usable while the card is open; the fixtures use it to close the card.
        home.FooterBack.IsEnabled = true; home.FooterSettings.IsEnabled = home.FooterRefresh.IsEnabled = false;
        bool pending = true;
        CancellationTokenRegistration registration = default;
        // Does nothing after the first call. It restores the saved enabled flags and refocuses the
        // earlier element only if page, account, body and deck are unchanged.
        Action dismiss = () => { if (!pending) return; pending = false; closeVodPrompt = null; DismissPlayerChrome(window); (shade.Parent as Panel)?.Children.Remove(shade); body.IsEnabled = enabled[0]; deck.IsEnabled = enabled[1];
            home.FooterBack.IsEnabled = enabled[2]; home.FooterSettings.IsEnabled = enabled[3]; home.FooterRefresh.IsEnabled = enabled[4];
            if (trail.Now == where && Selected == account && ReferenceEquals(body, home.Body) && ReferenceEquals(deck, home.Deck)) prior?.Focus(); };
        // A page-level cancellation also dismisses the card.
        closeVodPrompt = dismiss; if (pageRequest is not null) registration = pageRequest.Token.Register(dismiss);
        // With a saved position the main button resumes there, for example Clock(6000) gives
        // Resume at 00:06. With position 0 it reads Play episode and Start over is left out.
        var primary = position > 0 ? AddButton(L("Resume at ", "ادامه از ") + formattedPosition, () => resume(false)) : AddButton(L("Play episode", "پخش قسمت"), () => resume(false));
        if (position > 0) AddButton(L("Start over", "پخش از ابتدا"), () => resume(true));
        AddButton(L("Cancel", "انصراف"), dismiss);
        // A press on the shade outside the card cancels; presses inside the card have another
        // Source and pass through.
        shade.PreviewMouseDown += delegate(object _, MouseButtonEventArgs e) { if (e.Source == shade) { e.Handled = true; dismiss(); } };
        primary.Focus(); return;

        Button AddButton(string label, Action action)
        {
            // A button gets a 138 minimum width when there is a resume position and its label is
            // under 24 characters, otherwise 150.
            var button = new Button { Content = label, MinWidth = position > 0 && label.Length < 24 ? 138 : 150, Height = 46, Margin = new Thickness(0, 0, 9, 9), Padding = new Thickness(13, 10, 13, 10) };
            AutomationProperties.SetName(button, label); RtlButton.Apply(button);
            button.Click += delegate { action(); }; buttons.Children.Add(button); return button;
        }
        void resume(bool startOver)
        {
            // Marks the card closed before anything else, so a later dismiss or cancellation is
            // ignored, and drops the page-cancellation registration.
            if (!pending) return; pending = false; registration.Dispose();
            DismissPlayerChrome(window); (shade.Parent as Panel)?.Children.Remove(shade); closeVodPrompt = null;
            body.IsEnabled = enabled[0]; deck.IsEnabled = enabled[1];
            home.FooterBack.IsEnabled = enabled[2]; home.FooterSettings.IsEnabled = enabled[3]; home.FooterRefresh.IsEnabled = enabled[4];
            // If place, account or the home parts changed meanwhile, the card closes without
            // playing.
            if (trail.Now != where || Selected != account || !ReferenceEquals(body, home.Body) || !ReferenceEquals(deck, home.Deck)) return;
            try
            {
                // Notes the pending-save generation before cancelling the window's save. If the
                // generation is unchanged, no resume time is pending and there is a position, the
                // bookmark save is scheduled again for this account.
                object? saveGeneration = pendingSaveGeneration;
                Call(window, "CancelSavePlaybackProgress");
                if (ReferenceEquals(pendingSaveGeneration, saveGeneration) && Field(window, "_pendingResumeTimeMs") == null && position > 0)
                    SchedulePendingSave(account, tile, position, stamp);
                // Stored progress and the protected bookmark are reset and saved before tuning;
                // the resume point reaches the tuner separately.
                PersistTransition(() => { VodProgress.StartOver(HistoryLibrary(account), tile.Item); ResetProtectedBookmark(stamp); SaveNative(); });
                StartTune(tile);
                // The resume offset is written to the tuner's StartAtMs. Start over leaves it
                // unset and instead seeks to zero once this item plays.
                if (position > 0 && !startOver) Field(window, "_tuner")!.GetType().GetField("StartAtMs")!.SetValue(Field(window, "_tuner"), position);
                styleHook.Attach(Field(window, "_tuner"));
                Host.PlayChannel((PrilaTra.Core.Channel)tile.Item, null);
                if (startOver && PlayingItem == tile.Item) NativePlayer?.GetType().GetMethod("SeekTo")!.Invoke(NativePlayer, new object[] { TimeSpan.Zero });
                // The hook styles each media the tuner opens; the view state is logged once the
                // title was handed over.
                Hook.Log("VIEW APPLY state=" + Txt(Field(window, "_viewState")!, "State")
                        + " live=" + Prop(Field(window, "_tuner")!, "IsAttached")
                        + " playing=" + Prop(Field(window, "_tuner"), "IsPlaying")
                        + " ai=" + Bool(Prop(Field(window, "_selectedChannel"), "OpenAiEnabled"))
                        + " return=" + Prop(Field(Field(window, "_viewState")!, "_playerReturn"), "Channel"));
                // If the host did not switch to this item the tune is ended; otherwise playIndex
                // is aligned with the item's place in the queue.
                if (PlayingItem != tile.Item) EndTune(); else if (playOrder is { } o) { int found = o.ToList().FindIndex(r => r.Item == tile.Item); if (found >= 0) playIndex = found; ReleasePlaybackPresentation("resume command"); }
            }
            catch (Exception ex) { Hook.Log("SINGLE RESUME " + ex.GetBaseException().GetType().Name); if (activeTune != null) EndTune(); if (!onHome) { if (fromPlayer) LeavePlayer(); else ShowHome(); } Message(L("This title could not be opened.", "این عنوان قابل پخش نیست.")); }
        }
    }
    /// <summary>
    /// Opens a tile in the player. It returns early while another open is running, for restricted
    /// accounts, and when the device disallows playback. While a recording is active it queues a
    /// retry for after recording stops. A non-live title opened without a resume position starts
    /// over with its stored progress cleared. Any exception ends the tune, returns to home and
    /// shows a message.
    /// </summary>
    void OpenPlayerTile(Tile tile, long? resume = null, ProtectedRecent stamp = null)
    {
        if (openingTile || KnownRestricted(Selected) || !DeviceAllowsPlayback()) return;
        if (Convert.ToInt32(Prop(Field(window, "_recordingService"), "ActiveCount") ?? 0) > 0)
        {
            // The page cancellation token applies only when opening from home. Owner and preview
            // flag are captured, so the retry checks window, cancellation, account and route and
            // runs with the same preview state.
            var ct = onHome ? pageRequest?.Token ?? default : default; string owner = Selected; bool pane = livePreview;
            openingTile = true; try { Host.QueueAfterRecordingStops(delegate
            { openingTile = false; if (window.IsLoaded && !ct.IsCancellationRequested && Selected == owner && RequirePlaybackRoute(tile)) { livePreview = pane; try { OpenPlayerTile(tile, resume, stamp); } finally { livePreview = false; } } }); }
            finally { openingTile = false; }
            return;
        }
        openingTile = true;
        try
        {
            StartTune(tile);
            if (activeTune != null) activeTune.RequestedResume = resume;
            // Saves current progress, resets this title's position and sets the window's
            // skip-next-progress-save field.
            if (Txt(tile.Item, "MediaKind") != "Live" && resume == null && HistoryLibrary(Selected) is { } library)
            {
                Call(window, "SavePlaybackProgress", true); VodProgress.StartOver(library, tile.Item); SaveNative();
                window.GetType().GetField("_skipNextProgressSave", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(window, true);
                ResetProtectedBookmark(stamp);
            }
            styleHook.Attach(Field(window, "_tuner"));
            Host.PlayChannel((PrilaTra.Core.Channel)tile.Item, null, resume);
            // If the host ended up on another item, this tune is abandoned.
            if (PlayingItem != tile.Item) { EndTune(); return; }
            if (playOrder != null)
            {
                int found = playOrder.ToList().FindIndex(r => r.Item == tile.Item);
                if (found >= 0) playIndex = found;
            }
            ClaimSeriesRequest(activeTune);
            RevealPlayer();
        }
        catch (Exception ex)
        {
            Hook.Log("PLAYER_HANDOFF " + ex.GetBaseException().GetType().Name);
            if (activeTune != null)
                EndTune();
            if (!onHome)
            {
                if (fromPlayer)
                    LeavePlayer();
                else
                    ShowHome();
            }
            Message(L("This title could not be opened.", "این عنوان قابل پخش نیست."));
        }
        finally { openingTile = false; }
    }

    /// <summary>
    /// Links the host's active playback request to a tune playing a series episode and records it
    /// as the window's offered-ended request. A new request resets OfferedNext, so CheckSeriesEnd
    /// can offer once per request; the same request again changes nothing.
    /// </summary>
    void ClaimSeriesRequest(TuneObservation? tune)
    {
        if (tune == null || Txt(tune.Row.Item, "MediaKind") != "Series"
            || !ReferenceEquals(tune.Row.Item, PlayingItem))
            return;
        object? request = Field(Field(window, "_playbackState"), "_activeRequest");
        if (request == null || ReferenceEquals(request, tune.SeriesRequest))
            return;
        window.GetType().GetField("_offeredEndedRequest", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, request);
        tune.SeriesRequest = request;
        tune.OfferedNext = false;
    }

    /// <summary>
    /// Offers the next episode when a claimed series tune ends, judged by a status text starting
    /// with Finished: or a native player state of Ended. OfferedNext is set before the offer is
    /// posted, so repeated calls offer once. The posted work checks again that the same tune and
    /// item still play.
    /// </summary>
    void CheckSeriesEnd(TuneObservation tune)
    {
        if (!fromPlayer || tune.OfferedNext || tune.SeriesRequest == null
            || !ReferenceEquals(tune.Row.Item, PlayingItem))
            return;
        // Only a finished status or an ended player may offer the next episode.
        bool finished = (window.FindName("StatusText") as TextBlock)?.Text.StartsWith("Finished: ", StringComparison.Ordinal) == true;
        if (!finished && Txt(NativePlayer!, "State") != "Ended")
            return;
        tune.OfferedNext = true;
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!fromPlayer || !ReferenceEquals(tune, activeTune)
                || !ReferenceEquals(tune.Row.Item, PlayingItem) || playOrder is null)
                return;
            object? library = HistoryLibrary(Selected);
            if (library == null)
                return;
            var current = tune.Row;
            string id = Txt(current.Item, "SeriesId");
            string show = Index.AlbumName(current.Show);
            // Episodes of the same show, without placeholders: matched by SeriesId when it is
            // non-empty, otherwise by group and a case-insensitive album name.
            var episodes = playOrder.Where(r => !r.Placeholder
                && Txt(r.Item, "MediaKind") == "Series"
                && (id != "" ? Txt(r.Item, "SeriesId") == id
                    : r.Group == current.Group && Index.AlbumName(r.Show).Equals(show, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            // A show with a single episode has no next one.
            if (episodes.Length < 2)
                return;
            // VodProgress.Next picks the target item from the library. It is mapped back to its
            // row and dropped if missing or not visible for the account.
            object? target = VodProgress.Next(library, current.Item, episodes.Select(s => s.Item).ToArray());
            var next = episodes.FirstOrDefault(s => ReferenceEquals(s.Item, target));
            if (next == null || !ContentVisible(Selected, next.Item, next.Group))
                return;
            var stamp = ProtectedBookmark(next);
            // Passes the next episode's saved position, so the card offers Resume when one exists
            // and Play episode otherwise.
            OfferVodResume(next, VodProgress.Position(library, next.Item, stamp), stamp, true);
        }));
    }
}
