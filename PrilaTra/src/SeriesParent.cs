using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
namespace PrilaTra;

// Reads the identifier of the series an episode belongs to, from its attributes or from its address.
internal static class SeriesParent {
    /// <summary>
    /// Ids are 1 to 18 digits, so they fit a long. Requiring start or whitespace first stops a
    /// match inside a longer name. An unquoted value must end at whitespace, a comma or the end, so
    /// series_id=12abc is not taken.
    /// </summary>
    private static readonly Regex ParentAttribute = new(
        @"(?:^|\s)(?:tvg-series-id|series[-_]id|album[-_]id)\s*=\s*(?:""(?<id>[0-9]{1,18})""|'(?<id>[0-9]{1,18})'|(?<id>[0-9]{1,18})(?=[\s,]|$))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A match inside a quoted value is skipped, since tvg-name is the title shown to the user and may read like an attribute.
    // Repeats that disagree empty the identifier.
    internal static string Header(string attributes) {
        char quote = '\0';
        var at = 0;
        var id = "";
        foreach (Match match in ParentAttribute.Matches(attributes))
        {
            // Quote state carries over between matches, so the text is scanned only once.
            for (; at < match.Index; at++)
            {
                var c = attributes[at];
                if (quote != '\0')
                { if (c == quote) quote = '\0'; }
                else if (c is '"' or '\'') quote = c;
            }
            if (quote != '\0') continue;
            var next = match.Groups["id"].Value;
            if (id != "" && id != next) return "";
            id = next;
            // The taken match's own quotes pair off, so the scan can resume after it.
            at = match.Index + match.Length;
        }
        return id;
    }

    // The parent may be named in the episode's own address. Every element is read, and disagreement between repeats
    // empties the identifier outright rather than guessing one to keep.
    internal static string Url(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
        var id = "";
        foreach (var pair in u.Query.TrimStart('?').Split('&'))
        {
            var e = pair.Split('=', 2);
            // Names compare case-insensitively. Values are taken undecoded and must be 1 to 18
            // ASCII digits.
            if (e.Length != 2 || (!e[0].Equals("series_id", StringComparison.OrdinalIgnoreCase)
                && !e[0].Equals("album_id", StringComparison.OrdinalIgnoreCase))
                || e[1].Length is < 1 or > 18 || e[1].Any(c => !char.IsAsciiDigit(c))) continue;
            if (id != "" && id != e[1]) return "";
            id = e[1];
        }
        return id;
    }
}
