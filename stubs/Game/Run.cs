// Stand-in for the game's run state and its helpers (SemiFunc), input keys, the asset manager's
// shared curves and the audio manager, as far as the plug-in reads them. Input comes from the host:
// it fills SemiFunc.Held (keys held) and SemiFunc.Pressed (keys that went down this frame) before
// each Engine.Tick.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public List<EnemySetup> enemiesSpawned = new();
    /// <summary>The level being played (or the lobby, shop or menu the run is in).</summary>
    public Level levelCurrent;

    private void Awake() => instance = this;
}

/// <summary>A prefab the game spawns by reference.</summary>
public class PrefabRef
{
    public GameObject Prefab;
}

/// <summary>The game's input actions; the host reports them through SemiFunc.Held and SemiFunc.Pressed.</summary>
public enum InputKey { Forward, Back, Left, Right, Jump, Crouch, Grab }

/// <summary>Shared assets; the impact curve eases hit reactions.</summary>
public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public AnimationCurve animationCurveImpact;

    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public UnityEngine.Audio.AudioMixerGroup SoundMasterGroup;
    /// <summary>Time of the last restart of the looping-sound distance checks (after a teleport).</summary>
    public float audioLoopDistancesRestartedAt = -1f;

    private void Awake() => instance = this;

    /// <summary>Looping sounds re-measure their distance to the listener now instead of at the next check.</summary>
    public void RestartAudioLoopDistances() => audioLoopDistancesRestartedAt = Time.time;
}

/// <summary>
/// A set of clips a behaviour plays. Play starts a one-shot at a point on a new object that is
/// destroyed once the clip ends; PlayLoop starts or stops the clip on Source.
/// </summary>
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public AudioSource Source;
    public float Volume = 1f;
    public float Pitch = 1f;

    private AudioClip Pick()
    {
        AudioClip[] usable = (Sounds ?? new AudioClip[0]).Where(c => c != null).ToArray();
        return usable.Length == 0 ? null : usable[Random.Range(0, usable.Length)];
    }

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f)
    {
        AudioClip clip = Pick();
        if (clip == null) return null;
        GameObject go = new("Sound " + clip.name);
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = Volume * volumeMultiplier;
        source.pitch = Pitch;
        source.spatialBlend = 1f;
        if (AudioManager.instance != null) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        source.Play();
        Object.Destroy(go, clip.length / Mathf.Max(0.01f, Mathf.Abs(Pitch)));
        return source;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlayLoop(bool playing)
    {
        if (Source == null) return;
        if (playing && !Source.isPlaying)
        {
            Source.clip = Source.clip != null ? Source.clip : Pick();
            if (Source.clip == null) return;
            Source.loop = true;
            Source.volume = Volume;
            Source.pitch = Pitch;
            Source.Play();
        }
        else if (!playing && Source.isPlaying) Source.Stop();
    }
}

public static class SemiFunc
{
    /// <summary>Keys the host holds down this frame.</summary>
    public static readonly HashSet<InputKey> Held = new();
    /// <summary>Keys the host pressed this frame (went down since the last frame).</summary>
    public static readonly HashSet<InputKey> Pressed = new();

    public static bool IsMultiplayer() => !PhotonNetwork.OfflineMode;
    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

    /// <summary>The game director's player list (which scoped code may narrow), else every avatar.</summary>
    public static List<PlayerAvatar> PlayerGetAll() =>
        GameDirector.instance != null ? GameDirector.instance.PlayerList : Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static PlayerAvatar PlayerAvatarLocal() => PlayerGetAll().FirstOrDefault(p => p != null && p.isLocal);
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) =>
        PlayerGetAll().FirstOrDefault(p => p != null && p.steamID == steamID);

    /// <summary>True while the run is in a playable level, not the lobby, shop or menu.</summary>
    public static bool RunIsLevel() =>
        RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent.kind == Level.Kind.Level;
    public static bool LevelGenDone() => LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

    public static bool InputDown(InputKey key) => Pressed.Contains(key);
    public static bool InputHold(InputKey key) => Held.Contains(key);

    /// <summary>A random level point between minDistance and maxDistance from position, or null.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        LevelPoint[] fit = Object.FindObjectsOfType<LevelPoint>().Where(p =>
        {
            float d = Vector3.Distance(p.transform.position, position);
            return d >= minDistance && d <= maxDistance;
        }).ToArray();
        return fit.Length == 0 ? null : fit[Random.Range(0, fit.Length)];
    }

    /// <summary>
    /// A random level point whose nearest living player is between minDistance and maxDistance
    /// away (measured from position when no player lives); points in the truck only if allowed.
    /// </summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool truckAllowed)
    {
        LevelPoint[] fit = Object.FindObjectsOfType<LevelPoint>().Where(p =>
        {
            if (!truckAllowed && p.Room != null && p.Room.Truck) return false;
            float d = NearestPlayerDistance(p.transform.position, position);
            return d >= minDistance && d <= maxDistance;
        }).ToArray();
        return fit.Length == 0 ? null : fit[Random.Range(0, fit.Length)];
    }

    private static float NearestPlayerDistance(Vector3 point, Vector3 fallback)
    {
        List<Vector3> at = PlayerGetAll().Where(p => p != null && !p.isDisabled).Select(p => p.transform.position).ToList();
        if (at.Count == 0) at.Add(fallback);
        return at.Min(p => Vector3.Distance(p, point));
    }

    /// <summary>
    /// Places a spawning enemy at the level point farthest from every living player; false when
    /// the level has no point yet (the caller tries again later).
    /// </summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        if (enemy == null) return false;
        LevelPoint best = Object.FindObjectsOfType<LevelPoint>()
            .Where(p => p.Room == null || !p.Room.Truck)
            .OrderByDescending(p => NearestPlayerDistance(p.transform.position, enemy.transform.position))
            .FirstOrDefault();
        if (best == null) return false;
        enemy.transform.position = best.transform.position;
        return true;
    }

    /// <summary>
    /// The velocity change that brings a body from startPosition to targetPosition within one
    /// physics step, its target speed capped at maxSpeed.
    /// </summary>
    public static Vector3 PhysFollowPosition(Vector3 startPosition, Vector3 targetPosition, Vector3 velocity, float maxSpeed)
    {
        Vector3 want = Vector3.ClampMagnitude((targetPosition - startPosition) / Time.fixedDeltaTime, maxSpeed);
        return want - velocity;
    }

    /// <summary>
    /// The angular velocity change (radians per second) that turns transform to targetRotation
    /// within one physics step, scaled by strength.
    /// </summary>
    public static Vector3 PhysFollowRotation(Transform transform, Quaternion targetRotation, Rigidbody rb, float strength)
    {
        Quaternion d = targetRotation * Quaternion.Inverse(transform.rotation);
        if (d.w < 0f) d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
        Vector3 axis = new(d.x, d.y, d.z);
        float sin = axis.magnitude;
        Vector3 turn = sin < 1e-6f ? Vector3.zero : axis / sin * (2f * Mathf.Atan2(sin, d.w));
        return turn / Time.fixedDeltaTime * strength - rb.angularVelocity;
    }

    /// <summary>Layers that block sight: the level geometry.</summary>
    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
}

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>A curve through its keys, interpolated linearly between them and held past the ends.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        public float Evaluate(float time)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }
}
