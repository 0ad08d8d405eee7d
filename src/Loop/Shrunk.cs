/*
 * Holds root transforms that share one Size and applies it on each Apply. It scales each root's
 * local scale (kept at or above an optional per-root floor), scales the ranges of lights below
 * them, and switches their particle systems to hierarchy scaling. Originals are recorded on first
 * touch, and a value changed by other code since the last Apply becomes the new base. Restore,
 * also reached by Apply when Size is near 1, puts back every recorded scale, range and particle
 * mode.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pridedex.Loop;

/// Scales a set of roots together with the ranges of their lights, and makes their
/// particle systems follow the hierarchy scale while they are small.
internal class Shrunk
{
    public Shrunk(params Transform[] roots) { foreach (var t in roots) Add(t); }
    public void Add(Transform t)
    {
        if (t == null) return;
        // A transform already under a root is covered by it and is not added again.
        foreach (var r in _roots) if (r != null && (t == r || t.IsChildOf(r))) return;
        for (int i = _roots.Count - 1; i >= 0; i--)
            if (_roots[i] == null || _roots[i].IsChildOf(t)) { Reset(_roots[i]); _roots.RemoveAt(i); }
        _roots.Add(t);
    }

    public bool Covers(Transform t)
    {
        foreach (var r in _roots) if (r != null && t != null && (t == r || t.IsChildOf(r))) return true;
        return false;
    }
    void Reset(Transform t)
    {
        // Puts the base back only if nothing else changed the scale since it was set.
        if (t != null && _scales.TryGetValue(t, out var v) && t.localScale == v.Set) t.localScale = v.Base;
        if (t != null) _scales.Remove(t);
    }

    public void Apply()
    {
        if (Size >= 0.999f) { Restore(); return; }
        Touched = true;
        foreach (var root in _roots)
        {
            if (root == null) continue;
            if (!_scales.TryGetValue(root, out var v)) v = new Value { Base = root.localScale, Set = root.localScale };
            else if (root.localScale != v.Set) v.Base = root.localScale; // object rescales, adopt new neutral
            root.localScale = v.Base * (_floors.TryGetValue(root, out float floor) ? Mathf.Max(floor, Size) : Size);
            v.Set = root.localScale;
            _scales[root] = v;
        }
        // Lights and particle systems are searched at most once a second, so children that appear
        // later are still picked up.
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 1f;
            foreach (var root in _roots)
            {
                if (root == null) continue;
                foreach (var p in root.GetComponentsInChildren<Light>(true))
                    if (!_lamps.ContainsKey(p)) _lamps[p] = new Lamp { Base = p.range, Set = p.range };
                foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // The first mode seen is kept, so later scans do not record the hierarchy mode
                    // as the original.
                    if (!_modes.ContainsKey(ps)) _modes[ps] = main.scalingMode;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
        }
        if (_lamps.Count == 0) return;
        // Keys are copied because destroyed lights are removed during the loop.
        foreach (var lamp in new List<Light>(_lamps.Keys))
        {
            if (lamp == null) { _lamps.Remove(lamp); continue; }

            var state = _lamps[lamp];
            if (!Mathf.Approximately(lamp.range, state.Set)) state.Base = lamp.range; // level rescaled
            // Ranges never go below 12% of base: at Size 0.05 a range of 10 becomes 1.2.
            lamp.range = state.Base * Mathf.Max(0.12f, Size);
            state.Set = lamp.range;
            _lamps[lamp] = state;
        }
    }

    public void Restore()
    {
        Size = 1f;
        if (!Touched) return;
        Touched = false;
        foreach (var kv in _scales) if (kv.Key != null) kv.Key.localScale = kv.Value.Base;
        _scales.Clear();
        foreach (var kv in _lamps) if (kv.Key != null) kv.Key.range = kv.Value.Base;
        _lamps.Clear();
        foreach (var kv in _modes)
            if (kv.Key != null) { var m = kv.Key.main; m.scalingMode = kv.Value; }
        _modes.Clear();
        // Zero makes the next Apply scan at once.
        _nextScan = 0f;
    }

    public List<Transform> Roots => _roots;
    public float Size = 1f;
    public bool Touched { get; private set; }

    public void Add(Transform t, float min)
    {
        Add(t);
        // The floor is set only if t became a root itself, not when an existing root already
        // covers it.
        if (t != null && _roots.Contains(t)) _floors[t] = min;
    }

    private readonly List<Transform> _roots = new();
    private readonly Dictionary<Transform, Value> _scales = new();
    private readonly Dictionary<Transform, float> _floors = new();
    private readonly Dictionary<Light, Lamp> _lamps = new();
    private readonly Dictionary<ParticleSystem, ParticleSystemScalingMode> _modes = new();
    private float _nextScan;

    private struct Lamp
    {
        public float Base, Set;
    }
    struct Value { public Vector3 Base, Set; }
}
