// Stand-in for the game's camera rig: the aim (player look and aim targets), the rig position that
// follows the local player, the crouch blend, the shake state, the avatar's local camera and the
// post-processing overrides. Effects keep their values as plain state; nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    /// <summary>The rotation the player looks with.</summary>
    public Quaternion playerAim = Quaternion.identity;
    public bool AimTargetActive;
    public float AimTargetTimer;
    /// <summary>0 looks with the player's aim, 1 straight at the aim target.</summary>
    public float AimTargetLerp;
    /// <summary>The lower number wins; 999 means no target.</summary>
    public int AimTargetPriority = 999;
    public GameObject AimTargetObject;
    public Vector3 AimTargetPosition;
    public float AimTargetSpeed;

    private void Awake() => Instance = this;

    /// <summary>
    /// Turns the view toward position for time seconds at speed, unless a target of a lower
    /// priority number from another object is active.
    /// </summary>
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        if (AimTargetActive && priority > AimTargetPriority && obj != AimTargetObject) return;
        AimTargetActive = true;
        AimTargetPosition = position;
        AimTargetTimer = time;
        AimTargetSpeed = speed;
        AimTargetObject = obj;
        AimTargetPriority = priority;
    }

    /// <summary>Sets the player's look; the view turns there now when instant, else eases over a few frames.</summary>
    public void SetPlayerAim(Quaternion rotation, bool instant)
    {
        playerAim = rotation;
        if (instant) transform.localRotation = rotation;
    }

    private void Update()
    {
        if (AimTargetActive)
        {
            AimTargetTimer -= Time.deltaTime;
            AimTargetLerp = Mathf.MoveTowards(AimTargetLerp, 1f, AimTargetSpeed * Time.deltaTime);
            if (AimTargetTimer <= 0f) { AimTargetActive = false; AimTargetObject = null; AimTargetPriority = 999; }
        }
        else AimTargetLerp = Mathf.MoveTowards(AimTargetLerp, 0f, 2f * Time.deltaTime);
        Quaternion look = playerAim;
        Vector3 to = AimTargetPosition - transform.position;
        if (AimTargetLerp > 0f && to.sqrMagnitude > 1e-6f)
        {
            Quaternion target = Quaternion.LookRotation(to);
            if (transform.parent != null) target = Quaternion.Inverse(transform.parent.rotation) * target;
            look = Quaternion.Slerp(playerAim, target, AimTargetLerp);
        }
        transform.localRotation = Quaternion.Slerp(transform.localRotation, look, 20f * Time.deltaTime);
    }
}

/// <summary>The camera rig: glides to the local player plus playerOffset.</summary>
public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    /// <summary>The eye's offset from the player controller.</summary>
    public Vector3 playerOffset = new(0f, 1.5f, 0f);
    public float speed = 20f;
    private float _overrideSpeed, _overrideTimer;

    private void Awake() => instance = this;

    /// <summary>Follows at the given speed for time seconds.</summary>
    public void OverrideSpeed(float speed, float time)
    {
        _overrideSpeed = speed;
        _overrideTimer = time;
    }

    private void LateUpdate()
    {
        if (_overrideTimer > 0f) _overrideTimer -= Time.deltaTime;
        PlayerController pc = PlayerController.instance;
        if (pc == null) return;
        float s = _overrideTimer > 0f ? _overrideSpeed : speed;
        transform.position = Vector3.Lerp(transform.position, pc.transform.position + playerOffset, s * Time.deltaTime);
    }
}

/// <summary>Blends the view down while the local player crouches: Lerp 0 standing, 1 crouched.</summary>
public class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;
    public float Lerp;
    public float speed = 5f;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        bool crouch = PlayerController.instance != null && PlayerController.instance.Crouching;
        Lerp = Mathf.MoveTowards(Lerp, crouch ? 1f : 0f, speed * Time.deltaTime);
    }
}

/// <summary>The camera's shake: the strongest request wins and fades out over its time.</summary>
public class CameraShake : MonoBehaviour
{
    public float Strength;
    public float Timer;

    /// <summary>
    /// Shakes with full strength within distanceMin of position, fading to none at distanceMax.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        float d = Vector3.Distance(transform.position, position);
        float s = strength * (1f - Mathf.InverseLerp(distanceMin, distanceMax, d));
        if (s <= 0f || s < Strength) return;
        Strength = s;
        Timer = time;
    }

    private void Update()
    {
        if (Timer <= 0f) { Strength = 0f; return; }
        Timer -= Time.deltaTime;
    }
}

/// <summary>An avatar's own view; it follows target and snaps there after a teleport.</summary>
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform target;
    /// <summary>A transform that replaces this one as the view while set.</summary>
    public Transform overrideTransform;
    public float speed = 15f;

    public Transform GetOverrideTransform() => overrideTransform != null ? overrideTransform : transform;

    public void Teleported()
    {
        if (target != null) transform.SetPositionAndRotation(target.position, target.rotation);
    }

    private void LateUpdate()
    {
        if (target == null) return;
        transform.position = Vector3.Lerp(transform.position, target.position, speed * Time.deltaTime);
        transform.rotation = target.rotation;
    }
}

/// <summary>
/// Screen effects requested by objects: each override holds its amount while requested and
/// eases in and out at the requested speeds. A request from another object with a higher
/// priority number than the active one is ignored until it ends.
/// </summary>
public class PostProcessing : MonoBehaviour
{
    public class Effect
    {
        public float value, target, speedIn, speedOut, timer;
        public int priority = int.MaxValue;
        public GameObject owner;

        public bool Request(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority)
        {
            if (timer > 0f && obj != owner && priority > this.priority) return false;
            target = amount; this.speedIn = speedIn; this.speedOut = speedOut; timer = time;
            owner = obj; this.priority = priority;
            return true;
        }

        public void Step(float dt)
        {
            bool on = timer > 0f;
            if (on) timer -= dt;
            else priority = int.MaxValue;
            value = Mathf.Lerp(value, on ? target : 0f, (on ? speedIn : speedOut) * dt);
        }
    }

    public static PostProcessing Instance;
    public readonly Effect LensDistortion = new(), Saturation = new(), Vignette = new();
    public Color VignetteColor = new(0f, 0f, 0f);
    public float VignetteSmoothness;

    private void Awake() => Instance = this;

    public void LensDistortionOverride(float amount, float speedIn, float speedOut, float time, GameObject obj) =>
        LensDistortion.Request(amount, speedIn, speedOut, time, obj, 0);

    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority) =>
        Saturation.Request(amount, speedIn, speedOut, time, obj, priority);

    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj, int priority)
    {
        if (!Vignette.Request(intensity, speedIn, speedOut, time, obj, priority)) return;
        VignetteColor = color;
        VignetteSmoothness = smoothness;
    }

    private void Update()
    {
        LensDistortion.Step(Time.deltaTime);
        Saturation.Step(Time.deltaTime);
        Vignette.Step(Time.deltaTime);
    }
}
