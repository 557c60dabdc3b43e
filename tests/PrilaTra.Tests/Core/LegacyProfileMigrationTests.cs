using PrilaTra.Core;

namespace PrilaTra.Tests.Core;

public class LegacyProfileMigrationTests
{
    /// <summary>
    /// ids are raw JSON fragments, so "\"a1\",\"A1\"" builds two accounts.
    /// </summary>
    static string State(int schema = 2, string selected = "a1", string ids = "\"a1\"")
    {
        var accounts = ids.Split(',').Select(id => "{\"Id\":" + id + ",\"Name\":\"Home\",\"Settings\":{\"M3uUrl\":\"http://h/list.m3u\",\"PreferredPlayerPath\":\"vlc.exe\"}}");
        return "{\"SchemaVersion\":" + schema + ",\"SelectedAccountId\":\"" + selected + "\",\"Accounts\":[" + string.Join(",", accounts) +
            "],\"AccountLibraries\":{\"a1\":{\"FavoriteIds\":[\"x\"]}}}";
    }

    [Fact]
    public void A_saved_1_1_33_library_is_read_into_a_current_profile()
    {
        using var temp = new TempFolder();
        var file = temp.File("ClassicProfile/accounts/accounts.json", State());
        var recovered = false;
        var state = LegacyProfileMigration.ReadState(file, () => recovered = true);

        Assert.False(recovered);
        // A schema 2 file is read as current schema 1. The saved player path is cleared and the
        // library is kept.
        Assert.Equal(1, state.SchemaVersion);
        Assert.Equal("a1", state.SelectedAccountId);
        Assert.Equal("http://h/list.m3u", state.Account.M3uUrl);
        Assert.All(state.Accounts, a => Assert.Equal("", a.Settings.PreferredPlayerPath));
        Assert.Equal(["x"], state.SelectedLibrary.FavoriteIds);
    }

    [Fact]
    public void An_unreadable_account_file_falls_back_to_its_backup_but_a_newer_schema_does_not()
    {
        using var temp = new TempFolder();
        var file = temp.File("accounts.json", "{ not json");
        // An unreadable file falls back to its .bak, and the callback reports the recovery.
        temp.File("accounts.json.bak", State());
        var recovered = false;
        Assert.Equal("a1", LegacyProfileMigration.ReadState(file, () => recovered = true).SelectedAccountId);
        Assert.True(recovered);

        File.WriteAllText(file, State(schema: 3));
        // A newer schema throws instead of falling back.
        Assert.Throws<NotSupportedException>(() => LegacyProfileMigration.ReadState(file));
    }

    /// <summary>
    /// Refused: a selected id that no account has, ids differing only by case, and an id containing
    /// a slash.
    /// </summary>
    [Theory]
    [InlineData("other", "\"a1\"")]
    [InlineData("a1", "\"a1\",\"A1\"")]
    [InlineData("a1", "\"a/1\"")]
    public void Inconsistent_account_files_are_refused(string selected, string ids)
    {
        using var temp = new TempFolder();
        var file = temp.File("accounts.json", State(selected: selected, ids: ids));
        Assert.Throws<InvalidDataException>(() => LegacyProfileMigration.ReadState(file));
    }

    [Fact]
    public void Import_finds_nothing_to_move_or_refuses_a_profile_without_its_account_file()
    {
        using var temp = new TempFolder();
        var source = Path.Combine(temp.Path, "ClassicProfile"); var target = Path.Combine(temp.Path, "Profile");
        // A missing folder, or one with only unrelated files, has nothing to move. A source equal
        // to the target is an ArgumentException.
        Assert.Equal("no-previous-profile", LegacyProfileMigration.Import(source, target));
        temp.File("ClassicProfile/notes.txt", "unrelated");
        Assert.Equal("no-previous-profile", LegacyProfileMigration.Import(source, target));
        Assert.Throws<ArgumentException>(() => LegacyProfileMigration.Import(source, source));

        temp.File("ClassicProfile/galreto-history/h.json", "{}");
        // History without its account file is refused. Nothing is moved and no marker is written.
        var error = Assert.Throws<InvalidDataException>(() => LegacyProfileMigration.Import(source, target));
        Assert.Contains("account file is missing", error.Message);
        Assert.True(File.Exists(Path.Combine(source, "galreto-history", "h.json")));
        Assert.False(File.Exists(Path.Combine(target, "galreto-migrated-1.1.33.txt")));
    }
}
