/*
 * Holds an avatar's drawn position in place for one second after a portal move. Mark stamps an
 * expiry time for each avatar and Active checks it. While that time has not passed, a postfix on
 * the game's visuals update moves the visual and the transform back to the avatar's real position
 * whenever they drift more than half a metre. Clear removes an avatar's entry.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pridedex;

/// <summary>
/// One avatar can only live in one room, so it has one place. A doubled player is the
/// same avatar in two places at once, and the game keeps trying to pull it back to the
/// one it thinks it is in. For a moment after a move, the avatar sits where it was put.
/// </summary>
internal static class AvatarSnap
{
    /// <summary>
    /// Expiry time for each avatar, in Time.time seconds. Expired entries stay in the dictionary
    /// until Clear removes them.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, float> Until = new();

    public static void Mark(PlayerAvatar avatar, Vector3 delta)
    {
        if (avatar == null) return;
        Until[avatar] = Time.time + 1f;
    }

    public static bool Active(PlayerAvatar avatar) =>
        avatar != null && Until.TryGetValue(avatar, out float t) && Time.time < t;

    public static void Clear(PlayerAvatar avatar) => Until.Remove(avatar);
}

/// <summary>
/// PlayerAvatarVisuals.Update sets visualPosition = clientPositionCurrent every frame; for the
/// local avatar that is the transform's own position, so it cannot be watched from outside (it
/// writes in the same frame). The only way to get the write to stop is to run after it.
/// </summary>
[HarmonyPatch(typeof(PlayerAvatarVisuals), nameof(PlayerAvatarVisuals.Update))]
internal static class AvatarSnapPatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerAvatarVisuals __instance)
    {
        PlayerAvatar avatar = __instance.playerAvatar;
        if (avatar == null || !AvatarSnap.Active(avatar)) return;

        Vector3 want = avatar.isLocal || !SemiFunc.IsMultiplayer()
            ? avatar.transform.position
            : avatar.clientPositionCurrent;

        // This compares squared distance, so 0.25 means a 0.5 m tolerance: a visual 0.3 m off is
        // left alone, and one 0.6 m off is snapped back.
        if ((__instance.visualPosition - want).sqrMagnitude <= 0.25f) return;

        __instance.visualPosition = want;
        __instance.transform.position = want;
    }
}
