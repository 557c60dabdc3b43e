/*
 * Loads the facts and episode list for a video-on-demand detail page, and checks and follows up on
 * a playlist refresh. It also edits the category and tab visibility settings kept in skin.options.
 * The async loaders check the page's cancellation token after each await before they touch cached
 * or displayed state. They ignore cancellation, and they log or display any other failure instead
 * of rethrowing it. Each settings edit writes into skin.options first and then calls skin.Persist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed partial class VodDetailPage
    {
        /// <summary>
        /// Returns quietly when p.Id has no provider. The visibility predicate receives "Series" or
        /// "Movie", chosen by the series flag, along with each group name, so hidden groups are
        /// filtered by the skin's settings for that kind.
        /// </summary>
        internal async Task LoadFactsAsync()
        {
            try
            {
                var provider = skin.ProviderFor(p.Id);
                if (!provider.HasValue) return;
                var visible = skin.VisibilityFilter(p.Id, false);
                var result = await CatalogTitleFacts.Detail(provider.Value.Item1, tile, series,
                    group => visible(series ? "Series" : "Movie", group), page, force);
                // If the page was cancelled while Detail was running, this throws before the
                // result is cached or shown, and the empty catch absorbs it.
                page.ThrowIfCancellationRequested();
                CatalogTitleFacts.Remember(tile, result);
                facts = result.Merge(facts);
                ShowFacts();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception cause)
            {
                // Only the type name of the innermost exception is logged, and the page keeps
                // whatever facts it already had.
                Hook.Log("VOD_FACTS " + cause.GetBaseException().GetType().Name);
            }
        }

        internal async Task LoadEpisodesAsync()
        {
            // This flag stops overlapping loads, for example from repeated retry presses. The
            // finally block clears it on every exit path, including the early return for an empty
            // shelf.
            if (loadingEpisodes) return;
            loadingEpisodes = true;
            retry.Visibility = Visibility.Collapsed;
            status.Text = skin.L("Loading episodes…", "در حال بارگذاری قسمت\u200Cها…");
            try
            {
                shelf = await skin.ReadEpisodes(data, page);
                page.ThrowIfCancellationRequested();
                if (shelf.Seasons.Length == 0)
                {
                    status.Text = skin.L("No episodes were provided for this series.", "قسمتی برای این سریال ارائه نشده است.");
                    // Retry is offered for an empty season list only when the tile is a
                    // placeholder.
                    retry.Visibility = tile.Placeholder ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }
                var choices = shelf.Seasons.Select(SeasonChoiceFor).ToArray();
                seasons.ItemsSource = choices;
                // The preferred season is data.Season, then season 1, then the first choice. For
                // example, with seasons 2 and 3 and data.Season 0, season 2 is chosen. choices[0]
                // cannot fail because the shelf was checked above to have at least one season.
                seasons.SelectedItem = choices.FirstOrDefault(x => x.Number == data.Season)
                    ?? choices.FirstOrDefault(x => x.Number == 1)
                    ?? choices[0];
                if (seasons.SelectedItem != null) seasons.ScrollIntoView(seasons.SelectedItem);
                // Focus is deferred to Input priority so the list containers exist first. It is
                // skipped if the page was cancelled or the stage is hidden. The selected episode's
                // item gets focus when it has a container, otherwise the season list does.
                stage.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (page.IsCancellationRequested || !stage.IsVisible) return;
                    if (episodes.SelectedItem != null &&
                        episodes.ItemContainerGenerator.ContainerFromItem(episodes.SelectedItem) is ListBoxItem item)
                    {
                        item.Focus();
                        return;
                    }
                    FocusSelected(seasons);
                }));
            }
            catch (OperationCanceledException) when (page.IsCancellationRequested)
            {
            }
            catch (Exception cause)
            {
                // Cancellations from tokens other than the page's token land here. The error and
                // the retry button are shown only while the page is still live.
                if (!page.IsCancellationRequested)
                {
                    status.Text = "Episodes unavailable · " + SectionDirectory.Summary(cause.GetBaseException());
                    retry.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                loadingEpisodes = false;
            }
        }
    }

    /// <summary>
    /// Holds the context a playlist refresh needs, assigned field by field by its creator.
    /// </summary>
    private sealed class PlaylistRefresh
    {
        public CancellationToken routeLifetime;
        public RelayCore.Session session;
        public RelayCore core;
        public CancellationToken ct;
        public Skin skin;
        public string id;
        public string url;
        public CancellationToken owner;
        public bool force;
        public bool additionsOnly;
        public PlaylistRead entry;

        /// <summary>
        /// Throws if the route or the session lifetime is cancelled. It also throws if core's
        /// catalog session is no longer this exact session instance, compared by reference. When
        /// core and session are both null, the check passes.
        /// </summary>
        internal void EnsureSession()
        {
            routeLifetime.ThrowIfCancellationRequested();
            session?.Lifetime.Token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(core?.CatalogSession, session))
            {
                throw new IOException("Protected session changed.");
            }
        }

        /// <summary>
        /// Checks ct and the session first. It then requires that the account still exists and that
        /// its M3uUrl setting still equals url. A hidden or restricted account fails with an
        /// HttpRequestException carrying the Forbidden status.
        /// </summary>
        internal void EnsureSource()
        {
            ct.ThrowIfCancellationRequested();
            EnsureSession();
            if (skin.Account(id) == null || Txt(Prop(skin.Account(id), "Settings"), "M3uUrl") != url)
            {
                throw new IOException("Playlist source changed");
            }
            if (skin.options.HiddenProfiles.Contains(id) || skin.KnownRestricted(id))
            {
                throw new HttpRequestException("Playlist account restricted", null, HttpStatusCode.Forbidden);
            }
        }

        internal async Task ReconcileFavoritesAsync()
        {
            try
            {
                // Yielding lets the caller continue before this method waits on the refresh job.
                await Task.Yield();
                var rows = await entry.Job.WaitAsync(skin.maintenanceLife.Token);
                // Favorites are reconciled only when the job changed rows, was not offline, and is
                // still the current read for id, compared by job reference. The account must also
                // not be restricted or hidden.
                if (rows.Changed && rows.Offline == null && ReferenceEquals(skin.CurrentRead(id)?.Job, entry.Job)
                    && !skin.KnownRestricted(id) && !skin.options.HiddenProfiles.Contains(id))
                {
                    await skin.ReconcilePublishedFavorites(id, rows.Items, skin.maintenanceLife.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception cause)
            {
                Hook.Log("CATALOG_FAVORITES " + cause.GetBaseException().GetType().Name);
            }
        }
    }

    /// <summary>
    /// Holds the hidden category names, with rows as the displayed order, both for the settings
    /// entry under key.
    /// </summary>
    private sealed class CategoryManager
    {
        public HashSet<string> hidden;
        public Skin skin;
        public ObservableCollection<ManagedCategory> rows;
        public Button all;
        public TextBlock summary;
        public string key;
        public ListBox list;

        /// <summary>
        /// A row starts visible exactly when its name is not in hidden.
        /// </summary>
        internal ManagedCategory Row(string name) =>
            new ManagedCategory(name, !hidden.Contains(name), skin.L("Visible", "نمایان"), skin.L("Hidden", "پنهان"));

        /// <summary>
        /// Tells each row whether another row precedes it and whether one follows it. With three
        /// rows this gives (false,true), (true,true) and (true,false).
        /// </summary>
        internal void UpdateEdges()
        {
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Edges(i > 0, i + 1 < rows.Count);
            }
        }

        internal void UpdateSummary()
        {
            var allVisible = rows.All(row => row.Visible);
            all.Content = allVisible ? skin.L("Unselect all", "لغو انتخاب همه") : skin.L("Select all", "انتخاب همه");
            AutomationProperties.SetName(all, all.Content.ToString());
            // Shows the visible count over the total, for example "2 / 5".
            summary.Text = $"{rows.Count(row => row.Visible)} / {rows.Count}";
        }

        internal void SaveHidden()
        {
            skin.options.InvisibleGroups[key] = hidden.ToList();
            // skin.index is cleared after the hidden list is stored, before persisting.
            skin.index = null;
            skin.Persist();
            UpdateSummary();
        }

        internal void ToggleAll(object sender, RoutedEventArgs e)
        {
            // If any row is hidden, every row is shown. Only when all rows are visible are they
            // all hidden. With no rows, All is true, so nothing changes but the settings are still
            // saved.
            var show = !rows.All(row => row.Visible);
            foreach (var row in rows)
            {
                row.Show(show);
                if (show) hidden.Remove(row.Name);
                else hidden.Add(row.Name);
            }
            SaveHidden();
        }

        internal void RowClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is CheckBox box && box.DataContext is ManagedCategory category)
            {
                // A checkbox with no value is treated as unchecked.
                category.Show(box.IsChecked.GetValueOrDefault());
                if (category.Visible) hidden.Remove(category.Name);
                else hidden.Add(category.Name);
                SaveHidden();
                return;
            }
            if (e.OriginalSource is not Button button || button.DataContext is not ManagedCategory row
                || button.CommandParameter is not string action)
            {
                return;
            }
            // For example, with four rows, "up" on row 0 gives Max(0, -1) = 0, which equals from,
            // so nothing moves. An unknown action, or a row not found in rows (from = -1), also
            // returns early.
            var from = rows.IndexOf(row);
            var to = action switch
            {
                "first" => 0,
                "up" => Math.Max(0, from - 1),
                "down" => Math.Min(rows.Count - 1, from + 1),
                "last" => rows.Count - 1,
                _ => from
            };
            if (from < 0 || from == to) return;
            rows.Move(from, to);
            UpdateEdges();
            // The full name order is stored under key each time any row moves.
            skin.options.FolderOrder[key] = rows.Select(item => item.Name).ToList();
            skin.Persist();
            list.SelectedItem = row;
            list.ScrollIntoView(row);
            // Once the moved row is laid out, focus returns to the same action button if it is
            // enabled, otherwise to the row's first enabled button.
            list.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (list.ItemContainerGenerator.ContainerFromItem(row) is not ListBoxItem item) return;
                var target = WalkVisual(item).OfType<Button>().FirstOrDefault(b => b.IsEnabled && Equals(b.CommandParameter, action))
                    ?? WalkVisual(item).OfType<Button>().FirstOrDefault(b => b.IsEnabled);
                target?.Focus();
            }));
        }
    }

    private sealed class TabVisibility
    {
        public Skin skin;
        public Place pos;
        public CancellationToken ct;
        public TextBlock state;
        public StackPanel p;

        /// <summary>
        /// Drops every entry for pos.Tab and then adds it back once if the tab is being hidden, so
        /// repeated hides leave a single entry. The list for pos.Id is created on first use.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            if (!skin.options.Hidden.TryGetValue(pos.Id, out var tabs))
            {
                skin.options.Hidden[pos.Id] = tabs = new List<string>();
            }
            tabs.RemoveAll(tab => tab == pos.Tab);
            if (!visible)
            {
                tabs.Add(pos.Tab);
            }
            skin.Persist();
        }
    }
}
