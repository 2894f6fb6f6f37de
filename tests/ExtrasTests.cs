using System.IO;
using Xunit;

public class ExtrasTests
{
    [Fact]
    public void ALooseRecipeReplacesABuiltInOneAndABadOneIsSkipped()
    {
        string root = Runs.Root("[9. Development]\nLiveRecipes = true\n");
        string recipes = Directory.CreateDirectory(Path.Combine(root, "plugins", "ThirdAcolyte", "recipes")).FullName;
        File.Copy(Path.Combine("..", "..", "..", "..", "src", "recipes", "rune.brace.json"), Path.Combine(recipes, "rune.brace.json"));
        File.WriteAllText(Path.Combine(recipes, "broken.json"), "{ \"layers\": [");
        string log = Runs.Host(root, "F10\n", "--seconds", "3");
        Assert.Contains("recipe: broken.json unreadable", log);
        Assert.Contains("recipe: 19 recipe(s): 19 built in, 1 from", log);
        // F10 reads them again.
        Assert.Equal(2, log.Split("recipe: 19 recipe(s)").Length - 1);
    }

    [Fact]
    public void ThePracticeKeysLockHisPhaseAndSpamTheParry()
    {
        string root = Runs.Root("[0. Practice]\nSpamMove = SungBlade\n[3. Boss]\nHealth = 100\n[9. Development]\nLogNotes = true\nLogBodyBoxes = true\n");
        string log = Runs.Host(root, "F8\nF7\nF7\n", "--seconds", "30");
        // Each typed key counts: F7 twice steps SungBlade on past SilkDome to Guard.
        Assert.Contains("LockPhase = 1", Runs.Settings(root));
        Assert.Contains("SpamMove = Guard", Runs.Settings(root));
        Assert.Contains("screen: PRACTICE: spam Guard · phase 1 locked", log);
        // His health stays inside phase 1's band: no roar, and he can't be beaten.
        Assert.DoesNotContain("music: phase 2", log);
        Assert.Contains("host: the hall's battle is not won", log);
        // A hit on his stance is parried, and in phase 1 the Rebuke answers it.
        Assert.Contains("body box in Guard Hit", log);
        Assert.Contains("last Rebuke", log);
    }

    [Fact]
    public void NotesReachBossLabWhenItIsLoaded()
    {
        string log = Runs.Host(Runs.Root("[3. Boss]\nHealth = 100\n"), "", "--bosslab");
        Assert.Contains("boss lab: ", log);
        Assert.Contains("host: the hall's battle is won", log);
    }
}
