/*
 * Renders a map's liquid as one stretched sprite. When the shader and its strip texture both load,
 * the sprite uses a material whose colours and numbers are set once from the map look. Otherwise a
 * flat body sprite and a thin top sprite are used instead. The constructor picks the path, and
 * Update must then run every frame with the level, time, wind and camera. Update resizes the
 * sprite, feeds the shader its animated values and, for lava at quality 2 or higher, emits lights
 * along the visible surface. Destroy frees the sprites and the material this view created.
 */
using TankTyrant.Localization;
using TankTyrant.Sim;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Draws a map's liquid surface (water, lava, toxic or clouds) with a shader, its level
    /// following the game's. Falls back to two plain sprites when the shader or its strip texture is
    /// not available. Clouds with no visible alpha fade in as the level rises.</summary>
    public sealed class WaterView
    {
        /// <summary>
        /// Sort order of the body; the fallback top strip draws at Order + 1 so it sits over it.
        /// </summary>
        private const int Order = 30;
        /// <summary>
        /// Extra height above the level given to the shader sprite, and also the spacing between
        /// lava lights.
        /// </summary>
        private const float Margin = 16f;

        /// <summary>
        /// Property IDs are resolved once so the per-frame SetFloat calls skip the string lookup.
        /// </summary>
        private static readonly int LevelId = Shader.PropertyToID("_Level");
        private static readonly int BobId = Shader.PropertyToID("_Bob");
        private static readonly int WaveId = Shader.PropertyToID("_Wave");
        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int TimeId = Shader.PropertyToID("_LiqTime");

        private readonly SpriteRenderer _sr;
        private readonly SpriteRenderer _oldTop;
        private readonly Material _mat;
        private readonly MapKit _map;
        private readonly string _type;
        private readonly float _mapWidth;
        private readonly float _startLevel;
        private readonly float _waveScale;
        private readonly bool _hidden;
        private readonly Color _oldBody;
        private readonly Color _oldTop0;
        public bool UsesShader => _mat != null;
        public bool IsLava => _type == "lava";
        /// <summary>
        /// -1 differs from any non-negative quality level, so the first ApplyQuality call always
        /// sets the keywords.
        /// </summary>
        private int _quality = -1;

        public WaterView(Transform world, MapKit map, float mapWidth, float startLevel, MapKit.Info look = null)
        {
            _map = map;
            // A loaded map's settings win over the optional look; with both null, every value
            // below takes its default.
            var cfg = map?.Settings ?? look;
            _type = string.IsNullOrEmpty(cfg?.waterType) ? "water" : cfg.waterType;
            _mapWidth = mapWidth;
            _startLevel = startLevel;
            _waveScale = Mathf.Max(0.5f, cfg?.waveScale ?? 1f);
            // Only clouds whose configured alpha is at or below 0.01 are hidden; Update fades them
            // in over the first 20 units of rise.
            _hidden = cfg != null && _type == "clouds" && cfg.waterAlpha <= 0.01f;
            _oldBody = Palette.Water;
            _oldTop0 = new Color(1f, 1f, 1f, 0.5f);
            if (cfg != null)
            {
                _oldBody = MapKit.Hex(cfg.waterBody0, Palette.Water);
                // Alpha is clamped to 0.5–1 and scaled by 0.85 except for clouds, e.g. waterAlpha
                // 1 gives 0.85 and 0.2 gives 0.425.
                _oldBody.a = Mathf.Clamp(cfg.waterAlpha, 0.5f, 1f) * (_type == "clouds" ? 1f : 0.85f);
                _oldTop0 = MapKit.Hex(cfg.waterTop, _oldTop0);
            }

            // Type "none" never gets a shader, so it takes the plain-sprite path below.
            var shader = _type == "none" ? null : Shader.Find("TankTyrant/Liquid");
            // The strip is only loaded for a supported shader; types other than lava, toxic and
            // clouds use the water strip.
            var strip = shader != null && shader.isSupported ? Resources.Load<Texture2D>("Fx/Liquid/liquid_" + StripName(_type)) : null;
            if (strip == null)
            {
                _sr = SpriteFactory.Create("Water", world, SpriteFactory.Square, _oldBody, Order);
                _oldTop = SpriteFactory.Create("WaterTop", world, SpriteFactory.Square, _oldTop0, Order + 1);
                return;
            }
            // Each view makes its own material, which Destroy frees.
            _mat = new Material(shader) { name = "Liquid (" + _type + ")" };
            _mat.SetTexture("_StripTex", strip);
            Look(cfg);
            switch (_type)
            {
                case "lava":  _mat.EnableKeyword("LIQ_LAVA"); break;
                case "toxic": _mat.EnableKeyword("LIQ_TOXIC"); break;
                case "clouds": _mat.EnableKeyword("LIQ_CLOUDS"); break;
            }

            _sr = SpriteFactory.Create("Water", world, SpriteFactory.Square, Color.white, Order);
            _sr.sharedMaterial = _mat;
            ApplyQuality();
        }

        private static string StripName(string type) => type switch
        {
            "lava" => "lava",
            "toxic" => "toxic",
            "clouds" => "clouds",
            _ => "water",
        };

        /// <summary>
        /// Derives body, tone, ink and sky colours plus strip numbers per type; body1 defaults to
        /// 40% of body0, and _Tile is t * n, e.g. water 64 * 2 = 128, clouds 96 * 2.8 = 268.8.
        /// </summary>
        private void Look(MapKit.Info s)
        {
            var ta = new Color32(27, 22, 34, 255);
            var tm = _oldTop0;
            var kb = MapKit.Hex(s?.waterBody0, Palette.Water);
            var kc = MapKit.Hex(s?.waterBody1, kb * 0.4f);
            var skyc = MapKit.Hex(s?.skyColor, kb);
            Color tk, ink;
            float inkStrength, n, t, e, k, alphaTop, deepk;

            if (_type == "clouds")
            {
                inkStrength = 0.75f;
                n = 2.8f;
                t = 96f;
                e = 0.0035f;
                k = 25f;
                alphaTop = 0.95f;
                deepk = 1f;
                // Configured cloud colours are used only with no map and a set waterBody0; a
                // loaded map's clouds always get the fixed pale palette.
                if (_map == null && !string.IsNullOrEmpty(s?.waterBody0))
                {
                    tk = Color.Lerp(kb, tm, 0.5f);
                    ink = Color.Lerp(kc, ta, 0.4f);
                }
                else
                {
                    kb = MapKit.Hex("#f4f8ff", Color.white);
                    kc = MapKit.Hex("#cddbef", Color.white);
                    tm = Color.white;
                    tk = MapKit.Hex("#b4c8e4", Color.white);
                    ink = MapKit.Hex("#8ea4c8", Color.gray);
                }
            }
            else if (_type == "lava")
            {
                tk = Color.Lerp(kc, ta, 0.5f);
                ink = Color.Lerp(ta, kc, 0.2f);
                inkStrength = 1f;
                n = 2.2f;
                t = 64f;
                e = 0.0025f;
                k = 45f;
                alphaTop = 0.97f;
                deepk = 1f;
            }
            else
            {
                // A missing waterAlpha counts as 0.85, giving alphaTop 0.7225 and deep alpha
                // min(1, 0.9025) = 0.9025.
                var alpha = Mathf.Clamp(s?.waterAlpha ?? 0.85f, 0.5f, 1f);
                alphaTop = alpha * 0.85f;
                deepk = Mathf.Min(1f, alphaTop + 0.18f);
                inkStrength = 0.95f;
                tk = Color.Lerp(kb, tm, _type == "toxic" ? 0.3f : 0.4f);
                ink = Color.Lerp(kc, ta, 0.55f);
                n = 2f;
                t = 64f;
                e = _type == "toxic" ? 0.004f : 0.006f;
                k = 30f;
            }

            _mat.SetColor("_Body0", kb);
            _mat.SetColor("_Body1", kc);
            _mat.SetColor("_ToneR", new Color(tm.r, tm.g, tm.b, 1f));
            _mat.SetColor("_ToneG", new Color(tk.r, tk.g, tk.b, 1f));
            _mat.SetColor("_Ink", new Color(ink.r, ink.g, ink.b, inkStrength));
            _mat.SetColor("_Sky", new Color(skyc.r, skyc.g, skyc.b, 0.22f));
            _mat.SetFloat("_StripScale", n);
            _mat.SetFloat("_Tile", t * n);
            _mat.SetFloat("_Scroll", e);
            _mat.SetFloat("_Depth", k);
            _mat.SetFloat("_AlphaTop", alphaTop);
            _mat.SetFloat("_AlphaDeep", deepk);
        }

        /// <summary>
        /// Runs only on the shader path and only when the level changed; all tier keywords are
        /// cleared first so at most one is on, and level 0 leaves none.
        /// </summary>
        private void ApplyQuality()
        {
            var q = GraphicsQuality.Level;
            if (_mat == null || q == _quality) return;
            _quality = q;
            _mat.DisableKeyword("LIQ_MEDIUM");
            _mat.DisableKeyword("LIQ_HIGH");
            _mat.DisableKeyword("LIQ_ULTRA");
            if (q >= 3) _mat.EnableKeyword("LIQ_ULTRA");
            else if (q >= 2) _mat.EnableKeyword("LIQ_HIGH");
            else if (q >= 1) _mat.EnableKeyword("LIQ_MEDIUM");
        }

        public void Update(float level, float time, float wind, Camera camera)
        {
            // Water and toxic waves grow with wind strength, e.g. calm 0.6 and wind ±1 gives 2.2;
            // other types stay at 1.
            var waveK = _type is "water" or "toxic" ? 0.6f + 1.6f * Mathf.Abs(wind) : 1f;
            var bob = Mathf.Sin(time * 1.6f) * 0.6f * _waveScale * waveK;
            // For hidden clouds, e.g. 10 units above the start level gives fade 0.5, and 20 or
            // more gives 1; at or below the start it is 0.
            var fade = _hidden ? Mathf.Clamp01((level - _startLevel) / 20f) : 1f;

            if (_mat == null)
            {
                if (_hidden)
                {
                    // Hidden clouds replace the configured alpha on both sprites with fade * 0.85.
                    var alpha = fade * 0.85f;
                    _sr.color = new Color(_oldBody.r, _oldBody.g, _oldBody.b, alpha);
                    _oldTop.color = new Color(_oldTop0.r, _oldTop0.g, _oldTop0.b, alpha);
                }
                // The body is 400 units wider than the map and level + 200 tall, placed at -200 on
                // both axes; the top strip is 0.6 tall, starts 0.3 below the level and moves with
                // bob.
                _sr.transform.position = new Vector3(-200f, -200f, 0f);
                _sr.transform.localScale = new Vector3(_mapWidth + 400f, level + 200f, 1f);
                _oldTop.transform.position = new Vector3(-200f, level - 0.3f + bob, 0f);
                _oldTop.transform.localScale = new Vector3(_mapWidth + 400f, 0.6f, 1f);
                return;
            }

            ApplyQuality();
            // Hidden clouds at zero fade switch the renderer off entirely.
            _sr.enabled = fade > 0.001f;
            _sr.transform.position = new Vector3(-200f, -200f, 0f);
            _sr.transform.localScale = new Vector3(_mapWidth + 400f, level + 200f + Margin, 1f);
            _mat.SetFloat(LevelId, level);
            // The bob value is sent only at quality 0; from quality 1 up it is zero.
            _mat.SetFloat(BobId, _quality >= 1 ? 0f : Mathf.Sin(time * 1.6f) * 0.4f);
            _mat.SetFloat(WaveId, _waveScale * waveK);
            _mat.SetFloat(FadeId, fade);
            _mat.SetFloat(TimeId, time);
            // The scroll direction follows the sign of the wind; clouds keep theirs.
            if (_type != "clouds")
                _mat.SetFloat("_Scroll", Mathf.Abs(_mat.GetFloat("_Scroll")) * (wind < 0 ? -1f : 1f));

            // Lava from High quality up: a dim light every 16 world units along the visible surface,
            // each offset in time by a golden-ratio sequence.
            if (IsLava && fade > 0.01f && camera != null && GraphicsQuality.AtLeast(2))
            {
                var half = camera.orthographicSize * camera.aspect + 30f;
                var cx = camera.transform.position.x;
                var bottom = camera.transform.position.y - camera.orthographicSize - 30f;
                if (level > bottom)
                    for (var x = Mathf.Floor((cx - half) / Margin) * Margin; x < cx + half; x += Margin)
                    {
                        // Each 16-wide cell gets phase (index × 0.618) wrapped to 0–1, e.g. x = 32
                        // → index 2 → 0.236, a time offset of 0.708; its light sits mid-cell, 2
                        // above the level.
                        var phi = Mathf.Repeat(Mathf.RoundToInt(x / Margin) * 0.618f, 1f);
                        FxLight.Emit("lava_gloed", time + phi * 3f, new Vector2(x + 8f, level + 2f), Margin, 0f, false, null, fade,
                            LightPriority.Map);
                    }
            }
        }

        public void Destroy()
        {
            // Null checks are needed because the fallback has no material and the shader path has
            // no top sprite.
            if (_sr != null) Object.Destroy(_sr.gameObject);
            if (_oldTop != null) Object.Destroy(_oldTop.gameObject);
            if (_mat != null) Object.Destroy(_mat);
        }
    }
}
