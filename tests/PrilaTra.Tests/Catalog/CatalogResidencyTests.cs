using System.Collections.Immutable;

namespace PrilaTra.Tests.Catalog;

public class CatalogResidencyTests
{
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
        Assert.False(new LoadedCatalog { Digest = "d1" }.Ready("d1"));
        catalog.StructureGeneration++;
        Assert.False(resident.IsTrustedBy(catalog));
    }

    [Fact]
    public void A_restored_wall_returns_to_its_title_only_at_the_folder_it_was_stored_in()
    {
        var catalog = Stored();

        Assert.Equal(new WallSample("film", LoadedCatalog.WallStages), catalog.Sample("movies", null, 0));
        Assert.Equal("film", catalog.Sample("movies", "ACTION", 0).Movie);
        Assert.Null(catalog.Sample("movies", "Drama", 0).Movie);
        Assert.Null(catalog.Sample("movies", "Action", 1).Movie);
        Assert.Empty(catalog.Sample("series", "Action", 0).Closure);
    }

    [Fact]
    public void Stored_variants_hold_only_while_the_source_still_carries_every_one()
    {
        var resident = new ResidencyIdentity(Stored(), ImmutableList.Create("http://a/1.m3u8", "http://a/2.m3u8"));

        Assert.True(resident.HeldBy(["http://a/2.m3u8", "http://a/1.m3u8", "http://a/3.m3u8"]));
        Assert.False(resident.HeldBy(["http://a/1.m3u8"]));
    }

    [Fact]
    public void A_build_demand_for_the_same_work_is_refused_within_its_window()
    {
        var ledger = new CatalogBuildDemand();

        Assert.NotNull(ledger.Write("warm|acc|movies", 1000));
        Assert.Null(ledger.Write("warm|acc|movies", 1000 + CatalogBuildDemand.Window - 1));
        Assert.NotNull(ledger.Write("warm|acc|series", 2000));
        Assert.NotNull(ledger.Write("warm|acc|movies", 1000 + CatalogBuildDemand.Window));
    }

    [Fact]
    public void A_new_folder_pick_cancels_the_read_of_the_previous_one_and_the_wheel_is_busy_while_it_runs()
    {
        var wheel = new PosterWheel();
        var first = wheel.MoveRead.Lease();
        wheel.BeginPlay("local-TV hold");
        Assert.True(wheel.Busy);

        var second = wheel.MoveRead.Lease();
        Assert.True(first.IsCancellationRequested);
        Assert.False(second.IsCancellationRequested);
        second.Cancel();
        Assert.False(wheel.Busy);
        wheel.MoveRead.Lease();
        wheel.Booted();
        Assert.False(wheel.Busy);
    }

    [Fact]
    public void The_folder_guide_counts_the_band_above_the_list_as_line_zero()
    {
        Assert.Equal((0, -4d), CatalogGuide.Pointer(-12, 32));
        Assert.Equal((1, -6d), CatalogGuide.Pointer(10, 32));
        Assert.Equal((3, 5d), CatalogGuide.Pointer(85, 32));
    }

    [Fact]
    public void A_page_reads_replays_from_the_catch_up_pass_and_other_tabs_from_their_provider_or_the_playlist()
    {
        Assert.Equal(CatalogPass.Catchup, CatalogPass.For("replays", true));
        Assert.Equal(CatalogPass.ProviderFolder, CatalogPass.For("movies", true));
        Assert.Equal(CatalogPass.WholePlaylist, CatalogPass.For("live", false));
    }
}
