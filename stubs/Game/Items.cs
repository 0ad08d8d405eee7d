// Stand-in for the game's grabbable objects (PhysGrabObject with its timed overrides), valuables,
// items, hurt colliders and explosions. Effects are short-lived objects that draw nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A short-lived object at a spot, standing for a visual effect.</summary>
internal static class Effect
{
    public static GameObject Spawn(string name, Vector3 at, float life = 1f)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        Object.Destroy(go, life);
        return go;
    }
}

/// <summary>
/// A grabbable physics object. Override* calls keep a value and a timer; while a timer runs, the
/// physics step puts mass, gravity and kinematic onto the rigidbody, and restores them after.
/// </summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public Vector3 boundingBox = Vector3.one;
    public bool isPlayer, isCart, isEnemy;
    public List<PhysGrabber> playerGrabbing = new();
    private float _massTimer, _dragTimer, _angularDragTimer, _zeroGravityTimer, _kinematicTimer, _indestructibleTimer;
    private float _mass, _drag, _angularDrag;
    private float? _massBase;
    private bool? _gravityBase, _kinematicBase;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
        isEnemy |= GetComponent<EnemyRigidbody>() != null;
        isPlayer |= GetComponent<PlayerTumble>() != null;
    }

    public Vector3 midPoint => rb != null ? rb.position : transform.position;
    public Vector3 rbVelocity => rb != null ? rb.linearVelocity : Vector3.zero;
    public bool isIndestructible => _indestructibleTimer > 0f;

    public void OverrideMass(float value, float time) { _mass = value; _massTimer = time; }
    public void OverrideDrag(float value, float time) { _drag = value; _dragTimer = time; }
    public void OverrideAngularDrag(float value, float time) { _angularDrag = value; _angularDragTimer = time; }
    public void OverrideZeroGravity(float time) => _zeroGravityTimer = time;
    public void OverrideKinematic(float time) => _kinematicTimer = time;
    public void OverrideIndestructible(float time) => _indestructibleTimer = time;

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb == null) return;
        rb.position = position;
        rb.rotation = rotation;
    }

    public void DestroyPhysGrabObject() => Destroy(gameObject);

    private void FixedUpdate()
    {
        if (rb != null)
        {
            if (_massTimer > 0f) { _massBase ??= rb.mass; rb.mass = _mass; }
            else if (_massBase != null) { rb.mass = _massBase.Value; _massBase = null; }
            if (_zeroGravityTimer > 0f) { _gravityBase ??= rb.useGravity; rb.useGravity = false; }
            else if (_gravityBase != null) { rb.useGravity = _gravityBase.Value; _gravityBase = null; }
            if (_kinematicTimer > 0f) { _kinematicBase ??= rb.isKinematic; rb.isKinematic = true; }
            else if (_kinematicBase != null) { rb.isKinematic = _kinematicBase.Value; _kinematicBase = null; }
        }
        float dt = Time.deltaTime;
        _massTimer -= dt; _dragTimer -= dt; _angularDragTimer -= dt;
        _zeroGravityTimer -= dt; _kinematicTimer -= dt; _indestructibleTimer -= dt;
    }
}

/// <summary>Marks a collider as part of a grabbable object.</summary>
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabHinge : MonoBehaviour { }
public class ItemVehicle : MonoBehaviour { }

/// <summary>Breaks the object: disabled when destroyDisable, else destroyed; effects leave a break effect.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObjectRPC(bool effects)
    {
        if (effects) Effect.Spawn("Break Effect", transform.position);
        if (destroyDisable) gameObject.SetActive(false);
        else Destroy(gameObject);
    }
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped, isEquipping, isUnequipping;
}

/// <summary>Physical settings shared by valuables.</summary>
public class PhysAttribute : ScriptableObject
{
    public float mass = 1f;
}

public class ValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public int dollarValueOverride;
    public ValuableVolume.Type volumeType;
}

/// <summary>A spot in the level where a valuable of its size can be placed.</summary>
public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big }
    public Type VolumeType;
}

/// <summary>
/// Hurts what enters its trigger, each thing once per enabling: players by playerDamage, enemies
/// (other than its enemyHost) by enemyDamage, and grabbable objects that are not indestructible.
/// </summary>
public class HurtCollider : MonoBehaviour
{
    public int playerDamage;
    public int enemyDamage;
    public Enemy enemyHost;
    private readonly HashSet<Object> _hits = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() => _hits.Clear();

    private void OnTriggerStay(Collider other)
    {
        PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>();
        if (player != null) { if (_hits.Add(player)) PlayerHurt(player); return; }
        EnemyRigidbody body = other.GetComponentInParent<EnemyRigidbody>();
        if (body != null && body.enemy != null) { if (_hits.Add(body.enemy)) EnemyHurt(body.enemy); return; }
        PhysGrabObject grab = other.GetComponentInParent<PhysGrabObject>();
        if (grab != null && _hits.Add(grab)) PhysObjectHurt(grab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (_player == null || playerDamage <= 0 || _player.playerHealth == null) return;
        // The enemy that deals it, by its place among the spawned enemies.
        EnemyParent host = enemyHost != null ? enemyHost.GetComponentInParent<EnemyParent>() : null;
        int index = host != null && EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned.IndexOf(host) : -1;
        _player.playerHealth.Hurt(damage: playerDamage, savingGrace: false, enemyIndex: index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PhysObjectHurt(PhysGrabObject physGrabObject)
    {
        if (physGrabObject == null || physGrabObject.isIndestructible || physGrabObject.rb == null) return false;
        Vector3 away = physGrabObject.midPoint - transform.position;
        physGrabObject.rb.linearVelocity += away.normalized * 2f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || _enemy == enemyHost || enemyDamage <= 0 || _enemy.Health == null) return false;
        _enemy.Health.Hurt(enemyDamage, (_enemy.transform.position - transform.position).normalized);
        return true;
    }
}

/// <summary>Spawns explosions.</summary>
public class ParticleScriptExplosion : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage)
    {
        var go = new GameObject("Explosion");
        go.transform.position = position;
        var hurt = new GameObject("Hurt Collider");
        hurt.transform.SetParent(go.transform, false);
        HurtCollider collider = hurt.AddComponent<HurtCollider>();
        collider.playerDamage = damage;
        collider.enemyDamage = enemyDamage;
        ParticlePrefabExplosion explosion = go.AddComponent<ParticlePrefabExplosion>();
        explosion.explosionSize = size;
        explosion.HurtCollider = collider;
        return explosion;
    }
}

/// <summary>
/// One explosion: on its first frame its hurt collider hits every player, enemy and grabbable
/// object within explosionSize; the object is gone a second later.
/// </summary>
public class ParticlePrefabExplosion : MonoBehaviour
{
    public float explosionSize;
    public HurtCollider HurtCollider;

    private void Start()
    {
        Vector3 at = transform.position;
        bool Near(Vector3 p) => Vector3.Distance(p, at) <= explosionSize;
        if (HurtCollider != null)
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                if (player != null && Near(player.transform.position)) HurtCollider.PlayerHurt(player);
            foreach (Enemy enemy in FindObjectsOfType<Enemy>())
                if (Near(enemy.transform.position)) HurtCollider.EnemyHurt(enemy);
            foreach (PhysGrabObject grab in FindObjectsOfType<PhysGrabObject>())
                if (Near(grab.midPoint)) HurtCollider.PhysObjectHurt(grab);
        }
        Destroy(gameObject, 1f);
    }
}
