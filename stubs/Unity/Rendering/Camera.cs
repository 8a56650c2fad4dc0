// Stand-in for Unity's Camera and Light: they keep their settings, and the camera's projection
// (world to viewport and screen) is computed for real from its transform, field of view and
// pixel rect. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> Created = new List<Camera>();

        float _aspect = -1f;

        public Camera()
        {
            lock (Created) Created.Add(this);
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>Normalised viewport rect on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>Width over height: the pixel rect's until set.</summary>
        public float aspect
        {
            get => _aspect > 0f ? _aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => _aspect = value;
        }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.x), y0 = Mathf.Clamp01(r.y);
                float x1 = Mathf.Clamp01(r.x + r.width), y1 = Mathf.Clamp01(r.y + r.height);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
        }

        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                lock (Created)
                {
                    for (int i = 0; i < Created.Count; i++)
                    {
                        Camera c = Created[i];
                        if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                    }
                }
                return null;
            }
        }

        static List<Camera> Live()
        {
            var live = new List<Camera>();
            lock (Created)
            {
                Created.RemoveAll(c => c == null);
                for (int i = 0; i < Created.Count; i++)
                    if (Created[i].isActiveAndEnabled) live.Add(Created[i]);
            }
            return live;
        }

        public static int allCamerasCount => Live().Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            List<Camera> live = Live();
            // In this stub, an array shorter than the camera count is filled only as far as it
            // reaches and that smaller count is returned, whereas Unity throws an
            // ArgumentException when the array cannot hold every camera.
            int n = System.Math.Min(live.Count, cameras.Length);
            for (int i = 0; i < n; i++) cameras[i] = live[i];
            return n;
        }

        /// <summary>The vertical field of view (degrees) that shows a horizontal one at an aspect.</summary>
        public static float HorizontalToVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio)
        {
            float halfH = horizontalFieldOfView * 0.5f * Mathf.Deg2Rad;
            return 2f * Mathf.Atan(Mathf.Tan(halfH) / aspectRatio) * Mathf.Rad2Deg;
        }

        /// <summary>(0,0) bottom-left to (1,1) top-right; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float x, y;
            if (orthographic)
            {
                x = local.x / (orthographicSize * aspect);
                y = local.y / orthographicSize;
            }
            else
            {
                float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float w = local.z != 0f ? local.z : 1e-6f;
                x = local.x / (w * tanHalf * aspect);
                y = local.y / (w * tanHalf);
            }
            return new Vector3(0.5f + 0.5f * x, 0.5f + 0.5f * y, local.z);
        }

        /// <summary>Pixels from the bottom-left of the target; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
        public float range { get; set; } = 10f;
    }
}
