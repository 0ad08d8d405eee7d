// Stand-in for the engine's cameras, render textures, screen, fog settings, lights, particle
// systems and frustum tests. Cameras keep their settings and do the real view/projection math;
// rendering only raises the pre-cull/post-render callbacks, nothing is drawn and no pixels are kept.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderTextureFormat { Default, RGB111110Float }
    public enum FogMode { Linear = 1, ExponentialSquared = 3 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private Matrix4x4? _projection;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private float Aspect => pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f;

        /// <summary>World to view space: the camera sits at the origin looking down -z (scale ignored).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f));
                return m.inverse;
            }
        }

        /// <summary>Perspective from fieldOfView, the pixel aspect and the clip planes, unless one was set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue) return _projection.Value;
                float f = 1f / System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), n = nearClipPlane, fa = farClipPlane;
                return new Matrix4x4
                {
                    m00 = f / Aspect, m11 = f,
                    m22 = -(fa + n) / (fa - n), m23 = -2f * fa * n / (fa - n),
                    m32 = -1f,
                };
            }
            set => _projection = value;
        }

        public void ResetProjectionMatrix() => _projection = null;

        /// <summary>The projection with its near plane replaced by <paramref name="clipPlane"/> (view space,
        /// normal xyz and offset w), far plane adjusted to keep depth in range.</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 p = projectionMatrix;
            Vector4 q = p.inverse * new Vector4(Sign(clipPlane.x), Sign(clipPlane.y), 1f, 1f);
            float dot = clipPlane.x * q.x + clipPlane.y * q.y + clipPlane.z * q.z + clipPlane.w * q.w;
            float s = 2f / dot;
            p.m20 = clipPlane.x * s - p.m30;
            p.m21 = clipPlane.y * s - p.m31;
            p.m22 = clipPlane.z * s - p.m32;
            p.m23 = clipPlane.w * s - p.m33;
            return p;
        }

        private static float Sign(float v) => v >= 0f ? 1f : -1f;

        /// <summary>x, y from 0 to 1 across the view; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(p);
            Vector4 c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = Mathf.Abs(c.w) > 1e-12f ? c.w : 1e-12f;
            return new Vector3((c.x / w + 1f) * 0.5f, (c.y / w + 1f) * 0.5f, -v.z);
        }

        /// <summary>Takes the other camera's settings, enabled flag, layer and world pose.</summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            targetTexture = other.targetTexture;
            _projection = other._projection;
            enabled = other.enabled;
            gameObject.layer = other.gameObject.layer;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>One render pass: the pre-cull callbacks, then the post-render ones; nothing is drawn.</summary>
        /// <summary>
        /// Draws nothing, but runs what a render runs: pre-cull, post-render, then each enabled
        /// script's OnRenderImage on this camera's object, from a blank frame to the target.
        /// </summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            onPostRender?.Invoke(this);
            RenderTexture frame = RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24, RenderTextureFormat.Default);
            foreach (MonoBehaviour b in GetComponents<MonoBehaviour>())
                if (b.isActiveAndEnabled) Engine.Send(b, "OnRenderImage", frame, targetTexture);
            RenderTexture.ReleaseTemporary(frame);
        }

        /// <summary>Renders every enabled camera on an active object, once per frame.</summary>
        public static void RenderAll()
        {
            foreach (Camera c in FindObjectsOfType<Camera>())
                if (c && c.isActiveAndEnabled) c.Render();
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Free = new();
        private readonly int _depth;
        private readonly RenderTextureFormat _format;
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            _depth = depth;
            _format = format;
        }

        /// <summary>The current render target; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public bool Create() => _created = true;
        public void Release() => _created = false;

        /// <summary>A pooled texture of that size, depth and format, made when none is free.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format)
        {
            RenderTexture rt = Free.FirstOrDefault(t => t && t.width == width && t.height == height && t._depth == depth && t._format == format);
            if (rt is null) return new RenderTexture(width, height, depth, format) { name = "TempBuffer" };
            Free.Remove(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture rt)
        {
            if (!rt || Free.Contains(rt)) return;
            Free.Add(rt);
            if (Free.Count > 16) Free.RemoveAt(0);
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class ParticleSystem : Component
    {
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        public MainModule main => new(this);

        /// <summary>A handle on the system: setting a member through a copy changes the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;
            public ParticleSystemScalingMode scalingMode { get => _ps._scalingMode; set => _ps._scalingMode = value; }
        }
    }

    /// <summary>A plane n·p + distance = 0; the normal points to the kept (inner) side.</summary>
    public struct Plane
    {
        public Plane(Vector3 normal, float distance) { this.normal = normal; this.distance = distance; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class GeometryUtility
    {
        /// <summary>The six frustum planes (left, right, bottom, top, near, far), normals pointing inward.</summary>
        public static Plane[] CalculateFrustumPlanes(Camera cam)
        {
            Matrix4x4 m = cam.projectionMatrix * cam.worldToCameraMatrix;
            Plane[] planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float s = i % 2 == 0 ? 1f : -1f;
                // Row 3 plus or minus row 0 (x), 1 (y) or 2 (z) of the view-projection matrix.
                Vector3 n = new(m.m30 + s * m[row, 0], m.m31 + s * m[row, 1], m.m32 + s * m[row, 2]);
                float d = m.m33 + s * m[row, 3], len = n.magnitude;
                planes[i] = len > 1e-12f ? new Plane(n / len, d / len) : new Plane(n, d);
            }
            return planes;
        }

        /// <summary>False only when the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float reach = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (Vector3.Dot(n, c) + p.distance + reach < 0f) return false;
            }
            return true;
        }
    }
}
