/*
 * Loads the bundled creature assets once, then uses them to spawn animated bodies and to build
 * framed paintings on walls. EnsureLoaded is the gate: Spawn calls it itself, while Build receives
 * the picture as a parameter, so callers load before building. Bodies and paintings share
 * MakeSource for their 3D audio. Each painting owns one canvas material: ApplyCrop fits the
 * texture to the canvas aspect, and SetOpenHeight narrows that crop to the still-closed part. A
 * relay on each painting's hitbox passes the painting's Index to the director, but only on the
 * host.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pridedex.Entity
{
    /// Loads the asset bundle next to the plugin: the first prefab is the creature, the texture whose
    /// name contains "painting" is the picture, and every audio clip lands in one lowercase-name
    /// dictionary for Sound below
    internal static class EntityAssets
    {
        /// <summary>
        /// Animator state names handed to Play; CrossFadeInFixedTime looks states up by name, so
        /// these must match states in the prefab's animator controller.
        /// </summary>
        public const string AnimWalk = "human_000004";
        public const string AnimIdle = "human_000012";
        public const string AnimCrawl = "human_000036";
        public const string AnimLunge = "human_000046";
        public const string AnimStare = "human_000085";

        public static GameObject Prefab { get; private set; }
        public static Texture2D Painting { get; private set; }
        /// <summary>
        /// Only the prefab and picture are required; audio clips are optional, so a bundle without
        /// sounds still counts as ready and Sound then returns null.
        /// </summary>
        public static bool Ready => Prefab != null && Painting != null;

        /// <summary>
        /// Makes loading one-shot: after any failed attempt (no file, bundle not loaded, or prefab
        /// or picture missing), later calls return false at once without retrying.
        /// </summary>
        private static bool _tried;
        private static readonly Dictionary<string, AudioClip> Sounds = new Dictionary<string, AudioClip>();

        public static bool EnsureLoaded()
        {
            if (Ready) return true;
            if (_tried) return false;
            _tried = true;

            // The bundle is looked up in the plugin assembly's folder; a null directory falls back
            // to an empty string, leaving a relative path.
            var dir = Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "";
            var path = Path.Combine(dir, "data.bundle");
            if (!File.Exists(path)) return false;

            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) return false;

            // Only one GameObject is used; if the bundle holds several, whichever LoadAllAssets
            // returns first becomes the creature.
            Prefab = bundle.LoadAllAssets<GameObject>().FirstOrDefault();
            Painting = bundle.LoadAllAssets<Texture2D>()
                .FirstOrDefault(t => t.name.ToLowerInvariant().Contains("painting"));

            // Keys are lowercased, so two clips whose names differ only in case collide and the
            // later one wins.
            foreach (var clip in bundle.LoadAllAssets<AudioClip>())
                Sounds[clip.name.ToLowerInvariant()] = clip;

            return Ready;
        }

        /// One sfx clip by name, in any case: Sound("f1") or Sound("røcheln1")
        public static AudioClip Sound(string name) => Sounds.GetValueOrDefault(name.ToLowerInvariant());

        /// <summary>
        /// The integer Random.Range excludes its upper bound, so Laugh picks suffix 1 to 3 and Hit
        /// picks 1 to 6; a missing clip gives null, which Say ignores.
        /// </summary>
        public static AudioClip Laugh() => Sound("lachen" + UnityEngine.Random.Range(1, 4));
        public static AudioClip Hit() => Sound("hit" + UnityEngine.Random.Range(1, 7));
    }

    /// The picture each painting shows: the bundle picture on the creature's own (original) painting,
    /// and on every other one a dim landscape drawn from the painting's seed, kept until ClearCache
    internal static class PaintingArt
    {
        private static readonly Dictionary<int, Texture2D> Cache = new Dictionary<int, Texture2D>();

        public static Texture2D Get(int seed, bool original)
        {
            if (original && EntityAssets.EnsureLoaded()) return EntityAssets.Painting;
            if (Cache.TryGetValue(seed, out var tex) && tex != null) return tex;
            return Cache[seed] = Landscape(seed);
        }

        public static void ClearCache()
        {
            foreach (var tex in Cache.Values) Object.Destroy(tex);
            Cache.Clear();
        }

        /// <summary>
        /// Perlin hills under a sky that darkens upward; the seed shifts the noise and picks both
        /// colours, so the same seed always gives the same picture on every client.
        /// </summary>
        private static Texture2D Landscape(int seed)
        {
            var rng = new System.Random(seed);
            float ox = rng.Next(10000), oy = rng.Next(10000);
            var sky = new Color(0.2f + 0.3f * (float)rng.NextDouble(), 0.2f + 0.2f * (float)rng.NextDouble(), 0.25f + 0.3f * (float)rng.NextDouble());
            var ground = new Color(0.1f + 0.15f * (float)rng.NextDouble(), 0.12f + 0.15f * (float)rng.NextDouble(), 0.06f);
            var t = new Texture2D(128, 218, TextureFormat.RGBA32, false);
            for (int y = 0; y < 218; y++)
            for (int x = 0; x < 128; x++)
            {
                float v = y / 217f;
                float hill = 0.3f + 0.25f * Mathf.PerlinNoise(ox + x * 0.02f, oy);
                t.SetPixel(x, y, v > hill
                    ? Color.Lerp(sky, Color.black, (v - hill) / (1f - hill) * 0.7f)
                    : ground * (0.6f + 0.4f * Mathf.PerlinNoise(ox + x * 0.1f, oy + y * 0.1f)));
            }
            t.Apply();
            return t;
        }
    }

    /// One spawned body: animator, renderers and Voice, its 3D emitter for screams and laughs
    internal class EntityBody : MonoBehaviour
    {
        public Animator Anim { get; private set; }
        public AudioSource Voice { get; private set; }

        /// <summary>
        /// Last state passed to Play, kept so repeated calls do not restart the crossfade.
        /// </summary>
        private string _state;

        /// Instantiates the bundle prefab, scales it up and gives it a voice
        public static EntityBody Spawn(Vector3 pos, Quaternion rot)
        {
            // Returns null when assets cannot be loaded, so callers must check the result.
            if (!EntityAssets.EnsureLoaded()) return null;
            var go = Instantiate(EntityAssets.Prefab, pos, rot);
            go.name = "sch_EntityPlayer";
            go.transform.localScale = Vector3.one * 1.4f;

            var body = go.AddComponent<EntityBody>();
            body.Anim = go.GetComponentInChildren<Animator>();
            // Root motion is turned off so animations cannot move the transform; position stays
            // under script control.
            if (body.Anim != null) body.Anim.applyRootMotion = false;

            body.Voice = MakeSource(go, 25f);
            foreach (var mr in go.GetComponentsInChildren<Renderer>())
                mr.shadowCastingMode = ShadowCastingMode.On;

            return body;
        }

        public static AudioSource MakeSource(GameObject go, float maxDist)
        {
            var src = go.AddComponent<AudioSource>();
            // Fully 3D with linear rolloff: full volume within 1.5 m, silent at maxDist, no
            // Doppler pitch shift; the game's master sound group is used only when it exists.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
                src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            return src;
        }

        public void Play(string state, float fade = 0.25f)
        {
            // Example: Play(AnimWalk) twice in a row crossfades only once; the state is recorded
            // before the crossfade call.
            if (Anim == null || _state == state) return;
            _state = state;
            Anim.CrossFadeInFixedTime(state, fade);
        }

        public void Say(AudioClip clip, float volume = 1f)
        {
            if (clip != null && Voice != null) Voice.PlayOneShot(clip, volume);
        }

        public void SetVisible(bool visible)
        {
            // GetComponentsInChildren without includeInactive skips renderers under inactive
            // children, so those are left as they were.
            foreach (var mr in GetComponentsInChildren<Renderer>()) mr.enabled = visible;
        }
    }

    /// One framed picture: a wooden frame with the bundle picture on a quad. The lower part of the
    /// canvas is hidden by SetOpenHeight, with the texture cropped so the picture stays in place
    internal class EntityPainting : MonoBehaviour
    {
        public const float CanvasW = 1.0f, CanvasH = 1.7f, Bottom = 0.30f, FrameW = 0.13f;

        public int Index;
        public Vector3 Normal;
        public float FloorY;

        public Vector3 BaseCenter => transform.position;
        /// <summary>
        /// Midpoint of the canvas, 0.85 above the root, since the canvas spans local y 0 to
        /// CanvasH.
        /// </summary>
        public Vector3 Center => transform.position + Vector3.up * (CanvasH / 2f);
        public BoxCollider Hitbox { get; private set; }
        public AudioSource Audio { get; private set; }
        public Material CanvasMat { get; private set; }

        private Transform _canvas;
        /// <summary>
        /// -1 means nothing applied yet, so the first SetOpenHeight(0) is not skipped by the 2 mm
        /// change threshold.
        /// </summary>
        private float _openHeight = -1f;

        public static EntityPainting Build(int index, Vector3 baseCenter, Vector3 normal, float floorY,
            Texture2D tex)
        {
            var root = new GameObject("sch_Painting_" + index);
            // Local +Z faces -normal, so every negative local z offset below places a part out
            // along the normal, in front of the wall.
            root.transform.SetPositionAndRotation(baseCenter, Quaternion.LookRotation(-normal));
            var painting = root.AddComponent<EntityPainting>();
            painting.Index = index;
            painting.Normal = normal;
            painting.FloorY = floorY;

            var dark = Mats.Body(new Color(0.15f, 0.08f, 0.04f), 0.02f);
            var darkest = Mats.Body(new Color(0.07f, 0.035f, 0.02f), 0.01f);
            var frame = Mats.Body(new Color(0.42f, 0.30f, 0.10f), 0.08f);

            var W = CanvasW; var H = CanvasH; var F = FrameW; var D = 0.07f;
            var t = root.transform;

            // Four bars around the canvas, each FrameW wide; top and bottom span W + 2F (1.26) so
            // they cover the corners, e.g. the top bar is centred at y = 1.7 + 0.065.
            Mats.Part(t, PrimitiveType.Cube, new Vector3(0, H + F / 2, -D / 2), new Vector3(W + 2 * F, F, D), dark);
            Mats.Part(t, PrimitiveType.Cube, new Vector3(0, -F / 2, -D / 2), new Vector3(W + 2 * F, F, D), dark);
            Mats.Part(t, PrimitiveType.Cube, new Vector3(-W / 2 - F / 2, H / 2, -D / 2), new Vector3(F, H, D), dark);
            Mats.Part(t, PrimitiveType.Cube, new Vector3(W / 2 + F / 2, H / 2, -D / 2), new Vector3(F, H, D), dark);

            // Thin trim strips sit just in front of the bars (z = -D - 0.005), along the canvas
            // edges.
            Mats.Part(t, PrimitiveType.Cube, new Vector3(0, H + 0.015f, -D - 0.005f),
                new Vector3(W + 0.04f, 0.018f, 0.012f), frame);
            Mats.Part(t, PrimitiveType.Cube, new Vector3(0, -0.015f, -D - 0.005f), new Vector3(W + 0.04f, 0.018f, 0.012f), frame);
            Mats.Part(t, PrimitiveType.Cube, new Vector3(-W / 2 - 0.015f, H / 2, -D - 0.005f), new Vector3(0.018f, H, 0.012f), frame);
            Mats.Part(t, PrimitiveType.Cube, new Vector3(W / 2 + 0.015f, H / 2, -D - 0.005f), new Vector3(0.018f, H, 0.012f), frame);
            Mats.Part(t, PrimitiveType.Cube, new Vector3(0, H + F + 0.02f, -0.02f), new Vector3(0.5f, 0.04f, 0.04f), darkest);

            var canvas = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's own collider is removed so only the Hitbox below takes collisions.
            DestroyImmediate(canvas.GetComponent<Collider>());
            canvas.name = "Canvas";
            canvas.transform.SetParent(t, false);
            painting._canvas = canvas.transform;
            painting.CanvasMat = CanvasMaterial(tex, W, H);
            canvas.GetComponent<MeshRenderer>().sharedMaterial = painting.CanvasMat;
            // Needs _canvas and CanvasMat set first, since SetOpenHeight reads both; this sizes
            // the quad to the full, closed canvas.
            painting.SetOpenHeight(0f);

            var hit = new GameObject("Hitbox");
            hit.transform.SetParent(t, false);
            hit.transform.localPosition = new Vector3(0, H / 2, -0.03f);
            painting.Hitbox = hit.AddComponent<BoxCollider>();
            // Covers canvas plus frame: 1.26 by 1.96, 6 cm deep, centred 3 cm out from the root.
            painting.Hitbox.size = new Vector3(W + 2 * F, H + 2 * F, 0.06f);
            hit.AddComponent<PaintingHitRelay>().Painting = painting;

            var audio = new GameObject("Audio");
            audio.transform.SetParent(t, false);
            audio.transform.localPosition = new Vector3(0, H * 0.6f, 0);
            // Painting audio fades out by 14 m, emitted at 60% of the canvas height.
            painting.Audio = EntityBody.MakeSource(audio, 14f);

            return painting;
        }

        /// Standard shader when available, otherwise a plain body material; the texture is also
        /// written to _AlbedoTexture where the shader has it
        public static Material CanvasMaterial(Texture2D tex, float w, float h)
        {
            // Shader.Find returns null when the Standard shader is not available, hence the
            // fallback.
            var shader = Shader.Find("Standard");
            var m = shader != null ? new Material(shader) : Mats.Body(Color.white, 0f);
            m.mainTexture = tex;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.22f);
            if (m.HasProperty("_AlbedoTexture")) m.SetTexture("_AlbedoTexture", tex);
            ApplyCrop(m, tex, w, h);
            return m;
        }

        /// <summary>
        /// Cover-fit crop centred on the texture. Example: a 1024x1024 texture has aspect 1, wider
        /// than 1/1.7 ≈ 0.588, so scale.x = 0.588 and offset.x = 0.206, trimming both sides
        /// equally; a zero height is guarded by Max(1, ...).
        /// </summary>
        private static void ApplyCrop(Material m, Texture tex, float w, float h)
        {
            if (tex == null) return;
            var texAspect = (float)tex.width / Mathf.Max(1, tex.height);
            var want = w / h;
            var scale = Vector2.one;
            var offset = Vector2.zero;
            if (texAspect > want)
            {
                scale.x = want / texAspect;
                offset.x = (1f - scale.x) * 0.5f;
            }
            else
            {
                scale.y = texAspect / want;
                offset.y = (1f - scale.y) * 0.5f;
            }
            m.mainTextureScale = scale;
            m.mainTextureOffset = offset;
        }

        public void SetTexture(Texture2D tex)
        {
            if (CanvasMat == null) return;
            CanvasMat.mainTexture = tex;
            if (CanvasMat.HasProperty("_AlbedoTexture")) CanvasMat.SetTexture("_AlbedoTexture", tex);
            ApplyCrop(CanvasMat, tex, CanvasW, CanvasH);
            // Forcing -1 makes SetOpenHeight(0) run even if the canvas was already closed,
            // reapplying the crop for the new texture.
            _openHeight = -1f;
            SetOpenHeight(0f);
        }

        public void SetOpenHeight(float openHeight)
        {
            // Clamped to 0 to CanvasH; changes under 2 mm are ignored.
            openHeight = Mathf.Clamp(openHeight, 0f, CanvasH);
            if (Mathf.Abs(openHeight - _openHeight) < 0.002f) return;
            _openHeight = openHeight;

            // The quad covers only the closed band from openHeight up to CanvasH. Example:
            // openHeight 0.85 gives closedH 0.85, centre y 1.275 and y scale 0.85; below 5 mm the
            // quad is hidden, and scale never reaches zero.
            var closedH = CanvasH - openHeight;
            _canvas.gameObject.SetActive(closedH > 0.005f);
            _canvas.localPosition = new Vector3(0, openHeight + closedH / 2f, -0.006f);
            _canvas.localScale = new Vector3(CanvasW, Mathf.Max(0.001f, closedH), 1f);

            var tex = CanvasMat.mainTexture;
            if (tex == null) return;
            // The crop is rebuilt from scratch each call so the narrowing below never compounds.
            // Example: s.y = 1, open01 = 0.5 gives scale.y 0.5 and offset.y 0.5, showing the
            // texture's upper half on the quad's upper half, so the picture stays in place.
            ApplyCrop(CanvasMat, tex, CanvasW, CanvasH);
            var s = CanvasMat.mainTextureScale;
            var o = CanvasMat.mainTextureOffset;
            var open01 = openHeight / CanvasH;
            CanvasMat.mainTextureScale = new Vector2(s.x, s.y * (1f - open01));
            CanvasMat.mainTextureOffset = new Vector2(o.x, o.y + s.y * open01);

            // The hitbox works only while the canvas is open less than 2 cm.
            if (Hitbox != null) Hitbox.enabled = openHeight < 0.02f;
        }
    }

    /// Collision relay on the painting's hitbox: on the host, a grabbable object (not a player or
    /// enemy) hitting it at 2.5 m/s or more is reported to the director
    internal class PaintingHitRelay : MonoBehaviour
    {
        public EntityPainting Painting;

        private void OnCollisionEnter(Collision c)
        {
            // Clients return here, so only the host reports hits.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Painting == null) return;
            // Searches parents so hits on child colliders of a grabbable object still count.
            var pgo = c.collider.GetComponentInParent<PhysGrabObject>();
            if (pgo == null || pgo.isPlayer || pgo.isEnemy) return;
            if (c.relativeVelocity.magnitude < 2.5f) return;

            // With no director instance the hit is dropped.
            EntityDirector.Instance?.HostPaintingHit(Painting.Index);
        }
    }
}
