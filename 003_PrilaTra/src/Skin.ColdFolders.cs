namespace PrilaTra;

/// <summary>
/// The self-test's cold folder step (CheckShellRoutes, Skin.24.cs): the seed playlist's Live
/// section opened with nothing saved for its provider, so its folders and titles come from the
/// provider alone. FixtureSource (Skin.41.cs) answers as that provider, through the proof
/// directory ProviderFor hands out to the smoke run.
/// </summary>
internal sealed partial class Skin
{
    async Task CheckColdFolders()
    {
        var source = new FixtureSource { owner = this };
        // A scope of its own on every run keeps the directory cold: no saved list answers first.
        var directory = new SectionDirectory(RelayHost.SettingsRoot, "cold-folders|" + Guid.NewGuid().ToString("N"), source.Fetch);
        proofFolders = (directory, new LiveLogin(new Uri("http://127.0.0.1/"), "proof", "proof"));
        try
        {
            Browse("live", PlaylistPreset.SeedId);
            var first = new TitleProbe { want = "First title", source = source };
            // The provider read is asynchronous: up to about six seconds, as the hero check waits.
            for (var i = 0; i < 120 && !first.Shown(); i++) await Task.Delay(50);
            if (!first.Shown()) throw new Exception("Cold live folders did not list the provider's titles");
            Click(home.FooterBack);
            if (trail.Now.Page != "playlist") throw new Exception("Back from the cold folders did not return to the playlist");
        }
        finally { proofFolders = null; }
    }
}
