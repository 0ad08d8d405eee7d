/*
 * Builds the vaper's networked enemy prefab from an existing enemy source and spawns it on the
 * host. EnsureBuilt templates the source with the vaper's size and health, copies difficulty-1
 * spawn timers, attaches GuestVisual under the enable object and GuestAI on the enemy, then
 * registers the prefab. A missing source or any exception marks the build as failed for good. A
 * missing director, run manager or assets only returns false.
 */
using System;
using REPOLib.Modules;
using Pridedex.Entity;
using UnityEngine;

namespace Pridedex.Guest;

/// <summary>Registers and spawns the vaper.</summary>
internal static class GuestEnemy
{
    public const string PrefabId = "sch/Enemy - Vaper";
    public const float Height = 1.47f;

    private static PrefabRef _ref;
    private static bool _failed;

    public static bool EnsureBuilt()
    {
        if (_ref != null) return true;
        if (_failed || EnemyDirector.instance == null || RunManager.instance == null) return false;
        if (!GuestAssets.EnsureLoaded()) return false;
        try
        {
            var src = EntityEnemy.FindSource(out _);
            if (src == null) { _failed = true; return false; }

            var spec = new EntityEnemy.Spec
            {
                Name = "Vaper",
                Height = Height,
                Radius = 0.32f,
                Health = 60,
                Difficulty = EnemyParent.Difficulty.Difficulty1,
            };

            // Template hands back the parent, the enemy and an aim position used to place the
            // visual root.
            var tmpl = EntityEnemy.Template(src, spec, out var parent, out var enemy, out var aim);

            // Spawn and despawn time ranges are taken from the difficulty-1 enemy list.
            EntityEnemy.TierTimers(EnemyDirector.instance.enemiesDifficulty1, out parent.SpawnedTimeMin, out parent.SpawnedTimeMax,
                out parent.DespawnedTimeMin, out parent.DespawnedTimeMax);

            var visual = new GameObject("Entity Visual");
            visual.transform.SetParent(parent.EnableObject.transform, false);
            // The visual is parented locally first and then moved to the aim point in world space.
            visual.transform.position = aim;
            visual.AddComponent<GuestVisual>();
            enemy.gameObject.AddComponent<GuestAI>();

            _ref = NetworkPrefabs.RegisterNetworkPrefab(PrefabId, tmpl);
        }
        catch (Exception) { _failed = true; }
        return _ref != null;
    }

    public static EnemyParent Spawn(Vector3 pos)
    {
        // Only the host or a singleplayer game may spawn, and only after a successful build.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !EnsureBuilt()) return null;
        var go = NetworkPrefabs.SpawnNetworkPrefab(_ref, pos, Quaternion.identity, 0);
        if (go == null) return null;
        var parent = go.GetComponent<EnemyParent>();
        if (parent == null) return null;
        // The parent is marked as set up so no further setup is applied to it.
        parent.SetupDone = true;
        parent.firstSpawnPointUsed = true; // do not spend a spawn point
        var e = go.GetComponentInChildren<Enemy>();
        // The enemy is teleported explicitly to the spawn position.
        if (e != null) e.EnemyTeleported(pos);
        return parent;
    }
}
