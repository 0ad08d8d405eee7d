/*
 * Watches the local player for a drop onto a LoopBody and runs them through a four-phase sequence:
 * Out watches for the landing, Dive blurs the view toward the loop, In teleports them to a far
 * floating space, and Leave fades them back beside the loop. Update drives the phases each frame,
 * LateUpdate overrides the level fog after the game's own update, and the camera pre-cull and
 * post-render hooks change the main camera for each render and then restore it. Drift is a static
 * per-physics-step entry point that floats the body while inside. A single static instance backs
 * Inside, Diving and Drift. Each teleport is broadcast through a networked event, and receiving
 * clients pass the matching avatar to AvatarSnap.Mark.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace Pridedex.Loop;

// Dropping onto a loop from a height dives the local player into a separate
// space far away from the level. They float there for a while, until the
// loop is moved or grabbed by someone new, and then come back beside it.
internal class Atoms : MonoBehaviour
{
    /// <summary>
    /// Phases advance Out, Dive, In, Leave, then back to Out; Abort jumps straight to Out when the
    /// player stops being ready, or when they are still tumbling 3.1 s into the dive.
    /// </summary>
    private enum Phase { Out, Dive, In, Leave }

    /// <summary>
    /// Seconds of rising blur before Enter is tried; LeaveTime is the same for the ramp before
    /// Return.
    /// </summary>
    private const float DiveTime = 1.1f;
    private const float LeaveTime = 4f;

    /// <summary>
    /// Centre of the floating space: Enter lands the player within 2.5 units of it, and Drift pulls
    /// back once they are more than 6 away.
    /// </summary>
    private static readonly Vector3 Place = new Vector3(900f, 600f, 900f);
    /// <summary>
    /// Set in Awake; the static members read it, so with more than one component the last one woken
    /// is used.
    /// </summary>
    private static Atoms _instance;
    private static NetworkedEvent _event;

    private Phase _phase = Phase.Out;
    private bool _airborne;
    /// <summary>
    /// Seconds since the current phase began; every phase change resets it.
    /// </summary>
    private float _time;
    private float _stay;
    /// <summary>
    /// Screen effect strength from 0 to 1, passed to Burst each frame.
    /// </summary>
    private float _k;
    /// <summary>
    /// Highest feet height while airborne; it is reset to the feet height while grounded, so a drop
    /// is measured from the last ground contact.
    /// </summary>
    private float _peak;
    /// <summary>
    /// Time.time before which no new dive can start: 6 s after a return, 3 s after an abort.
    /// </summary>
    private float _cooldown;
    private LoopBody _loop;
    /// <summary>
    /// Loop centre at dive start; Disturbed compares the current centre against it.
    /// </summary>
    private Vector3 _loopAt;
    private Vector3 _back;
    private Vector3 _drift;
    /// <summary>
    /// The level at dive start; if LevelGenerator.Instance changes mid-sequence, ready fails and
    /// the sequence aborts.
    /// </summary>
    private LevelGenerator _level;
    private GameObject _cloud;
    private Burst _screen;
    /// <summary>
    /// Camera state saved by Pre and restored by Unhook.
    /// </summary>
    private Quaternion _rotation;
    private bool _fog;
    private float _far;
    private Color _background;
    private CameraClearFlags _flags;
    private Camera _hooked;
    /// <summary>
    /// Marks that LateUpdate has taken over the fog; _fogBefore keeps the setting to restore.
    /// </summary>
    private bool _clear;
    private bool _fogBefore;
    /// <summary>
    /// Players already grabbing the loop at entry; their grabs do not count as disturbance.
    /// </summary>
    private readonly HashSet<PlayerAvatar> _holders = new HashSet<PlayerAvatar>();
    /// <summary>
    /// Local rotations of the main camera and its parents saved in Begin and restored by Heal.
    /// </summary>
    private readonly List<KeyValuePair<Transform, Quaternion>> _upright =
        new List<KeyValuePair<Transform, Quaternion>>();

    /// <summary>
    /// Leave counts as inside, so the fog override, camera hook and Drift stay on while the exit
    /// blur ramps up.
    /// </summary>
    public static bool Inside =>
        _instance != null && (_instance._phase == Phase.In || _instance._phase == Phase.Leave);
    public static bool Diving => _instance != null && _instance._phase == Phase.Dive;

    public static void Register()
    {
        // Must run before any multiplayer Move, since Move raises through _event.
        _event = new NetworkedEvent("sch_o", OnMoved);
    }

    private static void OnMoved(EventData e)
    {
        // Payload is the Steam ID string sent by Move; other payloads are ignored.
        var id = e.CustomData as string;
        if (id == null) return;
        foreach (var p in SemiFunc.PlayerGetAll())
        {
            if (p != null && SemiFunc.PlayerGetSteamID(p) == id) AvatarSnap.Mark(p, Vector3.zero);
        }
    }

    private void Awake()
    {
        _instance = this;
    }

    private void OnEnable()
    {
        // These fire for every camera; Pre filters to the main camera.
        Camera.onPreCull += Pre;
        Camera.onPostRender += Post;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= Pre;
        Camera.onPostRender -= Post;
        // Restores a camera hooked for this frame so its dark settings are not left behind.
        Unhook();
    }

    private void LateUpdate()
    {
        // The game refreshes the fog every frame, so it is overridden here,
        // after every Update.
        if (Inside)
        {
            if (!_clear)
            {
                _clear = true;
                _fogBefore = RenderSettings.fog;
            }
            RenderSettings.fog = false;
            RenderSettings.fogStartDistance = 500f;
            RenderSettings.fogEndDistance = 1000f;
            RenderSettings.fogColor = new Color(0.004f, 0.006f, 0.022f);
        }
        else if (_clear)
        {
            _clear = false;
            // Fog on/off comes back from the saved value, but the colour is taken from
            // EnvironmentDirector.
            RenderSettings.fog = _fogBefore;
            var env = EnvironmentDirector.Instance;
            if (env != null)
            {
                RenderSettings.fogColor = env.FogColor;
                if (Camera.main != null) Camera.main.backgroundColor = env.FogColor;
            }
        }
    }

    private void Update()
    {
        // Restores any camera still hooked from the last frame, so the next Pre saves fresh
        // values.
        Unhook();
        var me = SemiFunc.PlayerAvatarLocal();
        var pc = PlayerController.instance;
        bool ready = me != null && pc != null && SemiFunc.RunIsLevel() &&
                     LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                     !me.isDisabled && (_phase == Phase.Out || _level == LevelGenerator.Instance);
        if (!ready)
        {
            // Losing readiness mid-sequence aborts and clears the blur.
            if (_phase != Phase.Out) Abort();
            Screen_(0f);
            return;
        }

        _time += Time.deltaTime;
        switch (_phase)
        {
            case Phase.Out:
                // Fades at 1.4 per second, so a full blur left by Return takes about 0.7 s to
                // clear.
                _k = Mathf.MoveTowards(_k, 0f, Time.deltaTime * 1.4f);
                Watch(me, pc);
                break;
            case Phase.Dive:
                pc.InputDisable(0.2f);
                if (_loop != null && CameraAim.Instance != null)
                {
                    CameraAim.Instance.AimTargetSet(_loop.Center, 0.2f, 9f, gameObject, 90);
                }
                // Linear ramp: 0.55 s into the dive, k = 0.5.
                _k = Mathf.Clamp01(_time / DiveTime);
                // Enter may leave the phase at Dive while tumbling; _time keeps counting so its
                // 3.1 s limit is reached.
                if (_time >= DiveTime) Enter(me, pc);
                break;
            case Phase.In:
                _k = Mathf.MoveTowards(_k, 0f, Time.deltaTime * 1.4f);
                pc.InputDisable(0.2f);
                // Ends after the random stay of 60 to 90 s, or on disturbance.
                if (_time >= _stay || Disturbed(me))
                {
                    _phase = Phase.Leave;
                    _time = 0f;
                }
                break;
            case Phase.Leave:
                pc.InputDisable(0.2f);
                // Linear ramp over 4 s: 2 s in, k = 0.5.
                _k = Mathf.Clamp01(_time / LeaveTime);
                if (_time >= LeaveTime) Return(pc);
                break;
        }
        Screen_(_k);
    }

    private void Watch(PlayerAvatar me, PlayerController pc)
    {
        // When tumbling, the tumble body's position and velocity replace the controller's.
        bool tumbling = me.isTumbling && me.tumble != null;
        var feet = tumbling
            ? me.tumble.transform.position + Vector3.down * 0.3f * LocalBody.Size
            : pc.transform.position;
        float lift = tumbling ? me.tumble.physGrabObject.rbVelocity.y : pc.rb.linearVelocity.y;
        bool grounded = !tumbling && pc.CollisionController.Grounded;
        // True only on the first grounded frame after being airborne.
        bool settled = grounded && _airborne;
        // Airborne and moving down faster than 0.8 units per second.
        bool falling = !grounded && lift < -0.8f;
        _airborne = !grounded;
        if (!grounded) _peak = Mathf.Max(_peak, feet.y);

        if ((settled || falling) && Time.time >= _cooldown)
        {
            var loop = Under(feet);
            // The peak must be more than 0.45 above the loop centre: a peak of 2.0 over a centre
            // of 1.4 gives 0.6 and starts a dive.
            if (loop != null && _peak - loop.Center.y > 0.45f)
            {
                Begin(loop, feet, me, pc, tumbling);
                return;
            }
        }
        // Comes after the check, so the landing frame still uses the airborne peak.
        if (grounded) _peak = feet.y;
    }

    private static LoopBody Under(Vector3 feet)
    {
        // Thin sphere cast from 0.25 above the feet down 0.36, reaching 0.11 below them, ignoring
        // triggers; the first hit with a LoopBody parent is returned.
        foreach (var hit in Physics.SphereCastAll(feet + Vector3.up * 0.25f, 0.025f, Vector3.down, 0.36f, -1,
                     QueryTriggerInteraction.Ignore))
        {
            var loop = hit.collider.GetComponentInParent<LoopBody>();
            if (loop != null) return loop;
        }
        return null;
    }

    private void Begin(LoopBody loop, Vector3 p, PlayerAvatar me, PlayerController pc, bool tumbling)
    {
        var at = loop.Center;
        _loop = loop;
        _loopAt = at;

        // Return direction is the horizontal offset from loop to player; within 0.1 units of the
        // centre it falls back to behind the player's facing.
        var toward = p - at;
        toward.y = 0f;
        if (toward.sqrMagnitude < 0.01f) toward = -pc.transform.forward;
        toward.y = 0f;
        // Landing is 0.45 out from the centre, or the centre itself if a Default-layer collider
        // lies between.
        var landing = at + toward.normalized * 0.45f;
        if (Physics.Linecast(at + Vector3.up * 0.3f, landing + Vector3.up * 0.3f,
                LayerMask.GetMask(new[] { "Default" }), QueryTriggerInteraction.Ignore)) landing = at;
        // Drops to a floor found within 4 units below a point 0.4 above landing, raised by 0.05;
        // with no floor, landing is used as is.
        _back = Physics.Raycast(landing + Vector3.up * 0.4f, Vector3.down, out var floor, 4f,
            LayerMask.GetMask(new[] { "Default" }), QueryTriggerInteraction.Ignore)
            ? floor.point + Vector3.up * 0.05f : landing;

        var grabber = me.physGrabber;
        // If the local player holds this loop, it is released before the dive.
        if (grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject == loop.Grab)
        {
            grabber.ReleaseObject(loop.Grab.photonView.ViewID, 1f);
        }
        if (tumbling) me.tumble.TumbleRequest(false, false);

        // Saves camera rotations before the dive's camera changes begin.
        Remember();
        _level = LevelGenerator.Instance;
        _phase = Phase.Dive;
        _time = 0f;
        _airborne = false;
    }

    private void Enter(PlayerAvatar me, PlayerController pc)
    {
        // Retried every frame while tumbling; after 3.1 s, 2 s past DiveTime, it aborts.
        if (me.isTumbling)
        {
            // Still rolling: keep standing them up, and give up after a while.
            if (_time > 3.1f)
            {
                Abort();
                return;
            }
            me.tumble.TumbleRequest(false, false);
            return;
        }
        _phase = Phase.In;
        _time = 0f;
        _k = 1f;
        _stay = UnityEngine.Random.Range(60f, 90f);
        // Current holders are recorded so Disturbed ignores them.
        _holders.Clear();
        if (_loop != null && _loop.Grab != null)
        {
            foreach (var g in _loop.Grab.playerGrabbing)
            {
                if (g != null) _holders.Add(g.playerAvatar);
            }
        }
        BuildCloud();
        // Levels the view along the current forward before teleporting.
        LevelView(pc.transform.forward);
        Move(me, pc, Place + UnityEngine.Random.insideUnitSphere * 2.5f);
        // Starting drift velocity of 0.4 in a random direction.
        _drift = UnityEngine.Random.onUnitSphere * 0.4f;
    }

    private bool Disturbed(PlayerAvatar me)
    {
        // A missing or disabled loop ends the stay at once, even within the first 2 s.
        if (_loop == null || !_loop.isActiveAndEnabled) return true;
        // The loop being moved, or grabbed by someone who was not already
        // holding it, brings them back.
        if (_time < 2f) return false;
        // Moving the loop centre more than 1 unit from where it was counts as disturbance.
        if (Vector3.Distance(_loop.Center, _loopAt) > 1f)
        {
            return true;
        }
        if (_loop.Grab != null)
        {
            foreach (var g in _loop.Grab.playerGrabbing)
            {
                // The local player's own grab never counts.
                if (g != null && g.playerAvatar != me && !_holders.Contains(g.playerAvatar)) return true;
            }
        }
        return false;
    }

    private void Return(PlayerController pc)
    {
        Unhook();
        var me = SemiFunc.PlayerAvatarLocal();
        _phase = Phase.Out;
        _time = 0f;
        _k = 1f;
        _cooldown = Time.time + 6f;
        Move(me, pc, _back);
        // Faces the player toward the loop from the return point.
        LevelView(_loopAt - _back);
        // Heal runs now and again 0.5 s later; it works only because _phase was already set to Out
        // above.
        Heal();
        Invoke(nameof(Heal), 0.5f);
        // Drift turned gravity off every physics step while inside.
        pc.rb.useGravity = true;
        // Resetting the peak to the return height keeps the teleport from counting as a drop.
        _peak = _back.y;
        if (_cloud != null) Destroy(_cloud);
    }

    private void Remember()
    {
        _upright.Clear();
        var cam = Camera.main;
        var aim = CameraAim.Instance != null ? CameraAim.Instance.transform : null;
        // Walks from the camera up through its parents, skipping the CameraAim transform, whose
        // rotation LevelView sets instead.
        for (var t = cam != null ? cam.transform : null; t != null; t = t.parent)
        {
            if (t != aim) _upright.Add(new KeyValuePair<Transform, Quaternion>(t, t.localRotation));
        }
    }

    private void Heal()
    {
        if (Inside || Diving) return;
        foreach (var p in _upright)
        {
            if (p.Key != null) p.Key.localRotation = p.Value;
        }
    }

    private static void LevelView(Vector3 direction)
    {
        var aim = CameraAim.Instance;
        if (aim == null) return;
        direction.y = 0f;
        // Yaw comes from the horizontal direction; a zero or vertical direction keeps the current
        // yaw.
        float yaw = direction.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(direction).eulerAngles.y
            : aim.transform.localEulerAngles.y;
        // Clears the aim target set during the dive before setting the player aim.
        aim.AimTargetTimer = 0f;
        aim.AimTargetLerp = 0f;
        aim.AimTargetActive = false;
        aim.AimTargetPriority = 999;
        aim.AimTargetObject = null;
        aim.SetPlayerAim(Quaternion.Euler(0f, yaw, 0f), true);
    }

    private void Abort()
    {
        Unhook();
        // Heal is delayed 0.1 s; it returns early while inside or diving, and _phase is Out by the
        // time it runs.
        Invoke(nameof(Heal), 0.1f);
        _phase = Phase.Out;
        _k = 0f;
        _cooldown = Time.time + 3f;
        if (_cloud != null) Destroy(_cloud);
        if (PlayerController.instance != null && PlayerController.instance.rb != null)
        {
            PlayerController.instance.rb.useGravity = true;
        }
    }

    private static void Move(PlayerAvatar me, PlayerController pc, Vector3 target)
    {
        var cam = Camera.main;
        if (cam == null) return;
        // Teleports by the offset from the controller to the target.
        Portals.PortalSystem.TeleportLocalPlayer(cam, target - pc.transform.position);
        // Arrival starts at rest with the falling state reset.
        pc.rb.linearVelocity = Vector3.zero;
        pc.CollisionController.ResetFalling();
        if (SemiFunc.IsMultiplayer() && me != null)
        {
            // Sends the local Steam ID reliably to other clients, where OnMoved handles it.
            _event.RaiseEvent(SemiFunc.PlayerGetSteamID(me), new RaiseEventOptions
            {
                Receivers = ReceiverGroup.Others
            }, SendOptions.SendReliable);
        }
    }

    // While inside, the body floats with a slow wander, and is pulled back
    // towards the place once it strays too far.
    public static void Drift(PlayerController pc)
    {
        var atoms = _instance;
        // Acts only while inside and with a non-kinematic body.
        if (atoms == null || !Inside || pc.rb == null || pc.rb.isKinematic) return;
        float t = Time.time;
        // Three Perlin samples at different rates and offsets give a slow wander of -0.5 to 0.5
        // per axis.
        var wander = new Vector3(
            Mathf.PerlinNoise(t * 0.11f, 1f) - 0.5f,
            Mathf.PerlinNoise(t * 0.13f, 7f) - 0.5f,
            Mathf.PerlinNoise(t * 0.09f, 13f) - 0.5f);
        var home = Place - pc.rb.position;
        atoms._drift += wander * Time.fixedDeltaTime * 0.35f;
        if (home.magnitude > 6f) atoms._drift += home.normalized * Time.fixedDeltaTime * 0.2f;
        // Drift speed is capped at 0.55 units per second.
        atoms._drift = Vector3.ClampMagnitude(atoms._drift, 0.55f);
        pc.rb.useGravity = false;
        pc.rb.linearVelocity = atoms._drift;
        // Zeroing these each step keeps movement input, tumbling and fall distance from building
        // up while floating.
        pc.VelocityRelative = Vector3.zero;
        pc.VelocityRelativeNew = Vector3.zero;
        pc.tumbleInputDisableTimer = 0.5f;
        pc.CollisionController.fallDistance = 0f;
    }

    // The screen effect on the main camera follows k and is off at zero.
    private void Screen_(float k)
    {
        var cam = Camera.main;
        if (cam == null) return;
        // Burst is looked up or added when none is held or the main camera has changed.
        if (k > 0.001f && (_screen == null || _screen.gameObject != cam.gameObject))
        {
            _screen = cam.GetComponent<Burst>();
            if (_screen == null) _screen = cam.gameObject.AddComponent<Burst>();
        }
        if (_screen == null) return;
        _screen.K = k;
        _screen.enabled = k > 0.001f;
    }

    // While inside, the main camera draws a dark sky without fog and sways
    // slowly; everything is put back after the frame.
    private void Pre(Camera c)
    {
        // Hooks at most one camera until Unhook, and only the main camera while inside.
        if (_hooked != null || !Inside || c == null || c != Camera.main) return;
        _hooked = c;
        _fog = RenderSettings.fog;
        _far = c.farClipPlane;
        _background = c.backgroundColor;
        _flags = c.clearFlags;
        _rotation = c.transform.localRotation;
        RenderSettings.fog = false;
        c.farClipPlane = 90f;
        c.backgroundColor = new Color(0.004f, 0.006f, 0.022f);
        c.clearFlags = CameraClearFlags.SolidColor;

        float t = Time.time;
        // Sway on top of the saved rotation: pitch up to 9 degrees, yaw up to 11, roll up to 87
        // (75 plus 12); Unhook restores the saved rotation.
        c.transform.localRotation = _rotation * Quaternion.Euler(
            Mathf.Sin(t * 0.21f) * 9f,
            Mathf.Sin(t * 0.17f + 2f) * 11f,
            Mathf.Sin(t * 0.11f) * 75f + Mathf.Sin(t * 0.37f) * 12f);
    }

    private void Post(Camera c)
    {
        if (c == _hooked) Unhook();
    }

    private void Unhook()
    {
        if (_hooked == null) return;
        var c = _hooked;
        // Cleared first so a second Unhook call does nothing.
        _hooked = null;
        RenderSettings.fog = _fog;
        c.farClipPlane = _far;
        c.backgroundColor = _background;
        c.clearFlags = _flags;
        c.transform.localRotation = _rotation;
    }

    private void BuildCloud()
    {
        // Replaces any earlier cloud so only one exists.
        if (_cloud != null) Destroy(_cloud);
        _cloud = new GameObject("sch_n");
        _cloud.transform.position = Place;
        _cloud.AddComponent<Cloud>();
    }
}
