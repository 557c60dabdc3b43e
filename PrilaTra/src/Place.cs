namespace PrilaTra;
/// <summary>
/// A page in the screen's navigation. Id and Tab are optional.
/// </summary>
internal sealed record Place(string Page, string Id = "", string Tab = "")
{
    /// <summary>A feed page's search text, kept when its tabs rebuild the page.</summary>
    internal string Search { get; init; } = "";
    /// <summary>A feed page's sort order, kept when its tabs rebuild the page.</summary>
    internal string Sort { get; init; } = "";
    /// <summary>The title or person a feed page is about.</summary>
    internal string Name { get; init; } = "";
    /// <summary>The trail followed from title to person to title; null until the first step.</summary>
    internal IReadOnlyList<Credit>? Chain { get; init; }
    /// <summary>What the opening page handed over; empty for a page opened on its own.</summary>
    internal string Carry { get; init; } = "";

    /// <summary>A feed page: tab within page, with the search, sort, name and credit trail it keeps.</summary>
    internal static Place Feed(string tab, string id, string page, string search, string sort, string name,
        IReadOnlyList<Credit>? chain = null) =>
        new(page, id, tab) { Search = search, Sort = sort, Name = name, Chain = chain };
}
