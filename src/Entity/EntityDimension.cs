/*
 * Builds a sealed room out of scaled primitives at a point above the level, gives it a navmesh of
 * its own, and runs its lights, turning paintings and live window picture every frame. Build is
 * the entry point: it tears down any previous room, places the new one at Origin facing the
 * flattened forward, adds the geometry, lights, sound and window, then the navmesh, and finally
 * publishes it as Instance. ComputeOrigin only returns a candidate point and leaves Origin as it
 * is. Update then reads the main camera's position to decide whether paintings turn and whether
 * the window camera renders. Remove and OnDestroy share Cleanup to release the navmesh data and
 * render texture, which are not freed with the GameObject.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Pridedex.Entity;

/// <summary>
/// A closed room with a single hole in its front wall, built away from the
/// level and routed on a NavMesh of its own.
/// </summary>
internal class EntityDimension : MonoBehaviour
{
    /// <summary>
    /// Room sizes in local units: x runs across from -Width/2 to Width/2, y from the floor at 0 to
    /// Height, and z from the inner face of the front wall at 0 to the back wall at Depth.
    /// </summary>
    public const float Width = 8f;
    public const float Height = 4.2f;
    public const float Depth = 15f;
    public const float Wall = 1.5f;
    /// <summary>
    /// The hole is HoleW wide and HoleH tall and starts HoleBottom above the floor, so its lintel
    /// is at 0.3 + 1.7 = 2.0.
    /// </summary>
    public const float HoleW = 1f;
    public const float HoleH = 1.7f;
    public const float HoleBottom = 0.3f;

    /// <summary>
    /// Set by Build only after the room and navmesh exist; cleared by Remove, or by OnDestroy when
    /// this object is the current instance.
    /// </summary>
    public static EntityDimension Instance { get; private set; }

    /// <summary>Where the dimension is: clear of the whole level, straight up.</summary>
    public static Vector3 Origin { get; set; } = new Vector3(0f, 600f, 0f);
    /// <summary>
    /// Handle to the navmesh data added for this room; it stays invalid if the build returned
    /// nothing, which is why Cleanup checks valid before removing it.
    /// </summary>
    private NavMeshDataInstance _nav;
    private Light _bulb;
    private Light _red;
    /// <summary>
    /// Running time fed into the Perlin noise and sine that drive both lights' flicker.
    /// </summary>
    private float _flickerT;
    private Camera _windowCam;
    private RenderTexture _windowRt;
    private Material _windowMat;
    /// <summary>
    /// Pose the window camera takes before each manual render; a position of Vector3.zero is read
    /// by Update as "no source set yet".
    /// </summary>
    private Vector3 _windowCamPos;
    private Quaternion _windowCamRot;
    /// <summary>
    /// Counts window-render attempts while the camera is inside, so that only every second one
    /// renders.
    /// </summary>
    private int _frame;

    /// <summary>
    /// Clear air for the dimension's origin, computed from the level alone:
    /// the footprint of the room volumes and the level meshes, 120 above its
    /// highest point, pulled in to at most 950 from the world origin but never
    /// less than 40 above the level.
    /// </summary>
    public static Vector3 ComputeOrigin()
    {
        // Bounds cannot start empty, because Encapsulate on a default Bounds would also take in
        // the world origin; the first collider or renderer found seeds it instead.
        bool haveFootprint = false;
        Bounds footprint = default;
        foreach (RoomVolume volume in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            Collider col = volume != null ? volume.GetComponent<Collider>() : null;
            if (col == null)
            {
                continue;
            }

            if (!haveFootprint)
            {
                footprint = col.bounds;
                haveFootprint = true;
            }
            else
            {
                footprint.Encapsulate(col.bounds);
            }
        }

        // Level renderers are added on top of the room volumes, so props and geometry outside any
        // volume still push the origin up and out.
        if (LevelGenerator.Instance != null && LevelGenerator.Instance.LevelParent != null)
        {
            foreach (Renderer r in LevelGenerator.Instance.LevelParent.GetComponentsInChildren<Renderer>())
            {
                if (r == null)
                {
                    continue;
                }

                if (!haveFootprint)
                {
                    footprint = r.bounds;
                    haveFootprint = true;
                }
                else
                {
                    footprint.Encapsulate(r.bounds);
                }
            }
        }

        // With neither volumes nor level renderers found, this falls back to the same point Origin
        // starts with.
        if (!haveFootprint)
        {
            return new Vector3(0f, 600f, 0f);
        }

        // Example: footprint centre (10, _, 20) with top at 30 gives (10, 150, 20), about 151.6
        // from the world origin, so neither rule below changes it.
        Vector3 origin = new(footprint.center.x, footprint.max.y + 120f, footprint.center.z);

        // The cap scales the whole vector, lowering y as well. Example: (1000, 170, 0) has
        // magnitude about 1014.4 and becomes about (936.6, 159.2, 0).
        if (origin.magnitude > 950f)
        {
            origin = origin.normalized * 950f;
        }

        // The height rule runs last and wins over the distance cap. Example: top 100 and origin
        // (2000, 220, 0) scale to y ≈ 103.9, which is below 140, so y is raised to 140 and the
        // result ends up farther than 950.
        if (origin.y < footprint.max.y + 40f)
        {
            origin.y = footprint.max.y + 40f;
        }

        return origin;
    }
    public Vector3 Forward { get; private set; }
    /// <summary>
    /// World point at the height of the hole's lower edge, straight above Origin; since the offset
    /// is vertical only, the room's yaw does not change it.
    /// </summary>
    public Vector3 B => Origin + Vector3.up * HoleBottom;
    public float Floor => Origin.y;

    /// <summary>
    /// Home, ExitInside and PlayerDrop are floor points on the room's centre line, at 1.3, 0.35 and
    /// 3.4 in from the front wall, turned into world space with the room's current pose.
    /// </summary>
    public Vector3 Home => W(new Vector3(0f, 0f, 1.3f));
    public Vector3 ExitInside => W(new Vector3(0f, 0f, 0.35f));

    /// <summary>Where a player who fell out of the hole is set down: on the
    /// floor a little way in from the hole.</summary>
    public Vector3 PlayerDrop => W(new Vector3(0f, 0f, 3.4f));

    private Vector3 W(Vector3 local)
    {
        return transform.TransformPoint(local);
    }

    public static EntityDimension Build(Vector3 forward, int layer, int agentTypeId)
    {
        // Tearing down any previous room first keeps only one room, and one added navmesh, at a
        // time.
        Remove();
        forward.y = 0f;
        // Only the horizontal direction is kept, so the room stays level; a flattened length of
        // 0.1 or less falls back to world forward.
        forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;

        GameObject go = new("sch_EntityDimension");
        // The pose has to be set before BuildRoom and BuildNavMesh, because both place things
        // through this transform.
        go.transform.SetPositionAndRotation(Origin, Quaternion.LookRotation(forward));
        EntityDimension dim = go.AddComponent<EntityDimension>();
        dim.Forward = forward;
        dim.BuildRoom(layer);
        dim.BuildNavMesh(agentTypeId);
        Instance = dim;
        DimensionFog.Ensure();
        return dim;
    }

    public static void Remove()
    {
        if (Instance != null)
        {
            // Cleanup runs here directly: Destroy is deferred, and Instance is set to null before
            // OnDestroy runs, so OnDestroy's check fails and nothing is released twice.
            Instance.Cleanup();
            Destroy(Instance.gameObject);
        }

        Instance = null;
    }

    private void Cleanup()
    {
        if (_nav.valid)
        {
            _nav.Remove();
        }

        if (_windowRt != null)
        {
            _windowRt.Release();
            Destroy(_windowRt);
        }

        // Every material here and the window's quad are made for this room alone.
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            foreach (Material m in r.sharedMaterials) Destroy(m);
        Transform view = transform.Find("Window View");
        if (view != null) Destroy(view.GetComponent<MeshFilter>().sharedMesh);
    }

    private void OnDestroy()
    {
        // Covers the room being destroyed some other way, such as a scene unload, while it is
        // still the published instance.
        if (Instance == this)
        {
            Cleanup();
            Instance = null;
        }
    }

    /// <summary>Is this position anywhere inside the cage?</summary>
    public bool Contains(Vector3 p)
    {
        Vector3 l = transform.InverseTransformPoint(p);
        // The test box is wider than the interior: 0.6 past each side wall, one wall thickness
        // above and below, 1.2 in front of the front wall and 0.8 past the back face. It therefore
        // also counts someone standing in the hole or the niche behind it.
        return Mathf.Abs(l.x) < Width / 2f + 0.6f && l.y > -Wall && l.y < Height + Wall
               && l.z > -1.2f && l.z < Depth + 0.8f;
    }

    /// <summary>Keep <paramref name="p"/> on the floor, inside the walls.</summary>
    public Vector3 Clamp(Vector3 p)
    {
        Vector3 l = transform.InverseTransformPoint(p);
        // Keeps 0.7 from the side walls, 0.75 from the front and 0.8 from the back. With the
        // current sizes x lies in [-3.3, 3.3] and z in [0.75, 14.2], with y dropped to the floor.
        l.x = Mathf.Clamp(l.x, -Width / 2f + 0.7f, Width / 2f - 0.7f);
        l.z = Mathf.Clamp(l.z, 0.75f, Depth - 0.8f);
        l.y = 0f;
        return transform.TransformPoint(l);
    }

    // ------------------------------------------------------------------
    // Geometry.

    private void BuildRoom(int layer)
    {
        Material paper = Textured(DimensionTextures.Wallpaper, new Color(0.85f, 0.8f, 0.72f), 0.05f);
        Material plank = Textured(DimensionTextures.Planks, new Color(0.8f, 0.75f, 0.7f), 0.12f);
        Material ceiling = Textured(DimensionTextures.Ceiling, new Color(0.7f, 0.68f, 0.65f), 0.02f);

        float w = Width;
        float h = Height;
        float d = Depth;
        float wall = Wall;

        // Floor and ceiling extend one wall thickness past every side. The side walls span the
        // full depth plus both wall thicknesses, so the corners are closed.
        Box("Floor", new Vector3(0f, -wall / 2f, d / 2f), new Vector3(w + 2f * wall, wall, d + 2f * wall), plank, layer, new Vector2(w, d));
        Box("Ceiling", new Vector3(0f, h + wall / 2f, d / 2f), new Vector3(w + 2f * wall, wall, d + 2f * wall), ceiling, layer, new Vector2(w, d));
        Box("Left", new Vector3(-w / 2f - wall / 2f, h / 2f, d / 2f), new Vector3(wall, h, d + 2f * wall), paper, layer, new Vector2(d, h));
        Box("Right", new Vector3(w / 2f + wall / 2f, h / 2f, d / 2f), new Vector3(wall, h, d + 2f * wall), paper, layer, new Vector2(d, h));
        Box("Back", new Vector3(0f, h / 2f, d + wall / 2f), new Vector3(w, h, wall), paper, layer, new Vector2(w, h));
        // Each front panel fills the space between the hole and a side wall: (8 - 1) / 2 = 3.5
        // wide, so Front L spans x from -4 to -0.5.
        float fw = (w - HoleW) / 2f;
        Box("Front L", new Vector3(-HoleW / 2f - fw / 2f, h / 2f, -wall / 2f), new Vector3(fw, h, wall), paper, layer, new Vector2(fw, h));
        Box("Front R", new Vector3(HoleW / 2f + fw / 2f, h / 2f, -wall / 2f), new Vector3(fw, h, wall), paper, layer, new Vector2(fw, h));
        Box("Front Bottom", new Vector3(0f, HoleBottom / 2f, -wall / 2f), new Vector3(HoleW, HoleBottom, wall), paper, layer, new Vector2(HoleW, HoleBottom));
        // The sill under the hole is only visible: its collider is removed at once, so nothing
        // stops on the 0.3 high step.
        Transform fb = transform.Find("Front Bottom");
        if (fb != null)
        {
            DestroyImmediate(fb.GetComponent<Collider>());
        }
        float lintel = HoleBottom + HoleH;
        // Fills the wall from the lintel at 2.0 up to the ceiling at 4.2, a panel 2.2 tall.
        Box("Front Top", new Vector3(0f, (lintel + h) / 2f, -wall / 2f), new Vector3(HoleW, h - lintel, wall), paper, layer, new Vector2(HoleW, h - lintel));
        Material hole = Mats.Body(new Color(0.01f, 0.005f, 0.005f), 0f);
        // A near-black slab set back in the wall thickness, at z -1.5 to -0.9, so looking through
        // the hole shows darkness rather than open sky.
        Box("Niche Back", new Vector3(0f, (HoleBottom + lintel) / 2f, -1.2f), new Vector3(HoleW, HoleH, 0.6f), hole, layer, Vector2.one);

        // Moulding around the hole, a gold strip under the lintel, and skirting
        // rails along both side walls.
        Material moulding = Mats.Body(new Color(0.14f, 0.07f, 0.04f), 0.02f);
        Material gold = Mats.Body(new Color(0.38f, 0.27f, 0.1f), 0.05f);
        Deco(PrimitiveType.Cube, new Vector3(0f, lintel + 0.06f, 0.04f), new Vector3(HoleW + 0.24f, 0.12f, 0.08f), moulding);
        Deco(PrimitiveType.Cube, new Vector3(0f, HoleBottom - 0.06f, 0.04f), new Vector3(HoleW + 0.24f, 0.12f, 0.08f), moulding);
        Deco(PrimitiveType.Cube, new Vector3(-HoleW / 2f - 0.06f, (HoleBottom + lintel) / 2f, 0.04f), new Vector3(0.12f, HoleH + 0.24f, 0.08f), moulding);
        Deco(PrimitiveType.Cube, new Vector3(HoleW / 2f + 0.06f, (HoleBottom + lintel) / 2f, 0.04f), new Vector3(0.12f, HoleH + 0.24f, 0.08f), moulding);
        Deco(PrimitiveType.Cube, new Vector3(0f, lintel + 0.02f, 0.085f), new Vector3(HoleW + 0.06f, 0.025f, 0.01f), gold);
        Material rail = Mats.Body(new Color(0.08f, 0.05f, 0.035f), 0.01f);
        Deco(PrimitiveType.Cube, new Vector3(-w / 2f + 0.02f, 0.08f, d / 2f), new Vector3(0.04f, 0.16f, d), rail);
        Deco(PrimitiveType.Cube, new Vector3(w / 2f - 0.02f, 0.08f, d / 2f), new Vector3(0.04f, 0.16f, d), rail);

        // Peeling wallpaper on the side walls.
        System.Random r = new(4711);
        // The fixed seed gives the same peeling layout on every build. Strips alternate between
        // the walls and land at z in [1.5, 13.5) and y in [1.2, 3.8), tilted by random angles.
        Material peeling = Textured(DimensionTextures.Wallpaper, new Color(0.7f, 0.65f, 0.55f), 0.02f);
        for (int i = 0; i < 14; i++)
        {
            bool left = i % 2 == 0;
            float z = wall + (float)r.NextDouble() * (d - 3f);
            float y = 1.2f + (float)r.NextDouble() * (h - 1.6f);
            Transform strip = Deco(PrimitiveType.Quad,
                new Vector3(left ? -w / 2f + 0.03f : w / 2f - 0.03f, y, z),
                new Vector3(0.25f + (float)r.NextDouble() * 0.35f, 0.4f + (float)r.NextDouble() * 0.6f, 1f),
                peeling,
                new Vector3((float)r.NextDouble() * 25f, left ? -90f + (float)r.NextDouble() * 35f : 90f - (float)r.NextDouble() * 35f, (float)r.NextDouble() * 20f - 10f)
            );
            strip.name = "Peeling";
        }

        // Twelve paintings, each from a fixed seed: the same twelve in every
        // session. Five on the left wall, five on the right, two at the back.
        for (int i = 0; i < 12; i++)
        {
            bool left = i < 5;
            bool right = i >= 5 && i < 10;
            Vector3 place;
            Vector3 normLocal;
            if (left)
            {
                // Left wall: z = 3, 5.3, 7.6, 9.9 and 12.2, alternating between heights 1.5 and
                // 2.4.
                place = new Vector3(-w / 2f + 0.05f, wall + (i % 2) * 0.9f, 3f + i * 2.3f);
                normLocal = Vector3.right;
            }
            else if (right)
            {
                // Right wall: z = 2.4 to 12.0 in steps of 2.4; an odd i (5, 7, 9) is hung at 2.4,
                // an even i at 1.6.
                place = new Vector3(w / 2f - 0.05f, 1.6f + (i % 2) * 0.8f, 2.4f + (i - 5) * 2.4f);
                normLocal = Vector3.left;
            }
            else
            {
                place = new Vector3(i == 10 ? -2.6f : 2.6f, 2.0f, d - 0.05f);
                normLocal = Vector3.back;
            }
            // Seeds 1000, 1037, up to 1407 pick each painting's art; normLocal points from the
            // wall into the room.
            AddPortrait(place, normLocal, 1000 + i * 37);
        }

        // The window back onto the world: a live render, on the back wall.
        BuildWindow(new Vector3(0f, 1.95f, d - 0.03f), 2.3f, 1.3f, moulding);
        // The red light sits near the hole end and the bulb at mid-depth. Update changes both
        // intensities every frame, so only their starting values are set here.
        _red = MakeLight("Red", new Vector3(0f, h - 0.4f, 1.6f), new Color(0.85f, 0.08f, 0.05f), 1.4f, 7f);
        _bulb = MakeLight("Bulb", new Vector3(0.4f, h - 0.6f, d * 0.5f), new Color(1f, 0.78f, 0.5f), 0.9f, 8f);
        Deco(PrimitiveType.Sphere, new Vector3(0.4f, h - 0.6f, d * 0.5f), Vector3.one * 0.09f, Mats.Glow(new Color(1f, 0.85f, 0.55f), 2f));
        // A thin rod between the bulb sphere and the ceiling, drawn with the rail material.
        Deco(PrimitiveType.Cube, new Vector3(0.4f, h - HoleBottom, d * 0.5f), new Vector3(0.01f, 0.6f, 0.01f), rail);
        MakeLight("Window", new Vector3(0f, 2f, d - 1f), new Color(0.55f, 0.65f, 0.8f), 0.5f, 4f);

        // A low, slowed-down loop in the middle of the room.
        GameObject hum = new("Hum");
        hum.transform.SetParent(transform, false);
        hum.transform.localPosition = new Vector3(0f, 2f, d * 0.5f);
        AudioSource s = EntityBody.MakeSource(hum, 22f);
        // Without the clip the source is still created but stays silent. The low pitch slows the
        // clip down.
        AudioClip clip = EntityAssets.Sound("lachen_manisch");
        if (clip != null)
        {
            s.clip = clip;
            s.loop = true;
            s.pitch = 0.32f;
            s.volume = 0.16f;
            s.Play();
        }
    }

    private static Material Textured(Texture2D tex, Color tint, float gloss)
    {
        Shader standard = Shader.Find("Standard");
        // When the Standard shader cannot be found, the material comes from Mats.Body instead, and
        // the tint and texture are still applied to it.
        Material mat = standard != null ? new Material(standard) : Mats.Body(tint, 0f);
        mat.color = tint;
        mat.mainTexture = tex;
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", gloss);
        if (mat.HasProperty("_AlbedoTexture")) mat.SetTexture("_AlbedoTexture", tex);
        return mat;
    }

    private void Box(string name, Vector3 local, Vector3 size, Material mat, int layer, Vector2 tiles)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = name;
        g.layer = layer;
        g.transform.SetParent(transform, false);
        g.transform.localPosition = local;
        g.transform.localScale = size;
        MeshRenderer mr = g.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        if (mat.mainTexture != null)
        {
            MaterialPropertyBlock mpb = new();
            // Texture tiling is one repeat per 2 units of face, but never below 1. Example: the
            // floor's (8, 15) gives (4, 7.5). The property block keeps the shared material
            // untouched across all the boxes.
            mpb.SetVector("_MainTex_ST", new Vector4(Mathf.Max(1f, tiles.x / 2f), Mathf.Max(1f, tiles.y / 2f), 0f, 0f));
            mr.SetPropertyBlock(mpb);
        }
    }

    private Transform Deco(PrimitiveType type, Vector3 local, Vector3 scale, Material mat, Vector3? euler = null)
    {
        return Mats.Part(transform, type, local, scale, mat, euler);
    }

    private Light MakeLight(string name, Vector3 local, Color c, float intensity, float range)
    {
        GameObject go = new(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = local;
        Light l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.intensity = intensity;
        l.range = range;
        l.shadows = LightShadows.None; // no shadow budget for the cage's own lights.
        return l;
    }

    /// <summary>
    /// One painting: a frame, and a canvas inside it carrying the art for
    /// <paramref name="seed"/>. Its resting rotation is remembered so it can
    /// turn toward whoever is in the cage.
    /// </summary>
    private void AddPortrait(Vector3 local, Vector3 normalLocal, int seed)
    {
        Transform p = new GameObject("Portrait").transform;
        p.SetParent(transform, false);
        // Pushed 0.05 off the wall along the normal and turned so local +z points into the wall.
        // The canvas then sits at -0.012 on the room side of the frame.
        p.localPosition = local + normalLocal * 0.05f;
        p.localRotation = Quaternion.LookRotation(-normalLocal);
        Material frame = Mats.Body(new Color(0.12f, 0.06f, 0.03f), 0.02f);
        float w = 0.34f;
        float h = 0.44f;
        float rail = 0.05f;
        Mats.Part(p, PrimitiveType.Cube, new Vector3(0f, h / 2f + rail / 2f, 0f), new Vector3(w + 2f * rail, rail, 0.04f), frame);
        Mats.Part(p, PrimitiveType.Cube, new Vector3(0f, -h / 2f - rail / 2f, 0f), new Vector3(w + 2f * rail, rail, 0.04f), frame);
        Mats.Part(p, PrimitiveType.Cube, new Vector3(-w / 2f - rail / 2f, 0f, 0f), new Vector3(rail, h, 0.04f), frame);
        Mats.Part(p, PrimitiveType.Cube, new Vector3(w / 2f + rail / 2f, 0f, 0f), new Vector3(rail, h, 0.04f), frame);
        GameObject canvas = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Object.DestroyImmediate(canvas.GetComponent<Collider>());
        canvas.transform.SetParent(p, false);
        canvas.transform.localPosition = new Vector3(0f, 0f, -0.012f);
        canvas.transform.localScale = new Vector3(w, h, 1f);
        canvas.GetComponent<MeshRenderer>().sharedMaterial = EntityPainting.CanvasMaterial(PaintingArt.Get(seed, false), w, h);
        // The painting is added to both lists in the same step, so index i in one matches index i
        // in the other.
        _portraits.Add(p);
        _portraitRest.Add(p.localRotation);
    }

    /// <summary>
    /// The window: a frame of trim with a live picture set into it - a camera
    /// rendering into a texture from the spot set by <see cref="SetWindowSource"/>.
    /// </summary>
    private void BuildWindow(Vector3 local, float w, float h, Material frameMat)
    {
        // trim all around, and mullions making panes of it.
        Deco(PrimitiveType.Cube, local + new Vector3(0f, h / 2f + 0.05f, 0f), new Vector3(w + 0.2f, 0.1f, 0.08f), frameMat);
        Deco(PrimitiveType.Cube, local + new Vector3(0f, -h / 2f - 0.05f, 0f), new Vector3(w + 0.2f, 0.1f, 0.08f), frameMat);
        Deco(PrimitiveType.Cube, local + new Vector3(-w / 2f - 0.05f, 0f, 0f), new Vector3(0.1f, h, 0.08f), frameMat);
        Deco(PrimitiveType.Cube, local + new Vector3(w / 2f + 0.05f, 0f, 0f), new Vector3(0.1f, h, 0.08f), frameMat);
        Deco(PrimitiveType.Cube, local + new Vector3(0f, 0f, -0.02f), new Vector3(0.03f, h, 0.03f), frameMat);
        Deco(PrimitiveType.Cube, local + new Vector3(0f, 0f, -0.02f), new Vector3(w, 0.03f, 0.03f), frameMat);

        // an unlit shader, so the picture is shown as rendered.
        Shader unlit = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
        // Without either shader the window keeps its frame but gets no screen, texture or camera;
        // _windowCam stays null, so Update never renders it.
        if (unlit == null) return;

        // 512 by 288 is about 1.78 to 1, close to the 2.3 by 1.3 window (about 1.77), so the
        // picture is barely stretched.
        _windowRt = new RenderTexture(512, 288, 16) { name = "sch_window" };
        _windowRt.Create();
        _windowMat = new Material(unlit) { mainTexture = _windowRt, color = new Color(0.95f, 1.0f, 1.05f) };

        // the screen itself, a plane of the window's own size.
        GameObject screen = new("Window View");
        screen.transform.SetParent(transform, false);
        screen.transform.localPosition = local + new Vector3(0f, 0f, -0.01f);
        // The identity rotation makes the quad lie flat against the back wall, 0.01 in front of
        // the trim's centre.
        screen.transform.localRotation = Quaternion.LookRotation(Vector3.forward);
        screen.AddComponent<MeshFilter>().sharedMesh = ColoredQuad(w, h);
        MeshRenderer smr = screen.AddComponent<MeshRenderer>();
        smr.sharedMaterial = _windowMat;
        smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // the camera that renders it.
        GameObject camGo = new("Window Camera");
        camGo.transform.SetParent(transform, false);
        _windowCam = camGo.AddComponent<Camera>();
        _windowCam.enabled = false; // rendered by hand from Update.
        _windowCam.targetTexture = _windowRt;
        _windowCam.fieldOfView = 78f;
        _windowCam.nearClipPlane = 0.05f;
        _windowCam.farClipPlane = 28f;
        _windowCam.clearFlags = CameraClearFlags.SolidColor;
        _windowCam.backgroundColor = Color.black;
    }

    /// <summary>A flat, double-sided quad in the XY plane with white vertex
    /// colours, for the window's picture.</summary>
    private static Mesh ColoredQuad(float w, float h)
    {
        Mesh m = new() { name = "Window Quad" };
        float x = w / 2f;
        float y = h / 2f;
        m.vertices = new[]
        {
            new Vector3(-x, -y, 0f), new Vector3(x, -y, 0f),
            new Vector3(-x, y, 0f), new Vector3(x, y, 0f)
        };
        m.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0f, 1f), new Vector2(1f, 1f)
        };
        m.colors = new Color[] { Color.white, Color.white, Color.white, Color.white };
        // The same two triangles appear again in reverse winding, so the quad is drawn from both
        // sides whatever the culling.
        m.triangles = new[] { 0, 2, 1, 1, 2, 3, 0, 1, 2, 1, 3, 2 };
        m.RecalculateBounds();
        return m;
    }

    /// <summary>Where the window camera is placed each time it renders.</summary>
    public void SetWindowSource(Vector3 pos, Quaternion rot)
    {
        // Only stored here: Update copies the pose onto the camera right before each render, so
        // the position follows whatever was last set.
        _windowCamPos = pos;
        _windowCamRot = rot;
    }

    private readonly System.Collections.Generic.List<Transform> _portraits = new();
    private readonly System.Collections.Generic.List<Quaternion> _portraitRest = new();

    private void BuildNavMesh(int agentTypeId)
    {
        NavMeshBuildSettings settings = NavMesh.GetSettingsByID(agentTypeId);
        // An ID with no matching settings returns settings whose agentTypeID differs, so the first
        // registered agent type is used instead.
        if (settings.agentTypeID != agentTypeId)
        {
            settings = NavMesh.GetSettingsByIndex(0);
        }

        // One thin walkable box the size of the interior, its top face at floor height. Walls and
        // furniture are not sources, so the mesh covers the whole floor.
        NavMeshBuildSource src = new()
        {
            shape = NavMeshBuildSourceShape.Box,
            size = new Vector3(Width, 0.1f, Depth),
            transform = Matrix4x4.TRS(W(new Vector3(0f, -0.05f, Depth / 2f)), transform.rotation, Vector3.one),
            area = 0
        };
        // These bounds are in the room's local space, resolved through the position and rotation
        // passed to the build below. They reach 1 beyond the floor on each side and 2 above and
        // below it.
        Bounds bb = new(new Vector3(0f, 0f, Depth / 2f), new Vector3(Width + 2f, 4f, Depth + 2f));
        NavMeshData data = NavMeshBuilder.BuildNavMeshData(settings, new List<NavMeshBuildSource> { src }, bb, transform.position, transform.rotation);
        if (data == null)
        {
            return;
        }

        _nav = NavMesh.AddNavMeshData(data);
    }

    // ------------------------------------------------------------------
    // Frame work: the flickering lights, the paintings and the window.

    private void Update()
    {
        Camera cam = Camera.main;
        // Paintings and the window react only when the main camera is inside, using Contains'
        // widened box.
        bool mine = cam != null && Contains(cam.transform.position);

        _flickerT += Time.deltaTime;
        if (_bulb != null)
        {
            float p = Mathf.PerlinNoise(_flickerT * 7f, 0.3f);
            // The bulb drops to 0.05 only when the slow noise is above 0.72 and the fast noise
            // above 0.45 at the same time. Otherwise it ranges from about 0.55 to 1.15.
            bool out_ = Mathf.PerlinNoise(_flickerT * 1.3f, 5.1f) > 0.72f && p > 0.45f;
            _bulb.intensity = out_ ? 0.05f : 0.55f + p * 0.6f;
        }

        if (_red != null)
        {
            // About 1.1 ± 0.25 from the sine, plus up to 0.3 of noise, so roughly 0.85 to 1.65.
            _red.intensity = 1.1f + Mathf.Sin(_flickerT * 1.7f) * 0.25f + Mathf.PerlinNoise(_flickerT * 3f, 9f) * 0.3f;
        }

        // The paintings turn toward the camera while it is in the cage, at
        // most 32 degrees away from their resting pose, and only in short
        // beats.
        if (mine)
        {
            Vector3 cp = cam.transform.position;
            // True for the first 0.08 s of every 0.4 s cycle; only then does a painting move
            // halfway toward its target, which produces the jerky turning.
            bool step = Mathf.Repeat(Time.time * 2.5f, 1f) < 0.2f;
            for (int i = 0; i < _portraits.Count; i++)
            {
                Transform pt = _portraits[i];
                if (pt == null)
                {
                    continue;
                }

                // The rest pose is local, so it is put back into world space with the room's
                // current rotation before comparing.
                Quaternion rest = transform.rotation * _portraitRest[i];
                Vector3 toCam = cp - pt.position;
                // The look direction points away from the camera because the canvas faces local
                // -z. RotateTowards then keeps the target within 32 degrees of the rest pose.
                Quaternion want = Quaternion.LookRotation(-toCam.normalized);
                Quaternion to = Quaternion.RotateTowards(rest, want, 32f);
                if (step)
                {
                    pt.rotation = Quaternion.Slerp(pt.rotation, to, 0.5f);
                }
            }
        }

        // The window is rendered only while the camera is inside the cage and
        // a source has been set.
        if (mine && _windowCam != null && _windowCamPos != Vector3.zero)
        {
            // Every second frame.
            if (++_frame % 2 == 0)
            {
                _windowCam.transform.SetPositionAndRotation(_windowCamPos, _windowCamRot);
                // Whatever RenderSettings.fog was before the manual render is put back afterwards,
                // so anything that switches fog during this render does not carry over to the rest
                // of the frame.
                bool fog = RenderSettings.fog;
                _windowCam.Render();
                RenderSettings.fog = fog;
            }
        }
    }
}
