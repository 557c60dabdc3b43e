/*
 * Runs a small HTTP/1.1 server on a loopback port picked by the OS and relays GET and HEAD
 * requests to routes of a RelayCore session for each configured account. Callers get URLs on this
 * origin that carry a per-account password, or opaque SHA-256 tokens that the media table maps
 * back to the upstream URL, owning account, artwork or key flag, and session. Flow reads each
 * request, matches its path to an account and an upstream route, and checks that the binding is
 * still current. It then streams a rewritten M3U, strips an Xtream API JSON reply, relays a
 * 16-byte HLS key, rewrites an HLS manifest, or copies sniffed bytes. The media table is cleared
 * when a new session first registers, pruned when accounts change, and capped in size; the
 * mediaWrites lock guards it and its counters.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PrilaTra.Core;

namespace PrilaTra;

/// <summary>
/// Loopback-only gateway. It owns Origin exclusively, attaches the protected
/// route, and exposes neither account secrets nor signed provider URLs.
/// </summary>
internal sealed class RelayGateway : IDisposable
{
    /// <summary>
    /// Caps on the media table: all rows and artwork rows. Register drops artwork over either cap
    /// by returning "", but throws for non-artwork once MaxMedia is reached, which aborts the whole
    /// response.
    /// </summary>
    private const int MaxMedia = 300_000, MaxArtwork = 100_000;
    private readonly RelayCore core;
    /// <summary>
    /// Port 0 lets the OS choose a free loopback port; the constructor reads the chosen port into
    /// Origin after Start.
    /// </summary>
    private readonly TcpListener server = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Replacement passwords per account key. Keys without an entry fall back to ticket in
    /// PasswordFor. ReplaceAccounts writes a fresh value when an account changes, so every URL
    /// issued with the old password stops matching.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> credentials = new();
    /// <summary>
    /// Replaced as a whole dictionary by ReplaceAccounts rather than mutated. Being volatile,
    /// readers see the new reference, and Flow copies it into a local once per request.
    /// </summary>
    private volatile Dictionary<string, RelayAccount> accounts;
    /// <summary>
    /// 24 random bytes rendered as 48 uppercase hex characters. This is the default password for
    /// every account and the value of Password.
    /// </summary>
    private readonly string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    /// <summary>
    /// Keyed by the hex token that Register computes. The value records the owning account key,
    /// upstream URL, artwork flag, AES-128 key flag and registering session; Flow refuses entries
    /// whose session is no longer the account's current binding.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Account, string Url, bool Artwork, bool Key, RelayCore.Session Session)> media = new();
    /// <summary>
    /// Lock taken for every write to media together with mediaSize, artworkSize and the session
    /// switch in StartRegistration, so the counters stay equal to the row counts.
    /// </summary>
    private readonly object mediaWrites = new();
    /// <summary>
    /// Limits concurrent connections to 16. Serve waits on it before each accept, and Flow releases
    /// it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim slots = new(16);
    /// <summary>
    /// Caches the alias id that the upstream manual-session endpoint returns, per session and
    /// account key. aliasGate serializes creation so concurrent requests share one upstream call.
    /// </summary>
    private readonly ConcurrentDictionary<(RelayCore.Session Session, string Account), string> sectionAliases = new();
    private readonly SemaphoreSlim aliasGate = new(1);
    /// <summary>
    /// Row counts for media; artworkSize counts only artwork rows, which are included in mediaSize.
    /// </summary>
    private int mediaSize, artworkSize;
    /// <summary>
    /// mediaSession is the session whose registrations currently fill media. firstSession is
    /// written once, by CompareExchange from null, and AllowsNativeRows compares against it.
    /// </summary>
    private RelayCore.Session mediaSession, firstSession;

    internal RelayGateway(RelayCore c, IEnumerable<RelayAccount> rows)
    {
        // ToDictionary throws on duplicate account keys. Start(32) sets the pending-connection
        // backlog, and Serve starts without being awaited and runs until Dispose cancels shutdown.
        core = c; accounts = rows.ToDictionary(a => a.Key); server.Start(32);
        Origin = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port;
        Serve();
    }

    internal string PlaybackBlock(string key, string url)
    {
        if (core.InactiveSubscription) return "subscription-inactive";
        if (!core.Connected) return core.Pending == null ? "disconnected" : "connecting";
        if (!accounts.TryGetValue(key, out var account) || !core.CanServe(account)) return "account-unavailable";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !Same(u, new Uri(Origin))) return "unprotected-address";
        return null;
    }

    internal string Origin { get; }

    /// <summary>
    /// Maps a gateway media URL back to its upstream URL, but only for the given account. The path
    /// must have exactly five segments, /{password}/m/{token}/{hint}/{item}, with the account's
    /// current password and a non-artwork token owned by id. Any other input yields null.
    /// </summary>
    internal string FavoriteSourceAddress(string id, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.AbsoluteUri.StartsWith(Origin + "/", StringComparison.Ordinal)) return null;
        var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return path.Length == 5 && path[0] == PasswordFor(id) && path[1] == "m" && media.TryGetValue(path[2], out var r)
               && r.Account == id && !r.Artwork ? r.Url : null;
    }

    /// <summary>
    /// The shared default password, the same value PasswordFor returns for accounts that were never
    /// changed.
    /// </summary>
    internal string Password => ticket;
    internal string PasswordFor(string key) => credentials.GetValueOrDefault(key, ticket);
    internal void ReplaceAccounts(IReadOnlyList<RelayAccount> rows)
    {
        var next = rows.ToDictionary(a => a.Key);
        var previous = accounts;
        // Except relies on RelayAccount equality. A previous row that is missing from rows, either
        // removed or differing in a compared field, counts as changed; newly added keys do not.
        var changed = previous.Values.Except(rows).Select(a => a.Key).ToHashSet();
        // A new password invalidates every URL issued earlier for that key. This also runs for
        // removed keys.
        foreach (var key in changed) credentials[key] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        accounts = next; core.ReplaceAccounts(previous.Values.ToArray(), rows);
        // Counters drop only for entries that TryRemove actually removed, which keeps them
        // matching the table.
        lock (mediaWrites) foreach (var entry in media.Where(x => changed.Contains(x.Value.Account))) { if (media.TryRemove(entry.Key, out var r)) { mediaSize--; if (r.Artwork) artworkSize--; } }
        foreach (var key in sectionAliases.Keys.Where(k => changed.Contains(k.Account))) sectionAliases.TryRemove(key, out _);
    }

    /// <summary>
    /// Hash of key, URL, user and password joined by newlines, so it changes whenever any of them
    /// changes. Returns null for an unknown id.
    /// </summary>
    internal string HistoryScope(string id) => accounts.TryGetValue(id, out var account)
        ? ProtectedRecent.Hash(string.Join("\n", account.Key, account.Url, account.User, account.Pass)) : null;

    /// <summary>
    /// The resolver hands ProtectedRecent the owning account of a token, but only for non-artwork
    /// entries; artwork tokens and unknown tokens resolve to null.
    /// </summary>
    internal string HistoryRemote(string account, string value) => ProtectedRecent.PermittedRemote(value, Origin,
        PasswordFor(account), account, key => media.TryGetValue(key, out var reference) && !reference.Artwork ? reference.Account : null);

    internal bool StandardCatalogExport(string id) => accounts.TryGetValue(id, out var account)
        && (account.Xtream || LiveLogin.StandardExport(account.Url));

    /// <summary>
    /// For Xtream accounts the URL is passed as the second argument to LiveLogin.From, otherwise as
    /// the first. When no login can be built, server, user and password each become "".
    /// </summary>
    internal string StatusIdentity(string id) => accounts.TryGetValue(id, out var account)
        ? PlaylistStatusRoute.Hash(id, LiveLogin.From(account.Xtream ? "" : account.Url, account.Xtream ? account.Url : "", account.User, account.Pass)?.Server.AbsoluteUri ?? "",
                                   LiveLogin.From(account.Xtream ? "" : account.Url, account.Xtream ? account.Url : "", account.User, account.Pass)?.User ?? "",
                                   LiveLogin.From(account.Xtream ? "" : account.Url, account.Xtream ? account.Url : "", account.User, account.Pass)?.Pass ?? "")
        : null;

    internal string CacheScope(string key)
    {
        if (!accounts.TryGetValue(key, out var account)) return null;
        var login = LiveLogin.From(account.Xtream ? "" : account.Url, account.Xtream ? account.Url : "", account.User, account.Pass);
        // Null when the account is unknown or no login can be parsed from its fields.
        return login == null ? null : SectionDirectoryKey(key, login);
    }

    internal static string SectionDirectoryKey(string key, LiveLogin l) => key + "|" + l.Server.AbsoluteUri + "|" + l.User + "|" + l.Pass;

    /// <summary>
    /// For accounts with a parsable login, returns a login that points at this gateway, with the
    /// account key as user name and the gateway password. Xtream-style clients therefore call
    /// player_api.php and the stream routes here, and Flow translates those calls.
    /// </summary>
    internal LiveLogin SectionLogin(string key) => accounts.TryGetValue(key, out var account)
        && LiveLogin.From(account.Xtream ? "" : account.Url, account.Xtream ? account.Url : "", account.User, account.Pass) != null
        ? new LiveLogin(new Uri(Origin + "/"), key, PasswordFor(key))
        : null;

    private async Task<string> SectionAlias(RelayAccount a, RelayCore.Session s, string bound, CancellationToken ct)
    {
        // Xtream accounts already have a bound value and need no alias.
        if (a.Xtream) return bound;
        if (SectionLogin(a.Key) == null) throw new IOException("No Xtream catalog for this playlist.");
        // ct is replaced by a linked token, so the upstream call also stops when the account's
        // lifetime for this session ends.
        using var alive = CancellationTokenSource.CreateLinkedTokenSource(ct, core.AccountLifetime(a, s)); ct = alive.Token;
        var key = (s, a.Key);
        // Fast path without the gate; the lookup is repeated under aliasGate because another
        // caller may have stored the alias meanwhile.
        if (sectionAliases.TryGetValue(key, out var existing)) return existing;
        await aliasGate.WaitAsync(ct);
        try
        {
            // The session is checked before and after the post, so an alias is never cached for a
            // session that has been replaced.
            if (!ReferenceEquals(s, core.Binding(a).Session)) throw new IOException("Protected session changed");
            if (sectionAliases.TryGetValue(key, out var raced)) return raced;
            // Server, user and password here come from the account URL alone.
            var l = LiveLogin.From(a.Url, "", "", "");
            using var req = new HttpRequestMessage(HttpMethod.Post, s.Route("/v1/manual/session"))
            { Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { type = "XTREAM", server = l!.Server.AbsoluteUri.TrimEnd('/'), username = l.User, password = l.Pass }),
                                          Encoding.UTF8, "application/json") };
            using var reply = await core.Web.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // LoadIntoBufferAsync(65536) caps the buffered reply at 64 KiB; a larger body throws
            // instead of being parsed.
            reply.EnsureSuccessStatusCode(); await reply.Content.LoadIntoBufferAsync(65536).WaitAsync(ct);
            // A missing or null "id" becomes "", which the next line rejects.
            var alias = JsonNode.Parse(await reply.Content.ReadAsStringAsync(ct))?["id"]?.ToString() ?? "";
            if (alias == "" || !ReferenceEquals(s, core.Binding(a).Session)) throw new IOException("No protected category binding");
            // Each new insert prunes aliases whose session lifetime has ended.
            foreach (var stale in sectionAliases.Keys.Where(x => x.Session.Lifetime.IsCancellationRequested)) sectionAliases.TryRemove(stale, out _);
            return sectionAliases[key] = alias;
        }
        finally { aliasGate.Release(); }
    }

    internal async Task<LiveMap> DirectoryFor(string account, CancellationToken ct)
    {
        // The indexer throws for an unknown account key. EnsureBinding supplies the session and
        // the bound value used for the resource or alias.
        var a = accounts[account]; var (s, bound) = await core.EnsureBinding(a, ct);
        // One linked token covers the caller, session and account lifetimes, plus a 30-second cap
        // on the whole directory read.
        using var life = CancellationTokenSource.CreateLinkedTokenSource(ct, s.Lifetime.Token, core.AccountLifetime(a, s)); life.CancelAfter(TimeSpan.FromSeconds(30)); var tok = life.Token;
        // Accounts without a section login read their bound playlist resource and parse it as M3U.
        if (SectionLogin(account) == null) return LiveMap.FromM3u(await LiveDirectory.Read(RelayCore.Resource(s, a, bound), tok, core.Web));
        var alias = await SectionAlias(a, s, bound, tok);
        async Task<string> get(string tag) => await LiveDirectory.Read(s.Route("/v1/xtream/" + Uri.EscapeDataString(alias) + "/api", ("action", tag)), tok, core.Web);
        // Categories and streams are fetched one after the other through the alias's Xtream API
        // route, then combined.
        var categories = await get("get_live_categories"); var streams = await get("get_live_streams"); return LiveMap.Parse(categories, streams);
    }

    /// <summary>
    /// Accounts with a section login get a get.php URL on this origin. Other accounts get the
    /// /{password}/{key}/list.m3u address from Playlist, and Flow serves both.
    /// </summary>
    internal string ImportUrl(RelayAccount a) => SectionLogin(a.Key) != null
        ? Origin + "/get.php?username=" + Uri.EscapeDataString(a.Key) + "&password=" + PasswordFor(a.Key) + "&type=m3u_plus&output=mpegts" : Playlist(a);

    /// <summary>
    /// False when there is no catalog session. Otherwise CompareExchange stores the catalog session
    /// if firstSession is still null, so the result is true only when the catalog session is the
    /// first session ever recorded.
    /// </summary>
    internal bool AllowsNativeRows => core.CatalogSession is { } catalog ? ReferenceEquals(Interlocked.CompareExchange(ref firstSession, catalog, null) ?? catalog, catalog) : false;

    internal string Playlist(RelayAccount a) => Origin + "/" + PasswordFor(a.Key) + "/" + Uri.EscapeDataString(a.Key) + "/list.m3u";

    private async Task Serve()
    {
        try
        {
            // A slot is taken before each accept, so at most 16 Flow calls run at once. A failed
            // accept returns its slot before the exception ends the loop.
            while (!shutdown.IsCancellationRequested)
            {
                await slots.WaitAsync(shutdown.Token);
                TcpClient client;
                try { client = await server.AcceptTcpClientAsync(shutdown.Token); }
                catch { slots.Release(); throw; }
                // Flow is not awaited, so connections are handled concurrently; Flow releases the
                // slot itself.
                _ = Flow(client);
            }
        }
        catch when (shutdown.IsCancellationRequested) { }
    }

    internal string PublicArt(string account, string address)
    {
        // Native clients and the public metadata resolver may use only keyless,
        // credential-free poster files. Never expose the protected provider
        // prefix (/live/user/pass/...), whether as a relative row or absolute URL.
        if (!core.Connected || !accounts.TryGetValue(account, out var a) || !Uri.TryCreate(address, UriKind.Absolute, out var provider)
            || provider.Scheme is not ("http" or "https") || provider.IsLoopback || provider.UserInfo != "" || provider.Fragment != "") return "";
        // Requests to the active provider already carry playlist credentials,
        // including plain-HTTP M3U sources. Only request-free poster files may
        // cross untrusted-image hosts through the public bridge.
        if (!(Uri.TryCreate(a.Url, UriKind.Absolute, out var source) && Same(source, provider))
            && ArtworkMetadata.PublicPoster(address) == "") return "";
        // An IOException from registration, such as a session change, turns into "" rather than
        // failing the caller.
        try { return Register(a, address, true); } catch (IOException) { return ""; }
    }

    internal string ArtworkKey(string address)
    {
        // Accepts only URLs on this origin with no user info and no query.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || !Same(uri, new Uri(Origin)) || uri.UserInfo != "" || uri.Query != "") return null;
        var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Returns the token only for an artwork entry whose first path segment equals the owning
        // account's current password; otherwise null.
        return path.Length == 5 && path[1] == "m" && media.TryGetValue(path[2], out var r) && path[0] == PasswordFor(r.Account) && r.Artwork ? path[2] : null;
    }

    /// <summary>
    /// Snapshot taken when a batch of registrations starts. Access is the password at that moment,
    /// and CheckRegistration compares it later to detect a change.
    /// </summary>
    private sealed record Registration(RelayAccount Account, RelayCore.Session Session, string Access, Uri ArtworkBase);

    private Registration StartRegistration(RelayAccount account, RelayCore.Session session, bool artwork = true)
    {
        // The volatile read skips the lock while the session has not changed. On a switch, the
        // first registration for the new session clears every account's rows and counters, so
        // tokens from an earlier session stop resolving.
        if (!ReferenceEquals(Volatile.Read(ref mediaSession), session)) lock (mediaWrites)
        {
            // The switch happens only if the session is still the account's binding.
            if (!ReferenceEquals(core.Binding(account).Session, session)) throw new IOException("Protected session changed.");
            if (!ReferenceEquals(mediaSession, session))
            { Interlocked.CompareExchange(ref firstSession, session, null); media.Clear(); mediaSize = artworkSize = 0; Volatile.Write(ref mediaSession, session); }
        }
        if (!artwork) return new(account, session, PasswordFor(account.Key), null);
        // The artwork base is the provider server from the parsed login, or the account URL itself
        // for M3U accounts when no login parses. Register uses it to resolve relative artwork
        // paths.
        var login = LiveLogin.From(account.Xtream ? "" : account.Url, account.Xtream ? account.Url : "", account.User, account.Pass);
        Uri artworkBase = login?.Server;
        if (artworkBase == null && !account.Xtream) Uri.TryCreate(account.Url, UriKind.Absolute, out artworkBase);
        return new(account, session, PasswordFor(account.Key), artworkBase);
    }

    private void CheckRegistration(Registration registration, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Throws when the binding session or the account password differs from the snapshot.
        // Streaming writers call it between chunks, so output stops partway once anything changes.
        if (!ReferenceEquals(core.Binding(registration.Account).Session, registration.Session) || PasswordFor(registration.Account.Key) != registration.Access)
            throw new IOException("Protected source changed.");
    }

    /// <summary>
    /// Convenience overload that opens a batch for the account's current binding session.
    /// </summary>
    private string Register(RelayAccount a, string url, bool art = false, bool hlsKey = false) => Register(StartRegistration(a, core.Binding(a).Session, art), url, art, hlsKey);
    private string Register(Registration batch, string url, bool art = false, bool hlsKey = false)
    {
        var account = batch.Account; var session = batch.Session;
        // Artwork goes through ArtworkMetadata.Value, resolved against the session node for "/v1/"
        // paths and against the artwork base otherwise. For other URLs, root-relative paths
        // resolve against the node base, while protocol-relative "//" paths are left as they are.
        if (art) url = ArtworkMetadata.Value(url, url.StartsWith("/v1/", StringComparison.Ordinal) ? session.Node.Base : batch.ArtworkBase);
        else if (url.StartsWith('/') && !url.StartsWith("//")) url = new Uri(session.Node.Base, url).AbsoluteUri;
        // Only absolute http or https URLs without user info can be registered; anything else
        // returns "".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.UserInfo != "") return "";
        // A sealed reference is rewritten to the canonical /v1/media?r= form on the node base, so
        // equal references hash to the same token whatever host they were written with.
        if (SealedRef(u, out var sealedRef)) { u = new Uri(session.Node.Base, "/v1/media?r=" + Uri.EscapeDataString(sealedRef)); url = u.AbsoluteUri; }
        var trusted = Same(u, session.Node.Base); var args = Args(u);
        // Non-artwork URLs must sit on the node base with an allowed path. Foreign or disallowed
        // artwork is accepted only when the session offers a bridge.
        if (!trusted || !Allowed(u.AbsolutePath)) { if (!art || !session.Bridge) return ""; }
        // Bind each protected row to the account and provider implied by the URL.
        // Otherwise content would fetch with one credential while passing Origin.
        var access = batch.Access;
        // The token is a 64-character SHA-256 hex of password, catalog generation, account key,
        // kind tag and URL. The tag is "AES-128" for keys, otherwise "True" or "False" from the
        // artwork flag. The same URL therefore maps to one token within a generation, while a new
        // password or generation yields new tokens.
        var token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(access + "\n" + session.CatalogGeneration + "\n" + account.Key + "\n" + (hlsKey ? "AES-128" : art.ToString()) + "\n" + url)));
        // The lock is skipped when the token already exists for this same session.
        if (!media.TryGetValue(token, out var previous) || !ReferenceEquals(previous.Session, session))
        {
            lock (mediaWrites)
            {
                // Rechecked under the lock: gateway running, session alive, account row still
                // equal to the batch's row, and password unchanged.
                if (shutdown.IsCancellationRequested || session.Lifetime.IsCancellationRequested
                    || !accounts.TryGetValue(account.Key, out var current) || current != account || PasswordFor(account.Key) != access)
                    throw new IOException("Protected source changed.");
                // Counters grow only for new tokens. Overwriting a row left by an older session
                // keeps the counts.
                if (!media.ContainsKey(token))
                {
                    if (art && (artworkSize >= MaxArtwork || mediaSize >= MaxMedia)) return "";
                    if (mediaSize >= MaxMedia) throw new InvalidDataException("Protected media catalog exceeds the session limit.");
                    mediaSize++; if (art) artworkSize++;
                }
                media[token] = (account.Key, url, art, hlsKey, session);
            }
        }
        // Preserve semantic categories so the native shell can route the
        // exposed playlist URL back to VOD/Series.
        var hint = args.GetValueOrDefault("kind")?.ToLowerInvariant() switch { "movie" or "movies" => "movie", "series" or "episode" => "series", "live" => "live", _ => "item" };
        var ext = args.GetValueOrDefault("ext") ?? "";
        // Extensions must be one to eight letters or digits: "ts" is kept, while "m3u8-x" is
        // dropped.
        if (!Regex.IsMatch(ext, "^[A-Za-z0-9]{1,8}$")) ext = "";
        var item = art ? "" : LiveMap.Id(u.AbsoluteUri);
        // Produces Origin/{password}/m/{token}/{hint}/{item}[.ext], the five-segment shape Flow
        // and ArtworkKey recognise. Artwork always uses "media" as its item segment.
        return Origin + "/" + access + "/m/" + token + "/" + hint + "/" + (item == "" ? "media" : item) + (ext == "" ? "" : "." + ext);
    }

    private static bool SealedRef(Uri u, out string value)
    {
        // Accepts only the path /v1/media with an r argument of 39 to 16384 URL-safe characters
        // and no fragment or user info. The host is not checked here.
        value = ""; if (u.AbsolutePath != "/v1/media" || u.Fragment != "" || u.UserInfo != "" || !Args(u).TryGetValue("r", out var v) || !Regex.IsMatch(v, "^[A-Za-z0-9_-]{39,16384}$")) return false; value = v; return true;
    }
    /// <summary>
    /// Compares scheme, IDN host and port only; path and query are ignored.
    /// </summary>
    private static bool Same(Uri x, Uri y) => x.Scheme == y.Scheme && x.IdnHost == y.IdnHost && x.Port == y.Port;
    /// <summary>
    /// For example, "/v1/m3u/abc/stream" and "/v1/xtream/x.y/timeshift" pass, but
    /// "/v1/xtream/a/b/stream" fails because the alias segment cannot contain '/'.
    /// </summary>
    private static bool Allowed(string p) => p == "/v1/media" || Regex.IsMatch(p, "^/v1/(m3u|xtream)/[a-zA-Z0-9_.%~-]+/(stream|timeshift)$");
    /// <summary>
    /// Builds the upstream route for a stored URL at request time, through the given session.
    /// </summary>
    private static Uri MediaRoute(RelayCore.Session s, Uri u, bool art)
    {
        if (SealedRef(u, out var r)) return s.Route("/v1/media", ("r", r));
        // Trusted, allowed paths keep their query arguments except client, zt and zs.
        if (Same(u, s.Node.Base) && Allowed(u.AbsolutePath)) return s.Route(u.AbsolutePath, Args(u).Where(x => x.Key is not ("client" or "zt" or "zs")).Select(x => (x.Key, x.Value)).ToArray());
        if (!art || !s.Bridge) throw new IOException();
        // Foreign artwork goes through the bridge as base64url of the absolute URL, with padding
        // removed, '+' turned to '-' and '/' turned to '_'. Non-artwork foreign URLs throw on the
        // line above.
        var target = Convert.ToBase64String(Encoding.UTF8.GetBytes(u.AbsoluteUri)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return s.Route("/v1/media/bridge", ("u64", target));
    }

    private static readonly byte[] ChunkEnd = "\r\n"u8.ToArray(), LastChunk = "0\r\n\r\n"u8.ToArray(); // HTTP/1.1 chunk framing

    // Gigantic Xtream M3Us must not be serialized into a single .NET string.
    // Stream line-by-line, register one opaque URL at a time, and emit chunked
    // HTTP. TCP backpressure naturally bounds the one small line buffer.
    private async Task WriteM3u(Stream dest, StreamReader input, Registration batch, CancellationToken ct)
    {
        // The output starts with the "#EXTM3U" header. info holds the pending EXTINF line and
        // extGroup the last EXTGRP line seen after it; skipped counts URLs that could not be
        // registered.
        StringBuilder output = new("#EXTM3U\n"); int skipped = 0, rows = 0; string info = "", extGroup = "";
        async Task Flush()
        {
            // The registration is checked before every chunk, even an empty one, so a session or
            // password change stops the stream.
            CheckRegistration(batch, ct); if (output.Length == 0) return;
            var body = Encoding.UTF8.GetBytes(output.ToString()); output.Clear();
            // Chunk size in hex, so a 300-byte body is announced as "12C\r\n".
            await dest.WriteAsync(Encoding.ASCII.GetBytes(body.Length.ToString("X") + "\r\n"), ct);
            await dest.WriteAsync(body, ct); await dest.WriteAsync(ChunkEnd, ct);
        }
        while (await input.ReadLineAsync(ct) is { } line)
        {
            var trim = line.Trim();
            if (trim.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            { if (info != "") throw new InvalidDataException("Incomplete playlist entry."); info = ArtworkMetadata.M3u(trim); extGroup = ""; continue; }
            // EXTGRP is only taken after an EXTINF; trim[8..] drops the "#EXTGRP:" prefix.
            if (info != "" && trim.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase))
            { extGroup = trim[8..].Trim(); continue; }
            if (trim.StartsWith('#') || trim == "") continue;
            // A blocked URL also drops its pending EXTINF and group. Every 256th skip rechecks the
            // registration, so long blocked runs still notice a change.
            var url = Register(batch, trim); if (url == "") { if ((++skipped & 255) == 0) CheckRegistration(batch, ct); info = ""; extGroup = ""; continue; }
            // A URL line without a preceding EXTINF is registered but not written out.
            if (info == "") continue;
            // Keep player-relevant EXTINF attributes from old and new conventions.
            int split = -1; char quote = '\0';
            // Finds the first comma outside quotes, so group-title="A, B" does not split off the
            // name early.
            for (int i = 0; i < info.Length; i++)
            {
                char ch = info[i];
                if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch is '"' or '\'') quote = ch;
                else if (ch == ',') { split = i; break; }
            }
            // Without a comma the name is "Channel".
            var name = Clean(split >= 0 ? info[(split + 1)..] : "Channel"); var left = split < 0 ? info : info[..split];
            // Only an unsigned duration matches; "#EXTINF:3600.5 ..." keeps 3600.5, while
            // "#EXTINF:-1" falls back to "-1".
            var duration = Regex.Match(left, @"^#EXTINF:\s*([0-9]{1,8}(?:\.[0-9]{1,4})?)(?=\s|$)", RegexOptions.IgnoreCase);
            output.Append("#EXTINF:").Append(duration.Success ? duration.Groups[1].Value : "-1"); var inline = "";
            // Only these attributes survive; all others are dropped. group-title is held back for
            // the end, type-like attributes keep only the listed values, and tvg-logo is
            // registered as artwork, which can become "".
            foreach (Match m in Regex.Matches(left, @"(?<k>tvg-logo|group-title|tvg-id|tvg-name|media-kind|media-type|tvg-type|stream-type|type)\s*=\s*(?<q>[""'])(?<v>.*?)\k<q>", RegexOptions.IgnoreCase))
            {
                var key = m.Groups["k"].Value.ToLowerInvariant(); var value = m.Groups["v"].Value;
                if (key == "group-title") { inline = value; continue; }
                if (key is "media-kind" or "media-type" or "tvg-type" or "stream-type" or "type")
                { value = value.Trim().ToLowerInvariant(); if (value is not ("live" or "film" or "tv" or "linear" or "series" or "tvshow" or "movies" or "episode" or "movie" or "vod")) continue; }
                if (key == "tvg-logo") value = Register(batch, value, true);
                output.Append(' ').Append(key).Append("=\"").Append(Clean(value)).Append('"');
            }
            // Derive a catalog-only series scope when a provider omits it while its
            // episode URL still contains the stable Xtream SERIES_ID token.
            var parent = SeriesParent.Url(trim); if (parent == "") parent = SeriesParent.Header(left);
            if (parent != "") output.Append(" series-id=\"").Append(parent).Append('"');
            // Keep only the channel's own EXTINF group-title. If absent, use any
            // immediately preceding EXTGRP row after the EXTINF attributes.
            if (string.IsNullOrWhiteSpace(inline)) inline = extGroup;
            // The inline group-title wins; extGroup is used only when that is blank.
            if (inline != "") output.Append(" group-title=\"").Append(Clean(inline)).Append('"');
            output.Append(',').AppendLine(name).AppendLine(url);
            // The first row is flushed right away so the client gets bytes early; after that,
            // output is sent in chunks of about 32768 characters.
            if (++rows == 1 || output.Length >= 32768) await Flush();
            info = ""; extGroup = "";
        }
        // Headers are already sent at this point, so a trailing EXTINF with no URL leaves the
        // client with a chunked body that has no final chunk.
        if (info != "") throw new InvalidDataException("Incomplete playlist.");
        await Flush(); if (skipped > 0) core.Notice("Catalog contained unmapped stream addresses. Those entries were blocked.");
        // The zero-length last chunk is sent only after one final registration check.
        CheckRegistration(batch, ct); await dest.WriteAsync(LastChunk, ct);
    }

    private void Sanitize(JsonNode node, Registration batch, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Keys are copied with ToArray because the object is modified while looping. server_info
        // is replaced by an object holding only its timezone, and only when it has at most 80
        // allowed characters.
        if (node is JsonObject o) foreach (var key in o.Select(k => k.Key).ToArray()) { var v = o[key]; var k = key.ToLowerInvariant(); if (k == "server_info") { var tz = v is JsonObject so ? so["timezone"]?.ToString() ?? "" : ""; o[key] = new JsonObject { ["timezone"] = tz.Length <= 80 && Regex.IsMatch(tz, @"^[A-Za-z0-9/_+. -]*$") ? tz : "" }; continue; } // never return credentials/network internals
            // Fields naming direct sources, stream URLs, credentials or the EPG URL are removed
            // outright.
            if (k is "direct_source" or "stream_url" or "custom_sid" or "play_url" or "password" or "username" or "epg_url") o.Remove(key);
            else if (ArtworkMetadata.Field(k)) { if (v is JsonValue jv && jv.TryGetValue<string>(out var image)) o[key] = Register(batch, image, true); else if (v is JsonArray images) for (int i = 0; i < images.Count; i++) images[i] = images[i] is JsonValue value && value.TryGetValue<string>(out var entry) ? Register(batch, entry, true) : ""; else o[key] = ""; }
            else if (v is JsonValue jv && jv.TryGetValue<string>(out var s) && Regex.IsMatch(s, @"(?i)^(?:https?|rtsp|rtmp|file|ftp)://")) o[key] = "";
            else Sanitize(v, batch, ct);
        }
        else if (node is JsonArray a) for (int i = 0; i < a.Count; i++) if (a[i] is JsonValue jv && jv.TryGetValue<string>(out var s) && Regex.IsMatch(s, @"(?i)^(?:https?|rtsp|rtmp|file|ftp)://")) a[i] = ""; else Sanitize(a[i], batch, ct);
    }

    private static bool HlsIdentityKey(string tag)
    {
        // Accepts only key tags of these two kinds.
        if (!tag.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal) && !tag.StartsWith("#EXT-X-SESSION-KEY:", StringComparison.Ordinal)) return false;
        string method = null, format = null;
        foreach (Match m in Regex.Matches(tag[(tag.IndexOf(':') + 1)..], @"(?:^|,)([A-Z0-9-]+)=(""[^""]*""|[^,]*)"))
        {
            var value = m.Groups[2].Value.Trim('"');
            if (m.Groups[1].Value == "METHOD") method = value;
            if (m.Groups[1].Value == "KEYFORMAT") format = value;
        }
        // True when METHOD is AES-128 and KEYFORMAT is missing or "identity". For example,
        // METHOD=AES-128,URI="k" gives true, while METHOD=SAMPLE-AES gives false.
        return method == "AES-128" && format is null or "identity";
    }

    private static async Task Header(Stream dest, int status, string fields, CancellationToken ct)
    {
        // Every response closes the connection and forbids caching. Each entry in fields must end
        // in CRLF, and the final CRLF closes the header block.
        var h = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Response\r\nConnection: close\r\nCache-Control: no-store\r\n{fields}\r\n");
        await dest.WriteAsync(h, ct);
    }
    private static async Task TextOut(Stream dest, string text, string type, bool head, CancellationToken ct)
    {
        // Sends Content-Length from the UTF-8 byte count; the body is skipped for HEAD.
        var b = Encoding.UTF8.GetBytes(text); await Header(dest, 200, "Content-Type: " + type + "\r\nContent-Length: " + b.Length + "\r\n", ct);
        if (!head) await dest.WriteAsync(b, ct);
    }
    /// <summary>
    /// Removes line breaks and turns double quotes into single ones, so values cannot break EXTINF
    /// quoting or add lines.
    /// </summary>
    private static string Clean(string s) => s.Replace("\r", "").Replace("\n", "").Replace("\"", "'");
    private static bool LooksLikeText(ReadOnlySpan<byte> b)
    {
        // Binary payloads almost always carry control bytes other than tab, CR and LF.
        foreach (var x in b) if (x < 32 && x is not (9 or 10 or 13)) return false;
        return true;
    }
    /// <summary>
    /// For repeated keys the first value wins, and a key without '=' gets "". For example,
    /// "?a=1&amp;a=2&amp;b" gives a=1 and b="".
    /// </summary>
    private static Dictionary<string, string> Args(Uri u) => u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Split('=', 2)).GroupBy(x => Uri.UnescapeDataString(x[0]), x => Uri.UnescapeDataString(x.ElementAtOrDefault(1) ?? "")).ToDictionary(g => g.Key, g => g.First());

    private async Task Flow(TcpClient socket)
    {
        // Records whether a status line has been written; the catch sends 503 only when it has
        // not.
        bool sent = false;
        using var _ = socket;
        // Headers must arrive within 8 seconds; the same token later covers routing with a new
        // limit.
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token); bound.CancelAfter(8000);
        try
        {
            socket.NoDelay = true; var io = socket.GetStream(); var hdr = new byte[16384]; int n = 0;
            // Reads until CRLFCRLF or until the 16384-byte buffer is full; a closed connection
            // before that ends the request silently.
            while (n < hdr.Length)
            { int count = await io.ReadAsync(hdr.AsMemory(n), bound.Token); if (count == 0) return; n += count; if (hdr.AsSpan(0, n).IndexOf("\r\n\r\n"u8) >= 0) break; }
            // The request line must have three parts, use GET or HEAD, and start with a single
            // '/'. A Host header must equal this origin's authority, so requests that name any
            // other host are refused.
            var lines = Encoding.ASCII.GetString(hdr, 0, n).Split("\r\n"); var req = lines[0].Split(' '); if (req.Length != 3 || req[0] is not ("GET" or "HEAD") || !req[1].StartsWith('/') || req[1].StartsWith("//") || !lines.Any(l => l.Equals("Host: " + new Uri(Origin).Authority, StringComparison.OrdinalIgnoreCase))) throw new IOException();
            // CancelAfter restarts the timer, giving 45 seconds from here for routing and binding.
            bound.CancelAfter(TimeSpan.FromSeconds(45)); var u = new Uri(Origin + req[1]); var path = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries); var q = Args(u);
            bool head = req[0] == "HEAD", list = false, api = false, art = false, hlsKey = false; Uri remote = null;
            // One snapshot of accounts is used for the whole request.
            var accs = accounts;
            RelayAccount account;
            RelayCore.Session selected;
            // Registered media path. The password must be the owning account's current one, and
            // the entry's session must still be that account's binding.
            if (path.Length == 5 && path[1] == "m" && media.TryGetValue(path[2], out var entry) && path[0] == PasswordFor(entry.Account))
            {
                // An account removed since registration makes the indexer throw, which the catch
                // turns into a 503.
                account = accs[entry.Account]; var current = core.Binding(account).Session;
                if (!ReferenceEquals(current, entry.Session)) throw new IOException("Protected media expired.");
                selected = current; art = entry.Artwork; hlsKey = entry.Key; remote = MediaRoute(current, new(entry.Url), art);
            }
            else if (path.Length == 3 && path[0] == PasswordFor(path[1]) && path[2] == "list.m3u")
            {
                // Gateway M3U list for an account, relayed from its bound resource.
                account = accs[path[1]]; var (current, url) = await core.EnsureBinding(account, bound.Token); selected = current; remote = RelayCore.Resource(current, account, url); list = true;
            }
            else if (path.Length == 1 && path[0] == "get.php" && q.GetValueOrDefault("password") == PasswordFor(q.GetValueOrDefault("username") ?? ""))
            {
                account = accs[q["username"]]; var (current, url) = await core.EnsureBinding(account, bound.Token); selected = current;
                if (account.Xtream) throw new IOException(); remote = RelayCore.Resource(current, account, url); list = true;
            }
            else if (path.Length == 1 && path[0] == "player_api.php" && q.GetValueOrDefault("password") == PasswordFor(q.GetValueOrDefault("username") ?? ""))
            {
                // Xtream API call through the alias. Only the listed query arguments are
                // forwarded, so credentials or other parameters in the request are dropped.
                account = accs[q["username"]]; var (current, boundUrl) = await core.EnsureBinding(account, bound.Token); selected = current;
                var alias = await SectionAlias(account, current, boundUrl, bound.Token);
                remote = current.Route("/v1/xtream/" + Uri.EscapeDataString(alias) + "/api", q.Where(p => p.Key is "action" or "series_id" or "vod_id" or "category_id" or "stream_id" or "limit")
                    .Select(p => (p.Key, p.Value)).ToArray());
                api = true;
            }
            else if (path.Length == 4 && path[0] is "live" or "movie" or "series" && path[2] == PasswordFor(path[1]))
            {
                // Xtream stream path /{kind}/{account}/{password}/{id}.{ext}.
                account = accs[path[1]]; var (current, boundUrl) = await core.EnsureBinding(account, bound.Token); selected = current;
                var last = Regex.Match(path[3], @"^([a-zA-Z0-9_-]+)\.([a-zA-Z0-9]{1,8})$");
                if (!last.Success) throw new IOException();
                var alias = await SectionAlias(account, current, boundUrl, bound.Token);
                // "movie" becomes kind "movies", so /movie/acc/pw/123.mkv becomes kind=movies,
                // id=123, ext=mkv.
                remote = current.Route("/v1/xtream/" + Uri.EscapeDataString(alias) + "/stream", ("kind", path[0] == "movie" ? "movies" : path[0]), ("id", last.Groups[1].Value), ("ext", last.Groups[2].Value));
            }
            else if (path.Length == 6 && path[0] == "timeshift" && path[2] == PasswordFor(path[1]))
            {
                account = accs[path[1]]; var (current, boundUrl) = await core.EnsureBinding(account, bound.Token); selected = current;
                var alias = await SectionAlias(account, current, boundUrl, bound.Token);
                // duration / start: yyyy-MM-dd:HH-mm / id.ts
                if (!Regex.IsMatch(path[3], @"^[0-9]{1,5}$") || !Regex.IsMatch(path[4], @"^\d{4}-\d{2}-\d{2}:\d{2}-\d{2}$") || !Regex.IsMatch(path[5], @"^\d+\.ts$")) throw new IOException();
                // path[5][..^3] removes ".ts", so "55.ts" becomes id 55.
                remote = current.Route("/v1/xtream/" + Uri.EscapeDataString(alias) + "/timeshift",
                    ("duration", path[3]), ("start", path[4]), ("id", path[5][..^3]));
            }
            else throw new IOException();
            // Rechecked after the awaits above, because the binding can change while they run.
            var session = core.Binding(account).Session; if (!ReferenceEquals(session, selected)) throw new IOException("Protected route changed.");
            // Cancels on shutdown, session end or account lifetime end, with no time limit, so
            // media may keep streaming.
            using var life = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token, session.Lifetime.Token, core.AccountLifetime(account, session));
            // First-byte timeout only. Media streams remain long-lived after response headers.
            using var initial = CancellationTokenSource.CreateLinkedTokenSource(life.Token); initial.CancelAfter(30000);
            using var req2 = new HttpRequestMessage(head ? HttpMethod.Head : HttpMethod.Get, remote);
            // Range is forwarded only for plain media, not for lists, API calls or keys, and only
            // as a single bytes range; a matching If-Range is passed along with it.
            var rg = lines.FirstOrDefault(l => l.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))?[6..].Trim();
            if (!list && !api && !hlsKey && rg != null && RangeHeaderValue.TryParse(rg, out var range) && range.Unit == "bytes" && range.Ranges.Count == 1)
            { req2.Headers.Range = range; var ifr = lines.FirstOrDefault(l => l.StartsWith("If-Range:", StringComparison.OrdinalIgnoreCase)); if (ifr != null && RangeConditionHeaderValue.TryParse(ifr[9..].Trim(), out var condition)) req2.Headers.IfRange = condition; }
            using var res = await core.Web.SendAsync(req2, HttpCompletionOption.ResponseHeadersRead, initial.Token);
            // Statuses outside 2xx are passed to the client with no body; redirect statuses become
            // 502, and Retry-After is kept for 429 and 503.
            int code = (int)res.StatusCode; if (code is < 200 or > 299) { core.Notice("Protected resource returned HTTP " + code + (code is >= 300 and < 400 ? " · redirect blocked." : ".")); sent = true; await Header(io, code is >= 300 and < 400 ? 502 : code, (code is 429 or 503 && res.Headers.RetryAfter is { } retry ? "Retry-After: " + retry + "\r\n" : "") + "Content-Length: 0\r\n", initial.Token); return; }
            if (list && !head)
            {
                // Before any client body byte is emitted, bound the target response
                // itself. Otherwise a huge or never-ending upstream playlist can pin
                // a gateway connection/file descriptor for the whole target timeout
                // while the client merely waits patiently for its first EXTINF row.
                using var source = await PlaylistService.OpenBoundedBody(res.Content, 64 * 1024 * 1024, initial.Token);
                using var reader = new StreamReader(source, Encoding.UTF8, true, 16384);
                // Skips blank lines and a leading BOM; first is null when the body is empty, which
                // the next check rejects.
                string first; do first = (await reader.ReadLineAsync(initial.Token))?.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'); while (first == "");
                if (first == null || !first.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid playlist header.");
                // The batch opens only after the header line is validated, and is checked once
                // more before the status line is sent.
                var batch = StartRegistration(account, session);
                CheckRegistration(batch, initial.Token); sent = true; await Header(io, 200, "Content-Type: application/x-mpegURL\r\nTransfer-Encoding: chunked\r\n", initial.Token);
                await WriteM3u(io, reader, batch, initial.Token);
                return;
            }
            if (api && !head)
            {
                using var source = await PlaylistService.OpenBoundedBody(res.Content, 64 * 1024 * 1024, initial.Token);
                // The body is capped at 64 MiB and fully parsed, and Sanitize runs before
                // serializing, so no upstream URL is written out.
                var node = await JsonNode.ParseAsync(source, null, default, initial.Token) ?? throw new InvalidDataException("Invalid catalog response.");
                var batch = StartRegistration(account, session);
                Sanitize(node, batch, initial.Token);
                var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(node);
                CheckRegistration(batch, initial.Token); sent = true; await Header(io, 200, "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n", initial.Token);
                await io.WriteAsync(body, initial.Token);
                return;
            }
            if (hlsKey)
            {
                // Identity keys are exactly 16 bytes.
                if (code != 200 || res.Content.Headers.ContentLength is not (null or 16)) throw new IOException();
                var body = new byte[16];
                // Exactly 16 bytes must be read; when the length is unknown, one extra byte means
                // the body was too long and throws.
                if (!head) { using var s = await res.Content.ReadAsStreamAsync(initial.Token); await s.ReadExactlyAsync(body, initial.Token); if (res.Content.Headers.ContentLength is null && await s.ReadAsync(new byte[1], initial.Token) != 0) throw new IOException(); }
                sent = true; await Header(io, 200, "Content-Type: application/octet-stream\r\nContent-Length: 16\r\n", initial.Token); if (!head) await io.WriteAsync(body, initial.Token); return;
            }
            var type = res.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
            using var stream = await res.Content.ReadAsStreamAsync(initial.Token);
            // Up to 768 bytes are read for sniffing. Non-artwork reads stop early once 188 bytes
            // look like an MPEG-TS packet start: sync byte 0x47, transport error bit clear, and
            // adaptation field control nonzero.
            byte[] prefix = new byte[768]; int read = 0;
            if (!head)
                while (read < prefix.Length)
                {
                    int ok = await stream.ReadAsync(prefix.AsMemory(read), initial.Token); if (ok == 0) break; read += ok;
                    if (!art && read >= 188 && prefix[0] == 71 && (prefix[1] & 128) == 0 && (prefix[3] & 48) != 0) break;
                }
            var sniff = Encoding.UTF8.GetString(prefix, 0, read).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            // An HLS manifest is buffered up to 2 MiB and rebuilt line by line. Every URI line is
            // registered, unknown tags or comments are dropped or rejected, and any failure throws
            // before a byte is sent, so the client gets a 503.
            if (!art && sniff.StartsWith("#EXTM3U", StringComparison.Ordinal))
            {
                // Relative URIs resolve against the upstream route, and every result must
                // register, or the whole manifest is refused.
                string Resolve(string x, bool key = false) { var address = Register(account, new Uri(remote, x).AbsoluteUri, false, key); if (address == "") throw new IOException(); return address; }
                using var rest = new MemoryStream(); rest.Write(prefix, 0, read); var temp = new byte[8192];
                while (rest.Length < 2 * 1024 * 1024) { int got = await stream.ReadAsync(temp, initial.Token); if (got == 0) break; rest.Write(temp, 0, got); }
                if (rest.Length >= 2 * 1024 * 1024) throw new IOException();
                string playlist = Encoding.UTF8.GetString(rest.ToArray());
                var output = new List<string>();
                foreach (var raw in playlist.Split('\n'))
                {
                    var l = raw.Trim(); if (l.Length == 0 || l == "#EXTM3U") { output.Add(l); continue; } if (!l.StartsWith('#')) { output.Add(Resolve(l)); continue; }
                    if (l.StartsWith("#EXT-X-", StringComparison.Ordinal) || l.StartsWith("#EXTINF:", StringComparison.Ordinal))
                    {
                        // Tags outside this list throw; other '#' comment lines are silently
                        // omitted.
                        if (!l.StartsWith("#EXTINF:", StringComparison.Ordinal) && !Regex.IsMatch(l, @"^#EXT-X-(VERSION|TARGETDURATION|MEDIA-SEQUENCE|DISCONTINUITY-SEQUENCE|DISCONTINUITY|ENDLIST|PLAYLIST-TYPE|INDEPENDENT-SEGMENTS|BYTERANGE|PROGRAM-DATE-TIME|STREAM-INF|I-FRAME-STREAM-INF|MEDIA|MAP|KEY|SESSION-KEY|PART|PART-INF|SERVER-CONTROL|PRELOAD-HINT|RENDITION-REPORT|GAP|START)(:|$)")) throw new IOException();
                        if (l.Contains("URI=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Identity AES-128 keys are registered as key entries, so Flow later
                            // serves them through the 16-byte path.
                            var key = HlsIdentityKey(l);
                            string Fold(Match m) => "URI=\"" + Resolve(m.Groups[1].Value, key) + "\"";
                            var folded = Regex.Replace(l, @"(?i)(?<![A-Za-z-])URI=""([^""]+)""", Fold);
                            // An unchanged line means no quoted URI matched; SERVER-URI attributes
                            // are also refused.
                            if (folded == l || l.Contains("SERVER-URI", StringComparison.OrdinalIgnoreCase)) throw new IOException();
                            output.Add(folded);
                        }
                        else output.Add(l);
                    }
                }
                sent = true; await TextOut(io, string.Join("\n", output), "application/vnd.apple.mpegurl", head, initial.Token); return;
            }
            // Never forward/transcode arbitrary bytes to the external decoder.
            if (!head && !art && ((LooksLikeText(prefix.AsSpan(0, read)) && (sniff.StartsWith('<') || sniff.StartsWith('{') || sniff.StartsWith('[') || sniff.StartsWith('#') || sniff.StartsWith("http", StringComparison.OrdinalIgnoreCase))) || type.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) || type.StartsWith("text/"))) throw new IOException();
            // For artwork without an image/ content type, the type is derived from the first
            // bytes, and an unknown format is refused.
            if (art && !head && !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            { type = ArtworkMetadata.RasterType(prefix.AsSpan(0, read)); if (type == "") throw new IOException(); }
            // Only content type, ETag, Last-Modified in RFC 1123 form, Content-Length,
            // Content-Range and Accept-Ranges are passed on; all other upstream headers are
            // dropped.
            var fields = "Content-Type: " + type + "\r\n" + (res.Headers.ETag is { } etag ? "ETag: " + etag + "\r\n" : "") + (res.Content.Headers.LastModified is { } modified ? "Last-Modified: " + modified.ToString("r") + "\r\n" : "") + (res.Content.Headers.ContentLength is { } len ? "Content-Length: " + len + "\r\n" : ""); if (res.Content.Headers.ContentRange is { } crange) fields += "Content-Range: " + crange + "\r\n"; if (res.Headers.AcceptRanges.Contains("bytes")) fields += "Accept-Ranges: bytes\r\n";
            sent = true; await Header(io, code, fields, initial.Token);
            // The sniffed prefix is sent first, then the rest is copied under the unlimited life
            // token instead of the 30-second one.
            if (!head) { await io.WriteAsync(prefix.AsMemory(0, read), life.Token); await stream.CopyToAsync(io, 81920, life.Token); }
        }
        catch { if (!sent) try { await Header(socket.GetStream(), 503, "Content-Length: 0\r\n", CancellationToken.None); } catch { } }
        finally { slots.Release(); }
    }

    /// <summary>
    /// Stops the accept loop and the listener, then clears media so no token issued earlier
    /// resolves any more.
    /// </summary>
    public void Dispose() { shutdown.Cancel(); server.Stop(); lock (mediaWrites) { media.Clear(); mediaSize = artworkSize = 0; } }
}
