/*
 * Builds a map's moving background under one root transform and animates it every frame. The
 * background has a sky sprite, tiled parallax strips, props, flyers, timed lightning, meteors and
 * bursts, and pooled weather particles. The constructor reads the kit settings once and creates
 * every renderer up front. After that, Follow must be called each frame with the camera. Follow
 * eases the wind and the mood's rain, fog and lightning levels, places the sky and the strips
 * relative to the camera, and then runs ground checks, prop animation, flyers, events, weather
 * spawning, particle motion and map lights in that order. SetTurn picks moods from the seed,
 * SetWind sets the wind target, and the externally assigned Solid test decides when props fall.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>The living backdrop behind a map: sky, scrolling layers, props,
    /// flyers, timed events and weather. Moods change every few turns, and one
    /// wind value drives every sway, drift and flutter.</summary>
    public sealed class MapBackdrop
    {
        /// <summary>
        /// Turns that share one mood step: SetTurn divides the turn by this, so turns 0–2 give step
        /// 0 and turns 3–5 give step 1.
        /// </summary>
        public const int TurnsPerMood = 3;

        /// <summary>
        /// World-space solidity test. While it is null, CheckGround does nothing and EmitMapLights
        /// skips its terrain test.
        /// </summary>
        public System.Func<Vector2, bool> Solid;
        /// <summary>
        /// Renderers that can hold up props. AddProp adds each single-frame, non-layer prop whose
        /// name starts with "backdrop" here instead of animating it. FindHolders treats every entry
        /// as a possible holder.
        /// </summary>
        public readonly List<SpriteRenderer> Breakables = new List<SpriteRenderer>();

        /// <summary>
        /// Raised with Mathf.Max: to 0.6 by lightning (unless ReduceFlashing is on) and to up to
        /// 1.2 by eruptions in view. Nothing here lowers it.
        /// </summary>
        public float Shake { get; set; }
        /// <summary>
        /// World Y from which spray particles are launched.
        /// </summary>
        public float WaterY { get; set; }
        /// <summary>
        /// Name of the current weather preset, or null when the map has no presets.
        /// </summary>
        public string Mood => _mood?.name;
        /// <summary>
        /// Smoothed wind without gusts. Flyer launches and windy ambients read this instead of the
        /// gusty value.
        /// </summary>
        public float WindSteady => _windSteady;

        /// <summary>
        /// Earliest time at which CheckGround will run again. It is advanced by 0.25 s on each run.
        /// </summary>
        private float _nextGroundCheck;
        private readonly MapKit _kit;
        private readonly Transform _root;
        /// <summary>
        /// World size of one map unit (pixelsPerUnit × _artPixel). Every kit position, speed and
        /// size is multiplied by it.
        /// </summary>
        private readonly float _unit;
        /// <summary>
        /// World size of one art pixel. The constant is used when the setting is zero or negative.
        /// </summary>
        private readonly float _artPixel;
        /// <summary>
        /// Half the home view height in world units. Camera Y above this lifts the strips in
        /// Follow; zero disables the lift.
        /// </summary>
        private readonly float _homeY;
        private readonly float _worldTop;
        private readonly SpriteRenderer _sky;
        /// <summary>
        /// True when the settings name a storm tint. Only then does Follow tint the sky and strips
        /// by rain.
        /// </summary>
        private readonly bool _hasStormTint;
        /// <summary>
        /// True only when a sky texture exists, the settings ask for a tall sky, and the world top
        /// is positive.
        /// </summary>
        private readonly bool _tallSky;
        private readonly Color _skyColor;
        private readonly Color _stormTint = Color.white;
        /// <summary>
        /// Last tint applied. Follow compares against it so sky and strip colors are only rewritten
        /// on a visible change.
        /// </summary>
        private Color _tint = Color.white;
        /// <summary>
        /// Full-screen flash sprite, created on the first lightning strike and reused afterwards.
        /// </summary>
        private SpriteRenderer _flash;
        /// <summary>
        /// Seconds since the last strike. Lightning resets it to 0; any value above about 0.51 s
        /// gives zero flash in RunEvents.
        /// </summary>
        private float _flashT = 9f;
        private Color _flashColor = new Color(0.8f, 0.85f, 1f, 1f);
        /// <summary>
        /// Shared by all instances and created lazily by the Additive and LineMaterial properties.
        /// </summary>
        private static Material _additive;
        private static Material _lineMaterial;
        /// <summary>
        /// Camera from the latest Follow call. It stays null until then, and EmitMapLights and
        /// Burst check for that.
        /// </summary>
        private Camera _camera;

        /// <summary>
        /// Weather presets. A null or empty list leaves _mood null, which turns off every
        /// mood-dependent path.
        /// </summary>
        private readonly List<MapKit.WeatherPreset> _moods;
        private readonly ulong _seed;
        private MapKit.WeatherPreset _mood;
        /// <summary>
        /// Starts at -1 so the first SetTurn call always selects a mood.
        /// </summary>
        private int _moodStep = -1;
        /// <summary>
        /// Current weather levels eased toward the mood. Without moods they stay at 1, so
        /// rain-scaled ambients run at full strength.
        /// </summary>
        private float _rain = 1f;
        private float _fog = 1f;
        private float _lightning = 1f;
        /// <summary>
        /// SmoothDamp velocity state for rain, fog and lightning. It must persist between frames.
        /// </summary>
        private float _rainVel;
        private float _fogVel;
        private float _lightVel;
        /// <summary>
        /// Wind target set by SetWind. _windSteady eases toward it, and _wind adds gusts on top.
        /// </summary>
        private float _windTarget;
        private float _windSteady;
        private float _windVel;
        private float _wind;

        private static Shader _swayShader;
        private static bool _swayShaderLoaded;
        /// <summary>
        /// Shader clock fed to sway materials. It advances faster in strong wind and wraps at 100.
        /// </summary>
        private float _swayClock;

        private readonly List<Strip> _strips = new List<Strip>();
        private readonly List<PropView> _props = new List<PropView>();
        private readonly List<FlyerGroup> _flyers = new List<FlyerGroup>();
        private readonly List<EventState> _events = new List<EventState>();
        private readonly List<Particle> _particles = new List<Particle>();
        /// <summary>
        /// Expired particles are parked here and reused by Spawn, so their renderers are disabled
        /// rather than destroyed.
        /// </summary>
        private readonly Stack<Particle> _particlePool = new Stack<Particle>();
        /// <summary>
        /// Live lightning and meteor lines. Each is destroyed when its age reaches its life.
        /// </summary>
        private readonly List<Bolt> _bolts = new List<Bolt>();
        /// <summary>
        /// Each ambient paired with its fractional count of spawns owed, carried between frames by
        /// Weather.
        /// </summary>
        private readonly List<(MapKit.Ambient, float)> _ambient = new List<(MapKit.Ambient, float)>();
        /// <summary>
        /// Map-placed lights. The constructor swaps in an empty list when the settings have none.
        /// </summary>
        private List<MapKit.MapLight> _mapLights = new List<MapKit.MapLight>();
        /// <summary>
        /// One sway material per texture, so props sharing a texture also share one material's
        /// parameters.
        /// </summary>
        private readonly Dictionary<Texture2D, Material> _swayMats = new Dictionary<Texture2D, Material>();

        /// <summary>
        /// Cached shader property IDs. The last three are set as globals in Follow; the others are
        /// set per material.
        /// </summary>
        private static readonly int SwayCenterId = Shader.PropertyToID("_SwayCenter");
        private static readonly int SwayTrunkId = Shader.PropertyToID("_SwayTrunk");
        private static readonly int SwayRadiusId = Shader.PropertyToID("_SwayRadius");
        private static readonly int SwayAmpId = Shader.PropertyToID("_SwayAmp");
        private static readonly int SwayWindId = Shader.PropertyToID("_TTWind");
        private static readonly int SwayClockId = Shader.PropertyToID("_TTSwayClock");
        private static readonly int SwayDetailId = Shader.PropertyToID("_TTSwayDetail");

        /// <summary>
        /// Creates the root object and builds everything once, in order: sky, side edges, strips,
        /// props, flyers, events, ambients and lights. Strips must exist before props and flyers
        /// because both look them up by layer index. Props above the current graphics quality level
        /// are never created.
        /// </summary>
        public MapBackdrop(MapKit kit, Transform parent, float worldWidth, ulong seed)
        {
            _kit = kit;
            _root = new GameObject("Map backdrop").transform;
            _root.SetParent(parent, false);
            MapKit.Info info = kit.Settings;
            _artPixel = info.worldPerArtPixel > 0f ? info.worldPerArtPixel : 0.1830943f;
            _unit = info.pixelsPerUnit * _artPixel;
            _homeY = info.homeViewHeight * _unit * 0.5f;
            _worldTop = kit.WorldTop;
            _skyColor = MapKit.Hex(info.skyColor, new Color32(58, 30, 52, 255));
            _hasStormTint = !string.IsNullOrEmpty(info.stormTint);
            _stormTint = MapKit.Hex(info.stormTint, Color.white);
            _seed = seed;
            _moods = info.weather?.presets;
            if (_moods != null && _moods.Count > 0)
            {
                // Step 0 always maps to preset 0. The levels below are then snapped to it so the
                // first frames do not ease in from 1.
                SetTurn(0, TurnsPerMood);
                _rain = _mood.rain;
                _fog = _mood.fog;
                _lightning = _mood.lightning;
            }

            Texture2D skyTex = kit.Texture("sky");
            if (skyTex != null)
            {
                _sky = SpriteFactory.Create("Sky", _root,
                    Sprite.Create(skyTex, new Rect(0f, 0f, skyTex.width, skyTex.height), new Vector2(0.5f, 0.5f), 100f),
                    Color.white, -100);
                _tallSky = info.tallSky && _worldTop > 0f;
            }

            if (info.edges != null)
            {
                // Edge pixels per world unit. For example, ppu 64 with _unit 2 gives 32, so a
                // 128-pixel-wide texture spans 4 world units.
                float edgePpu = (info.edges.ppu > 0f ? info.edges.ppu : 64f) / _unit;
                Texture2D left = kit.Texture(info.edges.left);
                if (left != null)
                {
                    // The pivot is bottom-left, so shifting left by the texture width makes the
                    // left edge end exactly at x = 0.
                    SpriteFactory.Create("Edge left", _root,
                            Sprite.Create(left, new Rect(0f, 0f, left.width, left.height), Vector2.zero, edgePpu),
                            Color.white, -2)
                        .transform.localPosition = new Vector3(-left.width / edgePpu, info.edges.y * _unit, 0f);
                }
                Texture2D right = kit.Texture(info.edges.right);
                if (right != null)
                {
                    // The right edge starts where the playable width ends.
                    SpriteFactory.Create("Edge right", _root,
                            Sprite.Create(right, new Rect(0f, 0f, right.width, right.height), Vector2.zero, edgePpu),
                            Color.white, -2)
                        .transform.localPosition = new Vector3(worldWidth, info.edges.y * _unit, 0f);
                }
            }

            // Height, in world units, that non-ppu layers are stretched to. It is at least one art
            // pixel.
            float terrainHeight = Mathf.Max(1, info.terrainHeight) * _artPixel;
            // Fallback sorting orders by layer index. Layers past the fifth all reuse -4.
            int[] defaultOrders = { -30, -20, -10, -6, -4 };
            for (int i = 0; i < info.layers.Count; i++)
            {
                MapKit.Layer layer = info.layers[i];
                // An explicit non-zero order wins. For example, a seventh layer with order 0 gets
                // -4.
                int order = layer.order != 0 ? layer.order : defaultOrders[Mathf.Min(i, defaultOrders.Length - 1)];
                // Layers with their own ppu pass height 0, so MakeStrip sizes them from ppu/_unit.
                // Other layers are stretched to terrainHeight.
                Strip strip = MakeStrip(kit.Texture(layer.file), layer.factor, layer.drift * _unit, order,
                    layer.ppu > 0f ? 0f : terrainHeight, layer.ppu / _unit, worldWidth);
                // BaseY is the resting height; Follow recomputes CurrentY each frame with the
                // camera lift.
                strip.BaseY = strip.CurrentY = layer.y * _unit;
                strip.FactorY = layer.factorY;
                strip.WindDrift = layer.windDrift * _unit;
                strip.WeatherFade = layer.weatherFade;
                _strips.Add(strip);
            }
            if (info.front != null && !string.IsNullOrEmpty(info.front.file))
            {
                // Foreground strip with factor 1 and order 35, drifting at the front speed. It has
                // no vertical factor or weather fade.
                _strips.Add(MakeStrip(kit.Texture(info.front.file), 1f, info.front.speed * _unit, 35, terrainHeight, 0f, worldWidth));
            }

            foreach (MapKit.Prop prop in info.props)
            {
                if (prop.q <= GraphicsQuality.Level)
                {
                    AddProp(prop);
                }
            }
            foreach (MapKit.Flyer flyer in info.flyers)
            {
                AddFlyers(flyer);
            }
            foreach (MapKit.MapEvent ev in info.events)
            {
                // Each event first fires 1 to max(1.5, interval) seconds in. After that RunEvents
                // reschedules it with its own variance.
                _events.Add(new EventState { E = ev, Next = Random.Range(1f, Mathf.Max(1.5f, ev.interval)) });
            }
            foreach (MapKit.Ambient ambient in info.ambient)
            {
                if (ambient.q <= GraphicsQuality.Level)
                {
                    // Ambients start owing zero spawns. Those above the current graphics quality
                    // level are dropped here.
                    _ambient.Add((ambient, 0f));
                }
            }
            _mapLights = info.lights ?? new List<MapKit.MapLight>();
        }

        // ── ground: props fall once nothing holds them ──

        private void CheckGround(float time)
        {
            // Runs at most every 0.25 s and only when Solid is set. Props on strips and props
            // already falling are skipped. Spin props ride a carrier prop if one contains their
            // hub, and fall when it falls. Free spin props measure the ground below the hub once
            // and fall when that ground disappears. Every other prop records contact on its first
            // check, then falls when it loses contact or when a holder it found goes.
            if (Solid == null || time < _nextGroundCheck)
            {
                return;
            }
            _nextGroundCheck = time + 0.25f;
            foreach (PropView v in _props)
            {
                if (v.Layer != null || v.LostAt >= 0f)
                {
                    continue;
                }
                // Base is in the parent's local space, so it is converted to world space before
                // probing.
                Vector2 hub = v.Renderer.transform.parent.TransformPoint(v.Base);
                if (v.E.anim == "spin")
                {
                    // The carrier lookup happens only once, so props that move later never become
                    // carriers.
                    if (!v.CarrierChecked)
                    {
                        v.CarrierChecked = true;
                        v.Carrier = CarrierOf(v, hub);
                    }
                    if (v.Carrier != null)
                    {
                        if (v.Carrier.LostAt >= 0f)
                        {
                            v.LostAt = time;
                        }
                        continue;
                    }
                    // -1 means not yet measured. The scan walks down in half-unit steps for up to
                    // 300 units. If nothing is found it stores 0, and the prop falls through to
                    // the general contact test below.
                    if (v.GroundBelow < 0)
                    {
                        v.GroundBelow = 0;
                        for (int step = 1; step <= 600; step++)
                        {
                            if (Solid(hub - new Vector2(0f, step * 0.5f)))
                            {
                                v.GroundBelow = step;
                                break;
                            }
                        }
                    }
                    if (v.GroundBelow > 0)
                    {
                        // Re-probes a window from 2 units above to 12 units below the measured
                        // ground, every unit. For example, GroundBelow 20 checks steps 16, 18 …
                        // 44, which is 8 to 22 units below the hub.
                        bool found = false;
                        for (int step = v.GroundBelow - 4; step <= v.GroundBelow + 24 && !found; step += 2)
                        {
                            found = Solid(hub - new Vector2(0f, step * 0.5f));
                        }
                        if (!found)
                        {
                            v.LostAt = time;
                        }
                        continue;
                    }
                }

                bool touching = false;
                Bounds bounds = v.Renderer.bounds;
                // The probe line sits 15% inside the top of hanging props (pivot above the middle)
                // or the bottom of standing ones. Steps then move outward, away from the body.
                float edge = v.HangSign > 0f ? bounds.max.y - bounds.size.y * 0.15f : bounds.min.y + bounds.size.y * 0.15f;
                // Three columns: the center and ±60% of the half-width. Each probe runs from 1
                // unit inside to 4 units beyond the edge.
                for (int col = -1; col <= 1 && !touching; col++)
                {
                    var probe = new Vector2(bounds.center.x + col * bounds.extents.x * 0.6f, edge);
                    for (int step = -2; step <= 8 && !touching; step++)
                    {
                        touching = Solid(probe + new Vector2(0f, v.HangSign > 0f ? step * 0.5f : -step * 0.5f));
                    }
                }
                // Also probes at the hub itself, from 1 unit inside to 3 units outward.
                for (int step = -2; step <= 6 && !touching; step++)
                {
                    touching = Solid(hub + new Vector2(0f, v.HangSign > 0f ? step * 0.5f : -step * 0.5f));
                }

                // The first result fixes how the prop is judged later. A prop floating at that
                // moment searches for holders instead.
                if (!v.Grounded.HasValue)
                {
                    v.Grounded = touching;
                    if (!touching)
                    {
                        FindHolders(v);
                    }
                }
                else if (v.Grounded == true && !touching)
                {
                    // A prop that started in contact falls as soon as every probe misses.
                    v.LostAt = time;
                }
                else if (v.Grounded == false && HolderLost(v))
                {
                    // A prop that started floating falls only when a recorded holder goes. If it
                    // found no holders, it never falls.
                    v.LostAt = time;
                }
            }
        }

        private void FindHolders(PropView v)
        {
            // Samples three points along the probe edge at 6%, 50% and 94% of the width. For each
            // point, it records the smallest-area non-layer prop or breakable whose bounds contain
            // it. A breakable replaces a prop only when strictly smaller. A point with no
            // container adds nothing.
            Bounds bounds = v.Renderer.bounds;
            float edge = v.HangSign > 0f ? bounds.max.y - bounds.size.y * 0.15f : bounds.min.y + bounds.size.y * 0.15f;
            foreach (float along in new[] { 0.06f, 0.5f, 0.94f })
            {
                var point = new Vector3(bounds.min.x + bounds.size.x * along, edge, 0f);
                PropView holderProp = null;
                SpriteRenderer holderBuilding = null;
                float smallest = float.MaxValue;
                foreach (PropView other in _props)
                {
                    if (other == v || other.Layer != null || other.Renderer == null)
                    {
                        continue;
                    }
                    Bounds ob = other.Renderer.bounds;
                    // z is set to the candidate's center so that Contains effectively tests only x
                    // and y.
                    point.z = ob.center.z;
                    float area = ob.size.x * ob.size.y;
                    if (ob.Contains(point) && area < smallest)
                    {
                        holderProp = other;
                        holderBuilding = null;
                        smallest = area;
                    }
                }
                foreach (SpriteRenderer building in Breakables)
                {
                    if (building == null)
                    {
                        continue;
                    }
                    Bounds bb = building.bounds;
                    point.z = bb.center.z;
                    float area = bb.size.x * bb.size.y;
                    if (bb.Contains(point) && area < smallest)
                    {
                        holderProp = null;
                        holderBuilding = building;
                        smallest = area;
                    }
                }
                // Breakables also store their start position, index-aligned with HeldByBuildings,
                // so HolderLost can detect movement.
                if (holderProp != null)
                {
                    (v.HeldByProps ??= new List<PropView>()).Add(holderProp);
                }
                else if (holderBuilding != null)
                {
                    (v.HeldByBuildings ??= new List<SpriteRenderer>()).Add(holderBuilding);
                    (v.HeldByStart ??= new List<Vector3>()).Add(holderBuilding.transform.position);
                }
            }
        }

        private static bool HolderLost(PropView v)
        {
            // Returns true when any holder prop has started falling, or any holder renderer is
            // destroyed, disabled, or has moved more than 0.5 world units (squared distance 0.25)
            // from where it was recorded.
            if (v.HeldByProps != null)
            {
                foreach (PropView holder in v.HeldByProps)
                {
                    if (holder.LostAt >= 0f)
                    {
                        return true;
                    }
                }
            }
            if (v.HeldByBuildings != null)
            {
                for (int i = 0; i < v.HeldByBuildings.Count; i++)
                {
                    SpriteRenderer building = v.HeldByBuildings[i];
                    if (building == null || !building.enabled
                        || (building.transform.position - v.HeldByStart[i]).sqrMagnitude > 0.25f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private PropView CarrierOf(PropView turning, Vector2 hub)
        {
            // Picks the smallest non-layer, non-spin prop whose bounds contain the hub, so the
            // innermost container wins. It returns null when none does.
            PropView best = null;
            float smallest = float.MaxValue;
            foreach (PropView other in _props)
            {
                if (other == turning || other.Layer != null || other.E.anim == "spin" || other.Renderer == null)
                {
                    continue;
                }
                Bounds bounds = other.Renderer.bounds;
                if (bounds.Contains(new Vector3(hub.x, hub.y, bounds.center.z)))
                {
                    float area = bounds.size.x * bounds.size.y;
                    if (area < smallest)
                    {
                        best = other;
                        smallest = area;
                    }
                }
            }
            return best;
        }

        public void ReceiveLight(bool layers)
        {
            // When layers is true, each strip whose order gives a positive receive value has its
            // plain-sprite tiles switched to a lit material. Props then get lit materials.
            // Non-layer props always get the 0.75 material. Layer props get one only when layers
            // is true, using their own sorting order and falling back to the plain one. If the
            // plain material is null, no prop is touched.
            if (layers)
            {
                foreach (Strip strip in _strips)
                {
                    float receive = LightBuffer.ReceiveForLayer(strip.Order);
                    Material lit = receive > 0f ? LightBuffer.Lit(receive, false, false) : null;
                    if (lit == null)
                    {
                        continue;
                    }
                    foreach (SpriteRenderer tile in strip.Tiles)
                    {
                        if (tile != null && LightBuffer.IsPlainSprite(tile))
                        {
                            tile.sharedMaterial = lit;
                        }
                    }
                }
            }
            Material plain = LightBuffer.Lit(0.75f, false, true);
            if (plain == null)
            {
                return;
            }
            foreach (PropView v in _props)
            {
                // Skips missing or non-plain renderers, and layer props when layers is false.
                if (v.Renderer == null || !LightBuffer.IsPlainSprite(v.Renderer) || !(v.Layer == null || layers))
                {
                    continue;
                }
                v.Renderer.sharedMaterial = v.Layer != null
                    ? LightBuffer.Lit(LightBuffer.ReceiveForLayer(v.Renderer.sortingOrder), false, true) ?? plain
                    : plain;
            }
        }

        private void EmitMapLights(float time)
        {
            // Needs quality 2 or higher and a camera from Follow.
            if (_mapLights.Count == 0 || !GraphicsQuality.AtLeast(2) || _camera == null)
            {
                return;
            }
            float halfH = _camera.orthographicSize;
            float halfW = halfH * _camera.aspect;
            Vector2 cam = _camera.transform.position;
            for (int i = 0; i < _mapLights.Count; i++)
            {
                MapKit.MapLight mapLight = _mapLights[i];
                if (!AmbientLife.HasLight(mapLight.light))
                {
                    continue;
                }
                var at = new Vector2(mapLight.x * _unit, mapLight.y * _unit);
                float size = mapLight.light.size > 0f ? mapLight.light.size : 40f;
                // Culls lights farther than twice their size beyond the view's half-extents.
                if (Mathf.Abs(at.x - cam.x) > halfW + size * 2f || Mathf.Abs(at.y - cam.y) > halfH + size * 2f)
                {
                    continue;
                }
                // With Solid set, a light is emitted only while a point 6 or 12 units above its
                // spot is solid. Removing that terrain stops the light.
                if (Solid != null && !Solid(at + new Vector2(0f, 6f)) && !Solid(at + new Vector2(0f, 12f)))
                {
                    continue;
                }
                // Each light's curve is offset by 0.37 s per index, so lights sharing a curve
                // pulse out of step.
                FxLight.Emit(mapLight.light.curve, time + i * 0.37f,
                    at + new Vector2(mapLight.light.dx, mapLight.light.dy) * _unit, size, 0f, false,
                    AmbientLife.ColorOf(mapLight.light.color), mapLight.light.gain, LightPriority.Map);
            }
        }

        private static Material Additive
        {
            get
            {
                // If the shader fails to load, _additive stays null and the load is tried again on
                // the next access. Every caller checks for null.
                if (_additive != null)
                {
                    return _additive;
                }
                Shader shader = Resources.Load<Shader>("Shaders/SpriteAdditive");
                _additive = shader != null ? new Material(shader) : null;
                return _additive;
            }
        }

        /// <summary>
        /// Fallback line material, used by NewLine when the additive shader is missing.
        /// </summary>
        private static Material LineMaterial =>
            _lineMaterial ?? (_lineMaterial = new Material(Shader.Find("Sprites/Default")));

        public void SetWind(float wind01)
        {
            // The target is clamped to [-1, 1]. UpdateWind eases toward it over about 1.6 s and
            // adds gusts.
            _windTarget = Mathf.Clamp(wind01, -1f, 1f);
        }

        public void SetTurn(int turn, int turnsPerMood = TurnsPerMood)
        {
            if (_moods == null || _moods.Count == 0)
            {
                return;
            }
            // A negative turn counts as 0, and turnsPerMood below 1 counts as 1. For example, turn
            // 7 with 3 turns per mood gives step 2.
            int step = Mathf.Max(0, turn) / Mathf.Max(1, turnsPerMood);
            // Within one step nothing changes, so moods switch only at step boundaries. Follow
            // then eases rain, fog and lightning toward the new preset.
            if (step == _moodStep)
            {
                return;
            }
            _moodStep = step;
            _mood = _moods[MoodIndex(_seed, step, _moods.Count)];
        }

        /// <summary>Each step picks a mood other than the previous one.</summary>
        public static int MoodIndex(ulong seed, int step, int count)
        {
            // Step 0, or fewer than two presets, always gives index 0. Each later step recurses
            // through every earlier step, so the cost grows linearly with step. The result depends
            // only on seed, step and count.
            if (step <= 0 || count <= 1)
            {
                return 0;
            }
            int previous = MoodIndex(seed, step - 1, count);
            ulong hash = (seed + 7146057691288625177ul + (ulong)step * 15111065706836454659ul) * 11400714819323198485ul;
            hash ^= hash >> 31;
            // Adding 1 plus a value below count - 1 never lands back on the previous index. For
            // example, count 4, previous 2 and hash % 3 = 1 give (2 + 1 + 1) % 4 = 0.
            return (previous + 1 + (int)(hash % (ulong)(count - 1))) % count;
        }

        private static float SafePulse(float t, float speed, float min)
        {
            // Smooth sine between min and 1, with frequency capped at 0.6 Hz. It is used when
            // ReduceFlashing is on; for example, min 0.3 gives alpha swinging 0.3–1.
            return Mathf.Lerp(min, 1f, 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f * Mathf.Min(speed, 0.6f)));
        }

        private Strip MakeStrip(Texture2D tex, float factor, float drift, int order, float worldHeight,
            float pixelsPerWorldUnit, float worldWidth)
        {
            // A missing texture yields a strip with no tiles. Follow, AddProp and Burst all check
            // for that and skip it.
            if (tex == null)
            {
                return new Strip { Tiles = new SpriteRenderer[0] };
            }
            // With a target height, ppu makes the texture exactly that tall. For example, 256 px
            // over 8 units gives ppu 32, so a 512 px width spans 16 units.
            float ppu = worldHeight > 0f ? tex.height / worldHeight : Mathf.Max(0.0001f, pixelsPerWorldUnit);
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), Vector2.zero, ppu);
            float width = tex.width / ppu;
            // Enough tiles to cover 1.5× the world width plus two, and never fewer than 4. For
            // example, width 100 with 16-unit tiles gives ceil(9.375) + 2 = 12.
            var tiles = new SpriteRenderer[Mathf.Max(4, Mathf.CeilToInt(worldWidth * 1.5f / width) + 2)];
            for (int i = 0; i < tiles.Length; i++)
            {
                tiles[i] = SpriteFactory.Create("Layer", _root, sprite, Color.white, order);
            }
            return new Strip { Tiles = tiles, Factor = factor, Drift = drift, Width = width, Order = order };
        }

        private Sprite[] Frames(string[] files, float px, float py, float ppu, bool fullRect = false)
        {
            // A given ppu is rescaled by _unit. Without one, each texture pixel is one art pixel.
            float spritePpu = ppu > 0f ? ppu / _unit : 1f / _artPixel;
            var sprites = new List<Sprite>();
            foreach (string file in files ?? System.Array.Empty<string>())
            {
                // "_life/" names are read from LifeAtlas without the prefix; others come from the
                // kit. Missing entries are skipped, so the result can be shorter than the list.
                if (file.StartsWith("_life/"))
                {
                    Sprite life = LifeAtlas.Get(file.Substring(6));
                    if (life != null)
                    {
                        sprites.Add(Sprite.Create(life.texture, life.rect, new Vector2(px, py), spritePpu));
                    }
                }
                else
                {
                    Texture2D tex = _kit.Texture(file);
                    if (tex != null)
                    {
                        sprites.Add(Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(px, py),
                            spritePpu, 0, fullRect ? SpriteMeshType.FullRect : SpriteMeshType.Tight));
                    }
                }
            }
            return sprites.ToArray();
        }

        private static Shader SwayShader
        {
            get
            {
                // The flag records that loading was tried, so a missing or unsupported shader is
                // not reloaded every time.
                if (!_swayShaderLoaded)
                {
                    _swayShaderLoaded = true;
                    Shader shader = Resources.Load<Shader>("Shaders/PropSway");
                    _swayShader = shader != null && shader.isSupported ? shader : null;
                }
                return _swayShader;
            }
        }

        private static bool Sways(MapKit.Prop p) =>
            GraphicsQuality.AtLeast(1) && p.sway != null && p.sway.r > 0f && !p.additive
            && p.frames != null && p.frames.Length == 1 && SwayShader != null;

        private Material SwayMaterial(MapKit.Prop p, Sprite sprite)
        {
            Texture2D tex = sprite.texture;
            // Cached per texture. The first prop using a texture fixes center, radius and
            // amplitude for every later prop sharing it.
            if (_swayMats.TryGetValue(tex, out Material mat) && mat != null)
            {
                return mat;
            }
            mat = new Material(SwayShader) { name = "PropSway " + tex.name };
            mat.SetVector(SwayCenterId, new Vector4(p.sway.cx, p.sway.cy, 0f, 0f));
            // The trunk point is the sprite pivot in pixels, and the amplitude defaults to 5 when
            // unset.
            mat.SetVector(SwayTrunkId, new Vector4(sprite.pivot.x, sprite.pivot.y, 0f, 0f));
            mat.SetFloat(SwayRadiusId, p.sway.r);
            mat.SetFloat(SwayAmpId, p.sway.amp > 0f ? p.sway.amp : 5f);
            mat.SetFloat("_LightReceive", 0.75f);
            mat.SetFloat("_InkGuard", 1f);
            return _swayMats[tex] = mat;
        }

        private void AddProp(MapKit.Prop p)
        {
            bool sways = Sways(p);
            Sprite[] frames = Frames(p.frames, p.px, p.py, p.ppu, sways);
            if (frames.Length == 0)
            {
                return;
            }
            // A layer prop needs a valid index and a strip with tiles. It then gets one renderer
            // per tile, so each repeat of the strip carries its own copy.
            bool onLayer = p.layer >= 0 && p.layer < _strips.Count && _strips[p.layer].Tiles.Length != 0;
            Transform[] parents = onLayer
                ? System.Array.ConvertAll(_strips[p.layer].Tiles, tile => tile.transform)
                : new[] { _root };
            // Orders on a layer are relative to that strip's order.
            int order = onLayer ? _strips[p.layer].Order + p.order : p.order;
            // A pivot above the middle marks the prop as hanging, which flips the ground probes
            // and wind tilt.
            float hangSign = p.py > 0.5f ? 1f : -1f;
            foreach (Transform parent in parents)
            {
                SpriteRenderer sr = SpriteFactory.Create(p.name, parent, frames[0], Color.white, order);
                if (p.additive && Additive != null)
                {
                    sr.sharedMaterial = Additive;
                }
                else if (sways)
                {
                    sr.sharedMaterial = SwayMaterial(p, frames[0]);
                }
                float parentScale = parent.lossyScale.x;
                // Dividing by the parent's scale keeps position and size in world terms whatever
                // scale the parent has.
                Vector3 basePos = new Vector3(p.x * _unit, p.y * _unit, 0f) / (parentScale > 0f ? parentScale : 1f);
                sr.transform.localPosition = basePos;
                sr.transform.localScale = Vector3.one * Mathf.Max(0.01f, p.scale) / (parentScale > 0f ? parentScale : 1f);
                // Single-frame non-layer "backdrop" props only get their alpha set and join
                // Breakables. They are never animated or checked for ground.
                if (!onLayer && frames.Length == 1 && p.name != null && p.name.StartsWith("backdrop"))
                {
                    Color color = sr.color;
                    color.a = p.alpha;
                    sr.color = color;
                    Breakables.Add(sr);
                }
                else
                {
                    _props.Add(new PropView
                    {
                        Renderer = sr,
                        Frames = frames,
                        E = p,
                        Base = basePos,
                        Rnd = Random.value * 100f,
                        FrameT = Random.value * 10f,
                        HangSign = hangSign,
                        SpinAngle = p.phase * 360f,
                        Layer = onLayer ? _strips[p.layer] : null
                    });
                }
            }
        }

        private void AddFlyers(MapKit.Flyer f)
        {
            Sprite[] frames = Frames(f.frames, f.px, f.py, f.ppu);

            // Each renderer starts hidden and is shown only when MoveFlyers launches it. Make
            // reads frames[0], so it is only called after the empty check below.
            SpriteRenderer Make()
            {
                SpriteRenderer sr = SpriteFactory.Create(f.name, _root, frames[0], Color.white, f.order);
                if (f.additive && Additive != null)
                {
                    sr.sharedMaterial = Additive;
                }
                sr.enabled = false;
                return sr;
            }

            if (frames.Length == 0)
            {
                return;
            }
            var group = new FlyerGroup
            {
                E = f,
                Frames = frames,
                Layer = f.layer >= 0 && f.layer < _strips.Count ? _strips[f.layer] : null
            };
            // A count of zero or less drops the group entirely.
            int count = AmbientLife.FlyerCount(f);
            if (count <= 0)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // The i-th flyer first waits up to gap × (i + 1) seconds, so launches are spread
                // out.
                var view = new FlyerView { Renderer = Make(), Wait = Random.Range(0f, f.gap * (i + 1)) };
                // A flock of n adds n - 1 followers that copy the leader's visibility and flip.
                for (int j = 1; j < Mathf.Max(1, f.flock); j++)
                {
                    view.Flock.Add(Make());
                }
                group.Items.Add(view);
            }
            _flyers.Add(group);
        }

        public void Follow(Camera camera, float time)
        {
            _camera = camera;
            // Delta time is capped at 0.1 s so a stalled frame does not jump drifts, fades or
            // falls.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            // Plain sky color. When a storm tint is active, the block below overrides this.
            camera.backgroundColor = _skyColor;
            Vector2 cam = camera.transform.position;
            float viewH = camera.orthographicSize * 2f;
            float viewW = viewH * camera.aspect;
            UpdateWind(time, dt);
            if (_swayMats.Count > 0)
            {
                // Sway globals are set only when some prop uses the sway shader. The clock runs
                // faster as |wind| grows and wraps at 100.
                _swayClock = Mathf.Repeat(_swayClock + dt * (0.6f + Mathf.Abs(_wind)), 100f);
                Shader.SetGlobalFloat(SwayWindId, _wind);
                Shader.SetGlobalFloat(SwayClockId, _swayClock);
                Shader.SetGlobalFloat(SwayDetailId, GraphicsQuality.AtLeast(2) ? 1f : 0f);
            }

            if (_mood != null)
            {
                float step = Mathf.Max(dt, 0.0001f);
                // Rain, fog and lightning ease toward the mood over about 4, 6 and 3 seconds.
                _rain = Mathf.SmoothDamp(_rain, _mood.rain, ref _rainVel, 4f, float.PositiveInfinity, step);
                _fog = Mathf.SmoothDamp(_fog, _mood.fog, ref _fogVel, 6f, float.PositiveInfinity, step);
                _lightning = Mathf.SmoothDamp(_lightning, _mood.lightning, ref _lightVel, 3f, float.PositiveInfinity, step);
            }

            bool tintChanged = false;
            if (_hasStormTint && _mood != null)
            {
                Color tint = Color.Lerp(Color.white, _stormTint, _rain);
                // The tint counts as changed only when the summed RGB difference exceeds 0.004.
                // Only then are the sky and untinted strips recolored.
                tintChanged = Mathf.Abs(tint.r - _tint.r) + Mathf.Abs(tint.g - _tint.g) + Mathf.Abs(tint.b - _tint.b) > 0.004f;
                if (tintChanged)
                {
                    _tint = tint;
                    camera.backgroundColor = _skyColor * tint;
                    if (_sky != null)
                    {
                        _sky.color = tint;
                    }
                }
                else
                {
                    camera.backgroundColor = _skyColor * _tint;
                }
            }

            if (_sky != null)
            {
                Vector3 skySize = _sky.sprite.bounds.size;
                if (_tallSky)
                {
                    // The tall sky is at least 1.3× the world top or the view plus 10 units. It
                    // follows the camera at 0.8 speed, clamped so it always covers the view with a
                    // 0.5-unit margin.
                    float height = Mathf.Max(_worldTop * 1.3f, viewH + 10f * _unit);
                    float half = height * 0.5f;
                    float y = Mathf.Clamp(cam.y * 0.8f + _worldTop * 0.1f,
                        cam.y + viewH * 0.5f - half + 0.5f, cam.y - viewH * 0.5f + half - 0.5f);
                    _sky.transform.localScale = new Vector3((viewW + 4f * _unit) / skySize.x, height / skySize.y, 1f);
                    _sky.transform.position = new Vector3(cam.x, y, 5f);
                }
                else
                {
                    // Uniform scale that covers the whole view with a 5% margin.
                    float fit = Mathf.Max(viewW * 1.05f / skySize.x, viewH * 1.05f / skySize.y);
                    _sky.transform.localScale = new Vector3(fit, fit, 1f);
                    _sky.transform.position = new Vector3(cam.x, cam.y, 5f);
                }
            }

            // Lift above the home height. For example, _homeY 10 and camera Y 16 give lift 6; a
            // strip with factor 0.2 and FactorY 1 rises by 4.8.
            float lift = _homeY > 0f ? Mathf.Max(0f, cam.y - _homeY) : 0f;
            foreach (Strip strip in _strips)
            {
                if (strip.Tiles.Length == 0)
                {
                    continue;
                }
                // Drift and wind drift accumulate in Offset, which wraps at 1000 tile widths so it
                // stays bounded.
                strip.Offset = Mathf.Repeat(strip.Offset + (strip.Drift + _wind * strip.WindDrift) * dt, strip.Width * 1000f);
                float origin = cam.x * (1f - strip.Factor) + strip.Offset;
                // Index of the first tile at or left of the view. For example, camera X 50, factor
                // 0.5 and zero offset give origin 25; with view width 20 and tile width 16,
                // floor((40 - 25) / 16) = 0, so tiles start at 25.
                float first = Mathf.Floor((cam.x - viewW / 2f - origin) / strip.Width);
                strip.CurrentY = strip.BaseY + lift * (1f - strip.Factor) * strip.FactorY;
                for (int i = 0; i < strip.Tiles.Length; i++)
                {
                    strip.Tiles[i].transform.position = new Vector3(origin + (first + i) * strip.Width, strip.CurrentY, 4f);
                }
                if (strip.WeatherFade != 0f)
                {
                    // Positive fade strips appear with fog (0.25 + fog·0.9); negative ones vanish
                    // (1.2 - fog·1.25). The magnitude blends from 1. For example, fog 0.5 and fade
                    // -1 give alpha 0.575.
                    float target = strip.WeatherFade > 0f
                        ? Mathf.Clamp01(0.25f + _fog * 0.9f)
                        : Mathf.Clamp01(1.2f - _fog * 1.25f);
                    float alpha = Mathf.Lerp(1f, target, Mathf.Abs(strip.WeatherFade));
                    if (Mathf.Abs(alpha - strip.Alpha) > 0.004f)
                    {
                        strip.Alpha = alpha;
                        foreach (SpriteRenderer tile in strip.Tiles)
                        {
                            tile.color = new Color(1f, 1f, 1f, alpha);
                        }
                    }
                }
                else if (tintChanged)
                {
                    // Strips without fade take more tint the lower their factor: factor 0 gets 70%
                    // of the tint, and factor 0.6875 or more gets none.
                    Color shade = Color.Lerp(Color.white, _tint, Mathf.Clamp01(1.1f - strip.Factor * 1.6f) * 0.7f);
                    foreach (SpriteRenderer tile in strip.Tiles)
                    {
                        tile.color = shade;
                    }
                }
            }

            // Ground checks run before animation, so a prop flagged this frame starts falling in
            // the same frame.
            CheckGround(time);
            foreach (PropView v in _props)
            {
                AnimateProp(v, time, dt);
            }
            foreach (FlyerGroup group in _flyers)
            {
                MoveFlyers(group, cam.x, viewW / 2f, time, dt);
            }
            RunEvents(cam, viewW, viewH, time, dt);
            Weather(cam, viewW, viewH, dt);
            UpdateParticles(dt);
            EmitMapLights(time);
        }

        // ── wind field: one breeze, every sway and tap reads it ──

        private void UpdateWind(float time, float dt)
        {
            // Steady wind eases toward the target over about 1.6 s.
            _windSteady = Mathf.SmoothDamp(_windSteady, _windTarget, ref _windVel, 1.6f, float.PositiveInfinity, Mathf.Max(dt, 0.0001f));
            // Only Perlin noise above 0.45 makes a gust, and stronger steady wind makes larger
            // gusts. For example, noise 0.7 with steady wind 0.5 gives 0.5 × 0.18 × 0.9 = 0.081.
            float gust = Mathf.Max(0f, (Mathf.PerlinNoise(time * 0.35f, 7.1f) - 0.45f) * 2f) * 0.18f * (0.4f + Mathf.Abs(_windSteady));
            // The gust pushes in the steady wind's direction (positive when steady is zero), and
            // the result is clamped to ±1.2.
            _wind = Mathf.Clamp(_windSteady + (_windSteady < 0f ? -gust : gust), -1.2f, 1.2f);
        }

        private void AnimateProp(PropView v, float time, float dt)
        {
            MapKit.Prop p = v.E;
            float t = time + p.phase;
            // ReduceFlashing swaps hard flicker and blink for the gentle SafePulse.
            bool calm = GameSettings.ReduceFlashing;
            if (v.Frames.Length > 1)
            {
                // "wind" props run their own frame clock, which speeds up with wind. Other props
                // index frames directly from time.
                v.FrameT += dt * p.fps * (p.anim == "wind" ? 0.3f + Mathf.Abs(_wind) * 1.5f : 1f);
                v.Renderer.sprite = v.Frames[(int)Mathf.Repeat(p.anim == "wind" ? v.FrameT : t * p.fps, v.Frames.Length)];
            }
            // Each frame starts from Base, so offsets never accumulate.
            Vector3 pos = v.Base;
            float parentScale = v.Renderer.transform.parent.lossyScale.x;
            // One map unit in the parent's local space.
            float unit = _unit / (parentScale > 0f ? parentScale : 1f);
            float angle = 0f;
            float alpha = p.alpha;
            float grow = 1f;
            float flip = 1f;
            float omega = Mathf.PI * 2f * p.speed;
            switch (p.anim)
            {
                case "bob":
                    // Vertical bob, plus a slower tilt at 0.7× the frequency scaled by amp2.
                    pos.y += Mathf.Sin(t * omega) * p.amp * unit;
                    angle = Mathf.Sin(t * omega * 0.7f + 1.3f) * p.amp2;
                    break;
                case "sway":
                    // Main sway plus a 2.3× harmonic at 15% strength, so the motion is not a pure
                    // sine.
                    angle = Mathf.Sin(t * omega) * p.amp + Mathf.Sin(t * omega * 2.3f + 0.7f) * p.amp * 0.15f;
                    break;
                case "rotate":
                    // Here speed is in degrees per second.
                    angle = t * p.speed % 360f;
                    break;
                case "flicker":
                    if (calm)
                    {
                        alpha *= SafePulse(t + v.Rnd, 0.3f, 0.75f);
                        break;
                    }
                    if (time >= v.NextFlick)
                    {
                        // An off light always turns back on. An on light turns off only when a
                        // random value falls at or below amp, so a larger amp means more dropouts.
                        v.On = !v.On || Random.value > p.amp;
                        v.NextFlick = time + (v.On ? Random.Range(0.3f, 3.5f) : Random.Range(0.03f, 0.12f));
                    }
                    // Off periods last 0.03–0.12 s at 15% alpha. On periods last 0.3–3.5 s, with a
                    // fast shimmer scaled by amp2.
                    alpha *= v.On ? 1f - p.amp2 * 0.5f * (1f + Mathf.Sin(t * 37f + v.Rnd)) * 0.3f : 0.15f;
                    break;
                case "pulse":
                    // Alpha ranges from 1 - amp to 1; for example, amp 0.4 gives 0.6–1. Size
                    // pulses by ±amp2.
                    alpha *= 1f - p.amp + p.amp * (0.5f + 0.5f * Mathf.Sin(t * omega));
                    grow = 1f + p.amp2 * Mathf.Sin(t * omega);
                    break;
                case "drift":
                    pos.x += Mathf.Sin(t * omega) * p.amp * unit;
                    alpha *= 1f - p.amp2 + p.amp2 * (0.5f + 0.5f * Mathf.Sin(t * omega * 1.7f + 2f));
                    break;
                case "rise":
                {
                    // k loops from 0 to 1. The prop rises amp units per cycle, fades in and out by
                    // sin(kπ), and grows by amp2 × k.
                    float k = Mathf.Repeat(t * p.speed, 1f);
                    pos.y += p.amp * k * unit;
                    pos.x += Mathf.Sin(k * 3f + v.Rnd) * p.amp * 0.08f * unit;
                    alpha *= Mathf.Sin(k * Mathf.PI);
                    grow = 1f + p.amp2 * k;
                    break;
                }
                case "blink":
                    // Lit for the fraction amp of each cycle (at least 4%), otherwise 5%.
                    alpha *= calm
                        ? SafePulse(t, p.speed, 0.3f)
                        : (Mathf.Repeat(t * p.speed, 1f) < Mathf.Max(0.04f, p.amp) ? 1f : 0.05f);
                    break;
                case "wind":
                {
                    float gust = Mathf.Abs(_wind);
                    // The flutter phase speeds up to 3.5× in full wind.
                    v.WindPhase += dt * omega * (1f + gust * 2.5f);
                    float flutter = Mathf.Sin(v.WindPhase + v.Rnd) * p.amp2 * (0.35f + gust)
                        + Mathf.Sin(t * omega * 3.7f + v.Rnd * 2f) * p.amp2 * 0.3f * gust;
                    if (p.windFlip)
                    {
                        // Below 0.06 wind the prop keeps its facing; otherwise it turns to face
                        // the wind at 2.5 per second. The mirror scale never drops below 0.15 in
                        // magnitude, so the sprite does not vanish while flipping.
                        float facing = gust > 0.06f ? Mathf.Sign(_wind) : v.FlipX;
                        v.FlipX = Mathf.MoveTowards(v.FlipX, facing, dt * 2.5f);
                        angle = flutter - (1f - gust) * p.amp * v.FlipX;
                        flip = Mathf.Abs(v.FlipX) < 0.15f ? 0.15f * (v.FlipX < 0f ? -1f : 1f) : v.FlipX;
                    }
                    else
                    {
                        // Hanging and standing props tilt in opposite directions for the same
                        // wind.
                        angle = v.HangSign * _wind * p.amp * (p.wind != 0f ? p.wind : 1f) + flutter;
                    }
                    break;
                }
                case "spin":
                    // Spins at 6% speed in still air, and faster as |wind| × the prop's wind
                    // factor grows.
                    v.SpinAngle = Mathf.Repeat(
                        v.SpinAngle - dt * 360f * p.speed * (0.06f + Mathf.Abs(_wind) * (p.wind != 0f ? p.wind : 1f)), 360f);
                    angle = v.SpinAngle;
                    break;
                case "steam":
                {
                    float k = Mathf.Repeat(t * p.speed, 1f);
                    // Steam rises less and bends more along the wind with k², tilts up to 25° × k,
                    // and thins in strong wind.
                    pos.y += p.amp * k * (1f - Mathf.Abs(_wind) * 0.35f) * unit;
                    pos.x += (Mathf.Sin(k * 3f + v.Rnd) * p.amp * 0.06f
                        + _wind * (p.wind != 0f ? p.wind : 1f) * k * k * p.amp) * unit;
                    angle = -_wind * 25f * k;
                    alpha *= Mathf.Sin(k * Mathf.PI) * (1f - Mathf.Abs(_wind) * 0.3f);
                    grow = 1f + p.amp2 * k;
                    break;
                }
            }

            // A falling prop drops faster over time, fades out over 0.6 s, and is then hidden for
            // good because LostAt stays set.
            if (v.LostAt >= 0f)
            {
                float since = time - v.LostAt;
                if (since > 0.6f)
                {
                    v.Renderer.enabled = false;
                    return;
                }
                v.Drop += dt * (2f + since * 20f) * unit;
                pos.y -= v.Drop;
                alpha *= 1f - since / 0.6f;
            }

            Transform tr = v.Renderer.transform;
            tr.localPosition = pos;
            tr.localRotation = Quaternion.Euler(0f, 0f, angle);
            float scale = Mathf.Max(0.01f, p.scale) * grow / (parentScale > 0f ? parentScale : 1f);
            tr.localScale = new Vector3(scale * flip, scale, 1f);
            // A layer Alpha of -1 means the strip never faded.
            if (v.Layer != null && v.Layer.Alpha >= 0f)
            {
                alpha *= v.Layer.Alpha;
            }
            Color color = v.Renderer.color;
            color.a = Mathf.Clamp01(alpha);
            v.Renderer.color = color;
            if (AmbientLife.HasLight(p.light) && v.Renderer.enabled)
            {
                // The light uses the final alpha, world position and angle, and it is skipped once
                // the renderer is hidden.
                AmbientLife.PropLight(p, color.a, v.Renderer.transform.position, angle,
                    v.Layer != null ? v.Layer.Factor : 1f, _unit, time, v.Rnd, v.Renderer.sprite,
                    v.Renderer.transform.lossyScale.x, _camera);
            }
        }

        private void MoveFlyers(FlyerGroup group, float camX, float halfW, float time, float dt)
        {
            MapKit.Flyer f = group.E;
            // Flyers store X without parallax. The drawn x adds parallax back each frame, so a
            // flyer keeps the parallax of its factor.
            float parallax = camX * (1f - f.factor);
            // Layer-bound flyers rise with their strip's lift.
            float lift = group.Layer != null ? group.Layer.CurrentY - group.Layer.BaseY : 0f;
            // Two-frame flyers are held to 0.8 fps or less under ReduceFlashing.
            float fps = GameSettings.ReduceFlashing && group.Frames.Length == 2 ? Mathf.Min(f.fps, 0.8f) : f.fps;
            // Wind-driven flyers launch only while |steady wind| reaches minWind.
            bool windOk = !f.windDriven || Mathf.Abs(_windSteady) >= f.minWind;
            foreach (FlyerView v in group.Items)
            {
                if (!v.Alive)
                {
                    v.Wait -= dt;
                    if (v.Wait > 0f)
                    {
                        continue;
                    }
                    if (!windOk)
                    {
                        // Too little wind: retry in 1–3 s without launching.
                        v.Wait = Random.Range(1f, 3f);
                        continue;
                    }
                    // Wind-driven flyers go with the steady wind. Others use a fixed direction, or
                    // a random one when direction is 0.
                    int dir = f.windDriven
                        ? (_windSteady >= 0f ? 1 : -1)
                        : f.direction != 0 ? f.direction : (Random.value < 0.5f ? -1 : 1);
                    v.V = dir * Mathf.Max(0.05f, f.speed + Random.Range(-f.speedVar, f.speedVar)) * _unit;
                    v.S = f.scale * (1f + Random.Range(-f.scaleVar, f.scaleVar));
                    v.Y = Random.Range(f.yMin, f.yMax) * _unit;
                    // Launches 2 units beyond the edge the flyer enters from.
                    v.X = camX - parallax + (dir > 0 ? -halfW - 2f * _unit : halfW + 2f * _unit);
                    v.Ph = Random.value * 10f;
                    v.Alive = true;
                    v.Renderer.enabled = true;
                    // Wind-driven flyers never flip. Others flip when their heading disagrees with
                    // the art's facing.
                    v.Renderer.flipX = !f.windDriven && f.flip && (dir < 0) != f.facesLeft;
                }

                float bob = f.bob;
                if (f.windDriven)
                {
                    // Wind-driven speed eases toward a wind-based target, changing by at most 3
                    // units per second per second. The phase varies the target between flyers.
                    float target = _wind * (f.speed + 1.5f) * (0.6f + 0.4f * Mathf.Sin(v.Ph * 3f)) * _unit;
                    v.V = Mathf.MoveTowards(v.V, target, dt * 3f * _unit);
                    bob *= 0.6f + Mathf.Abs(_wind);
                    v.X += v.V * dt;
                }
                else
                {
                    v.X += (v.V + _wind * f.windInfluence * _unit) * dt;
                }
                float x = parallax + v.X;
                // Bob is a 2.1 rad/s sine, plus a faster 5.3 rad/s flutter for wind-driven flyers.
                float y = v.Y + lift + Mathf.Sin((time + v.Ph) * 2.1f) * bob * _unit
                    + (f.windDriven ? Mathf.Sin((time + v.Ph) * 5.3f) * bob * 0.4f * _unit : 0f);
                Transform tr = v.Renderer.transform;
                tr.position = new Vector3(x, y, 0f);
                tr.localScale = Vector3.one * Mathf.Max(0.01f, v.S);
                if (f.spin != 0f)
                {
                    // Spin direction follows the wind for wind-driven flyers and opposes the
                    // velocity sign for the rest.
                    float rate = f.windDriven
                        ? -_wind * f.spin * (0.5f + Mathf.Abs(_wind))
                        : -Mathf.Sign(v.V) * f.spin;
                    tr.localRotation *= Quaternion.Euler(0f, 0f, rate * dt);
                }
                if (group.Frames.Length > 1)
                {
                    v.Renderer.sprite = group.Frames[(int)Mathf.Repeat(
                        (time + v.Ph) * fps * (f.windDriven ? 0.4f + Mathf.Abs(_wind) : 1f), group.Frames.Length)];
                }
                for (int i = 0; i < v.Flock.Count; i++)
                {
                    SpriteRenderer mate = v.Flock[i];
                    // Followers are offset from the leader by spacing scaled with its size,
                    // mirrored by heading. Their frames lag 0.29 s per follower.
                    Vector2 offset = AmbientLife.FlockOffset(i + 1, f.flockSpacing * v.S * _unit, Mathf.Sign(v.V), time);
                    mate.enabled = v.Renderer.enabled;
                    mate.flipX = v.Renderer.flipX;
                    mate.transform.position = new Vector3(x + offset.x, y + offset.y, 0f);
                    mate.transform.localScale = tr.localScale;
                    if (group.Frames.Length > 1)
                    {
                        mate.sprite = group.Frames[(int)Mathf.Repeat((time + v.Ph + (i + 1) * 0.29f) * fps, group.Frames.Length)];
                    }
                }
                // A flyer more than 3 units beyond either view edge is hidden with its flock and
                // waits gap × 0.5–1.5 before relaunching.
                if (x > camX + halfW + 3f * _unit || x < camX - halfW - 3f * _unit)
                {
                    v.Alive = false;
                    v.Renderer.enabled = false;
                    foreach (SpriteRenderer follower in v.Flock)
                    {
                        follower.enabled = false;
                    }
                    v.Wait = f.gap * Random.Range(0.5f, 1.5f);
                }
            }
        }

        private void RunEvents(Vector2 cam, float viewW, float viewH, float time, float dt)
        {
            foreach (EventState ev in _events)
            {
                ev.Next -= dt;
                if (ev.Next > 0f)
                {
                    continue;
                }
                // Next firing is interval ± intervalVar, at least 0.5 s. It is rescheduled even if
                // a storm event skips this time.
                ev.Next = Mathf.Max(0.5f, ev.E.interval + Random.Range(-ev.E.intervalVar, ev.E.intervalVar));
                Color color = MapKit.Hex(ev.E.color, Color.white);
                switch (ev.E.type)
                {
                    case "lightning":
                        // Storm events fire with probability equal to the current lightning level,
                        // so calm moods suppress them.
                        if (ev.E.storm && Random.value > _lightning)
                        {
                            break;
                        }
                        Lightning(ev.E, color, cam, viewW, viewH);
                        break;
                    case "meteor":
                        if (ev.E.storm && Random.value > _lightning)
                        {
                            break;
                        }
                        Meteor(ev.E, color, cam, viewW, viewH);
                        break;
                    case "eruption":
                    case "geyser":
                        Burst(ev.E, color);
                        break;
                }
            }

            if (_flash != null)
            {
                _flashT += dt;
                // Flash envelope: 0.55 for 0.06 s, 0.1 until 0.11 s, 0.4 until 0.18 s, then a
                // linear fade to zero at about 0.51 s. It is forced to zero under ReduceFlashing.
                float flash = _flashT < 0.06f ? 0.55f
                    : _flashT < 0.11f ? 0.1f
                    : _flashT < 0.18f ? 0.4f
                    : Mathf.Max(0f, 0.4f - (_flashT - 0.18f) * 1.2f);
                if (GameSettings.ReduceFlashing)
                {
                    flash = 0f;
                }
                // Anchored bottom-left and scaled to 110% of the view so it covers the screen.
                _flash.transform.position = new Vector3(cam.x - viewW * 0.55f, cam.y - viewH * 0.55f, 0f);
                _flash.transform.localScale = new Vector3(viewW * 1.1f, viewH * 1.1f, 1f);
                _flash.color = new Color(_flashColor.r, _flashColor.g, _flashColor.b, flash * _flashColor.a);
            }

            // Iterates backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                Bolt bolt = _bolts[i];
                bolt.Age += dt;
                if (bolt.Age >= bolt.Life)
                {
                    Object.Destroy(bolt.Line.gameObject);
                    _bolts.RemoveAt(i);
                }
                else if (bolt.Meteor)
                {
                    // The meteor head moves by its velocity, and the tail sits Length behind along
                    // the direction of travel. Color fades linearly to transparent at the tail.
                    Vector2 head = (Vector2)bolt.Line.GetPosition(0) + bolt.Vel * dt;
                    bolt.Line.SetPosition(0, head);
                    bolt.Line.SetPosition(1, head - bolt.Vel.normalized * bolt.Length);
                    Color color = bolt.Color;
                    color.a = 1f - bolt.Age / bolt.Life;
                    bolt.Line.startColor = color;
                    bolt.Line.endColor = new Color(color.r, color.g, color.b, 0f);
                }
                else
                {
                    float age = bolt.Age;
                    // Bolts blink bright, dim, bright, then fade from 0.16 to 0.32 s. Under
                    // ReduceFlashing they glow softly over their longer life instead.
                    float glow = GameSettings.ReduceFlashing
                        ? 0.45f * Mathf.Sin(Mathf.Clamp01(age / bolt.Life) * Mathf.PI)
                        : age < 0.06f ? 1f
                        : age < 0.1f ? 0.25f
                        : age < 0.16f ? 0.9f
                        : 1f - (age - 0.16f) / 0.16f;
                    var color = new Color(0.85f, 0.9f, 1f, glow);
                    bolt.Line.startColor = color;
                    bolt.Line.endColor = color;
                }
            }
        }

        private void Lightning(MapKit.MapEvent e, Color color, Vector2 cam, float viewW, float viewH)
        {
            if (_flash == null)
            {
                _flash = SpriteFactory.Create("Lightning flash", _root, SpriteFactory.Square, new Color(1f, 1f, 1f, 0f), 34);
                if (Additive != null)
                {
                    _flash.sharedMaterial = Additive;
                }
            }
            _flashT = 0f;
            // A fully transparent event color falls back to pale blue.
            _flashColor = color.a > 0f ? color : new Color(0.8f, 0.85f, 1f, 1f);
            // Strikes anywhere within ±45% of the view width, starting 1 unit above the top. The
            // bottom is the higher of the event's y and 20% below the view center.
            float x = cam.x + Random.Range(-0.45f, 0.45f) * viewW;
            float top = cam.y + viewH / 2f + _unit;
            float bottom = Mathf.Max(e.y * _unit, cam.y - viewH * 0.2f);
            LineRenderer main = MakeBolt(new Vector2(x, top), bottom, e.order, 0.09f * e.size * _unit, 14);
            for (int i = 0; i < 2; i++)
            {
                // Two thinner forks start from random points 3–7 of the main bolt and run 1.5–3.5
                // units down.
                Vector2 fork = main.GetPosition(Random.Range(3, 8));
                MakeBolt(fork, fork.y - Random.Range(1.5f, 3.5f) * _unit, e.order, 0.045f * e.size * _unit, 6);
            }
            if (!GameSettings.ReduceFlashing)
            {
                Shake = Mathf.Max(Shake, 0.6f);
            }
        }

        private LineRenderer MakeBolt(Vector2 start, float bottom, int order, float width, int n)
        {
            LineRenderer line = NewLine("Bolt", order, width);
            line.positionCount = n;
            float lean = Random.Range(-1f, 1f);
            for (int i = 0; i < n; i++)
            {
                // Assumes n is at least 2; the callers pass 14 or 6.
                float k = (float)i / (n - 1);
                float y = Mathf.Lerp(start.y, bottom, k);
                // The first point stays exact. The rest lean up to 2 units by the bottom and
                // jitter ±0.45 units.
                float x = start.x + (lean * k * 2f + (i == 0 ? 0f : Random.Range(-0.45f, 0.45f))) * _unit;
                line.SetPosition(i, new Vector3(x, y, 0f));
            }
            // Life is 0.32 s, or 1.4 s under ReduceFlashing so the softer glow has time to show.
            _bolts.Add(new Bolt { Line = line, Life = GameSettings.ReduceFlashing ? 1.4f : 0.32f });
            return line;
        }

        private void Meteor(MapKit.MapEvent e, Color color, Vector2 cam, float viewW, float viewH)
        {
            LineRenderer line = NewLine("Meteor", e.order, 0.08f * e.size * _unit);
            // Width tapers from full at the head to zero at the tail.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            line.positionCount = 2;
            var start = new Vector2(cam.x + Random.Range(-0.5f, 0.3f) * viewW,
                cam.y + viewH / 2f - Random.Range(0.2f, 0.35f) * viewH);
            // Moves 6–10 units across and 2–4 down per second, scaled by size (at least 0.3), in a
            // random horizontal direction.
            Vector2 vel = new Vector2(Random.Range(6f, 10f), -Random.Range(2f, 4f)) * Mathf.Max(0.3f, e.size) * _unit;
            if (Random.value < 0.5f)
            {
                vel.x = -vel.x;
            }
            // Both points start at one spot; the first RunEvents update stretches the tail to full
            // Length.
            line.SetPosition(0, start);
            line.SetPosition(1, start);
            _bolts.Add(new Bolt
            {
                Line = line,
                Life = Random.Range(0.6f, 1.1f),
                Vel = vel,
                Meteor = true,
                Color = color.a > 0f ? color : Color.white,
                Length = 1.8f * e.size * _unit
            });
        }

        private LineRenderer NewLine(string name, int order, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = Additive != null ? Additive : LineMaterial;
            line.sortingOrder = order;
            line.useWorldSpace = true;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            return line;
        }

        private void Burst(MapKit.MapEvent e, Color color)
        {
            var at = new Vector2(e.x * _unit, e.y * _unit);
            // Bursts tied to a strip are moved to the repeat of that strip nearest the camera. For
            // example, camera X 100, origin 60, event x 10 and tile width 30 give round(30 / 30) =
            // 1, so the burst lands at 100.
            if (e.layer >= 0 && e.layer < _strips.Count && _strips[e.layer].Tiles.Length != 0 && _camera != null)
            {
                Strip strip = _strips[e.layer];
                float camX = _camera.transform.position.x;
                float origin = camX * (1f - strip.Factor) + strip.Offset;
                float tile = Mathf.Round((camX - origin - at.x) / strip.Width);
                at.x = origin + at.x + tile * strip.Width;
            }
            bool eruption = e.type == "eruption";
            int count = eruption ? 90 : 60;
            for (int i = 0; i < count; i++)
            {
                // Eruptions spray 90 particles in a ±22° cone; geysers spray 60 in ±6°.
                float angle = (90f + Random.Range(eruption ? -22f : -6f, eruption ? 22f : 6f)) * Mathf.Deg2Rad;
                float speed = (eruption ? Random.Range(2.5f, 6f) : Random.Range(3f, 5f)) * e.size * _unit;
                Spawn(at + Random.insideUnitCircle * 0.15f * e.size * _unit,
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed,
                    eruption ? Random.Range(1.6f, 3.2f) : Random.Range(0.8f, 1.6f),
                    Random.Range(0.06f, 0.22f) * e.size * _unit,
                    Color.Lerp(color, Color.white, Random.value * 0.5f),
                    (eruption ? 0.35f : 0.5f) * 9.8f * _unit, e.order, eruption);
            }
            if (eruption && _camera != null)
            {
                float halfH = _camera.orthographicSize;
                Vector2 toCamera = (Vector2)_camera.transform.position - at;
                if (Mathf.Abs(toCamera.x) < halfH * _camera.aspect && Mathf.Abs(toCamera.y) < halfH)
                {
                    // Eruptions shake only when the source is inside the view.
                    Shake = Mathf.Max(Shake, 1.2f * Mathf.Clamp01(e.size));
                }
            }
        }

        public void LavaSplash(Vector2 at)
        {
            // Values here are raw world units, not scaled by _unit. Drops draw at order 33 with
            // fixed gravity 120.
            for (int i = 0; i < 36; i++)
            {
                float angle = (90f + Random.Range(-35f, 35f)) * Mathf.Deg2Rad;
                float speed = Random.Range(25f, 70f);
                Spawn(at + new Vector2(Random.Range(-4f, 4f), 0f),
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed,
                    Random.Range(0.6f, 1.2f), Random.Range(1.2f, 3f),
                    Color.Lerp(new Color(1f, 0.45f, 0.1f), new Color(1f, 0.85f, 0.4f), Random.value),
                    120f, 33, true);
            }
        }

        // ── weather: ambient particles by mood and wind ──

        private void Weather(Vector2 cam, float viewW, float viewH, float dt)
        {
            // For each ambient, Weather adds rate × strength × dt × RateScale to the spawns owed
            // and spawns one particle per whole unit. For example, rate 20, strength 0.5, dt 0.1
            // and scale 1 give one spawn.
            int cap = AmbientLife.ParticleCap;
            for (int i = 0; i < _ambient.Count; i++)
            {
                (MapKit.Ambient ambient, float due) = _ambient[i];
                // An ambient limited to some moods resets its debt and spawns nothing while
                // another mood is active.
                if (ambient.moods != null && ambient.moods.Length != 0
                    && (_mood == null || System.Array.IndexOf(ambient.moods, _mood.name) < 0))
                {
                    _ambient[i] = (ambient, 0f);
                    continue;
                }
                // Rain, snow and ash scale with rain. Dust does too, 1.6× stronger, when a mood
                // exists. Everything else runs at 1.
                float strength = ambient.type == "rain" || ambient.type == "snow" || ambient.type == "ash" ? _rain
                    : ambient.type == "dust" && _mood != null ? _rain * 1.6f
                    : 1f;
                if (ambient.windy > 0f)
                {
                    // Windy ambients run at 0.4 in still air and grow with |steady wind| × windy.
                    strength *= 0.4f + Mathf.Abs(_windSteady) * 1.2f * ambient.windy;
                }
                due += ambient.rate * strength * dt * AmbientLife.RateScale;
                // Life types are also capped at max × MaxScale live particles from this ambient.
                // Every type shares the global particle cap.
                bool capped = IsNewLife(ambient.type);
                int live = capped ? CountOf(ambient) : 0;
                float max = ambient.max * AmbientLife.MaxScale;
                while (due >= 1f && _particles.Count < cap && (!capped || live < max))
                {
                    due--;
                    // A failed spawn still uses up one owed spawn.
                    if (SpawnWeather(ambient, cam, viewW, viewH))
                    {
                        live++;
                    }
                }
                // Debt carries over but is capped at 5, so a stall or a full cap does not release
                // a flood afterwards.
                _ambient[i] = (ambient, Mathf.Min(due, 5f));
            }
        }

        private static bool IsNewLife(string type) =>
            type == "leaves" || type == "blossoms" || type == "fireflies" || type == "seeds" || type == "sparks";

        private int CountOf(MapKit.Ambient ambient)
        {
            int count = 0;
            foreach (Particle p in _particles)
            {
                if (p.Source == ambient)
                {
                    count++;
                }
            }
            return count;
        }

        private static Sprite ArtOf(MapKit.Ambient ambient)
        {
            if (ambient.art == null || ambient.art.Length == 0)
            {
                return null;
            }
            // Picks a random entry, or returns null when the ambient has no art.
            return LifeAtlas.Get(ambient.art[Random.Range(0, ambient.art.Length)]);
        }

        private Vector2? SpotInView(MapKit.Ambient ambient, Vector2 cam, float viewW, float viewH)
        {
            // Spots are flat x, y pairs; an odd trailing value is ignored.
            if (ambient.spots == null || ambient.spots.Length < 2)
            {
                return null;
            }
            int count = ambient.spots.Length / 2;
            // Starting at a random index spreads spawns over the visible spots. A spot counts as
            // visible within 55% of the view plus 1 unit, and jitters by radius.
            int start = Random.Range(0, count);
            for (int i = 0; i < count; i++)
            {
                int index = (start + i) % count;
                var spot = new Vector2(ambient.spots[2 * index] * _unit, ambient.spots[2 * index + 1] * _unit);
                if (Mathf.Abs(spot.x - cam.x) < viewW * 0.55f + _unit && Mathf.Abs(spot.y - cam.y) < viewH * 0.55f + _unit)
                {
                    return spot + Random.insideUnitCircle * ambient.radius * _unit;
                }
            }
            return null;
        }

        private bool SpawnLife(MapKit.Ambient ambient, Vector2 cam, float viewW, float viewH)
        {
            // With spots, spawning happens only where a spot is on screen and fails otherwise.
            // Without spots, particles start just above the view across 120% of its width.
            bool fromSpots = ambient.spots != null && ambient.spots.Length >= 2;
            Vector2 at;
            if (fromSpots)
            {
                Vector2? spot = SpotInView(ambient, cam, viewW, viewH);
                if (!spot.HasValue)
                {
                    return false;
                }
                at = spot.Value;
            }
            else
            {
                at = new Vector2(cam.x - viewW * 0.6f + Random.value * viewW * 1.2f, cam.y + viewH * 0.55f);
            }
            Sprite art = ArtOf(ambient);
            float size = ambient.size * _unit;
            float wind = _wind;
            // Glow sprite name built from the first art entry.
            string glowName = ambient.art != null && ambient.art.Length != 0 ? ambient.art[0] + "_glow" : null;
            Particle p;
            switch (ambient.type)
            {
                case "leaves":
                    p = Spawn(at,
                        new Vector2((wind * 0.6f + Random.Range(-0.1f, 0.1f)) * _unit, Random.Range(-0.5f, -0.3f) * _unit),
                        Random.Range(7f, 11f), size, Color.white, 0f, 36, false, 0f, false, art);
                    p.Swirl = Random.Range(0.15f, 0.26f) * _unit;
                    p.Spin = Random.Range(-40f, 40f);
                    break;
                case "blossoms":
                    p = Spawn(at,
                        new Vector2((wind * 0.5f + Random.Range(-0.05f, 0.12f)) * _unit, Random.Range(-0.36f, -0.22f) * _unit),
                        Random.Range(7f, 11f), size, Color.white, 0f, 36, false, 0f, false, art);
                    p.Swirl = Random.Range(0.12f, 0.2f) * _unit;
                    p.Spin = Random.Range(-60f, 60f);
                    break;
                case "fireflies":
                    p = Spawn(at,
                        new Vector2(Random.Range(-0.12f, 0.12f) * _unit, Random.Range(-0.04f, 0.1f) * _unit),
                        Random.Range(5f, 9f), size, Color.white, 0f, 37, false, 0f, false, art);
                    p.Blink = Random.Range(0.35f, 0.8f);
                    break;
                case "seeds":
                {
                    float side = wind >= 0f ? 1f : -1f;
                    // Seeds without spots enter from the upwind side of the view at a random
                    // height.
                    if (!fromSpots)
                    {
                        at = new Vector2(cam.x - side * viewW * 0.6f, cam.y - viewH * 0.4f + Random.value * viewH * 0.9f);
                    }
                    p = Spawn(at,
                        new Vector2(side * (Mathf.Abs(wind) * 1.2f + Random.Range(0.25f, 0.45f)) * _unit, Random.Range(0f, 0.1f) * _unit),
                        Random.Range(10f, 16f), size, Color.white, 0f, 36, false, 0f, false, art);
                    p.Swirl = 0.08f * _unit;
                    break;
                }
                case "sparks":
                    p = Spawn(at,
                        new Vector2((Random.Range(-0.12f, 0.12f) + wind * 0.2f) * _unit, Random.Range(0.45f, 0.8f) * _unit),
                        Random.Range(0.9f, 1.5f), size, Color.white, 0f, 37, true, 0f, false, art);
                    p.Blink = Random.Range(4f, 9f);
                    break;
                default:
                    // Other types make no particle and report failure.
                    return false;
            }
            // Set after Spawn, which clears Kind and Source on every reuse.
            p.Kind = ambient.type;
            p.Source = ambient;
            if (ambient.type == "fireflies" || ambient.type == "sparks")
            {
                Glowing(p, glowName, ambient);
            }
            return true;
        }

        private void Glowing(Particle p, string glowName, MapKit.Ambient ambient)
        {
            // A glow renderer is created once per particle and kept when the particle returns to
            // the pool. It is sized 2.5× the particle.
            if (GraphicsQuality.AtLeast(1) && glowName != null)
            {
                Sprite glow = LifeAtlas.Get(glowName);
                if (glow != null && Additive != null)
                {
                    if (p.Glow == null)
                    {
                        p.Glow = SpriteFactory.Create("Glow", _root, glow, Color.white, p.Renderer.sortingOrder - 1);
                        p.Glow.sharedMaterial = Additive;
                    }
                    p.Glow.sprite = glow;
                    p.Glow.enabled = true;
                    p.Glow.transform.localScale = Vector3.one * p.Size * 2.5f;
                }
            }
            // Lights are added only at quality 2 or higher and while fewer lit particles exist
            // than the ambient's max, capped at 24 (24 when max is unset).
            if (AmbientLife.HasLight(ambient.light) && GraphicsQuality.AtLeast(2)
                && LitParticles() < Mathf.Min(ambient.light.max > 0 ? ambient.light.max : 24, 24))
            {
                p.Light = ambient.light;
            }
        }

        private int LitParticles()
        {
            int count = 0;
            foreach (Particle p in _particles)
            {
                if (p.Light != null)
                {
                    count++;
                }
            }
            return count;
        }

        private bool SpawnWeather(MapKit.Ambient ambient, Vector2 cam, float viewW, float viewH)
        {
            // Life types go through SpawnLife, which uses spots and caps.
            if (IsNewLife(ambient.type))
            {
                return SpawnLife(ambient, cam, viewW, viewH);
            }
            Sprite art = ArtOf(ambient);
            // Success is judged by whether the particle list grew, so unknown types report false.
            int before = _particles.Count;
            float left = cam.x - viewW * 0.6f;
            float top = cam.y + viewH * 0.55f;
            float x = left + Random.value * viewW * 1.2f;
            // Random spot over 120% × 110% of the view. Some types use only its x or y.
            float y = cam.y - viewH * 0.55f + Random.value * viewH * 1.1f;
            float h = viewH;
            // With no mood, weather particles ignore the wind.
            float wind = _mood != null ? _wind : 0f;
            switch (ambient.type)
            {
                case "rain":
                    // Rain is a stretched square streak aligned with its velocity, shifted upwind
                    // so it falls across the view.
                    Spawn(new Vector2(x - wind * 0.3f * h, top), new Vector2(wind * 0.35f * h, -1.6f * h),
                        0.9f, 0.003f * h, new Color(0.75f, 0.85f, 1f, 0.45f), 0f, 36, false, 0.035f * h);
                    break;
                case "snow":
                {
                    Particle flake = Spawn(new Vector2(x - wind * 1.2f * h, top),
                        new Vector2((Random.Range(-0.03f, 0.03f) + wind * 0.2f) * h, -0.09f * h),
                        12f, Random.Range(0.004f, 0.008f) * h * (art != null ? 2f : 1f),
                        new Color(1f, 1f, 1f, 0.85f), 0f, 36, false, 0f, false, art);
                    if (art != null)
                    {
                        flake.Spin = Random.Range(-40f, 40f);
                        flake.Swirl = flake.Size * 0.5f;
                    }
                    break;
                }
                case "embers":
                {
                    // Embers rise from below the view. With art they also blink and glow like
                    // sparks.
                    Particle ember = Spawn(new Vector2(x, cam.y - viewH * 0.55f),
                        new Vector2((Random.Range(-0.03f, 0.03f) + wind * 0.06f) * h, Random.Range(0.06f, 0.12f) * h),
                        8f, Random.Range(0.003f, 0.006f) * h * (art != null ? 2f : 1f),
                        art != null ? Color.white : new Color(1f, Random.Range(0.4f, 0.7f), 0.15f, 0.9f),
                        0f, 36, true, 0f, false, art);
                    if (art != null)
                    {
                        ember.Kind = "embers";
                        ember.Source = ambient;
                        ember.Blink = GameSettings.ReduceFlashing ? 0f : Random.Range(4f, 9f);
                        Glowing(ember, ambient.art[0] + "_glow", ambient);
                    }
                    break;
                }
                case "ash":
                    Spawn(new Vector2(x - wind * 0.6f * h, top),
                        new Vector2((Random.Range(-0.03f, 0.01f) + wind * 0.08f) * h, -0.05f * h),
                        14f, Random.Range(0.003f, 0.006f) * h,
                        art != null ? new Color(1f, 1f, 1f, 0.85f) : new Color(0.45f, 0.42f, 0.4f, 0.7f),
                        0f, 36, false, 0f, false, art);
                    break;
                case "motes":
                    Spawn(new Vector2(x, y),
                        new Vector2(Random.Range(-0.01f, 0.01f) * h, Random.Range(0.005f, 0.015f) * h),
                        6f, Random.Range(0.002f, 0.004f) * h, new Color(1f, 0.95f, 0.8f, 0.6f), 0f, 36, true);
                    break;
                case "dust":
                    if (_mood != null)
                    {
                        // With a mood, dust is broad, faint and blown from the upwind edge.
                        // Without one it is small, denser specks moving right.
                        float side = wind < 0f ? -1f : 1f;
                        Spawn(new Vector2(cam.x - side * viewW * 0.6f, y),
                            new Vector2(side * Random.Range(0.25f, 0.45f) * (0.6f + Mathf.Abs(wind)) * h, Random.Range(-0.02f, 0.02f) * h),
                            4f, Random.Range(0.02f, 0.05f) * h, new Color(0.9f, 0.74f, 0.54f, 0.09f), 0f, 36, true,
                            Random.Range(0.12f, 0.3f) * h);
                        break;
                    }
                    Spawn(new Vector2(cam.x - viewW * 0.6f, y),
                        new Vector2(Random.Range(0.25f, 0.45f) * h, Random.Range(-0.02f, 0.02f) * h),
                        4f, Random.Range(0.003f, 0.007f) * h, new Color(0.85f, 0.72f, 0.5f, 0.55f), 0f, 36, true);
                    break;
                case "pollen":
                    Spawn(new Vector2(x, y),
                        new Vector2(Random.Range(-0.02f, 0.02f) * h, Random.Range(-0.01f, 0.01f) * h),
                        7f, Random.Range(0.002f, 0.004f) * h, new Color(1f, 0.95f, 0.5f, 0.75f), 0f, 36, true);
                    break;
                case "petals":
                    Spawn(new Vector2(x - wind * 0.5f * h, top),
                        new Vector2((Random.Range(0.02f, 0.06f) + wind * 0.08f) * h, -0.06f * h),
                        14f, Random.Range(0.006f, 0.011f) * h * (art != null ? 2f : 1f),
                        art != null ? Color.white : new Color(1f, Random.Range(0.7f, 0.85f), 0.88f, 0.95f),
                        0f, 36, false, 0f, true, art);
                    break;
                case "spray":
                    // Spray launches upward from WaterY with gravity pulling it back.
                    Spawn(new Vector2(x, WaterY),
                        new Vector2(Random.Range(-0.05f, 0.05f) * h, Random.Range(0.15f, 0.3f) * h),
                        1.4f, Random.Range(0.004f, 0.009f) * h, new Color(1f, 1f, 1f, 0.8f), 0.4f * h, 36, true);
                    break;
            }
            return _particles.Count > before;
        }

        private Particle Spawn(Vector2 pos, Vector2 vel, float life, float size, Color color, float gravity, int order,
            bool fade, float streak = 0f, bool petal = false, Sprite sprite = null)
        {
            // Reuses a pooled particle when one exists, otherwise creates a new renderer. Pooled
            // renderers keep whatever Glow they had.
            Particle p = _particlePool.Count > 0
                ? _particlePool.Pop()
                : new Particle { Renderer = SpriteFactory.Create("Particle", _root, SpriteFactory.Circle, Color.white, order) };
            p.Renderer.enabled = true;
            p.Renderer.sortingOrder = order;
            // Explicit art wins. Otherwise a streak uses a square and everything else uses a
            // circle.
            p.Renderer.sprite = sprite != null ? sprite : streak > 0f ? SpriteFactory.Square : SpriteFactory.Circle;
            // Per-spawn extras are reset so a reused particle does not inherit its previous type's
            // behaviour.
            p.Kind = null;
            p.Source = null;
            p.Blink = 0f;
            p.Light = null;
            if (p.Glow != null)
            {
                p.Glow.enabled = false;
            }
            p.Pos = pos;
            p.Vel = vel;
            p.Life = life;
            p.Age = 0f;
            p.Size = size;
            p.Color = color;
            p.Gravity = gravity;
            p.Fade = fade;
            // Petals start spinning and swirling; other callers set these after Spawn when needed.
            p.Spin = petal ? Random.Range(-240f, 240f) : 0f;
            p.Swirl = petal ? size * Random.Range(1.5f, 3f) : 0f;
            p.SwirlPhase = Random.value * 6.3f;
            Transform tr = p.Renderer.transform;
            if (streak > 0f)
            {
                tr.localScale = new Vector3(size, streak, 1f);
                // Turned so the streak's long axis follows the velocity.
                tr.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg + 90f);
            }
            else
            {
                // Plain petals without art are squashed to 60% height.
                tr.localScale = petal && sprite == null ? new Vector3(size, size * 0.6f, 1f) : new Vector3(size, size, 1f);
                tr.localRotation = Quaternion.identity;
            }
            _particles.Add(p);
            return p;
        }

        private void UpdateParticles(float dt)
        {
            // Iterates backwards so expired particles can be removed in place.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                Particle p = _particles[i];
                p.Age += dt;
                // An expired particle is hidden, loses its glow and light, and returns to the
                // pool.
                if (p.Age >= p.Life)
                {
                    p.Renderer.enabled = false;
                    if (p.Glow != null)
                    {
                        p.Glow.enabled = false;
                    }
                    p.Light = null;
                    _particlePool.Push(p);
                    _particles.RemoveAt(i);
                    continue;
                }
                p.Vel.y -= p.Gravity * dt;
                p.Pos += p.Vel * dt;
                Transform tr = p.Renderer.transform;
                float k = p.Age / p.Life;
                // Fading particles rise and fall by sin(kπ). Others stay opaque until 85% of life,
                // then fade; for example, k = 0.9 gives 0.667.
                float alpha = p.Fade ? Mathf.Sin(k * Mathf.PI) : k > 0.85f ? (1f - k) / 0.15f : 1f;
                bool drifts = true;
                switch (p.Kind)
                {
                    case "leaves":
                    case "blossoms":
                        // Leaves and blossoms sway side to side and rock. They skip the generic
                        // swirl and spin below.
                        p.Pos.x += Mathf.Cos(p.Age * 2.2f + p.SwirlPhase) * p.Swirl * 2.2f * dt;
                        tr.localRotation = Quaternion.Euler(0f, 0f,
                            Mathf.Sin(p.Age * 2.2f + p.SwirlPhase) * 50f + p.Spin * p.Age * 0.15f);
                        drifts = false;
                        break;
                    case "fireflies":
                    {
                        // Fireflies wander in a slow loop and pulse, blinking at 0.3 Hz under
                        // ReduceFlashing.
                        p.Pos += new Vector2(Mathf.Cos(p.Age * 0.9f + p.SwirlPhase) * 0.25f,
                            Mathf.Sin(p.Age * 1.3f + p.SwirlPhase * 1.7f) * 0.18f) * (_unit * dt);
                        float rate = GameSettings.ReduceFlashing ? 0.3f : p.Blink;
                        float glow = 0.5f + 0.5f * Mathf.Sin(p.Age * rate * Mathf.PI * 2f + p.SwirlPhase);
                        alpha *= 0.15f + 0.85f * glow * glow;
                        drifts = false;
                        break;
                    }
                    case "sparks":
                    case "embers":
                        if (p.Blink > 0f && !GameSettings.ReduceFlashing)
                        {
                            // Sparks and embers with a blink rate shimmer between 50% and 100%
                            // alpha.
                            alpha *= 0.75f + 0.25f * Mathf.Sin(p.Age * p.Blink * Mathf.PI * 2f + p.SwirlPhase);
                        }
                        break;
                }
                if (drifts)
                {
                    if (p.Swirl > 0f)
                    {
                        p.Pos += new Vector2(Mathf.Cos(p.Age * 2.3f + p.SwirlPhase), Mathf.Sin(p.Age * 3.1f + p.SwirlPhase))
                            * (p.Swirl * dt * 2.5f);
                    }
                    if (p.Spin != 0f)
                    {
                        tr.localRotation = Quaternion.Euler(0f, 0f, p.Spin * p.Age);
                    }
                }
                // Particles are positioned in world space at z = 0.
                tr.position = new Vector3(p.Pos.x, p.Pos.y, 0f);
                p.Renderer.color = new Color(p.Color.r, p.Color.g, p.Color.b, p.Color.a * alpha);
                if (p.Glow != null && p.Glow.enabled)
                {
                    p.Glow.transform.position = tr.position;
                    p.Glow.color = new Color(1f, 1f, 1f, alpha * 0.5f);
                }
                if (p.Light != null)
                {
                    // The light follows the particle's faded alpha and uses its own phase.
                    FxLight.Emit(p.Light.curve, p.Age + p.SwirlPhase, p.Pos, 5f, 0f, false,
                        AmbientLife.ColorOf(p.Light.color), alpha * p.Light.gain, LightPriority.Map);
                }
            }
        }

        /// <summary>
        /// One parallax layer: its tiles, scroll factor, drift and placement. Alpha is -1 until a
        /// weather fade first sets it.
        /// </summary>
        private sealed class Strip
        {
            public SpriteRenderer[] Tiles;
            public float Factor;
            public float Drift;
            public float Width;
            public float Offset;
            public float BaseY;
            public float FactorY;
            public float WindDrift;
            public float WeatherFade;
            public int Order;
            public float CurrentY;
            public float Alpha = -1f;
        }

        /// <summary>
        /// Animation and ground state for one prop renderer. Grounded stays null until the first
        /// check, LostAt stays -1 until the prop starts falling, and GroundBelow is -1 until
        /// measured (0 means no ground was found).
        /// </summary>
        private sealed class PropView
        {
            public SpriteRenderer Renderer;
            public Sprite[] Frames;
            public MapKit.Prop E;
            public Vector3 Base;
            public float Rnd;
            public float NextFlick;
            public float FrameT;
            public float SpinAngle;
            public float WindPhase;
            public Strip Layer;
            public bool? Grounded;
            public float Drop;
            public PropView Carrier;
            public bool CarrierChecked;
            public List<PropView> HeldByProps;
            public List<SpriteRenderer> HeldByBuildings;
            public List<Vector3> HeldByStart;
            public float FlipX = 1f;
            public float HangSign = 1f;
            public bool On = true;
            public float LostAt = -1f;
            public int GroundBelow = -1;
        }

        /// <summary>
        /// One flyer slot, cycling between waiting (Wait counting down) and alive (position, speed,
        /// scale and phase). Followers mirror it.
        /// </summary>
        private sealed class FlyerView
        {
            public SpriteRenderer Renderer;
            public float X;
            public float Y;
            public float V;
            public float S;
            public float Ph;
            public float Wait;
            public bool Alive;
            public readonly List<SpriteRenderer> Flock = new List<SpriteRenderer>();
        }

        /// <summary>
        /// All flyer slots for one kit flyer, sharing frames and an optional strip for lift.
        /// </summary>
        private sealed class FlyerGroup
        {
            public MapKit.Flyer E;
            public Sprite[] Frames;
            public Strip Layer;
            public readonly List<FlyerView> Items = new List<FlyerView>();
        }

        /// <summary>
        /// Countdown until an event next fires.
        /// </summary>
        private sealed class EventState
        {
            public MapKit.MapEvent E;
            public float Next;
        }

        /// <summary>
        /// Pooled particle. Kind and Source choose special motion and cap counting; Glow persists
        /// across reuses.
        /// </summary>
        private sealed class Particle
        {
            public SpriteRenderer Renderer;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Life;
            public float Age;
            public float Size;
            public float Spin;
            public float Gravity;
            public Color Color;
            public bool Fade;
            public float Swirl;
            public float SwirlPhase;
            public string Kind;
            public MapKit.Ambient Source;
            public float Blink;
            public SpriteRenderer Glow;
            public MapKit.LightTag Light;
        }

        /// <summary>
        /// Lightning or meteor line, destroyed at Life. Vel, Color and Length are used only when
        /// Meteor is set.
        /// </summary>
        private sealed class Bolt
        {
            public LineRenderer Line;
            public float Age;
            public float Life;
            public Vector2 Vel;
            public bool Meteor;
            public Color Color;
            public float Length;
        }
    }
}
