// Stand-in for REPOLib's prefab, enemy and valuable modules: registered prefabs are spawned as
// copies (Object.Instantiate); the host fills AllValuables with the valuables the game knows.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> Registered = new();

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab) =>
            Registered[prefabId] = new PrefabRef { Prefab = prefab };

        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (prefabRef?.Prefab == null || !Registered.ContainsValue(prefabRef)) return null;
            return Object.Instantiate(prefabRef.Prefab, position, rotation);
        }
    }

    public static class Enemies
    {
        /// <summary>
        /// Spawns every object of the setup and returns their enemy parents, set up: they wait out their
        /// despawned timer, or with spawnDespawned false come out at once.
        /// </summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            List<EnemyParent> parents = enemySetup.spawnObjects.Where(r => r?.Prefab != null)
                .Select(r => Object.Instantiate(r.Prefab, position, rotation).GetComponent<EnemyParent>())
                .Where(p => p != null).ToList();
            foreach (EnemyParent parent in parents)
            {
                parent.SetupDone = true;
                if (!spawnDespawned) parent.Spawn();
            }
            return parents;
        }
    }

    public static class Valuables
    {
        public static readonly List<PrefabRef> AllValuables = new();

        public static GameObject SpawnValuable(PrefabRef valuable, Vector3 position, Quaternion rotation) =>
            valuable?.Prefab == null ? null : Object.Instantiate(valuable.Prefab, position, rotation);
    }
}
