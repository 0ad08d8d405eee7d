/*
 * Builds one custom enemy prefab per session and lets the host spawn it. EnsureBuilt picks a stock
 * enemy with FindSource, then Build clones it through Template, averages spawn timers with
 * TierTimers, adds the visual and AI components and registers the network prefab. Spawn calls
 * EnsureBuilt lazily, so the first host spawn can trigger the build. The static fields keep the
 * registered prefab, a failure latch and an inactive holder object. Template also sets BodyOffset,
 * BodyYaw and AgentTypeId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace Pridedex.Entity;

internal static class EntityEnemy
{
    public const string PrefabId = "sch/Enemy - Visitor";
    public const float Height = 2.5f;
    public const float Radius = 0.42f;

    /// <summary>
    /// Non-null only after RegisterNetworkPrefab has returned at the end of Build; Ready and
    /// EnsureBuilt both test it.
    /// </summary>
    private static PrefabRef _ref;
    /// <summary>
    /// Once set, EnsureBuilt returns false for the rest of the process without trying again,
    /// because the field is static and never cleared.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Inactive parent that survives scene loads, so clones placed under it stay dormant and
    /// persist between levels.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// Earlier names rank higher in FindSource: the score is 100 minus the index, so "Robe" gives
    /// 100 and "Bowtie" gives 94.
    /// </summary>
    private static readonly string[] Preferred =
        { "Robe", "Hunter", "Runner", "Thin", "Tumbler", "Animal", "Bowtie" };

    public static bool Ready => _ref != null;

    internal static Vector3 BodyOffset { get; private set; }

    internal static float BodyYaw { get; private set; }

    /// <summary>
    /// Returns false without latching while the director or run manager is missing or assets are
    /// not loaded, so a later call can retry. Failure is latched only when no source is found or
    /// building throws.
    /// </summary>
    public static bool EnsureBuilt()
    {
        if (_ref != null)
            return true;
        if (_failed || EnemyDirector.instance == null || RunManager.instance == null)
            return false;
        if (!EntityAssets.EnsureLoaded())
            return false;

        try
        {
            var source = FindSource(out var name);
            if (source == null)
            {
                _failed = true;
                return false;
            }

            Build(source);
        }
        catch (Exception)
        {
            _failed = true;
        }

        // An exception thrown before registration leaves _ref null, so this reports false.
        return _ref != null;
    }

    /// <summary>
    /// Mean spawn/despawn timers over the given roster, with fixed fallbacks
    /// when no usable enemy is found.
    /// </summary>
    internal static void TierTimers(List<EnemySetup> list, out float spawnMin,
        out float spawnMax, out float despMin, out float despMax)
    {
        // Running sums of the four timer fields, with n counting the prefabs that contributed.
        float sn = 0f, sx = 0f, dn = 0f, dx = 0f;
        int n = 0;
        if (list != null)
        {
            foreach (var setup in list)
            {
                if (setup == null || setup.spawnObjects == null)
                    continue;
                foreach (var pref in setup.spawnObjects)
                {
                    GameObject go;
                    try
                    {
                        // A prefab reference whose getter throws is skipped rather than aborting
                        // the average.
                        go = pref.Prefab;
                    }
                    catch
                    {
                        continue;
                    }

                    var parent = go != null ? go.GetComponent<EnemyParent>() : null;
                    // Prefabs without an EnemyParent, or whose spawned or despawned maximum is
                    // zero or less, do not count toward the mean.
                    if (parent == null || parent.SpawnedTimeMax <= 0f || parent.DespawnedTimeMax <= 0f)
                        continue;
                    sn += parent.SpawnedTimeMin;
                    sx += parent.SpawnedTimeMax;
                    dn += parent.DespawnedTimeMin;
                    dx += parent.DespawnedTimeMax;
                    n++;
                }
            }
        }

        // Example: two usable enemies with SpawnedTimeMin 200 and 280 give spawnMin 240. A null or
        // empty list, or one with no usable entries, takes the fixed values below.
        if (n > 0)
        {
            spawnMin = sn / n;
            spawnMax = sx / n;
            despMin = dn / n;
            despMax = dx / n;
        }
        else
        {
            spawnMin = 240f;
            spawnMax = 300f;
            despMin = 120f;
            despMax = 180f;
        }
    }

    /// <summary>
    /// Reads EnemyDirector.instance without a null check; EnsureBuilt checks it before calling.
    /// Gathers setups from all three difficulty tiers and drops duplicates with Distinct.
    /// </summary>
    internal static GameObject FindSource(out string name)
    {
        name = null;
        var director = EnemyDirector.instance;
        var setups = new List<EnemySetup>();
        foreach (var tier in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2,
            director.enemiesDifficulty3 })
        {
            if (tier != null)
                setups.AddRange(tier.Where(s => s != null));
        }

        GameObject best = null;
        // Starting below any real score means the first valid candidate is taken even if no
        // preferred name matches (score 0).
        var bestScore = int.MinValue;
        foreach (var setup in setups.Distinct())
        {
            // Only setups that spawn exactly one object are considered.
            if (setup.spawnObjects == null || setup.spawnObjects.Count != 1)
                continue;
            GameObject go;
            try
            {
                go = setup.spawnObjects[0].Prefab;
            }
            catch
            {
                continue;
            }

            if (go == null || go.GetComponent<EnemyParent>() == null)
                continue;
            var enemy = go.GetComponentInChildren<Enemy>(true);
            // Template and Build later use the rigidbody, both agent components, the health
            // component and EnableObject without null checks, so candidates lacking any of them
            // are rejected here.
            if (enemy == null || enemy.GetComponent<EnemyNavMeshAgent>() == null ||
                enemy.GetComponent<NavMeshAgent>() == null ||
                enemy.GetComponent<EnemyHealth>() == null ||
                enemy.GetComponent<EnemyStateStunned>() == null ||
                go.GetComponentInChildren<EnemyRigidbody>(true) == null ||
                go.GetComponent<EnemyParent>().EnableObject == null)
                continue;

            var score = 0;
            for (var i = 0; i < Preferred.Length; i++)
            {
                // Case-insensitive substring test. The first matching entry decides the score,
                // e.g. a name containing "Runner" scores 98.
                if (go.name.IndexOf(Preferred[i], StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                score = 100 - i;
                break;
            }

            // A strict comparison keeps the first candidate met when scores tie.
            if (score > bestScore)
            {
                bestScore = score;
                best = go;
                name = go.name;
            }
        }

        return best;
    }

    /// <summary>
    /// Matched on the simple type name only, so a type from any namespace with one of these names
    /// is kept.
    /// </summary>
    private static readonly HashSet<string> KeepTypes = new()
    {
        "Enemy", "EnemyParent", "EnemyNavMeshAgent", "EnemyRigidbody",
        "EnemyHealth", "EnemyStateStunned", "EnemyStateSpawn", "EnemyStateDespawn",
        "EnemyGrounded", "RoomVolumeCheck", "NotValuableObject",
        "EnemyPlayerDistance", "EnemyOnScreen", "EnemyPlayerRoom",
        "NavMeshAgent", "Rigidbody", "AudioSource",
        "PhysGrabObject", "PhysGrabObjectImpactDetector"
    };

    internal struct Spec
    {
        public string Name;
        public float Height;
        public float Radius;
        public int Health;
        public EnemyParent.Difficulty Difficulty;
    }

    private static bool Keep(Component c)
    {
        if (c is Transform)
            return true;
        var type = c.GetType();
        if (KeepTypes.Contains(type.Name))
            return true;
        // Photon types such as PhotonView survive so the clone stays networked.
        return type.Namespace != null && type.Namespace.StartsWith("Photon");
    }

    private static void Build(GameObject source)
    {
        var spec = new Spec
        {
            Name = "Visitor",
            Height = Height,
            Radius = Radius,
            Health = 40,
            Difficulty = EnemyParent.Difficulty.Difficulty3
        };

        EnemyParent parent;
        Enemy enemy;
        Vector3 feet;
        // Template must run first because the timer call below writes straight into the clone's
        // EnemyParent fields.
        var template = Template(source, spec, out parent, out enemy, out feet);

        // The timers are averaged over the difficulty-3 roster, which matches the spec's
        // difficulty.
        TierTimers(EnemyDirector.instance != null ? EnemyDirector.instance.enemiesDifficulty3 : null,
            out parent.SpawnedTimeMin, out parent.SpawnedTimeMax,
            out parent.DespawnedTimeMin, out parent.DespawnedTimeMax);
        // Read from the clone's agent, which keeps the source enemy's agent type.
        AgentTypeId = enemy.GetComponent<NavMeshAgent>().agentTypeID;

        // Visual goes under the root's EnableObject, placed at the enemy's feet.
        var visualParent = new GameObject("Entity Visual");
        visualParent.transform.SetParent(parent.EnableObject.transform, false);
        visualParent.transform.position = feet;
        visualParent.AddComponent<EntityVisual>();

        enemy.gameObject.AddComponent<EntityAI>();

        // Registration comes last, so _ref is set only after every earlier step has succeeded.
        _ref = NetworkPrefabs.RegisterNetworkPrefab(PrefabId, template);
    }

    /// <summary>
    /// Strip the clone into a dormant enemy: joints, colliders and game
    /// MonoBehaviours removed, body colliders rebuilt. Returns the root; the
    /// enemy's offset from the rigidbody lands in BodyOffset.
    /// </summary>
    internal static GameObject Template(GameObject source, Spec spec,
        out EnemyParent parent, out Enemy enemy, out Vector3 feet)
    {
        // The holder is inactive, so the clone made under it does not run Awake or OnEnable while
        // it is being stripped.
        if (_holder == null)
        {
            _holder = new GameObject("sch_EnemyTemplates");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        var template = UnityEngine.Object.Instantiate(source, _holder.transform);
        template.name = "Enemy - " + spec.Name;
        parent = template.GetComponent<EnemyParent>();
        enemy = template.GetComponentInChildren<Enemy>(true);
        var rb = template.GetComponentInChildren<EnemyRigidbody>(true);
        var rbT = rb.transform;
        // Converts world points into the rigidbody's local space for the collider centers set
        // below.
        Vector3 Local(Vector3 world) => rbT.InverseTransformPoint(world);
        // The layer is read now because the existing player collision collider is destroyed in the
        // sweep.
        var playerLayer = rb.playerCollision != null
            ? rb.playerCollision.gameObject.layer
            : rbT.gameObject.layer;

        // The sweep repeats so that a component which could not be removed while another still
        // depended on it can go in a later pass. Reversing the order handles later components and
        // deeper children first.
        for (var pass = 0; pass < 4; pass++)
        {
            foreach (var comp in template.GetComponentsInChildren<Component>(true).Reverse())
            {
                if (comp == null)
                    continue;
                // Every joint and collider goes, including those on kept objects; the body
                // colliders are rebuilt further down.
                if (comp is Joint)
                {
                    UnityEngine.Object.DestroyImmediate(comp);
                }
                else if (comp is Collider)
                {
                    UnityEngine.Object.DestroyImmediate(comp);
                }
                else if (comp is Rigidbody && comp.transform != rbT)
                {
                    UnityEngine.Object.DestroyImmediate(comp);
                }
                else if (!Keep(comp))
                {
                    try
                    {
                        UnityEngine.Object.DestroyImmediate(comp);
                    }
                    catch { }
                }
            }
        }

        foreach (var audio in template.GetComponentsInChildren<AudioSource>(true))
        {
            // Audio copied from the source must not play on its own when the prefab spawns.
            audio.playOnAwake = false;
            audio.Stop();
        }

        foreach (var pv in template.GetComponentsInChildren<PhotonView>(true))
        {
            // Entries for observed components destroyed in the sweep are now null and are removed
            // from the list.
            pv.ObservedComponents?.RemoveAll(c => c == null);
        }

        // If any of the three player-tracking components was stripped, the sighting stinger and
        // near-enemy music are turned off.
        if (enemy.GetComponent<EnemyPlayerDistance>() == null ||
            enemy.GetComponent<EnemyOnScreen>() == null ||
            enemy.GetComponent<EnemyPlayerRoom>() == null)
        {
            enemy.SightingStinger = false;
            enemy.EnemyNearMusic = false;
        }

        parent.enemyName = spec.Name;
        parent.enemyNameLocalized = null;
        parent.difficulty = spec.Difficulty;
        enemy.Type = EnemyType.Heavy;

        var health = enemy.GetComponent<EnemyHealth>();
        // Clamped to at least 1; the spec's 40 passes through unchanged.
        health.health = Mathf.Max(1, spec.Health);
        health.meshParent = null;
        health.objectHurt = true;
        health.objectHurtStun = true;
        health.spawnValuable = true;

        var agent = enemy.GetComponent<NavMeshAgent>();
        agent.radius = 0.45f;
        agent.height = spec.Height;
        agent.speed = 1.6f;
        agent.acceleration = 14f;
        agent.angularSpeed = 600f;
        agent.stoppingDistance = 0.2f;
        agent.updateRotation = false; // the visual owns facing
        agent.baseOffset = 0f;
        enemy.GetComponent<EnemyNavMeshAgent>().updateRotation = false;

        // Measured after stripping. BodyOffset stores where the enemy sits relative to the
        // rigidbody, and BodyYaw stores the rigidbody's yaw.
        feet = enemy.transform.position;
        var center = feet;
        BodyOffset = feet - rbT.position;
        BodyYaw = rbT.eulerAngles.y;

        // Dividing by lossy scale keeps the collider's world size equal to the spec; the 0.01
        // floor prevents division by zero.
        var lossy = Mathf.Max(0.01f, rbT.lossyScale.y);
        var scale = Mathf.Max(0.01f, rbT.lossyScale.x);

        var bodyGo = new GameObject("Entity Body") { layer = rbT.gameObject.layer };
        bodyGo.transform.SetParent(rbT, false);
        var body = bodyGo.AddComponent<CapsuleCollider>();
        body.direction = 1;
        // With Height 2.5 and scale 1 the capsule is 2.35 tall. Its center sits 1.275 above the
        // feet, so it spans 0.1 to 2.45.
        body.height = (spec.Height - 0.15f) / lossy;
        body.radius = spec.Radius / scale;
        body.center = Local(center + Vector3.up * (0.1f + (spec.Height - 0.15f) * 0.5f));
        bodyGo.AddComponent<PhysGrabObjectCollider>();

        var playerGo = new GameObject("Entity PlayerCollision") { layer = playerLayer };
        playerGo.transform.SetParent(rbT, false);
        var hit = playerGo.AddComponent<CapsuleCollider>();
        hit.direction = 1;
        hit.height = body.height;
        // Same capsule as the body but with a 5% wider radius (0.441 at scale 1). It replaces the
        // destroyed player collision collider on the rigidbody.
        hit.radius = body.radius * 1.05f;
        hit.center = body.center;
        rb.playerCollision = hit;
        playerGo.AddComponent<PhysGrabObjectCollider>();

        var centerT = new GameObject("Entity Center").transform;
        centerT.SetParent(rbT, false);
        // The center sits at 54% of height (1.35 above the feet) and the head at 90% (2.25).
        centerT.position = center + Vector3.up * (spec.Height * 0.54f);
        enemy.CenterTransform = centerT;

        var headT = new GameObject("Entity Head").transform;
        headT.SetParent(rbT, false);
        headT.position = center + Vector3.up * (spec.Height * 0.9f);
        enemy.KillLookAtTransform = headT;
        enemy.CustomValuableSpawnTransform = centerT;

        var onScreen = enemy.GetComponent<EnemyOnScreen>();
        // On-screen checks sample the new center and head points.
        if (onScreen != null)
            onScreen.points = new[] { centerT, headT };

        return template;
    }

    public static EnemyParent Spawn(Vector3 pos, Quaternion rot)
    {
        // Only the master client or a singleplayer game spawns; everywhere else this returns null
        // without building.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
            return null;
        if (!EnsureBuilt())
            return null;
        var go = NetworkPrefabs.SpawnNetworkPrefab(_ref, pos, rot);
        if (go == null)
            return null;
        var parent = go.GetComponent<EnemyParent>();
        if (parent == null)
            return null;
        // Set directly because the object comes from SpawnNetworkPrefab.
        parent.SetupDone = true;
        parent.firstSpawnPointUsed = true;
        var enemy = go.GetComponentInChildren<Enemy>();
        // Teleports the enemy to the spawn position once spawning has finished.
        if (enemy != null)
            enemy.EnemyTeleported(pos);
        return parent;
    }

    /// <summary>NavMesh agentTypeID resolved from a stock enemy's agent.</summary>
    public static int AgentTypeId { get; private set; } = -1;
}
