using System.Text.Json;

namespace PrilaTra;

/// <summary>
/// Refresh history of one account identity, or of the shared "control" step, kept on disk so the
/// schedule survives restarts. Times are Unix milliseconds; zero means never.
/// </summary>
internal sealed record CatalogCoverage(long FullAt = 0, long LightAt = 0, long FullFailure = 0, long LightFailure = 0,
    long BootstrapAt = 0, bool Restricted = false, bool PosterPass = false)
{
    const long FullEvery = 24 * 3_600_000L, LightEvery = 3_600_000L;
    // A failure is retried well before the regular interval, yet not on every 30 second tick.
    const long RetryAfter = 15 * 60_000L;

    /// <summary>
    /// Full work is owed until a first full refresh succeeds and again once it is a day old; while
    /// it is owed no light work runs in its place.
    /// </summary>
    internal CatalogWork Next(long now, bool force)
    {
        if (force) return CatalogWork.Full;
        if (FullAt == 0 || now - FullAt >= FullEvery) return Settled(FullFailure, now) ? CatalogWork.Full : CatalogWork.None;
        return now - LightAt >= LightEvery && Settled(LightFailure, now) ? CatalogWork.Light : CatalogWork.None;
    }

    static bool Settled(long failure, long now) => failure <= 0 || now - failure >= RetryAfter;

    /// <summary>A full refresh also counts as the light one, and clears both failures.</summary>
    internal CatalogCoverage Succeeded(CatalogWork work, long now, bool limited) => work switch
    {
        CatalogWork.Full => this with { FullAt = now, LightAt = now, FullFailure = 0, LightFailure = 0, Restricted = limited },
        CatalogWork.Light => this with { LightAt = now, LightFailure = 0, Restricted = limited },
        _ => this
    };

    internal CatalogCoverage Failed(CatalogWork work, long now) => work switch
    {
        CatalogWork.Full => this with { FullFailure = now },
        CatalogWork.Light => this with { LightFailure = now },
        _ => this
    };

    /// <summary>
    /// The start shared by every account that has no full refresh yet: the window one of them
    /// already holds, else now; zero when every account has been fully refreshed.
    /// </summary>
    internal static long BootstrapStart(IEnumerable<CatalogCoverage> clocks, long now)
    {
        var waiting = clocks.Where(c => c.FullAt == 0).ToList();
        if (waiting.Count == 0) return 0;
        long open = waiting.Max(c => c.BootstrapAt);
        return open != 0 ? open : now;
    }

    /// <summary>A missing or unreadable file reads as a clock that has never run.</summary>
    internal static CatalogCoverage Load(string path)
    {
        try { return JsonSerializer.Deserialize<CatalogCoverage>(File.ReadAllText(path)) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    // Written to a temporary file and moved over the old one, so a crash never leaves half a clock.
    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this));
            File.Move(temp, path, true);
        }
        finally { File.Delete(temp); }
    }
}
