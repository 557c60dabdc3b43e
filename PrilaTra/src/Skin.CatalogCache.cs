using System.Collections.Immutable;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace PrilaTra;

/// <summary>
/// The catalog a page leaves behind stays resident per playlist, so coming back to that page
/// shows it at once. The restored page then refreshes itself in the background: it waits, reads
/// the stored section again, waits for an idle machine, reads the source again and hands a newer
/// catalog to the page to commit.
/// </summary>
internal sealed partial class Skin
{
    readonly Dictionary<string, ResidencyIdentity> residents = new(StringComparer.Ordinal);
    // Changes with every catalog page opened, so the warm-up of an earlier page ends.
    long revision;
    readonly CatalogBuildDemand catalogBuildDemand = new();
    CatalogProvider? catalogProvider;

    CatalogProvider Provider => catalogProvider ??= new(this);

    /// <summary>Keeps a catalog resident; the one it replaces counts as rebuilt, so work queued on it stops.</summary>
    void Reside(string id, LoadedCatalog catalog, IEnumerable<string> variants)
    {
        lock (residents)
        {
            if (residents.TryGetValue(id, out var old)) old.Catalog.StructureGeneration++;
            residents[id] = new ResidencyIdentity(catalog, variants.ToImmutableList());
        }
    }

    /// <summary>The playlist's resident catalog; real when a page stored it at a navigation revision.</summary>
    ResidencyIdentity? ToDataWithRevision(string id, out bool real)
    {
        lock (residents)
        {
            residents.TryGetValue(id, out var found);
            real = found?.Catalog.Revision > 0;
            return found;
        }
    }

    bool ReadyTrusted(ResidencyIdentity found) => found.Catalog.Ready(ScopedDigest(found.Catalog.Account));

    WallSample SampledOpen(LoadedCatalog loaded, string kind, string? group, int distance) => loaded.Sample(kind, group, distance);

    /// <summary>
    /// The stored variants hold while the playlist's rows still carry every one; with no rows read
    /// there is nothing to contradict them. The rows are the window's, so they are read on its thread.
    /// </summary>
    bool HydrateDerivedVariants(ResidencyIdentity found) => Dispatcher.Invoke(() =>
        OriginalRows(found.Catalog.Account) is not { } rows || found.HeldBy(Items(rows).Select(row => Txt(row, "Url"))));

    CatalogDemand? WriteDemand(CatalogBuildDemand ledger, string reason) =>
        ledger.Write(reason + "|" + trail.Now.Id + "|" + trail.Now.Tab, Environment.TickCount64);

    /// <summary>
    /// What the playlist's catalog is read from: the account's sync identity and route, and the
    /// time and entity tag of its current playlist read. A newer read gives another digest.
    /// </summary>
    string ScopedDigest(string id)
    {
        var read = CurrentRead(id);
        var tag = read?.Job is { IsCompletedSuccessfully: true } job ? job.Result.EntityTag : null;
        var text = SyncIdentity(id) + "|" + StatusRoute(id).Route + "|" + read?.At.Ticks + "|" + tag;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
    }

    /// <summary>
    /// The size of the page's section in the playlist's stored copy, counted only while the account
    /// is the one the page opened with; the page, folder and lane live in that same section.
    /// </summary>
    CatalogFileSize CatalogFileBytes(string identity, string route, string id, string digest, string kind, int page, string? group, string? folder, string? lane)
    {
        var clock = Stopwatch.StartNew();
        long bytes = 0;
        var url = Txt(Prop(Account(id), "Settings"), "M3uUrl");
        if (url != "" && SyncIdentity(id) == identity && StatusRoute(id).Route == route && ScopedDigest(id) == digest)
            bytes = new PlainSnapshot(BoxSource.ResolveRoot(), PlaylistKey(id, url), NativeChannel).SectionBytes(kind);
        return new(clock.ElapsedMilliseconds, bytes);
    }

    /// <summary>
    /// Warm seeding for a page whose source is already registered: the provider's saved section
    /// lists, or the playlist's stored section rows, are read into memory while the machine is
    /// idle, so the page's folder reads find them there.
    /// </summary>
    void Seed(string tree, string path, string id, int pass, string kind, long rev, string identity, CancellationToken ct)
    {
        if (ct.IsCancellationRequested || rev != revision || SyncIdentity(id) != identity) return;
        var idle = catalogBudget.Available();
        Log($@"{{""event"":""warm_catalog_seed"",""tree"":""{tree}"",""path"":""{path}"",""page"":{pass},""rev"":{rev},""idle"":{Json(idle)}}}");
        if (!idle) return;
        // Warming an account without a provider directory does nothing.
        SectionDirectory.Warm(id, ct);
        var url = Txt(Prop(Account(id), "Settings"), "M3uUrl");
        if (url == "" || StalkerPortal.IsMarker(url)) return;
        // The stored sections are shared with the page's own reads, which run on the interface thread.
        Dispatcher.InvokeAsync(async () =>
        {
            try { await ReadBrowseSection(id, url, kind, ct); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        });
    }

    /// <summary>Waits, at most the given seconds, until background catalog work may run.</summary>
    async Task WaitForAdaptiveIdle(string id, int pass, int seconds)
    {
        var until = Environment.TickCount64 + seconds * 1000L;
        while (!catalogBudget.Available())
        {
            if (Environment.TickCount64 >= until)
            {
                Log($@"{{""event"":""adaptive_idle_timeout"",""portal"":""{Redact(id)}"",""pass"":{pass},""seconds"":{seconds}}}");
                return;
            }
            await Task.Delay(500);
        }
    }

    /// <summary>The idle budget's last reading, as members of the event it ends.</summary>
    string AdaptiveMark(string id, int pass) =>
        $@"""portal"":""{Redact(id)}"",""pass"":{pass},""cpu"":{JsonSerializer.Serialize(catalogBudget.CpuPercent)},""memoryLoad"":{JsonSerializer.Serialize(catalogBudget.MemoryLoad)}";

    /// <summary>
    /// Reads the playlist, or the provider's section, again; when that gives the account a newer
    /// catalog while its page still stands where it was restored, the page is told to commit it.
    /// A user who moved on reads fresh folders already. Without a demand nothing is read.
    /// </summary>
    async Task<string> FetchAndActivateCatalog(string id, string digest, string kind, int page, string? group, string? folder, bool force, CancellationToken ct, CatalogDemand? demand)
    {
        if (demand is null) return "deferred";
        // The reads and the commit share the interface thread with the page and its own reads.
        return await Dispatcher.InvokeAsync(async () =>
        {
            bool changed;
            try
            {
                var url = Txt(Prop(Account(id), "Settings"), "M3uUrl");
                if (url != "" && !StalkerPortal.IsMarker(url))
                {
                    await RecoverPlain(id, ct, force);
                    changed = ScopedDigest(id) != digest;
                }
                else if (ProviderFor(id) is { } provider)
                    changed = await Task.Run(() => provider.Item1.Refresh(provider.Item2, kind == "replays" ? "live" : kind, ct, false, false), ct);
                else return "unavailable";
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                return "failed: " + SectionDirectory.Summary(error);
            }
            if (!changed) return "unchanged";
            var here = Position(trail.Now);
            if (ct.IsCancellationRequested || trail.Now.Id != id || here.Page != page || here.GroupId != group || here.FolderPath != folder) return "moved";
            lock (residents) if (residents.TryGetValue(id, out var resident)) resident.Catalog.StructureGeneration++;
            if (id == indexId) index = null;
            catalogCommitted?.Invoke(id);
            return "activated";
        }, DispatcherPriority.Normal, ct).Task.Unwrap();
    }

    /// <summary>
    /// The provider side of a restored page's refresh: the page command last observed on a wall,
    /// the archived copies of the catch-up section, the check that they still belong to an account
    /// the user may open, and the idle budget the refresh waits on.
    /// </summary>
    private sealed class CatalogProvider(Skin skin)
    {
        internal int ObservedPageCommand { get; set; }
        internal int CatchupOrdinalPass => CatalogPass.Catchup;

        /// <summary>
        /// The stored copy one pass reads: the provider-folder pass the provider's saved live
        /// folders, any other pass the playlist's stored live rows. No copy, or a failed read, gives
        /// no body.
        /// </summary>
        internal Task<LeafRead> ArchivedLeafRace(string id, int pass, CancellationToken ct) => skin.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                if (pass == CatalogPass.ProviderFolder)
                    return new LeafRead(pass, skin.ProviderFor(id) is { } provider ? [.. await provider.Item1.Folders("live", false, ct)] : null);
                var url = Txt(Prop(skin.Account(id), "Settings"), "M3uUrl");
                var rows = url == "" || StalkerPortal.IsMarker(url) ? null : await skin.ReadBrowseSection(id, url, "live", ct);
                return new LeafRead(pass, rows?.Cast<object>().ToArray());
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return new LeafRead(pass, null);
            }
        }).Task.Unwrap();

        /// <summary>
        /// The archived copies witness the account only while one of them has rows and the account
        /// is still one the user may open.
        /// </summary>
        internal Task<bool> TryActivateCatchupIdentityWitness(string id, object[]?[] bodies, CancellationToken ct) =>
            skin.Dispatcher.InvokeAsync(() => !ct.IsCancellationRequested && bodies.Any(body => body is { Length: > 0 })
                && skin.Account(id) != null && !skin.options.HiddenProfiles.Contains(id) && !skin.KnownRestricted(id)).Task;

        internal void ResetAdaptiveBudget(string tree)
        {
            skin.catalogBudget.Reset();
            Log($@"{{""event"":""adaptive_budget_reset"",""tree"":""{tree}""}}");
        }
    }
}
