/*
 * Checks how a ParentalSnapshot decides whether a folder needs a grant. It is built from an
 * enabled flag, the locked folder keys and the granted keys, and Required returns the key that
 * must be granted, or null when nothing blocks. Locks match on account, section and folder name.
 * Adult-looking folder names need a grant even when no lock exists.
 */
namespace PrilaTra.Tests.Profile;

public class ParentalPolicyTests
{
    [Fact]
    public void A_locked_folder_blocks_only_its_account_and_section_until_granted()
    {
        // Built from kind "Movie" and " kids ", this key is expected to match section "movies" and
        // group "KIDS", so Folder trims, ignores case and maps the kind onto its section.
        var key = ParentalPolicy.Folder("home", "Movie", " kids ");
        var rules = new ParentalSnapshot(true, [key], []);
        Assert.Equal(key, rules.Required("home", "movies", "KIDS"));
        Assert.Null(rules.Required("other", "movies", "KIDS"));
        Assert.Null(rules.Required("home", "series", "KIDS"));
        Assert.Null(rules.Required("home", "movies", "Drama"));
        Assert.Null(rules.Required("home", "radio", "KIDS"));
        // An item without a group waits while its section holds a lock.
        Assert.NotNull(rules.Required("home", "movies", "", true));
        Assert.Null(rules.Required("home", "series", "", true));
        // A granted key lifts its own lock, and a snapshot built with the flag off blocks nothing
        // at all.
        Assert.Null(new ParentalSnapshot(true, [key], [key]).Required("home", "movies", "Kids"));
        Assert.Null(new ParentalSnapshot(false, [key], []).Required("home", "movies", "Kids"));
    }

    [Theory]
    [InlineData("Late XXX", true)]
    [InlineData("18+ Cinema", true)]
    [InlineData("Erotica", true)]
    [InlineData("أفلام للكبار", true)]
    [InlineData("Heroes", false)]
    public void Adult_folder_names_are_blocked_without_a_lock_until_that_folder_is_granted(string name, bool adult)
    {
        Assert.Equal(adult, new ParentalSnapshot(true, [], []).Required("home", "live", name) != null);
        Assert.Null(new ParentalSnapshot(true, [], [ParentalPolicy.Folder("home", "live", name)]).Required("home", "live", name));
    }
}
