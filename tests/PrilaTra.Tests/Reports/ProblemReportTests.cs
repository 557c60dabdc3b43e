using System.Text.Json;
using System.Web;

namespace PrilaTra.Tests.Reports;

/// <summary>
/// Report a problem (PanelReportTools): Report.Save posts to the provider panel and Report.Check
/// reads the status, through a loopback panel that files reports as ReportState.Status reads them.
/// </summary>
public class ProblemReportTests
{
    [Fact]
    public async Task A_sent_report_is_found_by_the_status_check_until_the_panel_holds_none_and_a_refused_send_fails()
    {
        var filed = new Dictionary<string, string>();
        bool refuse = false;
        using var panel = new Loopback(r =>
        {
            if (r.HttpMethod == "POST" && refuse) return (404, "");
            if (r.HttpMethod == "POST")
            {
                using var body = JsonDocument.Parse(new StreamReader(r.InputStream).ReadToEnd());
                string F(string name) => body.RootElement.GetProperty(name).ToString();
                lock (filed) filed[string.Join("|", F("panel_mac"), F("remote_config_id"), F("content_kind"), F("content_remote_id"))] = "NOT_READ";
                return (200, "{}");
            }
            var q = HttpUtility.ParseQueryString(r.Url!.Query);
            lock (filed) return filed.TryGetValue(string.Join("|", q["mac"], q["remote_config_id"], q["content_kind"], q["content_remote_id"]), out var state)
                ? (200, $$"""{"status":"{{state}}"}""") : (404, "");
        });
        using var client = panel.Https();
        var film = new Tile(new { Url = "http://tv.test/movie/u/p/1234.mkv", MediaKind = "Movie" }, "Film", "Drama", "", "", "");

        // As PanelReportTools sends it: the values OpenSourceReport gives, to the update address.
        var id = await Report.Save(film, "home", new() { ["NOT_WORKING"] = "NO" }, "cfg-9", "1234", "MOVIE",
            Skin.AppConfig.PlayReportUpdateUrl, "NOT_WORKING since noon", "02:1A:2B:3C:4D:5E", "cfg-9", null, client);

        Assert.True(await Report.Check("home", id, null, client));
        // Once the panel holds no report for the item it answers 404, which reads as no open report.
        lock (filed) filed.Clear();
        Assert.False(await Report.Check("home", id, null, client));
        // A send the panel refuses is an error, not a report filed under a name.
        refuse = true;
        await Assert.ThrowsAsync<HttpRequestException>(() => Report.Save(film, "home", new() { ["NOT_WORKING"] = "NO" }, "cfg-9", "1234",
            "MOVIE", Skin.AppConfig.PlayReportUrl, "", "02:1A:2B:3C:4D:5E", "", null, client));
    }
}
