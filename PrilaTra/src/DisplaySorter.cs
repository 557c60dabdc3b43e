using System.Globalization;
using System.Text.RegularExpressions;

namespace PrilaTra;

/// <summary>
/// The display orders of the settings page (Rating, Newest, Oldest, A–Z, Z–A, Provider). As the
/// page tells the user, ratings and dates are used only when present: unrated or undated titles
/// keep their original order at the end.
/// </summary>
internal static class DisplaySorter
{
    // A rating attribute in the row's #EXTINF text, also where provider ratings are stored for rows
    // that have no rating field.
    static readonly Regex RatingAttribute = new("(?<![\\w-])(?:tvg-rating|rating)\\s*=\\s*[\"']?(\\d{1,2}(?:\\.\\d+)?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>The rating stated in raw #EXTINF text; only values above 0 and up to 10 count.</summary>
    internal static double? Rating(string raw)
    {
        var match = RatingAttribute.Match(raw);
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rating)
            && rating > 0 && rating <= 10 ? rating : null;
    }

    /// <summary>
    /// Orders rows for display. Any order not named here, Provider included, keeps the source
    /// order. The kind and episode flag of the list are accepted for the caller's sake; every
    /// section and episode list sorts by the same facts.
    /// </summary>
    internal static List<Tile> Arrange(IReadOnlyList<Tile> rows, string sort, CancellationToken ct, string? kind, bool episodes)
    {
        static string Title(Tile t) => t.SeriesKey != "" ? t.Show : t.Name;
        return sort switch
        {
            "A–Z" => [.. rows.OrderBy(Title, StringComparer.CurrentCultureIgnoreCase)],
            "Z–A" => [.. rows.OrderByDescending(Title, StringComparer.CurrentCultureIgnoreCase)],
            "Rating" => Known(rows, t => CatalogQuery.Metadata(t).Rating, true, ct),
            "Newest" => Known(rows, Added, true, ct),
            "Oldest" => Known(rows, Added, false, ct),
            _ => [.. rows]
        };
    }

    static DateTimeOffset? Added(Tile t) => Index.Get(t.Item, "AddedAt") as DateTimeOffset?;

    // Rows with the fact are sorted by it; the others follow untouched. LINQ ordering is stable, so
    // equal facts keep their source order too.
    static List<Tile> Known<T>(IReadOnlyList<Tile> rows, Func<Tile, T?> fact, bool descending, CancellationToken ct) where T : struct
    {
        var known = new List<(Tile Row, T Value)>();
        var rest = new List<Tile>();
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            if (fact(row) is { } value) known.Add((row, value)); else rest.Add(row);
        }
        var sorted = descending ? known.OrderByDescending(x => x.Value) : known.OrderBy(x => x.Value);
        return [.. sorted.Select(x => x.Row), .. rest];
    }
}
