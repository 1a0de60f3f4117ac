using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;
using UnityEngine.Rendering;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// GPU lighting for the open field. Before the world camera draws, the
    /// luminous spots added this frame are splatted into a small low-resolution
    /// target, together with an optional world-aligned static bake. Lit
    /// materials sample that target through <c>_TTLightTex</c>.
    ///
    /// The budget is enforced here: the strongest <see cref="Cap"/> spots make
    /// the cut and the rest are dropped for that frame, counted in
    /// <see cref="Dropped"/>.
    ///
    /// Below the required graphics quality nothing is drawn and the queued
    /// spots are discarded.
    /// </summary>
    public sealed class LightBuffer
    {
        private static LightBuffer _instance;

        public static LightBuffer Instance => _instance;

        /// <summary>How many spots were dropped last frame for exceeding
        /// <see cref="Cap"/>.</summary>
        public int Dropped { get; private set; }

        public static int Cap => GraphicsQuality.AtLeast(3) ? 96 : 64;

        // Pooled in priority tiers and chosen WITHOUT the rest being sorted: a
        // busy frame costs one pass per tier plus a sort of only the tier that
        // does not fit.
        private readonly List<Spot>[] _byPriority =
        {
            new List<Spot>(64), new List<Spot>(32), new List<Spot>(64)
        };

        private readonly List<Spot> _spots = new List<Spot>(96);
        /// <summary>Optional world-aligned bake, drawn into the buffer beneath
        /// the spots and never counted against <see cref="Cap"/>.</summary>
        private Texture2D _static;
        private Mesh _staticQuad;
        private readonly Material _staticMat;

        public float Gain = 1.0f;

        /// <summary>Separate from <see cref="Gain"/>: how strongly the static
        /// bake lights its surroundings.</summary>
        public float StaticGain = 1.5f;

        private readonly Camera _camera;
        private readonly CommandBuffer _cmd = new CommandBuffer { name = "TT light buffer" };

        private readonly Mesh _mesh;
        private readonly Material _splat;
        private readonly List<Vector3> _v = new List<Vector3>(4 * 96);
        private readonly List<Vector2> _uv = new List<Vector2>(4 * 96);
        private readonly List<Color> _c = new List<Color>(4 * 96);
        private readonly List<int> _i = new List<int>(6 * 96);

        private RenderTexture _rt;
        private int _div;
        private bool _hdr;

        public static readonly int LightTex = Shader.PropertyToID("_TTLightTex");
        private static readonly int LightRect = Shader.PropertyToID("_TTLightRect");
        private static readonly int LightTexel = Shader.PropertyToID("_TTLightTexel");
        private static readonly int LightGain = Shader.PropertyToID("_TTLightGain");
        private static readonly int LightEncode = Shader.PropertyToID("_TTLightEncode");

        private static readonly System.Comparison<Spot> Strongest =
            (a, b) => b.Weight.CompareTo(a.Weight);

        private struct Spot
        {
            public Vector2 Pos;
            public float Radius;
            public Color Color; // emissive color x intensity, linear
            public Vector2 Stretch;
            public float Weight; // what makes it bright on the ground
        }

        public LightBuffer(Camera camera)
        {
            _camera = camera;
            // The last LightBuffer built takes over Instance.
            _instance = this;
            _mesh = new Mesh { name = "TT light spots" };
            _mesh.MarkDynamic();
            _splat = new Material(Resources.Load<Shader>("Shaders/TTLightSplat"));
            _staticMat = new Material(Resources.Load<Shader>("Shaders/TTLightStatic"));
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        }

        public void Dispose()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            if (_rt != null) _rt.Release();
            Object.Destroy(_mesh);
            // The instance is cleared only if it is still this object; a newer LightBuffer that
            // has taken over stays registered.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        /// <summary>A world-aligned texture spanning the field, drawn into the
        /// light buffer every frame as one quad. Null turns the static path off.
        /// </summary>
        public void SetStatic(Texture2D tex, float worldWidth, float worldHeight)
        {
            _static = tex;
            if (tex == null) return;
            // Each call with a texture builds a new quad from the world origin to width × height,
            // so the bake lines up with world coordinates that start at 0.
            _staticQuad = new Mesh();
            _staticQuad.SetVertices(new List<Vector3>
            {
                new Vector3(0, 0), new Vector3(worldWidth, 0),
                new Vector3(worldWidth, worldHeight), new Vector3(0, worldHeight),
            });
            _staticQuad.SetUVs(0, new List<Vector2>
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1),
            });
            _staticQuad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            _staticMat.mainTexture = tex;
        }

        /// <param name="stretch">Ellipse axes relative to <paramref name="radius"/>.</param>
        public void Add(Vector2 pos, float radius, Color color, float intensity, Vector2? stretch = null,
                        LightPriority priority = LightPriority.Effect)
        {
            // Below quality 2 the spot is refused here as well, so nothing piles up in the tiers
            // while the buffer is not being drawn.
            if (!GraphicsQuality.AtLeast(2)) return;
            // Very faint spots and spots with no reach are refused before they are queued, so they
            // are never weighed and never counted in Dropped.
            if (intensity <= 0.002f || radius <= 0f) return;
            var s = stretch ?? Vector2.one;
            var c = color * intensity;
            // The priority value is used straight as an index into the three tiers, so it must
            // stay in the range 0..2.
            _byPriority[(int)priority].Add(new Spot
            {
                Pos = pos, Radius = radius, Color = c, Stretch = s,
                // Brightness that REACHES the ground is strength, reach, and the
                // squares the ellipse adds. Ordered by how much it will brighten
                // the ground, not by who emitted it.
                Weight = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * radius * radius * s.x * s.y
            });
        }

        /// <summary>
        /// Keep the strongest <see cref="Cap"/> spots, tier by tier. A tier that
        /// fits in the room left goes in whole and unsorted; only a tier that
        /// does not fit pays for a sort, and its weakest spots are dropped.
        /// </summary>
        private void SelectSpots()
        {
            _spots.Clear();
            int room = Cap;
            int dropped = 0;
            foreach (var tier in _byPriority)
            {
                // A tier that fits is copied in its emission order and never sorted, so the
                // weights only matter inside the one tier that overflows.
                if (tier.Count <= room)
                    _spots.AddRange(tier);
                else
                {
                    // Strongest compares b against a, so the order is descending and the first
                    // room entries are the heaviest; spots with equal weight have no set order.
                    tier.Sort(Strongest);
                    for (int k = 0; k < room; k++) _spots.Add(tier[k]);
                    dropped += tier.Count - room;
                }
                // Once the spots already kept reach Cap, room is clamped to 0, so every later tier
                // takes the sort branch, keeps nothing and counts all its spots as dropped.
                // Example at Cap 64: tiers of 40, 30 and 10 keep 40, then the 24 strongest of the
                // second, then none of the third; 6 + 10 = 16 dropped.
                room = Mathf.Max(0, Cap - _spots.Count);
                // The tiers are cleared here every frame, whether or not a spot made the cut, so
                // nothing carries over into the next frame.
                tier.Clear();
            }
            Dropped = dropped;
        }

        private void OnBeginCamera(ScriptableRenderContext context, Camera cam)
        {
            // Only the world camera passed to the constructor fills the buffer; every other
            // camera's callback returns at once.
            if (cam != _camera) return;
            if (!GraphicsQuality.AtLeast(2))
            {
                // The queues are emptied even when nothing is drawn, so they do not grow while
                // quality is low.
                foreach (var t in _byPriority) t.Clear();
                _spots.Clear();
                return;
            }
            EnsureTarget();

            // The receiver side always needs the buffer's footprint and a texel to
            // step by — the static bake samples it even with no point spots alive.
            float h = cam.orthographicSize * 2f, w = h * cam.aspect;
            var at = cam.transform.position;
            // The rect holds the view's bottom-left world corner and the inverse of its size, so a
            // receiver maps world xy to buffer uv as (p - corner) × inverse. Example: a camera at
            // (10, 5) with orthographicSize 5 and aspect 2 gives corner (0, 0) and scale (1/20,
            // 1/10).
            var rect = new Vector4(at.x - w / 2f, at.y - h / 2f, 1f / w, 1f / h);
            Shader.SetGlobalVector(LightRect, rect);
            Shader.SetGlobalVector(LightTexel, new Vector4(1f / _rt.width, 1f / _rt.height, 0, 0));
            Shader.SetGlobalFloat(LightGain, Gain);
            // FP16 stores values raw. RGB8 maps to 0..1, so the splat scale is
            // halved and the receiver is told to undo it — same math either way.
            float enc = _hdr ? 1f : 2f;
            Shader.SetGlobalFloat(LightEncode, enc);

            BuildMesh();
            _cmd.Clear();
            _cmd.SetRenderTarget(_rt);
            // Only color is cleared, to black, because the target has no depth buffer; black means
            // unlit wherever nothing is splatted.
            _cmd.ClearRenderTarget(false, true, Color.black);

            // World space straight onto the target, centred on the camera.
            var view = Matrix4x4.TRS(new Vector3(at.x, at.y, -10f), Quaternion.identity, new Vector3(1, 1, -1)).inverse;
            var proj = Matrix4x4.Ortho(-w / 2f, w / 2f, -h / 2f, h / 2f, 0.1f, 100f);
            // Without GetGPUProjectionMatrix the target would come out flipped on graphics APIs
            // that render textures upside down.
            _cmd.SetViewProjectionMatrices(view, GL.GetGPUProjectionMatrix(proj, true));
            // Halved for the 8-bit format, matching the encode above.
            _splat.SetFloat("_Scale", _hdr ? 1f : 0.5f);
            if (_static != null)
            {
                // The static bake is scaled by StaticGain and by the same halving as the spots, so
                // the receiver's encode factor undoes both alike.
                _staticMat.SetFloat("_Scale", StaticGain * (_hdr ? 1f : 0.5f));
                // The bake is queued before the spots so it lies beneath them. The static quad is
                // drawn whenever a texture is set, even on frames with no spots.
                _cmd.DrawMesh(_staticQuad, Matrix4x4.identity, _staticMat);
            }
            if (_spots.Count > 0) _cmd.DrawMesh(_mesh, Matrix4x4.identity, _splat);
            context.ExecuteCommandBuffer(_cmd);
            _cmd.Clear();

            // The global texture is bound only after the buffer has been filled, so lit materials
            // drawn by this camera read this frame's light.
            Shader.SetGlobalTexture(LightTex, _rt);
            // The spots are cleared after drawing; every spot has to be added again each frame to
            // stay lit.
            _spots.Clear();
        }

        private void EnsureTarget()
        {
            int div = 4;
            // At a quarter of the screen, a 1920×1080 screen gives a 480×270 target. Neither side
            // ever goes below 32 texels.
            int w = Mathf.Max(32, Screen.width / div), h = Mathf.Max(32, Screen.height / div);
            // The target is rebuilt only when the screen size changes, and that is also the only
            // time the HDR format is checked again.
            if (_rt != null && _rt.width == w && _rt.height == h && _div == div) return;
            if (_rt != null) _rt.Release();
            _div = div;
            _hdr = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);
            _rt = new RenderTexture(w, h, 0,
                _hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32)
            {
                name = "TT light buffer",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false
            };
            _rt.Create();
        }

        private void BuildMesh()
        {
            SelectSpots();
            _v.Clear(); _uv.Clear(); _c.Clear(); _i.Clear();
            foreach (var s in _spots)
            {
                float rx = s.Radius * s.Stretch.x, ry = s.Radius * s.Stretch.y;
                // b is the index of this spot's first vertex, so the two triangles always refer to
                // the spot's own four corners.
                int b = _v.Count;
                // The uv runs from -1 to +1 across the quad, so the splat shader can measure
                // distance from the centre of the ellipse.
                _v.Add(new Vector3(s.Pos.x - rx, s.Pos.y - ry)); _uv.Add(new Vector2(-1, -1));
                _v.Add(new Vector3(s.Pos.x + rx, s.Pos.y - ry)); _uv.Add(new Vector2(+1, -1));
                _v.Add(new Vector3(s.Pos.x + rx, s.Pos.y + ry)); _uv.Add(new Vector2(+1, +1));
                _v.Add(new Vector3(s.Pos.x - rx, s.Pos.y + ry)); _uv.Add(new Vector2(-1, +1));
                // Each corner gets the same emissive color, already multiplied by intensity in
                // Add.
                for (int k = 0; k < 4; k++) _c.Add(s.Color);
                _i.Add(b); _i.Add(b + 1); _i.Add(b + 2); _i.Add(b); _i.Add(b + 2); _i.Add(b + 3);
            }
            _mesh.Clear();
            _mesh.SetVertices(_v);
            _mesh.SetUVs(0, _uv);
            _mesh.SetColors(_c);
            _mesh.SetTriangles(_i, 0);
        }

        // ---- The lit-sprite material family -------------------------------

        private static readonly System.Collections.Generic.Dictionary<(int, bool, bool), Material> _lit = new();
        private static readonly System.Collections.Generic.Dictionary<int, Material> _gloss = new();

        // ---- Glossy paint ------------------------------------------------

        /// <summary>A shared lit material with a gloss band, one per band value.</summary>
        public static Material Gloss(int band)
        {
            // A cached material that Unity has destroyed compares equal to null, so it gets
            // rebuilt here instead of being returned.
            if (_gloss.TryGetValue(band, out var m) && m != null) return m;
            var shader = Resources.Load<Shader>("Shaders/SpriteLit");
            // Returns null when the shader is missing or unsupported; callers must handle null.
            if (shader == null || !shader.isSupported) return null;
            m = new Material(shader) { name = $"SpriteLit gloss {band}" };
            m.SetFloat("_LightReceive", 0.8f);
            m.SetFloat("_InkGuard", 1f);
            m.SetFloat("_GlossBand", band);
            // Example: band 2 gives a gloss width of 0.64.
            m.SetFloat("_GlossWidth", band * 0.32f);
            m.EnableKeyword("TT_RIM_ON");
            m.EnableKeyword("TT_GLOSS_ON");
            return _gloss[band] = m;
        }

        /// <summary>A shared sprite material lit by the light buffer, one per
        /// rounded <paramref name="receive"/>, rim and ink combination.</summary>
        public static Material Lit(float receive, bool rim, bool ink)
        {
            // receive is rounded to hundredths, so 0.501 and 0.499 share the material for key 50.
            var key = (Mathf.RoundToInt(receive * 100), rim, ink);
            if (_lit.TryGetValue(key, out var m) && m != null) return m;
            var shader = Resources.Load<Shader>("Shaders/SpriteLit");
            if (shader == null || !shader.isSupported) return null;
            m = new Material(shader) { name = $"SpriteLit {key.Item1}{(rim ? " rim" : "")}{(ink ? " ink" : "")}" };
            m.SetFloat("_LightReceive", receive);
            m.SetFloat("_InkGuard", ink ? 1f : 0f);
            // The rim term is a shader keyword, not a float.
            if (rim) m.EnableKeyword("TT_RIM_ON");
            return _lit[key] = m;
        }

        /// <summary>Whether the sprite has no material or one of Unity's default
        /// sprite materials, so it may be put onto a lit one; custom shaders keep
        /// their own.</summary>
        public static bool IsPlainSprite(SpriteRenderer sr)
        {
            var shared = sr.sharedMaterial;
            if (shared == null || shared.shader == null) return true;
            string n = shared.shader.name;
            // The URP default sprite shaders are matched by name suffix, so a prefix on the path
            // does not matter.
            return n == "Sprites/Default" || n.EndsWith("Sprite-Unlit-Default") || n.EndsWith("Sprite-Lit-Default");
        }

        /// <summary>How much of the buffer a sprite at this sorting order takes.</summary>
        public static float ReceiveForLayer(int order)
        {
            // The checks run in order, so every order of -40 or less gets no light, and any order
            // of 0 or more gets 0.75.
            if (order <= -40) return 0f;
            if (order <= -32) return 0.12f;
            if (order <= -28) return 0.08f;
            if (order <= -20) return 0.30f;
            if (order <= -10) return 0.50f;
            if (order < 0) return 0.55f;
            return 0.75f;
        }
    }

    /// <summary>
    /// Polls the server's health for a scheduled maintenance window and shows
    /// it: a line at the top of the menus, a small notice in battle, and a
    /// modal back-online screen while the server is away during the window.
    /// </summary>
    public sealed class MaintenanceNotice : MonoBehaviour
    {
        /// <summary>Unix seconds the window opens; 0 = nothing scheduled.</summary>
        public static long StartsAt { get; private set; }
        /// <summary>How long the window lasts, for the back-online screen.</summary>
        public static int Minutes { get; private set; }
        /// <summary>Server clock minus THIS machine's clock — a device three
        /// minutes fast must not tell its player they have seven left.</summary>
        private static long _offset;
        private static long _dismissedFor;
        private static bool _fake;

        /// <summary>
        /// Now is the server's time, counted by this device's clock and shifted by the last offset
        /// that was received.
        /// </summary>
        private static long Now => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + _offset;
        public static Maintenance.Phase Phase => Maintenance.PhaseAt(StartsAt, Minutes, Now);

        /// <summary>Where the server's health says to look.</summary>
        private static string HealthServer => GameSettings.ServerUrl;

        /// <summary>Adopt a schedule the server just announced. The clock offset
        /// arrives with it, or the countdown is wrong until the next poll.</summary>
        public static void Apply(long startsAt, int minutes, long serverNow)
        {
            // Once Fake has been called, schedules from the server are ignored for the rest of the
            // session.
            if (_fake) return;
            // A serverNow of 0 leaves the old offset in place.
            if (serverNow > 0) _offset = serverNow - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Underway is read before the schedule changes, so the test below sees the phase from
            // before this update.
            bool wasUnderway = Phase == Maintenance.Phase.Underway;
            // A start of 0 or less clears both the start and the minutes, so Minutes never stays
            // set without a window.
            StartsAt = startsAt > 0 ? startsAt : 0;
            Minutes = startsAt > 0 ? minutes : 0;
            // Maintenance is over: reconnect against the fresh schedule.
            if (wasUnderway && StartsAt == 0) OnlineHub.Reconnect();
        }

        /// <summary>For tests: a schedule set locally, without polling, so the
        /// banner and the back-online screen can be walked through on every
        /// phase.</summary>
        internal static void Fake(long inSeconds, int minutes, bool serverAway)
        {
            _fake = true;
            _offset = 0;
            StartsAt = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + inSeconds;
            Minutes = minutes;
            // serverAway sets _serverUp directly; the polling loop does not overwrite it while
            // _fake is set.
            _serverUp = !serverAway;
            _dismissedFor = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            var go = new GameObject(nameof(MaintenanceNotice));
            DontDestroyOnLoad(go);
            go.AddComponent<MaintenanceNotice>();
        }

        private static readonly Color Amber = new Color32(255, 196, 64, 255);
        private static readonly Color Ink = new Color32(38, 26, 12, 255);
        private static readonly Color Alarm = new Color32(255, 112, 72, 255);

        private System.Collections.IEnumerator Start()
        {
            // Give the game's own server probe up to 20 seconds first.
            for (int i = 0; i < 20 && !GameServer.Probed; i++)
                yield return new WaitForSecondsRealtime(1f);
            while (true)
            {
                if (!_fake)
                {
                    string server = HealthServer;
                    using var request = UnityEngine.Networking.UnityWebRequest.Get(server.TrimEnd('/') + "/api/health");
                    request.timeout = 6;
                    yield return request.SendWebRequest();
                    Health health = null;
                    if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        // A body that cannot be parsed leaves health null, which counts as the
                        // server being down.
                        try { health = JsonUtility.FromJson<Health>(request.downloadHandler.text); }
                        catch (System.Exception) { }
                    }
                    _serverUp = health != null && health.ok;
                    // The schedule is applied only when the server answers ok. A failed poll keeps
                    // the old window, so Away can turn true.
                    if (_serverUp) Apply(health.maintenance?.startsAt ?? 0, health.maintenance?.minutes ?? 0, health.now);
                }

                var phase = Phase;
                // Polls every 5 s while maintenance is underway, every 2 min when nothing is
                // scheduled, and every 30 s otherwise.
                yield return new WaitForSecondsRealtime(phase == Maintenance.Phase.Underway ? 5f
                                         : phase == Maintenance.Phase.None ? 120f : 30f);
            }
        }

        // ---- The in-game line -------------------------------------------

        private static string LocalTime => System.DateTimeOffset.FromUnixTimeSeconds(StartsAt).ToLocalTime().ToString("HH:mm");
        private static string Left => Maintenance.Countdown(StartsAt - Now);

        private static string LineText(bool shortForm)
        {
            switch (Phase)
            {
                case Maintenance.Phase.Closing:
                    return shortForm ? GameText.Get("maint.banner_short", LocalTime, Left) : GameText.Get("maint.banner_closing", LocalTime, Left);
                case Maintenance.Phase.Underway: return GameText.Get("maint.banner_underway");
                default:
                    return shortForm ? GameText.Get("maint.banner_short", LocalTime, Left) : GameText.Get("maint.banner", LocalTime, Left, Minutes);
            }
        }

        /// <summary>
        /// The notice as a line of its own near the top of the screen, centred
        /// between <paramref name="left"/> and <paramref name="right"/>. Only
        /// while a window is actually set.
        /// </summary>
        /// <param name="y">Top edge of the line.</param>
        /// <returns>Whether the line was drawn.</returns>
        public static bool DrawTopLine(float w, float y, float left, float right)
        {
            if (Phase == Maintenance.Phase.None) return false;
            var style = UiKit.TextStyle(13, TextAnchor.MiddleCenter, UiKit.Body);
            // Two sizes of one sentence, never a cut one: a phone carries the
            // short form rather than a clipped one.
            string text = LineText(false);
            // The 44 px covers the space for the pip and the padding around the text.
            float width = style.CalcSize(new GUIContent(text)).x + 44f;
            if (width > right - left)
            {
                text = LineText(true);
                width = style.CalcSize(new GUIContent(text)).x + 44f;
            }
            // Even the short form is cut down to the space available. The clamp then keeps the
            // line inside left..right and, where it can, centres it on the screen.
            width = Mathf.Min(width, right - left);
            float x = Mathf.Clamp(w / 2f - width / 2f, left, right - width);
            var rect = new Rect(x, y, width, 18f);

            // Steady amber while the window is still ahead, a pulse from then on.
            var tint = Phase != Maintenance.Phase.Announced
                ? Color.Lerp(Amber, Alarm, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f))
                : Amber;
            // The background and pip are drawn only on Repaint, but the label and tooltip run on
            // every event so that layout and hover still work.
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(rect, NeonGui.White, ScaleMode.StretchToFill, true, 0, tint, 0, rect.height / 2f);
                var gem = GUI.color;
                GUI.color = Ink;
                GUI.DrawTexture(new Rect(rect.x + 11f, rect.center.y - 4f, 8f, 8f), SpriteFactory.Circle.texture, ScaleMode.StretchToFill, true);
                GUI.color = gem;
            }
            UiKit.Text(new Rect(rect.x + 16f, rect.y, rect.width - 24f, rect.height),
                       text, 13, TextAnchor.MiddleCenter, Ink, 0, UiKit.Body);
            HoverText.Request(rect, GameText.Get("maint.tip", LocalTime, Minutes));
            return true;
        }

        /// <summary>In battle the notice is a small pill near the top right
        /// corner. Same countdown; the pip pulses once the window is close.</summary>
        public static void DrawBattle(float w)
        {
            var phase = Phase;
            // The pill is drawn on Repaint only and takes no input.
            if (phase == Maintenance.Phase.None || Event.current.type != EventType.Repaint) return;

            string text = phase == Maintenance.Phase.Underway ? GameText.Get("maint.battle_underway")
                                                              : GameText.Get("maint.battle", Left);
            const float wpx = 230f;
            var rect = new Rect(w - wpx - 12f, 116f, wpx, 22f);
            GUI.DrawTexture(rect, NeonGui.White, ScaleMode.StretchToFill, true,
                            0, new Color(0.08f, 0.06f, 0.12f, 0.8f), 0, rect.height / 2f);
            var pip = Color.Lerp(Amber, Alarm, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f));
            var gem = GUI.color;
            GUI.color = phase == Maintenance.Phase.Announced ? Amber : pip;
            GUI.DrawTexture(new Rect(rect.x + 10f, rect.center.y - 4f, 8f, 8f),
                            SpriteFactory.Circle.texture, ScaleMode.StretchToFill, true);
            GUI.color = gem;
            UiKit.Text(new Rect(rect.x + 24f, rect.y, rect.width - 32f, rect.height),
                       text, 13, TextAnchor.MiddleLeft, Amber, 0, UiKit.Body);
        }

        // ---- The back-online screen -------------------------------------

        /// <summary>Whether the last health poll succeeded. While maintenance is
        /// underway and it did not, the back-online screen shows until the
        /// server answers again or the player dismisses it.</summary>
        private static bool _serverUp = true;

        /// <summary>
        /// Dismissing is tied to the StartsAt of the current window, so a new window brings the
        /// screen back.
        /// </summary>
        public static bool Away => Phase == Maintenance.Phase.Underway && !_serverUp
                                  && _dismissedFor != StartsAt;

        /// <summary>
        /// A full modal, not a banner: the app says why the server is away, and
        /// the player may go on offline.
        /// </summary>
        public static void DrawAway(float w, float h)
        {
            if (!Away) return;
            // Drawn over the menu, dimming it.
            using var layer = UiNav.Layer();
            // A lower depth value puts this modal above the other GUI.
            GUI.depth = -900;
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.06f, 0.04f, 0.10f, 0.9f));

            var rect = new Rect(w / 2f - 320f, h / 2f - 140f, 640f, 280f);
            UiKit.Draw(rect, "panel");

            // The toolkit has no spinner. A slow rotation says "working" without
            // promising a progress bar the server cannot give.
            var gear = Resources.Load<Texture2D>("UI/Kit/icon_gear");
            if (gear != null && Event.current.type == EventType.Repaint)
            {
                var c = new Rect(rect.center.x - 22f, rect.y + 24f, 44f, 44f);
                var m = GUI.matrix;
                // 40 degrees a second makes one full turn every 9 seconds.
                GUIUtility.RotateAroundPivot(Time.unscaledTime * 40f % 360f, NeonGui.Pivot(c.center));
                var col = GUI.color;
                GUI.color = Amber;
                GUI.DrawTexture(c, gear, ScaleMode.ScaleToFit);
                GUI.color = col;
                GUI.matrix = m;
            }

            UiKit.Text(new Rect(rect.x + 20f, rect.y + 78f, rect.width - 40f, 40f),
                       GameText.Get("maint.back_title"), 30, TextAnchor.MiddleCenter, UiKit.Gold, 0, UiKit.Heading);
            var body = new GUIStyle(UiKit.TextStyle(17, TextAnchor.UpperCenter, UiKit.Body)) { wordWrap = true };
            body.normal.textColor = Color.white;
            TextFit.Label(new Rect(rect.x + 40f, rect.y + 124f, rect.width - 80f, 56f), GameText.Get("maint.back_text"), body);
            // A pulse, not a countdown: the server knows no time for this and a
            // guessed one would be a lie.
            string dots = new string('.', 1 + (int)(Time.unscaledTime * 2) % 3);
            UiKit.Text(new Rect(rect.x + 20f, rect.y + 180f, rect.width - 40f, 24f),
                       GameText.Get("maint.back_waiting") + dots, 15, TextAnchor.MiddleCenter, UiKit.Muted, 0, UiKit.Body);

            if (UiKit.Button(new Rect(rect.center.x - 140f, rect.yMax - 60f, 280f, 42f),
                             GameText.Get("maint.back_offline"), UiKit.Kind.Plate, null, 16, false))
                _dismissedFor = StartsAt;

            // Nothing underneath it either: the menu must not be reachable.
            if (Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel)
                Event.current.Use();
        }

        [System.Serializable] private sealed class Health { public bool ok; public Window maintenance; public long now; }
        [System.Serializable] private sealed class Window { public long startsAt; public int minutes; }
    }
}
