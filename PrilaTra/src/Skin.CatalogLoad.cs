using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra;

/// <summary>
/// How the catalog page (CatalogPage) gets its titles and shows them: a playlist's own rows indexed whole,
/// or the provider's folder lists for accounts read through the player API; then one page of the
/// results on the poster wall, the live channel list or the plain list. Everything here runs on
/// the UI thread; the reads and the indexing await off it.
/// </summary>
internal sealed partial class Skin
{
    private sealed partial class CatalogPage
    {
        /// <summary>
        /// Loads the page's whole catalog: a playlist with rows of its own is indexed (IndexPlaylist), an
        /// account known only through the provider's lists is read folder by folder (ReadFolders). force
        /// reads past every recent copy. second marks the re-read of a page already shown (CommitSync,
        /// after a sync): its tiles stay in place until the new ones are in.
        /// </summary>
        internal async Task LoadCatalog(bool force, bool second)
        {
            // The footer's refresh on a catalog page rebuilds the page with this flag set.
            if (owner.refreshSection) { owner.refreshSection = false; force = true; }
            opening = loaded == null;
            try
            {
                string url = Txt(Prop(owner.Account(p.Id), "Settings"), "M3uUrl");
                bool plain = url != "" && !StalkerPortal.IsMarker(url);
                // The provider's own export that was never read opens from the provider's folder
                // lists, so the page does not wait for the whole file.
                scopedExport = plain && online != null && owner.TryScopedExport(p.Id, url);
                if (online != null && (!plain || scopedExport)) await ReadFolders(force, second);
                else
                {
                    directory = null;
                    await IndexPlaylist(force);
                }
            }
            finally { opening = false; }
        }

        /// <summary>
        /// Reads the provider's folders of this section into directory, lists them and reads the
        /// picked one (ReadFolderTitles). Without a provider the playlist is indexed (IndexPlaylist); an export opened
        /// through the provider's lists falls back to the export when those lists fail.
        /// </summary>
        internal async Task ReadFolders(bool force, bool second)
        {
            if (online is not { } provider)
            {
                directory = null;
                await IndexPlaylist(force);
                return;
            }
            work?.Cancel();
            CancellationToken token = (work = CancellationTokenSource.CreateLinkedTokenSource(ct)).Token;
            loading = true;
            if (!second && directory == null) ShowLoading("Loading folders…");
            try
            {
                List<ProviderFolder> folders = await provider.Item1.Folders(kind, force, token);
                token.ThrowIfCancellationRequested();
                if (!StillCurrent()) return;
                // Hidden folders are left out; folders behind the PIN stay listed and ask for it.
                Func<string, string, bool> visible = owner.VisibilityFilter(p.Id, true);
                string media = kind == "movies" ? "Movie" : kind == "series" ? "Series" : "Live";
                directory = folders.Where(f => visible(media, f.Name)).ToList();
                ShowFolders(directory.Select(f => f.Name));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception ex) when (scopedExport && !SectionDirectory.HardRefusal(ex))
            {
                scopedExport = false;
                directory = null;
                await IndexPlaylist(force);
                return;
            }
            catch (Exception ex)
            {
                ShowFolderError(ex, RefreshSections);
                return;
            }
            await ReadFolderTitles(force);
        }

        /// <summary>
        /// Reads the picked provider folder's titles (every visible folder's under All) and shows
        /// them. force, or a pending forceRead, asks the provider past its recent copy.
        /// </summary>
        internal async Task ReadFolderTitles(bool force)
        {
            force |= forceRead;
            forceRead = false;
            if (directory == null || online is not { } provider)
            {
                await IndexPlaylist(force);
                return;
            }
            folderRead?.Cancel();
            CancellationToken token = (folderRead = CancellationTokenSource.CreateLinkedTokenSource(ct)).Token;
            if (ShowLockedFolder()) return;
            loading = true;
            if (!publishing) ShowLoading("Loading folder…");
            string group = pos.Group;
            try
            {
                List<ProviderFolder> picked = directory.Where(f => f.Name.Equals(group, StringComparison.OrdinalIgnoreCase)).ToList();
                List<SearchDirectoryRow> rows = new();
                if (group == "")
                {
                    // The whole-section list is renewed first, so the read below takes the new copy.
                    if (force) await provider.Item1.Titles(kind, null, true, token);
                    rows = (await SearchDirectory.Read(provider.Item1, kind, owner.VisibilityFilter(p.Id, true), token)).Rows;
                }
                else
                    foreach (ProviderFolder folder in picked)
                        rows.AddRange((await provider.Item1.Titles(kind, folder.Id, force, token)).Select(t => new SearchDirectoryRow(t, folder.Name)));
                token.ThrowIfCancellationRequested();
                if (!StillCurrent()) return;
                Type native = owner.NativeChannel;
                IEnumerable original = owner.OriginalRows(p.Id);
                loaded = await Task.Run(() => owner.BrowseSectionAssets(p.Id, kind, (rows, 0, provider.Item2), native, original, token), token);
                folderNote = provider.Item1.SourceOf(kind, picked.FirstOrDefault()?.Id, false);
                await Present(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { ShowFolderError(ex, ForceFolderRead); }
        }

        /// <summary>
        /// The whole-playlist path: indexes the playlist's rows for this section, or takes the index
        /// already built for this playlist and section, lists its folders and shows the picked one.
        /// On a provider directory the folder read last is filtered again instead.
        /// </summary>
        internal async Task IndexPlaylist(bool force)
        {
            bool folders = directory != null && online != null;
            if (folders && loaded == null)
            {
                await ReadFolderTitles(force);
                return;
            }
            work?.Cancel();
            CancellationToken token = (work = CancellationTokenSource.CreateLinkedTokenSource(ct)).Token;
            loading = true;
            try
            {
                Index index = folders ? loaded
                    : !force && owner.index != null && owner.indexId == p.Id && owner.indexKind == kind ? owner.index : null;
                if (index == null)
                {
                    if (!publishing && loaded == null) ShowLoading("Loading catalog…");
                    SectionDirectory api = online?.Item1;
                    List<string> hidden = owner.options.InvisibleGroups.GetValueOrDefault(GroupKey(p.Id, kind == "replays" ? "live" : kind)) ?? new();
                    // Rows are offered as soon as a saved copy is there; the finished read commits
                    // its rows to the page later (CommitSync).
                    IEnumerable rows = await owner.RecoverPlain(p.Id, token, force, false, owner.maintenanceLife.Token, true)
                        ?? await owner.SavedRows(p.Id, token);
                    token.ThrowIfCancellationRequested();
                    if (!StillCurrent()) return;
                    if (rows == null)
                    {
                        loaded = null;
                        found = null;
                        loading = false;
                        ShowMessage("This playlist has no titles yet.");
                        return;
                    }
                    ExportSection section = force ? null : owner.exportSections.Read(rows, api, identity, kind, hidden);
                    if (section == null)
                    {
                        section = await PlainCatalog.IndexFor(rows, kind, api, owner.VisibilityFilter(p.Id, true), force, token);
                        token.ThrowIfCancellationRequested();
                        if (!StillCurrent()) return;
                        owner.exportSections.Save(rows, api, identity, kind, hidden, section);
                    }
                    folderNote = owner.PlaylistNote(p.Id, section.Note);
                    // Series rows that name no folder are browsed through the provider's folders.
                    if (section.Directory is { Count: > 0 } provided && online != null)
                    {
                        directory = provided;
                        ShowFolders(provided.Select(f => f.Name));
                        await ReadFolderTitles(force);
                        return;
                    }
                    index = section.Index;
                    owner.index = index;
                    owner.indexId = p.Id;
                    owner.indexKind = kind;
                    owner.indexSource = rows;
                }
                // The folder list is rebuilt only for a new index, so picking a folder keeps it.
                bool fresh = !ReferenceEquals(loaded, index);
                loaded = index;
                if (fresh && !folders) FillFolders();
                if (ShowLockedFolder()) return;
                await Present(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { ShowFolderError(ex, RefreshCatalog); }
        }

        /// <summary>
        /// Shows the titles of the page's folder in loaded that pass its search text and rule, in
        /// the chosen order, which are worked out off the UI thread.
        /// </summary>
        async Task Present(CancellationToken token)
        {
            Index index = loaded;
            string group = pos.Group, text = pos.Query, order = owner.options.DisplayOrder;
            CatalogRule rule = pos.Rule;
            ParentalSnapshot privacy = owner.ParentRules();
            found = await Task.Run(() => CatalogQuery.Apply(index.FolderRows(group, g => privacy.Required(p.Id, kind, g) == null),
                text, rule, order, kind, ep, token), token);
            token.ThrowIfCancellationRequested();
            if (!StillCurrent()) return;
            loading = false;
            ShowResults();
        }

        /// <summary>
        /// Shows the current page of found: the wall's window of twelve posters, the whole channel
        /// list on live, otherwise the page's cards; then the status, the page strip and the focus
        /// the page returns to. Posters open their detail page; other cards play, and replays open
        /// their programmes.
        /// </summary>
        internal void ShowResults()
        {
            art?.Cancel();
            art = null;
            empty.Children.Clear();
            cards.Children.Clear();
            cards.IsEnabled = true;
            int total = found?.Count ?? 0;
            object item = pos.FocusItem;
            // The tile to return to matches by row, or by address once a re-read made new rows.
            Tile back = restoreFocus && item != null ? found?.FirstOrDefault(t => ReferenceEquals(t.Item, item)
                || Txt(t.Item, "Url") is { Length: > 0 } url && url == Txt(item, "Url")) : null;
            restoreFocus = false;
            string note = folderNote is { Length: > 0 } ? "   ·   " + folderNote : "";
            if (live)
            {
                channels.Show(found);
                status.Text = total == 0 ? "No channels in this folder" + note : total + " channels" + note;
                if (back != null) focusChannel(back);
                // A channel handed back after a live return plays once the loaded rows are shown.
                if (!loading && found != null) owner.ResumeVisibleChannel(p, found, ct);
            }
            else
            {
                (pos.Page, pos.HalfRow, int start) = CatalogQuery.Window(total, pos.Page, pos.HalfRow, back == null ? -1 : found.IndexOf(back));
                layoutCards();
                List<(SearchListItem Item, Image Image)> pictures = new();
                Button focus = null;
                foreach (Tile tile in found?.Skip(start).Take(CatalogQuery.PageSize) ?? Enumerable.Empty<Tile>())
                {
                    Button card = Card(tile, pictures);
                    cards.Children.Add(card);
                    if (tile == back) focus = card;
                }
                string page = CatalogPageLabel.Format(pos.Page, pageCount(), total);
                if (total == 0)
                    empty.Children.Add(Text(pos.Query != "" || pos.Rule.Active ? "No titles match" : "No titles in this folder", 15, "#F3EDEE", false));
                // A search or an active rule can leave the folder empty: the button clears both, the
                // rule as Reset filters does, and reads the folder again itself when only the search
                // text changes, since apply ignores an unchanged rule.
                if (total == 0 && (pos.Query != "" || pos.Rule.Active))
                    empty.Children.Add(owner.CatalogButton("Clear search & filters", () => { CatalogRule reset = new("", 0, false, false, false, "Default", 0); pos.Query = ""; if (pos.Rule == reset) _ = IndexPlaylist(false); else apply(reset); }));
                status.Text = wall ? page : total + " titles   ·   " + page + note;
                // On the wall the status line is the page label the self-test reads by this id.
                if (wall) AutomationProperties.SetAutomationId(status, "CatalogPageLabel");
                if (!owner.options.Lite && pictures.Count > 0)
                {
                    art = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    _ = owner.ResultArt(p.Id, pictures, art.Token);
                }
                Button first = cards.Children.OfType<Button>().FirstOrDefault();
                info?.Show(first?.Tag as Tile, first, false);
                focus?.Focus();
            }
            if (tool == "page") renderTool();
            else updateTools();
            // Entering a folder while it loaded lands on its first title now.
            if (enterLiveGroup != null && enterLiveGroup == pos.Group) channels?.FocusAt(0);
            else if (enterPosterGroup != null && enterPosterGroup == pos.Group) cards.Children.OfType<Button>().FirstOrDefault()?.Focus();
            enterLiveGroup = enterPosterGroup = null;
            if (!firstPaintQueued)
            {
                firstPaintQueued = true;
                long ms = opened?.ElapsedMilliseconds ?? 0;
                cards.Dispatcher.InvokeAsync(() =>
                    Log($@"{{""event"":""catalog_first_paint"",""tab"":""{kind}"",""from"":""{openedFrom}"",""count"":{total},""ms"":{ms}}}"), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// One poster or list card: the title's plate, an image slot the artwork fills later and the
        /// title. The tile rides in Tag, where Refresh and the self-test find it.
        /// </summary>
        Button Card(Tile tile, List<(SearchListItem Item, Image Image)> pictures)
        {
            string title = tile.SeriesKey != "" ? tile.Show : tile.Name, media = Txt(tile.Item, "MediaKind");
            Grid content = new() { ClipToBounds = true, Background = Brush("#09090C") };
            content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            content.RowDefinitions.Add(new() { Height = GridLength.Auto });
            content.Children.Add(Home.HistoryPlate(title, media));
            // Channel logos are fitted whole, posters fill their slot.
            Image image = new() { Stretch = media == "Live" ? Stretch.Uniform : Stretch.UniformToFill };
            content.Children.Add(image);
            TextBlock name = Text(title, 13, "#FAF9F7", true);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.Margin = new(4, 3, 4, 4);
            Grid.SetRow(name, 1);
            content.Children.Add(name);
            Button card = new() { Content = content, Tag = tile, Style = owner.WallStyle("WallPoster"), ToolTip = title };
            // The wall's grid sizes its posters; list rows take the height the results grid gives.
            if (!wall) card.Height = Math.Clamp(gridHost.ActualWidth / Math.Max(1, cards.Columns) * 1.28 + 27, 86, 214);
            AutomationProperties.SetName(card, title);
            card.Click += (_, _) =>
            {
                if (wall) openTile(tile);
                else if (kind == "replays") owner.OpenReplayProgrammes(tile, p.Id);
                else
                {
                    rememberPlayback(tile);
                    owner.PlayTile(tile);
                }
            };
            card.GotKeyboardFocus += (_, _) => info?.Show(tile, card, true);
            card.MouseEnter += (_, _) => info?.Show(tile, card, false);
            pictures.Add((new SearchListItem(tile, title), image));
            return card;
        }

        /// <summary>Clears the page for a read under way and says so.</summary>
        void ShowLoading(string text)
        {
            info?.Show(null, null, false);
            art?.Cancel();
            cards.Children.Clear();
            channels?.Show(null);
            empty.Children.Clear();
            if (!wall)
            {
                status.Text = text;
                return;
            }
            status.Text = "";
            empty.Children.Add(Text(text, 15, "#F3EDEE", false));
        }

        /// <summary>
        /// Commits a finished account sync to the page: its catalog is read again in place, keeping
        /// the folder, page and focused title; a sync that arrived meanwhile is committed after.
        /// </summary>
        internal async Task CommitSync()
        {
            commitPending = false;
            publishing = true;
            if (Keyboard.FocusedElement is Button { Tag: Tile tile } && (cards.IsKeyboardFocusWithin || channels?.IsKeyboardFocusWithin == true))
            {
                pos.FocusItem = tile.Item;
                restoreFocus = true;
            }
            try { await LoadCatalog(false, true); }
            finally { publishing = false; }
            if (!ct.IsCancellationRequested) CommitIfPending();
        }
    }
}
