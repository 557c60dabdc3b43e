using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace PrilaTra;
// Catalog metadata (posters, ratings, match listings) fetched through the metadata host, which proxies TMDB paths and
// football-data.org competition listings. Every row is rebuilt into a fixed shape; nothing of the raw response survives.
internal static class Metadata
{
  // Box-office tabs for the movie catalog.
  internal static readonly (string Id, string Name, string Path)[] BoxTabs =
  {
    ("popular", "Popular movies", "/movie/popular"),
    ("top", "Top rated movies", "/movie/top_rated"),
    ("shows", "Popular TV shows", "/tv/popular"),
    ("topshows", "Top rated TV shows", "/tv/top_rated"),
    ("trending", "Trending now", "/trending/all/day"),
    ("now", "In theaters", "/movie/now_playing"),
    ("upcoming", "Upcoming", "/movie/upcoming"),
  };
  static readonly HttpClient client = new(new HttpClientHandler
  {
    AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
  })
  { Timeout = TimeSpan.FromSeconds(12) };

  internal static Uri Route(string page, string tab, DateTime today)
  {
    if (page == "boxoffice")
    {
      // Unknown tab: anything not in BoxTabs is Popular — never another tab's path.
      var path = BoxTabs.FirstOrDefault(x => x.Id == tab).Path ?? BoxTabs[0].Path;
      // The path and its query are escaped together so the proxy receives them as one parameter
      // value.
      return new Uri("https://api.prilatraer.example/v1/metadata/tmdb?path=" + Uri.EscapeDataString(path + "?language=en-US&page=1"));
    }
    // The listings take a date range anchored on the calendar week:
    // Last / This / Next week, Monday first. Unknown tab → the current week.
    int offset = tab == "next" ? 7 : tab == "last" ? -7 : 0;
    // Monday-anchored week: (DayOfWeek + 6) % 7 counts days since Monday, so Sunday gives 6 and
    // Monday 0. A Wednesday with tab "next" gives 7 - 2 = +5 days, the following Monday.
    var monday = today.Date.AddDays(offset - ((int)today.DayOfWeek + 6) % 7);
    return new Uri("https://api.prilatraer.example/v1/metadata/football?dateFrom="
      + monday.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "&dateTo="
      + monday.AddDays(6).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
  }

  internal static async Task<List<Listing>> Get(string page, string tab, CancellationToken token)
  {
    // Fixture reading applies only to box-office pages when both environment variables are set.
    if (page == "boxoffice" && Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") == "1"
      && Environment.GetEnvironmentVariable("GALRETO_SKIN_FIXTURES") is string fx)
    {
      using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(fx, "box-office-smoke.json"), token));
      return Read(page, document.RootElement, tab);
    }
    return await FetchHttp(client, Route(page, tab, DateTime.Today), page, tab, token);
  }

  internal static async Task<List<Listing>> FetchHttp(HttpClient http, Uri url, string page, string tab, CancellationToken token)
  {
    // Linked to the caller's token with its own 12 s limit, so reading the streamed body is
    // bounded too, not only the headers covered by the client timeout.
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
    deadline.CancelAfter(TimeSpan.FromSeconds(12));
    using var req = new HttpRequestMessage(HttpMethod.Get, url);
    req.Headers.UserAgent.ParseAdd("PrilaTraer/1.1.48");
    req.Headers.Accept.ParseAdd("application/json");
    // Headers-read completion lets the size cap act while the body streams, rather than after the
    // whole response is buffered.
    using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
    res.EnsureSuccessStatusCode();
    using var body = await res.Content.ReadAsStreamAsync(deadline.Token);
    using var data = new MemoryStream();
    var chunk = new byte[16384];
    // Pattern keeps looping only while the read returns a positive count; a zero-length read ends
    // the stream.
    while (await body.ReadAsync(chunk, deadline.Token) is > 0 and var n)
    {
      // Caps the buffered body at 2 MiB, checked before each write so no chunk can push past it; a
      // longer stream throws instead of being parsed partly.
      if (data.Length + n > 2 * 1024 * 1024) throw new InvalidDataException();
      data.Write(chunk, 0, n);
    }
    using var document = JsonDocument.Parse(data.ToArray());
    return Read(page, document.RootElement, tab);
  }

  static string Str(JsonElement el, string key) => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
  static JsonElement Sub(JsonElement e, string key) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;
  internal static List<Listing> Read(string page, JsonElement root, string tab = "popular")
  {
    var rows = Sub(root, page == "boxoffice" ? "results" : "matches");
    // A response without the expected array is rejected as a whole rather than read as an empty
    // list.
    if (rows.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Invalid catalog response");
    var items = new List<Listing>();
    foreach (var row in rows.EnumerateArray())
    {
      if (page == "boxoffice")
      {
        // Fixed object shape: nothing of the raw response survives.
        // Trending rows can mix people with movies and shows: only movies and shows are published, under their real title.
        var kind = tab is "shows" or "topshows" ? "tv" : tab == "trending" ? Str(row, "media_type") : "movie";
        if (kind is "tv" or "movie")
        {
          var title = Str(row, kind == "tv" ? "name" : "title");
          if (string.IsNullOrWhiteSpace(title)) continue;
          var detail = Str(row, kind == "tv" ? "first_air_date" : "release_date");
          var vote = Str(row, "vote_average");
          // Year is the first four characters of the date; the rating is shown only when it parses
          // as a positive number, e.g. "7.46" becomes "★ 7.5". Empty parts are dropped so no stray
          // separator appears.
          var meta = string.Join("  ·  ", new[] { detail.Length >= 4 ? detail[..4] : "", double.TryParse(vote, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var rate) && rate > 0 ? "★ " + rate.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "" }.Where(t => t != ""));
          // A missing or non-numeric id leaves 0.
          int.TryParse(Str(row, "id"), out var tmdbId);
          items.Add(new(title, meta, Str(row, "overview"), Image(Str(row, "poster_path"), "w500"), "",
            Image(Str(row, "backdrop_path"), "w1280"), kind, tmdbId));
        }
        continue;
      }
      // Fixed object shape: teams (names only), score, competition, emblem — nothing of the raw response survives.
      var home = Str(Sub(row, "homeTeam"), "name"); var away = Str(Sub(row, "awayTeam"), "name");
      if (home == "" || away == "") continue;
      var full = Sub(Sub(row, "score"), "fullTime");
      var homeGoals = Str(full, "home");
      // Times without an offset are read as UTC before conversion to local time.
      var parsed = DateTimeOffset.TryParse(Str(row, "utcDate"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt);
      var time = parsed ? dt.ToLocalTime().ToString("HH:mm") : "";
      var comp = Sub(row, "competition");
      var code = Str(comp, "code");
      var awayGoals = Str(full, "away");
      // A score appears only when both full-time goals are present; otherwise the title shows
      // "vs".
      var score = homeGoals != "" && awayGoals != "" ? homeGoals + " : " + awayGoals : "";
      var emblem = Str(comp, "emblem"); // absolute HTTPS addresses without user info only
      // Emblems that are relative, non-HTTPS or carry user info are blanked.
      if (!Uri.TryCreate(emblem, UriKind.Absolute, out var emblemUri) || emblemUri.Scheme != "https" || emblemUri.UserInfo != "") emblem = "";
      items.Add(new(home + "   " + (score == "" ? "vs" : score) + "   " + away,
        Str(comp, "name"),
        time + "   " + Str(row, "status").Replace('_', ' '), "",
        parsed ? dt.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "", "", "", 0, code,
        Str(Sub(row, "area"), "name"), home, away, time, Str(row, "status"), score, emblem));
    }
    return items;
    // Only a single leading slash followed by ASCII letters, digits, '-', '.' or '_' is accepted;
    // anything else, including "/" alone or nested paths, gives no image.
    string Image(string path, string size) => path.Length > 1 && path[0] == '/' && path[1..].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? "https://image.tmdb.org/t/p/" + size + path : "";
  }
}

// Watch history, read from the host's own state object: the skin only reads it here, nothing is fetched and nothing is written.
internal static class NativeHistory
{
  static object? Get(object? o, string n) => o?.GetType().GetProperty(n)?.GetValue(o);
  static string Str(object? o, string n) => Get(o, n)?.ToString() ?? "";
  /// <summary>
  /// The per-account dictionary wins; the selected library is used only when the id is the selected
  /// account.
  /// </summary>
  internal static object? Library(object? state, string id) => id != "" ? (Get(state, "AccountLibraries") as System.Collections.IDictionary)?[id]
    ?? (id == Str(state, "SelectedAccountId") ? Get(state, "SelectedLibrary") : null) : null;
  internal static HistoryEntry[] Rows(object? state, string account)
  {
    var library = Library(state, account);
    if (Get(library, "Recent") is not System.Collections.IEnumerable recent) return [];
    var positions = Get(library, "ViewingProgress") as System.Collections.IDictionary;
    var result = new List<HistoryEntry>();
    // Never fake a history from the live playlist: one broken row is one lost entry, not an empty page.
    foreach (var row in recent)
    {
      var kind = Str(row, "MediaKind"); var title = Str(row, "Name"); var remote = Str(row, "Url"); var channel = Str(row, "ChannelId"); var key = Str(row, "ItemKey");
      if (kind is not ("Live" or "Movie" or "Series" or "Episode") || string.IsNullOrWhiteSpace(title)) continue;
      if (key == "" && channel == "" && remote == "") continue;
      // A row with an empty ItemKey still looks up the empty key, so its progress comes from
      // whatever is stored under "".
      var saved = positions != null ? positions[key] : null;   // viewing progress is keyed by ItemKey
      // Fraction of the title already watched; Live has no length to fraction.
      var length = Convert.ToDouble(Get(saved, "DurationMs"));
      // Position over duration, clamped to 0..1: 30 000 of 120 000 ms gives 0.25. Zero or missing
      // duration leaves the fraction null.
      var done = kind != "Live" && length > 0 ? (double?)Math.Clamp(Convert.ToDouble(Get(saved, "PositionMs")) / length, 0, 1) : null;
      // Entry key prefers ItemKey, then the address, then the channel id.
      result.Add(new(account, key != "" ? key : remote != "" ? remote : channel, channel, Str(row, "SeriesId"), title, kind,
        Get(row, "PlayedAtUtc") is DateTime at ? at : DateTime.MinValue, done, row) { StableRemote = kind == "Live" ? StreamKey(remote) : "" });
    }
    return result.ToArray();
  }
  // Startup recents are a quick shelf, not the full history: the two most recent distinct titles, dividers left out.
  internal static HistoryEntry[] Home(IEnumerable<HistoryEntry> rows) => rows.Where(e => e.Kind != "Live" || !HistoryWallModel.IsDivider(e.Title)).OrderByDescending(e => e.At)
    .DistinctBy(e => (e.Account, e.Kind, e.Kind == "Live" ? e.Remote : e.Key)).Take(2).ToArray();
  internal static int Tab(string kind) => kind == "Movie" ? 0 : kind == "Live" ? 2 : 1;
  // The tab a player return should land on: the preferred one when it still has rows, otherwise the kind the user
  // was most recently watching.
  internal static int InitialTab(IEnumerable<HistoryEntry> rows, int preferred)
  {
    var ordered = rows.Where(e => e.Kind != "Live" || !HistoryWallModel.IsDivider(e.Title)).OrderByDescending(e => e.At).ToArray();
    // With no rows at all the preferred tab is kept, clamped to 0..2.
    return ordered.Any(e => Tab(e.Kind) == preferred) ? preferred : ordered.Length > 0 ? Tab(ordered[0].Kind) : Math.Clamp(preferred, 0, 2);
  }
  // Channel identity across playlist exports: host plus the numeric stream id at the end of the path.
  static string StreamKey(string address)
  {
    if (!Uri.TryCreate(address, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) return "";
    var last = u.AbsolutePath.Split('/')[^1].Split('.')[0];
    return last.Length is > 0 and <= 20 && last.All(char.IsAsciiDigit) ? u.Authority.ToLowerInvariant() + "/" + last : "";
  }
  // Current items that are still in the loaded playlist, resolved per kind/id/url.
  internal static Dictionary<string, object> Resolve(System.Collections.IEnumerable source, IReadOnlyList<HistoryEntry> wanted, System.Threading.CancellationToken ct)
  {
    var byId = wanted.Where(e => e.Channel != "").ToLookup(e => (e.Kind, e.Channel));
    var byUrl = wanted.Where(e => Str(e.Item, "Url") != "").ToLookup(e => (e.Kind, Str(e.Item, "Url")));
    var bySuffix = wanted.Where(e => StreamKey(Str(e.Item, "Url")) != "").ToLookup(e => (e.Kind, StreamKey(Str(e.Item, "Url"))));
    var found = new Dictionary<string, object>(); var ranks = new Dictionary<string, int>();
    void Add(IEnumerable<HistoryEntry> hits, int rank, object o)
    {
      foreach (var hit in hits)
      {
        // A matching item that has a logo scores one above an equal match without one.
        var score = rank + (!string.IsNullOrWhiteSpace(Index.Get(o, "Logo")?.ToString()) ? 1 : 0);
        // Highest score wins per entry key; on ties the item seen first stays.
        if (!ranks.TryGetValue(hit.Key, out var prior) || score > prior) { found[hit.Key] = o; ranks[hit.Key] = score; }
      }
    }
    var visited = 0;
    foreach (var o in source)
    {
      // Cancellation is checked every 128 items.
      if ((visited++ & 127) == 0) ct.ThrowIfCancellationRequested();
      var kind = Index.Get(o, "MediaKind")?.ToString() ?? ""; var id = Index.Get(o, "Id")?.ToString() ?? ""; var url = Index.Get(o, "Url")?.ToString() ?? "";
      // An id match counts only when the stored and current addresses can be the same stream.
      Add(byId[(kind, id)].Where(e => SameStream(Str(e.Item, "Url"), url)), 4, o);
      Add(byUrl[(kind, url)], 6, o); // exact address match ranks highest
      var suffix = StreamKey(url); if (suffix != "") Add(bySuffix[(kind, suffix)], 2, o);
    }
    return found;
  }
  // Two exports can both carry channel id 100 on different hosts: an ID-only match would jump to the other provider.
  // Unparseable stored or current addresses pass through.
  internal static bool SameStream(string stored, string current)
  {
    if (!Uri.TryCreate(stored, UriKind.Absolute, out var a) || !Uri.TryCreate(current, UriKind.Absolute, out var b)) return true;
    if (!a.Authority.Equals(b.Authority, StringComparison.OrdinalIgnoreCase)) return false;
    var (x, y) = (StreamKey(stored), StreamKey(current));
    // Same host but no stream number on either side still matches; two numbers must agree.
    return x == "" || y == "" || x == y;
  }
}

// Folder position "42 / 137" for the sidebar caption, from the keys that are actually visible.
internal sealed class FolderPosition
{
  readonly Dictionary<string, int> positions = new(StringComparer.OrdinalIgnoreCase);
  internal FolderPosition(IEnumerable<string> visibleKeys)
  {
    foreach (var key in visibleKeys)
      if (!string.IsNullOrEmpty(key)) positions.TryAdd(key, positions.Count + 1);
  }
  // A known cursor wins over the selection; an unknown one falls back to the selected folder.
  internal string Caption(string selected, string? cursor = null, string label = "FOLDERS", string all = "ALL")
  {
    // An empty cursor means the "all" position; an unknown non-empty cursor falls back to the
    // selection.
    var key = cursor != null && (cursor == "" || positions.ContainsKey(cursor)) ? cursor : selected;
    // A selected key not among the visible ones shows position 0.
    return $"{label}   {(string.IsNullOrEmpty(key) ? all : positions.GetValueOrDefault(key).ToString())} / {positions.Count}";
  }
}

internal static class CatalogPageLabel
{
  // Zero-based position → "Page 1 / N", zero-count when nothing is loaded.
  internal static string Format(int zeroBasedPage, int pages, int rows) =>
    rows > 0 && pages > 0 ? $"Page {Math.Clamp(zeroBasedPage, 0, pages - 1) + 1} / {pages}" : "Page 0 / 0";
}

// A source is allowed only when it is neither hidden nor restricted.
internal static class FavoriteSourcePolicy
{
  internal static bool Allowed(bool hidden, bool restricted) => !hidden && !restricted;
}
