using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game;

/// <summary>
/// Renders a projectile kit's art: shell flames, flares, streaks and particles, pooled because a burst
/// can be a hundred pieces. Art is facing right at its pivot, so a particle's local X is its axis —
/// handy for velocity-aligned motes. Everything here is decoration of no consequence.
/// </summary>
public sealed class ProjectileKitView
{
    private const float ShellLength = 5f;
    private const int MaxParticles = 500;
    private const int ReservedParticles = 120;

    private readonly Transform _parent;

    public ProjectileKitView(Transform parent) => _parent = parent;

    private static readonly Vector2 Centre = new(0.5f, 0.5f);

    private sealed class Shell
    {
        public SpriteRenderer Flame, Flare, Streak;
        public LineRenderer Ribbon;
        public float Fire, Smoke, Spark, Theme, Glitter;
        // The projectile's last recorded positions (time, seconds) — the piecewise-linear ribbon's
        // points; a streak twists and lags around turns instead of swinging rigidly.
        public ProjectileKitArt.Kit Kit;
        public readonly List<(Vector2 At, float Time)> Path = new();
        // Which projectile last wore this slot: the trail restarts when it changes underfoot.
        public int Id = -1;
        // This fragment's colour slot and its recolour (−1 and white when it isn't one of the
        // kit's fragments) — so sparks, flame, streak and trail all take its colour.
        public int Slot = -1;
        public Color Tint = Color.white;
    }

    private sealed class Particle
    {
        public SpriteRenderer Sprite;
        public List<string> Frames;
        public float Fps, Age, Life, Size0, Size1, Drag, Alpha, Spin;
        public Vector2 Velocity, Pivot;
        public bool Align, Once, Fade;
        public Color Color;
    }

    private float _time;

    /// <summary>Note which projectiles this frame are fragments of a burst — their order along its line
    /// and the burst's length — so each can wear its own colour and the explosion it leaves can too.
    /// A shard that is gone is forgotten.</summary>
    // A dictionary rebuild every frame churned the garbage collector for no reason — a shell is
    // nothing if not short-lived, so ~50 of them in flight, to maybe a handful each frame, is a haze of
    // dictionaries to collect. So the bookkeeping is grow-only and reused: dictionaries that Clear()
    // between frames, the one scratch list made a field.
    private readonly Dictionary<int, (int Slot, int Burst)> _bursts = new();
    private readonly Dictionary<int, (Vector2 At, Color Tint)> _lastFragment = new();
    private readonly List<int> _fresh = new(), _gone = new();
    private readonly HashSet<int> _present = new();

    public void NoteFragments(List<int> ids)
    {
        _present.Clear(); _fresh.Clear();
        foreach (var id in ids)
        {
            _present.Add(id);
            // Only ids not seen before are grouped, so a fragment keeps the slot it was first
            // given even after its neighbours are gone.
            if (!_bursts.ContainsKey(id)) _fresh.Add(id);
        }
        FindBursts(_bursts, _fresh, _gone, _present);
        // Iterating a dictionary and Remove()-ing inside one the same pass throws, so — as
        // everywhere this codebase does it — the passing is collected first and then dropped.
        _gone.Clear();
        foreach (var id in _lastFragment.Keys) if (!_present.Contains(id)) _gone.Add(id);
        foreach (var id in _gone) _lastFragment.Remove(id);
    }

    /// <summary>Group this frame's new shards into contiguous bursts (consecutive projectile ids come
    /// from one split) and forget the ids that left — so that bursts live at the same time don't
    /// share one split.</summary>
    private static void FindBursts(Dictionary<int, (int Slot, int Burst)> bursts, List<int> fresh, List<int> gone, HashSet<int> present)
    {
        // Runs are found over sorted ids, so the order of the caller's list does not matter.
        fresh.Sort();
        // Each call consumes one run and returns the index just past it, so the loop needs no
        // body.
        for (var i = 0; i < fresh.Count; i = FindBursts(fresh, bursts, i))
        {
        }
        gone.Clear();
        foreach (var id in bursts.Keys) if (!present.Contains(id)) gone.Add(id);
        foreach (var id in gone) bursts.Remove(id);
    }

    private static int FindBursts(List<int> fresh, Dictionary<int, (int Slot, int Burst)> bursts, int start)
    {
        var end = start;
        while (end + 1 < fresh.Count && fresh[end + 1] == fresh[end] + 1) end++;
        // Slot is the id's index within its run of consecutive ids, and Burst is the run's length.
        // For example, fresh ids 7, 8, 9 and 12 give 7:(0,3), 8:(1,3), 9:(2,3) and 12:(0,1).
        for (var i = start; i <= end; i++) bursts[fresh[i]] = (i - start, end - start + 1);
        return end + 1;
    }

    /// <summary>The kit colour of a projectile near a point, for the explosion its hit leaves — the
    /// nearest one within a few metres (null when none), and forgotten.</summary>
    public Color? FragmentTint(Vector2 at, float within = 12f)
    {
        // The search starts at the squared radius, so only fragments within `within` count. With
        // the default of 12 that is 144. A later fragment at exactly the best distance replaces an
        // earlier one.
        var best = -1; var bestD = within * within;
        foreach (var (id, fragment) in _lastFragment)
        {
            var d = (fragment.At - at).sqrMagnitude;
            if (d > bestD) continue;
            bestD = d; best = id;
        }
        if (best < 0) return null;
        var tint = _lastFragment[best].Tint;
        // The entry is removed once used, so one fragment colours at most one explosion.
        _lastFragment.Remove(best);
        return tint;
    }
    private readonly List<Shell> _shells = new();

    // One ribbon's points for one frame — a shell needs these every frame for its whole flight, the
    // very thing a busy round cannot afford to allocate (207.2): reused, ever.
    private static readonly List<Vector3> RibbonPoints = new();
    private readonly List<Particle> _particles = new();
    private readonly Stack<SpriteRenderer> _pool = new();

    private static Vector2 Pivot(float[] p, Vector2 fallback) => p == null || p.Length != 2 ? fallback : new Vector2(p[0], p[1]);

    private SpriteRenderer Make(string name, int order) => SpriteFactory.Create(name, _parent, null, Color.white, order);

    private LineRenderer MakeRibbon()
    {
        var go = new GameObject("KitRibbon");
        go.transform.SetParent(_parent, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.textureMode = LineTextureMode.Stretch;
        line.alignment = LineAlignment.TransformZ;
        line.numCapVertices = 0;
        line.numCornerVertices = 2;
        line.sortingOrder = 21;
        line.material = new Material(Shader.Find("Sprites/Default"));
        line.widthMultiplier = 1f;
        line.enabled = false;
        return line;
    }

    private static void Fit(SpriteRenderer sr, string file, Vector2 pivot, float width)
    {
        var sprite = BrulArt.Sprite(file, pivot);
        sr.sprite = sprite;
        // When the art is missing, the renderer keeps its old scale but gets a null sprite.
        if (sprite != null) sr.transform.localScale = Vector3.one * width / Mathf.Max(0.001f, sprite.bounds.size.x);
    }

    /// <summary>Draw a fired projectile's art this frame: the flame behind it, a shell's advancing
    /// flare, its streak — a ribbon when the art carries a length, else one sprite stretched from its
    /// past position — and its particles falling in the wake.</summary>
    public void ShellAt(int index, ProjectileKitArt.Kit kit, Vector2 at, Vector2 velocity, float dt, int id = -1)
    {
        // Slots are created on demand and never removed except by Clear. Each one owns three
        // sprites and a ribbon.
        while (_shells.Count <= index) _shells.Add(new Shell
        {
            Flame = Make("KitFlame", 24), Flare = Make("KitFlare", 23),
            Streak = Make("KitStreak", 21), Ribbon = MakeRibbon()
        });
        var s = _shells[index];
        if (kit == null) { Hide(s); return; }
        // A shrapnel fragment wears its own slot's colour — the flame, the spark, the streak, the
        // trail and a bang all spell the kit out. A fragment is one of a burst's several projectiles,
        // so which one this is has to be worked out from the line it left the sim on.
        var slot = id >= 0 && _bursts.TryGetValue(id, out var frag) ? ProjectileKitArt.FragmentSlot(kit, frag.Slot, frag.Burst) : -1;
        // The trail restarts when the slot changes kit, when a fragment enters or leaves the slot
        // under a new id, or when the shell has jumped more than 60 units since its last point.
        // Without this, a reused slot would draw a ribbon from the previous projectile's path
        // across the arena.
        if (!ReferenceEquals(s.Kit, kit)
            || s.Id != id && (slot >= 0 || s.Slot >= 0)
            || s.Path.Count > 0 && (s.Path[^1].At - at).sqrMagnitude > 60f * 60f)
        { s.Path.Clear(); s.Kit = kit; }
        s.Id = id; s.Slot = slot;
        s.Tint = s.Slot >= 0 ? ProjectileKitArt.FragmentColor(kit, s.Slot) : Color.white;
        // The fragment's latest position and colour are kept for FragmentTint. Entries are dropped
        // in NoteFragments once the id stops appearing.
        if (s.Slot >= 0) _lastFragment[id] = (at, s.Tint);
        var flame = s.Slot >= 0 && kit.fragmentFlame != null && kit.fragmentFlame.Count > 0 ? kit.fragmentFlame : kit.flame;
        var streakArt = s.Slot >= 0 && !string.IsNullOrEmpty(kit.fragmentStreak) ? kit.fragmentStreak : kit.streak;
        // Below a squared speed of 1e-4, the shell is treated as facing right, so a stalled
        // shell's art does not spin.
        var angle = velocity.sqrMagnitude > 1e-4f ? Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg : 0f;
        var dir = velocity.sqrMagnitude > 1e-4f ? velocity.normalized : Vector2.right;
        var rot = Quaternion.Euler(0f, 0f, angle);
        var back = dir * (ShellLength * 0.45f); // the flame trails behind the shell's mouth

        // The flame sits behind the shell, its pivot near the art's front edge so it trails back.
        if (flame.Count > 0)
        {
            s.Flame.enabled = true;
            // The flame frame follows the view's clock rather than the shell's age, so every shell
            // with the same kit flickers in step.
            Fit(s.Flame, flame[(int)(_time * kit.flameFps) % flame.Count], Pivot(kit.flamePivot, new Vector2(0.96f, 0.5f)), ShellLength * kit.flameWidth);
            s.Flame.color = s.Tint;
            s.Flame.transform.position = at - back;
            s.Flame.transform.rotation = rot;
        }
        else s.Flame.enabled = false;
        // The flare is ONE sprite: a soft bright core whose size wavers, in the fragment's
        // colour at the kit's alpha.
        if (!string.IsNullOrEmpty(kit.flare))
        {
            s.Flare.enabled = true;
            // The flare's width wavers by at most 9% around its base size.
            var flare = 1f + 0.06f * Mathf.Sin(_time * 31f) + 0.03f * Mathf.Sin(_time * 53f);
            Fit(s.Flare, kit.flare, Centre, ShellLength * kit.flareWidth * flare);
            s.Flare.transform.position = at;
            s.Flare.transform.rotation = rot;
            s.Flare.color = new Color(s.Tint.r, s.Tint.g, s.Tint.b, kit.flareAlpha);
        }
        else s.Flare.enabled = false;

        // Record the path it has flown, kept by time for as long as the streak may need it.
        s.Path.Add((at, _time));
        // The path is kept for at least 1.2 s, or longer when the kit's streak time needs it.
        var keep = Mathf.Max(kit.streakTime, 1.2f);
        while (s.Path.Count > 2 && _time - s.Path[0].Time > keep) s.Path.RemoveAt(0);

        if (kit.streakLength > 0f && !string.IsNullOrEmpty(streakArt))
        {
            // A ribbon: piecewise-linear from the flame back through those points, cut at the streak's
            // length — so it curves round corners, stays a finite length and goes with the shell.
            s.Streak.enabled = false;
            RibbonPoints.Clear();
            var emit = at - back; RibbonPoints.Add(emit);
            var length = ShellLength * kit.streakLength;
            var last = emit;
            for (var i = s.Path.Count - 1; i >= 0 && length > 0f; i--)
            {
                var a = s.Path[i].At;
                var d = (a - last).magnitude;
                // Points closer than 0.01 are skipped, so the ribbon never gets a zero-length
                // segment with no direction.
                if (d < 0.01f) continue;
                // The last segment is cut to the length that remains. With 3 left and a 5-unit
                // gap, the point lands 3/5 of the way along.
                if (d > length) a = last + (a - last) * (length / d);
                length -= Mathf.Min(d, length);
                RibbonPoints.Add(a); last = a;
            }
            var tex = BrulArt.Texture(streakArt);
            s.Ribbon.enabled = tex != null && RibbonPoints.Count >= 2;
            if (s.Ribbon.enabled)
            {
                // The points were gathered from the flame backwards; reversing them runs the
                // ribbon from its far end to the flame.
                RibbonPoints.Reverse();
                s.Ribbon.material.mainTexture = tex;
                s.Ribbon.positionCount = RibbonPoints.Count;
                s.Ribbon.SetPositions(RibbonPoints.ToArray());
                s.Ribbon.widthMultiplier = ShellLength * kit.streakWidth;
                s.Ribbon.startColor = s.Ribbon.endColor = s.Tint;
            }
        }
        else if (!string.IsNullOrEmpty(streakArt) && s.Path.Count >= 2)
        {
            // A rigid streak: one sprite stretched from where the shell was streakTime ago to the shell.
            s.Ribbon.enabled = false;
            var tail = s.Path[0].At;
            // The tail is the newest recorded point older than streakTime, or the oldest point
            // when none is that old.
            for (var i = 0; i < s.Path.Count && _time - s.Path[i].Time > kit.streakTime; i++) tail = s.Path[i].At;
            var len = (at - tail).magnitude;
            var sprite = BrulArt.Sprite(streakArt, new Vector2(1f, 0.5f));
            // Streaks shorter than 0.5 stay hidden, so a slow or just-fired shell shows no stub.
            s.Streak.enabled = sprite != null && len > 0.5f;
            if (s.Streak.enabled)
            {
                s.Streak.sprite = sprite;
                s.Streak.color = s.Tint;
                s.Streak.transform.position = at;
                s.Streak.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(at.y - tail.y, at.x - tail.x) * Mathf.Rad2Deg);
                s.Streak.transform.localScale = new Vector3(len / sprite.bounds.size.x, ShellLength * kit.streakWidth / sprite.bounds.size.y, 1f);
            }
        }
        else s.Streak.enabled = s.Ribbon.enabled = false;

        Emit(s, kit, at, dir, dt);
    }

    private void Emit(Shell s, ProjectileKitArt.Kit kit, Vector2 at, Vector2 dir, float dt)
    {
        // A zero or negative dt emits nothing and leaves the accumulators unchanged.
        if (dt <= 0f) return;
        var back = -dir * ShellLength;
        // Rates are per second and build up as fractions across frames. At 30 per second and 0.016
        // s per frame, each frame adds 0.48, so one particle comes out every two or three frames.
        s.Fire += kit.fireRate * dt; s.Smoke += kit.smokeRate * dt;
        s.Spark += kit.sparkRate * dt; s.Theme += kit.themeRate * dt; s.Glitter += kit.glitterRate * dt;
        var white = Color.white;
        while (s.Fire >= 1f) { Add(kit.fire, null, 0f, at + back * 0.55f, Vector2.zero, 1.5f, 2.5f, 0.22f, 0f, false, 20, 0.95f, 0f, s.Tint); s.Fire--; }
        while (s.Smoke >= 1f) { Add(kit.smoke, null, 0f, at + back * 0.715f, Vector2.up * ShellLength * 0.3f, 1.25f, 4.75f, 0.8f, 0f, false, 17, kit.smokeAlpha, 0f, white); s.Smoke--; }
        while (s.Spark >= 1f) { Add(kit.spark, null, 0f, at + back * 0.55f, Rotate(-dir, Random.Range(-35f, 35f)) * ShellLength * Random.Range(1.2f, 2.6f), ShellLength * kit.sparkLength, ShellLength * kit.sparkLength * 0.5f, Random.Range(0.18f, 0.32f), 4f, true, 22, 1f, 0f, s.Tint); s.Spark--; }
        while (s.Glitter >= 1f && !string.IsNullOrEmpty(kit.glitter)) { Add(kit.glitter, null, 0f, at + back * Random.Range(0.5f, 1.6f) + Random.insideUnitCircle * ShellLength * 0.25f, Rotate(-dir, Random.Range(-60f, 60f)) * ShellLength * Random.Range(0.3f, 0.9f), ShellLength * kit.glitterSize, ShellLength * kit.glitterSize * 0.3f, Random.Range(0.35f, 0.6f), 2f, false, 23, 1f, Random.Range(-90f, 90f), s.Tint); s.Glitter--; }
        // A shrapnel fragment shows its own slot's theme mark when the kit has one per colour.
        var slotted = s.Slot >= 0 && kit.theme.Count == kit.fragmentColors.Count;
        while (s.Theme >= 1f)
        {
            // With no theme art, the loop leaves the accumulator as it is.
            if (kit.theme.Count == 0) break;
            // A fragment uses the theme mark at its own slot only when the kit has exactly one
            // mark per fragment colour; otherwise a random mark is picked.
            var art = kit.themeAnimate ? null : kit.theme[slotted ? s.Slot : Random.Range(0, kit.theme.Count)];
            Add(art, kit.themeAnimate ? kit.theme : null, kit.themeFps, at + back * 0.605f, Rotate(-dir, Random.Range(-45f, 45f)) * ShellLength * 0.7f, ShellLength * kit.themeSize, ShellLength * kit.themeSize * 0.7f, 1f, 0f, false, 22, 1f, Random.Range(-180f, 180f), Color.white);
            s.Theme--;
        }
    }

    private static Vector2 Rotate(Vector2 d, float degrees) { var r = degrees * Mathf.Deg2Rad; float c = Mathf.Cos(r), si = Mathf.Sin(r); return new Vector2(d.x * c - d.y * si, d.x * si + d.y * c); }

    /// <summary>A burst of the muzzle flash at a point — once: one bloom over its life, then gone. The
    /// art has its pivot at the bore, is drawn 15 m a side and is turned to the aim.</summary>
    public void Muzzle(ProjectileKitArt.Kit kit, Vector2 mouth, float angleDegrees)
    {
        if (kit == null || kit.muzzle.Count == 0) return;
        // The muzzle flash lives exactly as long as its frames take to play once. Fps is floored
        // at 1, so 12 frames at 24 fps last 0.5 s.
        var life = kit.muzzle.Count / Mathf.Max(1f, kit.muzzleFps);
        var p = Add(null, kit.muzzle, kit.muzzleFps, mouth, Vector2.zero, 15f, 15f, life, 0f, false, 27, 1f, 0f, Color.white, Pivot(kit.muzzlePivot, new Vector2(0.117f, 0.5f)), once: true);
        // Add returns null when the cap is reached or the art is missing; then there is nothing to
        // turn.
        if (p != null) p.Sprite.transform.rotation = Quaternion.Euler(0f, 0f, angleDegrees);
    }

    /// <summary>An explosion where a shell dies, played once at its full size without fading, in the
    /// given colour (white when none). False when the kit has no impact art or the effect could not
    /// be shown.</summary>
    public bool Explosion(ProjectileKitArt.Kit kit, Vector2 at, float radius, Color? tint = null)
    {
        if (kit == null || kit.impact.Count == 0) return false;
        // The drawn explosion is 3.4 times the given radius across, so radius 2 draws 6.8 m.
        var size = radius * 3.4f;
        var life = kit.impact.Count / Mathf.Max(1f, kit.impactFps);
        var p = Add(null, kit.impact, kit.impactFps, at, Vector2.zero, size, size, life, 0f, false, 22, 1f, 0f, tint ?? Color.white, Pivot(kit.impactPivot, new Vector2(0.5f, 0.104f)), once: true, fade: false, reserved: true);
        if (p == null) return false;
        // Add gives every particle a random rotation; the explosion is set back upright so its
        // pivot stays at the bottom.
        p.Sprite.transform.rotation = Quaternion.identity;
        return true;
    }

    private Particle Add(string one, List<string> frames, float fps, Vector2 at, Vector2 velocity,
        float size0, float size1, float life, float drag, bool align, int order, float alpha, float spin, Color color, Vector2? pivot = null, bool once = false, bool fade = true, bool reserved = false)
    {
        // Explosions get a reserve above the cap, so a busy round's bangs still show.
        if (_particles.Count >= MaxParticles + (reserved ? ReservedParticles : 0)) return null;
        var paths = frames ?? (!string.IsNullOrEmpty(one) ? new List<string> { one } : null);
        if (paths == null || paths.Count == 0) return null;
        var pivot2 = pivot ?? Centre;
        var art0 = BrulArt.Sprite(paths[0], pivot2);
        if (art0 == null) return null;
        // Pooled renderers are reused before new ones are made, so their sprite and sort order are
        // always reassigned below.
        var sr = _pool.Count > 0 ? _pool.Pop() : SpriteFactory.Create("KitBit", _parent, art0, Color.white, order);
        sr.gameObject.SetActive(true);
        sr.sprite = art0; sr.sortingOrder = order;
        sr.transform.position = at;
        sr.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
        // World scale: sizes are metres across the width of the first frame's sprite.
        var native = 1f / Mathf.Max(0.001f, art0.bounds.size.x);
        var p = new Particle
        {
            Sprite = sr, Frames = frames, Fps = fps > 0 ? fps : (frames != null ? frames.Count / Mathf.Max(0.05f, life) : 0f),
            Life = life, Size0 = size0 * native, Size1 = size1 * native, Drag = drag, Alpha = alpha,
            Spin = spin, Velocity = velocity, Align = align, Color = color, Pivot = pivot2, Once = once, Fade = fade
        };
        sr.transform.localScale = Vector3.one * p.Size0;
        sr.color = new Color(color.r, color.g, color.b, alpha);
        _particles.Add(p);
        return p;
    }

    public void EndFrame(int shells, float dt)
    {
        _time += dt;
        // Slots at or past `shells` are hidden. The caller must fill indices 0 to shells−1 with
        // ShellAt before calling EndFrame.
        for (var i = shells; i < _shells.Count; i++) Hide(_shells[i]);
        // The loop walks backwards so RemoveAt does not skip the next particle.
        for (var i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Age += dt;
            var t = p.Age / p.Life;
            // Expired sprites are deactivated and pushed to the pool rather than destroyed.
            if (t >= 1f) { p.Sprite.gameObject.SetActive(false); _pool.Push(p.Sprite); _particles.RemoveAt(i); continue; }
            // The exponential decay gives the same slowdown over a second at any frame rate.
            if (p.Drag > 0f) p.Velocity *= Mathf.Exp(-p.Drag * dt);
            var tr = p.Sprite.transform;
            tr.position += (Vector3)(p.Velocity * dt);
            // An arrow head leans into its flight (art faces right); shrapnel just tumbles.
            if (p.Align && p.Velocity.sqrMagnitude > 1e-6f) tr.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(p.Velocity.y, p.Velocity.x) * Mathf.Rad2Deg);
            else if (p.Spin != 0f) tr.Rotate(0f, 0f, p.Spin * dt);
            if (p.Frames != null && p.Frames.Count > 1)
            {
                var f = (int)(p.Age * p.Fps);
                // One-shot animations hold their last frame; the others loop.
                var art = BrulArt.Sprite(p.Frames[p.Once ? Mathf.Min(p.Frames.Count - 1, f) : f % p.Frames.Count], p.Pivot);
                if (art != null) p.Sprite.sprite = art;
            }
            if (p.Size1 != p.Size0) tr.localScale = Vector3.one * Mathf.Lerp(p.Size0, p.Size1, t);
            // Fading particles keep full alpha until 60% of their life, then fall linearly to
            // zero. At t = 0.8 the alpha is half.
            p.Sprite.color = new Color(p.Color.r, p.Color.g, p.Color.b, p.Alpha * (p.Fade && t > 0.6f ? (1f - t) / 0.4f : 1f));
        }
    }

    /// <summary>
    /// Clearing Kit and Id ensures the next ShellAt on this slot starts a fresh path.
    /// </summary>
    private static void Hide(Shell s) { s.Flame.enabled = s.Flare.enabled = s.Streak.enabled = s.Ribbon.enabled = false; s.Path.Clear(); s.Kit = null; s.Id = s.Slot = -1; }
    public void Clear()
    {
        foreach (var s in _shells) { UnityEngine.Object.Destroy(s.Flame.gameObject); UnityEngine.Object.Destroy(s.Flare.gameObject); UnityEngine.Object.Destroy(s.Streak.gameObject); UnityEngine.Object.Destroy(s.Ribbon.gameObject); }
        _shells.Clear();
        foreach (var p in _particles) UnityEngine.Object.Destroy(p.Sprite.gameObject);
        _particles.Clear();
        // A scene's leftovers must not be claimed as the next round's splits.
        _bursts.Clear(); _lastFragment.Clear();
        while (_pool.Count > 0) UnityEngine.Object.Destroy(_pool.Pop().gameObject);
    }
}
