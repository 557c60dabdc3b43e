namespace PrilaTra.Tests.Profile;

/// <summary>Options reads and writes galreto-settings.json under GALRETO_DATA_ROOT, set here to a temp folder.</summary>
[Collection("GALRETO_DATA_ROOT")]
public class ParentalPinTests : IDisposable
{
    readonly TempFolder temp = new();
    readonly string? saved = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT");
    public ParentalPinTests() => Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", temp.Path);
    public void Dispose() { Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", saved); temp.Dispose(); }

    [Fact]
    public void A_PIN_set_and_saved_is_checked_after_reading_back_and_a_wrong_one_refused()
    {
        var options = Options.Read();
        // The PIN pad hands over Persian and Arabic digits as typed; the entry turns them to ASCII first.
        options.SetPin(ParentalPolicy.Digits("۴٢1۹"));
        options.Locked.Add("home");
        options.LockedFolders.Add(ParentalPolicy.Folder("home", "movies", "Kids"));
        options.LockedFav.Add("home|Movie:2");
        options.FavoriteFolders["Movie:2"] = new FavoriteSlot("Movie", 2) { Locked = true };
        options.Save();

        var read = Options.Read();
        Assert.True(read.CheckPin("4219"));
        Assert.False(read.CheckPin("4218"));
        Assert.Equal(options.LockedFolders, read.LockedFolders);
        Assert.Equal(["home"], read.Locked);
        var hash = read.PinHash;
        read.SetPin("4219");
        Assert.NotEqual(hash, read.PinHash);
        // Without a PIN nothing opens, and no lock is left that nothing could open.
        read.ClearPin();
        Assert.False(read.CheckPin("4219"));
        Assert.Empty(read.Locked.Concat(read.LockedFolders).Concat(read.LockedFav));
        // Favourite folders too, so a new PIN does not find them locked again.
        Assert.False(read.FavoriteFolders["Movie:2"].Locked);
    }

    [Theory]
    [InlineData("12345")]
    [InlineData("١٢٣٤")]
    public void A_PIN_other_than_four_ASCII_digits_is_refused(string pin) =>
        Assert.Throws<ArgumentException>(() => new Options().SetPin(pin));

    [Fact]
    public void Settings_older_than_version_35_are_backed_up_and_reset_for_the_new_layout()
    {
        var old = """{"DesktopUiVersion":20,"DisplayOrder":"Provider","MenuLanguage":"Farsi","Compact":true,"ShowSamples":true,"Lite":true}""";
        var path = temp.File("galreto-settings.json", old);
        var read = Options.Read();
        Assert.Equal((35, "Newest", "English", false, false, true), (read.DesktopUiVersion, read.DisplayOrder, read.MenuLanguage, read.Compact, read.ShowSamples, read.Lite));
        Assert.Equal(old, File.ReadAllText(path + ".pre-1.1.35"));
        // Saved at the new version, so a later choice is kept.
        read.Compact = true; read.Save();
        Assert.True(Options.Read().Compact);
    }
}
