/*
 * Adds two empty enemy setups to the game's enemy pools so AmountSetup can pick them like real
 * enemies, then takes them back out. The prefix puts the Visitor marker in the difficulty 3 pool
 * and the Vaper marker in the difficulty 1 pool. The postfix removes both from the pools and from
 * the chosen list, and Selected and GuestSelected record whether each one was picked. The
 * finalizer removes them from the pools even if AmountSetup throws.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pridedex;

[HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.AmountSetup))]
internal static class SpawnPatch
{
    internal static bool Selected;
    internal static bool GuestSelected;
    private static EnemySetup _entityMarker;
    private static EnemySetup _guestMarker;

    /// <summary>
    /// Each marker is created once and reused through the ref field. A minLevels of 1 sets a
    /// level-completed condition with minimum 1, while 0 sets no condition.
    /// </summary>
    private static EnemySetup Marker(ref EnemySetup m, string name, int minLevels)
    {
        if (m != null) return m;
        m = ScriptableObject.CreateInstance<EnemySetup>();
        m.name = name;
        m.hideFlags = HideFlags.HideAndDontSave;
        m.status = EnemySetup.Status.Spawn;
        m.spawnObjects = new List<PrefabRef>();
        m.levelsCompletedCondition = minLevels > 0;
        m.levelsCompletedMin = minLevels;
        m.levelsCompletedMax = 0;
        m.runsPlayed = 0;
        return m;
    }

    private static void Add(List<EnemySetup> list, EnemySetup m)
    {
        // A null or empty pool gets no marker, and a marker is never added twice.
        if (list != null && list.Count > 0 && !list.Contains(m)) list.Add(m);
    }

    [HarmonyPrefix]
    private static void Prefix(EnemyDirector __instance)
    {
        Selected = GuestSelected = false;
        Add(__instance.enemiesDifficulty3, Marker(ref _entityMarker, "Enemy - Visitor", 1));
        Add(__instance.enemiesDifficulty1, Marker(ref _guestMarker, "Enemy - Vaper", 0));
    }

    [HarmonyPostfix]
    private static void Postfix(EnemyDirector __instance)
    {
        __instance.enemiesDifficulty3?.Remove(_entityMarker);
        __instance.enemiesDifficulty1?.Remove(_guestMarker);
        Selected = Take(__instance, _entityMarker);
        GuestSelected = Take(__instance, _guestMarker);
    }

    private static bool Take(EnemyDirector director, EnemySetup m)
    {
        if (m == null) return false;
        int n = 0;
        while (director.enemyList.Remove(m)) n++;
        director.enemyListCurrent.RemoveAll(x => x == m);
        if (n == 0) return false;
        // Each pick counted toward the total, so two picks lower a total of 5 to 3, and the result
        // never goes below 0.
        director.totalAmount = Mathf.Max(0, director.totalAmount - n);
        RunManager run = RunManager.instance;
        if (run != null)
        {
            run.enemiesSpawned.Add(m);
        }
        return true;
    }

    [HarmonyFinalizer]
    private static System.Exception Finalizer(EnemyDirector __instance, System.Exception __exception)
    {
        if (__instance != null)
        {
            if (_entityMarker != null) __instance.enemiesDifficulty3?.Remove(_entityMarker);
            if (_guestMarker != null) __instance.enemiesDifficulty1?.Remove(_guestMarker);
        }
        // Returning the exception unchanged lets it propagate.
        return __exception;
    }
}
