using Xunit;

public class StartTests
{
    [Fact]
    public void ThePluginLoadsWritesItsSettingsAndPatchesTheGame()
    {
        string root = Runs.Root();
        string log = Runs.Host(root, "", "--seconds", "1");
        Assert.Contains("ThirdAcolyte 1.0.0 loaded", log);
        Assert.Contains("[1. General]", Runs.Settings(root));
        Assert.Contains("[Move: Sung Blade]", Runs.Settings(root));
        // His title card is the localization patch answering the game's area title.
        Assert.Contains("area title: Third / Acolyte", log);
    }
}
