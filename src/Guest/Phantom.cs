/*
 * Tags objects and enemies as phantoms that belong to one player, and makes them exist only for
 * that player. Mark registers a Phantom in the static All list and caches its enemy parts. Each
 * LateUpdate hides, mutes and darkens phantoms owned by others, releases foreign grabs, keeps the
 * object off the haul list, and periodically makes it pass through other players. The Harmony
 * patches use Of and NotFor so that phantom enemies do not see, chase, push or hurt anyone but
 * their owner and do not damage real objects or enemies, while their breakage effects and nearby
 * sounds stay silent for others.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Pridedex.Guest
{
    internal class Phantom : MonoBehaviour
    {
        /// <summary>
        /// Every live phantom, added by Mark and removed in OnDestroy; the patches skip all lookups
        /// while the list is empty.
        /// </summary>
        public static readonly List<Phantom> All = new List<Phantom>();
        /// <summary>
        /// Compared with Net.LocalId() for Mine, and with each player's SemiFunc.PlayerGetSteamID
        /// elsewhere.
        /// </summary>
        public string Owner;
        public bool IsMonster;
        /// <summary>
        /// Set by Attach for added objects; an Extra phantom is never Active.
        /// </summary>
        public bool Extra;

        public EnemyParent Parent { get; private set; }
        public Enemy Enemy { get; private set; }

        public bool Mine => Owner == Net.LocalId();
        public bool Active => !Extra && (!IsMonster || (Parent != null && Parent.Spawned));

        public static Phantom Of(Component c)
        {
            // Searches the component and its parents, inactive ones included, and skips the search
            // entirely while no phantom exists.
            return c != null && All.Count > 0 ? c.GetComponentInParent<Phantom>(true) : null;
        }

        // True when the thing belongs to a phantom owned by someone other than this player.
        public static bool NotFor(Component thing, PlayerAvatar player)
        {
            Phantom p = Of(thing);
            // A null player, or a thing outside any phantom, gives false, so the original game
            // code runs.
            return p != null && player != null && p.Owner != SemiFunc.PlayerGetSteamID(player);
        }

        /// <summary>
        /// Idempotent: the component, its enemy parts and the registry entry are created only once,
        /// while owner, kind and timers are updated on every call.
        /// </summary>
        public static Phantom Mark(GameObject root, string owner, bool monster)
        {
            Phantom phantom = root.GetComponent<Phantom>();
            if (phantom == null)
            {
                phantom = root.AddComponent<Phantom>();
                phantom.Parent = root.GetComponent<EnemyParent>();
                phantom.Enemy = root.GetComponentInChildren<Enemy>(true);
                if (phantom.Enemy != null)
                {
                    // The enemy's original flags are captured once, before LateUpdate can clear
                    // them, so restoring them later gives the values they had before the object
                    // became a phantom.
                    phantom._stinger = phantom.Enemy.SightingStinger;
                    phantom._music = phantom.Enemy.EnemyNearMusic;
                }

                All.Add(phantom);
            }

            phantom.Owner = owner;
            phantom.IsMonster = monster;
            PhantomScope.Forget();
            PhantomScope.Ensure(root);
            // Zero timers make the next LateUpdate rescan renderers and redo collision ignoring at
            // once for the new owner.
            phantom._nextScan = phantom._nextIgnore = 0f;

            EnemyHealth health = phantom.Enemy != null ? phantom.Enemy.GetComponent<EnemyHealth>() : null;
            if (health != null)
            {
                // A phantom enemy spawns no valuable from its health component.
                health.spawnValuable = false;
            }

            return phantom;
        }

        public static void Attach(GameObject thing, string owner)
        {
            if (thing.GetComponent<Phantom>() != null)
            {
                return;
            }

            // Extra marks an added object, so Active is false for it.
            Mark(thing, owner, false).Extra = true;
        }

        private void OnDestroy()
        {
            All.Remove(this);
            PhantomScope.Forget();
        }

        private void LateUpdate()
        {
            // Hiding depends only on ownership; it is reapplied on every frame because child
            // objects can be re-enabled or added.
            bool distant = !Mine;
            if (Time.time >= _nextScan)
            {
                // Child renderers and audio sources are re-collected every 0.4 s, so parts spawned
                // later are also covered.
                _nextScan = Time.time + 0.4f;
                _renderers = GetComponentsInChildren<Renderer>(true);
                _audio = GetComponentsInChildren<AudioSource>(true);
                if (distant)
                {
                    // Only enabled lights are collected; once this code disables them, later scans
                    // skip them, so restoring re-enables only lights that were on.
                    foreach (Light light in GetComponentsInChildren<Light>(true))
                    {
                        if (light.enabled && !_lights.Contains(light))
                        {
                            _lights.Add(light);
                        }
                    }
                }
            }

            if (distant)
            {
                _hidden = true;
                foreach (Renderer r in _renderers)
                {
                    if (r != null)
                    {
                        r.forceRenderingOff = true;
                    }
                }

                foreach (AudioSource a in _audio)
                {
                    if (a != null)
                    {
                        a.mute = true;
                    }
                }

                foreach (Light light in _lights)
                {
                    if (light != null)
                    {
                        light.enabled = false;
                    }
                }

                if (Enemy != null)
                {
                    // Suppresses the enemy's sighting stinger and nearby music for non-owners;
                    // both are restored from the values cached in Mark.
                    Enemy.SightingStinger = Enemy.EnemyNearMusic = false;
                }

                // The local player lets go of a phantom that is not theirs.
                PhysGrabber grabber = PhysGrabber.instance;
                // Checked through Of, so a grab on any part inside this phantom counts.
                if (grabber != null && grabber.grabbedPhysGrabObject != null && Of(grabber.grabbedPhysGrabObject) == this)
                {
                    grabber.OverrideGrabRelease(grabber.grabbedPhysGrabObject.photonView.ViewID, 0.5f);
                }
            }
            else if (_hidden)
            {
                // Runs once after ownership becomes local, undoing the hiding.
                _hidden = false;
                foreach (Renderer r in _renderers)
                {
                    if (r != null)
                    {
                        r.forceRenderingOff = false;
                    }
                }

                foreach (AudioSource a in _audio)
                {
                    if (a != null)
                    {
                        a.mute = false;
                    }
                }

                foreach (Light light in _lights)
                {
                    if (light != null)
                    {
                        light.enabled = true;
                    }
                }

                // Cleared so lights are collected afresh if the phantom is hidden again.
                _lights.Clear();

                if (Enemy != null)
                {
                    Enemy.SightingStinger = _stinger;
                    Enemy.EnemyNearMusic = _music;
                }
            }

            if (!IsMonster && RoundDirector.instance != null)
            {
                // Keeps non-monster phantom objects out of the dollarHaulList on every frame, in
                // case the game adds them again.
                RoundDirector.instance.dollarHaulList.Remove(gameObject);
            }

            // Only the owner may hold a phantom.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only the host enforces this, using the grab lists it sees for all players.
                foreach (PhysGrabObject poi in GetComponentsInChildren<PhysGrabObject>())
                {
                    // Iterates a copy, so changes to playerGrabbing during release cannot break
                    // the loop.
                    foreach (PhysGrabber grabber in poi.playerGrabbing.Where(g => g != null && g.playerAvatar != null && SemiFunc.PlayerGetSteamID(g.playerAvatar) != Owner).ToList())
                    {
                        grabber.OverrideGrabRelease(poi.photonView.ViewID, 0.5f);
                    }
                }
            }

            if (Time.time >= _nextIgnore)
            {
                // Collision ignoring is repeated every 1.5 s to cover colliders that appeared
                // since the last pass.
                _nextIgnore = Time.time + 1.5f;
                Ignore();
            }
        }

        private float _nextScan;
        private float _nextIgnore;
        private Renderer[] _renderers = new Renderer[0];
        private AudioSource[] _audio = new AudioSource[0];
        private bool _hidden;
        private bool _stinger;
        private bool _music;
        private readonly List<Light> _lights = new List<Light>();

        /// <summary>
        /// Turns off physics contact between every collider of this phantom and every collider of
        /// each non-owner: avatar, tumble body and, for the local player, the controller.
        /// </summary>
        private void Ignore()
        {
            Collider[] mine = GetComponentsInChildren<Collider>(true);
            List<Collider> theirs = new List<Collider>();
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
            {
                // The owner keeps full contact with their own phantom.
                if (player == null || SemiFunc.PlayerGetSteamID(player) == Owner)
                {
                    continue;
                }

                theirs.AddRange(player.GetComponentsInChildren<Collider>(true));
                if (player.tumble != null)
                {
                    theirs.AddRange(player.tumble.GetComponentsInChildren<Collider>(true));
                }

                if (player.isLocal && PlayerController.instance != null)
                {
                    theirs.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
                }
            }

            // A monster phantom also passes through every object that is not a phantom or a player.
            if (IsMonster)
            {
                // FindObjectsOfType returns active objects only; tumble bodies and other phantoms
                // are left able to collide.
                foreach (PhysGrabObject thing in Object.FindObjectsOfType<PhysGrabObject>())
                {
                    if (thing.GetComponent<PlayerTumble>() == null && Of(thing) == null)
                    {
                        theirs.AddRange(thing.GetComponentsInChildren<Collider>(true));
                    }
                }
            }

            // Cost is the product of the two counts; for example, 20 phantom colliders against 300
            // others make 6000 calls per pass.
            foreach (Collider a in mine)
            {
                foreach (Collider b in theirs)
                {
                    if (a != null && b != null)
                    {
                        Physics.IgnoreCollision(a, b, true);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(EnemyVision), "VisionTrigger")]
    internal static class PhantomVisionPatch
    {
        /// <summary>
        /// Returning false skips the game's vision trigger, so a phantom enemy never notices anyone
        /// but its owner.
        /// </summary>
        private static bool Prefix(EnemyVision __instance, PlayerAvatar player)
        {
            return !Phantom.NotFor(__instance, player);
        }
    }

    [HarmonyPatch(typeof(Enemy), "SetChaseTarget")]
    internal static class PhantomChasePatch
    {
        /// <summary>
        /// A phantom enemy cannot pick a non-owner as its chase target.
        /// </summary>
        private static bool Prefix(Enemy __instance, PlayerAvatar playerAvatar)
        {
            return !Phantom.NotFor(__instance, playerAvatar);
        }
    }

    [HarmonyPatch(typeof(EnemyRigidbody), "OnCollisionStay")]
    internal static class PhantomTouchPatch
    {
        private static bool Prefix(EnemyRigidbody __instance, Collision other)
        {
            if (Phantom.All.Count == 0)
            {
                return true;
            }

            GameObject g = other.gameObject;
            // The controller is checked first, then the avatar, then the tumble body, to map the
            // touched object back to a player; contacts with no player always proceed.
            PlayerController byController = g.GetComponentInParent<PlayerController>();
            if (byController != null)
            {
                return !Phantom.NotFor(__instance, byController.playerAvatarScript);
            }

            PlayerAvatar byBody = g.GetComponentInParent<PlayerAvatar>();
            if (byBody != null)
            {
                return !Phantom.NotFor(__instance, byBody);
            }

            PlayerTumble tumble = g.GetComponentInParent<PlayerTumble>();
            return tumble == null || !Phantom.NotFor(__instance, tumble.playerAvatar);
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class PhantomHurtPatch
    {
        /// <summary>
        /// Blocks damage from a phantom to non-owners. When a phantom hurts the local player who
        /// owns it, Rewind.Touch is called and the damage still applies.
        /// </summary>
        private static bool Prefix(HurtCollider __instance, PlayerAvatar _player)
        {
            if (Phantom.All.Count == 0)
            {
                return true;
            }

            // Uses the host enemy when one is set, otherwise the hurt collider itself, so a
            // phantom object's own hurt colliders count as well.
            Component t = __instance.enemyHost != null ? __instance.enemyHost : (Component)__instance;
            if (Phantom.NotFor(t, _player))
            {
                return false;
            }

            if (_player != null && _player.isLocal && Phantom.Of(t) != null)
            {
                Rewind.Touch();
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "PhysObjectHurt")]
    internal static class PhantomBreakPatch
    {
        /// <summary>
        /// A phantom's hurt collider reports no hit on real objects, but still damages other
        /// phantoms and player tumble bodies.
        /// </summary>
        private static bool Prefix(HurtCollider __instance, PhysGrabObject physGrabObject, ref bool __result)
        {
            if (Phantom.All.Count == 0)
            {
                return true;
            }

            Component t = __instance.enemyHost != null ? __instance.enemyHost : (Component)__instance;
            if (Phantom.Of(t) == null || Phantom.Of(physGrabObject) != null || physGrabObject.GetComponent<PlayerTumble>() != null)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    internal static class PhantomEnemyPatch
    {
        /// <summary>
        /// Phantom attacks leave real enemies unharmed but can still hit other phantom enemies.
        /// </summary>
        private static bool Prefix(HurtCollider __instance, Enemy _enemy, ref bool __result)
        {
            if (Phantom.All.Count == 0)
            {
                return true;
            }

            Component t = __instance.enemyHost != null ? __instance.enemyHost : (Component)__instance;
            if (Phantom.Of(t) == null || Phantom.Of(_enemy) != null)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC")]
    internal static class PhantomShatterPatch
    {
        /// <summary>
        /// Only the effects flag changes: the object is still destroyed, but without effects for
        /// anyone who is not its owner.
        /// </summary>
        private static void Prefix(PhysGrabObjectImpactDetector __instance, ref bool effects)
        {
            Phantom p = Phantom.Of(__instance);
            if (p != null && !p.Mine)
            {
                effects = false;
            }
        }
    }

    [HarmonyPatch]
    internal static class PhantomSoundPatch
    {
        /// <summary>
        /// Patches every Sound.Play overload declared on Sound that returns an AudioSource.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return HarmonyLib.AccessTools.GetDeclaredMethods(typeof(Sound))
                .Where(m => m.Name.Equals("Play") && m.ReturnType == typeof(AudioSource));
        }

        // Sounds from or near a phantom that is not the local player's are muted.
        private static void Postfix(AudioSource __result)
        {
            if (__result == null || Phantom.All.Count == 0)
            {
                return;
            }

            Vector3 spot = __result.transform.position;
            foreach (Phantom phantom in Phantom.All)
            {
                if (phantom == null || phantom.Mine)
                {
                    continue;
                }

                // The reference point is the enemy body, otherwise the phantom root if it has
                // children; a grab object inside a non-enemy phantom takes precedence.
                Transform body = phantom.Enemy != null ? phantom.Enemy.transform : phantom.transform.childCount > 0 ? phantom.transform : null;
                PhysGrabObject poi = phantom.Enemy == null ? phantom.GetComponentInChildren<PhysGrabObject>() : null;
                if (poi != null)
                {
                    body = poi.transform;
                }

                bool own = __result.transform.IsChildOf(phantom.transform);
                // Squared distances: about 1.48 m around a spawned phantom enemy, and about 0.71 m
                // for anything else.
                bool near = phantom.Parent != null
                    ? phantom.Parent.Spawned && body != null && (body.position - spot).sqrMagnitude < 2.2f
                    : body != null && (body.position - spot).sqrMagnitude < 0.5f;
                if (own || near)
                {
                    __result.mute = true;
                    // One muting match is enough, so the remaining phantoms are not checked.
                    return;
                }
            }
        }
    }
}
