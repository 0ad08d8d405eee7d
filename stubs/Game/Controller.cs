// Stand-in for the game's local player controller and its collision parts (collision controller,
// stand and ground probes, stand/crouch collision, physics pusher), and for grabbing (the grabber
// and its beam). The controller walks and jumps from the keys the host reports through SemiFunc.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public Collider col;
    public PlayerCollisionController CollisionController;
    public PlayerAvatar playerAvatarScript;
    public float MoveSpeed = 3f;
    public float CrouchSpeed = 1.5f;
    /// <summary>Velocity change per second toward the wanted walk.</summary>
    public float Acceleration = 20f;
    public float JumpForce = 8f;
    /// <summary>The walk velocity in the controller's own space, and the one input asks for.</summary>
    public Vector3 VelocityRelative, VelocityRelativeNew;
    /// <summary>True while there is no walk input and the walk has come to rest.</summary>
    public bool VelocityIdle = true;
    public bool Crouching;
    public float InputDisableTimer;
    public float tumbleInputDisableTimer;
    private bool _jump;

    private void Awake()
    {
        instance = this;
        rb ??= GetComponent<Rigidbody>();
        col ??= GetComponent<Collider>();
        CollisionController ??= GetComponentInChildren<PlayerCollisionController>();
    }

    /// <summary>Ignores movement input for time seconds.</summary>
    public void InputDisable(float time) => InputDisableTimer = Mathf.Max(InputDisableTimer, time);

    private bool InputOn => InputDisableTimer <= 0f && (playerAvatarScript == null || !playerAvatarScript.isDisabled && !playerAvatarScript.isTumbling);

    private void Update()
    {
        if (InputOn && SemiFunc.InputDown(InputKey.Jump)) _jump = true;
        if (tumbleInputDisableTimer <= 0f && playerAvatarScript != null && playerAvatarScript.isTumbling
            && playerAvatarScript.tumble != null && SemiFunc.InputDown(InputKey.Jump))
            playerAvatarScript.tumble.TumbleRequest(false, true);
        // The body faces where the player looks.
        if (CameraAim.Instance != null) transform.rotation = Quaternion.Euler(0f, CameraAim.Instance.transform.eulerAngles.y, 0f);
    }

    /// <summary>
    /// One physics step: walk input sets VelocityRelativeNew, VelocityRelative accelerates toward
    /// it, and the body's horizontal velocity takes it; a jump pressed since the last step lifts
    /// off the ground with JumpForce.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        InputDisableTimer = Mathf.Max(0f, InputDisableTimer - dt);
        tumbleInputDisableTimer = Mathf.Max(0f, tumbleInputDisableTimer - dt);
        bool on = InputOn;
        Vector3 move = Vector3.zero;
        if (on)
        {
            if (SemiFunc.InputHold(InputKey.Forward)) move.z += 1f;
            if (SemiFunc.InputHold(InputKey.Back)) move.z -= 1f;
            if (SemiFunc.InputHold(InputKey.Right)) move.x += 1f;
            if (SemiFunc.InputHold(InputKey.Left)) move.x -= 1f;
        }
        Crouching = on && SemiFunc.InputHold(InputKey.Crouch);
        VelocityRelativeNew = move.normalized * (Crouching ? CrouchSpeed : MoveSpeed);
        Vector3 step = Vector3.ClampMagnitude(VelocityRelativeNew - VelocityRelative, Acceleration * dt);
        VelocityRelative += step;
        VelocityIdle = move == Vector3.zero && VelocityRelative.sqrMagnitude < 0.0001f;
        bool jump = _jump;
        _jump = false;
        if (rb == null || rb.isKinematic || !on) return;
        Vector3 local = transform.InverseTransformDirection(rb.linearVelocity);
        rb.AddRelativeForce(new Vector3(VelocityRelative.x - local.x, 0f, VelocityRelative.z - local.z), ForceMode.VelocityChange);
        if (jump && CollisionController != null && CollisionController.Grounded)
            rb.AddForce(Vector3.up * JumpForce, ForceMode.Impulse);
    }
}

/// <summary>
/// Keeps the player's collision at the controller plus Offset, knows whether the player stands on
/// ground (set by PlayerCollisionGrounded) and how far it has fallen since it left the ground.
/// </summary>
public class PlayerCollisionController : MonoBehaviour
{
    public Vector3 Offset;
    public bool Grounded;
    public float fallDistance;
    private float _lastY;

    public void ResetFalling()
    {
        fallDistance = 0f;
        _lastY = transform.position.y;
    }

    private void FixedUpdate()
    {
        PlayerController pc = PlayerController.instance;
        if (pc != null) transform.position = pc.transform.position + Offset;
        float y = transform.position.y;
        if (Grounded) fallDistance = 0f;
        else if (y < _lastY) fallDistance += _lastY - y;
        _lastY = y;
    }
}

/// <summary>A player's collision object, scaled to its stand or crouch shape.</summary>
public class PlayerCollision : MonoBehaviour
{
    public Transform StandCollision;
    public Transform CrouchCollision;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (PlayerController.instance != null && PlayerController.instance.Crouching) SetCrouchCollision();
        else if (StandCollision != null) transform.localScale = StandCollision.localScale;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCrouchCollision()
    {
        if (CrouchCollision != null) transform.localScale = CrouchCollision.localScale;
    }
}

/// <summary>The standing capsule (a CapsuleCollider on this object), kept at the controller plus Offset.</summary>
public class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;
    public Vector3 Offset;

    private void Awake() => instance = this;

    private void FixedUpdate()
    {
        if (PlayerController.instance != null) transform.position = PlayerController.instance.transform.position + Offset;
    }
}

/// <summary>
/// The ground probe (a SphereCollider on this object): the player is grounded while a solid
/// collider that is not the player's own lies within ColliderRadiusDefault of it.
/// </summary>
public class PlayerCollisionGrounded : MonoBehaviour
{
    public static PlayerCollisionGrounded instance;
    public float ColliderRadiusDefault = 0.3f;

    private void Awake() => instance = this;

    private void FixedUpdate()
    {
        PlayerController pc = PlayerController.instance;
        if (pc == null || pc.CollisionController == null) return;
        PlayerTumble tumble = pc.playerAvatarScript != null ? pc.playerAvatarScript.tumble : null;
        pc.CollisionController.Grounded = Physics.OverlapSphere(transform.position, ColliderRadiusDefault, ~(1 << 2), QueryTriggerInteraction.Ignore)
            .Any(c => c != null && !c.transform.IsChildOf(pc.transform) && !c.transform.IsChildOf(transform)
                && (tumble == null || !c.transform.IsChildOf(tumble.transform)));
    }
}

/// <summary>The collider that pushes physics objects away from a player; it follows ColliderTarget.</summary>
public class PlayerPhysPusher : MonoBehaviour
{
    public PlayerAvatar Player;
    public Transform Collider;
    public Transform ColliderTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Collider == null || ColliderTarget == null) return;
        Collider.SetPositionAndRotation(ColliderTarget.position, ColliderTarget.rotation);
        Collider.localScale = ColliderTarget.localScale;
    }
}

/// <summary>
/// A player's grabber. The local one (instance) grabs the physics object in view within grabRange
/// while Grab is held, and pulls the grabbed point (physGrabPoint, carried by the object) toward
/// the puller position in front of the view.
/// </summary>
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabRange = 4f;
    public float grabStrength = 10f;
    public Transform physGrabPoint;
    public Vector3 physGrabPointPullerPosition;
    /// <summary>Seconds before grabbing again is allowed.</summary>
    public float grabDisableTimer;
    private float _holdDistance;

    private void Awake()
    {
        playerAvatar ??= GetComponentInParent<PlayerAvatar>();
        isLocal = playerAvatar == null || playerAvatar.isLocal;
        if (isLocal) instance = this;
        if (physGrabPoint == null)
        {
            physGrabPoint = new GameObject("Grab Point").transform;
            physGrabPoint.SetParent(transform, false);
        }
    }

    private Transform View()
    {
        if (playerAvatar != null && playerAvatar.localCamera != null) return playerAvatar.localCamera.GetOverrideTransform();
        return Camera.main != null ? Camera.main.transform : null;
    }

    private void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (!isLocal) return;
        bool hold = SemiFunc.InputHold(InputKey.Grab) && (playerAvatar == null || !playerAvatar.isDisabled);
        if (hold && !grabbed) RayCheck(true);
        else if (!hold && grabbed) ReleaseObject(-1, 0.1f);
        PhysGrabLogic();
    }

    /// <summary>Casts along the view; with _grab set, grabs the physics object hit within grabRange.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool _grab)
    {
        Transform view = View();
        if (view == null || grabbed || grabDisableTimer > 0f) return;
        if (!Physics.Raycast(view.position, view.forward, out RaycastHit hit, grabRange, ~(1 << 2), QueryTriggerInteraction.Ignore)) return;
        PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (target == null || !_grab) return;
        grabbed = true;
        grabbedPhysGrabObject = target;
        physGrabPoint.SetParent(target.transform, true);
        physGrabPoint.position = hit.point;
        _holdDistance = Vector3.Distance(view.position, hit.point);
        if (!target.playerGrabbing.Contains(this)) target.playerGrabbing.Add(this);
    }

    /// <summary>
    /// Places the puller in front of the view; lets go when the object is gone or the grab point
    /// is more than twice the grab range away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysGrabLogic()
    {
        if (!grabbed) return;
        Transform view = View();
        if (grabbedPhysGrabObject == null || view == null) { ReleaseObject(-1, 0.1f); return; }
        physGrabPointPullerPosition = view.position + view.forward * _holdDistance;
        if (Vector3.Distance(view.position, physGrabPoint.position) > grabRange * 2f) ReleaseObject(-1, 0.5f);
    }

    private void FixedUpdate()
    {
        if (!grabbed || grabbedPhysGrabObject == null) return;
        Rigidbody body = grabbedPhysGrabObject.rb;
        if (body == null || body.isKinematic) return;
        body.AddForce(SemiFunc.PhysFollowPosition(physGrabPoint.position, physGrabPointPullerPosition, body.linearVelocity, grabStrength),
            ForceMode.VelocityChange);
    }

    /// <summary>
    /// Lets go of the grabbed object (any when viewID is -1, else only the object with that view)
    /// and blocks grabbing for disableTimer seconds.
    /// </summary>
    public void ReleaseObject(int viewID, float disableTimer)
    {
        if (!grabbed) return;
        if (viewID >= 0 && grabbedPhysGrabObject != null && grabbedPhysGrabObject.photonView.ViewID != viewID) return;
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        physGrabPoint.SetParent(transform, false);
        physGrabPoint.localPosition = Vector3.zero;
        grabDisableTimer = Mathf.Max(grabDisableTimer, disableTimer);
    }

    /// <summary>Forces this grabber off the object with that view, and off grabbing for time seconds.</summary>
    public void OverrideGrabRelease(int viewID, float time) => ReleaseObject(viewID, time);
}

/// <summary>The line drawn from the grabber's hand (PhysGrabPointOrigin) to the grab point while grabbing.</summary>
public class PhysGrabBeam : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform PhysGrabPointOrigin;
    public Transform PhysGrabPoint;
    public LineRenderer lineRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (lineRenderer == null) return;
        PhysGrabber grabber = playerAvatar != null ? playerAvatar.physGrabber : null;
        lineRenderer.enabled = grabber != null && grabber.grabbed && PhysGrabPoint != null && PhysGrabPointOrigin != null;
        if (!lineRenderer.enabled) return;
        lineRenderer.positionCount = 2;
        lineRenderer.SetPositions(new[] { PhysGrabPointOrigin.position, PhysGrabPoint.position });
    }
}
