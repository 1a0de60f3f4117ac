/*
 * Builds a pilot figure as a stack of sprite renderers, one per catalogue layer, under a new
 * "Pilot" transform. The constructor places and scales each layer from its pixel rectangle and
 * reuses a shared sprite cache keyed by file. Place moves and mirrors the figure. SetGhost and
 * SetTint then recolour all parts.
 */
using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Tekent een piloot uit de lagen van de catalogus.</summary>
    public sealed class ChibiView
    {
        private readonly Transform _root;
        // de kleuren worden omgekleurd — we onthouden het origineel.
        private List<Color> _base;
        private readonly List<SpriteRenderer> _parts = new List<SpriteRenderer>();

        public ChibiView(Transform parent, AvatarLook look, Vector3 feet, float height, int firstOrder, bool side = false)
        {
            _root = new GameObject("Pilot").transform;
            _root.SetParent(parent, false);
            _root.localPosition = feet;
            // Layer rectangles are in pixels on a canvas 1120 high. Example: height 2.24 gives
            // scale 0.002, so a 560-pixel layer ends up 1.12 units tall.
            float scale = height / 1120f;
            int i = 0;
            foreach (var (p, color) in ChibiCatalog.Layers(look, side))
            {
                var tex = ChibiCatalog.Texture(p.file);
                // A layer without a texture is skipped without using up a sorting order, so later
                // layers keep consecutive orders.
                if (tex == null) continue;
                Sprite sp;
                if (!Sprites.TryGetValue(p.file, out sp))
                    Sprites[p.file] = sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), tex.height);
                var sr = SpriteFactory.Create("Part", _root, sp, color, firstOrder + i++);
                // x is measured from 400 pixels; y is flipped, because the pixel coordinates run
                // downward.
                sr.transform.localPosition = new Vector3((p.x + p.w / 2f - 400f) * scale,
                    (1120f - p.y - p.h / 2f) * scale, 0f);
                sr.transform.localScale = Vector3.one * p.h * scale;
                _parts.Add(sr);
            }
        }

        public void Place(Vector3 feet, int facing)
        {
            _root.localPosition = feet;
            var s = _root.localScale;
            // Only the sign of x changes with facing, so a flip keeps the original size; z is set
            // back to 1.
            _root.localScale = new Vector3(Mathf.Abs(s.x) * (facing < 0 ? -1 : 1), s.y, 1f);
        }

        public Transform Root => _root;

        // één sprite per bestand, gedeeld door alle views.
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        public void SetGhost(float grey, float alpha)
        {
            // The colours are captured on the first call and every later call works from them, so
            // repeated ghosting does not compound.
            if (_base == null) _base = _parts.ConvertAll(p => p.color);
            for (int i = 0; i < _parts.Count; i++)
            {
                var c = _base[i];
                // The weights 0.3, 0.59 and 0.11 give the luminance; the grey result keeps a
                // slight blue lift.
                var l = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                var gray = new Color(l * 0.9f + 0.1f, l * 0.9f + 0.1f, l * 0.95f + 0.12f, c.a);
                var k = Color.Lerp(c, gray, grey);
                k.a = c.a * alpha;
                _parts[i].color = k;
            }
        }

        /// <summary>Een kleur erover. Wit = geen verandering.</summary>
        public void SetTint(Color tint)
        {
            // Multiplies the current colours, so tints accumulate; the next SetGhost overwrites
            // them from the stored base.
            foreach (var p in _parts)
                p.color = new Color(p.color.r * tint.r, p.color.g * tint.g, p.color.b * tint.b, p.color.a);
        }
    }
}
