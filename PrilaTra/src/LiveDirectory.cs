/*
 * Downloads a directory as UTF-8 text within a 12-second deadline and a 25,165,824-byte (24 MiB)
 * cap, using the shared client unless the caller passes its own.
 */
using System.IO;
using System.Net;
using System.Net.Http;
namespace PrilaTra;
internal static class LiveDirectory
{
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails the success check in Read.
    /// </summary>
    private static readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.All });
    private static readonly Dictionary<string, DateTime> attempts = [];
    private static readonly object gate = new();

    internal static async Task<string> Read(Uri u, CancellationToken ct, HttpClient? web = null)
    {
        // A directory that has not arrived within 12 seconds is abandoned.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(12000);

        using var request = new HttpRequestMessage(HttpMethod.Get, u);
        request.Headers.UserAgent.ParseAdd("PrilaTraer/1.1.48");
        // Returning after the headers lets the declared length be checked before any body is read.
        using var r = await (web ?? client).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        r.EnsureSuccessStatusCode();
        // A missing Content-Length compares false here, leaving only the loop's running total to
        // enforce the cap.
        if (r.Content.Headers.ContentLength > 25_165_824) throw new IOException("Directory too large");
        using var body = await r.Content.ReadAsStreamAsync(deadline.Token);
        using var ms = new MemoryStream();
        var b = new byte[32768];
        int n;
        while ((n = await body.ReadAsync(b, deadline.Token)) > 0)
        {
            // Checked before writing, so the buffer never passes the cap.
            if (ms.Length + n > 25_165_824) throw new IOException("Directory too large");
            ms.Write(b, 0, n);
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }
}
