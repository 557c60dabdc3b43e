namespace PrilaTra.Tests.Profile;

/// <summary>The settings page's choices as galreto-settings.json keeps them under GALRETO_DATA_ROOT.</summary>
[Collection("GALRETO_DATA_ROOT")]
public class SettingsTests : IDisposable
{
    readonly TempFolder temp = new();
    readonly string? saved = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT");
    public SettingsTests() => Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", temp.Path);
    public void Dispose() { Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", saved); temp.Dispose(); }

    [Fact]
    public void Category_order_visibility_and_lite_mode_survive_a_restart_and_order_the_folders()
    {
        var options = Options.Read();
        options.Lite = true;
        options.FolderOrder["home|live"] = ["Sport", "gone", "NEWS"];
        options.InvisibleGroups["home|live"] = ["Adult"];
        options.Hidden["home"] = ["series"];
        options.Save();

        var read = Options.Read();
        Assert.True(read.Lite);
        Assert.Equal(["Adult"], read.InvisibleGroups["home|live"]);
        Assert.Equal(["series"], read.Hidden["home"]);
        // Remembered folders come first whatever their case; a remembered folder the provider no
        // longer lists is skipped, and new folders keep the provider's order after them.
        Assert.Equal(["Sport", "News", "Films", "Kids"], Index.InOrder(["Films", "News", "Kids", "Sport"], read.FolderOrder["home|live"]));
    }
}
