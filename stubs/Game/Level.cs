// Stand-in for the game's level side: the game director with its player list, the level and its
// generator, rooms, level points, module pieces, extraction points, the environment (fog) and the
// round's haul list.
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    /// <summary>Every player in the game; avatars join it when they start.</summary>
    public List<PlayerAvatar> PlayerList = new();
    /// <summary>This client's gameplay camera.</summary>
    public Camera MainCamera;

    private void Awake()
    {
        instance = this;
        foreach (PlayerAvatar p in FindObjectsOfType<PlayerAvatar>())
            if (!PlayerList.Contains(p)) PlayerList.Add(p);
    }
}

/// <summary>A place in the run: a playable level, or the lobby, shop or menu between them.</summary>
public class Level : ScriptableObject
{
    public enum Kind { Level, Lobby, Shop, Menu }
    public Kind kind;
    public List<LevelValuables> ValuablePresets = new();
}

/// <summary>The valuables a level can spawn, by size.</summary>
public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new();
    public List<PrefabRef> small = new();
    public List<PrefabRef> medium = new();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    /// <summary>Set once the level is built.</summary>
    public bool Generated;
    /// <summary>Root of the level's geometry.</summary>
    public GameObject LevelParent;
    /// <summary>Time of the last restart of the particle distance checks (after a teleport).</summary>
    public float particleDistancesRestartedAt = -1f;

    private void Awake() => Instance = this;

    /// <summary>Distance-culled particles re-measure their distance now instead of at the next check.</summary>
    public void RestartParticleDistances() => particleDistancesRestartedAt = Time.time;
}

/// <summary>A navigation point of the level, in a room.</summary>
public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
}

/// <summary>A piece of a modular level; its rooms share it.</summary>
public class Module : MonoBehaviour { }

/// <summary>A room's volume (its colliders), and whether it is the truck or an extraction room.</summary>
public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
    public Module Module;
}

public class ExtractionPoint : MonoBehaviour { }
public class ModuleBlockObject : MonoBehaviour { }
public class ModuleConnectObject : MonoBehaviour { }
public class CustomConnectionObject : MonoBehaviour { }

public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;
    public Color FogColor = new(0f, 0f, 0f);

    private void Awake() => Instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    /// <summary>The valuables counted toward the round's haul.</summary>
    public List<GameObject> dollarHaulList = new();

    private void Awake() => instance = this;
}
