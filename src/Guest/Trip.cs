/*
 * Drives hallucinations for the local player while they stand in fog. Update raises a Level from
 * fog exposure and lowers it outside fog. Above a threshold it schedules episodes, with gaps that
 * shrink and lengths that grow as Level rises; below it, Sober tears everything down. Each episode
 * tries random kinds until one works: replayed recorded movement, phantoms requested from
 * GuestDirector, staring teammate clones, approaching sounds, or a real teammate hidden behind a
 * distorted clone. Spawned objects go through Own so that sobering or a level reset can remove
 * them.
 */
using Pridedex.Entity;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Pridedex.Guest;

/// <summary>
/// Hallucinations while the local player is high from the fog: replays of
/// the past, phantoms, teammates that are not there, noises, and real
/// teammates that look wrong. Scary exactly because most of it is true.
/// </summary>
internal class Trip : MonoBehaviour
{
    public static Trip Instance { get; private set; }
    /// <summary>
    /// Time of the next episode; negative means none is scheduled yet.
    /// </summary>
    float _next = -1f;
    readonly List<GameObject> _things = new List<GameObject>();
    /// <summary>
    /// Teammate renderers forced off by Mimic; a nonempty list means a swap is running.
    /// </summary>
    readonly List<Renderer> _hidden = new List<Renderer>();
    /// <summary>
    /// Kind of the last successful episode, which is never picked twice in a row.
    /// </summary>
    int _last = -1;
    bool _high;
    float _nextSober;
    public float Level { get; private set; }
    const float Threshold = 0.12f;

    void Awake() => Instance = this;

    // A new level is a new round - the high, the timers and the past go with it.
    public void ResetAll()
    {
        StopAllCoroutines();
        // Plain Destroy here, without the fog puff that Vanish adds.
        foreach (var g in _things) if (g != null) Destroy(g);
        _things.Clear();
        // Needed because StopAllCoroutines cut off any Mimic before its own Unhide could run.
        Unhide();
        Level = 0f;
        _next = -1;
        Memory.Instance?.Clear();
    }

    void Update()
    {
        var me = SemiFunc.PlayerAvatarLocal();
        if (me == null || !SemiFunc.RunIsLevel()) return;
        // the high builds up while standing in fog and wears off slowly outside it
        float exp = me.isDisabled ? 0f : Fog.Exposure;
        if (exp > 0.05f)
            Level = Mathf.Min(1f, Level + exp * Time.deltaTime / Test.Or(25f, 75f));
        else
            Level = Mathf.Max(0f, Level - Time.deltaTime / 170f); // ~3 minutes from full to sober
        // A disabled player gets no visions and falls through to sobering.
        if (Level < Threshold || me.isDisabled) { _next = -1f; Sober(); return; }
        _high = true;
        // The first episode comes 8 to 18 s after the threshold is crossed.
        if (_next < 0) _next = Time.time + Test.Or(3f, Random.Range(8f, 18f));
        if (Time.time < _next) return;
        // Maps Level from the threshold up to 1 onto 0 to 1. Example: Level 0.56 gives w 0.5, a
        // base gap of 23 s scaled by 0.7 to 1.3, and a length of 8.75 s.
        float w = Mathf.InverseLerp(Threshold, 1f, Level);
        _next = Time.time + Test.Or(7f, Mathf.Lerp(38f, 8f, w) * Random.Range(0.7f, 1.3f));
        Hallucinate(Mathf.Lerp(3.5f, 14f, w));
    }

    // Coming off it: the visions go, and so does any active phantom of our
    // own, one per second.
    void Sober()
    {
        if (_high)
        {
            _high = false;
            // Zero lets the first dismissal happen at once.
            _nextSober = 0f;
            // Replays, stares and mimics stop here without their own cleanup, hence the Vanish and
            // Unhide that follow.
            StopAllCoroutines();
            foreach (var g in _things) if (g != null) Vanish(g);
            _things.Clear();
            Unhide();
        }
        if (Time.time < _nextSober) return;             // the next one takes a second
        // Runs on every sober frame and dismisses at most one of our own active phantoms per
        // second until none is left.
        if (!Pridedex.Guest.Phantom.All.Any(x => x != null && x.Mine && x.Active)) return;
        _nextSober = Time.time + 1f;
        GuestDirector.Instance?.DismissPhantom(true);
    }

    void Hallucinate(float length)
    {
        // Up to eight random draws. A draw that repeats the last kind is skipped; if every draw
        // fails, nothing happens and the last kind is unchanged.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int kind = Random.Range(0, 6);
            if (kind == _last) continue;
            // Replays get at least 6 s; the other kinds use the length as given.
            bool ok = kind switch
            {
                0 => Past(Mathf.Max(6f, length)),
                1 => Phantom(length),
                2 => Teammate(length),
                3 => Noise(length),
                4 => Treasure(length),
                _ => Wrong(length),
            };
            if (ok) { _last = kind; return; }
        }
    }

    static bool Spot(float minDist, float maxDist, float spread, out Vector3 point)
    {
        point = default;
        var cam = Camera.main;
        if (cam == null) return false;
        // Flattened camera forward, so the spread is a fan of yaws around where the player looks.
        var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        for (int i = 0; i < 14; i++)
        {
            var dir = Quaternion.Euler(0f, Random.Range(-spread, spread), 0f) * fwd;
            // Each try takes a yaw within ±spread and a distance, drops 1.4 m toward the floor and
            // snaps to the navmesh within 1.5 m. It keeps the point only if the line from the
            // camera to 1.2 m above it is not blocked on the vision-obstruct layers.
            if (NavMesh.SamplePosition(cam.transform.position + dir * Random.Range(minDist, maxDist) + Vector3.down * 1.4f, out var hit, 1.5f, NavMesh.AllAreas)
                && !Physics.Linecast(cam.transform.position, hit.position + Vector3.up * 1.2f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            { point = hit.position; return true; }
        }
        return false;   // nowhere fitting - this one time it simply does not happen
    }

    /// <summary>Register a thing for sobering, and hand it back.</summary>
    GameObject Own(GameObject g)
    {
        // Drops entries that were already destroyed, so the list does not grow across episodes.
        _things.RemoveAll(x => x == null);
        _things.Add(g);
        return g;
    }

    static float FaceYaw(Vector3 from)
    {
        var cam = Camera.main;
        var d = cam != null ? cam.transform.position - from : Vector3.forward;
        // Yaw that faces from the point toward the camera: with the camera straight along +x it is
        // 90 degrees; without a camera it is 0, facing +z.
        return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    }

    static List<PlayerAvatar> Others() => SemiFunc.PlayerGetAll()
        .Where(p => p != null && !p.isLocal && !p.isDisabled && p.playerAvatarVisuals != null && !Disguise.Is(p)).ToList();

    void Vanish(GameObject g)
    {
        if (g == null) return;
        // a small puff of fog where it stood
        for (int i = 0; i < 10; i++)
            Fog.Puff(g.transform.position + Vector3.up * Random.Range(0.2f, 1.5f), Random.insideUnitSphere * 0.4f, 0.4f, 1.4f);
        Destroy(g);
    }

    bool Past(float length)
    {
        if (Memory.Instance == null || !Memory.Instance.Recall(length, out var track, out var frames, out var voice)) return false;
        if (!Spot(2.5f, 8f, 70f, out var point)) { if (voice != null) Destroy(voice); return false; }
        var ghost = Own(Clone.Visual(track.Player.playerAvatarVisuals.gameObject));
        if (ghost == null) { if (voice != null) Destroy(voice); return false; }
        // The shift moves the recording so that its first frame lands on the chosen spot.
        StartCoroutine(Replay(ghost, frames, voice, point - frames[0].Pos));
        return true;
    }

    IEnumerator Replay(GameObject ghost, List<Memory.Frame> frames, AudioClip voice, Vector3 shift)
    {
        // close to where it happened, it plays where it happened
        var cam = Camera.main;
        // Within 9 m of the original start, the shift is dropped.
        if (cam != null && Vector3.Distance(cam.transform.position, frames[0].Pos) < 9f) shift = Vector3.zero;

        // Capped at 220 transforms. Index 0 is the root, which is placed on its own, so the pose
        // loop starts at 1.
        var parts = ghost.GetComponentsInChildren<Transform>(true).Take(220).ToArray();
        // The clip goes 1 s after the recording's end, even when sobering stops the replay early.
        if (voice != null) { var s = EntityBody.MakeSource(ghost, 25f); s.clip = voice; s.Play(); Destroy(voice, frames[frames.Count - 1].Time - frames[0].Time + 1f); }
        float t0 = Time.time;
        float start = frames[0].Time;
        int i = 0;
        while (ghost != null)
        {
            // Playback time on the recording's own clock; i then moves forward so that frames i
            // and i+1 bracket it, stopping at Count-2 so a next frame always exists.
            float t = start + (Time.time - t0);
            while (i < frames.Count - 2 && frames[i + 1].Time < t) i++;
            // Playback ends once it passes the last frame.
            if (t > frames[frames.Count - 1].Time) break;
            var a = frames[i];
            var b = frames[Mathf.Min(i + 1, frames.Count - 1)];
            float f = Mathf.InverseLerp(a.Time, b.Time, t);
            ghost.transform.SetPositionAndRotation(Vector3.Lerp(a.Pos, b.Pos, f) + shift, Quaternion.Slerp(a.Rot, b.Rot, f));
            // Only as many parts are posed as both the ghost and the frame hold.
            for (int j = 1; j < parts.Length && j < a.P.Length; j++)
            {
                parts[j].localPosition = Vector3.Lerp(a.P[j], b.P[j], f);
                parts[j].localRotation = Quaternion.Slerp(a.R[j], b.R[j], f);
            }
            yield return null;
        }
        Vanish(ghost);
    }

    bool Phantom(float length)
    {
        // One monster phantom of our own at a time, and none while disguised.
        if (GuestDirector.Instance == null
            || Pridedex.Guest.Phantom.All.Any(p => p != null && p.IsMonster && p.Mine && p.Parent != null && p.Parent.Spawned)) return false;
        // Also needs a spot 7 to 13 m ahead, within 55 degrees of the view.
        if (Disguise.Is(SemiFunc.PlayerAvatarLocal()) || !Spot(7f, 13f, 55f, out var point)) return false;
        GuestDirector.Instance.AskPhantom(true, point);
        return true;
    }

    bool Teammate(float length)
    {
        var others = Others();
        if (others.Count == 0 || !Spot(4f, 10f, 80f, out var point)) return false;
        var ghost = Own(Clone.Visual(others[Random.Range(0, others.Count)].playerAvatarVisuals.gameObject));
        if (ghost == null) return false;
        ghost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, FaceYaw(point), 0f));
        StartCoroutine(Stare(ghost, length));
        return true;
    }

    // watches you walk - until you get close or the time is up
    IEnumerator Stare(GameObject ghost, float length)
    {
        float until = Time.time + length;
        while (ghost != null && Time.time < until)
        {
            var cam = Camera.main;
            // Ends once the player comes within 2.4 m or the camera is gone.
            if (cam == null || Vector3.Distance(cam.transform.position, ghost.transform.position) < 2.4f) break;
            // Turns a fraction of the way each frame, easing toward facing the camera.
            ghost.transform.rotation = Quaternion.Slerp(ghost.transform.rotation,
                Quaternion.Euler(0f, FaceYaw(ghost.transform.position), 0f), 2f * Time.deltaTime);
            yield return null;
        }
        if (ghost != null) Vanish(ghost);
    }

    bool Noise(float length)
    {
        if (Camera.main == null) return false;
        // The upper bound is exclusive: a length of 3.5 gives 2 or 3 noises, and a length of 14
        // gives 2 to 6.
        StartCoroutine(Noises(Random.Range(2, 3 + (int)(length / 3f))));
        return true;
    }

    IEnumerator Noises(int count)
    {
        // One horizontal direction for the whole series.
        var dir = Random.onUnitSphere; dir.y = 0; dir.Normalize();
        for (int i = 0; i < count; i++)
        {
            var cam = Camera.main;
            // About 15% are coughs; the rest are monster sounds.
            var clip = Random.value < 0.15f ? GuestAssets.Cough : Clone.RandomMonsterSound();
            if (cam == null || clip == null) yield break;
            var go = Own(new GameObject("sch_n"));
            // The distance closes from 9 m toward 2 m; with four noises they sound at 9, 7.25, 5.5
            // and 3.75 m.
            go.transform.position = cam.transform.position + dir * Mathf.Lerp(9f, 2f, i / (float)count);
            var src = EntityBody.MakeSource(go, 22f);
            src.PlayOneShot(clip, 0.9f);
            // Also registered through Own, but it removes itself after the clip plus 0.3 s.
            Destroy(go, clip.length + 0.3f);
            yield return new WaitForSeconds(Random.Range(0.8f, 2.2f));
        }
    }

    bool Treasure(float length)
    {
        // a non-monster phantom at a spot near you
        if (GuestDirector.Instance == null || !Spot(2.5f, 6f, 45f, out var point)) return false;
        GuestDirector.Instance.AskPhantom(false, point);
        return true;
    }

    bool Wrong(float length)
    {
        var cam = Camera.main;
        var others = Others().Where(p => cam != null && Vector3.Distance(p.transform.position, cam.transform.position) < 16f).ToList();
        // Any hidden renderers mean a Mimic is already running.
        if (others.Count == 0 || _hidden.Count > 0) return false; // one swap at a time
        var target = others[Random.Range(0, others.Count)];
        var ghost = Own(Clone.Visual(target.playerAvatarVisuals.gameObject));
        if (ghost == null) return false;
        // Lasts at most 9 s; the mode is 0, 1 or 2.
        StartCoroutine(Mimic(target, ghost, Mathf.Min(length, 9f), Random.Range(0, 3)));
        return true;
    }

    IEnumerator Mimic(PlayerAvatar target, GameObject ghost, float length, int mode)
    {
        var source = Memory.PartsOf(target);
        var parts = ghost.GetComponentsInChildren<Transform>(true).Take(220).ToArray();
        // Only renderers not already forced off are taken, so Unhide later restores just what this
        // swap hid.
        _hidden.AddRange(target.playerAvatarVisuals.GetComponentsInChildren<Renderer>().Where(r => !r.forceRenderingOff));
        float t0 = Time.time;
        var start = target.playerAvatarVisuals.transform.position;
        var drift = Vector3.zero;

        while (ghost != null && target != null && !target.isDisabled && Time.time - t0 < length)
        {
            // Forced off again on every frame while the swap runs.
            foreach (var r in _hidden) if (r != null) r.forceRenderingOff = true;

            var real = target.playerAvatarVisuals.transform;
            // Rises from 0 to 1 over the first 1.5 s; only the spinning mode uses it.
            float appear = Mathf.Min(1f, (Time.time - t0) / 1.5f);
            var pos = real.position;
            var rot = real.rotation;
            var cam = Camera.main;

            if (mode == 0 && cam != null)
            {
                // walks at you: slowly closes the gap, down to about 1.4 m
                var to = cam.transform.position - (pos + drift);
                to.y = 0;
                // Drift grows at 0.7 m/s toward the camera and stops while the horizontal gap is
                // 1.4 m or less.
                if (to.magnitude > 1.4f) drift += to.normalized * 0.7f * Time.deltaTime;
                pos += drift;
                rot = Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to : real.forward);
            }
            else if (mode == 1)
            {
                // turned and left: reflected through where they were at the start
                pos = start * 2f - pos;
            }
            else
            {
                // spinning: slowly, from nothing
                rot = Quaternion.Euler(0f, (Time.time - t0) * 220f * appear, 0f) * rot;
                // Adds a 6 cm side-to-side shake to the spin.
                pos += Vector3.right * Mathf.Sin(Time.time * 23f) * 0.06f;
            }

            // Mode 1 example: a teammate 3 m east of the start shows up 3 m west of it, still
            // turned their real way.
            ghost.transform.SetPositionAndRotation(pos, rot);
            // Poses are copied from the real teammate's parts, so the clone moves as they do.
            for (int i = 1; i < parts.Length && i < source.Length; i++)
                if (source[i] != null) { parts[i].localPosition = source[i].localPosition; parts[i].localRotation = source[i].localRotation; }
            yield return null;
        }

        // However the loop ended, the real teammate is shown again and the clone is removed
        // without a puff.
        Unhide();
        if (ghost != null) Destroy(ghost);
    }

    void Unhide()
    {
        foreach (var r in _hidden) if (r != null) r.forceRenderingOff = false;
        _hidden.Clear();
    }
}
