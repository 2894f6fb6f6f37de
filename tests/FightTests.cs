// One duel, fought in this process through the host example's own steps: the hero walks in and,
// from the fourth second, hits him every half second until the hall is won. His middle menu
// weights the Sung Blade high from phase 1. Each line of the plug-in's log is kept with
// his health at that moment, and each hit with his health before and after it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public sealed class Duel
{
    public readonly List<(string line, int hp)> Lines = new();
    public readonly List<(int before, int after)> Hits = new();
    // Each frame his charge's fill shows: its drawing's +x, out along his facing (above 0 is forward).
    public readonly List<float> Fills = new();
    public readonly bool Won;

    public Duel()
    {
        string root = Runs.Root("[3. Boss]\nHealth = 200\n[4. Stagger]\nHitMax = 3\n[5. Brain]\nMidBlade = 100\n[Move: Sung Blade]\nOfferedFromPhase = 1\n[9. Development]\nLogNotes = true\n");
        HealthManager him = null;
        Engine.Print = line => Lines.Add((line, him != null ? him.hp : -1));
        Host.Start(root, false);
        Host.Walk();
        him = GameObject.Find("Third Acolyte").GetComponent<HealthManager>();
        for (int frame = 0; frame < 60 * 90 && !Host.Won(); frame++)
        {
            if (frame % 30 == 0 && frame >= 60 * 4)
            {
                int before = him.hp;
                Host.Hit();
                Hits.Add((before, him.hp));
            }
            Engine.Step();
            if (GameObject.Find("Soul Charge Fill") is GameObject fill)
                Fills.Add(fill.transform.TransformVector(Vector3.right).x * -Mathf.Sign(him.transform.localScale.x));
        }
        Engine.Run(6f);
        Won = Host.Won();
    }

    public int At(string text) => Lines.First(l => l.line.Contains(text)).hp;
    public int Index(string text) => Lines.FindIndex(l => l.line.Contains(text));
}

public class FightTests : IClassFixture<Duel>
{
    readonly Duel duel;
    public FightTests(Duel duel) => this.duel = duel;

    [Fact]
    public void HeChoosesMovesAndPerformsThem()
    {
        Assert.Contains(duel.Lines, l => l.line.Contains("decide: P1"));
        // A move ends when the next choice names it as the last.
        Assert.Contains(duel.Lines, l => l.line.Contains("decide: P") && !l.line.Contains("last ,"));
        // The Sung Blade's charge lays its fill from the grip forward along the spear.
        Assert.NotEmpty(duel.Fills);
        Assert.All(duel.Fills, x => Assert.True(x > 0));
    }

    [Fact]
    public void ANeedleHitTakesScaledHealthUnlessHeBlocks()
    {
        // Needle 13 at the stand-in's level, scaled by 0.85: 11; a blocked swing takes nothing.
        Assert.Contains(duel.Hits, h => h.before - h.after == 11);
        Assert.All(duel.Hits.Where(h => h.before > 11), h => Assert.Contains(h.before - h.after, new[] { 0, 11 }));
    }

    [Fact]
    public void PhasesChangeAtTheirShares()
    {
        Assert.InRange(duel.At("] phase 2"), 80 + 1, 150);
        Assert.InRange(duel.At("] phase 3"), 1, 80);
        Assert.True(duel.Index("music: phase 2") < duel.Index("music: phase 3"));
    }

    [Fact]
    public void HeStaggersOnceTheStunsPassHitMax()
    {
        // Hits during his roars count too, but no fewer than HitMax + 1 stun him.
        int landed = duel.Hits.Count(h => h.after < h.before && duel.At("stagger (effects") < h.before);
        Assert.InRange(landed, 4, 8);
    }

    [Fact]
    public void AtZeroTheEndingPlaysAndTheBattleEnds()
    {
        Assert.True(duel.Won);
        Assert.True(duel.At("death") <= 0);
        Assert.True(duel.Index("ending: the steam") > duel.Index("death"));
        Assert.Contains(duel.Lines, l => l.line.Contains("death scream") && l.line.Contains("pitch 0.95"));
    }
}
