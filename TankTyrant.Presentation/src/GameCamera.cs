using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The HUD is OnGUI, which draws through EVERY camera: a second camera turns every screen's
    /// panels, buttons, text and crosshair into doubled ghosts. One camera is a hard rule, so it is
    /// always the MainCamera, created once when none exists.
    /// </summary>
    public static class GameCamera
    {
        public static Camera Get()
        {
            var camera = Camera.main;
            if (camera == null)
            {
                var host = new GameObject("Main Camera") { tag = "MainCamera" };
                Object.DontDestroyOnLoad(host);
                camera = host.AddComponent<Camera>();
                // The created camera also carries the listener, so sound works when the scene had
                // no camera.
                host.AddComponent<AudioListener>();
            }

            // Set on every call, including for a camera found in the scene, so any MainCamera ends
            // up orthographic with the night background and glow.
            camera.orthographic = true;
            camera.backgroundColor = Palette.Night;
            GlowPost.Apply(camera);
            return camera;
        }
    }
}
