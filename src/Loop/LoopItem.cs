/*
 * Builds a ring-shaped valuable from a copy of an existing valuable prefab and registers it once
 * as a network prefab, on first request. EnsureBuilt picks the source with FindSource. Build then
 * strips the copy down to the kept and Photon components, replaces its children with a ring of
 * capsule colliders and adds LoopBody. Spawn builds on demand, then spawns the registered prefab.
 */
namespace Pridedex.Loop;

using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

// Borrow the body of a generic valuable and give it the Loop's shape. It keeps ValuableObject, so
// grabbing and selling work.
internal static class LoopItem
{
    public const string PrefabId = "sch/Loop";
    /// <summary>
    /// Fixed dollar value written into the copy's override.
    /// </summary>
    const int Value = 1800;
    const int Sections = 20;

    static PrefabRef _ref;
    /// <summary>
    /// Set after a build throws; no later call retries.
    /// </summary>
    static bool _failed;

    public static bool EnsureBuilt()
    {
        if (_ref != null) return true;
        // Waits for the run manager; a missing source also returns false and is looked for again
        // on the next call.
        if (_failed || RunManager.instance == null) return false;

        var source = FindSource();
        if (source == null) return false;
        try { Build(source); }
        catch (System.Exception) { _failed = true; }
        return _ref != null;
    }

    static GameObject _holder;

    static GameObject FindSource()
    {
        // Valuables with a hinge are skipped; the mass closest to 1.5 wins, then the fewest
        // components, then the name, so the pick does not depend on registration order.
        var all = new List<GameObject>();
        foreach (var p in Valuables.AllValuables)
        {
            // Valuables whose prefab cannot be read are skipped.
            try { var q = p.Prefab; if (q != null) all.Add(q); }
            catch { continue; }
        }
        return all.Where(q => q.GetComponent<ValuableObject>() != null)
                   .Where(q => q.GetComponent<PhysGrabObject>() != null)
                   .Where(q => q.GetComponent<Photon.Pun.PhotonView>() != null)
                   .Where(q => q.GetComponent<PhysGrabHinge>() == null)
                   .OrderBy(p => Mathf.Abs(Mass(p) - 1.5f))
                   .ThenBy(p => p.GetComponents<Component>().Length)
                   .ThenBy(p => p.name, System.StringComparer.Ordinal)
                   .FirstOrDefault();
    }

    // A valuable without a physics preset counts as 100.
    static float Mass(GameObject p)
    {
        var a = p.GetComponent<ValuableObject>().physAttributePreset;
        return a != null ? a.mass : 100f;
    }

    // Components the copy keeps; everything else except Photon's is stripped.
    static readonly HashSet<string> Keep = new() { "Rigidbody", "PhysGrabObject",
        "PhysGrabObjectImpactDetector", "ValuableObject", "RoomVolumeCheck", "AudioSource" };

    static void Build(GameObject source)
    {
        // The template lives under an inactive holder that survives scene loads.
        if (_holder == null)
        {
            _holder = new GameObject("sch_lt");
            // Because the holder is inactive, the template copy under it stays inactive in the
            // hierarchy.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }
        var o = Object.Instantiate(source, _holder.transform);
        o.name = "Valuable Loop";

        // Layer, tag and material come from the first non-trigger collider.
        var src = o.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => !c.isTrigger);
        // Read before the children are destroyed, since the first collider may sit on a child.
        var layer = src != null ? src.gameObject.layer : o.layer;
        var tag = src != null ? src.gameObject.tag : "Phys Grab Object";
        var material = src != null ? src.sharedMaterial : null;

        // Every child is removed, going backwards so the remaining indices stay valid.
        for (var i = o.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(o.transform.GetChild(i).gameObject);

        // Components are matched by type name; a failed destroy is ignored and tried again in the
        // next pass.
        for (var pass = 0; pass < 4; pass++)                         // components another one depends on go in a later pass
            foreach (var c in o.GetComponents<Component>().Reverse())
                if (c != null && c is not Transform && !Keep.Contains(c.GetType().Name)
                    && !(c.GetType().Namespace ?? "").StartsWith("Photon")) try { Object.DestroyImmediate(c); } catch (System.Exception) { }
        // Drop the observed components that were destroyed.
        foreach (var view in o.GetComponents<PhotonView>())
            view.ObservedComponents?.RemoveAll(c => c == null);
        // The ring is laid out in this unscaled local space.
        o.transform.localScale = Vector3.one;

        // A ring of capsules along the Loop's curve.
        for (var i = 0; i < Sections; i++)
        {
            // Consecutive points at angles i and i+1 out of 20 equal steps; the last segment ends
            // back at the start.
            var a = LoopBody.Curve(2f * Mathf.PI * i / Sections);
            var b = LoopBody.Curve(2f * Mathf.PI * (i + 1) / Sections);
            var seg = new GameObject($"Collider {i}") { layer = layer, tag = tag };
            seg.transform.SetParent(o.transform, false);
            seg.transform.localPosition = (a + b) * 0.5f;
            seg.transform.localRotation = Quaternion.LookRotation(b - a);
            const float Radius = 0.058f;
            var cap = seg.AddComponent<CapsuleCollider>();
            // Direction 2 is the capsule's Z axis, which LookRotation points along the segment.
            // The height adds a radius at each end, so neighbouring capsules overlap at the
            // joints.
            cap.direction = 2;
            cap.radius = Radius;
            cap.height = (b - a).magnitude + 2f * Radius;
            if (material != null) cap.sharedMaterial = material;
            seg.AddComponent<PhysGrabObjectCollider>();
        }

        var v = o.GetComponent<ValuableObject>();
        v.dollarValueOverride = Value;
        v.volumeType = ValuableVolume.Type.Small;

        var d = o.GetComponent<PhysGrabObjectImpactDetector>();
        if (d != null) d.destroyDisable = true;

        o.AddComponent<LoopBody>();

        // _ref being set is what EnsureBuilt checks to skip later builds.
        _ref = NetworkPrefabs.RegisterNetworkPrefab(PrefabId, o);
    }

    // Only the host or a single player spawns it.
    public static bool Spawn(Vector3 pos, Quaternion rot)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !EnsureBuilt()) return false;
        // True only when the spawn returned an object.
        return NetworkPrefabs.SpawnNetworkPrefab(_ref, pos, rot) != null;
    }

}
