using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// One thin, moving distant-lightning drawing: violet bolts that flicker across the
    /// loadout kit for avatars wearing the banner or a complete supporter set.
    /// </summary>
    public static class BlackTyrantStorm
    {
        /// <summary>Overrides the clock the storm animates on, when set.</summary>
        internal static float? ClockOverride;
        public static float MenuClock => ClockOverride ?? Time.unscaledTime;

        public const string BannerKey = "rug/black_tyrant_vaandel";

        const float KitWidth = 800f;

        /// <summary>
        /// Every `slot/item` key of the supporter sets that the catalog knows, gathered
        /// once on first use.
        /// </summary>
        static string[] _setKeys;

        /// <summary>
        /// Built once; a catalog change after first use is not seen.
        /// </summary>
        static string[] SetKeys
        {
            get
            {
                if (_setKeys != null) return _setKeys;
                var keys = new List<string>();
                // Set items the catalog cannot resolve are left out, so an unknown item never
                // blocks the full-set check.
                foreach (ChibiSets.Set s in ChibiSets.Sets)
                    if (s.IsSupporter && s.items != null)
                        foreach (string key in s.items)
                            if (ChibiCatalog.ByKey(key) != null) keys.Add(key);
                return _setKeys = keys.ToArray();
            }
        }

        /// <summary>
        /// Plain ordinal char compare of `slot/item` against each worn choice, without
        /// building a joined string.
        /// </summary>
        static bool Wears(AvatarLook look, string key)
        {
            // The key must contain a slash; the length checks make the two ordinal compares match
            // the slot and item exactly, not by prefix.
            int slash = key.IndexOf('/');
            foreach (ChibiChoice c in look.Chibi)
                if (c.Item != null && c.Slot != null
                    && c.Slot.Length == slash && c.Item.Length == key.Length - slash - 1
                    && string.CompareOrdinal(key, 0, c.Slot, 0, slash) == 0
                    && string.CompareOrdinal(key, slash + 1, c.Item, 0, c.Item.Length) == 0)
                    return true;
            return false;
        }

        /// <summary>True when the look wears the banner.</summary>
        public static bool WearsBanner(AvatarLook look)
            => look?.Chibi != null && Wears(look, BannerKey);

        /// <summary>True when the look wears every item of the supporter sets.</summary>
        public static bool WearsFullSet(AvatarLook look)
        {
            if (look?.Chibi == null) return false;
            string[] keys = SetKeys;
            // With no supporter items known the check fails, rather than every look counting as
            // wearing the full set.
            if (keys.Length == 0) return false;
            foreach (string key in keys)
                if (!Wears(look, key)) return false;
            return true;
        }

        /// <summary>0..1 from three ints, for anywhere a bolt's shape comes from.</summary>
        static float Hash(int a, int b, int c)
        {
            unchecked
            {
                // Multiplications wrap in the unchecked block, so any three ints map to one of
                // 2^24 steps in [0, 1); the same inputs always give the same value, which is what
                // keeps a bolt's shape fixed across frames.
                uint h = (uint)(a * -1640531535 ^ b * -2048144777 ^ c * -1028477379);
                h = (h ^ (h >> 16)) * 0x7feb352d;
                h = (h ^ (h >> 15)) * 0x846ca68b;
                // Only the low 24 bits are kept so the division by 2^24 is exact in a float and
                // the result never reaches 1.
                return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
            }
        }

        static bool ReduceFlashing => GraphicsQuality.ReduceFlashing;

        // Centre of the glow disc behind the front view, in kit pixels.
        static readonly Vector2 FrontDisc = new Vector2(400, 600);

        const float DiscRadius = 385;

        internal static readonly Lane[] Front =
        {
            new Lane(40, 290, 125, 560, 0.17f, 0f, jag: 0.36f, branchy: false), new Lane(10, 625, 205, 665, 0.23f, 0.41f, jag: 0.36f),
            new Lane(60, 985, 215, 790, 0.29f, 0.77f), new Lane(760, 290, 675, 560, 0.21f, 0.18f, jag: 0.36f, branchy: false),
            new Lane(790, 625, 595, 665, 0.13f, 0.63f, jag: 0.36f), new Lane(740, 985, 585, 790, 0.26f, 0.29f),
        };
        internal static readonly Lane[] Side =
        {
            new Lane(20, 240, 285, 600, 0.19f, 0f), new Lane(0, 600, 210, 600, 0.24f, 0.52f),
            new Lane(45, 950, 280, 600, 0.15f, 0.27f),
        };

        /// <summary>
        /// One lane in kit space (800 x 1120): where its bolts run and how often they strike.
        /// </summary>
        public struct Lane
        {
            public Vector2 A, B;            // endpoints, in kit pixels
            public float Period;            // seconds per strike cycle
            public float Phase;             // offset into the cycle, so lanes do not strike together
            public float Chance;            // how often a given strike happens at all
            public float Jag;               // sideways wobble of the path
            public float Bow;               // sideways throw of the lane's middle
            public float Width;             // thickness multiplier of the lane
            public bool Branchy;            // may sprout a twig partway down

            public Lane(float ax, float ay, float bx, float by, float period, float phase,
                float chance = 0.8f, float jag = 0.42f, float bow = 0f, float width = 1f, bool branchy = true)
            {
                A = new Vector2(ax, ay);
                B = new Vector2(bx, by);
                Period = period;
                Phase = phase;
                Chance = chance;
                Jag = jag;
                Bow = bow;
                Width = width;
                Branchy = branchy;
            }
        }

        /// <summary>How finely one bolt is built.</summary>
        public struct Detail
        {
            public bool Branches;           // bolts may split off a twig
            public bool Afterglow;          // the previous strike fades out behind the current one
            public bool Sparks;             // sparks around the bolt's end
            public bool Hot;                // the white-hot core

            // Multiplies every lane's width.
            public float WidthScale;

            public static Detail Full => new Detail { Branches = true, Afterglow = true, Sparks = true, Hot = true, WidthScale = 1f };
            public static Detail Cheap => new Detail { WidthScale = 1f };
        }

        // What a bolt is drawn through. A struct type parameter instead of delegates,
        // so no closure is allocated per line per frame.
        public interface ISink
        {
            /// <summary>`width` is in kit units; the sink knows its own
            /// kit-to-px factor and clamps to `minPixels`.</summary>
            void Line(Vector2 a, Vector2 b, float width, float minPixels, Color color);
            void Dot(Vector2 at, float size, float minPixels, Color color);
        }

        // Blue-violet glow, a cyan core and a white-hot centre.
        static readonly Color Glow = new Color(0.50f, 0.42f, 1f), Core = new Color(0.50f, 0.85f, 1f), Hot = Color.white;

        /// <summary>
        /// Shared scratch buffers: Path and Stroke run only on one thread at a time, and the sizes
        /// 9 and 5 match the point counts passed to Stroke.
        /// </summary>
        static readonly Vector2[] Main = new Vector2[9], Twig = new Vector2[5];

        static Texture2D _soft;

        static Vector2 Perp(Vector2 d) => new Vector2(-d.y, d.x);

        /// <summary>
        /// Builds bolt `n` on `lane` into `Main` and, if it branches, `Twig`.
        ///
        /// <para>Keyed by the strike's own number and the lane, never by a modulus of
        /// time, so the bolt that is fading does not move when the next one lights.</para>
        ///
        /// <para>Midpoint subdivision: the ends are jittered, then each span's midpoint is
        /// pushed sideways by a hashed amount proportional to the span's length.</para>
        /// </summary>
        static bool Path(int id, int n, in Lane lane, bool branches)
        {
            Vector2 axis = lane.B - lane.A;
            float along = axis.magnitude;

            // The ends are jittered by up to 7% and 8% of the lane's length either way, so repeat
            // strikes do not share an exact start and end.
            Vector2 a = lane.A + new Vector2(Hash(id, n, 1) - 0.5f, Hash(id, n, 2) - 0.5f) * (along * 0.14f);
            Vector2 b = lane.B + new Vector2(Hash(id, n, 3) - 0.5f, Hash(id, n, 4) - 0.5f) * (along * 0.16f);
            Main[0] = a;
            Main[8] = b;

            // The coarsest step also throws the middle sideways by the lane's bow.
            for (int span = 4; span >= 1; span /= 2)
                for (int k = span; k < 8; k += span * 2)
                {
                    Vector2 from = Main[k - span], to = Main[k + span];
                    // The sideways push is relative to the span's own length, because Perp keeps
                    // the length of to - from.
                    float scale = lane.Jag * (span == 4 ? 0.8f : span == 2 ? 0.9f : 1f);
                    Vector2 mid = (from + to) * 0.5f + Perp(to - from) * ((Hash(id, n, 10 + k) - 0.5f) * scale);
                    if (span == 4) mid += Perp(b - a) * lane.Bow;
                    Main[k] = mid;
                }

            // At most 60% of eligible bolts branch; the remaining hash keys (31 to 44) must not
            // overlap the ones used above.
            if (!branches || !lane.Branchy || Hash(id, n, 30) > 0.6f) return false;

            // A twig lets go at the second to the fifth point of the main arc.
            int joint = 2 + (int)(Hash(id, n, 31) * 4f);
            float angle = ((Hash(id, n, 32) < 0.5f ? -1f : 1f) * Mathf.Lerp(22f, 48f, Hash(id, n, 33)))
                * Mathf.Deg2Rad;
            // The twig reaches 28% to 42% of the bolt's own span, rotated 22 to 48 degrees to
            // either side.
            Vector2 reach = (b - a) * Mathf.Lerp(0.28f, 0.42f, Hash(id, n, 34));
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            Vector2 end = Main[joint] + new Vector2(reach.x * cos - reach.y * sin, reach.x * sin + reach.y * cos);

            Twig[0] = Main[joint];
            Twig[4] = end;
            for (int span = 2; span >= 1; span /= 2)
                for (int k = span; k < 4; k += span * 2)
                {
                    Vector2 from = Twig[k - span], to = Twig[k + span];
                    Twig[k] = (from + to) * 0.5f + Perp(to - from) * ((Hash(id, n, 40 + k) - 0.5f) * lane.Jag);
                }
            return true;
        }

        /// <summary>
        /// Glow, core and hot line share one segment; the minimum pixel widths keep each layer
        /// visible when the canvas is small.
        /// </summary>
        static void Stroke<T>(ref T sink, Vector2[] path, int count, float width, float bright, in Detail detail, bool glow) where T : struct, ISink
        {
            for (int i = 0; i + 1 < count; i++)
            {
                if (glow) sink.Line(path[i], path[i + 1], 38 * width, 5, new Color(Glow.r, Glow.g, Glow.b, 0.55f * bright));
                sink.Line(path[i], path[i + 1], 9.5f * width, 1.8f, new Color(Core.r, Core.g, Core.b, 0.95f * bright));
                if (detail.Hot)
                    sink.Line(path[i], path[i + 1], 3.5f * width, 0.9f, new Color(Hot.r, Hot.g, Hot.b, bright));
            }
        }

        /// <summary>
        /// Emits every lane's bolts at time `t`, through a sink the caller already owns.
        /// </summary>
        public static void Build<T>(ref T sink, Lane[] lanes, float t,
            in Detail detail, int salt = 0) where T : struct, ISink
        {
            bool calm = ReduceFlashing;
            for (int li = 0; li < lanes.Length; li++)
            {
                Lane lane = lanes[li];
                // The salt shifts the hash key so two storms built from the same lanes do not
                // strike in step.
                int g = li + salt * 31;
                // In the calm mode each strike lasts 3.6 times longer, so a 0.2 s lane strikes
                // every 0.72 s.
                float stride = lane.Period * (calm ? 3.6f : 1f);
                // Phase is added after dividing by the stride, so it is a fraction of a cycle:
                // with Period 0.2 and Phase 0.5, the lane strikes at t = 0.1, 0.3, 0.5 and so on.
                float at = t / stride + lane.Phase;
                // The strike number is the cycle index, not time modulo the period; Path is keyed
                // by it, so the fading bolt from cycle - 1 keeps its shape while cycle lights.
                int cycle = Mathf.FloorToInt(at);
                float age = at - cycle;
                // In the calm mode every cycle strikes, so gaps never follow a sudden flash; the
                // flashes are slower and dimmer instead.
                float chance = calm ? 1f : lane.Chance;
                float width = lane.Width * detail.WidthScale;

                // The afterglow rebuilds the previous strike from its own number and hash, so it
                // is drawn only if that strike happened at all.
                if (detail.Afterglow && Hash(g, cycle - 1, 0) < chance)
                {
                    // In normal mode the ghost is gone by 45% of the cycle and starts at 0.38; in
                    // the calm mode it fades over the whole cycle from 0.55.
                    float ghost = calm ? 0.55f * (1 - age) : Mathf.Max(0, 1 - age / 0.45f) * 0.38f;
                    if (ghost > 0.01f)
                    {
                        // Path overwrites the shared Main and Twig buffers, so the ghost must be
                        // stroked before the current bolt is built.
                        bool twigs = Path(g, cycle - 1, lane, detail.Branches);
                        Stroke(ref sink, Main, 9, width * 0.85f, ghost, Detail.Cheap, true);
                        if (twigs) Stroke(ref sink, Twig, 5, width * 0.6f, ghost, Detail.Cheap, false);
                    }
                }
                if (Hash(g, cycle, 0) >= chance) continue;

                // Normal bolts start at full brightness and drop to 0.65 by the end of the cycle;
                // calm bolts rise from 0.3 to 0.75 over the first 30%, so nothing flashes on at
                // once.
                float bright = calm ? 0.3f + 0.45f * Mathf.Min(1, age / 0.3f) : 1 - 0.35f * age;
                bool branches = Path(g, cycle, lane, detail.Branches);

                Stroke(ref sink, Main, 9, width, bright, detail, true);
                if (branches)
                    Stroke(ref sink, Twig, 5, width * 0.65f, bright * 0.9f, detail, true);

                // Sparks are left out of the calm mode entirely.
                if (detail.Sparks && !calm && Hash(g, cycle, 50) < 0.45f)
                {
                    Vector2 burst = Main[8];
                    for (int s = 0; s < 3; s++)
                    {
                        float angle = Hash(g, cycle, 51 + s) * Mathf.PI * 2;
                        float reach = (14 + 30 * Hash(g, cycle, 54 + s)) * Mathf.Sqrt(age) * width;
                        Vector2 at2 = burst + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
                        float fade = (1 - age) * 0.95f;
                        sink.Dot(at2, 13 * width, 3, new Color(Glow.r, Glow.g, Glow.b, fade * 0.6f));
                        sink.Dot(at2, 5 * width, 1.5f, new Color(1, 1, 1, fade));
                    }
                }
            }
        }

        /// <summary>A white disc that is opaque in the middle and gone at its edge.</summary>
        internal static Texture2D Soft
        {
            get
            {
                if (_soft != null) return _soft;
                _soft = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                {
                    name = "Black Tyrant storm",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                var px = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Texel centres mapped to -1..1; the corners fall beyond 1 and clamp to
                        // fully transparent.
                        float fx = (x + 0.5f) / 32 * 2 - 1, fy = (y + 0.5f) / 32 * 2 - 1;
                        float r = Mathf.Clamp01(Mathf.Sqrt(fx * fx + fy * fy));
                        // The 1.6 power makes alpha fall quicker than linear, to 0 at the rim.
                        float core = Mathf.Pow(1 - r, 1.6f);
                        px[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(core) * 255f));
                    }
                _soft.SetPixels32(px);
                _soft.Apply(false, true);
                return _soft;
            }
        }

        /// <summary>
        /// A softly pulsing violet glow behind the front view of the kit.
        /// </summary>
        public static void DrawMenu(Vector2 origin, float scale, bool side)
        {
            // The glow is drawn only in the front view and only on repaint, since IMGUI calls this
            // for every event.
            if (side || Event.current.type != EventType.Repaint) return;
            const float kitWidth = KitWidth;
            float s = scale * kitWidth / kitWidth;   // kit px -> drawn px
            // Below 60 drawn pixels of kit height the effect is skipped.
            if (s * 1120f < 60) return;

            Color c = GUI.color;
            Vector2 at = FrontDisc;
            float pulse = 0.5f + 0.5f * Mathf.Sin(MenuClock * 1.9f);
            float r = DiscRadius * s * (1.02f + 0.03f * pulse);
            Vector2 p = origin + at * s;
            GUI.color = new Color(0.66f, 0.42f, 1f, c.a * (0.1f + 0.1f * pulse));
            GUI.DrawTexture(new Rect(p.x - r, p.y - r, r * 2, r * 2),
                Soft, ScaleMode.StretchToFill, true);
            GUI.color = c;
        }

        /// <summary>
        /// Draws the rendered storm over the kit at `origin`, once the canvas has it.
        /// </summary>
        public static void DrawBolts(Vector2 origin, float scale, bool side)
        {
            if (Event.current.type != EventType.Repaint) return;
            const float kitWidth = KitWidth;
            const float kitHeight = 1120;
            if (scale * kitWidth / kitWidth * kitHeight < 60) return;

            Color c = GUI.color;
            Vector2 size = new(kitWidth * scale, kitHeight * scale);
            // The height requested is in real screen pixels, taking the GUI matrix's vertical
            // scale into account, so the canvas resolution follows the actual on-screen size.
            Texture t = BlackTyrantStormCanvas.Get(side, size.y * Mathf.Abs(GUI.matrix.m11));
            if (t == null) return;
            GUI.color = new Color(1, 1, 1, c.a);
            GUI.DrawTexture(new Rect(origin, size), t, ScaleMode.StretchToFill, true);
            GUI.color = c;
        }
    }

    /// <summary>
    /// Renders the storm's bolts into a render texture through GL once a frame, for the
    /// GUI to draw as a single texture.
    /// </summary>
    public sealed class BlackTyrantStormCanvas : MonoBehaviour
    {
        static BlackTyrantStormCanvas _driver;

        static Material _material;
        static Material Material
        {
            get
            {
                if (_material != null) return _material;
                return _material
                    = Resources.Load<Shader>("Shaders/StormCanvas") is Shader s && s.isSupported
                    ? new Material(s)
                    {
                        name = "Black Tyrant storm canvas",
                        mainTexture = BlackTyrantStorm.Soft,
                        hideFlags = HideFlags.HideAndDontSave,
                    }
                    : null;
            }
        }

        /// <summary>
        /// Two slots, one for the front and one for the side view. A target follows the
        /// largest height asked for since its last render.
        /// </summary>
        sealed class Slot
        {
            public RenderTexture Texture, Draw;
            public int Asked = -1000;
            public float Largest, Smallest = float.MaxValue;
            /// <summary>The height the targets were made at.</summary>
            public float Height;
        }
        static readonly Slot[] Slots = { new Slot(), new Slot() };

        /// <summary>Returns the storm texture for a view, or null until it has been rendered.
        /// A slot not asked for in 180 frames is freed.</summary>
        public static Texture Get(bool side, float screenHeight)
        {
            // The driver object is created lazily and kept across scene loads, so LateUpdate runs
            // for as long as any view keeps asking.
            if (_driver == null)
            {
                var go = new GameObject("Black Tyrant storm canvas") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                _driver = go.AddComponent<BlackTyrantStormCanvas>();
            }
            Slot slot = Slots[side ? 1 : 0];
            slot.Asked = Time.frameCount;
            slot.Smallest = Mathf.Min(slot.Smallest, screenHeight);
            slot.Largest = Mathf.Max(slot.Largest, screenHeight);
            // A texture is returned only once it exists and is created on the GPU; the first
            // frames yield null and nothing is drawn.
            return slot.Texture != null && slot.Texture.IsCreated() ? slot.Texture : null;
        }

        void LateUpdate()
        {
            for (int i = 0; i < Slots.Length; i++)
            {
                Slot slot = Slots[i];
                // A slot unused for over 180 frames gives up its render textures; one asked for
                // within 2 frames keeps rendering, and between the two it is kept but not redrawn.
                if (Time.frameCount - slot.Asked > 180) Free(slot);
                else if (Time.frameCount - slot.Asked <= 2 && Material != null) Render(slot, i == 1);
            }
        }

        /// <summary>
        /// Draws the bolts into the slot's draw target, then blits them into its texture
        /// through the material's second pass. Targets are remade when the asked height
        /// moves by more than a quarter.
        /// </summary>
        static void Render(Slot slot, bool side)
        {
            // Height is rounded to steps of 64 and kept between 256 and 1024; for example, a
            // request of 700 becomes 704.
            float height = Mathf.Clamp(Mathf.Round(slot.Largest / 64f) * 64f, 256, 1024);
            // The targets are rebuilt only when the height moves by more than a quarter, so small
            // resizes do not reallocate each frame.
            if (slot.Texture == null || Mathf.Abs(height - slot.Height) > slot.Height * 0.25f)
            {
                Free(slot);
                slot.Height = height;
                // Width from the kit's own 800x1120 ratio.
                int h = (int)height, w = Mathf.RoundToInt(h * 800f / 1120f);
                slot.Texture = Make(w, h, side ? "side" : "front");
                slot.Draw = Make(w, h, side ? "side draw" : "front draw");
            }
            RenderTexture target = slot.Draw;
            var stage = new GlSink
            {
                Scale = target.height / 1120f,
                Pixel = target.height / Mathf.Max(32f, slot.Smallest),
            };
            // The range is reset after each render, so it covers only requests made since then.
            slot.Smallest = float.MaxValue;
            slot.Largest = 0f;

            // The previous active target is restored at the end, so rendering into the canvas does
            // not disturb later drawing.
            RenderTexture old = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(false, true, new Color(0, 0, 0, 0));
            GL.PushMatrix();
            GL.LoadPixelMatrix(0, target.width, target.height, 0);
            Material.SetPass(0);
            GL.Begin(GL.QUADS);
            var detail = BlackTyrantStorm.Detail.Full;
            // The white core is left out when its 3.5-unit width would come under 0.9 target
            // pixels at the base scale.
            detail.Hot = stage.Scale * 3f >= 0.9f;
            BlackTyrantStorm.Build(ref stage, side ? BlackTyrantStorm.Side : BlackTyrantStorm.Front, BlackTyrantStorm.MenuClock, detail);
            GL.End();
            GL.PopMatrix();
            Graphics.Blit(target, slot.Texture, Material, 1);
            // The material's main texture is set back to the soft disc, since the blit may have
            // replaced it with its source.
            Material.mainTexture = BlackTyrantStorm.Soft;
            RenderTexture.active = old;
        }

        static RenderTexture Make(int w, int h, string name)
        {
            var t = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
            {
                name = "Black Tyrant storm " + name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            t.Create();
            return t;
        }

        static void Free(Slot slot)
        {
            // Release frees the GPU memory and Destroy removes the object; both textures of a slot
            // are always freed together.
            foreach (RenderTexture t in new[] { slot.Texture, slot.Draw })
                if (t != null) { t.Release(); Destroy(t); }
            slot.Texture = slot.Draw = null;
        }

        /// <summary>
        /// Emits lines and dots as GL quads in target pixels; `Scale` turns kit units into
        /// pixels and `Pixel` turns a screen pixel into target pixels.
        /// </summary>
        struct GlSink : BlackTyrantStorm.ISink
        {
            public float Scale;
            public float Pixel;

            public void Line(Vector2 a, Vector2 b, float width, float minPixels, Color color)
            {
                // Nearly invisible strokes and zero-length segments emit no quad, so no vertices
                // are spent on them.
                if (color.a <= 0.004f) return;
                Vector2 from = a * Scale, to = b * Scale;
                Vector2 along = to - from;
                float length = along.magnitude;
                if (length < 0.01f) return;
                float w = Mathf.Max(width * Scale, minPixels * Pixel);
                Vector2 dir = along / length;
                Vector2 side = new Vector2(-dir.y, dir.x) * (w * 0.5f);
                // Stretch both ends a little so joints overlap.
                Vector2 cap = dir * (w * 0.35f);
                from -= cap;
                to += cap;
                GL.Color(color);
                // U stays at 0.5 while V runs across the width, so the line samples one column of
                // the soft disc and fades at both edges.
                GL.TexCoord2(0.5f, 0f);
                GL.Vertex3(from.x - side.x, from.y - side.y, 0f);
                GL.TexCoord2(0.5f, 1f);
                GL.Vertex3(from.x + side.x, from.y + side.y, 0f);
                GL.TexCoord2(0.5f, 1f);
                GL.Vertex3(to.x + side.x, to.y + side.y, 0f);
                GL.TexCoord2(0.5f, 0f);
                GL.Vertex3(to.x - side.x, to.y - side.y, 0f);
            }

            public void Dot(Vector2 at, float size, float minPixels, Color color)
            {
                if (color.a <= 0.004f) return;
                Vector2 p = at * Scale;
                float half = Mathf.Max(size * Scale, minPixels * Pixel) * 0.5f;
                GL.Color(color);
                GL.TexCoord2(0f, 0f);
                GL.Vertex3(p.x - half, p.y - half, 0f);
                GL.TexCoord2(0f, 1f);
                GL.Vertex3(p.x - half, p.y + half, 0f);
                GL.TexCoord2(1f, 1f);
                GL.Vertex3(p.x + half, p.y + half, 0f);
                GL.TexCoord2(1f, 0f);
                GL.Vertex3(p.x + half, p.y - half, 0f);
            }
        }
    }
}
