// Stand-in for the engine's navigation and scene management. The navmesh is flat and walkable
// everywhere: samples land where asked, agents walk straight lines to their destination, built and
// added navmesh data is only kept. There is one scene, always the active one.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Box = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Vector3 size { get; set; }
        public Matrix4x4 transform { get; set; }
        public int area { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        internal NavMeshBuildSettings settings;
        internal List<NavMeshBuildSource> sources;
        internal Bounds localBounds;
        internal Vector3 position;
        internal Quaternion rotation;
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.Added.ContainsKey(id);
        public void Remove() => NavMesh.Added.Remove(id);
    }

    public static class NavMeshBuilder
    {
        /// <summary>Keeps the sources and where they are; nothing is triangulated.</summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation) =>
            new() { settings = buildSettings, sources = new List<NavMeshBuildSource>(sources), localBounds = localBounds, position = position, rotation = rotation };
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly Dictionary<int, NavMeshData> Added = new();
        private static int _lastId;
        /// <summary>The registered agent types: the one default type, id 0.</summary>
        private static readonly NavMeshBuildSettings[] Settings = { new() { agentTypeID = 0 } };

        /// <summary>The mesh is everywhere, so the nearest point is the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            Added[++_lastId] = navMeshData;
            return new NavMeshDataInstance { id = _lastId };
        }

        /// <summary>An unknown id gives settings whose agentTypeID is -1.</summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            foreach (NavMeshBuildSettings s in Settings) if (s.agentTypeID == agentTypeID) return s;
            return new NavMeshBuildSettings { agentTypeID = -1 };
        }

        public static NavMeshBuildSettings GetSettingsByIndex(int index) =>
            index >= 0 && index < Settings.Length ? Settings[index] : new NavMeshBuildSettings { agentTypeID = -1 };
    }

    /// <summary>
    /// Walks its object in a straight line toward the destination at speed each Update, stopping
    /// stoppingDistance short of it, and turns it to face the way it walks when updateRotation is on.
    /// </summary>
    public class NavMeshAgent : MonoBehaviour
    {
        private Vector3 _destination;
        private bool _hasPath;

        public int agentTypeID { get; set; }
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }

        public bool isOnNavMesh => isActiveAndEnabled;

        /// <summary>False, leaving the path as it was, when the agent is not on the navmesh.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = target;
            _hasPath = true;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        private void Update()
        {
            Vector3 to = _destination - transform.position;
            float left = to.magnitude - stoppingDistance;
            if (!_hasPath || isStopped || left <= 0f || Time.deltaTime <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 dir = to / to.magnitude;
            float step = Mathf.Min(speed * Time.deltaTime, left);
            velocity = dir * (step / Time.deltaTime);
            transform.position += dir * step;
            Vector3 flat = new(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * Time.deltaTime);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new() { handle = 1 };

        /// <summary>The object now belongs to the one scene, so a scene load unloads it again.</summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go != null && go.transform.parent == null) go.keepOnLoad = false;
        }
    }
}
