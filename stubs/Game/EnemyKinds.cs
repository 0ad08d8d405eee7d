// Stand-in for the specific enemies the plug-in patches or looks for (and a walking kind for the
// host's level): each method does the plain
// work its name says (spawning balloons, jaws, gas, money bags, effects), and effects are
// short-lived objects at the spot that draw nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A walking kind: out of its spawn it roams; while it chases it runs at its target and, when close,
/// bites it through its hurt collider once a second; told to despawn, it goes.
/// </summary>
public class EnemyRunner : MonoBehaviour
{
    /// <summary>Its call, a Sound field as the game's enemies carry theirs.</summary>
    public Sound callSound = new();
    private Enemy _enemy;
    private HurtCollider _bite;
    private float _nextBite;

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _bite = GetComponentInParent<EnemyParent>().GetComponentInChildren<HurtCollider>(true);
    }

    private void Update()
    {
        PlayerAvatar target = _enemy.TargetPlayerAvatar;
        if (_enemy.CurrentState == EnemyState.Spawn) _enemy.CurrentState = EnemyState.Roaming;
        else if (_enemy.CurrentState == EnemyState.Despawn) GetComponentInParent<EnemyParent>().Despawn();
        else if (_enemy.CurrentState == EnemyState.Chase && target != null)
        {
            _enemy.NavMeshAgent.SetDestination(target.transform.position);
            if (_bite == null || Time.time < _nextBite || Vector3.Distance(transform.position, target.transform.position) > 1.5f) return;
            _nextBite = Time.time + 1f;
            _bite.PlayerHurt(target);
        }
    }
}

public class EnemyBang : MonoBehaviour { }
public class EnemyGnome : MonoBehaviour { }

/// <summary>The one director shared by all bang enemies of a level.</summary>
public class EnemyBangDirector : MonoBehaviour
{
    public static EnemyBangDirector instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The one director shared by all gnome enemies of a level.</summary>
public class EnemyGnomeDirector : MonoBehaviour
{
    public static EnemyGnomeDirector instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class EnemyBirthdayBoy : MonoBehaviour
{
    /// <summary>Balloons by the key position they were spawned at.</summary>
    public Dictionary<Vector3, GameObject> balloons = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnBalloonRPC(Vector3 _keyPos)
    {
        var balloon = new GameObject("Balloon");
        balloon.transform.position = _keyPos;
        balloons[_keyPos] = balloon;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BalloonPopEffect(Vector3 _position) => Effect.Spawn("Balloon Pop", _position);
}

/// <summary>
/// Attacks by sending an attaching part at its target, which on arrival puts a jaw on the
/// player's visuals.
/// </summary>
public class EnemySlowMouth : MonoBehaviour
{
    public EnemySlowMouthAttaching enemySlowMouthAttaching;
    private Enemy _enemy;

    private void Awake() => _enemy = GetComponent<Enemy>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateAttack()
    {
        PlayerAvatar target = _enemy != null ? _enemy.TargetPlayerAvatar : null;
        if (enemySlowMouthAttaching != null || target == null) return;
        var leap = new GameObject("Slow Mouth Attaching");
        leap.transform.position = transform.position;
        enemySlowMouthAttaching = leap.AddComponent<EnemySlowMouthAttaching>();
        enemySlowMouthAttaching.enemySlowMouth = this;
        enemySlowMouthAttaching.targetPlayerAvatar = target;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayerJaw(PlayerAvatar _targetPlayerAvatar)
    {
        if (_targetPlayerAvatar == null || _targetPlayerAvatar.playerAvatarVisuals == null) return;
        var jaw = new GameObject("Slow Mouth Jaw");
        jaw.transform.SetParent(_targetPlayerAvatar.playerAvatarVisuals.transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDeathParticles() => Effect.Spawn("Slow Mouth Death", transform.position);
}

/// <summary>Flies to its target player; on reaching them the jaw is spawned and it is gone.</summary>
public class EnemySlowMouthAttaching : MonoBehaviour
{
    public EnemySlowMouth enemySlowMouth;
    public PlayerAvatar targetPlayerAvatar;
    private float _speed = 6f;

    private void Update()
    {
        if (targetPlayerAvatar == null || enemySlowMouth == null) { Destroy(gameObject); return; }
        Vector3 to = targetPlayerAvatar.transform.position + Vector3.up;
        Vector3 step = to - transform.position;
        if (step.magnitude > 0.3f) { transform.position += Vector3.ClampMagnitude(step, _speed * Time.deltaTime); return; }
        enemySlowMouth.SpawnPlayerJaw(targetPlayerAvatar);
        enemySlowMouth.enemySlowMouthAttaching = null;
        Destroy(gameObject);
    }
}

/// <summary>Holds health stolen from its target; on death the target gets it back.</summary>
public class EnemyTick : MonoBehaviour
{
    public int stolenHealth;
    private Enemy _enemy;

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        if (_enemy != null && _enemy.Health != null) _enemy.Health.onDeath.AddListener(OnDeath);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        PlayerAvatar target = _enemy != null ? _enemy.TargetPlayerAvatar : null;
        if (stolenHealth > 0 && target != null && target.playerHealth != null) target.playerHealth.Heal(stolenHealth, true);
        stolenHealth = 0;
    }
}

/// <summary>Fetches the nearest loose valuable and throws it ahead of itself.</summary>
public class EnemyValuableThrower : MonoBehaviour
{
    public enum State { Idle, GetValuable, Throw }
    public State currentState;
    private Enemy _enemy;
    private PhysGrabObject _valuable;

    private void Awake() => _enemy = GetComponent<Enemy>();

    public void UpdateState(State _state) => currentState = _state;

    private void Update()
    {
        if (currentState == State.GetValuable) StateGetValuable();
        else if (currentState == State.Throw) StateThrow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateGetValuable()
    {
        _valuable = FindObjectsOfType<ValuableObject>().Select(v => v.GetComponent<PhysGrabObject>())
            .Where(p => p != null && p.playerGrabbing.Count == 0)
            .OrderBy(p => Vector3.Distance(p.midPoint, transform.position)).FirstOrDefault();
        if (_valuable == null) { UpdateState(State.Idle); return; }
        if (Vector3.Distance(_valuable.midPoint, transform.position) < 1.5f) UpdateState(State.Throw);
        else if (_enemy != null && _enemy.HasNavMeshAgent) _enemy.NavMeshAgent.SetDestination(_valuable.midPoint);
    }

    private void StateThrow()
    {
        if (_valuable != null && _valuable.rb != null) _valuable.rb.linearVelocity = transform.forward * 8f + Vector3.up * 3f;
        _valuable = null;
        UpdateState(State.Idle);
    }
}

/// <summary>Shoots a cloud of gas that hurts players in front of it.</summary>
public class EnemyHeartHugger : MonoBehaviour
{
    private int _gasDamage = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGasLogic()
    {
        GameObject gas = Effect.Spawn("Heart Hugger Gas", transform.position + transform.forward, 3f);
        gas.AddComponent<HurtCollider>().playerDamage = _gasDamage;
    }
}

/// <summary>Drops a money bag valuable.</summary>
public class EnemySpinny : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMoneyBag()
    {
        var bag = new GameObject("Money Bag");
        bag.transform.position = transform.position + Vector3.up;
        bag.AddComponent<PhysGrabObject>();
        bag.AddComponent<ValuableObject>();
    }
}

/// <summary>Leaves an infection that hurts players touching it.</summary>
public class EnemyVirus : MonoBehaviour
{
    private int _infectionDamage = 5;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnInfection()
    {
        GameObject infection = Effect.Spawn("Virus Infection", transform.position, 10f);
        infection.AddComponent<HurtCollider>().playerDamage = _infectionDamage;
    }
}

public class EnemyFloaterHalloween : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PumpkinPlay() => Effect.Spawn("Pumpkin", transform.position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CandyBitsPlay() => Effect.Spawn("Candy Bits", transform.position);
}

public class EnemySnatcher : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpParticlesPlay() => Effect.Spawn("Snatcher Jump", transform.position);
}
