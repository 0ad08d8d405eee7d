/*
 * Loads the vaper's model prefab and vape clip from a bundle beside the plugin assembly, and
 * builds cough and poof clips from filtered noise the first time each is read, then caches them.
 * EnsureLoaded must succeed before Prefab or Vape are set.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Pridedex.Guest;

/// <summary>The vaper's puppet and sounds: a rigged model and a vape clip from an asset bundle, plus generated noises.</summary>
internal static class GuestAssets
{
    private static bool _tried;

    public static GameObject Prefab { get; private set; }

    public static bool EnsureLoaded()
    {
        if (Prefab != null) return true;
        // Loading is attempted once: after a failed first call, a null Prefab returns false
        // without touching the disk again.
        if (_tried) return false;
        _tried = true;
        var path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", "data2.bundle");
        if (!File.Exists(path)) return false;
        var bundle = AssetBundle.LoadFromFile(path);
        if (bundle == null) return false;
        // The prefab is chosen by name, while Vape is the first audio clip in the bundle, whatever
        // its name.
        Prefab = bundle.LoadAllAssets<GameObject>().FirstOrDefault(g => g.name == "sch_v");
        Vape = bundle.LoadAllAssets<AudioClip>().FirstOrDefault();
        return Prefab != null;
    }

    public static AudioClip Vape { get; private set; }

    /// <summary>Three short coughing bursts.</summary>
    public static AudioClip Cough => _cough != null ? _cough : _cough = Noise("sch_a3", 1.1f,
        (k, t) =>
        {
            // There are three bursts, at 0.02, 0.33 and 0.68 s, with gains 1, 0.85 and 0.70.
            // Brightness rises with level, from 0.10 in silence to 0.25 at full level.
            var w = Burst(t, 0.02f) + Burst(t, 0.33f) * 0.85f + Burst(t, 0.68f) * 0.70f;
            return new(w, 0.10f + 0.15f * w, 0);
        });
    private static AudioClip _cough;

    /// <summary>A soft poof that darkens as it fades.</summary>
    public static AudioClip Poof => _poof != null ? _poof : _poof = Noise("sch_a4", 1.0f,
        (k, t) => new(Mathf.Min(1, k * 30f) * Mathf.Pow(1f - k, 2f), 0.5f - 0.45f * k, 0));
    private static AudioClip _poof;

    private static float Burst(float t, float at)
    {
        var d = t - at;
        // The attack reaches full level after 1/80 s (12.5 ms). After that, exp(-16d) leaves about
        // 0.2 at 0.1 s.
        return d < 0 ? 0f : Mathf.Min(1f, d * 80f) * Mathf.Exp(-d * 16f);
    }

    /// <summary>shape(k, t) → (level, brightness, roar).</summary>
    private static AudioClip Noise(string name, float seconds, Func<float, float, Vector3> shape)
    {
        const int RATE = 22050;
        var n = (int)(seconds * RATE);
        var data = new float[n];
        // The random stream is seeded from the name's hash.
        var rnd = new System.Random(name.GetHashCode());
        float low = 0, band = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)RATE;
            var s = shape(i / (float)n, t);
            var w = (float)(rnd.NextDouble() * 2 - 1);
            // Two chained one-pole low-pass stages share this coefficient, so a higher brightness
            // lets more high frequency through. The clamp keeps the coefficient inside (0, 1).
            var cut = Mathf.Clamp(s.y, 0.02f, 0.9f);
            low += cut * (w - low);
            band += cut * (low - band);
            var v = band * s.x * 1.6f;
            // A positive third component mixes in a sine near 110–170 Hz, wobbled by Perlin noise
            // and scaled by level.
            if (s.z > 0) v += Mathf.Sin(t * 2f * Mathf.PI * (110f + 60f * Mathf.PerlinNoise(t * 20f, 3f))) * s.z * s.x * 0.5f;
            data[i] = Mathf.Clamp(v, -1f, 1f);
        }
        // The clip is mono at 22050 Hz and is not streamed.
        var clip = AudioClip.Create(name, n, 1, RATE, false);
        clip.SetData(data, 0);
        return clip;
    }
}
