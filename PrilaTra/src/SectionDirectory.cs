using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrilaTra;

/// <summary>
/// The folder and title lists of one provider account, read through the Xtream player API (or a
/// Stalker portal's gateway that speaks it). Each list read from the provider is kept in memory
/// and on disk under galreto-sections-v1, so a page opens from a recent copy and a provider that
/// does not answer still leaves a saved copy to show. A refusal of the account is never papered
/// over: it drops every copy and is rethrown.
/// </summary>
internal sealed class SectionDirectory
{
    /// <summary>
    /// A list read from the provider is fresh for 30 minutes; a saved copy shown because the
    /// provider failed is tried again after 30 seconds, like the playlist reads.
    /// </summary>
    static readonly TimeSpan Fresh = TimeSpan.FromMinutes(30), Retry = TimeSpan.FromSeconds(30);
    // Whole-section lists of large providers run to tens of megabytes; the limit and the timeout
    // bound a reply that never ends.
    static HttpClient Client(bool proxy) => new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = proxy,
        AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(60), MaxResponseContentBufferSize = 64 * 1024 * 1024 };
    static readonly HttpClient web = Client(true), loopback = Client(false);
    // The direct directory of each account, so a sync can warm it by account id alone.
    static readonly ConcurrentDictionary<string, WeakReference<SectionDirectory>> accounts = new();

    readonly string folder;
    readonly Func<string, string?, CancellationToken, Task<string>> read;
    readonly Uri? origin;
    readonly ConcurrentDictionary<string, Copy> lists = new();
    readonly ConcurrentDictionary<string, PosterFacts> details = new();
    int warming;

    /// <summary>Rows is a List of ProviderFolder or ProviderTitle; Until is when it must be read again.</summary>
    sealed record Copy(object Rows, DateTime Until, string Source);
    sealed record Stored<T>(string Key, List<T> Rows);

    /// <summary>
    /// read(action, argument, token) answers one player API action with its JSON text; the
    /// argument is the category, series or movie id the action takes. scope names the account and
    /// its login, and is hashed before it names the cache folder.
    /// </summary>
    internal SectionDirectory(string root, string scope, Func<string, string?, CancellationToken, Task<string>> read)
        : this(root, scope, read, null) { }

    SectionDirectory(string root, string scope, Func<string, string?, CancellationToken, Task<string>> read, Uri? origin)
    {
        folder = Path.Combine(root, "galreto-sections-v1", FavoriteShelf.Hash(scope));
        this.read = read;
        this.origin = origin;
    }

    /// <summary>
    /// A directory reading the account's own server. guard runs before every request and may
    /// throw to hold it back (a paused protected route); lifetime ends every request of this
    /// directory. cacheScope is the relay's stable name for the account, when one is in the way;
    /// otherwise the account and its login name the cache, so changed credentials start afresh.
    /// </summary>
    internal static SectionDirectory Direct(string root, string account, LiveLogin login, string? cacheScope,
        Func<CancellationToken, Task> guard, CancellationToken lifetime)
    {
        var client = login.Server.IsLoopback ? loopback : web;
        async Task<string> Read(string action, string? argument, CancellationToken ct)
        {
            using var life = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
            await guard(life.Token);
            var address = login.Action(action).AbsoluteUri;
            if (argument != null)
                address += "&" + (action == "get_series_info" ? "series_id" : action == "get_vod_info" ? "vod_id"
                    : action == "get_simple_data_table" ? "stream_id" : "category_id")
                    + "=" + Uri.EscapeDataString(argument);
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.UserAgent.ParseAdd("PrilaTraer/1.1.48");
            using var response = await client.SendAsync(request, life.Token);
            EnsureRead(response);
            return await response.Content.ReadAsStringAsync(life.Token);
        }
        var directory = new SectionDirectory(root, cacheScope ?? account + "|" + login.Server.AbsoluteUri + "|" + login.User + "|" + login.Pass,
            Read, login.Server);
        accounts[account] = new(directory);
        return directory;
    }

    /// <summary>Player API names of a section: live (replays read the live lists), vod or series.</summary>
    static (string Folders, string Titles, string Detail) Actions(string section) => section switch
    {
        "live" or "replays" => ("get_live_categories", "get_live_streams", ""),
        "movies" => ("get_vod_categories", "get_vod_streams", "get_vod_info"),
        "series" => ("get_series_categories", "get_series", "get_series_info"),
        _ => throw new ArgumentException("Unknown catalog section " + section)
    };

    static string Kind(string section) => section == "replays" ? "live" : section;
    static string FoldersKey(string section) => "folders|" + Kind(section);
    static string TitlesKey(string section, string? category) => "titles|" + Kind(section) + "|" + category;

    internal async Task<List<ProviderFolder>> Folders(string section, bool force, CancellationToken ct) =>
        [.. await List(FoldersKey(section), Actions(section).Folders, null, force, ReadFolders, ct)];

    /// <summary>The titles of one folder, or of the whole section when category is null.</summary>
    internal async Task<List<ProviderTitle>> Titles(string section, string? category, bool force, CancellationToken ct) =>
        [.. await List(TitlesKey(section, category), Actions(section).Titles, category, force, text => ReadTitles(section, text), ct)];

    internal Task<List<ProviderTitle>> Titles(string section, CancellationToken ct) => Titles(section, null, false, ct);

    internal Task<List<ProviderTitle>> Titles(string section, string? category, CancellationToken ct) => Titles(section, category, false, ct);

    /// <summary>
    /// The provider's programme table of one live stream: its archived programmes, which
    /// ReplaySlot.Read turns into replay slots. It is read fresh on every call.
    /// </summary>
    internal Task<string> ReplayTable(string streamId, CancellationToken ct) => read("get_simple_data_table", streamId, ct);

    /// <summary>
    /// Where the last copy of a list came from: "Provider", "Saved copy" (a recent copy from disk),
    /// or "Saved copy · " and why the provider failed; "" for a list not read yet. folders picks
    /// the section's folder list, otherwise the title list of the category (null for all).
    /// </summary>
    internal string SourceOf(string section, string? category, bool folders) =>
        lists.TryGetValue(folders ? FoldersKey(section) : TitlesKey(section, category), out var copy) ? copy.Source : "";

    async Task<List<T>> List<T>(string key, string action, string? argument, bool force, Func<string, List<T>> parse, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        if (!lists.TryGetValue(key, out var copy) && Load<T>(key) is { } saved) copy = lists.GetOrAdd(key, saved);
        if (!force && copy != null && now < copy.Until) return (List<T>)copy.Rows;
        try { return await Fetch(key, action, argument, parse, ct); }
        catch (Exception error) when (!ct.IsCancellationRequested && !HardRefusal(error) && copy != null)
        {
            lists[key] = copy with { Until = now + Retry, Source = "Saved copy · " + Summary(error) };
            return (List<T>)copy.Rows;
        }
    }

    async Task<List<T>> Fetch<T>(string key, string action, string? argument, Func<string, List<T>> parse, CancellationToken ct)
    {
        List<T> rows;
        try { rows = parse(await read(action, argument, ct)); }
        catch (Exception error) when (HardRefusal(error)) { Forget(); throw; }
        ct.ThrowIfCancellationRequested();
        lists[key] = new Copy(rows, DateTime.UtcNow + Fresh, "Provider");
        Store(key, rows);
        return rows;
    }

    // A refused account keeps nothing that could be shown in place of what the provider refused.
    void Forget()
    {
        lists.Clear();
        details.Clear();
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    string FileOf(string key) => Path.Combine(folder, FavoriteShelf.Hash(key) + ".json");

    // The disk copy is a convenience: a copy that cannot be written or read is simply not there.
    void Store<T>(string key, List<T> rows)
    {
        var path = FileOf(key);
        var temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(temp, JsonSerializer.Serialize(new Stored<T>(key, rows)));
            File.Move(temp, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        finally { try { File.Delete(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    }

    Copy? Load<T>(string key)
    {
        var path = FileOf(key);
        try
        {
            if (!File.Exists(path)) return null;
            var stored = JsonSerializer.Deserialize<Stored<T>>(File.ReadAllText(path));
            // The key inside guards against a hash collision and a file copied from another list.
            return stored is { Rows: not null } && stored.Key == key
                ? new Copy(stored.Rows, File.GetLastWriteTimeUtc(path) + Fresh, "Saved copy") : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Loads the saved lists of the account's direct directory into memory in the background, so
    /// pages opened while a sync runs do not wait on the disk. It runs once per directory; a
    /// cancelled warm may start again.
    /// </summary>
    internal static void Warm(string account, CancellationToken ct)
    {
        if (ct.IsCancellationRequested || !accounts.TryGetValue(account, out var reference) || !reference.TryGetTarget(out var directory)
            || Interlocked.CompareExchange(ref directory.warming, 1, 0) != 0) return;
        _ = Task.Run(() =>
        {
            var done = false;
            try
            {
                if (Directory.Exists(directory.folder))
                    foreach (var path in Directory.EnumerateFiles(directory.folder, "*.json"))
                    {
                        ct.ThrowIfCancellationRequested();
                        string? key;
                        try
                        {
                            using var file = File.OpenRead(path);
                            using var document = JsonDocument.Parse(file);
                            key = document.RootElement.TryGetProperty("Key", out var k) ? k.GetString() : null;
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { continue; }
                        if (key == null || directory.lists.ContainsKey(key)) continue;
                        var copy = key.StartsWith("folders|", StringComparison.Ordinal) ? directory.Load<ProviderFolder>(key) : directory.Load<ProviderTitle>(key);
                        if (copy != null) directory.lists.TryAdd(key, copy);
                    }
                done = true;
            }
            catch (Exception e) when (e is OperationCanceledException or IOException or UnauthorizedAccessException) { }
            finally { Volatile.Write(ref directory.warming, done ? 2 : 0); }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Reads the section again from the provider and tells whether anything differs from the copy
    /// held before: the folders always, and unless light the whole title list and every folder's
    /// title list already held. A failure propagates, so a sync can report it.
    /// </summary>
    internal async Task<bool> SyncSection(string section, bool light, CancellationToken ct)
    {
        var actions = Actions(section);
        var changed = await Renew(FoldersKey(section), actions.Folders, null, ReadFolders, ct);
        if (light) return changed;
        var prefix = TitlesKey(section, null);
        // The whole list first, then each held folder list (keys longer than the whole-list key).
        foreach (var key in lists.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k != prefix).Prepend(prefix).ToList())
            changed |= await Renew(key, actions.Titles, key == prefix ? null : key[prefix.Length..], text => ReadTitles(section, text), ct);
        return changed;
    }

    /// <summary>
    /// The sync's refresh of one section: full reads the titles too. The result counts a change
    /// the caller already saw. The login is the one this directory was opened with.
    /// </summary>
    internal async Task<bool> Refresh(LiveLogin login, string section, CancellationToken ct, bool full, bool changed) =>
        await SyncSection(section, !full, ct) || changed;

    // Copies compare as they are saved, so artwork that is never written out does not count.
    async Task<bool> Renew<T>(string key, string action, string? argument, Func<string, List<T>> parse, CancellationToken ct)
    {
        var before = lists.TryGetValue(key, out var held) ? held : Load<T>(key);
        var rows = await Fetch(key, action, argument, parse, ct);
        return before == null || JsonSerializer.Serialize((List<T>)before.Rows) != JsonSerializer.Serialize(rows);
    }

    /// <summary>
    /// The provider title behind each art target: by provider id when the target has one,
    /// otherwise by exact name (without case) in the target's folder, and only when one title
    /// answers. Only titles in permitted folders are considered. Each folder is read on its own;
    /// a target whose folder the provider does not list is looked up in the whole section.
    /// </summary>
    internal async Task<Dictionary<ArtTarget, ProviderTitle>> PagePosters(string section, IReadOnlyList<ArtTarget> targets,
        Func<string, bool> permitted, CancellationToken ct)
    {
        var found = new Dictionary<ArtTarget, ProviderTitle>();
        if (targets.Count == 0) return found;
        var folders = await Folders(section, false, ct);
        var names = folders.ToDictionary(f => f.Id, f => f.Name);
        string FolderOf(ProviderTitle t) => names.GetValueOrDefault(t.Category) ?? LiveMap.DefaultFolderLabel;
        List<ProviderTitle>? all = null;
        foreach (var group in targets.GroupBy(t => t.Group, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var ids = folders.Where(f => f.Name.Equals(group.Key, StringComparison.OrdinalIgnoreCase) && permitted(f.Name)).Select(f => f.Id).Distinct().ToList();
            var candidates = new List<ProviderTitle>();
            if (ids.Count == 0) candidates = all ??= await Titles(section, null, false, ct);
            else foreach (var id in ids) candidates.AddRange(await Titles(section, id, false, ct));
            var allowed = candidates.Where(t => permitted(FolderOf(t))).ToList();
            foreach (var target in group)
            {
                var matches = (target.Id != "" ? allowed.Where(t => t.Id == target.Id)
                    : allowed.Where(t => t.Name.Trim().Equals(target.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                        && (target.Group == "" || FolderOf(t).Equals(target.Group, StringComparison.OrdinalIgnoreCase))))
                    .ToList();
                if (matches.Select(t => t.Id).Distinct().Count() != 1) continue;
                // The title as listed in the target's own folder is preferred when it is there.
                found[target] = matches.FirstOrDefault(t => FolderOf(t).Equals(target.Group, StringComparison.OrdinalIgnoreCase)) ?? matches[0];
            }
        }
        return found;
    }

    /// <summary>Up to count distinct artwork addresses of the section's titles in permitted folders.</summary>
    internal async Task<List<string>> FirstPosters(string section, Func<string, bool> permitted, int count, CancellationToken ct)
    {
        var names = (await Folders(section, false, ct)).ToDictionary(f => f.Id, f => f.Name);
        var titles = await Titles(section, null, false, ct);
        return [.. titles.Where(t => permitted(names.GetValueOrDefault(t.Category) ?? LiveMap.DefaultFolderLabel))
            .Select(t => t.Art != "" ? t.Art : t.PublicPoster).Where(a => a != "").Distinct().Take(count)];
    }

    /// <summary>
    /// The facts of one movie or series from its info action, kept for the session; refresh asks
    /// the provider again and savedOnly never does (Empty when nothing is kept).
    /// </summary>
    internal async Task<PosterFacts> Details(string section, string id, CancellationToken ct, bool refresh, bool savedOnly)
    {
        var key = Kind(section) + "|" + id;
        if ((!refresh || savedOnly) && details.TryGetValue(key, out var known)) return known;
        if (savedOnly) return PosterFacts.Empty;
        var action = Actions(section).Detail;
        if (action == "") throw new ArgumentException("No details for " + section);
        string text;
        try { text = await read(action, id, ct); }
        catch (Exception error) when (HardRefusal(error)) { Forget(); throw; }
        using var document = JsonDocument.Parse(text);
        var info = document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("info", out var i) ? i : default;
        var released = First(info, "releasedate", "release_date", "releaseDate", "air_date");
        var year = Year(First(info, "year"), released);
        var rating = Rating(info);
        // Movies state a duration in seconds or as hh:mm:ss, series a run time in minutes.
        var minutes = int.TryParse(First(info, "duration_secs"), out var seconds) && seconds > 0 ? seconds / 60
            : TimeSpan.TryParse(First(info, "duration"), CultureInfo.InvariantCulture, out var span) && span > TimeSpan.Zero ? (int)span.TotalMinutes
            : int.TryParse(First(info, "episode_run_time"), out var run) && run > 0 ? run : 0;
        var backdrop = info.ValueKind == JsonValueKind.Object && info.TryGetProperty("backdrop_path", out var b)
            ? b.ValueKind == JsonValueKind.Array ? b.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").FirstOrDefault(x => x != "") ?? "" : Value(info, "backdrop_path")
            : "";
        var facts = new PosterFacts(year > 0 ? year.ToString(CultureInfo.InvariantCulture) : "",
            rating > 0 ? rating.ToString(CultureInfo.InvariantCulture) : "",
            First(info, "genre"), First(info, "plot", "description"), released, minutes > 0 ? minutes + " min" : "",
            First(info, "director"), First(info, "cast", "actors"),
            ArtworkMetadata.Value(First(info, "movie_image", "cover_big", "cover"), origin), ArtworkMetadata.Value(backdrop, origin));
        details[key] = facts;
        return facts;
    }

    static string Value(JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? v.ToString().Trim() : "";

    static string First(JsonElement o, params string[] keys) => keys.Select(k => Value(o, k)).FirstOrDefault(v => v != "") ?? "";

    // Years outside 1888 to 2200 are provider noise, as elsewhere in the catalog.
    static int Year(string year, string released)
    {
        var text = year != "" ? year : released.Length >= 4 ? released[..4] : "";
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var y) && y is >= 1888 and <= 2200 ? y : 0;
    }

    // A rating out of ten, or the five-star rating doubled; anything outside 0 to 10 is unknown.
    static double Rating(JsonElement o)
    {
        var ten = double.TryParse(Value(o, "rating"), NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0;
        if (ten <= 0 && double.TryParse(Value(o, "rating_5based"), NumberStyles.Float, CultureInfo.InvariantCulture, out var five)) ten = five * 2;
        return ten is > 0 and <= 10 ? Math.Round(ten, 1) : 0;
    }

    static JsonElement.ArrayEnumerator Rows(JsonDocument document)
    {
        var root = document.RootElement;
        // Panels answer a refused or expired login with their user_info object instead of a list.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user_info", out var user) && Value(user, "auth") == "0")
            throw new HttpRequestException("Account refused", null, HttpStatusCode.Forbidden);
        if (root.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Not a directory list.");
        return root.EnumerateArray();
    }

    // The gateway of a Stalker portal names fields id and name where Xtream says category_id and
    // category_name. A repeated id keeps its first folder, so callers can key folders by id.
    static List<ProviderFolder> ReadFolders(string text)
    {
        using var document = JsonDocument.Parse(text);
        var seen = new HashSet<string>();
        var folders = new List<ProviderFolder>();
        foreach (var row in Rows(document))
        {
            var id = First(row, "category_id", "id");
            var name = First(row, "category_name", "name");
            if (id != "" && name != "" && seen.Add(id)) folders.Add(new(id, name));
        }
        return folders;
    }

    // A title in several categories (category_ids) is listed once per category, as a title
    // repeated in several folders is.
    List<ProviderTitle> ReadTitles(string section, string text)
    {
        using var document = JsonDocument.Parse(text);
        var series = Kind(section) == "series";
        var titles = new List<ProviderTitle>();
        foreach (var row in Rows(document))
        {
            var id = series ? First(row, "series_id", "id") : First(row, "stream_id", "id");
            var name = First(row, "name", "title");
            if (id == "" || name == "") continue;
            var days = Value(row, "tv_archive") == "1" && int.TryParse(Value(row, "tv_archive_duration"), out var d) && d > 0 ? d : 0;
            var added = long.TryParse(First(row, "added", "last_modified"), out var unix) && unix > 0 && unix < 253402300800
                ? DateTimeOffset.FromUnixTimeSeconds(unix) : (DateTimeOffset?)null;
            var art = ArtworkMetadata.Value(First(row, "stream_icon", "cover"), origin);
            var categories = row.TryGetProperty("category_ids", out var many) && many.ValueKind == JsonValueKind.Array
                ? many.EnumerateArray().Where(c => c.ValueKind is JsonValueKind.String or JsonValueKind.Number).Select(c => c.ToString().Trim()).Where(c => c != "").Distinct().ToList()
                : [];
            if (categories.Count == 0) categories.Add(Value(row, "category_id"));
            foreach (var category in categories)
                titles.Add(new ProviderTitle(id, category, name, Value(row, "container_extension"), Value(row, "epg_channel_id"), days,
                    Value(row, "genre"), Year(Value(row, "year"), First(row, "releaseDate", "release_date", "releasedate")), Rating(row))
                { AddedAt = added, Art = art, PublicPoster = ProviderTitle.SafePoster(art), Plot = Value(row, "plot") });
        }
        return titles;
    }

    /// <summary>
    /// A native playlist row for a provider title, as the playlist parser would have made it:
    /// stream addresses under the login for live and movies, "series:" and the id for a series
    /// whose episodes are read on demand. The row's id follows the parser's rule, the first 16
    /// hex characters of SHA-256 over kind, name and address.
    /// </summary>
    internal static object Native(Type native, ProviderTitle title, string kind, string group, LiveLogin login)
    {
        var media = kind switch { "movies" or "Movie" => "Movie", "series" or "Series" => "Series", _ => "Live" };
        // An extension goes straight into the path, so only a short alphanumeric one is kept.
        var ext = title.Ext.Length is > 0 and <= 8 && title.Ext.All(char.IsAsciiLetterOrDigit) ? title.Ext : media == "Live" ? "ts" : "mp4";
        var credentials = Uri.EscapeDataString(login.User) + "/" + Uri.EscapeDataString(login.Pass) + "/";
        var url = media == "Series" ? "series:" + title.Id
            : new Uri(login.Server, (media == "Live" ? "live/" : "movie/") + credentials + title.Id + "." + ext).AbsoluteUri;
        var row = Activator.CreateInstance(native)!;
        void Set(string key, object? value)
        {
            var property = native.GetProperty(key);
            if (property == null || value == null) return;
            property.SetValue(row, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, value.ToString()!) : value);
        }
        Set("Name", title.Name);
        Set("Group", group);
        Set("Url", url);
        Set("MediaKind", media);
        Set("Logo", title.Art != "" ? title.Art : title.PublicPoster);
        Set("EpgId", title.Epg);
        Set("Genre", title.Genre);
        Set("Description", title.Plot);
        Set("Year", title.Year);
        Set("AddedAt", title.AddedAt);
        // Rows keep a provider rating the way the catalog stores one: as a rating attribute.
        if (title.Rating > 0) Set("RawInfo", "rating=\"" + title.Rating.ToString(CultureInfo.InvariantCulture) + "\"");
        if (media == "Series") Set("SeriesId", title.Id);
        if (media == "Live" && title.Days > 0)
        {
            Set("ArchiveDays", title.Days);
            Set("CatchupMode", "XtreamTimeshift");
            Set("ArchiveStreamId", title.Id);
        }
        Set("Id", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(media + "|" + title.Name + "|" + url)))[..16].ToLowerInvariant());
        // The folder came from the provider, so a default label here was declared, not guessed.
        LiveMap.Declare(row, group);
        return row;
    }

    /// <summary>Fails a reply that is not a success, keeping its status so a refusal can be recognised.</summary>
    internal static void EnsureRead(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("HTTP " + (int)response.StatusCode, null, response.StatusCode);
    }

    static IEnumerable<Exception> Causes(Exception error)
    {
        var pending = new Stack<Exception>([error]);
        while (pending.Count > 0)
        {
            var e = pending.Pop();
            yield return e;
            if (e is AggregateException all) foreach (var inner in all.InnerExceptions) pending.Push(inner);
            else if (e.InnerException != null) pending.Push(e.InnerException);
        }
    }

    /// <summary>
    /// The account itself was refused: credentials rejected (401), access forbidden (403, which
    /// also stands for hidden or restricted playlists) or withheld for legal reasons (451). Failed
    /// tasks are looked through to their causes.
    /// </summary>
    internal static bool HardRefusal(Exception error) => Causes(error).Any(e =>
        e is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.UnavailableForLegalReasons });

    /// <summary>How long a refused account is left alone before it is asked again.</summary>
    internal static TimeSpan Backoff(Exception error) => HardRefusal(error) ? TimeSpan.FromMinutes(5) : TimeSpan.Zero;

    /// <summary>
    /// A short reason for notes and logs, without addresses or credentials: the HTTP status, the
    /// kind of network failure, a timeout, or the project's own message for its I/O errors.
    /// </summary>
    internal static string Summary(Exception error)
    {
        var e = error is AggregateException all ? all.GetBaseException() : error;
        return e switch
        {
            HttpRequestException { StatusCode: { } code } => "HTTP " + (int)code,
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "server name not found",
            HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "secure connection failed",
            HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "connection failed",
            HttpRequestException => "network error",
            OperationCanceledException => "request timed out",
            JsonException or InvalidDataException => "unreadable reply",
            UnauthorizedAccessException => "access refused",
            IOException => e.Message,
            _ => e.GetType().Name
        };
    }
}
