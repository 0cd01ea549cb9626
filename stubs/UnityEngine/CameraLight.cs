// Stand-in for Unity's Camera, Light and Gizmos: they keep the values set on them; a camera maps world and screen
// points with a plain orthographic projection about its position (nothing is rendered).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth => (int)(Screen.width * rect.width);
        public int pixelHeight => (int)(Screen.height * rect.height);

        float PixelsPerUnit => pixelHeight / (2f * orthographicSize);
        Vector2 ScreenCentre => new Vector2(Screen.width * rect.x + pixelWidth * 0.5f, Screen.height * rect.y + pixelHeight * 0.5f);

        /// <summary>
        /// Ignores rotation and fieldOfView and projects orthographically, whereas Unity uses the
        /// camera's own projection, which is perspective by default. With an 800×600 screen, full
        /// rect and size 5 there are 60 pixels per unit, so a point 1 unit right of the camera gets
        /// x 460.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            Vector2 c = ScreenCentre;
            return new Vector3(c.x + d.x * PixelsPerUnit, c.y + d.y * PixelsPerUnit, d.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector2 c = ScreenCentre;
            Vector3 p = transform.position;
            Vector3 origin = new Vector3(p.x + (position.x - c.x) / PixelsPerUnit, p.y + (position.y - c.y) / PixelsPerUnit, p.z);
            return new Ray(origin, transform.rotation * Vector3.forward);
        }

        public Ray ViewportPointToRay(Vector3 position) =>
            ScreenPointToRay(new Vector3(Screen.width * rect.x + position.x * pixelWidth, Screen.height * rect.y + position.y * pixelHeight, position.z));
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
