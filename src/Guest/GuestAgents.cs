/*
 * Builds a render-only copy of a monster, taken from the enemy director's spawn tables or from the
 * loaded level, and lets a player stand in as that monster. Puppet animates the copy from its own
 * movement and plays that monster's clips. Disguise keeps one entry per Steam id in a shared
 * static dictionary. Apply plays the effects, teleports the local player or builds a puppet for a
 * remote one, and on the master client or in singleplayer hides the player from enemy vision. Each
 * frame, LateUpdate hides and mutes the remote avatar and moves the puppet to follow it, while a
 * Harmony prefix skips enemy-caused PlayerHurt calls for disguised players; ClearAll undoes these
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Pridedex.Entity;
using Pridedex.Portals;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Pridedex.Guest
{
    /// <summary>A visual-only copy of any object: it is instantiated inside a disabled holder
    /// so nothing on it runs, and only what renders, what animates, and whatever those
    /// require survives.</summary>
    internal static class Clone
    {
        private static GameObject _holder;

        public static GameObject Visual(GameObject source)
        {
            if (source == null) return null;
            if (_holder == null)
            {
                // The holder is created on first use, kept inactive and kept across scene loads,
                // so a copy instantiated under it does not run Awake or OnEnable while its
                // components are stripped.
                _holder = new GameObject("sch_h");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            // Instantiating the source with the inactive holder as parent keeps every script on
            // the copy asleep until the final SetActive.
            GameObject clone = Object.Instantiate(source, _holder.transform);
            // strip children-first and repeat, so components that were only kept because
            // something else required them go once that something is gone
            for (int pass = 0; pass < 5; pass++)
                foreach (Component c in clone.GetComponentsInChildren<Component>(true).Reverse())
                {
                    // Besides the listed render and animation types, a component is kept when a
                    // sibling on the same GameObject declares it through RequireComponent.
                    if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer ||
                        c is SkinnedMeshRenderer || c is Animator || c is LODGroup || Needed(c)) continue;
                    // A component that cannot be destroyed yet is skipped quietly, so the pass
                    // goes on, and it is tried again on a later pass.
                    try { Object.DestroyImmediate(c); } catch (Exception) { }
                }
            foreach (Animator a in clone.GetComponentsInChildren<Animator>(true))
            {
                // Animation events would call methods on scripts that are now gone, and root
                // motion would move the copy away from where Puppet places it.
                a.fireEvents = false;
                a.applyRootMotion = false;
            }
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true))
                r.forceRenderingOff = false;
            clone.name = "sch_k";
            // Unparenting with worldPositionStays false keeps the local values, so scale, position
            // and rotation are then set explicitly from the source's world values.
            clone.transform.SetParent(null, false);
            clone.transform.localScale = source.transform.lossyScale;
            clone.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // the holder sits outside every scene; the copy belongs to the scene it draws in
            SceneManager.MoveGameObjectToScene(clone, SceneManager.GetActiveScene());
            // Only at this point do the kept components, such as Animators, start running.
            clone.SetActive(true);
            return clone;
        }

        private static bool Needed(Component c)
        {
            // Needed is true when any other component on the same GameObject carries a
            // RequireComponent (inherited ones included) whose type is this component's type or
            // one of its bases.
            Type t = c.GetType();
            foreach (Component other in c.GetComponents<Component>())
            {
                if (other == null || other == c) continue;
                foreach (RequireComponent req in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    if (Fits(req.m_Type0, t) || Fits(req.m_Type1, t) || Fits(req.m_Type2, t)) return true;
            }
            return false;
        }

        /// <summary>
        /// An unused RequireComponent slot is null and so matches nothing.
        /// </summary>
        private static bool Fits(Type needed, Type actual)
            => needed != null && needed.IsAssignableFrom(actual);

        /// <summary>Monster behaviours that walk about and can stand in for a player.</summary>
        private static readonly HashSet<string> Walkers = new HashSet<string>
        {
            "EnemyAnimal", "EnemyRunner", "EnemySlowWalker", "EnemyTumbler", "EnemyRobe",
            "EnemyHunter", "EnemyBang", "EnemyBeamer", "EnemyBombThrower", "EnemyBowtie",
            "EnemyDuck", "EnemyGnome", "EnemyUpscream", "EnemyValuableThrower",
            "EnemyBirthdayBoy", "EnemyTricycle", "EnemySpinny"
        };
        /// <summary>
        /// Only active instances in a valid scene count, and any hierarchy holding a GuestAI or
        /// EntityAI, or with a Phantom on its root, is left out.
        /// </summary>
        private static IEnumerable<EnemyParent> LevelMonsters()
            => Object.FindObjectsOfType<EnemyParent>(true).Where(p =>
                p != null && p.EnableObject != null && p.GetComponentInChildren<GuestAI>(true) == null
                && p.GetComponentInChildren<EntityAI>(true) == null
                && p.GetComponent<Phantom>() == null
                && p.gameObject.scene.IsValid() && p.gameObject.activeInHierarchy);

        /// <summary>
        /// A monster walks when any behaviour in its hierarchy has a class name listed in Walkers.
        /// </summary>
        private static bool Walks(EnemyParent p)
            => p.GetComponentsInChildren<MonoBehaviour>(true).Any(m => m != null && Walkers.Contains(m.GetType().Name));

        public static string RandomWalker()
        {
            // Names found in the level are made distinct, so each walking monster type is equally
            // likely.
            List<string> names = LevelMonsters().Where(Walks).Select(p => p.enemyName).Distinct().ToList();
            // with no walker in the level, fall back to the director's spawn tables
            if (names.Count == 0 && EnemyDirector.instance != null)
            {
                EnemyDirector d = EnemyDirector.instance;
                // The fallback list is not made distinct, so a name that appears in several setups
                // is picked more often.
                foreach (EnemySetup setup in new[] { d.enemiesDifficulty1, d.enemiesDifficulty2, d.enemiesDifficulty3 }.SelectMany(l => l))
                {
                    if (setup == null || setup.spawnObjects == null) continue;
                    foreach (PrefabRef prefab in setup.spawnObjects)
                    {
                        GameObject g;
                        // A prefab reference that throws while loading is skipped.
                        try { g = prefab.Prefab; } catch (Exception) { continue; }
                        EnemyParent ep = g != null ? g.GetComponent<EnemyParent>() : null;
                        if (ep != null && ep.EnableObject != null && Walks(ep)) names.Add(ep.enemyName);
                    }
                }
            }
            // Random.Range with integers excludes the maximum, so every index from 0 to Count-1
            // can be picked; with no names the result is the empty string.
            return names.Count > 0 ? names[Random.Range(0, names.Count)] : "";
        }

        public static string RandomMonster()
        {
            // Unlike RandomWalker, every level monster qualifies here and there is no fallback to
            // the spawn tables.
            List<string> names = LevelMonsters().Select(p => p.enemyName).Distinct().ToList();
            return names.Count > 0 ? names[Random.Range(0, names.Count)] : "";
        }

        /// <summary>The sounds collected per monster name.</summary>
        private static readonly Dictionary<string, List<AudioClip>> Voices = new Dictionary<string, List<AudioClip>>();
        /// <summary>
        /// The prefab is preferred over a live instance; both share the same enemyName, so they
        /// reach the same Voices cache entry.
        /// </summary>
        private static EnemyParent Find(string name)
            => FromPrefabs(name) ?? LevelMonsters().FirstOrDefault(p => p.enemyName == name);
        /// <summary>The monster's prefab from the director's spawn tables.</summary>
        private static EnemyParent FromPrefabs(string name)
        {
            // The difficulty lists are searched in order 1, 2, 3 and the first setup whose prefab
            // has a matching enemyName and an EnableObject wins; without a director the result is
            // null.
            EnemyDirector d = EnemyDirector.instance;
            if (d == null) return null;
            foreach (List<EnemySetup> list in new[] { d.enemiesDifficulty1, d.enemiesDifficulty2, d.enemiesDifficulty3 })
                foreach (EnemySetup setup in list)
                {
                    if (setup == null || setup.spawnObjects == null) continue;
                    foreach (PrefabRef prefab in setup.spawnObjects)
                    {
                        GameObject g;
                        try { g = prefab.Prefab; } catch (Exception) { continue; }
                        EnemyParent ep = g != null ? g.GetComponent<EnemyParent>() : null;
                        if (ep != null && ep.EnableObject != null && ep.enemyName == name) return ep;
                    }
                }
            return null;
        }

        /// <summary>
        /// If the prefab yields no puppet (missing, no EnableObject or nothing visible), a live
        /// instance from the level is tried instead.
        /// </summary>
        public static Puppet Monster(string name, Vector3 feet, float yaw)
            => Build(FromPrefabs(name), feet, yaw) ?? Build(LevelMonsters().FirstOrDefault(p => p.enemyName == name), feet, yaw);

        private static bool Shows(Renderer r)
        {
            // A renderer counts only when it is enabled, active and has a mesh to draw.
            if (!r.enabled || !r.gameObject.activeInHierarchy) return false;
            SkinnedMeshRenderer s = r as SkinnedMeshRenderer;
            return (s != null && s.sharedMesh != null)
                || (r is MeshRenderer && r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null);
        }

        private static Puppet Build(EnemyParent ep, Vector3 feet, float yaw)
        {
            if (ep == null || ep.EnableObject == null) return null;
            // Rigs are ranked by mesh count with skinned meshes weighted tenfold, e.g. 2 skinned
            // and 3 plain (23) beat 9 plain (9).
            Animator src = ep.EnableObject.GetComponentsInChildren<Animator>(true)
                .OrderByDescending(a => a.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length * 10 + a.GetComponentsInChildren<MeshRenderer>(true).Length)
                .FirstOrDefault();
            // the rig with the most meshes is copied so its renderers stay on their animated
            // joints; a rig without any mesh renderer falls back to the whole enable object
            GameObject visual = Visual(src != null && src.GetComponentsInChildren<Renderer>(true).Any(r =>
                r is MeshRenderer || r is SkinnedMeshRenderer) ? src.gameObject : ep.EnableObject);
            // Visual returns null only when it was given a null object.
            if (visual == null) return null;
            // always show the full detail level
            foreach (LODGroup lods in visual.GetComponentsInChildren<LODGroup>(true)) lods.ForceLOD(0);
            // nothing visible, nothing to show
            if (!visual.GetComponentsInChildren<Renderer>(true).Any(Shows))
            {
                // A copy with nothing to draw is destroyed, and null lets Monster try its next
                // source.
                Object.Destroy(visual);
                return null;
            }
            // The holder carries the feet position and yaw only; the copy sits at its origin, and
            // Puppet then moves the copy's local position and rotation every frame.
            GameObject holder = new GameObject("sch_m");
            holder.transform.SetPositionAndRotation(feet, Quaternion.Euler(0f, yaw, 0f));
            visual.transform.SetParent(holder.transform, true);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            Puppet p = holder.AddComponent<Puppet>();
            p.Init(visual.transform);
            p.Voice = EntityBody.MakeSource(holder, 22f);
            // The Puppet receives the same list object that is stored in the Voices cache, not a
            // separate copy.
            p.Sounds = Sounds(ep);
            return p;
        }

        /// <summary>
        /// An unknown name gives Find a null result, which yields an empty list.
        /// </summary>
        public static List<AudioClip> SoundsOf(string name) => Sounds(Find(name));

        public static List<AudioClip> Sounds(EnemyParent ep)
        {
            if (ep == null) return new List<AudioClip>();
            // The cache is reused only while every clip is non-null (destroyed assets compare
            // null), otherwise the monster is rescanned; an empty list also counts as valid, so a
            // monster with no usable clips is not scanned again.
            if (Voices.TryGetValue(ep.enemyName, out List<AudioClip> cached) && cached.All(c => c != null)) return cached;
            List<AudioClip> found = new List<AudioClip>();
            // Clips are found by reflection: every public or private instance field whose declared
            // type is exactly Sound, on each behaviour in the hierarchy.
            foreach (MonoBehaviour comp in ep.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (comp == null) continue;
                foreach (FieldInfo f in comp.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(Sound)) continue;
                    Sound s = f.GetValue(comp) as Sound;
                    if (s == null || s.Sounds == null) continue;
                    string fn = f.Name.ToLowerInvariant();
                    // Field names are filtered by substring, e.g. footstepSound or attackLoop are
                    // skipped, so the puppet speaks with short calls rather than movement or
                    // damage sounds.
                    if (fn.Contains("loop") || fn.Contains("foot") || fn.Contains("step") || fn.Contains("hurt") || fn.Contains("death")) continue;
                    // Only clips longer than 0.25 s and shorter than 4.5 s are kept, each once.
                    foreach (AudioClip c in s.Sounds)
                        if (c != null && c.length > 0.25f && c.length < 4.5f && !found.Contains(c)) found.Add(c);
                }
            }
            Voices[ep.enemyName] = found;
            return found;
        }

        public static AudioClip RandomMonsterSound()
        {
            List<EnemyParent> monsters = LevelMonsters().ToList();
            // Up to six random monsters are tried (the same one may come up again), and the result
            // is null when none of the tries has a usable clip.
            for (int attempt = 0; attempt < 6 && monsters.Count > 0; attempt++)
            {
                List<AudioClip> cs = Sounds(monsters[Random.Range(0, monsters.Count)]);
                if (cs.Count > 0) return cs[Random.Range(0, cs.Count)];
            }
            return null;
        }
    }

    /// <summary>A monster copy that stands in for a disguised player: it walks, bobs and
    /// speaks in the monster's own sounds.</summary>
    internal class Puppet : MonoBehaviour
    {
        /// <summary>
        /// Voice is set by Clone.Build, and Say returns null without it.
        /// </summary>
        public AudioSource Voice;
        public List<AudioClip> Sounds = new List<AudioClip>();
        private Transform _model;
        private Animator[] _anims;
        private Renderer[] _renderers;
        /// <summary>
        /// _last is the holder position from the previous frame, from which speed is measured.
        /// </summary>
        private Vector3 _last;
        /// <summary>
        /// _speed is the smoothed horizontal speed in units per second.
        /// </summary>
        private float _speed;
        private float _born;
        /// <summary>
        /// _lift is the vertical offset of the model, worked out once by the calibration.
        /// </summary>
        private float _lift;
        private bool _calibrated;

        public void Init(Transform model)
        {
            // LateUpdate does nothing until Init has set the model.
            _model = model;
            _anims = model.GetComponentsInChildren<Animator>(true);
            // Only mesh and skinned mesh renderers are kept, and both SetVisible and the
            // calibration act on this array.
            _renderers = model.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            // skinned meshes keep animating while they are off screen
            foreach (Renderer r in _renderers)
                if (r is SkinnedMeshRenderer) ((SkinnedMeshRenderer)r).updateWhenOffscreen = true;
            // Starting from the current position makes the first measured speed zero.
            _last = transform.position;
            // _born times the calibration delay.
            _born = Time.time;
        }

        /// <summary>Off while the player is dead.</summary>
        public void SetVisible(bool on)
        {
            // Renderers collected in Init are forced off or back on; this is separate from their
            // enabled state.
            foreach (Renderer r in _renderers)
                if (r != null) r.forceRenderingOff = !on;
        }

        public AudioClip Say()
        {
            if (Voice == null || Sounds.Count == 0) return null;
            // Clips are picked uniformly, and the played clip is returned so the caller can space
            // the next one by its length.
            AudioClip clip = Sounds[Random.Range(0, Sounds.Count)];
            Voice.PlayOneShot(clip);
            return clip;
        }

        private void LateUpdate()
        {
            if (_model == null) return;
            // Speed comes from how far the holder moved since last frame, ignoring height.
            Vector3 delta = transform.position - _last;
            _last = transform.position;
            delta.y = 0f;
            // A jump of more than 2 units in one frame, such as a snap, counts as standing still;
            // e.g. 0.05 units in a 1/60 s frame reads as 3 units/s.
            float raw = delta.magnitude > 2f ? 0f : delta.magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            // The smoothing weight depends on frame time, so it behaves alike at any frame rate;
            // at 60 fps it is about 0.095 per frame.
            _speed = Mathf.Lerp(_speed, raw, 1f - Mathf.Exp(-6f * Time.deltaTime));
            // Above 0.35 units/s the puppet counts as walking, which drives the move bools, the
            // bob and the tilt.
            bool walking = _speed > 0.35f;
            foreach (Animator a in _anims)
            {
                if (a == null || !a.isActiveAndEnabled || a.runtimeAnimatorController == null) continue;
                // Only bool parameters are touched, matched by lowercase substring, and the order
                // of the checks decides ties: a parameter named moveFast follows the 3.2
                // threshold, not walking.
                foreach (AnimatorControllerParameter p in a.parameters)
                {
                    if (p.type != AnimatorControllerParameterType.Bool) continue;
                    string n = p.name.ToLowerInvariant();
                    // head parameters are left alone
                    if (n.Contains("head")) continue;
                    // the speed drives the run and move bools
                    if (n.Contains("fast")) a.SetBool(p.nameHash, _speed > 3.2f);
                    else if (n.Contains("mov")) a.SetBool(p.nameHash, walking);
                    // states the puppet never enters are held off
                    else if (n.Contains("fall") || n.Contains("stun") || n.Contains("despawn") || n.Contains("jump"))
                        a.SetBool(p.nameHash, false);
                }
            }
            // once, lift the model so the lowest nearby renderer rests on the feet
            if (!_calibrated && Time.time - _born > 0.4f)
            {
                _calibrated = true;
                // Only renderers whose bounds centre lies within 3 units horizontally (9 is 3
                // squared) and 4 units vertically of the holder are measured, which keeps
                // far-flung parts out.
                float floor = float.MaxValue;
                foreach (Renderer r in _renderers)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    Vector3 off = r.bounds.center - transform.position;
                    if (off.x * off.x + off.z * off.z < 9f && Mathf.Abs(off.y) < 4f)
                        floor = Mathf.Min(floor, r.bounds.min.y);
                }
                // With the holder at y 0 and the lowest bound at -0.5, the lift is 0.5; results
                // are clamped to -0.8..2, and if no renderer qualifies the lift stays 0.
                if (floor < float.MaxValue)
                    _lift = Mathf.Clamp(transform.position.y - floor, -0.8f, 2f);
            }
            // While walking, the bob is a hop of up to 0.07 units at the sine's frequency; while
            // idle it is a slow sway of ±0.015.
            float bob = walking ? Mathf.Abs(Mathf.Sin(Time.time * 7f)) * 0.07f : Mathf.Sin(Time.time * 1.8f) * 0.015f;
            _model.localPosition = Vector3.up * (_lift + bob);
            // Walking tilts the model 6 degrees forward and rolls it ±3 degrees. Local position
            // and rotation are overwritten every frame, so any other setting of them is lost.
            _model.localRotation = Quaternion.Euler(walking ? 6f : 0f, 0f, walking ? Mathf.Sin(Time.time * 7f) * 3f : 0f);
        }
    }
    /// <summary>A player disguised as a monster: the local player is moved to the target
    /// spot, other clients see a puppet instead of the avatar, and enemies lose track of them.</summary>
    internal class Disguise : MonoBehaviour
    {
        /// <summary>
        /// _id is the Steam id under which this instance is stored in All.
        /// </summary>
        private string _id;
        private PlayerAvatar _player;
        private Puppet _puppet;

        /// <summary>
        /// All holds at most one Disguise per Steam id, and only ClearAll empties it.
        /// </summary>
        private static readonly Dictionary<string, Disguise> All = new Dictionary<string, Disguise>();
        /// <summary>
        /// A player with no Steam id is looked up under the empty string.
        /// </summary>
        public static bool Is(PlayerAvatar pa) => pa != null && All.Count > 0 && All.ContainsKey(SemiFunc.PlayerGetSteamID(pa) ?? "");

        public static void Apply(string id, string monster, Vector3 target)
        {
            PlayerAvatar pa = SemiFunc.PlayerAvatarGetFromSteamID(id);
            // An unknown player or an id already in All makes the call do nothing, so a second
            // disguise needs ClearAll first.
            if (pa == null || All.ContainsKey(id)) return;
            Fog.Burst(pa.transform.position);
            Sound(pa.transform.position, GuestAssets.Poof);
            Fog.Burst(target);
            GameObject go = new GameObject("sch_d");
            Disguise d = go.AddComponent<Disguise>();
            d._id = id;
            d._player = pa;
            All[id] = d;
            if (pa.isLocal)
            {
                Camera cam = Camera.main;
                // TeleportLocalPlayer takes an offset, not a destination: the target, 0.1 units
                // up, minus where the player stands; without a main camera the player is not
                // moved.
                if (cam != null) PortalSystem.TeleportLocalPlayer(cam, target + Vector3.up * 0.1f - pa.transform.position);
                Sound(target, GuestAssets.Cough);
                // the local player hears one of the monster's own sounds shortly after
                List<AudioClip> clips = Clone.SoundsOf(monster);
                // The coroutine runs on this Disguise, so it stops if the Disguise is destroyed
                // before the delay ends.
                if (clips.Count > 0) d.StartCoroutine(Later(clips[Random.Range(0, clips.Count)], 1.1f));
            }
            else d._puppet = Clone.Monster(monster, target, pa.transform.eulerAngles.y);
            // If no puppet could be built, LateUpdate leaves the remote avatar visible and its
            // voice unmuted.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // enemies no longer see the player
                List<string> noVision = EnemyDirector.instance != null ? EnemyDirector.instance.debugNoVision : null;
                // _addedNoVision records that this instance added the id, so Remove takes out only
                // an entry it put in.
                if (noVision != null && !noVision.Contains(id)) { noVision.Add(id); d._addedNoVision = true; }
                // and the ones already after them lose sight and go back to roaming,
                // unless they are spawning or despawning
                foreach (Enemy e in FindObjectsOfType<Enemy>())
                {
                    if (e.TargetPlayerAvatar != pa) continue;
                    if (e.HasVision) e.Vision.DisableVision(3f);
                    // Enemies that are spawning or despawning keep their state; every other enemy
                    // targeting this player is set to Roaming.
                    if (e.CurrentState != EnemyState.Spawn && e.CurrentState != EnemyState.Despawn)
                        e.CurrentState = EnemyState.Roaming;
                }
            }
        }

        private float _nextSound;
        /// <summary>
        /// The array starts empty and is filled on the first LateUpdate, because _nextScan starts
        /// at 0.
        /// </summary>
        private Renderer[] _renderers = new Renderer[0];

        private static IEnumerator Later(AudioClip clip, float delay)
        {
            yield return new WaitForSeconds(delay);
            Camera cam = Camera.main;
            // Sound adds one unit of height, so subtracting one here plays the clip at camera
            // height.
            if (cam != null) Sound(cam.transform.position - Vector3.up, clip);
        }

        private static void Sound(Vector3 at, AudioClip clip)
        {
            // Each clip gets its own short-lived object, one unit above the given point.
            GameObject go = new GameObject("sch_s") { transform = { position = at + Vector3.up } };
            EntityBody.MakeSource(go, 20f).PlayOneShot(clip);
            // The object is destroyed 0.3 s after the clip's length has passed.
            Object.Destroy(go, clip.length + 0.3f);
        }

        public static void ClearAll()
        {
            // Remove does not touch All, so the values are copied to a list and the dictionary is
            // cleared afterwards.
            foreach (Disguise d in All.Values.ToList())
                if (d != null) d.Remove();
            All.Clear();
        }

        private void Remove()
        {
            // Renderers hidden by LateUpdate are shown again.
            foreach (Renderer r in _renderers) if (r != null) r.forceRenderingOff = false;
            // Only a remote player's voice is muted by LateUpdate, so only a remote player's voice
            // is unmuted here.
            if (_player != null && !_player.isLocal && _player.voiceChat != null)
            {
                if (_player.voiceChat.audioSource != null) _player.voiceChat.audioSource.mute = false;
                if (_player.voiceChat.ttsAudioSource != null) _player.voiceChat.ttsAudioSource.mute = false;
            }
            // The local player stops passing through enemies.
            if (_player != null && _player.isLocal) PassThrough(false);
            // The id is removed only if this instance added it.
            if (_addedNoVision && EnemyDirector.instance != null) EnemyDirector.instance.debugNoVision.Remove(_id);
            // The puppet is a separate object, so it is destroyed together with this one.
            if (_puppet != null) Object.Destroy(_puppet.gameObject);
            Object.Destroy(gameObject);
        }

        private float _nextScan;
        private bool _addedNoVision;
        private bool _muted;

        /// <summary>The local player walks through every enemy body, or with false no longer does.</summary>
        private static void PassThrough(bool ignore = true)
        {
            // Every player collider is paired with every enemy collider, so the cost grows with
            // both counts. LateUpdate calls this once a second, so enemies that appear later are
            // covered too.
            PlayerController pc = PlayerController.instance;
            if (pc == null) return;
            Collider[] mine = pc.GetComponentsInChildren<Collider>(true);
            foreach (EnemyRigidbody rb in FindObjectsOfType<EnemyRigidbody>())
                // Another player's phantom keeps the pass-through that Phantom gives it.
                if (ignore || !Phantom.NotFor(rb, pc.playerAvatarScript))
                    foreach (Collider g in rb.GetComponentsInChildren<Collider>(true))
                        foreach (Collider m in mine)
                            if (m != null && g != null) Physics.IgnoreCollision(m, g, ignore);
        }

        private void LateUpdate()
        {
            if (_player == null) return;
            // once a second: the local player keeps passing through enemies, and a remote
            // player's renderers are collected again
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 1f;
                // The local player gets the collision pass; for a remote player the avatar's
                // renderers are collected again in case the avatar's visuals changed.
                if (_player.isLocal) PassThrough(); else
                {
                    if (_player.playerAvatarVisuals != null)
                        _renderers = _player.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true);
                }
            }
            // a remote avatar is hidden and muted while its puppet stands in
            if (_player.isLocal) return;
            // While a puppet exists, the avatar's renderers are forced off again every frame.
            foreach (Renderer r in _renderers)
                if (r != null) r.forceRenderingOff = _puppet != null;
            // Voice chat is used only after the avatar has fetched it.
            PlayerVoiceChat voice = _player.voiceChatFetched ? _player.voiceChat : null;
            bool alive = !_player.isDisabled;
            bool monster = alive && _puppet != null;
            // Writes happen while monster is true or to undo an earlier mute. On death the voice
            // is unmuted once and _muted becomes false, after which nothing more is written.
            if (voice != null && (monster || _muted))
            {
                _muted = monster;
                if (voice.audioSource != null) voice.audioSource.mute = monster;
                if (voice.ttsAudioSource != null) voice.ttsAudioSource.mute = monster;
            }
            if (_puppet == null) return;
            // A dead player's puppet is hidden but kept, and it shows again on revival.
            _puppet.SetVisible(alive);
            // the puppet follows the avatar's visuals, snapping over long distances
            Transform body = _player.playerAvatarVisuals != null ? _player.playerAvatarVisuals.transform : _player.transform;
            Vector3 at = body.position;
            Transform puppet = _puppet.transform;
            // More than 3 units away (9 is 3 squared) the puppet snaps to the avatar; otherwise it
            // closes in by a frame-rate-independent share, about 0.23 per frame at 60 fps.
            puppet.position = (at - puppet.position).sqrMagnitude > 9f ? at : Vector3.Lerp(puppet.position, at, 1f - Mathf.Exp(-16f * Time.deltaTime));
            Vector3 fwd = Vector3.ProjectOnPlane(body.forward, Vector3.up);
            // Only the horizontal facing is copied, and it is skipped when the avatar looks almost
            // straight up or down.
            if (fwd.sqrMagnitude > 0.01f) puppet.rotation = Quaternion.Slerp(puppet.rotation, Quaternion.LookRotation(fwd), 1f - Mathf.Exp(-10f * Time.deltaTime));
            // Speech or loudness above 0.01 on the voice chat makes the puppet answer with a
            // monster clip instead.
            if (alive && voice != null && (voice.isTalking || voice.clipLoudness > 0.01f) && Time.time >= _nextSound)
            {
                AudioClip spoke = _puppet.Say();
                // A 2 s clip sets the next chance 1.6 s plus 0.2–0.9 s later; if no clip played,
                // the wait is 1 s plus the same random range.
                _nextSound = Time.time + (spoke != null ? spoke.length * 0.8f : 1f) + Random.Range(0.2f, 0.9f);
            }
        }
    }

    /// <summary>Enemies don't hurt a disguised player.</summary>
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class NoHurtPatch
    {
        /// <summary>
        /// Harmony passes the original method's _player argument by matching its name. Returning
        /// false skips PlayerHurt, and that happens only when the player is disguised and the
        /// collider has an enemyHost or an EnemyParent above it; all other damage still applies.
        /// </summary>
        private static bool Prefix(HurtCollider __instance, PlayerAvatar _player)
        {
            if (!Disguise.Is(_player)) return true;
            return !(__instance.enemyHost != null || __instance.GetComponentInParent<EnemyParent>() != null);
        }
    }
}
