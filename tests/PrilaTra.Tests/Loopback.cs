using System.Net;
using System.Text;

namespace PrilaTra.Tests;

/// <summary>A one-route HTTP server on 127.0.0.1 that answers every request with the given reply.</summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener listener = new();
    public string Root { get; }
    public List<string> Requests { get; } = new();
    /// <summary>Sets reply headers (such as ETag) before the body is written.</summary>
    public Action<HttpListenerRequest, HttpListenerResponse>? Headers { get; set; }

    public Loopback(Func<HttpListenerRequest, (int Status, string Body)> reply)
    {
        for (var attempt = 0; ; attempt++)
        {
            var port = Random.Shared.Next(20000, 60000);
            Root = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Clear(); listener.Prefixes.Add(Root);
            try { listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 20) { }
        }
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                lock (Requests) Requests.Add(context.Request.RawUrl ?? "");
                var (status, body) = reply(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                Headers?.Invoke(context.Request, context.Response);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public Loopback(string body) : this(_ => (200, body)) { }

    /// <summary>
    /// A client that carries https requests to this listener, for code whose service address is a
    /// fixed https one but which takes its HttpClient from the caller.
    /// </summary>
    public HttpClient Https() => new(new ToRoot(new Uri(Root))) { Timeout = Timeout.InfiniteTimeSpan };

    sealed class ToRoot(Uri root) : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri!.Scheme == "https")
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = "http", Host = root.Host, Port = root.Port }.Uri;
            return base.SendAsync(request, ct);
        }
    }

    public void Dispose() { listener.Stop(); listener.Close(); }
}

/// <summary>A fresh folder under the temp directory, removed afterwards.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prilatra-test-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public string File(string relative, string text)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        return full;
    }
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
