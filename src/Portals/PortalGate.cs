/*
 * Keeps one gate per owner string. Each gate has painted ends A and B, a frame and a view, plus
 * the fixed wall colliders that sit around end A. Each physics step it switches off wall
 * collisions for the local player, nearby grabbable objects and enemies while they are inside the
 * gate's zone. It also moves objects and enemies by Offset when they cross a face inside the
 * opening, and lifts anything that sinks below the floor back in front of A. Each frame it moves
 * Open toward its target and, while closing, pushes out bodies taller than the opening. Camera
 * crossings happen only when outside code calls CheckCameraCrossing. Objects and enemies are moved
 * only on the master or in single player; the local player is moved on its own machine.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pridedex.Portals;

/// <summary>
/// A portal pair is a shared opening: one wall, two ends. Each gate owns both painted faces (A and B)
/// and the view that renders the other side. All crossing logic reads A..B from whichever end you're
/// standing at; Dir and Pocket mean the same from either end, so the code is symmetric.
/// </summary>
class PortalGate : MonoBehaviour
{
    /// <summary>
    /// Keyed by owner. TryGet reports false for a null owner, a missing key, or a gate Unity has
    /// already destroyed.
    /// </summary>
    internal static readonly Dictionary<string, PortalGate> All = new();
    /// <summary>
    /// When set and it returns true for an enemy, that enemy is neither moved across by
    /// UpdateEnemies nor pushed by Squeeze. It still gets its wall collisions switched off and can
    /// still be caught by SafetyNet.
    /// </summary>
    internal static System.Func<Enemy, bool> SkipEnemy;
    /// <summary>
    /// The same 0.3 is reused as the floor-ray grid step, the ray start offset, the least tube
    /// depth and the frame's extra height.
    /// </summary>
    private const float PaintingStep = 0.3f;
    public string Owner { get; private set; }
    public PortalPlan Plan { get; private set; }
    public Vector3 A => Plan.A;
    public Vector3 B { get; private set; }
    public Vector3 Dir => Plan.Dir;
    public Vector3 U { get; private set; }
    public Vector3 V { get; private set; }
    public float Width => Plan.Width;
    public float Height => Plan.Height;
    public bool IsPocket => Plan.Pocket;
    public float FloorA => Plan.FloorA;
    public float FloorB { get; private set; }
    /// <summary>
    /// Adding Offset maps a point at end A to the same spot at end B; subtracting maps B back to A.
    /// For example, with A at (0,0,0) and B at (10,0,4), a body 0.2 behind A's face lands 0.2 in
    /// front of B's face.
    /// </summary>
    public Vector3 Offset => B - A;
    public PortalView View { get; private set; }

    /// <summary>
    /// Filled once in Init. Every collision pairing made by SetIgnore is against this array only.
    /// </summary>
    private Collider[] _wall = new Collider[0];
    /// <summary>
    /// A fraction from 0 to 1. OpenHeight, the opening tests, crossing and squeezing all scale with
    /// it.
    /// </summary>
    public float Open { get; private set; }
    private float _openTarget;
    /// <summary>
    /// Holds Open from the previous frame, so that Update can tell when the gate is shrinking.
    /// </summary>
    private float _lastOpenForSqueeze;
    private float _nextScan;
    /// <summary>
    /// Lets outside code register its own colliders under a key in the same table. Shutdown
    /// restores them with the rest.
    /// </summary>
    public void IgnoreWallFor(UnityEngine.Object key, Collider[] cols, bool on) => SetIgnoring(key, cols, on);

    public static bool TryGet(string owner, out PortalGate gate) { gate = null; return owner != null && All.TryGetValue(owner, out gate) && gate != null; }

    /// <summary>
    /// Remove runs first, so a gate that already exists for this owner gets its collisions restored
    /// before the new one takes its place.
    /// </summary>
    public static void Create(string owner, PortalPlan plan)
    {
        Remove(owner);
        var g = new GameObject("sch_Gate").AddComponent<PortalGate>();
        g.Init(owner, plan);
        All[owner] = g;
        PortalSystem.Ensure();  // the crossing Updates only run once a gate exists
    }

    public static void Remove(string owner)
    {
        // The entry is removed from All before Shutdown, so TryGet stops finding the gate at once.
        if (owner == null || !All.TryGetValue(owner, out var g)) return;
        All.Remove(owner);
        if (g != null) g.Shutdown();
    }

    /// <summary>
    /// The keys are copied first because Remove changes All while the loop runs.
    /// </summary>
    public static void RemoveAll() { foreach (var k in All.Keys.ToList()) Remove(k); PortalGrab.ClearAll(); }

    void Init(string owner, PortalPlan plan)
    {
        // U and V are copied from the plan and stay fixed. A, Dir and the sizes are read live from
        // Plan.
        Owner = owner; Plan = plan; U = plan.U; V = plan.V;
        transform.SetPositionAndRotation(plan.A, Quaternion.LookRotation(plan.Dir, V));
        // One sample from A's opening edge.
        FindWallMaterial(A + V * (Height * 0.5f) - Dir * PaintingStep, Dir);
        // B and FloorB must be set before FindWallColliders runs, because it measures floors at
        // Center(false), which reads B.
        B = plan.B; FloorB = plan.FloorB;
        // _tubeDepthA must be set before the frame is built and before the wall search, since both
        // use it.
        _tubeDepthA = Mathf.Max(PaintingStep, plan.TubeDepth);
        // The frame starts 0.3 below A and is 0.3 taller than the opening, so its top still lines
        // up with A + V*Height.
        _frameA = PortalFrame.Build(transform, A - V * PaintingStep, Dir, V, Width, Height + PaintingStep, _tubeDepthA, true, plan.Layer);
        // Painting A faces -Dir and painting B faces Dir. FrontA and FrontB measure distance along
        // those same directions.
        _visualA = PortalSkin.CreatePainting(transform, A, -Dir, V, Width, Height, plan.Canvas, "A");
        _visualB = PortalSkin.CreatePainting(transform, B, Dir, V, Width, Height, plan.Canvas, "B");
        _wall = FindWallColliders();
        // The view is created last, once every field the gate exposes has been set.
        View = PortalView.Create(this);
    }

    float _tubeDepthA;

    private PortalSkin _visualA, _visualB;
    private PortalFrame _frameA, _frameB;

    public void SetOpenTarget(float open) => _openTarget = Mathf.Clamp01(open);

    public float OpenTarget => _openTarget;

    public float OpenHeight => Open * Height;  // current opening height (for squeeze checks)

    /// <summary>
    /// Every key in _ignoring gets its wall collisions back before the object is destroyed. The
    /// wall colliders and the bodies outlive the gate, so they would otherwise keep passing through
    /// each other.
    /// </summary>
    void Shutdown()
    {
        PortalChase.ClearPortal(this);
        // Release any object THIS player is carrying before the zone goes away — otherwise it hangs in hand.
        var lp = SemiFunc.PlayerAvatarLocal();
        if (lp != null && PortalGrab.Has(lp)) PortalGrab.Set(lp, Vector3.zero);
        foreach (var kv in _ignoring) SetIgnore(kv.Value, false);
        _ignoring.Clear();
        if (View != null) View.Dispose();
        Destroy(gameObject);
    }

    // Finds the material of the wall just behind the opening.
    static Material FindWallMaterial(Vector3 from, Vector3 dir)
    {
        // Casts 0.8 m toward the wall and returns null if nothing is hit.
        if (!Physics.Raycast(from, dir, out var hit, 0.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return null;
        var r = hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInParent<Renderer>();
        if (r == null)
        {
            float best = float.MaxValue;
            // If the hit collider has no renderer, this searches its parent's children for the
            // MeshRenderer whose bounds hold the hit point and whose centre lies closest to that
            // point.
            foreach (var c in ((hit.collider.transform.parent != null ? hit.collider.transform.parent : hit.collider.transform)).GetComponentsInChildren<Renderer>())
            {
                if (c is not MeshRenderer m) continue; // collision proxies are non-mesh renderers (no material)
                if (!m.bounds.Contains(hit.point + dir * 0.02f) && !m.bounds.Contains(hit.point)) continue;
                float d = (m.bounds.center - hit.point).sqrMagnitude;
                if (d < best) { best = d; r = m; }
            }
        }
        return r != null ? r.sharedMaterial : null;
    }

    float _squeezeCooldownUntil;

    // Effective extents of the plane after Roll.
    float ExtV => Width * Mathf.Abs(Mathf.Sin(Plan.Roll * Mathf.Deg2Rad)) + Height * Mathf.Abs(Mathf.Cos(Plan.Roll * Mathf.Deg2Rad));
    /// <summary>
    /// A worked example: with Width 1, Height 2 and Roll 90, ExtV = 1 and ExtH = 2. With Roll 0 the
    /// values swap, giving ExtV = 2 and ExtH = 1.
    /// </summary>
    float ExtH => Width * Mathf.Abs(Mathf.Cos(Plan.Roll * Mathf.Deg2Rad)) + Height * Mathf.Abs(Mathf.Sin(Plan.Roll * Mathf.Deg2Rad));

    /// <summary>The wall is any static solid that overlaps the box around A's tube. Floors found
    /// under either opening and low props resting on the floor are left out.</summary>
    Collider[] FindWallColliders()
    {
        // The box runs from A's centre into the tube to just past its depth. It starts 0.12 above
        // FloorA so the floor isn't caught, and ends 0.3 above the rolled top. It is padded 0.6 to
        // each side.
        float depth = _tubeDepthA + 0.05f;
        var mid = Center(true) + Dir * (depth * 0.5f);
        float bottom = FloorA + 0.12f;
        float top = Center(true).y + ExtV * 0.5f + PaintingStep;
        var boxCenter = new Vector3(mid.x, (bottom + top) * 0.5f, mid.z);
        var halfExtents = new Vector3(ExtH * 0.5f + 0.6f, Mathf.Max(0.1f, (top - bottom) * 0.5f), depth * 0.5f);
        // Triggers, anything with a Rigidbody, grabbables, players and gates are left out, so only
        // fixed scene geometry stays.
        var region = Physics.OverlapBox(boxCenter, halfExtents, Quaternion.LookRotation(Dir), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            .Where(x => x != null && !x.isTrigger && x.attachedRigidbody == null && x.GetComponentInParent<PhysGrabObject>() == null
                        && x.GetComponentInParent<PlayerController>() == null && x.GetComponentInParent<PlayerAvatar>() == null && x.GetComponentInParent<PortalGate>() == null)
            .ToList();
        var right = Vector3.Cross(Vector3.up, Dir);
        float lat = ExtH * 0.5f + 1f;
        var surfaces = new HashSet<Collider>();
        // Casts 3 m downward rays from 1.2 above the floor over a grid. The grid spans ±lat
        // sideways in 0.3 steps and runs out from the face in 0.3 steps starting at 0.1: toward
        // -Dir for end A and toward Dir for end B. Any hit whose surface faces mostly upward
        // (normal.y > 0.5) counts as floor.
        void Collect(Vector3 basePoint, float floorY)
        {
            for (float o = -lat; o <= lat + 0.001f; o += PaintingStep)
                for (float along = 0.1f; along <= 1.6f; along += PaintingStep)
                {
                    var p = basePoint + right * o + Dir * 0f;
                    p = new Vector3(p.x, floorY + 1.2f, p.z);
                    foreach (var h in Physics.RaycastAll(p + (basePoint == Center(true) ? -Dir : Dir) * along, Vector3.down, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                        if (h.normal.y > 0.5f) surfaces.Add(h.collider);
                }
        }
        Collect(Center(true), FloorA);
        // A pocket gate has no floor of its own at end B, so only A's floor is sampled.
        if (!IsPocket) Collect(Center(false), FloorB);
        // Also removed: anything whose top lies below FloorA + 0.3, and anything shorter than 0.4
        // whose top lies below FloorA + 0.6.
        region.RemoveAll(x => surfaces.Contains(x) || x.bounds.max.y < FloorA + PaintingStep || (x.bounds.size.y < 0.4f && x.bounds.max.y < FloorA + 0.6f));
        return region.ToArray();
    }

    /// <summary>Emergency drop from the tube back into the opening.</summary>
    void SafetyNet()
    {
        // A flat box around A: within ExtH/2 + 1.5 sideways, and from 2 m in front of the face to
        // 2 m past the tube depth.
        bool NearPortal(Vector3 p)
        {
            var d = p - Center(true); d.y = 0f;
            float f = Vector3.Dot(d, Dir);
            return Mathf.Abs(Vector3.Dot(d, Vector3.Cross(Vector3.up, Dir))) < ExtH * 0.5f + 1.5f && f > -2f && f < _tubeDepthA + 2f;
        }
        // The landing spot is 0.8 in front of A's face and 0.1 above FloorA.
        var back = Center(true) - Dir * 0.8f; back.y = FloorA + 0.1f;
        var lp = PlayerController.instance;
        // The local player always gets its OWN drop (a stuck victim's own machine owns it; a client
        // can't teleport another PLAYER off their owner, so the shared one-per-object path fails).
        if (lp != null && NearPortal(lp.transform.position) && lp.transform.position.y < FloorA - 1.2f)
        {
            var la = SemiFunc.PlayerAvatarLocal();
            // The height step is measured from the avatar visuals when they exist, so the visual
            // body rather than the controller lands at back.y.
            float ay = la != null && la.playerAvatarVisuals != null ? la.playerAvatarVisuals.transform.position.y : lp.transform.position.y;
            var dropDelta = new Vector3(back.x - lp.transform.position.x, back.y - ay, back.z - lp.transform.position.z);
            var drCam = Camera.main;
            if (drCam != null) PortalSystem.TeleportLocalPlayer(drCam, dropDelta);
            if (lp.rb != null) lp.rb.linearVelocity = Vector3.zero;
        }
        // Grab objects and enemies below are moved only by the master. The local player case above
        // runs on every machine.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        foreach (var p in _near)
        {
            if (p == null || p.rb == null || p.isEnemy) continue;
            var pos = p.rb.position;
            // Objects are rescued once they are 1.2 below FloorA; enemies further down wait until
            // 1.5 below. Objects land 0.4 above the spot.
            if (!NearPortal(pos) || pos.y > FloorA - 1.2f) continue;
            p.Teleport(back + Vector3.up * 0.4f, p.rb.rotation);
            p.rb.linearVelocity = Vector3.zero;
        }
        if (EnemyDirector.instance == null) return;
        foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
        {
            var e = enemy != null ? enemy.Enemy : null;
            if (e == null || !enemy.Spawned || !NearPortal(e.transform.position) || e.transform.position.y > FloorA - 1.5f) continue;
            e.EnemyTeleported(back);
        }
    }

    /// <summary>
    /// At the default speed of 3, going from closed to fully open takes about a third of a second.
    /// </summary>
    void Update()
    {
        // Animate open amount toward target
        Open = Mathf.MoveTowards(Open, _openTarget, Time.deltaTime * (Plan.OpenSpeed > 0f ? Plan.OpenSpeed : 3f));

        _visualA?.SetOpen(Open);
        _visualB?.SetOpen(Open);
        // While a painting gate is open, frame A gets the same extra 0.3 it was lowered by in
        // Init.
        _frameA?.SetOpenHeight(OpenHeight + (Plan.Painting && Open > 0.01f ? PaintingStep : 0f));
        _frameB?.SetOpenHeight(OpenHeight);

        // Squeeze check when closing
        if (Open < _lastOpenForSqueeze - 0.001f)
            Squeeze();
        // Updated after the check, so Squeeze runs on each frame where Open fell by more than
        // 0.001.
        _lastOpenForSqueeze = Open;
    }

    /// <summary>
    /// Collisions are switched first, so the rescue and crossing steps in this tick see the current
    /// state. Objects are rescanned every 0.2 s, not every tick.
    /// </summary>
    void FixedUpdate()
    {
        UpdateLocalPlayerCollision();
        SafetyNet();
        if (Time.time >= _nextScan) { _nextScan = Time.time + 0.2f; ScanObjects(); }
        UpdateObjects();
        if (SemiFunc.IsMasterClientOrSingleplayer()) UpdateEnemies();
    }

    void LateUpdate()
    {
        DrawStraddlers();
    }

    // --- geometry about THIS gate's own flat surface -------------------------

    public Vector3 Center(bool sideA) => (sideA ? A : B) + V * (Height * 0.5f);

    // How far (metres) in front of each end's surface a point is.
    float FrontA(Vector3 p) => Vector3.Dot(p - A, -Dir);
    /// <summary>
    /// A positive value means in front of that end's painting; zero or below means at or behind the
    /// face. For example, a point 0.5 along -Dir from A has FrontA = 0.5.
    /// </summary>
    float FrontB(Vector3 p) => Vector3.Dot(p - B, Dir);

    /// <summary>
    /// x is the distance across the opening along U; y is the height above that end's base along V.
    /// </summary>
    Vector2 Local(Vector3 p, bool sideA) { var d = p - (sideA ? A : B); return new Vector2(Vector3.Dot(d, U), Vector3.Dot(d, V)); }
    public bool InOpeningAt(Vector3 p, bool sideA, float margin = 0f)
    {
        var pt = Local(p, sideA);
        // The test reaches from 0.3 below the base up to the current OpenHeight. With Height 2 and
        // Open 0.5, a point at y = 1.2 fails unless margin is 0.2 or more.
        return Mathf.Abs(pt.x) <= Width * 0.5f + margin && pt.y >= -0.3f - margin && pt.y <= OpenHeight + margin;
    }
    bool InOpening(Vector3 p, bool sideA, float margin = 0f) => InOpeningAt(p, sideA, margin);

    /// <summary>Near A-face through the whole tube and past B's mouth — everything is off then.</summary>
    bool InZone(Vector3 p)
    {
        // A closed gate has no zone, so every collision it switched off is restored on the next
        // update.
        if (Open <= 0.01f) return false;
        var la = Local(p, true);
        float fa = FrontA(p);
        // Near A, the zone spans the full Height (not OpenHeight) plus 0.3 above. Along the face
        // direction it runs from 0.9 in front of the face to 0.9 past the tube.
        bool onA = Mathf.Abs(la.x) <= Width * 0.5f + 0.2f && la.y > -0.6f && la.y < Height + PaintingStep && fa < 0.9f && fa > -_tubeDepthA - 0.9f;
        if (onA) return true;
        var lb = Local(p, false);
        float fb = FrontB(p);
        // Near B, the zone runs from 0.9 in front of the face with no limit behind it, except that
        // a pocket gate stops it 1.5 behind.
        return Mathf.Abs(lb.x) <= Width * 0.5f + 0.2f && lb.y > -0.6f && lb.y < Height + PaintingStep && fb < 0.9f && (!IsPocket || fb > -1.5f);
    }

    // --- object crossing -------------------------------------------------------

    readonly Dictionary<Object, Collider[]> _ignoring = new();
    readonly List<PhysGrabObject> _near = new();
    /// <summary>
    /// Each object's last Side value. A missing entry reads as 0, so an object can't cross on the
    /// first step it is tracked.
    /// </summary>
    readonly Dictionary<Object, int> _prevSide = new();
    /// <summary>
    /// The time until which a body is skipped. Crossing and squeeze share it, so a body just moved
    /// by one isn't moved at once by the other.
    /// </summary>
    readonly Dictionary<Object, float> _cooldown = new();
    /// <summary>
    /// Each enemy's last position. Vector3.zero means there is no sample yet.
    /// </summary>
    readonly Dictionary<Object, Vector3> _enemyLast = new();
    private void SetIgnore(Collider[] cols, bool ignore)
    {
        // Each given collider is paired with every wall collider, so the cost is the collider
        // count times the wall count.
        foreach (var c in cols)
        {
            if (c == null) continue;
            foreach (var s in _wall)
                if (s != null) Physics.IgnoreCollision(c, s, ignore);
        }
    }
    private void SetIgnoring(Object key, Collider[] cols, bool on)
    {
        bool had = _ignoring.ContainsKey(key);
        if (on == had) return;
        if (on) { _ignoring[key] = cols; SetIgnore(cols, true); }
        else { SetIgnore(_ignoring[key], false); _ignoring.Remove(key); }
    }

    void UpdateLocalPlayerCollision()
    {
        var lp = PlayerController.instance;
        if (lp == null) return;
        // Filled once and refilled only while empty.
        if (_playerCols == null || _playerCols.Length == 0)
            _playerCols = lp.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
        // The test point is 0.5 above the controller's position.
        SetIgnoring(lp, _playerCols, InZone(lp.transform.position + Vector3.up * 0.5f));
    }
    Collider[] _playerCols;  // cached — walked the whole player hierarchy every frame otherwise

    /// <summary>
    /// NaN means there is no previous sample, so the first call only records distances.
    /// </summary>
    float _prevCamA = float.NaN, _prevCamB = float.NaN;
    float _lastPlayerCross = -100f;  // owner-local echo guard
    /// <summary>Camera movement has no Rigidbody, so teleport/step-through by sign change only.
    /// The opening test uses each end's own edges, so either one can trigger.</summary>
    public void CheckCameraCrossing(Camera main)
    {
        var lp = PlayerController.instance;
        var la = SemiFunc.PlayerAvatarLocal();
        var pos = main.transform.position;
        float ca = FrontA(pos), cb = FrontB(pos);
        if (lp != null && la != null && !la.isDisabled && !la.isTumbling && Open > 0.02f)
        {
            // Sign change of the camera's distance to either surface, inside that end's opening.
            Vector3 d = Vector3.zero;
            if (!float.IsNaN(_prevCamA) && _prevCamA > 0f && ca <= 0f && InOpening(pos, true, 0.05f)) d = Offset;
            else if (!float.IsNaN(_prevCamB) && _prevCamB > 0f && cb <= 0f && InOpening(pos, false, 0.05f)) d = -Offset;
            if (d != Vector3.zero)
            {
                PortalSystem.TeleportLocalPlayer(main, d);
                PortalGrab.OnLocalPlayerCrossed(d);
                PortalChase.OnPlayerCrossed(this, la, d == Offset);
                _lastPlayerCross = Time.time;
                Net.SendCross(Owner, SemiFunc.PlayerGetSteamID(la), d);
                pos = main.transform.position;
                ca = FrontA(pos); cb = FrontB(pos);   // fresh values so the NEXT frame's delta is clean
            }
        }
        // The distances are stored even when the player is disabled or tumbling, so a later check
        // never compares against stale values.
        _prevCamA = ca;
        _prevCamB = cb;
    }

    void ScanObjects()
    {
        _near.Clear();
        float radius = Mathf.Max(Width, Height) + 1.5f;
        // A pocket gate searches around A only. Otherwise one sphere is drawn around each end's
        // centre.
        var centres = IsPocket ? new[] { Center(true) } : new[] { Center(true), Center(false) };
        foreach (var centre in centres)
            foreach (var col in Physics.OverlapSphere(centre, radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var p = col.GetComponentInParent<PhysGrabObject>();
                // Objects that are players are left out; the local player has its own path.
                if (p != null && !p.isPlayer && p.rb != null && !_near.Contains(p)) _near.Add(p);
            }
        // Objects that left the scan get their wall collisions back.
        foreach (var key in _ignoring.Keys.ToList())
            if (key is PhysGrabObject g && (g == null || !_near.Contains(g)))
                SetIgnoring(key, _ignoring[key], false);
    }

    /// <summary>
    /// Collision switching runs on every machine. Crossing runs only on the master and only for
    /// non-enemy objects.
    /// </summary>
    void UpdateObjects()
    {
        bool master = SemiFunc.IsMasterClientOrSingleplayer();
        foreach (var p in _near)
        {
            if (p == null || p.rb == null) continue;
            var c = p.rb.worldCenterOfMass;
            if (!_ignoring.ContainsKey(p) && InZone(c)) SetIgnoring(p, p.GetComponentsInChildren<Collider>(true).Where(x => !x.isTrigger).ToArray(), true);
            else if (_ignoring.ContainsKey(p) && !InZone(c)) SetIgnoring(p, null, false);
            if (!master || p.isEnemy) continue;
            if (_cooldown.TryGetValue(p, out var until) && Time.time < until) continue;
            int side = Side(c);
            _prevSide.TryGetValue(p, out var prev);
            // Side is stored even while the gate is closed, so the value is current when it opens
            // again.
            _prevSide[p] = side;
            if (Open <= 0.02f) continue;
            Vector3 d = Vector3.zero;
            if (prev == 1 && FrontA(c) <= 0f && InOpening(c, true)) d = Offset;
            else if (prev == 2 && FrontB(c) <= 0f && InOpening(c, false)) d = -Offset;
            if (d == Vector3.zero) continue;
            var vel = p.rb.linearVelocity;
            var ang = p.rb.angularVelocity;
            bool held = p.playerGrabbing != null && p.playerGrabbing.Count > 0;
            // Velocities are read before the move and put back afterward, so the object keeps
            // moving through the far end.
            p.Teleport(p.rb.position + d, p.rb.rotation);
            p.rb.linearVelocity = vel;
            p.rb.angularVelocity = ang;
            _cooldown[p] = Time.time + 0.2f;
            // The object now sits in front of the other face. For example, if FrontA was -0.1
            // before the move, FrontB is 0.1 after it, so marking that side lets it cross back.
            _prevSide[p] = d == Offset ? 2 : 1;
            if (held) PortalGrab.OnObjectCrossed(p, d);
        }
    }

    // 1 = in front of A's opening, 2 = in front of B's, 0 = neither.
    int Side(Vector3 p)
    {
        float fa = FrontA(p), fb = FrontB(p);
        if (fa > 0f && fa < 1.5f && InOpening(p, true, 0.5f)) return 1;
        if (fb > 0f && fb < 1.5f && InOpening(p, false, 0.5f)) return 2;
        return 0;
    }

    /// <summary>Called when a remote player reports crossing this gate.</summary>
    public static void OnCarry(string owner, string playerId, Vector3 delta)
    {
        // The time stamp is updated before the player lookup, even when the player isn't found.
        if (!TryGet(owner, out var gate)) return;
        gate._lastPlayerCross = Time.time;
        var pl = SemiFunc.PlayerAvatarGetFromSteamID(playerId);
        if (pl == null) return;
        AvatarSnap.Mark(pl, delta);
        // The flag is true when the move goes from A to B.
        PortalChase.OnPlayerCrossed(gate, pl, Vector3.Dot(delta, gate.Offset) > 0f);
    }

    void UpdateEnemies()
    {
        if (EnemyDirector.instance == null) return;
        // The gate's enemies are handled here, and this runs only on the master via FixedUpdate.
        PortalChase.Tick(this, 0.8f);
        foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
        {
            var e = enemy != null ? enemy.Enemy : null;
            if (e == null || !enemy.Spawned) continue;
            var pos = e.CenterTransform != null ? e.CenterTransform.position : e.transform.position;
            // Only enemies with a Rigidbody get wall collisions switched off; the crossing below
            // does not need one.
            if (e.HasRigidbody && e.Rigidbody != null)
            {
                bool inZ = InZone(pos);
                if (inZ && !_ignoring.ContainsKey(e)) SetIgnoring(e, e.Rigidbody.GetComponentsInChildren<Collider>(true).Where(x => !x.isTrigger).ToArray(), true);
                else if (!inZ && _ignoring.ContainsKey(e)) SetIgnoring(e, null, false);
            }
            // Enemies the hook excludes never cross.
            if (SkipEnemy != null && SkipEnemy(e)) continue;
            _enemyLast.TryGetValue(e, out var last);
            _enemyLast[e] = pos;
            // The first sample only records the position; crossing needs a previous point in front
            // of a face.
            if (last == Vector3.zero) continue;
            if (Open <= 0.02f) continue;
            if (_cooldown.TryGetValue(e, out var until) && Time.time < until) continue;
            Vector3 d = Vector3.zero;
            if (InOpening(pos, true, 0.1f) && FrontA(last) > 0f && FrontA(pos) <= 0f) d =  Offset;
            else if (InOpening(pos, false, 0.1f) && FrontB(last) > 0f && FrontB(pos) <= 0f) d = -Offset;
            if (d == Vector3.zero) continue;
            if (e.HasNavMeshAgent) PortalChase.Clear(e.NavMeshAgent);  // re-path on the new side
            // Past the far face AND down on its floor.
            bool remoteB = d == Offset;
            // Lands 0.6 out from the far face, on that end's floor. When d is Offset, the enemy
            // came in through A and comes out in front of B, along Dir.
            var dest = e.transform.position + d + (remoteB ? Dir : -Dir) * 0.6f;
            dest.y = remoteB ? FloorB : FloorA;
            e.EnemyTeleported(dest);
            _cooldown[e] = Time.time + 1.5f;
            // Stored at the moved position, so the next comparison is made from the far side.
            _enemyLast[e] = pos + d;
        }
    }

    // --- straddlers & squeeze ---------------------------------------------------

    void DrawStraddlers()
    {
        if (Open <= 0.02f) return;
        foreach (var p in _near)
        {
            if (p == null || p.rb == null || p.isEnemy) continue;
            StraddleDraw(p.gameObject, ObjectBounds(p));
        }
        if (EnemyDirector.instance != null)
            foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
            {
                var e = enemy != null ? enemy.Enemy : null;
                if (e == null || !enemy.Spawned) continue;
                var root = enemy.EnableObject != null ? enemy.EnableObject : e.gameObject;
                var c = e.CenterTransform != null ? e.CenterTransform.position : e.transform.position;
                StraddleDraw(root, new Bounds(c, Vector3.one * 1.6f));
            }
        var lp = SemiFunc.PlayerAvatarLocal();
        foreach (var pl in SemiFunc.PlayerGetAll())
        {
            if (pl == null || pl == lp || pl.isDisabled || pl.playerAvatarVisuals == null) continue;
            var t = pl.playerAvatarVisuals.transform;
            StraddleDraw(pl.playerAvatarVisuals.gameObject, new Bounds(t.position + Vector3.up * 0.8f, new Vector3(0.7f, 1.6f, 0.7f)));
        }
    }

    /// <summary>Draws a copy of anything straddling either face, shifted to the other end.</summary>
    void StraddleDraw(GameObject root, Bounds b)
    {
        // Half the larger horizontal extent plus 0.05. A body counts as straddling when its centre
        // lies within r of a face and inside the opening widened by r.
        float r = Mathf.Max(b.extents.x, b.extents.z) + 0.05f;
        // A is checked first: A wins a centre inside both ranges.
        float fa = FrontA(b.center);
        Vector3 offset;
        float fb = FrontB(b.center);
        if (Mathf.Abs(fa) < r && InOpening(b.center, true, r)) offset =  Offset;
        else if (Mathf.Abs(fb) < r && InOpening(b.center, false, r)) offset = -Offset;
        else return;
        PortalProxy.Draw(root, offset);
    }

    static Bounds ObjectBounds(PhysGrabObject p)
    {
        // This fallback 0.1 cube is returned only when the object has no non-trigger collider.
        var b = new Bounds(p.rb.worldCenterOfMass, Vector3.one * 0.1f);
        bool first = false;
        foreach (var c in p.GetComponentsInChildren<Collider>())
            if (!c.isTrigger) { if (!first) { b = c.bounds; first = true; } else b.Encapsulate(c.bounds); }
        return b;
    }

    /// <summary>
    /// The local player is pushed on its own machine, with a 0.75 s cooldown, and given 2 m/s along
    /// the push. The master pushes objects (0.5 s cooldown) and enemies (0.75 s), using a fixed
    /// 0.8×1.4×0.8 box for enemies.
    /// </summary>
    void Squeeze()
    {
        var lp = PlayerController.instance;
        var la = SemiFunc.PlayerAvatarLocal();
        if (lp != null && la != null && !la.isDisabled && Time.time >= _squeezeCooldownUntil)
        {
            var pb = PlayerBounds(lp);
            if (Squeezed(pb, out var push))
            {
                lp.transform.position += push;
                if (lp.rb != null) { lp.rb.position += push; lp.rb.linearVelocity = push.normalized * 2f; }
                _squeezeCooldownUntil = Time.time + 0.75f;
            }
        }
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var p in _near)
        {
            if (p == null || p.rb == null || p.isEnemy) continue;
            if (_cooldown.TryGetValue(p, out var until) && Time.time < until) continue;
            if (!Squeezed(ObjectBounds(p), out var push)) continue;
            p.Teleport(p.rb.position + push, p.rb.rotation);
            _cooldown[p] = Time.time + 0.5f;
        }
        if (EnemyDirector.instance == null) return;
        foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
        {
            var e = enemy != null ? enemy.Enemy : null;
            if (e == null || !enemy.Spawned) continue;
            if (_cooldown.TryGetValue(e, out var until) && Time.time < until) continue;
            if (SkipEnemy != null && SkipEnemy(e)) continue;
            if (!Squeezed(new Bounds(e.transform.position + Vector3.up * 0.6f, new Vector3(0.8f, 1.4f, 0.8f)), out var push)) continue;
            e.EnemyTeleported(e.transform.position + push);
            _cooldown[e] = Time.time + 0.75f;
        }
    }

    /// <summary>
    /// Checks end A first, then B, and returns the first end where the body overlaps the face and
    /// its highest corner rises above OpenHeight + 0.02. The push clears the body 0.08 past the
    /// face on whichever side its centre is. For example, with r = 0.4 and f = 0.1 the push is 0.38
    /// outward, ending at f = 0.48; with f = -0.1 it is 0.38 deeper, ending at -0.48.
    /// </summary>
    bool Squeezed(Bounds b, out Vector3 push)
    {
        push = Vector3.zero;
        float r = Mathf.Max(b.extents.x, b.extents.z);
        for (int side = 0; side < 2; side++)
        {
            bool sideA = side == 0;
            float f = sideA ? FrontA(b.center) : FrontB(b.center);
            if (Mathf.Abs(f) >= r || !InOpening(b.center, sideA, r)) continue;
            float top = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the loop visits all 8 box
                // corners.
                var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                top = Mathf.Max(top, Local(corner, sideA).y);
            }
            if (top <= OpenHeight + 0.02f) continue;
            // For each end this is the front direction FrontA or FrontB measures along, so a
            // positive f pushes further out front.
            var through = sideA ? -Dir : Dir;
            push = f >= 0f ? through * (r - f + 0.08f) : -through * (r + f + 0.08f);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same union as ObjectBounds, but falls back to a 0.5 cube at the controller's position.
    /// </summary>
    static Bounds PlayerBounds(PlayerController p)
    {
        var b = new Bounds(p.transform.position, Vector3.one * 0.5f);
        bool first = false;
        foreach (var c in p.GetComponentsInChildren<Collider>())
            if (!c.isTrigger) { if (!first) { b = c.bounds; first = true; } else b.Encapsulate(c.bounds); }
        return b;
    }
}
