/*
 * Hands chasing enemies over to a portal when a player crosses it. On the host, OnPlayerCrossed
 * records a Redirect for each nearby chasing enemy, keyed by its nav agent. The SetDestination
 * prefix then swaps every destination that agent is given for the portal entrance. Tick runs once
 * per portal: it teleports an enemy standing at the entrance once the opening is tall enough, and
 * it drops redirects that time out or wait too long.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Pridedex.Portals;

/// <summary>
/// The entity a portal removed runs after the player, so the player crossing is the
/// thing that gets it: within Radius when it did, its chase is handed over to the
/// portal, and when it arrives it is carried over too. Taking only the target would
/// leave it stopping at the rim and wondering where everyone went.
/// </summary>
internal static class PortalChase
{
    internal class Redirect
    {
        public Enemy Enemy;
        public PortalGate Portal;
        public bool FromA;
        /// <summary>Just inside the entrance, on that side's floor.</summary>
        public Vector3 Entrance
        {
            get
            {
                // The point sits 0.35 m back from the opening's centre on the crossing side,
                // against Dir from A and along Dir from B, at that side's floor height.
                Vector3 c = FromA ? Portal.Center(true) - Portal.Dir * 0.35f
                                  : Portal.Center(false) + Portal.Dir * 0.35f;
                return new Vector3(c.x, FromA ? Portal.FloorA : Portal.FloorB, c.z);
            }
        }
        /// <summary>
        /// The Time.time after which Tick drops the redirect, set to 30 s after the crossing.
        /// </summary>
        public float GiveUpAt;
        /// <summary>
        /// A negative value means the enemy is not currently waiting at the entrance.
        /// </summary>
        public float WaitStart = -1f;
    }

    private static readonly Dictionary<EnemyNavMeshAgent, Redirect> Active = new();
    private static readonly EnemyState[] ChaseStates =
    {
        EnemyState.Chase, EnemyState.ChaseThinkSeperate, EnemyState.StartChase,
        EnemyState.StunWake,
    };

    public const float Radius = 25f;
    /// <summary>He follows to the window and waits there.</summary>
    public const float WaitTime = 10f;

    public static void OnPlayerCrossed(PortalGate gate, PlayerAvatar player, bool fromA)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (EnemyDirector.instance == null || player == null) return;

        Vector3 center = gate.Center(fromA);
        foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
        {
            Enemy en = ep != null ? ep.Enemy : null;
            if (en == null || !ep.Spawned || !en.HasNavMeshAgent || en.NavMeshAgent == null) continue;
            // An enemy counts if it targets this player or is in any chase state, even if it is
            // chasing someone else.
            bool chasing = en.TargetPlayerAvatar == player || System.Linq.Enumerable.Contains(ChaseStates, en.CurrentState);
            if (!chasing || Vector3.Distance(en.transform.position, center) > Radius) continue;

            Redirect r = new Redirect
            {
                Enemy = en, Portal = gate, FromA = fromA,
                GiveUpAt = Time.time + 30f,
            };
            // A later crossing overwrites an earlier redirect for the same agent.
            Active[en.NavMeshAgent] = r;
            en.NavMeshAgent.SetDestination(r.Entrance);
        }
    }

    public static bool TryGet(EnemyNavMeshAgent agent, out Redirect r) =>
        Active.TryGetValue(agent, out r) && r != null;

    public static void Clear(EnemyNavMeshAgent agent)
    {
        // Clearing the null agent is how someone who was destroyed keeps a chase nobody
        // reads: Unity object equality is not .NET key equality.
        if (agent != null) Active.Remove(agent);
    }

    public static void ClearPortal(PortalGate gate)
    {
        // Keys are copied to a list first, because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (EnemyNavMeshAgent k in System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(Active, kv => kv.Value.Portal == gate), kv => kv.Key)))
            Active.Remove(k);
    }

    /// <summary>Decides whether a redirected entity follows this portal, by where it is.</summary>
    /// <param name="minHeight">The smallest opening it needs before it will follow.</param>
    public static void Tick(PortalGate gate, float minHeight)
    {
        // Iterates over a copy so entries can be removed inside the loop.
        foreach (KeyValuePair<EnemyNavMeshAgent, Redirect> kv in System.Linq.Enumerable.ToList(Active))
        {
            Redirect r = kv.Value;
            if (r.Portal != gate) continue;

            Enemy en = r.Enemy;
            if (en == null || kv.Key == null || Time.time > r.GiveUpAt)
            { Active.Remove(kv.Key); continue; }

            Vector3 entrance = r.Entrance;
            Vector3 offset = en.transform.position - entrance;
            offset.y = 0f;
            // Uses horizontal distance only, so a height difference between the enemy and the
            // entrance floor does not matter.
            bool atDoor = offset.magnitude <= 1.4f;

            if (!atDoor) r.WaitStart = -1f;

            if (atDoor && gate.OpenHeight >= minHeight)
            {
                // Carry him over, then hand the chase back. Him alone: the others are
                // still where they were when he went through the hole.
                Vector3 away = r.FromA ? gate.Offset : -gate.Offset;
                Vector3 fwd  = r.FromA ? gate.Dir : -gate.Dir;
                // From A, the exit is the entrance moved by Offset and then 1.1 m along Dir,
                // placed on floor B. From B, both vectors are negated and the enemy lands on floor
                // A.
                Vector3 exit = entrance + away + fwd * 1.1f;
                exit.y = r.FromA ? gate.FloorB : gate.FloorA;
                en.EnemyTeleported(exit);
                Active.Remove(kv.Key);
            }
            else if (atDoor)
            {
                // The wait timer starts when the enemy arrives. After WaitTime (10 s) at an
                // opening that is too low, the redirect is dropped, and stepping away resets the
                // timer.
                if (r.WaitStart < 0f) r.WaitStart = Time.time;
                else if (Time.time - r.WaitStart > WaitTime)
                    Active.Remove(kv.Key);
            }
        }
    }
}

[HarmonyPatch(typeof(EnemyNavMeshAgent), nameof(EnemyNavMeshAgent.SetDestination))]
internal static class PortalChaseDestinationPatch
{
    /// <summary>
    /// Runs on every SetDestination call, including the one OnPlayerCrossed makes, so the entrance
    /// always wins while a redirect is active.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(EnemyNavMeshAgent __instance, ref Vector3 position)
    {
        // The game keeps its target while redirected; every destination it sets
        // becomes the portal's entrance instead.
        if (PortalChase.TryGet(__instance, out PortalChase.Redirect r) && r.Portal != null)
            position = r.Entrance;
    }
}
