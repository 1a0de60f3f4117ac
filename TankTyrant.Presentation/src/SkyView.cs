using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// The sky behind a field that has no map backdrop: a vertical gradient through the given
    /// colours, top first, stretched over the whole view wherever the camera goes.
    /// </summary>
    public sealed class SkyView
    {
        const int Order = -100;

        readonly SpriteRenderer _sky;
        readonly Color _horizon;

        public SkyView(Transform parent, Color[] colours)
        {
            if (colours == null || colours.Length == 0) colours = new[] { Palette.Night };
            _horizon = colours[colours.Length - 1];
            // One texel column, a texel per colour; bilinear filtering blends the bands.
            var tex = new Texture2D(1, colours.Length, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "Sky gradient",
            };
            var pixels = new Color32[colours.Length];
            for (int i = 0; i < colours.Length; i++) pixels[colours.Length - 1 - i] = colours[i];
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            _sky = SpriteFactory.Create("Sky", parent,
                Sprite.Create(tex, new Rect(0f, 0f, 1f, colours.Length), new Vector2(0.5f, 0.5f), 1f), Color.white, Order);
        }

        /// <summary>Covers the camera's view, a little past each edge.</summary>
        public void Follow(Camera camera)
        {
            float h = camera.orthographicSize * 2f * 1.05f;
            float w = h * camera.aspect;
            Vector3 size = _sky.sprite.bounds.size;
            Vector3 at = camera.transform.position;
            _sky.transform.position = new Vector3(at.x, at.y, 5f);
            _sky.transform.localScale = new Vector3(w / size.x, h / size.y, 1f);
            camera.backgroundColor = _horizon;
        }
    }
}
