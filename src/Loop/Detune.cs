/*
 * Harmony patches that act only while Field.Active is set, using Field.At as a per-position factor
 * where 0.98 or more counts as unaffected. One-shot and looping 3D sounds get their pitch scaled
 * by Field.Pitch, one-shots also get quieter, and explosion sizes shrink. Reach lets enemies
 * registered as shrunken measure distance to a nearby player divided by their size.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Pridedex.Loop;

/// Retunes and quietens positional one-shot sounds inside the field.
[HarmonyPatch]
internal static class SoundPatch
{
    /// <summary>
    /// Patches every Play overload declared on Sound that returns an AudioSource, so the source can
    /// be adjusted after it starts.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() =>
        AccessTools.GetDeclaredMethods(typeof(Sound)).Where(m => m.Name == "Play" && m.ReturnType == typeof(AudioSource));

    [HarmonyPriority(Priority.Normal)]
    private static void Postfix(AudioSource __result)
    {
        if (!Field.Active || __result == null || __result.spatialBlend <= 0f) return;
        var k = Field.At(__result.transform.position);
        if (k >= 0.98f) return;
        // Pitch stays within the AudioSource range of -3 to 3, and volume falls to 60 % at k 0.
        __result.pitch = Mathf.Clamp(__result.pitch * Field.Pitch(k), -3f, 3f);
        __result.volume *= Mathf.Lerp(0.6f, 1f, k);
    }
}

/// Retunes positional looping sounds inside the field.
[HarmonyPatch(typeof(Sound), "PlayLoop")]
internal static class LoopSoundPatch
{
    private static readonly Dictionary<AudioSource, float> Written = new();

    private static void Postfix(Sound __instance)
    {
        if (!Field.Active) { if (Written.Count > 0) Written.Clear(); return; }
        var source = __instance.Source;
        if (source == null || !source.isPlaying || source.spatialBlend <= 0f) return;
        // Skip sources whose pitch is still the one written here.
        if (Written.TryGetValue(source, out var mine) && source.pitch == mine) return;
        var k = Field.At(source.transform.position);
        if (k >= 0.98f) return;
        source.pitch = Mathf.Clamp(source.pitch * Field.Pitch(k), -3f, 3f);
        // Stored so the next call sees its own value and does not compound the factor; a pitch
        // changed elsewhere no longer matches and is scaled again.
        Written[source] = source.pitch;
    }
}

/// Scales explosions down inside the field.
[HarmonyPatch(typeof(ParticleScriptExplosion), "Spawn")]
internal static class BlastPatch
{
    private static void Prefix(Vector3 position, ref float size)
    {
        // Size is multiplied by the field value, but never by less than a quarter.
        if (Field.Active) size *= Mathf.Max(0.25f, Field.At(position));
    }
}

/// Shrunken enemies measure distances to nearby players divided by their
/// size, so they reach as far as they did at full size.
internal static class Reach
{
    private const float Floor = 0.1f;
    private static readonly Dictionary<EnemyParent, float> Small = new();
    private static readonly Dictionary<Component, EnemyParent> Owners = new();

    public static void Clear()
    {
        Small.Clear();
        Owners.Clear();
    }

    public static void Set(EnemyParent e, float size)
    {
        // Sizes of 0.97 and up count as full size and are dropped; smaller ones are floored at 0.1
        // so the division in Distance stays bounded. Once none remain, the owner cache is emptied.
        if (size >= 0.97f) Small.Remove(e);
        else Small[e] = Mathf.Max(Floor, size);
        if (Small.Count == 0) Owners.Clear();
    }

    public static float Distance(Vector3 a, Vector3 b, object owner)
    {
        var distance = Vector3.Distance(a, b);
        if (Small.Count == 0 || owner is not Component component || component == null) return distance;
        if (!Owners.TryGetValue(component, out var parent))
            Owners[component] = parent = component.GetComponentInParent<EnemyParent>(true);
        if (parent == null || !Small.TryGetValue(parent, out var size)) return distance;
        if (!NearPlayer(a) && !NearPlayer(b)) return distance;
        // Only distances with one end near a player are stretched: an enemy at size 0.5 sees 3
        // units as 6.
        return distance / size;
    }

    private static bool NearPlayer(Vector3 p)
    {
        var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (players == null) return false;
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            if (player == null || player.isDisabled) continue;
            var d = p - player.transform.position;
            // Near means within 0.5 units horizontally and from 0.6 below to 2 above the player's
            // position.
            if (d.x * d.x + d.z * d.z < 0.25f && d.y > -0.6f && d.y < 2f) return true;
        }
        return false;
    }
}
