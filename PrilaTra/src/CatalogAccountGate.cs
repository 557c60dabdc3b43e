namespace PrilaTra;

/// <summary>
/// Decides from the provider's account status whether a catalog may be read or streamed. A
/// blocking status restricts; only an Active status confirms; anything else stays unconfirmed.
/// </summary>
internal static class CatalogAccountGate
{
    internal static async Task<CatalogAccessState> Read(PlaylistStatusRoute route, bool full,
        Func<PlaylistStatusRoute, bool, CancellationToken, Task<PlaylistStatus>> check, CancellationToken ct,
        bool knownRestricted)
    {
        // A restriction already known for a route that cannot be asked stays in force.
        if (knownRestricted) return CatalogAccessState.Restricted;
        if (!route.Eligible) return CatalogAccessState.NoAccountApi;
        var status = await check(route, full, ct);
        if (status.BlocksSelection(DateTimeOffset.UtcNow)) return CatalogAccessState.Restricted;
        return status.State == "Active" ? CatalogAccessState.Active : CatalogAccessState.Unconfirmed;
    }
}
