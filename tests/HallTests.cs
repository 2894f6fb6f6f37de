/*
 * Each test builds a fresh BepInEx folder with Runs.Root, whose config holds only the given
 * sections, then runs the host example on it with Runs.Host and checks the log it prints. Together
 * they cover three cases: the duel replacing the gauntlet, the General switch leaving it in place,
 * and the Arena rematch of a hall passed in as already won.
 */
using System.IO;
using Xunit;

public class HallTests
{
    [Fact]
    public void TheDuelReplacesTheGauntletAndWinsTheHall()
    {
        string root = Runs.Root("[3. Boss]\nHealth = 100\n[9. Development]\nDumpGlyphCoverage = true\n");
        string log = Runs.Host(root);
        Assert.Contains("the Third Acolyte replaces the gauntlet", log);
        Assert.Contains("acolyte: placed at x 37.8, health 100", log);
        Assert.Contains("host: the hall's battle is won", log);
        Assert.DoesNotContain("boss lab", log);
        // His look: the glyph found on his sheet is inked, and its coverage written as a PNG.
        Assert.Matches(@"look: the glyph found and inked .*\(coverage [1-9]", log);
        // These four bytes begin the PNG signature, so only the file's start is checked, not its
        // image.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(root, "ThirdAcolyte-glyph-coverage.png"))[..4]);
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
        // Passing --won starts the host with the hall already beaten.
        string log = Runs.Host(Runs.Root("[3. Boss]\nHealth = 100\n[8. Look]\nLook = Stock\n"), "", "--won");
        Assert.Contains("Hang_04 counts as unbeaten for this visit", log);
        // In his stock look his sheet is taken in, but no glyph is inked.
        Assert.Contains("look: his sheet", log);
        Assert.DoesNotContain("glyph found and inked", log);
        Assert.Contains("the Third Acolyte replaces the gauntlet", log);
        Assert.Contains("host: the hall's battle is won", log);

        // With Rematch off, the won hall gets no duel, so the gauntlet stays and the log reports
        // the battle not won.
        log = Runs.Host(Runs.Root("[2. Arena]\nRematch = false\n"), "", "--won", "--seconds", "3");
        Assert.DoesNotContain("replaces the gauntlet", log);
        Assert.Contains("host: the hall's battle is not won", log);
    }
}
