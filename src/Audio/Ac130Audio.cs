/*
 * The mod's sounds. It ships no assets, so every clip is synthesized from samples, all of them the
 * first time any clip is read or EnsureBuilt runs. One-shots play on short-lived objects of their
 * own, 2D for the gunner's cabin and 3D at a world point, and destroy themselves when their clip
 * ends; the two lists let a sortie stop the cabin sounds, or every sound at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaltaRia.Audio
{
    public static class Ac130Audio
    {
        private const int Rate = 22050;
        private const float TwoPi = Mathf.PI * 2f;

        private static readonly Dictionary<string, AudioClip> _clips = [];
        private static readonly List<AudioSource> _active2D = [];
        private static readonly List<AudioSource> _active3D = [];

        public static AudioClip ShellWhistle => Get(nameof(ShellWhistle));
        public static AudioClip FlarePop => Get(nameof(FlarePop));
        public static AudioClip Impact25mm => Get(nameof(Impact25mm));
        public static AudioClip Impact40mm => Get(nameof(Impact40mm));
        public static AudioClip Impact105mm => Get(nameof(Impact105mm));
        public static AudioClip RadioBeep => Get(nameof(RadioBeep));
        public static AudioClip TurbopropLoop => Get(nameof(TurbopropLoop));
        public static AudioClip CaseLatchOpen => Get(nameof(CaseLatchOpen));
        public static AudioClip ModemHandshake => Get(nameof(ModemHandshake));
        public static AudioClip WeaponClick => Get(nameof(WeaponClick));
        public static AudioClip GatlingLoop => Get(nameof(GatlingLoop));
        public static AudioClip GatlingSpoolDown => Get(nameof(GatlingSpoolDown));
        public static AudioClip HowitzerFire => Get(nameof(HowitzerFire));
        public static AudioClip HowitzerReloadClunk => Get(nameof(HowitzerReloadClunk));
        public static AudioClip BoforsThump => Get(nameof(BoforsThump));
        public static AudioClip LockBeep => Get(nameof(LockBeep));

        private static AudioClip Get(string name)
        {
            EnsureBuilt();
            return _clips[name];
        }

        /// <summary>
        /// Builds every clip once. The noise generator is seeded, so the clips are the same on
        /// every run. The two loops hold whole numbers of their cycles, so they repeat without a
        /// seam.
        /// </summary>
        public static void EnsureBuilt()
        {
            if (_clips.Count > 0) return;
            var rng = new System.Random(0xAC130);
            float Noise() => (float)(rng.NextDouble() * 2.0 - 1.0);
            float Sine(float hz, float t) => Mathf.Sin(TwoPi * hz * t);
            float Decay(float t, float rate) => t < 0f ? 0f : Mathf.Exp(-t * rate);
            // A one-pole low-pass over the noise gives the deep rumble of the heavy blasts.
            float rumble = 0f;
            float Rumble(float cut) => rumble += (Noise() - rumble) * cut;

            // Falls from 2200 Hz to 900 Hz while it swells and fades, like a shell coming down.
            Make(nameof(ShellWhistle), 1.2f, t => 0.45f * Mathf.Sin(Mathf.PI * t / 1.2f) * Mathf.Sin(TwoPi * (2200f * t - 1300f * t * t / 2.4f)));
            Make(nameof(FlarePop), 0.5f, t => 0.8f * Noise() * Decay(t, 9f) + 0.5f * Sine(180f, t) * Decay(t, 25f));
            Make(nameof(Impact25mm), 0.35f, t => 0.7f * Noise() * Decay(t, 14f) + 0.4f * Sine(140f, t) * Decay(t, 20f));
            Make(nameof(Impact40mm), 0.9f, t => 0.6f * Noise() * Decay(t, 6f) + 0.6f * Sine(80f, t) * Decay(t, 7f));
            Make(nameof(Impact105mm), 2.2f, t => 0.7f * Mathf.Sin(TwoPi * (45f * t - 3f * t * t)) * Decay(t, 2.2f) + 2.5f * Rumble(0.08f) * Decay(t, 2.5f));
            // Two short 1 kHz beeps.
            Make(nameof(RadioBeep), 0.4f, t => t < 0.12f || (t > 0.2f && t < 0.32f) ? 0.4f * Sine(1000f, t) : 0f);
            // Engine harmonics pulsed at the 16 Hz blade rate; every frequency is whole in 2 s.
            Make(nameof(TurbopropLoop), 2f, t => (0.3f * Sine(62f, t) + 0.2f * Sine(124f, t) + 0.1f * Sine(186f, t)) * (1f + 0.3f * Sine(16f, t)) + 0.05f * Noise());
            // Two latch clicks, each with a short metallic ring.
            Make(nameof(CaseLatchOpen), 0.35f, t => (Noise() * 0.7f + 0.3f * Sine(2600f, t)) * (Decay(t, 90f) + Decay(t - 0.12f, 90f)));
            // Answer tone, then two-tone keying every 15 ms, then a scramble of noise.
            Make(nameof(ModemHandshake), 1.3f, t => 0.35f * (t < 0.3f ? Sine(2100f, t) : t < 0.6f ? Sine((int)(t / 0.015f) % 2 == 0 ? 1200f : 2200f, t) : Noise()));
            Make(nameof(WeaponClick), 0.08f, t => 0.6f * Noise() * Decay(t, 90f) + 0.3f * Sine(1800f, t) * Decay(t, 60f));
            // 70 rounds a second; the half second holds 35 of them.
            Make(nameof(GatlingLoop), 0.5f, t => 0.55f * Noise() * Decay(t * 70f % 1f, 6f) + 0.25f * Sine(140f, t));
            // The round rate winds down from 70 to 10 a second as the sound fades.
            Make(nameof(GatlingSpoolDown), 1f, t => 0.55f * Noise() * Decay((70f * t - 30f * t * t) % 1f, 6f) * (1f - t));
            Make(nameof(HowitzerFire), 1.6f, t => 0.6f * Noise() * Decay(t, 4f) + 0.6f * Sine(55f, t) * Decay(t, 3f) + 2f * Rumble(0.1f) * Decay(t, 2f));
            // Breech clunk: two struck-metal hits.
            Make(nameof(HowitzerReloadClunk), 0.45f, t => (0.4f * Sine(220f, t) + 0.3f * Sine(510f, t) + 0.3f * Noise() * Decay(t % 0.2f, 40f)) * (Decay(t, 18f) + Decay(t - 0.2f, 18f)));
            Make(nameof(BoforsThump), 0.6f, t => 0.7f * Sine(70f, t) * Decay(t, 9f) + 0.4f * Noise() * Decay(t, 16f));
            Make(nameof(LockBeep), 0.15f, t => 0.35f * Sine(1800f, t) * Mathf.Min(1f, Mathf.Min(t, 0.15f - t) * 200f));
        }

        private static void Make(string name, float seconds, Func<float, float> sample)
        {
            int count = (int)(seconds * Rate);
            var data = new float[count];
            for (int i = 0; i < count; i++) data[i] = Mathf.Clamp(sample(i / (float)Rate), -1f, 1f);
            var clip = AudioClip.Create("AC130_" + name, count, 1, Rate, false);
            clip.hideFlags = HideFlags.HideAndDontSave;
            clip.SetData(data, 0);
            _clips[name] = clip;
        }

        /// <summary>
        /// A non-spatial one-shot: the gunner's cabin sounds.
        /// </summary>
        public static void Play2D(AudioClip clip, float volume, float pitch) =>
            Play(clip, Vector3.zero, volume, pitch, 0f, 1f, 500f, _active2D);

        /// <summary>
        /// A one-shot at a world point, fading out linearly between the two distances.
        /// </summary>
        public static void Play3D(AudioClip clip, Vector3 position, float volume, float minDistance, float maxDistance, float pitch = 1f) =>
            Play(clip, position, volume, pitch, 1f, minDistance, maxDistance, _active3D);

        private static void Play(AudioClip clip, Vector3 position, float volume, float pitch, float spatialBlend,
            float minDistance, float maxDistance, List<AudioSource> active)
        {
            if (clip == null) return;
            var go = new GameObject("AC130_OneShot_" + clip.name);
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.spatialBlend = spatialBlend;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.Play();
            // Lower pitch plays the clip slower, so the object lives for length over pitch.
            UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.05f, pitch) + 0.1f);
            active.RemoveAll(s => s == null);
            active.Add(source);
        }

        public static void StopCabin2DSounds() => Stop(_active2D);

        public static void StopAllActiveSounds()
        {
            Stop(_active2D);
            Stop(_active3D);
        }

        private static void Stop(List<AudioSource> active)
        {
            foreach (var source in active)
            {
                if (source == null) continue;
                source.Stop();
                UnityEngine.Object.Destroy(source.gameObject);
            }
            active.Clear();
        }
    }
}
