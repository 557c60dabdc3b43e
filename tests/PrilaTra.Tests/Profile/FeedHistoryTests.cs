using PrilaTra.Core;

namespace PrilaTra.Tests.Profile;

public class HistoryRemovalTests
{
    static readonly DateTime T = new(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
    static Channel Movie(string name, string id) => new() { Name = name, Url = "http://provider.example/movie/u/p/" + id + ".mkv", MediaKind = MediaKind.Movie };

    [Fact]
    public void Removing_a_wall_entry_takes_out_the_native_row_and_the_saved_mark_behind_it_but_keeps_the_resume_point()
    {
        var state = new AppState();
        state.Accounts.Add(new AccountProfile { Id = "a" });
        state.Select("a");
        var library = state.Library("a");
        ViewingHistory.RecordPosition(library, Movie("Dune", "77"), 30000, 120000, T);
        ViewingHistory.RecordPosition(library, Movie("Arrival", "78"), 1000, 120000, T.AddMinutes(1));
        // The newer protected mark stands on the wall for the native Dune row it was stamped from.
        var saved = ProtectedRecent.Merge([], ProtectedRecent.From("a", Movie("Dune", "77"), RouteHistoryView.DirectRemote, T.AddMinutes(5), 90000, 120000)!);
        var dune = HistoryWallModel.Page(RouteHistoryView.Rows("a", state, saved, false), 0).Single(e => e.Title == "Dune");
        Assert.IsType<ProtectedRecent>(dune.Item);

        var removed = HistoryWallModel.Forget(state, saved, dune);

        Assert.Equal([ItemIdentity.For(Movie("Dune", "77"))], removed);
        Assert.Empty(saved);
        Assert.Equal(["Arrival"], RouteHistoryView.Rows("a", state, saved, false).Select(e => e.Title));
        Assert.True(library.ViewingProgress.ContainsKey(removed[0]));
    }
}

public class FilterMetadataQueueTests
{
    static Tile Title(string name) => new(new Channel { Name = name, Group = "Films", MediaKind = MediaKind.Movie }, name, "Films", "", "", "");

    [Fact]
    public void A_batch_publishes_found_titles_within_the_budget_and_a_failed_title_is_asked_again_at_the_next_open()
    {
        using var temp = new TempFolder();
        var now = DateTimeOffset.UtcNow;
        Tile dune = Title("Dune"), arrival = Title("Arrival");
        var verified = new Dictionary<Tile, string> { [dune] = "77", [arrival] = "78" };
        var queue = FilterMetadataQueue.Open(temp.Path, "acct", "movies", "Films", verified, () => now, default)!;
        Task<PosterFacts> Lookup(string id, CancellationToken _) =>
            id == "77" ? Task.FromResult(new PosterFacts("2021", "8.1", "Drama, Sci-Fi", "")) : throw new HttpRequestException("unreachable");

        // The second lookup of the batch waits out the two-second spacing.
        Assert.Equal(TimeSpan.FromSeconds(2), queue.Process(300, Lookup, default));
        Assert.Equal((1, 1, true), (queue.Pending, queue.Revision, queue.Deferred));
        var found = CatalogQuery.Metadata(dune);
        Assert.Equal(["Drama", "Sci-Fi"], found.Genres);
        Assert.Equal((2021, (double?)8.1), (found.Year, found.Rating));

        now = now.AddSeconds(3);
        Assert.Equal(Timeout.InfiniteTimeSpan, queue.Process(300, Lookup, default));
        Assert.Equal((0, 1, false), (queue.Pending, queue.Revision, queue.Deferred));

        // The journal publishes Dune without a lookup and queues Arrival again.
        var reopened = FilterMetadataQueue.Open(temp.Path, "acct", "movies", "Films", verified, () => now, default)!;
        Assert.Equal(1, reopened.Pending);
        Assert.Equal(2021, CatalogQuery.Metadata(dune).Year);
    }
}

public class HistoryPosterTests
{
    [Fact]
    public async Task A_history_poster_is_the_title_with_the_entry_id_or_its_only_namesake_in_a_permitted_folder()
    {
        using var temp = new TempFolder();
        var directory = new SectionDirectory(temp.Path, "scope", (action, category, _) => Task.FromResult(action switch
        {
            "get_vod_categories" => """[{"category_id":"1","category_name":"Films"},{"category_id":"2","category_name":"Hidden"}]""",
            _ => category switch
            {
                "1" => """[{"stream_id":"77","name":"Dune","category_id":"1"},{"stream_id":"79","name":"Twin","category_id":"1"},{"stream_id":"80","name":"Twin","category_id":"1"}]""",
                "2" => """[{"stream_id":"81","name":"Secret","category_id":"2"}]""",
                _ => """[{"stream_id":"77","name":"Dune","category_id":"1"},{"stream_id":"81","name":"Secret","category_id":"2"}]""",
            },
        }));
        ArtTarget byId = new("77", "Renamed", "Films"), byName = new("", "dune", "Films"), twin = new("", "Twin", "Films"), hidden = new("", "Secret", "Hidden");

        var found = await directory.PagePosters("movies", [byId, byName, twin, hidden], folder => folder != "Hidden", default);

        Assert.Equal(["77", "77"], new[] { byId, byName }.Select(t => found[t].Id));
        Assert.False(found.ContainsKey(twin) || found.ContainsKey(hidden));
    }
}
