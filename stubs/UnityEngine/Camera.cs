// Stand-in for the Unity engine's cameras, screen and the one Unity collider the scenes have (the
// floor plane y = 0). Camera.main is the object named "Main Camera"; a screen point becomes a ray
// through a pinhole with a 60 degree vertical field of view over a 1024 x 768 screen.
using System;

namespace UnityEngine
{
    public sealed class Screen
    {
        public static int width { get { return 1024; } }
        public static int height { get { return 768; } }
        public static bool showCursor { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        internal static Camera s_Current;

        public static Camera main
        {
            get
            {
                GameObject go = GameObject.Find("Main Camera");
                return go == null ? null : go.GetComponent<Camera>();
            }
        }

        /// <summary>The camera rendering now: the main camera during OnRenderObject, otherwise none.</summary>
        public static Camera current { get { return s_Current; } }

        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }

        public Ray ScreenPointToRay(Vector3 position)
        {
            const float near = 0.3f;
            float tanHalf = (float)Math.Tan(30.0 * Math.PI / 180.0);
            float aspect = (float)Screen.width / Screen.height;
            float nx = position.x / Screen.width * 2f - 1f;
            float ny = position.y / Screen.height * 2f - 1f;
            Vector3 local = new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f);
            Vector3 direction = transform.rotation * local;
            return new Ray(transform.position + direction * near, direction);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
    }

    public class Physics
    {
        /// <summary>Hits the floor plane y = 0, the one Unity collider these scenes have.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            hitInfo = new RaycastHit();
            float enter;
            if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out enter)) return false;
            hitInfo.point = ray.GetPoint(enter);
            return true;
        }
    }
}
