using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The right-hand pane of the Live page: the player's own video docked into a preview slot,
    /// the focused channel's name and programme, and its actions. Choosing a channel previews it
    /// in place; choosing the previewing channel again hands it to the full-screen player, and
    /// coming back from there picks the same media up again.
    /// </summary>
    private sealed partial class LivePane
    {
        const string HeartIcon = "M12,20.5 L3.7,12.4 C-1,6.5 5.6,0.3 10.3,5.2 L12,7 L13.7,5.2 C18.4,0.3 25,6.5 20.3,12.4 Z";

        internal LivePane(Skin owner, CancellationToken page)
        {
            o = owner; ct = page; account = owner.Selected;
            panel = new System.Windows.Controls.Grid { Background = Brush("#000000") };
            Rows(panel, GridLength.Auto, GridLength.Auto, Star(1), GridLength.Auto);
            slot = new System.Windows.Controls.Grid { Background = Brush("#08090E") };
            AutomationProperties.SetName(slot, "Live video viewport");
            panel.Children.Add(slot);
            // The preview keeps 16:9 at whatever width the page gives the pane.
            panel.SizeChanged += (_, e) => { if (e.WidthChanged) slot.Height = Math.Max(1, e.NewSize.Width * 9 / 16); };
            var info = new StackPanel { Margin = new Thickness(10, 6, 10, 0) };
            System.Windows.Controls.Grid.SetRow(info, 1);
            panel.Children.Add(info);
            name = Line(18, "#FFFFFF", true); status = Line(13, "#E6C6D1", false);
            now = Line(14, "#F3EDEE", false); next = Line(13, "#BFB4C2", false); targetNote = Line(12, "#CAC4B7", false);
            foreach (var line in new[] { name, status, now, next, targetNote }) info.Children.Add(line);
            footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 8) };
            System.Windows.Controls.Grid.SetRow(footer, 3);
            panel.Children.Add(footer);
            watch = o.CatalogButton(o.L("Watch", "تماشا"), Watch);
            footer.Children.Add(watch);
            // Left from the first action goes back to the channel the pane shows.
            footer.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Left || Target is not { } t || !ReferenceEquals(e.OriginalSource, footer.Children.OfType<Button>().FirstOrDefault(b => b.IsEnabled && b.IsVisible))) return;
                FocusRow?.Invoke(t); e.Handled = true;
            };
            timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += (_, _) => Tick();
            // Leaving the page ends the preview; cancellation may come from another thread.
            registration = ct.Register(() => { if (o.window.Dispatcher.CheckAccess()) Close(); else o.window.Dispatcher.BeginInvoke(new Action(Close)); });
            Show();
        }

        static TextBlock Line(double size, string color, bool bold)
        {
            var line = Text("", size, color, bold);
            line.TextWrapping = TextWrapping.NoWrap; line.TextTrimming = TextTrimming.CharacterEllipsis; line.Margin = new Thickness(0, 1, 0, 1);
            return line;
        }

        /// <summary>Search joins the pane's actions beside favorite, analysis and report.</summary>
        internal void InstallActions(Button searchButton)
        {
            search = searchButton;
            heart = new System.Windows.Shapes.Path { Data = Geometry.Parse(HeartIcon), Stretch = Stretch.Uniform, Width = 18, Height = 18, Stroke = Brush("#F2C1D1"), StrokeThickness = 1.6 };
            favorite = o.CatalogButton(o.L("Favorite", "علاقه‌مندی"), ToggleFavorite);
            favorite.Content = heart;
            analysis = o.CatalogButton(o.L("AI Analysis", "تحلیل منبع"), () => { if (Target is { } t) o.OpenSourceAnalysis(t); });
            report = o.CatalogButton(o.L("Report", "گزارش"), () => { if (Target is { } t) o.OpenSourceReport(t); });
            footer.Children.Insert(0, search);
            foreach (var action in new[] { favorite, analysis, report }) footer.Children.Add(action);
            Show();
        }

        internal bool HasAttachedVideo => bounds != null;

        /// <summary>While the preview is handed to the full-screen player the page waits for it.</summary>
        internal bool Suspended => held;

        internal bool IsSelected(Tile t) => t != null && Target is { } target && SameLive(target, t);

        /// <summary>The channel is the pane's own and the player is playing its stream now.</summary>
        internal bool IsPlaying(Tile t) =>
            !disposed && t != null && active != null && SameLive(active, t) && o.PlayingItem is { } playing && Txt(playing, "Url") == Txt(t.Item, "Url");

        /// <summary>Focus only shows a channel; it never tunes.</summary>
        internal void Highlight(Tile t)
        {
            if (disposed) return;
            highlight = t;
            Show(); ChangedTile?.Invoke();
        }

        /// <summary>
        /// Choosing a channel previews it in the pane; choosing the channel already previewing
        /// watches it full screen.
        /// </summary>
        internal void Select(Tile t)
        {
            if (disposed || t == null || o.Selected != account) return;
            if (IsPlaying(t)) { Watch(); return; }
            active = t; highlight = null; frameChecked = false;
            SelectedTile?.Invoke(t);
            Attach();
            Show(); ChangedTile?.Invoke();
        }

        internal void FocusActions() => footer.Children.OfType<Button>().FirstOrDefault(b => b.IsEnabled && b.IsVisible)?.Focus();

        /// <summary>A new folder or rule ends the preview, since its channel may no longer be listed.</summary>
        internal void Reset()
        {
            if (disposed) return;
            if (IsPlaying(active)) Stop();
            active = highlight = null; held = false; suspendedSource = null;
            Release();
            Show(); ChangedTile?.Invoke();
        }

        internal bool CanResume(Tile returned) => !disposed && held && active != null && returned != null && SameLive(active, returned);

        /// <summary>
        /// Back from the full-screen player: the same stream docks into the preview again. Any
        /// other item leaves the pane as it is and the page is drawn anew.
        /// </summary>
        internal bool Resume(object item)
        {
            if (disposed || !held || item == null || Txt(item, "Url") != suspendedSource) return false;
            held = false; suspendedSource = null;
            Attach();
            Show(); ChangedTile?.Invoke();
            Returned?.Invoke();
            return true;
        }

        /// <summary>
        /// Diagnostics and the PIN prompt show the video in their own slot; null gives it back to
        /// the pane.
        /// </summary>
        internal void SetAnalysisSlot(FrameworkElement target)
        {
            analysisSlot = target;
            bounds?.Place(analysisSlot ?? slot);
        }

        internal void ReleaseAnalysisSlot() => SetAnalysisSlot(null);

        void Watch()
        {
            if (disposed || active == null || !IsPlaying(active)) return;
            held = true; suspendedSource = Txt(active.Item, "Url");
            // The surface goes back to the player shown, since the same stream plays on there.
            Release(true);
            o.fullFromBrowser = true;
            o.RevealPlayer();
        }

        void ToggleFavorite()
        {
            if (Target is not { } t) return;
            o.OpenFavoritePicker(t.Item, Show);
            Show();
        }

        /// <summary>The player's surface is moved over the slot and kept there while layout changes.</summary>
        void Attach()
        {
            if (disposed || held) return;
            bounds ??= new SurfaceBounds(o);
            bounds.Place(analysisSlot ?? slot);
            timer.Start();
        }

        void Release(bool show = false)
        {
            timer.Stop();
            bounds?.Restore(show);
            bounds = null;
        }

        void Stop()
        {
            o.Host.StopPlayback();
            o.EndTune();
        }

        void Close()
        {
            if (disposed) return;
            // A preview handed to the full-screen player goes on playing there.
            if (!held && IsPlaying(active)) Stop();
            disposed = true;
            Release();
            if (ReferenceEquals(o.browserVideo, this)) o.browserVideo = null;
        }

        void Tick()
        {
            if (disposed) return;
            bounds?.Place(analysisSlot ?? slot);
            // The first shown frame turns "opening" into "live" once.
            if (!frameChecked && o.activeTune is { First: true }) { frameChecked = true; Show(); }
        }

        /// <summary>Draws the target's name, state, programme and the actions it allows.</summary>
        void Show()
        {
            var t = Target;
            bool playing = t != null && IsPlaying(t);
            name.Text = t?.Name ?? "";
            status.Text = t == null ? o.L("Choose a channel", "یک کانال انتخاب کنید")
                : playing ? (o.activeTune is { First: true } ? o.L("Live", "زنده") : o.L("Opening…", "در حال باز کردن…"))
                : "";
            targetNote.Text = t == null ? "" : playing ? o.L("Select again to watch full screen", "برای تمام‌صفحه دوباره انتخاب کنید") : o.L("Select to preview", "برای پیش‌نمایش انتخاب کنید");
            (now.Text, next.Text) = Programme(t);
            watch.IsEnabled = playing;
            foreach (var action in new[] { favorite, analysis, report }) if (action != null) action.IsEnabled = t != null;
            if (heart != null) heart.Fill = t != null && o.LiveFavorite(t) ? Brush("#C8325A") : null;
        }

        /// <summary>Now and next from the player's guide, in the library's guide offset and mapping.</summary>
        (string Now, string Next) Programme(Tile t)
        {
            if (t == null || Field(o.window, "_epgGuide") is not { } guide) return ("", "");
            var library = Prop(o.State, "SelectedLibrary");
            var mapped = Prop(library, "GuideMappings") is IDictionary<string, string> mappings ? mappings.GetValueOrDefaultCompat(Txt(t.Item, "Id")) : null;
            var at = DateTimeOffset.Now;
            var rows = Items(Call(guide, "GetProgrammes", t.Item, at.AddHours(-12), at.AddHours(12), mapped, Convert.ToInt32(Prop(library, "GuideOffsetMinutes"))))
                .Select(x => (Start: (DateTimeOffset)Prop(x, "Start")!, Stop: (DateTimeOffset)Prop(x, "Stop")!, Title: Txt(x, "Title"))).OrderBy(x => x.Start).ToArray();
            var current = rows.LastOrDefault(x => x.Start <= at && x.Stop > at).Title ?? "";
            var coming = rows.FirstOrDefault(x => x.Start > at).Title ?? "";
            return (current == "" ? "" : o.L("Now: ", "اکنون: ") + current, coming == "" ? "" : o.L("Next: ", "بعدی: ") + coming);
        }
    }
}
