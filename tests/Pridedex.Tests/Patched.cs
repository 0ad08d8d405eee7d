using HarmonyLib;
using UnityEngine;

namespace Pridedex.Tests;

/// <summary>Applies the plug-in's Harmony patches once, as the plug-in's start does, and clears the scene.</summary>
internal static class Patched
{
    private static bool _done;

    public static void Fresh()
    {
        if (!_done)
        {
            _done = true;
            new Harmony("pelraria").PatchAll(typeof(SpawnPatch).Assembly);
        }
        Engine.Reset();
        Photon.Pun.PhotonNetwork.OfflineMode = true;
    }
}

/// <summary>The engine stand-in is one world: tests that use it run one at a time.</summary>
[Xunit.CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection { }
