using Xunit;

public class HallTests
{
    [Fact]
    public void TheDuelReplacesTheGauntletAndWinsTheHall()
    {
        string log = Runs.Host(Runs.Root("[3. Boss]\nHealth = 100\n"));
        Assert.Contains("the Third Acolyte replaces the gauntlet", log);
        Assert.Contains("acolyte: placed at x 37.8, health 100", log);
        Assert.Contains("host: the hall's battle is won", log);
        Assert.DoesNotContain("boss lab", log);
    }

    [Fact]
    public void EnabledOffLeavesTheGauntlet()
    {
        string log = Runs.Host(Runs.Root("[1. General]\nEnabled = false\n"));
        Assert.DoesNotContain("replaces the gauntlet", log);
        Assert.DoesNotContain("Control machine built", log);
        Assert.Contains("host: the hall's battle is won", log);
    }

    [Fact]
    public void RematchLendsAWonHallForOneMoreDuel()
    {
        string log = Runs.Host(Runs.Root("[3. Boss]\nHealth = 100\n"), "", "--won");
        Assert.Contains("Hang_04 counts as unbeaten for this visit", log);
        Assert.Contains("the Third Acolyte replaces the gauntlet", log);
        Assert.Contains("host: the hall's battle is won", log);

        log = Runs.Host(Runs.Root("[2. Arena]\nRematch = false\n"), "", "--won", "--seconds", "3");
        Assert.DoesNotContain("replaces the gauntlet", log);
        Assert.Contains("host: the hall's battle is not won", log);
    }
}
