/*
 * Finds catalogue rows by text, lays out the search keyboards, gathers title facts from stored
 * rows or a provider, and tracks the wheel and lease state behind poster and folder navigation.
 * Find runs the query and every candidate name through Fold, so both sides are compared in one
 * normalised, upper-cased form. CatalogTitleFacts reads and fills item properties by name through
 * reflection, and only fills gaps. RemoteId decides whether a provider title is matched by
 * identifier or by name. PosterWheel owns a FolderReadLease, and its Busy state depends on the
 * latest lease still being uncancelled. ChannelLinks copies stored fields onto generated items
 * only when an identifier has exactly one source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrilaTra;

/// <summary>
/// Fold defines the comparison form, and Find uses it on the query and on every name, so a change
/// to Fold changes which rows match.
/// </summary>
internal static class CatalogSearch
{
    /// <summary>
    /// Builds the folded form one character at a time, so the result can be shorter than the input
    /// but never longer than its FormKC form.
    /// </summary>
    internal static string Fold(string input)
    {
        var builder = new StringBuilder(input.Length);
        // FormKC runs first, so compatibility forms such as a full-width 'Ａ' become 'A' before the
        // checks below.
        foreach(var c in input.Normalize(NormalizationForm.FormKC))
        {
            // Characters in these ranges, and the two zero-width joiners, are dropped, so a name
            // typed with or without them folds the same.
            if(c is >= '\u064b' and <= '\u065f' or '\u0640' or '\u0670' or '\u200c' or '\u200d')
                continue;
            // The yeh forms fold to one letter and the kaf forms to another, both digit sets fold
            // to ASCII, and everything else is upper-cased with invariant rules.
            builder.Append(c switch
            {
                'ي' or 'ى' or 'ی' => 'ی',
                'ك' or 'ک' => 'ک',
                >= '۰' and <= '۹' => (char)('0' + c - '۰'),
                >= '٠' and <= '٩' => (char)('0' + c - '٠'),
                _ => char.ToUpperInvariant(c)
            });
        }
        return builder.ToString();
    }

    internal static bool Archived(Tile t)
    {
        return M3uArchive.Supported(t.Item);
    }

    /// <summary>
    /// Maps the item's MediaKind to a section name; a missing or unknown kind gives "", which Find
    /// treats as a row to skip.
    /// </summary>
    internal static string MediaSection(Tile t)
    {
        return Index.Get(t.Item, "MediaKind")?.ToString() switch
        {
            "Live" => "live",
            "Movie" => "movies",
            "Series" => "series",
            _ => ""
        };
    }

    /// <summary>
    /// Returns hits in slice order with duplicates removed per section; the token is checked before
    /// work starts, for each row and for each episode.
    /// </summary>
    internal static List<SearchHit> Find(IEnumerable<SearchSlice> slices, string query,
                                         Func<string, Tile, bool> allowed,
                                         System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null separator splits on whitespace, and empty entries are removed, so "  the   office
        // " gives ["THE", "OFFICE"].
        var parts = Fold(query).Split(null as char[],
                                      StringSplitOptions.RemoveEmptyEntries);
        // Every query part must appear in the folded name, in any order: "office the" matches "The
        // Office US".
        bool Match(string name)
        {
            var key = Fold(name);
            return parts.All(part => key.Contains(part, StringComparison.Ordinal));
        }

        var result = new List<SearchHit>();
        // An empty or all-whitespace query gives no hits at all rather than every row.
        if(parts.Length == 0)
        {
            return result;
        }

        // Deduplication is per section, so the same address can appear once under "live" and once
        // under "favorites"-derived "movies".
        var seen = new HashSet<(string Section, string Key)>();
        foreach(var slice in slices)
        {
            IEnumerable<Tile> rows = slice.Index.FolderRows(slice.Group);
            foreach(var tile in rows)
            {
                ct.ThrowIfCancellationRequested();
                // Favourites and recent rows are filed under the section of their own media kind,
                // not under "favorites" or "recent".
                var section = slice.Section is "favorites" or "recent"
                    ? MediaSection(tile) : slice.Section;
                // Replays only list rows that M3uArchive supports.
                if(section == "" || !allowed(section, tile) ||
                   (section == "replays" && !Archived(tile)))
                {
                    continue;
                }

                // A series row with a SeriesKey stands for the whole show; rows without one, such
                // as those EpisodeShelf produces, are matched as plain rows.
                var grouped = section == "series" && tile.SeriesKey != "";
                // When the show title misses, the show's episodes are searched by their own names
                // instead, each hit keeping the show tile and its episode.
                if(grouped && !Match(tile.Show))
                {
                    if(!slice.Index.Shows.TryGetValue(tile.SeriesKey, out var many))
                        continue;
                    foreach(var episode in many)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Inside a folder slice, episodes from other folders are ignored; the
                        // group comparison is case-insensitive.
                        if(slice.Group != "" &&
                           !episode.Group.Equals(slice.Group, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if(allowed(section, episode) && Match(episode.Name))
                        {
                            var url = (Index.Get(episode.Item, "Url")?.ToString() ?? "");
                            // Episodes without a Url are never deduplicated and are always added.
                            if(url == "" || seen.Add((section, "episode:" + url)))
                                result.Add(new SearchHit(section, tile, slice.Index, episode));
                        }
                    }
                }
                else if(grouped || Match(tile.Name))
                {
                    // Shows dedupe by SeriesKey, other rows by Url; a row with an empty key is
                    // always added.
                    var key = grouped ? tile.SeriesKey
                        : (Index.Get(tile.Item, "Url")?.ToString() ?? "");
                    if(key == "" || seen.Add((section, key)))
                        result.Add(new SearchHit(section, tile, slice.Index, null));
                }
            }
        }
        return result;
    }
}

/// <summary>
/// Describes one on-screen keyboard; Rtl marks layouts typed right to left.
/// </summary>
internal sealed record SearchLayout(string Code, string Label, string Keys,
                                    bool Rtl = false)
{
    /// <summary>
    /// Formatting the record yields its display label rather than the full record text.
    /// </summary>
    public override string ToString()
    {
        return Label;
    }
}

// Touch keyboards on small screens use eight columns; everything else uses ten.
internal static class SearchLayouts
{
    const string digits = "0123456789";
    /// <summary>
    /// For example, touch at 800×600 gives 8 columns, touch at 1024×768 gives 10, and non-touch
    /// always gives 10.
    /// </summary>
    internal static int ColumnCount(bool touch, double width, double height)
    {
        return touch && (width < 820 || height < 430) ? 8 : 10;
    }
    /// <summary>
    /// The on-screen keys of a layout: each distinct character once, then "X" for backspace and
    /// "✓" for submit.
    /// </summary>
    internal static IEnumerable<string> Cells(SearchLayout layout)
    {
        // Distinct keeps first occurrences in order, so characters repeated in a key string appear
        // only once.
        return layout.Keys.Distinct().Select(c => c.ToString()).Append("X").Append("✓");
    }
    /// <summary>
    /// Every layout ends with the ASCII digits; the FA layout also carries its own digits and a
    /// zero-width non-joiner key, and three layouts are right to left.
    /// </summary>
    internal static readonly SearchLayout[] All =
    [
        new("EN", "English", "ABCDEFGHIJKLMNOPQRSTUVWXYZ" + digits),
        new("ES", "Español", "ABCDEFGHIJKLMNÑOPQRSTUVWXYZÁÉÍÓÚÜ" + digits),
        new("ZH", "中文", "的一是在不了有和人这中大为上个国我以要他" + digits),
        new("KO", "한국어", "ㅂㅈㄷㄱㅅㅛㅕㅑㅐㅔㅁㄴㅇㄹㅎㅏㅓㅋㅌㅊㅍㅠㅜㅡㅣ" + digits),
        new("AR", "العربية", "ضصثقفغعهخحجدشسيبلاتنمكطئءؤرىةوزظأإآ" + digits, true),
        new("FA", "فارسی", "ضصثقفغعهخحجچشسیبلاتنمکگظطزرذدپوژآؤئءأإۀ\u200c۰۱۲۳۴۵۶۷۸۹" + digits, true),
        new("SV", "Svenska", "ABCDEFGHIJKLMNOPQRSTUVWXYZÅÄÖ" + digits),
        new("DA", "Dansk", "ABCDEFGHIJKLMNOPQRSTUVWXYZÆØÅ" + digits),
        new("DE", "Deutsch", "ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÜß" + digits),
        new("RU", "Русский", "ЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮЁ" + digits),
        new("HI", "हिन्दी", "अआइईउऊएऐओऔकखगघचछजझटठडढतथदधनपफबभमयरलवशषसहािीुूेैोौं्" + digits),
        new("UR", "اردو", "طصھدٹپتنبمچجحخگکفعغہآلرڑزژسشضظثذوےیق" + digits, true),
        new("TR", "Türkçe", "ABCÇDEFGĞHIİJKLMNOÖPRSŞTUÜVYZ" + digits),
        new("FR", "Français", "ABCDEFGHIJKLMNOPQRSTUVWXYZÀÂÇÉÈÊËÎÏÔÙÛÜŸ" + digits)
    ];
}

// Catalogue facts are a presentation index over the stored source row.  A
// lookup may supply or refresh them, but never returns a different title when
// the requested one cannot be determined confidently.
internal static class CatalogTitleFacts
{
    /// <summary>
    /// For movies the identifier comes from the Url; for series from an "id:" SeriesKey or the
    /// item's parent, so "id:4567" gives "4567".
    /// </summary>
    internal static string RemoteId(Tile tile, bool series)
    {
        var url = Index.Get(tile.Item, "Url")?.ToString() ?? "";
        if(!series)
            return LiveReturn.NumericId(url);
        var id = tile.SeriesKey.StartsWith("id:", StringComparison.Ordinal)
            ? tile.SeriesKey[3..] : PlainCatalog.NativeParent(tile.Item, url);
        // Only 1 to 18 ASCII digits are accepted, a length that always fits a 64-bit integer;
        // "id:abc" or an empty id gives "".
        return id.Length is > 0 and <= 18 && id.All(char.IsAsciiDigit) ? id : "";
    }

    /// <summary>
    /// Returns PosterFacts.Empty when the folder is not permitted or no provider title matches by
    /// name.
    /// </summary>
    internal static async Task<PosterFacts> Detail(SectionDirectory api, Tile tile,
                                                   bool series,
                                                   Func<string, bool> permitted,
                                                   CancellationToken ct,
                                                   bool refresh = false)
    {
        if(!permitted(tile.Group))
            return PosterFacts.Empty;
        var section = series ? "series" : "movies";
        var id = RemoteId(tile, series);
        // Without an identifier, the provider is searched by title within the tile's folder and
        // the matched row's Id is used.
        if(id == "")
        {
            var target = new ArtTarget("", series ? tile.Show : tile.Name, tile.Group);
            var matched = await api.PagePosters(section, new[] { target }, permitted, ct);
            if(!matched.TryGetValue(target, out var row))
                return PosterFacts.Empty;
            id = row.Id;
        }
        // Cancellation is checked again after the name lookup so a cancelled request does not
        // start the details call.
        ct.ThrowIfCancellationRequested();
        return await api.Details(section, id, ct, refresh, false);
    }

    /// <summary>
    /// Reads a property by name through reflection; a missing property or a null value both give
    /// "".
    /// </summary>
    static string S(object item, string key)
    {
        return item.GetType().GetProperty(key)?.GetValue(item)?.ToString() ?? "";
    }

    /// <summary>
    /// Builds facts from stored data only, with no provider call; missing values become "".
    /// </summary>
    internal static PosterFacts Local(Tile tile)
    {
        var item = tile.Item;
        var source = CatalogQuery.Metadata(tile);
        // A year of 0 means unknown and gives "".
        var year = source.Year == 0 ? "" :
            source.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Rating is formatted with one decimal place, so 8 gives "8.0".
        var rating = source.Rating?.ToString("0.0",
            System.Globalization.CultureInfo.InvariantCulture);
        var genre = S(item, "Genre");
        // The item's own Genre wins; otherwise the metadata genres are joined, for example "Drama
        // / Crime".
        var genreSource = genre is { Length: > 0 } ? genre : string.Join(" / ", source.Genres);
        var plot = S(item, "Description");
        // Only positive whole minutes count: "95" gives "95 min", while "0" or "1h35" gives "".
        var duration = int.TryParse(S(item, "DurationMinutes"), out var minutes) &&
                       minutes > 0 ? minutes + " min" : "";
        var endsOn = "";
        var season = "";
        // The item's Logo is preferred, and the tile's Logo is the fallback cover.
        var coverSource = S(item, "Logo");
        return new PosterFacts(year, rating ?? "", genreSource, plot, "",
                               duration, endsOn, season,
                               coverSource is { Length: > 0 } ? coverSource : tile.Logo, "");
    }

    /// <summary>
    /// True when any of year, rating, genre or plot is empty.
    /// </summary>
    internal static bool Missing(PosterFacts f)
    {
        return f.Year == "" || f.Rating == "" || f.Genre == "" || f.Plot == "";
    }

    /// <summary>
    /// Writes provider facts back onto the item only where the stored source has nothing;
    /// properties the item type lacks are skipped.
    /// </summary>
    internal static void Remember(Tile t, PosterFacts f)
    {
        var item = t.Item;
        void Set(string key, object value)
        {
            item.GetType().GetProperty(key)?.SetValue(item, value);
        }
        var source = CatalogQuery.SourceMetadata(t);
        if(source.Genres.Length == 0 && f.Genre != "")
            Set("Genre", f.Genre);
        // Years outside 1888 to 2200 are not stored.
        if(source.Year == 0 && int.TryParse(f.Year, out var year) &&
           year >= 1888 && year <= 2200)
            Set("Year", year);
        // A rating in (0, 10] is appended to RawInfo, so 7.5 adds rating="7.5" after the existing
        // text.
        if(!source.Rating.HasValue &&
           double.TryParse(f.Rating, System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture,
                           out var rating) && rating > 0 && rating <= 10)
            Set("RawInfo", S(item, "RawInfo") +
                " rating=\"" + rating.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"");
        if(S(item, "Description") == "" && f.Plot != "")
            Set("Description", f.Plot);
    }

    /// <summary>
    /// Year and rating outside range become ""; Art is preferred over PublicPoster for the poster.
    /// </summary>
    internal static PosterFacts FromRow(ProviderTitle r)
    {
        return new PosterFacts(r.Year > 0 ? r.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                               r.Rating > 0 && r.Rating <= 10 ?
                               r.Rating.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                               r.Genre, r.Plot, "", "", "", "",
                               r.Art != "" ? r.Art : r.PublicPoster, "");
    }

    // Asking the provider for its catalogued titles uses only this section and
    // folder, then matches the identifier already stored in Url. Names require
    // exactly one candidate.
    internal static async Task PrepareFolder(IReadOnlyList<Tile> rows, string group,
        bool series, SectionDirectory api, Func<string, bool> permitted, CancellationToken ct,
        Func<string, string> artAddress = null, Action<Tile, string> verified = null)
    {
        // An empty group skips the permission check here; each row's own group is still checked
        // below.
        if(rows.Count == 0 || group != "" && !permitted(group))
            return;
        var section = series ? "series" : "movies";
        var categories = await api.Folders(section, false, ct).ConfigureAwait(false);
        // Category ids map to names, and titles whose category is not listed fall into
        // "Uncategorized".
        var names = categories.ToDictionary(f => f.Id, f => f.Name);
        string Folder(ProviderTitle r)
        {
            return names.GetValueOrDefault(r.Category) ?? "Uncategorized";
        }
        bool Selected(ProviderTitle r)
        {
            var category = names.GetValueOrDefault(r.Category) ?? "Uncategorized";
            return permitted(category);
        }
        // Only permitted categories named like the requested group are fetched; if none match,
        // including when the group is "", the whole section is fetched.
        var categoryIds = categories
            .Where(f => f.Name.Equals(group, StringComparison.OrdinalIgnoreCase) &&
                        permitted(f.Name))
            .Select(f => f.Id).Distinct().ToArray();
        var titles = new List<ProviderTitle>();
        if(categoryIds.Length == 0)
            titles = await api.Titles(section, null, false, ct).ConfigureAwait(false);
        else
            foreach(var id in categoryIds)
                titles.AddRange(await api.Titles(section, id, false, ct).ConfigureAwait(false));
        // Titles from folders that are not permitted are dropped before any matching.
        var selectedTitles = titles.Where(Selected).ToArray();
        var byId = selectedTitles.ToLookup(r => r.Id);
        var byName = selectedTitles.ToLookup(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase);
        foreach(var t in rows)
        {
            ct.ThrowIfCancellationRequested();
            if(!permitted(t.Group))
                continue;
            var remoteId = RemoteId(t, series);
            // An identifier match ignores folders; a name match requires the same trimmed name and
            // the tile's folder.
            var matches = (remoteId != "" ? byId[remoteId] :
                byName[(series ? t.Show : t.Name).Trim()].Where(r =>
                    Folder(r).Equals(t.Group, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(r => r.Id).Take(2).ToArray();
            // Grouping by Id means one title listed in two folders still counts once, while two
            // different ids for one name are ambiguous and skipped.
            if(matches.Length != 1)
                continue;
            // Within the single id, the copy in the tile's own folder is preferred.
            var row = matches[0].FirstOrDefault(r =>
                          Folder(r).Equals(t.Group, StringComparison.OrdinalIgnoreCase)) ??
                      matches[0].First();
            var actualFolder = Folder(row);
            // The verified callback fires only for a named group when both the provider folder and
            // the tile's group equal it.
            if(group != "" && actualFolder.Equals(group, StringComparison.OrdinalIgnoreCase) &&
               t.Group.Equals(group, StringComparison.OrdinalIgnoreCase))
                verified?.Invoke(t, row.Id);
            var facts = FromRow(row);
            Remember(t, facts);
            // AddedAt is filled only if the item has a DateTimeOffset or nullable DateTimeOffset
            // property that is still null.
            if(row.AddedAt is { } addedAt)
            {
                var property = t.Item.GetType().GetProperty("AddedAt");
                if(property != null && property.GetValue(t.Item) == null &&
                   (Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) == typeof(DateTimeOffset))
                    property.SetValue(t.Item, addedAt);
            }
            // A poster is turned into a Logo only when a converter is given, the item has no Logo
            // and the converter returns a non-empty value.
            if(artAddress != null && S(t.Item, "Logo") == "" && facts.Poster != "")
            {
                var artId = artAddress(facts.Poster);
                if(artId?.Length > 0)
                    t.Item.GetType().GetProperty("Logo")?.SetValue(t.Item, artId);
            }
        }
        ct.ThrowIfCancellationRequested();
    }
}

// Boundary repeats move nothing and drop leftover wheel units.
internal sealed class PosterWheel
{
    /// <summary>
    /// Wheel units carried between calls; its sign is the direction still being accumulated.
    /// </summary>
    int remainder;
    /// <summary>
    /// Every 120 units move one step, and positive delta moves toward index 0; it returns true even
    /// when the carried units do not yet reach a step.
    /// </summary>
    internal bool TryMove(int current, int count, int delta, out int target)
    {
        target = current;
        // At an edge, or with fewer than two items, nothing moves and the carried units are
        // dropped.
        if(delta == 0 || count < 2 || delta > 0 && current <= 0 ||
           delta < 0 && current >= count - 1)
        {
            remainder = 0;
            return false;
        }
        // A change of direction discards units carried the other way.
        if(Math.Sign(remainder) != Math.Sign(delta))
            remainder = 0;
        var total = (long)remainder + delta;
        // The % and / operators keep the sign, so -200 gives a remainder of -80 and moves one step
        // toward the end.
        remainder = (int)(total % 120);
        // For example, with current 1 and delta 360 the result is 1 - 3, clamped to 0.
        target = (int)Math.Clamp(current - total / 120, 0, count - 1);
        return true;
    }
    /// <summary>
    /// Returns the current page when no move is made.
    /// </summary>
    internal int Page(int current, int pages, int delta)
    {
        TryMove(current, pages, delta, out var page);
        return page;
    }

    // The folder list beside the wall steers with this wheel too: a folder pick holds the wheel
    // while its read runs, the pointer predicts a direction, and the guide shows in the list's
    // active colour.
    internal const string ActiveColor = "#FF252633";
    internal FolderReadLease MoveRead { get; } = new();
    internal bool IsConstructed { get; private set; }
    internal bool IsUserActivated { get; private set; }
    internal bool GuideVisible { get; private set; }
    /// <summary>-1 or 1 while the pointer predicts a move up or down; 0 without a prediction.</summary>
    internal int Prediction { get; private set; }
    /// <summary>Why the wheel is held, while a pick plays out.</summary>
    internal string? Hold { get; private set; }
    /// <summary>A pick is playing out while its hold stands and the read it leased is still live.</summary>
    internal bool Busy => Hold is not null && MoveRead.Active;
    internal bool PointerBusy => Prediction != 0;
    /// <summary>
    /// The background is fully transparent while the guide is hidden.
    /// </summary>
    internal string Background => GuideVisible ? ActiveColor : "#00000000";

    internal void Init() => IsConstructed = true;

    /// <summary>Control has entered the content beside the list: the pick's hold is over.</summary>
    internal void EnterContent()
    {
        IsConstructed = true;
        Hold = null;
    }

    internal void BeginPlay(string reason) => Hold = reason;

    /// <summary>The hold passes to the given wheel; handing it to itself keeps it.</summary>
    internal void RollControlTo(PosterWheel next)
    {
        if (ReferenceEquals(next, this)) return;
        next.Hold = Hold;
        Hold = null;
    }

    internal void ResetPointerIntent(string reason) => ClearPrediction(reason);

    internal void ClearPrediction(string reason)
    {
        Prediction = 0;
    }

    /// <summary>
    /// Any non-zero direction counts as user activation; zero clears the prediction but keeps
    /// activation.
    /// </summary>
    internal void Mouse(int direction)
    {
        Prediction = Math.Sign(direction);
        if (Prediction != 0) IsUserActivated = true;
    }

    /// <summary>The guide shows only once the list has been built; showing it counts as the user's own move.</summary>
    internal void ShowAnimated(bool animate)
    {
        if (!IsConstructed) return;
        GuideVisible = true;
        IsUserActivated = true;
    }

    /// <summary>
    /// Hiding the guide also drops any pointer prediction.
    /// </summary>
    internal void HideGuide()
    {
        GuideVisible = false;
        Prediction = 0;
    }
}

/// <summary>
/// Hands out the cancellation of the folder read a pick starts; a new lease cancels the previous
/// one, so only the latest pick's read goes on.
/// </summary>
internal sealed class FolderReadLease
{
    CancellationTokenSource? current;

    /// <summary>
    /// Exchange swaps atomically, so with concurrent leases each new source cancels exactly the one
    /// it replaced; the returned source is never cancelled here.
    /// </summary>
    internal CancellationTokenSource Lease()
    {
        var next = new CancellationTokenSource();
        Interlocked.Exchange(ref current, next)?.Cancel();
        return next;
    }

    /// <summary>
    /// False before the first lease and once the latest lease has been cancelled.
    /// </summary>
    internal bool Active => Volatile.Read(ref current) is { IsCancellationRequested: false };
}

/// <summary>
/// Holds a show's episodes ordered by season and episode, with a per-season index.
/// </summary>
internal sealed class EpisodeShelf
{
    internal readonly Tile[] All;
    internal readonly int[] Seasons;
    private readonly Dictionary<int, Tile[]> groups;
    EpisodeShelf(Tile[] rows)
    {
        All = rows;
        // GroupBy keeps input order, so each season's array stays sorted by episode.
        groups = rows.GroupBy(row => row.Season).ToDictionary(g => g.Key, g => g.ToArray());
        Seasons = [.. groups.Keys.Order()];
    }

    /// <summary>
    /// Placeholder rows are dropped, and each row is copied with its SeriesKey moved into
    /// ParentSeriesKey, so the copies are no longer treated as whole-show rows.
    /// </summary>
    internal static EpisodeShelf Create(IEnumerable<Tile> rows)
    {
        return new(rows.Where(r => !r.Placeholder)
            .OrderBy(r => r.Season).ThenBy(r => r.Episode)
            .Select(r => r with
            {
                ParentSeriesKey = r.SeriesKey != "" ? r.SeriesKey : r.ParentSeriesKey,
                SeriesKey = ""
            }).ToArray());
    }

    /// <summary>
    /// An unknown season gives an empty array, never null.
    /// </summary>
    internal Tile[] In(int season)
    {
        return groups.GetValueOrDefault(season) ?? [];
    }
}

/// <summary>
/// A category row for the list that shows and reorders categories; it raises change events only
/// when a value actually changes.
/// </summary>
internal sealed class ManagedCategory : INotifyPropertyChanged
{
    readonly string visibleLabel;
    readonly string hiddenLabel;
    public string Name { get; }
    public bool Visible { get; private set; }
    public string Status => Visible ? visibleLabel : hiddenLabel;
    public System.Windows.FlowDirection Direction => Skin.NameDirection(Name);
    public bool CanMoveUp { get; private set; }
    public bool CanMoveDown { get; private set; }
    internal ManagedCategory(string name, bool visible,
                             string visibleLabel = "Visible", string hiddenLabel = "Hidden")
    {
        Name = name;
        Visible = visible;
        this.visibleLabel = visibleLabel;
        this.hiddenLabel = hiddenLabel;
    }
    /// <summary>
    /// Sets whether the row can move up or down, raising one event per changed flag.
    /// </summary>
    internal void Edges(bool up, bool down)
    {
        if(CanMoveUp != up)
        {
            CanMoveUp = up;
            PropertyChanged?.Invoke(this, new(nameof(CanMoveUp)));
        }
        if(CanMoveDown != down)
        {
            CanMoveDown = down;
            PropertyChanged?.Invoke(this, new(nameof(CanMoveDown)));
        }
    }
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Status also changes with Visible, so both are announced.
    /// </summary>
    internal void Show(bool value)
    {
        if(value == Visible)
            return;
        Visible = value;
        PropertyChanged?.Invoke(this, new(nameof(Visible)));
        PropertyChanged?.Invoke(this, new(nameof(Status)));
    }
}

// We keep only identifiers with exactly one source and drop identifiers
// claimed by different addresses instead of guessing an owner.
internal sealed class ChannelLinks
{
    /// <summary>
    /// Maps an identifier to its single source item, or to null once two different addresses claim
    /// it.
    /// </summary>
    private readonly Dictionary<string, object> links = new (StringComparer.Ordinal);

    internal ChannelLinks(IEnumerable source, string kind, CancellationToken ct)
    {
        var scanned = 0;
        foreach(var candidate in source)
        {
            // Cancellation is checked on the 1st, 257th, 513th item and so on, not on every item.
            if((scanned++ & 255) == 0)
                ct.ThrowIfCancellationRequested();
            if(Index.Get(candidate, "MediaKind")?.ToString() != kind)
                continue;
            var url = Index.Get(candidate, "Url")?.ToString() ?? "";
            var id = "";
            // Series identifiers are the text after "series:", so "series:42" gives "42"; other
            // kinds use LiveMap.
            if(kind == "Series")
            {
                if(url.StartsWith("series:", StringComparison.OrdinalIgnoreCase))
                    id = url[7..];
            }
            else
            {
                id = LiveMap.Id(url);
            }
            if(id == "")
                continue;
            // A repeat with the same Url keeps the first item; a different Url marks the id null,
            // and a null mark is never replaced.
            if(!links.TryAdd(id, candidate) &&
               links[id] is { } existing &&
               Index.Get(existing, "Url")?.ToString() != url)
                links[id] = null;
        }
    }

    /// <summary>
    /// Copies stored fields onto the generated item and returns that same instance; unknown or
    /// ambiguous ids return it untouched.
    /// </summary>
    internal object Preserve(object generated, string id, string protectedOrigin = null)
    {
        if(!links.TryGetValue(id, out var source) || source is null)
            return generated;
        var target = generated.GetType();
        foreach(var key in new[] { "Id", "Url", "RawInfo", "Logo", "Genre",
                                   "Year", "Description", "AddedAt", "EpgId" })
        {
            // With a protected origin, the Url is copied only when the source's Url starts with
            // that origin followed by "/".
            if(key == "Url" && protectedOrigin != null &&
               !(Index.Get(source, key)?.ToString() ?? "")
                   .StartsWith(protectedOrigin + "/", StringComparison.Ordinal))
                continue;
            var property = target.GetProperty(key);
            if(property == null || property.GetValue(source) is not { } value)
                continue;
            // Null, empty or whitespace source text never overwrites anything.
            if(value is string text && string.IsNullOrWhiteSpace(text))
                continue;
            // Id and Url always overwrite; other fields only fill a null or empty value, so
            // "Drama" fills an empty Genre but leaves "Comedy".
            if(key is "Id" or "Url" ||
               property.GetValue(generated) is null or string and "")
                property.SetValue(generated, value);
        }
        // The archive is attached only when no protected origin is given.
        if(protectedOrigin == null && M3uArchive.For(source) is { } archive)
            M3uArchive.Attach(generated, archive);
        return generated;
    }
}
