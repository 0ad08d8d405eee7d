/*
 * Drives the guest's behaviour on the host as a state machine run from Update. It wanders between
 * level points, starts a two-minute smoking session when a room is found, and alternates Puff and
 * Linger around that spot. It also walks up to a player it has watched long enough to offer
 * something: Acquaint builds per-player sighting scores, and LookForCustomer compares them with
 * per-player thresholds. Each change goes through SetState, which applies it locally and forwards
 * it through GuestDirector, while ApplyState changes state and visuals without a host check.
 * Stuns, getting up, death and despawn take priority over the normal states in Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Pridedex.Guest;

internal enum GState : byte { Wander, Linger, Puff, Approach, Offer, Stunned, GetUp, Dead }

internal class GuestAI : MonoBehaviour
{
	public const float PuffTime = 4.4f;

	public const float OfferTime = 9f;

	public const float GetUpTime = 3.2f;

	private const float SessionLength = 120f;

	/// <summary>
	/// Per-player sighting score keyed by Steam ID. Acquaint adds 0.5 per half-second check while
	/// the player is close and visible, so the score roughly counts seconds of being watched;
	/// otherwise it decays by 0.15 per check.
	/// </summary>
	private readonly Dictionary<string, float> _near = new Dictionary<string, float>();

	/// <summary>
	/// Score each player must reach before the guest approaches them; a new value is drawn after
	/// every approach.
	/// </summary>
	private readonly Dictionary<string, float> _needed = new Dictionary<string, float>();

	private Vector3 _facing = Vector3.forward;

	private float _stateStart;

	private float _nextPath;

	/// <summary>
	/// End time of the smoking session. Setting it to zero ends the session at once, which stuns
	/// and death rely on.
	/// </summary>
	private float _sessionUntil;

	private float _nextSmoke;

	private float _wanderUntil;

	private float _lingerUntil;

	private Vector3 _dest;

	private Vector3 _sessionCenter;

	private float _nextOfferScan;

	private float _nextAcquaint;

	/// <summary>
	/// Time before which a player cannot be chosen again after an approach.
	/// </summary>
	private readonly Dictionary<string, float> _offerCooldown = new Dictionary<string, float>();

	/// <summary>
	/// Stops spawn placement from rerunning every frame while the enemy stays in the Spawn state;
	/// it is cleared as soon as the enemy leaves that state.
	/// </summary>
	private bool _spawnHandled;

	private bool _deathHandled;

	/// <summary>
	/// Most recently awakened instance; OnDestroy clears it only if it still points here.
	/// </summary>
	public static GuestAI Current { get; private set; }

	public Enemy Enemy { get; private set; }

	public EnemyParent Parent { get; private set; }

	public GuestVisual Visual { get; private set; }

	public GState State { get; private set; }

	public float StateTime => Time.time - _stateStart;

	public string TargetId { get; private set; }

	/// <summary>
	/// Resolved from the stored Steam ID on every read, so it becomes null once that player can no
	/// longer be found.
	/// </summary>
	public PlayerAvatar Target
	{
		get
		{
			if (!string.IsNullOrEmpty(TargetId))
			{
				return SemiFunc.PlayerAvatarGetFromSteamID(TargetId);
			}
			return null;
		}
	}

	private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

	private bool Smoking => Time.time < _sessionUntil;

	private void Awake()
	{
		Current = this;
		Enemy = GetComponent<Enemy>();
		Parent = GetComponentInParent<EnemyParent>();
		ResetTimers();
	}

	private void ResetTimers()
	{
		_nextSmoke = Time.time + Test.Or(18f, UnityEngine.Random.Range(35f, 60f));
	}

	private void Start()
	{
		Visual = ((Parent != null) ? Parent.GetComponentInChildren<GuestVisual>(includeInactive: true) : null);
		EnemyHealth enemyHealth = ((Enemy != null) ? Enemy.GetComponent<EnemyHealth>() : null);
		if (!(enemyHealth == null))
		{
			// Hurt only drives visuals, while death goes through OnDeath.
			enemyHealth.onHurt.AddListener(delegate
			{
				Visual?.OnHurt();
			});
			enemyHealth.onDeath.AddListener(OnDeath);
		}
	}

	private void OnDestroy()
	{
		if (Current == this)
		{
			Current = null;
		}
	}

	/// <summary>
	/// Changing either the state or the target restarts StateTime; an identical call leaves the
	/// timer running.
	/// </summary>
	public void ApplyState(GState s, string target)
	{
		if (s != State || target != TargetId)
		{
			State = s;
			TargetId = target;
			_stateStart = Time.time;
			Visual?.OnState(s);
		}
	}

	/// <summary>
	/// Does nothing off the host, so only the host changes and broadcasts state.
	/// </summary>
	private void SetState(GState s, string target = null)
	{
		if (Host && (s != State || target != TargetId))
		{
			ApplyState(s, target);
			GuestDirector.Instance?.SendState(s, target);
		}
	}

	private void Update()
	{
		if (Enemy == null || !Host || GuestDirector.Instance == null)
		{
			return;
		}
		if (Enemy.CurrentState == EnemyState.Spawn)
		{
			if (_spawnHandled)
			{
				return;
			}
			// Retries every frame until spawn placement succeeds.
			if (!PlaceOnSpawn())
			{
				return;
			}
			_spawnHandled = true;
			_deathHandled = false;
			_sessionUntil = 0f;
			_facing = base.transform.forward;
			Enemy.CurrentState = EnemyState.Roaming;
			ResetTimers();
			SetState(GState.Wander);
			// Set directly because SetState skips an unchanged state. After a death the guest is
			// already Wander, so without this the timer would keep its old start.
			_stateStart = Time.time;
			PickDestination();
			return;
		}
		_spawnHandled = false;
		if (Parent != null && !Parent.Spawned)
		{
			return;
		}
		if (State == GState.Dead)
		{
			return;
		}
		if (Enemy.CurrentState == EnemyState.Despawn && !Enemy.IsStunned())
		{
			Parent.Despawn();
			return;
		}
		// A stun ends any smoking session. The agent is disabled again every frame, 0.2 s at a
		// time, so it stays stopped for as long as the stun lasts.
		if (Enemy.IsStunned())
		{
			if (State != GState.Stunned)
			{
				_sessionUntil = 0f;
				SetState(GState.Stunned);
			}
			Enemy.NavMeshAgent.Disable(0.2f);
			return;
		}
		// The first unstunned frame switches to GetUp, which stands for 3.2 s and then delays the
		// next smoke by 10 s.
		if (State == GState.Stunned)
		{
			SetState(GState.GetUp);
			return;
		}
		Acquaint();
		if (Smoking)
		{
			// Repeated every frame of a session, each time with a 2 s argument.
			Parent.SpawnedTimerPause(2f);
		}
		switch (State)
		{
		case GState.Wander:
			Wander();
			break;
		case GState.Linger:
			Linger();
			break;
		case GState.Puff:
			Puff();
			break;
		case GState.Approach:
			Approach();
			break;
		case GState.Offer:
			Offer();
			break;
		case GState.GetUp:
			Stand();
			if (StateTime > GetUpTime)
			{
				_nextSmoke = Time.time + 10f;
				SetState(GState.Wander);
				PickDestination();
			}
			break;
		}
		// Applied every frame, so the slerped _facing decides rotation rather than the agent.
		base.transform.rotation = Quaternion.LookRotation(_facing);
	}

	private bool PlaceOnSpawn()
	{
		return SemiFunc.EnemySpawn(Enemy);
	}

	private void Stand()
	{
		Enemy.NavMeshAgent.Stop(0.1f);
	}

	/// <summary>
	/// Agent overrides are reapplied on every call, but the path is recomputed only every 0.3 s.
	/// The body turns toward its movement only above 0.2 m/s (0.04 squared).
	/// </summary>
	private void Move(Vector3 p, float speed)
	{
		Enemy.NavMeshAgent.OverrideAgent(speed, 10f, 0.25f);
		if (Time.time >= _nextPath)
		{
			_nextPath = Time.time + 0.3f;
			Enemy.NavMeshAgent.SetDestination(p);
		}
		Vector3 agentVelocity = Enemy.NavMeshAgent.AgentVelocity;
		if (agentVelocity.sqrMagnitude > 0.04f)
		{
			Face(agentVelocity, 5f);
		}
	}

	/// <summary>
	/// Turns only in the horizontal plane and ignores near-zero directions, which cannot be
	/// normalized. The blend step is speed times frame time, so speed 5 at 60 fps covers about 8%
	/// of the remaining angle per frame.
	/// </summary>
	private void Face(Vector3 dir, float speed)
	{
		dir.y = 0f;
		if (!(dir.sqrMagnitude < 0.0001f))
		{
			_facing = Vector3.Slerp(_facing, dir.normalized, Mathf.Clamp01(speed * Time.deltaTime)).normalized;
		}
	}

	private void PickDestination()
	{
		// Prefers a level point 6 to 30 m away and falls back to any point. With no point at all,
		// the guest targets its own position and picks again on the next frame, because it is
		// already within 1.3 m.
		LevelPoint levelPoint = SemiFunc.LevelPointGet(base.transform.position, 6f, 30f) ?? SemiFunc.LevelPointGet(base.transform.position, 0f, 999f);
		_dest = ((levelPoint != null) ? levelPoint.transform.position : base.transform.position);
		_wanderUntil = Time.time + 35f;
	}

	private void Wander()
	{
		Move(_dest, 0.8f);
		if (Vector3.Distance(base.transform.position, _dest) < 1.3f || Time.time > _wanderUntil)
		{
			PickDestination();
		}
		// A session starts only when the smoke timer has elapsed and GuestDirector reports a room
		// at this spot; the 120 s session is centred here.
		if (Time.time >= _nextSmoke && GuestDirector.RoomFound(base.transform.position))
		{
			_sessionUntil = Time.time + SessionLength;
			_sessionCenter = base.transform.position;
			SetState(GState.Puff);
		}
		else
		{
			LookForCustomer();
		}
	}

	private void Puff()
	{
		Stand();
		if (!(StateTime < PuffTime))
		{
			Stroll(UnityEngine.Random.Range(5f, 9f));
		}
	}

	/// <summary>
	/// Tries eight random points within 3.5 m of the session centre. Each is snapped to the NavMesh
	/// within 1 m, must lie within 1 m of the centre's height and must be at least 1.5 m from the
	/// current position. If all eight fail, the guest stays where it is.
	/// </summary>
	private void Stroll(float seconds)
	{
		_lingerUntil = Time.time + seconds;
		_dest = base.transform.position;
		for (int i = 0; i < 8; i++)
		{
			Vector2 offset = UnityEngine.Random.insideUnitCircle * 3.5f;
			if (NavMesh.SamplePosition(_sessionCenter + new Vector3(offset.x, 0f, offset.y), out var hit, 1f, -1) && !(Mathf.Abs(hit.position.y - _sessionCenter.y) > 1f) && !(Vector3.Distance(hit.position, base.transform.position) < 1.5f))
			{
				_dest = hit.position;
				break;
			}
		}
		SetState(GState.Linger);
	}

	private void Linger()
	{
		if (Vector3.Distance(base.transform.position, _dest) > 0.7f)
		{
			Move(_dest, 0.75f);
		}
		else
		{
			Stand();
		}
		LookForCustomer();
		// LookForCustomer may already have switched to Approach, so the timer only acts while the
		// guest is still lingering.
		if (State != GState.Linger || !(Time.time >= _lingerUntil))
		{
			return;
		}
		// Puff and Linger keep alternating until the 120 s session runs out.
		if (Smoking)
		{
			SetState(GState.Puff);
			return;
		}
		_nextSmoke = Time.time + Test.Or(25f, UnityEngine.Random.Range(60f, 100f));
		SetState(GState.Wander);
		PickDestination();
	}

	private void Acquaint()
	{
		if (Time.time < _nextAcquaint)
		{
			return;
		}
		_nextAcquaint = Time.time + 0.5f;
		foreach (PlayerAvatar pa in SemiFunc.PlayerGetAll())
		{
			if (pa == null)
			{
				continue;
			}
			string sid = SemiFunc.PlayerGetSteamID(pa);
			_near.TryGetValue(sid, out var score);
			// A player counts as watched only if enabled, not disguised, within 8 m and in line of
			// sight.
			bool watched = !pa.isDisabled && !Disguise.Is(pa) && Vector3.Distance(pa.transform.position, base.transform.position) < 8f && CanSee(pa);
			_near[sid] = (watched ? (score + 0.5f) : Mathf.Max(0f, score - 0.15f));
			// A threshold is drawn once for each newly seen player.
			if (!_needed.ContainsKey(sid))
			{
				_needed[sid] = NextNeeded();
			}
		}
	}

	private static float NextNeeded()
	{
		return Test.Or(12f, UnityEngine.Random.Range(25f, 40f));
	}

	private void LookForCustomer()
	{
		if (Time.time < _nextOfferScan)
		{
			return;
		}
		_nextOfferScan = Time.time + 0.5f;
		foreach (PlayerAvatar pa in SemiFunc.PlayerGetAll())
		{
			if (pa == null || pa.isDisabled || pa.isTumbling || Disguise.Is(pa))
			{
				continue;
			}
			string sid = SemiFunc.PlayerGetSteamID(pa);
			if (_offerCooldown.TryGetValue(sid, out var until) && Time.time < until)
			{
				continue;
			}
			// Chooses the first eligible player whose score has reached their threshold. It then
			// resets that score, draws a new threshold and starts a cooldown. Example: a threshold
			// of 30 takes about 30 s of being watched, which is 60 checks of +0.5.
			if (_near.TryGetValue(sid, out var score) && _needed.TryGetValue(sid, out var needed) && !(score < needed) && !(Vector3.Distance(pa.transform.position, base.transform.position) > 8f) && CanSee(pa))
			{
				_offerCooldown[sid] = Time.time + Test.Or(60f, UnityEngine.Random.Range(180f, 300f));
				_near[sid] = 0f;
				_needed[sid] = NextNeeded();
				SetState(GState.Approach, sid);
				break;
			}
		}
	}

	/// <summary>
	/// Casts from 1.2 m above the guest to 1 m above the player. Hits on the guest's own parent or
	/// on any player part are ignored; any other vision-blocking hit means the player is not seen.
	/// </summary>
	private bool CanSee(PlayerAvatar pa)
	{
		Vector3 eye = base.transform.position + Vector3.up * 1.2f;
		Vector3 toTarget = pa.transform.position + Vector3.up * 1f - eye;
		return !Physics.RaycastAll(eye, toTarget.normalized, toTarget.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore).Any((RaycastHit h) => h.transform.GetComponentInParent<EnemyParent>() != Parent && !(h.transform.GetComponentInParent<PlayerAvatar>() != null) && !(h.transform.GetComponentInParent<PlayerController>() != null) && !(h.transform.GetComponentInParent<PlayerTumble>() != null));
	}

	private void Approach()
	{
		PlayerAvatar target = Target;
		// Gives up after 12 s, or when the target is gone, disabled or disguised.
		if (target == null || target.isDisabled || StateTime > 12f || Disguise.Is(target))
		{
			Resume();
			return;
		}
		Vector3 offset = target.transform.position - base.transform.position;
		offset.y = 0f;
		// Uses horizontal distance only; within 1.6 m the offer begins.
		if (offset.magnitude < 1.6f)
		{
			SetState(GState.Offer, TargetId);
		}
		else
		{
			Move(target.transform.position, 1.4f);
		}
	}

	private void Offer()
	{
		Stand();
		PlayerAvatar target = Target;
		if (target != null)
		{
			Face(target.transform.position - base.transform.position, 6f);
		}
		// The offer lasts at most 9 s and ends early if the target moves more than 5 m away.
		if (target == null || target.isDisabled || StateTime > OfferTime || Vector3.Distance(target.transform.position, base.transform.position) > 5f)
		{
			Resume();
		}
	}

	/// <summary>
	/// During a session, returns to lingering near the session centre for 4 s instead of wandering.
	/// </summary>
	private void Resume()
	{
		if (Smoking)
		{
			Stroll(4f);
			return;
		}
		SetState(GState.Wander);
		PickDestination();
	}

	/// <summary>
	/// Host check for a player taking the offer. It succeeds only during Offer and within 5.5 m,
	/// and Resume then leaves Offer, so a second call fails.
	/// </summary>
	public bool HostTryTake(PlayerAvatar who)
	{
		if (State != GState.Offer || who == null || who.isDisabled || Disguise.Is(who))
		{
			return false;
		}
		if (Vector3.Distance(who.transform.position, base.transform.position) > 5.5f)
		{
			return false;
		}
		Resume();
		return true;
	}

	/// <summary>
	/// Only the host records the death, does so once, and schedules the despawn 3.4 s later by
	/// method name; the visuals react to the Dead state it sets and sends.
	/// </summary>
	private void OnDeath()
	{
		if (Host && !_deathHandled)
		{
			_deathHandled = true;
			_sessionUntil = 0f;
			SetState(GState.Dead);
			Invoke("DespawnAfterDeath", 3.4f);
		}
	}

	private void DespawnAfterDeath()
	{
		if (!Host)
		{
			return;
		}
		if (Parent != null)
		{
			Parent.Despawn();
		}
		// Puts the state back to Wander so that Update, which stops at Dead, runs again after the
		// next spawn.
		SetState(GState.Wander);
	}
}
