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

        // The callback writes into a stage folder. The stage replaces the root, and the old root
        // is kept under GALRETO-profile-backups beside it.
        ProfileTransaction.Update(root, stage => File.WriteAllText(Path.Combine(stage, "data.txt"), "new"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "data.txt")));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(temp.Path, "GALRETO-profile-backups")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "data.txt")));

        // Stopped between the two moves: only the previous generation is left, and it comes back.
        Directory.Move(root, root + ".galreto-previous");
        // With no root and only the .galreto-previous folder, Recover moves that folder back as
        // the root.
        ProfileTransaction.Recover(root);
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "data.txt")));
        Assert.False(Directory.Exists(root + ".galreto-previous"));

        // Stopped after the second move: the newer data stays and the previous one is archived.
        temp.File("Profile.galreto-previous/data.txt", "older");
        // With both folders present the root wins, and the previous folder becomes a second
        // backup.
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
        // The callback's own exception propagates unchanged.
        Assert.Throws<InvalidOperationException>(() => ProfileTransaction.Update(root, stage =>
        {
            File.WriteAllText(Path.Combine(stage, "data.txt"), "half");
            throw new InvalidOperationException();
        }));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "data.txt")));
        // Only the original root remains, so the half-written stage is deleted and no backup is
        // made.
        Assert.Equal(["Profile"], Directory.GetFileSystemEntries(temp.Path).Select(Path.GetFileName));
    }
}
