using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PrilaTra;

/// <summary>
/// Problem reports sent to the provider panel: the addresses, the panel's playlists, ReportState,
/// the closure of the same screen in Skin.ReportStatusAndParentalLocks.cs, and Report, the client PanelReportTools
/// (Skin.ParentalAccessAndReportTools.cs) calls, which stands outside Skin so it runs without the interface.
/// </summary>
internal sealed partial class Skin
{
    internal static class AppConfig
    {
        internal const string PlayReportUrl = "https://api.player-reports.example/v1/provider/reports";
        internal const string PlayReportUpdateUrl = PlayReportUrl + "/update";
    }

    /// <summary>The send button's name, which says it goes to the provider panel.</summary>
    string PanelLabel(string text) => L("Provider panel", "پنل ارائه‌دهنده") + ": " + text;

    /// <summary>
    /// The device is linked to a provider panel once the panel owns any of its playlists.
    /// </summary>
    static bool PanelSignedIn()
    {
        try { return ReadBindings().Managed.Count > 0; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return false; }
    }

    /// <summary>The message for a failed panel call, with the panel's HTTP status when it gave one.</summary>
    static string PanelErr(Exception error, string message) =>
        error is HttpRequestException { StatusCode: { } code } ? message + " (HTTP " + (int)code + ")" : message;

    /// <summary>The state's panel-owned playlists, as the panel lists them.</summary>
    static IEnumerable<PanelAccount> PanelInventory(object? state) =>
        Items(Prop(state, "Accounts")).Where(a => Prop(a, "PanelManaged") is true).Select(a =>
        {
            var settings = Prop(a, "Settings");
            var m3u = Txt(settings, "M3uUrl");
            var stalker = StalkerPortal.IsMarker(m3u);
            return new PanelAccount(Txt(a, "Id"), Txt(a, "Name"), m3u == "" || stalker ? Txt(settings, "ServerUrl") : m3u,
                Txt(settings, "Username"), Txt(settings, "Password"), m3u == "") { Stalker = stalker };
        });

    /// <summary>A JSON member as text; a missing or null member is empty.</summary>
    static string S(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var member) && member.ValueKind != JsonValueKind.Null ? member.ToString() : "";

    private sealed partial class ReportState
    {
        public Skin skin;
        public CancellationToken life;
        public Tile tile;
        public string account, owner, remote, kind, mac;
        public CheckBox[] fields;
        public string[] reasons;
        public TextBox notes;
        public TextBlock status;
        public Button send, again;
        public bool busy, hasOpenReport;
        public int generation;

        /// <summary>The screen is live until its lifetime ends.</summary>
        internal bool Live() => !life.IsCancellationRequested;

        /// <summary>
        /// Sending needs an open report or a checked problem, and waits while a call runs.
        /// </summary>
        internal void Render()
        {
            send.IsEnabled = !busy && (hasOpenReport || fields.Any(box => box.IsChecked == true));
            AutomationProperties.SetName(send, skin.PanelLabel(send.IsEnabled ? "Send report" : "Describe problem to enable"));
        }
    }
}

/// <summary>
/// The report calls, in the shape ReportState.Status uses: a JSON post of the problem, and a
/// status read where 204 or 404 means no report is on file. The panel files a report under the
/// device, its playlist and the item's kind and provider id, and reads its status by the same.
/// </summary>
internal static class Report
{
    /// <summary>
    /// The name a report on this item is filed and read under, from the values
    /// OpenSourceReport hands PanelReportTools: the device, the panel's playlist, and the item's
    /// kind and provider id.
    /// </summary>
    internal static string Identifier(string account, Tile tile)
    {
        string media = Index.Get(tile.Item, "MediaKind")?.ToString() ?? "", url = Index.Get(tile.Item, "Url")?.ToString() ?? "";
        var kind = tile.Episode > 0 || media == "Episode" ? "EPISODE" : media.ToUpperInvariant();
        // A series goes by its parent id as Bookmark (Skin.FavoriteRowsAndSources.cs) takes it: the "series:" suffix,
        // else the native parent, else SeriesId.
        var remote = kind != "SERIES" ? LiveReturn.NumericId(RelayHost.Gateway?.FavoriteSourceAddress(account, url) ?? url)
            : url.StartsWith("series:", StringComparison.OrdinalIgnoreCase) ? url[7..]
            : PlainCatalog.NativeParent(tile.Item, url) is { Length: > 0 } parent ? parent : Index.Get(tile.Item, "SeriesId")?.ToString() ?? "";
        return Name(RelayHost.AppIdentity.ToUpperInvariant(), Skin.ManagedReportId(account), kind, remote);
    }

    /// <summary>The panel's status query for a report (ReportState.Status).</summary>
    static string Name(string mac, string owner, string kind, string remote) =>
        "mac=" + Uri.EscapeDataString(mac) + "&remote_config_id=" + Uri.EscapeDataString(owner)
        + "&content_kind=" + Uri.EscapeDataString(kind) + "&content_remote_id=" + Uri.EscapeDataString(remote);

    /// <summary>
    /// Posts a new report, or an update of report id, and returns the name it is filed under.
    /// </summary>
    internal static async Task<string> Save(Tile tile, string account, Dictionary<string, string> issues, string owner,
        string remote, string kind, string url, string note, string mac, string id, string? route, HttpClient? client = null)
    {
        var body = new
        {
            report_id = id, remote_config_id = owner, panel_mac = mac,
            device_type = "WINDOWS", device_model = Environment.OSVersion.VersionString, app_version = "1.1.48",
            content_kind = kind, content_remote_id = remote, title = tile.Name[..Math.Min(tile.Name.Length, 240)],
            season = tile.Season, episode = tile.Episode, issue_codes = issues.Keys.ToArray(), issue_details = issues,
            note, app_state_context = new { route = route ?? "direct" }, schema_version = 48,
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        using var reply = await Send(request, client);
        return Name(mac, owner, kind, remote);
    }

    /// <summary>True while the report is open: not read yet, read, or being checked.</summary>
    internal static async Task<bool> Check(string account, string id, string? route, HttpClient? client = null)
    {
        if (id == "") return false;
        using var request = new HttpRequestMessage(HttpMethod.Get, Skin.AppConfig.PlayReportUrl + "/status?" + id
            + "&route=" + (route ?? "direct"));
        using var reply = await Send(request, client);
        return reply.RootElement.ValueKind == JsonValueKind.Object && reply.RootElement.TryGetProperty("status", out var state)
            && state.ToString().ToUpperInvariant() is "NOT_READ" or "READ" or "CHECKING";
    }

    static async Task<JsonDocument> Send(HttpRequestMessage request, HttpClient? given)
    {
        using var own = given == null ? RelayCore.Client() : null;
        var client = given ?? own!;
        // Each call is bounded at 20 seconds and buffers at most 64 KB of reply.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.UserAgent.ParseAdd("GALRETO-Player-Windows/1.1.48");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // Only for a status read do 204 and 404 mean no report; a refused send is an error.
        if (request.Method == HttpMethod.Get && response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return JsonDocument.Parse("null");
        response.EnsureSuccessStatusCode();
        await response.Content.LoadIntoBufferAsync(1024 * 64).WaitAsync(timeout.Token);
        var read = await response.Content.ReadAsByteArrayAsync(timeout.Token);
        return read.Length == 0 ? JsonDocument.Parse("null") : JsonDocument.Parse(read);
    }
}
