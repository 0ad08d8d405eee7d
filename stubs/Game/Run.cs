// Stand-in for the game's run state and its helpers (SemiFunc), as far as the plug-in reads them.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public List<EnemySetup> enemiesSpawned = new();

    private void Awake() => instance = this;
}

/// <summary>A prefab the game spawns by reference.</summary>
public class PrefabRef
{
    public GameObject Prefab;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => !PhotonNetwork.OfflineMode;
    public static List<PlayerAvatar> PlayerGetAll() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetAll().FirstOrDefault(p => p.isLocal);
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
}
