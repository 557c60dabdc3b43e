namespace PrilaTra.Core;

/// <summary>Marks that search text carries.</summary>
public static class SourceFacet
{
    /// <summary>
    /// The zero-width space the search box puts before a separator typed after a space; a space
    /// followed by it shows the run was already collapsed, so the next separator is refused too.
    /// </summary>
    public const string CollapsedSpace = "\u200B";
}
