// Stand-in for UnityEngine (Unity engine): Camera, projecting for real between world, screen and viewport (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        public Camera() { all.Add(this); }

        /// <summary>The first enabled camera tagged "MainCamera" on an active scene object.</summary>
        public static Camera main { get { all.RemoveAll(c => c.destroyed); return all.Find(c => c.isActiveAndEnabled && c.CompareTag("MainCamera") && !c.transform.root.gameObject.prefab); } }
        public static Camera current { get { return null; } } // only set while rendering, which never happens

        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public Color backgroundColor;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        float fixedAspect;
        /// <summary>
        /// There is no viewport rect here: the camera always spans the whole target texture or
        /// screen, unlike Unity's pixelWidth and pixelHeight.
        /// </summary>
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public float aspect { get { return fixedAspect > 0f ? fixedAspect : (float)pixelWidth / pixelHeight; } set { fixedAspect = value; } }
        /// <summary>
        /// Draws nothing; Unity would render the view into targetTexture or the screen.
        /// </summary>
        public void Render() { }

        // Camera space (x right, y up, z forward, unscaled) to and from normalized device x,y in [-1,1].
        Vector3 HalfExtent(float z)
        {
            float h = z * (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(h * aspect, h, z);
        }
        Vector3 ToCamera(Vector3 world) { return Quaternion.Inverse(transform.rotation) * (world - transform.position); }
        Vector3 FromCamera(Vector3 local) { return transform.position + transform.rotation * local; }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = ToCamera(p), e = HalfExtent(l.z);
            return new Vector3((l.x / e.x + 1f) * 0.5f, (l.y / e.y + 1f) * 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector3 e = HalfExtent(v.z);
            return FromCamera(new Vector3((v.x * 2f - 1f) * e.x, (v.y * 2f - 1f) * e.y, v.z));
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s) { return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        public Vector3 ViewportToScreenPoint(Vector3 v) { return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 WorldToScreenPoint(Vector3 p) { return ViewportToScreenPoint(WorldToViewportPoint(p)); }
        public Vector3 ScreenToWorldPoint(Vector3 s) { return ViewportToWorldPoint(ScreenToViewportPoint(s)); }
        public Ray ScreenPointToRay(Vector3 s) { return ViewportPointToRay(ScreenToViewportPoint(s)); }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
        public static bool fullScreen = true;
        public static float dpi = 96f;
        public static ScreenOrientation orientation = ScreenOrientation.LandscapeLeft;
        public static Resolution[] resolutions
        {
            // A fixed list, each entry at 60Hz, not the display's modes as Unity reports them.
            get { return new[] { new Resolution(1280, 720), new Resolution(1600, 900), new Resolution(1920, 1080), new Resolution(2560, 1440) }; }
        }
        public static Resolution currentResolution { get { return new Resolution(width, height); } }
        public static void SetResolution(int w, int h, bool full) { width = w; height = h; fullScreen = full; }
        /// <summary>
        /// The preferred refresh rate is ignored.
        /// </summary>
        public static void SetResolution(int w, int h, bool full, int preferredRefreshRate) { SetResolution(w, h, full); }
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public Resolution(int width, int height) { this.width = width; this.height = height; refreshRate = 60; }
        public override string ToString() { return width + " x " + height + " @ " + refreshRate + "Hz"; }
    }

    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation, Landscape = 3 }
}
