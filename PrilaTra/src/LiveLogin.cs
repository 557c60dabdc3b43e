using System.Net;
namespace PrilaTra;

// Reads an address the same way whether it was pasted, opened from a file, or stored earlier. An export on any other PHP script
// is never accepted.
internal sealed record LiveLogin(Uri Server, string User, string Pass)
{
    internal static LiveLogin? From(string m3u, string server, string user, string pass)
    {
        if (m3u != "")
        {
            if (!Uri.TryCreate(m3u, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")
                || u.UserInfo != "" || !u.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase)) return null;
            // Names and values are URL-decoded. Of repeated names, only the first counts here.
            var i = u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2))
                .Where(a => a.Length == 2).GroupBy(a => WebUtility.UrlDecode(a[0]), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => WebUtility.UrlDecode(g.First()[1]), StringComparer.OrdinalIgnoreCase);
            user = i.GetValueOrDefault("username") ?? "";
            pass = i.GetValueOrDefault("password") ?? "";
            server = new Uri(u, ".").AbsoluteUri;
        }
        server = server.Trim();
        // Without a scheme, "h:8080" would parse with "h" as its scheme, so http is assumed.
        if (server != "" && !server.Contains("://")) server = "http://" + server;
        if (user.Length == 0 || pass.Length == 0 || !Uri.TryCreate(server.TrimEnd('/') + "/", UriKind.Absolute, out var s)
            || s.Scheme is not ("http" or "https") || s.UserInfo != "" || s.Query != "" || s.Fragment != "") return null;
        return new LiveLogin(s, user, pass);
    }

    // Only what the server itself generates is standard. Trailing pairs are never ignored, since any of them still states
    // something to the server. Names are compared case-insensitively, and duplicates could mean anything.
    internal static bool StandardExport(string url)
    {
        if (From(url, "", "", "") is null || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Fragment != "") return false;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var e = pair.Split('=', 2);
            if (e.Length != 2) return false;
            var name = WebUtility.UrlDecode(e[0]).ToLowerInvariant();
            if (!seen.Add(name)) return false;
            var value = WebUtility.UrlDecode(e[1]).ToLowerInvariant();
            // Only the credentials, type m3u or m3u_plus, and output ts or mpegts pass. Values
            // compare case-insensitively.
            if (name is not ("username" or "password") && !(name == "type" && value is "m3u" or "m3u_plus")
                && !(name == "output" && value is "ts" or "mpegts")) return false;
        }
        return true;
    }

    /// <summary>
    /// Credentials are escaped, but the action goes in as given, so callers pass a plain name.
    /// </summary>
    internal Uri Action(string action) =>
        new(Server, $"player_api.php?username={Uri.EscapeDataString(User)}&password={Uri.EscapeDataString(Pass)}&action={action}");
}
