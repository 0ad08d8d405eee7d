// Stand-in for the game's player avatar and its parts the plug-in reads or patches: health (hurt,
// heal, death), the drawn visuals, the tumble (ragdoll) body, voice chat, the vision target, the
// flashlight and the name shown over the head.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public string steamID;
    public Vector3 clientPositionCurrent;
    /// <summary>Set when the player died; a disabled player takes no more hurt.</summary>
    public bool isDisabled;
    public bool isTumbling;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public PlayerVoiceChat voiceChat;
    /// <summary>True once voiceChat has been looked up.</summary>
    public bool voiceChatFetched;
    public PlayerLocalCamera localCamera;
    public FlashlightController flashlightController;
    public PlayerVisionTarget PlayerVisionTarget;
    /// <summary>While above zero the fall distance is kept at zero, so landing does no harm.</summary>
    public float fallDamageResetTimer;

    private void Awake()
    {
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this))
            GameDirector.instance.PlayerList.Add(this);
    }

    private void Start()
    {
        if (!voiceChatFetched)
        {
            voiceChat ??= GetComponentInChildren<PlayerVoiceChat>();
            voiceChatFetched = voiceChat != null;
        }
    }

    private void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
    }

    private void Update()
    {
        // The local avatar stands where the local controller is.
        if (isLocal && PlayerController.instance != null)
            transform.SetPositionAndRotation(PlayerController.instance.transform.position, PlayerController.instance.transform.rotation);
        if (fallDamageResetTimer <= 0f) return;
        fallDamageResetTimer -= Time.deltaTime;
        if (isLocal && PlayerController.instance != null && PlayerController.instance.CollisionController != null)
            PlayerController.instance.CollisionController.fallDistance = 0f;
    }

    public void FallDamageResetSet(float time) => fallDamageResetTimer = Mathf.Max(fallDamageResetTimer, time);

    /// <summary>The player dies: disabled, out of the tumble, letting go of what it held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (isDisabled) return;
        isDisabled = true;
        if (playerHealth != null) playerHealth.health = 0;
        if (tumble != null && tumble.isTumbling) tumble.TumbleSet(false, false, false);
        isTumbling = false;
        if (physGrabber != null && physGrabber.grabbed) physGrabber.ReleaseObject(-1, 0f);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public int maxHealth = 100;
    public Material bodyMaterial;
    public Material eyeMaterial;
    public Material pupilMaterial;

    private void Awake() => playerAvatar ??= GetComponentInParent<PlayerAvatar>();

    /// <summary>
    /// Takes damage; with savingGrace a hit that would kill a player above 1 health leaves 1.
    /// At 0 the player dies (enemyIndex names the enemy that dealt it, -1 for none).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || health <= 0 || playerAvatar != null && playerAvatar.isDisabled) return;
        int left = health - damage;
        if (savingGrace && health > 1 && left <= 0) left = 1;
        health = Mathf.Max(0, left);
        if (health == 0 && playerAvatar != null) playerAvatar.PlayerDeath(enemyIndex);
    }

    /// <summary>Hurt dealt from another client's side: applied here as a hurt of this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtEffect = true) =>
        Hurt(damage, savingGrace, enemyIndex);

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || playerAvatar != null && playerAvatar.isDisabled) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Vector3 visualPosition;

    /// <summary>
    /// The drawn avatar glides toward the avatar: its own transform when local or alone, else the
    /// position last sent by its owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (playerAvatar == null) return;
        Vector3 target = playerAvatar.isLocal || !SemiFunc.IsMultiplayer() ? playerAvatar.transform.position : playerAvatar.clientPositionCurrent;
        visualPosition = Vector3.Lerp(visualPosition, target, 12f * Time.deltaTime);
        transform.position = visualPosition;
    }
}

/// <summary>
/// The ragdoll body a player becomes while tumbling. A player's own request to stand up is
/// refused while TumbleOverrideTime runs.
/// </summary>
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool isTumbling;
    public float tumbleOverrideTimer;
    /// <summary>While above zero, enemy hurt on the tumbling body is overridden.</summary>
    public float enemyHurtOverrideTimer;

    private void Awake()
    {
        playerAvatar ??= GetComponentInParent<PlayerAvatar>();
        rb ??= GetComponent<Rigidbody>();
        physGrabObject ??= GetComponent<PhysGrabObject>();
    }

    private void Update()
    {
        if (tumbleOverrideTimer > 0f) tumbleOverrideTimer -= Time.deltaTime;
        if (enemyHurtOverrideTimer > 0f) enemyHurtOverrideTimer -= Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (playerAvatar != null && playerAvatar.isDisabled) return;
        if (playerInput && !isTumbling && tumbleOverrideTimer > 0f) return;
        TumbleSet(isTumbling, playerInput, true);
    }

    /// <summary>Starts or ends the tumble; place puts the body at the avatar when it starts.</summary>
    public void TumbleSet(bool isTumbling, bool playerInput, bool place)
    {
        if (isTumbling && place && playerAvatar != null) transform.position = playerAvatar.transform.position;
        this.isTumbling = isTumbling;
        if (playerAvatar != null) playerAvatar.isTumbling = isTumbling;
    }

    /// <summary>
    /// The body rides 0.3 above the player's feet until a tumble starts; while tumbling it moves on
    /// its own and the local player's controller rides with it.
    /// </summary>
    private void FixedUpdate()
    {
        if (rb == null || playerAvatar == null) return;
        rb.isKinematic = !isTumbling;
        if (!isTumbling) rb.position = playerAvatar.transform.position + Vector3.up * 0.3f;
        else if (playerAvatar.isLocal && PlayerController.instance != null)
            PlayerController.instance.transform.position = PlayerController.instance.rb.position = rb.position + Vector3.down * 0.3f;
    }

    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = Mathf.Max(tumbleOverrideTimer, time);
    public void OverrideEnemyHurt(float time) => enemyHurtOverrideTimer = Mathf.Max(enemyHurtOverrideTimer, time);
}

/// <summary>
/// A player's voice. The local player's is instance. Position and pitch overrides hold while
/// their timers run; VoiceTargetsAll makes the local voice reach every player for a while.
/// </summary>
public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public AudioSource ttsAudioSource;
    public bool isTalking;
    /// <summary>Loudness of the voice clip now playing, 0 when silent.</summary>
    public float clipLoudness;
    public float voiceTargetsAllTimer;
    private Vector3 _overridePosition;
    private float _overridePositionTimer;
    private float _pitch = 1f, _pitchTarget = 1f, _pitchIn, _pitchOut, _pitchTimer, _pitchNoise, _pitchNoiseSpeed;

    private void Awake()
    {
        playerAvatar ??= GetComponentInParent<PlayerAvatar>();
        if (playerAvatar == null || playerAvatar.isLocal) instance = this;
    }

    public void VoiceTargetsAll(float time) => voiceTargetsAllTimer = Mathf.Max(voiceTargetsAllTimer, time);

    /// <summary>The voice sounds from position for time seconds.</summary>
    public void OverridePosition(Vector3 position, float time)
    {
        _overridePosition = position;
        _overridePositionTimer = time;
    }

    /// <summary>
    /// The voice takes pitch for time seconds, easing in and out over the given times, with a
    /// sine wobble of noiseAmount at noiseSpeed.
    /// </summary>
    public void OverridePitch(float pitch, float timeIn, float timeOut, float time, float noiseAmount, float noiseSpeed)
    {
        _pitchTarget = pitch;
        _pitchIn = timeIn;
        _pitchOut = timeOut;
        _pitchTimer = time;
        _pitchNoise = noiseAmount;
        _pitchNoiseSpeed = noiseSpeed;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (voiceTargetsAllTimer > 0f) voiceTargetsAllTimer -= dt;
        bool pitched = _pitchTimer > 0f;
        if (pitched) _pitchTimer -= dt;
        float goal = pitched ? _pitchTarget + Mathf.Sin(Time.time * _pitchNoiseSpeed) * _pitchNoise : 1f;
        float ease = pitched ? _pitchIn : _pitchOut;
        _pitch = ease <= 0f ? goal : Mathf.Lerp(_pitch, goal, dt / ease);
        if (audioSource == null) return;
        audioSource.pitch = _pitch;
        if (audioSource.transform == transform) return;
        if (_overridePositionTimer > 0f)
        {
            _overridePositionTimer -= dt;
            audioSource.transform.position = _overridePosition;
        }
        else audioSource.transform.localPosition = Vector3.zero;
    }
}

/// <summary>The point enemies look at on a player: VisionTransform, at the head.</summary>
public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

/// <summary>A player's flashlight, carried with the avatar.</summary>
public class FlashlightController : MonoBehaviour { }

/// <summary>The name shown over a player's head; Show keeps it visible for a moment.</summary>
public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float showTimer;
    public float showTime = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => showTimer = showTime;

    private void Update()
    {
        if (showTimer > 0f) showTimer -= Time.deltaTime;
    }
}
