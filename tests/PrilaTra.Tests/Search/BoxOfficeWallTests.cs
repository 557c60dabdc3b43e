using System.Text.Json;

namespace PrilaTra.Tests.Search;

/// <summary>The box-office wall (Skin.CinemaWallPage → CinemaWall.Load) reads its tab's chart through BoxSource.Chart.</summary>
public class BoxOfficeWallTests
{
    [Fact]
    public async Task The_wall_reads_the_chart_of_the_tab_it_shows_from_its_saved_copy()
    {
        using var folder = new TempFolder();
        var feeds = Directory.CreateDirectory(Path.Combine(folder.Path, "galreto-feeds")).FullName;
        void Save(string tab, params string[] titles) => File.WriteAllText(Path.Combine(feeds, "box-" + tab + ".json"),
            JsonSerializer.Serialize(new FeedBatch(DateTimeOffset.UtcNow, titles.Select(t => new Listing(t, "", "", "")).ToList())));
        Save("popular", "Popular film");
        Save("shows", "Show 1", "Show 2", "Show 3");
        var root = BoxSource.ResolveRoot;
        BoxSource.ResolveRoot = () => folder.Path;
        try
        {
            // A copy saved minutes ago serves the tab without asking the metadata host.
            var batch = await BoxSource.Chart("shows", false, CancellationToken.None);
            Assert.Equal(["Show 1", "Show 2", "Show 3"], batch.Rows.Select(l => l.Title));
            Assert.True(batch.FromCache);
        }
        finally { BoxSource.ResolveRoot = root; }
    }
}
