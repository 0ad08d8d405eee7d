/*
 * Turns a grabbable object into a glowing flat figure eight. On start it takes the object's
 * capsule colliders as its shape, builds a double-sided tube mesh along a parametric curve, and
 * adds a renderer, a point light and a looping generated hum. Each frame it re-applies
 * indestructibility on the master client or in single player, recolours the vertices by scrolling
 * a shared generated nebula texture, and pulses the light. Enabled instances sit in a static list
 * so other code can ask how near a point is, with a fallback to the transform position when no
 * collider is usable.
 */
using System.Collections.Generic;
using Pridedex.Entity;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pridedex.Loop
{
    /// <summary>
    /// The loop itself: a closed figure eight lying flat, slowly rolling its colours
    /// around the tube.
    /// </summary>
    internal class LoopBody : MonoBehaviour
    {
        /// <summary>
        /// Kept current by OnEnable and OnDisable, so a disabled or destroyed loop is no longer
        /// listed.
        /// </summary>
        public static readonly List<LoopBody> All = new List<LoopBody>();

        // A figure eight lying flat; the two strands at the crossing are lifted
        // slightly apart so the tube does not run through itself.
        private const float A = 0.26f;
        /// <summary>
        /// At the crossing cos t is zero (t = π/2 or 3π/2), so x and z are zero and only this term
        /// separates the strands, at +0.014 and -0.014.
        /// </summary>
        private const float Height = 0.014f;
        /// <summary>
        /// Scales the z spread, while A sets the lobe tips: at t = 0 the point is (0.26, 0, 0).
        /// </summary>
        private const float Bend = 0.34f;
        public const float Tube = 0.058f;

        // Looking down it is the classic symbol, pinched at the crossing. The whole
        // figure is traced in one pass around the curve.
        internal static Vector3 Curve(float t)
        {
            // Lemniscate of Bernoulli in x and z with a sine lift in y; the curve closes with
            // period 2π.
            float s = Mathf.Sin(t), c = Mathf.Cos(t);
            float den = 1f + s * s;
            return new Vector3(A * c / den, Height * s, Bend * s * c / den);
        }

        /// <summary>
        /// Empty until Start, so before then Closest and Distance fall back to the transform
        /// position.
        /// </summary>
        private Collider[] _shape = null!;

        /// <summary>
        /// Null when the object has no PhysGrabObject, in which case Update skips the
        /// indestructible override.
        /// </summary>
        public PhysGrabObject? Grab { get; private set; }

        private Mesh _mesh = null!;
        private Vector2[] _uv = null!;
        private Color32[] _colors = null!;
        private Material _material = null!;
        private Light _light = null!;

        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);

        private void Start()
        {
            Grab = GetComponent<PhysGrabObject>();

            // Only capsule colliders count as the loop's shape; any other collider type is ignored
            // by Closest and Distance.
            _shape = GetComponentsInChildren<CapsuleCollider>();

            BuildLook();

            var voice = new GameObject("sch_a");
            voice.transform.SetParent(transform, false);
            var s = EntityBody.MakeSource(voice, 7f);
            // The clip is static, so the first loop to start builds it and later loops reuse it.
            if (_hum == null) _hum = MakeHum();
            s.clip = _hum;
            s.loop = true;
            s.volume = 0.12f;
            s.Play();
        }

        // --- shape -----------------------------------------------------------

        public Vector3 Closest(Vector3 p)
        {
            // With no usable collider the result stays at the centre.
            Vector3 best = transform.position;
            float bestD = float.MaxValue;

            if (_shape != null)
                foreach (Collider c in _shape)
                {
                    if (c == null || !c.enabled) continue;

                    Vector3 v = c.ClosestPoint(p);
                    // Compare squared distances - they order the same as the lengths.
                    float d = (v - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = v; }
                }

            return best;
        }

        /// <summary>How far <paramref name="p"/> is from the loop - zero once it is inside it.</summary>
        public float Distance(Vector3 p)
        {
            // Squared distance 36 means six metres; for a point 10 m away this returns about 10
            // without touching the colliders.
            if (_shape == null || _shape.Length == 0) return Vector3.Distance(p, transform.position);

            // More than six metres off, the distance to the centre is close enough.
            if ((p - transform.position).sqrMagnitude > 36f) return Vector3.Distance(p, transform.position);

            float best = float.MaxValue;
            foreach (Collider c in _shape)
                if (c != null && c.enabled) best = Mathf.Min(best, Vector3.Distance(c.ClosestPoint(p), p));

            // Still MaxValue means every collider was null or disabled.
            return best == float.MaxValue ? Vector3.Distance(p, transform.position) : best;
        }

        /// <summary>
        /// Distance to a standing figure: the loop's height is clamped into the column
        /// from feet to head, so the figure is measured at the point of its body level
        /// with the loop.
        /// </summary>
        public float Distance(Vector3 feet, float height)
        {
            // Example: loop at y = 1.0, feet at 0, height 1.8 samples y = 1.0; a loop at y = 2.5
            // samples the head at y = 1.8.
            float y = Mathf.Clamp(transform.position.y, feet.y, feet.y + height);
            return Distance(new Vector3(feet.x, y, feet.z));
        }

        public Vector3 Center => transform.position;

        // --- appearance ------------------------------------------------------

        private const int Texels = 128;
        private static Color32[] _galaxy = null!;

        private void Update()
        {
            // Kept indestructible on the host the whole time.
            if (Grab != null && SemiFunc.IsMasterClientOrSingleplayer())
                Grab.OverrideIndestructible(0.5f);

            // Nothing to paint or pulse until BuildLook has created the mesh.
            if (_mesh == null) return;

            Paint();

            // The pulse runs from 0.7 to 1.0, so intensity swings between 0.77 and 1.1 about every
            // 3.7 seconds.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 1.7f);
            if (_light != null) _light.intensity = 1.1f * pulse;
        }

        /// <summary>
        /// Scrolls the procedural galaxy texture along and around the tube, with a
        /// slight wobble, and writes the result into the vertex colours.
        /// </summary>
        private void Paint()
        {
            // The x offset grows by 0.09 per second, one full wrap in about 11 seconds; the y
            // offset sways within ±0.08.
            var t = new Vector2(Time.time * 0.09f, Mathf.Sin(Time.time * 0.31f) * 0.08f);

            for (int i = 0; i < _uv.Length; i++)
            {
                // The modulo keeps the index in 0 to 127 should rounding make the product reach
                // 128; u = 0.999 lands on column 127.
                int x = Mathf.FloorToInt(Mathf.Repeat(_uv[i].x + t.x, 1f) * Texels) % Texels;
                // Varies along the tube with u, so the bands ripple by up to ±0.03 instead of
                // sliding rigidly.
                float wobble = Mathf.Sin(Time.time * 0.7f + _uv[i].x * 9f) * 0.03f;
                int y = Mathf.FloorToInt(Mathf.Repeat(_uv[i].y + t.y + wobble, 1f) * Texels) % Texels;

                _colors[i] = _galaxy[y * Texels + x];
            }

            // The whole colour array is reassigned every frame, which is why the mesh is marked
            // dynamic.
            _mesh.colors32 = _colors;
        }

        private void OnDestroy()
        {
            // Mesh and material belong to this instance; the shared texture colours and hum clip
            // are static and left alone.
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
        }

        /// <summary>
        /// Builds the tube mesh around the curve, a child object to show it and a point
        /// light in the loop's colour.
        /// </summary>
        private void BuildLook()
        {
            // Segments along the curve and around the tube's cross-section.
            const int aCount = 220, bCount = 24;

            // The extra ring and column duplicate the seam vertices with different UVs: 221 × 25 =
            // 5525 vertices.
            var verts = new Vector3[(aCount + 1) * (bCount + 1)];
            _uv = new Vector2[verts.Length];

            // Every quad is wound both ways, so the tube has a front and a back and
            // shows from either side.
            var tris = new List<int>(aCount * bCount * 12);

            for (int i = 0; i <= aCount; i++)
            {
                float t = i / (float)aCount * Mathf.PI * 2f;
                Vector3 c0 = Curve(t);
                // Central difference over ±0.01 on each side gives the direction of travel.
                Vector3 tangent = (Curve(t + 0.01f) - Curve(t - 0.01f)).normalized;
                // Side is horizontal and perpendicular to travel; topA completes the frame that
                // the ring is swept in.
                Vector3 side = Vector3.Cross(Vector3.up, tangent).normalized;
                Vector3 topA = Vector3.Cross(tangent, side);

                for (int j = 0; j <= bCount; j++)
                {
                    float b = j / (float)bCount * Mathf.PI * 2f;
                    int k = i * (bCount + 1) + j;
                    verts[k] = c0 + (side * Mathf.Cos(b) + topA * Mathf.Sin(b)) * Tube;
                    // U runs 0 to 3, so the texture repeats three times along the loop and once
                    // around the tube.
                    _uv[k] = new Vector2(i / (float)aCount * 3f, j / (float)bCount);
                }
            }

            for (int i = 0; i < aCount; i++)
                for (int j = 0; j < bCount; j++)
                {
                    // A and a + 1 are neighbours on one ring, b and b + 1 the matching pair on the
                    // next ring.
                    int a = i * (bCount + 1) + j;
                    int b = a + bCount + 1;
                    // Twelve indices per quad, matching the list capacity of 220 × 24 × 12 =
                    // 63360.
                    tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1,
                                          a, a + 1, b, a + 1, b + 1, b });
                }

            // Points outward from the centre of the cross-section.
            var normals = new Vector3[verts.Length];
            for (int i = 0; i <= aCount; i++)
                for (int j = 0; j <= bCount; j++)
                {
                    int k = i * (bCount + 1) + j;
                    // Recomputes the ring centre from the same t used for the vertices; the back
                    // faces share these normals.
                    normals[k] = (verts[k] - Curve(i / (float)aCount * Mathf.PI * 2f)).normalized;
                }

            _mesh = new Mesh { name = "sch_m", vertices = verts, normals = normals, uv = _uv, triangles = tris.ToArray() };
            // Built once by the first loop and then shared.
            _galaxy ??= MakeGalaxy();
            _colors = new Color32[verts.Length];
            _mesh.MarkDynamic();
            _mesh.RecalculateBounds();
            // Fills the colours now so the first rendered frame is not blank.
            Paint();

            var view = new GameObject("sch_v") { layer = gameObject.layer };
            view.transform.SetParent(transform, false);
            view.AddComponent<MeshFilter>().sharedMesh = _mesh;

            var r = view.AddComponent<MeshRenderer>();
            // The material is created per instance and destroyed in OnDestroy.
            _material = Flat.Make(Color.white);
            Flat.Apply(r, _material);
            r.shadowCastingMode = ShadowCastingMode.Off;

            // Its own colour, so the room takes on the loop's glow as well.
            var lightGo = new GameObject("sch_g");
            lightGo.transform.SetParent(transform, false);
            // Raised 0.2 above the loop's centre.
            lightGo.transform.localPosition = Vector3.up * 0.2f;
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(0.55f, 0.35f, 1f);
            _light.range = 2.2f;
        }

        // --- procedural nebula -----------------------------------------------

        /// <summary>
        /// Wrapping is approximated by blending four offset samples, so the texture
        /// tiles in both directions and scrolling it round never shows a join.
        /// </summary>
        private static float Noise(float u, float v, float scale, float seed)
        {
            // Samples a and c cover the tile itself, b and d the same points one tile to the left
            // or below.
            float a = Mathf.PerlinNoise(seed + u * scale, seed + v * scale);
            float b = Mathf.PerlinNoise(seed + (u - 1f) * scale, seed + v * scale);
            float c = Mathf.PerlinNoise(seed + u * scale, seed + (v - 1f) * scale);
            float d = Mathf.PerlinNoise(seed + (u - 1f) * scale, seed + (v - 1f) * scale);
            // At u = 1 the blend is all b, sampled at u - 1 = 0, which matches a at u = 0; v wraps
            // the same way.
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }

        /// <summary>
        /// Overlapping Perlin bands give a galaxy-like structure with dark voids in it,
        /// coloured from deep blue to violet into a hot core - with stars scattered on top.
        /// </summary>
        private static Color32[] MakeGalaxy()
        {
            var px = new Color[Texels * Texels];

            for (int y = 0; y < Texels; y++)
                for (int x = 0; x < Texels; x++)
                {
                    float u = x / (float)Texels, v = y / (float)Texels;

                    // Two octaves weighted 0.65 and 0.35.
                    float n = Noise(u, v, 5f, 3.1f) * 0.65f + Noise(u, v, 13f, 41f) * 0.35f;
                    // N at 0.35 or below gives zero density, a void; about 0.735 and above is
                    // fully dense.
                    float density = Mathf.Clamp01((n - 0.35f) * 2.6f);
                    float hue = Noise(u, v, 3f, 77f);

                    // Hue at 0.4 or below stays blue; about 0.686 and above is fully violet.
                    var gas = Color.Lerp(new Color(0.14f, 0.28f, 0.95f), new Color(0.85f, 0.2f, 0.8f), Mathf.Clamp01((hue - 0.4f) * 3.5f));
                    var col = Color.Lerp(new Color(0.025f, 0.01f, 0.09f), gas, density);
                    // Power five keeps the core to the densest gas: density 0.5 adds only about
                    // 0.02.
                    col += new Color(0.5f, 0.75f, 0.9f) * Mathf.Pow(density, 5f) * 0.7f;   // hot core

                    col.a = 1f;
                    px[y * Texels + x] = col;
                }

            // Stars are single texels; the brightest spill into two neighbours.
            var rng = new System.Random(17);
            for (int i = 0; i < 150; i++)
            {
                int x = rng.Next(Texels), y = rng.Next(Texels);
                float br = (float)rng.NextDouble();
                var star = Color.Lerp(new Color(0.6f, 0.7f, 1f), Color.white, br);
                px[y * Texels + x] = star;
                if (br > 0.93f)
                {
                    // Neighbours wrap with the modulo, so stars on the last row or column spill
                    // onto the first.
                    px[y * Texels + (x + 1) % Texels] = star * 0.7f + new Color(0, 0, 0, 0.3f);
                    px[((y + 1) % Texels) * Texels + x] = star * 0.7f + new Color(0, 0, 0, 0.3f);
                }
            }

            var data = new Color32[px.Length];
            // Alpha is forced back to one, and converting to Color32 clamps channels pushed past
            // one by the core or stars.
            for (int i = 0; i < px.Length; i++) { var c = px[i]; c.a = 1f; data[i] = c; }
            return data;
        }

        // --- hum -------------------------------------------------------------

        private static AudioClip _hum = null!;

        /// <summary>
        /// Three sines, the highest swelling and fading slowly over the four-second
        /// clip, so it hums rather than holding one flat note.
        /// </summary>
        private static AudioClip MakeHum()
        {
            // Four seconds at 22050 Hz gives 88200 mono samples.
            const int rate = 22050; const float len = 4f;
            var data = new float[(int)(rate * len)];

            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)rate;
                // Over four seconds 55, 82.5 and 220.25 Hz complete 220, 330 and 881 whole cycles,
                // and the swell has a four-second period, so the looped clip has no jump at its
                // seam.
                data[i] = (Mathf.Sin(t * 55f * Mathf.PI * 2f) * 0.5f
                         + Mathf.Sin(t * 82.5f * Mathf.PI * 2f) * 0.3f
                         + Mathf.Sin(t * 220.25f * Mathf.PI * 2f) * 0.12f * (0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 0.5f))) * 0.7f;
            }
            var clip = AudioClip.Create("sch_s", data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
