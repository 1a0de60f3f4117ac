using System;
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
    }

    /// <summary>
    /// One color per roster tank, so each class is recognizable by a single hue.
    /// </summary>
    public static class ClassColors
    {
        /// <summary>
        /// Unknown, null or empty ids fall through to the default orange, so a new roster tank
        /// shows orange until it gets its own case.
        /// </summary>
        public static UnityEngine.Color Of(string tankId)
        {
            switch (tankId)
            {
                case "bulwark": return new UnityEngine.Color(0.55f, 0.75f, 1.0f);  // durable shield blue
                case "hammer": return new UnityEngine.Color(1.0f, 0.55f, 0.25f);  // burly brick orange
                case "viper": return new UnityEngine.Color(0.55f, 1.0f, 0.30f);  // skittery toxin green
                case "hawk": return new UnityEngine.Color(1.0f, 0.85f, 0.30f);  // fast precise gold
                case "rattle": return new UnityEngine.Color(1.0f, 0.35f, 0.20f);  // war-drum red
                case "tempest": return new UnityEngine.Color(0.45f, 0.75f, 1.0f);  // tempest chain blue
                case "mole": return new UnityEngine.Color(0.80f, 0.60f, 0.35f);  // digger tan
                case "anchor": return new UnityEngine.Color(0.40f, 1.0f, 0.60f);  // jade sustain
                default: return new UnityEngine.Color(1.0f, 0.6f, 0.15f);  // signature orange
            }
        }
    }

    /// <summary>Plays effect clips from the effect packs, one SpriteRenderer child of the parent transform per
    /// on-screen effect. Loops persist per key across frames.</summary>
    public sealed class ClassFxView
    {
        public const int GroundOrder = 9;
        public const int OverTanks = 150;
        public const int OnTop = 170;

        /// <summary>
        /// Shared by every view and built lazily on the first Get; null means the packs must be
        /// read again.
        /// </summary>
        private static Dictionary<string, Clip> _clips;

        /// <summary>
        /// Created once on first use and shared by all views; it stays null while the shader asset
        /// is missing.
        /// </summary>
        private static UnityEngine.Material _additive;
        private readonly List<Piece> _pieces = new List<Piece>();
        /// <summary>
        /// Keyed by the caller's key, not the clip id, so two loops of one clip can run side by
        /// side under different keys.
        /// </summary>
        private readonly Dictionary<string, Piece> _loops = new Dictionary<string, Piece>();
        /// <summary>
        /// Keys refreshed by Loop since the last Update; a loop whose key is missing here is
        /// dropped at the next Update.
        /// </summary>
        private readonly HashSet<string> _wanted = new HashSet<string>();
        private readonly Transform _parent;
        /// <summary>The arena-space width of one tank — effect widths are given in multiples of it.</summary>
        public const float TankWidth = 24f;

        public ClassFxView(Transform parent)
        {
            _parent = parent;
        }

        /// <summary>Every effect pack, read in order; the specials pack has a lighter twin below the default quality.</summary>
        private static string[] Packs
        {
            get
            {
                return new[]
                {
                    "Fx/ClassV2/classfx",
                    "Fx/Juice/juicefx",
                    "Fx/World/worldfx",
                    GraphicsQuality.AtLeast(GraphicsQuality.Medium) ? "Fx/Specials/specialsfx" : "Fx/Specials/specialsfx_laag",
                };
            }
        }

        /// <summary>
        /// The handler is attached once per domain, so a quality switch empties the cache for every
        /// view at once.
        /// </summary>
        static ClassFxView()
        {
            // Cached clips are dropped on a quality change, so the packs are read again.
            GraphicsQuality.Changed += () => _clips = null;
        }

        private static Clip Get(string id)
        {
            // Packs are read in order and a later pack's clip replaces an earlier one with the
            // same id.
            if (_clips == null)
            {
                _clips = new Dictionary<string, Clip>();
                foreach (var pack in Packs)
                {
                    var asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>(pack);
                    // A missing pack asset or bad JSON gives no clips from that pack rather than
                    // an exception.
                    var doc = asset != null ? UnityEngine.JsonUtility.FromJson<Root>(asset.text) : null;
                    foreach (var d in doc?.effecten ?? new FxDef[0])
                    {
                        // Any pivot that is not exactly two numbers falls back to the sprite
                        // centre.
                        var pivot = d.pivot01 != null && d.pivot01.Length == 2 ? new UnityEngine.Vector2(d.pivot01[0], d.pivot01[1]) : new UnityEngine.Vector2(0.5f, 0.5f);
                        // One Sprite per frame, each from its OWN Texture2D. A missing file is a skipped frame (the clip shortens).
                        var sprites = new List<UnityEngine.Sprite>();
                        foreach (var rel in d.frames ?? new string[0])
                        {
                            var tex = UnityEngine.Resources.Load<UnityEngine.Texture2D>(rel);
                            if (tex != null) sprites.Add(UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), pivot, 100f));
                        }
                        // A clip with no loadable frame is never stored, so Get returns null for
                        // it and Play skips it silently.
                        if (sprites.Count > 0)
                            _clips[d.id] = new Clip
                            {
                                Frames = sprites.ToArray(),
                                Fps = UnityEngine.Mathf.Max(1f, d.fps),
                                Loop = d.loop,
                                Width = d.pixels != null && d.pixels.Length > 0 ? d.pixels[0] : sprites[0].rect.width,
                                Boog = d.boog,
                                Tekenbreedte = d.tekenbreedte,
                                Id = d.id,
                                Glow = GlowFrames(d, pivot, sprites.Count),
                            };
                    }
                }
            }
            return _clips.TryGetValue(id, out var c) ? c : null;
        }

        // The glow roll behind a pack frame: each frame's "frame_gloed_" sibling, resolved by name beside the base
        // frame and only when EVERY frame has its own, in order. Null means this clip has no glow.
        private static UnityEngine.Sprite[] GlowFrames(FxDef def, UnityEngine.Vector2 pivot, int count)
        {
            // Skipped base frames make the counts differ, and then the glow is left off rather
            // than run out of step with the body.
            if (def.frames == null || def.frames.Length != count) return null;
            var roll = new UnityEngine.Sprite[count];
            for (int f = 0; f < count; f++)
            {
                var rel = def.frames[f];
                int slash = rel.LastIndexOf('/');
                // Only the file name is renamed, so a folder named "frame_" in the path stays as
                // it is; a name without "frame_" gives the same path and no glow.
                var glowRel = rel.Substring(0, slash + 1) + rel.Substring(slash + 1).Replace("frame_", "frame_gloed_");
                var tex = glowRel != rel ? UnityEngine.Resources.Load<UnityEngine.Texture2D>(glowRel) : null;
                if (tex == null) return null;
                // Half the pixels per unit draws the glow texture at twice the size, e.g. a 64 px
                // glow spans 1.28 units instead of 0.64.
                roll[f] = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), pivot, 100f / UNITY_GLOW_CROP);
            }
            return roll;
        }
        private const float UNITY_GLOW_CROP = 2f;

        /// <summary>The additive glow material — null when the shader is missing, and the glow is then not drawn.</summary>
        private static UnityEngine.Material Additive
        {
            get
            {
                if (_additive == null)
                {
                    var sh = UnityEngine.Resources.Load<UnityEngine.Shader>("Shaders/SpriteAdditive");
                    _additive = sh != null ? new UnityEngine.Material(sh) { name = "ClassFx glow" } : null;
                }
                return _additive;
            }
        }

        private UnityEngine.SpriteRenderer NewRenderer(int order)
        {
            // Every piece's renderer is a child of the parent transform.
            var go = new GameObject("ClassFx");
            go.transform.SetParent(_parent, false);
            var sr = go.AddComponent<UnityEngine.SpriteRenderer>();
            sr.sortingOrder = order;
            return sr;
        }
        public void Play(string id, UnityEngine.Vector2 at, float width, int order = OverTanks)
        {
            Play(id, at, width, UnityEngine.Color.white, order);
        }
        public void Play(string id, UnityEngine.Vector2 at, float width, UnityEngine.Color tint, int order, float turn = 0f, float life = 0f)
        {
            var clip = Get(id);
            // A zero or negative width would give a zero or flipped scale, so such calls draw
            // nothing.
            if (clip == null || width <= 0f) return;
            _pieces.Add(new Piece { Sprite = NewRenderer(order), Clip = clip, At = at, Width = width, Tint = tint, Turn = turn, Life = life });
        }

        /// <summary>True when a pack carries the clip.</summary>
        public static bool Has(string id)
        {
            return Get(id) != null;
        }

        /// <summary>A chain bolt from a to b: the chain clip of the closest length class, stretched along its line,
        /// with the hit art at both ends. False when there is nothing to draw.</summary>
        public bool Bolt(UnityEngine.Vector2 a, UnityEngine.Vector2 b, int order = OverTanks)
        {
            var len = (b - a).magnitude;
            // Below one unit the log ratio and the stretch lose meaning, so very short bolts are
            // not drawn.
            if (len < 1f) return false;
            Clip best = null;
            float bestDiff = float.MaxValue;
            foreach (var id in new[] { "volt_chain_kort", "volt_chain_mid", "volt_chain_lang" })
            {
                var clip = Get(id);
                // Chain clips without a positive Boog cannot be stretched against and would make
                // the log undefined.
                if (clip == null || clip.Boog <= 0f) continue;
                // Closest length CLASS in log-space — 2x off either way counts the same.
                var diff = UnityEngine.Mathf.Abs(UnityEngine.Mathf.Log(len / clip.Boog));
                if (diff < bestDiff) { best = clip; bestDiff = diff; }
            }
            if (best == null) return false;
            var turn = UnityEngine.Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            // The bolt sprite sits at a and is turned toward b; a pivot at the left edge in the
            // pack keeps it spanning a to b.
            _pieces.Add(new Piece { Sprite = NewRenderer(order), Clip = best, At = a, Width = best.Tekenbreedte, Turn = turn, StretchX = len / best.Boog });
            // The hit art is sorted one step above the bolt, larger at the target end than at the
            // source.
            Play("volt_chain_hit", b, TankWidth * 1.2f, order + 1);
            Play("volt_chain_hit", a, TankWidth * 0.8f, order + 1);
            return true;
        }

        /// <summary>An orb flies from the start to the followed point over 0.5 s, then plays the shield gain there.</summary>
        public void Orb(UnityEngine.Vector2 from, Func<UnityEngine.Vector2?> to, float width)
        {
            var orb = Get("bastion_shield_orb");
            if (orb == null) return;
            _pieces.Add(new Piece { Sprite = NewRenderer(OverTanks), Clip = orb, From = from, Follow = to,
                Width = TankWidth * 0.8f, Flight = 0.5f, Then = "bastion_shield_gain", ThenWidth = width });
        }

        /// <summary>Hold a looping effect on the battle until released — positioned each frame by the delegate.</summary>
        public void Loop(string key, string id, Func<UnityEngine.Vector2?> follow, float width, float alpha = 1f, int order = OverTanks)
        {
            Loop(key, id, follow, width, UnityEngine.Color.white, alpha, order);
        }
        public void Loop(string key, string id, Func<UnityEngine.Vector2?> follow, float width, UnityEngine.Color tint, float alpha = 1f, int order = OverTanks, float startAge = 0f)
        {
            // An existing loop keeps its first clip, follow, width and order; only alpha and tint
            // are refreshed each call.
            if (!_loops.TryGetValue(key, out var p))
            {
                var clip = Get(id);
                if (clip == null) return;
                p = new Piece { Sprite = NewRenderer(order), Clip = clip, Follow = follow, Width = width, Age = startAge };
                _loops[key] = p;
            }
            p.Alpha = alpha;
            p.Tint = tint;
            _wanted.Add(key);
        }

        /// <summary>One frame.</summary>
        public void Update(float dt)
        {
            // Walks backwards so RemoveAt leaves the indices still to visit unchanged.
            for (int i = _pieces.Count - 1; i >= 0; i--)
            {
                var p = _pieces[i];
                p.Age += dt;
                if (p.Flight > 0f)
                {
                    var target = p.Follow?.Invoke();
                    // A target that vanishes mid-flight ends the orb at once and its follow-up
                    // effect never plays.
                    if (target == null)
                    {
                        Remove(p);
                        _pieces.RemoveAt(i);
                        continue;
                    }
                    var t = UnityEngine.Mathf.Clamp01(p.Age / p.Flight);
                    // The ball flies an ARC, not a straight line: a sine lift over the straight path.
                    var pos = UnityEngine.Vector2.Lerp(p.From, target.Value, t) + UnityEngine.Vector2.up * (UnityEngine.Mathf.Sin(t * Mathf.PI) * TankWidth * 1.5f);
                    Draw(p, pos);
                    if (t >= 1f)
                    {
                        if (p.Then != null) Play(p.Then, target.Value, p.ThenWidth, OverTanks);
                        Remove(p);
                        _pieces.RemoveAt(i);
                    }
                    continue;
                }
                var frame = (int)(p.Age * p.Clip.Fps);
                if (p.Life > 0f)
                {
                    // A piece with a life: alpha falls over its last second.
                    if (p.Age >= p.Life) { Remove(p); _pieces.RemoveAt(i); continue; }
                    // Example: with Life 3 the alpha stays 1 until age 2, then falls to 0 at age
                    // 3.
                    p.Alpha = UnityEngine.Mathf.Clamp01(p.Life - p.Age);
                    Draw(p, p.At);
                }
                else if (frame >= p.Clip.Frames.Length)
                {
                    Remove(p);
                    _pieces.RemoveAt(i);
                }
                else Draw(p, p.At);
            }
            var gone = new List<string>();
            foreach (var kv in _loops)
            {
                // Loops not re-requested since the last Update, or whose follow returns null, are
                // destroyed this frame.
                var target = _wanted.Contains(kv.Key) ? kv.Value.Follow?.Invoke() : null;
                if (target == null) { Remove(kv.Value); gone.Add(kv.Key); continue; }
                kv.Value.Age += dt;
                Draw(kv.Value, target.Value);
            }
            foreach (var key in gone) _loops.Remove(key);
            // Cleared after every Update, so callers must call Loop again each frame to keep a
            // loop alive.
            _wanted.Clear();
        }

        // One writer for every clip on the screen; the turn rides the transform's rotation.
        private static void Draw(Piece p, UnityEngine.Vector2 at)
        {
            var frames = p.Clip.Frames;
            // Loops and pieces with a life cycle their frames; the rest stop at the last frame.
            int frame = p.Clip.Loop || p.Life > 0f ? (int)(p.Age * p.Clip.Fps) % frames.Length : UnityEngine.Mathf.Min(frames.Length - 1, (int)(p.Age * p.Clip.Fps));
            p.Sprite.sprite = frames[frame];
            p.Sprite.color = new UnityEngine.Color(p.Tint.r, p.Tint.g, p.Tint.b, p.Tint.a * p.Alpha);
            p.Sprite.transform.rotation = UnityEngine.Quaternion.Euler(0f, 0f, p.Turn);
            // Width in arena units over the clip's source width at 100 pixels per unit.
            var scale = p.Width / (p.Clip.Width / 100f);
            p.Sprite.transform.position = new UnityEngine.Vector3(at.x, at.y, 0f);
            // StretchX lengthens a bolt WITHOUT touching its thickness.
            p.Sprite.transform.localScale = new UnityEngine.Vector3(scale * p.StretchX, scale, 1f);
            // The glow child is only created at Ultra quality and when the shader loaded; below
            // Ultra an existing child keeps its last frame.
            if (p.Clip.Glow != null && GraphicsQuality.AtLeast(GraphicsQuality.Ultra) && Additive != null)
            {
                // Created once, as a child of the body's renderer.
                if (p.Glow == null)
                {
                    var go = new GameObject("Glow");
                    go.transform.SetParent(p.Sprite.transform, false);
                    p.Glow = go.AddComponent<UnityEngine.SpriteRenderer>();
                    p.Glow.sharedMaterial = Additive;
                    p.Glow.sortingOrder = p.Sprite.sortingOrder + 1; // one step above the body
                }
                // The glow follows the body's frame.
                p.Glow.sprite = p.Clip.Glow[UnityEngine.Mathf.Min(frame, p.Clip.Glow.Length - 1)];
                // The glow copies the body's tint and alpha, so fading the body fades its glow
                // too.
                p.Glow.color = p.Sprite.color;
            }
            FxLight.Emit(p.Clip.Id, p.Age, at, p.Width, p.Turn, false, p.Tint, p.Alpha, LightPriority.Effect);
        }

        private static void Remove(Piece p)
        {
            // Destroying the body also destroys its glow child, so glows need no separate cleanup.
            if (p.Sprite != null) UnityEngine.Object.Destroy(p.Sprite.gameObject);
        }

        public void Clear()
        {
            foreach (var p in _pieces) Remove(p);
            _pieces.Clear();
            foreach (var p in _loops.Values) Remove(p);
            _loops.Clear();
            _wanted.Clear();
        }

        #pragma warning disable CS0649 // Filled by JsonUtility.
        [Serializable]
        private sealed class FxDef { public string id; public string[] frames; public float fps; public bool loop; public int[] pixels; public float[] pivot01; public float boog; public float tekenbreedte; }
        [Serializable]
        private sealed class Root { public FxDef[] effecten; }
        #pragma warning restore CS0649
        private sealed class Clip
        {
            public string Id;
            // One Sprite per frame, each from its own Texture2D — never sub-rects of a shared sheet texture (see Get()).
            public UnityEngine.Sprite[] Frames;
            /// <summary>The glow roll, parallel to <see cref="Frames"/> — or null when the clip has none.</summary>
            public UnityEngine.Sprite[] Glow;
            public float Fps;
            public bool Loop;
            public float Width;
            // Chain clips: the length the sprite is stretched against.
            public float Boog;
            public float Tekenbreedte;
        }
        private sealed class Piece
        {
            public UnityEngine.SpriteRenderer Sprite;
            /// <summary>The glow child, created on the first draw when the clip has a glow roll.</summary>
            public UnityEngine.SpriteRenderer Glow;
            public Clip Clip;
            public float Age;
            public float Width;
            public Func<UnityEngine.Vector2?> Follow;
            public UnityEngine.Vector2 At;
            public float Turn;
            /// <summary>One-shot clip life in seconds; 0 = play clip once.</summary>
            public float Life;
            // Flight: ride from From to Follow's point over this many seconds, then play Then there.
            public UnityEngine.Vector2 From;
            public float Flight;
            public string Then;
            public float ThenWidth;
            public float Alpha = 1f;
            public UnityEngine.Color Tint = UnityEngine.Color.white;
            public float StretchX = 1f;
        }
    }
}
