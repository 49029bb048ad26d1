/*
 * Round-trips the sidebar layout (hidden items, custom titles and per-group order) through
 * NavLayoutStore in the test's own data folder. It also checks that an older hidden-only file is
 * still read, and that a damaged layout file gives the default layout.
 */
namespace ChestnyZnakCli.Tests;

/// <summary>The sidebar's layout (hidden, renamed and ordered items) as the settings page keeps it.</summary>
public sealed class NavLayoutTests : DataFolderTest
{

    /// <summary>
    /// This is the folder where NavLayoutStore writes nav-layout.json and looks for the older
    /// nav-hidden.json.
    /// </summary>
    private string Folder => Path.Combine(DataHome, "МаркАссист");

    [Fact]
    public void SavedLayoutLoadsBackAndResetForgetsIt()
    {
        var layout = new NavLayout();
        layout.Hidden.Add("nav.warehouse");
        layout.Titles["nav.codes"] = "Мои коды";
        layout.Order["group:codes"] = ["nav.search", "nav.codes"];
        NavLayoutStore.Save(layout);

        var loaded = NavLayoutStore.Load();
        Assert.Equal(["nav.warehouse"], loaded.Hidden);
        Assert.Equal("Мои коды", loaded.Titles["nav.codes"]);
        Assert.Equal(["nav.search", "nav.codes"], loaded.Order["group:codes"]);

        // After Reset, Load finds no saved layout and returns an empty one.
        NavLayoutStore.Reset();
        Assert.Empty(NavLayoutStore.Load().Hidden);
    }

    [Fact]
    public void LegacyHiddenListIsReadAndDamagedFileGivesDefaultLayout()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "nav-hidden.json"), "[\"nav.catalog\"]");
        Assert.Equal(["nav.catalog"], NavLayoutStore.Load().Hidden);

        // The legacy file still exists here, yet a damaged nav-layout.json gives an empty layout,
        // so the legacy list is not used as a fallback.
        File.WriteAllText(Path.Combine(Folder, "nav-layout.json"), "{ not json");
        var damaged = NavLayoutStore.Load();
        Assert.Empty(damaged.Hidden);
        Assert.Empty(damaged.Titles);
    }
}
