/*
 * Confines what phantom-owned enemy code can affect to the phantom's owner. Ensure patches the
 * void methods of game enemy types with a prefix and finalizer: frame and collision callbacks,
 * Photon RPCs and public methods. While such a method runs for a phantom-owned behaviour, Enter
 * sets Current and narrows GameDirector.PlayerList to the owner's avatar, and Leave restores both
 * even when the method throws. The Harmony patches below read Current or the object's Phantom to
 * block hurt, tumble, death, noise, shake and some effects for other players. Objects created in
 * scope, such as colliders, explosions, balloons and jaws, are tagged with the owner through
 * Phantom.Attach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Pridedex.Guest;

internal static class PhantomScope
{
    private static readonly Harmony Hooks = new Harmony("pelraria.p");
    /// <summary>
    /// Types already patched, so each type is patched at most once per process.
    /// </summary>
    private static readonly HashSet<Type> Done = [];

    public static Phantom Current { get; private set; }

    /// <summary>
    /// Behaviour-to-phantom lookups, null results included; entries persist until Forget.
    /// </summary>
    private static readonly Dictionary<Component, Phantom> Cache = [];

    public static void Forget()
    {
        Cache.Clear();
    }

    public static void Ensure(GameObject root)
    {
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null) continue;
            // Walks from the concrete type up its bases while they stay in the game's assembly and
            // pass Wanted, so enemy base classes are hooked too.
            for (Type type = behaviour.GetType(); type != null && type.Assembly == typeof(Enemy).Assembly && Wanted(type.Name); type = type.BaseType)
            {
                if (Done.Add(type)) Hook(type);
            }
        }
    }

    private static bool Wanted(string name)
    {
        // EnemyParent is left out by name; other names must start with one of the listed prefixes.
        return name != "EnemyParent" && (name.StartsWith("Enemy") || name.StartsWith("SlowMouth") || name.StartsWith("BirthdayBoy") || name.StartsWith("Uranium"));
    }

    private static void Hook(Type type)
    {
        var prefix = new HarmonyMethod(typeof(PhantomScope), nameof(Enter)) { priority = Priority.VeryHigh };
        var finalizer = new HarmonyMethod(typeof(PhantomScope), nameof(Leave));
        foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
        {
            // Only concrete, non-generic, non-accessor methods returning void are considered.
            if (method.IsAbstract || method.IsGenericMethod || method.IsSpecialName || method.ReturnType != typeof(void)) continue;
            bool routine = method.Name == "Update" || method.Name == "FixedUpdate" || method.Name == "LateUpdate" || method.Name.StartsWith("OnTrigger") || method.Name.StartsWith("OnCollision");
            bool remote = method.GetCustomAttributes(true).Any(a => a.GetType().Name == "PunRPC");
            // Of those, frame and collision callbacks, Photon RPCs and public methods are patched;
            // other private methods are left alone.
            if (!routine && !remote && !method.IsPublic) continue;
            try
            {
                // A method that fails to patch is skipped.
                Hooks.Patch(method, prefix: prefix, finalizer: finalizer);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Per-call state from Enter to Leave; Entered false means Enter changed nothing and Leave
    /// restores nothing.
    /// </summary>
    internal struct Saved
    {
        public bool Entered;
        public Phantom Before;
        public List<PlayerAvatar> Players;
    }

    private static void Enter(MonoBehaviour __instance, out Saved __state)
    {
        __state = default;
        // Quick exit while no phantoms exist.
        if (Phantom.All.Count == 0 || __instance == null) return;
        if (!Cache.TryGetValue(__instance, out Phantom owner)) Cache[__instance] = owner = Phantom.Of(__instance);
        GameDirector director = GameDirector.instance;
        // A nested call for the phantom already in scope doesn't enter again, so only the
        // outermost call restores.
        if (owner == null || director == null || owner == Current) return;

        // The previous Current and the original list object are saved so nested scopes of
        // different phantoms unwind in order.
        __state = new Saved { Entered = true, Before = Current, Players = director.PlayerList };
        var mine = new List<PlayerAvatar>(1);
        List<PlayerAvatar> all = director.PlayerList;
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i] != null && all[i].steamID == owner.Owner) mine.Add(all[i]);
        }
        // During the call the game's player list holds only the owner; e.g. with four players and
        // owner B it is [B], or empty if B isn't found.
        director.PlayerList = mine;
        Current = owner;
    }

    /// <summary>
    /// As a finalizer it runs even when the method throws; returning the exception passes it on
    /// unchanged.
    /// </summary>
    private static Exception Leave(Saved __state, Exception __exception)
    {
        if (__state.Entered)
        {
            if (GameDirector.instance != null) GameDirector.instance.PlayerList = __state.Players;
            Current = __state.Before;
        }
        return __exception;
    }

    internal static bool Allows(PlayerAvatar victim)
    {
        // Outside any scope, or with no victim, everything is allowed; inside a scope only the
        // owner can be affected.
        return Current == null || victim == null || victim.steamID == Current.Owner;
    }
}

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
internal static class ScopeHurtPatch
{
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix(PlayerHealth __instance)
    {
        // Hurt is skipped for other players; when the local player is hurt in scope, Rewind.Touch
        // runs before the hurt.
        if (!PhantomScope.Allows(__instance.playerAvatar)) return false;
        if (PhantomScope.Current != null && __instance.playerAvatar != null && __instance.playerAvatar.isLocal)
        {
            Rewind.Touch();
        }
        return true;
    }
}

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther))]
internal static class ScopeHurtOtherPatch
{
    private static bool Prefix(PlayerHealth __instance)
    {
        return PhantomScope.Allows(__instance.playerAvatar);
    }
}

[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
internal static class ScopeDeathPatch
{
    /// <summary>
    /// No player death runs while phantom code is in scope.
    /// </summary>
    private static bool Prefix() => PhantomScope.Current == null;
}

[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
internal static class ScopeTumblePatch
{
    private static bool Prefix(PlayerTumble __instance)
    {
        return PhantomScope.Allows(__instance.playerAvatar);
    }
}

[HarmonyPatch(typeof(EnemyDirector), nameof(EnemyDirector.SetInvestigate))]
internal static class ScopeNoisePatch
{
    /// <summary>
    /// Investigate events raised in scope are dropped, so phantom noise doesn't reach the enemy
    /// director.
    /// </summary>
    private static bool Prefix() => PhantomScope.Current == null;
}

[HarmonyPatch(typeof(CameraShake), nameof(CameraShake.ShakeDistance))]
internal static class ScopeShakePatch
{
    /// <summary>
    /// Camera shake from phantom code happens only where the phantom is Mine.
    /// </summary>
    private static bool Prefix() => PhantomScope.Current == null || PhantomScope.Current.Mine;
}

[HarmonyPatch(typeof(HurtCollider), "OnEnable")]
internal static class ScopeColliderPatch
{
    /// <summary>
    /// A hurt collider enabled in scope is tagged with the owner unless it is already tagged or
    /// belongs to a player, a tumble or an enemy hierarchy.
    /// </summary>
    private static void Postfix(HurtCollider __instance)
    {
        Phantom current = PhantomScope.Current;
        if (current == null || Phantom.Of(__instance) != null) return;
        if (__instance.GetComponentInParent<PlayerAvatar>() != null || __instance.GetComponentInParent<PlayerTumble>() != null || __instance.GetComponentInParent<EnemyParent>() != null) return;
        Phantom.Attach(__instance.gameObject, current.Owner);
    }
}

[HarmonyPatch(typeof(ParticleScriptExplosion), nameof(ParticleScriptExplosion.Spawn))]
internal static class ScopeBlastPatch
{
    private static void Postfix(ParticlePrefabExplosion __result)
    {
        // Explosions spawned in scope are tagged with the owner.
        if (__result != null && PhantomScope.Current != null) Phantom.Attach(__result.gameObject, PhantomScope.Current.Owner);
    }
}

[HarmonyPatch]
internal static class PhantomOmitPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(EnemyHeartHugger), "ShootGasLogic");
        yield return AccessTools.Method(typeof(EnemySpinny), "SpawnMoneyBag");
        yield return AccessTools.Method(typeof(EnemyVirus), "SpawnInfection");
    }
    /// <summary>
    /// These methods are skipped entirely for phantom enemies.
    /// </summary>
    private static bool Prefix(MonoBehaviour __instance) => Phantom.Of(__instance) == null;
}

[HarmonyPatch(typeof(EnemyValuableThrower), nameof(EnemyValuableThrower.StateGetValuable))]
internal static class PhantomThrowPatch
{
    private static bool Prefix(EnemyValuableThrower __instance)
    {
        // A phantom thrower skips fetching a valuable and goes straight to Throw.
        if (Phantom.Of(__instance) == null) return true;
        __instance.UpdateState(EnemyValuableThrower.State.Throw);
        return false;
    }
}

[HarmonyPatch(typeof(EnemyTick), nameof(EnemyTick.OnDeath))]
internal static class PhantomTickPatch
{
    private static void Prefix(EnemyTick __instance)
    {
        // A phantom tick's stolen health is zeroed before OnDeath runs.
        if (Phantom.Of(__instance) != null) __instance.stolenHealth = 0;
    }
}

[HarmonyPatch]
internal static class PhantomEffectPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(EnemyBirthdayBoy), "BalloonPopEffect");
        yield return AccessTools.Method(typeof(EnemySlowMouth), "PlayDeathParticles");
        yield return AccessTools.Method(typeof(EnemyFloaterHalloween), "PumpkinPlay");
        yield return AccessTools.Method(typeof(EnemyFloaterHalloween), "CandyBitsPlay");
        yield return AccessTools.Method(typeof(EnemySnatcher), "JumpParticlesPlay");
    }

    /// <summary>
    /// These effects play only where the phantom is Mine.
    /// </summary>
    private static bool Prefix(MonoBehaviour __instance)
    {
        Phantom owner = Phantom.Of(__instance);
        return owner == null || owner.Mine;
    }
}

[HarmonyPatch(typeof(EnemyBirthdayBoy), nameof(EnemyBirthdayBoy.SpawnBalloonRPC))]
internal static class PhantomBalloonPatch
{
    private static void Postfix(EnemyBirthdayBoy __instance, Vector3 _keyPos)
    {
        Phantom owner = Phantom.Of(__instance);
        // The new balloon is found by the RPC's key position and tagged with the owner.
        if (owner != null && __instance.balloons.TryGetValue(_keyPos, out GameObject balloon) && balloon != null) Phantom.Attach(balloon, owner.Owner);
    }
}

[HarmonyPatch(typeof(EnemySlowMouth), nameof(EnemySlowMouth.StateAttack))]
internal static class PhantomLeapPatch
{
    private static void Postfix(EnemySlowMouth __instance)
    {
        Phantom owner = Phantom.Of(__instance);
        EnemySlowMouthAttaching leap = __instance.enemySlowMouthAttaching;
        // The attaching object is tagged once; an existing Phantom blocks retagging.
        if (owner != null && leap != null && leap.GetComponent<Phantom>() == null) Phantom.Attach(leap.gameObject, owner.Owner);
    }
}

[HarmonyPatch(typeof(EnemySlowMouth), nameof(EnemySlowMouth.SpawnPlayerJaw))]
internal static class PhantomJawPatch
{
    /// <summary>
    /// Snapshots the target's visual children so the postfix tags only what SpawnPlayerJaw added,
    /// e.g. before {A,B}, after {A,B,J}: only J is tagged.
    /// </summary>
    private static void Prefix(PlayerAvatar _targetPlayerAvatar, out System.Collections.Generic.HashSet<Transform> __state)
    {
        __state = [];
        if (_targetPlayerAvatar == null || _targetPlayerAvatar.playerAvatarVisuals == null) return;
        foreach (Transform child in _targetPlayerAvatar.playerAvatarVisuals.transform) __state.Add(child);
    }

    private static void Postfix(EnemySlowMouth __instance, PlayerAvatar _targetPlayerAvatar, System.Collections.Generic.HashSet<Transform> __state)
    {
        Phantom owner = Phantom.Of(__instance);
        if (owner == null || _targetPlayerAvatar == null || _targetPlayerAvatar.playerAvatarVisuals == null) return;
        foreach (Transform child in _targetPlayerAvatar.playerAvatarVisuals.transform.Cast<Transform>().Where(c => !__state.Contains(c)).ToList())
        {
            Phantom.Attach(child.gameObject, owner.Owner);
        }
    }
}
