/*
 * Scales the local player's body to a size fraction taken from a Shrunk. The first time a player
 * controller is captured, it records the full-size camera offset, near clip, collider dimensions
 * and grab range, so each later size is computed from those originals and size 1 restores them.
 * Apply and Reset write the size through Set, then Fit, then Reach. The FixedUpdate patch calls
 * Fit and Guard each step, scales jump force and walking speed while small, and follows the
 * ragdoll while tumbling. Separate postfixes scale the other PlayerCollision transforms by the
 * local size, and each pusher collider by its own player's size.
 */
namespace Pridedex.Loop;

using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

// Make the player himself, and only him, small at the moment he shrinks.
internal static class LocalBody
{
    /// <summary>
    /// Player the captured values below belong to; when PlayerController.instance is a different
    /// object, a fresh capture is taken.
    /// </summary>
    static PlayerController _pc;
    static Vector3 _camOffset, _standOffset, _collisionOffset;
    static float _near, _groundRadius, _standRadius, _standHeight;
    /// <summary>
    /// Current size fraction; anything at or above 0.999 is treated as full size throughout.
    /// </summary>
    public static float Size { get; private set; } = 1f;

    // The unscaled grab range, and the value last written over it.
    static float _range;
    /// <summary>
    /// -1 means nothing has been written yet, so the next Reach takes the live grab range as the
    /// base.
    /// </summary>
    static float _rangeSet = -1f;
    // Grab reach shrinks with the body, except while holding a loop or aiming straight at one.
    static void Reach(float s)
    {
        var grab = _pc.playerAvatarScript != null ? _pc.playerAvatarScript.physGrabber : null;
        if (grab == null) return;
        // If the game changed grabRange since the last write, its new value becomes the unscaled
        // base instead of being scaled a second time.
        if (_rangeSet < 0 || !Mathf.Approximately(grab.grabRange, _rangeSet)) _range = grab.grabRange;
        var holding = grab.grabbed && grab.grabbedPhysGrabObject != null
            && grab.grabbedPhysGrabObject.GetComponent<LoopBody>() != null;
        var aiming = false;
        // Aiming is only tested with empty hands; the sphere radius shrinks with the size while
        // the cast reaches the full unscaled range.
        if (!holding && !grab.grabbed && _cam != null)
            aiming = Physics.SphereCast(_cam.transform.position, 0.04f * s, _cam.transform.forward,
                out var hit, _range, -1, QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<LoopBody>() != null;
        // Example: a base of 4 at size 0.25 gives 1, unless a loop is held or targeted.
        grab.grabRange = holding || aiming || s >= 0.999f ? _range : _range * s;
        // At full size the marker goes back to -1, so the next shrink re-reads the base.
        _rangeSet = s >= 0.999f ? -1 : grab.grabRange;
    }

    public static void Fit()
    {
        if (_pc == null || _pc != PlayerController.instance) return;
        foreach (var b in _shapes)
        {
            if (b.Capsule == null) continue;
            // cur is how much the capsule's transform is already scaled relative to capture; corr
            // makes up the rest, so the capsule ends at its captured size times Size.
            var cur = Mathf.Abs(b.Capsule.transform.lossyScale.x) / b.Width;
            // Example: at Size 0.1, a transform already at 0.1 of its captured width gives corr 1,
            // and an unscaled transform gives corr 0.1. Full size restores the captured
            // dimensions.
            var corr = Size >= 0.999f ? 1f : Mathf.Max(Size, Field.BodyMin) / Mathf.Max(1e-5f, cur);
            b.Capsule.radius = b.Radius * corr;
            b.Capsule.height = b.Height * corr;
            b.Capsule.center = b.Center * corr;
        }
    }

    /// <summary>
    /// The captured dimensions of one capsule, plus its transform's x scale at capture time.
    /// </summary>
    struct Shape { public CapsuleCollider Capsule; public float Radius, Height, Width; public Vector3 Center; }
    static readonly List<Shape> _shapes = new();

    static void Shapes(PlayerController pc)
    {
        _shapes.Clear();
        // Inactive objects are included; only non-trigger capsules on the player's rigidbody, its
        // main collider, or anywhere below its transform are kept.
        foreach (var c in Object.FindObjectsOfType<CapsuleCollider>(true))
        {
            if (c.isTrigger) continue;
            if (c.attachedRigidbody != pc.rb && c != pc.col && !c.transform.IsChildOf(pc.transform)) continue;
            _shapes.Add(new Shape { Capsule = c, Radius = c.radius, Height = c.height, Center = c.center,
                Width = Mathf.Max(1e-4f, Mathf.Abs(c.transform.lossyScale.x)) });
        }
    }

    static Camera _cam;

    static bool Capture()
    {
        var pc = PlayerController.instance;
        if (pc == null) return false;
        // For the same controller the earlier values stay, since re-reading them now would take
        // already scaled values as originals.
        if (_pc == pc) return true;
        // Capture waits until every singleton it reads exists; callers just return and try again
        // on a later call.
        if (CameraPosition.instance == null || PlayerCollisionStand.instance == null ||
            PlayerCollisionGrounded.instance == null || pc.CollisionController == null ||
            Camera.main == null) return false;
        _pc = pc;
        Shapes(pc);
        _cam = Camera.main;
        _camOffset = CameraPosition.instance.playerOffset;
        _near = _cam.nearClipPlane;
        var st = PlayerCollisionStand.instance;
        var sc = st.GetComponent<CapsuleCollider>();
        _standOffset = st.Offset;
        _standRadius = sc.radius;
        _standHeight = sc.height;
        _groundRadius = PlayerCollisionGrounded.instance.ColliderRadiusDefault;
        _collisionOffset = pc.CollisionController.Offset;
        // A newly captured player starts with no written grab range.
        _rangeSet = -1f;
        return true;
    }

    public static void Roots(Shrunk s)
    {
        if (!Capture()) return;
        s.Add(_pc.transform, Field.BodyMin);
        s.Add(_pc.CollisionController.transform, Field.BodyMin);
        if (_pc.col != null) s.Add(_pc.col.transform, Field.BodyMin);
        s.Add(CameraPosition.instance.transform);
    }

    public static void Apply(Shrunk s)
    {
        // Nothing to do when both the requested and the current size are full.
        if (s.Size >= 0.999f && Size >= 0.999f) return;
        if (!Capture()) return;
        // Size is updated first because Fit reads it.
        Size = s.Size;
        Set(Size);
        Fit();
        Reach(Size);
    }

    public static void Reset()
    {
        if (Size >= 0.999f) return;
        Size = 1f;
        // Size returns to 1 even when the captured player is gone, but only the same controller
        // gets its originals written back.
        if (_pc == null || _pc != PlayerController.instance) return;
        Set(1f);
        Fit();
        Reach(1f);
    }

    static void Set(float s)
    {
        // The eye, the near clip, the stand and ground colliders and the collision offset follow the size.
        if (CameraPosition.instance != null)
        {
            CameraPosition.instance.playerOffset = _camOffset * s;
            if (s < 0.999f) CameraPosition.instance.OverrideSpeed(60f, 0.1f);
        }
        // Full size restores the captured near clip; otherwise it scales with the size, floored at
        // 3e-5.
        if (_cam != null) _cam.nearClipPlane = s >= 0.999f ? _near : Mathf.Max(3e-5f, _near * s);

        var st = PlayerCollisionStand.instance;
        if (st != null)
        {
            // The factor is floored at 0.002, so offsets and collider sizes never reach zero.
            st.Offset = _standOffset * Mathf.Max(s, Field.BodyMin);
            var sc = st.GetComponent<CapsuleCollider>();
            sc.radius = _standRadius * Mathf.Max(s, Field.BodyMin);
            sc.height = _standHeight * Mathf.Max(s, Field.BodyMin);
        }
        var gr = PlayerCollisionGrounded.instance;
        if (gr != null)
        {
            gr.ColliderRadiusDefault = Mathf.Max(0.002f, _groundRadius * Mathf.Max(s, Field.BodyMin));
            gr.GetComponent<SphereCollider>().radius = gr.ColliderRadiusDefault;
        }
        _pc.CollisionController.Offset = _collisionOffset * Mathf.Max(s, Field.BodyMin);
    }

    public static void Guard()
    {
        var pc = PlayerController.instance;
        if (pc == null || pc.rb == null || pc.playerAvatarScript == null) return;
        var t = pc.playerAvatarScript.isTumbling;
        // Back on full size, in Atoms or tumbling: nothing to pin.
        if (Size >= 0.999f || t || Atoms.Inside) { _floor.Forget(); }
        else
        {
            // _wasTumbling still holds the previous call's value here, so this runs on the first
            // step after a tumble. A 0.4 ray cast down from 0.4 above the body accepts only a
            // floor whose normal has y above 0.7.
            if (_wasTumbling && Physics.Raycast(pc.rb.position + Vector3.up * 0.4f, Vector3.down, out var hit, 0.4f,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) && hit.normal.y > 0.7f)
            {                                                            // tumble just ended: set down on the floor below
                pc.rb.position = hit.point + Vector3.up * 0.005f;
                pc.transform.position = pc.rb.position;
            }
            _floor.Hold(pc.rb, 0f);
        }
        // Recorded last, and skipped when the early return above fires.
        _wasTumbling = t;
    }

    // While tumbling, the body follows the ragdoll, slightly below it.
    public static void Follow(PlayerController pc)
    {
        var a = pc.playerAvatarScript;
        if (Size >= 0.999f || a == null || !a.isTumbling || a.tumble == null) return;
        // Example: at size 0.1 the body sits 0.03 below the ragdoll.
        pc.transform.position = a.tumble.transform.position + Vector3.down * 0.3f * Mathf.Max(Size, Field.BodyMin);
    }

    static bool _wasTumbling;
    static readonly Floor _floor = new();
}

// Jump force and walking speed scale with the body while it is small.
[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
internal static class MovePatch
{
    /// <summary>
    /// Seconds spent off the ground, carried across FixedUpdate calls.
    /// </summary>
    static float _air;

    /// <summary>
    /// Carries the original jump force, the value written over it, and the local velocity from
    /// before the game's FixedUpdate into the postfix.
    /// </summary>
    internal struct Saved { public bool On; public float Jump, JumpSet; public Vector3 Before; }

    [HarmonyPrefix]
    static void Prefix(PlayerController __instance, out Saved __state)
    {
        // On stays false when nothing was changed, so the postfix then only follows the ragdoll
        // and drifts.
        __state = default;
        if (LocalBody.Size < 0.999f) LocalBody.Fit();
        LocalBody.Guard();
        var s = LocalBody.Size;
        if (s >= 0.999f || __instance.rb == null) return;
        __state = new Saved { On = true, Jump = __instance.JumpForce,
            Before = __instance.transform.InverseTransformDirection(__instance.rb.linearVelocity) };
        // Square-root scaling: size 0.25 halves the jump force.
        __state.JumpSet = __instance.JumpForce = __state.Jump * Mathf.Sqrt(s);
    }

    [HarmonyPostfix]
    static void Postfix(PlayerController __instance, Saved __state)
    {
        if (__state.On)
        {
            // The original is restored only if the game left the written value untouched.
            if (__instance.JumpForce == __state.JumpSet) __instance.JumpForce = __state.Jump;
            Walk(__instance, __state.Before);
        }
        LocalBody.Follow(__instance);
        Atoms.Drift(__instance);
    }

    static void Walk(PlayerController pc, Vector3 before)
    {
        var f = Mathf.Min(LocalBody.Size,
            Field.Player(pc.transform.position));  // the lower answer of your body and the field there
        // Counted before the early returns, so the timer keeps running even when walking is not
        // adjusted.
        _air = pc.CollisionController.Grounded ? 0f : _air + Time.fixedDeltaTime;
        var rb = pc.rb;
        if (rb.isKinematic || pc.VelocityIdle || Atoms.Inside || f >= 0.999f) return;
        // Off the ground for more than 0.2 s: movement is left to the game.
        if (_air > 0.2f) return;
        // The horizontal velocity change made by the game's FixedUpdate, in local space, is
        // cancelled with an opposite relative impulse, and a scaled walk replaces it.
        var baseV = pc.VelocityRelative - before;
        baseV.y = 0f;
        rb.AddRelativeForce(-baseV, ForceMode.Impulse);
        // Walk on the ground: its own direction, scaled, with gravity's.
        var v = pc.transform.TransformDirection(pc.VelocityRelative);
        v.y = 0f;
        var m = Mathf.Max(f, 0.07f);    // a floored stride
        if (Field.Active)
        {
            var step = Field.Toward(pc.transform.position, out var n);
            var into = Vector3.Dot(v, n);
            if (into > 0f)
            {
                // Moving into the field: the inward part is capped at 1.2 times the remaining step
                // and dropped when that step is under 0.06, while the sideways part uses the
                // floored stride. Example: into 2, f 0.1 and step 0.5 give along 0.2.
                var along = step < 0.06f ? 0f : Mathf.Min(into * f, step * 1.2f);
                v = n * along + (v - n * into) * m;
            }
            else v *= m;
        }
        else v *= f;
        var vy = rb.linearVelocity.y;
        // Below 0.4 the body is moved by position, and its horizontal velocity is zeroed while the
        // vertical part is kept.
        if (v.magnitude < 0.4f) { rb.position += v * Time.fixedDeltaTime; rb.linearVelocity = new Vector3(0f, vy, 0f); }
        else rb.linearVelocity = new Vector3(v.x, vy, v.z);
    }
}

// Outside the local player, the collision transform takes the stand or crouch shape scaled by the size.
[HarmonyPatch]
internal static class CollisionPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PlayerCollision), "Update");
        yield return AccessTools.Method(typeof(PlayerCollision), "SetCrouchCollision");
    }

    [HarmonyPostfix]
    static void Postfix(PlayerCollision __instance)
    {
        var s = LocalBody.Size;
        if (s >= 0.999f) return;
        var pc = PlayerController.instance;
        // The local player's own collision object is left to the game.
        if (pc != null && __instance.transform.IsChildOf(pc.transform)) return;
        var t = __instance.transform;
        // The crouch shape is chosen from the local player's state, once its crouch camera is past
        // halfway.
        var c = pc != null && pc.Crouching && CameraCrouchPosition.instance != null &&
                CameraCrouchPosition.instance.Lerp > 0.5f
                ? __instance.CrouchCollision : __instance.StandCollision;
        t.localScale = c.localScale * Mathf.Max(s, Field.BodyMin);
    }
}

// The pusher collider follows the size of the player it belongs to.
[HarmonyPatch(typeof(PlayerPhysPusher), "Update")]
internal static class PusherPatch
{
    static void Postfix(PlayerPhysPusher __instance)
    {
        var s = SizeDirector.SizeOf(__instance.Player);
        if (s >= 0.999f || __instance.Collider == null || __instance.ColliderTarget == null) return;
        // Each pusher follows its own player's size, not the local one.
        __instance.Collider.localScale = __instance.ColliderTarget.localScale * s;
    }
}
