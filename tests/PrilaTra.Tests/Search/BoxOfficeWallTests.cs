using System.Text.Json;

namespace PrilaTra.Tests.Search;

/// <summary>The box-office wall (Skin.CinemaWallPage) loads its chart through RelayHost.CinemaWallMoviesAsync.</summary>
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
            Assert.Equal(["Show 1", "Show 2"], (await RelayHost.CinemaWallMoviesAsync("shows", 2, "", CancellationToken.None, false)).Select(l => l.Title));
            // A tab the charts don't list reads Popular, never another tab's chart.
            Assert.Equal(["Popular film"], (await RelayHost.CinemaWallMoviesAsync("nonsense", 12, "", CancellationToken.None, false)).Select(l => l.Title));
        }
        finally { BoxSource.ResolveRoot = root; }
    }
}
