using System.Collections;

namespace PrilaTra;

/// <summary>The plain playlist read RecoverPlain starts, and what follows a finished read.</summary>
internal sealed partial class Skin
{
    // The rows last announced to the browse view per account, so the same rows are announced once.
    readonly Dictionary<string, IEnumerable> browsePublished = new();

    /// <summary>
    /// One download of an account's playlist, run off the UI thread. A saved copy on disk is
    /// offered to browsing before the download ends, unless the account was refused. A failed
    /// download falls back to the earlier or saved rows, marked offline; a refusal never does.
    /// </summary>
    async Task<PlaylistRows> ReadPlaylist(string id, string url, RelayCore.Session session, string identity, Type service,
        bool denied, IEnumerable? previous, string? validator, BrowsePublication available, PlainSnapshot? disk,
        bool force, bool additionsOnly, CancellationToken routeLife, CancellationToken ct)
    {
        var refresh = new PlaylistRefresh { routeLifetime = routeLife, session = session, core = RelayHost.Core, ct = ct, skin = this,
            id = id, url = url, force = force, additionsOnly = additionsOnly };
        var saved = previous;
        if (saved == null && disk != null && !denied && disk.Load(ct) is { } copy)
        {
            saved = copy.Rows;
            available.Offer(saved);
        }
        try
        {
            refresh.EnsureSource();
            await GuardCatalogPull(id, identity, ct);
            var download = await PlainCatalog.Fetch(service, url, ct, session != null, validator);
            refresh.EnsureSource();
            // No rows means the server answered "not modified" to the earlier read's tag.
            if (download.Rows == null) return new PlaylistRows(previous!, null, false, download.EntityTag);
            var rows = additionsOnly && saved != null ? PlainCatalog.AddMissing(saved, download.Rows, ct) : download.Rows;
            // A failed disk write loses only the saved copy; the next read writes it again.
            try { disk?.Save(rows, ct); }
            catch (IOException error) { Hook.Log("PLAYLIST_SNAPSHOT_WRITE " + error.GetType().Name); }
            catch (UnauthorizedAccessException error) { Hook.Log("PLAYLIST_SNAPSHOT_WRITE " + error.GetType().Name); }
            available.Offer(rows);
            return new PlaylistRows(rows, null, !ReferenceEquals(rows, previous), download.EntityTag);
        }
        catch (Exception error) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(error) && saved != null)
        {
            return new PlaylistRows(saved, error, false, validator);
        }
    }

    /// <summary>
    /// Announces the rows an account can be browsed with: those offered while its read runs, or
    /// the finished result. Nothing is announced before any rows exist, and the same rows only once.
    /// </summary>
    void PublishBrowseRows(string id, PlaylistRead? entry)
    {
        var rows = entry?.Browse?.Rows ?? Successful(entry);
        if (rows == null || browsePublished.TryGetValue(id, out var shown) && ReferenceEquals(shown, rows)) return;
        browsePublished[id] = rows;
        if (id == indexId) index = null;
        catalogCommitted?.Invoke(id);
    }

    /// <summary>
    /// Favorites follow the full result once the read behind browsed rows finishes; the check runs
    /// in the background and gives up with the skin's maintenance.
    /// </summary>
    void ReconcileBrowseRows(string id, PlaylistRead entry, CancellationToken owner) =>
        _ = new PlaylistRefresh { skin = this, id = id, entry = entry, owner = owner }.ReconcileFavoritesAsync();

    /// <summary>
    /// A finished read supersedes the sections served from the saved copy of the same playlist.
    /// </summary>
    void FinishPlainRead(string id, PlaylistRead entry)
    {
        var url = Txt(Prop(Account(id), "Settings"), "M3uUrl");
        if (url != "" && diskScope == PlaylistKey(id, url)) ClearBrowseSections();
    }
}
