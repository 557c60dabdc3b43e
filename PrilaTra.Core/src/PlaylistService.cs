/*
 * Downloads and parses extended M3U playlists and Xtream-style series episode lists into Channel
 * rows. Every HTTP body is read through OpenBoundedBody, whose LimitedBody wrapper throws once
 * more bytes arrive than the limit allows, so a missing or false Content-Length cannot get past
 * the cap. ParseCatalogAsync walks the playlist line by line, pairing each #EXTINF line with the
 * address line after it, reading its attributes with ReadAttributes and choosing a media kind with
 * Classify. ReclassifyCached runs the same attribute reading and Classify on stored rows, and
 * FetchSeriesEpisodesAsync turns a player_api.php reply into episode rows whose stream addresses
 * sit on the same server.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrilaTra.Core;

public sealed class PlaylistService
{
    /// <summary>
    /// Serves both as the byte cap for HTTP bodies and as the character cap on parsed playlist
    /// text.
    /// </summary>
    private const int MaxBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Clients are shared across calls. Loopback targets use the second client, which ignores any
    /// configured proxy and does not follow redirects; other hosts use this one with default proxy
    /// and redirect handling.
    /// </summary>
    private static readonly HttpClient Direct = new(new HttpClientHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(55) };
    private static readonly HttpClient Loopback = new(new HttpClientHandler { UseCookies = false, UseProxy = false, AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(55) };
    /// <summary>
    /// Both alternatives capture into the same s and e groups, so callers read one pair: "Show
    /// S02E05" gives s=2, e=5, and "Show 3x07" gives s=3, e=7.
    /// </summary>
    private static readonly Regex EpisodeName = new("(?i)\\bS(?<s>\\d{1,3})\\s*E(?<e>\\d{1,4})\\b|\\b(?<s>\\d{1,3})x(?<e>\\d{1,4})\\b", RegexOptions.Compiled);
    /// <summary>
    /// Classify checks these in this order, and the first one holding a recognised value decides
    /// the kind.
    /// </summary>
    private static readonly string[] KindAttributes = ["media-kind", "media-type", "tvg-type", "stream-type", "type"];
    /// <summary>
    /// The label must fill a whole segment between separators such as | : / » › _ - or the string
    /// ends. "VOD | Action" matches on "VOD", but "Movieland" does not. English and Persian forms
    /// are both accepted.
    /// </summary>
    private static readonly Regex MovieFolder = new("(?:^|[|:/»›_-])\\s*(?:movies?|vod|films?|فیلم(?:‌ها| ها)?(?:ی? (?:ایرانی|خارجی|هندی|جدید))?)\\s*(?=$|[|:/»›_-])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Uses the same whole-segment rule as MovieFolder, but for series labels.
    /// </summary>
    private static readonly Regex SeriesFolder = new("(?:^|[|:/»›_-])\\s*(?:series|tv shows|سریال(?:‌ها| ها)?)\\s*(?=$|[|:/»›_-])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Only the response headers are awaited before parsing starts, so the playlist is parsed while
    /// it streams in.
    /// </summary>
    public async Task<List<Channel>> LoadM3uAsync(string address, CancellationToken ct)
    {
        var target = HttpAddress(address);
        using var response = await (target.IsLoopback ? Loopback : Direct).GetAsync(target, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await OpenBoundedBody(response.Content, MaxBytes, ct);
        return await ParseM3uFromStreamAsync(body, new(), ct, null);
    }

    /// <summary>
    /// Accepts only absolute http or https addresses with no user-info part. Anything else throws
    /// InvalidDataException instead of returning null.
    /// </summary>
    private static Uri HttpAddress(string address) => Uri.TryCreate(address, UriKind.Absolute, out var url) && url.Scheme is "http" or "https" && url.UserInfo.Length == 0 ? url : throw new InvalidDataException("Unsupported media address.");

    /// <summary>
    /// Fails early when the declared Content-Length is over the limit. The wrapper then enforces
    /// the same limit on the bytes actually read, because the header may be absent. The returned
    /// stream owns the response stream.
    /// </summary>
    public static async Task<Stream> OpenBoundedBody(HttpContent content, int limit, CancellationToken ct)
    {
        if (content.Headers.ContentLength > limit) throw new InvalidDataException("Provider response exceeds limit.");
        return new LimitedBody(await content.ReadAsStreamAsync(ct).ConfigureAwait(false), limit);
    }

    /// <summary>
    /// A read-only, forward-only wrapper. Every read overload goes through Count, so the limit
    /// holds whichever read API the consumer uses.
    /// </summary>
    private sealed class LimitedBody(Stream body, long remaining) : Stream
    {
        /// <summary>
        /// The check runs after the inner read has filled the buffer. With a limit of 10, reads of
        /// 6 and then 5 leave remaining at 4 and then -1, so the second read throws.
        /// </summary>
        private int Count(int n)
        {
            remaining -= n;
            if (remaining < 0) throw new InvalidDataException("Provider response exceeds limit.");
            return n;
        }
        public override int Read(byte[] b, int offset, int count) => Count(body.Read(b, offset, count));
        public override int Read(Span<byte> b) => Count(body.Read(b));
        public override async ValueTask<int> ReadAsync(Memory<byte> b, CancellationToken ct = default)
            => Count(await body.ReadAsync(b, ct).ConfigureAwait(false));
        /// <summary>
        /// Routes through the Memory overload so that bytes are counted in one place only.
        /// </summary>
        public override Task<int> ReadAsync(byte[] b, int offset, int count, CancellationToken ct)
            => ReadAsync(b.AsMemory(offset, count), ct).AsTask();
        protected override void Dispose(bool disposing) { if (disposing) body.Dispose(); base.Dispose(disposing); }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { } public override long Seek(long n, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException(); public override void Write(byte[] b, int off, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Buffers the whole bounded body into memory for callers that need a byte array, such as the
    /// JSON parser.
    /// </summary>
    private static async Task<byte[]> ReadLimited(HttpContent content, CancellationToken ct)
    {
        await using var source = await OpenBoundedBody(content, MaxBytes, ct);
        using var output = new MemoryStream(); await source.CopyToAsync(output, ct).ConfigureAwait(false); return output.ToArray();
    }

    private static async Task<List<Channel>> ParseM3uFromStreamAsync(Stream stream, Dictionary<string, string> headers, CancellationToken ct, IProgress<int>? progress)
    {
        // Detects the encoding from a byte order mark and otherwise uses UTF-8. leaveOpen keeps
        // the stream alive because the caller disposes it.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 16384, leaveOpen: true);
        return await ParseCatalogAsync(reader, null!, null, ct, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// The first non-blank line must be #EXTM3U, and every #EXTINF must be followed by its address
    /// before another #EXTINF appears. When normalize is given, it may rewrite the info line using
    /// the current group. When entry is given, it receives each finished row with its group,
    /// catchup-source and archive days.
    /// </summary>
    public static async Task<List<Channel>> ParseCatalogAsync(TextReader reader, Func<string?, string, string> normalize, Action<object, string, string, int> entry, CancellationToken ct, IProgress<int>? progress = null)
    {
        // info holds the pending #EXTINF line and group holds the pending #EXTGRP value. values is
        // cleared and reused for each entry, and groupNames shares one string per folder name.
        var rows = new List<Channel>(); string? info = null; var group = ""; long characters = 0; var header = false; var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var groupNames = new Dictionary<string, string>(StringComparer.Ordinal); string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            // Counts characters without line breaks, so the cap also applies to readers that are
            // not backed by LimitedBody.
            ct.ThrowIfCancellationRequested(); characters += line.Length; if (characters > MaxBytes) throw new InvalidDataException("Playlist exceeds limit.");
            // Strips a byte order mark that the reader left at the start of the text.
            var trimmed = line.Trim().TrimStart('\uFEFF'); if (trimmed.Length == 0) continue;
            if (!header) { if (!trimmed.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Not an extended M3U playlist."); header = true; continue; }
            // group is reset here, so an #EXTGRP line only counts when it sits between its #EXTINF
            // and the address.
            if (trimmed.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase)) { if (info != null) throw new InvalidDataException("Incomplete playlist entry."); info = trimmed; group = ""; continue; }
            // [8..] skips the eight characters of "#EXTGRP:".
            if (trimmed.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase)) { group = trimmed[8..].Trim(); continue; }
            if (trimmed.StartsWith('#')) continue;
            if (info == null) throw new InvalidDataException("Playlist address has no entry metadata.");
            // TitleSeparator skips commas inside quotes. For #EXTINF:-1 group-title="A, B",News it
            // returns the comma before News.
            if (normalize != null) info = normalize(info, group); var comma = TitleSeparator(info);
            values.Clear(); ReadAttributes((comma < 0 ? info : info[..comma]).AsSpan(), values);
            static string Field(Dictionary<string, string> item, string key) => item.GetValueOrDefault(key) ?? "";
            // The title after the comma wins. Without a comma, tvg-name is used, and an empty
            // result becomes "Untitled".
            var name = comma >= 0 ? info[(comma + 1)..].Trim() : Field(values, "tvg-name"); if (name.Length == 0) name = "Untitled";
            // Non-http(s) addresses are dropped quietly. info is cleared so the next #EXTINF can
            // start a new entry.
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) { info = null; continue; }
            // group-title takes precedence, and the #EXTGRP value is used only when group-title is
            // empty.
            var match = EpisodeName.Match(name); var folder = Field(values, "group-title").Trim(); if (folder.Length == 0) folder = group;
            var kind = Classify(values, uri, folder, match.Success, info);
            if (folder.Contains('"')) folder = folder.Replace('"', '\'');
            // Up to 8192 distinct folder names are shared, so rows in one folder hold the same
            // string instance. Names seen after that are stored unshared.
            if (groupNames.TryGetValue(folder, out var reused)) folder = reused; else if (groupNames.Count < 8192) groupNames.Add(folder, folder);
            // The series id comes from the first non-empty of four attribute spellings.
            var series = Field(values, "series-id"); if (series == "") series = Field(values, "series_id"); if (series == "") series = Field(values, "album-id"); if (series == "") series = Field(values, "album_id");
            var row = new Channel { Name = name, Url = trimmed, Group = folder, Logo = Field(values, "tvg-logo"), EpgId = Field(values, "tvg-id"), RawInfo = info, MediaKind = kind, SeriesId = series, Genre = Field(values, "genre") is { Length: > 0 } g ? g : Field(values, "tvg-genre"), Description = Field(values, "description") };
            // Explicit season and episode attributes win. The title match fills only values still
            // 0, and 0 also results from text that cannot be parsed.
            row.SeasonNumber = Number(Field(values, "season")); row.EpisodeNumber = Number(Field(values, "episode")); if (match.Success) { if (row.SeasonNumber == 0) row.SeasonNumber = Number(match.Groups["s"].Value); if (row.EpisodeNumber == 0) row.EpisodeNumber = Number(match.Groups["e"].Value); }
            // Catchup is set only for 1 to 3650 days. catchup="xc" selects XtreamTimeshift and any
            // other value selects StandardCatchup. The stream id is the last path segment without
            // its extension, so /live/u/p/1234.ts gives "1234".
            row.Year = Number(Field(values, "year")); row.ArchiveDays = Number(Field(values, "catchup-days")); if (row.ArchiveDays is > 0 and <= 3650) { row.CatchupMode = Field(values, "catchup").Equals("xc", StringComparison.OrdinalIgnoreCase) ? CatchupMode.XtreamTimeshift : CatchupMode.StandardCatchup; row.ArchiveStreamId = Path.GetFileNameWithoutExtension(uri.AbsolutePath); }
            // The id is the first 16 hex characters of SHA-256 over kind|name|url. The same
            // address with another name or kind gets another id, while identical triples share
            // one.
            var hashBytes = Encoding.UTF8.GetBytes(row.MediaKind + "|" + row.Name + "|" + row.Url); row.Id = Convert.ToHexString(SHA256.HashData(hashBytes))[..16].ToLowerInvariant();
            entry?.Invoke(row, row.Group, Field(values, "catchup-source"), row.ArchiveDays); rows.Add(row); info = null;
            // The check runs after the row is added, so the 500001st row triggers the throw.
            progress?.Report(rows.Count); if (rows.Count > 500000) throw new InvalidDataException("Playlist item limit reached.");
        }
        // Empty or blank input has no header, and a final #EXTINF with no address leaves info set;
        // both throw.
        if (!header || info != null) throw new InvalidDataException("Incomplete playlist."); return rows;
    }

    /// <summary>
    /// Checks run in this order: explicit kind attributes, then /live/, then /series/ or an episode
    /// marker in the title, then /movie/ or /vod/, then series and movie folder names, then a
    /// positive #EXTINF duration, then the file extension. Anything left defaults to Live.
    /// </summary>
    private static MediaKind Classify(Dictionary<string, string> attributes, Uri url, string folder, bool episode, string info)
    {
        // An unrecognised value moves on to the next key instead of deciding the kind.
        foreach (var key in KindAttributes)
            switch (attributes.GetValueOrDefault(key)?.Trim().ToLowerInvariant())
            {
                case "live" or "tv" or "linear": return MediaKind.Live;
                case "series" or "tvshow" or "episode": return MediaKind.Series;
                case "film" or "movies" or "movie" or "vod": return MediaKind.Movie;
            }
        var path = url.AbsolutePath;
        if (path.Contains("/live/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Live;
        if (path.Contains("/series/", StringComparison.OrdinalIgnoreCase) || episode) return MediaKind.Series;
        if (path.Contains("/movie/", StringComparison.OrdinalIgnoreCase) || path.Contains("/vod/", StringComparison.OrdinalIgnoreCase)) return MediaKind.Movie;
        if (SeriesFolder.IsMatch(folder)) return MediaKind.Series;
        if (MovieFolder.IsMatch(folder)) return MediaKind.Movie;
        // The duration is the text after "#EXTINF:" up to the first space, comma or tab.
        // "#EXTINF:5400 tvg-id=x" gives Movie. "-1" fails to parse because no sign is allowed, and
        // 0 is not positive, so both fall through.
        if (info.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
        {
            var rest = info.AsSpan(8);
            var end = rest.IndexOfAny([' ', ',', '\t']);
            if (end >= 0 && double.TryParse(rest[..end], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var duration) && duration > 0) return MediaKind.Movie;
        }
        return Path.GetExtension(path).ToLowerInvariant() is ".mp4" or ".mpg" or ".m4v" or ".mkv" or ".avi" or ".mov" or ".wmv" or ".webm" or ".mpeg" ? MediaKind.Movie : MediaKind.Live;
    }

    // Applies current classifier rules without the HTTP-reachability filter, so entries cached before
    // a rule change (e.g. the media-kind tag) correct themselves without a high-risk cache migration.
    public static void ReclassifyCached(Channel row)
    {
        // Rows without a stored info line or a parseable address keep their current kind.
        if (string.IsNullOrEmpty(row.RawInfo) || !Uri.TryCreate(row.Url, UriKind.Absolute, out var uri)) return;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var comma = TitleSeparator(row.RawInfo);
        ReadAttributes((comma < 0 ? row.RawInfo : row.RawInfo[..comma]).AsSpan(), values);
        // Uses the stored Group and Name in place of the original group-title and title text.
        row.MediaKind = Classify(values, uri, row.Group, EpisodeName.IsMatch(row.Name), row.RawInfo);
    }

    /// <summary>
    /// Each pass first skips the current non-space token and then whitespace, so the leading
    /// duration such as "-1" is never read as a name. Names use ASCII letters, digits, '-' and '_',
    /// and a value may be quoted or bare. An unclosed quote ends parsing, and a repeated key keeps
    /// its last value. For -1 tvg-id="a b" group-title=News the result is tvg-id "a b" and
    /// group-title "News".
    /// </summary>
    private static void ReadAttributes(ReadOnlySpan<char> info, Dictionary<string, string> values)
    {
        for (var i = 0; i < info.Length;)
        {
            while (i < info.Length && !char.IsWhiteSpace(info[i])) i++;
            while (i < info.Length && char.IsWhiteSpace(info[i])) i++;
            var nameStart = i;
            while (i < info.Length && (char.IsAsciiLetterOrDigit(info[i]) || info[i] is '-' or '_')) i++;
            var nameEnd = i;
            // When no name characters follow, i is unchanged and the next pass skips the offending
            // token, so the loop still advances.
            if (nameStart == nameEnd) continue;
            var equals = i;
            while (equals < info.Length && char.IsWhiteSpace(info[equals])) equals++;
            if (equals == info.Length || info[equals] != '=') continue;
            i = equals + 1;
            while (i < info.Length && char.IsWhiteSpace(info[i])) i++;
            if (i == info.Length) break;
            var quote = info[i] is '"' or '\'' ? info[i++] : '\0';
            var valueStart = i;
            while (i < info.Length && (quote == 0 ? !char.IsWhiteSpace(info[i]) && info[i] != ',' : info[i] != quote)) i++;
            if (quote != 0 && i == info.Length) break;
            var valueEnd = i; if (quote != 0) i++;
            var key = info[nameStart..nameEnd]; var field = info[valueStart..valueEnd].ToString();
            // These three names reuse literal key strings instead of allocating one from the span.
            // Other keys are copied out as new strings.
            if (key.Equals("group-title", StringComparison.OrdinalIgnoreCase)) values["group-title"] = field; else if (key.Equals("tvg-id", StringComparison.OrdinalIgnoreCase)) values["tvg-id"] = field; else if (key.Equals("tvg-logo", StringComparison.OrdinalIgnoreCase)) values["tvg-logo"] = field; else values[key.ToString()] = field;
        }
    }

    /// <summary>
    /// Returns the index of the first comma outside quotes, where a quote closes only on the same
    /// character. In tvg-name="O'Neil",Title the apostrophe inside the double quotes is ignored.
    /// Returns -1 when there is no such comma.
    /// </summary>
    private static int TitleSeparator(string value)
    {
        char quote = '\0';
        for (var i = 0; i < value.Length; i++)
        {
            if (quote != 0) { if (value[i] == quote) quote = '\0'; continue; }
            if (value[i] is '"' or '\'') quote = value[i];
            else if (value[i] == ',') return i;
        }
        return -1;
    }
    /// <summary>
    /// Empty or unparseable text gives 0, which callers treat as unknown.
    /// </summary>
    private static int Number(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
    /// <summary>
    /// Returns string or number properties as text. A missing property, any other value kind, or a
    /// non-object gives "".
    /// </summary>
    private static string Value(JsonElement obj, string key) => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var item) && item.ValueKind is JsonValueKind.String or JsonValueKind.Number ? item.ToString() : "";

    public async Task<List<Channel>> FetchSeriesEpisodesAsync(AccountSettings account, string seriesId, CancellationToken ct)
    {
        // The id is limited to 1 to 18 ASCII digits, which is why it can be added to the query
        // unescaped.
        if (seriesId.Length is < 1 or > 18 || !seriesId.All(char.IsAsciiDigit)) throw new InvalidDataException("Invalid series identifier.");
        var root = HttpAddress(account.ServerUrl.TrimEnd('/') + "/");
        var query = "player_api.php?username=" + Uri.EscapeDataString(account.Username) + "&password=" + Uri.EscapeDataString(account.Password) + "&action=get_series_info&series_id=" + seriesId;
        using var response = await (root.IsLoopback ? Loopback : Direct).GetAsync(new Uri(root, query), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await ReadLimited(response.Content, ct));
        var reply = document.RootElement;
        // episodes may be a flat array or an object keyed by season, and both are handled below.
        if (!reply.TryGetProperty("episodes", out var episodes) || episodes.ValueKind is not (JsonValueKind.Array or JsonValueKind.Object)) throw new InvalidDataException("The provider did not supply an episode list.");
        // Show-level name, cover and plot serve as fallbacks for each episode.
        var show = ""; var poster = ""; var description = ""; if (reply.TryGetProperty("info", out var info)) { show = Value(info, "name"); poster = Value(info, "cover"); description = Value(info, "plot"); }
        var result = new List<Channel>();
        void Add(JsonElement array, string season)
        {
            if (array.ValueKind != JsonValueKind.Array) return;
            foreach (var item in array.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                // Items are skipped unless their id is 1 to 20 ASCII digits, because the id goes
                // straight into the stream path.
                var id = Value(item, "id"); if (id.Length is < 1 or > 20 || !id.All(char.IsAsciiDigit)) continue;
                // A missing or non-alphanumeric extension, or one longer than 8 characters, falls
                // back to mp4.
                var extension = Value(item, "container_extension"); if (extension.Length is < 1 or > 8 || !extension.All(char.IsAsciiLetterOrDigit)) extension = "mp4";
                // The item's own season wins, and the group key is used otherwise. For a flat
                // array that key is "0".
                var episode = Number(Value(item, "episode_num")); var seasonNumber = Number(Value(item, "season")); if (seasonNumber == 0) seasonNumber = Number(season);
                // For show "Dark", season 2, episode 3 the fallback title is "Dark S02 E03".
                var title = Value(item, "title"); if (title.Length == 0) title = show + " S" + seasonNumber.ToString("00") + " E" + episode.ToString("00");
                var imageValue = item.TryGetProperty("info", out var itemInfo) && itemInfo.ValueKind == JsonValueKind.Object ? Value(itemInfo, "movie_image") : ""; var image = imageValue != "" ? imageValue : poster;
                var descriptionValue = item.TryGetProperty("info", out itemInfo) && itemInfo.ValueKind == JsonValueKind.Object ? Value(itemInfo, "plot") : ""; var plot = descriptionValue != "" ? descriptionValue : description;
                // The stream address is series/{user}/{password}/{id}.{ext} under the server root,
                // with both credentials escaped.
                var url = new Uri(root, "series/" + Uri.EscapeDataString(account.Username) + "/" + Uri.EscapeDataString(account.Password) + "/" + id + "." + extension).AbsoluteUri;
                var row = new Channel { Name = title, MediaKind = MediaKind.Series, SeriesId = seriesId, SeasonNumber = seasonNumber, EpisodeNumber = episode, Url = url, Logo = image, Description = plot }; row.Id = ItemIdentity.For(row)[..16]; result.Add(row);
            }
        }
        if (episodes.ValueKind == JsonValueKind.Object) foreach (var group in episodes.EnumerateObject()) Add(group.Value, group.Name); else Add(episodes, "0");
        // Keeps the first row for each season, episode and address, then orders by season and then
        // episode.
        return result.DistinctBy(x => (x.SeasonNumber, x.EpisodeNumber, x.Url)).OrderBy(x => x.SeasonNumber).ThenBy(x => x.EpisodeNumber).ToList();
    }
}
