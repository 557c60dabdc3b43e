namespace PrilaTra;

/// <summary>
/// Which account and section a catalog index is read for; a null Group asks for the whole section.
/// </summary>
internal sealed record CatalogRequest(string Account, string Section, string? Group);
