using UnityEngine;
using System.Collections.Generic;
using TankTyrant.Meta;
namespace TankTyrant.Presentation.Game
{
public sealed class EffectsView
{
    readonly Transform _parent; readonly List<Burst> _bursts = new(); readonly List<Floater> _floaters = new();
    readonly Stack<SpriteRenderer> _pool = new(); readonly List<Anim> _anims = new();
    struct Anim { public SpriteRenderer Sprite; public List<string> Frames; public Vector2 Pivot; public float Age, Life; public Vector2 Drift; public string Light; public float Width, Angle; }
    public EffectsView(Transform parent) { _parent = parent; }
    // A class's own packed effect frames, when it has them.
    public ClassFxView Fx { get; set; }
    private bool Has(string id) { return Fx != null && ClassFxView.Has(id); }
    public void Explosion(Vector2 at, float radius, Color? tint = null, bool ownArt = false)
    {
        // A class may tint the blast toward its own palette: its impact frames when the pack has
        // them, a painted ring otherwise.
        if (tint is { } c && Has("class_impact")) { Fx.Play("class_impact", at, radius * 2.6f, new Color(c.r, c.g, c.b, 1f), 19); if (GraphicsQuality.AtLeast(2) && Has("class_impact_core")) Fx.Play("class_impact_core", at, radius * 2.6f, Color.white, 23); }
        else if (tint is { } h)
        {
            var ca = h;
            Spawn(at, radius * 1.6f, 0.3f, new Color(ca.r, ca.g, ca.b, 0.55f), 23);
            Spawn(at, radius * 3.6f, 0.7f, new Color(ca.r, ca.g, ca.b, 0.30f), 19);
        }
        var fx = BrulArt.Fx;
        // A shell that carries its own way of announcing itself draws that; here it stands in
        // for no burst at all.
        if (!ownArt) { if (Ground.Count > 0 && radius >= 10f) {
            // Scale maps the blast diameter onto the frame's world width; a radius of 20 gives 20
            // × 3.4 / 8.533334 ≈ 7.97.
            var scale = radius * 3.4f / 8.533334f;
            // The pivot sits near the bottom of the frame, so the burst rises from the impact
            // point instead of centring on it. Playback runs at 24 frames a second: 30 frames last
            // 1.25 s.
            Play(Ground, new Vector2(0.5f, 0.104f), at, 0f, scale, Ground.Count / 24f, Vector2.zero, order: 22, light: "grond");
            // The glow plays only when it has exactly as many frames as the burst, so both stay in
            // step frame for frame.
            if (GraphicsQuality.AtLeast(2) && GroundGlow.Count == Ground.Count) PlayGlow(GroundGlow, new Vector2(0.5f, 0.104f), at, 0f, scale * 2f, Ground.Count / 24f, order: 23);
        } else if (Small.Count > 0) {
            // A splinter, a single bomb: its own small burst, still glowing.
            var scale = radius * 3.4f / 4.266667f;
            Play(Small, SmallPivot, at, 0f, scale, Small.Count / 30f, Vector2.zero, order: 22, light: "kleine_inslag");
            if (GraphicsQuality.AtLeast(2) && SmallGlow.Count > 0) PlayGlow(SmallGlow, SmallPivot, at, 0f, scale * 2f, SmallGlow.Count / 30f, order: 23);
        }
        else if (fx != null && fx.explosie != null && fx.explosie.Count > 0)
        {
            var scale = radius * 2.6f / 6.4f;
            // This path has a fixed life of 0.65 s whatever the frame count, so its playback speed
            // follows the number of frames.
            Play(fx.explosie, Pivot(fx.explosie_pivot01), at, 0, scale, 0.65f, Vector2.zero, order: 22);
            Spawn(at, radius * 3.2f, 0.6f, new Color(1f, 0.85f, 0.4f, 0.25f), 19);
        }
        else
        {
            Spawn(at, radius * 2.2f, 0.45f, new Color(1f, 0.55f, 0.15f, 0.9f), 20);
            Spawn(at, radius * 1.2f, 0.25f, new Color(1f, 1f, 0.8f, 1f), 21);
            Spawn(at, radius * 3.2f, 0.6f, new Color(1f, 0.69f, 0.36f, 0.35f), 19);
        }
        }
        // Shake only rises here, never falls: a radius of 16 asks for 2, and anything under 8
        // still asks for 1, above 48 at most 6.
        Shake = Mathf.Max(Shake, Mathf.Clamp(radius / 8f, 1f, 6f));
    }
    // The cannon's own muzzle flash, turned with the barrel, with its glow layer on higher
    // graphics settings.
    public void Shot(Vector2 muzzle, float angleDegrees)
    {
        var fx = BrulArt.Fx;
        // Smoke is read from the same pack, so without muzzle frames neither is drawn.
        if (fx?.mondingsvuur == null) return;
        Play(fx.mondingsvuur, Pivot(fx.mondingsvuur_pivot01), muzzle, angleDegrees, 1f, 0.19f, Vector2.zero, order: 24, light: "mondingsvuur");
        // The glow list is looked up once and kept; when a glow frame is missing it stays null and
        // is looked up again on each shot.
        if (GraphicsQuality.AtLeast(2) && (_muzzleGlow ??= GlowOf(fx.mondingsvuur)) != null)
            PlayGlow(_muzzleGlow, Pivot(fx.mondingsvuur_pivot01), muzzle, angleDegrees, 2f, 0.19f, order: 25);
        // Smoke rising from the muzzle after the shot.
        Play(fx.rook, Pivot(fx.rook_pivot01), muzzle, angleDegrees, 1f, 0.7f, new Vector2(0f, 6f), order: 23);
    }
    /// <summary>
    /// Anything but a two-element array falls back to the frame's centre.
    /// </summary>
    static Vector2 Pivot(float[] p) => p == null || p.Length != 2 ? new Vector2(0.5f, 0.5f) : new Vector2(p[0], p[1]);
    static readonly Vector2 SmallPivot = new Vector2(0.5f, 0.1667f);
    // An animation attached to nothing: it puts on a sprite of its own, walks the recorded
    // frames across its life, and lets go. Scaled and turned as the caller said, and moving
    // along `drift` while it plays.
    void Play(List<string> frames, Vector2 pivot, Vector2 at, float angle, float scale, float life, Vector2 drift, int order, string light = null)
    {
        // Each animation makes a new object and Update destroys it at the end of its life; only
        // the circle bursts are pooled.
        var s = SpriteFactory.Create("FxAnim", _parent, BrulArt.Sprite(frames[0], pivot), Color.white, order);
        s.transform.position = at;
        s.transform.rotation = Quaternion.Euler(0, 0, angle);
        s.transform.localScale = Vector3.one * scale;
        // Only effects given a light carry one.
        var tex = light != null ? BrulArt.Texture(frames[0]) : null;
        // Width turns the first frame's pixel width into world units at 60 pixels a unit: 192 px
        // at scale 1 gives 3.2.
        _anims.Add(new Anim { Sprite = s, Frames = frames, Pivot = pivot, Life = life, Drift = drift, Light = light, Angle = angle, Width = tex != null ? tex.width / 60f * scale : 0 });
    }

    /// <summary>
    /// Builds paths like effecten/grond/ground_explosion_00.png. A single missing frame returns an
    /// empty list, so callers test Count and never play a partial animation.
    /// </summary>
    static List<string> Frames(string folder, string name, int count, string format = "00")
    {
        var fs = new List<string>();
        // The format string sets zero padding: "00" gives _07, "0" gives _7.
        for (int i = 0; i < count; i++) { var f = $"effecten/{folder}/{name}_{i.ToString(format)}.png"; if (BrulArt.Texture(f) == null) return new List<string>(); fs.Add(f); }
        return fs;
    }
    /// <summary>The ground-impact burst's own glow layer.</summary>
    static List<string> GroundGlow => _groundGlow ??= Frames("grond", "ground_explosion_gloed", 30);
    static List<string> AirburstGlow => _airburstGlow ??= Frames("airburst", "airburst_gloed", 24);
    static List<string> _ground, _airburst, _flak, _smoke, _splashWater, _splashLava, _small, _smallGlow, _muzzleGlow,
        _groundGlow, _airburstGlow;

    static List<string> Small => _small ??= Frames("inslag_klein", "inslag_klein", 18);
    static List<string> SmallGlow => _smallGlow ??= Frames("inslag_klein", "inslag_klein_gloed", 18);
    /// <summary>The same-named frames with "_gloed" before the frame number: their own glow layer,
    /// or null when any frame lacks one.</summary>
    static List<string> GlowOf(List<string> frames)
    {
        var glow = new List<string>();
        // The suffix goes before the last underscore: x_07.png becomes x_gloed_07.png. A path with
        // no underscore gives -1 here and Substring throws.
        foreach (var f in frames) { int cut = f.LastIndexOf('_'); string g = f.Substring(0, cut) + "_gloed" + f.Substring(cut); if (BrulArt.Texture(g) == null) return null; glow.Add(g); }
        return glow;
    }
    // Glow layers are drawn with an additive material, so they can only brighten what is below.
    static Material _additive;
    void PlayGlow(List<string> frames, Vector2 pivot, Vector2 at, float angle, float scale, float life, int order)
    {
        // Without the shader no glow plays at all; the load is tried again on each call until it
        // succeeds.
        if (_additive == null)
        {
            var sh = Resources.Load<Shader>("Shaders/SpriteAdditive");
            if (sh == null) return;
            _additive = new Material(sh) { name = "Fx glow (additive)" };
        }
        Play(frames, pivot, at, angle, scale, life, Vector2.zero, order);
        // Relies on Play having just appended this animation as the last entry.
        _anims[_anims.Count - 1].Sprite.sharedMaterial = _additive;
    }

    static List<string> SplashWater => _splashWater ??= Frames("splash", "water", 24);
    static List<string> SplashLava => _splashLava ??= Frames("splash", "lava", 24);
    /// <summary>Something falls into water or lava: a splash at the surface, wide enough for what fell.</summary>
    public void Splash(Vector2 surface, float radius, bool lava)
    {
        var frames = lava ? SplashLava : SplashWater;
        if (frames.Count == 0) return; // an unpackaged build keeps silence
        bool big = radius >= 10f;
        // Radii below 6 are drawn as 6, so even a tiny splash stays visible.
        var scale = Mathf.Max(radius, 6f) * 3.2f / 6.4f;
        Play(frames, new Vector2(0.5f, 0.219f), surface, 0f, scale,
            frames.Count / 24f, Vector2.zero, order: 22);
        // Anim is a struct, but Sprite is a reference, so the flip reaches the live renderer.
        var a = _anims[_anims.Count - 1];
        if (Random.value < 0.5f) a.Sprite.flipX = true;
        if (!Quiet) GameAudio.PlayAt((lava ? "splash_lava" : "splash_water") + (big ? "" : "_small"), surface, big ? 0.9f : 0.6f);
        Shake = Mathf.Max(Shake, big ? 1.5f : 0.5f);
    }

    /// <summary>Ground impact explosion, thirty frames.</summary>
    static List<string> Ground => _ground ??= Frames("grond", "ground_explosion", 30);
    /// <summary>All frames or none: a missing frame leaves the list empty.</summary>
    static List<string> AirburstFrames => _airburst ??= Frames("airburst", "airburst", 24);
    static List<string> FlakFrames => _flak ??= Frames("gatling", "flak", 10, "0");
    static List<string> SmokeFrames => _smoke ??= Frames("raket", "smoke_puff", 8, "0");
    /// <summary>A shell going off in the air: twenty-four frames, with a plain flash when the
    /// frames are missing.</summary>
    public void Airburst(Vector2 at, float scale = 1f)
    {
        // The fallback uses a fixed 18-unit flash and leaves the shake alone.
        if (AirburstFrames.Count == 0) { Spawn(at, 18f, 0.35f, new Color(1f, 0.8f, 0.4f, 0.9f), 28); return; }
        // Its own glow layer on top on higher graphics settings.
        Play(AirburstFrames, new Vector2(0.5f, 0.5f), at, 0f, 0.55f * scale, AirburstFrames.Count / 30f, Vector2.zero, order: 29, light: "airburst");
        if (GraphicsQuality.AtLeast(2) && AirburstGlow.Count == AirburstFrames.Count)
            PlayGlow(AirburstGlow, new Vector2(0.5f, 0.5f), at, 0f, 0.55f * scale * 2f, AirburstFrames.Count / 30f, order: 30);
        Shake = Mathf.Max(Shake, 1.5f);
    }
    /// <summary>The gatling's own burst on a hit, at a random turn.</summary>
    public void Flak(Vector2 at)
    {
        if (FlakFrames.Count > 0) Play(FlakFrames, new Vector2(0.5f, 0.5f), at, Random.Range(0f, 360f), 0.35f, FlakFrames.Count / 20f, Vector2.zero, order: 28);
    }

    /// <summary>A round that drifts off its target goes off as one of two air bursts,
    /// twenty-eight frames each.</summary>
    static List<string> FlakMisA => _flakMisA ??= Frames("flak_mis", "flak_mis_a", 28);
    static List<string> FlakMisB => _flakMisB ??= Frames("flak_mis", "flak_mis_b", 28);
    /// <summary>The low-graphics version of the missed burst, fourteen frames.</summary>
    static List<string> FlakMisLow => _flakMisLow ??= Frames("flak_mis/laag", "flak_mis", 14);
    static List<string> _flakMisA, _flakMisB, _flakMisLow;
    /// <summary>The missed burst's width in world units at size 1.</summary>
    public const float FlakMisWidth = 24f;
    public void FlakMiss(Vector2 at, Vector2 drift, int variant, float size)
    {
        // Low graphics plays the smaller, shorter version; medium and up the full one.
        bool low = !GraphicsQuality.AtLeast(1);
        // Variant 0 picks A; any other value picks B.
        var frames = low ? FlakMisLow : variant == 0 ? FlakMisA : FlakMisB;
        if (frames.Count == 0) { Flak(at); return; } // an unpackaged build keeps silence
        // Sized by the caller's size, whichever version's frame width is in play.
        float width = low ? 96f : 192f;
        // The scale divides the wanted width by the frame's own world width: size 1 on full frames
        // gives 24 / (192 / 60) = 7.5, on low frames 24 / 1.6 = 15.
        Play(frames, new Vector2(0.5f, 0.5f), at, 0f, FlakMisWidth * size / (width / 60f), 1.4f, drift, order: 25, light: "flak_mis");
        Shake = Mathf.Max(Shake, 0.6f);
    }

    /// <summary>A puff of a rocket's smoke trail, rising as it plays; a plain dot when the frames
    /// are missing.</summary>
    public void MissileSmoke(Vector2 at) { if (SmokeFrames.Count > 0) Play(SmokeFrames, new Vector2(0.5f, 0.5f), at, Random.Range(0f, 360f), 0.18f, SmokeFrames.Count / 11f, new Vector2(0f, 6f), order: 26); else TrailDot(at); }
    public void HealBurst(Vector2 at, float radius, bool wave = false)
    {
        // The pack's own heal burst and heal wave, in their colour-blind versions when that
        // setting is on; painted rings otherwise.
        string cb = GameSettings.ColorBlind != ColorVisionMode.Off ? "_cb" : "";
        // A wave without its own frames falls through to the burst, then to the painted rings.
        if (wave && Has("heal_wave" + cb)) { Fx.Play("heal_wave" + cb, at, 80f, Color.white, 150); return; }
        if (Has("heal_burst" + cb)) { Fx.Play("heal_burst" + cb, at, radius * 2.1f, Color.white, 20); return; }
        var g = Palette.Of(ColorRole.Heal);
        Spawn(at, radius * 2f, 0.6f, new Color(g.r * 0.8f, g.g, g.b * 0.9f, 0.55f), 20);
        Spawn(at, radius * 1.1f, 0.4f, new Color(Mathf.Lerp(g.r, 1f, 0.75f), Mathf.Lerp(g.g, 1f, 0.75f), Mathf.Lerp(g.b, 1f, 0.75f), 0.8f), 21);
    }
    public void Heal(Vector3 at, int amount) =>
        AddFloater(new Floater { World = at + new Vector3(0, 18), Text = "+" + amount, Color = Palette.Of(ColorRole.Heal), Age = 0f });
    public void Flash(Vector2 at, float size, Color color, float life)
    {
        // The pack's own flash frames when there are any.
        if (Has("flash_pop"))
        {
            // The pack's flash is made 0.2 more opaque, with the alpha clamped to 1; the life
            // argument goes unused on this path.
            Fx.Play("flash_pop", at, size * 1.1f, new Color(color.r, color.g, color.b, Mathf.Clamp01(color.a + 0.2f)), 28);
            return;
        }
        Spawn(at, size, life, color, 28);
    }
    public void ChargeGlow(Vector2 at, float size, Color color, float life) => Spawn(at, size, life, color, 28);
    public void ClusterBurst(Vector2 at)
    {
        // The pack's own cluster burst frames when there are any.
        if (Has("cluster_burst")) { Fx.Play("cluster_burst", at, 80f, Color.white, 24); Shake = Mathf.Max(Shake, 5f); return; }
        Spawn(at, 40f, 0.35f, new Color(1f, 0.95f, 0.7f, 0.95f), 24);
        Spawn(at, 70f, 0.6f, new Color(1f, 0.6f, 0.2f, 0.4f), 23);
        for (int i = 0; i < 24; i++)
        {
            float a = i * Mathf.PI * 2f / 24f;
            Spawn(at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(8f, 22f), Random.Range(2f, 4f), Random.Range(0.3f, 0.7f),
                  i % 2 == 0 ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.45f, 0.2f), 25, grow: false);
        }
        Shake = Mathf.Max(Shake, 5f);
    }
    public void Quake(Vector2 at)
    {
        Shake = Mathf.Max(Shake, 14f);
        // Shake is set first, so the quake shakes even when the pack draws the rest.
        if (Has("quake_aardschok")) return;
        // Expanding dust rings
        Spawn(at, 90f, 0.7f, new Color(0.75f, 0.6f, 0.45f, 0.35f), 19);
        Spawn(at, 55f, 0.5f, new Color(0.9f, 0.8f, 0.6f, 0.3f), 19);
    }
    public void Lightning(Vector2 a, Vector2 b)
    {
        // The pack's own bolt when it can draw one.
        if (Has("volt_chain_mid") && Fx.Bolt(a, b, 29)) { Shake = Mathf.Max(Shake, 2f); return; }
        // Fallback: a chain of dots wiggling along the line.
        int segs = Mathf.Max(6, (int)((b - a).magnitude / 4f));
        // Unit normal to the line, so the wiggle moves dots sideways; when a equals b this is zero
        // and the dots pile up.
        var dir = new Vector2(-(b - a).y, (b - a).x).normalized;
        for (int i = 0; i <= segs; i++)
        {
            float t = i / (float)segs;
            // The end points never wiggle, so the bolt stays pinned to both targets.
            float wig = (i == 0 || i == segs) ? 0 : (Mathf.PerlinNoise(t * 9f, Time.time * 3f) - 0.5f) * 14f;
            var p = Vector2.Lerp(a, b, t) + dir * wig;
            Spawn(p, 3.2f, 0.35f, new Color(0.7f, 0.85f, 1f, 0.95f), 29, grow: false);
            Spawn(p, 7f, 0.25f, new Color(0.45f, 0.7f, 1f, 0.35f), 28, grow: false);
        }
        Shake = Mathf.Max(Shake, 2f);
    }
    // Note = a status line on a pill plate: drifts up, holds, fades.
    public void Note(Vector3 at, string text, Color color) =>
        AddFloater(new Floater { World = at + new Vector3(0, 30), Text = text, Color = color, Age = -0.1f, Medium = true, Badge = BadgeKind.Note, Plate = "pill_note" });
    /// <summary>An announcement over a tank, on the given plate and with the given icon when
    /// there are any.</summary>
    public void Banner(Vector3 at, string text, BadgeKind badge, Color color, string plate = null, string icon = null, bool big = true)
        => AddFloater(new Floater { World = at + new Vector3(0, 40), Text = text, Color = color, Age = -0.2f, Big = big, Medium = !big, Badge = badge, Plate = plate, Icon = icon });
    public void Flame(Vector2 at, float size)
    {
        float t = Random.value;
        Color c = Color.Lerp(new Color(1f, 0.92f, 0.45f, 0.95f), new Color(1f, 0.35f, 0.08f, 0.85f), t);
        Spawn(at + Random.insideUnitCircle * size * 0.25f, size * Random.Range(0.7f, 1.2f), Random.Range(0.18f, 0.32f), c, 25);
    }
    public void TrailDot(Vector2 at) => Spawn(at, 2.5f, 0.6f, new Color(1f, 0.9f, 0.6f, 0.7f), 15, grow: false);
    public void Critical(Vector3 at, string text)
    {
        // A critical hit: a big gold banner with its star.
        AddFloater(new Floater { World = at + new Vector3(0, 40), Text = text, Color = new Color(1f, 0.82f, 0.2f), Age = -0.2f, Big = true, Badge = BadgeKind.Banner, Plate = "banner_crit", Icon = "crit" });
        Shake = Mathf.Max(Shake, 7f);
    }
    // Shake without an indicator.
    public void Nudge(float amount) => Shake = Mathf.Max(Shake, amount);
    public void Damage(Vector3 at, int amount, int tank = -1, bool mine = false)
    {
        // A scoring visitor draws nothing — the numbers would cost without reason.
        if (Quiet) return;
        // Damage numbers float up and fade; colour and size follow the amount.
        // Hits taken by the same tank stack instead of whiting each other out.
        for (int i = 0; i < _floaters.Count; i++)
        {
            var f = _floaters[i];
            // Only a plain number for the same known tank, under 0.6 s old, merges; tank -1 always
            // adds a new floater.
            if (tank < 0 || f.Tank != tank || f.Age > 0.6f || f.Size <= 0 || f.Badge != BadgeKind.None) continue;
            // The age resets so the total gets a fresh full life; Floater is a struct, so it is
            // written back.
            f.Amount += amount; Style(ref f, mine); f.Age = 0; _floaters[i] = f; return;
        }
        var fl = new Floater { World = at + new Vector3(0, 18), Tank = tank, Amount = amount, Age = 0, Turn = Random.Range(-6f, 6f) };
        Style(ref fl, mine);
        _floaters.Add(fl);
    }
    static void Style(ref Floater f, bool mine)
    {
        f.Text = "-" + f.Amount;
        // Bands: under 100 → 26, under 250 → 32, under 500 → 40, else 52.
        f.Size = f.Amount < 100 ? 26 : f.Amount < 250 ? 32 : f.Amount < 500 ? 40 : 52;
        // Colour-blind mode uses fewer, higher-contrast steps and no red ramp.
        if (GameSettings.ColorBlind != ColorVisionMode.Off) { f.Color = mine ? Palette.Of(ColorRole.Damage) : f.Amount < 250 ? Color.white : (Color)new Color32(255, 225, 77, 255); return; }
        // Your own tank hurt shows red; others show white→yellow→orange→red by magnitude.
        f.Color = mine ? new Color32(255, 74, 58, 255) : f.Amount < 100 ? (Color32)Color.white : f.Amount < 250 ? new Color32(255, 210, 63, 255) : f.Amount < 500 ? new Color32(255, 154, 46, 255) : new Color32(255, 74, 58, 255);
    }
    void Spawn(Vector2 at, float size, float life, Color color, int order, bool grow = true)
    {
        // Pooled circle sprites; the size comes through the scale.
        var s = _pool.Count > 0 ? _pool.Pop() : SpriteFactory.Create("Fx", _parent, SpriteFactory.Circle, color, order);
        s.gameObject.SetActive(true);
        s.color = color; s.sortingOrder = order;
        // A growing burst starts at 0.1 scale, and Update resizes it from its first frame on.
        s.transform.position = at; s.transform.localScale = Vector3.one * (grow ? 0.1f : size);
        // A growing burst remembers the scale it is meant to reach; a fixed one keeps its size.
        _bursts.Add(new Burst { Sprite = s, Age = 0, Life = life, Radius = grow ? size : -size });
    }
    public void Update(float dt)
    {
        // Animations: the frame matching how far through their life they are.
        for (int i = _anims.Count - 1; i >= 0; i--)
        {
            var a = _anims[i]; a.Age += dt;
            // Life drives the removal, so an animation with a life of zero or less goes on the
            // very next update.
            if (a.Age >= a.Life) { Object.Destroy(a.Sprite.gameObject); _anims.RemoveAt(i); continue; }
            // Clamped so the last frame holds while Age nears Life, and the index never runs past
            // the end.
            int f = Mathf.Min(a.Frames.Count - 1, (int)(a.Age / a.Life * a.Frames.Count));
            a.Sprite.sprite = BrulArt.Sprite(a.Frames[f], a.Pivot);
            if (a.Drift != Vector2.zero) a.Sprite.transform.position += (Vector3)(a.Drift * dt);
            if (a.Light != null) FxLight.Emit(a.Light, a.Age, a.Sprite.transform.position, a.Width, a.Angle, a.Sprite.flipX);
            _anims[i] = a;
        }
        for (int i = _bursts.Count - 1; i >= 0; i--)
        {
            var b = _bursts[i]; b.Age += dt;
            float t = b.Age / b.Life;
            if (t >= 1f) { b.Sprite.gameObject.SetActive(false); _pool.Push(b.Sprite); _bursts.RemoveAt(i); continue; }
            // A square-root ease: fast at first, then slowing. At t = 0.25 it is halfway from 20%
            // to 100% of the radius.
            if (b.Radius > 0) b.Sprite.transform.localScale = Vector3.one * Mathf.Lerp(b.Radius * 0.2f, b.Radius, Mathf.Sqrt(t));
            // Alpha is cut again from the current colour each frame, so the fade compounds and
            // runs faster than a straight line.
            var c = b.Sprite.color; b.Sprite.color = new Color(c.r, c.g, c.b, c.a * (1f - t * 0.15f) * (1f - t));
            _bursts[i] = b;
        }
        for (int i = _floaters.Count - 1; i >= 0; i--)
        {
            // Floating text rises and stays for 1.4 seconds.
            var f = _floaters[i]; f.Age += dt; f.World += new Vector3(0, 20 * dt);
            if (f.Age > 1.4f) _floaters.RemoveAt(i); else _floaters[i] = f;
        }
        // Shake falls off at 12 units a second: the quake's 14 settles in about 1.17 s.
        Shake = Mathf.MoveTowards(Shake, 0f, dt * 12f);
    }
    public float Shake { get; private set; }
    public IReadOnlyList<Floater> Floaters => _floaters;
    /// <summary>A scoring visitor draws nothing — the numbers would cost without reason.</summary>
    public bool Quiet { get; set; }
    /// <summary>Drops the screen's remaining damage numbers: a visitor starts on a clean one.</summary>
    internal void ClearFloaters() => _floaters.Clear();
    /// <summary>
    /// Quiet drops banners and notes, and Damage checks it as well; Heal goes through here too.
    /// </summary>
    void AddFloater(Floater f) { if (!Quiet) _floaters.Add(f); }
    struct Burst { public SpriteRenderer Sprite; public float Age, Life, Radius; }
    /// <summary>
    /// Size above zero marks a damage number. Only those floaters can merge.
    /// </summary>
    public struct Floater { public Vector3 World; public string Text; public Color Color; public float Age, Turn; public int Size, Tank, Amount; public bool Big, Medium; public BadgeKind Badge; public string Plate, Icon; }
}
}
