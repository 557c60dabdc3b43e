using PrilaTra.Core;

namespace PrilaTra.Tests.Search;

public class CatalogSearchTests
{
    static Channel Row(MediaKind kind, string name, string group, string url, string seriesId = "", CatchupMode catchup = CatchupMode.None) =>
        new() { MediaKind = kind, Name = name, Group = group, Url = url, SeriesId = seriesId, CatchupMode = catchup };

    /// <summary>A section index as the catalog builds it from playlist rows.</summary>
    static Index Build(string section, params Channel[] rows) => Index.Build(rows, section, CancellationToken.None, (_, _) => true);

    static List<SearchHit> Find(IEnumerable<SearchSlice> slices, string query) =>
        CatalogSearch.Find(slices, query, (section, tile) => tile.Group != "Locked", CancellationToken.None);

    [Fact]
    public void Every_word_must_match_and_each_title_is_listed_once_per_section()
    {
        var mbc = Row(MediaKind.Live, "MBC 2 HD", "Arabic", "http://tv.example/live/u/p/1.ts");
        var mbcAgain = Row(MediaKind.Live, "MBC 2 HD", "Backup", mbc.Url);
        var rotana = Row(MediaKind.Live, "Rotana HD", "Arabic", "http://tv.example/live/u/p/2.ts", catchup: CatchupMode.StandardCatchup);
        var locked = Row(MediaKind.Live, "MBC 2 Plus HD", "Locked", "http://tv.example/live/u/p/3.ts");
        var film = Row(MediaKind.Movie, "Dark Waters", "Films", "http://tv.example/movie/u/p/4.mp4");
        Channel[] episodes = [Row(MediaKind.Series, "Dark S01E01 Secrets", "Drama", "http://tv.example/series/u/p/5.mkv", "77"),
                              Row(MediaKind.Series, "Dark S01E02 Lies", "Drama", "http://tv.example/series/u/p/6.mkv", "77")];
        var live = Build("live", mbc, mbcAgain, rotana, locked);
        SearchSlice[] slices = [new("live", live), new("replays", live), new("movies", Build("movies", film)),
                                new("series", Build("series", episodes)), new("favorites", Build("favorites", mbc, film, episodes[1]))];

        // Words in any order; the same stream, show or episode in another folder or in favorites is not repeated,
        // a locked folder is left out, and a channel without catch-up is no replay.
        var hit = Assert.Single(Find(slices, "hd  mbc"));
        Assert.Equal(("live", mbc), (hit.Section, hit.Tile.Item));
        Assert.Equal(["live", "replays"], Find(slices, "rotana").Select(h => h.Section));
        // A show whose name matches is one hit, not one per episode.
        Assert.Equal([("movies", "Dark Waters"), ("series", "Dark")], Find(slices, "dark").Select(h => (h.Section, h.Title)));
        // A show that does not match is searched by its episode names.
        hit = Assert.Single(Find(slices, "lies dark"));
        Assert.Equal(("series", "Dark", "Dark S01E02 Lies"), (hit.Section, hit.Tile.Show, hit.Title));
        Assert.Empty(Find(slices, "  "));
    }

    [Fact]
    public void Favorites_credit_each_row_to_its_own_media_section()
    {
        var episode = Row(MediaKind.Episode, "Loose episode", "Drama", "http://tv.example/series/u/p/9.mkv");
        var film = Row(MediaKind.Movie, "Loose film", "Films", "http://tv.example/movie/u/p/8.mp4");
        var hits = Find([new("favorites", Build("favorites", episode, film))], "loose");
        Assert.Equal(("movies", film), (Assert.Single(hits).Section, hits[0].Tile.Item));
    }

    [Theory]
    [InlineData("مُسَلسَل", "مسلسل")]                        // diacritics dropped
    [InlineData("كـتاب", "کتاب")]                            // tatweel dropped, Arabic kaf as Persian kaf
    [InlineData("علي", "علی")]                               // Arabic yeh as Persian yeh
    [InlineData("مستشفى", "مستشفی")]                          // alef maksura as Persian yeh
    [InlineData("\uFEDB\uFE98\uFE8E\uFE8F", "کتاب")]          // presentation forms reduce to letters
    [InlineData("می\u200Cخواهم", "میخواهم")]                  // zero-width non-joiner dropped
    [InlineData("MBC ٢", "mbc ۲")]                           // Arabic-Indic and Persian digits as ASCII
    public void Arabic_and_Persian_spellings_of_a_name_find_each_other(string name, string query)
    {
        var slices = new[] { new SearchSlice("live", Build("live", Row(MediaKind.Live, name, "News", "http://tv.example/live/u/p/1.ts"))) };
        Assert.Single(Find(slices, query));
    }
}
