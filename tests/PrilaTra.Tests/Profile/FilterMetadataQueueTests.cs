/*
 * Runs a metadata queue over two verified titles, where one lookup succeeds and one fails. It
 * checks the wait the queue returns, its counters, and what a queue reopened on the same folder
 * restores from its journal.
 */
using PrilaTra.Core;

namespace PrilaTra.Tests.Profile;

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
        // The clock reads the local variable now, so the test moves time forward by reassigning
        // it.
        var queue = FilterMetadataQueue.Open(temp.Path, "acct", "movies", "Films", verified, () => now, default)!;
        Task<PosterFacts> Lookup(string id, CancellationToken _) =>
            id == "77" ? Task.FromResult(new PosterFacts("2021", "8.1", "Drama, Sci-Fi", "")) : throw new HttpRequestException("unreachable");

        // The second lookup of the batch waits out the two-second spacing.
        Assert.Equal(TimeSpan.FromSeconds(2), queue.Process(300, Lookup, default));
        Assert.Equal((1, 1, true), (queue.Pending, queue.Revision, queue.Deferred));
        var found = CatalogQuery.Metadata(dune);
        Assert.Equal(["Drama", "Sci-Fi"], found.Genres);
        Assert.Equal((2021, (double?)8.1), (found.Year, found.Rating));

        // Three seconds on, Arrival's lookup runs and fails. Nothing is left to wait for, and
        // Revision stays at 1 because nothing new was published.
        now = now.AddSeconds(3);
        Assert.Equal(Timeout.InfiniteTimeSpan, queue.Process(300, Lookup, default));
        Assert.Equal((0, 1, false), (queue.Pending, queue.Revision, queue.Deferred));

        // The journal publishes Dune without a lookup and queues Arrival again.
        var reopened = FilterMetadataQueue.Open(temp.Path, "acct", "movies", "Films", verified, () => now, default)!;
        // Arrival's failure was not stored as a result, so it is the one title pending again.
        Assert.Equal(1, reopened.Pending);
        Assert.Equal(2021, CatalogQuery.Metadata(dune).Year);
    }
}
