using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TankTyrant.Presentation.Game
{
    // Bloom for the laser glow and the shader emission. Created the first time post-processing
    // is allowed (slick art at high level and above); URP enables post-processing per camera.
    // The volume outlives scenes (global volume).
    public static class GlowPost
    {
        static Volume _volume;

        // camera can be null - nothing is done then
        public static void Apply(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            // Both must hold: plain shots or Low/Medium turn bloom off.
            var on = GraphicsQuality.Slick && GraphicsQuality.AtLeast(GraphicsQuality.High);
            var data = camera.GetUniversalAdditionalCameraData();
            if (data != null)
            {
                // The camera flag follows the level on every call, so lowering quality also stops
                // post-processing on that camera.
                data.renderPostProcessing = on;
            }

            if (!on)
            {
                if (_volume != null)
                {
                    // Disabled rather than destroyed, so a later rise back to High reuses the same
                    // volume and profile.
                    _volume.enabled = false;
                }

                return;
            }

            if (_volume == null)
            {
                var go = new GameObject("Glow (bloom)");
                // Kept across scene loads, so it is created only once per run.
                Object.DontDestroyOnLoad(go);
                _volume = go.AddComponent<Volume>();
                _volume.isGlobal = true;
                _volume.priority = 10f;
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "Glow";
                // _bloom is set only here together with _volume, so it is non-null whenever the
                // code below runs.
                _bloom = profile.Add<Bloom>(true);
                _volume.sharedProfile = profile;
            }

            var ultra = GraphicsQuality.AtLeast(GraphicsQuality.Ultra);
            _bloom.threshold.Override(1.0f);           // emission above 1 glows (laser lines and flames)
            // Ultra example: intensity 1.4 with 6 iterations and high-quality filtering; High uses
            // 1.15 and 5.
            _bloom.intensity.Override(ultra ? 1.4f : 1.15f);
            _bloom.scatter.Override(0.7f);
            _bloom.clamp.Override(16f);
            _bloom.highQualityFiltering.Override(ultra);
            _bloom.downscale.Override(BloomDownscaleMode.Half);
            _bloom.maxIterations.Override(ultra ? 6 : 5);

            _volume.enabled = true;
        }

        static Bloom _bloom;
    }
}
