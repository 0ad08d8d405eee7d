/*
 * Keeps one list of phantom records and drives them from repeated Update calls. Request checks the
 * owner, then either reuses a dormant monster record of a randomly chosen kind, spawns a new enemy
 * group through REPOLib, or spawns a valuable, and announces the phantom with
 * GuestDirector.SendPhantom. Update drops records whose objects are gone. It destroys valuables
 * when they expire or the owner leaves. Monster units first wait out their spawn state, then are
 * teleported to the requested spot and set to chase the owner; on timeout, death or owner loss
 * they are despawned but kept for reuse. Dismiss forces expiry, and Clear drops every record.
 */
using System.Collections.Generic;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;

namespace Pridedex.Guest;

internal static class PhantomHost
{
    /// <summary>
    /// One phantom record: either a valuable or a monster group. Monster records stay in Things
    /// after they end, with their units parked despawned, so a later request for the same Kind
    /// reuses them instead of spawning new enemies.
    /// </summary>
    private class Live
    {
        public Phantom Phantom;
        public string Kind;
        public Vector3 Spot;
        /// <summary>
        /// Time.time deadline; Dismiss sets it to 0 so the next Update ends the record.
        /// </summary>
        public float Until;
        public float NextChase;
        public bool Active;
        /// <summary>
        /// False until units have left the Spawn state for 0.4 s and been teleported to Spot; the
        /// death check in Update only applies once this is true.
        /// </summary>
        public bool Placed;
        public readonly List<Phantom> Units = [];
        /// <summary>
        /// -1 means not yet measured; Update resets it whenever any unit is back in its Spawn
        /// state.
        /// </summary>
        public float SpawnedSince = -1f;
    }

    private static readonly List<Live> Things = [];

    public static void Clear()
    {
        Things.Clear();
    }

    public static void Request(string owner, bool monster, Vector3 spot)
    {
        // Purging destroyed phantoms first keeps the Any below from reading Owner on a destroyed
        // component.
        Things.RemoveAll(t => t.Phantom == null);
        // At most one active phantom per owner in each category, monster or valuable; a repeat
        // request is ignored.
        if (Things.Any(t => t.Active && t.Phantom.Owner == owner && t.Phantom.IsMonster == monster))
        {
            return;
        }
        PlayerAvatar body = SemiFunc.PlayerAvatarGetFromSteamID(owner);
        // Same absence test Update uses to end phantoms, so nothing is spawned for an owner who
        // would end it at once.
        if (body == null || body.isDisabled || Disguise.Is(body))
        {
            return;
        }

        // Any exception from spawning ends the request silently.
        try
        {
            if (monster)
            {
                Monster(owner, spot);
            }
            else
            {
                Valuable(owner, spot);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reading Prefab may throw for a broken reference; that case yields null and is treated as
    /// unusable.
    /// </summary>
    private static GameObject Load(PrefabRef reference)
    {
        try
        {
            return reference.Prefab;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts a setup only if every spawn object loads, every behaviour in each prefab comes from
    /// an assembly named Assembly-CSharp*, Photon* or Unity*, and at least one prefab is an
    /// EnemyParent. Gnome and Bang director prefabs pass only when no such director exists yet; any
    /// other prefab rejects the setup. Example: [enemy prefab, gnome director prefab] with no live
    /// gnome director gives true, with one live gives false.
    /// </summary>
    private static bool Usable(EnemySetup setup)
    {
        if (setup == null || setup.spawnObjects == null || setup.spawnObjects.Count == 0)
        {
            return false;
        }
        bool monster = false;
        foreach (PrefabRef reference in setup.spawnObjects)
        {
            GameObject prefab = Load(reference);
            if (prefab == null)
            {
                return false;
            }
            foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;
                string assembly = behaviour.GetType().Assembly.GetName().Name;
                if (!assembly.StartsWith("Assembly-CSharp") && !assembly.StartsWith("Photon") && !assembly.StartsWith("Unity"))
                {
                    return false;
                }
            }
            if (prefab.GetComponent<EnemyParent>() != null)
            {
                monster = true;
            }
            else if (prefab.GetComponent<EnemyGnomeDirector>() != null)
            {
                if (EnemyGnomeDirector.instance == null) continue;
                return false;
            }
            else if (prefab.GetComponent<EnemyBangDirector>() != null)
            {
                if (EnemyBangDirector.instance == null) continue;
                return false;
            }
            else
            {
                return false;
            }
        }
        return monster;
    }

    /// <summary>
    /// True when any loadable spawn prefab has a T anywhere in its hierarchy, inactive children
    /// included.
    /// </summary>
    private static bool Needs<T>(EnemySetup setup) where T : Component
    {
        return setup.spawnObjects.Any(r =>
        {
            var p = Load(r);
            return p != null && p.GetComponentInChildren<T>(true) != null;
        });
    }

    private static void Monster(string owner, Vector3 spot)
    {
        EnemyDirector director = EnemyDirector.instance;
        if (director == null) return;
        var asleep = Things.Where(t => !t.Active && t.Phantom.IsMonster).ToList();
        // Merges all three difficulty tiers, keeping kinds that already have a dormant record or
        // pass Usable; Distinct removes setups listed in several tiers.
        var catalogue = new List<EnemySetup>[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 }
            .SelectMany(l => l).Where(s => s != null && (asleep.Any(t => t.Kind == s.name) || Usable(s))).Distinct().ToList();
        // Tries up to four random kinds, removing each after its attempt so a failing kind isn't
        // picked twice; the first success returns.
        for (int i = 0; i < 4 && catalogue.Count > 0; i++)
        {
            EnemySetup pick = catalogue[Random.Range(0, catalogue.Count)];
            catalogue.Remove(pick);
            Live live = asleep.FirstOrDefault(t => t.Kind == pick.name);
            try
            {
                if (live == null)
                {
                    live = Create(pick, owner, spot);
                }
                else
                {
                    // A reused group is re-marked for the new owner.
                    foreach (var unit in live.Units.Where(u => u != null))
                    {
                        Phantom.Mark(unit.gameObject, owner, true);
                    }
                }
            }
            catch
            {
                // A kind whose spawn throws is skipped and another is tried.
                continue;
            }
            if (live == null) continue;
            live.Active = true;
            live.Placed = false;
            // Clearing Placed and SpawnedSince makes Update wait for the spawn state and teleport
            // again.
            live.SpawnedSince = -1f;
            live.Spot = spot;
            // Provisional deadline; Update replaces it with a fresh 25–35 s window once the units
            // are placed.
            live.Until = Time.time + Random.Range(25f, 35f);
            foreach (var unit in live.Units.Where(u => u != null))
            {
                if (unit.Parent != null)
                {
                    // A short DespawnedTimer, against the 99999 Update uses while parking, brings
                    // a parked unit back soon.
                    unit.Parent.DespawnedTimer = 0.2f;
                }
                GuestDirector.Instance.SendPhantom(unit);
            }
            return;
        }
    }

    private static Live Create(EnemySetup setup, string owner, Vector3 spot)
    {
        // Whether a director was missing before the spawn decides if the director the spawn
        // creates belongs to this phantom; a director that already existed is not marked.
        bool needGnome = Needs<EnemyGnome>(setup) && EnemyGnomeDirector.instance == null;
        bool needBang = Needs<EnemyBang>(setup) && EnemyBangDirector.instance == null;
        var spawned = Enemies.SpawnEnemy(setup, spot, Quaternion.identity, false);
        // Null here makes Monster skip this kind.
        if (spawned == null || spawned.Count == 0) return null;
        var live = new Live { Kind = setup.name };
        foreach (EnemyParent parent in spawned)
        {
            live.Units.Add(Phantom.Mark(parent.gameObject, owner, true));
        }
        // The first spawned unit stands for the record in owner, kind and IsMonster checks.
        live.Phantom = live.Units[0];
        if (needGnome && EnemyGnomeDirector.instance != null)
        {
            live.Units.Add(Phantom.Mark(EnemyGnomeDirector.instance.gameObject, owner, true));
        }
        if (needBang && EnemyBangDirector.instance != null)
        {
            live.Units.Add(Phantom.Mark(EnemyBangDirector.instance.gameObject, owner, true));
        }
        Things.Add(live);
        return live;
    }

    private static void Valuable(string owner, Vector3 spot)
    {
        // Without a run manager, current level or presets, no valuable is made.
        var presets = RunManager.instance != null && RunManager.instance.levelCurrent != null
            ? RunManager.instance.levelCurrent.ValuablePresets : null;
        if (presets == null) return;
        // Tiny, small and medium lists of all presets are merged into one pool.
        var pool = presets.Where(p => p != null)
            .SelectMany(p => new[] { p.tiny, p.small, p.medium }).Where(l => l != null).SelectMany(l => l).ToList();
        if (pool.Count == 0) return;
        // Placed 0.7 units above the spot with a random yaw.
        GameObject made = Valuables.SpawnValuable(pool[Random.Range(0, pool.Count)], spot + Vector3.up * 0.7f,
            Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        if (made == null) return;
        // Valuables need no placement phase and last 50–70 s.
        var live = new Live { Phantom = Phantom.Mark(made, owner, false), Active = true, Until = Time.time + Random.Range(50f, 70f) };
        Things.Add(live);
        GuestDirector.Instance.SendPhantom(live.Phantom);
    }

    /// <summary>
    /// everything=false ends only the owner's monster phantoms; true ends the owner's valuables as
    /// well.
    /// </summary>
    public static void Dismiss(string owner, bool everything)
    {
        foreach (Live live in Things)
        {
            if (!live.Active || live.Phantom == null) continue;
            if (everything || live.Phantom.IsMonster)
            {
                if (live.Phantom.Owner != owner) continue;
                live.Until = 0f;
                live.Placed = true;
            }
        }
    }

    public static void Update()
    {
        // Backwards loop so RemoveAt doesn't skip the following record.
        for (int i = Things.Count - 1; i >= 0; i--)
        {
            Live live = Things[i];
            if (live.Phantom == null)
            {
                Things.RemoveAt(i);
                continue;
            }
            PlayerAvatar body = SemiFunc.PlayerAvatarGetFromSteamID(live.Phantom.Owner);
            bool gone = body == null || body.isDisabled || Disguise.Is(body);
            if (!live.Phantom.IsMonster)
            {
                if (!gone && Time.time < live.Until) continue;
                // The PhysGrabObject may be on the root or a child; the record is dropped whether
                // or not one is found.
                PhysGrabObject grab = live.Phantom.GetComponent<PhysGrabObject>();
                if (grab == null) grab = live.Phantom.GetComponentInChildren<PhysGrabObject>();
                if (grab != null) grab.DestroyPhysGrabObject();
                Things.RemoveAt(i);
                continue;
            }

            // A unit counts only while its Phantom, EnemyParent and Enemy all exist; with none
            // left the record is discarded, not kept for reuse.
            var alive = live.Units.Where(u => u != null && u.Parent != null && u.Enemy != null).ToList();
            if (alive.Count == 0)
            {
                Things.RemoveAt(i);
                continue;
            }
            // Dormant records keep their units despawned with a huge timer until Monster reuses
            // them.
            if (!live.Active)
            {
                foreach (Phantom unit in alive)
                {
                    if (unit.Parent.Spawned) unit.Parent.Despawn();
                    unit.Parent.DespawnedTimer = 99999f;
                }
                continue;
            }
            // After placement the group is dead when every unit is despawned or at zero health.
            bool dead = live.Placed && alive.All(u => !u.Parent.Spawned || (u.Enemy.Health != null && u.Enemy.Health.healthCurrent <= 0));
            if (gone || dead || Time.time >= live.Until)
            {
                live.Active = false;
                foreach (Phantom unit in alive)
                {
                    if (unit.Parent.Spawned) unit.Parent.Despawn();
                    unit.Parent.DespawnedTimer = 99999f;
                }
                GuestDirector.Instance.SendPhantomEnd(live.Phantom.Owner);
                continue;
            }

            var awake = alive.Where(u => u.Parent.Spawned).ToList();
            // Once placed, a unit that despawned on its own is kept despawned.
            foreach (Phantom unit in alive.Where(u => !u.Parent.Spawned && live.Placed))
            {
                unit.Parent.DespawnedTimer = 99999f;
            }
            if (awake.Count == 0) continue;
            foreach (Phantom unit in awake)
            {
                // The spawned timer is paused again on each pass while awake units remain.
                unit.Parent.SpawnedTimerPause(2f);
            }
            // Any unit still in its Spawn state restarts the 0.4 s settle wait.
            if (awake.Any(u => u.Enemy.CurrentState == EnemyState.Spawn))
            {
                live.SpawnedSince = -1f;
                continue;
            }
            if (live.SpawnedSince < 0f) live.SpawnedSince = Time.time;
            if (!live.Placed)
            {
                // Placement needs 0.4 s with no unit in Spawn; then the deadline restarts at 25–35
                // s and units are teleported.
                if (Time.time - live.SpawnedSince < 0.4f) continue;
                live.Placed = true;
                live.Until = Time.time + Random.Range(25f, 35f);
                for (int j = 0; j < awake.Count; j++)
                {
                    // The first unit lands on Spot; unit j lands 0.8 units away at j × 97 degrees,
                    // e.g. j=1 at 97, j=2 at 194, spreading the group.
                    awake[j].Enemy.EnemyTeleported(live.Spot + (j == 0 ? Vector3.zero : Quaternion.Euler(0f, j * 97f, 0f) * Vector3.forward * 0.8f));
                }
            }
            // Every 2.5 s each awake unit's chase target is set to the owner's avatar.
            if (Time.time >= live.NextChase)
            {
                live.NextChase = Time.time + 2.5f;
                foreach (Phantom unit in awake)
                {
                    unit.Enemy.SetChaseTarget(body);
                }
            }
        }
    }
}
