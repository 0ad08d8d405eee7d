/*
 * Builds a set of procedural atom models at start-up, plus floating dust motes, four point lights
 * and an eight-second generated drone on a looping 2D audio source. Each atom has a nucleus of
 * packed spheres, tilted orbit rings with electron beads and trails, and a dotted lobe cloud.
 * Meshes are generated once into three shared kits, and each atom instance is a small transform
 * hierarchy reusing a kit's meshes with its own random placement, size, drift and spin. Each
 * frame, Update drifts every atom, wraps it into a cube centred on the main camera, spins it,
 * pulses its nucleus and turns its electron shells. Meshes and non-null materials made here are
 * destroyed with the component, while the drone clip is static and shared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pridedex.Loop;

/// Drifting atom models and dust that wrap around the camera, with a
/// looping ambient drone.
internal class Cloud : MonoBehaviour
{
    /// <summary>
    /// Half the side of the wrap cube: atoms are kept within ±24 units of the camera on each axis,
    /// and the same value serves as the lights' range.
    /// </summary>
    private const float Half = 24f;
    /// <summary>
    /// Counts of large and small atoms; Giants also sets how many dust motes are made.
    /// </summary>
    private const int Giants = 10, Small = 34;
    private Material _proton, _neutron, _electron, _ring, _cloudA, _cloudB, _star;
    private readonly List<Atom> _atoms = new();
    /// <summary>
    /// Meshes and non-null materials created here, kept so OnDestroy can free them.
    /// </summary>
    private readonly List<Object> _made = new();

    /// <summary>
    /// One drifting instance. Nucleus stays null for dust motes, and Shells and Speeds are parallel
    /// lists with one entry per orbit ring.
    /// </summary>
    private class Atom
    {
        public Transform Root, Nucleus;
        public readonly List<Transform> Shells = new();
        public readonly List<float> Speeds = new();
        public Vector3 Move, Spin;
        public float Size, Phase;
    }

    /// <summary>
    /// Meshes shared by every atom built from this kit; Rings and Electrons hold one mesh per
    /// shell.
    /// </summary>
    private class Kit
    {
        public Mesh Protons, Neutrons, Cloud;
        public Mesh[] Rings, Electrons;
    }

    private void Start()
    {
        _proton = Mat(new Color(0.95f, 0.22f, 0.12f), 0.75f);
        _neutron = Mat(new Color(0.2f, 0.38f, 0.95f), 0.65f);
        _electron = Mat(new Color(0.55f, 0.95f, 1f), 2.2f);
        _ring = Mat(new Color(0.25f, 0.55f, 0.85f), 0.8f);
        _cloudA = Mat(new Color(0.7f, 0.3f, 0.95f), 1.1f);
        _cloudB = Mat(new Color(0.2f, 0.9f, 0.6f), 1f);
        _star = Mat(new Color(0.85f, 0.9f, 1f), 1.6f);

        Mesh sphere = Ball(2), dot = Ball(0);
        // Kits with two, three and four shells and 24, 40 and 62 nucleons; the level-2 sphere
        // forms nucleons and electrons, and the level-0 one is the dot for trails and clouds.
        var kits = new[] { MakeKit(sphere, dot, 2, 24), MakeKit(sphere, dot, 3, 40), MakeKit(sphere, dot, 4, 62) };

        var cam = Camera.main;
        Vector3 towards = cam != null ? cam.transform.forward : Vector3.forward;

        for (var i = 0; i < Giants; i++)
        {
            // The first giant sits 9 units straight ahead of the camera, so one large atom is in
            // view at start; the rest are spread over sphere directions at 11 to 20 units.
            var position = i == 0 ? towards * 9f : Fibonacci(i, Giants) * Random.Range(11f, 20f);
            Add(kits[i % kits.Length], position, i == 0 ? 1.7f : Random.Range(1.2f, 2.1f), i);
        }
        for (var i = 0; i < Small; i++)
        {
            var position = Fibonacci(i, Small) * Random.Range(7f, 23f) + Random.insideUnitSphere * 3f;
            // The integer Random.Range excludes its upper bound, so small atoms use only the two-
            // and three-shell kits.
            Add(kits[Random.Range(0, 2)], position, Random.Range(0.22f, 0.6f), i);
        }

        // One mesh of 140 dots within 12 units, shared by every dust mote.
        var dust = Scatter(dot, 140, () => Random.insideUnitSphere * 12f, 0.02f, 0.055f);
        for (var i = 0; i < Giants; i++)
        {
            var mote = new Atom
            {
                Root = Piece("sch_d", transform, dust, _star),
                Size = 1f,
                Move = Random.insideUnitSphere * 0.05f,
            };
            // Motes have no nucleus or shells, so Update only drifts and wraps them.
            mote.Root.localPosition = new Vector3(Random.Range(-Half, Half), Random.Range(-Half, Half), Random.Range(-Half, Half));
            mote.Root.localRotation = Random.rotation;
            _atoms.Add(mote);
        }

        // Four lights placed 7 units out on sphere directions; the first is blue, the second
        // violet, the rest white.
        for (var i = 0; i < 4; i++)
        {
            var go = new GameObject("sch_g");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Fibonacci(i, 4) * 7f;
            var light = go.AddComponent<Light>();
            light.range = Half; light.intensity = 1.5f;
            light.color = i == 0 ? new Color(0.4f, 0.6f, 1f) : i == 1 ? new Color(0.9f, 0.45f, 1f) : Color.white;
        }

        var pad = gameObject.AddComponent<AudioSource>();
        // A spatial blend of 0 plays the drone as flat 2D sound whatever the listener position; it
        // goes through the game's master sound mixer group when that exists.
        pad.spatialBlend = 0f;
        pad.loop = true;
        pad.volume = 0.22f;
        // The clip is generated only for the first instance and reused afterwards.
        if (_drone == null) _drone = Drone();
        pad.clip = _drone;
        if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
            pad.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        pad.Play();
    }

    /// <summary>
    /// Builds one atom: a root scaled by size, a nucleus child holding the proton and neutron
    /// meshes, and a randomly turned cloud. For each shell it adds a randomly tilted pivot carrying
    /// the ring and the electron mesh, with the electrons starting at a random angle around the
    /// ring.
    /// </summary>
    private void Add(Kit kit, Vector3 position, float size, int index)
    {
        var a = new Atom
        {
            Root = new GameObject("sch_q").transform,
            Size = size,
            Phase = Random.value * 10f,
            Move = Random.insideUnitSphere * 0.09f,
            Spin = Random.insideUnitSphere * 4f,
        };
        a.Root.SetParent(transform, false);
        a.Root.localPosition = position;
        a.Root.localRotation = Random.rotation;
        a.Root.localScale = Vector3.one * size;

        a.Nucleus = new GameObject("sch_o2").transform;
        a.Nucleus.SetParent(a.Root, false);
        Piece("sch_p1", a.Nucleus, kit.Protons, _proton);
        Piece("sch_p2", a.Nucleus, kit.Neutrons, _neutron);
        Piece("sch_p3", a.Root, kit.Cloud, index % 2 == 0 ? _cloudA : _cloudB).localRotation = Random.rotation;

        for (var ring = 0; ring < kit.Rings.Length; ring++)
        {
            var tilt = new GameObject("sch_r").transform;
            tilt.SetParent(a.Root, false);
            tilt.localRotation = Random.rotation;
            Piece("sch_r2", tilt, kit.Rings[ring], _ring);
            var shell = Piece("sch_w", tilt, kit.Electrons[ring], _electron);
            shell.localEulerAngles = new Vector3(0f, Random.Range(0f, 360f), 0f);
            a.Shells.Add(shell);
            // Electron speed in degrees per second falls with shell index: 55 to 130 on the first
            // shell, divided by 1.6 on the second, with the direction picked at random.
            a.Speeds.Add(Random.Range(55f, 130f) / (1f + ring * 0.6f) * (Random.value < 0.5f ? -1f : 1f));
        }
        _atoms.Add(a);
    }

    /// <summary>
    /// Builds the shared meshes for an atom with the given shell and nucleon counts by merging
    /// placed copies of the ball and dot meshes.
    /// </summary>
    private Kit MakeKit(Mesh ball, Mesh dot, int shells, int nucleons)
    {
        var kit = new Kit { Rings = new Mesh[shells], Electrons = new Mesh[shells] };

        var protons = new List<CombineInstance>();
        var neutrons = new List<CombineInstance>();
        // The nucleus radius grows with the cube root of the count, so its volume tracks the
        // nucleon count; for 24 nucleons, 0.17 × 2.88 × 0.95 gives about 0.47.
        var shellRadius = 0.17f * Mathf.Pow(nucleons, 1f / 3f) * 0.95f;
        for (var i = 0; i < nucleons; i++)
        {
            // The cube root of the fraction spreads nucleons evenly through the volume instead of
            // crowding the centre.
            var r = Mathf.Pow((i + 0.5f) / nucleons, 1f / 3f);
            // Multiplying by 7 modulo the count shuffles which sphere direction each radius gets;
            // since 7 shares no factor with 24, 40 or 62, each direction is still used once. Even
            // indices become protons, odd ones neutrons.
            var position = Fibonacci(i * 7 % nucleons, nucleons) * shellRadius * r;
            (i % 2 == 0 ? protons : neutrons).Add(Place(ball, position, 0.17f));
        }
        // The radius passed to Deepen includes one nucleon radius so the outermost surfaces keep
        // full brightness.
        kit.Protons = Deepen(Combine(protons), shellRadius + 0.17f);
        kit.Neutrons = Deepen(Combine(neutrons), shellRadius + 0.17f);

        for (var ring = 0; ring < shells; ring++)
        {
            var orbit = 1.45f + ring * 0.6f;
            kit.Rings[ring] = Torus(orbit, 0.009f);

            var parts = new List<CombineInstance>();
            // Electron count per shell is 2 on the first and 2 + 2 × ring after that, so 2, 4, 6
            // and 8 for shells 0 to 3.
            for (int e = ring == 0 ? 2 : 2 + ring * 2, k = 0; k < e; k++)
            {
                var angle = k / (float)e * Mathf.PI * 2f;
                parts.Add(Place(ball, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * orbit, 0.085f));
                // Nine shrinking dots trail behind each electron, 0.035 radians apart, the last at
                // a tenth of the starting size.
                for (var t = 1; t <= 9; t++)
                {
                    var a = angle - t * 0.035f;
                    parts.Add(Place(dot, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * orbit, 0.055f * (1f - t / 10f)));
                }
            }
            kit.Electrons[ring] = Combine(parts);
        }

        // The cloud has two lobes for two shells and four otherwise, spaced evenly around the XY
        // plane, and it reaches farther with more shells.
        var lobes = shells > 2 ? 4 : 2;
        var reach = 1.1f + shells * 0.32f;
        var counter = 0;
        kit.Cloud = Scatter(dot, 520, () =>
        {
            // The counter hands points to lobes in turn, so each lobe gets an equal share of the
            // 520 dots.
            var k = counter++;
            var a = k % lobes * Mathf.PI * 2f / lobes;
            var axis = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            // The square root of a uniform value biases points toward the far end of the lobe, and
            // the sine term makes the scatter widest halfway along and narrow at both ends.
            var t = Mathf.Sqrt(Random.value);
            return axis * (0.8f + t * reach) + Random.insideUnitSphere * Mathf.Sin(t * Mathf.PI) * 0.55f;
        }, 0.008f, 0.02f);
        return kit;
    }

    /// <summary>
    /// Merges count copies of the dot, each at a position from where and with a radius drawn
    /// between min and max, into one mesh.
    /// </summary>
    private Mesh Scatter(Mesh dot, int count, System.Func<Vector3> where, float min, float max)
    {
        var parts = new List<CombineInstance>(count);
        for (var i = 0; i < count; i++) parts.Add(Place(dot, where(), Random.Range(min, max)));
        return Combine(parts);
    }

    /// <summary>
    /// A copy of the mesh moved to p and scaled uniformly by radius, with no rotation.
    /// </summary>
    private static CombineInstance Place(Mesh mesh, Vector3 p, float radius) => new()
    {
        mesh = mesh,
        transform = Matrix4x4.TRS(p, Quaternion.identity, Vector3.one * radius),
    };

    private Mesh Combine(List<CombineInstance> parts)
    {
        // 32-bit indices lift the 65535-vertex limit of the default 16-bit format, and all parts
        // merge into one submesh.
        var mesh = new Mesh { name = "sch_m2", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.CombineMeshes(parts.ToArray(), true, true);
        mesh.RecalculateBounds();
        _made.Add(mesh);
        return mesh;
    }

    /// Darkens the vertex colours toward the core.
    private static Mesh Deepen(Mesh m, float radius)
    {
        // Vertices within 40 % of radius keep 0.3 of their colour, those at radius or beyond keep
        // all of it, with a linear blend between; with radius 1, a vertex at 0.7 gets 0.65. Alpha
        // is reset to 1, and the mesh is changed in place and returned.
        var verts = m.vertices;
        var colors = m.colors;
        for (var i = 0; i < colors.Length; i++)
        {
            var depth = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(radius * 0.4f, radius, verts[i].magnitude));
            colors[i] = new Color(colors[i].r * depth, colors[i].g * depth, colors[i].b * depth, 1f);
        }
        m.colors = colors;
        return m;
    }

    /// <summary>
    /// Point i of n spread over the unit sphere: heights step evenly from near 1 to near -1 while
    /// each index turns by a fixed angle; for i 0 of 10, z is 0.9 and the ring radius about 0.44.
    /// </summary>
    private static Vector3 Fibonacci(int i, int n)
    {
        var z = 1f - (i + 0.5f) / n * 2f;
        var r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
        var a = i * 2.39996f;
        return new Vector3(Mathf.Cos(a) * r, z, Mathf.Sin(a) * r);
    }

    /// <summary>
    /// Unit sphere made by splitting each triangle of an octahedron into four, level times, and
    /// pushing new vertices out to the sphere; level 0 is the octahedron with 8 faces, and level 2
    /// has 128 faces and 66 vertices.
    /// </summary>
    private Mesh Ball(int level)
    {
        var v = new List<Vector3> { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        var faces = new List<int> { 0, 4, 3, 0, 2, 4, 0, 5, 2, 0, 3, 5, 1, 3, 4, 1, 4, 2, 1, 2, 5, 1, 5, 3 };
        for (var pass = 0; pass < level; pass++)
        {
            var next = new List<int>();
            var cache = new Dictionary<long, int>();
            // Returns the vertex at the middle of edge a-b, keyed by the ordered pair so the two
            // triangles sharing an edge reuse one vertex instead of opening a crack.
            int Mid(int a, int b)
            {
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (cache.TryGetValue(key, out var m)) return m;
                v.Add((v[a] + v[b]).normalized);
                return cache[key] = v.Count - 1;
            }

            for (var f = 0; f < faces.Count; f += 3)
            {
                int a = faces[f], b = faces[f + 1], c = faces[f + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                next.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
            }
            faces = next;
        }

        var uv = new Vector2[v.Count];
        var mesh = new Mesh { name = "sch_m3" };
        mesh.vertices = v.ToArray();
        // On a unit sphere each position is also its outward normal; the UVs are all zero.
        mesh.normals = v.ToArray();
        mesh.uv = uv;
        mesh.triangles = faces.ToArray();
        mesh.colors = Shade(v.ToArray());
        _made.Add(mesh);
        return mesh;
    }

    private Mesh Torus(float radius, float tube)
    {
        const int segments = 90, sides = 5;
        // 91 × 6 vertices: the first and last ring of the tube sit at the same place, so the seam
        // closes.
        var v = new Vector3[(segments + 1) * (sides + 1)];
        var normals = new Vector3[v.Length];
        for (var i = 0; i <= segments; i++)
        {
            float u = i / (float)segments * Mathf.PI * 2f;
            var c = new Vector3(Mathf.Cos(u), 0f, Mathf.Sin(u));
            for (var j = 0; j <= sides; j++)
            {
                float rim = j / (float)sides * Mathf.PI * 2f;
                var k = i * (sides + 1) + j;
                normals[k] = c * Mathf.Cos(rim) + Vector3.up * Mathf.Sin(rim);
                v[k] = c * radius + normals[k] * tube;
            }
        }

        var faces = new List<int>();
        for (var i = 0; i < segments; i++)
        for (var j = 0; j < sides; j++)
        {
            int a = i * (sides + 1) + j, b = a + sides + 1;
            // Each quad is emitted twice with opposite winding, so the thin ring shows from both
            // sides.
            faces.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b, a, b, a + 1, a + 1, b, b + 1 });
        }

        var mesh = new Mesh { name = "sch_m4" };
        mesh.vertices = v;
        mesh.normals = normals;
        mesh.uv = new Vector2[v.Length];
        mesh.triangles = faces.ToArray();
        mesh.colors = Shade(normals);
        _made.Add(mesh);
        return mesh;
    }

    /// <summary>
    /// Creates a child object that draws the mesh with the material through Flat.Apply, with
    /// shadows off, and returns its transform.
    /// </summary>
    private static Transform Piece(string name, Transform parent, Mesh mesh, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        Flat.Apply(r, material);
        return go.transform;
    }

    private Material Mat(Color c, float glow)
    {
        // Colour is scaled by 0.55 + 0.3 × glow, capped at 1: glow 0.75 gives 0.775, while glow
        // 2.2 keeps full colour.
        var mat = Flat.Make(c * Mathf.Min(1f, 0.55f + glow * 0.3f));
        if (mat != null) _made.Add(mat);
        return mat;
    }

    private static Color[] Shade(Vector3[] normals)
    {
        var sun = new Vector3(0.45f, 0.8f, -0.4f).normalized;
        var c = new Color[normals.Length];
        for (var i = 0; i < normals.Length; i++)
        {
            float d = Vector3.Dot(normals[i], sun);
            // Baked light from one fixed direction: a side-on normal gets 0.28, one facing the
            // light gets 0.28 + 0.72 + 0.3 = 1.3 with the highlight, and one facing away gets 0.40
            // from the back term.
            float w = 0.28f + 0.72f * Mathf.Max(0f, d) + 0.3f * Mathf.Pow(Mathf.Max(0f, d), 8f) + 0.12f * Mathf.Max(0f, -d);
            c[i] = new Color(w, w, w, 1f);
        }
        return c;
    }

    private void OnDestroy()
    {
        // The static drone clip is not in the list, so it stays for later instances.
        foreach (var o in _made) Destroy(o);
    }

    private void Update()
    {
        var cam = Camera.main;
        if (cam == null) return;
        var camPos = cam.transform.position;
        // Positions are local to this object; subtracting the camera offset centres them on the
        // camera before wrapping.
        var offset = camPos - transform.position;
        float dt = Time.deltaTime;

        foreach (var a in _atoms)
        {
            // Each axis wraps into -24..24 around the camera, so an atom drifting past one face
            // reappears at the opposite one: 25 becomes Repeat(49, 48) - 24 = -23.
            var p = a.Root.localPosition + a.Move * dt - offset;
            p = new Vector3(
                Mathf.Repeat(p.x + Half, Half * 2f) - Half,
                Mathf.Repeat(p.y + Half, Half * 2f) - Half,
                Mathf.Repeat(p.z + Half, Half * 2f) - Half);
            a.Root.localPosition = p + offset;
            a.Root.Rotate(a.Spin * dt);

            if (a.Nucleus != null)
            {
                // Two sines with the atom's own phase make the nucleus swell and shrink by a few
                // percent, out of step with other atoms.
                float w = Time.time * 7f + a.Phase;
                a.Nucleus.Rotate(11f * dt, 23f * dt, 7f * dt);
                a.Nucleus.localScale = Vector3.one * (1f + 0.025f * Mathf.Sin(w) + 0.015f * Mathf.Sin(w * 2.3f));
            }
            for (var s = 0; s < a.Shells.Count; s++)
                a.Shells[s].Rotate(0f, a.Speeds[s] * dt, 0f);
        }
    }

    private static AudioClip _drone;

    private static AudioClip Drone()
    {
        // 176400 samples at 22050 Hz make eight seconds of mono audio.
        var s = new float[176400];
        for (var i = 0; i < s.Length; i++)
        {
            float t = i / 22050f;
            // A 48 Hz base with a slowly swelling 72.125 Hz tone, plus two faint higher tones that
            // sound only on the positive half of their slow envelopes.
            s[i] = Mathf.Sin(t * 48f * Mathf.PI * 2f) * 0.45f
                 + Mathf.Sin(t * 72.125f * Mathf.PI * 2f) * 0.25f * (0.6f + 0.4f * Mathf.Sin(t * Mathf.PI * 0.25f))
                 + Mathf.Sin(t * 576.25f * Mathf.PI * 2f) * 0.06f * Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 0.75f))
                 + Mathf.Sin(t * 863.5f * Mathf.PI * 2f) * 0.04f * Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 0.5f + 2f));
        }
        var clip = AudioClip.Create("sch_s2", s.Length, 1, 22050, false);
        clip.SetData(s, 0);
        return clip;
    }
}
