/*
 * Runs a delayed catalog search and shows its results, probes the layout of the home deck's poster
 * buttons, builds episode shelves, and drives the movie or series detail page. A search run writes
 * results, progress and errors to its editor only while it is current, meaning its captured
 * version still matches the editor's generation and its token is not cancelled. On the detail
 * page, the facts fill the text lines and start art loads whose cancellation sources are linked to
 * the page token. Picking a season rebuilds the episode choices. Picking an episode sets the
 * selection and its episode target, then UpdateActions recomputes the play, report and analysis
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace PrilaTra;

internal sealed partial class Skin {
    private sealed partial class SearchRun {
        /// <summary>
        /// Every UI write below checks this, so a slower, older search cannot overwrite the list or
        /// status of a newer one.
        /// </summary>
        internal bool IsCurrent() => version == editor.generation && !token.IsCancellationRequested;

        internal async Task Run() {
            try {
                // Typed queries wait 300 ms, so quick keystrokes can cancel this run before any
                // read starts. Submitted queries skip the wait. A cancelled delay throws
                // OperationCanceledException, which the filtered catch below swallows silently.
                if (!submit) await Task.Delay(300, token);
                SearchMatches matches = await editor.read(isWhole, query, submit, Report, token);
                // The generation can move on during the read, so currency is checked again before
                // touching the list.
                if (!IsCurrent()) return;
                editor.list.ActivationEnabled = true;
                editor.list.Show(matches.Items, refresh, false);
                int count = matches.Items.Count;
                // Restoring the remembered position is one-shot and happens only when the box
                // still holds the remembered query. The flag is cleared first, so later runs of
                // the same query do not move focus again.
                if (editor.restoreResult && editor.box.Text == editor.rememberedQuery) {
                    editor.restoreResult = false;
                    // RestoreIndex receives the result keys in display order together with the
                    // remembered key and index. A negative return skips focusing.
                    int restored = Core.UiParityPolicy.RestoreIndex(matches.Items.Select(ResultsGrid.MemoryKey).ToArray(), editor.rememberedKey, editor.rememberedIndex);
                    // Focus goes through the dispatcher instead of running inline, and IsCurrent
                    // is checked again when it fires because a newer search may have started in
                    // between.
                    if (restored >= 0)
                        editor.body.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if (IsCurrent()) editor.list.FocusAt(restored); }));
                }
                IReadOnlyList<string> unavailable = matches.Unavailable;
                // Example: 1234 matches with one unavailable source gives "1,234 results · scope ·
                // Unavailable: name", with N0 grouping following the current culture. Zero matches
                // shows the no-match text instead of a count.
                editor.state.Text = (count == 0 ? editor.owner.L("No matches", "نتیجه\u200Cای پیدا نشد") : count.ToString("N0") + " " + editor.owner.L("results", "نتیجه"))
                    + "   ·   " + (isWhole ? editor.wideLabel : editor.narrowCaption())
                    + (unavailable != null && unavailable.Count > 0 ? "   ·   " + editor.owner.L("Unavailable: ", "در دسترس نیست: ") + string.Join("، ", unavailable) : "");
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            } catch (Exception error) {
                // Cancellations from tokens other than this run's land here as well. A stale run
                // shows nothing, while a current one empties the list and shows the summary of the
                // base exception.
                if (IsCurrent()) {
                    editor.list.Show(null, false, false);
                    editor.state.Text = editor.owner.L("Search unavailable: ", "جستجو در دسترس نیست: ") + SectionDirectory.Summary(error.GetBaseException());
                }
            } finally {
                // The slot is cleared only while it still holds this job, so a newer job that
                // already replaced it stays tracked. The job is disposed in every case.
                if (ReferenceEquals(editor.running, job)) editor.running = null;
                job.Dispose();
            }
        }

        /// <summary>
        /// This is the progress callback handed to the read; stale runs drop their progress text.
        /// </summary>
        internal void Report(string s) {
            if (IsCurrent()) editor.state.Text = editor.owner.L("Reading ", "در حال خواندن ") + s + "…";
        }
    }

    /// <summary>
    /// Inspects the poster buttons on the home deck and raises synthetic input on them, throwing
    /// exceptions with descriptive messages when expectations fail.
    /// </summary>
    private sealed class CatalogProbe {
        public Skin skin;
        public string kind;
        public string folder;
        public Rect visible;
        public Rect[] rects;
        public PresentationSource stripSource;

        /// <summary>
        /// Titles are the Buttons in the deck's logical tree that are tagged with a Tile and
        /// currently visible.
        /// </summary>
        internal Button[] VisibleTitles()
            => Logical(skin.home.Deck).OfType<Button>().Where(b => b.Tag is Tile && b.IsVisible).ToArray();

        /// <summary>
        /// Polls up to 140 times with 35 ms pauses, about 4.9 s plus layout time, forcing layout on
        /// each attempt. It succeeds on an exact visible count with all titles enabled and, when
        /// unique is given, one title carrying that automation name; otherwise it throws, listing
        /// the names it found.
        /// </summary>
        internal async Task WaitForTitles(int count, string unique = null) {
            for (int attempt = 0; attempt < 140; attempt++) {
                skin.window.UpdateLayout();
                Button[] titles = VisibleTitles();
                if (titles.Length == count && titles.All(x => x.IsEnabled) && (unique == null || titles.Any(x => AutomationProperties.GetName(x) == unique))) return;
                await Task.Delay(35);
            }
            throw new Exception($"{kind} expected {count} visible enabled titles{(unique == null ? "" : " including " + unique)}, found {VisibleTitles().Length}: {string.Join(", ", VisibleTitles().Select(b => AutomationProperties.GetName(b)))}");
        }

        internal bool IsFolder(FolderChoice f) => f.Key == folder;

        internal TextBlock CatalogPage()
            => Logical(skin.home.Deck).OfType<TextBlock>().Single(t => AutomationProperties.GetName(t) == "Catalog page");

        /// <summary>
        /// Bounds are expressed in the home element's coordinates, built from the button's render
        /// size.
        /// </summary>
        internal Rect TitleBounds(Button b) => b.TransformToAncestor(skin.home).TransformBounds(new Rect(b.RenderSize));

        /// <summary>
        /// A rect counts as cut when it is narrower than 30, shorter than 25, or reaches more than
        /// 1 unit below the visible area. For example, with visible.Bottom at 500, a bottom of
        /// 501.5 is cut and 500.8 is not.
        /// </summary>
        internal bool IsCut(Rect r) => r.Width < 30 || r.Height < 25 || r.Bottom > visible.Bottom + 1;

        internal Rect ButtonBounds(Button b) => b.TransformToAncestor(skin.home).TransformBounds(new Rect(b.RenderSize));

        /// <summary>
        /// Only 38×38 rects are tested, and they must start left of the rightmost title edge; every
        /// other size passes. Max throws when rects is empty.
        /// </summary>
        internal bool LeftOfTitles(Rect r) {
            if (r.Width == 38 && r.Height == 38) return r.Left < rects.Max(t => t.Right);
            return true;
        }

        internal void Wheel(int delta, bool handled = true) {
            // Indexing throws when no title is visible. The check fails when the handled result
            // differs from the expected one.
            if (WheelOn(VisibleTitles()[0], delta) != handled) throw new Exception("Incorrect poster wheel routing");
        }

        internal Rect ControlBounds(Button b) => b.TransformToAncestor(skin.home).TransformBounds(new Rect(b.RenderSize));

        internal void PressKey(Key key)
            => skin.NamedButton("1").RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, stripSource, Environment.TickCount, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    }

    private sealed class SeriesEpisodes {
        public List<Core.Channel> rows;
        public CancellationTokenSource deadline;
        public VodSelection data;
        public string id;

        internal EpisodeShelf BuildShelf() => EpisodeShelf.Create(rows.Select(ToTile));

        /// <summary>
        /// The deadline is checked for each row, so cancelling it aborts building the shelf partway
        /// with OperationCanceledException. Each tile takes its group and show from data.Title and
        /// its season and episode numbers from the row.
        /// </summary>
        internal Tile ToTile(Core.Channel item) {
            deadline.Token.ThrowIfCancellationRequested();
            return new Tile(item, item.Name, data.Title.Group, item.Logo, "id:" + id, data.Title.Show, item.SeasonNumber, item.EpisodeNumber, false);
        }
    }

    private sealed partial class VodDetailPage {
        public ColumnDefinition railColumn;
        public Skin skin;
        public Place p;
        public TextBlock meta;
        public PosterFacts facts;
        public TextBlock genre;
        public TextBlock plot;
        public bool series;
        public TextBlock credits;
        public Action fitMovie;
        public Tile tile;
        public string lastBackdrop;
        public CancellationTokenSource backdropJob;
        public CancellationToken page;
        public Image backdrop;
        public Image poster;
        public string lastPoster;
        public CancellationTokenSource artJob;
        public bool force;
        public StackPanel actions;
        public Tile selected;
        public VodSelection data;
        public Button favorite;
        public EpisodeSelection episodeSelection;
        public Button play;
        public Button report;
        public Button analysis;
        public string chooseEpisode;
        public Grid lower;
        public ListBox seasons;
        public EpisodeShelf shelf;
        public TextBlock status;
        public ListBox episodes;
        public string providerScope;
        public bool loadingEpisodes;
        public Button retry;
        public Grid stage;

        internal void OnStageSizeChanged(object sender, SizeChangedEventArgs e)
            => railColumn.Width = new GridLength(VodDetailSizing.RailWidth(e.NewSize.Width, e.NewSize.Height));

        /// <summary>
        /// The server comes from a null-conditional lookup, so a provider that cannot be found
        /// passes a null server.
        /// </summary>
        internal string Address(string s) => Home.CatalogAddress(s, skin.ProviderFor(p.Id)?.Item2.Server, p.Id);

        internal void ShowFacts() {
            // Parts equal to "" or "0" are dropped. For example, Released "", Year "2010",
            // Duration "" and Rating "7.2" give "2010 • ★ 7.2".
            meta.Text = string.Join("   •   ", new[] { facts.Released != "" ? facts.Released : facts.Year, facts.Duration, facts.Rating == "" ? "" : "★ " + facts.Rating }.Where(v => v != "" && v != "0"));
            genre.Text = facts.Genre;
            plot.Text = string.IsNullOrWhiteSpace(facts.Plot) ? skin.L("No synopsis available.", "خلاصه\u200Cای موجود نیست.") : facts.Plot;
            // Series pages cap the plot at 56 and the credits at 40; movies cap only the credits,
            // at 20. Longer plots are trimmed with an ellipsis.
            if (series) plot.MaxHeight = 56;
            plot.TextTrimming = TextTrimming.CharacterEllipsis;
            credits.Text = string.Join("   •   ", new[] { facts.Director == "" ? "" : "Director: " + facts.Director, facts.Cast == "" ? "" : "Cast: " + facts.Cast }.Where(v => v != ""));
            credits.MaxHeight = series ? 40 : 20;
            // Empty lines collapse and take no space. The plot stays visible because it falls back
            // to a placeholder.
            foreach (TextBlock line in new[] { meta, genre, credits })
                line.Visibility = line.Text == "" ? Visibility.Collapsed : Visibility.Visible;
            // Runs after all texts and visibilities are set.
            fitMovie();
            string art = Address(facts.Poster);
            // When the facts carry no poster, the tile logo is used.
            if (art == "") art = Address(tile.Logo);
            if (!series) {
                // Movies use the poster art as the backdrop and fall back to the facts' backdrop.
                // A load starts only when the address changes, and the previous job is cancelled
                // and disposed first. The new source is linked to the page token, so leaving the
                // page also cancels it.
                string back = art.Length > 0 ? art : Address(facts.Backdrop);
                if (back != "" && back != lastBackdrop) {
                    lastBackdrop = back;
                    backdropJob?.Cancel();
                    backdropJob?.Dispose();
                    backdropJob = CancellationTokenSource.CreateLinkedTokenSource(page);
                    Home.LoadArt(backdrop, back, backdropJob.Token, poster, skin.options.Lite ? 480 : 800, null, true, false);
                }
                return;
            }
            // Series skip the poster load in Lite mode, when there is no art, or when the address
            // matches the last one loaded.
            if (skin.options.Lite || art == "" || art == lastPoster) return;
            lastPoster = art;
            artJob?.Cancel();
            artJob?.Dispose();
            artJob = CancellationTokenSource.CreateLinkedTokenSource(page);
            Home.LoadArt(poster, art, artJob.Token, null, 450, null, true, false);
        }

        internal void CancelArt() {
            artJob?.Cancel();
            artJob?.Dispose();
            // Nulling the sources lets later ?. calls skip them instead of touching disposed
            // sources.
            artJob = null;
            backdropJob?.Cancel();
            backdropJob?.Dispose();
            backdropJob = null;
        }

        /// <summary>
        /// Buttons are appended in call order, which sets their order in the stack.
        /// </summary>
        internal Button AddAction(string name, Action fire) {
            Button button = skin.CatalogButton(name, fire);
            button.MinHeight = 34;
            button.Margin = new Thickness(0, 4, 0, 0);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            actions.Children.Add(button);
            return button;
        }

        internal void PlaySelected() {
            // Plays only while home is shown, the page is live, no close prompt is open and
            // something is selected.
            if (!skin.onHome || page.IsCancellationRequested || skin.closeVodPrompt != null || selected == null) return;
            // Series play in whole-shelf order and movies in data.Order. A missing order becomes a
            // one-item list, and FindIndex matches on Item, giving -1 if the selection is absent.
            IReadOnlyList<Tile> order = series ? data.Shelf?.All : data.Order;
            skin.playOrder = order ?? new[] { selected };
            skin.playIndex = skin.playOrder.ToList().FindIndex(r => r.Item == selected.Item);
            skin.PlayTile(selected);
        }

        internal void ToggleFavorite() {
            try {
                skin.OpenFavoritePicker(tile.Item, UpdateFavorite);
            } catch (Exception) {
                skin.Message(skin.L("Could not save the favorite.", "ذخیره علاقه\u200Cمندی ممکن نشد."));
            }
            // This also runs after a failure, so the label follows the stored favorite state
            // either way.
            UpdateFavorite();
        }

        internal void UpdateFavorite() {
            string label = skin.VodFavorite(tile.Item) ? skin.L("Manage favorite", "مدیریت علاقه\u200Cمندی") : skin.L("Add favorite", "افزودن به علاقه\u200Cمندی\u200Cها");
            favorite.Content = label;
            AutomationProperties.SetName(favorite, label);
        }

        internal void OpenAnalysis() {
            // Analysis also needs this page's id to still match the skin's selection.
            if (selected == null || page.IsCancellationRequested || p.Id != skin.Selected) return;
            if (!series) {
                skin.OpenSourceAnalysis(selected);
                return;
            }
            EpisodeTarget target = episodeSelection.Target;
            if (target is null) return;
            // A provider scope that differs from the current one means the playlist changed after
            // the episode was chosen, so the user is asked to refresh instead of analysing.
            if (target.Provider != skin.EvidenceAccountScope(p.Id)) {
                skin.Message(skin.L("This playlist changed. Refresh the series details and select the episode again.", "پلی\u200Cلیست تغییر کرده است. صفحهٔ سریال را تازه\u200Cسازی کنید و قسمت را دوباره انتخاب کنید."));
                return;
            }
            skin.OpenSourceAnalysis(selected, target, episodeSelection.Lifetime);
        }

        internal void OpenReport() {
            if (selected != null) skin.OpenSourceReport(selected);
        }

        internal void UpdateActions() {
            play.Tag = selected;
            // Play and report need a selected item with a non-blank Url. For series, analysis
            // depends on a resolved episode target instead.
            play.IsEnabled = report.IsEnabled = selected != null && !string.IsNullOrWhiteSpace(Txt(selected.Item, "Url"));
            analysis.IsEnabled = series ? episodeSelection.Target != null : play.IsEnabled;
            // Series with no selection show the prompt. An enabled button shows the target
            // caption, then the selected name, then nothing. A disabled one explains why, and
            // stays readable because tooltips show while disabled.
            string help = series && selected == null
                ? chooseEpisode
                : analysis.IsEnabled
                    ? episodeSelection.Target?.Caption ?? selected?.Name ?? ""
                    : skin.L("No supported source for Analysis.", "این قسمت منبع قابل تحلیل ندارد.");
            AutomationProperties.SetHelpText(analysis, help);
            analysis.ToolTip = help;
            ToolTipService.SetShowOnDisabled(analysis, true);
        }

        internal void OnPageLoaded(object sender, RoutedEventArgs e) => play.Focus();

        /// <summary>
        /// The heading goes in row 0 and the list in row 1 of the lower grid, in the given column.
        /// </summary>
        internal void AddList(int col, ListBox box, string name) {
            TextBlock heading = Skin.Text(name.ToUpperInvariant(), 12, "#EDABBE", true);
            heading.Margin = new Thickness(9, 4, 1, 4);
            Skin.Row(lower, heading, 0, col);
            box.Style = skin.WallStyle("CatalogFolderList");
            box.ItemContainerStyle = skin.WallStyle("FolderLine");
            box.SelectionMode = SelectionMode.Single;
            box.BorderThickness = new Thickness(0);
            box.Background = Skin.Brush("#000000");
            box.Margin = new Thickness(0);
            // Season and episode choices show their Label, the text that type-search reads too.
            box.DisplayMemberPath = "Label";
            TextSearch.SetTextPath(box, "Label");
            ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
            VirtualizingPanel.SetIsVirtualizing(box, true);
            VirtualizingPanel.SetScrollUnit(box, ScrollUnit.Pixel);
            VirtualizingPanel.SetVirtualizationMode(box, VirtualizationMode.Recycling);
            AutomationProperties.SetName(box, name);
            Skin.Row(lower, box, 1, col);
        }

        internal void OnRetry(object sender, RoutedEventArgs e) => LoadEpisodesAsync();

        internal void OnSeasonChanged(object sender, SelectionChangedEventArgs e) {
            // Ignores non-season selections and changes made before the shelf exists.
            if (seasons.SelectedItem is not SeasonChoice season || shelf == null) return;
            // The remembered episode is kept only when re-entering the season it belongs to; any
            // other season starts with no episode.
            EpisodeTarget wanted = data.Season == season.Number ? data.Episode : null;
            // The selection is cleared before the list swap, so the actions and status show the
            // prompt until an episode is chosen again.
            selected = null;
            data.Episode = null;
            episodeSelection.Choose(null);
            UpdateActions();
            status.Text = chooseEpisode;
            data.Season = season.Number;
            // Example: episode 3 named "Pilot" becomes "E03    Pilot". Episodes numbered 0 or
            // below show the name alone.
            EpisodeChoice[] choices = shelf.In(season.Number).Select(t => new EpisodeChoice(t, (t.Episode > 0 ? "E" + t.Episode.ToString("00") + "    " : "") + t.Name)).ToArray();
            episodes.ItemsSource = choices;
            // Matches on episode number and resolved identity; -1 leaves nothing selected. Setting
            // the index raises OnEpisodeChanged, which fills selected again.
            episodes.SelectedIndex = wanted == null ? -1 : Array.FindIndex(choices, r => r.Tile.Episode == wanted.Episode && EpisodeFor(p.Id, providerScope, r.Tile)?.Identity == wanted.Identity);
            object item = episodes.SelectedItem;
            if (item != null) episodes.ScrollIntoView(item);
        }

        internal void OnEpisodeChanged(object sender, SelectionChangedEventArgs e) {
            selected = (episodes.SelectedItem as EpisodeChoice)?.Tile;
            data.Episode = selected == null ? null : EpisodeFor(p.Id, providerScope, selected);
            episodeSelection.Choose(data.Episode);
            UpdateActions();
            // With no target resolved, the status reuses the analysis help text set by
            // UpdateActions.
            status.Text = selected == null
                ? chooseEpisode
                : data.Episode == null ? AutomationProperties.GetHelpText(analysis) : skin.L("Selected: ", "انتخاب\u200Cشده: ") + data.Episode.Caption;
        }

        internal void OnActionsKey(object sender, KeyEventArgs e) {
            // Handled is set only when focus actually moved into the seasons list.
            if (e.Key == Key.Right && Keyboard.Modifiers == ModifierKeys.None) e.Handled = FocusSelected(seasons);
        }

        internal void OnSeasonsKey(object sender, KeyEventArgs e) {
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.Key == Key.Right) {
                e.Handled = FocusSelected(episodes);
                return;
            }
            // Left returns to play, or to favorite when play is disabled.
            if (e.Key == Key.Left) e.Handled = (play.IsEnabled ? play : favorite).Focus();
        }

        internal void OnEpisodesKey(object sender, KeyEventArgs e) {
            if (e.Key == Key.Left && Keyboard.Modifiers == ModifierKeys.None) e.Handled = FocusSelected(seasons);
        }

        internal SeasonChoice SeasonChoiceFor(int s)
            => new SeasonChoice(s, s == 0 ? skin.L("Season 0 / Unnumbered", "فصل صفر / بدون شماره") : skin.L("Season ", "فصل ") + s.ToString());

        internal bool IsCurrentSeason(SeasonChoice x) => x.Number == data.Season;

        internal void FocusEpisodes() {
            if (!page.IsCancellationRequested && stage.IsVisible) {
                // With recycling virtualization, an off-screen selected episode has no container,
                // so focus falls back to the seasons list.
                if (episodes.SelectedItem != null && episodes.ItemContainerGenerator.ContainerFromItem(episodes.SelectedItem) is ListBoxItem item) {
                    item.Focus();
                    return;
                }
                FocusSelected(seasons);
            }
        }
    }
}
