/*
 * Keeps disguised players out of enemy collisions, name tags and chase targeting by skipping those
 * game methods whenever Disguise.Is returns true for the player involved. The Drunk component
 * eases an intensity _k toward the trip level each LateUpdate and drives the effects from it: a
 * DoubleVision overlay and post-processing overrides, a camera sway applied before culling and
 * undone after rendering, and pitch changes on tracked audio sources. Sources reach it through a
 * periodic scene scan or, as soon as they start, through a postfix on Sound.Play. It also now and
 * then replays a reversed line of another player above them and mutes their live voice until that
 * ends.
 */
namespace Pridedex.Guest;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Pridedex.Entity;
using Pridedex.Loop;
using UnityEngine;

[HarmonyPatch(typeof(EnemyRigidbody), "OnCollisionStay")]
static class NoTouchPatch {
    /// <summary>
    /// Returning false skips the original collision handling; the hit is checked as controller,
    /// avatar and tumble in turn, and only the first match decides.
    /// </summary>
    static bool Prefix(Collision other) {
        var hit = other.gameObject;
        var controller = hit.GetComponentInParent<PlayerController>();
        if (controller != null) {
            return !Disguise.Is(controller.playerAvatarScript);
        }
        var avatar = hit.GetComponentInParent<PlayerAvatar>();
        if (avatar != null) {
            return !Disguise.Is(avatar);
        }
        var tumble = hit.GetComponentInParent<PlayerTumble>();
        if (tumble != null) {
            return !Disguise.Is(tumble.playerAvatar);
        }
        // Held objects count as the holder, but only the first entry of playerGrabbing is checked;
        // with no grabbers the original runs.
        var grabbed = hit.GetComponentInParent<PhysGrabObject>();
        return grabbed == null
            || grabbed.playerGrabbing.Count == 0
            || !Disguise.Is(grabbed.playerGrabbing[0].playerAvatar);
    }
}

[HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Show")]
static class NoNamePatch {
    static bool Prefix(WorldSpaceUIPlayerName __instance)
    {
        return !Disguise.Is(__instance.playerAvatar);
    }
}

[HarmonyPatch(typeof(Enemy), "SetChaseTarget")]
static class NoChasePatch {
    /// <summary>
    /// Skipping SetChaseTarget means a disguised avatar is never set as the chase target.
    /// </summary>
    static bool Prefix(PlayerAvatar playerAvatar)
    {
        return !Disguise.Is(playerAvatar);
    }
}

[DefaultExecutionOrder(32000)]
internal class Drunk : MonoBehaviour {
    /// <summary>
    /// At full _k this gives a 0.2 chance on each reversal roll, for sounds and voice replays
    /// alike.
    /// </summary>
    private const float Backwards = 0.2f;
    /// <summary>
    /// Sources on objects with this name are tracked as voices, so a replayed line is never
    /// reversed a second time.
    /// </summary>
    private const string ReversedVoice = "sch_rv";
    /// <summary>
    /// Holds the Time.time at which each avatar's live voice may be unmuted.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, float> _muted = new();
    /// <summary>
    /// Scratch lists, so keys are removed only after the dictionary loops end.
    /// </summary>
    private readonly List<PlayerAvatar> _done = new();
    private readonly Dictionary<AudioSource, Tone> _tones = new();
    private readonly List<AudioSource> _gone = new();
    /// <summary>
    /// Also true when a shrunken local body lowers _ears below 0.998, so pitch changes can run with
    /// _k at zero.
    /// </summary>
    private bool Altering => this._k > 0.001f || this._ears < 0.998f;
    private float _ears = 1f;
    private float _nextVoice;
    private float _k;
    private float _nextScan;
    private float _time;
    private Camera _cam;
    private DoubleVision _double;
    private Quaternion _rotation;
    private float _fov;
    private bool _swayed;
    private static Drunk _instance;

    private void OnEnable()
    {
        Camera.onPreCull += this.Sway;
        Camera.onPostRender += this.Unsway;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= this.Sway;
        Camera.onPostRender -= this.Unsway;
        // Sources go back to their own pitch, and Heard leaves new sounds alone.
        this._k = 0f;
        this._ears = 1f;
        this.Pitch();
    }

    private void LateUpdate()
    {
        var avatar = SemiFunc.PlayerAvatarLocal();
        // The target drops to zero outside a level or when the local avatar is disabled, so the
        // effect fades out rather than cutting off.
        var amount = Trip.Instance != null
            && avatar != null
            && !avatar.isDisabled
            && SemiFunc.RunIsLevel()
            ? Trip.Instance.Level
            : 0f;

        // Levels below 0.04 give 0 and 1 gives 1, smoothstepped between; for example a level of
        // 0.52 gives 0.5. At 0.6 per second a full ramp takes about 1.7 s.
        this._k = Mathf.MoveTowards(this._k, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.04f, 1f, amount)), Time.deltaTime * 0.6f);
        this._time += Time.deltaTime;
        // Size 0 gives a pitch factor of 1/3, 0.5 gives 2/3 and 1 gives 1; Mathf.Lerp clamps Size
        // to that range.
        this._ears = Mathf.Lerp(0.5f / 1.5f, 1.5f / 1.5f, LocalBody.Size);
        this._cam = Camera.main;
        this.Picture();
        this.Pitch();
    }

    private void Picture()
    {
        // The overlay is attached lazily, reusing an existing one, and looked up again when
        // Camera.main moves to another object.
        if (this._cam != null && this._k > 0.001f && (this._double == null || this._double.gameObject != this._cam.gameObject)) {
            this._double = this._cam.GetComponent<DoubleVision>();
            if (this._double == null) this._double = this._cam.gameObject.AddComponent<DoubleVision>();
        }
        if (this._double != null) {
            this._double.enabled = this._k > 0.02f;
            // Shifted copy of the whole frame with slightly faltering edges
            this._double.Offset = new Vector2(Mathf.Sin(this._time * 1.3f), Mathf.Sin(this._time * 0.8f + 1f) * 0.5f) * 0.022f * this._k;
            // This swings between half and all of 0.42·_k, so at full strength 0.21 to 0.42.
            this._double.Alpha = 0.42f * this._k * (0.75f + 0.25f * Mathf.Sin(this._time * 0.6f));
        }

        var post = PostProcessing.Instance;
        // Overrides are sent only while the effect is active.
        if (post == null || this._k <= 0.001f) return;

        // A lens distortion breathing back and forth, colour washing in and out,
        // a violet vignette darkening the edges.
        post.LensDistortionOverride((Mathf.Sin(this._time * 0.85f) * 30f - 8f) * this._k, 4f, 2f, 0.2f, this.gameObject);
        post.SaturationOverride((30f + 20f * Mathf.Sin(this._time * 0.5f)) * this._k, 3f, 2f, 0.2f, this.gameObject, 900);
        post.VignetteOverride(new Color(0.18f, 0.02f, 0.28f), (0.4f + 0.08f * Mathf.Sin(this._time * 1.1f)) * this._k, 0.9f, 3f, 2f, 0.2f, this.gameObject, 900);
    }

    // The swimming is put on the camera itself just before it renders,
    // and taken off again once the frame is drawn.
    private void Sway(Camera c)
    {
        // The _swayed guard means a camera is offset at most once before the matching Unsway
        // restores it.
        if (this._swayed || this._k <= 0.001f || c != this._cam) return;
        this._swayed = true;
        // Saving the unswayed values lets Unsway restore them exactly, so the next frame's camera
        // code starts from the real rotation and field of view.
        this._rotation = c.transform.localRotation;
        this._fov = c.fieldOfView;
        // At full _k this is up to ±2.4° pitch, ±3° yaw and ±8° roll.
        c.transform.localRotation = this._rotation * Quaternion.Euler(
            Mathf.Sin(this._time * 1.1f) * 2.4f * this._k,
            Mathf.Sin(this._time * 0.57f + 2f) * 3f * this._k,
            (Mathf.Sin(this._time * 0.73f) * 6.5f + Mathf.Sin(this._time * 1.9f) * 1.5f) * this._k);
        // slight breathing in the frame size
        c.fieldOfView = this._fov * (1f + 0.055f * Mathf.Sin(this._time * 0.9f) * this._k);
    }

    private void Unsway(Camera c)
    {
        // Only _swayed is checked here, so the camera is restored even if _k fell to zero after
        // Sway ran.
        if (!this._swayed || c != this._cam) return;
        this._swayed = false;
        c.transform.localRotation = this._rotation;
        c.fieldOfView = this._fov;
    }

    private void Awake()
    {
        // Heard is called from a static Harmony postfix and reaches the component only through
        // this field.
        _instance = this;
    }

    // Sounds pass through here as they start playing, so they are detuned,
    // and possibly reversed, from their very first sample.
    public static void Heard(AudioSource a)
    {
        var self = _instance;
        if (self == null || a == null || !self.Altering) return;
        var tone = self.Track(a);
        // Clearing Playing makes Apply treat the sound as newly started, so a restart of the same
        // clip rolls for reversal again.
        tone.Playing = false;
        self.Apply(a, tone);
    }

    private Tone Track(AudioSource a)
    {
        if (this._tones.TryGetValue(a, out var tone)) return tone;
        // The random Phase gives each source its own wobble; Base and Phase are set only here and
        // kept while the source is tracked.
        return this._tones[a] = new Tone() {
            Base = a.pitch,
            Set = a.pitch,
            Phase = Random.Range(-0.7f, 0.7f),
            // voices are never reversed
            Voice = a.GetComponentInParent<PlayerVoiceChat>() != null || a.gameObject.name == ReversedVoice,
        };
    }

    /// <summary>
    /// Set is the pitch last written, which Apply and the release path compare against to spot
    /// outside changes.
    /// </summary>
    private class Tone {
        public float Base;
        public float Set;
        public float Phase;
        public float NextFlip;
        public bool Voice;
        public bool Playing;
        public bool Reverse;
        public AudioClip Clip;
    }

    private void Pitch()
    {
        if (!this.Altering) {
            this.Unmute();
            if (this._tones.Count == 0) return;
            // let go: whatever is still being held goes back to what it really is
            foreach (var kv in this._tones) {
                // Only sources still at the written pitch are put back; a pitch the game changed
                // since is left alone.
                if (kv.Key != null && Mathf.Approximately(kv.Key.pitch, kv.Value.Set)) kv.Key.pitch = kv.Value.Base;
            }
            this._tones.Clear();
            return;
        }

        // Sources start and stop their own sounds all the time
        if (Time.time >= this._nextScan) {
            this._nextScan = Time.time + 0.12f;
            // Picks up sources that started without Sound.Play, at most every 0.12 s.
            foreach (var a in Object.FindObjectsOfType<AudioSource>()) this.Track(a);
        }

        this._gone.Clear();
        foreach (var kv in this._tones) {
            // Destroyed Unity objects compare equal to null, so their entries are dropped here.
            if (kv.Key == null) {
                this._gone.Add(kv.Key);
                continue;
            }
            this.Apply(kv.Key, kv.Value);
        }
        foreach (var gone in this._gone) this._tones.Remove(gone);

        // While only the body size keeps Altering true, replays stop and every mute is released.
        if (this._k > 0.001f) this.Voices();
        else this.Unmute();
    }

    private void Apply(AudioSource a, Tone tone)
    {
        // a source whose pitch changes by itself set a new base
        if (!Mathf.Approximately(a.pitch, tone.Set)) tone.Base = a.pitch;

        var playing = a.isPlaying;
        var clip = a.clip;
        var fresh = false;
        // Voices, streaming clips and stopped sources are never reversed.
        if (playing && clip != null && !tone.Voice && clip.loadType != AudioClipLoadType.Streaming) {
            if (a.loop) {
                // looping sources now and then flip direction
                if (Time.time >= tone.NextFlip) {
                    tone.NextFlip = Time.time + Random.Range(2f, 4.5f);
                    tone.Reverse = Random.value < Backwards * this._k;
                }
            } else if (!tone.Playing || clip != tone.Clip) {
                // A one-shot rolls once per start or clip change; only a reversed one is marked
                // fresh.
                tone.Reverse = Random.value < Backwards * this._k;
                fresh = tone.Reverse;
            }
        }
        if (!playing || this._k <= 0.001f) tone.Reverse = false;
        tone.Playing = playing;
        tone.Clip = clip;

        // The wobble stays within ±1, so pitch is Base·(1 ± 0.22·_k)·_ears; Base 1, _k 1, wobble 1
        // and _ears 1 give 1.22.
        var t = this._time * 1.5f + Mathf.PerlinNoise(this._time * 0.13f, 0.3f) * 5f;
        var wobble = Mathf.Sin(t + tone.Phase) * 0.75f + Mathf.Sin(t * 2.3f + tone.Phase * 3f) * 0.25f;
        var want = tone.Base * (1f + 0.22f * this._k * wobble) * this._ears;
        // A negative pitch makes Unity play the clip backwards.
        if (tone.Reverse) want = -Mathf.Abs(want);

        a.pitch = Mathf.Clamp(want, -3f, 3f);
        tone.Set = a.pitch;
        // Jumping to the last sample starts a reversed one-shot from its end instead of stopping
        // it at once.
        if (fresh && clip.samples > 1) a.timeSamples = clip.samples - 1;
    }

    // Now and then a remembered line of another player is replayed backwards
    // over where they are, and their live voice is muted until it has finished.
    private void Voices()
    {
        if (Memory.Instance == null) return;
        if (Time.time >= this._nextVoice) {
            // Every 1.6 s each other eligible player gets one roll at a 0.2·_k chance.
            this._nextVoice = Time.time + 1.6f;
            foreach (var avatar in SemiFunc.PlayerGetAll()) {
                if (avatar == null || avatar.isLocal || avatar.isDisabled) continue;
                if (Disguise.Is(avatar)) continue;
                if (this._muted.ContainsKey(avatar)) continue;
                if (Random.value >= Backwards * this._k) continue;

                var clip = Memory.Instance.Reversed(avatar, 1.5f);
                if (clip == null) continue;

                var host = new GameObject(ReversedVoice);
                // Parented to the avatar's visuals 1.4 units up, so the line follows them.
                host.transform.SetParent(avatar.playerAvatarVisuals.transform, false);
                host.transform.localPosition = Vector3.up * 1.4f;
                var source = EntityBody.MakeSource(host, 25f);
                source.clip = clip;
                source.Play();
                // The host and then the generated clip are destroyed after playback plus a short
                // margin.
                Object.Destroy(host, clip.length + 0.4f);
                Object.Destroy(clip, clip.length + 0.5f);
                // their own line starts only once the reversed one is over
                this._muted[avatar] = Time.time + clip.length;
            }
        }

        if (this._muted.Count == 0) return;
        this._done.Clear();
        foreach (var kv in this._muted) {
            var over = Time.time >= kv.Value;
            var live = kv.Key != null && kv.Key.voiceChatFetched ? kv.Key.voiceChat : null;
            // Disguised players' sources are left untouched; for others the mute holds until the
            // time passes, then is lifted and the entry removed.
            if (live != null && live.audioSource != null && !Disguise.Is(kv.Key)) live.audioSource.mute = !over;
            if (over) this._done.Add(kv.Key);
        }
        foreach (var done in this._done) this._muted.Remove(done);
    }

    private void Unmute()
    {
        // Lifts every mute this component set, when the effect ends or the component is disabled.
        foreach (var kv in this._muted) {
            var live = kv.Key != null && kv.Key.voiceChatFetched ? kv.Key.voiceChat : null;
            if (live != null && live.audioSource != null && !Disguise.Is(kv.Key)) live.audioSource.mute = false;
        }
        this._muted.Clear();
    }
}

// Sounds started through the game's Sound.Play overloads are handed to the
// drunk effect as soon as they begin.
[HarmonyPatch]
static class DrunkSoundPatch {
    /// <summary>
    /// Targets every Play overload declared on Sound that returns an AudioSource.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
        => AccessTools.GetDeclaredMethods(typeof(Sound))
            .Where(m => m.Name == "Play" && m.ReturnType == typeof(AudioSource));

    /// <summary>
    /// Priority 200 runs after normal-priority postfixes, so the pitch they leave is the one
    /// recorded.
    /// </summary>
    [HarmonyPriority(200)]
    static void Postfix(AudioSource __result) => Drunk.Heard(__result);
}

// Draws a faded, shifted copy of the frame over itself.
internal class DoubleVision : MonoBehaviour {
    public Vector2 Offset;
    public float Alpha;
    private Material _material;

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // Whatever has already been drawn stays
        Graphics.Blit(source, destination);
        // Below this alpha, only the plain copy is made.
        if (this.Alpha <= 0.005f) return;

        if (this._material == null) {
            // Without either shader, the frame is passed through unchanged.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader == null) return;
            this._material = new Material(shader);
        }

        // A null destination means the frame goes to the screen.
        var w = destination != null ? destination.width : Screen.width;
        var h = destination != null ? destination.height : Screen.height;
        // Drawing reads from a separate copy, so the destination is never sampled while it is
        // written.
        var copy = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.RGB111110Float);
        Graphics.Blit(source, copy);

        // Drawn over the top, a little off in place and fading,
        // so the scene carries two edges at once
        var previous = RenderTexture.active;
        RenderTexture.active = destination;
        GL.PushMatrix();
        // Pixel space has y = 0 at the top; an Offset.x of 0.022 moves the copy about 42 px on a
        // 1920-wide frame.
        GL.LoadPixelMatrix(0, w, h, 0);
        Graphics.DrawTexture(
            new Rect(this.Offset.x * w, this.Offset.y * h, w, h),
            copy,
            new Rect(0f, 0f, 1f, 1f),
            0, 0, 0, 0,
            new Color(1f, 1f, 1f, this.Alpha),
            this._material);
        GL.PopMatrix();
        // Restores the previous render target and returns the temporary texture to the pool.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(copy);
    }
}
