// Stand-in for the Unity engine (UnityEngine.dll): Time, Input, Application, Debug, Screen and the asset types.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static int frames;
        public static int frameCount { get { return frames; } }
        /// <summary>
        /// Time is the frame count divided by 60, so it grows only with frames; unlike Unity it
        /// ignores the real clock and Time.timeScale. For example, frame 90 gives 1.5 seconds.
        /// </summary>
        public static float time { get { return (float)(frames / 60.0); } }
        /// <summary>
        /// Always one sixtieth of a second, where Unity reports the measured duration of the last
        /// frame.
        /// </summary>
        public static float deltaTime { get { return 1f / 60f; } }
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        public static bool anyKey { get { return held.Count > 0; } }
        public static bool anyKeyDown { get { return down.Count > 0; } }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
    }

    public static partial class Application
    {
        static string data = Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static bool isFocused { get; internal set; } = true;
        public static string dataPath { get { return data; } internal set { data = value; } }
        public static string streamingAssetsPath { get { return Path.Combine(data, "StreamingAssets"); } }
    }

    public static partial class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here, where Unity reports the size of the current window or display.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static partial class Physics
    {
        /// <summary>
        /// Does nothing here; Unity applies pending Transform changes to the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    // ---- assets ----
    public partial class Sprite : Object
    {
        public Rect rect { get; set; }
        public Vector2 pivot { get; set; }
        public float pixelsPerUnit { get; set; } = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }


    public partial class AudioClip : Object { }
    public partial class Material : Object { }
    public partial class Font : Object { }
    public partial class AssetBundle : Object { }

    public partial class Mesh : Object
    {
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }

    // ---- scene components ----
    public partial class Renderer : Component
    {
        bool on = true;
        public bool enabled { get { return on; } set { on = value; } }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; }
    }

    public partial class Collider : Component
    {
        bool on = true;
        public bool enabled { get { return on; } set { on = value; } }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Camera : Behaviour
    {

        // Perspective camera (60 degrees vertical) looking along transform.forward; screen origin bottom-left, z = depth.
        static float Focal { get { return Screen.height / 2f / (float)Math.Tan(30 * Math.PI / 180); } }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float k = Math.Abs(v.z) < 1e-6f ? 0 : Focal / v.z;
            return new Vector3(Screen.width / 2f + v.x * k, Screen.height / 2f + v.y * k, v.z);
        }

        public Ray ScreenPointToRay(Vector3 s)
        {
            float dx = (s.x - Screen.width / 2f) / Focal, dy = (s.y - Screen.height / 2f) / Focal;
            return new Ray(transform.position, transform.rotation * new Vector3(dx, dy, 1));
        }
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        /// <summary>
        /// Does nothing here; Unity rebuilds the layout and geometry of every canvas at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public static partial class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (cam == null) { localPoint = rect.InverseTransformPoint(screenPoint); return true; }
            var ray = cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float enter;
            if (!plane.Raycast(ray, out enter)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(enter));
            return true;
        }
    }
}
