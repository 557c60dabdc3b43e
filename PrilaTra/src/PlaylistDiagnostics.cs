/*
 * Runs one playlist route check and reports it through six cells: account or playlist access, the
 * TCP port, a live sample, a movie sample, a rate range and a final verdict. Run fills the cells
 * in that order and passes the same mutable result to the progress callback after every change.
 * Each phase has its own deadline linked to an overall 30-second budget. Probe allows one media
 * sample at a time across all callers through a static semaphore, and it polls for playback or a
 * route change while SampleBody reads. Prefix, Media and Mp4Dimensions work on raw bytes and
 * inspect only a bounded prefix of each response.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PrilaTra;

internal static partial class PlaylistDiagnostics
{
    private const int AccountLimit = 65536, MediaLimit = 4194304, ManifestLimit = 65536;
    /// <summary>
    /// Direct goes through the system proxy and Local does not. Both turn off cookies and automatic
    /// redirects and have no client timeout, so only the cancellation tokens limit how long a
    /// request runs.
    /// </summary>
    internal static readonly HttpClient Direct = Client(true), Local = Client(false);
    /// <summary>
    /// A null address gives false. Only absolute http or https addresses with no user info and no
    /// fragment pass.
    /// </summary>
    internal static bool Safe(Uri? u) => u?.IsAbsoluteUri == true && u.Scheme is "http" or "https" && u.UserInfo == "" && u.Fragment == "";
    private static HttpClient Client(bool proxy) => new(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false, UseProxy = proxy, MaxResponseDrainSize = 0, AutomaticDecompression = DecompressionMethods.All }) { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// These status codes count as a refusal by the provider, so later phases skip their requests.
    /// </summary>
    private static bool Denied(int code) => code is 401 or 403 or 409 or 429 or 451 or 503;
    private static int Wait(HttpResponseMessage reply)
    {
        RetryConditionHeaderValue? h = reply.Headers.RetryAfter;
        double? seconds = h?.Delta?.TotalSeconds;
        // Uses the delta form of Retry-After first, then the date form relative to now. If the
        // header is absent the wait is 0, and a date in the past gives a negative value that the
        // clamp raises to 0.
        seconds ??= h?.Date is { } d ? (d - DateTimeOffset.UtcNow).TotalSeconds : 0;
        // The value is rounded up and capped at 604800 seconds (seven days). For example, a delta
        // of 2.1 s becomes 3.
        return (int)Math.Clamp(Math.Ceiling(seconds.Value), 0, 604800);
    }
    /// <summary>
    /// A 429 always waits at least 30 s even without a header, while a 503 waits only as long as
    /// Retry-After says.
    /// </summary>
    private static int ProviderDelay(HttpResponseMessage reply) => (int)reply.StatusCode switch
    {
        429 => Math.Max(30, Wait(reply)),
        503 => Wait(reply),
        _ => 0
    };

    internal static async Task<PlaylistCheckResult> Run(CheckTarget t, Action<PlaylistCheckResult> progress, CancellationToken ct)
    {
        var r = new PlaylistCheckResult { Route = t.Route, Catalog = t.LocalCatalog, Network = t.Network };
        // Every cell update reports the whole result object, so listeners see partial progress and
        // never a copy.
        void Cell(int i, string value, string note) { r.Cells[i] = new DiagnosticCell(value, note); progress(r); }
        // Cell 5 holds the verdict, and its message also becomes the summary.
        void Final(string value, string message) { r.Summary = message; Cell(5, value, message); }
        bool Current() => t.Current() && !ct.IsCancellationRequested;
        // A route that is no longer current surfaces as an IOException, which the outer handler
        // reports as "Incomplete" unless the caller cancelled.
        void CancelIfStale() { ct.ThrowIfCancellationRequested(); if (!Current()) throw new IOException("Route changed"); }
        using CancellationTokenSource total = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Every phase deadline below is linked to this 30-second budget, so no phase can outlast
        // it.
        total.CancelAfter(TimeSpan.FromSeconds(30));
        CancellationToken token = total.Token;
        try
        {
            // A blocked target or an unusable endpoint marks cells 0–4 as skipped and returns
            // before any network request.
            if (t.Block is not null || !Safe(t.Endpoint))
            { for (int i = 0; i < 5; i++) Cell(i, "Skipped", "No usable route"); Final("Unavailable", t.Block ?? "The saved playlist has no supported HTTP address. No provider request was sent."); return r; }
            Uri endpoint = t.Endpoint!; CancelIfStale(); Cell(0, "Checking", "Waiting for the playlist service");
            string access = ""; int accountCode = 0, redirects = 0; bool accepted = false;
            try
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The 6-second limit covers all redirects and the body read, not just each
                    // request.
                    deadline.CancelAfter(TimeSpan.FromSeconds(6));
                    var watch = Stopwatch.StartNew();
                    Uri dest = endpoint; var visited = new HashSet<Uri>();
                    // When a portal probe is supplied, it replaces the HTTP request loop entirely,
                    // and any successful return counts as accepted.
                    if (t.PortalProbe is { } portal)
                    {
                        int count = await portal(deadline.Token);
                        CancelIfStale(); accepted = true;
                        Cell(0, $"{watch.ElapsedMilliseconds} ms", $"Authenticated portal returned {count} live categories (complete catalog request).");
                    }
                    else for (int attempt = 0; attempt < 3; attempt++)
                    {
                        // The code is reset on each attempt. If a request after a redirect fails
                        // before its headers arrive, the handler then reports the missing headers
                        // instead of the stale redirect status.
                        CancelIfStale(); visited.Add(dest); accountCode = 0;
                        using var req = new HttpRequestMessage(HttpMethod.Get, dest) { Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };
                        using HttpResponseMessage reply = await t.AccountClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                        long headers = watch.ElapsedMilliseconds; accountCode = (int)reply.StatusCode; CancelIfStale();
                        int wait = ProviderDelay(reply);
                        // The provider wait is reported for every response, redirects included,
                        // and RetrySeconds keeps the largest wait seen.
                        if (wait > 0) t.ProviderWait?.Invoke(wait);
                        r.RetrySeconds = Math.Max(r.RetrySeconds, wait);
                        if (DiagnosticReferences.Redirect(accountCode))
                        {
                            // Redirects stop at the first hop when the target is protected, when
                            // no permitted destination is returned, when an address repeats, or on
                            // the third redirect response, since the loop allows three requests.
                            if (t.Protected) { access = "Protected service redirect stopped at the registered endpoint"; break; }
                            if (!DiagnosticReferences.Reference(endpoint, dest, reply.Headers.Location?.OriginalString, true, false, _ => true, out Uri? next)) { access = "Service redirect has no permitted destination"; break; }
                            if (visited.Contains(next)) { access = "Service redirect loop stopped"; break; }
                            if (attempt + 1 == 3) { access = "Service redirect request limit reached"; break; }
                            redirects++; dest = next; continue;
                        }
                        if (reply.IsSuccessStatusCode)
                        {
                            Cell(0, $"{headers} ms", $"HTTP {accountCode} · reading account or playlist header");
                            using Stream stream = await reply.Content.ReadAsStreamAsync(deadline.Token);
                            // For M3U, the read can end before 64 KiB once the prefix already
                            // passes the access check. Xtream always reads up to the full limit.
                            var (buffer, count) = await Prefix(stream, AccountLimit, deadline.Token, !t.Xtream);
                            string body = Encoding.UTF8.GetString(buffer, 0, count);
                            if (t.Xtream) { access = RelayCore.Access(true, accountCode, body); accepted = access == "OK"; }
                            else { accepted = RelayCore.Access(false, accountCode, body) == "OK"; access = accepted ? "M3U header and media entry received" : "No verifiable media entry in the playlist prefix"; }
                        }
                        else access = "Playlist request did not succeed";
                        // The time shown is time to headers for the final response, with the
                        // redirect count appended when there was one.
                        Cell(0, $"{headers} ms", $"HTTP {accountCode} · {access} (time to headers{(redirects > 0 ? $" including {redirects} redirect(s)" : "")})");
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // The staleness check runs first, so a route change propagates as IOException
                // instead of being shown as a network failure.
                CancelIfStale();
                if (t.PortalProbe is not null)
                {
                    if (ex is HttpRequestException { StatusCode: { } status }) accountCode = (int)status;
                    Cell(0, "Unavailable", accountCode > 0 ? $"Portal returned HTTP {accountCode}" : "Portal authentication or category read could not be confirmed.");
                }
                else if (accountCode == 0) Cell(0, "Unavailable", redirects > 0 ? "No final response headers after the service redirect" : "No HTTP response headers within the request limit");
                else Cell(0, r.Cells[0].Value, $"HTTP {accountCode} · response body was incomplete");
            }
            CancelIfStale();
            // The port probe is skipped in protected mode and after a refusal code, so no further
            // traffic goes to the provider.
            if (t.Protected) Cell(1, "Not tested", "Direct provider TCP is not probed in protected mode.");
            else if (Denied(accountCode)) Cell(1, "Skipped", $"Provider returned HTTP {accountCode}");
            else
            {
                Cell(1, "Checking", "Testing the configured server port only");
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The TCP connect gets 2.2 s, still inside the overall budget.
                deadline.CancelAfter(2200);
                using var tcp = new TcpClient();
                try
                {
                    var connect = tcp.ConnectAsync(endpoint.DnsSafeHost, endpoint.Port, deadline.Token);
                    await connect;
                    Cell(1, "Open", $"TCP port {endpoint.Port} accepted a connection.");
                }
                catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException)
                { CancelIfStale(); Cell(1, "No reply", $"TCP port {endpoint.Port} did not respond to this check."); }
            }
            var samples = new List<double>(); int mediaOk = 0, attempted = 0;
            // Once set, this reason skips both media samples. It comes from a refusal code, or for
            // Xtream from one of the three rejection results.
            string? stop = Denied(accountCode) ? $"Service returned HTTP {accountCode}"
                : t.Xtream && access is "AUTH REJECTED" or "ACCOUNT INACTIVE" or "IP BLOCKED" ? "The service did not accept the account" : null;
            var sourceResults = new List<Sample>();
            for (int attempt = 0; attempt < 2; attempt++)
            {
                CancelIfStale();
                // Column 2 is the live sample and column 3 is the movie sample.
                int col = attempt + 2; Uri? dest = attempt == 0 ? t.Live : t.Movie;
                if (stop is not null) Cell(col, "Skipped", stop);
                else if (t.Playback()) Cell(col, "Skipped", "Playback is active");
                else if (!Safe(dest) || !t.MediaAllowed(dest!)) Cell(col, "Unavailable", $"No eligible cached {(attempt == 0 ? "live" : "movie")} address on this route");
                else
                {
                    Sample result;
                    // A cached observation is reused without a network request, but it still
                    // counts toward the totals below.
                    if (t.Cached?.Invoke(dest!) is { } previous)
                    { result = previous; Cell(col, result.Value, $"Recent observation · {result.Detail}"); }
                    else
                    {
                        Cell(col, "Testing", "Reading one cached media source");
                        // Before probing, the code waits 350 ms for the live sample or 900 ms for
                        // the movie sample. The overall token can cancel this wait.
                        await Task.Delay(attempt == 0 ? 350 : 900, token); CancelIfStale();
                        result = await Probe(t, dest!, token); CancelIfStale();
                        t.Sampled?.Invoke(dest!, result); Cell(col, result.Value, result.Detail);
                    }
                    foreach (string finding in result.Findings) r.Guidance.Add($"{(attempt == 0 ? "Live" : "Movie")} sample: {finding}");
                    sourceResults.Add(result);
                    r.RetrySeconds = Math.Max(r.RetrySeconds, result.Wait);
                    attempted++;
                    if (result.Value == "Received") mediaOk++;
                    if (result.Rate is { } rate) samples.Add(rate);
                    // After a refusal from the live source, the movie request is not sent. A 503
                    // counts as a refusal only when it asked for a wait.
                    if (result.Code is 401 or 403 or 409 or 429 or 451 || result.Code == 503 && result.Wait > 0) stop = $"{(attempt == 0 ? "Live" : "Movie")} source returned HTTP {result.Code}; no further media request";
                }
            }
            CancelIfStale();
            // Evidence is "Measured" if any media was received or the account request returned an
            // error status. It is "Indicative" if samples were only attempted, and "Limited"
            // otherwise.
            r.EvidenceStrength = mediaOk > 0 || accountCode >= 400 ? "Measured" : attempted > 0 ? "Indicative" : "Limited";
            // The cell shows a range of rates. For example, samples of 2.5 and 8.04 show "2.5–8.0
            // Mbps", and a single 3.0 shows "3.0 Mbps".
            if (samples.Count > 0) Cell(4, $"{samples.Min().ToString("0.0", CultureInfo.InvariantCulture)}{(samples.Count > 1 ? $"–{samples.Max().ToString("0.0", CultureInfo.InvariantCulture)}" : "")} Mbps", "Observed source sample rates, measured separately.");
            else Cell(4, "Not measured", "No qualifying timed media sample");
            // Verdicts are chosen in priority order: account refusal, then the first source error,
            // then unconfirmed access, then counts of received samples.
            if (Denied(accountCode)) Final("Rejected", $"The service returned HTTP {accountCode}. Media tests were skipped. A rejection alone does not prove an IP block.");
            else if (sourceResults.FirstOrDefault(x => x.Code >= 400) is { } source) Final("Check source", (accepted ? "Playlist confirmed. " : "Playlist access unconfirmed. ") + source.Outcome + (stop is not null && sourceResults.Count == 1 ? " The movie was not tested." : ""));
            else if (!accepted) Final("Unconfirmed", "Playlist access was not confirmed. " + (mediaOk > 0 ? $"{mediaOk} media sample(s) returned recognizable bytes." : "The port result alone does not verify playlist access."));
            else if (mediaOk == 2) Final("Received", "The playlist and both sampled sources responded on this route. Other channels were not tested.");
            else if (mediaOk > 0) Final("Partial", "The playlist and one sampled source responded. Check the other source separately.");
            else if (attempted == 0) Final("List only", "The playlist responded. No media was tested; playback remains unverified.");
            else Final("Partial", "The playlist responded, but no sampled media was verified. Check an individual title before changing the connection.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { Final("Incomplete", "The diagnostic time limit was reached. Only completed measurements are shown."); }
        catch (IOException) { ct.ThrowIfCancellationRequested(); Final("Incomplete", "The route changed or the diagnostic request ended. Run the check again on the current route."); }
        return r;
    }
    /// <summary>
    /// This single slot is shared by every Probe call in the process, so at most one media sample
    /// runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim mediaSlot = new(1, 1);

    /// <summary>
    /// Fills a buffer of at most cap bytes in reads of up to 16 KiB and returns how many bytes were
    /// read. It stops early at end of stream, or in M3U mode once the whole prefix read so far
    /// passes the access check.
    /// </summary>
    private static async Task<(byte[] Buffer, int Count)> Prefix(Stream stream, int cap, CancellationToken ct, bool m3u = false)
    {
        byte[] buffer = new byte[cap]; int n = 0;
        while (n < cap)
        {
            // The M3U check decodes the entire prefix again after each read.
            int read = await stream.ReadAsync(buffer.AsMemory(n, Math.Min(16384, cap - n)), ct);
            if (read == 0) break;
            n += read;
            if (m3u && n >= 12 && RelayCore.Access(false, 200, Encoding.UTF8.GetString(buffer, 0, n)) == "OK") break;
        }
        return (buffer, n);
    }
    private static bool Media(ReadOnlySpan<byte> b)
    {
        // Fewer than 12 bytes are never treated as media, since the checks below look up to offset
        // 11.
        if (b.Length < 12) return false;
        if (b.StartsWith("RIFF"u8)) { ReadOnlySpan<byte> f = b.Slice(8, 4); return f.SequenceEqual("AVI "u8) || f.SequenceEqual("AVIX"u8) || f.SequenceEqual("WAVE"u8); }
        // An ftyp box counts as media unless its brand at bytes 8–11 is one of the listed
        // exclusions.
        if (b.Slice(4, 4).SequenceEqual("ftyp"u8)) return Encoding.ASCII.GetString(b.Slice(8, 4)) is not ("avif" or "avis" or "mif1" or "msf1" or "heic" or "heix" or "hevc" or "hevx" or "heif");
        // The remaining byte signatures are checked at fixed offsets. The repeated-byte test needs
        // at least 377 bytes, to check positions 0, 188 and 376.
        return b.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }) || b.Slice(4, 4).SequenceEqual("moof"u8) || b.Slice(4, 4).SequenceEqual("styp"u8)
            || (b[0] == 0x47 && b.Length >= 377 && b[188] == 0x47 && b[376] == 0x47) || b.StartsWith("OggS"u8) || b.StartsWith("FLV"u8) || b.StartsWith(new byte[] { 0, 0, 1, 0xBA });
    }
    /// <summary>
    /// Walks MP4 boxes from moov to trak to tkhd, going one level deeper per recursion, and returns
    /// the first plausible track size. It returns null if none is found or a box header is
    /// malformed.
    /// </summary>
    private static string? Mp4Dimensions(ReadOnlySpan<byte> bytes, int level = 0)
    {
        for (int offset = 0; offset + 8 <= bytes.Length;)
        {
            ReadOnlySpan<byte> h = bytes.Slice(offset);
            ulong size = BinaryPrimitives.ReadUInt32BigEndian(h);
            int hdr = 8;
            // A size of 1 means a 64-bit size follows, with a 16-byte header. A size of 0 means
            // the box runs to the end of the data.
            if (size == 1) { if (h.Length < 16) break; size = BinaryPrimitives.ReadUInt64BigEndian(h.Slice(8)); hdr = 16; }
            if (size == 0) size = (ulong)h.Length;
            // Boxes smaller than their header or longer than the remaining bytes end the walk.
            // Because size is then at most the span length, the casts to int cannot overflow.
            if (size < (ulong)hdr || size > (ulong)h.Length) break;
            ReadOnlySpan<byte> type = h.Slice(4, 4), b = h.Slice(hdr, (int)size - hdr);
            if ((level == 0 && type.SequenceEqual("moov"u8)) || (level == 1 && type.SequenceEqual("trak"u8))) { if (Mp4Dimensions(b, level + 1) is { } found) return found; }
            else if (level == 2 && type.SequenceEqual("tkhd"u8) && b.Length > 0)
            {
                // Width and height are stored at byte 76 in version 0 headers and byte 88 in
                // version 1. Other versions get int.MaxValue, so the bounds check fails.
                int p = b[0] == 0 ? 76 : b[0] == 1 ? 88 : int.MaxValue;
                if (p <= b.Length - 8)
                { uint w = BinaryPrimitives.ReadUInt32BigEndian(b.Slice(p)) >> 16, h2 = BinaryPrimitives.ReadUInt32BigEndian(b.Slice(p + 4)) >> 16; if (w is > 0 and <= 16384 && h2 is > 0 and <= 16384) return $"{w} × {h2} (MP4 track header)"; }
            }
            offset += (int)size;
        }
        return null;
    }

    internal sealed record Sample(string Value, string Detail, double? Rate = null, int Code = 0, int Wait = 0, long? HeadersMs = null, long? FirstByteMs = null, int Bytes = 0, string? Container = null, string? Dimensions = null, double? HlsDeclaredMbps = null, int Reads = 0, long? LargestGapMs = null, int Requests = 0, int Manifests = 0, bool Encrypted = false, bool Html = false, string? Failure = null, string? Phase = null)
    {
        /// <summary>
        /// Strength is "Measured" for received media or any error status, "Indicative" for a
        /// timeout, and "Limited" otherwise.
        /// </summary>
        internal string Strength => Value == "Received" || Code >= 400 ? "Measured" : Failure == "timeout" ? "Indicative" : "Limited";
        internal string[] Findings => DiagnosticKnowledge.Findings(this);
        /// <summary>
        /// Known status codes map to fixed explanations. Any other code falls back to the received
        /// message or the sample detail.
        /// </summary>
        internal string Outcome => Code switch { 401 => "The server requested authorization. Check the saved playlist credentials.", 403 => "The server refused this source. This response does not establish an IP block.", 404 or 410 => "The selected source was not found at its supplied address.", 429 => "The service limited diagnostic requests. Wait before testing again.", 503 => "The service reported temporary unavailability.", _ => Value == "Received" ? "The sample contained recognizable media bytes." : Detail };
    };

    /// <summary>
    /// Returns a skipped sample without network access when playback is active, the provider hold
    /// applies, or the slot is busy and the target does not wait for it.
    /// </summary>
    internal static async Task<Sample> Probe(CheckTarget t, Uri uri, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (t.Playback()) return new Sample("Skipped", "Playback is active");
        if (t.OnProviderHold?.Invoke() == true) return new Sample("Skipped", "Server requested waiting");
        // Callers that do not wait take the slot only if it is free right now.
        if (t.WaitForMediaSlot) await mediaSlot.WaitAsync(token); else if (!mediaSlot.Wait(0)) return new Sample("Skipped", "Another source sample is already running");
        try
        {
            using CancellationTokenSource cut = CancellationTokenSource.CreateLinkedTokenSource(token); cut.CancelAfter(9000);
            using CancellationTokenSource done = CancellationTokenSource.CreateLinkedTokenSource(cut.Token);
            // Written by the watcher. When it is set, any result from SampleBody is replaced by a
            // skipped sample.
            string? interrupted = null;
            async Task Watch()
            { try { do { await Task.Delay(90, done.Token); if (t.Playback()) interrupted = "Playback became active"; else if (!t.Current()) interrupted = "Route changed"; } while (interrupted is null); cut.Cancel(); } catch (OperationCanceledException) when (done.IsCancellationRequested) { } }
            var watcher = Watch();
            Sample result;
            // SampleBody receives both the outer token and the 9-second cut token, and only outer
            // cancellation is rethrown here.
            try { result = await SampleBody(t, uri, token, cut.Token); token.ThrowIfCancellationRequested(); return interrupted is null ? result : new("Skipped", interrupted); }
            finally { done.Cancel(); await watcher; }
        }
        finally { mediaSlot.Release(); }
    }
}
