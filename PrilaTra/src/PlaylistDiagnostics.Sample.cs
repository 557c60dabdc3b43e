using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaTra;

internal static partial class PlaylistDiagnostics
{
    // BANDWIDTH alone: AVERAGE-BANDWIDTH is a different figure.
    private static readonly Regex Bandwidth = new(@"(?<![-A-Z])BANDWIDTH=(\d+)", RegexOptions.IgnoreCase), KeyMethod = new(@"METHOD=([A-Z0-9-]+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads one media source: at most three requests (redirect hops, HLS playlists and the first
    /// segment all count, as the title panel promises) and MediaLimit bytes in all. token is the
    /// caller's; cut also ends on the 9 s limit or an interruption. Probe replaces an interrupted
    /// result itself, so a cut here still returns what was measured.
    /// </summary>
    private static async Task<Sample> SampleBody(CheckTarget t, Uri uri, CancellationToken token, CancellationToken cut)
    {
        var watch = Stopwatch.StartNew();
        int code = 0, wait = 0, bytes = 0, reads = 0, requests = 0, manifests = 0;
        long? headersMs = null, firstByteMs = null, gapMs = null; double? rate = null, declared = null;
        bool encrypted = false, html = false; string kind = "body", phase = "headers";
        Sample Done(string value, string detail, string? failure = null, string? container = null, string? dimensions = null) =>
            new(value, detail, rate, code, wait, headersMs, firstByteMs, bytes, container, dimensions, declared, reads, gapMs, requests, manifests, encrypted, html, failure, failure is null ? null : phase);
        string What() => kind switch { "manifest" => "HLS variant playlist", "segment" => "HLS segment", _ => "source" };
        var visited = new HashSet<Uri>();
        try
        {
            for (Uri dest = uri; ;)
            {
                if (requests == 3) return Done("Unverified", "The three-request sample limit was reached before media bytes arrived.");
                if (!visited.Add(dest)) return Done("Unavailable", "Source redirect loop stopped.");
                // As in the account loop, the code belongs to this request only, so a later hop that
                // fails reports no headers rather than the previous status.
                phase = "headers"; code = 0; requests++;
                // The clients never follow redirects; hops away from the source's own host take the
                // public client when the route supplies one.
                HttpClient client = t.PublicMediaClient is { } open && dest.IdnHost != uri.IdnHost ? open : t.MediaClient!;
                using HttpResponseMessage reply = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, dest) { Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } } }, HttpCompletionOption.ResponseHeadersRead, cut);
                code = (int)reply.StatusCode;
                int delay = ProviderDelay(reply);
                if (delay > 0) { wait = Math.Max(wait, delay); t.ProviderWait?.Invoke(delay); }
                if (DiagnosticReferences.Redirect(code))
                {
                    // An https source never continues over plain http, and every hop must stay on
                    // what the route lets diagnostics reach.
                    if (!DiagnosticReferences.Reference(uri, dest, reply.Headers.Location?.OriginalString, true, false, t.MediaAllowed!, out Uri? next)) return Done("Unavailable", $"HTTP {code} redirect has no permitted destination.");
                    dest = next; continue;
                }
                headersMs ??= watch.ElapsedMilliseconds;
                if (!reply.IsSuccessStatusCode) return Done($"HTTP {code}", Denied(code) ? $"The {What()} refused the request with HTTP {code}; no further request." : $"The {What()} answered HTTP {code}.");
                phase = kind;
                long start = watch.ElapsedMilliseconds, last = start, end;
                byte[] buffer = new byte[MediaLimit - bytes]; int n = 0, cap = buffer.Length; string? failure = null;
                try
                {
                    using Stream stream = await reply.Content.ReadAsStreamAsync(cut);
                    while (n < cap)
                    {
                        int read = await stream.ReadAsync(buffer.AsMemory(n, Math.Min(16384, cap - n)), cut);
                        long now = watch.ElapsedMilliseconds;
                        if (read == 0) break;
                        // Gaps are measured between reads of one body, not across requests.
                        if (n > 0) gapMs = Math.Max(gapMs ?? 0, now - last);
                        firstByteMs ??= now; reads++; last = now; n += read; bytes += read;
                        // A playlist is read only up to the manifest limit, not the media one.
                        if (buffer.AsSpan(0, n).TrimStart("\uFEFF\r\n\t "u8).StartsWith("#EXTM3U"u8)) { cap = Math.Min(cap, ManifestLimit); phase = "manifest"; }
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // A stall still running at the limit is the longest gap of all.
                    failure = "timeout"; if (n > 0) gapMs = Math.Max(gapMs ?? 0, watch.ElapsedMilliseconds - last);
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException) { failure = "an interrupted transfer"; }
                end = watch.ElapsedMilliseconds;
                bool media = Media(buffer.AsSpan(0, n));
                // Encrypted segments cannot be recognised, yet their bytes still time the source.
                if (media || encrypted && kind == "segment" && n > 0) rate = n * 8.0 / Math.Max(.001, (end - start) / 1000.0) / 1_000_000;
                if (media)
                {
                    string container = manifests > 0 ? $"HLS ({ContainerName(buffer)})" : ContainerName(buffer);
                    // The time limit is how an endless live body ends, so it is no failure once
                    // media was recognised; LargestGapMs still shows a stall.
                    return Done("Received", FormattableString.Invariant($"{container} media · {n:N0} bytes at {rate:0.0} Mbps"), failure == "timeout" ? null : failure, container, Mp4Dimensions(buffer.AsSpan(0, n)));
                }
                if (phase == "manifest")
                {
                    manifests++;
                    if (failure is not null) return Done("Unverified", "The HLS playlist did not arrive complete.", failure);
                    string text = Encoding.UTF8.GetString(buffer, 0, n);
                    if (!text.Contains("#EXT-X-", StringComparison.OrdinalIgnoreCase)) return Done("Unverified", "The source returned a channel list rather than a media stream.");
                    string? reference = null; bool master = false;
                    foreach (string line in text.Split('\n').Select(x => x.Trim()))
                    {
                        if (line.StartsWith("#EXT-X-KEY:", StringComparison.OrdinalIgnoreCase) && KeyMethod.Match(line) is { Success: true } key && !key.Groups[1].Value.Equals("NONE", StringComparison.OrdinalIgnoreCase)) encrypted = true;
                        // The first variant is the one followed, so its declared rate is the one
                        // the measured segment is compared with.
                        else if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.OrdinalIgnoreCase))
                        { master = true; if (reference is null && declared is null && Bandwidth.Match(line) is { Success: true } b) declared = double.Parse(b.Groups[1].Value, CultureInfo.InvariantCulture) / 1_000_000; }
                        else if (reference is null && line.Length > 0 && line[0] != '#') reference = line;
                    }
                    if (reference is null) return Done("Unverified", "The HLS playlist lists no variant or segment.");
                    // References resolve against the playlist that named them and pass the same
                    // checks as a redirect.
                    if (!DiagnosticReferences.Reference(uri, dest, reference, true, false, t.MediaAllowed!, out Uri? part)) return Done("Unavailable", "The HLS playlist points to no permitted address.");
                    kind = master ? "manifest" : "segment"; dest = part; continue;
                }
                html = reply.Content.Headers.ContentType?.MediaType is "text/html" or "application/xhtml+xml"
                    || Encoding.ASCII.GetString(buffer, 0, Math.Min(n, 256)).TrimStart() is var head && (head.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase));
                return Done("Unverified", html ? $"The {What()} returned a web page instead of media."
                    : encrypted && kind == "segment" ? "The HLS segment is encrypted; its bytes could not be inspected."
                    : n == 0 ? $"The {What()} returned no body bytes." : $"The {What()} bytes were not recognised as media.", failure);
            }
        }
        // Body reads catch their own failures, so these come from a request that got no headers.
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return Done("No reply", $"No {What()} response headers within the sample limit.", "timeout"); }
        catch (Exception ex) when (ex is IOException or HttpRequestException) { return Done("No reply", $"The {What()} request failed before response headers.", "a connection error"); }
    }

    /// <summary>
    /// Names the branch of Media that accepted the bytes, so it assumes Media returned true.
    /// </summary>
    private static string ContainerName(ReadOnlySpan<byte> b) =>
        b.StartsWith("RIFF"u8) ? (b.Slice(8, 4).SequenceEqual("WAVE"u8) ? "WAVE" : "AVI")
        : b.Slice(4, 4).SequenceEqual("ftyp"u8) ? "MP4" : b.Slice(4, 4).SequenceEqual("moof"u8) || b.Slice(4, 4).SequenceEqual("styp"u8) ? "Fragmented MP4"
        : b[0] == 0x1A ? "Matroska/WebM" : b[0] == 0x47 ? "MPEG-TS" : b.StartsWith("OggS"u8) ? "Ogg" : b.StartsWith("FLV"u8) ? "FLV" : "MPEG-PS";
}
