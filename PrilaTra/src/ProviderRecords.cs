/*
 * Immutable records carry a title's descriptive facts, a provider folder and a provider title
 * entry. Merge layers newer facts over older ones, field by field.
 */
using System.Text.Json;

namespace PrilaTra;

internal sealed record PosterFacts(string Year, string Rating, string Genre, string Plot, string Released = "", string Duration = "", string Director = "", string Cast = "", string Poster = "", string Backdrop = "") {
    public static readonly PosterFacts Empty = new("", "", "", "", "", "", "", "", "", "");
    /// <summary>
    /// Each field keeps this record's value unless it is the empty string, in which case the older
    /// value is used; e.g. Year "" over "1999" gives "1999".
    /// </summary>
    public PosterFacts Merge(PosterFacts older) => new(Year == "" ? older.Year : Year, Rating == "" ? older.Rating : Rating, Genre == "" ? older.Genre : Genre, Plot == "" ? older.Plot : Plot, Released == "" ? older.Released : Released, Duration == "" ? older.Duration : Duration, Director == "" ? older.Director : Director, Cast == "" ? older.Cast : Cast, Poster == "" ? older.Poster : Poster, Backdrop == "" ? older.Backdrop : Backdrop);
}
internal sealed record ProviderFolder(string Id, string Name);
internal sealed record ProviderTitle(string Id, string Category, string Name, string Ext, string Epg, int Days, string Genre, int Year, double Rating) {
    public DateTimeOffset? AddedAt { get; init; }
    public string[]? EpisodeIds { get; init; }
    /// <summary>
    /// Left out of JSON serialization, while PublicPoster is written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Art { get; init; } = "";
    public string PublicPoster { get; init; } = "";
    public string Plot { get; init; } = "";
    internal static string SafePoster(string address) => ArtworkMetadata.PublicPoster(address);
}
