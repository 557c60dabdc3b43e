namespace PrilaTra;

/// <summary>
/// One folder's filter and order. Genre holds the chosen genres joined by U+001F, so a rule string
/// compares equal whatever order they were picked in; Threshold 0 means no rating limit.
/// </summary>
internal sealed record CatalogRule(string Genre, int Year, bool Logo, bool Catchup, bool Active, string Sort, int Threshold);

/// <summary>
/// What a folder's titles offer to filter by, and how many titles lack a genre or a rating, so the
/// panel can say how much of the folder a genre or rating filter can see.
/// </summary>
internal sealed record CatalogFacets(string[] Genres, int[] Years, bool HasRating, int MissingGenre, int MissingRating);
