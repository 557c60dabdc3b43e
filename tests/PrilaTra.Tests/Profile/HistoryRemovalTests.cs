/*
 * Builds a history wall where a protected mark stands in for a native viewing row, then forgets
 * that wall entry and checks what is removed and what stays.
 */
using PrilaTra.Core;

namespace PrilaTra.Tests.Profile;

public class HistoryRemovalTests
{
    static readonly DateTime T = new(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
    static Channel Movie(string name, string id) => new() { Name = name, Url = "http://provider.example/movie/u/p/" + id + ".mkv", MediaKind = MediaKind.Movie };

    [Fact]
    public void Removing_a_wall_entry_takes_out_the_native_row_and_the_saved_mark_behind_it_but_keeps_the_resume_point()
    {
        var state = new AppState();
        state.Accounts.Add(new AccountProfile { Id = "a" });
        state.Select("a");
        var library = state.Library("a");
        ViewingHistory.RecordPosition(library, Movie("Dune", "77"), 30000, 120000, T);
        ViewingHistory.RecordPosition(library, Movie("Arrival", "78"), 1000, 120000, T.AddMinutes(1));
        // The newer protected mark stands on the wall for the native Dune row it was stamped from.
        var saved = ProtectedRecent.Merge([], ProtectedRecent.From("a", Movie("Dune", "77"), RouteHistoryView.DirectRemote, T.AddMinutes(5), 90000, 120000)!);
        var dune = HistoryWallModel.Page(RouteHistoryView.Rows("a", state, saved, false), 0).Single(e => e.Title == "Dune");
        Assert.IsType<ProtectedRecent>(dune.Item);

        // Forget returns the identities it removed and empties saved in place.
        var removed = HistoryWallModel.Forget(state, saved, dune);

        Assert.Equal([ItemIdentity.For(Movie("Dune", "77"))], removed);
        Assert.Empty(saved);
        Assert.Equal(["Arrival"], RouteHistoryView.Rows("a", state, saved, false).Select(e => e.Title));
        // Dune's resume point remains in ViewingProgress, keyed by the identity that was returned.
        Assert.True(library.ViewingProgress.ContainsKey(removed[0]));
    }
}
