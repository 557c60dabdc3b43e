// A title on the box-office wall is the same chart row the hero and FeedStore carry, so the
// wall's name for it is only another name for Listing.
global using CinemaWallMovie = PrilaTra.Listing;

namespace PrilaTra;

/// <summary>One cast member of a title, as its cast tile shows it.</summary>
internal sealed record CinemaCast(string Id, string Name, string Character, string Image, string DataUrl);

/// <summary>
/// The detail page's facts for one title. Poster and backdrop are TMDB paths ("/abc.jpg") that
/// the page sizes itself; an empty path keeps the art already shown.
/// </summary>
internal sealed record CinemaCastDetail(string Title, string Meta, string Detail, string MediaType,
    string Year, string Directors, string Released, IReadOnlyList<string> Genres,
    string PosterPath, string BackdropPath);

/// <summary>One step of the trail followed from title to person to title.</summary>
internal sealed record Credit(string Kind, string Id, string Name, string Character)
{
    /// <summary>
    /// The trail with this step at its end. A step already on the trail cuts it back to that
    /// point, so going round between a title and its cast never grows the trail.
    /// </summary>
    internal static IReadOnlyList<Credit> Alter(IReadOnlyList<Credit>? chain, string kind, string id,
        string name, string character)
    {
        var steps = (chain ?? []).ToList();
        int seen = steps.FindIndex(c => c.Kind == kind && c.Id == id);
        if (seen >= 0) steps.RemoveRange(seen, steps.Count - seen);
        steps.Add(new Credit(kind, id, name, character));
        return steps;
    }
}
