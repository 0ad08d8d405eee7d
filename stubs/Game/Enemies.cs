// Stand-in for the game's enemy framework: setups, the enemy director, the enemy parent with its
// spawn/despawn timers, and the Enemy component with its agent, body, vision, stun and health
// parts. AmountSetup does the game's part in small: from each difficulty pool that has setups it
// picks one whose level condition the run meets, records it in the lists, and counts the total.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>A list of listeners called in the order they were added.</summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (UnityAction call in _calls.ToArray()) call(); }
    }

    public delegate void UnityAction();
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Spawn, Disabled }
    public Status status;
    public List<PrefabRef> spawnObjects = new();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax;
    public int runsPlayed;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new();
    public List<EnemySetup> enemiesDifficulty2 = new();
    public List<EnemySetup> enemiesDifficulty3 = new();
    public List<EnemySetup> enemyList = new();
    public List<EnemySetup> enemyListCurrent = new();
    public int totalAmount;
    /// <summary>Every enemy parent in the level, spawned or waiting to respawn.</summary>
    public List<EnemyParent> enemiesSpawned = new();
    /// <summary>Steam ids of players no enemy can see.</summary>
    public List<string> debugNoVision = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        enemyListCurrent.Clear();
        int done = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        foreach (List<EnemySetup> pool in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            EnemySetup[] open = pool.Where(s => s.status == EnemySetup.Status.Spawn && (!s.levelsCompletedCondition
                || done >= s.levelsCompletedMin && (s.levelsCompletedMax <= 0 || done <= s.levelsCompletedMax))).ToArray();
            if (open.Length == 0) continue;
            EnemySetup pick = open[Random.Range(0, open.Length)];
            enemyList.Add(pick);
            enemyListCurrent.Add(pick);
        }
        totalAmount = enemyList.Count;
    }

    /// <summary>A noise at position: roaming spawned enemies within radius go to investigate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInvestigate(Vector3 position, float radius)
    {
        foreach (EnemyParent parent in enemiesSpawned)
        {
            Enemy enemy = parent != null && parent.Spawned ? parent.Enemy : null;
            if (enemy == null || enemy.CurrentState != EnemyState.Roaming) continue;
            if (Vector3.Distance(enemy.transform.position, position) > radius) continue;
            enemy.CurrentState = EnemyState.Investigate;
            enemy.InvestigatePosition = position;
        }
    }
}

public enum EnemyState { Spawn, Roaming, Investigate, StartChase, Chase, ChaseThinkSeperate, StunWake, Despawn }
public enum EnemyType { Light, Medium, Heavy }

/// <summary>
/// Root of an enemy. Once SetupDone, it spawns when DespawnedTimer runs out (EnableObject on, the
/// enemy in its Spawn state, SpawnedTimer drawn between the min and max), and when SpawnedTimer
/// runs out (unless paused) it sets the enemy to Despawn; the enemy's own logic then calls Despawn.
/// </summary>
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName = "";
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool Spawned;
    public bool SetupDone;
    public bool firstSpawnPointUsed;
    public float SpawnedTimeMin = 60f, SpawnedTimeMax = 120f;
    public float DespawnedTimeMin = 30f, DespawnedTimeMax = 60f;
    public float SpawnedTimer;
    public float DespawnedTimer;
    private float _pause;

    private void Awake()
    {
        if (Enemy == null) Enemy = GetComponentsInChildren<Enemy>(true).FirstOrDefault();
        if (!Spawned && EnableObject != null) EnableObject.SetActive(false);
        if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this))
            EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    private void OnDestroy()
    {
        if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Remove(this);
    }

    private void Update()
    {
        if (!SetupDone) return;
        if (Spawned)
        {
            if (_pause > 0f) { _pause -= Time.deltaTime; return; }
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f && Enemy != null && Enemy.CurrentState != EnemyState.Despawn)
                Enemy.CurrentState = EnemyState.Despawn;
        }
        else
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f) Spawn();
        }
    }

    /// <summary>Keeps the spawned timer from running for the given seconds.</summary>
    public void SpawnedTimerPause(float time) => _pause = Mathf.Max(_pause, time);

    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (EnableObject != null) EnableObject.SetActive(true);
        if (Enemy == null) return;
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.TargetPlayerAvatar = null;
        if (Enemy.Health != null) Enemy.Health.healthCurrent = Enemy.Health.health;
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        if (Enemy != null) Enemy.CurrentState = EnemyState.Despawn;
        if (EnableObject != null) EnableObject.SetActive(false);
    }
}

/// <summary>The enemy itself: its state, chase target and the parts found around it.</summary>
public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public EnemyType Type;
    public PlayerAvatar TargetPlayerAvatar;
    public Vector3 InvestigatePosition;
    public Transform CenterTransform;
    public Transform KillLookAtTransform;
    public Transform CustomValuableSpawnTransform;
    public bool SightingStinger = true;
    public bool EnemyNearMusic = true;
    public bool HasNavMeshAgent, HasRigidbody, HasVision;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyVision Vision;
    public EnemyHealth Health;
    public EnemyStateStunned StateStunned;

    private void Awake()
    {
        if (NavMeshAgent == null) NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        if (Vision == null) Vision = GetComponent<EnemyVision>();
        if (Health == null) Health = GetComponent<EnemyHealth>();
        if (StateStunned == null) StateStunned = GetComponent<EnemyStateStunned>();
        if (Rigidbody == null)
        {
            // The body sits beside the enemy under the same root.
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            Transform root = parent != null ? parent.transform : transform.parent != null ? transform.parent : transform;
            Rigidbody = root.GetComponentsInChildren<EnemyRigidbody>(true).FirstOrDefault();
        }
        HasNavMeshAgent = NavMeshAgent != null;
        HasRigidbody = Rigidbody != null;
        HasVision = Vision != null;
    }

    public bool IsStunned() => StateStunned != null && StateStunned.stunTimer > 0f;

    /// <summary>Chases the player: sets the target and, outside spawning and despawning, the Chase state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        if (playerAvatar == null) return;
        TargetPlayerAvatar = playerAvatar;
        if (CurrentState != EnemyState.Spawn && CurrentState != EnemyState.Despawn) CurrentState = EnemyState.Chase;
    }

    /// <summary>Moves the enemy, its agent and its body to the position at once.</summary>
    public void EnemyTeleported(Vector3 teleportPosition)
    {
        transform.position = teleportPosition;
        if (HasNavMeshAgent && NavMeshAgent != null) NavMeshAgent.Warp(teleportPosition);
        if (HasRigidbody && Rigidbody != null) Rigidbody.Teleport();
    }
}

/// <summary>
/// Wraps the enemy's NavMeshAgent: destinations go to the agent, and Disable, Stop and
/// OverrideAgent hold for the given seconds before the agent returns to its own values.
/// </summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    /// <summary>Turns the enemy toward where the agent moves.</summary>
    public bool updateRotation = true;
    private Vector3 _destination;
    private bool _hasDestination;
    private float _disableTimer, _stopTimer, _overrideTimer;
    private float _overrideSpeed, _overrideAcceleration, _speed, _acceleration;

    private void Awake()
    {
        if (Agent == null) Agent = GetComponent<NavMeshAgent>();
        if (Agent == null) return;
        _speed = Agent.speed;
        _acceleration = Agent.acceleration;
    }

    public Vector3 AgentVelocity => Agent != null ? Agent.velocity : Vector3.zero;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDestination(Vector3 position)
    {
        _destination = position;
        _hasDestination = true;
        if (Agent != null && Agent.enabled) Agent.SetDestination(position);
    }

    public void Disable(float time)
    {
        _disableTimer = time;
        if (Agent != null) Agent.enabled = false;
    }

    public void Enable()
    {
        _disableTimer = 0f;
        if (Agent != null) Agent.enabled = true;
    }

    public void Stop(float time)
    {
        _stopTimer = time;
        if (Agent != null) Agent.isStopped = true;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        _overrideSpeed = speed;
        _overrideAcceleration = acceleration;
        _overrideTimer = time;
    }

    /// <summary>Places the agent at position; keepDestination paths again from there to the last destination.</summary>
    public void Warp(Vector3 position, bool keepDestination = false)
    {
        if (Agent != null) Agent.Warp(position);
        transform.position = position;
        if (keepDestination && _hasDestination && Agent != null && Agent.enabled) Agent.SetDestination(_destination);
    }

    private void Update()
    {
        if (Agent == null) return;
        if (_disableTimer > 0f && (_disableTimer -= Time.deltaTime) <= 0f) Agent.enabled = true;
        if (_stopTimer > 0f && (_stopTimer -= Time.deltaTime) <= 0f) Agent.isStopped = false;
        if (_overrideTimer > 0f)
        {
            _overrideTimer -= Time.deltaTime;
            bool on = _overrideTimer > 0f;
            Agent.speed = on ? _overrideSpeed : _speed;
            Agent.acceleration = on ? _overrideAcceleration : _acceleration;
        }
        Vector3 v = AgentVelocity;
        v.y = 0f;
        if (updateRotation && v.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(v);
    }
}

/// <summary>
/// The enemy's physics body. Each physics step it is pulled toward where it sits relative to the
/// enemy transform, at a speed that OverrideFollowPosition/Rotation raise for a while.
/// </summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Collider playerCollision;
    public Enemy enemy;
    private Vector3 _offset;
    private Quaternion _turn = Quaternion.identity;
    private float _positionSpeed = 10f, _positionSpeedMax = 20f, _rotationSpeed = 10f;
    private float _positionTimer, _rotationTimer, _overridePosition, _overridePositionMax, _overrideRotation;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (enemy == null)
        {
            EnemyParent parent = GetComponentInParent<EnemyParent>();
            enemy = parent != null ? parent.GetComponentsInChildren<Enemy>(true).FirstOrDefault() : null;
        }
        if (enemy == null) return;
        _offset = enemy.transform.InverseTransformPoint(transform.position);
        _turn = Quaternion.Inverse(enemy.transform.rotation) * transform.rotation;
    }

    public Vector3 velocity => rb != null ? rb.linearVelocity : Vector3.zero;

    private Vector3 FollowPosition => enemy.transform.TransformPoint(_offset);
    private Quaternion FollowRotation => enemy.transform.rotation * _turn;

    public void OverrideFollowPosition(float time, float speed, float speedMax)
    {
        _positionTimer = time;
        _overridePosition = speed;
        _overridePositionMax = speedMax;
    }

    public void OverrideFollowRotation(float time, float speed)
    {
        _rotationTimer = time;
        _overrideRotation = speed;
    }

    /// <summary>Puts the body straight back at its place beside the enemy.</summary>
    public void Teleport()
    {
        if (enemy == null) return;
        transform.SetPositionAndRotation(FollowPosition, FollowRotation);
        if (rb == null) return;
        rb.position = transform.position;
        rb.rotation = transform.rotation;
        rb.linearVelocity = Vector3.zero;
    }

    private void FixedUpdate()
    {
        if (enemy == null || rb == null) return;
        bool pos = _positionTimer > 0f, rot = _rotationTimer > 0f;
        _positionTimer -= Time.deltaTime;
        _rotationTimer -= Time.deltaTime;
        float speed = pos ? _overridePosition : _positionSpeed, max = pos ? _overridePositionMax : _positionSpeedMax;
        rb.linearVelocity = Vector3.ClampMagnitude((FollowPosition - rb.position) * speed, max);
        rb.rotation = Quaternion.Slerp(rb.rotation, FollowRotation, Mathf.Clamp01((rot ? _overrideRotation : _rotationSpeed) * Time.deltaTime));
    }

    /// <summary>Touching a player makes the enemy chase them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision other)
    {
        PlayerAvatar player = other.gameObject.transform.GetComponentInParent<PlayerAvatar>();
        if (player != null && enemy != null && enemy.TargetPlayerAvatar != player) enemy.SetChaseTarget(player);
    }
}

/// <summary>Sees players within its range and sets them as the chase target, unless disabled or listed in debugNoVision.</summary>
public class EnemyVision : MonoBehaviour
{
    private Enemy _enemy;
    private float _range = 12f;
    private float _disabled;

    private void Awake() => _enemy = GetComponent<Enemy>();

    public void DisableVision(float time) => _disabled = Mathf.Max(_disabled, time);

    private void Update()
    {
        if (_disabled > 0f) { _disabled -= Time.deltaTime; return; }
        if (_enemy == null || _enemy.IsStunned() || _enemy.CurrentState == EnemyState.Spawn || _enemy.CurrentState == EnemyState.Despawn) return;
        Vector3 eye = _enemy.CenterTransform != null ? _enemy.CenterTransform.position : transform.position;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
            if (player != null && !player.isDisabled && Vector3.Distance(eye, player.transform.position) <= _range)
                VisionTrigger(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(PlayerAvatar player)
    {
        if (player == null || _enemy == null) return;
        if (EnemyDirector.instance != null && EnemyDirector.instance.debugNoVision.Contains(player.steamID)) return;
        if (_enemy.TargetPlayerAvatar != player) _enemy.SetChaseTarget(player);
    }
}

/// <summary>The enemy counts as stunned while stunTimer runs.</summary>
public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    private void Update()
    {
        if (stunTimer > 0f) stunTimer -= Time.deltaTime;
    }
}

/// <summary>Health that Hurt lowers; onHurt runs on every hit and onDeath once health reaches zero.</summary>
public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool spawnValuable = true;
    public bool objectHurt;
    public bool objectHurtStun;
    public Transform meshParent;
    public Vector3 hurtDirection;
    public UnityEvent onHurt = new();
    public UnityEvent onDeath = new();

    private void Awake() => healthCurrent = health;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (healthCurrent <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        hurtDirection = _hurtDirection;
        onHurt.Invoke();
        if (healthCurrent == 0) onDeath.Invoke();
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    /// <summary>Points sampled to tell whether the enemy is on screen.</summary>
    public Transform[] points = new Transform[0];
}

public class EnemyPlayerDistance : MonoBehaviour { }
public class EnemyPlayerRoom : MonoBehaviour { }
