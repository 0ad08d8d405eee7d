/*
 * Drives the vaper's visible body: it instantiates the bundle model under this object, follows the
 * enemy's rigidbody each frame, picks animator states, emits smoke during a puff and flashes red
 * when hurt. GuestAI reports state changes through OnState and hits through OnHurt, while Update
 * reads its State and StateTime. The visual stays inert if the assets fail to load or the enemy or
 * AI is not found in Start.
 */
using System.Collections.Generic;
using System.Linq;
using Pridedex.Entity;
using UnityEngine;

namespace Pridedex.Guest;

/// <summary>Everything visible: a rigged puppet following the enemy body, what it is doing, and the puff.</summary>
internal class GuestVisual : MonoBehaviour
{
    public const float Scale = 0.91f;
    private const float WalkClipSpeed = 0.26f;

    private Enemy _enemy;
    private GuestAI _ai;
    private Animator _anim;
    private Transform _head, _vape;
    private AudioSource _voice;
    private Renderer _vapeRenderer;
    private string _base;
    private Vector3 _lastPos;
    private float _speed;
    private float _drift;
    private bool _inhaled;
    private float _nextPuffParticle;

    /// <summary>
    /// These two lists run in parallel: each material's original color sits at the same index, so
    /// the hurt flash can fade back to it.
    /// </summary>
    private readonly List<Material> _mats = new();
    private readonly List<Color> _colors = new();
    private float _hurt = 1f;

    /// <summary>
    /// If the vape mesh has no renderer, a point 1 m up and 0.35 m ahead is used.
    /// </summary>
    public Vector3 VapePoint =>
        _vapeRenderer != null ? _vapeRenderer.bounds.center : transform.position + Vector3.up * 1f + transform.forward * 0.35f;

    private void Awake()
    {
        if (!GuestAssets.EnsureLoaded()) return;
        var m = Instantiate(GuestAssets.Prefab, transform);
        m.name = "Model";
        m.transform.localPosition = Vector3.zero;
        m.transform.localRotation = Quaternion.identity;
        // The model's own scale is multiplied, not replaced.
        m.transform.localScale = m.transform.localScale * Scale;
        _anim = m.GetComponentInChildren<Animator>();
        var bones = m.GetComponentsInChildren<Transform>(true);
        _head = bones.FirstOrDefault(t => t.name.EndsWith(":Head"));
        _vape = bones.FirstOrDefault(t => t.name == "sch_vp");
        _vapeRenderer = _vape != null ? _vape.GetComponent<Renderer>() : null;

        foreach (var r in m.GetComponentsInChildren<Renderer>())
            foreach (var mat in r.materials)
            {
                _mats.Add(mat);
                // Materials without _Color get white only to keep the indices aligned. HurtFlash
                // skips them anyway.
                _colors.Add(mat.HasProperty("_Color") ? mat.color : Color.white);
            }
        _voice = EntityBody.MakeSource(gameObject, 18f);
    }

    private void Start()
    {
        var parent = GetComponentInParent<EnemyParent>();
        _enemy = parent != null ? parent.GetComponentInChildren<Enemy>(true) : null;
        _ai = _enemy != null ? _enemy.GetComponent<GuestAI>() : null;
    }

    /// <summary>
    /// Clearing the base state makes Animate pick and cross-fade a state again after re-enabling.
    /// </summary>
    private void OnEnable() => _base = null;

    public void OnState(GState s)
    {
        // With no active animator, the base is forgotten so the next state is replayed once it is
        // active.
        if (_anim == null || !_anim.isActiveAndEnabled) { _base = null; return; }
        _inhaled = false;
        if (s is GState.Stunned or GState.Dead) _voice?.Stop();
        switch (s)
        {
            case GState.Puff: Play("Smoke", 0.35f, 0); break;
            case GState.Offer: Play("Offer", 0.35f, 0); break;
            case GState.Stunned: Play("Fall", 0.15f, 0);
                Say(GuestAssets.Cough, 1f); break;
            case GState.Dead:
                // If the fall is already playing from a stun, it is not restarted on death.
                if (_base != "Fall") Play("Fall", 0.15f, 0);
                Say(GuestAssets.Cough, 1f); break;
            // The get-up clip starts 3.17 s into its timeline.
            case GState.GetUp: Play("GetUp", 0.1f, 3.17f); break;
            default: _base = null; break;
        }
    }

    public void OnHurt()
    {
        _hurt = 0f; // re-flash on every hit
        Say(GuestAssets.Cough, 0.8f);
    }

    public void Say(AudioClip clip, float volume)
    {
        if (clip != null && _voice != null) _voice.PlayOneShot(clip, volume);
    }

    private void Play(string state, float fade, float offsetSeconds)
    {
        _base = state;
        _anim.speed = 1f;
        _anim.CrossFadeInFixedTime(state, fade, 0, offsetSeconds);
    }

    private void Update()
    {
        if (_anim == null || _enemy == null || _ai == null) return;
        Follow();
        Animate();
        Smoke();
        HurtFlash();
    }

    private void Follow()
    {
        // With a rigidbody, the target is the body position plus the shared body offset, rotated
        // by the body's yaw relative to the reference yaw.
        var rb = _enemy.HasRigidbody ? _enemy.Rigidbody : null;
        var target = _enemy.transform.position;
        var yaw = transform.eulerAngles.y;
        if (rb != null)
        {
            yaw = rb.transform.eulerAngles.y;
            target = rb.transform.position + Quaternion.Euler(0, yaw - EntityEnemy.BodyYaw, 0f) * EntityEnemy.BodyOffset;
        }
        // A rigidbody far from its enemy for too long: follow the enemy instead, and the host pulls the body back.
        if ((target - _enemy.transform.position).sqrMagnitude > 64f)
        {
            _drift += Time.deltaTime;
            if (_drift > 1.5f)
            {
                target = _enemy.transform.position; // stop walking to the body and come to IT
                if (_drift > 3f && rb != null && SemiFunc.IsMasterClientOrSingleplayer())
                {
                    rb.Teleport();
                    _drift = 1.5f;
                }
            }
        }
        else _drift = 0f;

        var p = transform.position;
        // Jumps over 3 m snap. Otherwise exponential smoothing moves the same fraction per second
        // at any frame rate.
        p = (target - p).sqrMagnitude > 9f ? target : Vector3.Lerp(p, target, 1f - Mathf.Exp(-14f * Time.deltaTime));
        var rot = Quaternion.Euler(0f, Mathf.LerpAngle(transform.eulerAngles.y, yaw, 1f - Mathf.Exp(-8f * Time.deltaTime)), 0f);
        transform.SetPositionAndRotation(p, rot);

        // Horizontal travel speed; a jump of more than 2 m in one frame counts as standing still.
        var moved = p - _lastPos; moved.y = 0f;
        // The floor on deltaTime guards against division by zero.
        var raw = moved.magnitude > 2f ? 0f : moved.magnitude / Mathf.Max(Time.deltaTime, 1e-4f);
        _speed = Mathf.Lerp(_speed, raw, 1f - Mathf.Exp(-5f * Time.deltaTime));
        _lastPos = p;
    }

    private void Animate()
    {
        var s = _ai.State;
        if (s == GState.Offer)
        {
            if (_base != "Offer") Play("Offer", 0.3f, 0);
            // Held at the sales pitch once the arm is out.
            var info = _anim.GetCurrentAnimatorStateInfo(0);
            // The animator freezes once the offer clip passes 45% and resumes on any other state.
            _anim.speed = info.IsName("Offer") && info.normalizedTime > 0.45f ? 0f : 1f;
            return;
        }
        // These states are driven by OnState and are not overridden by walk and idle here.
        if (s is GState.Puff or GState.Stunned or GState.Dead or GState.GetUp) return;

        // The thresholds give hysteresis: walking starts above 0.22 m/s and stops below 0.12 m/s,
        // so speeds in between keep the current choice.
        var want = _speed > (_base == "Walk" ? 0.12f : 0.22f) ? "Walk" : "Idle";
        if (want != _base) Play(want, 0.35f, 0);
        // The clip rate is proportional to speed. For example, 0.52 m/s ÷ 0.26 gives 2.0, and the
        // result is kept within 0.8–3.2.
        if (want == "Walk") _anim.SetFloat("MoveSpeed", Mathf.Clamp(_speed / WalkClipSpeed, 0.8f, 3.2f));
    }

    private void Smoke()
    {
        if (_ai.State != GState.Puff) return;
        var t = _ai.StateTime;

        // _inhaled is reset in OnState, so the vape sound plays once per puff, 1.15 s in.
        if (!_inhaled && t > 1.15f)
        {
            _inhaled = true;
            Say(GuestAssets.Vape, 1f);
        }

        // From 3.4 s into a puff, a smoke particle leaves just in front of the head every 0.07 s,
        // aimed forward with some random spread.
        if (t > 3.4f && Time.time >= _nextPuffParticle && _head != null)
        {
            _nextPuffParticle = Time.time + 0.07f;
            Fog.Puff(_head.position + transform.forward * 0.24f + Vector3.up * 0.1f,
                transform.forward * 0.9f + Random.insideUnitSphere * 0.25f + Vector3.up * 0.1f, 0.22f, 2.6f);
        }
    }

    private void HurtFlash()
    {
        if (_hurt >= 1f) return;
        // 2.5 per second takes _hurt from 0 to 1 in 0.4 s, blending each material from red back to
        // its stored color.
        _hurt = Mathf.Clamp01(_hurt + 2.5f * Time.deltaTime); // ~0.4 s from red back to his own colors
        for (int i = 0; i < _mats.Count; i++)
            if (_mats[i] != null && _mats[i].HasProperty("_Color"))
                _mats[i].color = Color.Lerp(Color.red, _colors[i], _hurt);
    }
}
