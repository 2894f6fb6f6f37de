/*
 * Sounds by clip name: Loaded finds a clip already in memory, Pick prefers one name and falls back
 * to another (or to a borrowed clip), Play sounds a clip once at a point, and Start sounds one that
 * can be stopped or faded out. Warm gathers the loaded clips up front, so the fight's first sounds
 * cost no search.
 */
using System.Collections;
using System.Collections.Generic;
using ThirdAcolyte.World;
using UnityEngine;

namespace ThirdAcolyte.Core
{
    internal static class Sound
    {
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        public static void Warm()
        {
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (c != null) clips[c.name] = c;
        }

        public static AudioClip Loaded(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (clips.TryGetValue(name, out var c) && c != null) return c;
            Warm();
            return clips.TryGetValue(name, out c) ? c : null;
        }

        /// <summary>The named clip, else the fallback's; each is looked for loaded, then borrowed.</summary>
        public static AudioClip Pick(string name, string fallback = null)
        {
            AudioClip c = Loaded(name) ?? (name != null ? Borrow.Get<AudioClip>(name) : null);
            if (c == null && fallback != null) c = Loaded(fallback) ?? Borrow.Get<AudioClip>(fallback);
            return c;
        }

        public static void Play(AudioClip clip, Vector3 at, float pitch = 1f, float volume = 1f)
        {
            var p = Start(clip, at, pitch, volume, 0f);
            if (p != null) Object.Destroy(p.Player.gameObject, clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }

        /// <summary>Null for a missing clip; fadeIn is how long it takes to reach volume.</summary>
        public static Playing Start(AudioClip clip, Vector3 at, float pitch, float volume, float fadeIn)
        {
            if (clip == null) return null;
            var go = new GameObject("Sound " + clip.name);
            go.transform.position = at;
            var player = go.AddComponent<AudioSource>();
            player.clip = clip;
            player.pitch = pitch;
            player.volume = fadeIn > 0f ? 0f : volume;
            player.Play();
            var playing = new Playing { Player = player, runner = go.AddComponent<Runner>() };
            if (fadeIn > 0f) playing.runner.StartCoroutine(Fade(player, volume, fadeIn, false));
            return playing;
        }

        private static IEnumerator Fade(AudioSource player, float to, float seconds, bool end)
        {
            float from = player.volume;
            for (float t = 0f; t < seconds && player != null; t += Time.deltaTime)
            {
                player.volume = Mathf.Lerp(from, to, t / seconds);
                yield return null;
            }
            if (player == null) yield break;
            player.volume = to;
            if (end) Object.Destroy(player.gameObject);
        }

        /// <summary>A sound that is still under control. Player is null once it has ended.</summary>
        internal sealed class Playing
        {
            public AudioSource Player;
            internal Runner runner;

            public void Stop()
            {
                if (Player != null) Object.Destroy(Player.gameObject);
                Player = null;
            }

            public void FadeOut(float seconds)
            {
                if (Player == null) return;
                runner.StartCoroutine(Fade(Player, 0f, seconds, true));
                Player = null;
            }
        }

        internal sealed class Runner : MonoBehaviour { }
    }
}
