/*
 * Runs a relay-based protected connection for playlist traffic. It reads locations and the
 * device's relay entitlement from an API, opens a Session on a relay node, and checks each visible
 * playlist through that node. While connected it keeps the session alive with heartbeats, samples
 * ping and download speed, and hands out per-playlist route bindings. Shared state (the active
 * session, status, console and verification lines, per-account lifetimes) is guarded by `sync`.
 * Connection attempts are coalesced through `attemptGate`, and `operations` serializes Stop.
 * Callers read snapshots through Read, ConsoleText and Metrics, and are notified through Changed
 * and Audit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PrilaTra;

internal sealed partial class RelayCore
{
    /// <summary>
    /// Default API root, used when the constructor receives no authority.
    /// </summary>
    internal static readonly Uri Authority = new("https://api.relay-service.example");
    private static readonly TimeSpan PlaylistComparisonBudget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Thrown by Nodes only when the entitlement's active flag is explicitly false. It derives from
    /// IOException, so handlers that catch IOException also catch it.
    /// </summary>
    private sealed class InactiveVpn : IOException
    {
        internal InactiveVpn() : base("No active GALRETO VPN subscription for this Windows device.") { }
    }
    /// <summary>
    /// A log row, optionally tagged with the playlist it concerns, so that UpdateScope can drop it
    /// once that playlist is no longer visible.
    /// </summary>
    private sealed record Entry(string Line, RelayAccount? Account = null);
    /// <summary>
    /// Immutable snapshot produced by Read; every field is copied under the lock.
    /// </summary>
    internal sealed record Readout(
        string Phase, string Node, string Location, long Ping, DateTimeOffset? Since,
        int Accepted, double? Speed, string[] Reports, bool ScopeChanged = false,
        bool SpeedRunning = false, bool SpeedFailed = false)
    {
        /// <summary>
        /// Read copies Since from the active session, so this is true only while a session exists.
        /// </summary>
        internal bool Connected => Since is not null;
        /// <summary>
        /// The `or` belongs to the pattern, so this means not connected and Phase is one of the two
        /// checking states.
        /// </summary>
        internal bool Checking => !Connected && Phase is "CHECKING" or "COMPARING";
    }
    /// <summary>
    /// Status code, body truncated to the read limit, elapsed milliseconds (at least 1), upstream
    /// duration from Server-Timing, and a parsed exit IP.
    /// </summary>
    private sealed record Reply(int Code, string Text, long Ms, double? Up, string? Exit);
    /// <summary>
    /// State of one relay connection. Token and Id authenticate every route, Lifetime is cancelled
    /// on close or heartbeat loss, and the dictionaries track per-playlist registration and check
    /// results.
    /// </summary>
    internal sealed class Session
    {
        // Stable within one VPN session.
        internal readonly string CatalogGeneration = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Relay node whose base URI every Route call builds on.
        /// </summary>
        internal required RelayNode Node;
        internal required string Token, Id;
        /// <summary>
        /// Cancelled by Close or Pulse; per-account lifetimes and speed samples are linked to it.
        /// </summary>
        internal required CancellationTokenSource Lifetime;
        /// <summary>
        /// Heartbeat period in seconds, used by Pulse.
        /// </summary>
        internal int Interval;
        /// <summary>
        /// Last ping round trip from SampleAndMonitor; reset to 0 when a ping fails.
        /// </summary>
        internal long ClientMs;
        /// <summary>
        /// Telemetry decides whether Check lines show upstream time and exit IP, or "not reported".
        /// </summary>
        internal bool Telemetry, Bridge;
        /// <summary>
        /// Set by Pulse after heartbeat loss; CanServe, Binding and EnsureBinding refuse a dead
        /// session.
        /// </summary>
        internal bool Dead;
        /// <summary>
        /// The single speed sample currently shared by manual and automatic measurement; at most
        /// one is in flight per session.
        /// </summary>
        internal System.Threading.Tasks.Task<double>? Sampling;
        internal bool SpeedFailed;
        /// <summary>
        /// Token source of the running automatic sample, so that playback or a manual check can
        /// detach or cancel it.
        /// </summary>
        internal CancellationTokenSource? AutomaticSpeed;
        /// <summary>
        /// Starts true, so the monitor's first pass takes one automatic sample; SetPlaybackActive
        /// sets it again when playback preempts a sample.
        /// </summary>
        internal bool AutomaticSpeedDue = true;
        internal DateTimeOffset Since;
        // Only what the relay reported; a session without one keeps playlist status routes paused.
        internal DateTimeOffset? Expiry;
        /// <summary>
        /// Last successful throughput in Mbps; a failed sample leaves it unchanged.
        /// </summary>
        internal double? Speed;
        /// <summary>
        /// Relay-provided panel accounts, matched to a playlist by comparing their "id" with
        /// RelayAccount.Key.
        /// </summary>
        internal JsonArray? Panel;
        /// <summary>
        /// Only playlists that checked OK, with their round-trip ms; the count is shown as
        /// Accepted.
        /// </summary>
        internal Dictionary<RelayAccount, long> Passed = new();
        /// <summary>
        /// Relay registration id per playlist; a present id means a route can be built without
        /// registering again.
        /// </summary>
        internal Dictionary<RelayAccount, string> Ids = new();
        /// <summary>
        /// Playlists that EnsureBinding may register on demand.
        /// </summary>
        internal HashSet<RelayAccount> Retryable = new();
        /// <summary>
        /// Single-slot gate, so only one on-demand registration runs per session at a time.
        /// </summary>
        internal SemaphoreSlim Registration = new(1);
        /// <summary>
        /// The caller's args come first and the client, token and session pairs are appended. For
        /// example, Route("/x", ("a","1")) gives base/x?a=1&amp;client=windows&amp;zt=…&amp;zs=….
        /// </summary>
        internal Uri Route(string path, params (string K, string V)[] args)
            => Query(Node.Base, path, args.Concat(new[] { ("client", "windows"), ("zt", Token), ("zs", Id) }).ToArray());
    }
    private readonly HttpClient http;
    private readonly Uri api;
    private readonly string mac;
    /// <summary>
    /// Supplies the currently visible playlists; always called through Visible so that read
    /// failures become an empty list.
    /// </summary>
    private readonly Func<IReadOnlyList<RelayAccount>> visible;
    /// <summary>
    /// Held by Stop while it drops the session.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1);
    private readonly object sync = new();
    internal string Status { get; private set; } = "OFF";
    internal bool InactiveSubscription { get; private set; }
    /// <summary>
    /// Cancelled by Cancel and CancelChecks to abort a running check or connect operation.
    /// </summary>
    private CancellationTokenSource? lifecycle;
    private Session? active;
    private readonly List<Entry> console = new();
    private readonly List<Entry> verification = new();
    private readonly Dictionary<string, long> notices = new();
    /// <summary>
    /// UpdateScope does nothing while this is null; once it is set, any change in the visible set
    /// is detected.
    /// </summary>
    HashSet<RelayAccount>? lastScope;
    /// <summary>
    /// Sticky once set by UpdateScope; it drives the "reconnect to refresh" console line.
    /// </summary>
    bool scopeChanged;
    /// <summary>
    /// Incremented by Drop each time the active session is discarded.
    /// </summary>
    long epoch;
    int discovering;
    private readonly object attemptGate = new();
    /// <summary>
    /// The current connect task, shared by concurrent ConnectShared callers.
    /// </summary>
    Task? attempt;
    // Per-account lifetime for media waiting on protected registration. A
    // playlist edit cancels only the affected item, not a shared session.
    readonly Dictionary<RelayAccount, CancellationTokenSource> accountLifetimes = new();
    /// <summary>
    /// Set by SetPlaybackActive; while true, SampleAndMonitor starts no automatic speed samples.
    /// </summary>
    bool playbackHasPriority;
    /// <summary>
    /// Bounded buffer: at 120 rows the oldest is dropped before the new row is added.
    /// </summary>
    static void Append(List<Entry> lines, Entry item)
    {
        if (lines.Count == 120) lines.RemoveAt(0);
        lines.Add(item);
    }
    /// <summary>
    /// Verification rows feed Readout.Reports; the same text also goes to the console and to Audit
    /// through Log.
    /// </summary>
    private void CheckLine(string line, RelayAccount? account = null)
    {
        lock (sync) Append(verification, new(line, account));
        Log(line, account);
    }
    /// <summary>
    /// IO, access and JSON failures yield an empty list. Every playlist then counts as ineligible
    /// instead of an exception reaching callers.
    /// </summary>
    IReadOnlyList<RelayAccount> Visible()
    {
        try { return visible(); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { return Array.Empty<RelayAccount>(); }
    }

    /// <summary>
    /// Called under `sync` from Read, ConsoleText and ReplaceAccounts. When the visible set differs
    /// from lastScope, it sets the sticky flag, prunes rows tagged with vanished playlists, and
    /// removes their Passed timings from the active session.
    /// </summary>
    void UpdateScope()
    {
        if (lastScope is null) return;
        var current = Visible().ToHashSet();
        if (lastScope.SetEquals(current)) return;
        scopeChanged = true;
        lastScope = current;
        console.RemoveAll(row => row.Account is not null && !current.Contains(row.Account));
        verification.RemoveAll(row => row.Account is not null && !current.Contains(row.Account));
        if (active is { } previous)
            foreach (var account in previous.Passed.Keys.Where(account => !current.Contains(account)).ToArray())
                previous.Passed.Remove(account);
    }

    // Stable snapshot for the UI. Returned arrays and strings never mutate.
    internal Readout Read()
    {
        // UpdateScope runs first, so the snapshot reflects playlists hidden since the last read.
        // Reports is a fresh array, so later log appends do not alter it.
        lock (sync)
        {
            UpdateScope();
            var item = active;
            // With no session the readout has empty names, zero ping and null Since, so
            // Readout.Connected is false.
            return new(Status, item?.Node.Name ?? "", item?.Node.Location ?? "", item?.ClientMs ?? 0, item?.Since,
                item?.Passed.Count ?? 0, item?.Speed, verification.Select(x => x.Line).ToArray(),
                scopeChanged, item?.Sampling is { IsCompleted: false },
                item?.SpeedFailed ?? false);
        }
    }
    internal bool Connected { get { lock (sync) return active is not null; } }
    internal Session? CatalogSession { get { lock (sync) return active; } }
    /// <summary>
    /// Raised after logging, phase, ping and speed changes; Log and Phase raise it after releasing
    /// `sync`.
    /// </summary>
    internal event Action? Changed;
    /// <summary>
    /// Account-tagged lines reach Audit only as a generic "comparison updated" message, so playlist
    /// names and results are not forwarded.
    /// </summary>
    internal Action<string>? Audit { get; set; }
    /// <summary>
    /// Console rows framed by a fixed header and footer, plus a reconnect hint while scopeChanged
    /// is set.
    /// </summary>
    internal string ConsoleText { get {
        lock (sync) {
            UpdateScope();
            return "Approximate diagnosis only" + "\n< GALRETO / VPN CONNECTION CHECK" +
            "\n< Visible playlists only; hidden playlists are excluded." +
            string.Concat(console.Select(row => "\n< " + row.Line)) +
            (scopeChanged ? "\n< Visible playlists changed. Reconnect to refresh comparisons." : "") +
            "\n< Playback is not tested. Missing measurements are not estimated.";
        }
    } }

    internal RelayCore(HttpClient web, string device, Func<IReadOnlyList<RelayAccount>> scope, Uri? authority = null)
    { http = web; mac = device; visible = scope; api = authority ?? Authority; }
    /// <summary>
    /// Redirects and cookies are off. The infinite client timeout is intentional, because Request
    /// and SampleSpeed each bound their own calls with linked cancellation.
    /// </summary>
    internal static HttpClient Client() => new(new HttpClientHandler
    { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
    { Timeout = Timeout.InfiniteTimeSpan };

    static string Clean(string s)
    {
        var text = Regex.Replace(Regex.Replace(s, @"(?i)(?:https?|rtsp|rtmp)://\S+", "[address]"), @"[\p{Cc}\p{Cf}]", " ").Trim();
        return text[..Math.Min(text.Length, 120)];
    }
    private void Log(string s, RelayAccount? account = null)
    {
        lock (sync) Append(console, new(s, account));
        Audit?.Invoke(account is null ? s : "Playlist comparison updated.");
        Changed?.Invoke();
    }
    /// <summary>
    /// Drops a repeat of the exact same text within 30 seconds, measured with TickCount64. The same
    /// text at 0 s and 20 s is logged once; at 31 s it is logged again.
    /// </summary>
    internal void Notice(string text)
    {
        lock (sync)
        {
            // Several details can arrive at the same moment after a successful
            // VPN start. One notification per message is sufficient.
            var now = Environment.TickCount64;
            if (notices.TryGetValue(text, out var past) && now - past < 30_000) return;
            notices[text] = now;
        }
        Log(text);
    }
    /// <summary>
    /// Status is written under the lock; Audit and Changed run after it is released.
    /// </summary>
    void Phase(string phase) { lock (sync) Status = phase; Audit?.Invoke("state=" + phase); Changed?.Invoke(); }
    static string E(string s) => Uri.EscapeDataString(s);
    /// <summary>
    /// Returns "" for a null node or missing key. A string value yields its raw text without
    /// quotes, and a boolean yields "true" or "false".
    /// </summary>
    internal static string V(JsonNode? j, string key) => j?[key]?.ToString() ?? "";
    // Compose one static query without a formatting library.
    internal static string Q(IEnumerable<(string K, string V)> args)
        => string.Join("&", args.Select(a => E(a.K) + "=" + E(a.V)));
    /// <summary>
    /// Trailing slashes on the base are trimmed and the path is appended as given; "?" is added
    /// only when there are parameters.
    /// </summary>
    static Uri Query(Uri baseUri, string path, params (string K, string V)[] p)
        => new(baseUri.AbsoluteUri.TrimEnd('/') + path + (p.Length == 0 ? "" : "?" + Q(p)));
    /// <summary>
    /// Reads at most `limit` bytes and silently ignores the rest. A multi-byte UTF-8 character cut
    /// at the limit decodes as a replacement character.
    /// </summary>
    static async Task<string> Read(HttpContent c, int limit, CancellationToken ct)
    {
        using var s = await c.ReadAsStreamAsync(ct); using var m = new MemoryStream(); var b = new byte[8192];
        while (m.Length < limit)
        {
            int n = await s.ReadAsync(b.AsMemory(0, (int)Math.Min(b.Length, limit - m.Length)), ct);
            if (n == 0) break; m.Write(b, 0, n);
        }
        return Encoding.UTF8.GetString(m.ToArray());
    }
    /// <summary>
    /// Malformed text throws JsonException; a literal JSON null becomes an IOException.
    /// </summary>
    internal static JsonNode Json(string s) => JsonNode.Parse(s) ?? throw new IOException("Invalid relay response.");
    /// <summary>
    /// Non-success status codes are returned, not thrown. Transport errors and the timeout (an
    /// OperationCanceledException) propagate to the caller.
    /// </summary>
    private async Task<Reply> Request(
        Uri url, HttpMethod method, object? payload, int size, CancellationToken ct,
        int timeoutSeconds = 8)
    {
        // A bounded request prevents a stalled relay or provider from holding
        // a user operation forever.
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers the headers and the body read, because both use the linked token.
        bound.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        using var req = new HttpRequestMessage(method, url)
        { Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } } };
        if (payload is not null) req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var sw = Stopwatch.StartNew();
        // The relay emits a compact Server-Timing entry containing only its
        // measured upstream duration.
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, bound.Token);
        // The body is skipped when no size is requested or the status is 429, so a throttled reply
        // always has empty text.
        var text = size == 0 || res.StatusCode == HttpStatusCode.TooManyRequests ? "" : await Read(res.Content, size, bound.Token);
        // Picks the dur of the "upstream" metric. For "app;dur=3, upstream;desc=x;dur=41.5" the
        // result is 41.5; without an upstream entry it is null.
        var timing = Regex.Match(res.Headers.TryGetValues("Server-Timing", out var headers) ? string.Join(",", headers) : "",
            @"(?:^|,)\s*upstream\s*;[^,]*?\bdur=([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase);
        double? up = timing.Success && double.TryParse(timing.Groups[1].Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var upstream) && double.IsFinite(upstream)
            ? upstream : null;
        // The relay exports its exit IP in a compact custom header. Store
        // only a parsed IP, never the raw value.
        string? exit = null;
        if (res.Headers.TryGetValues("X-Galreto-Egress-IP", out var values))
        {
            var raw = values.FirstOrDefault()?.Trim() ?? "";
            if (raw.Length is >= 3 and <= 45 && raw.All(c => char.IsAsciiHexDigit(c) || c is '.' or ':') &&
                (raw.Contains(':') || raw.Split('.') is { Length: 4 } four && four.All(p => p is { Length: > 0 and <= 3 }
                && p.All(char.IsAsciiDigit) && int.TryParse(p, out var part) && part <= 255))
                && IPAddress.TryParse(raw, out var ip)) exit = ip.ToString();
        }
        // The 1 ms floor keeps a measured request distinguishable from the 0 that ClientMs uses
        // for "no ping".
        return new((int)res.StatusCode, text, Math.Max(1, sw.ElapsedMilliseconds), up, exit);
    }
    /// <summary>
    /// Any status outside 200–299 becomes an IOException labelled with the caller's context.
    /// </summary>
    private static void Ok(Reply r, string where)
    { if (r.Code is < 200 or > 299) throw new IOException(where + " HTTP " + r.Code); }
    /// <summary>
    /// Queries locations for this device and platform with a 128 KiB body limit; a non-success
    /// status throws through Ok.
    /// </summary>
    internal async Task<List<(string Id, string Name)>> Locations(
        CancellationToken ct)
    {
        var r = await Request(Query(api, "/v1/vpn/locations", ("mac", mac), ("platform", "windows")), HttpMethod.Get, null, 131_072, ct);
        Ok(r, "Locations");
        return ParseLocations(Json(r.Text));
    }

    private static List<(string Id, string Name)> ParseLocations(JsonNode root)
    {
        // Accepts a bare array, or an array under "locations", "data.locations", "vpn.locations"
        // or "relay.locations", tried in that order; anything else yields an empty list.
        JsonArray? items = root as JsonArray ?? (root["locations"]
            ?? root["data"]?["locations"] ?? root["vpn"]?["locations"]
            ?? root["relay"]?["locations"]) as JsonArray;
        var parsed = new List<(string Id, string Name)>();
        if (items is null) return parsed;

        foreach (var item in items)
        {
            // Bare string or number items are taken as ids; objects supply "id".
            var id = item is JsonValue ? item.ToString() : V(item, "id");
            // Objects explicitly marked disabled, offline or with an offline or disabled status
            // are skipped; bare values are never filtered here.
            if (item is JsonObject &&
                (V(item, "enabled").Equals("false", StringComparison.OrdinalIgnoreCase) ||
                 V(item, "online").Equals("false", StringComparison.OrdinalIgnoreCase) ||
                 V(item, "status") is "offline" or "disabled"))
                continue;
            // Ids must be 1–64 letters, digits, underscores or hyphens; "auto" and "default" are
            // excluded in any case.
            if (!Regex.IsMatch(id, "^[a-zA-Z0-9_-]{1,64}$") ||
                id.Equals("auto", StringComparison.OrdinalIgnoreCase) ||
                id.Equals("default", StringComparison.OrdinalIgnoreCase))
                continue;
            parsed.Add((id, Clean(item is JsonValue ? id : V(item, "name") is { Length: > 0 } n ? n : id)));
        }
        // Duplicates differing only by case collapse to the first occurrence.
        return parsed.DistinctBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal IReadOnlyList<(string Id, string Name)> DiscoveredLocations { get; private set; }

    /// <summary>
    /// Maps a playlist probe to a display label; `x` selects the Xtream interpretation. The order
    /// matters: 429 and 409 win over the body, and an IP-block code wins over 401 and 403. For
    /// example, 403 with {"code":"ip_blocked"} gives "IP BLOCKED".
    /// </summary>
    internal static string Access(bool x, int code, string body)
    {
        JsonNode? root = null;
        // A non-JSON body is tolerated, because M3U playlists are plain text.
        try { root = Json(body); } catch (JsonException) { }
        if (code == 429) return "RATE LIMITED";
        if (code == 409) return "IN USE";
        // code and error are concatenated and lower-cased, so either field alone can carry the
        // block marker.
        if (root is JsonObject && V(root, "code") + V(root, "error") is var edge &&
            edge.ToLowerInvariant() is "ip_blocked" or "egress_ip_blocked" or "source_ip_denied") return "IP BLOCKED";
        if (code == 401) return "AUTH REJECTED";
        if (code is 403 or 451) return "ACCESS DENIED";
        if (code is < 200 or > 299) return "UNREACHABLE";
        if (!x)
        {
            // M3U has no account API. A reachable, valid playlist is the
            // strongest account-adjacent signal available in that mode.
            var text = body.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            return text.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase) &&
                text.Split('\n').Any(line => line.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    line.TrimStart().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                ? "OK" : "INVALID LIST";
        }
        // Xtream replies must contain a user_info object.
        if (root is not JsonObject || root["user_info"] is not JsonObject user) return "INVALID RESPONSE";
        var status = V(user, "status").ToLowerInvariant();
        // Known inactive states are reported before the auth flag is considered; any status other
        // than "active" left after that check is treated as malformed.
        if (status is "disabled" or "expired" or "inactive" or "banned") return "ACCOUNT INACTIVE";
        var auth = V(user, "auth").ToLowerInvariant();
        if (auth is not ("1" or "true")) return "AUTH REJECTED";
        if (!V(user, "status").Equals("active", StringComparison.OrdinalIgnoreCase)) return "INVALID RESPONSE";
        var exp = V(user, "exp_date");
        if (exp.Length > 0 && exp is not ("0" or "null"))
        {
            if (!long.TryParse(exp, out var when)) return "INVALID RESPONSE";
            // Values above 999,999,999,999 are treated as milliseconds. For example, 1700000000000
            // becomes 1700000000 seconds before comparison with the current time.
            if ((when > 999_999_999_999 ? when / 1000 : when) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return "ACCOUNT INACTIVE";
        }
        return "OK";
    }
    /// <summary>
    /// Turns the entitlement into ordered relay candidates and the route token. It requires
    /// vpn.active true, transport "relay", protocol version 2 and a non-blank token.
    /// </summary>
    private static (List<RelayNode> Nodes, string Token) Nodes(JsonNode root, string location)
    {
        var v = root["vpn"] ?? throw new IOException("Windows VPN entitlement missing.");
        // An explicit false means an inactive subscription; a missing or non-true flag falls
        // through to the generic entitlement error.
        if ((bool?)v["active"] == false) throw new InactiveVpn();
        if ((bool?)v["active"] != true) throw new IOException("Windows VPN entitlement missing.");
        var relay = v["relay"];
        if (V(v, "transport") != "relay" || relay is null || V(relay, "protocol_version") != "2" || string.IsNullOrWhiteSpace(V(relay, "token")))
            throw new IOException("The service has not provisioned Relay v2 for this Windows device.");
        var primary = V(relay, "base_url").TrimEnd('/'); var selected = V(relay, "node_location_id");
        // When the relay names no node location, the VPN's selected location is used instead.
        if (selected == "") selected = V(v, "selected_location_id");
        var nodes = new List<RelayNode>();
        // Rejects addresses that are not absolute https, or that carry user info, a query or a
        // fragment. It skips nodes outside the chosen location unless that is "auto", and ignores
        // a base URI already added. Defaults: the id becomes "default" and the name becomes the
        // host.
        void Node(string id, string addr, string name, string country)
        {
            if (!Uri.TryCreate(addr, UriKind.Absolute, out var u) || u.Scheme != "https" || u.UserInfo != "" || u.Query != "" || u.Fragment != "") return;
            // Apply the user's Ping location to every candidate, not just
            // the first candidate. "auto" remains an ordered failover set.
            if (location != "auto" && !location.Equals(country, StringComparison.OrdinalIgnoreCase)) return;
            if (!nodes.Any(n => n.Base == u)) nodes.Add(new(id.Length == 0 ? "default" : id, Clean(name.Length == 0 ? u.Host : name), country, u));
        }
        // Candidates are added first, in order, and the primary last, so a primary already listed
        // as a candidate keeps the candidate's entry. A candidate without a location that shares
        // the primary's address inherits the selected location.
        if (relay["candidates"] is JsonArray candidates)
            foreach (var n in candidates)
            {
                var addr = V(n, "base_url").TrimEnd('/'); var country = V(n, "location_id");
                Node(V(n, "id"), addr, V(n, "name"), country == "" && addr == primary ? selected : country);
            }
        Node(V(relay, "node_id"), primary, V(relay, "node_name"), selected);
        // Reached when the location filter or URI checks leave no node.
        if (nodes.Count == 0) throw new IOException("No eligible relay for the selected location.");
        return (nodes, V(relay, "token"));
    }
    /// <summary>
    /// Re-reads the visible list on every call, so results follow playlist edits immediately.
    /// </summary>
    bool Eligible(RelayAccount a) => Visible().Contains(a);
    // One user-visible disconnect is enough; do not reconnect in the background.
    private async Task Pulse(Session s)
    {
        // Two consecutive failed heartbeats end the loop; any success resets the count. The
        // sequence fail, succeed, fail leaves the count at 1 and the session alive.
        int failures = 0;
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(s.Interval), s.Lifetime.Token);
                try
                {
                    var response = await Request(s.Route("/v1/session/heartbeat"),
                        HttpMethod.Post, new { }, 0, s.Lifetime.Token, 8);
                    if (response.Code is >= 200 and <= 299) { failures = 0; continue; }
                    // These statuses mean the relay no longer recognizes the session, so the loop
                    // ends at once.
                    if (response.Code is 401 or 403 or 404 or 410) break;
                }
                catch when (!s.Lifetime.IsCancellationRequested) { }
                if (++failures >= 2) break;
            }
        }
        catch (OperationCanceledException) when (s.Lifetime.IsCancellationRequested) { return; }
        bool current;
        lock (sync)
        {
            // Rechecked under the lock, because Close may have cancelled the session after the
            // loop ended.
            if (s.Lifetime.IsCancellationRequested) return;
            s.Dead = true;
            // Only the currently active session is cleared; a stale session is marked dead without
            // changing status.
            current = active == s; if (current) active = null;
        }
        s.Lifetime.Cancel();
        if (current) { Phase("CONNECTION FAILED"); Log("Heartbeat lost. Provider traffic paused; Retry or turn VPN off."); }
        // Fire-and-forget is acceptable because Close catches all of its own errors.
        _ = Close(s);
    }
    /// <summary>
    /// Cancels the lifetime first, so heartbeat, monitor and linked account requests stop. It then
    /// sends a best-effort close with its own 1.8 s token, since the lifetime token is already
    /// cancelled.
    /// </summary>
    private async Task Close(Session s)
    {
        s.Lifetime.Cancel();
        try
        {
            using var ct = new CancellationTokenSource(1800);
            await Request(s.Route("/v1/session/close"), HttpMethod.Post, new { }, 0, ct.Token);
        }
        catch { }
    }

    private Task<Reply> RegisterManual(Session s, RelayAccount a, CancellationToken ct, int seconds)
    {
        // Xtream registrations send the credentials; M3U registrations send only the URL. The
        // response is read up to 64 KiB.
        object body = a.Xtream ? new { type = "XTREAM", url = a.Url, user = a.User, pass = a.Pass } : new { type = "M3U", url = a.Url };
        return Request(s.Route("/v1/manual/session"), HttpMethod.Post, body, 65_536, ct, seconds);
    }

    /// <summary>
    /// Recovers the provider's status from relay 400 or 502 errors. {"error":"playlist_http_404"}
    /// gives 404; {"error":"provider_connection_failed","last_status":"503"} gives 503. Anything
    /// else keeps the relay code.
    /// </summary>
    private static int ProviderCode(Reply reply)
    {
        if (reply.Code is not (400 or 502)) return reply.Code;
        try
        {
            var error = Json(reply.Text);
            if (error is not JsonObject) return reply.Code;
            var message = V(error, "error");
            var latent = Regex.Match(message, @"^playlist_http_([45][0-9]{2})$");
            if (latent.Success) return int.Parse(latent.Groups[1].Value);
            if (message == "provider_connection_failed" &&
                int.TryParse(V(error, "last_status"), out var status) && status is >= 400 and < 600)
                return status;
        }
        catch (JsonException) { }
        return reply.Code;
    }
    /// <summary>
    /// Verifies one playlist through the session and records a verification line. `throttled` is
    /// shared across the calls of one pass, so after a 429 later checks of the same key are
    /// skipped.
    /// </summary>
    private async Task Check(
        Session s, RelayAccount a, JsonArray? panel, HashSet<string> throttled, CancellationToken ct)
    {
        // Hidden or already throttled playlists are skipped without any line.
        if (!Eligible(a) || throttled.Contains(a.Key)) return;
        bool registering = false;
        try
        {
            var panelAccount = panel?.OfType<JsonObject>()
                .FirstOrDefault(p => V(p, "id") == a.Key);
            Reply r;
            string id;
            if (panelAccount is not null)
            {
                // Disabled panel entries or a type mismatch are reported and never reach Passed.
                if ((bool?)panelAccount["enabled"] == false ||
                    !V(panelAccount, "type").Equals(a.Xtream ? "XTREAM" : "M3U", StringComparison.OrdinalIgnoreCase))
                { CheckLine(s.Node.Name + " · " + Clean(a.Name) + ": PANEL ACCOUNT UNAVAILABLE", a); return; }
                // The relay id falls back to the playlist key when the panel gives none.
                id = V(panelAccount, "relay_id"); if (id.Length == 0) id = a.Key;
                // A placeholder reply; the resource fetch below replaces it, because the id is
                // always non-empty here.
                r = new(200, "", 0, null, null);
            }
            else
            {
                // registering is cleared before the body is parsed, so only a failure inside
                // RegisterManual itself marks the playlist retryable in the catch.
                registering = true;
                r = await RegisterManual(s, a, ct, 8); registering = false;
                // Only a 2xx registration is parsed for an id; any other status leaves id empty.
                id = r.Code is >= 200 and <= 299 ? V(Json(r.Text), "id") : "";
                // Pings and playback can overload a provider even though a
                // particular playlist is valid. A plaintext M3U may surface
                // that as HTTP 400; preserve the real signal when it does.
                if (id == "" && ProviderCode(r) is 408 or 500 or 502 or 503 or 504) s.Retryable.Add(a);
            }
            if (id != "")
            {
                // Eligibility is rechecked before storing the id and again after the 300 ms pause,
                // so a playlist hidden in between is neither bound nor fetched.
                if (!Eligible(a)) return;
                s.Ids[a] = id;
                await Task.Delay(300, ct);
                if (!Eligible(a)) return;
                r = await Request(Resource(s, a, id), HttpMethod.Get, null, 131_072, ct);
            }
            // Without an id the provider's status comes from the registration error; otherwise it
            // is the relay's status for the resource fetch.
            var providerCode = id == "" ? ProviderCode(r) : r.Code;
            // A successful registration that returned no id is labelled INVALID RESPONSE, not
            // passed to Access.
            var code = id == "" && r.Code is >= 200 and <= 299 ? "INVALID RESPONSE" : Access(a.Xtream, providerCode, r.Text);
            // A playlist hidden during the check loses its fresh id and gets no line.
            if (!Eligible(a)) { s.Ids.Remove(a); return; }
            if (providerCode == 429) throttled.Add(a.Key);
            // Store only verified playlists. A throttle affects later rows only.
            if (code == "OK") s.Passed[a] = r.Ms;
            // Timings come from the last request made; relay telemetry is shown only when the
            // session enables it and the relay reported a value.
            CheckLine(s.Node.Name + " · " + Clean(a.Name) + ": " + code + " · HTTP " + r.Code +
                (providerCode == r.Code ? "" : " (provider " + providerCode + ")") + " · full route " + r.Ms + " ms · relay → IPTV " +
                (s.Telemetry && r.Up is not null ? r.Up + " ms" : "not reported") + " · VPN exit IP: " +
                (s.Telemetry && r.Exit is not null ? r.Exit : "not reported by relay"), a);
        }
        catch when (!ct.IsCancellationRequested)
        {
            // A failed registration request leaves the playlist eligible for on-demand
            // registration in EnsureBinding.
            if (registering) s.Retryable.Add(a);
            if (Eligible(a))
                CheckLine(s.Node.Name + " · " + Clean(a.Name) + ": UNREACHABLE · full route not measured", a);
        }
    }
    /// <summary>
    /// Builds the relay path for the id, with the id escaped. For example, Xtream id "a b" gives
    /// /v1/xtream/a%20b/api, followed by the extra parameters and the session parameters.
    /// </summary>
    internal static Uri Resource(Session s, RelayAccount a, string id, params (string K, string V)[] p)
        => s.Route("/v1/" + (a.Xtream ? "xtream" : "m3u") + "/" + E(id) + (a.Xtream ? "/api" : "/list"), p);

    /// <summary>
    /// Coalesces connect requests. A pending attempt is joined, or chained when a replacement is
    /// requested while connected. An existing connection is kept unless replaceActive is set.
    /// Otherwise a new attempt starts and is recorded.
    /// </summary>
    internal Task ConnectShared(string location, bool replaceActive = false)
    {
        lock (attemptGate)
        {
            if (attempt is { IsCompleted: false } pending)
            {
                return replaceActive && Connected ? AfterCleanup(pending, location) : pending;
            }
            if (Connected && !replaceActive) return Task.CompletedTask;
            return attempt = Connect(location, CancellationToken.None);
        }
    }

    private async Task AfterCleanup(Task previous, string location)
    {
        // A failed earlier attempt rethrows here, so the replacement connect is never started
        // after it.
        await previous.ConfigureAwait(false);
        await ConnectShared(location, replaceActive: true).ConfigureAwait(false);
    }

    internal Task? Pending
    {
        // Null once the latest attempt has finished.
        get { lock (attemptGate) return attempt is { IsCompleted: false } pending ? attempt : null; }
    }

    internal (string Node, long ClientMs, DateTimeOffset? Since, DateTimeOffset? Expiry) Metrics
    {
        // Defaults to empty values when no session is active.
        get { lock (sync) return active is { } s ? (s.Node.Name, s.ClientMs, s.Since, s.Expiry) : ("", 0, default(DateTimeOffset?), default(DateTimeOffset?)); }
    }

    internal void SetPlaybackActive(bool playing)
    {
        // Playback preempts only an automatic sample still running. It is cancelled and re-marked
        // due, so the monitor retries once playback stops. A manual sample has no AutomaticSpeed
        // source and is left running.
        lock (sync)
        {
            playbackHasPriority = playing;
            if (!playing || active is not { } session) return;
            var automatic = session.AutomaticSpeed;
            var sampling = session.Sampling;
            if (sampling is { IsCompleted: false } && automatic is { IsCancellationRequested: false })
            {
                session.AutomaticSpeedDue = true;
                automatic.Cancel();
            }
        }
    }
    // A manual Check must never overlap a matching download-speed sample.
    // Control actions still have ordering priority over background speeds.
    internal Task<double> MeasureSpeed(CancellationToken ct)
    {
        Session s;
        Task<double> sample;
        lock (sync)
        {
            // Detaching AutomaticSpeed means playback can no longer cancel a sample the user is
            // now waiting on. A running automatic sample is shared unless it is already being
            // cancelled; in that case a fresh sample without a priority token is started.
            s = active ?? throw new IOException("Connect first.");
            var automatic = s.AutomaticSpeed;
            var automaticStopping = automatic is { IsCancellationRequested: true };
            s.AutomaticSpeedDue = false;
            s.AutomaticSpeed = null;
            if (automaticStopping || s.Sampling is not { IsCompleted: false })
                s.Sampling = SampleSpeed(s, CancellationToken.None);
            // The caller's token only abandons the wait; the shared sample keeps running for other
            // waiters.
            sample = s.Sampling.WaitAsync(ct);
        }
        return sample;
    }

    /// <summary>
    /// Every 10 seconds this may start an automatic speed sample and then measures ping. It exits
    /// when the session is no longer active or its lifetime is cancelled.
    /// </summary>
    private async Task SampleAndMonitor(Session s)
    {
        try
        {
            while (!s.Lifetime.IsCancellationRequested)
            {
                CancellationTokenSource? automatic = null;
                Task<double>? sample = null;
                lock (sync)
                {
                    if (active != s) return;
                    // Samples only when no playback is active, one is due, and no other sample is
                    // in flight.
                    if (!playbackHasPriority && s.AutomaticSpeedDue &&
                        s.Sampling is not { IsCompleted: false })
                    {
                        s.AutomaticSpeedDue = false;
                        s.AutomaticSpeed = automatic = new CancellationTokenSource();
                        s.Sampling = sample = SampleSpeed(s, automatic.Token);
                    }
                }
                if (automatic is not null)
                {
                    // Cancellation by playback or session end is silent. Any other error,
                    // including the 18 s bound inside SampleSpeed, sets SpeedFailed while the
                    // session is still active.
                    try { await sample!; }
                    catch (OperationCanceledException) when (
                        automatic.IsCancellationRequested || s.Lifetime.IsCancellationRequested) { }
                    catch (Exception)
                    {
                        lock (sync)
                            if (active == s && !automatic.IsCancellationRequested)
                                s.SpeedFailed = true;
                        Changed?.Invoke();
                    }
                    finally
                    {
                        // MeasureSpeed may already have detached this source, so it is cleared
                        // only if it is still the session's.
                        lock (sync) if (s.AutomaticSpeed == automatic) s.AutomaticSpeed = null;
                        automatic.Dispose();
                    }
                }
                // The 10 s wait also throttles retries after a failed sample.
                await Task.Delay(TimeSpan.FromSeconds(10), s.Lifetime.Token);
                lock (sync)
                {
                    if (active != s) return;
                    // Timeout and service failure are transient unknowns. Retry
                    // on the next ordinary monitor period, but never overlap a
                    // deliberate Check or remove a known successful measurement.
                    if (s.Sampling is { IsCompleted: false }) continue;
                }
                long ping = 0;
                try
                {
                    // HEAD ping with no body read, so Ms is the round trip for the headers. A 404
                    // falls back to /health; any failure leaves the ping at 0.
                    var response = await Request(s.Route("/v1/diagnostics/ping"),
                        HttpMethod.Head, null, 0, s.Lifetime.Token);
                    if (response.Code == 404)
                        response = await Request(s.Route("/health"),
                            HttpMethod.Head, null, 0, s.Lifetime.Token);
                    if (response.Code is >= 200 and <= 299) ping = response.Ms;
                }
                catch (Exception) when (!s.Lifetime.IsCancellationRequested) { }
                // A result for a session that was replaced meanwhile is discarded.
                lock (sync) { if (active != s) return; s.ClientMs = ping; }
                Changed?.Invoke();
            }
        }
        catch (OperationCanceledException) when (s.Lifetime.IsCancellationRequested) { }
    }

    /// <summary>
    /// Downloads up to 2 MiB and returns Mbps. It is cancelled by session end, by the priority
    /// token, or after 18 seconds, whichever comes first.
    /// </summary>
    private async Task<double> SampleSpeed(Session s, CancellationToken priority)
    {
        using var life = CancellationTokenSource.CreateLinkedTokenSource(s.Lifetime.Token, priority);
        life.CancelAfter(TimeSpan.FromSeconds(18));
        // The tick value makes each request URL unique, so caches do not serve an earlier sample.
        using var req = new HttpRequestMessage(HttpMethod.Get, s.Route(
            "/v1/diagnostics/speed", ("bytes", "2097152"), ("n", Environment.TickCount64.ToString())))
        { Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };
        var sw = Stopwatch.StartNew();
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, life.Token);
        res.EnsureSuccessStatusCode();
        // A missing content type is accepted; any type other than octet-stream is rejected.
        var media = res.Content.Headers.ContentType?.MediaType;
        if (media is not null && !media.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Unexpected speed response");
        using var input = await res.Content.ReadAsStreamAsync(life.Token);
        var buf = new byte[32768]; int n, total = 0;
        while (total < 2_097_152 && (n = await input.ReadAsync(buf.AsMemory(0, Math.Min(buf.Length, 2_097_152 - total)), life.Token)) > 0) total += n;
        var expected = res.Content.Headers.ContentLength ?? total;
        // Total must equal the smaller of Content-Length and 2 MiB; without Content-Length any
        // non-empty read passes. A declared 1,000,000 bytes with 900,000 read throws.
        if (total == 0 || total != Math.Min(expected, 2_097_152)) throw new IOException("Incomplete speed sample.");
        // The stopwatch also covers the wait for headers. For example, 2,097,152 bytes in 2 s
        // gives 16,777,216 bits / 2 / 1,000,000 ≈ 8.39 Mbps; the 1 ms floor avoids division by
        // zero.
        var mbps = total * 8.0 / Math.Max(.001, sw.Elapsed.TotalSeconds) / 1_000_000;
        lock (sync)
        {
            // An automatic result that loses the race must not update the
            // displayed/cached measurement after a user-requested Check.
            priority.ThrowIfCancellationRequested();
            if (active != s) throw new IOException("Protected session changed.");
            s.Speed = mbps; s.SpeedFailed = false;
        }
        Changed?.Invoke();
        return mbps;
    }

    /// <summary>
    /// Per-account lifetimes are linked to the session lifetime, so clearing the map is enough once
    /// Close cancels that lifetime.
    /// </summary>
    private async Task Drop()
    {
        Session? a;
        lock (sync) { epoch++; a = active; active = null; accountLifetimes.Clear(); }
        if (a is not null) await Close(a);
    }
    internal bool CancelChecks()
    { lock (sync) {
        // Only aborts checks of an attempt that has not connected yet; returns false otherwise.
        if (active is not null || lifecycle is null || Status is not ("CHECKING" or "COMPARING")) return false;
        lifecycle.Cancel(); return true; } }
    internal void Cancel()
    {
        lock (sync)
        {
            if (lifecycle is not { } adapter) return;
            adapter.Cancel();
        }
    }
    /// <summary>
    /// Cancelling first lets an operation already holding `operations` finish promptly, so the wait
    /// below is not blocked by it.
    /// </summary>
    internal async Task Stop()
    {
        Cancel();
        await operations.WaitAsync();
        try
        {
            await Drop(); Phase("PAUSED"); Log("Session closed. Direct provider access remains disabled in this mode.");
        }
        finally { operations.Release(); }
    }
    /// <summary>
    /// Returns one linked token per playlist for the active session, created on first use. It
    /// throws when the playlist is hidden, no session is active, or `expected` is no longer the
    /// active session.
    /// </summary>
    internal CancellationToken AccountLifetime(RelayAccount a, Session? expected = null)
    { lock (sync) {
        if (!Eligible(a) || active is null || expected is not null && !ReferenceEquals(expected, active))
            throw new IOException("Playlist changed.");
        if (!accountLifetimes.TryGetValue(a, out var source))
            accountLifetimes[a] = source = CancellationTokenSource.CreateLinkedTokenSource(active.Lifetime.Token);
        return source.Token; } }
    /// <summary>
    /// Diffs the old and new playlist lists by equality. Removed playlists lose their lifetime, id,
    /// retry mark and timing. Added visible ones become retryable, so EnsureBinding can register
    /// them on demand.
    /// </summary>
    internal void ReplaceAccounts(IReadOnlyList<RelayAccount> old, IReadOnlyList<RelayAccount> current)
    {
        var removed = old.Except(current).ToArray();
        var added = current.Except(old).ToArray();
        var cancel = new List<CancellationTokenSource>();
        lock (sync)
        {
            UpdateScope();
            foreach (var a in removed)
            {
                if (accountLifetimes.Remove(a, out var source)) cancel.Add(source);
                active?.Ids.Remove(a);
                active?.Retryable.Remove(a);
                active?.Passed.Remove(a);
            }
            if (active is { } session)
                foreach (var a in added)
                    if (Eligible(a)) session.Retryable.Add(a);
        }
        // Tokens are cancelled after the lock is released, so their callbacks never run while
        // `sync` is held.
        foreach (var source in cancel) source.Cancel();
        Changed?.Invoke();
    }
    /// <summary>
    /// A playlist can be served when the live session already holds its id or may still register
    /// it.
    /// </summary>
    internal bool CanServe(RelayAccount a)
    { lock (sync) {
        var session = active;
        return session is not null && !session.Dead && !session.Lifetime.IsCancellationRequested &&
            Eligible(a) && (session.Ids.ContainsKey(a) || session.Retryable.Contains(a)); } }
    /// <summary>
    /// The fast path returns an existing id under the lock. Otherwise it waits for the session's
    /// registration slot, rechecks, registers once, and stores the id.
    /// </summary>
    internal async Task<(Session Session, string Id)> EnsureBinding(RelayAccount a, CancellationToken ct)
    {
        // Capture exactly one coherent generation. Its private lifetime remains
        // alive through this acquisition even if the shared service changes.
        Session? captured;
        lock (sync) {
            if (!CanServe(a)) throw new IOException("Protected route unavailable.");
            captured = active!;
            if (captured.Ids.TryGetValue(a, out var immediate)) return (captured, immediate);
        }
        var s = captured!;
        // Cancelled by the caller, by session end, or by removal of this playlist through
        // ReplaceAccounts.
        using var life = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime.Token, AccountLifetime(a, s));
        await s.Registration.WaitAsync(life.Token);
        // Hold the prior-generation slot through the bounded registration so a
        // disconnect cancels the child request and exactly one retry proceeds.
        bool attempted = false;
        // An attempt that finishes without cancellation removes the retry mark, whether it
        // succeeded or failed, so failures are not retried forever. A cancelled attempt stays
        // retryable. The slot is released in every case.
        try
        {
            lock (sync)
            {
                // Another waiter may have registered meanwhile, or the session may have been
                // replaced.
                if (!ReferenceEquals(active, s) || !Eligible(a))
                    throw new IOException("Protected route unavailable.");
                if (s.Ids.TryGetValue(a, out var immediate)) return (s, immediate);
                if (!s.Retryable.Contains(a)) throw new IOException("Protected registration unavailable.");
                attempted = true;
            }
            // A manual or physical-URL playlist is registered on demand.
            var panel = s.Panel?.OfType<JsonObject>().FirstOrDefault(p => V(p, "id") == a.Key);
            string id;
            if (panel is not null)
            {
                // Only the relay's compact panel match is trusted. Never send
                // a plaintext panel credential to convert a local IPTV URL.
                if ((bool?)panel["enabled"] == false || !V(panel, "type").Equals(a.Xtream ? "XTREAM" : "M3U", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Panel account unavailable.");
                // The panel path sends no credentials and uses the relay id, or the key as
                // fallback.
                id = V(panel, "relay_id"); if (id == "") id = a.Key;
            }
            else
            {
                // Registration gets a 40 s bound, longer than the 8 s used by Check.
                var r = await RegisterManual(s, a, life.Token, 40); Ok(r, "Registration");
                id = V(Json(r.Text), "id"); if (id == "") throw new IOException("Missing protected registration.");
            }
            lock (sync)
            {
                // A result that arrives after disconnect, cancellation or hiding is discarded
                // instead of being bound to a stale session.
                if (!ReferenceEquals(active, s) || s.Dead || life.IsCancellationRequested || !Eligible(a)) throw new IOException("Protected route changed.");
                s.Ids[a] = id;
            }
            Log("Protected registration recovered.", a);
            return (s, id);
        }
        finally { if (attempted && !life.IsCancellationRequested) lock (sync) s.Retryable.Remove(a); s.Registration.Release(); }
    }
    /// <summary>
    /// Synchronous lookup that never registers; throws unless a live session already holds an id
    /// for a visible playlist.
    /// </summary>
    internal (Session Session, string Id) Binding(RelayAccount a)
    { lock (sync) { if (active is not { Dead: false, Lifetime.IsCancellationRequested: false } s || !Eligible(a) || !s.Ids.TryGetValue(a, out var id)) throw new IOException("Protected route unavailable."); return (s, id); } }
    /// <summary>
    /// Finds the visible playlist by key and requires an existing binding; the returned token ends
    /// with the session or with playlist removal.
    /// </summary>
    internal (Uri Url, bool Xtream, CancellationToken Lifetime) DiagnosticAccount(string key)
    {
        var registered = Visible().FirstOrDefault(x => x.Key == key) ?? throw new IOException("Playlist is unavailable");
        var session = Binding(registered);
        return (Resource(session.Session, registered, session.Id), registered.Xtream,
            AccountLifetime(registered, session.Session));
    }
    /// <summary>
    /// Same result as DiagnosticAccount, but registers on demand through EnsureBinding.
    /// </summary>
    internal async Task<(Uri Url, bool Xtream, CancellationToken Lifetime)> DiagnosticAccountAsync(string key, CancellationToken ct)
    {
        var registered = Visible().FirstOrDefault(x => x.Key == key)
            ?? throw new IOException("Playlist is unavailable.");
        var session = await EnsureBinding(registered, ct);
        return (Resource(session.Session, registered, session.Id), registered.Xtream,
            AccountLifetime(registered, session.Session));
    }
    /// <summary>
    /// Exposes the shared client passed to the constructor.
    /// </summary>
    internal HttpClient Web => http;
}
