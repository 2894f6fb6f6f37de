/*
 * Times code sections and logs slow frames while On is set. A using block around Time creates a
 * Section that records a Stopwatch timestamp; disposing it stores the section's name as last and
 * logs its duration when that reaches 4 ms. Hitches, once added to a live object, checks each
 * frame's unscaled delta and logs frames at or over HitchMs, naming the active scene and last.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ThirdAcolyte.Core;

/// <summary>
/// Where a hitch goes, when one is happening.
/// <para>
/// A hitch (a frame arriving late) is a symptom this code cannot see otherwise: nothing counts, nothing throws. Sections that might cost it
/// log how long they took when that is 4 ms or more, and a frame of <see cref="HitchMs"/> or more gets a line of its own in the log, naming
/// the last section. With it off nothing is written.
/// </para>
/// </summary>
internal static class Clock
{
    /// <summary>The frame time, in milliseconds, from which a frame counts as a hitch.</summary>
    public const float HitchMs = 50f;

    /// <summary>Whether to log at all.</summary>
    public static bool On;

    /// <summary>Times a section until it is disposed.</summary>
    public static Section Time(string what) => new Section(what);

    /// <summary>Whatever ran most recently, which is what a hitch frame most likely is.</summary>
    private static string last = "";

    public readonly struct Section : System.IDisposable
    {
        private readonly string what;
        private readonly long start;

        public Section(string what)
        {
            this.what = what;
            start = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // With logging off, last is not updated either.
            if (!On) return;
            // Stopwatch.Frequency is ticks per second; for example, 40,000 ticks at 10 MHz is 4
            // ms.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            last = what;
            if (ms >= 4) ThirdAcolytePlugin.Log.LogInfo($"clock: {what} {ms:0} ms");
        }
    }

    /// <summary>Logs each frame that took <see cref="HitchMs"/> or more, with the scene and the last section that ran.</summary>
    internal sealed class Hitches : MonoBehaviour
    {
        private void Update()
        {
            if (!On) return;
            float ms = UnityEngine.Time.unscaledDeltaTime * 1000f;
            // The first frames after startup are left out.
            if (ms >= Clock.HitchMs && UnityEngine.Time.frameCount > 2) ThirdAcolytePlugin.Log.LogInfo(
                $"clock: a {ms:0} ms frame in {SceneManager.GetActiveScene().name}"
                + $" at {UnityEngine.Time.realtimeSinceStartup:0.0} s (last section: {Clock.last})");
        }
    }
}
