/*
 * Draws extra copies of an object's meshes offset by a shift, leaving the object itself where it
 * is. On first sight of a root, Draw collects its mesh and skinned renderers into a cached list.
 * Each call then submits every enabled, active entry once per material with the shift applied.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pridedex.Portals
{
    // Draws an object's geometry shifted without moving it: each mesh is drawn with the shift
    // baked into its matrix. Skinned meshes are baked each frame. The renderer list per root is
    // cached, and the cache is cleared once it grows past 200 roots.
    internal static class PortalProxy
    {
        private static readonly Dictionary<GameObject, List<Entry>> Cache =
            new Dictionary<GameObject, List<Entry>>();

        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        public static void Draw(GameObject root, Vector3 shift)
        {
            if (root == null)
                return;

            // The renderer list is captured once, so renderers added under the root later are not
            // drawn.
            if (!Cache.TryGetValue(root, out List<Entry> entries))
            {
                entries = new List<Entry>();
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
                {
                    if (r is MeshRenderer mr)
                    {
                        MeshFilter mf = mr.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null)
                            entries.Add(new Entry {Renderer = mr, Mesh = mf.sharedMesh});
                    }
                    else if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                    {
                        // Each skinned entry gets its own mesh, which BakeMesh refills on every
                        // draw.
                        entries.Add(new Entry {Renderer = smr, Mesh = new Mesh(), Skinned = true});
                    }
                }
                // Cleared before adding, so the cache holds at most 201 roots. The skinned
                // entries' own meshes go with it.
                if (Cache.Count > 200)
                {
                    foreach (List<Entry> old in Cache.Values)
                        foreach (Entry o in old)
                            if (o.Skinned) Object.Destroy(o.Mesh);
                    Cache.Clear();
                }
                Cache[root] = entries;
            }

            Matrix4x4 translate = Matrix4x4.Translate(shift);
            foreach (Entry e in entries)
            {
                Renderer r = e.Renderer;
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;

                Matrix4x4 m;
                if (e.Skinned)
                {
                    SkinnedMeshRenderer smr = (SkinnedMeshRenderer)r;
                    smr.BakeMesh(e.Mesh, true);
                    // BakeMesh with useScale true already includes scale, so the matrix carries
                    // only position and rotation.
                    m = translate * Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                }
                else
                {
                    // The shift is applied in world space, after the renderer's own transform.
                    m = translate * r.localToWorldMatrix;
                }

                // Copies the renderer's per-instance property overrides onto the drawn copy.
                r.GetPropertyBlock(Block);
                Material[] mats = r.sharedMaterials;
                // Only submeshes that also have a material are drawn.
                int n = Mathf.Min(mats.Length, e.Mesh.subMeshCount);
                for (int i = 0; i < n; ++i)
                {
                    if (mats[i] == null)
                        continue;
                    // Drawn on the renderer's own layer, with shadow casting and receiving both
                    // off.
                    Graphics.DrawMesh(e.Mesh, m, mats[i], r.gameObject.layer, null, i, Block, ShadowCastingMode.Off, false);
                }
            }
        }

        private class Entry
        {
            public Renderer Renderer;
            public Mesh Mesh;
            public bool Skinned;
        }
    }
}
