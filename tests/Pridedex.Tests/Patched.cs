using System.Linq;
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
        // Between levels the game goes through the shop, where the plug-in lets go of the last level.
        if (RunManager.instance != null && RunManager.instance.levelCurrent != null)
        {
            RunManager.instance.levelCurrent.kind = Level.Kind.Shop;
            Engine.Tick(1f / 60f);
        }
        Engine.LoadScene();
        if (Plugin == null)
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<Plugin>();
        }
        Photon.Pun.PhotonNetwork.OfflineMode = true;
    }

    /// <summary>A new level of the host's world (World.StartRun), what it picks and places decided by the seed.</summary>
    public static void StartLevel(int seed)
    {
        Fresh();
        Random.InitState(seed);
        World.StartRun(1);
    }

    /// <summary>The level's stock enemy, spawned, and its place among the spawned enemies.</summary>
    public static EnemyParent Stock(out int index)
    {
        EnemyParent stock = EnemyDirector.instance.enemiesSpawned.First(p => p.enemyName.StartsWith("Enemy - Stock"));
        if (!stock.Spawned) stock.Spawn();
        index = EnemyDirector.instance.enemiesSpawned.IndexOf(stock);
        return stock;
    }

    /// <summary>Runs the engine for that many seconds at 60 frames a second, calling each with the frame number.</summary>
    public static void Run(float seconds, System.Action<int> each = null)
    {
        for (int f = 0; f < seconds * 60f; f++)
        {
            Engine.Tick(1f / 60f);
            each?.Invoke(f);
        }
    }

    /// <summary>Turns the local player's view onto the point at once.</summary>
    public static void LookAt(Vector3 point) =>
        CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(point - Camera.main.transform.position), true);

    /// <summary>The contents of the events sent since that count, those that are arrays.</summary>
    public static System.Collections.Generic.List<object[]> SentSince(int sent) =>
        Photon.Pun.PhotonNetwork.Sent.Skip(sent).Select(e => e.Content as object[]).Where(d => d != null).ToList();
}

/// <summary>The engine stand-in is one world: tests that use it run one at a time.</summary>
[Xunit.CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection { }
