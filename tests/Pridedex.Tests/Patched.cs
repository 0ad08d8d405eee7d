using Pridedex;
using UnityEngine;

namespace Pridedex.Tests;

/// <summary>
/// Loads the plug-in once per test run, the way BepInEx does (its component on a manager object kept
/// across scene loads; Awake registers the events, starts the runtime object and patches the game),
/// and starts each test on a new scene, as the game does for each level.
/// </summary>
internal static class Patched
{
    public static Plugin Plugin { get; private set; }

    public static void Fresh()
    {
        Engine.LoadScene();
        if (Plugin == null)
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
        }
        Photon.Pun.PhotonNetwork.OfflineMode = true;
    }
}

/// <summary>The engine stand-in is one world: tests that use it run one at a time.</summary>
[Xunit.CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection { }
