/*
 * Turns playback choices and saved favorites into checked targets and catalog matches. An episode
 * target is built only from an absolute address that passes the diagnostics check, and it gets a
 * readable caption and a hash-based identity. The selection holder gives each chosen target its
 * own cancellation token and cancels the old one when the choice changes. The catalog indexes
 * entries by trimmed title and by guide, then matches saved favorites through stricter-to-looser
 * stages that give up whenever two candidates fit. Static helpers decide whether a row's URL can
 * be played.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrilaTra;

internal sealed record EpisodeTarget(string Account, string Provider, string Series, int Season, int Episode, string ItemId, Uri Address, string Caption) {
    /// <summary>
    /// Matches a leading episode marker such as "S01E02" or "1x02", with the separators around it,
    /// so the marker can be cut from a title.
    /// </summary>
    private static readonly Regex EpisodePrefix = new(@"^[\s._:–—-]*(?:s\d{1,3}\s*e\d{1,4}|\d{1,3}x\d{1,4})\b[\s._:–—-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        internal static EpisodeTarget Create(string account, string provider, string series, int season, int episode, string itemId, string address, string show, string title) {
            // Returns null for a blank account, provider or series, or an address that is not
            // absolute or fails PlaylistDiagnostics.Safe. The show and title arguments are read
            // through Length and must not be null.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(series) || !Uri.TryCreate(address, UriKind.Absolute, out Uri uri) || !PlaylistDiagnostics.Safe(uri)) return null;
            // Season 1, episode 2 gives "S01E02"; an episode of zero or less gives no marker and
            // leaves the title untouched.
            string prefix = episode > 0 ? FormattableString.Invariant($"S{season:00}E{episode:00}") : "";
            if (prefix.Length > 0) {
                // Example: show "Show", title "Show - S01E02 - Pilot". The show name is cut first,
                // leaving " - S01E02 - Pilot", and the match then reduces the title to "Pilot".
                string text = show.Length > 0 && title.StartsWith(show, StringComparison.OrdinalIgnoreCase) ? title[show.Length..] : title;
                Match match = EpisodePrefix.Match(text);
                if (match.Success) title = text[match.Length..];
            }
            var parts = new List<string>();
            // Show and marker are added only when the title does not already hold them. The
            // example above yields "Show · S01E02 · Pilot".
            if (show.Length > 0 && !title.Contains(show, StringComparison.OrdinalIgnoreCase)) parts.Add(show);
            if (prefix.Length > 0 && !title.Contains(prefix, StringComparison.OrdinalIgnoreCase)) parts.Add(prefix);
            if (title.Length > 0) parts.Add(title);
            string caption = string.Join(" · ", parts);
            return new(account, provider, series, season, episode, itemId, uri, caption);
        }
        public override string ToString() => Caption;
        /// <summary>
        /// Hashes every field except Caption, so two targets that differ only in caption share an
        /// identity.
        /// </summary>
        internal string Identity => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Account, Provider, Series, Season, Episode, ItemId, Address = Address.AbsoluteUri })));
}

internal sealed class EpisodeSelection : IDisposable {
    private CancellationTokenSource? lifetime;
    internal EpisodeTarget Target { get; private set; }
    /// <summary>
    /// With nothing chosen, the token is already cancelled, so work started without a target stops
    /// at once.
    /// </summary>
    internal CancellationToken Lifetime => lifetime?.Token ?? new CancellationToken(true);
    internal void Choose(EpisodeTarget? next) {
        // Records compare by value, so re-choosing an equal target keeps the running token.
        if (Target == next) return;
        CancellationTokenSource? old = lifetime;
        Target = next!;
        // The new source and Target are set before the old token is cancelled, so code reacting to
        // that cancellation already sees the new choice.
        lifetime = next is null ? null : new CancellationTokenSource();
        old?.Cancel();
        old?.Dispose();
    }
    public void Dispose() => Choose(null);
}
internal sealed class FavoriteCatalog {
    private readonly Dictionary<string, List<Entry>> byTitle = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records which addresses each (kind, guide) pair has. Match trusts a guide only when it maps
    /// to exactly one address.
    /// </summary>
    private readonly Dictionary<(string Kind, string Guide), HashSet<string>> guides = new();
    private static readonly string SealedMediaPath = FavoriteShelf.Hash("/v1/media");
    private int count;
    internal sealed record Entry(SavedFavorite Mark, string Address, object Item, bool Published = false);
    /// <summary>
    /// Most entries the index takes; later ones are dropped. Unbounded unless a caller sets it.
    /// </summary>
    internal int Limit { get; set; } = int.MaxValue;
    internal void Add(Entry entry) {
        // The limit counts stored rows. Once it is reached, the guide index stops growing as well.
        if (count >= Limit) return;
        string key = entry.Mark.Title.Trim();
        if (!byTitle.TryGetValue(key, out List<Entry>? rows)) byTitle[key] = rows = [];
        // A duplicate by kind, key and address is not stored or counted, but its guide address is
        // still recorded below.
        if (!rows.Any(r => r.Mark.Kind == entry.Mark.Kind && r.Mark.Key == entry.Mark.Key && r.Address == entry.Address)) { rows.Add(entry); count++; }
        if (entry.Mark.Guide.Length > 0) {
            var guide = (entry.Mark.Kind, entry.Mark.Guide);
            if (!guides.TryGetValue(guide, out HashSet<string>? addresses)) guides[guide] = addresses = new(StringComparer.Ordinal);
            addresses.Add(entry.Address);
        }
    }
    internal Entry? Match(SavedFavorite saved, bool plain) {
        if (!byTitle.TryGetValue(saved.Title.Trim(), out List<Entry>? rows)) return null;
        // Each stage below takes at most two candidates and returns null on ambiguity rather than
        // guessing.
        IEnumerable<Entry> rowsOfKind = rows.Where(r => r.Mark.Kind == saved.Kind && (saved.EndpointProof.Length == 0 || r.Mark.EndpointProof == saved.EndpointProof) && (plain || saved.ExportScope.Length == 0 || saved.ExportScope == r.Mark.ExportScope));
        if (saved.Kind == "Series") return rowsOfKind.FirstOrDefault(r => r.Mark.Key == saved.Key && r.Mark.Group == saved.Group) ?? rowsOfKind.FirstOrDefault(r => r.Mark.Key == saved.Key);
        if ((plain || saved.ExportScope.Length > 0 && saved.EndpointProof.Length == 0) && saved.Guide.Length > 0 && guides.TryGetValue((saved.Kind, saved.Guide), out HashSet<string>? addresses) && addresses.Count == 1 && rowsOfKind.FirstOrDefault(r => r.Mark.Guide == saved.Guide) is Entry guided) return guided;
        // In plain mode a shared path hash also counts, except the hash of "/v1/media", which many
        // entries carry.
        List<Entry> exact = rowsOfKind.Where(r => plain ? saved.PathHash.Length > 0 && saved.PathHash != SealedMediaPath && r.Mark.PathHash == saved.PathHash || saved.Key == r.Mark.Key : r.Mark.Key == saved.Key).Take(2).ToList();
        if (exact.Count == 1) return exact[0];
        // A saved row without an export scope gets no looser stages.
        if (exact.Count > 1 || saved.ExportScope == "") return null;
        if (!plain && saved.Remote != "") {
            Entry[] tracks = rowsOfKind.Where(r => r.Mark.ExportScope == saved.ExportScope && r.Mark.Remote == saved.Remote && (r.Mark.EndpointProof == saved.ExportScope || r.Published)).Take(2).ToArray();
            if (tracks.Length == 1) return tracks[0];
            if (tracks.Length > 1) return null;
        }
        if (saved.Group == "") return null;
        // As a last resort, only published rows are considered, and one side must carry the shared
        // media path hash. A remote or guide left blank on either side is not treated as a
        // conflict.
        List<Entry> recovered = rows.Where(r => r.Published && r.Mark.Kind == saved.Kind && r.Mark.ExportScope == saved.ExportScope && r.Mark.Group.Equals(saved.Group, StringComparison.OrdinalIgnoreCase) && (saved.EndpointProof == "" || saved.EndpointProof == r.Mark.ExportScope) && (saved.PathHash == SealedMediaPath || r.Mark.PathHash == SealedMediaPath) && (saved.Remote == "" || r.Mark.Remote == "" || saved.Remote == r.Mark.Remote) && (saved.Guide == "" || r.Mark.Guide == "" || saved.Guide == r.Mark.Guide)).Take(2).ToList();
        return recovered.Count == 1 ? recovered[0] : null;
    }
    /// <summary>
    /// Keeps a pair only when no other saved row of the same kind resolved to the same entry key.
    /// </summary>
    internal Dictionary<SavedFavorite, Entry> UniqueMatches(IEnumerable<SavedFavorite> saved, bool plain) => saved.Select(row => (Row: row, Found: Match(row, plain)))
        .Where(p => p.Found is not null)
        .GroupBy(p => (p.Row.Kind, p.Found!.Mark.Key))
        .Where(g => g.Count() == 1)
        .Select(g => g.First())
        .ToDictionary(p => p.Row, p => p.Found!);
    internal static bool PlayableRow(string kind, string remote, string url, LiveLogin? login, bool published, Func<string, bool>? routed) {
        // Series rows use a "series:" address, which must exactly repeat the remote id.
        if (kind == "Series" && url.StartsWith("series:", StringComparison.Ordinal)) return remote.Length > 0 && url == "series:" + remote;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) return false;
        if (routed is not null && !routed(url)) return false;
        // Unpublished rows also need a login and a URL that rebuilds exactly from it.
        return published || login is not null && Canonical(kind, remote, url, login);
    }
    internal static bool Canonical(string kind, string remote, string url, LiveLogin login) {
        if (kind == "Series") return url == "series:" + remote;
        if (remote == "" || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Query != "" || uri.Fragment != "") return false;
        string extension = Path.GetExtension(uri.AbsolutePath).TrimStart('.');
        if (extension.Length is < 1 or > 8 || !extension.All(char.IsAsciiLetterOrDigit)) return false;
        // Example: kind "Movie", user "a", pass "b", remote "42", extension "mp4" gives
        // "movie/a/b/42.mp4", resolved against the login server.
        string path = (kind == "Live" ? "live/" : "movie/") + Uri.EscapeDataString(login.User) + "/" + Uri.EscapeDataString(login.Pass) + "/" + remote + "." + extension;
        return new Uri(login.Server, path).AbsoluteUri == uri.AbsoluteUri;
    }
}
