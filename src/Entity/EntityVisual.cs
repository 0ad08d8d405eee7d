/*
 * Gives a spawned humanoid model its motion: it plays an animator state for each behaviour state
 * of the creature's AI, and moves the model's root to follow the creature's physics body. Awake
 * builds the model, collects its materials and finds the humanoid bones. Start finds the Enemy and
 * its AI and builds a ragdoll that stays kinematic with colliders off until it is needed. The
 * public methods switch clips, play sounds, toggle the ragdoll and push per-bone springs. Update
 * places the root and picks locomotion clips, the carry layer and the hurt tint. LateUpdate then
 * adds lean, head look, tilt, twitches and springs on top of the pose the animator just wrote.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pridedex.Entity;

internal class EntityVisual : MonoBehaviour
{
    public const float Scale = 1.4f;
    /// <summary>
    /// Ground speeds at which the walk and run clips play at normal rate. Measured speed divided by
    /// these gives the playback factor, e.g. 3.16 / 3.95 = 0.8.
    /// </summary>
    private const float WalkClipSpeed = 1.7f;
    private const float RunClipSpeed = 3.95f;

    private EnemyParent _parent;
    private Enemy _enemy;
    private EntityAI _ai;
    private GameObject _model;
    private Animator _anim;
    private AudioSource _voice;

    private Transform _hips;
    private Transform _spine;
    private Transform _chest;
    private Transform _neck;
    private Transform _head;
    private Transform _lUpper;
    private Transform _rUpper;
    private Transform _lLower;
    private Transform _rLower;
    private Transform _lLeg;
    private Transform _rLeg;
    private Transform _lKnee;
    private Transform _rKnee;

    /// <summary>
    /// Root position last frame; the horizontal distance moved since then gives _speed.
    /// </summary>
    private Vector3 _lastPos;
    private float _speed;
    /// <summary>
    /// Name of the base-layer state last requested through PlayBase. Null means no one-shot owns
    /// the layer, so locomotion chooses the next clip.
    /// </summary>
    private string _base;
    /// <summary>
    /// Weight from 0 to 1 that moves the root target from the physics body's feet toward the enemy
    /// transform while the AI is in a scripted move.
    /// </summary>
    private float _scriptW;
    private float _nextTwitch;
    /// <summary>
    /// Time windows for the glitch twitch: animator speed is 0 until _freezeUntil, then 2.2 times
    /// normal until _fastUntil.
    /// </summary>
    private float _freezeUntil;
    private float _fastUntil;
    /// <summary>
    /// Per-instance row into the Perlin noise, so the head tilt differs between instances.
    /// </summary>
    private float _tiltSeed;
    private float _lean;
    private bool _ragdoll;
    /// <summary>
    /// Joint that ties the ragdoll's hips to the creature's physics body while ragdolled. It is
    /// destroyed on release.
    /// </summary>
    private ConfigurableJoint _pin;
    /// <summary>
    /// Hips position at the moment of release, and the ground point the root eases up from during
    /// get-up.
    /// </summary>
    private Vector3 _hipsSnap;
    private Vector3 _getUpFrom;

    /// <summary>
    /// Gives each found bone a kinematic Rigidbody, a disabled collider and a CharacterJoint to its
    /// parent body. Every body that gets created is recorded in _bones. Hips are checked first, so
    /// _bones[0] is always the hips, and SetRagdoll relies on that. Start runs this after Awake's
    /// LongArms, so arm capsules fit the lengthened bones.
    /// </summary>
    private void BuildRagdoll()
    {
        // Without humanoid hips nothing is built. _bones stays empty, which turns SetRagdoll into
        // a no-op.
        if (_hips == null) return;
        int layer = LayerMask.NameToLayer("Default");

        // Bodies start kinematic so the animator keeps full control of the bones until SetRagdoll
        // turns physics on.
        Rigidbody Add(Transform t, float mass)
        {
            if (t == null) return null;
            var rb = t.gameObject.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.None;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            return rb;
        }

        // Builds a capsule in the bone's local space that runs from the bone to the given child.
        // The capsule axis is the largest component of the child offset, e.g. (0.02, 0.3, -0.05)
        // gives axis 1 (Y). With no child it uses a stub of 0.2 local units pointing up.
        Collider Cap(Transform t, Transform child, float radius)
        {
            if (t == null) return null;
            var capsule = t.gameObject.AddComponent<CapsuleCollider>();
            Vector3 toward = child != null ? t.InverseTransformPoint(child.position) : Vector3.up * 0.2f;
            float length = toward.magnitude;
            Vector3 ax = new Vector3(Mathf.Abs(toward.x), Mathf.Abs(toward.y), Mathf.Abs(toward.z));
            capsule.direction = ax.x > ax.y && ax.x > ax.z ? 0 : (ax.y > ax.z ? 1 : 2);
            capsule.center = toward * 0.5f;
            // The radius is given in world units and divided by the bone's lossy scale to get
            // local units, e.g. 0.07 at scale 1.4 gives 0.05. The clamp avoids dividing by zero.
            // Height adds both end caps to the bone length.
            float scale = Mathf.Max(0.0001f, t.lossyScale.x);
            capsule.radius = radius / scale;
            capsule.height = length + capsule.radius * 2f;
            capsule.enabled = false;
            capsule.gameObject.layer = layer;
            return capsule;
        }

        Collider Sphere(Transform t, float radius, Vector3 offset)
        {
            if (t == null) return null;
            var s = t.gameObject.AddComponent<SphereCollider>();
            float scale = Mathf.Max(0.0001f, t.lossyScale.x);
            s.radius = radius / scale;
            // The offset is a world-space vector, converted so it also scales with the bone.
            s.center = t.InverseTransformVector(offset);
            s.enabled = false;
            s.gameObject.layer = layer;
            return s;
        }

        // Twist is limited between low and high degrees, and both swing axes share one limit.
        static void Joint(Rigidbody rb, Rigidbody parent, float low, float high, float swing)
        {
            if (rb == null || parent == null) return;
            var j = rb.gameObject.AddComponent<CharacterJoint>();
            j.connectedBody = parent;
            j.enableProjection = true;
            j.lowTwistLimit = new SoftJointLimit { limit = low };
            j.highTwistLimit = new SoftJointLimit { limit = high };
            j.swing1Limit = new SoftJointLimit { limit = swing };
            j.swing2Limit = new SoftJointLimit { limit = swing };
        }

        // Records only bones that actually got a body, which keeps _bones free of null bodies.
        void Record(Transform t, Rigidbody rb, Collider c)
        {
            if (t != null && rb != null) _bones.Add((t, rb, c));
        }

        var hipsRb = Add(_hips, 3f);
        // The hips capsule aims at the spine, or at the chest when the spine is missing or is the
        // hips itself.
        Record(_hips, hipsRb, Cap(_hips, _spine != null && _spine != _hips ? _spine : _chest, 0.17f));
        Rigidbody rootRb = null;

        // The torso body sits on the chest, which FindBones already falls back to the spine for.
        // It is skipped when that bone is the hips.
        var rootBone = _chest != null ? _chest : _spine;
        if (rootBone != null && rootBone != _hips)
        {
            rootRb = Add(rootBone, 2.5f);
            Record(rootBone, rootRb, Cap(rootBone, _neck != null ? _neck : _head, 0.2f));
            Joint(rootRb, hipsRb, -20f, 20f, 15f);
        }
        // The head and arms hang off the torso body when one exists, otherwise off the hips.
        var chain = rootRb ?? hipsRb;

        if (_head != null)
        {
            var headRb = Add(_head, 1f);
            Record(_head, headRb, Sphere(_head, 0.17f, Vector3.up * 0.1f));
            Joint(headRb, chain, -40f, 25f, 30f);
        }

        // Upper segments get wide limits. Lower segments twist mostly one way (-90 to 5 degrees)
        // with little swing, and weigh 75% of the upper segment.
        void Limb(Transform upper, Transform lower, Transform end, Rigidbody root, float r, float m)
        {
            if (upper == null) return;
            var a = Add(upper, m);
            Record(upper, a, Cap(upper, lower, r));
            Joint(a, root, -70f, 30f, 60f);

            if (lower == null) return;
            var b = Add(lower, m * 0.75f);
            Record(lower, b, Cap(lower, end, r * 0.85f));
            Joint(b, a, -90f, 5f, 15f);
        }

        // Arms attach to the torso chain. Legs attach to the hips and are thicker and heavier.
        Limb(_lUpper, _lLower, _anim.GetBoneTransform(HumanBodyBones.LeftHand), chain, 0.07f, 0.8f);
        Limb(_rUpper, _rLower, _anim.GetBoneTransform(HumanBodyBones.RightHand), chain, 0.07f, 0.8f);
        Limb(_lLeg, _lKnee, _anim.GetBoneTransform(HumanBodyBones.LeftFoot), hipsRb, 0.1f, 1.4f);
        Limb(_rLeg, _rKnee, _anim.GetBoneTransform(HumanBodyBones.RightFoot), hipsRb, 0.1f, 1.4f);

        // Stops the bone colliders from hitting the creature's own physics colliders, inactive
        // ones included. SetRagdoll sets these pairs again when it turns the bone colliders on.
        if (_enemy != null && _enemy.HasRigidbody && _enemy.Rigidbody != null)
            foreach (var c in _enemy.Rigidbody.GetComponentsInChildren<Collider>(true))
                foreach (var (_, _, bc) in _bones)
                    if (bc != null) Physics.IgnoreCollision(c, bc, true);
    }

    /// <summary>
    /// Does nothing if already in the requested mode or if no ragdoll was built.
    /// </summary>
    private void SetRagdoll(bool on)
    {
        if (_ragdoll == on || _bones.Count == 0) return;
        _ragdoll = on;
        if (on)
        {
            // With the animator off, bone rotations come only from physics.
            _anim.enabled = false;
            // Every bone inherits the body's velocity plus a random jitter of up to 0.8, so the
            // collapse carries on the creature's motion.
            Vector3 vel = _enemy != null && _enemy.HasRigidbody ? _enemy.Rigidbody.velocity : Vector3.zero;
            var victim = PlayerController.instance;
            // The engine drops a collider's ignored pairs while it is disabled, so the creature's
            // own colliders are ignored again once a bone's is on.
            Collider[] own = _enemy != null && _enemy.HasRigidbody && _enemy.Rigidbody != null
                ? _enemy.Rigidbody.GetComponentsInChildren<Collider>(true) : new Collider[0];
            foreach (var (_, rb, c) in _bones)
            {
                if (c != null)
                {
                    c.enabled = true;
                    foreach (var ec in own) Physics.IgnoreCollision(ec, c, true);
                    if (victim != null)
                        foreach (var vc in victim.GetComponentsInChildren<Collider>())
                            Physics.IgnoreCollision(vc, c, true);
                }
                rb.isKinematic = false;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.linearVelocity = vel + Random.insideUnitSphere * 0.8f;
            }

            // Pins the hips body to the creature's physics body. Movement is limited to 0.35 units
            // and rotation is free. When solving this joint, the creature body is treated as a
            // twentieth of its mass.
            if (_enemy != null && _enemy.HasRigidbody && _enemy.Rigidbody != null && _enemy.Rigidbody.rb != null)
            {
                var root = _bones[0].rb;
                _pin = root.gameObject.AddComponent<ConfigurableJoint>();
                _pin.connectedBody = _enemy.Rigidbody.rb;
                _pin.autoConfigureConnectedAnchor = true;
                _pin.xMotion = _pin.yMotion = _pin.zMotion = ConfigurableJointMotion.Limited;
                _pin.linearLimit = new SoftJointLimit { limit = 0.35f };
                _pin.angularXMotion = _pin.angularYMotion = _pin.angularZMotion = ConfigurableJointMotion.Free;
                _pin.connectedMassScale = 0.05f;
            }
        }
        else
        {
            if (_pin != null) Destroy(_pin);
            _pin = null;

            // Local rotations are saved before the animator resumes, so BlendOutOfRagdoll can fade
            // from the fallen pose.
            _poseSnap.Clear();
            foreach (var (t, rb, c) in _bones)
            {
                _poseSnap[t] = t.localRotation;
                rb.interpolation = RigidbodyInterpolation.None;
                rb.isKinematic = true;
                if (c != null) c.enabled = false;
            }

            // Looks for ground from 0.3 above the hips, up to 3 units down. With no hit, the root
            // lands 0.4 below the hips.
            _hipsSnap = _hips.position;
            Vector3 pos = _hips.position;
            if (Physics.Raycast(_hips.position + Vector3.up * 0.3f, Vector3.down, out var hit, 3f,
                    SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                pos = hit.point;
            else
                pos.y -= 0.4f;

            // Root yaw becomes the opposite of the horizontal part of the hips' up axis. When the
            // hips are nearly upright (squared horizontal part at most 0.01), the current rotation
            // is kept.
            Vector3 flatY = Vector3.ProjectOnPlane(_hips.up, Vector3.up);
            transform.SetPositionAndRotation(pos, flatY.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-flatY) : transform.rotation);
            // These start the 1.4 s get-up ease in UpdateRoot. Resetting _lastPos keeps the jump
            // from being read as speed.
            _getUpFrom = pos;
            _getUpStart = Time.time;
            _lastPos = pos;

            _anim.enabled = true;
            _blendOutStart = Time.time;
        }
    }

    /// <summary>The animator overwrites pose the frame it writes back, so a ragdoll release has to ease in.</summary>
    private void BlendOutOfRagdoll()
    {
        // Example: 0.225 s after release, t is 0.5, SmoothStep gives 0.5, and bones sit halfway
        // between the new animated pose and the fallen pose. The snapshot stays stored after t
        // reaches 1 but is no longer applied.
        float t = (Time.time - _blendOutStart) / 0.45f;
        if (t >= 1f || _poseSnap.Count == 0) return;
        float w = 1f - Mathf.SmoothStep(0f, 1f, t);
        foreach (var (bone, snap) in _poseSnap)
            if (bone != null) bone.localRotation = Quaternion.Slerp(bone.localRotation, snap, w);
        if (_hips != null) _hips.position = Vector3.Lerp(_hips.position, _hipsSnap, w);
    }

    /// <summary>
    /// Parallel lists: each material's original colour is at the same index.
    /// </summary>
    private readonly List<Material> _mats = new();
    private readonly List<Color> _baseColors = new();

    private void Awake()
    {
        // The parent is looked up before the asset check, so Start can still find the enemy if
        // loading fails. In that case _anim stays null and Update, LateUpdate and OnState return
        // early.
        _parent = GetComponentInParent<EnemyParent>();
        if (!EntityAssets.EnsureLoaded()) return;

        _model = Instantiate(EntityAssets.Prefab, transform);
        _model.name = "Model";
        _model.transform.localPosition = Vector3.zero;
        _model.transform.localRotation = Quaternion.identity;
        _model.transform.localScale = Vector3.one * Scale;

        _anim = _model.GetComponentInChildren<Animator>();
        if (_anim != null)
        {
            // Root motion is off, and the empty OnAnimatorMove handler on the animator's object
            // also takes over root motion from Unity. UpdateRoot alone places the model.
            // AlwaysAnimate keeps bones moving while off screen.
            _anim.applyRootMotion = false;
            _anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _anim.gameObject.AddComponent<RootMotionSink>();
        }

        foreach (var r in _model.GetComponentsInChildren<Renderer>())
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // Renderer.materials gives per-renderer instances, so tinting affects only this model.
            foreach (var m in r.materials)
            {
                _mats.Add(m);
                _baseColors.Add(m.HasProperty("_Color") ? m.color : Color.white);
                if (m.HasProperty("_EmissionColor"))
                {
                    // Emission is switched on and set to black, so UpdateHurtFlash can raise it
                    // later.
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", Color.black);
                }
            }
        }

        _voice = EntityBody.MakeSource(gameObject, 30f);
        FindBones();
        // Must follow FindBones, because it scales the arm bones found there.
        LongArms();

        _tiltSeed = Random.Range(0f, 100f);
        // The first twitch comes one second after spawn.
        _nextTwitch = Time.time + 1f;
    }

    private void Start()
    {
        // Runs after every Awake, then searches the whole parent hierarchy, inactive objects
        // included, for the Enemy.
        _enemy = _parent != null ? _parent.GetComponentInChildren<Enemy>(true) : null;
        _ai = _enemy != null ? _enemy.GetComponent<EntityAI>() : null;
        BuildRagdoll();
    }

    /// <summary>
    /// Works only for a humanoid rig. Otherwise every bone field stays null, and the ragdoll, lean,
    /// look and springs skip those bones.
    /// </summary>
    private void FindBones()
    {
        Transform B(HumanBodyBones b) => _anim.GetBoneTransform(b);

        if (_anim == null || !_anim.isHuman) return;
        _hips = B(HumanBodyBones.Hips);
        _spine = B(HumanBodyBones.Spine);
        _chest = B(HumanBodyBones.Chest) ?? _spine;
        _neck = B(HumanBodyBones.Neck);
        _head = B(HumanBodyBones.Head);
        _lUpper = B(HumanBodyBones.LeftUpperArm);
        _rUpper = B(HumanBodyBones.RightUpperArm);
        _lLower = B(HumanBodyBones.LeftLowerArm);
        _rLower = B(HumanBodyBones.RightLowerArm);
        _lLeg = B(HumanBodyBones.LeftUpperLeg);
        _rLeg = B(HumanBodyBones.RightUpperLeg);
        _lKnee = B(HumanBodyBones.LeftLowerLeg);
        _rKnee = B(HumanBodyBones.RightLowerLeg);
    }

    /// <summary>
    /// Scales are local, so the forearm inherits the upper-arm scale: 1.12 × 1.22 ≈ 1.37 times its
    /// original length, with the hand carried along.
    /// </summary>
    private void LongArms()
    {
        var arms = new[] { _lLower, _rLower };
        foreach (var b in arms) if (b != null) b.localScale = Vector3.one * 1.22f;
        var uppers = new[] { _lUpper, _rUpper };
        foreach (var b in uppers) if (b != null) b.localScale = Vector3.one * 1.12f;
    }

    /// <summary>
    /// Stunned and Dead ragdoll the body. GetUp and every other state leave the ragdoll. Each
    /// one-shot sets _stateSpeed, which UpdateLocomotion uses as animator speed while that state
    /// lasts.
    /// </summary>
    public void OnState(BState s)
    {
        if (_anim == null) return;
        if (s == BState.Stunned || s == BState.Dead)
        {
            SetRagdoll(true);
            if (s == BState.Stunned) Say(EntityAssets.Hit(), 1f);
            return;
        }
        // GetUp starts 32% into its clip: 0.32 × 7.6 = 2.432 s.
        if (s == BState.GetUp) { SetRagdoll(false); PlayBase("GetUp", 0.15f, 0.32f); _stateSpeed = 1.9f; return; }
        if (_ragdoll) SetRagdoll(false);

        switch (s)
        {
            case BState.ClimbOut:
                PlayBase(EntityAssets.AnimCrawl, 0.05f, 0f);
                _stateSpeed = 1.15f;
                Say(EntityAssets.Laugh(), 0.9f);
                break;
            case BState.Slam:
                PlayBase("PickUp", 0.12f, 0f);
                _stateSpeed = 1.1f;
                Say(EntityAssets.Sound("lachen_manisch"), 0.8f);
                break;
            case BState.ClimbIn:
                PlayBase("Climb", 0.25f, 0f);
                _stateSpeed = 1.2354839f;
                break;
            case BState.Grab:
                PlayBase("PickUp", 0.12f, 0f);
                _stateSpeed = 1.0434784f;
                Say(EntityAssets.Sound("lachen_manisch"), 0.7f);
                break;
            case BState.Throw:
                PlayBase("Throw", 0.12f, 0.05f);
                _stateSpeed = 1.3f;
                break;
            default:
                _base = null; // locomotion takes over
                _stateSpeed = 1f;
                break;
        }
    }

    /// <summary>
    /// Restarts the red flash. It converts the hit direction into root space and uses forward to
    /// pitch the chest and head, sideways to roll them, with random head yaw. Example: a hit
    /// straight along local +Z kicks the chest by (35, 0, 0), which is 490 degrees per second of
    /// spring velocity.
    /// </summary>
    public void OnHurt(Vector3 dir)
    {
        _hurtLerp = 0f;
        Say(EntityAssets.Hit(), 1f);
        Vector3 local = transform.InverseTransformDirection(dir.sqrMagnitude > 0.01f ? dir : Random.onUnitSphere);
        Kick(_chest, new Vector3(local.z * 35f, 0f, -local.x * 35f));
        Kick(_head, new Vector3(local.z * 45f, Random.Range(-40f, 40f), -local.x * 45f));
    }

    public void OnDeath()
    {
        _hurtLerp = 0f;
        Say(EntityAssets.Sound("lachen_manisch"), 1f);
        SetRagdoll(true);
    }

    public void Laugh(bool manic) => Say(manic ? EntityAssets.Sound("lachen_manisch") : EntityAssets.Laugh(), 0.9f);

    /// <summary>
    /// Pitch is raised on the shared source for 1.2 s, so anything Say plays in that time also
    /// sounds higher.
    /// </summary>
    public void Shriek()
    {
        if (_voice == null) return;
        var clip = EntityAssets.Sound("lachen_manisch");
        if (clip == null) return;
        _voice.pitch = 1.25f;
        _voice.PlayOneShot(clip, 1f);
        Invoke(nameof(ResetPitch), 1.2f);
        KickAll(30f);
    }

    private void ResetPitch() { if (_voice != null) _voice.pitch = 1f; }

    public void Say(AudioClip clip, float volume)
    {
        if (clip == null || _voice == null) return;
        _voice.PlayOneShot(clip, volume);
    }

    /// <summary>
    /// CrossFadeInFixedTime takes its start offset in seconds, so the normalized start is scaled by
    /// the clip length, e.g. Throw at 0.05 starts at 0.1385 s.
    /// </summary>
    private void PlayBase(string state, float fade, float normalizedStart)
    {
        _base = state;
        _anim.CrossFadeInFixedTime(state, fade, 0, normalizedStart * StateLength(state));
    }

    /// <summary>
    /// Clip lengths in seconds. Unlisted states count as 1 s, so their normalized start reads
    /// directly as seconds.
    /// </summary>
    private static float StateLength(string s) => s switch
    {
        "GetUp" => 7.6f,
        "Throw" => 2.77f,
        "Climb" => 3.83f,
        "ClimbDown" => 3.43f,
        "PickUp" => 1.2f,
        _ => 1f
    };

    private void Update()
    {
        if (_anim == null || _enemy == null) return;
        // The root moves first so _speed is current when UpdateLocomotion picks a clip.
        UpdateRoot();
        UpdateLocomotion();
        UpdateCarryLayer();
        UpdateHurtFlash();
    }

    private bool Scripted => _ai != null && _ai.InScriptedMove;

    /// <summary>
    /// The feet offset and reference yaw are captured once from the EntityEnemy values. They are
    /// captured again after a drift fallback clears _hasOffset.
    /// </summary>
    private Vector3 _feetOffset;
    private float _yaw0;
    private bool _hasOffset;
    private float _driftTime;

    /// <summary>
    /// Chooses where the model's feet should be, eases the root there, and measures the resulting
    /// speed.
    /// </summary>
    private void UpdateRoot()
    {
        if (_ragdoll) return;

        var body = _enemy.HasRigidbody ? _enemy.Rigidbody : null;
        if (body != null && !_hasOffset)
        {
            _feetOffset = EntityEnemy.BodyOffset;
            _yaw0 = EntityEnemy.BodyYaw;
            _hasOffset = true;
        }

        // Reaches the full scripted blend in 0.2 s (rate 5 per second).
        _scriptW = Mathf.MoveTowards(_scriptW, Scripted ? 1f : 0f, Time.deltaTime * 5f);

        Vector3 bodyFeet = _enemy.transform.position;
        float yaw = transform.eulerAngles.y;
        if (body != null && _hasOffset)
        {
            float rigidYaw = body.transform.eulerAngles.y;
            // Rotates the captured offset by how far the body has yawed since capture, then scales
            // it. Example: offset (0, -1, 0) at scale 1 gives a point 1 unit below the body at any
            // yaw.
            bodyFeet = body.transform.position
                       + Quaternion.Euler(0f, rigidYaw - _yaw0, 0f) * _feetOffset
                         * _enemy.transform.localScale.y;
            yaw = rigidYaw;
        }

        // 64 is 8 squared. After 1.5 s more than 8 units from the enemy transform, the model
        // follows that transform instead. After 3 s, the master client or single player teleports
        // the body and resets the timer to 1.5 s, so another teleport can follow 1.5 s later.
        if ((bodyFeet - _enemy.transform.position).sqrMagnitude > 64f)
        {
            _driftTime += Time.deltaTime;
            if (_driftTime > 1.5f)
            {
                bodyFeet = _enemy.transform.position;
                _hasOffset = false;
                if (_driftTime > 3f && body != null && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    body.Teleport();
                    _driftTime = 1.5f;
                }
            }
        }
        else _driftTime = 0f;

        Vector3 target = Vector3.Lerp(bodyFeet, _enemy.transform.position, _scriptW);

        // During a scripted move with a valid site, the model faces the site direction, reversed
        // while climbing out.
        var site = EntityDirector.Instance == null ? default : EntityDirector.Instance.Site;
        if (Scripted && site.Valid)
            yaw = Quaternion.LookRotation(
                _ai.State == BState.ClimbOut ? -site.Dir : site.Dir).eulerAngles.y;

        // For 1.4 s after a ragdoll release, the target eases from the landing point. The start
        // value of -10 makes this inactive at spawn.
        float up = Time.time - _getUpStart;
        if (up < 1.4f)
            target = Vector3.Lerp(_getUpFrom, target, Mathf.SmoothStep(0f, 1f, up / 1.4f));

        var pos = transform.position;
        // Beyond 3 units the root snaps. Otherwise it uses exponential smoothing independent of
        // frame rate: at 60 fps, 1 - e^-0.3 ≈ 26% of the gap closes per frame.
        if ((target - pos).sqrMagnitude > 9f) pos = target;
        else pos = Vector3.Lerp(pos, target, 1f - Mathf.Exp(-18f * Time.deltaTime));

        float currentYaw = transform.eulerAngles.y;
        float turn = Scripted ? 25f : 9f;
        float headingYaw = Mathf.LerpAngle(currentYaw, yaw, 1f - Mathf.Exp(-turn * Time.deltaTime));
        transform.SetPositionAndRotation(pos, Quaternion.Euler(CrawlPitch(), headingYaw, 0f));

        // Only horizontal speed counts. A jump of more than 2 units in one frame counts as zero
        // speed, so snaps and teleports never trigger the run clip.
        var d = pos - _lastPos; d.y = 0f;
        float s = d.magnitude > 2f ? 0f : d.magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
        _speed = Mathf.Lerp(_speed, s, 1f - Mathf.Exp(-6f * Time.deltaTime));
        _lastPos = pos;
    }

    /// <summary>
    /// Tips the body forward while climbing out, across a 3.6 s timeline. Pitch is 0 until 50%,
    /// rises to 40° by 66% and returns to 0 by 80%. Example: StateTime 2.088 gives p = 0.58,
    /// halfway up the rise, which is 20°.
    /// </summary>
    private float CrawlPitch()
    {
        if (_ai == null || _ai.State != BState.ClimbOut) return 0f;
        float p = _ai.StateTime / EntityAI.ClimbOutTime;
        if (p < 0.5f) return 0f;
        if (p < 0.66f) return Mathf.SmoothStep(0f, 40f, (p - 0.5f) / 0.16f);
        if (p < 0.8f) return Mathf.SmoothStep(40f, 0f, (p - 0.66f) / 0.14f);
        return 0f;
    }

    private void UpdateLocomotion()
    {
        if (_ragdoll || _ai == null) return;
        var s = _ai.State;
        // One-shot states hold the base layer at _stateSpeed. GetUp counts as a one-shot only for
        // its first 2.6 s, after which locomotion resumes.
        bool oneShot = s == BState.ClimbOut || s == BState.ClimbIn || s == BState.Grab || s == BState.Throw ||
                       s == BState.Slam || (s == BState.GetUp && _ai.StateTime < 2.6f);

        // These chain a follow-up clip once. The _base check stops them from restarting every
        // frame: ClimbOut moves on after 2.88 s, and Slam switches from PickUp to Throw after 0.95
        // s.
        if (s == BState.ClimbOut && _ai.StateTime > EntityAI.ClimbOutTime * 0.8f && _base == EntityAssets.AnimCrawl)
        { PlayBase(EntityAssets.AnimIdle, 0.7f, 0f); _stateSpeed = 1f; }

        if (s == BState.Slam && _ai.StateTime > 0.95f && _base == "PickUp")
        { PlayBase("Throw", 0.15f, 0.1f); _stateSpeed = 1.4f; }

        if (oneShot) { _anim.speed = _stateSpeed; return; }

        string want;
        float normal = 1f;
        // Thresholds have hysteresis: run starts above 2.7 and ends below 2.3, walk starts above
        // 0.35 and holds down to 0.18. Run pace goes through MoveSpeed while animator speed stays
        // 1. Walk pace goes through animator speed, e.g. 0.85 / 1.7 = 0.5.
        if (_speed > (_base == "Run" ? 2.3f : 2.7f)) { want = "Run"; _anim.SetFloat("MoveSpeed", Mathf.Clamp(_speed / RunClipSpeed, 0.6f, 1.5f)); }
        else if (_speed > (_base == EntityAssets.AnimWalk ? 0.18f : 0.35f)) { want = EntityAssets.AnimWalk; normal = Mathf.Clamp(_speed / WalkClipSpeed, 0.35f, 1.6f); }
        else want = s == default ? EntityAssets.AnimStare : EntityAssets.AnimIdle;

        // Fades that involve the run clip are shorter. Each new clip starts at a random offset of
        // up to 0.5 s.
        if (want != _base)
            PlayBase(want, want == "Run" || _base == "Run" ? 0.22f : 0.35f, Random.value * 0.5f);
        ApplyGlitchSpeed(normal);
    }

    /// <summary>
    /// Only the locomotion path uses this, so a freeze never stalls a one-shot.
    /// </summary>
    private void ApplyGlitchSpeed(float normal)
    {
        if (Time.time < _freezeUntil) { _anim.speed = 0f; return; }
        if (Time.time < _fastUntil) { _anim.speed = normal * 2.2f; return; }
        _anim.speed = normal;
    }

    /// <summary>
    /// Needs a second animator layer. The carry pose holds during Carry, in ClimbIn's first 1.3 s
    /// when a target id is set, and in Slam between 0.45 and 1 s.
    /// </summary>
    private void UpdateCarryLayer()
    {
        if (_anim.layerCount < 2) return;
        bool hold = _ai != null && !_ragdoll &&
                    (_ai.State == BState.Carry ||
                     (_ai.State == BState.ClimbIn && !string.IsNullOrEmpty(_ai.TargetId) &&
                      _ai.StateTime < 1.3f) ||
                     (_ai.State == BState.Slam && _ai.StateTime > 0.45f && _ai.StateTime < 1f));
        // The weight ramps at 3.5 per second, about 0.29 s end to end. Each time it rises from
        // zero, HoldSpeed is set to 0 and layer 1 jumps to 93% into CarryHold.
        float w = Mathf.MoveTowards(_carryW, hold ? 1f : 0f, Time.deltaTime * 3.5f);
        if (w > 0.001f && _carryW <= 0.001f) { _anim.SetFloat("HoldSpeed", 0f); _anim.Play("CarryHold", 1, 0.93f); }
        _carryW = w;
        _anim.SetLayerWeight(1, w);
    }

    private float _carryW;

    /// <summary>
    /// _hurtLerp climbs from 0 to 1 in 0.4 s. The shared impact curve shapes the flash, or it fades
    /// linearly when that curve is missing. At the end t is forced to 0, so base colours and black
    /// emission are restored exactly, and later frames return early.
    /// </summary>
    private void UpdateHurtFlash()
    {
        if (_hurtLerp >= 1f) return;
        _hurtLerp = Mathf.Clamp01(_hurtLerp + 2.5f * Time.deltaTime);
        float t = AssetManager.instance != null && AssetManager.instance.animationCurveImpact != null
            ? AssetManager.instance.animationCurveImpact.Evaluate(_hurtLerp) : 1f - _hurtLerp;
        if (_hurtLerp >= 1f) t = 0f;
        for (int i = 0; i < _mats.Count; i++)
        {
            var m = _mats[i];
            if (m == null) continue;
            if (m.HasProperty("_Color")) m.color = Color.Lerp(_baseColors[i], Color.red, t);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.red * (t * 1.6f));
        }
    }

    /// <summary>
    /// Spring is a struct, so every update reads the entry, changes it and writes it back.
    /// </summary>
    private readonly Dictionary<Transform, Spring> _springs = new();
    private Quaternion _headLook = Quaternion.identity;
    private float _stateSpeed = 1f;
    /// <summary>
    /// Ragdoll bones with their bodies and optional colliders, hips first.
    /// </summary>
    private readonly List<(Transform t, Rigidbody rb, Collider c)> _bones = new();
    private readonly Dictionary<Transform, Quaternion> _poseSnap = new();
    /// <summary>
    /// Starting at -10 means the release blend and get-up ease count as finished at spawn.
    /// _hurtLerp at 1 means no flash.
    /// </summary>
    private float _blendOutStart = -10f;
    private float _getUpStart = -10f;
    private float _hurtLerp = 1f;

    /// <summary>
    /// Runs after the animator has written this frame's pose. Each rotation here multiplies onto
    /// that pose, and the animator overwrites it next frame, so the offsets don't build up. Ragdoll
    /// frames are left entirely to physics.
    /// </summary>
    private void LateUpdate()
    {
        if (_anim == null || _head == null) return;
        if (_ragdoll) return;
        BlendOutOfRagdoll();
        if (_ai == null) return;

        float dt = Time.deltaTime;
        var state = _ai.State;
        bool climbing = state == BState.ClimbOut || state == BState.ClimbIn;

        // Leans fully while stalking and moving, 0.45 while guarding, ramping at 2 per second. The
        // chest gets its own lean only when it is a separate bone from the spine, which avoids
        // doubling it.
        float lean = state == BState.Stalk && _speed > 0.2f ? 1f
            : state == BState.Guard ? 0.45f : 0f;
        _lean = Mathf.MoveTowards(_lean, lean, dt * 2f);
        if (_lean > 0.001f && !climbing)
        {
            if (_spine != null) _spine.localRotation *= Quaternion.Euler(14f * _lean, 0f, 0f);
            if (_chest != null && _chest != _spine) _chest.localRotation *= Quaternion.Euler(10f * _lean, 0f, 0f);
        }

        if (!climbing) LookAtVictim(dt);

        // Noise of about 0 to 1 maps to roughly 1 to 31 degrees of roll, drifting slowly around
        // 16. It applies even while climbing.
        float tilt = (Mathf.PerlinNoise(_tiltSeed, Time.time * 0.15f) - 0.5f) * 30f + 16f;
        _head.localRotation *= Quaternion.Euler(0f, 0f, tilt);

        if (Time.time >= _nextTwitch) Twitch(state);
        // Springs go last, so they sit on top of every other offset.
        StepSprings(dt);
    }

    /// <summary>
    /// Looks at the AI's target, or otherwise at the nearest enabled player within 12 units, 1.4
    /// units above their position. With no one found, the look eases back to neutral.
    /// </summary>
    private void LookAtVictim(float dt)
    {
        Vector3? to = null;
        var victim = _ai.Target;
        if (victim != null && !victim.isDisabled)
            to = (victim.playerAvatarVisuals != null ? victim.playerAvatarVisuals.transform.position : victim.transform.position) + Vector3.up * 1.4f;
        else
        {
            float best = 12f;
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                if (p == null || p.isDisabled) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < best) { best = d; to = p.transform.position + Vector3.up * 1.4f; }
            }
        }

        var target = Quaternion.identity;
        if (to.HasValue)
        {
            Vector3 l = transform.InverseTransformDirection(to.Value - _head.position);
            // Angles are in root space: yaw is clamped to ±80° and pitch to -35..40°. Pitch is
            // negated because a positive X rotation tips downward. Example: l = (1, 0, 1) gives
            // yaw 45° and pitch 0°.
            float yaw = Mathf.Clamp(Mathf.Atan2(l.x, l.z) * Mathf.Rad2Deg, -80f, 80f);
            float pitch = Mathf.Clamp(-Mathf.Atan2(l.y, new Vector2(l.x, l.z).magnitude) * Mathf.Rad2Deg, -35f, 40f);
            target = Quaternion.Euler(pitch, yaw, 0f);
        }

        // For the first 35% of each 1/6 s cycle tracking is fast (rate 14), otherwise slow (rate
        // 2), so the head catches up in jerks.
        float rate = Mathf.Repeat(Time.time * 6f, 1f) < 0.35f ? 14f : 2f;
        _headLook = Quaternion.Slerp(_headLook, target, 1f - Mathf.Exp(-rate * dt));

        // The chest takes 30% of the look and the head 70%, both turned about the root's axes. The
        // head is a child of the chest and inherits its turn, so rotating the chest first lets the
        // two add up.
        var headPart = Quaternion.Slerp(Quaternion.identity, _headLook, 0.7f);
        var chestPart = Quaternion.Slerp(Quaternion.identity, _headLook, 0.3f);
        if (_chest != null) _chest.rotation = transform.rotation * chestPart * Quaternion.Inverse(transform.rotation) * _chest.rotation;
        _head.rotation = transform.rotation * headPart * Quaternion.Inverse(transform.rotation) * _head.rotation;
    }

    private void Twitch(BState s)
    {
        bool idle = s == BState.Stalk || s == BState.Guard || s == default || s == BState.Carry;
        // Idle-like states twitch every 0.45 to 1.6 s, others every 1.2 to 2.8 s.
        _nextTwitch = Time.time + (idle ? Random.Range(0.45f, 1.6f) : Random.Range(1.2f, 2.8f));

        // The integer range gives 0 to 5, so the head blink (cases 0 and 1) comes up a third of
        // the time.
        switch (Random.Range(0, 6))
        {
            case 0:
            case 1: // a head blink: snap, hold, settle
                Kick(_head, new Vector3(Random.Range(-25f, 25f), Random.Range(-55f, 55f), Random.Range(-45f, 45f)));
                Kick(_neck, new Vector3(0f, Random.Range(-20f, 20f), Random.Range(-25f, 25f)));
                break;
            case 2: // an arm check
                var arm = Random.value < 0.5f ? _lUpper : _rUpper;
                Kick(arm, new Vector3(Random.Range(-50f, 50f), Random.Range(-30f, 30f), Random.Range(-50f, 50f)));
                Kick(Random.value < 0.5f ? _lLower : _rLower, new Vector3(Random.Range(-60f, 60f), 0f, Random.Range(-30f, 30f)));
                break;
            case 3: // weight settle
                Kick(_chest, new Vector3(Random.Range(-20f, 20f), Random.Range(-25f, 25f), Random.Range(-20f, 20f)));
                Kick(_head, new Vector3(Random.Range(-30f, 30f), 0f, Random.Range(-30f, 30f)));
                break;
            case 4: // the frame-rate glitch: a beat of stillness, then a fast catch-up
                // Skipped during scripted moves. Otherwise it freezes the animator for 0.12 to
                // 0.28 s, then runs it fast for 0.1 to 0.2 s.
                if (_ai == null || !_ai.InScriptedMove)
                {
                    _freezeUntil = Time.time + Random.Range(0.12f, 0.28f);
                    _fastUntil = _freezeUntil + Random.Range(0.1f, 0.2f);
                }
                break;
            default: // a bare head whip
                Kick(_head, new Vector3(0f, 0f, Random.value < 0.5f ? -70f : 70f));
                break;
        }
    }

    private void KickAll(float strength)
    {
        Kick(_head, Random.insideUnitSphere * strength * 1.5f);
        Kick(_chest, Random.insideUnitSphere * strength);
        Kick(_lUpper, Random.insideUnitSphere * strength);
        Kick(_rUpper, Random.insideUnitSphere * strength);
    }

    /// <summary>
    /// A bone without an entry starts from a zero spring. The euler kick is multiplied by 14 into
    /// degrees per second, e.g. 70 becomes 980.
    /// </summary>
    private void Kick(Transform t, Vector3 euler)
    {
        if (t == null) return;
        _springs.TryGetValue(t, out var s);
        s.V += euler * 14f;
        _springs[t] = s;
    }

    private readonly List<Transform> _springKeys = new();

    /// <summary>A lightly damped spring per bone, rotated in around whatever the animator just wrote.</summary>
    private void StepSprings(float dt)
    {
        // Keys are copied first, because writing entries back into the dictionary while
        // enumerating its own keys would break the enumeration.
        _springKeys.Clear();
        _springKeys.AddRange(_springs.Keys);
        foreach (var t in _springKeys)
        {
            var s = _springs[t];
            // Stiffness 260 and damping 13 give about 16 rad/s with a damping ratio near 0.4, so
            // kicks overshoot a few times before settling. Velocity updates before position.
            // Offsets of about 0.1° or less are not applied.
            Vector3 a = -s.X * 260f - s.V * 13f;
            s.V += a * dt;
            s.X += s.V * dt;
            _springs[t] = s;
            if (t != null && s.X.sqrMagnitude > 0.01f) t.localRotation *= Quaternion.Euler(s.X);
        }
    }

    private struct Spring
    {
        /// <summary>
        /// X is the current offset and V its rate, both per-axis Euler angles in degrees.
        /// </summary>
        public Vector3 X, V;
    }

    /// <summary>
    /// Its empty OnAnimatorMove stops Unity from applying animator root motion to the model.
    /// </summary>
    private class RootMotionSink : MonoBehaviour
    {
        private void OnAnimatorMove()
        {
        }
    }

}
