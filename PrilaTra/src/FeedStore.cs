/*
 * Keeps listing feeds cached on disk and serves a cached copy while it is still fresh, falling
 * back to a stale copy when a fetch fails. It also runs a per-folder queue of title lookups for
 * tiles that lack genre, year or rating. Fetch builds a cache path from the page and tab, reads
 * that file, then calls the fetcher and writes the result through a temp file and a move. For the
 * queue, Open collects the tiles that need lookups and replays the journal, then the caller calls
 * Process repeatedly. Every journal and budget file access goes through one static lock, and the
 * budget file is shared by all folders of an account.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrilaTra;

/// <summary>
/// Offline marks a cached copy returned because the fetch failed.
/// </summary>
internal sealed record FeedBatch(DateTimeOffset Fetched, List<Listing> Rows, bool Offline = false)
{
    /// <summary>
    /// Not serialized, so a batch read back from disk has it false until Fetch sets it on return.
    /// </summary>
    [JsonIgnore]
    internal bool FromCache { get; init; }
}

internal static class FeedStore
{
    // Charts are keyed by tab; match weeks by the Monday of the requested week.
    static string Key(string page, string tab, DateTime day) => page switch
    {
        "boxoffice" when Metadata.BoxTabs.Any(t => t.Id == tab)
            => $"box-{tab}",
        "boxoffice" => throw new ArgumentException("Unknown chart"),
        "matchday" when tab is "this" or "last" or "next"
            => "matches-v2-" + day.Date.AddDays(-((int)day.DayOfWeek + 6) % 7 + (tab == "last" ? -7 : tab == "next" ? 7 : 0))
                .ToString("yyyyMMdd", CultureInfo.InvariantCulture),
        "matchday" => throw new ArgumentException("Unknown week"),
        _ => throw new ArgumentException("Unknown feed"),
    };

    /// <summary>
    /// Key throws ArgumentException for an unknown page or tab before any disk access. A fetch
    /// error with no usable cache propagates, and so does cancellation.
    /// </summary>
    public static async Task<FeedBatch> Fetch(
        string root, string page, string tab, DateTime day, bool force,
        Func<CancellationToken, Task<List<Listing>>> get, CancellationToken token = default)
    {
        string path = Path.Combine(root, "galreto-feeds", Key(page, tab, day) + ".json");
        FeedBatch? saved = null;
        try
        {
            // Files of 2 MiB or more are never read. Unreadable or malformed files count as no
            // cache.
            if (File.Exists(path) && new FileInfo(path).Length < 2_097_152)
                saved = JsonSerializer.Deserialize<FeedBatch>(await File.ReadAllTextAsync(path, token));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        var now = DateTimeOffset.UtcNow;
        var age = saved is null ? TimeSpan.MaxValue : now - saved.Fetched;
        // Drops a copy with no rows, one dated in the future (for example after the clock moved
        // back), or one older than 14 days.
        if (saved?.Rows is null || age < TimeSpan.Zero || age > TimeSpan.FromDays(14)) saved = null;
        // Matchday copies are fresh only if fetched on the same local calendar date as day: a copy
        // fetched yesterday at 23:00 misses today. Other pages use a 30-minute window.
        if (!force && saved is not null
            && (page == "matchday" ? saved.Fetched.ToLocalTime().Date == day.Date : age < TimeSpan.FromMinutes(30)))
            return saved with { Offline = false, FromCache = true };
        List<Listing> rows;
        // The extra cancellation check keeps a cancelled call from writing a result to disk.
        try { rows = await get(token); token.ThrowIfCancellationRequested(); }
        catch (Exception) when (!token.IsCancellationRequested && saved is not null)
        { return saved with { Offline = true, FromCache = true }; }
        var batch = new FeedBatch(now, rows);
        // A unique temp name keeps concurrent writers apart. Moving over the target means a reader
        // sees either the old file or the new one, never a partial one.
        string tmp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(batch), token);
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { try { File.Delete(tmp); } catch (IOException) { } }
        return batch;
    }
}

internal sealed class FilterMetadataQueue
{
    /// <summary>
    /// Lookups allowed in any sliding 60-second window, counted across every queue that shares the
    /// account's budget file.
    /// </summary>
    internal const int PerMinute = 4;
    /// <summary>
    /// ttl is how long a found result stays published. spacing is the minimum gap between two
    /// attempts.
    /// </summary>
    static readonly TimeSpan ttl = TimeSpan.FromHours(12), spacing = TimeSpan.FromSeconds(2);
    static readonly object disk = new();
    readonly string journal, budgetPath;
    readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Title id mapped to all the tiles that share it; each id gets one Job.
    /// </summary>
    readonly Dictionary<string, List<Tile>> members = new();
    readonly Queue<Job> pending = new();
    internal int Pending => pending.Count;
    /// <summary>
    /// Counts successful lookups published since Open.
    /// </summary>
    internal int Revision { get; private set; }
    internal bool Deferred { get; private set; }
    FilterMetadataQueue(string root, string account, string section, string folder, Func<DateTimeOffset> clock)
    {
        // SHA-256 hex keeps raw account and folder text out of file names. The folder is
        // upper-cased so spellings that differ only in case share one journal, matching Open's
        // case-insensitive group check.
        var scope = Path.Combine(root, "galreto-sections-v1", "filter", Hash(account));
        journal = Path.Combine(scope, Hash(section + "\n" + folder.ToUpperInvariant()) + ".jsonl");
        budgetPath = Path.Combine(scope, "budget.json");
        this.clock = clock;
    }
    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// The writer is closed before the move. Cancellation is checked after writing, so a cancelled
    /// write leaves the old file untouched.
    /// </summary>
    static void Replace(string path, Action<StreamWriter> write, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            using (var writer = new StreamWriter(temp)) write(writer);
            ct.ThrowIfCancellationRequested();
            File.Move(temp, path, true);
        }
        finally { File.Delete(temp); }
    }
    /// <summary>
    /// Returns null for a blank account or folder, or for a section other than movies or series.
    /// </summary>
    internal static FilterMetadataQueue? Open(string root, string account, string section,
        string folder, IReadOnlyDictionary<Tile, string> verified, Func<DateTimeOffset> clock,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(folder)
            || section is not ("movies" or "series")) return null;
        var queue = new FilterMetadataQueue(root, account, section, folder, clock);
        foreach (var (tile, id) in verified)
        {
            ct.ThrowIfCancellationRequested();
            // Detail is cleared on every verified tile before filtering, so tiles skipped below
            // keep no earlier detail.
            CatalogQuery.ClearDetail(tile);
            // A tile is skipped unless its kind matches the section, its group matches the folder,
            // and its id is 1 to 18 ASCII digits.
            if (Index.Get(tile.Item, "MediaKind")?.ToString() != (section == "series" ? "Series" : "Movie")
                || !tile.Group.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || id.Length is < 1 or > 18 || !id.All(char.IsAsciiDigit)) continue;
            var (genres, year, rating) = CatalogQuery.SourceMetadata(tile);
            // Tiles whose source already supplies genres, a rating and a non-zero year need no
            // lookup.
            if (genres.Length != 0 && rating is not null && year != 0) continue;
            if (!queue.members.TryGetValue(id, out var list)) queue.members[id] = list = [];
            list.Add(tile);
        }
        // Must run after members is filled, because Restore keeps only journal entries whose id is
        // a member.
        queue.Restore(ct);
        return queue;
    }
    /// <summary>
    /// Save appends, so a later line for the same id overrides an earlier one.
    /// </summary>
    void Restore(CancellationToken ct)
    {
        Dictionary<string, Job> known;
        lock (disk)
        {
            known = new();
            int lines = 0;
            bool rewrite = false;
            if (File.Exists(journal)) foreach (string line in File.ReadLines(journal))
            {
                ct.ThrowIfCancellationRequested();
                if (line == "") continue;
                lines++;
                try
                {
                    if (JsonSerializer.Deserialize<Job>(line) is { Id: not null } job
                        && members.ContainsKey(job.Id)) known[job.Id] = job;
                    else rewrite = true;
                }
                catch (JsonException) { rewrite = true; }
            }
            // The count check runs before defaults are added. The file is compacted when a line
            // was dropped, a member has no entry, or there are too many lines: 10 entries with 37
            // lines exceeds the limit of 36.
            rewrite |= known.Count != members.Count || lines > known.Count * 2 + 16;
            // New ids get Until 0, so they are queued below.
            foreach (string id in members.Keys) known.TryAdd(id, new Job(id));
            if (rewrite) Replace(journal, writer =>
            {
                foreach (var job in known.Values)
                {
                    ct.ThrowIfCancellationRequested();
                    writer.WriteLine(JsonSerializer.Serialize(job));
                }
            }, ct);
            long now = clock().ToUnixTimeMilliseconds();
            foreach (var job in known.Values)
            {
                ct.ThrowIfCancellationRequested();
                // Publishes only results whose last lookup succeeded and whose ttl has not run
                // out. Failed or expired entries are queued for another lookup.
                if (job.Failures == 0 && job.Until > now) Publish(job);
                else pending.Enqueue(job);
            }
        }
    }
    void Publish(Job job)
    {
        var attributes = new CatalogQuery.Attributes(CatalogQuery.Genres(job.Genre), job.Year, job.Rating);
        foreach (var tile in members[job.Id]) CatalogQuery.SetDetail(tile, attributes, job.Until);
    }
    void Save(Job job, CancellationToken ct)
    {
        lock (disk)
        {
            ct.ThrowIfCancellationRequested();
            // The leading newline separates this entry from whatever precedes it, and Restore
            // skips the blank lines this creates.
            File.AppendAllText(journal, "\n" + JsonSerializer.Serialize(job) + "\n");
        }
    }
    Budget ReadBudget()
    {
        try { if (File.Exists(budgetPath) && JsonSerializer.Deserialize<Budget>(File.ReadAllText(budgetPath)) is { Attempts: not null } budget) return budget; }
        catch (JsonException) { }
        // A missing or malformed file reads as no attempts and no hold.
        return new Budget(Array.Empty<long>());
    }
    // Returns how long to hold this attempt. The check and the write are one critical
    // section: two callers that both observed a free slot would otherwise spend two.
    TimeSpan Reserve(long now, CancellationToken ct)
    {
        lock (disk)
        {
            var budget = ReadBudget();
            // Keeps only attempts from the last 60 seconds, ignoring future timestamps.
            var recent = budget.Attempts.Where(t => t > now - 60_000 && t <= now).Order().ToList();
            long hold = budget.Hold;
            if (recent.Count != 0) hold = Math.Max(hold, recent[^1] + (long)spacing.TotalMilliseconds);
            // Example with attempts at now−50 s, −40 s, −30 s and −1 s. Spacing gives now+1 s. The
            // fourth-latest attempt gives now−50 s+60 s = now+10 s, so the caller waits 10 s.
            if (recent.Count >= PerMinute) hold = Math.Max(hold, recent[^PerMinute] + 60_000);
            if (hold > now) return TimeSpan.FromMilliseconds(hold - now);
            // Only a granted attempt is recorded, and attempts outside the window are dropped from
            // the file.
            recent.Add(now);
            Replace(budgetPath, writer => writer.Write(JsonSerializer.Serialize(new Budget(recent.ToArray()))), ct);
            return TimeSpan.Zero;
        }
    }
    // The hold is written to the budget file so that it survives restart.
    void Hold(long until, CancellationToken ct)
    {
        lock (disk)
        {
            var budget = ReadBudget();
            // Max keeps a longer hold already stored. Attempts are kept as they are.
            Replace(budgetPath, writer => writer.Write(JsonSerializer.Serialize(budget with { Hold = Math.Max(budget.Hold, until) })), ct);
        }
    }
    /// <summary>
    /// One bounded batch of at most limit lookups, while the shared budget allows. A title found
    /// is published to its tiles and journaled for twelve hours; a title whose lookup fails is
    /// journaled with the failure and asked again when the folder next opens, as Restore queues
    /// it. A refused account holds the whole budget instead. Returns the wait before the next
    /// batch: the budget's hold (Deferred), none while titles remain, Timeout.InfiniteTimeSpan
    /// once the queue is empty.
    /// </summary>
    internal TimeSpan Process(int limit, Func<string, CancellationToken, Task<PosterFacts>> lookup, CancellationToken ct)
    {
        for (int done = 0; done < limit && pending.Count != 0; done++)
        {
            long now = clock().ToUnixTimeMilliseconds();
            // The attempt counts against the budget as soon as it is reserved, even if the lookup
            // then fails.
            var hold = Reserve(now, ct);
            Deferred = hold > TimeSpan.Zero;
            // The job stays at the head of the queue for the next call.
            if (Deferred) return hold;
            var job = pending.Peek();
            try
            {
                // Blocks on the asynchronous lookup.
                var facts = lookup(job.Id, ct).GetAwaiter().GetResult();
                job = job with
                {
                    Until = now + (long)ttl.TotalMilliseconds, Failures = 0, Genre = facts.Genre,
                    Year = int.TryParse(facts.Year, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) ? year : 0,
                    Rating = double.TryParse(facts.Rating, NumberStyles.Float, CultureInfo.InvariantCulture, out var rating) ? rating : null,
                };
                Publish(job);
                Revision++;
            }
            catch (Exception error) when (!ct.IsCancellationRequested && SectionDirectory.Backoff(error) > TimeSpan.Zero)
            {
                Hold(now + (long)SectionDirectory.Backoff(error).TotalMilliseconds, ct);
                Deferred = true;
                return SectionDirectory.Backoff(error);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Other failures are journaled with a higher count and dequeued. They are not
                // retried in this session, and Restore queues them again.
                job = job with { Failures = job.Failures + 1 };
            }
            pending.Dequeue();
            Save(job, ct);
        }
        return pending.Count == 0 ? Timeout.InfiniteTimeSpan : TimeSpan.Zero;
    }
    /// <summary>
    /// Until is in Unix milliseconds. Genre is the raw text that Publish passes to
    /// CatalogQuery.Genres.
    /// </summary>
    sealed record Job(string Id, long Until = 0, int Failures = 0,
        string Genre = "", int Year = 0, double? Rating = null);
    /// <summary>
    /// Attempts and Hold are in Unix milliseconds. No attempt is granted before Hold.
    /// </summary>
    sealed record Budget(long[] Attempts, long Hold = 0);
}
