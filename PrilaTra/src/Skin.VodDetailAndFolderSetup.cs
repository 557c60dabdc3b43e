/*
 * Opens saved movies and series, reads a series' episodes from the provider, and builds the title
 * detail page and the category folder settings pages. Saved titles pass the same visibility filter
 * as the catalog, which combines per-section hidden groups with parental rules. The detail page
 * hands its state to a page object that fills the facts, actions, seasons and episodes after the
 * page is built. Episode shelves are cached on the selection so that a later visit does not read
 * them again. Small builders for text, buttons, scroll areas and page headers are shared by all
 * pages.
 */
namespace PrilaTra;

using Core;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

internal sealed partial class Skin
{
    /// <summary>
    /// Returns without doing anything when the account is not the selected one, the kind is neither
    /// movie nor series, or the title's group is hidden. Movies open at once with the given order.
    /// A series is indexed alone first, and its seasons are then looked up in an index of the whole
    /// source.
    /// </summary>
    async Task OpenSavedVod(string account, Tile row, IReadOnlyList<Tile> order,
        CancellationToken ct)
    {
        var kind = Txt(row.Item, "MediaKind");
        if (account != Selected || kind is not ("Movie" or "Series") ||
            !VisibilityFilter(account)(kind, row.Group))
        {
            return;
        }

        if (kind == "Movie")
        {
            OpenVod(account, false, row, null, order, null);
            return;
        }

        try
        {
            var allowed = VisibilityFilter(account);
            // Indexing only this row gives its show tile and series key without reading the rest
            // of the playlist.
            var one = Index.Build(new[] { row.Item }, "series", ct, allowed)
                .Rows.FirstOrDefault();
            if (one is null)
            {
                return;
            }

            // A placeholder has no season data, so it opens with no season list.
            if (one.Placeholder)
            {
                OpenVod(account, true, one, null, null, null);
                return;
            }

            // In-memory rows are used first. Saved rows are read only when there are none, and a
            // null source leaves the season list null.
            var source = OriginalRows(account) ?? await SavedRows(account, ct);
            ct.ThrowIfCancellationRequested();
            List<Tile> seasons = null;
            if (one.SeriesKey != "" && source != null)
            {
                // The full index runs on a worker thread because it covers every row of the
                // source. Only the entry for this show's key is kept.
                var shows = await Task.Run(() => Index.Build(source, "series", ct, allowed),
                    ct);
                ct.ThrowIfCancellationRequested();
                shows.Shows.TryGetValue(one.SeriesKey, out seasons);
            }

            OpenVod(account, true, one, seasons, null, one);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Only the base exception's type name is logged. The message is skipped when the page
            // was cancelled, so leaving the page never shows an error.
            Hook.Log("VOD_SAVED_DETAIL " +
                     error.GetBaseException().GetType().Name);
            if (!ct.IsCancellationRequested)
            {
                Message("The saved series could not open.");
            }
        }
    }
    bool VodFavorite(object c) => HasFavorite(c);
    /// <summary>
    /// Returns the cached shelf when there is one. Otherwise the id is taken from a "series:" URL,
    /// and the episodes are fetched and shaped on a worker thread under a 30-second limit.
    /// </summary>
    async Task<EpisodeShelf> ReadEpisodes(VodSelection data, CancellationToken ct)
    {
        if (data.Shelf != null)
        {
            return data.Shelf;
        }

        var url = Txt(data.Title.Item, "Url");
        // A URL without the prefix gives an empty shelf rather than an error.
        if (!url.StartsWith("series:", StringComparison.OrdinalIgnoreCase))
        {
            return EpisodeShelf.Create(Array.Empty<Tile>());
        }

        // Seven is the length of "series:", so "series:4521" yields the id "4521".
        var id = url.Substring(7);
        // The id must be 1 to 18 ASCII digits, and the account must have a provider that can be
        // deconstructed. Otherwise the read fails with an IOException.
        if (id.Length is < 1 or > 18 || !id.All(char.IsAsciiDigit) ||
            ProviderFor(data.Account) is not var (_, provider))
        {
            throw new IOException("No episode directory");
        }

        // When a relay core exists, the provider's server must be the gateway's origin and the
        // core must be connected. The trailing slash is trimmed before the comparison. With no
        // core, this check is skipped.
        var core = RelayHost.Core;
        if (core != null && (!core.Connected || RelayHost.Gateway == null ||
            provider.Server.AbsoluteUri.TrimEnd('/') != RelayHost.Gateway.Origin))
        {
            throw new IOException("Protected route paused");
        }

        var settings = new AccountSettings
        {
            ServerUrl = provider.Server.AbsoluteUri,
            Username = provider.User,
            Password = provider.Pass
        };
        // The linked source ends either when the page token is cancelled or after 30 seconds,
        // whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var rows = await new PlaylistService().FetchSeriesEpisodesAsync(settings, id,
            deadline.Token);
        var built = await Task.Run(new SeriesEpisodes { rows = rows, deadline = deadline, data = data, id = id }.BuildShelf, deadline.Token);
        ct.ThrowIfCancellationRequested();
        // Only a non-empty shelf is cached, so an empty result is fetched again on the next visit.
        if (built.All.Length != 0)
        {
            data.Shelf = built;
        }

        return built;
    }
    /// <summary>
    /// Builds the detail page for the selection stored under the place's tab. A breadcrumb row sits
    /// above a two-column area with the poster and action rail on the left and the title text on
    /// the right. For series, a seasons and episodes panel is added below.
    /// </summary>
    Grid VodDetail(Place p, CancellationToken page)
    {
        var stage = Stage("#000000");
        AutomationProperties.SetName(stage,
            p.Page == "series-detail" ? "Series details" : "Movie details");
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 4) };
        Rows(grid, GridLength.Auto, Star(1));
        stage.Children.Add(grid);
        var dock = new DockPanel();
        Row(grid, dock, 0);
        // The page shows a plain notice when the account is not selected, the selection is missing
        // or belongs to another account, its group is hidden, or the account is locked and not
        // unlocked.
        if (p.Id != Selected || !vodSelections.TryGetValue(p.Tab, out var data) ||
            data.Account != p.Id ||
            !VisibilityFilter(p.Id)(data.Series ? "Series" : "Movie", data.Title.Group) ||
            options.Locked.Contains(p.Id) && !unlocked.Contains(p.Id))
        {
            Row(grid, Text("This title is unavailable.", 15, "#F3EDEE"), 1);
            return stage;
        }
        // The force flag is read and cleared in one step, so it applies to this build only.
        var force = forceTitleFacts; forceTitleFacts = false;
        // A forced refresh drops a fetched shelf so the episodes are read again. A local shelf is
        // kept.
        if (force && data.Series && !data.LocalShelf)
        {
            data.Shelf = null;
        }
        var tile = data.Title;
        var series = data.Series;
        var title = series ? tile.Show : tile.Name;
        var label = Caption(NameOf(p.Id) + "   /   " +
            (series ? L("SERIES", "سریال‌ها") : L("MOVIES", "فیلم‌ها")) + "   /   " +
            tile.Group, 12, "#CBA9B7", true);
        label.Margin = new Thickness(14, 0, 0, 0);
        dock.Children.Add(label);

        var content = new Grid { Margin = new Thickness(0, 6, 0, 0), FlowDirection = FlowDirection.LeftToRight };
        Row(grid, content, 1);
        var railColumn = new ColumnDefinition { Width = Star(22) };
        content.ColumnDefinitions.Add(railColumn);
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(78) });
        // Keeps the rail between 18% and 26% of the width, each bound clamped. At 1000 px the rail
        // is 180 to 260 px. At 400 px both bounds hit their floors, giving 128 to 150 px.
        content.SizeChanged += (_, _) =>
        {
            var minimum = Math.Clamp(content.ActualWidth * 0.18, 128, 280);
            var maximum = Math.Clamp(content.ActualWidth * 0.26, 150, 360);
            if (railColumn.MinWidth != minimum) { railColumn.MinWidth = minimum; }
            if (railColumn.MaxWidth != maximum) { railColumn.MaxWidth = maximum; }
        };
        var rail = new StackPanel();
        var railScroll = Scroll(rail);
        railScroll.PanningMode = PanningMode.VerticalOnly;
        railScroll.HorizontalContentAlignment =
            System.Windows.HorizontalAlignment.Stretch;
        Row(content, railScroll, 0);
        // The kind caption is added before the image, so it shows only until the poster image
        // draws over it. The Viewbox scales the fixed 200×300 frame to fit the rail.
        var poster = new Image { Stretch = Stretch.Uniform };
        var posterInner = new Grid
        {
            Width = 200,
            Height = 300,
            ClipToBounds = true,
            Background = Brush("#000000")
        };
        var posterKind = Caption(series ? "SERIES" : "MOVIE", 16, "#A98496", true);
        posterKind.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        posterInner.Children.Add(posterKind);
        posterInner.Children.Add(poster);
        var posterFrame = new Border { BorderThickness = new Thickness(0) };
        posterFrame.Child = new Viewbox { Stretch = Stretch.Uniform, Child = posterInner };
        var posterCard = posterFrame;
        AutomationProperties.SetName(posterCard, L("Title poster", "پوستر عنوان"));
        rail.Children.Add(posterCard);

        var detailGrid = new Grid { Margin = new Thickness(16, 0, 0, 0) };
        Row(content, detailGrid, 0, 1);
        // Movies give the second row zero height, so the text area takes the whole column.
        Rows(detailGrid, Star(4), series ? Star(6) : new GridLength(0));
        var copyScroll = new StackPanel { Margin = new Thickness(0, 1, 5, 0), VerticalAlignment = VerticalAlignment.Top };
        var textScroll = Scroll(copyScroll);
        textScroll.PanningMode = PanningMode.VerticalOnly;
        Row(detailGrid, textScroll, 0);
        // The title size follows the window width within 23 to 42 px. At 1000 px wide this gives
        // 29 px.
        var titleBlock = Text(title, Math.Clamp(home.ActualWidth * 0.029, 23, 42), "#FFF7F5", true);
        titleBlock.FontFamily = new FontFamily("Georgia");
        copyScroll.Children.Add(titleBlock);
        var meta = Text("", 16, "#FFB5CA", true);
        var genre = Text("", 15, "#EEE5EC");
        var plot = Text("", 16, "#F3EDEE");
        var credits = Text("", 14, "#D6C5D0");
        // The four text blocks start empty and are filled by the page object from the title facts.
        foreach (var item in new TextBlock[] { meta, genre, plot, credits })
        {
            copyScroll.Children.Add(item);
        }

        var facts = CatalogTitleFacts.Local(tile);
        var backdrop = new Image { Stretch = Stretch.Fill, Opacity = .55, IsHitTestVisible = false };
        // The page keeps its state in VodDetailPage (Skin.VodDetailPage.cs, Skin.VodLoadAndCategories.cs), the same page seen
        // through its closure, and its methods do the page's work.
        var view = new VodDetailPage { skin = this, p = p, data = data, tile = tile, series = series, force = force, page = page, stage = stage,
            meta = meta, genre = genre, plot = plot, credits = credits, facts = facts, backdrop = backdrop, poster = poster, fitMovie = () => { } };
        // Registering with the page token stops the artwork loads when the page is cancelled.
        page.Register(view.CancelArt);
        view.ShowFacts();
        // The local facts show at once; the provider's are read for the title and merged over them.
        _ = view.LoadFactsAsync();

        var actions = new StackPanel();
        rail.Children.Add(actions);
        view.actions = actions;
        // The selection is made for movies too, but it is only registered for disposal on series
        // pages.
        var episodeSelection = new EpisodeSelection();
        if (series)
        {
            page.Register(episodeSelection.Dispose);
        }
        view.episodeSelection = episodeSelection;
        view.providerScope = EvidenceAccountScope(p.Id);
        // A movie is its own playable item. A series has nothing selected until an episode is
        // chosen.
        view.selected = series ? null : tile;
        var play = view.play = view.AddAction(series ? L("Play episode", "پخش قسمت") : L("Play", "پخش"),
            view.PlaySelected);
        BindVodEnter(play, view.PlaySelected);
        // The variable is declared first so the key handler below can read the button through its
        // closure.
        Button favorite = null;
        favorite = view.favorite = view.AddAction("", () =>
        {
            try
            {
                // The picker saves the title (a series by its show tile) and relabels the button.
                view.ToggleFavorite();
            }
            catch (Exception failure)
            {
                Hook.Log("FAVORITE_TOGGLE_FAILED " +
                         failure.GetBaseException().GetType().Name);
                Message("Favorites could not be saved.");
            }
        });
        view.UpdateFavorite();
        view.analysis = view.AddAction(L("AI Analysis", "تحلیل منبع"), view.OpenAnalysis);
        view.report = view.AddAction(L("Report", "گزارش"), () => view.OpenReport());
        // This prompt is kept on the page object for use while no episode is selected.
        view.chooseEpisode = L("Select an episode, then choose Play or AI Analysis.",
            "یک قسمت انتخاب کنید، سپس پخش یا تحلیل را بزنید.");
        view.UpdateActions();
        // Movies finish here. Their layout is fitted once the stage is loaded, when the sizes are
        // known.
        if (!series)
        {
            view.fitMovie = BuildMovieSurface(content, textScroll, copyScroll, posterCard,
                actions, backdrop, titleBlock, meta, genre, plot, credits);
            stage.Loaded += (_, _) => view.fitMovie();
            return stage;
        }
        var lower = new Grid { Margin = new Thickness(0, 6, 0, 0), Background = Brush("#000000") };
        Row(detailGrid, lower, 1);
        lower.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = Star(26), MinWidth = 92, MaxWidth = 240
        });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(74) });
        Rows(lower, GridLength.Auto, Star(1), GridLength.Auto);
        view.lower = lower;
        // The season list drives the episode list through the change handler below.
        var seasons = view.seasons = new ListBox();
        var episodes = view.episodes = new ListBox();
        // Turning off current-item sync keeps the episode selection from following a shared
        // collection view.
        episodes.IsSynchronizedWithCurrentItem = false;
        view.AddList(0, seasons, L("Seasons", "فصل‌ها"));
        view.AddList(1, episodes, L("Episodes", "قسمت‌ها"));
        var footer = new DockPanel { Margin = new Thickness(8, 2, 6, 1) };
        Grid.SetColumnSpan(footer, 2);
        Row(lower, footer, 2);
        var status = view.status = Text(L("Loading episodes…", "در حال بارگذاری قسمت‌ها…"), 13, "#D7BDCA");
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        var retry = view.retry = CatalogButton(L("Retry episodes", "تلاش دوباره"), null);
        // Retry reads the episodes only while no shelf has loaded, so a click after a successful
        // read does nothing.
        retry.Click += (_, _) => { if (view.shelf is null) { _ = view.LoadEpisodesAsync(); } };
        retry.Visibility = Visibility.Collapsed;
        DockPanel.SetDock(retry, Dock.Right);
        footer.Children.Add(retry);
        footer.Children.Add(status);
        // Errors while filtering seasons are logged and swallowed, so the page stays usable.
        seasons.SelectionChanged += (_, _) =>
        {
            try
            {
                // The episodes of the chosen season come from the shelf already read.
                view.OnSeasonChanged(seasons, null);
            }
            catch (Exception failure)
            {
                Hook.Log("SEASON_FILTER " + failure.GetBaseException().GetType().Name);
            }
        };
        episodes.SelectionChanged += view.OnEpisodeChanged;
        rail.PreviewKeyDown += (_, e) =>
        {
            // Insert works the favorite button.
            if (e.Key == Key.Insert && favorite.IsEnabled)
            {
                view.ToggleFavorite();
                e.Handled = true;
            }
        };
        seasons.PreviewKeyDown += (_, e) =>
        {
            try { view.OnSeasonsKey(seasons, e); } catch (Exception failure) { Hook.Log("SEASON_RAIL " + failure.GetBaseException().GetType().Name); }
        };
        episodes.PreviewKeyDown += (_, e) =>
        {
            try { view.OnEpisodesKey(episodes, e); } catch (Exception failure) { Hook.Log("EPISODE_RAIL " + failure.GetBaseException().GetType().Name); }
        };
        BindVodEnter(episodes, view.PlaySelected);
        SeriesLayout();
        return stage;

        // Right from the action rail enters the seasons. The first episode read starts once the
        // page is shown; a shelf already read is kept.
        void SeriesLayout()
        {
            actions.PreviewKeyDown += view.OnActionsKey;
            stage.Loaded += (_, _) => { if (view.shelf is null) _ = view.LoadEpisodesAsync(); };
        }
    }
    /// <summary>
    /// The settings resource dictionary is loaded once and cached in a field for later calls.
    /// </summary>
    ResourceDictionary SettingsResources => settingsStyles ??= new ResourceDictionary
    {
        Source = new Uri("/PrilaTra.Skin;component/SettingsPanels.xaml",
            UriKind.Relative)
    };
    /// <summary>
    /// Builds the folder list for one section key. A change to a row goes through the manager,
    /// which keeps the hidden set and the option lists.
    /// </summary>
    void CategoryControls(Panel p, string key, List<string> ordered)
    {
        // A section with no stored list starts with nothing hidden. Group names are compared
        // without regard to case.
        var hiddenGroups = new HashSet<string>(
            options.InvisibleGroups.GetValueOrDefault(key) ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);
        // The page keeps its state in CategoryManager (Skin.VodLoadAndCategories.cs), which saves every change to the
        // options the catalog reads.
        var manager = new CategoryManager { skin = this, key = key, hidden = hiddenGroups };
        var rows = manager.rows = new ObservableCollection<ManagedCategory>(ordered.Select(manager.Row));
        // In the dock panel, the summary is docked right first, so the toggle-all button fills the
        // space that is left.
        var panel = new DockPanel();
        p.Children.Add(panel);
        var selectionSummary = manager.summary = Caption("", 14, "#B7B8C7", false);
        selectionSummary.Margin = new Thickness(8, 0, 8, 0);
        DockPanel.SetDock(selectionSummary, Dock.Right);
        panel.Children.Add(selectionSummary);
        var all = manager.all = new Button
        {
            Style = FlatStyle, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            MinWidth = 130
        };
        all.Click += manager.ToggleAll;
        panel.Children.Add(all);
        manager.UpdateSummary();
        var list = manager.list = new ListBox
        {
            ItemsSource = rows,
            Background = Brush("#0C0D13"),
            BorderThickness = new Thickness(0),
            MaxHeight = 380,
            MinHeight = 95,
            ItemContainerStyle = (Style)SettingsResources["CategoryContainer"],
            ItemTemplate = (DataTemplate)SettingsResources["CategoryLine"]
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Hidden);
        // Recycling virtualization keeps long category lists cheap, but row containers are reused
        // as the list scrolls.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list,
            VirtualizationMode.Recycling);
        AutomationProperties.SetName(list, "Category folders");
        p.Children.Add(list);
        // The edge state is updated after the list is attached, when the rows and their order are
        // present.
        manager.UpdateEdges();
        // One handler on the list catches the check box and move button clicks from recycled item
        // templates, so no handler is attached per row.
        list.AddHandler(Button.ClickEvent, new RoutedEventHandler(manager.RowClick));
    }


    /// <summary>
    /// Lists the visual descendants depth-first, each child before its own children. It only sees
    /// the visual tree as it is at the time of the walk.
    /// </summary>
    static IEnumerable<DependencyObject> WalkVisual(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var nested in WalkVisual(child)) { yield return nested; }
        }
    }
    static string GroupKey(string id, string section) => id + "|" + section;
    /// <summary>
    /// Maps a media kind to its section key. Any other kind maps to "" and matches no section's
    /// rule.
    /// </summary>
    static string ToGroupSection(string value) => value switch
    {
        "Live" => "live",
        "Movie" => "movies",
        "Series" => "series",
        _ => ""
    };
    /// <summary>
    /// Takes a snapshot of the hidden group sets for every section with a non-empty list, and of
    /// the parental rules, at the time of the call. A later change to the options needs a new
    /// filter.
    /// </summary>
    Func<string, string, bool> VisibilityFilter(string id, bool directoryNames = false)
    {
        var rules = new Dictionary<string, HashSet<string>>();
        foreach (var (key, _) in Sections)
        {
            if (options.InvisibleGroups.TryGetValue(GroupKey(id, key), out var names) &&
                names.Count > 0)
            {
                rules[key] = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            }
        }
        var parental = ParentRules();
        // A group is shown when its section does not hide it and no parental rule requires
        // anything for it. For example, if "a|movies" hides "Kids", then
        // VisibilityFilter("a")("Movie", "kids") is false. Directory-name mode skips the parental
        // check.
        return (media, group) =>
            !(rules.TryGetValue(ToGroupSection(media), out var hits) &&
              hits.Contains(group)) &&
            (directoryNames || parental.Required(id, media, group, true) == null);
    }
    /// <summary>
    /// A remembered order for this id and kind is applied through the index. With none stored, the
    /// groups come back in the order given.
    /// </summary>
    IEnumerable<string> FolderOrder(string id, string kind, IReadOnlyList<string> groups) =>
        options.FolderOrder.TryGetValue(GroupKey(id, kind), out var remembered) &&
        remembered.Count != 0
            ? Index.InOrder(groups, remembered)
            : groups;
    /// <summary>
    /// An empty tab lists the three catalog sections. Any other tab is a section whose folders are
    /// loaded into the list below a status line.
    /// </summary>
    Grid FolderSetup(Place pos, CancellationToken ct)
    {
        var grid = Page(L("SETTINGS  /  CATEGORY", "تنظیمات  /  دسته\u200cبندی"),
            NameOf(pos.Id) + " · " +
            (pos.Tab == "" ? L("Categories", "دسته\u200cها") : pos.Tab.ToUpperInvariant()),
            out var content);
        var p = ListIn(content);
        // An account that fails the source check only gets a hint, and no folders are read.
        if (!FavoriteSourceAllowed(pos.Id))
        {
            Hint(p, "This playlist is hidden or expired. Return to Category to choose an available playlist.");
            return grid;
        }
        if (pos.Tab == "")
        {
            foreach (var (key, label) in Sections.Where(x => x.Key is "live" or "movies" or "series"))
            {
                SettingRow(p, label, "›", () => Open("category", key));
            }
            return grid;
        }

        var state = Text(L("Reading saved categories…", "در حال خواندن دسته\u200cها…"), 15);
        p.Children.Add(state);

        Load();
        return grid;

        // A section row opens this page again on that section; the section's folders are read
        // into the list under the state line.
        void Open(string kind, string tab) => Enter(pos with { Tab = tab });
        // The load runs without being awaited. It gets the status line so it can replace it when
        // the folders arrive.
        void Load() => _ = PlaylistFavorites(p, pos, state, ct);
    }
    static string FavKey(string account, string folder) => account + "|" + folder;
    /// <summary>
    /// The file name is the SHA-256 hex of a JSON array of the account id, M3U URL, server URL,
    /// username and password. Accounts with the same values share a file, and any change to one of
    /// them points to a new file.
    /// </summary>
    string MarkPath(object profile = null, string storageRoot = null)
    {
        var account = profile ?? Account(Selected);
        var settings = Prop(account, "Settings");
        var identity = JsonSerializer.Serialize(new[]
        {
            Txt(account, "Id"), Txt(settings, "M3uUrl"), Txt(settings, "ServerUrl"),
            Txt(settings, "Username"), Txt(settings, "Password")
        });
        // When no root is passed, it comes from the environment variable, under a fixed subfolder.
        return Path.Combine(storageRoot ?? Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT"),
            "galreto-favorites",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))) + ".bin");
    }
    /// <summary>
    /// Finds the core type by name through reflection and invokes its public static method called
    /// by the given name. The bytes and the UTF-8 bytes of a fixed label are passed as its
    /// arguments.
    /// </summary>
    byte[] MarkCrypt(string method, byte[] bytes) => (byte[])State.GetType().Assembly.
        GetType("PrilaTra.Core.WindowsDataProtection", true)!.GetMethod(method,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!.
        Invoke(null, new object[] { bytes, Encoding.UTF8.GetBytes("GALRETO 1 favorite bookmarks") });
    Dictionary<string, JsonElement> MarkRead(string file)
    {
        // A missing file reads as an empty set of favorites.
        if (!File.Exists(file)) { return new(); }
        // 64L << 20 is 64 MiB (67,108,864 bytes). Larger files are refused before they are read.
        if (new FileInfo(file).Length > 64L << 20)
        { throw new InvalidDataException("Saved favorites exceed the read limit"); }
        var protectedData = MarkCrypt("Unprotect", File.ReadAllBytes(file));
        // A JSON null reads as an empty dictionary rather than null.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(protectedData) ?? new();
    }
    Style FlatStyle => (Style)home.FindResource("Flat");
    Style RowStyle => (Style)home.FindResource("PlaylistRow");
    /// <summary>
    /// Builds wrapped text with the shared margin. Bold uses the SemiBold weight.
    /// </summary>
    static TextBlock Text(string t, double size = 15, string color = "#F3EDEE", bool bold = false) =>
        new()
        {
            Text = t,
            Foreground = Brush(color),
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 5)
        };

    /// <summary>
    /// A subtitle that is null or only whitespace is left out. Failures in the action are logged by
    /// type name and shown as a general message instead of escaping the click handler.
    /// </summary>
    Button Choice(string title, Action fire, string subtitle = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text(title, 17, "#F9EDF0", true));
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            panel.Children.Add(Text(subtitle, 13, "#B9AFBB"));
        }

        var button = new Button { Content = panel, Style = RowStyle, MinHeight = 46 };
        AutomationProperties.SetName(button, title);
        button.Click += delegate {
            try { fire(); }
            catch (Exception e) { Hook.Log("UI_ACTION_FAILED " + e.GetBaseException().GetType().Name); Message("This action could not be completed. Details are in galreto-desktop.log."); }
        };
        return button;
    }

    static void Hint(Panel p, string t) => p.Children.Add(Text(t, 14, "#BBB2C1"));

    /// <summary>
    /// Scroll bars are hidden or disabled, so scrolling works by wheel, touch panning or focus. The
    /// viewer is not focusable itself, so keyboard focus moves to its content.
    /// </summary>
    ScrollViewer Scroll(UIElement child)
    {
        var scroll = new ScrollViewer
        {
            Content = child,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        scroll.Focusable = false;
        return scroll;
    }

    /// <summary>
    /// The header takes its natural height and the content grid, returned by the out parameter,
    /// fills the rest. The eyebrow is shown upper-cased.
    /// </summary>
    Grid Page(string eyebrow, string title, out Grid content)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = new StackPanel { Margin = new Thickness(2, 0, 0, 9) };
        header.Children.Add(Text(eyebrow.ToUpperInvariant(), 11, "#EE779A", true));
        var headline = Text(title, 28, "#FFFFFF", true);
        headline.FontFamily = new FontFamily("Georgia");
        header.Children.Add(headline);
        grid.Children.Add(header);
        content = new Grid();
        Grid.SetRow(content, 1);
        grid.Children.Add(content);
        return grid;
    }
}
