using PrilaTra.Core;

namespace PrilaTra.Tests.Core;

public class ProfileTransactionTests
{
    [Fact]
    public void An_update_swaps_in_the_new_profile_and_an_interrupted_one_is_recovered()
    {
        using var temp = new TempFolder();
        var root = Path.Combine(temp.Path, "Profile");
        temp.File("Profile/data.txt", "old");

        ProfileTransaction.Update(root, stage => File.WriteAllText(Path.Combine(stage, "data.txt"), "new"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "data.txt")));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(temp.Path, "GALRETO-profile-backups")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "data.txt")));

        // Stopped between the two moves: only the previous generation is left, and it comes back.
        Directory.Move(root, root + ".galreto-previous");
        ProfileTransaction.Recover(root);
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "data.txt")));
        Assert.False(Directory.Exists(root + ".galreto-previous"));

        // Stopped after the second move: the newer data stays and the previous one is archived.
        temp.File("Profile.galreto-previous/data.txt", "older");
        ProfileTransaction.Recover(root);
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "data.txt")));
        Assert.Equal(2, Directory.GetDirectories(Path.Combine(temp.Path, "GALRETO-profile-backups")).Length);
    }

    [Fact]
    public void A_failed_update_leaves_the_profile_and_no_stage_behind()
    {
        using var temp = new TempFolder();
        var root = Path.Combine(temp.Path, "Profile");
        temp.File("Profile/data.txt", "old");
        Assert.Throws<InvalidOperationException>(() => ProfileTransaction.Update(root, stage =>
        {
            File.WriteAllText(Path.Combine(stage, "data.txt"), "half");
            throw new InvalidOperationException();
        }));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "data.txt")));
        Assert.Equal(["Profile"], Directory.GetFileSystemEntries(temp.Path).Select(Path.GetFileName));
    }
}

public class LegacyProfileMigrationTests
{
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
        temp.File("accounts.json.bak", State());
        var recovered = false;
        Assert.Equal("a1", LegacyProfileMigration.ReadState(file, () => recovered = true).SelectedAccountId);
        Assert.True(recovered);

        File.WriteAllText(file, State(schema: 3));
        Assert.Throws<NotSupportedException>(() => LegacyProfileMigration.ReadState(file));
    }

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
        Assert.Equal("no-previous-profile", LegacyProfileMigration.Import(source, target));
        temp.File("ClassicProfile/notes.txt", "unrelated");
        Assert.Equal("no-previous-profile", LegacyProfileMigration.Import(source, target));
        Assert.Throws<ArgumentException>(() => LegacyProfileMigration.Import(source, source));

        temp.File("ClassicProfile/galreto-history/h.json", "{}");
        var error = Assert.Throws<InvalidDataException>(() => LegacyProfileMigration.Import(source, target));
        Assert.Contains("account file is missing", error.Message);
        Assert.True(File.Exists(Path.Combine(source, "galreto-history", "h.json")));
        Assert.False(File.Exists(Path.Combine(target, "galreto-migrated-1.1.33.txt")));
    }
}

public class AccountEditingSessionTests
{
    static AppState Placeholder()
    {
        var state = new AppState();
        state.Accounts.Add(new AccountProfile { Id = "galreto-no-configured-playlists", Settings = { M3uUrl = "http://127.0.0.1:1/galreto-empty" } });
        state.Select(state.Accounts[0].Id);
        return state;
    }

    [Fact]
    public void A_new_playlist_replaces_the_placeholder_and_is_applied_to_the_profile()
    {
        var state = Placeholder();
        var session = new AccountEditingSession(state);
        session.Add();
        session.EditSelected("  Home  ", new AccountSettings { ServerUrl = "http://h:8080", Username = "u", Password = "p" });
        Assert.Null(session.Validate());
        session.ApplyTo(state);

        var account = Assert.Single(state.Accounts);
        Assert.Equal(("Home", account.Id), (account.Name, state.SelectedAccountId));
        Assert.Equal("http://h:8080", state.Account.ServerUrl);
        Assert.False(session.RemoveSelected());
    }

    [Theory]
    [InlineData("", "http://h/list.m3u", "", "", "", "Enter a playlist name.")]
    [InlineData("A", "http://u:p@h/list.m3u", "", "", "", "Enter a valid HTTP or HTTPS playlist address.")]
    [InlineData("A", "", "rtsp://h", "u", "p", "Enter a valid HTTP or HTTPS playlist address.")]
    [InlineData("A", "", "http://h", "u", "", "Enter both username and password.")]
    [InlineData("A", "http://127.0.0.1:1/galreto-stalker", "http://portal", "00:1A:79:00:00", "", "Enter a valid MAG MAC address.")]
    public void Invalid_playlists_are_named_and_never_applied(string name, string m3u, string server, string user, string password, string message)
    {
        var state = Placeholder();
        var session = new AccountEditingSession(state);
        session.Add();
        session.EditSelected(name, new AccountSettings { M3uUrl = m3u, ServerUrl = server, Username = user, Password = password });
        Assert.Equal(message, session.Validate()?.Message);
        Assert.Throws<ArgumentException>(() => session.ApplyTo(state));
        Assert.Equal("galreto-no-configured-playlists", Assert.Single(state.Accounts).Id);
    }

    [Fact]
    public void A_portal_with_a_valid_mac_is_accepted_and_removing_moves_the_selection()
    {
        var state = Placeholder();
        var session = new AccountEditingSession(state);
        session.Add(); var first = session.SelectedId;
        session.EditSelected("Portal", new AccountSettings { M3uUrl = "http://127.0.0.1:1/galreto-stalker", ServerUrl = "http://portal/c/", Username = "00:1a:79:00:00:01" });
        session.Add();
        session.EditSelected("List", new AccountSettings { M3uUrl = "https://h/list.m3u" });
        Assert.Null(session.Validate());
        Assert.True(session.RemoveSelected());
        Assert.Equal(first, session.SelectedId);
        Assert.Throws<ArgumentException>(() => session.Select("missing"));
    }
}
