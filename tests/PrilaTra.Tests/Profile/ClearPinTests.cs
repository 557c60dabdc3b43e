namespace PrilaTra.Tests.Profile;

/// <summary>
/// Clear PIN (ParentRail.ClearPin) saves Options.ClearPin; galreto-settings.json lives under
/// GALRETO_DATA_ROOT, set here to a temp folder.
/// </summary>
[Collection("GALRETO_DATA_ROOT")]
public class ClearPinTests : IDisposable
{
    readonly TempFolder temp = new();
    readonly string? saved = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT");
    public ClearPinTests() => Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", temp.Path);
    public void Dispose() { Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", saved); temp.Dispose(); }

    [Fact]
    public void Clearing_the_PIN_lifts_favourite_folder_locks_so_a_new_PIN_finds_them_open()
    {
        var options = Options.Read();
        options.SetPin("4219");
        options.LockedFav.Add("home|Movie:2");
        options.FavoriteFolders["Movie:2"] = new FavoriteSlot("Movie", 2) { Locked = true };
        options.LockedChannels.Add("home|7");
        options.ParentFolderIds[ParentalPolicy.Remote("home", "live", "12")] = "Kids";
        options.Save();

        var read = Options.Read();
        read.ClearPin();
        read.Save();
        var after = Options.Read();
        after.SetPin("1357");
        Assert.Empty(after.LockedFav.Concat(after.LockedChannels).Concat(after.ParentFolderIds.Keys));
        Assert.False(after.FavoriteFolders["Movie:2"].Locked);
        Assert.False(after.CheckPin("4219"));
    }
}
