namespace PrilaTra.Tests.Profile;

/// <summary>
/// Settings › Category: CategoryManager saves the hidden folders into galreto-settings.json, and the
/// catalog reads them back when it builds a section's folder list (Skin.CatalogLoad).
/// </summary>
[Collection("GALRETO_DATA_ROOT")]
public class CategoryChoiceTests : IDisposable
{
    readonly TempFolder temp = new();
    readonly string? saved = Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT");
    public CategoryChoiceTests() => Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", temp.Path);
    public void Dispose() { Environment.SetEnvironmentVariable("GALRETO_DATA_ROOT", saved); temp.Dispose(); }

    [Fact]
    public void A_folder_hidden_before_a_restart_stays_hidden_and_the_catalog_rebuilds_its_folder_list()
    {
        var rows = new List<object>();
        var cache = new ExportSectionCache();
        var shown = new ExportSection(Index.Build(rows, "live", CancellationToken.None, (_, _) => true), "Playlist", true);
        var options = Options.Read();
        cache.Save(rows, null, "home", "live", options.InvisibleGroups.GetValueOrDefault("home|live") ?? [], shown);

        // CategoryManager.SaveHidden: the hidden set under "<playlist>|<section>", then Persist.
        options.InvisibleGroups["home|live"] = ["News"];
        options.Save();

        var hidden = Options.Read().InvisibleGroups["home|live"];
        Assert.Equal(["News"], hidden);
        // The section built before the folder was hidden is not shown again; the one built with the
        // hidden set is, whatever the case of the names.
        Assert.Null(cache.Read(rows, null, "home", "live", hidden));
        cache.Save(rows, null, "home", "live", hidden, shown);
        Assert.Same(shown, cache.Read(rows, null, "home", "live", ["NEWS"]));
    }
}
