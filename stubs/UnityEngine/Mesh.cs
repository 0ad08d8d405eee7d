// Stand-in for the engine's Mesh: keeps vertices, per-submesh triangles, uv, normals and colours,
// checks them as the engine does (out-of-range indices, arrays of the wrong length, the 16-bit
// vertex limit), and computes bounds, normals and merged meshes for real. Nothing is uploaded.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Color[] _colors = new Color[0];
        private readonly Dictionary<int, Vector2[]> _uvs = new();
        private readonly List<int[]> _subMeshes = new() { new int[0] };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => SetVertexArray(value ?? new Vector3[0]);
        }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set { if (Fits(value, "normals")) _normals = Copy(value); } }
        public Vector2[] uv { get => Uv(0); set => SetUv(0, value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set { if (Fits(value, "colors")) _colors = Copy(value); } }
        public Color32[] colors32
        {
            get => _colors.Select(c => (Color32)c).ToArray();
            set { if (Fits(value, "colors32")) _colors = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); }
        }

        /// <summary>All submeshes' triangles one after another; setting makes a single submesh.</summary>
        public int[] triangles
        {
            get => _subMeshes.SelectMany(t => t).ToArray();
            set
            {
                int[] tris = value ?? new int[0];
                if (!ValidIndices(tris)) return;
                subMeshCount = 1;
                _subMeshes[0] = (int[])tris.Clone();
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                if (value < 0) { Debug.LogError("Mesh.subMeshCount can't be negative."); return; }
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
                if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        /// <summary>A hint for the GPU upload; no data changes.</summary>
        public void MarkDynamic() { }

        /// <summary>
        /// Unity's Clear also takes a keepVertexLayout argument; this one has no parameter.
        /// </summary>
        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _colors = new Color[0];
            _uvs.Clear();
            _subMeshes.Clear();
            _subMeshes.Add(new int[0]);
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices.ToArray());
        public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, uvs.ToArray());

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Debug.LogError($"Failed setting triangles. Submesh index {submesh} is out of bounds.");
                return;
            }
            int[] tris = triangles.ToArray();
            if (!ValidIndices(tris)) return;
            _subMeshes[submesh] = tris;
            RecalculateBounds();
        }

        /// <summary>The box around all vertices (a zero box at the origin when there are none).</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex gets the normalised sum of the (area-weighted) normals of the
        /// triangles using it; front faces wind clockwise, as in the engine.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (int[] tris in _subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = _vertices[tris[i]], b = _vertices[tris[i + 1]], c = _vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face;
                    n[tris[i + 1]] += face;
                    n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Replaces this mesh with the given meshes, each moved by its matrix when
        /// useMatrices is set. Each part brings its vertices and its first submesh; merged they
        /// form one submesh, otherwise one submesh per part. Attributes that only some parts have
        /// are filled with zero (uv, normals) or white (colours) for the others.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var subs = new List<List<int>>();
            bool hasNormals = false, hasUv = false, hasColors = false;
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                hasNormals |= m._normals.Length > 0;
                hasUv |= m.Uv(0).Length > 0;
                hasColors |= m._colors.Length > 0;
            }
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int baseIndex = verts.Count;
                Matrix4x4 normalMatrix = useMatrices ? ci.transform.inverse.transpose : Matrix4x4.identity;
                for (int i = 0; i < m._vertices.Length; i++)
                {
                    verts.Add(useMatrices ? ci.transform.MultiplyPoint3x4(m._vertices[i]) : m._vertices[i]);
                    if (hasNormals)
                        norms.Add(i < m._normals.Length ? (useMatrices ? normalMatrix.MultiplyVector(m._normals[i]).normalized : m._normals[i]) : Vector3.zero);
                    Vector2[] muv = m.Uv(0);
                    if (hasUv) uvs.Add(i < muv.Length ? muv[i] : Vector2.zero);
                    if (hasColors) cols.Add(i < m._colors.Length ? m._colors[i] : Color.white);
                }
                if (!mergeSubMeshes || subs.Count == 0) subs.Add(new List<int>());
                // Unity's CombineInstance has a subMeshIndex that picks the part's submesh. This
                // stub has none and always takes submesh 0, and CombineMeshes here has no default
                // values for mergeSubMeshes and useMatrices, while Unity defaults both to true.
                subs[subs.Count - 1].AddRange(m._subMeshes[0].Select(t => t + baseIndex));
            }
            Clear();
            SetVertexArray(verts.ToArray());
            if (_vertices.Length != verts.Count) return;
            _normals = norms.ToArray();
            if (hasUv) _uvs[0] = uvs.ToArray();
            _colors = cols.ToArray();
            subMeshCount = Mathf.Max(1, subs.Count);
            for (int i = 0; i < subs.Count; i++) _subMeshes[i] = subs[i].ToArray();
            RecalculateBounds();
        }

        /// <summary>Copies every attribute, submesh and the bounds into another mesh.</summary>
        internal void CopyTo(Mesh target)
        {
            target.Clear();
            target.indexFormat = indexFormat;
            target._vertices = (Vector3[])_vertices.Clone();
            target._normals = (Vector3[])_normals.Clone();
            target._colors = (Color[])_colors.Clone();
            foreach (KeyValuePair<int, Vector2[]> kv in _uvs) target._uvs[kv.Key] = (Vector2[])kv.Value.Clone();
            target._subMeshes.Clear();
            foreach (int[] t in _subMeshes) target._subMeshes.Add((int[])t.Clone());
            target.bounds = bounds;
        }

        /// <summary>Scales vertices by s and fixes the normals to match (used by skinned baking).</summary>
        internal void Scale(Vector3 s)
        {
            for (int i = 0; i < _vertices.Length; i++) _vertices[i] = Vector3.Scale(_vertices[i], s);
            var inv = new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);
            for (int i = 0; i < _normals.Length; i++) _normals[i] = Vector3.Scale(_normals[i], inv).normalized;
            RecalculateBounds();
        }

        private Vector2[] Uv(int channel) => _uvs.TryGetValue(channel, out Vector2[] a) ? (Vector2[])a.Clone() : new Vector2[0];

        private void SetUv(int channel, Vector2[] value)
        {
            if (channel < 0 || channel > 7) { Debug.LogError($"Mesh UV channel {channel} is out of range 0..7."); return; }
            if (!Fits(value, "uv")) return;
            if (value == null || value.Length == 0) _uvs.Remove(channel); else _uvs[channel] = Copy(value);
        }

        private void SetVertexArray(Vector3[] v)
        {
            if (indexFormat == IndexFormat.UInt16 && v.Length > 65535)
            {
                Debug.LogError($"Mesh.vertices is too large: {v.Length} vertices need IndexFormat.UInt32.");
                return;
            }
            int highest = _subMeshes.SelectMany(t => t).DefaultIfEmpty(-1).Max();
            if (highest >= v.Length)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            int old = _vertices.Length;
            _vertices = (Vector3[])v.Clone();
            if (old == v.Length) return;
            // Other attributes follow the new vertex count.
            if (_normals.Length > 0) System.Array.Resize(ref _normals, v.Length);
            if (_colors.Length > 0) System.Array.Resize(ref _colors, v.Length);
            foreach (int k in _uvs.Keys.ToList()) { Vector2[] a = _uvs[k]; System.Array.Resize(ref a, v.Length); _uvs[k] = a; }
        }

        /// <summary>A vertex attribute must be empty or match the vertex count; otherwise it is refused.</summary>
        private bool Fits<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0 || value.Length == _vertices.Length) return true;
            Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        private static T[] Copy<T>(T[] value) => value == null ? new T[0] : (T[])value.Clone();

        private bool ValidIndices(int[] tris)
        {
            if (tris.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int t in tris)
                if (t < 0 || t >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
