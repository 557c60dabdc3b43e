/*
 * Resolves posters for history entries against a fetched VOD catalog. A match by entry id wins
 * over the name, a name matches only when it has a single namesake, and the folder predicate keeps
 * titles in refused folders out.
 */
using PrilaTra.Core;

namespace PrilaTra.Tests.Profile;

public class HistoryPosterTests
{
    [Fact]
    public async Task A_history_poster_is_the_title_with_the_entry_id_or_its_only_namesake_in_a_permitted_folder()
    {
        using var temp = new TempFolder();
        // The fetch answers by action: the category list, then streams for each category id, and a
        // combined list for any other category.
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
        // "Twin" has two streams in Films, so the name is ambiguous and no poster is given.
        Assert.False(found.ContainsKey(twin) || found.ContainsKey(hidden));
    }
}
