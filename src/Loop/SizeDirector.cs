/*
 * Shrinks players, loose physics objects and enemies according to the field, and on the host
 * sometimes spawns the loop item once per generated level. Update handles spawning and, every 0.4
 * s while the field is active, registers new objects into three dictionaries. LateUpdate then
 * moves each entry's size toward the field value at its position and drops entries that are
 * destroyed or report they are done. FixedUpdate, on the host only, holds shrunk rigidbodies
 * against the floor. Leaving the level restores every entry and resets the shared Reach, LocalBody
 * and Lens state.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Pridedex.Loop
{
    /// <summary>
    /// The high execution order makes this component's Update, LateUpdate and FixedUpdate run after
    /// components with lower order, so its scaling is written after theirs each frame.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    internal class SizeDirector : MonoBehaviour
    {
        /// <summary>
        /// Chance that a newly seen level gets a spawn; it is rolled once per LevelGenerator
        /// instance, on the host.
        /// </summary>
        private const float Chance = 0.25f;
        /// <summary>
        /// Size state for every known player, read through SizeOf; players are added whether or not
        /// they are in the field.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, Shrunk> _players = new Dictionary<PlayerAvatar, Shrunk>();
        private readonly Dictionary<PhysGrabObject, Body> _items = new Dictionary<PhysGrabObject, Body>();
        private readonly Dictionary<EnemyParent, Beast> _beasts = new Dictionary<EnemyParent, Beast>();
        /// <summary>
        /// The three gone lists collect dead keys during enumeration, because a dictionary cannot
        /// be changed while it is being enumerated; they are reused to avoid allocating each frame.
        /// </summary>
        private readonly List<PhysGrabObject> _goneItems = new List<PhysGrabObject>();
        private readonly List<EnemyParent> _goneBeasts = new List<EnemyParent>();
        private readonly List<PlayerAvatar> _gonePlayers = new List<PlayerAvatar>();
        /// <summary>
        /// Floor holders for tumbling player bodies, created lazily in FixedUpdate and kept apart
        /// from the players' Shrunk state.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, Floor> _tumbles = new Dictionary<PlayerAvatar, Floor>();
        /// <summary>
        /// The most recently awakened director, used by the static SizeOf.
        /// </summary>
        private static SizeDirector _instance;
        private float _nextScan;
        /// <summary>
        /// Time at which the spawn is due; -1 means no spawn is pending for the current level.
        /// </summary>
        private float _spawnAt;
        /// <summary>
        /// The level generator last seen; a different instance means a new level, so the spawn roll
        /// is repeated.
        /// </summary>
        private LevelGenerator _level;

        private void Awake()
        {
            _instance = this;
            // Lifts sits on the same object so its early Update can undo the visual raises made by
            // Beast.Stand in the previous frame.
            gameObject.AddComponent<Lifts>();
        }

        /// <summary>
        /// Returns 1 for players that are not tracked, or when no director exists.
        /// </summary>
        public static float SizeOf(PlayerAvatar pa)
        {
            if (_instance != null && pa != null && _instance._players.TryGetValue(pa, out Shrunk s))
                return s.Size;
            return 1f;
        }

        private void Update()
        {
            LoopItem.EnsureBuilt();
            if (!InLevel())
            {
                // Clear restores everything tracked whenever no generated level is running, and it
                // returns at once if nothing is tracked.
                Clear();
                return;
            }
            SpawnLogic();
            // Registration is throttled to every 0.4 s and happens only while the field is active,
            // but entries that are already tracked keep updating every frame in LateUpdate.
            if (Field.Active && Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.4f;
                Scan();
            }
        }

        private static bool InLevel() =>
            LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
            SemiFunc.RunIsLevel();

        private void SpawnLogic()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            if (_level != LevelGenerator.Instance)
            {
                _level = LevelGenerator.Instance;
                // For example, a roll of 0.1 is below 0.25 and schedules the spawn 6 s from now,
                // while a roll of 0.6 gives -1 and no spawn in this level.
                _spawnAt = UnityEngine.Random.value < Chance ? Time.time + 6f : -1f;
            }
            if (_spawnAt < 0f || Time.time < _spawnAt || GameDirector.instance.currentState != GameDirector.gameState.Main)
                return;
            // When the item can't be built or no free spot exists, the attempt is retried every 2
            // s.
            if (!LoopItem.EnsureBuilt() || !SpawnPoint(out Vector3 pos, out Quaternion rot))
            {
                _spawnAt = Time.time + 2f;
                return;
            }
            // Resetting to -1 allows only one spawn per level.
            _spawnAt = -1f;
            LoopItem.Spawn(pos, rot);
        }

        /// <summary>
        /// Picks a random small ValuableVolume that has no valuable within 0.7 m and no player
        /// within 8 m, and returns false when no volume qualifies.
        /// </summary>
        private static bool SpawnPoint(out Vector3 pos, out Quaternion rot)
        {
            pos = default;
            // This random yaw is only kept when no spot is found; on success the volume's own
            // rotation replaces it.
            rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            var items = FindObjectsOfType<ValuableObject>();
            var spots = new List<ValuableVolume>();
            foreach (var v in FindObjectsOfType<ValuableVolume>())
            {
                if (v.VolumeType != ValuableVolume.Type.Small) continue;
                Vector3 at = v.transform.position;
                bool full = false;
                foreach (var o in items)
                    if (o != null && Vector3.Distance(o.transform.position, at) < 0.7f) full = true;
                foreach (var p in SemiFunc.PlayerGetAll())
                    if (p != null && Vector3.Distance(p.transform.position, at) < 8f) full = true;
                if (!full) spots.Add(v);
            }
            if (spots.Count == 0)
                return false;
            Transform t = spots[UnityEngine.Random.Range(0, spots.Count)].transform;
            // The item is placed 0.1 m along the volume's own up axis, so it starts just clear of
            // the surface.
            pos = t.position + t.up * 0.1f;
            rot = t.rotation;
            return true;
        }

        private void Scan()
        {
            foreach (PlayerAvatar pa in SemiFunc.PlayerGetAll())
                if (pa != null && !_players.ContainsKey(pa))
                    _players[pa] = new Shrunk();
            foreach (PhysGrabObject p in FindObjectsOfType<PhysGrabObject>())
            {
                if (_items.ContainsKey(p) || !Body.Wanted(p))
                    continue;
                // Items the field leaves at full size are skipped; a Body that later grows back to
                // full size removes itself.
                if (Field.At(p.midPoint) >= 0.999f)
                    continue;
                _items[p] = new Body(p);
            }
            foreach (EnemyParent parent in FindObjectsOfType<EnemyParent>())
                if (!_beasts.ContainsKey(parent) && parent.EnableObject != null && parent.Enemy != null)
                    _beasts[parent] = new Beast(parent);
        }

        private void LateUpdate()
        {
            if (!InLevel())
                return;
            _gonePlayers.Clear();
            foreach (var kv in _players)
            {
                // Destroyed Unity objects compare equal to null, so dead avatars are collected
                // here and removed after the loop.
                if (kv.Key == null) _gonePlayers.Add(kv.Key);
                else UpdatePlayer(kv.Key, kv.Value);
            }
            foreach (PlayerAvatar pa in _gonePlayers)
                _players.Remove(pa);

            _goneItems.Clear();
            foreach (var kv in _items)
                if (kv.Key == null || !kv.Value.Update())
                    _goneItems.Add(kv.Key);
            foreach (PhysGrabObject p in _goneItems)
                _items.Remove(p);

            _goneBeasts.Clear();
            foreach (var kv in _beasts)
                if (kv.Key == null || !kv.Value.Update())
                    _goneBeasts.Add(kv.Key);
            foreach (EnemyParent parent in _goneBeasts)
                _beasts.Remove(parent);
        }

        private void UpdatePlayer(PlayerAvatar pa, Shrunk s)
        {
            // Local means this client's own avatar, or every avatar when playing single-player.
            bool local = pa.isLocal || !SemiFunc.IsMultiplayer();
            PlayerTumble tumble = pa.tumble;
            float target;
            if (pa.isDisabled)
            {
                target = 1f;
            }
            else if (local && Atoms.Inside)
            {
                target = 1f;
            }
            else
            {
                // A tumbling player is sampled 0.3 m below the tumble body, the local player at
                // the PlayerController position, and other players at their avatar transform.
                Vector3 at = pa.isTumbling && tumble != null
                    ? tumble.transform.position + Vector3.down * 0.3f
                    : (local && PlayerController.instance != null ? PlayerController.instance.transform.position : pa.transform.position);
                target = Field.Player(at);
            }
            // Diving shrinks toward 0.0001 at 1.4 per second, so a size of 1 reaches that in about
            // 0.71 s. Shrinking to a lower target is instant. Growing is capped both by Field.Step
            // and by a factor of exp(7·dt) per frame: at 60 fps that factor is about 1.124, so a
            // size of 0.5 reaches at most about 0.56 on the next frame.
            if (local && Atoms.Diving)
                s.Size = Mathf.MoveTowards(s.Size, Field.PlayerMin, Time.deltaTime * 1.4f);
            else if (pa.isDisabled || (local && Atoms.Inside))
                s.Size = 1f;
            else if (target <= s.Size)
                s.Size = target;
            else
                s.Size = Mathf.Min(Field.Step(s.Size, target), s.Size * Mathf.Exp(7f * Time.deltaTime));
            // Transforms are registered only while the player is shrunk; the tumble body is added
            // with an extra value of 0.002.
            if (s.Size < 0.999f)
            {
                s.Add(pa.transform);
                if (pa.playerAvatarVisuals != null)
                    s.Add(pa.playerAvatarVisuals.transform);
                if (tumble != null)
                    s.Add(tumble.transform, Field.BodyMin);
                if (pa.flashlightController != null)
                    s.Add(pa.flashlightController.transform);
                if (local)
                    LocalBody.Roots(s);
            }
            // Touched is read before Apply so the frame it turns from true to false can be
            // detected, and the local body is reset only on that frame.
            bool was = s.Touched;
            s.Apply();
            if (local)
            {
                LocalBody.Apply(s);
                Lens.Show(s.Size);
            }
            // Below 0.98 the voice pitch is overridden on every frame from the current size.
            if (s.Size < 0.98f && pa.voiceChatFetched && pa.voiceChat != null)
                pa.voiceChat.OverridePitch(Field.Pitch(s.Size), 0.15f, 0.3f, 0.2f, 0f, 0f);
            else if (was && !s.Touched && local)
                LocalBody.Reset();
        }

        private void FixedUpdate()
        {
            // Only the host or a single-player game moves bodies here; clients see the results
            // through the game's normal sync.
            if (!InLevel() || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            foreach (var kv in _items)
                if (kv.Key != null)
                    kv.Value.Guard();
            foreach (var kv in _beasts)
                if (kv.Key != null)
                    kv.Value.Guard();
            foreach (var kv in _players)
            {
                PlayerAvatar pa = kv.Key;
                if (pa == null)
                    continue;
                // A Floor is created on first use for each player and kept until Clear.
                if (!_tumbles.TryGetValue(pa, out Floor fl))
                    _tumbles[pa] = fl = new Floor();
                PlayerTumble tumble = pa.tumble;
                // Holding the floor is released whenever the player is not tumbling, is at full
                // size, or has no tumble rigidbody.
                if (tumble == null || !pa.isTumbling || kv.Value.Size >= 0.999f || tumble.physGrabObject == null)
                {
                    fl.Forget();
                    continue;
                }
                Rigidbody rb = tumble.physGrabObject.rb;
                if (rb != null)
                    fl.Hold(rb, Bottom(tumble.transform, rb.position));
            }
        }

        private void Clear()
        {
            if (_players.Count == 0 && _items.Count == 0 && _beasts.Count == 0)
                return;
            foreach (Shrunk s in _players.Values)
                s.Restore();
            foreach (Body b in _items.Values)
                b.Restore();
            foreach (Beast b in _beasts.Values)
                b.Restore();
            _players.Clear();
            _tumbles.Clear();
            _items.Clear();
            _beasts.Clear();
            Reach.Clear();
            LocalBody.Reset();
            Lens.Show(1f);
        }

        /// <summary>
        /// Returns how far the rigidbody origin sits above the lowest enabled, non-trigger collider
        /// under root, clamped to 0–2, or 0 when there is no such collider. For example, an origin
        /// at y 1.2 with the lowest bound at 0.9 gives 0.3.
        /// </summary>
        private static float Bottom(Transform root, Vector3 origin)
        {
            float low = float.MaxValue;
            foreach (Collider c in root.GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger)
                    low = Mathf.Min(low, c.bounds.min.y);
            return low == float.MaxValue ? 0f : Mathf.Clamp(origin.y - low, 0f, 2f);
        }

        // shrinks one pickup, and keeps it resting on the ground
        private class Body
        {
            /// <summary>
            /// Wraps one loose object; size, box and center-of-mass values are taken at
            /// construction and treated as the full-size originals.
            /// </summary>
            private readonly PhysGrabObject _p;
            private readonly Rigidbody _rb;
            private readonly ItemEquippable _equip;
            private readonly Shrunk _s;
            private readonly Vector3 _com;
            private readonly Vector3 _box;
            private readonly bool _customCom;
            private readonly Floor _floor = new Floor();
            /// <summary>
            /// Seconds the object has spent tiny, not resizing and at rest; it is used to freeze it
            /// as kinematic.
            /// </summary>
            private float _still;

            public Body(PhysGrabObject p)
            {
                _p = p;
                _rb = p.rb;
                _equip = p.GetComponent<ItemEquippable>();
                _s = new Shrunk(p.transform);
                // A child named "Center of Mass" marks a custom center that has to be scaled,
                // because recomputing it would lose the custom placement.
                Transform com = p.transform.Find("Center of Mass");
                _customCom = com != null && _rb != null;
                if (_customCom)
                    _com = _rb.centerOfMass;
                _box = p.boundingBox;
            }

            /// <summary>
            /// Excludes players, carts, hinged objects, enemy bodies, the loop item's own body,
            /// vehicles and tumble bodies.
            /// </summary>
            public static bool Wanted(PhysGrabObject p) =>
                p != null && !p.isPlayer && !p.isCart && p.GetComponent<PhysGrabHinge>() == null &&
                p.GetComponent<EnemyRigidbody>() == null && p.GetComponent<LoopBody>() == null &&
                p.GetComponent<ItemVehicle>() == null && p.GetComponent<PlayerTumble>() == null;

            public bool Update()
            {
                // An equippable that is held, equipping or unequipping is forced to full size.
                bool held = _equip != null && (_equip.isEquipped || _equip.isEquipping || _equip.isUnequipping);
                float target = held ? 1f : Field.At(_p.midPoint);
                float was = _s.Size;
                _s.Size = held ? 1f : Field.Step(was, target);
                bool host = SemiFunc.IsMasterClientOrSingleplayer();
                // The object is only moved when the host owns a rigidbody, nobody is grabbing it
                // and it is not held.
                bool movable = host && _rb != null && _p.playerGrabbing.Count == 0 && !held;
                // The bottom distance is measured before Apply, so it reflects the size before
                // growth.
                float lift = movable && _s.Size > was ? Bottom(_p.transform, _rb.position) : 0f;
                _s.Apply();
                // Back at full size with a full-size target: the physics values are restored if
                // the object had been shrunk, and false tells the director to stop tracking it.
                if (_s.Size >= 0.999f && target >= 0.999f)
                {
                    if (was < 0.999f) Physical(1f);
                    return false;
                }
                // the physics values need recomputing whenever the size changes
                if (!Mathf.Approximately(was, _s.Size))
                {
                    Physical(_s.Size);
                    // This raises the body by as much as its bottom moves further below the
                    // origin. For example, with lift 0.1, was 0.5 and size 0.6, the raise is 0.1 ×
                    // (1.2 − 1) = 0.02.
                    if (lift > 0f) _rb.position += Vector3.up * lift * (_s.Size / was - 1f);
                    if (host && _rb != null && !_rb.isKinematic) _rb.WakeUp();
                }
                if (host)
                {
                    if (movable && !Mathf.Approximately(was, _s.Size)) _p.OverrideIndestructible(0.3f);
                    // Low means smaller than 0.06, no resize this frame, and either kinematic or
                    // moving slower than 0.1 (a squared speed below 0.01).
                    bool low = movable && _s.Size < 0.06f && Mathf.Approximately(was, _s.Size) &&
                        (_rb.isKinematic || _rb.linearVelocity.sqrMagnitude < 0.01f);
                    _still = low ? _still + Time.deltaTime : 0f;
                    // After more than 0.5 s in that state, OverrideKinematic is called again on
                    // every frame; any resize or movement resets the timer.
                    if (_still > 0.5f) _p.OverrideKinematic(0.2f);
                }
                return true;
            }

            /// <summary>
            /// Scales the bounding box from the original each time, so sizes never compound; for
            /// example, a size of 0.5 halves every axis.
            /// </summary>
            private void Physical(float size)
            {
                _p.boundingBox = _box * size;
                if (_rb == null)
                    return;
                // a custom center of mass is scaled, any other is recomputed
                if (_customCom)
                    _rb.centerOfMass = _com * size;
                else
                    _rb.ResetCenterOfMass();
                _rb.ResetInertiaTensor();
            }

            public void Guard()
            {
                if (_rb == null || _s.Size >= 0.999f)
                {
                    _floor.Forget();
                    return;
                }
                _floor.Hold(_rb, Bottom(_p.transform, _rb.position));
            }

            public void Restore()
            {
                _s.Restore();
                // Physical is skipped for objects that have been destroyed.
                if (_p != null) Physical(1f);
            }
        }

        // shrinks an enemy and slows its walking speed to match
        private class Beast
        {
            private readonly EnemyParent _e;
            private readonly Shrunk _s = new Shrunk();
            private readonly Floor _floor = new Floor();
            /// <summary>
            /// _speed is the agent's unscaled speed, _speedSet is the speed last written (-1 when
            /// none), and _rooted records whether the transforms to scale have been collected.
            /// </summary>
            private float _speed;
            private float _speedSet = -1f;
            private bool _rooted;

            public Beast(EnemyParent e) => _e = e;

            public bool Update()
            {
                Enemy enemy = _e.Enemy;
                if (enemy == null || _e.EnableObject == null)
                    return false;
                // While the enemy's object is inactive its scaling is restored, but it stays
                // tracked.
                if (!_e.EnableObject.activeInHierarchy)
                {
                    if (_s.Touched) Restore();
                    return true;
                }
                Vector3 center = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position + Vector3.up;
                // The sampled region starts 0.8 × size below the center and spans 1.6 × size, so
                // it shrinks along with the enemy.
                float target = Field.At(center + Vector3.down * 0.8f * _s.Size, 1.6f * _s.Size, Field.Min);
                float was = _s.Size;
                _s.Size = Field.Step(was, target);
                if (_s.Size >= 0.999f)
                {
                    if (_s.Touched) Restore();
                    // At full size the enemy stays tracked only while the field is active.
                    return Field.Active;
                }
                if (!_rooted)
                {
                    _rooted = true;
                    Transform root = _e.EnableObject.transform;
                    // Walks down chains of single children until it reaches a node with several
                    // children, or one whose only child holds Enemy or EnemyRigidbody; that node's
                    // children are then scaled. This collection happens once per Beast.
                    while (root.childCount == 1 &&
                        root.GetChild(0).GetComponent<Enemy>() == null && root.GetChild(0).GetComponent<EnemyRigidbody>() == null)
                        root = root.GetChild(0);
                    foreach (Transform child in root)
                        _s.Add(child);
                }
                Rigidbody rb = enemy.HasRigidbody && enemy.Rigidbody != null ? enemy.Rigidbody.rb : null;
                // while growing, lift the body by as much as its bottom grows
                float lift = SemiFunc.IsMasterClientOrSingleplayer() && rb != null && !rb.isKinematic && _s.Size > was
                    ? Bottom(rb.transform, rb.position) : 0f;
                _s.Apply();
                if (lift > 0f)
                    rb.position += Vector3.up * lift * (_s.Size / was - 1f);
                if (rb != null && !Mathf.Approximately(was, _s.Size))
                    rb.ResetInertiaTensor();
                Stand(enemy);
                NavMeshAgent agent = enemy.HasNavMeshAgent && enemy.NavMeshAgent != null ? enemy.NavMeshAgent.Agent : null;
                if (agent != null)
                {
                    // If the agent's speed differs from the value last written, something else
                    // changed it and that becomes the new base. For example, a base of 3 at size
                    // 0.5 writes 1.5; if the game then sets 4, the base becomes 4 and 2 is
                    // written.
                    if (!Mathf.Approximately(agent.speed, _speedSet))
                        _speed = agent.speed;
                    // The factor never drops below 0.05, so a tiny enemy still moves.
                    agent.speed = _speed * Mathf.Max(0.05f, _s.Size);
                    _speedSet = agent.speed;
                }
                Reach.Set(_e, _s.Size);
                return true;
            }

            // raises loose visual parts whose mesh has sunk below the floor
            private void Stand(Enemy enemy)
            {
                Vector3 at = enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position + Vector3.up * 0.5f;
                // Casts down from just above the center for up to 4 m on the Default layer, and
                // gives up unless it hits fairly flat ground (normal.y at least 0.7).
                if (!Physics.Raycast(at + Vector3.up * 0.1f, Vector3.down, out RaycastHit h, 4f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) || h.normal.y < 0.7f)
                    return;
                foreach (Transform part in _s.Roots)
                {
                    if (part == null)
                        continue;
                    // Roots holding the enemy's logic, rigidbody or agent are skipped, so only
                    // loose visual parts are raised.
                    if (part.GetComponentInChildren<Enemy>(true) != null || part.GetComponentInChildren<EnemyRigidbody>(true) != null ||
                        part.GetComponentInChildren<NavMeshAgent>(true) != null)
                        continue;
                    float low = float.MaxValue;
                    foreach (Renderer r in part.GetComponentsInChildren<Renderer>())
                        if (r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer))
                            low = Mathf.Min(low, r.bounds.min.y);
                    float up = low == float.MaxValue ? 0f : h.point.y - low;
                    // Gaps of 0.002 m or less, or of 2 m or more, are ignored; the raise is undone
                    // by Lifts at the start of the next frame.
                    if (up > 0.002f && up < 2f)
                        Lifts.Add(part, up);
                }
            }

            public void Guard()
            {
                Enemy enemy = _e != null ? _e.Enemy : null;
                EnemyRigidbody er = enemy != null && enemy.HasRigidbody ? enemy.Rigidbody : null;
                if (er == null || er.rb == null || _s.Size >= 0.999f || _e.EnableObject == null || !_e.EnableObject.activeInHierarchy)
                {
                    _floor.Forget();
                    return;
                }
                Rigidbody rb = er.rb;
                if (rb.isKinematic)
                {
                    _floor.Forget();
                    return;
                }
                float lift = Bottom(rb.transform, rb.position);
                NavMeshAgent agent = enemy.HasNavMeshAgent && enemy.NavMeshAgent != null ? enemy.NavMeshAgent.Agent : null;
                // When the agent is on the navmesh, would is where the body's bottom lies. If that
                // point is within 1 m horizontally of the enemy transform and between 0.25 m and
                // 30 m below it, the body is lifted back to the transform's height.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    Vector3 would = rb.position + Vector3.down * lift;
                    Vector3 center = enemy.transform.position;
                    var gap = new UnityEngine.Vector2(would.x - center.x, would.z - center.z);
                    if (gap.magnitude < 1f && would.y < center.y - 0.25f && would.y > center.y - 30f)
                        Floor.Lift(rb, would, center.y);
                }
                _floor.Hold(rb, lift);
            }

            public void Restore()
            {
                Enemy enemy = _e != null ? _e.Enemy : null;
                NavMeshAgent agent = enemy != null && enemy.HasNavMeshAgent && enemy.NavMeshAgent != null ? enemy.NavMeshAgent.Agent : null;
                // The original speed is put back only if the agent still holds the value last
                // written, so a speed changed elsewhere is kept.
                if (agent != null && _speedSet >= 0f && Mathf.Approximately(agent.speed, _speedSet))
                    agent.speed = _speed;
                _speedSet = -1f;
                _s.Restore();
                if (enemy != null && enemy.HasRigidbody && enemy.Rigidbody != null && enemy.Rigidbody.rb != null)
                    enemy.Rigidbody.rb.ResetInertiaTensor();
                if (_e != null)
                    Reach.Set(_e, 1f);
            }
        }
    }

    // undoes the previous frame's visual lifts before anything else updates
    [DefaultExecutionOrder(-31000)]
    internal class Lifts : MonoBehaviour
    {
        /// <summary>
        /// Pairs of each raised transform and the amount it was raised in the current frame.
        /// </summary>
        private static readonly List<KeyValuePair<Transform, float>> Done = new List<KeyValuePair<Transform, float>>();

        public static void Add(Transform t, float up)
        {
            // The raise is applied immediately and recorded, so it can be undone exactly.
            t.position += Vector3.up * up;
            Done.Add(new KeyValuePair<Transform, float>(t, up));
        }

        /// <summary>
        /// Running at order -31000, this subtracts every recorded raise before other scripts
        /// update, so raises do not accumulate from frame to frame; Beast.Stand applies them again
        /// later in the frame.
        /// </summary>
        private void Update()
        {
            foreach (KeyValuePair<Transform, float> d in Done)
                if (d.Key != null)
                    d.Key.position -= Vector3.up * d.Value;
            Done.Clear();
        }
    }
}
