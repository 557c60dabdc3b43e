/*
 * Collects the outcome of one playlist check as six labelled cells plus route, network, catalog
 * and verdict text, and renders it as a three-section text report. Cells match Labels by index;
 * the report prints the first five cells and gives the sixth as Summary.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;

namespace PrilaTra;

internal sealed class PlaylistCheckResult
{
    /// <summary>
    /// Each cell starts as a dash with "Not measured" until a check fills it.
    /// </summary>
    internal readonly DiagnosticCell[] Cells = Enumerable.Range(0, 6).Select(_ => new DiagnosticCell("—", "Not measured")).ToArray();
    internal string Route = "";
    internal string Catalog = "";
    internal string Network = "";
    internal string Summary = "";
    internal readonly List<string> Guidance = [];
    internal string EvidenceStrength = "Limited";
    internal int RetrySeconds = 30;
    internal DateTimeOffset Observed = DateTimeOffset.Now;
    internal static readonly string[] Labels = ["Response", "Port", "Live test", "Movie test", "Speed", "Result"];
    /// <summary>
    /// Observed prints in local time with its offset; a null desktop adds no lines after the fixed
    /// caution.
    /// </summary>
    internal string Transcript(IEnumerable<string>? desktop = null) => DiagnosticTerminal.Report([[
            "Route: " + Route,
            "Network: " + Network,
            "Local catalog: " + Catalog,
            "Observed: " + Observed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)
        ],
        [.. Labels.Take(5).Select((label, i) => label.ToUpperInvariant() + ": " + Cells[i].Value + " · " + Cells[i].Note)],
        [.. (new[] { "Result: " + Summary, "Evidence strength: " + EvidenceStrength }).Concat(Guidance), "A byte sample does not confirm decoding or uninterrupted playback.", .. (desktop ?? [])]]);
}

/// <summary>
/// Bundles one check's inputs; the trailing members default to null or false, so callers may omit
/// them.
/// </summary>
internal sealed record CheckTarget(Uri Endpoint, bool Xtream, bool Protected, string Route, string LocalCatalog, string Network,
    Uri? Live, Uri? Movie, HttpClient? AccountClient, HttpClient? MediaClient, Func<Uri, bool>? MediaAllowed, Func<bool>? Playback,
    Func<bool>? Current, string? Block = null, Action<int>? ProviderWait = null, Action<Uri, PlaylistDiagnostics.Sample>? Sampled = null,
    Func<Uri, PlaylistDiagnostics.Sample>? Cached = null, HttpClient? PublicMediaClient = null, Func<bool>? OnProviderHold = null,
    Func<CancellationToken, Task<int>>? PortalProbe = null, bool WaitForMediaSlot = false);
