using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace PrilaTra;

// An ephemeral, loopback-only Xtream API over a user's own Stalker portal session. A per-listener
// secret guards every request, so the player never talks to the portal directly.
internal sealed class StalkerGateway : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port on the loopback interface.
    /// </summary>
    private readonly TcpListener server = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// At most eight connections are served at once; each slot is released in the finally block of
    /// Serve.
    /// </summary>
    private readonly SemaphoreSlim clients = new(8);
    private readonly HttpClient http;
    private readonly StalkerPortal portal;
    /// <summary>
    /// A 24-byte random value gives a 48-character hex secret, new for every gateway instance.
    /// </summary>
    private readonly string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    private int disposed;

    internal LiveLogin Login { get; }
    internal bool Closed => Volatile.Read(ref disposed) != 0;

    // The handler is replaceable for tests; by default redirects and cookies are disabled and
    // compressed responses are decoded.
    internal StalkerGateway(string portalUrl, string mac, HttpMessageHandler? handler = null)
    {
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All };
        // No client-wide timeout; each call is bounded by the caller's token, which for served
        // requests is cancelled after two minutes.
        http = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        portal = new StalkerPortal(http, portalUrl, mac);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        Login = new LiveLogin(new Uri($"http://127.0.0.1:{port}/"), "portal", ticket);
        _ = Accept();
    }

    private async Task Accept()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client = await server.AcceptTcpClientAsync(stop.Token);
                // Excess peers are closed rather than queued.
                if (!clients.Wait(0)) { client.Dispose(); continue; }
                // Not awaited; Serve releases the slot it was given whether it succeeds or fails.
                _ = Serve(client);
            }
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    // Serves a single request per connection, answering catalog calls with JSON and stream
    // requests with a redirect to the portal's resolved address.
    private async Task Serve(TcpClient client)
    {
        using (client)
        using (var life = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
        {
            // One deadline covers reading the request, the portal call and the write.
            life.CancelAfter(TimeSpan.FromMinutes(2));
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                string? request = await reader.ReadLineAsync(life.Token);
                string[]? requestLine = request?.Split(' ');
                string method, path, protocol;
                // The path must not start with "//", because combining the base with a
                // network-path reference would replace the host.
                if (requestLine is not { Length: 3 } ||
                    (method = requestLine[0]) is not ("GET" or "HEAD") ||
                    (path = requestLine[1]).Length > 4096 || !path.StartsWith('/') ||
                    path.StartsWith("//") || !(protocol = requestLine[2]).StartsWith("HTTP/1."))
                    return;
                string host = ""; int size = 0;
                while (await reader.ReadLineAsync(life.Token) is { Length: > 0 } line)
                {
                    // This limits the total characters across all header lines, not counting line
                    // terminators.
                    if ((size += line.Length) > 8192) return;
                    if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                        host = line[5..].Trim();
                }
                // Bind the Host header as well as the ephemeral credentials. This prevents
                // another local origin from using DNS rebinding to borrow this player's secret.
                if (host != Login.Server.Authority) return;
                Uri url = new(Login.Server, path);

                string status, headers, data = "";
                string[] parts = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (url.AbsolutePath == "/player_api.php")
                {
                    // Accept only this fixed local identity.
                    NameValueCollection q = HttpUtility.ParseQueryString(url.Query);
                    if (q["username"] != Login.User || q["password"] != ticket) return;
                    string prefix = q["action"] ?? "";
                    // If several are present, category_id wins, then series_id, then vod_id; if
                    // none is present, null is passed.
                    data = await portal.Api(prefix, q["category_id"] ?? q["series_id"] ?? q["vod_id"], life.Token);
                    status = "200 OK";
                    headers = "Content-Type: application/json\r\n";
                }
                else if (parts is [string kind, string user, string secret, string media] &&
                    user == Login.User && secret == ticket &&
                    kind is "live" or "movie" or "series")
                {
                    // Drops the container extension, so "123.ts" becomes "123".
                    string id = media.Split('.')[0];
                    // Xtream stream IDs are decimal, never empty, and fit well within signed 64-bit
                    // ranges. Length bounds parsing work; the vocabulary blocks path and URL syntax.
                    if (id.Length is > 18 or 0 || !id.All(char.IsAsciiDigit)) return;
                    // Series playback resolves as an episode.
                    Uri target = await portal.Resolve(kind == "series" ? "episode" : kind, id, life.Token);
                    // A resolve that completes after the deadline does not produce a redirect.
                    life.Token.ThrowIfCancellationRequested();
                    status = "302 Found";
                    headers = "Location: " + target.AbsoluteUri + "\r\n";
                }
                else return;
                byte[] body = Encoding.UTF8.GetBytes(data);
                byte[] response = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status}\r\nConnection: close\r\nCache-Control: no-store\r\n{headers}Content-Length: {body.Length}\r\n\r\n");
                await stream.WriteAsync(response, life.Token);
                // A HEAD response keeps the GET Content-Length but sends no body.
                if (method == "GET" && body.Length != 0)
                    await stream.WriteAsync(body, life.Token);
            }
            catch (Exception) when (!stop.IsCancellationRequested)
            {
                // 502 distinguishes an upstream/content failure from successful empty catalogs and
                // gives the caching client an actionable error without exposing portal credentials.
                try { await client.GetStream().WriteAsync("HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"u8.ToArray(), life.Token); }
                catch { }
            }
            catch (Exception) when (stop.IsCancellationRequested) { }
            finally { clients.Release(); }
        }
    }

    // Catalog reads share the portal session and are cancelled when either the caller or the
    // gateway stops.
    internal async Task<string> Read(string action, string arg, CancellationToken ct)
    {
        using CancellationTokenSource life = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token);
        return await portal.Api(action, arg, life.Token);
    }

    public void Dispose()
    {
        // The exchange makes Dispose run at most once, even under concurrent calls.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancel before stopping the listener, so the pending accept fails while cancellation is
        // already requested and its filter swallows the exception.
        stop.Cancel();
        server.Stop();
        http.Dispose();
    }
}
