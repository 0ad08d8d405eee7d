/*
 * Shows the far side of a gate pair through a hidden camera and a render texture. Create puts a
 * root object under the gate. It holds two dynamic mesh surfaces that share one material, and a
 * disabled camera. It also subscribes to the global camera callbacks. Each RenderFor call rebuilds
 * the tube meshes when the open height changes and picks which surface, if any, is visible. It
 * then moves the hidden camera by the gate-to-gate offset, clips it at the far gate plane,
 * rewrites the visible surface's UVs to screen positions and renders once. The pre-cull and
 * post-render hooks hide both surfaces only during that camera's own pass, and Dispose must run to
 * unhook them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pridedex.Portals
{
    /// <summary>
    /// Camera render-target view on a shallow tube mesh for a PortalGate.
    ///
    /// Surfaces use a custom-built mesh instead of Unity's cube/quad primitive.
    /// Every UV on the visible surface is recomputed each frame by projecting
    /// the vertex to viewport space with the main camera, so the view's screen
    /// footprint matches the render texture exactly.
    /// </summary>
    internal class PortalView : MonoBehaviour
    {
        /// <summary>
        /// Depth of the tube along the surface's local z, from the front lip near zero to the back
        /// lip at this value.
        /// </summary>
        private const float TubeDepth = 0.35f;
        /// <summary>
        /// Below this signed distance to the facing plane, ZTest becomes Always, so the surface
        /// draws over any geometry already in the depth buffer.
        /// </summary>
        private const float NearModeDistance = 0.45f;
        /// <summary>
        /// Measured from the eye to the middle of the chosen opening; past this, both surfaces are
        /// hidden.
        /// </summary>
        private const float MaxDistance = 30f;

        private PortalGate _gate;
        private Camera _cam;
        private RenderTexture _rt;
        private Material _mat;
        /// <summary>
        /// Starting at -1 forces a rebuild on the first RenderFor, because any accepted OpenHeight
        /// (0.03 or more) differs from -1 by more than 0.004.
        /// </summary>
        private float _builtHeight = -1f;
        /// <summary>
        /// Set only in the portal camera's pre-cull, so post-render never undoes state it did not
        /// set.
        /// </summary>
        private bool _hidden;

        private class Surface
        {
            public MeshRenderer Renderer;
            public Mesh Mesh;
            public Vector3[] Verts;
            public Vector2[] Uvs;
        }

        /// <summary>
        /// Index 0 is built at _gate.A and index 1 at _gate.B; the side value in RenderFor and Show
        /// indexes this array.
        /// </summary>
        private readonly Surface[] _surfaces = new Surface[2];

        public static PortalView Create(PortalGate gate)
        {
            // Returns null when neither shader is found, so callers must check the result.
            Shader shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
            if (shader == null)
            {
                return null;
            }

            var root = new GameObject("PortalView");
            root.transform.SetParent(gate.transform, false);

            PortalView v = root.AddComponent<PortalView>();
            v._gate = gate;
            // Both surfaces share this material, so its texture and ZTest are set per render; only
            // one surface is shown at a time.
            v._mat = new Material(shader) { renderQueue = 2460 };

            v._surfaces[0] = v.MakeSurface("Portal A", gate.A, gate.Dir, gate.V);
            // Faces -Dir, opposite to surface A, so each surface's local +z runs away from its own
            // viewer into the tube.
            v._surfaces[1] = v.MakeSurface("Portal B", gate.B, -gate.Dir, gate.V);

            var camGo = new GameObject("Portal Camera");
            camGo.transform.SetParent(root.transform, false);
            v._cam = camGo.AddComponent<Camera>();
            // Disabled so Unity never draws it on its own; only the explicit Render call in
            // RenderFor does.
            v._cam.enabled = false;

            // Hide the view's own surfaces while the portal camera renders
            // and restore them afterwards.
            Camera.onPreCull += v.OnAnyPreCull;
            // Static events keep this instance referenced until Dispose removes both handlers.
            Camera.onPostRender += v.OnAnyPostRender;
            return v;
        }

        public void Dispose()
        {
            Camera.onPreCull -= OnAnyPreCull;
            Camera.onPostRender -= OnAnyPostRender;
            if (_rt != null) { _rt.Release(); Destroy(_rt); _rt = null; }
            if (_mat != null) Destroy(_mat);
            foreach (Surface s in _surfaces)
            {
                // Meshes made with new Mesh outlive their GameObjects, so they are destroyed
                // explicitly.
                if (s?.Mesh != null) Destroy(s.Mesh);
            }
        }

        private void OnDestroy() { Dispose(); }

        private Surface MakeSurface(string name, Vector3 planeBase, Vector3 into, Vector3 seamUp)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, true);
            // Local +z points along into and local +y along seamUp; Rebuild lays out height on y
            // and depth on z.
            go.transform.SetPositionAndRotation(planeBase, Quaternion.LookRotation(into, seamUp));

            var mesh = new Mesh { name = name };
            // Marked dynamic because the UVs are rewritten every rendered frame.
            mesh.MarkDynamic();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Starts hidden; Show enables at most one surface.
            r.enabled = false;
            return new Surface { Renderer = r, Mesh = mesh };
        }

        // Subdivided quad grid.
        private static void Grid(List<Vector3> v, List<int> t, Vector3 o, Vector3 ax, Vector3 ay, int nx, int ny)
        {
            // Offsetting indices by start lets several grids share one list. For nx=6, ny=12 this
            // adds 7×13=91 vertices and 72 cells × 12 indices = 864 indices.
            int start = v.Count;
            for (int j = 0; j <= ny; j++)
            {
                for (int i = 0; i <= nx; i++)
                {
                    v.Add(o + ax * (i / (float)nx) + ay * (j / (float)ny));
                }
            }

            for (int j = 0; j < ny; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    // k is a cell's lower-left vertex, k2 its right neighbour, k3 the one above
                    // and k4 the diagonal.
                    int k = start + j * (nx + 1) + i;
                    int k2 = k + 1;
                    int k3 = k + nx + 1;
                    int k4 = k3 + 1;
                    // The first pair winds one way and the second pair reverses it, so each cell
                    // is visible from both faces.
                    t.Add(k); t.Add(k3); t.Add(k2);
                    t.Add(k2); t.Add(k3); t.Add(k4);
                    t.Add(k); t.Add(k2); t.Add(k3);     // double-sided
                    t.Add(k2); t.Add(k4); t.Add(k3);
                }
            }
        }

        // Box of depth TubeDepth: front lip, back lip, left/right side strips
        // and floor/ceiling strips. Vertices in the gate surface's local frame.
        private void Rebuild(Surface s, float w, float h)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();

            // The grid is centred on local x and rises from y=0 to h.
            float hw = w * 0.5f;
            float d = TubeDepth;
            // Tiny pull-back of the front lip.
            float eps = -0.02f;

            // Lips
            Grid(verts, tris, new Vector3(-hw, 0f, eps), new Vector3(w, 0f, 0f), new Vector3(0f, h, 0f), 6, 12);
            Grid(verts, tris, new Vector3(-hw, 0f, d), new Vector3(w, 0f, 0f), new Vector3(0f, h, 0f), 6, 12);

            // Side strips, then floor/ceiling strips, between the two lips
            Grid(verts, tris, new Vector3(-hw, 0f, eps), new Vector3(0f, 0f, d - eps), new Vector3(0f, h, 0f), 3, 12);
            Grid(verts, tris, new Vector3( hw, 0f, eps), new Vector3(0f, 0f, d - eps), new Vector3(0f, h, 0f), 3, 12);
            Grid(verts, tris, new Vector3(-hw, 0f, eps), new Vector3(w, 0f, 0f), new Vector3(0f, 0f, d - eps), 6, 3);
            Grid(verts, tris, new Vector3(-hw, h, eps),  new Vector3(w, 0f, 0f), new Vector3(0f, 0f, d - eps), 6, 3);

            // Six grids give 2×91 + 2×52 + 2×28 = 342 vertices, and the UV array is sized to match
            // and starts at zero.
            s.Mesh.Clear();
            s.Verts = verts.ToArray();
            s.Uvs = new Vector2[s.Verts.Length];
            s.Mesh.vertices = s.Verts;
            s.Mesh.uv = s.Uvs;
            s.Mesh.triangles = tris.ToArray();
            // Bounds are set by hand, padded 0.5 per axis around the box from the lips to depth d.
            s.Mesh.bounds = new Bounds(
                new Vector3(0f, h * 0.5f, d * 0.5f),
                new Vector3(w + 0.5f, h + 0.5f, d + 0.5f));
        }

        // ------------------------------------------------------------------
        // VIEW RENDERER: render the destination side when the main camera is
        // in front of one of the gates. UVs are recomputed here from this
        // frame's main-camera projection.
        // ------------------------------------------------------------------
        public void RenderFor(Camera main)
        {
            float oh = _gate.OpenHeight;
            // An opening under 0.03 high, or no camera, hides both surfaces.
            if (_cam == null || oh < 0.03f)
            {
                Show(-1);
                return;
            }

            // The 0.004 tolerance skips small changes: going from 1.000 to 1.003 keeps the old
            // mesh.
            if (Mathf.Abs(oh - _builtHeight) > 0.004f)
            {
                _builtHeight = oh;
                Rebuild(_surfaces[0], _gate.Width, oh);
                Rebuild(_surfaces[1], _gate.Width, oh);
            }

            // Which gate the eye is in front of comes from the signed
            // distance to each gate plane.
            Vector3 eye = main.transform.position;
            float da = Vector3.Dot(eye - _gate.A, -_gate.Dir);  // >0 -> in front of A
            float db = Vector3.Dot(eye - _gate.B, _gate.Dir);   // >0 -> in front of B
            float la = Vector3.Distance(eye, _gate.A + _gate.V * oh * 0.5f);
            float lb = Vector3.Distance(eye, _gate.B + _gate.V * oh * 0.5f);

            int side;
            if (_gate.IsPocket)
            {
                // A pocket only checks the nearer gate. With la=2 and lb=5 the side is 0 if da>0,
                // else none. Otherwise A is tested first.
                side = la < lb
                    ? (da > 0f ? 0 : -1)
                    : (db > 0f ? 1 : -1);
            }
            else
            {
                side = da > 0f ? 0 : (db > 0f ? 1 : -1);
            }

            // The distance limit uses la or lb for the chosen side only.
            if (side < 0 || (side == 0 ? la : lb) > MaxDistance)
            {
                Show(-1);
                return;
            }

            Surface beyond = _surfaces[side];
            var planes = GeometryUtility.CalculateFrustumPlanes(main);
            // A cube as wide as the larger of width and height plus padding avoids rotating the
            // mesh bounds. For width 2 and height 3 the edge is 3.85.
            var bounds = new Bounds(
                beyond.Renderer.transform.TransformPoint(beyond.Mesh.bounds.center),
                Vector3.one * (Mathf.Max(_gate.Width, oh) + TubeDepth + 0.5f));
            if (!GeometryUtility.TestPlanesAABB(planes, bounds))
            {
                Show(-1);
                return;
            }

            Show(side);
            EnsureTexture(main);

            float depth = side == 0 ? da : db;
            // UI/Default reads unity_GUIZTestMode as its ZTest, so near the plane the view is
            // never hidden by depth.
            _mat.SetInt("unity_GUIZTestMode", depth < NearModeDistance ? (int)CompareFunction.Always : (int)CompareFunction.LessEqual);

            // Offset the main camera by the vector from this gate to the other.
            Vector3 mirror = side == 0 ? _gate.B - _gate.A : _gate.A - _gate.B;

            _cam.CopyFrom(main);
            // CopyFrom also copies the main camera's enabled flag, so it is turned off again here.
            _cam.enabled = false;              // never let it render itself accidentally
            _cam.targetTexture = _rt;
            _cam.transform.SetPositionAndRotation(
                eye + mirror,
                main.transform.rotation);
            // Resetting first drops any oblique matrix from the last frame before the main
            // projection is copied.
            _cam.ResetProjectionMatrix();
            _cam.projectionMatrix = main.projectionMatrix;

            // Cutout: everything nearer than the destination gate plane is culled.
            // The oblique matrix works in the destination camera's own frame.
            Vector3 signPos = side == 0 ? _gate.B : _gate.A;
            Vector3 signNormal = side == 0 ? _gate.Dir : -_gate.Dir;
            // The clip plane is moved 0.005 against signNormal, so geometry at the far gate itself
            // is not cut.
            _cam.projectionMatrix = _cam.CalculateObliqueMatrix(
                CameraSpacePlane(_cam, signPos - signNormal * 0.005f, signNormal));

            // Screen-space UVs: each vertex samples the texture at its own
            // viewport position in the main camera.
            Transform vt = beyond.Renderer.transform;
            for (int i = 0; i < beyond.Verts.Length; i++)
            {
                // The texture matches the screen size, so sampling at each vertex's viewport
                // position maps one texel to the pixel under it.
                Vector3 uv = main.WorldToViewportPoint(vt.TransformPoint(beyond.Verts[i]));
                beyond.Uvs[i] = new Vector2(uv.x, uv.y);
            }
            // Only the visible surface gets new UVs; the hidden one keeps stale values until it is
            // chosen.
            beyond.Mesh.uv = beyond.Uvs;

            _mat.mainTexture = _rt;
            _cam.Render();
        }

        private void Show(int side)
        {
            if (_surfaces[0] != null) _surfaces[0].Renderer.enabled = side == 0;
            if (_surfaces[1] != null) _surfaces[1].Renderer.enabled = side == 1;
        }

        private void EnsureTexture(Camera main)
        {
            const int div = 1; // full resolution
            // Floors each side at 32 pixels; a 1920×1080 screen gives a 1920×1080 texture.
            int w = Mathf.Max(32, main.pixelWidth / div);
            int h = Mathf.Max(32, main.pixelHeight / div);
            // Reallocates only when the screen size changes.
            if (_rt != null && _rt.width == w && _rt.height == h) return;
            if (_rt != null) { _rt.Release(); Destroy(_rt); }
            _rt = new RenderTexture(w, h, 24, RenderTextureFormat.Default) { name = "sch_view" };
            // At full resolution, point filtering keeps the one-to-one texel match sharp.
            _rt.filterMode = div == 1 ? FilterMode.Point : FilterMode.Bilinear;
            _rt.Create();
        }

        // Converts a world-space plane into the given camera's view space,
        // as CalculateObliqueMatrix expects.
        private static Vector4 CameraSpacePlane(Camera cam, Vector3 pos, Vector3 normal)
        {
            Matrix4x4 m = cam.worldToCameraMatrix;
            Vector3 cp = m.MultiplyPoint(pos);
            Vector3 cn = m.MultiplyVector(normal).normalized;
            // The plane is packed as (normal, -dot(point, normal)) in view space, the form
            // CalculateObliqueMatrix takes.
            return new Vector4(cn.x, cn.y, cn.z, -Vector3.Dot(cp, cn));
        }

        // Only the portal camera's own pass hides the view surfaces; every
        // other camera keeps drawing them.
        private void OnAnyPreCull(Camera c)
        {
            if (c != _cam) return;
            _hidden = true;
            foreach (Surface s in _surfaces)
            {
                if (s != null) s.Renderer.forceRenderingOff = true;
            }
        }

        private void OnAnyPostRender(Camera c)
        {
            // The _hidden check pairs each restore with a hide done by this instance.
            if (c != _cam || !_hidden) return;
            _hidden = false;
            foreach (Surface s in _surfaces)
            {
                if (s != null) s.Renderer.forceRenderingOff = false;
            }
        }
    }
}
