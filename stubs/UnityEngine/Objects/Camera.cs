// Stand-in for the engine: an orthographic camera's mapping between the screen and the world; it draws nothing.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; }

        /// <summary>The camera fills the screen, so its aspect is the screen's.</summary>
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.All)
                    if (go.tag == "MainCamera" && go.activeInHierarchy)
                    {
                        var camera = go.GetComponent<Camera>();
                        if (camera != null && camera.enabled) return camera;
                    }
                return null;
            }
        }

        /// <summary>Screen pixels (origin bottom left) and z, the distance in front of the camera, to world.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfH = orthographicSize, halfW = halfH * aspect;
            var view = new Vector3((position.x / Screen.width * 2f - 1f) * halfW, (position.y / Screen.height * 2f - 1f) * halfH, position.z);
            return transform.position + transform.rotation * view;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            float halfH = orthographicSize, halfW = halfH * aspect;
            var view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3((view.x / halfW + 1f) * 0.5f * Screen.width, (view.y / halfH + 1f) * 0.5f * Screen.height, view.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position) =>
            ScreenToWorldPoint(new Vector3(position.x * Screen.width, position.y * Screen.height, position.z));
    }
}
