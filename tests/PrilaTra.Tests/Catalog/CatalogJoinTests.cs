using PrilaTra.Core;

namespace PrilaTra.Tests.Catalog;

public class CatalogJoinTests
{
    static Tile Movie(string name, string id, string folder) =>
        new(new Channel { Name = name, Group = folder, Url = "http://provider.example/movie/u/p/" + id + ".mkv", MediaKind = MediaKind.Movie }, name, folder, "", "", name);

    // The wall's filter reads the folder's titles, has the provider's folder list confirm their ids
    // and fill what it knows, then queues the confirmed titles whose details are still missing.
    [Fact]
    public async Task The_filter_queues_the_folder_titles_the_provider_confirms_and_lacks_details_for()
    {
        using var temp = new TempFolder();
        var api = new SectionDirectory(temp.Path, "scope", (action, category, _) => Task.FromResult(action switch
        {
            "get_vod_categories" => """[{"category_id":"1","category_name":"Films"},{"category_id":"2","category_name":"Other"}]""",
            _ => """[{"stream_id":"77","name":"Dune","category_id":"1","genre":"Drama","year":"2021","rating":"8.1"},{"stream_id":"78","name":"Arrival","category_id":"1"},{"stream_id":"90","name":"Elsewhere","category_id":"2"}]""",
        }));
        Tile dune = Movie("Dune", "77", "Films"), arrival = Movie("Arrival", "78", "Films"), stray = Movie("Stray", "99", "Films");
        var verified = new Dictionary<Tile, string>();

        await CatalogTitleFacts.PrepareFolder([dune, arrival, stray], "Films", false, api, _ => true, default, verified: (tile, id) => verified[tile] = id);
        var queue = FilterMetadataQueue.Open(temp.Path, "acct", "movies", "Films", verified, () => DateTimeOffset.UtcNow, default)!;

        Assert.Equal(["77", "78"], verified.Values.Order());
        Assert.Equal(2021, CatalogQuery.Metadata(dune).Year);
        // Dune came with its genre, year and rating; only Arrival waits for its details.
        Assert.Equal(1, queue.Pending);
    }
}
