using PrilaTra.Core;

namespace PrilaTra.Tests.Core;

public class AccountEditingSessionTests
{
    /// <summary>
    /// A single account with this fixed id, pointing at an unreachable loopback port.
    /// </summary>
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
        // The name is trimmed, and the new account replaces the existing one when applied.
        session.EditSelected("  Home  ", new AccountSettings { ServerUrl = "http://h:8080", Username = "u", Password = "p" });
        Assert.Null(session.Validate());
        session.ApplyTo(state);

        var account = Assert.Single(state.Accounts);
        Assert.Equal(("Home", account.Id), (account.Name, state.SelectedAccountId));
        Assert.Equal("http://h:8080", state.Account.ServerUrl);
        // The last remaining account cannot be removed.
        Assert.False(session.RemoveSelected());
    }

    /// <summary>
    /// Refused: a playlist address with an embedded login, a non-HTTP server, a username without a
    /// password, and a portal MAC of only five groups.
    /// </summary>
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
        // ApplyTo throws and leaves the state untouched.
        Assert.Throws<ArgumentException>(() => session.ApplyTo(state));
        Assert.Equal("galreto-no-configured-playlists", Assert.Single(state.Accounts).Id);
    }

    [Fact]
    public void A_portal_with_a_valid_mac_is_accepted_and_removing_moves_the_selection()
    {
        var state = Placeholder();
        var session = new AccountEditingSession(state);
        session.Add(); var first = session.SelectedId;
        // A lowercase six-group MAC is accepted for the portal.
        session.EditSelected("Portal", new AccountSettings { M3uUrl = "http://127.0.0.1:1/galreto-stalker", ServerUrl = "http://portal/c/", Username = "00:1a:79:00:00:01" });
        session.Add();
        session.EditSelected("List", new AccountSettings { M3uUrl = "https://h/list.m3u" });
        Assert.Null(session.Validate());
        Assert.True(session.RemoveSelected());
        // Removing the second account selects the first.
        Assert.Equal(first, session.SelectedId);
        Assert.Throws<ArgumentException>(() => session.Select("missing"));
    }
}
