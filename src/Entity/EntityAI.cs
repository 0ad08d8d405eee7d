/*
 * Runs this enemy's behaviour as a state machine stepped on the host only: Update calls HostUpdate
 * each frame, and FixedUpdate holds the victim and hands them across the painting each physics
 * step. Every state change on the host goes through SetState, which sends the new state through
 * the director first and then calls ApplyState. ApplyState resets the per-state flags and sets the
 * solid colliders for the new state. Movement goes to the NavMesh agent through Go, or to a manual
 * root drive (ManualMove) when the body is inside the dimension and the NavMesh there is not
 * usable. The director singleton supplies the site geometry, the inside-dimension tests, and host
 * actions such as throwing, damage and moving a victim across the frame.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Pridedex.Guest;

namespace Pridedex.Entity;

/// <summary>
/// Host-only behaviour for our Enemy. The base Enemy handles seeing/navigating/stunning;
/// we sit on top and drive the states that cross the painting frame like a door:
///
///   Lurk          it waits inside the painting, facing out
///   ClimbOut      it crawls out through the painting towards a victim
///   Stalk/Sprint  it chases the chosen victim
///   Grab          at close range it tries to lift the victim
///   Carry         it walks its victim back to the frame, holding them off the floor
///   ClimbIn       it climbs back into the painting and hands the victim across
///   Return        it goes back to the painting without a victim
///   Guard/Throw   inside, it throws players near the doorway back out
///   Punish/Slam   inside, it hunts down doomed players and slams them
///
/// When the agent can't use the NavMesh inside the dimension we drive the root ourselves.
/// </summary>
internal enum BState : byte { Lurk, ClimbOut, Stalk, Sprint, Grab, Carry, ClimbIn, Return, Guard, Throw, Punish, Slam, Stunned, GetUp, Dead }

internal class EntityAI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the latest instance. OnDestroy clears it only while it still points here, so
    /// destroying an older instance leaves a newer one in place.
    /// </summary>
    public static EntityAI Current { get; private set; }

    public Enemy Enemy { get; private set; }
    public EnemyParent Parent { get; private set; }
    public EntityVisual Visual { get; private set; }

    public BState State { get; private set; }
    /// <summary>
    /// Seconds since the last ApplyState. Every timed step below counts from state entry, so
    /// re-entering any state, even with only a new target, restarts its clock.
    /// </summary>
    public float StateTime => Time.time - _stateStart;
    private float _stateStart;
    private BState _beforeStun;

    public string TargetId { get; private set; }
    /// <summary>
    /// Null when TargetId is null or empty. Otherwise the avatar is looked up from the Steam ID on
    /// every access instead of being cached.
    /// </summary>
    public PlayerAvatar Target => string.IsNullOrEmpty(TargetId) ? null : SemiFunc.PlayerAvatarGetFromSteamID(TargetId);

    public Vector3 Facing { get; private set; } = Vector3.forward;
    /// <summary>
    /// With the body at the origin facing +z, this is (0, 1.45, 1.05). It is both the grab-reach
    /// test point and the point the held victim is pulled towards.
    /// </summary>
    public Vector3 HandPoint => transform.position + Facing * 1.05f + Vector3.up * 1.45f;

    // pathing
    private float _nextPath;
    private float _sprintUntil;      // don't drop out of sprint below this
    private float _sprintCooldownUntil; // don't re-enter sprint before this
    private float _throwCooldownUntil;
    /// <summary>
    /// Earliest time Lurk may pick a victim on its own. Each time it is reached it is pushed 150 to
    /// 240 seconds further on.
    /// </summary>
    private float _huntAt;
    /// <summary>
    /// One-shot flags, each cleared by ApplyState, so the grab check, throw release, frame crossing
    /// and slam each happen at most once per state entry.
    /// </summary>
    private bool _grabChecked;
    private bool _thrown;
    private bool _crossed;
    private bool _victimCaptured;
    private bool _deathHandled;
    /// <summary>
    /// Keeps the spawn handling from repeating while the base enemy still reports Spawn. It is
    /// re-armed once that state ends.
    /// </summary>
    private bool _spawnHandled;
    /// <summary>
    /// Tells the first spawn apart from later ones, since only later spawns are reported to the
    /// director.
    /// </summary>
    private bool _spawnedOnce;
    /// <summary>
    /// Seconds in a row that the carried victim has been more than 2.8 m from the hand point.
    /// </summary>
    private float _carryLost;

    // scripted paths are built FROM where they started
    private Vector3 _seqStart;

    // manual ground driving
    // -- we drive the enemy's root ourselves whenever there's no NavMesh to use.
    private Vector3? _manualDest;
    /// <summary>
    /// Metres per second for the manual drive. Speed keeps it in step with the agent speed.
    /// </summary>
    private float _wantSpeed = 1.5f;
    private bool _victimCrossed;
    private bool _wallIgnored;   // the victim currently ignores the painting wall
    /// <summary>
    /// Set once the slam throw has fired. It stops the FixedUpdate hold so the victim can fly free.
    /// </summary>
    private bool _slammed;

    /// <summary>
    /// How long the climb-out takes.
    /// </summary>
    public const float ClimbOutTime = 3.6f;
    /// <summary>
    /// These durations are in seconds and are compared against StateTime.
    /// </summary>
    private const float ClimbInTime = 3.1f;
    private const float GrabTime = 1.15f;
    private const float ThrowTime = 2.1f;
    private const float GetUpTime = 2.6f;

    // set once the agent has been off the NavMesh inside the dimension for too long
    private bool _navFailed;
    /// <summary>
    /// Seconds in a row the agent has been enabled but off the NavMesh inside the dimension.
    /// </summary>
    private float _navFailTime;

    // ------------------------------------------------------------ setup

    private void Awake()
    {
        Enemy = GetComponent<Enemy>();
        Parent = GetComponentInParent<EnemyParent>();
        Current = this;
        // The first self-started hunt cannot come sooner than 150 to 240 seconds after Awake.
        _huntAt = Time.time + UnityEngine.Random.Range(150f, 240f);
    }

    private void Start()
    {
        // Searches inactive children too. Visual may still be null, so every use goes through the
        // null-conditional operator.
        Visual = Parent != null ? Parent.GetComponentInChildren<EntityVisual>(true) : null;
        var h = Enemy != null ? Enemy.GetComponent<EnemyHealth>() : null;
        if (h != null)
        {
            // These listeners are added on every machine. OnDeath updates the visual everywhere
            // but does the rest only on the host.
            h.onHurt.AddListener(() => Visual?.OnHurt(h.hurtDirection));
            h.onDeath.AddListener(OnDeath);
        }
    }

    private void OnDestroy() { if (Current == this) Current = null; }

    private static EntityDirector Dir => EntityDirector.Instance;
    private bool Host => SemiFunc.IsMasterClientOrSingleplayer();

    // ------------------------------------------------------------ state

    public void ApplyState(BState s, string target)
    {
        // Remember what it was doing before a stun.
        if (s == BState.Stunned && State != BState.Stunned)
            _beforeStun = State;

        // Applies the state without checking Host, and DespawnAfterDeath calls it directly.
        // Besides clearing the flags, it records the entry position in _seqStart, which ClimbIn
        // builds its path from.
        // A victim no longer carried across gets the painting wall back.
        if (_wallIgnored && s != BState.Carry && s != BState.ClimbIn) { Dir?.HostIgnoreWall(Target, false); _wallIgnored = false; }
        State = s; TargetId = target;
        _stateStart = Time.time;
        _grabChecked = _thrown = _crossed = _victimCaptured = _victimCrossed = _slammed = false;
        _carryLost = 0f;
        _seqStart = transform.position;
        // no solid colliders while climbing through the painting
        SetColliders(s != BState.ClimbOut && s != BState.ClimbIn);
        // Lets the visual react on every state change.
        Visual?.OnState(s);
    }

    private void SetState(BState s, string target = null)
    {
        if (!Host) return;   // clients follow the host
        // Same state with the same target is ignored, so handlers can call SetState every frame.
        // Grab and Throw are the exceptions: they always restart their timer and one-shot flags.
        if (s == State && target == TargetId && s != BState.Grab && s != BState.Throw) return;
        // The state is sent before it is applied locally.
        Dir?.SendAiState(s, target);
        ApplyState(s, target);
    }

    public bool InScriptedMove => State == BState.ClimbOut || State == BState.ClimbIn;
    public bool Punishing => State == BState.Punish || State == BState.Slam;

    // ------------------------------------------------------------ main

    private void Update()
    {
        // Without the director there is no site, so nothing runs.
        if (Enemy == null || Dir == null) return;
        if (Host) HostUpdate();
    }

    // Hold the victim and hand them across the painting every physics step.
    private void FixedUpdate()
    {
        if (!Host || Enemy == null) return;
        // held while carried, through most of the climb-in, and at the slam
        bool carryHold = State == BState.Carry ||
                         (State == BState.ClimbIn && Target != null && StateTime < 2.635f);
        // The Slam hold starts 0.4 s in and stops at the slam throw, which comes after 1.1 s.
        // During ClimbIn the victim is held for the first 2.635 s of the 3.1 s climb.
        if (carryHold || (State == BState.Slam && StateTime > 0.4f && !_slammed))
            HoldVictim();

        if (State == BState.Carry || State == BState.ClimbIn)
            CarryAcross();
    }

    private void CarryAcross()
    {
        // Once _victimCrossed is set, this returns straight away. So the hand-over happens at most
        // once per state entry, because ApplyState clears the flag.
        var site = Dir.Site;
        var p = Target;
        if (!site.Valid || p == null || p.tumble == null || p.tumble.rb == null || _victimCrossed) return;

        var vp = p.tumble.rb.position;

        // let the victim pass through the wall once it is near the painting
        if (Vector3.Distance(vp, site.A) < 3.5f && !_wallIgnored)
        {
            // The hand-over below turns it off again, as do ReleaseVictim and ApplyState when
            // the carry ends without one.
            _wallIgnored = true;
            Dir.HostIgnoreWall(p, true);
        }

        // Tests the victim relative to frame point A. Example: 0.1 m past the frame along Dir, 0.3
        // m to the side and 1 m up counts as arrived; 0.9 m to the side does not.
        var side = vp - site.A;
        var across = Vector3.Dot(side, Vector3.Cross(Vector3.up, site.Dir));
        bool arrived =
            Vector3.Dot(side, site.Dir) > 0.02f &&
            Mathf.Abs(across) < 0.7f &&
            side.y > -0.4f &&
            side.y < 2.2f;

        // A fallback: after 1.86 s of climbing in, the victim is handed across wherever they are.
        bool byTime = State == BState.ClimbIn && StateTime > 1.86f;

        // hand the victim across once it is through the frame, or late in the climb-in
        if (arrived || byTime)
        {
            _victimCrossed = true;
            // The wall is restored straight after the hand-over so the victim can't pass back
            // through it.
            Dir.HostCarryAcross(p);
            Dir.HostIgnoreWall(p, false);
            _wallIgnored = false;
        }
    }

    private void HostUpdate()
    {
        var site = Dir.Site;
        // Nothing runs until the director has a valid site.
        if (!site.Valid) return;

        // a (re)spawned enemy goes straight back to lurking at home
        if (Enemy.CurrentState == EnemyState.Spawn && !_spawnHandled)
        {
            _spawnHandled = true;
            // a respawned enemy may die again
            _deathHandled = false;
            // Forcing Roaming moves the base enemy out of Spawn. The teleport puts it at home
            // regardless of where it spawned.
            Enemy.CurrentState = EnemyState.Roaming;
            Enemy.EnemyTeleported(site.Home);
            SetState(BState.Lurk);
            // every spawn after the first is reported to the director
            if (_spawnedOnce)
                Dir.HostNewOriginal();
            _spawnedOnce = true;
            return;
        }
        if (Enemy.CurrentState != EnemyState.Spawn) _spawnHandled = false;

        // Waits until the parent reports the enemy as spawned.
        if (Parent != null && !Parent.Spawned) return;
        // Dead stays idle until DespawnAfterDeath runs.
        if (State == BState.Dead) return;

        // don't let the spawn timer run out while active or while someone is in the dimension
        if (Parent != null && (State != BState.Lurk || Dir.AnyPlayerInDimension))
            Parent.SpawnedTimerPause(2f);

        // ---- vanilla despawn: let go of the victim and despawn
        if (Enemy.CurrentState == EnemyState.Despawn && !Enemy.IsStunned())
        {
            // A stunned enemy is never despawned here; the stun branch below takes over first.
            ReleaseVictim();
            Parent.Despawn();
            return;
        }

        // ---- stun goes through vanilla; we only let go and wait ----
        if (Enemy.IsStunned())
        {
            // Release, colliders on and the Stunned state happen once on entry. The agent is then
            // disabled again on every frame of the stun.
            if (State != BState.Stunned)
            {
                ReleaseVictim();
                SetColliders(true);
                SetState(BState.Stunned, TargetId);
            }
            Enemy.NavMeshAgent.Disable(0.2f);
            return;
        }
        // On the first frame after the stun ends it always goes to GetUp, whatever it was doing
        // before.
        if (State == BState.Stunned)
        {
            SetState(BState.GetUp, TargetId);
            return;
        }

        // Only GetUp uses this.
        bool inDim = Dir.InDimension(transform.position);

        switch (State)
        {
            case BState.Lurk: Lurk(site); break;
            case BState.ClimbOut: ClimbOut(site); break;
            case BState.Stalk:
            case BState.Sprint: Hunt(site); break;
            case BState.Grab: Grab(); break;
            case BState.Carry: Carry(site); break;
            case BState.ClimbIn: ClimbIn(site); break;
            case BState.Guard: Guard(site); break;
            case BState.Throw: Throw(site); break;
            case BState.GetUp:
                Enemy.NavMeshAgent.Stop(0.1f);
                if (StateTime > GetUpTime)
                {
                    // A victim dropped by the stun had TargetId cleared by ReleaseVictim, so it
                    // walks back (Return) instead of stalking.
                    if (!inDim) SetState(Target != null ? BState.Stalk : BState.Return, TargetId);
                    else SetState(Dir.AnyPlayerInDimension ? BState.Guard : BState.Lurk);
                }
                break;
            case BState.Return: Return(site); break;
            case BState.Punish: Punish(site); break;
            case BState.Slam: Slam(site); break;
        }

        // These run after the state handler, so a destination set by Go is driven on the same
        // frame.
        CheckNav();
        ManualMove(site);
    }

    private bool UseManual => Dir.InDimension(transform.position) && (!Dir.DimensionNavOk || _navFailed);

    /// <summary>Find out, by looking, whether the agent can reach anywhere in this room.</summary>
    private void CheckNav()
    {
        // Skipped during the climbs, since HoldScripted keeps the agent disabled then. Once
        // _navFailed is set, nothing in this class clears it.
        if (_navFailed || !Dir.InDimension(transform.position) || InScriptedMove) return;
        var a = Enemy.NavMeshAgent.Agent;
        // At 60 fps, the 0.6 s limit below is about 36 frames in a row off the mesh.
        if (a != null && a.enabled && !a.isOnNavMesh) _navFailTime += Time.deltaTime;
        else _navFailTime = 0f;
        // off the NavMesh for long enough: drive manually from now on
        if (_navFailTime > 0.6f) _navFailed = true;
    }

    private void ManualMove(EntityDirector.SiteInfo site)
    {
        // Clears the destination whenever the manual drive does not apply, so a stale one is never
        // driven later.
        if (_manualDest == null || !UseManual || InScriptedMove) { _manualDest = null; return; }

        // Keeps the agent off so it doesn't move the body as well.
        Enemy.NavMeshAgent.Disable(0.2f);
        var dest = Dir.ClampToDimension(_manualDest.Value);

        var cur = transform.position;

        var step = Flat(dest - cur);
        if (step.magnitude > 0.05f)
        {
            // Steps at most _wantSpeed times the frame time. At 1.4 m/s and 60 fps that is about
            // 0.023 m per frame, and it stops within 0.05 m.
            var next = cur + step.normalized * Mathf.Min(step.magnitude, _wantSpeed * Time.deltaTime);
            // Height is snapped to the dimension floor rather than followed.
            next.y = site.FloorB;
            transform.position = next;
            Face(step, 7f);
        }
        // let the physics body follow the moved root
        if (Enemy.HasRigidbody)
            Enemy.Rigidbody.OverrideFollowPosition(0.2f, 12f, 30f);
    }

    // ------------------------------------------------------------ driving

    private void Speed(float v)
    {
        _wantSpeed = v;
        // Sets the agent override and the manual drive speed together, so both ways of moving
        // agree.
        Enemy.NavMeshAgent.OverrideAgent(v, 18f, 0.25f);
    }

    private void Go(Vector3 p)
    {
        // no usable NavMesh inside the dimension: drive the body ourselves
        if (UseManual)
        {
            _manualDest = p;
            return;
        }

        _manualDest = null;
        // Agent destinations are sent at most every 0.2 s. The manual destination is updated every
        // call.
        if (Time.time < _nextPath) return;
        _nextPath = Time.time + 0.2f;
        Enemy.NavMeshAgent.SetDestination(p);
    }

    private void Face(Vector3 dir, float speed = 8f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) return;
        // Turns a fraction of the remaining angle each frame. At speed 8 and 60 fps that is about
        // 13%.
        Facing = Vector3.Slerp(Facing, dir.normalized, Mathf.Clamp01(speed * Time.deltaTime)).normalized;
        transform.rotation = Quaternion.LookRotation(Facing);
    }

    private void FaceVelocity()
    {
        if (_manualDest != null) return;   // the manual drive already turned us
        // face along the agent's velocity
        var v = Enemy.NavMeshAgent.AgentVelocity;
        if (v.sqrMagnitude > 0.05f) Face(v, 6f);
    }

    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    /// <summary>
    /// Scripted paths pass through the painting wall, so the body's solid colliders are
    /// switched off for them; triggers stay on.
    /// </summary>
    public void SetColliders(bool on)
    {
        // Only non-trigger colliders are switched, so trigger volumes keep working.
        if (Enemy == null || !Enemy.HasRigidbody || Enemy.Rigidbody == null) return;
        foreach (var c in Enemy.Rigidbody.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger) c.enabled = on;
    }

    /// <summary>
    /// Keep the agent off and the weightless physics body following the scripted root.
    /// </summary>
    private void HoldScripted()
    {
        // These overrides last 0.25 s and are renewed every frame. They lapse shortly after a
        // climb ends.
        Enemy.NavMeshAgent.Disable(0.25f);
        if (Enemy.HasRigidbody)
        {
            Enemy.Rigidbody.physGrabObject.OverrideZeroGravity(0.25f);
            Enemy.Rigidbody.OverrideFollowPosition(0.25f, 30f, 60f);
            Enemy.Rigidbody.OverrideFollowRotation(0.25f, 20f);
        }
    }

    /// <summary>Nearest enabled, undisguised player within max, optionally only those outside the dimension.</summary>
    private PlayerAvatar NearestPlayer(Vector3 from, float max, bool outsideOnly)
    {
        PlayerAvatar best = null;
        // Starting at max means only players strictly closer than max count. On a tie, the earlier
        // player is kept.
        var bd = max;
        foreach (var p in SemiFunc.PlayerGetAll())
        {
            if (p == null || p.isDisabled || Disguise.Is(p)) continue;
            if (outsideOnly && Dir.InDimension(p.transform.position)) continue;
            var d = Vector3.Distance(p.transform.position, from);
            if (d < bd) { bd = d; best = p; }
        }
        return best;
    }

    // ------------------------------------------------------------ states

    private void Lurk(EntityDirector.SiteInfo site)
    {
        // lurk inside the dimension
        if (!Dir.InDimension(transform.position))
        {
            // Teleports home and waits; the normal lurk resumes on the next frame.
            Enemy.EnemyTeleported(site.Home);
            return;
        }

        if (Dir.AnyPlayerInDimension) { SetState(BState.Guard); return; }

        // Walks home slowly. At home it turns to look out through the frame.
        Speed(1.2f);
        Go(site.Home);
        if (Flat(site.Home - transform.position).magnitude < 0.4f)
            Face(-site.Dir, 3f);   // stand at the frame, staring out
        else
            FaceVelocity();

        // climb out for a victim at the painting, or now and then for the nearest player outside

        string lure = Dir.HostVictimAtPainting();
        // A victim waiting at the painting comes first. The self-started hunt is tried only when
        // there is none, and its timer restarts even if nobody is found within 25 m.
        if (lure == null && Time.time >= _huntAt && Dir.HostCanAttack)
        {
            var p = NearestPlayer(site.A, 25f, true);
            if (p != null) lure = SemiFunc.PlayerGetSteamID(p);
            _huntAt = Time.time + UnityEngine.Random.Range(150f, 240f);
        }

        // HostCanAttack is checked again here so that a victim at the painting is also subject to
        // it.
        if (lure != null && Dir.HostCanAttack)
            BeginClimbOut(site, lure);
    }

    private void BeginClimbOut(EntityDirector.SiteInfo site, string victim)
    {
        // start a metre from the painting, facing out
        var stand = site.A + site.Dir * 1f;
        // Both the teleport and the direct position write happen before the first scripted frame.
        Enemy.EnemyTeleported(stand);
        transform.position = stand;
        Facing = -site.Dir;
        transform.rotation = Quaternion.LookRotation(Facing);
        SetColliders(false);
        SetState(BState.ClimbOut, victim);
    }

    private void ClimbOut(EntityDirector.SiteInfo site)
    {
        HoldScripted();
        // At 1.8 s, t is 0.5. The clamp holds the final pose once the 3.6 s have passed.
        float t = Mathf.Clamp01(StateTime / ClimbOutTime);
        // scripted position along the climb-out path
        transform.position = site.ClimbOutPath(t);
        transform.rotation = Quaternion.LookRotation(-site.Dir);
        Facing = -site.Dir;
        if (t >= 1f)
        {
            SetColliders(true);
            Enemy.NavMeshAgent.Enable();
            // The warp puts the agent where the scripted path ended, so it doesn't pull the body
            // back.
            Enemy.NavMeshAgent.Warp(transform.position, true);   // path from where it NOW is
            SetState(BState.Stalk, TargetId);
            // Set after SetState, which does not touch it, so no sprint starts in the first 1.2 s
            // out of the frame.
            _sprintCooldownUntil = Time.time + 1.2f;
        }
    }

    private void Hunt(EntityDirector.SiteInfo site)
    {
        var p = Target;
        // The victim counts as lost when missing, disabled, disguised or inside the dimension.
        if (p == null || p.isDisabled || Disguise.Is(p) || Dir.InDimension(p.transform.position))
        {
            // retarget when a different player is close when the victim got away
            var other = NearestPlayer(transform.position, 14f, true);
            // A new target restarts StateTime, so each retarget gets another 35 s window.
            if (other != null && StateTime < 35f) SetState(BState.Stalk, SemiFunc.PlayerGetSteamID(other));
            else SetState(BState.Return);
            return;
        }
        // Switching between Stalk and Sprint also restarts StateTime, so this 40 s limit counts
        // from the latest switch.
        if (StateTime > 40f) { SetState(BState.Return); return; }

        var pp = p.transform.position;
        float dist = Flat(pp - transform.position).magnitude;
        // Tests whether the victim looks at a point 1.6 m above the body's root.
        bool looking = Dir.PlayerLooksAt(p, transform.position + Vector3.up * 1.6f);

        if (State == BState.Stalk)
        {
            Speed(1.55f);
            // sprint when close, or when the victim looks at it
            if (Time.time >= _sprintCooldownUntil && (dist < 3.5f || (looking && dist < 9f)))
            {
                _sprintUntil = Time.time + UnityEngine.Random.Range(2.5f, 4f);
                SetState(BState.Sprint, TargetId);
                Visual?.Shriek();
            }
        }
        else
        {
            Speed(4.3f);
            // A sprint lasts 2.5 to 4 s and is followed by a 1.8 to 3 s cooldown.
            if (Time.time > _sprintUntil)
            {
                _sprintCooldownUntil = Time.time + UnityEngine.Random.Range(1.8f, 3f);
                SetState(BState.Stalk, TargetId);
            }
        }

        Go(pp);
        if (dist < 3f) Face(pp - transform.position, 10f);
        else FaceVelocity();

        // close enough: grab
        if (dist < 1.9f && Mathf.Abs(pp.y - transform.position.y) < 1.6f)
            SetState(BState.Grab, TargetId);
    }

    private void Grab()
    {
        // stand still and reach; grab if the victim is within reach after the windup
        Enemy.NavMeshAgent.Stop(0.1f);
        var p = Target;
        if (p != null) Face(p.transform.position - transform.position, 12f);

        // The reach is tested once, 0.42 s in. The victim's chest, 0.8 m above their root, must be
        // within 1.7 m of the hand point.
        if (!_grabChecked && StateTime > 0.42f)
        {
            _grabChecked = true;
            bool hold = p != null && !p.isDisabled &&
                        Vector3.Distance(p.transform.position + Vector3.up * 0.8f, HandPoint) < 1.7f;
            if (hold) { SetState(BState.Carry, TargetId); Visual?.Laugh(true); return; }
        }
        // A miss or an out-of-reach victim goes back to stalking after the 1.15 s windup.
        if (StateTime > GrabTime) SetState(BState.Stalk, TargetId);   // missed - back to it
    }

    /// <summary>
    /// Pull the tumbling victim towards the hand point, shifted by the painting offset
    /// when the victim and the enemy are on different sides of the frame.
    /// </summary>
    private void HoldVictim()
    {
        var p = Target;
        if (p == null || p.isDisabled || p.tumble == null) return;
        // Keeps the victim tumbling. The 0.1 s overrides are renewed every physics step while the
        // hold lasts.
        if (!p.tumble.isTumbling) p.tumble.TumbleRequest(true, false);
        p.tumble.TumbleOverrideTime(1f);
        p.FallDamageResetSet(0.5f);

        PhysGrabObject physGrabObject = p.tumble.physGrabObject;
        physGrabObject.OverrideMass(1f, 0.1f);
        physGrabObject.OverrideAngularDrag(2f, 0.1f);
        physGrabObject.OverrideDrag(1f, 0.1f);
        p.tumble.OverrideEnemyHurt(0.1f);
        //if any player is grabbing the victim, reduce clamping
        float victimGrabStrength = physGrabObject.playerGrabbing.Count > 0 ? 0.5f : 1f;

        var rb = p.tumble.rb;
        var hold = HandPoint;
        var site = Dir.Site;
        if (site.Valid)
        {
            bool victimIn = Dir.InDimension(rb.position);
            bool enemyIn = Dir.InDimension(transform.position);
            // site.Offset carries a point from the painting side to the dimension side. Adding it
            // aims at the victim's side when the victim is inside and the body is outside;
            // subtracting it does the reverse.
            if (victimIn && !enemyIn) hold += site.Offset;
            else if (!victimIn && enemyIn) hold -= site.Offset;
        }

        // When any player grabs the victim, both the follow strength and the applied scale are
        // halved.
        var force = SemiFunc.PhysFollowPosition(rb.position, hold, rb.linearVelocity, 10f * victimGrabStrength);
        rb.AddForce(force * (10f * Time.fixedDeltaTime * victimGrabStrength), ForceMode.VelocityChange);

        // Turns the victim's body to face the enemy.
        var torque = SemiFunc.PhysFollowRotation(p.tumble.transform, Quaternion.LookRotation(-Facing), rb, 0.2f * victimGrabStrength);
        rb.AddTorque(torque * (1f * Time.fixedDeltaTime * victimGrabStrength), ForceMode.VelocityChange);
    }

    /// <summary>
    /// Forget the victim if we were carrying them.
    /// </summary>
    private void ReleaseVictim()
    {
        // Only a carried victim is dropped, and given the painting wall back; other states keep
        // their target.
        if (_wallIgnored) { Dir.HostIgnoreWall(Target, false); _wallIgnored = false; }
        if (State == BState.Carry || State == BState.ClimbIn)
            TargetId = null;
    }

    private void Carry(EntityDirector.SiteInfo site)
    {
        var p = Target;
        if (p == null || p.isDisabled || Disguise.Is(p)) { SetState(BState.Return); return; }

        // The distance uses the tumble rigidbody when there is one, since that is what the hold
        // moves.
        float held = Vector3.Distance(p.tumble != null ? p.tumble.rb.position : p.transform.position, HandPoint);
        // Any frame within 2.8 m resets the count. Staying beyond 2.8 m for 0.8 s in a row returns
        // to Stalk.
        _carryLost = held > 2.8f ? _carryLost + Time.deltaTime : 0f;
        if (_carryLost > 0.8f) { SetState(BState.Stalk, TargetId); return; }
        if (StateTime > 30f) { SetState(BState.Stalk, TargetId); return; }

        Speed(2.6f);
        Go(site.Front);
        FaceVelocity();

        // Within 0.55 m of the frame front, it turns to face into the painting and starts the
        // climb.
        if (Flat(site.Front - transform.position).magnitude < 0.55f)
        {
            // turn to face the frame before climbing back in
            Facing = site.Dir;
            SetColliders(false);
            SetState(BState.ClimbIn, TargetId);
        }
    }

    private void Return(EntityDirector.SiteInfo site)
    {
        // Already inside, it goes straight to Lurk.
        if (Dir.InDimension(transform.position)) { SetState(BState.Lurk); return; }

        // walk back to the painting
        Speed(2.2f);
        Go(site.Front);
        FaceVelocity();

        if (Flat(site.Front - transform.position).magnitude < 0.55f)
        {
            SetColliders(false);
            SetState(BState.ClimbIn);
        }

        // After 45 s of walking back, it teleports home.
        if (StateTime > 45f) { Enemy.EnemyTeleported(site.Home); SetState(BState.Lurk); }
    }

    private void ClimbIn(EntityDirector.SiteInfo site)
    {
        HoldScripted();
        // The hold ends 2.635 s in: the victim stops tumbling and drops inside, once.
        if (Target != null && !_victimCaptured && StateTime >= 2.635f) { _victimCaptured = true; Dir.HostCapture(Target); }
        // t reaches 1 after 3.1 s. The path depends on _seqStart, which ApplyState set at entry.
        float t = Mathf.Clamp01(StateTime / ClimbInTime);
        // the path is built from where the climb STARTED
        var centreRel = site.ClimbInPath(t, _seqStart);

        // once past the frame, the body is moved over to the dimension side
        Facing = site.Dir;
        // The first time the path point passes the frame plane along Dir, the body is teleported
        // to the dimension side. From then on every position carries the offset.
        if (!_crossed && Vector3.Dot(centreRel - site.A, site.Dir) > 0f)
        {
            _crossed = true;
            Enemy.EnemyTeleported(centreRel + site.Offset);
        }
        transform.position = _crossed ? centreRel + site.Offset : centreRel;
        transform.rotation = Quaternion.LookRotation(site.Dir);
        if (t >= 1f)
        {
            SetColliders(true);
            Enemy.NavMeshAgent.Enable();
            Enemy.NavMeshAgent.Warp(transform.position, true);
            // Ends inside, guarding if anyone is in the dimension and lurking otherwise.
            SetState(Dir.AnyPlayerInDimension ? BState.Guard : BState.Lurk);
        }
    }

    // ------------------------------------------------------------ the part that changes

    /// <summary>
    /// Inside the dimension with players: punish the doomed ones, otherwise keep near the
    /// doorway and throw out whoever comes close.
    /// </summary>
    private void Guard(EntityDirector.SiteInfo site)
    {
        if (!Dir.AnyPlayerInDimension) { SetState(BState.Lurk); return; }
        // Outside the dimension, it teleports home and continues on the next frame.
        if (!Dir.InDimension(transform.position)) { Enemy.EnemyTeleported(site.Home); return; }

        var doomed = Dir.HostNextDoomed();
        // A doomed player always comes before guarding.
        if (doomed != null) { SetState(BState.Punish, SemiFunc.PlayerGetSteamID(doomed)); Visual?.Shriek(); return; }

        // stand between the player nearest the doorway and the doorway
        var doorWorld = site.ExitInside;
        // Finds the non-disguised player inside the dimension who is nearest the inside exit. If
        // there is none, it waits.
        PlayerAvatar near = null;
        float nd = float.MaxValue;
        foreach (var pl in SemiFunc.PlayerGetAll())
        {
            if (pl == null || pl.isDisabled || Disguise.Is(pl) || !Dir.InDimension(pl.transform.position)) continue;
            float d = Flat(pl.transform.position - doorWorld).magnitude;
            if (d < nd) { nd = d; near = pl; }
        }
        if (near == null) return;

        var target = near.transform.position;
        var fromDoor = Flat(target - doorWorld);
        // Stands 45% of that player's distance out from the door, clamped to 1.2–2.6 m. Examples:
        // 4 m gives 1.8 m, 10 m gives 2.6 m, 1 m gives 1.2 m.
        float standOff = Mathf.Clamp(nd * 0.45f, 1.2f, 2.6f);
        // If the player stands on the door, it falls back to site.Dir.
        var stand = doorWorld + (fromDoor.sqrMagnitude > 0.01f ? fromDoor.normalized : site.Dir) * standOff;
        stand = Dir.ClampToDimension(stand);
        // Under 4.5 m it rushes and turns fast. Farther away it drifts.
        bool hunt = nd < 4.5f;
        Speed(hunt ? 4.6f : 1.4f);
        Go(stand);
        Face(target - transform.position, hunt ? 14f : 5f);

        float dist = Flat(target - transform.position).magnitude;
        // Throws only a player within 3.4 m of the door and 1.9 m of the body, who is not
        // tumbling, at most once every 2.5 s.
        if (nd < 3.4f && dist < 1.9f && Time.time >= _throwCooldownUntil && !near.isTumbling)
        {
            _throwCooldownUntil = Time.time + 2.5f;
            SetState(BState.Throw, SemiFunc.PlayerGetSteamID(near));
        }
    }

    private void Throw(EntityDirector.SiteInfo site)
    {
        Enemy.NavMeshAgent.Stop(0.1f);
        var p = Target;
        if (p != null) Face(p.transform.position - transform.position, 14f);

        if (!_thrown && StateTime > 0.38f)
        {
            _thrown = true;
            // re-check at release: the avatar can have moved during the 0.38s windup
            if (p != null && !p.isDisabled && Flat(p.transform.position - transform.position).magnitude < 2.4f)
            {
                // launched away from the doorway
                var away = Flat(p.transform.position - site.ExitInside);
                // The throw direction is 40% away from the doorway and 60% along site.Dir,
                // renormalised. It is scaled to 9 with 4.5 added upward.
                away = (away.normalized * 0.4f + site.Dir * 0.6f).normalized;
                Dir.HostThrow(p, away * 9f + Vector3.up * 4.5f);
                Visual?.Laugh(false);
            }
        }
        // Returns to guarding 2.1 s after entry, whether or not the throw landed.
        if (StateTime > ThrowTime) SetState(BState.Guard);
    }

    /// <summary>
    /// Host-driven punishment - hunt the doomed avatar, then slam them.
    /// </summary>
    private void Punish(EntityDirector.SiteInfo site)
    {
        var p = Target;
        // If the target has left the dimension or is gone, it moves on to the next doomed player
        // if there is one.
        if (p == null || p.isDisabled || !Dir.InDimension(p.transform.position))
        {
            // target left the dimension. Pick the next doomed victim if any;
            // otherwise go back to guarding.
            var next = Dir.HostNextDoomed();
            if (next != null) { SetState(BState.Punish, SemiFunc.PlayerGetSteamID(next)); return; }
            SetState(Dir.AnyPlayerInDimension ? BState.Guard : BState.Lurk);
            return;
        }

        var pp = p.transform.position;
        float dist = Flat(pp - transform.position).magnitude;

        // Chases at full speed and slams within 1.8 m.
        Speed(4.6f);
        Go(pp);
        Face(pp - transform.position, 12f);

        // slam on reach
        if (dist < 1.8f)
            SetState(BState.Slam, TargetId);
    }

    /// <summary>
    /// Wind up, then throw the victim toward the nearest dimension wall and damage them.
    /// </summary>
    private void Slam(EntityDirector.SiteInfo site)
    {
        Enemy.NavMeshAgent.Stop(0.1f);
        // Clears the manual destination so the root stays put while the slam plays.
        _manualDest = null;
        var p = Target;
        // Losing the target goes to Punish with no target, which then picks the next doomed player
        // or stops.
        if (p == null || p.isDisabled) { SetState(BState.Punish); return; }

        if (!_slammed)
            Face(p.transform.position - transform.position, 12f);

        // Fires once, 1.1 s in. It throws the victim towards the nearest dimension wall and
        // applies the damage.
        if (!_slammed && StateTime > 1.1f)
        {
            _slammed = true;
            var toward = Dir.NearestDimensionWallDir(p.transform.position);
            Dir.HostThrow(p, toward * 13f + Vector3.up * 2.5f);
            Dir.HostSlamDamage(p, 35, 0.35f);
            Visual?.Laugh(UnityEngine.Random.value < 0.5f);
        }
        // After 3 s it hunts the same target again. Slams repeat until the target leaves the
        // dimension or is disabled.
        if (StateTime > 3f) SetState(BState.Punish, TargetId);
    }

    // ------------------------------------------------------------ death

    /// <summary>
    /// On death: let go of the victim and despawn a little later.
    /// </summary>
    private void OnDeath()
    {
        // The visual reacts on every machine. The rest runs once, on the host, until a new spawn
        // clears _deathHandled.
        Visual?.OnDeath();
        if (!Host || _deathHandled) return;
        _deathHandled = true;
        ReleaseVictim();
        SetColliders(true);
        SetState(BState.Dead);
        // The despawn is delayed 3.2 s.
        Invoke(nameof(DespawnAfterDeath), 3.2f);
    }

    private void DespawnAfterDeath()
    {
        // Only the host despawns the parent.
        if (Parent != null && Host) Parent.Despawn();

        // back to lurking for the next spawn
        ApplyState(BState.Lurk, null);
        // Called directly instead of through SetState, so Lurk is applied even without a host
        // check or a state change. The state is sent only from the host.
        if (Host) Dir?.SendAiState(BState.Lurk, null);
    }
}
