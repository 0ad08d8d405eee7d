// Stand-in for the engine's Bounds: an axis-aligned box kept as centre and extents (half the size).
namespace UnityEngine
{
    public struct Bounds
    {
        private Vector3 _center, _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        /// <summary>
        /// Here center, size, extents, min and max can only be read, unlike Unity's Bounds, where
        /// each of them can also be set.
        /// </summary>
        public Vector3 center => _center;
        public Vector3 size => _extents * 2f;
        public Vector3 extents => _extents;
        public Vector3 min => _center - _extents;
        public Vector3 max => _center + _extents;

        private void SetMinMax(Vector3 lo, Vector3 hi)
        {
            _extents = (hi - lo) * 0.5f;
            _center = lo + _extents;
        }

        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }

        public void Encapsulate(Vector3 p) => SetMinMax(Min(min, p), Max(max, p));
        public void Encapsulate(Bounds b) => SetMinMax(Min(min, b.min), Max(max, b.max));

        /// <summary>Grows the size by the amount on every axis (half of it on each side).</summary>
        public void Expand(float amount) => _extents += Vector3.one * (amount * 0.5f);
        public void Expand(Vector3 amount) => _extents += amount * 0.5f;

        public bool Intersects(Bounds b)
        {
            Vector3 lo = min, hi = max, blo = b.min, bhi = b.max;
            return lo.x <= bhi.x && hi.x >= blo.x && lo.y <= bhi.y && hi.y >= blo.y && lo.z <= bhi.z && hi.z >= blo.z;
        }

        /// <summary>Squared distance from the point to the box; 0 inside.</summary>
        public float SqrDistance(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            float dx = p.x < lo.x ? lo.x - p.x : p.x > hi.x ? p.x - hi.x : 0f;
            float dy = p.y < lo.y ? lo.y - p.y : p.y > hi.y ? p.y - hi.y : 0f;
            float dz = p.z < lo.z ? lo.z - p.z : p.z > hi.z ? p.z - hi.z : 0f;
            return dx * dx + dy * dy + dz * dz;
        }

        internal static Vector3 Min(Vector3 a, Vector3 b) => new(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
    }
}
