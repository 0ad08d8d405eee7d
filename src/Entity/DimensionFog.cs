/*
 * Subscribes two global camera callbacks once. Then, for each camera whose position lies inside
 * EntityDimension.Instance, it swaps the global RenderSettings fog values and that camera's far
 * plane and background in onPreCull, keeping the earlier values in Saved, and puts them back in
 * onPostRender.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Pridedex.Entity;

// Every camera that starts rendering while inside the entity dimension gets depth fog
// tinted red-black and its background forced to that colour; both are restored after it renders.
internal static class DimensionFog
{
    private struct State
    {
        public bool Fog; public Color Color; public float Start; public float End; public float Far; public Color Bg; public FogMode Mode; }

    static bool _hooked;
    /// <summary>
    /// Entries are keyed by camera and show that a swap is pending; Pre skips a camera already
    /// listed, so a second pre-cull before its post-render cannot save the dimension values over
    /// the real ones.
    /// </summary>
    static readonly Dictionary<Camera, State> Saved = new();
    static readonly Color FogColor = new Color(0.035f, 0.008f, 0.006f);

    /// <summary>
    /// Safe to call repeatedly: _hooked keeps the handlers from being added twice.
    /// </summary>
    public static void Ensure()
    {
        if (_hooked) { return; }
        _hooked = true;
        Camera.onPreCull += Pre;
        Camera.onPostRender += Post;
    }

    static void Pre(Camera cam)
    {
        var d = EntityDimension.Instance;
        if (cam == null || d == null || Saved.ContainsKey(cam)) { return; }
        if (!d.Contains(cam.transform.position)) { return; }  // gameplay camera may not have moved into the dimension yet
        Saved[cam] = new State {
            Fog = RenderSettings.fog, Color = RenderSettings.fogColor, Start = RenderSettings.fogStartDistance,
            End = RenderSettings.fogEndDistance, Far = cam.farClipPlane, Bg = cam.backgroundColor, Mode = RenderSettings.fogMode };
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = FogColor;
        RenderSettings.fogStartDistance = 1.5f;
        RenderSettings.fogEndDistance = 15f;
        // Past fogEndDistance 15 everything is fully FogColor, like the background, so clipping
        // from 17 on shows no edge; Max leaves a farther plane as it is.
        cam.farClipPlane = Mathf.Max(cam.farClipPlane, 17f);
        cam.backgroundColor = FogColor;
    }

    static void Post(Camera cam)
    {
        if (cam == null || !Saved.TryGetValue(cam, out var s)) { return; }
        // Removing the entry lets the next frame's Pre save fresh values.
        Saved.Remove(cam);
        RenderSettings.fog = s.Fog;
        RenderSettings.fogColor = s.Color;
        RenderSettings.fogStartDistance = s.Start;
        RenderSettings.fogEndDistance = s.End;
        RenderSettings.fogMode = s.Mode;
        cam.farClipPlane = s.Far;
        cam.backgroundColor = s.Bg;
    }
}
