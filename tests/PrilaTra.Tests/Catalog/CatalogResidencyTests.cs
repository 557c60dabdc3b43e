using System.Collections.Immutable;

namespace PrilaTra.Tests.Catalog;

public class CatalogResidencyTests
{
    /// <summary>
    /// Ready under digest "d1", with a stored wall at folder "Action", page 2, resting on title
    /// "film".
    /// </summary>
    static LoadedCatalog Stored(string digest = "d1", Index? index = null) => new()
    {
        Account = "acc", Tab = "movies", Index = index ?? new Index(), Group = "Action", Page = 2, Digest = digest,
        Revision = 4, Movie = "film", Closure = LoadedCatalog.WallStages
    };

    [Fact]
    public void A_resident_catalog_is_trusted_only_under_its_digest_and_until_it_is_replaced()
    {
        var catalog = Stored();
        var resident = new ResidencyIdentity(catalog, []);

        Assert.True(catalog.Ready("d1") && resident.IsTrustedBy(catalog));
        Assert.False(catalog.Ready("d2"));
        // A catalog that carries only a digest is not ready, even under that digest.
        Assert.False(new LoadedCatalog { Digest = "d1" }.Ready("d1"));
        // Any structure change invalidates the resident identity, even under the same digest.
        catalog.StructureGeneration++;
        Assert.False(resident.IsTrustedBy(catalog));
    }

    [Fact]
    public void A_restored_wall_returns_to_its_title_only_at_the_folder_it_was_stored_in()
    {
        var catalog = Stored();

        Assert.Equal(new WallSample("film", LoadedCatalog.WallStages), catalog.Sample("movies", null, 0));
        // Folders match regardless of case. Another folder, or a nonzero last argument, restores
        // no title, and another tab gets no stages.
        Assert.Equal("film", catalog.Sample("movies", "ACTION", 0).Movie);
        Assert.Null(catalog.Sample("movies", "Drama", 0).Movie);
        Assert.Null(catalog.Sample("movies", "Action", 1).Movie);
        Assert.Empty(catalog.Sample("series", "Action", 0).Closure);
    }

    [Fact]
    public void Stored_variants_hold_only_while_the_source_still_carries_every_one()
    {
        var resident = new ResidencyIdentity(Stored(), ImmutableList.Create("http://a/1.m3u8", "http://a/2.m3u8"));

        // Order and extra entries don't matter, but every stored variant must still be present.
        Assert.True(resident.HeldBy(["http://a/2.m3u8", "http://a/1.m3u8", "http://a/3.m3u8"]));
        Assert.False(resident.HeldBy(["http://a/1.m3u8"]));
    }
}
