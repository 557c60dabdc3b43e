/*
 * Nested helpers of Skin that drive a catalog search screen, load artwork for result and history
 * cells, and test result rows. SearchEditor lays out the query box, on-screen keyboard and
 * results, and routes typing, IME composition, Enter, the scope buttons and refreshes into Run.
 * Run bumps a shared generation counter, cancels the previous token source, records the query and
 * scope in SearchSurfaceMemory, and hands a SearchRun a token linked to the editor's lifetime.
 * SearchSource.ReadAsync has the same signature as SearchEditor's read delegate; it searches
 * either a cached inventory of every folder or the current index, filtered by hidden sections,
 * visibility and channel locks. The art helpers share one ArtSource for cancellation and address
 * building.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
        private sealed partial class FolderList
        {
            public ListBox list;
            public int visible;

            /// <summary>
            /// True only when the list holds exactly as many items as visible and no FolderChoice
            /// has the key "Folder 30"; for example 5 items with visible at 5 and no such key gives
            /// true, while 6 items gives false.
            /// </summary>
            internal bool CoversAllFolders()
            {
                if (list.Items.Count - 1 == visible - 1)
                {
                    return !list.Items.OfType<FolderChoice>()
                        .Any(f => f.Key == "Folder 30");
                }
                return false;
            }

            internal void SelectFolder(string name)
            {
                // Single throws unless exactly one FolderChoice has this key, so a missing or
                // duplicated name fails instead of leaving the old selection.
                list.SelectedItem = list.Items.OfType<FolderChoice>()
                    .Single(f => f.Key == name);
            }
        }

        /// <summary>
        /// Shared context for artwork loads: the cancellation token, the account and the login pair
        /// used to build catalog addresses.
        /// </summary>
        private sealed class ArtSource
        {
            public CancellationToken ct;
            public string account;
            public (SectionDirectory, LiveLogin)? source;
            public (SectionDirectory, LiveLogin) provider;
            public Func<string, string, bool> visible;

            internal string Address(string value)
            {
                // When source is null the server passed on is null; otherwise it is the Server of
                // the source's login.
                return Home.CatalogAddress(value, source?.Item2.Server, account);
            }

            internal async Task LoadLogoAsync((Tile, Image, string, ArtTarget) cell)
            {
                // The item's "Logo" text is tried first and the tile's own Logo only when that
                // resolves to an empty address; nothing is loaded when both are empty.
                string address = Address(Txt(cell.Item1.Item, "Logo"));
                if (address == "")
                {
                    address = Address(cell.Item1.Logo);
                }
                if (address != "")
                {
                    await Home.LoadArt(cell.Item2, address, ct, null, 200, null, true, false);
                }
            }
        }

        private sealed class HistoryArt
        {
            public Func<HistoryEntry, CancellationToken, Task<HistoryImage>> resolve;
            public ArtSource scope;

            internal async Task LoadHistoryArtAsync((SearchListItem, Image) cell)
            {
                // The cast throws if the row's link is not a HistoryEntry, so only history rows
                // may be passed in.
                HistoryEntry entry = (HistoryEntry)cell.Item1.Link;
                HistoryImage image = await resolve(entry, scope.ct);
                // A null result from resolve means no image, and the cell is left as it is.
                if (image != null)
                {
                    await Home.LoadArt(cell.Item2, image.Address, scope.ct, null, 200, image.File, true, false);
                }
            }
        }

        /// <summary>
        /// One group of cells that share a section key; hits must be assigned, normally from
        /// ReadPostersAsync, before LoadPosterAsync is called, since a null map throws.
        /// </summary>
        private sealed class SectionPosters
        {
            public IGrouping<string, (Tile, Image, string, ArtTarget)> section;
            public string media;
            public Dictionary<ArtTarget, ProviderTitle> hits;
            public ArtSource scope;

            internal Task<Dictionary<ArtTarget, ProviderTitle>> ReadPostersAsync()
            {
                // A single request covers every cell's ArtTarget in the section, and GroupVisible
                // lets the directory skip groups the visibility filter rejects.
                return scope.provider.Item1.PagePosters(section.Key,
                    section.Select(x => x.Item4).ToArray(), GroupVisible, scope.ct);
            }

            internal bool GroupVisible(string group)
            {
                return scope.visible(media, group);
            }

            internal async Task LoadPosterAsync((Tile, Image, string, ArtTarget) cell)
            {
                if (hits.TryGetValue(cell.Item4, out ProviderTitle title))
                {
                    // Art is preferred; PublicPoster is used only when Art is empty. A target
                    // absent from hits, or a null or empty address, loads nothing.
                    string address = scope.Address(title.Art != "" ? title.Art : title.PublicPoster);
                    if (address != null && address.Length > 0)
                    {
                        await Home.LoadArt(cell.Item2, address, scope.ct, null, 200, null, true, false);
                    }
                }
            }
        }

        /// <summary>
        /// Row predicates and a position helper used to pick rows of a ResultsGrid by title,
        /// section, episode or label.
        /// </summary>
        private sealed class SearchProbe
        {
            public string title;
            public ResultsGrid list;
            public string kind;
            public string expectedLabel;

            internal bool MatchesTitle(SearchListItem row)
            {
                return row.Link is SearchHit hit && hit.Title == title;
            }

            internal double OffsetX(Button button)
            {
                // TransformToAncestor requires list to be an ancestor of the button; the result is
                // the button's top-left corner in list coordinates, rounded to one decimal.
                Point origin = button.TransformToAncestor(list).Transform(new Point());
                return Math.Round(origin.X, 1);
            }

            internal bool MatchesSection(SearchListItem row)
            {
                if (row.Link is SearchHit hit && hit.Title == title)
                {
                    // Kind "Movie" expects the "movies" section and any other kind expects
                    // "series".
                    return hit.Section == (kind == "Movie" ? "movies" : "series");
                }
                return false;
            }

            internal bool MatchesEpisode(SearchListItem row)
            {
                if (row.Link is SearchHit hit)
                {
                    // For a non-movie kind the title is not checked: any hit whose episode is
                    // season 2, episode 2 matches.
                    if (kind != "Movie")
                    {
                        Tile episode = hit.Episode;
                        return episode != null && episode.Season == 2 && episode.Episode == 2;
                    }
                    return hit.Title == title;
                }
                return false;
            }

            internal bool MatchesLabel(SearchListItem row)
            {
                return row.Label == expectedLabel;
            }
        }

        /// <summary>
        /// Search backend for one place: it reads matches, builds list rows and opens a chosen hit.
        /// </summary>
        private sealed class SearchSource
        {
            public Func<string> selectedGroup;
            public Skin owner;
            public Place origin;
            public SearchSurfaceMemory memory;
            public LivePane preview;
            public CancellationToken page;
            public SearchInventory inventory;
            public Func<bool> stillLoading;
            public Func<Index> current;

            internal string GroupCaption()
            {
                string group = selectedGroup();
                // A null or empty group means no folder is selected, so the all-folders caption
                // from owner.L is shown.
                if (group == null || group.Length <= 0)
                {
                    return owner.L("All folders", "همهٔ پوشه\u200Cها");
                }
                return group;
            }

            /// <summary>
            /// Async void, so every failure must be handled here; a cancellation is ignored only
            /// when the page token was cancelled, and any other exception is logged by its base
            /// type name.
            /// </summary>
            internal async void OpenLink(object link)
            {
                SearchHit hit = (SearchHit)link;
                SearchReturnPoint point = new SearchReturnPoint(origin, selectedGroup(), memory,
                    Txt(hit.Tile.Item, "Url"));
                // Movie and series hits record a return point so the search can be restored,
                // except while a "favorite-add-profiles" page is on the trail.
                if (hit.Section is "movies" or "series" &&
                    !owner.trail.Items.Any(p => p.Page == "favorite-add-profiles"))
                {
                    owner.pendingSearchOpen = point;
                }
                try
                {
                    await owner.OpenSearchHit(origin.Id, hit, preview, page);
                }
                catch (OperationCanceledException) when (page.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    Hook.Log("SEARCH_OPEN_FAILED " + ex.GetBaseException().GetType().Name);
                }
                finally
                {
                    // Cleared only if it still holds this call's point, so a point stored by a
                    // later open is kept.
                    if (ReferenceEquals(owner.pendingSearchOpen, point))
                    {
                        owner.pendingSearchOpen = null;
                    }
                }
            }

            internal void ClearInventory()
            {
                inventory = null;
            }

            /// <summary>
            /// Whole searches use the cached inventory of every folder; otherwise a single slice is
            /// built from the current index once loading ends.
            /// </summary>
            internal async Task<SearchMatches> ReadAsync(bool whole, string query, bool submit,
                Action<string> progress, CancellationToken token)
            {
                IReadOnlyList<SearchSlice> slices;
                IReadOnlyList<string> unavailable = null;
                if (whole)
                {
                    // The inventory is read again when none is cached, or on a submit when the
                    // last read left parts unavailable, which retries them.
                    if (inventory == null || (submit && inventory.Unavailable.Count > 0))
                    {
                        try
                        {
                            SearchInventory read = await owner.ReadSearchInventory(origin.Id, origin.Tab, progress, token);
                            // Checked before assigning, so a cancelled read never replaces the
                            // cache.
                            token.ThrowIfCancellationRequested();
                            inventory = read;
                        }
                        catch (Exception ex) when (!token.IsCancellationRequested && SectionDirectory.HardRefusal(ex))
                        {
                            // A hard refusal drops the cache so the next whole search reads
                            // afresh; other exceptions leave the previous inventory as it was.
                            inventory = null;
                            throw;
                        }
                    }
                    slices = inventory.Slices;
                    unavailable = inventory.Unavailable;
                }
                else
                {
                    while (stillLoading())
                    {
                        // Polls every 75 ms; cancelling the token ends the wait by throwing.
                        await Task.Delay(75, token);
                    }
                    Index index = current();
                    if (index == null)
                    {
                        // With no index there is nothing to search, and the current group caption
                        // is reported as unavailable.
                        return new SearchMatches(new List<SearchListItem>(), new string[] { GroupCaption() });
                    }
                    slices = new SearchSlice[] { new SearchSlice(origin.Tab, index, selectedGroup()) };
                }
                Func<string, string, bool> visible = owner.VisibilityFilter(origin.Id, false);
                HashSet<string> locks = owner.options.LockedChannels.ToHashSet();
                // Hidden sections for this place are compared ignoring case; a place with no entry
                // hides nothing.
                HashSet<string> hidden = owner.options.Hidden.TryGetValue(origin.Id, out List<string> sections)
                    ? sections.ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>();
                // Runs on the thread pool. A tile passes only if its section is not hidden, its
                // media kind and group pass the visibility filter, and, for live and replays
                // sections, SearchLocked does not report it against the locked channels.
                List<SearchHit> hits = await Task.Run(() => CatalogSearch.Find(slices, query,
                    (section, tile) =>
                        !hidden.Contains(section) &&
                        visible(Txt(tile.Item, "MediaKind"), tile.Group) &&
                        (section is not ("live" or "replays") || !SearchLocked(origin.Id, tile, locks)),
                    token), token);
                token.ThrowIfCancellationRequested();
                // Checked after the search finishes, so an account that no longer passes
                // SearchAccount yields UnauthorizedAccessException rather than results.
                if (!owner.SearchAccount(origin.Id))
                {
                    throw new UnauthorizedAccessException();
                }
                // Unavailable stays null for single-index searches.
                return new SearchMatches(hits.Select(ListItem).ToList(), unavailable);
            }

            internal SearchListItem ListItem(SearchHit hit)
            {
                // Label is title, section label and group, e.g. "Dune   ·   Movies   /   Sci-Fi"
                // if SectionLabel gives "Movies" for the hit's section.
                return new SearchListItem(hit, hit.Title + "   ·   " + owner.SectionLabel(hit.Section) +
                    "   /   " + hit.Tile.Group);
            }
        }

        /// <summary>
        /// View state of one search screen; every path that changes the query or scope ends in Run.
        /// </summary>
        private sealed class SearchEditor
        {
            public Grid split;
            public ColumnDefinition editorWidth;
            public ColumnDefinition resultWidth;
            public Grid results;
            public ScrollViewer editor;
            public SearchSurfaceMemory memory;
            public ResultsGrid list;
            public Action<object> open;
            public TextBox box;
            public Skin owner;
            public string layout;
            public UniformGrid chars;
            public bool touchKeyboard;
            public bool arabicKeyboard;
            public TextBlock placeholder;
            public int languageIndex;
            public Button language;
            public bool whole;
            public bool restoreResult;
            public Button all;
            public Button within;
            public bool composing;
            public CancellationToken life;
            public Button send;
            public Action invalidate;
            /// <summary>
            /// Incremented by each Run and by Cancel, so an earlier SearchRun's version no longer
            /// equals it.
            /// </summary>
            public long generation;
            /// <summary>
            /// Token source of the newest run; the next Run or Cancel cancels it.
            /// </summary>
            public CancellationTokenSource running;
            public string submittedWhole;
            /// <summary>
            /// Status line showing the prompt, the minimum-length hint or the searching message.
            /// </summary>
            public TextBlock state;
            public Func<bool> canFilterWhole;
            public Func<bool, string, bool, Action<string>, CancellationToken, Task<SearchMatches>> read;
            public string rememberedQuery;
            public string rememberedKey;
            public int rememberedIndex;
            public Grid body;
            public string wideLabel;
            public Func<string> narrowCaption;

            internal void Arrange()
            {
                // Under 760 wide the editor sits above the results; otherwise they sit side by
                // side.
                bool narrow = split.ActualWidth < 760d;
                split.RowDefinitions[0].Height = narrow ? GridLength.Auto : Star(1d);
                split.RowDefinitions[1].Height = narrow ? Star(1d) : new GridLength(0d);
                // Wide editor width is 47% of the split capped at 520, e.g. 1000 gives 470 and
                // 1200 gives 520.
                editorWidth.Width = narrow ? Star(1d) : new GridLength(Math.Min(520d, split.ActualWidth * 0.47));
                resultWidth.Width = narrow ? new GridLength(0d) : Star(1d);
                Grid.SetColumn(results, narrow ? 0 : 1);
                Grid.SetRow(results, narrow ? 1 : 0);
                // When narrow, the editor takes at most 58% of the height but never less than 140,
                // e.g. 200 high gives 140.
                editor.MaxHeight = narrow ? Math.Max(140d, split.ActualHeight * 0.58) : double.PositiveInfinity;
            }

            internal void OnSplitSizeChanged(object sender, SizeChangedEventArgs e)
            {
                Arrange();
            }

            internal void OnSplitLoaded(object sender, RoutedEventArgs e)
            {
                Arrange();
            }

            internal void OpenItem(SearchListItem item)
            {
                memory.FocusKey = ResultsGrid.MemoryKey(item);
                // IndexOf gives -1 when the item is not among the current matches.
                memory.FocusIndex = list.Matches.ToList().IndexOf(item);
                open(item.Link);
            }

            internal void FocusBox()
            {
                box.Focus();
            }

            internal void RememberItem(SearchListItem item, Button button)
            {
                memory.FocusKey = ResultsGrid.MemoryKey(item);
                memory.FocusIndex = list.Matches.ToList().IndexOf(item);
            }

            internal Button KeyButton(string label, Action action = null)
            {
                Button button = owner.CatalogButton(label, action);
                button.FontSize = 14d;
                button.MinWidth = 20d;
                button.MinHeight = 30d;
                button.Padding = new Thickness(2d, 0d, 2d, 0d);
                button.Margin = new Thickness(1d);
                return button;
            }

            internal bool IsLayout(SearchLayout x)
            {
                return x.Code == layout;
            }

            internal void Insert(string value)
            {
                int start = box.SelectionStart;
                // The whole insertion is refused if the text after replacing the selection would
                // exceed MaxLength, e.g. 9 characters with MaxLength 10 rejects "ab".
                if (box.Text.Length - box.SelectionLength + value.Length > box.MaxLength)
                {
                    return;
                }
                box.SelectedText = value;
                // Puts the caret right after the inserted text.
                box.Select(start + value.Length, 0);
            }

            internal void Backspace()
            {
                if (box.SelectionLength > 0)
                {
                    Insert("");
                    return;
                }
                int at = box.CaretIndex;
                if (at <= 0)
                {
                    return;
                }
                // Finds the start of the last text element before the caret, so a letter with its
                // combining marks is deleted as one unit; for "ab" plus a combining acute with the
                // caret at 3, the starts are 0 and 1, and characters 1 to 3 are removed.
                int start = StringInfo.ParseCombiningCharacters(box.Text).LastOrDefault(x => x < at);
                box.Select(start, at - start);
                Insert("");
            }

            internal void ArrangeKeys()
            {
                // Columns depend on the split's size, not the key panel's own size.
                chars.Columns = SearchLayouts.ColumnCount(touchKeyboard, split.ActualWidth, split.ActualHeight);
            }

            internal void OnKeysSizeChanged(object sender, SizeChangedEventArgs e)
            {
                ArrangeKeys();
            }

            internal void OnKeysLoaded(object sender, RoutedEventArgs e)
            {
                ArrangeKeys();
            }

            internal void InsertSpace()
            {
                Insert(" ");
            }

            internal void ClearBox()
            {
                box.Clear();
                box.Focus();
            }

            internal void Submit()
            {
                Run(true, false);
            }

            internal void UpdateDirection()
            {
                char first = box.Text.FirstOrDefault(char.IsLetter);
                // The first letter decides; with no letter the direction follows the keyboard
                // layout. The ranges are the Hebrew and Arabic Unicode blocks and their
                // presentation forms.
                bool rightToLeft = first == 0
                    ? arabicKeyboard
                    : first is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFC';
                box.FlowDirection = rightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                placeholder.FlowDirection = box.FlowDirection;
            }

            internal void ShowLanguage()
            {
                SearchLayout current = SearchLayouts.All[languageIndex];
                arabicKeyboard = current.Rtl;
                owner.searchLayoutCode = current.Code;
                language.Content = current.Label;
                language.Tag = current;
                AutomationProperties.SetHelpText(language, current.Label + " · " +
                    owner.L("Activate for the next keyboard language", "برای تغییر زبان صفحه\u200Cکلید انتخاب کنید"));
                chars.Children.Clear();
                // Repeated characters in a layout produce one key each; the zero-width non-joiner
                // gets a readable label, and each key inserts its own captured character.
                foreach (char c in current.Keys.Distinct())
                {
                    string value = c.ToString();
                    chars.Children.Add(KeyButton(c == '\u200C' ? owner.L("Joiner", "نیم\u200Cفاصله") : value,
                        () => Insert(value)));
                }
                // Called after arabicKeyboard changes, since an empty box takes its direction from
                // the keyboard.
                UpdateDirection();
            }

            internal void OnLanguageClick(object sender, RoutedEventArgs e)
            {
                // Cycles through the layouts and wraps back to the first.
                languageIndex = (languageIndex + 1) % SearchLayouts.All.Length;
                ShowLanguage();
            }

            internal void SetScope(bool full)
            {
                if (full != whole)
                {
                    // Switching scope stops the previous result from being restored.
                    restoreResult = false;
                }
                Publish(full);
                Run(false, false);
                box.Focus();
            }

            /// <summary>Marks the active scope on the two scope buttons and keeps it for the next visit.</summary>
            internal void Publish(bool full)
            {
                whole = full;
                memory.Whole = full;
                all.Tag = whole ? "active" : null;
                within.Tag = whole ? null : "active";
            }

            internal void OnWithinClick(object sender, RoutedEventArgs e)
            {
                SetScope(false);
            }

            internal void OnAllClick(object sender, RoutedEventArgs e)
            {
                SetScope(true);
            }

            internal void OnSendClick(object sender, RoutedEventArgs e)
            {
                Run(true, false);
            }

            internal void EndComposition()
            {
                composing = false;
                // Clears the owner's reference only when it still points at this box, so another
                // box's composition is not cut off.
                if (ReferenceEquals(owner.composingSearchBox, box))
                {
                    owner.composingSearchBox = null;
                }
            }

            internal void OnCompositionStart(object sender, TextCompositionEventArgs e)
            {
                composing = true;
                // While composing, text changes do not start searches.
                owner.composingSearchBox = box;
            }

            internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                EndComposition();
            }

            internal void OnUnloaded(object sender, RoutedEventArgs e)
            {
                EndComposition();
            }

            internal void OnTextInput(object sender, TextCompositionEventArgs e)
            {
                if (composing)
                {
                    EndComposition();
                    // Queued at background priority so the search runs after the composed text has
                    // landed in the box.
                    box.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RunAfterComposition));
                }
            }

            internal void RunAfterComposition()
            {
                if (!life.IsCancellationRequested)
                {
                    Run(false, false);
                }
            }

            internal void OnTextChanged(object sender, TextChangedEventArgs e)
            {
                UpdateDirection();
                placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Matches Run's three-character minimum.
                send.IsEnabled = box.Text.Trim().Length >= 3;
                if (!composing)
                {
                    Run(false, false);
                }
            }

            internal void OnKeyDown(object sender, KeyEventArgs e)
            {
                if (!composing && e.Key == Key.Enter)
                {
                    e.Handled = true;
                    // Repeats are swallowed so holding Enter submits once.
                    if (!e.IsRepeat)
                    {
                        Run(true, false);
                        return;
                    }
                }
                else if (!composing && e.Key == Key.Down && list.Matches.Count > 0)
                {
                    // Down moves focus into the first result only when results exist.
                    list.FocusAt(0);
                    e.Handled = true;
                }
            }

            internal void OnFocusBox(object sender, RoutedEventArgs e)
            {
                box.Focus();
            }

            internal void Refresh()
            {
                invalidate?.Invoke();
                // A refresh keeps the current list shown while results are read again.
                Run(true, true);
            }

            internal void Cancel()
            {
                generation++;
                running?.Cancel();
                list.ActivationEnabled = false;
            }

            internal void RefreshWhole()
            {
                invalidate?.Invoke();
                // A whole-scope refresh reruns only when the box still holds the last submitted
                // whole query, so it does not start a folder-wide search that was never submitted.
                if (!whole || submittedWhole == box.Text.Trim())
                {
                    Run(true, true);
                }
            }

            internal void Run(bool submit, bool refresh = false)
            {
                SearchRun run = new SearchRun
                {
                    editor = this,
                    submit = submit,
                    refresh = refresh
                };
                // Each call takes a new version from generation.
                run.version = ++generation;
                running?.Cancel();
                list.ActivationEnabled = false;
                if (!run.refresh)
                {
                    // Old results are cleared at once unless refreshing.
                    list.Show(null, false, false);
                }
                run.query = box.Text.Trim();
                if (life.IsCancellationRequested)
                {
                    return;
                }
                // A changed query or scope stops the previous result from being restored.
                if (memory.Query != box.Text || memory.Whole != whole)
                {
                    restoreResult = false;
                }
                memory.Query = box.Text;
                memory.Whole = whole;
                if (!run.refresh)
                {
                    // Records the query only for a submitted whole-scope run; a refresh keeps the
                    // earlier value.
                    submittedWhole = run.submit && whole ? run.query : null;
                }
                if (run.query.Length < 3)
                {
                    state.Text = owner.L("Enter at least three characters.", "حداقل سه کاراکتر وارد کنید.");
                    return;
                }
                // Whole-scope searches wait for OK or Enter unless canFilterWhole allows searching
                // as the user types.
                if (whole && !canFilterWhole() && !run.submit)
                {
                    state.Text = owner.L("Press OK or Enter to search all folders in this section.",
                        "برای جستجو در پوشه\u200Cهای همین بخش، تأیید را بزنید.");
                    return;
                }
                // Linked to life, so ending the screen or the next Run or Cancel stops this run.
                run.job = running = CancellationTokenSource.CreateLinkedTokenSource(life);
                run.token = run.job.Token;
                run.isWhole = whole;
                state.Text = owner.L("Searching…", "در حال جستجو…");
                run.Run();
            }
        }

        private sealed partial class SearchRun
        {
            /// <summary>
            /// The editor's generation value when this run was created.
            /// </summary>
            public long version;
            public CancellationToken token;
            public bool submit;
            public bool isWhole;
            public string query;
            public bool refresh;
            /// <summary>
            /// The same source is stored as the editor's running field.
            /// </summary>
            public CancellationTokenSource job;
            public SearchEditor editor;
        }
    }
}
