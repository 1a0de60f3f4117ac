/*
 * Builds and drives the on-screen body of one simulated tank, from its live animation through its
 * death and the wreck it leaves behind. The constructor creates a root transform in its own
 * sorting group, plus a shadow, glow and dome. When BrulArt is available it also builds two
 * mirrored rigs, one per facing. AfterTick stores each sim position and Render interpolates
 * between the last two, then draws the dummy, the wreck, or the active rig with its damage, dome,
 * rider, deck and pet, and starts Death once the tank is no longer alive. Death turns the tank
 * into a wreck at WreckAt, after which Render calls UpdateWreck and Death every frame; a static
 * list shared by all instances decides which wrecks fade and which may smoke. The cosmetic setters
 * apply to both rigs, so turning around keeps the same look.
 */
using System;
using System.Collections.Generic;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Match;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>One tank: chassis, paint, and the barrel pivoting inside the hull, plus its damage,
    /// death and wreck.</summary>
    public sealed class TankView
    {
        /// <summary>
        /// When set, the tank is drawn as a training dummy: Render hands over to RenderDummy before
        /// any rig, wreck or death code runs, and IsDummy reports it.
        /// </summary>
        private SpriteRenderer _dummy;
        /// <summary>
        /// Three whole-body dummy sprites indexed 0, 1 and 2, chosen by RenderDummy from health and
        /// alive state.
        /// </summary>
        private Sprite[] _dummyStates;
        /// <summary>
        /// Factor from art coordinates into root-local units. Every art-space vector (barrel pivot,
        /// slots, wheel points, sticker spots, damage points) is multiplied by it, and world travel
        /// is divided by it to count track frames in art units.
        /// </summary>
        private const float K = 0.06666667f;
        /// <summary>
        /// Root of every part that moves with the tank; sorting, scale, tilt and culling all act on
        /// it.
        /// </summary>
        private readonly Transform _root;
        private readonly SpriteRenderer _glow;
        private readonly SpriteRenderer _dome;
        /// <summary>
        /// The two rigs are built together in the constructor or not at all, so code that checks
        /// _right for null also uses _left.
        /// </summary>
        private readonly Rig _right;
        private readonly Rig _left;
        private readonly Color _team;
        private ChibiView _avatar;
        private BlackTyrantStormView _storm;
        private bool _greyed;
        /// <summary>
        /// The sim positions from the last two ticks; Render and RenderCulled interpolate between
        /// them by the frame's alpha.
        /// </summary>
        private Vector2 _previous;
        private Vector2 _current;
        /// <summary>
        /// Signed horizontal travel in art units, accumulated from per-frame dx. It selects track
        /// and link frames and sets wheel rotation, so reversing winds them backwards.
        /// </summary>
        private float _distance;
        /// <summary>
        /// Root x at the last rendered frame, used to get dx. RenderCulled keeps it in step so
        /// un-culling does not add a large jump to _distance.
        /// </summary>
        private float _lastX;
        /// <summary>
        /// Charm pendulum angle in radians, driven in Animate and clamped to the swing's maxAngle.
        /// </summary>
        private float _charmAngle;
        /// <summary>
        /// Charm angular velocity in radians per second; Fired also adds to it.
        /// </summary>
        private float _charmSpeed;
        /// <summary>
        /// Speed from the previous frame, used to derive the acceleration that kicks the charm.
        /// </summary>
        private float _lastSpeed;
        /// <summary>
        /// Time of the last charm jingle, limiting the sound to one every 0.6 seconds.
        /// </summary>
        private float _lastJingle;
        /// <summary>
        /// Starts well in the past so the recoil and kick curves are read at a large elapsed time
        /// rather than at zero before the first shot.
        /// </summary>
        private float _fireTime = -10f;
        /// <summary>
        /// Either 1 or -1; selects the active rig, flips flags and mirrors death and wreck offsets.
        /// </summary>
        private int _facing = 1;
        /// <summary>
        /// Flag ids by mount index; a missing or empty id hides that mount's flag.
        /// </summary>
        private string[] _flagIds = new string[3];
        /// <summary>
        /// Compared against Time.time; starting in the past means no squash on spawn.
        /// </summary>
        private float _squashAt = -10f;

        /// <summary>
        /// Base root scale; Render, UpdateWreck and SetRankScale multiply it by RankScale.
        /// </summary>
        public const float Scale = 1.65f;

        /// <summary>
        /// Between 1 and 1.14, set by SetRankScale.
        /// </summary>
        public float RankScale { get; private set; } = 1f;

        /// <summary>
        /// Dome frame arrays are static and loaded on first access, shared by all tanks.
        /// </summary>
        private static Sprite[] _domeAppear;
        private static Sprite[] _domeLoop;
        private static Sprite[] _domeHit;
        /// <summary>
        /// Shield value seen on the previous domed frame; a drop below it starts the hit animation.
        /// </summary>
        private int _domeShield;
        /// <summary>
        /// Time the dome appeared, or -1 while there is none, so the appear animation replays each
        /// time a dome comes up.
        /// </summary>
        private float _domeSince = -1f;
        private float _domeHitAt = -100f;

        /// <summary>
        /// The shadow is a sibling of the root under the same parent, so the root's squash and rank
        /// scale do not reach it and culling must toggle it separately.
        /// </summary>
        private SpriteRenderer _shadow;
        /// <summary>
        /// Current shadow alpha, eased toward ShadowAlpha or zero in Render.
        /// </summary>
        private float _shadowAlpha = 0.5f;
        private const float ShadowAlpha = 0.5f;

        /// <summary>
        /// The first original paint material replaced by Lacquer, kept so Matte can undo the gloss
        /// on a wreck.
        /// </summary>
        private Material _matte;

        private BrulArt.Div _deck;
        private BrulArt.Div _pet;
        private SpriteRenderer _petSprite;
        /// <summary>
        /// Pet state in world x: smoothed position, distance walked in art units for walk frames,
        /// and last x for per-frame motion.
        /// </summary>
        private float _petX;
        private float _petDistance;
        private float _petLastX;
        /// <summary>
        /// False until UpdatePet first runs, so the pet appears at its target instead of sliding in
        /// from zero.
        /// </summary>
        private bool _petPlaced;

        /// <summary>Ground height under a world X, so the pet stands on the course instead of the
        /// vehicle's origin. Unset: level with the tank.</summary>
        public Func<float, float> GroundAt;

        /// <summary>
        /// Material of the first sticker renderer created, restored on a slot that switches from
        /// the battle material to a numbered plate.
        /// </summary>
        private Material _stickerPlain;

        public static readonly Vector2 HullCentre = new Vector2(0f, 66f);
        public static readonly Vector2 HullRadii = new Vector2(94f, 58f);

        public bool IsDummy => _dummy != null;

        public Transform Root => _root;

        /// <summary>
        /// World point above the root, rotated with the hull and raised further with rank scale.
        /// </summary>
        public Vector2 HullCenter => (Vector2)_root.position + (Vector2)(_root.rotation * new Vector3(0f, 10.200001f * RankScale, 0f));

        /// <summary>
        /// SetPaint colours both rigs' hull paint the same way, so reading the right rig is enough.
        /// </summary>
        public Color HullColor => _right?.HullPaint != null ? _right.HullPaint.color : _team;

        public TankView(TankState tank, Transform parent)
        {
            // Root named by the sim index; its SortingGroup orders it at 10 + index, so all its
            // children sort as one unit and higher indices draw on top.
            _root = new GameObject($"Tank {tank.Index}").transform;
            _root.SetParent(parent, false);
            _root.gameObject.AddComponent<UnityEngine.Rendering.SortingGroup>().sortingOrder = 10 + tank.Index;
            // Initial scale without rank; SetRankScale and Render overwrite it.
            _root.localScale = Vector3.one * Scale;
            _team = Palette.Team(tank.Team);

            // Shadow at sorting order 9, just under the lowest tank group, stretched into a flat
            // disc.
            _shadow = SpriteFactory.Create("Shadow " + tank.Index, parent, SpriteFactory.SoftDisc, new Color(0.08f, 0.05f, 0.1f, ShadowAlpha), 9);
            _shadow.transform.localScale = new Vector3(44f, 9f, 1f) * Scale;

            // Team-coloured glow at order 0 inside the group; Render sets its alpha each frame.
            _glow = SpriteFactory.Create("Glow", _root, SpriteFactory.Circle, new Color(_team.r, _team.g, _team.b, 0.15f), 0);
            _glow.transform.localScale = new Vector3(22f, 22f, 1f);
            _glow.transform.localPosition = new Vector3(0f, 6f, 0f);

            // Reading DomeLoop loads its frames. With frames, the dome is an animated sprite that
            // stays disabled until domed; without them it falls back to a tinted circle whose
            // alpha AnimateDome pulses while it stays enabled.
            if (DomeLoop.Length > 0)
            {
                _dome = SpriteFactory.Create("Dome", _root, DomeLoop[0], Color.white, 40);
                _dome.transform.localScale = Vector3.one;
                _dome.transform.localPosition = Vector3.zero;
                _dome.enabled = false;
            }
            else
            {
                _dome = SpriteFactory.Create("Dome", _root, SpriteFactory.Circle, new Color(0.45f, 0.85f, 1f, 0f), 40);
                _dome.transform.localScale = new Vector3(40f, 40f, 1f);
                _dome.transform.localPosition = new Vector3(0f, 8f, 0f);
            }

            // Without art no rigs are built: Render skips rig animation, Muzzle uses a fixed
            // offset and BecomeWreck does nothing.
            if (BrulArt.Available)
            {
                _right = Build(BrulArt.Right);
                _left = Build(BrulArt.Left);
            }

            // Both positions start equal so the first interpolated frame does not slide in from
            // the origin.
            _current = _previous = FixConvert.ToVector2(tank.Position);
            _lastX = _current.x;
            _root.position = _current;
        }

        /// <summary>
        /// Builds the hierarchy for one facing. The barrel pivot sits at the art's pivot point and
        /// holds a recoil node that carries the barrel art, so aim rotates the pivot while recoil
        /// slides along it. Sorting orders stack the parts: barrel 1–2, back hull 4, hatch 5, deck
        /// 7, flags from 80, track 85, wheels 86, links 87, front hull 90–91, stickers 95, damage
        /// 96 and up, charm 97.
        /// </summary>
        private Rig Build(BrulArt.Side side)
        {
            var rig = new Rig { Side = side, Root = new GameObject(side.name).transform };
            rig.Root.SetParent(_root, false);

            rig.Barrel = new GameObject("BarrelPivot").transform;
            rig.Barrel.SetParent(rig.Root, false);
            rig.Barrel.localPosition = (Vector3)(side.barrelPivot.V * K);
            rig.Recoil = new GameObject("Recoil").transform;
            rig.Recoil.SetParent(rig.Barrel, false);
            // Barrel paint is the team colour darkened 45% toward black; usePivot makes it turn
            // around the part's own pivot.
            rig.BarrelPaint = PartSprite(side.Get("tint_loop_base"), rig.Recoil, Vector2.zero, 1, Color.Lerp(_team, Color.black, 0.45f), true);
            PartSprite(side.Get("tint_loop_detail"), rig.Recoil, Vector2.zero, 2, Color.white, true);

            // Sprite slot above the deck, filled by Render from the deck's above frames; hidden
            // until SetDiversen enables it.
            rig.Above = SpriteFactory.Create("Above", rig.Root, null, Color.white, 3);
            rig.Above.transform.localPosition = (Vector3)((side.aboveSlot?.V ?? Vector2.zero) * K);
            rig.Above.transform.localScale = Vector3.one * BrulArt.AboveScale;
            rig.Above.enabled = false;

            var hull = side.Get("tint_romp_base");
            var detail = side.Get("tint_romp_detail");
            // When HatchSplit returns a file for the true flag, hull and detail get an extra layer
            // at order 4, under the luik_achter part at 5; otherwise only the order-90 layer is
            // built.
            var back = BrulArt.HatchSplit(hull?.file, true);
            if (back != null)
            {
                rig.HullPaintBack = PartSprite(hull, rig.Root, hull.center.V, 4, _team, false, back);
                PartSprite(detail, rig.Root, detail.center.V, 4, Color.white, false, BrulArt.HatchSplit(detail.file, true));
            }
            PartSprite(side.Get("luik_achter"), rig.Root, side.Get("luik_achter").center.V, 5, Color.white);

            // Deck slot at its art position, scaled by DeckScale and hidden until SetDiversen
            // gives it a sprite.
            rig.Deck = SpriteFactory.Create("Deck", rig.Root, null, Color.white, 7);
            rig.Deck.transform.localPosition = (Vector3)((side.deckSlot?.V ?? Vector2.zero) * K);
            rig.Deck.transform.localScale = Vector3.one * BrulArt.DeckScale;
            rig.Deck.enabled = false;

            // One hidden flag renderer per mount, ordered 80 + i so later mounts draw over earlier
            // ones.
            for (int i = 0; i < side.flagMounts.Count; i++)
            {
                var flag = SpriteFactory.Create("Flag", rig.Root, null, Color.white, 80 + i);
                flag.transform.localPosition = (Vector3)(side.flagMounts[i].V * K);
                flag.enabled = false;
                rig.Flags.Add(flag);
            }

            // The track sprite is swapped each frame in Animate; its first frame or file seeds it
            // here.
            var track = side.Get("rups_anim");
            rig.Track = PartSprite(track, rig.Root, track.center.V, 85, Color.white);
            var wheel = side.Get("wiel");
            // Every wheel shares the same part art at its own point; the transforms are kept for
            // rolling in Animate.
            foreach (var at in side.wheels)
                rig.Wheels.Add(PartSprite(wheel, rig.Root, at.V, 86, Color.white).transform);
            var links = side.Get("schakels");
            rig.Links = PartSprite(links, rig.Root, links.center.V, 87, Color.white);
            var wheelLight = side.Get("wielen_licht");
            if (wheelLight != null) PartSprite(wheelLight, rig.Root, wheelLight.center.V, 88, Color.white);

            // The order-90 hull is HullPaint, the layer read by HullColor, the impostor, Lacquer
            // and SetPaint.
            rig.HullPaint = PartSprite(hull, rig.Root, hull.center.V, 90, _team, false, BrulArt.HatchSplit(hull.file, false));
            PartSprite(detail, rig.Root, detail.center.V, 91, Color.white, false, BrulArt.HatchSplit(detail.file, false));

            // Sticker slots are placed at StickerDecal's spots and stay hidden until SetStickers
            // fills them.
            for (int i = 0; i < StickerDecal.SlotCount; i++)
            {
                var sticker = SpriteFactory.Create("Sticker", rig.Root, null, Color.white, 95);
                sticker.transform.localPosition = (Vector3)(StickerDecal.SpotOf(side, i).Center * K);
                sticker.enabled = false;
                if (_stickerPlain is null) _stickerPlain = sticker.sharedMaterial;
                rig.Stickers.Add(sticker);
            }

            // The charm hangs from its own transform at the anchor so the pendulum rotation swings
            // the sprite around that point.
            rig.Charm = new GameObject("Charm").transform;
            rig.Charm.SetParent(rig.Root, false);
            rig.Charm.localPosition = (Vector3)(side.charmAnchor.V * K);
            rig.CharmSprite = SpriteFactory.Create("CharmSprite", rig.Charm, null, Color.white, 97);
            rig.CharmSprite.enabled = false;

            // Damage overlays hang off this rig's root and recoil nodes, so they must be built
            // after them.
            BuildDamage(rig);
            return rig;
        }

        public void Lacquer()
        {
            // Below quality 1, or when either gloss material is missing, the paint keeps its
            // original material.
            if (!GraphicsQuality.AtLeast(1)) return;
            var hullGloss = LightBuffer.Gloss(44);
            var barrelGloss = LightBuffer.Gloss(18);
            if (hullGloss == null || barrelGloss == null) return;
            foreach (var r in new[] { _right, _left })
            {
                if (r == null) continue;
                // Only hull, back hull and barrel paint get gloss; the barrel uses its own gloss
                // material.
                foreach (var sr in new[] { r.HullPaint, r.HullPaintBack, r.BarrelPaint })
                {
                    if (sr == null || !LightBuffer.IsPlainSprite(sr)) continue;
                    // Keeps the first original material seen so Matte has something to restore to.
                    if (_matte is null) _matte = sr.sharedMaterial;
                    sr.sharedMaterial = sr == r.BarrelPaint ? barrelGloss : hullGloss;
                }
            }
        }

        /// <summary>
        /// Undoes Lacquer on one renderer: the lit material at quality 2 or higher when LightBuffer
        /// provides one, otherwise the saved original. Does nothing if Lacquer never saved a
        /// material.
        /// </summary>
        private void Matte(SpriteRenderer sr)
        {
            if (_matte == null || sr == null) return;
            sr.sharedMaterial = (GraphicsQuality.AtLeast(2) ? LightBuffer.Lit(0.8f, true, true) : null) ?? _matte;
        }

        /// <summary>
        /// Puts the lit material on every plain sprite under the root, inactive ones included,
        /// skipping names starting with DamageFx: the wire, flame and their glow children keep
        /// their own materials.
        /// </summary>
        public void ReceiveLight()
        {
            var lit = LightBuffer.Lit(0.8f, true, true);
            if (lit == null) return;
            foreach (var sr in _root.GetComponentsInChildren<SpriteRenderer>(true))
                if (LightBuffer.IsPlainSprite(sr) && !sr.name.StartsWith("DamageFx"))
                    sr.sharedMaterial = lit;
        }

        /// <summary>
        /// Takes itself out of the shared wreck list first, so other wrecks stop counting it
        /// against WreckCap. Objects parented outside the root (shadow, pet, impostor, death
        /// effects, puffs, ghost, angel) are destroyed one by one, since destroying the root does
        /// not reach them.
        /// </summary>
        public void Destroy()
        {
            LiveWrecks.Remove(this);
            foreach (var p in _wreckPuffs) if (p != null) UnityEngine.Object.Destroy(p.gameObject);
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            if (_impostor != null) UnityEngine.Object.Destroy(_impostor.gameObject);
            foreach (var sr in new[] { _shadow, _petSprite, _boom, _burstRing })
                if (sr != null) UnityEngine.Object.Destroy(sr.gameObject);
            // Star and spark arrays keep null entries until a death fills them, hence the null
            // checks.
            foreach (var group in new IEnumerable<SpriteRenderer>[] { _remains, _fires, _smoke, _stars, _sparks })
                foreach (var sr in group) if (sr != null) UnityEngine.Object.Destroy(sr.gameObject);
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost.Root.gameObject);
            if (_angel != null) UnityEngine.Object.Destroy(_angel.Root.gameObject);
        }

        /// <summary>The training dummy wears frozen art that cracks in stages as it's hit.
        /// <paramref name="variant"/> is the art folder.</summary>
        public void MakeDummy(string variant)
        {
            // Every renderer under the root is hidden, inactive ones included; the shadow is
            // outside the root and Render hides it each dummy frame.
            foreach (var art in _root.GetComponentsInChildren<SpriteRenderer>(true)) art.enabled = false;

            float ppu = 59.999996f;
            Sprite DummySprite(string file, Vector2 at)
            {
                // Textures come from the variant's folder; a missing file gives a null sprite
                // instead of an error.
                var tex = Resources.Load<Texture2D>("Training/Dummies/" + variant + "/" + file);
                return tex != null ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), at, ppu) : null;
            }

            // Pivot near the bottom edge so the dummy stands on the root point.
            var pivot = new Vector2(0.5f, 0.027777778f);
            _dummyStates = new[]
            {
                DummySprite("dummy_heel", pivot),
                DummySprite("dummy_beschadigd", pivot),
                DummySprite("dummy_kapot", pivot),
            };
            // Twenty break frames played on destruction; gaps in the folder leave null entries
            // that RenderDummy replaces with the broken state.
            _dummyBreak = new Sprite[20];
            for (int i = 0; i < _dummyBreak.Length; i++)
                _dummyBreak[i] = DummySprite($"break/frame_{i:00}", new Vector2(0.5f, 0.05f));

            var go = new GameObject("Dummy");
            go.transform.SetParent(_root, false);
            // The dummy renderer sits at order 5 inside the root's sorting group.
            _dummy = go.AddComponent<SpriteRenderer>();
            _dummy.sortingOrder = 5;
            _dummy.sprite = _dummyStates[0];
        }

        /// <summary>
        /// Reacts to health changes between frames by comparing with _dummyLastHp, which is -1
        /// before the first frame so that frame never counts as a hit.
        /// </summary>
        private void RenderDummy(TankState tank, float time)
        {
            _dummy.flipX = tank.Facing < 0;
            // Health fell while alive: restart the wobble.
            if (_dummyLastHp >= 0 && tank.Hp < _dummyLastHp && tank.Alive) _dummyHitAt = time;
            // Last frame recorded zero and the tank is alive with health: it came back, so start
            // the pop.
            if (_dummyLastHp == 0 && tank.Alive && tank.Hp > 0) _dummyPopAt = time;
            // Records zero while dead so a later revival is detected.
            _dummyLastHp = tank.Alive ? tank.Hp : 0;

            var tr = _dummy.transform;
            if (!tank.Alive)
            {
                // The break animation runs at 24 fps from the first dead frame, then the broken
                // sprite holds for 3 seconds and fades over one. For example, at 4.33 seconds dead
                // the frame index is past 20 and alpha is 1 - (4.33 - 0.833 - 3) ≈ 0.5.
                if (_dummyDownAt < 0f) _dummyDownAt = time;
                float since = time - _dummyDownAt;
                int frame = Mathf.FloorToInt(since * 24f);
                _dummy.sprite = frame < _dummyBreak.Length ? _dummyBreak[frame] ?? _dummyStates[2] : _dummyStates[2];
                float fade = frame < _dummyBreak.Length ? 1f : Mathf.Clamp01(1f - (since - _dummyBreak.Length / 24f - 3f));
                _dummy.color = new Color(1f, 1f, 1f, fade);
                tr.localRotation = Quaternion.identity;
                tr.localScale = Vector3.one;
                return;
            }

            // Cleared while alive so the next death replays the break from its first frame.
            _dummyDownAt = -1f;
            _dummy.color = Color.white;
            // Intact above half of max health, damaged at or below it: at 50 of 100, 100 > 100 is
            // false, so the damaged sprite shows.
            _dummy.sprite = tank.Hp * 2 > tank.MaxHp ? _dummyStates[0] : _dummyStates[1];
            float jolt = time - _dummyHitAt;
            // A 6-degree sine wobble at 40 rad/s that decays linearly to nothing within 0.4
            // seconds of the hit.
            float tilt = jolt < 0.4f ? Mathf.Sin(jolt * 40f) * 6f * (1f - jolt / 0.4f) : 0f;
            tr.localRotation = Quaternion.Euler(0f, 0f, tilt);
            float pop = time - _dummyPopAt;
            // Revival pop: scale grows from 0.8 to 1.05 over 0.15 seconds, then settles to 1 over
            // the next 0.15.
            tr.localScale = Vector3.one * (pop < 0.15f ? Mathf.Lerp(0.8f, 1.05f, pop / 0.15f)
                : pop < 0.3f ? Mathf.Lerp(1.05f, 1f, (pop - 0.15f) / 0.15f) : 1f);
        }

        /// <summary>
        /// Dead tanks and a non-positive max give stage 0. Thresholds are tested deepest first, so
        /// the fraction lands in the deepest stage it reaches: 30 of 100 is 0.3, not at or below
        /// 0.25 but at or below 0.33, giving stage 2.
        /// </summary>
        public static int DamageStage(TankState tank)
        {
            if (!tank.Alive || tank.MaxHp <= 0) return 0;
            float fraction = (float)tank.Hp / tank.MaxHp;
            if (fraction <= FlameAt) return 4;
            if (fraction <= SmokeAt) return 3;
            if (fraction <= HeavyAt) return 2;
            if (fraction <= LightAt) return 1;
            return 0;
        }

        // Health fractions at which the damage stages begin.
        public const float LightAt = 0.66f;
        /// <summary>
        /// Stage 2 starts at a third of max health, stage 3 at a quarter and stage 4 at a tenth.
        /// </summary>
        public const float HeavyAt = 0.33f;
        public const float SmokeAt = 0.25f;
        public const float FlameAt = 0.10f;

        /// <summary>
        /// Overlays for each facing; either stays null when BuildDamage finds no art for it.
        /// </summary>
        private DamageRig _dmgRight;
        private DamageRig _dmgLeft;
        /// <summary>
        /// Last applied stage; -1 makes the first AnimateDamage call set the plates.
        /// </summary>
        private int _dmgStage = -1;
        private Sprite[] _dummyBreak;
        private float _dummyHitAt = -10f;
        private float _dummyDownAt = -1f;
        private float _dummyPopAt = -10f;
        private int _dummyLastHp = -1;
        /// <summary>
        /// Wire and flame schedules are shared by both rigs, so turning around does not restart
        /// them.
        /// </summary>
        private float _nextWire;
        private float _nextFlame;
        private float _flameFor;
        private float _wireAt = -10f;
        private float _flameAt = -10f;
        /// <summary>
        /// Set by HideDamage and not cleared anywhere in this class; after that AnimateDamage
        /// returns at once.
        /// </summary>
        private bool _damageHidden;
        private static Sprite[] _wireFrames;
        private static Sprite[] _flameFrames;
        private static Sprite[] _flameGlow;
        private static Material _damageAdditive;

        /// <summary>
        /// Cuts damage plates, a hit flash, and spark and flame renderers for one rig from a shared
        /// atlas described in JSON. Sprites are cut at the hull art's pixelsPerUnit so they line up
        /// with it. If the hull part, atlas entry or texture is missing, no DamageRig is stored and
        /// AnimateDamage skips that rig.
        /// </summary>
        private void BuildDamage(Rig rig)
        {
            var side = rig.Side;
            var hull = side.Get("tint_romp_base");
            var barrel = side.Get("tint_loop_base");
            if (hull == null) return;

            if (_damageAtlas == null)
            {
                // The atlas JSON is parsed into a static field; a missing asset leaves it null and
                // the load is tried again for the next rig.
                var ta = Resources.Load<TextAsset>("Brul/schade_atlas");
                _damageAtlas = ta != null ? JsonUtility.FromJson<DamageAtlasRoot>(ta.text) : null;
            }
            // Left-facing rigs (negative aimSign) use the links entry, the others rechts.
            var side2 = side.aimSign < 0 ? _damageAtlas?.kanten?.links : _damageAtlas?.kanten?.rechts;
            var tex = side2 != null ? BrulArt.Texture(side2.file) : null;
            if (tex == null) return;
            float ppu = BrulArt.Sprite(hull.file, new Vector2(0.5f, 0.5f)).pixelsPerUnit;
            var pivot = new Vector2(0.5f, 0.5f);

            // Cuts one rectangle given as x, y, width, height; anything but four values gives
            // null. The scale multiplies pixelsPerUnit, so 0.5 draws the cut at twice the size.
            Sprite Cut(int[] r, Vector2 at, float scale = 1f)
                => r != null && r.Length == 4 ? Sprite.Create(tex, new Rect(r[0], r[1], r[2], r[3]), at, ppu * scale) : null;

            // Index 0 is null so stage 0 shows no plate; 1 and 2 are the two damage plates.
            var d = new DamageRig
            {
                HullStages = new[] { null,
                    Cut(side2.rects.romp_schade_1, pivot),
                    Cut(side2.rects.romp_schade_2, pivot) },
            };
            d.Hull = SpriteFactory.Create("DamageHull", rig.Root, null, Color.white, 96);
            d.Hull.transform.localPosition = (Vector3)(hull.center.V * K);
            d.Hull.enabled = false;
            // Barrel plates need the barrel's two-value pivot so they turn around the same point
            // as the barrel art.
            if (barrel != null && barrel.pivot != null && barrel.pivot.Length == 2)
            {
                var bp = new Vector2(barrel.pivot[0], barrel.pivot[1]);
                d.BarrelStages = new[] { null,
                    Cut(side2.rects.loop_schade_1, bp),
                    Cut(side2.rects.loop_schade_2, bp) };
                // the barrel rides the recoil node, so it moves back with the gun
                d.Barrel = SpriteFactory.Create("DamageBarrel", rig.Recoil, null, Color.white, 3);
                d.Barrel.enabled = false;
            }
            // The flash is cut at half pixelsPerUnit, doubling its size, and starts fully
            // transparent.
            var flash = Cut(side2.rects.romp_flits, pivot, 0.5f);
            if (flash != null)
            {
                d.Flash = SpriteFactory.Create("DamageFlash", rig.Root, flash, new Color(1f, 0.97f, 0.9f, 0f), 97);
                d.Flash.transform.localPosition = (Vector3)(hull.center.V * K);
                d.Flash.enabled = false;
            }
            // WirePoint and VentPoint are given for the right-facing art; the sign mirrors their x
            // for the left rig.
            float sign = side.aimSign < 0 ? -1f : 1f;
            d.Wire = SpriteFactory.Create("DamageFx Wire", rig.Root, null, Color.white, 99);
            d.Wire.transform.localPosition = new Vector3(WirePoint.x * sign, WirePoint.y, 0f) * K;
            d.Wire.enabled = false;
            d.Flame = SpriteFactory.Create("DamageFx Flame", rig.Root, null, Color.white, 99);
            d.Flame.transform.localPosition = new Vector3(VentPoint.x * sign, VentPoint.y, 0f) * K;
            d.Flame.enabled = false;

            if (side.aimSign < 0) _dmgLeft = d; else _dmgRight = d;
        }

        private float _flashAt = -10f;
        private float _shakeAt = -10f;
        /// <summary>
        /// Unit direction and amplitude of the current hit shake, read by DamageShake.
        /// </summary>
        private Vector2 _shakeDir;
        private float _shakeAmp;

        /// <summary>Shakes the tank away from the blast, scaled by how hard it was hit.</summary>
        public void DamageHit(Vector2 awayFromBlast, int amount, float time)
        {
            // One timestamp starts both the hull flash and the shake.
            _flashAt = time; _shakeAt = time;
            // A near-zero direction would not normalise, so it falls back to straight up.
            _shakeDir = awayFromBlast.sqrMagnitude > 0.0001f ? awayFromBlast.normalized : Vector2.up;
            // Amplitude is 0.7 times damage over 250, clamped to 0.5–1.5: 100 damage gives 0.35,
            // 500 damage gives 1.05.
            _shakeAmp = 0.7f * Mathf.Clamp(amount / 250f, 0.5f, 1.5f);
        }

        public void HideDamage()
        {
            // Latches the hidden state and disables every overlay, plus the glow child under each,
            // on both rigs.
            _damageHidden = true;
            foreach (var d in new[] { _dmgRight, _dmgLeft })
                if (d != null)
                    foreach (var sr in new[] { d.Hull, d.Barrel, d.Flash, d.Wire, d.Flame })
                        if (sr != null) { sr.enabled = false; HideGlow(sr); }
        }

        /// <summary>
        /// A damped cosine along the hit direction: decay time constant 0.07 s, 70 rad/s, cut off
        /// after 0.25 s. At the moment of the hit the offset equals the full amplitude; with
        /// ReduceShake or outside the window it is zero.
        /// </summary>
        private Vector2 DamageShake(float time)
        {
            const float dur = 0.25f;
            float t = time - _shakeAt;
            if (t < 0f || t >= dur || GameSettings.ReduceShake) return Vector2.zero;
            return _shakeDir * (_shakeAmp * Mathf.Exp(-t / 0.07f) * Mathf.Cos(t * 70f));
        }

        private void AnimateDamage(TankState tank, Rig rig, float time)
        {
            // Called only for the active rig, but a stage change below updates both rigs so
            // turning around shows matching plates.
            var d = rig == _right ? _dmgRight : _dmgLeft;
            if (d == null || _damageHidden) return;

            int stage = DamageStage(tank);
            // Quality 1 or higher enables barrel plates and wire sparks; flames ignore this flag.
            bool smoke = GraphicsQuality.AtLeast(1);
            int body = Mathf.Min(stage, 2); // the burned body is the last plate the art has
            if (stage != _dmgStage)
            {
                foreach (var r in new[] { _dmgRight, _dmgLeft })
                {
                    if (r == null) continue;
                    r.Hull.sprite = r.HullStages[body];
                    // A plate shows only from stage 1 and only if its rectangle produced a sprite.
                    r.Hull.enabled = body > 0 && r.Hull.sprite != null;
                    if (r.Barrel != null)
                    {
                        r.Barrel.sprite = r.BarrelStages[body];
                        r.Barrel.enabled = smoke && body > 0 && r.Barrel.sprite != null;
                    }
                }
                _dmgStage = stage;
            }

            if (d.Flash != null)
            {
                // Alpha drops linearly from 0.8 to zero in 0.1 seconds after a hit and is cut to
                // 45% with ReduceFlashing; near-zero alpha disables the renderer.
                float a = Mathf.Clamp01(1f - (time - _flashAt) / 0.1f) * 0.8f
                    * (GameSettings.ReduceFlashing ? 0.45f : 1f);
                d.Flash.enabled = a > 0.01f;
                d.Flash.color = new Color(1f, 0.97f, 0.9f, a);
            }

            bool lit = GraphicsQuality.AtLeast(2);
            // From stage 2, short 0.3-second spark bursts start at random intervals of 1.2–2.5
            // seconds.
            if (smoke && stage >= 2 && WireFrames.Length > 0)
            {
                if (time >= _nextWire) { _wireAt = time; _nextWire = time + UnityEngine.Random.Range(1.2f, 2.5f); }
                float t = time - _wireAt;
                d.Wire.enabled = t < 0.3f;
                if (d.Wire.enabled)
                {
                    // Dividing by the root's world scale keeps the spark the same world size
                    // whatever Scale, rank or squash apply.
                    d.Wire.transform.localScale = Vector3.one / Mathf.Max(0.01f, _root.lossyScale.x);
                    // Frames advance at 20 fps and wrap over the sheet.
                    d.Wire.sprite = WireFrames[(int)(t * 20f) % WireFrames.Length];
                    if (lit)
                        FxLight.Emit("tank_wire_spark", t, d.Wire.transform.position, 2.4f, 0f, false, null, 1f, LightPriority.Tank);
                }
            }
            else d.Wire.enabled = false;

            // Only stage 4 burns: each flame lasts 0.7–1.2 seconds, then pauses 1.1–2.3 seconds
            // before the next.
            if (stage >= 4 && FlameFrames.Length > 0)
            {
                if (time >= _nextFlame)
                {
                    _flameAt = time;
                    _flameFor = UnityEngine.Random.Range(0.7f, 1.2f);
                    _nextFlame = time + _flameFor + UnityEngine.Random.Range(1.1f, 2.3f);
                }
                float t = time - _flameAt;
                bool on = t < _flameFor;
                d.Flame.enabled = on;
                // The glow is hidden every frame and shown again only by DamageGlow at quality 2
                // or higher while the flame burns.
                HideGlow(d.Flame);
                if (on)
                {
                    // Life ramps up over the first 0.1 s and down over the last 0.15 s, scaling
                    // the flame between 55% and 100% of its size; 0.05 s in, life is 0.5 and size
                    // 4.32 × 0.775 ≈ 3.35.
                    float life = Mathf.Min(1f, t / 0.1f) * Mathf.Min(1f, (_flameFor - t) / 0.15f);
                    int frame = (int)(t * 15f) % FlameFrames.Length;
                    d.Flame.sprite = FlameFrames[frame];
                    float size = 4.32f * (0.55f + 0.45f * life);
                    // Divided by the root's world scale so flame size is in world terms, matching
                    // the size passed to the light.
                    d.Flame.transform.localScale = Vector3.one * (size / 0.96f) / Mathf.Max(0.01f, _root.lossyScale.x);
                    if (lit)
                    {
                        FxLight.Emit("tank_flame_small", t, d.Flame.transform.position, size, _root.eulerAngles.z, false, null, 1f, LightPriority.Tank);
                        // The glow uses the same frame index; past the end of the glow frames it
                        // passes null and DamageGlow leaves the glow hidden.
                        DamageGlow(d.Flame, frame < FlameGlow.Length ? FlameGlow[frame] : null);
                    }
                }
            }
            else { d.Flame.enabled = false; HideGlow(d.Flame); }
        }

        /// <summary>
        /// Points in the right-facing art's space, mirrored by the rig's sign when used.
        /// </summary>
        private static readonly Vector2 VentPoint = new Vector2(-68f, 52f);

        private static readonly Vector2 WirePoint = new Vector2(-50f, 43.5f);

        public static readonly Vector2 ExhaustPoint = new Vector2(-89f, 87f);

        /// <summary>
        /// Keeps a single additive child under the flame, created on first use one order above it
        /// and reused afterwards; it assumes the flame's first child is that glow.
        /// </summary>
        private static void DamageGlow(SpriteRenderer flame, Sprite glow)
        {
            if (glow == null || DamageAdditive == null) return;
            var child = flame.transform.childCount > 0 ? flame.transform.GetChild(0).GetComponent<SpriteRenderer>() : null;
            if (child == null)
            {
                child = new GameObject("DamageFx Glow").AddComponent<SpriteRenderer>();
                child.transform.SetParent(flame.transform, false);
                child.sharedMaterial = DamageAdditive;
                child.sortingOrder = flame.sortingOrder + 1;
            }
            child.sprite = glow;
            child.enabled = true;
        }

        private static void HideGlow(SpriteRenderer flame)
        {
            if (flame.transform.childCount == 0) return;
            var child = flame.transform.GetChild(0).GetComponent<SpriteRenderer>();
            if (child != null) child.enabled = false;
        }

        /// <summary>
        /// Built once from the additive shader; while the shader is missing it stays null, glows
        /// are skipped and the load is retried on the next access.
        /// </summary>
        private static Material DamageAdditive
        {
            get
            {
                if (_damageAdditive == null)
                {
                    var shader = Resources.Load<Shader>("Shaders/SpriteAdditive");
                    _damageAdditive = shader != null ? new Material(shader) { name = "Damage glow" } : null;
                }
                return _damageAdditive;
            }
        }

        /// <summary>
        /// Arrays are cached even when empty, so missing art is not retried and callers see Length
        /// 0. The spark art is one texture split into six columns.
        /// </summary>
        private static Sprite[] WireFrames => _wireFrames ?? (_wireFrames = DamageSheet("Fx/TankDamage/wire_spark", 6, 26.666666f));
        private static Sprite[] FlameFrames => _flameFrames ?? (_flameFrames = DamageFrames("Fx/TankDamage/flame/frame_", 8, new Vector2(0.5f, 0.08f)));
        private static Sprite[] FlameGlow => _flameGlow ?? (_flameGlow = DamageFrames("Fx/TankDamage/flame/frame_gloed_", 8, new Vector2(0.5f, 0.08f), 50f));

        /// <summary>
        /// Splits a texture into equal-width columns using integer division, so a 600-pixel-wide
        /// sheet of 6 gives 100-pixel frames; a missing texture gives an empty array.
        /// </summary>
        private static Sprite[] DamageSheet(string path, int count, float ppu)
        {
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null) return new Sprite[0];
            int w = tex.width / count;
            var frames = new Sprite[count];
            for (int i = 0; i < count; i++)
                frames[i] = Sprite.Create(tex, new Rect(i * w, 0, w, tex.height), new Vector2(0.5f, 0.5f), ppu);
            return frames;
        }

        /// <summary>
        /// Loads numbered textures prefix00, prefix01 and so on, stopping at the first missing one,
        /// so a gap ends the sequence there.
        /// </summary>
        private static Sprite[] DamageFrames(string prefix, int count, Vector2 pivot, float ppu = 100f)
        {
            var list = new List<Sprite>();
            for (int i = 0; i < count; i++)
            {
                var tex = Resources.Load<Texture2D>($"{prefix}{i:00}");
                if (tex == null) break;
                list.Add(Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, ppu));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Shared across tanks, keyed by file and effective pixelsPerUnit, so tanks with the same
        /// pilot scale reuse the same sprites.
        /// </summary>
        private static readonly Dictionary<(string, float), Sprite> DeathSprites = new Dictionary<(string,float), Sprite>();

        private AvatarLook _look;
        /// <summary>
        /// Pilot height from SetAvatar; zero means no ghost, angel or kill sequence at death.
        /// </summary>
        private float _pilotHeight;
        private ChibiView _ghost;
        private ChibiView _angel;
        private SpriteRenderer _halo;
        private SpriteRenderer _wingLeft;
        private SpriteRenderer _wingRight;
        private SpriteRenderer _boom;
        private SpriteRenderer _burstRing;
        private SpriteRenderer _angelGlow;
        private DeathBeam _light;
        /// <summary>
        /// World point where the death started; every death effect is placed relative to it.
        /// </summary>
        private Vector3 _ground;
        /// <summary>
        /// Size unit for death effects, derived from pilot height in StartDeath.
        /// </summary>
        private float _kit;
        /// <summary>
        /// Makes the explosion sound play only once per death.
        /// </summary>
        private bool _boomHeard;
        private KillSequencePlayer _killFx;
        /// <summary>
        /// Makes the kill sequence load be tried only once, even when it fails.
        /// </summary>
        private bool _killFxTried;
        /// <summary>
        /// Time the death began, or -1 while alive.
        /// </summary>
        private float _deathTime = -1f;
        private readonly SpriteRenderer[] _stars = new SpriteRenderer[3];
        private readonly SpriteRenderer[] _sparks = new SpriteRenderer[10];
        private readonly List<SpriteRenderer> _remains = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> _fires = new List<SpriteRenderer>();
        private readonly List<SpriteRenderer> _smoke = new List<SpriteRenderer>();
        /// <summary>
        /// Renderers enabled when the death started, with their colours at that moment.
        /// </summary>
        private readonly List<(SpriteRenderer, Color)> _hull = new List<(SpriteRenderer, Color)>();

        /// <summary>
        /// Effect id looked up through ShotFxArt when the angel stage begins.
        /// </summary>
        public string KillEffect = "";

        /// <summary>
        /// Seconds after death when the ghost gives way to the angel or kill sequence; the angel
        /// then stays up for AngelSeconds.
        /// </summary>
        public const float AngelAt = 3.2f;
        public const float AngelSeconds = 5.5f;
        /// <summary>
        /// Seconds after death when the tank turns into a wreck and the remains appear.
        /// </summary>
        private const float WreckAt = 0.4f;
        /// <summary>
        /// Degrees the wreck's barrel droops; the sink lean and hole-fire size also come from these
        /// constants.
        /// </summary>
        private const float BarrelDroop = 14f;
        private const float SlumpUnits = 1.5f;
        private const float SlumpLean = 4f;

        /// <summary>
        /// Sprite pixelsPerUnit is kitPpu divided by _kit, so a larger pilot lowers it and draws
        /// the art bigger: pilot height 10 gives _kit ≈ 5.71 and, for kitPpu 400, about 70. Missing
        /// textures return null and are not cached.
        /// </summary>
        private Sprite Kit(string file, float kitPpu, Vector2 pivot)
        {
            var key = (file, kitPpu / _kit);
            if (DeathSprites.TryGetValue(key, out var cached) && cached != null) return cached;
            var tex = BrulArt.Texture("effecten/" + file);
            if (tex == null) return null;
            return DeathSprites[key] = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height), pivot, kitPpu / _kit);
        }

        /// <summary>
        /// Loads every death texture ahead of use, including the 30 ground explosion frames that
        /// Death plays.
        /// </summary>
        public static void PreloadDeathArt()
        {
            var names = new List<string> { "glow", "halo", "wing_left", "star_yellow", "star_cyan",
                                           "sparkle", "scorch", "debris_wiel", "debris_loop",
                                           "debris_luik", "debris_plaat" };
            names.AddRange(DeathBeam.Files);
            for (int i = 0; i < 6; i++) names.Add($"fire_{i}");
            for (int i = 0; i < 8; i++) names.Add($"smoke_{i}");
            foreach (var n in names) BrulArt.Texture("effecten/death/" + n + ".png");
            for (int i = 0; i < 30; i++) BrulArt.Texture($"effecten/grond/ground_explosion_{i:00}.png");
        }

        private SpriteRenderer KitSprite(string name, Transform parent, string file, float kitPpu, Vector2 pivot, int order)
            => SpriteFactory.Create(name, parent, Kit(file, kitPpu, pivot), Color.white, order);

        /// <summary>
        /// Back ease-out: 0 at x = 0, 1 at x = 1, overshooting in between, about 1.05 at x = 0.8.
        /// </summary>
        private static float BackOut(float x)
        {
            x = Mathf.Clamp01(x);
            return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
        }

        private static float EaseOut(float x) => 1f - Mathf.Pow(1f - Mathf.Clamp01(x), 2f);

        private static float EaseOut3(float x) => 1f - Mathf.Pow(1f - Mathf.Clamp01(x), 3f);

        /// <summary>
        /// Gives the playing kill sequence's pilot position first, then a visible angel, then a
        /// visible ghost; otherwise null.
        /// </summary>
        public Vector3? Ghost
        {
            get
            {
                if (_killFx != null && _deathTime >= 0f) return _killFx.PilotPosition;
                var view = _angel != null && _angel.Root.gameObject.activeSelf ? _angel : _ghost;
                if (view == null || !view.Root.gameObject.activeSelf) return null;
                return view.Root.position;
            }
        }

        /// <summary>
        /// Plays the death timeline from t, the seconds since it began: the rig shakes until 0.33
        /// s, the ground explosion runs from 0.33 s for 30 frames, the tank becomes a wreck at 0.4
        /// s, smoke runs until 10 s and fires until 14 s. The ghost shows from 0.73 s until
        /// AngelAt, then the kill sequence or the angel takes over.
        /// </summary>
        private void Death(float time)
        {
            if (_deathTime < 0f) StartDeath(time);
            float t = time - _deathTime;
            // Smoothstep from 0 at time a to 1 at time b.
            float S(float a, float b) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - a) / (b - a)));

            var rig = _facing > 0 ? _right : _left;
            // Horizontal sine shake at 90 rad/s with amplitude 0.15 kit, shrinking to zero by 0.33
            // s; the wreck places the rig itself once it exists.
            if (rig != null && !_wreck)
                rig.Root.localPosition = t < 0.33f ? new Vector3(Mathf.Sin(t * 90f) * 0.15f * _kit * (1f - t / 0.33f), 0f, 0f) : Vector3.zero;
            bool blown = t >= WreckAt;
            // BecomeWreck needs the art rigs; without them _wreck stays false and the hull
            // renderers are hidden below instead.
            if (blown && !_wreck) BecomeWreck(time);
            // With art the first blown frame already made the wreck, so the original hull is never
            // hidden and becomes the wreck's body.
            if (!_wreck) foreach (var h in _hull)
                    if (h.Item1 != null) h.Item1.enabled = !blown;
            if (_avatar != null) _avatar.Root.gameObject.SetActive(!blown);

            if (_boom != null)
            {
                // Explosion frame at 30 fps from 0.33 s, visible for frames 0–29; the sound plays
                // on the first of them.
                int frame = (int)((t - 0.33f) * 30f);
                _boom.enabled = frame >= 0 && frame < 30;
                if (frame >= 0 && !_boomHeard) { _boomHeard = true; GameAudio.PlayAt("explosie", _ground, 1f); }
                if (_boom.enabled) _boom.sprite = BrulArt.Sprite($"effecten/grond/ground_explosion_{frame:00}.png", new Vector2(0.5f, 0.104f));
            }
            foreach (var r in _remains) r.enabled = blown;
            for (int i = 0; i < _fires.Count; i++)
            {
                // Each fire cycles six frames at 14 fps, offset two frames per index, and fades
                // out smoothly from 11 to 14 seconds.
                _fires[i].enabled = blown && t < 14f;
                _fires[i].sprite = Kit($"death/fire_{(int)(t * 14f + i * 2) % 6}.png", 449f, new Vector2(0.5f, 0.0625f));
                _fires[i].color = new Color(1, 1, 1, 1 - S(11f, 14f));
            }
            for (int i = 0; i < _smoke.Count; i++)
            {
                // Eight smoke puffs start 0.087 s apart and repeat every 8 × 0.087 × 2 ≈ 1.39 s,
                // showing for the first 1.33 s of each cycle. The frame index is cycle × 6, capped
                // at 7, and the puff rises 0.55 kit per second of its cycle.
                float cycle = Mathf.Repeat(t - 0.6f - i * 0.087f, _smoke.Count * 0.087f * 2f);
                bool on = blown && t > 0.6f + i * 0.087f && t < 10f && cycle < 1.33f;
                _smoke[i].enabled = on;
                if (!on) continue;
                _smoke[i].sprite = Kit($"death/smoke_{Mathf.Min(7, (int)(cycle * 6f))}.png", 300f, new Vector2(0.5f, 0.5f));
                // Four horizontal offsets shared with the no-art debris layout, plus a small fixed
                // jitter per index.
                float ang = new[] { -2.2f, 2f, 1.27f, -1.27f }[i % 4];
                _smoke[i].transform.position = _ground + new Vector3(
                    (ang + Mathf.Sin(i * 1.7f) * 0.07f) * _kit, (0.12f + cycle * 0.55f) * _kit, 0f);
            }

            // Without a look or pilot height StartDeath made no ghost or angel objects, so the
            // rest of the timeline is skipped.
            if (_ghost == null) return;
            bool via = t >= 0.73f && t < AngelAt;
            _ghost.Root.gameObject.SetActive(via);
            if (via)
            {
                // Over 0.37 s the ghost squashes and stretches with a decaying sine and rises from
                // 0.38 kit below ground back to it. Its wobble fades in from 1.25 s and out by
                // 2.95 s.
                float p = Mathf.Clamp01((t - 0.73f) / 0.37f);
                float hit = Mathf.Sin(p * Mathf.PI * 2f) * (1f - p);
                float rise = (-0.38f * (1f - EaseOut(p * 1.4f)) + 0.22f * Mathf.Sin(p * Mathf.PI)) * _kit;
                float amp = Mathf.Clamp01((t - 1.25f) / 0.2f) * Mathf.Clamp01((2.95f - t) / 0.25f);
                _ghost.Root.position = _ground + new Vector3(0f, rise, 0f);
                _ghost.Root.localScale = new Vector3(1f - 0.1f * hit, 1f + 0.14f * hit, 1f);
                _ghost.Root.localRotation = Quaternion.Euler(0f, 0f, 6f * Mathf.Sin((t - 1.25f) * 18.6f) * amp);
                for (int i = 0; i < 3; i++)
                {
                    // The three stars make one turn every 0.47 s, a third of a turn apart, on a
                    // flat ellipse 2.78 kit above ground. Scale pulses between 1.25 and 1.65 and
                    // ramps over 0.13 s at both ends. Sorting switches between 175 and 115 so the
                    // stars pass in front of and behind the ghost.
                    float a = ((t - 1.1f) / 0.47f + i / 3f) * Mathf.PI * 2f, s = Mathf.Sin(a);
                    _stars[i].enabled = t > 1.1f;
                    _stars[i].transform.position = _ground + new Vector3(Mathf.Cos(a) * 0.56f, 2.78f + s * 0.13f, 0f) * _kit;
                    _stars[i].transform.localScale = Vector3.one * (1.25f + 0.4f * (s + 1f) / 2f) * Mathf.Clamp01(Mathf.Min(t - 1.1f, AngelAt - t) / 0.13f);
                    _stars[i].sortingOrder = s > 0f ? 175 : 115;
                }
            }
            else foreach (var s in _stars) s.enabled = false;

            var away = t - AngelAt;
            // The kill sequence is loaded once at AngelAt, and only when the effect resolves and a
            // look and pilot height exist.
            if (away >= 0f && !_killFxTried)
            {
                _killFxTried = true;
                var seq = KillSequencePlayer.Load(ShotFxArt.Kill(KillEffect)?.sequence);
                if (seq != null && _look != null && _pilotHeight > 0f)
                    _killFx = new KillSequencePlayer(_root.parent, seq, _look, _ground,
                        _pilotHeight * 1.6f, 20);
            }
            // A playing kill sequence replaces the angel: the angel and all its pieces stay hidden
            // and the beam is updated with -1 rather than the elapsed time.
            if (_killFx != null)
            {
                _killFx.Update(away);
                _light?.Update(-1f);
                _angel.Root.gameObject.SetActive(false);
                _angelGlow.enabled = _burstRing.enabled = _halo.enabled = _wingLeft.enabled =
                    _wingRight.enabled = false;
                foreach (var s in _sparks) s.enabled = false;
                return;
            }
            bool up = away >= 0f && away < AngelSeconds;
            _angel.Root.gameObject.SetActive(up);
            // The burst lasts 0.45 s: the ring's radius grows from 0.4 to 1.5 kit, converted into
            // a scale from the sprite's width in kit units, while its alpha falls from 1 to 0.
            float b = away / 0.45f;
            bool burst = b >= 0f && b < 1f;
            _burstRing.enabled = burst && _burstRing.sprite != null;
            if (_burstRing.enabled)
            {
                float R = 0.4f + 1.1f * EaseOut3(b);
                _burstRing.transform.localScale = Vector3.one * R * 2f / Mathf.Max(0.01f, _burstRing.sprite.bounds.size.x / _kit);
                _burstRing.color = new Color(1f, 1f, 1f, 1f - b);
            }
            for (int i = 0; i < _sparks.Length; i++)
            {
                _sparks[i].enabled = burst && _sparks[i].sprite != null;
                if (!_sparks[i].enabled) continue;
                // Ten sparks, evenly spaced from an angle of 0.3 rad, fly from 0.3 to 1.5 kit out
                // of a point 1.3 kit up, squeezed vertically to 90%.
                float ang = i / (float)_sparks.Length * 6.283f + 0.3f, d = 0.3f + 1.2f * EaseOut3(b);
                _sparks[i].transform.position = _ground + new Vector3(Mathf.Cos(ang) * d, 1.3f + Mathf.Sin(ang) * d * 0.9f, 0f) * _kit;
                _sparks[i].transform.localScale = Vector3.one * (1f - b * 0.7f);
                _sparks[i].color = new Color(1f, 1f, 1f, 1f - b);
            }
            _light?.Update(away - 0.27f);
            _angelGlow.enabled = up;
            if (!up) { _halo.enabled = _wingLeft.enabled = _wingRight.enabled = false; return; }
            // After a 0.14-kit hop between 0.33 and 0.66 s, the angel climbs 37.6 kit on a cubic
            // ease-in-out from 0.67 s over 3.47 s, then fades out between 4.13 and 4.6 s. At 2.405
            // s the climb is halfway: about 18.9 kit up.
            float fly = Mathf.Clamp01((away - 0.67f) / 3.47f);
            float ease = fly < 0.5f ? 4f * fly * fly * fly : 1f - Mathf.Pow(-2f * fly + 2f, 3f) / 2f;
            float rise2 = away < 0.33f ? 0f : 0.14f * EaseOut((away - 0.33f) / 0.33f) + 37.6f * ease;
            float fade = 1f - Mathf.Clamp01((away - 4.13f) / 0.47f);
            _angel.Root.position = _ground + new Vector3(0.06f * Mathf.Sin(away * 5.4f), rise2, 0f) * _kit;
            _angel.SetGhost(0f, fade);
            _angelGlow.transform.localScale = Vector3.one * (2.6f + 0.2f * Mathf.Sin(away * 9f));
            _angelGlow.color = new Color(1, 1, 1, 0.75f * Mathf.Clamp01(away / 0.2f) * fade);
            // The wings unfold with an overshoot over 0.4 s; the 0.01 floor avoids a zero scale.
            // They twitch 10 degrees for the first 0.27 s and then flap 22 degrees.
            float unfold = Mathf.Max(0.01f, BackOut((away - 0.03f) / 0.4f));
            float twitch = away < 0.27f ? 10f * Mathf.Sin(away * 10.5f) : 22f * Mathf.Sin((away - 0.27f) * 16.5f);
            _halo.enabled = _wingLeft.enabled = _wingRight.enabled = true;
            _wingLeft.transform.localScale = new Vector3(unfold, unfold, 1);
            // The right wing uses the left art mirrored by a negative x scale.
            _wingRight.transform.localScale = new Vector3(-unfold, unfold, 1);
            _wingLeft.transform.localRotation = Quaternion.Euler(0, 0, -twitch);
            _wingRight.transform.localRotation = Quaternion.Euler(0, 0, twitch);
            _wingLeft.color = _wingRight.color = _halo.color = new Color(1, 1, 1, fade);
            // The halo rises from 2.14 to 2.8 kit with an overshoot and keeps a small bob.
            _halo.transform.localPosition = new Vector3(0, (2.14f + 0.66f * BackOut((away - 0.1f) / 0.33f) + 0.03f * Mathf.Sin(away * 5f)) * _kit, 0);
        }

        private void StartDeath(float time)
        {
            // Runs once per death and creates every death object up front, hidden, for Death to
            // animate.
            _deathTime = time;
            _greyed = true;
            _ground = _root.position;

            // Snapshots the renderers showing at death with their colours.
            foreach (var sr in _root.GetComponentsInChildren<SpriteRenderer>(true))
                if (sr.enabled) _hull.Add((sr, sr.color));

            // Effects go under the tank's parent so the root's tilt, squash and later deactivation
            // do not affect them.
            var above = _root.parent;
            // Without an avatar the pilot height falls back to 12; pilot height 10 gives 16 here
            // and _kit ≈ 5.71.
            float pilotH = _pilotHeight > 0f ? _pilotHeight * 1.6f : 12f;
            _kit = pilotH / 2.8f;

            _boom = SpriteFactory.Create("DeathBoom", above, null, Color.white, 125);
            _boom.transform.position = _ground;
            _boom.transform.localScale = Vector3.one * (9.309091f * _kit) / 8.533334f;
            _boom.enabled = false;

            var scorch = KitSprite("Scorch", above, "death/scorch.png", 224f, new Vector2(0.5f, 0.5f), 58);
            scorch.transform.position = _ground + new Vector3(0, 0.01f * _kit, 0);
            _remains.Add(scorch);

            bool art = BrulArt.Available;
            // With art there are two debris tiles, each tracked for falling, plus fires at the
            // hull holes and on the last tile. Without art there are four static tiles, with fires
            // on the first three.
            var tiles = art ? new[] { "debris_wiel", "debris_plaat" } : new[] { "debris_wiel", "debris_loop", "debris_luik", "debris_plaat" };
            var tilesAng = art ? new[] { -3.1f, 2.9f } : new[] { -2.2f, 2f, 1.27f, -1.27f };
            var tilesTilt = art ? new[] { -10f, 12f } : new[] { -10f, 18f, -30f, 12f };
            for (int i = 0; i < tiles.Length; i++)
            {
                var at = _ground + new Vector3(tilesAng[i], 0.12f, 0) * _kit;
                var part = KitSprite("Debris", above, "death/" + tiles[i] + ".png", 280f, new Vector2(0.5f, 0.5f), 60);
                part.transform.position = at;
                part.transform.rotation = Quaternion.Euler(0, 0, tilesTilt[i]);
                _remains.Add(part);
                if (art) _debris.Add(new Debris { Sr = part, Y = at.y, Color = part.color });
                if (art || i >= 3) continue;
                var fire = KitSprite("Fire", above, "death/fire_0.png", 449f, new Vector2(0.5f, 0.0625f), 61);
                fire.transform.position = at + new Vector3(0, 0.02f * _kit, 0);
                _fires.Add(fire);
            }
            if (art)
            {
                var rig = _facing > 0 ? _right : _left;
                if (rig != null)
                {
                    // Both hole fires sit on the facing rig, mirrored by aimSign and scaled
                    // against Scale, so they ride the wreck's slump and tilt.
                    foreach (var hole in new[] { HoleDome, HoleSide })
                    {
                        var holeFire = KitSprite("Fire", rig.Root, "death/fire_0.png", 449f, new Vector2(0.5f, 0.0625f), 94);
                        holeFire.transform.localPosition = new Vector3(hole.x * rig.Side.aimSign, hole.y, 0f) * K;
                        holeFire.transform.localScale = Vector3.one * SlumpUnits / Scale;
                        _fires.Add(holeFire);
                    }
                }
                // With art the list has just gained two entries, so the last tile always exists
                // here.
                var last = _debris[_debris.Count - 1].Sr.transform.position;
                var debrisFire = KitSprite("Fire", above, "death/fire_0.png", 449f, new Vector2(0.5f, 0.0625f), 61);
                debrisFire.transform.position = last + new Vector3(0, 0.02f * _kit, 0);
                _fires.Add(debrisFire);
            }
            // Kept for UpdateRemains, which fades it by whether ground is still under it.
            _scorch = scorch;
            for (int i = 0; i < 8; i++)
                _smoke.Add(KitSprite("Smoke", above, "death/smoke_0.png", 300f, new Vector2(0.5f, 0.5f), 62));

            // Remains stay hidden until Death reaches WreckAt.
            foreach (var r in _remains) r.enabled = false;

            // Without a look and pilot height nothing is built for the ghost, angel, stars, ring,
            // sparks, wings, halo or beam.
            if (_look == null || _pilotHeight <= 0f) return;
            // The expressions are set on clones, so _look itself is not touched by them.
            var deadLook = _look.Clone();
            deadLook.Set("ogen", "slaperig", -1);
            deadLook.Set("mond", "oh", -1);
            _ghost = new ChibiView(above, deadLook, _ground, pilotH, 120, false);
            // The ghost is tinted a dull grey-brown.
            _ghost.SetTint(new Color(0.45f, 0.4f, 0.38f, 1f));
            _ghost.Root.gameObject.SetActive(false);

            var good = _look.Clone();
            good.Set("ogen", "blij", -1);
            good.Set("mond", "glimlach", -1);
            _angel = new ChibiView(above, good, _ground, pilotH, 120, false);
            _angel.Root.gameObject.SetActive(false);
            for (int i = 0; i < 3; i++)
            {
                _stars[i] = KitSprite("Star", above, i == 1 ? "death/star_cyan.png" : "death/star_yellow.png",
                                      400f, new Vector2(0.5f, 0.5f), 175);
                _stars[i].enabled = false;
            }
            // The ring shares its centre, 1.3 kit up, with the spark burst.
            _burstRing = KitSprite("BurstRing", above, "death/ring_front.png", 100f, new Vector2(0.5f, 0.5f), 176);
            _burstRing.transform.position = _ground + new Vector3(0, 1.3f * _kit, 0);
            _burstRing.enabled = false;
            for (int i = 0; i < _sparks.Length; i++)
            {
                _sparks[i] = KitSprite("Sparkle", above, "death/sparkle.png", 400f, new Vector2(0.5f, 0.5f), 176);
                _sparks[i].enabled = false;
            }
            // The glow, wings and halo are children of the angel so they follow its flight.
            _angelGlow = KitSprite("Glow", _angel.Root, "death/glow.png", 256f, new Vector2(0.5f, 0.5f), 100);
            _angelGlow.transform.localPosition = new Vector3(0, 1.3f * _kit, 0);
            // Wings pivot on the inner shoulder edge; the right wing is the left one mirrored.
            _wingLeft = KitSprite("Wing", _angel.Root, "death/wing_left.png", 400f, new Vector2(0.875f, 0.4f), 110);
            _wingLeft.transform.localPosition = new Vector3(-0.18f * _kit, 1.14f * _kit, 0);
            _wingRight = KitSprite("Wing", _angel.Root, "death/wing_left.png", 400f, new Vector2(0.875f, 0.4f), 110);
            _wingRight.transform.localPosition = new Vector3(0.18f * _kit, 1.14f * _kit, 0);
            _halo = KitSprite("Halo", _angel.Root, "death/halo.png", 400f, new Vector2(0.5f, 0.5f), 178);
            // The beam gets the ground point, kit scale and two sorting orders.
            _light = new DeathBeam(above, _ground, _kit, 119, 177);
        }

        public void SetFlagIds(string[] ids)
        {
            // Null clears all three slots, which hides every flag.
            _flagIds = ids ?? new string[3];
        }

        public void Fired(float time)
        {
            // Restarts the recoil and kick curves and swings the charm 3 rad/s against the facing.
            _fireTime = time;
            _charmSpeed -= 3f * _facing;
        }

        public void Squash()
        {
            // Uses Time.time, the same clock Render compares against, not the time argument Render
            // receives.
            _squashAt = Time.time;
        }

        public void AfterTick(TankState tank)
        {
            // Called once per sim tick, shifting the current position into previous before reading
            // the new one.
            _previous = _current;
            _current = FixConvert.ToVector2(tank.Position);
        }

        /// <summary>
        /// Alpha is the fraction between the last two ticks. A non-negative aim override replaces
        /// the sim's aim.
        /// </summary>
        public void Render(TankState tank, float alpha, int aimDegreesOverride, bool active, float time)
        {
            var pos = Vector2.Lerp(_previous, _current, alpha);
            _root.position = pos + DamageShake(time);
            // A squash lasts 0.18 s, starting 1.1 wide and 0.85 tall; rank scale multiplies either
            // shape.
            float squash = Mathf.Clamp01((Time.time - _squashAt) / 0.18f);
            _root.localScale = (squash < 1f
                ? new Vector3(Scale * Mathf.Lerp(1.1f, 1f, squash), Scale * Mathf.Lerp(0.85f, 1f, squash), 1f)
                : Vector3.one * Scale) * RankScale;
            // Eases toward the sim tilt at a rate of 10 per second of frame time; LerpAngle takes
            // the short way across 0/360.
            float tilt = Mathf.LerpAngle(_root.eulerAngles.z, tank.TiltDegrees, Mathf.Clamp01(Time.deltaTime * 10f));
            _root.rotation = Quaternion.Euler(0f, 0f, tilt);

            // Dummies take over after positioning and skip everything else, shadow included.
            if (_dummy != null)
            {
                _shadow.enabled = false;
                RenderDummy(tank, time);
                return;
            }
            // UpdateWreck overrides the position, rotation and scale set above, and Death keeps
            // the remains and angel going.
            if (_wreck)
            {
                UpdateWreck(time);
                Death(time);
                return;
            }

            // A floor on dt keeps speeds finite on a zero-length frame.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            float dx = pos.x - _lastX;
            _lastX = pos.x;
            _distance += dx / K;
            _facing = tank.Facing < 0 ? -1 : 1;
            int degrees = aimDegreesOverride >= 0 ? aimDegreesOverride : tank.AimDegrees;

            // The shadow fades toward full alpha while grounded and alive and toward zero
            // otherwise, at 2.5 alpha per second.
            _shadowAlpha = Mathf.MoveTowards(_shadowAlpha, tank.Grounded && tank.Alive ? ShadowAlpha : 0f, dt * 2.5f);
            _shadow.color = new Color(0.08f, 0.05f, 0.1f, _shadowAlpha);
            // Placed 0.66 along the hull's up axis and turned with it.
            _shadow.transform.SetPositionAndRotation(_root.position + _root.rotation * new Vector3(0f, 0.66f, 0f), _root.rotation);

            // The active, alive tank's glow pulses between 0.02 and 0.12 alpha; the others show
            // none.
            float glow = active && tank.Alive ? 0.07f + 0.05f * Mathf.Sin(time * 4f) : 0f;
            _glow.color = new Color(_team.r, _team.g, _team.b, glow);

            // The dome needs a living tank, a positive shield and a Dome status effect.
            bool domed = tank.Alive && tank.ShieldHp > 0 && tank.Effects.Exists(e => e.Kind == StatusKind.Dome);
            AnimateDome(tank, domed, time);

            if (_right != null)
            {
                // Only the rig for the current facing is active.
                _right.Root.gameObject.SetActive(_facing > 0);
                _left.Root.gameObject.SetActive(_facing < 0);
                var rig = _facing > 0 ? _right : _left;
                // Speed is in world units per second; Animate uses it for flag rate and charm
                // acceleration.
                Animate(rig, degrees, dx / dt, time);
                AnimateDamage(tank, rig, time);
            }

            if (_avatar != null && BrulArt.Available)
            {
                var seat = BrulArt.For(_facing).rider;
                // Moves the rider to the current side's seat each frame, since the rigs' seats
                // differ.
                _avatar.Place(new Vector3(seat.x, seat.y, 0f) * K, _facing);
                _storm?.Touch();
            }

            if (_right != null)
            {
                var rig = _facing > 0 ? _right : _left;
                // Jack decks get a plain pose because AnimateDeck moves their top half instead.
                // Other decks turn by their pose plus a 4-degree wobble at 9 rad/s, scaled by
                // speed up to 6 units per second. The pose offset is given in deck heights.
                if (rig.Deck.enabled)
                {
                    var pose = DeckFx.IsJack(_deck.id) ? new DeckLife.Pose { Scale = Vector2.one } : DeckLife.PoseOf(_deck, time, 0);
                    float flip = rig.Deck.flipX ? -1f : 1f;
                    rig.Deck.transform.localRotation = Quaternion.Euler(0f, 0f,
                        (DeckLife.TurnDegrees(pose) + Mathf.Sin(time * 9f) * Mathf.Clamp01(Mathf.Abs(dx / dt) / 6f) * 4f) * flip);
                    rig.Deck.transform.localScale = new Vector3(pose.Scale.x, pose.Scale.y, 1f) * BrulArt.DeckScale;
                    // Deck height in local units; the floor of 1 on pixelsPerUnit guards against
                    // dividing by zero.
                    float height = (_deck.deck?.h ?? 0) / Mathf.Max(1f, rig.Deck.sprite.pixelsPerUnit) * BrulArt.DeckScale;
                    rig.Deck.transform.localPosition = (Vector3)((rig.Side.deckSlot?.V ?? Vector2.zero) * K)
                        + new Vector3(pose.Offset.x * flip, pose.Offset.y, 0f) * height;
                    AnimateDeck(rig, time);
                }
                // The overhead animation plays at its fps, at least 1, looping over its frames.
                if (rig.Above.enabled && _deck?.above?.frames != null && _deck.above.frames.Count > 0)
                {
                    var overhead = _deck.above;
                    rig.Above.sprite = BrulArt.Sprite(overhead.frames[Mathf.FloorToInt(time * Mathf.Max(1f, overhead.fps)) % overhead.frames.Count],
                        new Vector2(overhead.pivot[0], overhead.pivot[1]));
                }
            }

            // The pet's speed is converted into art units per second.
            UpdatePet(dx / dt / K, time, dt);
            // The first dead frame starts the death through Death's own check.
            if (!tank.Alive) Death(time);
        }

        private void Animate(Rig rig, int degrees, float speed, float time)
        {
            var side = rig.Side;
            float since = time - _fireTime;
            // The aim angle is signed by aimSign so one degree value points the barrel outward on
            // both rigs.
            rig.Barrel.localRotation = Quaternion.Euler(0f, 0f, side.aimSign * degrees);
            rig.Recoil.localPosition = new Vector3(BrulArt.Sample(BrulArt.Recoil, since) * side.aimSign * K, 0f, 0f);
            rig.Root.localRotation = Quaternion.Euler(0f, 0f, BrulArt.Sample(BrulArt.Kick, since) * _facing);

            var track = side.Get("rups_anim");
            int count = BrulArt.Tracks?.frames ?? 8;
            // The double modulo keeps the frame in range when _distance is negative: with 8 frames
            // and 1.25 units per frame, distance -3 gives floor(-2.4) = -3 and frame 5.
            int frame = ((Mathf.FloorToInt(_distance / (BrulArt.Tracks?.unitsPerFrame ?? 1.25f)) % count) + count) % count;
            // Without enough frames the previous sprite stays.
            if (track?.frames != null && track.frames.Count > frame)
                rig.Track.sprite = BrulArt.Sprite(track.frames[frame], new Vector2(0.5f, 0.5f));
            var links = side.Get("schakels");
            if (links?.frames != null && links.frames.Count > frame)
                rig.Links.sprite = BrulArt.Sprite(links.frames[frame], new Vector2(0.5f, 0.5f));

            // The road wheels roll with the treads instead of sliding behind them.
            float angle = -_distance / (BrulArt.Tracks?.wheelRadius ?? 13f) * Mathf.Rad2Deg;
            // Travel divided by radius gives radians; 13π art units with the default radius turns
            // the wheels -180 degrees.
            foreach (var wheel in rig.Wheels) wheel.localRotation = Quaternion.Euler(0f, 0f, angle);

            // Flags flap at 16 fps above 0.5 units per second and 9 fps otherwise, each mount two
            // frames behind the previous.
            float flagFps = Mathf.Abs(speed) > 0.5f ? 16f : 9f;
            for (int i = 0; i < rig.Flags.Count; i++)
            {
                string id = i < _flagIds.Length ? _flagIds[i] : null;
                var flag = string.IsNullOrEmpty(id) ? null : BrulArt.FindFlag(id);
                rig.Flags[i].enabled = flag != null;
                if (flag == null) continue;
                int f = (Mathf.FloorToInt(time * flagFps) + i * 2) % BrulArt.FlagFrames;
                var pivot = new Vector2(BrulArt.FlagPivot[0], BrulArt.FlagPivot[1]);
                rig.Flags[i].sprite = BrulArt.SheetFrame(flag.sheet, f, BrulArt.FlagFrames, pivot);
                // The pole stays on the same side as the hull's back when the tank turns around.
                rig.Flags[i].flipX = _facing < 0;
            }

            // The charm is a damped pendulum pushed by the tank's acceleration, stepped once per
            // frame. Capping dt at 0.05 keeps long frames from launching it. The angle is clamped
            // to maxAngle without clearing the velocity. A jingle plays above 4 rad/s, at most
            // once every 0.6 seconds.
            if (rig.CharmSprite.enabled)
            {
                var swing = BrulArt.CharmSwing;
                float dt = Mathf.Min(0.05f, Time.deltaTime);
                float acceleration = (speed - _lastSpeed) / Mathf.Max(1e-4f, dt);
                _lastSpeed = speed;
                _charmSpeed += (-swing.gravity * Mathf.Sin(_charmAngle) - swing.damping * _charmSpeed - acceleration * swing.kick) * dt;
                _charmAngle = Mathf.Clamp(_charmAngle + _charmSpeed * dt, -swing.maxAngle, swing.maxAngle);
                if (Mathf.Abs(_charmSpeed) > 4f && time - _lastJingle > 0.6f) { _lastJingle = time; GameAudio.PlayMatch("charm_rinkel", 0.5f); }
                rig.Charm.localRotation = Quaternion.Euler(0f, 0f, _charmAngle * Mathf.Rad2Deg);
            }
        }

        public UnityEngine.Vector3 Position => _root.position;
        public int Facing => _facing;

        public bool Culled { get; private set; }

        /// <summary>Follows the sim even while parked, so re-entering the view is in the right place.</summary>
        public void RenderCulled(float alpha, bool keepImpostor = true)
        {
            // Position and _lastX keep following the sim while hidden, so un-culling shows the
            // tank in place without a jump in travel.
            if (!keepImpostor) HideImpostor();
            _root.position = Vector2.Lerp(_previous, _current, alpha);
            _lastX = _root.position.x;
            // Deactivation runs once per culling; later calls only update the position.
            if (Culled) return;
            Culled = true;
            _root.gameObject.SetActive(false);
            _shadow.gameObject.SetActive(false);
        }

        public void Uncull()
        {
            HideImpostor();
            if (!Culled) return;
            Culled = false;
            _root.gameObject.SetActive(true);
            _shadow.gameObject.SetActive(true);
            // FirstShown becomes true on the first un-cull of this instance and is not cleared by
            // this class.
            if (!_everShown) { _everShown = true; FirstShown = true; }
        }

        private bool _everShown;

        public bool FirstShown;

        private SpriteRenderer _impostor;

        public bool ShowsImpostor => _impostor != null && _impostor.enabled;

        /// <summary>One sprite standing in for a parked tank: the hull paint, scale-matched and
        /// placed against the root.</summary>
        public void RenderImpostor(TankState tank, float alpha)
        {
            // Stays culled and keeps the position current; the impostor is drawn beside the
            // inactive root.
            RenderCulled(alpha, keepImpostor: true);
            var rigToMirror = tank.Facing < 0 ? _left : _right;
            if (rigToMirror?.HullPaint == null || rigToMirror.HullPaint.sprite == null || !tank.Alive || _dummy != null)
            {
                HideImpostor();
                return;
            }
            if (_impostor == null)
            {
                // Parented to the root's parent so it shows while the root is inactive, at sorting
                // order 10.
                _impostor = SpriteFactory.Create("Impostor " + tank.Index, _root.parent, rigToMirror.HullPaint.sprite, rigToMirror.HullPaint.color, 10);
                _impostor.enabled = false;
            }
            if (_impostor.sprite != rigToMirror.HullPaint.sprite) _impostor.sprite = rigToMirror.HullPaint.sprite;
            _impostor.color = rigToMirror.HullPaint.color;

            // The hull paint's local offset, scaled by the root scale and turned by the sim tilt
            // rather than the eased root rotation.
            var rootScale = _root.localScale;
            var tilt = Quaternion.Euler(0f, 0f, tank.TiltDegrees);
            var offset = Vector3.Scale(rigToMirror.HullPaint.transform.localPosition, rootScale);
            _impostor.transform.SetPositionAndRotation(_root.position + tilt * offset, tilt);
            _impostor.transform.localScale = rootScale;
            _impostor.enabled = true;
        }

        public void HideImpostor()
        {
            if (_impostor != null && _impostor.enabled) _impostor.enabled = false;
        }

        /// <summary>The live hull's roll as a signed angle around Z.</summary>
        public float Tilt => _root != null ? Mathf.DeltaAngle(0f, _root.eulerAngles.z) : 0f;

        public Vector3 Muzzle(int degrees)
        {
            // Without art the muzzle is a fixed point 8 units above the root.
            if (!BrulArt.Available) return _root.position + new Vector3(0f, 8f, 0f);
            var side = BrulArt.For(_facing);
            // The unit vector points outward for the facing and turns by the signed aim, matching
            // the barrel rotation in Animate.
            var direction = Quaternion.Euler(0f, 0f, side.aimSign * degrees) * new Vector3(side.aimSign, 0f, 0f);
            // TransformPoint applies the root's position, tilt and current scale, squash included.
            return _root.TransformPoint((Vector3)(side.barrelPivot.V * K) + direction * side.muzzleLength * K);
        }

        /// <summary>How many wrecks keep their marks before the oldest start fading.</summary>
        public static int WreckCap => GraphicsQuality.Level == 0 ? 10 : GraphicsQuality.Level == 1 ? 12 : GraphicsQuality.Level == 2 ? 20 : 30;

        /// <summary>
        /// Number of most recent wrecks allowed to smoke, none at quality 0. The wreck cap above
        /// gives 10, 12 and 20 for levels 0–2 and 30 for any higher level.
        /// </summary>
        private static int SmokeSlotsCap => GraphicsQuality.Level == 0 ? 0 : GraphicsQuality.Level == 1 ? 4 : GraphicsQuality.Level == 2 ? 8 : 12;

        public static void ClearWrecks()
        {
            // Only empties the shared list; the wrecks' objects are left as they are.
            LiveWrecks.Clear();
        }

        /// <summary>
        /// Art-space points for the right-facing rig, mirrored by aimSign: the smoke vent on the
        /// wreck and two burning holes.
        /// </summary>
        private static readonly Vector2 HatchPoint = new Vector2(-14f, 100f);

        private static readonly Vector2 HoleDome = new Vector2(-17.5f, 92f);

        private static readonly Vector2 HoleSide = new Vector2(-33f, 58f);

        /// <summary>
        /// Multipliers that darken unpainted wreck parts; tracks, links and wheels get the darker
        /// CharTrack.
        /// </summary>
        private static readonly Color CharDetail = new Color(0.46f, 0.42f, 0.4f, 1f);

        private static readonly Color CharTrack = new Color(0.4f, 0.37f, 0.36f, 1f);

        /// <summary>
        /// Shared by every tank, oldest wreck first; it decides which wrecks fade under the cap and
        /// which may smoke. Entries leave when a wreck fades out, on Destroy or on ClearWrecks.
        /// </summary>
        private static readonly List<TankView> LiveWrecks = new List<TankView>();

        private static Sprite _charSprite;
        private static Sprite _glowSprite;
        private static Sprite[] _smokeFrames;
        /// <summary>
        /// Four puff renderers per wreck are recycled, with a new wave every 0.45 s.
        /// </summary>
        private const int SmokeSlots = 4;
        private const float SmokeEvery = 0.45f;
        private static Sprite[] _puffSprites;
        private static Material _wreckAdditive;

        /// <summary>
        /// Pulls each channel 62% toward luma, darkens to 40% and adds a small red-leaning lift,
        /// keeping alpha. Pure red gives about (0.26, 0.10, 0.09).
        /// </summary>
        public static Color CharPaint(Color c)
        {
            float luma = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            float strength = 0.62f;
            float gain = 0.4f;
            return new Color((c.r * (1f - strength) + luma * strength) * gain + 0.035f,
                             (c.g * (1f - strength) + luma * strength) * gain + 0.025f,
                             (c.b * (1f - strength) + luma * strength) * gain + 0.02f, c.a);
        }
        /// <summary>
        /// Only a loaded sprite is cached; a missing texture is retried on each access.
        /// </summary>
        private static Sprite CharSprite => _charSprite != null ? _charSprite : (_charSprite = Load("Brul/wrak/wreck_char", 2f));

        private static Sprite GlowSprite => _glowSprite != null ? _glowSprite : (_glowSprite = Load("Brul/wrak/wreck_glow", 1f));

        /// <summary>
        /// pixelsPerUnit is divided by K, so the texture maps at pxPerUnit pixels per art unit.
        /// </summary>
        private static Sprite Load(string path, float pxPerUnit)
        {
            var tex = Resources.Load<Texture2D>(path);
            if (tex == null) return null;
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), pxPerUnit / K);
        }

        /// <summary>
        /// Frames are squares side by side, their count being width over height; a missing texture
        /// caches an empty array.
        /// </summary>
        private static Sprite[] PuffSprites
        {
            get
            {
                if (_puffSprites != null) return _puffSprites;
                var tex = Resources.Load<Texture2D>("Fx/TankDamage/smoke_puffs");
                if (tex == null) return _puffSprites = new Sprite[0];
                int n = tex.width / tex.height;
                _puffSprites = new Sprite[n];
                for (int i = 0; i < n; i++)
                    _puffSprites[i] = Sprite.Create(tex, new Rect(i * tex.height, 0, tex.height, tex.height), new Vector2(0.5f, 0.5f), 100f);
                return _puffSprites;
            }
        }

        /// <summary>
        /// Deterministic value in [0, 1) from a wave number and a channel, so each puff keeps the
        /// same drift, rise, size and spin for its whole life. Overflow wraps.
        /// </summary>
        private static float Hash01(int n, int k)
        {
            uint h = unchecked((uint)(n * 374761393 + k * 668265263));
            h = (h ^ (h >> 13)) * 1274126177u;
            return (h ^ (h >> 16)) / 4294967296f;
        }

        /// <summary>
        /// Loads the glow and puff art only at the quality levels where BecomeWreck uses them.
        /// </summary>
        public static void PreloadWreckArt()
        {
            _ = CharSprite;
            if (GraphicsQuality.AtLeast(2)) _ = GlowSprite;
            if (GraphicsQuality.AtLeast(1)) _ = PuffSprites;
        }

        private void BecomeWreck(float time)
        {
            // Runs once, and only with art rigs.
            if (_wreck || _right == null) return;
            _wreck = true;
            HideDamage();
            // The wreck keeps its own position and tilt from here on, no longer read from the sim.
            _wreckSince = _wreckLast = time;
            _wreckX = _root.position.x;
            _wreckY = _root.position.y;
            _wreckTilt = Tilt;
            var rig = _wreckRig = _facing > 0 ? _right : _left;
            rig.Root.localPosition = Vector3.zero;
            rig.Root.localRotation = Quaternion.identity;
            _glow.enabled = false;
            _dome.enabled = false;
            // Order 9 puts the wreck under every living tank, whose groups start at 10.
            var sortingGroup = _root.GetComponent<UnityEngine.Rendering.SortingGroup>();
            if (sortingGroup != null) sortingGroup.sortingOrder = 9;
            if (_avatar != null) _avatar.Root.gameObject.SetActive(false);
            if (_petSprite != null) _petSprite.enabled = false;
            foreach (var f in rig.Flags) f.enabled = false;
            var deck = rig.Deck;
            rig.Above.enabled = rig.CharmSprite.enabled = deck.enabled = false;
            if (rig.DeckTop != null) rig.DeckTop.enabled = false;
            foreach (var m in rig.DeckMarks) m.enabled = false;
            // The barrel droops toward the ground, mirrored by aimSign, with recoil cleared.
            rig.Barrel.localRotation = Quaternion.Euler(0, 0, -BarrelDroop * rig.Side.aimSign);
            rig.Recoil.localPosition = Vector3.zero;

            // Every part still standing, burnt in place — the chassis is the wreck.
            foreach (var r in rig.Root.GetComponentsInChildren<SpriteRenderer>(false))
            {
                if (!r.enabled) continue;
                _wreckParts.Add((r, r.color));
                if (r == rig.HullPaint || r == rig.HullPaintBack || r == rig.BarrelPaint)
                { r.color = CharPaint(r.color); Matte(r); }
                else if (r == rig.Track || r == rig.Links || rig.Wheels.Contains(r.transform)) r.color *= CharTrack;
                else r.color *= CharDetail;
            }
            // The char overlay sits at the hull centre at order 92, over the front hull, flipped
            // for the left rig.
            _char = SpriteFactory.Create("WreckChar", rig.Root, CharSprite, Color.white, 92);
            _char.transform.localPosition = (Vector3)(rig.Side.Get("tint_romp_base").center.V * K);
            _char.flipX = rig == _left;
            _wreckParts.Add((_char, Color.white));

            if (GraphicsQuality.AtLeast(2) && GlowSprite != null)
            {
                _charGlow = SpriteFactory.Create("WreckGlow", rig.Root, GlowSprite, Color.white, 93);
                _charGlow.transform.localPosition = (Vector3)(rig.Side.Get("tint_romp_base").center.V * K);
                _charGlow.flipX = rig == _left;
                var shader = Resources.Load<Shader>("Shaders/SpriteAdditive");
                // One additive material is shared by every wreck glow.
                if (shader != null) _charGlow.sharedMaterial = _wreckAdditive ?? (_wreckAdditive = new Material(shader) { name = "Wreck glow" });
            }

            if (GraphicsQuality.AtLeast(1) && PuffSprites.Length > 0)
            {
                for (int i = 0; i < SmokeSlots; i++)
                {
                    // Puffs go under the parent, so they stay untilted and survive the root being
                    // deactivated.
                    _wreckPuffs[i] = SpriteFactory.Create("WreckSmoke", _root.parent, PuffSprites[i % PuffSprites.Length], new Color(1, 1, 1, 0), 62);
                    _wreckPuffs[i].enabled = false;
                }
            }

            // The cap counts wrecks that aren't fading yet; past it, the oldest start to fade.
            LiveWrecks.Add(this);
            // With a cap of 10 and 11 unfaded wrecks, the oldest unfaded one gets a fade time and
            // the count falls back to 10.
            int marks = 0;
            foreach (var w in LiveWrecks) if (w._wreckFadeAt < 0f) marks++;
            for (int i = 0; i < LiveWrecks.Count && marks > WreckCap; i++)
                if (LiveWrecks[i]._wreckFadeAt < 0f) { LiveWrecks[i]._wreckFadeAt = time; marks--; }
        }

        /// <summary>Settle a wreck as if its whole death had already played.</summary>
        public void SkipDeath(float time)
        {
            // Only for a tank that has not started dying and is not a dummy.
            if (_deathTime >= 0f || _dummy != null) return;
            StartDeath(time);
            _deathTime = time - 60f; // far past every death beat: the remains arrive complete
            _boomHeard = true;
            // The boom sound and kill sequence count as already done, so nothing replays.
            _killFxTried = true;
            // Without art BecomeWreck does nothing, leaving only the remains.
            BecomeWreck(time);
            _wreckSince = time - 60f; // the slump is settled, not playing out
        }

        /// <summary>
        /// Fall acceleration for the wreck and debris, in units per second squared.
        /// </summary>
        private const float Gravity = 140f;

        /// <summary>
        /// Mutes the wreck landing sound for every tank.
        /// </summary>
        public static bool WreckQuiet;

        /// <summary>
        /// Horizontal push on wreck smoke, clamped to ±1 where used.
        /// </summary>
        public static float WreckWind;

        /// <summary>
        /// Called with an x and a reference height and expected to give the ground top there;
        /// negative infinity counts as no ground.
        /// </summary>
        public Func<float, float, float> SurfaceAt;
        public Func<float> WaterY;
        /// <summary>
        /// Raised once, with the wreck's x and the water line, when the wreck first dips under
        /// water.
        /// </summary>
        public Action<Vector2> WreckSplashed;

        private bool _wreck, _wreckSinking, _wreckSplashed;
        private float _wreckSince, _wreckLast, _wreckCheck, _wreckX, _wreckY, _wreckVy, _wreckTilt;
        /// <summary>
        /// Time the wreck started fading, or -1 while it still counts toward WreckCap.
        /// </summary>
        private float _wreckFadeAt = -1f;
        /// <summary>
        /// Time of the last hard landing, which starts a short squash.
        /// </summary>
        private float _wreckLandAt = -10f;

        private Rig _wreckRig;
        private SpriteRenderer _char, _charGlow, _scorch;
        private readonly SpriteRenderer[] _wreckPuffs = new SpriteRenderer[4];
        private readonly List<(SpriteRenderer, Color)> _wreckParts = new List<(SpriteRenderer, Color)>();
        private readonly List<Debris> _debris = new List<Debris>();

        /// <summary>The wreck falls onto the ground, tilts with it, sinks in water and fades.</summary>
        private void UpdateWreck(float time)
        {
            // A frame gap longer than 0.1 s is stepped as 0.1 s so the wreck cannot fall through
            // the ground.
            float dt = Mathf.Clamp(time - _wreckLast, 0f, 0.1f);
            _wreckLast = time;
            float since = time - _wreckSince;
            // Resting wrecks re-check the ground every 0.1 s; falling ones check every frame.
            _wreckCheck -= dt;
            bool moving = _wreckVy != 0f || _wreckCheck <= 0f;
            if (moving) _wreckCheck = 0.1f;

            if (SurfaceAt != null && !_wreckSinking && moving)
            {
                // Nine probes from 6 units left to 6 right, starting 3 above the wreck; the
                // highest top holds it up.
                float deck = _wreckY + 3f, top = float.NegativeInfinity;
                for (float dx = -6f; dx <= 6f; dx += 1.5f)
                    top = Mathf.Max(top, SurfaceAt(_wreckX + dx, deck));
                // Falls while more than 0.05 above the support. Landing faster than 25 units per
                // second starts the squash and sound: a 5-unit drop lands at about 37.
                if (_wreckY > top + 0.05f)
                {
                    _wreckVy -= Gravity * dt;
                    _wreckY = Mathf.Max(top, _wreckY + _wreckVy * dt);
                    if (_wreckY <= top)
                    {
                        if (_wreckVy < -25f)
                        {
                            _wreckLandAt = time;
                            if (!WreckQuiet)
                                GameAudio.PlayAt("inslag_tank", new Vector2(_wreckX, _wreckY), 0.35f);
                        }
                        _wreckVy = 0f;
                    }
                }
                else _wreckY = top;
                if (!float.IsNegativeInfinity(top))
                {
                    // The tilt follows the slope between points 9 units left and right, clamped to
                    // ±30 degrees and eased at 8 per second: a rise of 18 over the 18-unit span is
                    // 45 degrees, held at 30.
                    float l = SurfaceAt(_wreckX - 9f, deck), r = SurfaceAt(_wreckX + 9f, deck);
                    if (!float.IsNegativeInfinity(l) && !float.IsNegativeInfinity(r))
                        _wreckTilt = Mathf.LerpAngle(_wreckTilt,
                            Mathf.Clamp(Mathf.Atan2(r - l, 18f) * Mathf.Rad2Deg, -30f, 30f), Mathf.Clamp01(dt * 8f));
                }
            }

            // More than 1 unit under the water line, the wreck splashes once, starts fading, stops
            // checking the ground and sinks 6 units per second.
            float waterLine = WaterY?.Invoke() ?? float.NegativeInfinity;
            if (_wreckY < waterLine - 1f)
            {
                if (!_wreckSplashed) { _wreckSplashed = true; WreckSplashed?.Invoke(new Vector2(_wreckX, waterLine)); }
                if (!_wreckSinking) { _wreckSinking = true; _wreckFadeAt = time; }
                _wreckY -= 6f * dt;
            }
            // A wreck below -40 starts fading even out of water.
            if (_wreckY < -40f && _wreckFadeAt < 0f) _wreckFadeAt = time;

            const float Settle = 0.5f;
            // Over 0.5 s the wreck eases down 0.165 and leans SlumpLean degrees toward its facing.
            float settle = 1f - Mathf.Pow(1f - Mathf.Clamp01(since / Settle), 2f);
            float throw_ = Mathf.Clamp01((time - _wreckLandAt) / 0.18f);
            _root.position = new Vector3(_wreckX, _wreckY - 0.165f * settle, _root.position.z);
            _root.rotation = Quaternion.Euler(0f, 0f, _wreckTilt + SlumpLean * _facing * settle);
            // After a hard landing the wreck widens and flattens, recovering over 0.18 s.
            _root.localScale = (throw_ < 1f
                ? new Vector3(Scale * Mathf.Lerp(1.06f, 1f, throw_), Scale * Mathf.Lerp(0.9f, 1f, throw_), 1f)
                : Vector3.one * Scale) * RankScale;

            // Fades over 1.5 s from its fade time. At zero the root is deactivated, the puffs
            // hidden, the wreck leaves the shared list and the remains are hidden.
            float fade = _wreckFadeAt < 0f ? 1f : 1f - Mathf.Clamp01((time - _wreckFadeAt) / 1.5f);
            if (_wreckFadeAt >= 0f)
            {
                foreach (var (r, c) in _wreckParts)
                    if (r != null) r.color = new Color(r.color.r, r.color.g, r.color.b, c.a * fade);
                if (fade <= 0f)
                {
                    _root.gameObject.SetActive(false);
                    foreach (var puff in _wreckPuffs) if (puff != null) puff.enabled = false;
                    LiveWrecks.Remove(this);
                    FadeRemains(0f);
                    return;
                }
            }
            // Two sines make the glow flicker; it runs 25% brighter for the first 14 seconds and
            // dims with the fade.
            float glow = (0.55f + 0.25f * Mathf.Sin(time * 2.3f) + 0.12f * Mathf.Sin(time * 7.1f))
                       * (since < 14f ? 1.25f : 1f) * fade;
            if (_charGlow != null) _charGlow.color = new Color(1f, 1f, 1f, Mathf.Clamp01(glow));

            // A smoulder light at the dome hole, only at quality 2 or higher.
            if (GraphicsQuality.AtLeast(2) && fade > 0.05f)
                FxLight.Emit("wrak_smeul", since, _root.TransformPoint(new Vector3(HoleDome.x * _wreckRig.Side.aimSign, HoleDome.y, 0f) * K), 24f * RankScale, 0f, false, null, fade, LightPriority.Effect);

            if (_wreckPuffs[0] != null)
            {
                // Smoke is reserved for the newest SmokeSlotsCap wrecks that are not sinking, and
                // ramps in between 9 and 11 seconds. Count - 1 - index is the number of newer
                // wrecks: with a cap of 4 and six wrecks, the one at index 1 has four newer ones
                // and stays smokeless.
                float smokeAmt = LiveWrecks.Count - 1 - LiveWrecks.IndexOf(this) < SmokeSlotsCap && !_wreckSinking
                    ? Mathf.Clamp01((since - 9f) / 2f) * fade : 0f;
                Vector2 hole = _root.TransformPoint(new Vector3(HatchPoint.x * _wreckRig.Side.aimSign, HatchPoint.y, 0f) * K);
                float life = 1.8f;
                // Waves are numbered by global time and map to slots with a positive modulo; a
                // puff lives 1.8 s, exactly four waves, so each slot frees up just as its next
                // wave needs it.
                int latest = Mathf.FloorToInt(time / SmokeEvery);
                float wind = Mathf.Clamp(WreckWind, -1f, 1f);
                for (int wave = latest - SmokeSlots + 1; wave <= latest; wave++)
                {
                    var p = _wreckPuffs[(wave % SmokeSlots + SmokeSlots) % SmokeSlots];
                    float age = time - wave * SmokeEvery;
                    p.enabled = smokeAmt > 0.01f && age >= 0f && age < life;
                    if (!p.enabled) continue;
                    float t = age / life;
                    // Drift, rise, size and spin come from Hash01 on the wave, so a puff keeps
                    // them throughout.
                    float drift = (Hash01(wave, 1) * 2f - 1f) * 0.8f;
                    float rise = 9f + 3f * Hash01(wave, 2);
                    // Radius grows from 0.1 to 0.3 of 24 with an ease-out, with ±10% variation per
                    // wave.
                    float rad = (0.1f + 0.2f * (1f - (1f - t) * (1f - t))) * 24f * (0.9f + 0.2f * Hash01(wave, 3)) * RankScale;
                    float tone = Mathf.Min(1f, 0.95f + 0.2f * t);
                    p.sprite = PuffSprites[((wave % PuffSprites.Length) + PuffSprites.Length) % PuffSprites.Length];
                    // The puff rises 9–12 units per second while slowing, and drifts sideways with
                    // a wind share that grows over its life.
                    p.transform.position = new Vector3(hole.x + (drift + wind * 6f * t) * age, hole.y + rise * age - 1.5f * age * age, 0f);
                    p.transform.rotation = Quaternion.Euler(0f, 0f, Hash01(wave, 4) * 60f - 30f + (Hash01(wave, 5) * 50f - 25f) * age);
                    p.transform.localScale = Vector3.one * (rad / 1.28f);
                    // Alpha fades in over 0.1 s, holds for half the life and falls to zero over
                    // the second half; the grey lightens slightly as it ages.
                    p.color = new Color(tone, tone, tone, smokeAmt * 0.85f * Mathf.Min(1f, age / 0.1f) * (t < 0.5f ? 1f : Mathf.Max(0f, 1f - (t - 0.5f) / 0.5f)));
                }
            }

            UpdateRemains(dt, fade);
        }

        /// <summary>
        /// Debris falls onto the surface plus 0.12 kit and vanishes below -40. The scorch fades in
        /// or out over 0.4 s by whether ground lies within 0.6 under it, so blasted-away ground
        /// removes it.
        /// </summary>
        private void UpdateRemains(float dt, float fade)
        {
            if (SurfaceAt == null) return;
            foreach (var debris in _debris)
            {
                var pos = debris.Sr.transform.position;
                float foot = SurfaceAt(pos.x, debris.Y + 2f) + 0.12f * _kit;
                if (debris.Y > foot + 0.05f)
                {
                    debris.Vy -= Gravity * dt;
                    debris.Y = Mathf.Max(foot, debris.Y + debris.Vy * dt);
                    if (debris.Y <= foot) debris.Vy = 0f;
                }
                debris.Sr.transform.position = new Vector3(pos.x, debris.Y, pos.z);
                debris.Sr.color = new Color(debris.Color.r, debris.Color.g, debris.Color.b,
                    debris.Color.a * fade * (debris.Y < -40f ? 0f : 1f));
            }
            if (_scorch != null)
            {
                var pos = _scorch.transform.position;
                float want = (SurfaceAt(pos.x, pos.y + 0.5f) > pos.y - 0.6f ? 1f : 0f) * fade;
                var c = _scorch.color;
                _scorch.color = new Color(c.r, c.g, c.b, Mathf.MoveTowards(c.a, want, dt / 0.4f));
            }
        }

        /// <summary>
        /// Only switches the remains on or off; any positive value shows them.
        /// </summary>
        private void FadeRemains(float a)
        {
            foreach (var d in _debris) d.Sr.enabled = a > 0f;
            if (_scorch != null) _scorch.enabled = a > 0f;
        }

        /// <summary>
        /// Per-rig damage renderers; stage arrays are indexed 0–2 with a null first entry.
        /// </summary>
        private sealed class DamageRig
        {
            public SpriteRenderer Hull, Barrel, Flash, Wire, Flame;
            public Sprite[] HullStages, BarrelStages;
        }

        /// <summary>
        /// These shapes mirror the atlas JSON for JsonUtility, so field names must match its keys.
        /// </summary>
        [Serializable]
        private sealed class DamageAtlasSide
        {
            public string file;
            public int[] size;
            public DamageRects rects;
        }

        [Serializable]
        private sealed class DamageRects
        {
            /// <summary>
            /// Each rectangle is x, y, width, height in the atlas texture.
            /// </summary>
            public int[] romp_schade_1, romp_schade_2, loop_schade_1, loop_schade_2, romp_flits;
        }

        [Serializable]
        private sealed class DamageAtlasSides
        {
            public DamageAtlasSide rechts, links;
        }

        [Serializable]
        private sealed class DamageAtlasRoot
        {
            public DamageAtlasSides kanten;
        }

        /// <summary>
        /// Returns null for a missing part. The pivot is the part's own only when asked for and
        /// given as two values, otherwise the centre. The file is the override, else the part's
        /// file, or its first frame when the file is empty.
        /// </summary>
        internal static SpriteRenderer PartSprite(BrulArt.Part part, Transform parent, Vector2 at, int order, Color color, bool usePivot = false, string fileOverride = null)
        {
            if (part == null) return null;
            var pivot = usePivot && part.pivot != null && part.pivot.Length == 2
                ? new Vector2(part.pivot[0], part.pivot[1]) : new Vector2(0.5f, 0.5f);
            var file = fileOverride
                ?? (string.IsNullOrEmpty(part.file) && part.frames != null && part.frames.Count > 0 ? part.frames[0] : part.file);
            var sr = SpriteFactory.Create(part.name, parent, BrulArt.Sprite(file, pivot), color, order);
            sr.transform.localPosition = (Vector3)(at * K);
            return sr;
        }
        /// <summary>
        /// Parsed once by BuildDamage and shared by all tanks.
        /// </summary>
        private static DamageAtlasRoot _damageAtlas;

        private sealed class Rig
        {
            public BrulArt.Side Side;
            public Transform Root, Barrel, Recoil, Charm;
            public SpriteRenderer Track, Links, CharmSprite, Deck, Above;
            /// <summary>
            /// Upper half of a jack deck, created by SetDiversen and null for other decks.
            /// </summary>
            public SpriteRenderer DeckTop;
            public SpriteRenderer HullPaint, HullPaintBack, BarrelPaint;
            public readonly List<Transform> Wheels = new List<Transform>();
            public readonly List<SpriteRenderer> Flags = new List<SpriteRenderer>();

            public readonly List<SpriteRenderer> Stickers = new List<SpriteRenderer>();
            /// <summary>
            /// Grown on demand by AnimateDeck and reused; extra entries are hidden.
            /// </summary>
            public readonly List<SpriteRenderer> DeckMarks = new List<SpriteRenderer>();
        }

        private sealed class Debris
        {
            public SpriteRenderer Sr;
            /// <summary>
            /// Y and Vy are the debris' own fall state, kept apart from its transform so
            /// UpdateRemains can integrate them.
            /// </summary>
            public float Y;
            public float Vy;
            public Color Color;
        }

        /// <summary>
        /// Applies paint to both rigs: PaintArt picks the sprite and its tint colours it, falling
        /// back to the team colour for the hull and the darkened team colour for the barrel.
        /// </summary>
        public void SetPaint(string hull, string barrel)
        {
            void Apply(SpriteRenderer sr, string file, string paint, Color team)
            {
                if (sr == null) return;
                sr.sprite = PaintArt.Sprite(sr.sprite, file, paint);
                sr.color = PaintArt.Tint(paint) ?? team;
            }
            foreach (var r in new[] { _right, _left })
                if (r != null)
                {
                    string hullFile = r.Side.Get("tint_romp_base").file;
                    Apply(r.HullPaint, BrulArt.HatchSplit(hullFile, false), hull, _team);
                    Apply(r.HullPaintBack, BrulArt.HatchSplit(hullFile, true), hull, _team);
                    Apply(r.BarrelPaint, r.Side.Get("tint_loop_base").file, barrel,
                          Color.Lerp(_team, Color.black, 0.45f));
                }
        }

        /// <summary>
        /// Fills both rigs' slots by index. A numbered sticker with a pilot number becomes a plate
        /// at the plate centre with the plain material, and only the first one per rig is drawn.
        /// Other stickers use the battle material when available, at their spot's position and
        /// angle, scaled evenly by the size's x.
        /// </summary>
        public void SetStickers(string[] ids, int pilotNumber = 0)
        {
            foreach (var r in new[] { _right, _left })
            {
                if (r == null) continue;
                bool numbered = false;
                for (int i = 0; i < r.Stickers.Count; i++)
                {
                    var sr = r.Stickers[i];
                    var sticker = ids != null && i < ids.Length ? BrulArt.FindSticker(ids[i]) : null;
                    var spot = StickerDecal.SpotOf(r.Side, i);
                    sr.enabled = false;
                    if (sticker == null) continue;
                    if (pilotNumber > 0 && StickerNumber.IsNumbered(sticker.id))
                    {
                        var plate = numbered ? null : StickerNumber.NumberedSprite(sticker.id, pilotNumber, StickerNumber.PlateSize.x * K);
                        if (plate == null) continue;
                        sr.sprite = plate;
                        sr.enabled = true;
                        if (sr.sharedMaterial == StickerDecal.Battle && _stickerPlain != null) sr.sharedMaterial = _stickerPlain;
                        sr.transform.localPosition = (Vector3)(StickerNumber.PlateCenter(r.Side) * K);
                        sr.transform.localRotation = Quaternion.identity;
                        sr.transform.localScale = Vector3.one;
                        numbered = true;
                    }
                    else
                    {
                        sr.sprite = StickerDecal.Sprite(sticker);
                        sr.enabled = sr.sprite != null;
                        var battle = StickerDecal.Battle;
                        if (battle != null) sr.sharedMaterial = battle;
                        var size = StickerDecal.Size(sticker, spot);
                        sr.transform.localPosition = (Vector3)(spot.Center * K);
                        sr.transform.localRotation = Quaternion.Euler(0f, 0f, spot.Angle);
                        sr.transform.localScale = new Vector3(size.x * K, size.x * K, 1f);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up both items, then gives each rig the deck sprite, mirrored on the left rig, and
        /// removes any old deck top.
        /// </summary>
        public void SetDiversen(string deckId, string petId)
        {
            _deck = BrulArt.FindDiv(deckId);
            _pet = BrulArt.FindDiv(petId);
            foreach (var r in new[] { _right, _left })
            {
                if (r == null) continue;
                var art = _deck?.deck;
                r.Deck.sprite = art != null && !string.IsNullOrEmpty(art.file)
                    ? BrulArt.Sprite(art.file, new Vector2(art.pivot[0], art.pivot[1])) : null;
                r.Deck.enabled = r.Deck.sprite != null;
                r.Deck.flipX = r == _left;
                if (r.DeckTop != null) UnityEngine.Object.Destroy(r.DeckTop.gameObject);
                r.DeckTop = null;
                // Jack decks are split at 35% of their height: the bottom stays on Deck and the
                // top becomes a child pivoted on its bottom edge, so stretch and sway work from
                // the cut. A 200-pixel texture splits at 70, with the top placed (70 - pivot y) /
                // ppu above the deck pivot.
                if (r.Deck.sprite != null && DeckFx.IsJack(_deck.id))
                {
                    var whole = r.Deck.sprite;
                    var tex = whole.texture;
                    float cut = Mathf.Round(tex.height * 0.35f);
                    var pivot = whole.pivot;
                    r.Deck.sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, cut),
                        new Vector2(pivot.x / tex.width, pivot.y / cut), whole.pixelsPerUnit);
                    r.DeckTop = SpriteFactory.Create("DeckTop", r.Deck.transform,
                        Sprite.Create(tex, new Rect(0f, cut, tex.width, tex.height - cut), new Vector2(pivot.x / tex.width, 0f), whole.pixelsPerUnit),
                        Color.white, 7);
                    r.DeckTop.transform.localPosition = new Vector3(0f, (cut - pivot.y) / whole.pixelsPerUnit, 0f);
                    r.DeckTop.flipX = r.Deck.flipX;
                }
                r.Above.enabled = _deck?.above?.frames != null && _deck.above.frames.Count > 0;
            }
            // The pet renderer is created once, under the parent, and kept when a later call has
            // no pet.
            if (_pet?.pet != null && _petSprite == null)
                _petSprite = SpriteFactory.Create("Pet", _root.parent, null, Color.white, 98);
            if (_petSprite != null)
            {
                _petSprite.enabled = _pet?.pet != null;
                _petSprite.transform.localScale = Vector3.one * BrulArt.PetScale * Scale;
            }
        }

        /// <summary>
        /// The pet aims for its slot behind the tank, trailing further with speed up to follow.max,
        /// using the facing when stopped. It is lerped toward that target at the follow rate after
        /// snapping on the first call. Above 3 art units per second it walks with frames tied to
        /// distance; otherwise it idles at 4 fps.
        /// </summary>
        private void UpdatePet(float speedUnits, float time, float dt)
        {
            if (_petSprite == null || _pet?.pet == null) return;
            var follow = BrulArt.Follow;
            var slot = BrulArt.For(_facing).petSlot;
            float lead = Mathf.Min(follow.max, Mathf.Abs(speedUnits) * follow.perSpeed) * Mathf.Sign(speedUnits == 0f ? _facing : speedUnits);
            float target = _root.position.x + (slot.x - lead) * K;
            if (!_petPlaced)
            {
                _petX = target;
                _petLastX = target;
                _petPlaced = true;
            }
            _petX = Mathf.Lerp(_petX, target, Mathf.Clamp01(dt * follow.follow));
            float moved = (_petX - _petLastX) / K;
            _petLastX = _petX;
            _petDistance += Mathf.Abs(moved);
            bool walking = Mathf.Abs(moved) / Mathf.Max(dt, 0.0001f) > 3f;
            var frames = walking ? _pet.pet.walk : _pet.pet.idle;
            if (frames == null || frames.Count == 0) return;
            int frame = walking
                ? Mathf.FloorToInt(_petDistance / Mathf.Max(0.1f, follow.unitsPerFrame)) % frames.Count
                : Mathf.FloorToInt(time * 4f) % frames.Count;
            _petSprite.sprite = BrulArt.Sprite(frames[frame], new Vector2(_pet.pet.pivot[0], _pet.pet.pivot[1]));
            // Flips only on real movement, so standing still keeps the last heading.
            if (Mathf.Abs(moved) > 0.01f) _petSprite.flipX = moved < 0f;
            float ground = GroundAt != null ? GroundAt(_petX) : _root.position.y;
            // Flying pets hover 18 art units up, bobbing by 4, scaled like the tank.
            float hover = _pet.pet.flies ? (18f + Mathf.Sin(time * 3f) * 4f) * K * Scale : 0f;
            _petSprite.transform.position = new Vector3(_petX, ground + hover, _root.position.z);
        }

        /// <summary>
        /// Stretches and sways a jack deck's top half, then places DeckFx marks given in normalised
        /// deck coordinates, converted through the deck's pivot and pixel size and mirrored with
        /// the deck.
        /// </summary>
        private void AnimateDeck(Rig rig, float time)
        {
            if (rig.DeckTop != null)
            {
                rig.DeckTop.transform.localScale = new Vector3(1f, DeckFx.JackStretch(time), 1f);
                rig.DeckTop.transform.localRotation = Quaternion.Euler(0f, 0f, DeckFx.JackSway(time) * (rig.Deck.flipX ? -1 : 1));
            }
            var marks = _deck != null ? DeckFx.Marks(_deck.id, time) : null;
            int live = marks?.Count ?? 0;
            var d = _deck?.deck;
            for (int i = 0; i < live; i++)
            {
                if (i >= rig.DeckMarks.Count)
                    rig.DeckMarks.Add(SpriteFactory.Create("DeckMark", rig.Deck.transform, null, Color.white, 8));
                var m = marks[i];
                var sr = rig.DeckMarks[i];
                float ppu = rig.Deck.sprite.pixelsPerUnit;
                float x = (m.U - d.pivot[0]) * d.w / ppu;
                sr.enabled = true;
                sr.sprite = DeckFx.Sprite(m.Kind);
                sr.color = DeckFx.ColorOf(m.Kind, m.Alpha);
                sr.transform.localPosition = new Vector3(rig.Deck.flipX ? -x : x, (m.V - d.pivot[1]) * d.h / ppu, 0f);
                sr.transform.localScale = Vector3.one * (m.Size / ppu);
                sr.transform.localRotation = Quaternion.Euler(0f, 0f, m.Rotation);
            }
            for (int i = live; i < rig.DeckMarks.Count; i++) rig.DeckMarks[i].enabled = false;
        }

        public void SetAvatar(AvatarLook look)
        {
            // Needs art for the rider seat.
            if (!BrulArt.Available) return;
            var seat = BrulArt.Right.rider;
            // Pilot height follows the seat scale; it is stored for the death ghost and angel.
            float height = 2.8f * seat.scale * 100f * K;
            // Seated at the right side's rider point; Render moves it to the current side each
            // frame.
            _avatar = new ChibiView(_root, look, new Vector3(seat.x, seat.y, 0f) * K, height, 10, true);
            AttachStorm(look, height);
            _look = look;
            _pilotHeight = height;
            var charm = look?.Get("charm");
            // The look's charm item hangs on the tank unless it is "geen".
            if (charm != null && charm.Item != "geen") SetCharm(charm.Item);
        }

        private void AttachStorm(AvatarLook look, float height)
        {
            // Attaches at most once, and only with an avatar.
            if (_avatar == null || _storm != null) return;
            if (BlackTyrantStorm.WearsFullSet(look) || BlackTyrantStormView.ForceAll)
                _storm = BlackTyrantStormView.Attach(_avatar.Root, height, _root.GetInstanceID() & 0xffff);
        }

        /// <summary>Hangs the charm on both rigs. Empty or unknown id = none.</summary>
        public void SetCharm(string id)
        {
            // An unknown id hides the charm on both rigs; the pendulum state carries over.
            var charm = BrulArt.FindCharm(id);
            foreach (var r in new[] { _right, _left })
            {
                if (r == null) continue;
                r.CharmSprite.sprite = charm != null ? BrulArt.Sprite(charm.file, new Vector2(charm.pivot[0], charm.pivot[1])) : null;
                r.CharmSprite.enabled = charm != null;
            }
        }

        /// <summary>
        /// Cached even when empty, so missing dome art is not retried.
        /// </summary>
        private static Sprite[] DomeAppear => _domeAppear ?? (_domeAppear = DomeFrames("dome_appear", 12));
        private static Sprite[] DomeLoop => _domeLoop ?? (_domeLoop = DomeFrames("dome_loop", 24));
        private static Sprite[] DomeHit => _domeHit ?? (_domeHit = DomeFrames("dome_hit", 8));

        /// <summary>
        /// Stops at the first missing frame. Pivot near the bottom; pixelsPerUnit scales with
        /// width, so every frame spans the same local width whatever its resolution.
        /// </summary>
        private static Sprite[] DomeFrames(string id, int count)
        {
            var list = new List<Sprite>();
            for (int i = 0; i < count; i++)
            {
                var tex = Resources.Load<Texture2D>($"Fx/Dome/{id}/frame_{i:00}");
                if (tex == null) break;
                list.Add(Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.075f), tex.width / 29.09091f));
            }
            return list.ToArray();
        }

        private void AnimateDome(TankState tank, bool domed, float time)
        {
            // Fallback without frames: the circle's alpha pulses between 0.16 and 0.28 while
            // domed.
            if (DomeLoop.Length == 0)
            {
                _dome.color = new Color(0.45f, 0.85f, 1f, domed ? 0.22f + 0.06f * Mathf.Sin(time * 3f) : 0f);
                return;
            }
            _dome.enabled = domed;
            // Clearing _domeShield means a later dome does not count as a hit when it first
            // appears.
            if (!domed) { _domeSince = -1f; _domeShield = 0; return; }
            if (_domeSince < 0f) _domeSince = time;
            if (tank.ShieldHp < _domeShield) _domeHitAt = time;
            _domeShield = tank.ShieldHp;
            float up = time - _domeSince, hit = time - _domeHitAt;
            _dome.flipX = false;
            // The appear animation plays first at 24 fps, half a second for 12 frames, and takes
            // precedence. A shield drop then plays the hit frames, and otherwise the loop runs at
            // 15 fps from the appear time.
            if (up < DomeAppear.Length / 24f && DomeAppear.Length > 0)
                _dome.sprite = DomeAppear[Mathf.Min(DomeAppear.Length - 1, (int)(up * 24f))];
            else if (hit < DomeHit.Length / 24f && DomeHit.Length > 0)
                _dome.sprite = DomeHit[Mathf.Min(DomeHit.Length - 1, (int)(hit * 24f))];
            else _dome.sprite = DomeLoop[(int)(up * 15f) % DomeLoop.Length];
            _dome.color = Color.white;
        }

        public void SetRankScale(int rank)
        {
            // Rank is clamped to 1–8, giving 1.00 to 1.14 in 0.02 steps: rank 5 gives 1.08. Render
            // and UpdateWreck reapply it every frame.
            RankScale = 1f + 0.02f * (Mathf.Clamp(rank, 1, 8) - 1);
            _root.localScale = Vector3.one * Scale * RankScale;
        }
    }
}
