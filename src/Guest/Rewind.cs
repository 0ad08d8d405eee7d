/*
 * Keeps phantom attacks on the local player from being lethal, then undoes them. Harmony prefixes
 * on PlayerHealth.Hurt and PlayerAvatar.PlayerDeath send hits and deaths through one lazily
 * created Rewind object that survives scene loads. While an episode is active, Update samples the
 * player's position every 0.1 s. The first counted hit fixes an anchor in that path, and every
 * counted hit adds to the health owed. End, reached by the auto timeout, the 90 s cap or an
 * outside call, starts a coroutine that fades to black, moves the player to the anchor, heals the
 * owed amount and fades back.
 */
using HarmonyLib;
using Pridedex.Entity;
using Pridedex.Portals;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Pridedex.Guest;

/// <summary>
/// Protection during a phantom attack. While an episode runs, the local
/// player's path is sampled, phantom hits never kill, and when the episode
/// ends the player is faded out, put back where they stood just before the
/// first hit and healed for what was lost.
/// </summary>
internal class Rewind : MonoBehaviour
{
    /// <summary>
    /// Single shared instance, created on first use by Get and kept across scene loads.
    /// </summary>
    static Rewind _instance;
    bool _active, _rewinding;
    int _lost;
    float _started;
    /// <summary>
    /// Starts far in the past so that an index-less hit right after Begin is not taken for the
    /// follow-up of a recent phantom hit.
    /// </summary>
    float _lastHit = -10f;
    /// <summary>
    /// Positions sampled every 0.1 s and capped at 700 samples, so roughly the last 70 seconds.
    /// </summary>
    readonly List<Vector3> _path = new List<Vector3>();
    int _anchor = -1;   // path index from just before this episode's first hit
    /// <summary>
    /// All three are game times; zero means nothing is scheduled.
    /// </summary>
    float _nextSample, _dismissAt, _autoEnd;

    static Rewind Get()
    {
        if (_instance != null) return _instance;
        var go = new GameObject("sch_rw");
        DontDestroyOnLoad(go);
        return _instance = go.AddComponent<Rewind>();
    }

    public static void Begin()
    {
        var r = Get();
        // A second Begin during an episode changes nothing, so the anchor and the owed health are
        // kept.
        if (r._active) return;
        r._active = true;
        r._lost = 0;
        r._anchor = -1;
        r._lastHit = -10f;
        r._autoEnd = r._dismissAt = 0;
        r._started = Time.time;
        r._path.Clear();
    }

    // A hit outside an episode starts one that ends on its own after six
    // seconds; while it is still waiting, every further hit extends it.
    public static void Touch()
    {
        var r = Get();
        if (!r._active) { Begin(); r._autoEnd = Time.time + 6f; }
        else if (r._autoEnd > 0f)       // still waiting - extend
            r._autoEnd = Time.time + 6f;
        // Recorded even for the starting hit, so index-less damage in the next 4 s counts in
        // Filter.
        r._lastHit = Time.time;
    }

    public static void End()
    {
        var r = _instance;
        if (r == null || !r._active || r._rewinding) return;
        // Nothing was lost and no hit set an anchor, so the episode closes without a fade.
        if (r._lost <= 0 && r._anchor < 0) { r._active = false; return; }
        r.StartCoroutine(r.GoBack());
    }

    // The level is gone: abort whatever is running and clean up.
    public static void Reset()
    {
        if (_instance == null) return;
        // Stopping GoBack in mid-fade would leave the overlay on screen, hence the explicit
        // disable.
        _instance.StopAllCoroutines();
        if (_instance._lid != null) _instance._lid.enabled = false;
        _instance._active = _instance._rewinding = false;
    }

    static bool FromPhantom(int enemyIndex)
    {
        // local-only list; a non-master client simply cannot see who dealt it
        var d = EnemyDirector.instance;
        // The bounds check comes first, so a negative or out-of-range index counts as not a
        // phantom.
        return d != null && enemyIndex >= 0 && enemyIndex < d.enemiesSpawned.Count
            && Phantom.Of(d.enemiesSpawned[enemyIndex]) != null;
    }

    internal static bool Filter(PlayerHealth health, ref int damage, int enemyIndex)
    {
        var r = _instance;
        if (r == null || !r._active || health.playerAvatar == null || !health.playerAvatar.isLocal) return true;
        // Only hits from a phantom count - or, without an enemy index, hits
        // that come shortly after one. They never kill, and what they take
        // is given back on the rewind.
        bool attack = FromPhantom(enemyIndex) || (enemyIndex < 0 && Time.time - r._lastHit < 4f);
        if (!attack) return true;
        // During the rewind itself, counted hits skip Hurt entirely.
        if (r._rewinding) return false;
        if (enemyIndex >= 0) r._lastHit = Time.time;
        // Four samples back is about 0.4 s before the first hit; Max keeps it at 0 when fewer than
        // four samples exist.
        if (r._anchor < 0) r._anchor = Mathf.Max(0, r._path.Count - 4);
        // Example: at 40 health a 50-damage hit becomes 39, leaving 1; at 1 health it becomes 0.
        damage = Mathf.Min(damage, health.health - 1);      // every hit, never a kill
        if (damage > 0) r._lost += damage;
        // In that example 40 - 39 = 1 is at most 15, so the phantom is dismissed 1.5 s later; a
        // dismissal already scheduled is not pushed back.
        if (health.health - Mathf.Max(0, damage) <= 15 && r._dismissAt <= 0)
            r._dismissAt = Time.time + 1.5f;                // you are down to the last breath
        // A hit reduced to zero skips Hurt altogether.
        return damage > 0;
    }

    internal static bool BlocksDeath(PlayerAvatar player, int enemyIndex)
    {
        // Requires a phantom enemy index; deaths reported without one are not blocked.
        return _instance != null && _instance._active && player.isLocal && FromPhantom(enemyIndex);
    }

    void Update()
    {
        if (!_active || _rewinding) return;
        var me = SemiFunc.PlayerAvatarLocal();
        // Losing the local player ends the episode with no rewind and no heal.
        if (me == null || me.isDisabled) { _active = false; return; }
        if (Time.time >= _nextSample)
        {
            _nextSample = Time.time + 0.1f;
            _path.Add(me.transform.position);
            // When the oldest sample drops, the anchor shifts down to keep its spot; at index 0 it
            // stays and now points at the next-oldest sample.
            if (_path.Count > 700) { _path.RemoveAt(0); if (_anchor > 0) _anchor--; }
        }
        if (_dismissAt > 0 && Time.time >= _dismissAt)
        {
            _dismissAt = 0;
            GuestDirector.Instance?.DismissPhantom(false);
        }
        if (_autoEnd > 0 && Time.time >= _autoEnd) { _autoEnd = 0; End(); }  // it came -> it went
        // End ignores calls during the rewind, so past the cap it is called each frame only until
        // GoBack starts.
        if (Time.time - _started > 90f) End();               // 90 seconds at the most
    }

    IEnumerator GoBack()
    {
        _rewinding = true;
        _dismissAt = 0;
        // The screen goes black first so the jump is not seen.
        yield return Fade(0f, 1f, 0.12f);
        var me = SemiFunc.PlayerAvatarLocal();
        if (me != null && me.tumble != null && me.tumble.isTumbling)
        {
            // Ends a tumble and gives it time to settle before the player is moved.
            me.tumble.TumbleRequest(false, false);
            yield return new WaitForSeconds(0.350f);
        }
        // Fetched again because the avatar may have changed during the waits.
        me = SemiFunc.PlayerAvatarLocal();
        var cam = Camera.main;
        if (cam != null && me != null && !me.isDisabled)
        {
            // where the player stood just before the first hit
            if (_anchor >= 0 && _anchor < _path.Count)
            {
                // Passed an offset, not a position: the anchor point raised 5 cm, minus where the
                // player stands now.
                Portals.PortalSystem.TeleportLocalPlayer(cam,
                    _path[_anchor] + Vector3.up * 0.05f - me.transform.position);
                // Zeroed so that momentum from before the jump does not carry over.
                if (PlayerController.instance != null && PlayerController.instance.rb != null)
                    PlayerController.instance.rb.linearVelocity = Vector3.zero;
            }
            if (_lost > 0) me.playerHealth.Heal(_lost, false);
        }
        // Cleared even when no heal happened, so the next episode starts owing nothing.
        _lost = 0;
        yield return new WaitForSeconds(0.08f);
        yield return Fade(1f, 0f, 0.220f);
        _active = _rewinding = false;
    }

    Image _lid;
    // a black overlay on top of everything
    IEnumerator Fade(float from, float to, float seconds)
    {
        // Built once: an overlay canvas at sort order 450 holding a full-screen image that ignores
        // raycasts, so it blocks no clicks.
        if (_lid == null)
        {
            var cv = new GameObject("sch_ui4"); cv.transform.SetParent(transform, false);
            var canvas = cv.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 450;
            var im = new GameObject("l"); im.transform.SetParent(cv.transform, false);
            _lid = im.AddComponent<Image>(); _lid.raycastTarget = false;
            _lid.rectTransform.anchorMin = Vector2.zero; _lid.rectTransform.anchorMax = Vector2.one;
            _lid.rectTransform.offsetMin = _lid.rectTransform.offsetMax = Vector2.zero;
        }
        _lid.enabled = true;
        // Alpha steps with frame time; the assignment after the loop lands exactly on the target,
        // and the image is turned off once fully transparent.
        for (float t = 0; t < seconds; t += Time.deltaTime)
        { _lid.color = new Color(0, 0, 0, Mathf.Lerp(from, to, t / seconds)); yield return null; }
        _lid.color = new Color(0, 0, 0, to);
        _lid.enabled = to > 0.001f;
    }
}

[HarmonyPatch(typeof(PlayerHealth), "Hurt")]
internal static class RewindHurtPatch
{
    static bool Prefix(PlayerHealth __instance, ref int damage, ref bool savingGrace, int enemyIndex)
    {
        int before = damage;
        bool ok = Rewind.Filter(__instance, ref damage, enemyIndex);
        // Only a capped hit clears savingGrace; an untouched hit keeps the caller's value.
        if (damage != before) savingGrace = false;
        // False makes Harmony skip the original Hurt.
        return ok;
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath")]
internal static class RewindDeathPatch
{
    /// <summary>
    /// Returning false skips PlayerDeath for the local player during a phantom episode.
    /// </summary>
    static bool Prefix(PlayerAvatar __instance, int enemyIndex) => !Rewind.BlocksDeath(__instance, enemyIndex);
}
