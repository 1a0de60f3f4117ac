/*
 * Lays out tank name tags and speech bubbles in GUI space each frame. LayoutTankLabels projects
 * each live tank's head point, measures full and compact tags, and groups overlapping tags with a
 * union-find so that crowded groups shrink. It then places tags greedily by rank, scoring
 * candidate spots against earlier tags, leader crossings, the minimap and the turn banner, and
 * eases each tag toward its spot. PlaceBubble reads the tag boxes stored by that layout, so the
 * layout must run first in a frame. DrawLabelLeader joins each tag that has moved away from its
 * tank back to it.
 */
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Runs a local match: consumes the pad, ticks the sim at a fixed
    /// 60 Hz, and renders the world. Hotseat when the match has more
    /// than one human.
    /// </summary>
    public sealed partial class MatchController : MonoBehaviour
    {
        /// <summary>
        /// Gaps and margins are in GUI pixels, after the screen point has been divided by the HUD
        /// scale. Two tags count as meeting when they come within these gaps.
        /// </summary>
        private const float LabelGapY = 4f;                         // screen px
        private const float LabelGapX = 6f;
        private const float LabelMargin = 6f;
        /// <summary>
        /// A spot whose top edge is above this line is not forbidden but costs 1000 plus 10 per
        /// pixel of intrusion, so it wins only when nothing else is free.
        /// </summary>
        private const float LabelMinTop = 120f;                     // nothing above this line
        private const float LabelCrowd = 3f;
        // Sideways a label may move at most this far to clear a neighbour.
        private const float LabelSlide = 70f;
        /// <summary>
        /// Added to every half-width so that the transparent edge of the tag art still counts as
        /// part of the tag.
        /// </summary>
        private const float LabelPadX = 2f;                          // art transparent margin
        /// <summary>
        /// The rank badge's width in the name row; a further 4 px spacer is added when the name is
        /// also shown.
        /// </summary>
        private const float LabelBadge = 22f;
        /// <summary>
        /// Half of this (46) is the smallest half-width a tag with a health bar can have.
        /// </summary>
        private const float LabelBarW = 92f;
        private const float LabelBarH = 14f;
        /// <summary>
        /// Name row, score line and clan line heights are summed in Measure; the health bar adds a
        /// fixed 16.
        /// </summary>
        private const float LabelNameH = 20f;
        private const float LabelScoreH = 16f;
        private const float LabelClanH = 15f;
        private const float LabelLogo = 20f;
        /// <summary>
        /// When false, no tag is made compact and each tag stays at its clamped anchor spot without
        /// any candidate search.
        /// </summary>
        private static readonly bool LabelsStack = true;
        /// <summary>
        /// Both comparisons are created on first use and cached, so the two sorts in the layout
        /// allocate no delegate each frame.
        /// </summary>
        private System.Comparison<LabelSlot> _byHeight;
        private System.Comparison<LabelSlot> _byDrawOrder;
        private MayhemBotDriver _mayhemBots;
        private const float ReachUnits = 1600f;
        private const float MayhemMinimapWidth = 520f;
        private bool _mayhemFreeCam;
        private const float ImpactHold = 1.2f;
        private Vector3 _mayhemImpact;
        private const float MegaMinimapHeight = 360f;
        private const int MegaEdgeLabels = 6;
        private const int MegaFullLabels = 40;
        private const float CullMargin = 90f;
        private int _tanksInView;
        private const int MegaNoLabels = 150;
        private const int UncullPerFrame = 8;
        private int _uncullCount;
        private bool _far;
        private const float TankPixelsTall = 49.5f;
        private const float FarEnterPixels = 16f;
        private const float FarLeavePixels = 22f;
        private static readonly bool NoImpostors;
        private double _uncullFrameMs;
        private double _uncullFrameMsLast;
        private Rect _killFeedArea;
        private int _gcAtRender;
        private static readonly string[] SubNames;
        private float _megaWorstFrame;
        private int _megaFrames;
        private int _gcSeen;
        private Texture2D _cloudTex;
        private PadWheel _wheel;
        private bool _padLookSticky;
        private Vector2? _padTeleport;
        private static readonly string[] AbilityWheelIcons;
        public static bool PadTutorialNext;
        internal const bool Pilot = false;
        private const int _pilotMove = 0;
        private const float TickSeconds = 1f / 60f;
        private const float PowerChargeSeconds = 2f;
        private const int MaxTicksPerFrame = 6;
        private TankTyrant.Sim.Match.Match _match;
        private BotDriver _bots;
        private LockstepLink _net;
        private int _localTank;
        private TerrainView _terrain;
        private SkyView _sky;
        private ThemedBackdrop _themedBackdrop;
        private ThemedProps _themedProps;
        private MapKit _map;
        private MapBackdrop _backdrop;
        private BackdropPieces _breakables;
        private WaterView _waterView;
        private AimArcView _aimArc;
        private float _engine;
        private EffectsView _effects;
        private ZonesView _zones;
        private AttackViews _attackViews;
        private Camera _camera;
        private Transform _world;
        private float _accumulator;
        private bool _autoplay;
        private bool _skipToEnd;
        private int _speedIndex;
        private static readonly int[] Speeds;
        private float _time;
        private int _trailCounter;
        private ShotKind _shot;
        private bool _charging;
        private float _power;
        private int _sentMove;
        private bool _aimSentThisTurn;
        private int _aimRepeat;
        private AbilityViews _abilities;
        private MatchInput? _abilityRequest;
        private bool _teleportPicking;
        private SpriteRenderer _teleportGhost;
        private Vector2Int? _touchTeleport;
        private MatchInput? _itemRequest;
        private bool _skipRequested;
        private Vector3 _cameraTarget;
        private MapIntro _intro;
        private const float MinZoom = 40f;
        private const float MaxZoom = 352f;
        private bool _freeLook;
        private int _freeLookTurn;
        private float _minimapRefresh;
        private Texture2D _minimapTex;
        private Color32[] _minimapPixels;
        private int _minimapTopPx;
        private float _nextAimSendAt;
        private float _finishedTimer;
        public System.Action<TankTyrant.Sim.Match.Match, int> Finished;
        private int _crackles;
        public static int EscUsedFrame;
        public System.Action LeaveRequested;
        private const double BackgroundMillisPerFrame = 2d;
        private static readonly System.Diagnostics.Stopwatch BackgroundClock = new System.Diagnostics.Stopwatch();
        private int _specMode;
        private int _replaySlowFrom;
        private int _replayEnd;
        private bool _replaySnap;
        private string _replayTitle;
        public System.Action ReplayEnded;
        private const float SlowMotion = 0.5f;
        private int _replayDamage;
        private float _replayDamageShown;
        private bool _replayCounting;
        private ShotFxView _shotFx;
        private ClassFxView _classFx;
        private JuiceView _juice;
        private TankDamageView _damage;
        private Vector2? _blast;
        private float _hitStop;
        private int _deathsThisTick;
        private ProjectileKitView _kitFx;
        private bool _showGear;
        public TankTyrant.Sim.Match.Match Prebuilt;
        public string[] DummyVariants;
        private LightBuffer _light;
        public HashSet<int> HotSeat;
        public bool Practice;
        private string _handoverName;
        private float _lastMetal;
        private float _aimSoundUntil;
        internal static bool PracticeShot;
        internal static bool ShotsNoHud;
        internal static float ShotsZoom;
        private float _flameCarry;
        private const float ShellScale = 1.7f;
        private const float ShellGlowSize = 11f;
        private const float FlameSize = 6f;
        private float _otherAimNear;
        public static bool EasyAim;
        private const int MinGuidePower = 10;
        private LastShot _recording;
        private bool _recordingSeen;
        public static bool InputBlocked;
        private float _nextGlow;
        private bool _sentCharging;
        private bool _padCharging;
        private bool _shotsHold;
        private bool _passRequested;
        private OneFinger _oneFinger;
        private Vector2 _oneFingerStart;
        private bool _touchpadSeen;
        private bool _directCamera;
        private const float BottomPanelHeight = 154f;
        private const float FlightZoomExtra = 0.7f;
        private float _flightOut;
        private int _windLastSteps;
        private static readonly Dictionary<string, Texture2D> EdgeArt = new Dictionary<string, Texture2D>();
        private bool _panelDrag;
        private Vector2 _panelGrab;
        private Rect _statsBox;
        private static Texture2D _disc;
        private Rect _minimapRect;
        private Rect _leaveRect;
        private float MinimapBottom;
        private bool _minimapDrag;
        public bool FeatsSaved;
        private int _localDamageTaken;
        private string _featShown;
        private BotChatter _chatter;
        private int _waveDeaths;
        public static readonly string[] EmoteKeys;
        public const int SignEmote = 9;
        private static readonly Dictionary<string, Texture2D> BarIcons = new Dictionary<string, Texture2D>();
        private static readonly KeyBindings.Action[] SlotActions;
        private float _skipArmedUntil;
        private int _lastWindSteps;
        private static float _touchPanelScale;
        private Rect _panelRectUnscaled;
        private Rect PanelRect;
        private bool _emoteMenuOpen;
        private Rect _emoteMenuArea;
        private static Texture2D _clock;
        private (Rect, string, int)? _medalTooltip;
        private static readonly Dictionary<UniqueEffect, (string, string)> UniquePlates = new Dictionary<UniqueEffect, (string, string)>();
        private static readonly Dictionary<string, Texture2D[]> _badgeFrames = new Dictionary<string, Texture2D[]>();
        private static readonly Dictionary<string, Texture2D> _badgeArt = new Dictionary<string, Texture2D>();

        // What a tank's tag shows, full size or compact.
        private LabelParts PartsOf(TankState tank, bool compact)
        {
            // Compact tags keep the name and health bar but drop rank, gear score and clan. The
            // side marker appears only when there is a local tank and the colour-blind setting is
            // not its default.
            var pilot = PilotOf(tank.Index);
            var parts = new LabelParts
            {
                Name = GameSettings.Hud("names"),
                Rank = !compact && pilot != null && GameSettings.Hud("ranks"),
                Score = !compact && pilot != null && GameSettings.Hud("gearscore"),
                Bar = GameSettings.Hud("health"),
                Side = _localTank >= 0 && GameSettings.ColorBlind != default,
                Text = TankName(tank),
            };
            // The clan line belongs to the name, so it shows only on full tags that also show the
            // name.
            parts.Clan = parts.Name && !compact ? ClanTagOf(tank) : null;
            // The name is measured with the same 15-point centred style it is drawn with, so the
            // row width matches the drawn text.
            parts.NameW = parts.Name
                ? UiKit.TextStyle(15, TextAnchor.MiddleCenter).CalcSize(new GUIContent(parts.Text)).x
                : 0f;
            // Row width is the side marker (17), the name, the badge with its spacer, the logo
            // (20) and 4 px. For example, a 60 px name with a rank and no side marker gives 60 +
            // 22 + 4 + 20 + 4 = 110.
            parts.RowW = (parts.Side ? 17f : 0f) + parts.NameW
                + (parts.Rank ? LabelBadge + (parts.Name ? 4f : 0f) : 0f) + LabelLogo + 4f;
            return parts;
        }

        // Height of a tag and its extent left and right of its anchor.
        private void Measure(TankState tank, bool compact, out float h, out float left, out float right)
        {
            // Height stacks the shown rows. A full tag with bar, score, clan and name is 16 + 16 +
            // 15 + 20 = 67; a compact tag with name and bar is 36.
            var parts = PartsOf(tank, compact);
            h = (parts.Bar ? 16f : 0f) + (parts.Score ? LabelScoreH : 0f)
                + (parts.Clan != null ? LabelClanH : 0f) + (parts.Name || parts.Rank ? LabelNameH : 0f);
            int statuses = StatusCount(tank);
            // Tags are symmetric except on the right, where status icons sit beside the bar.
            left = HalfWidth(in parts);
            // Status icons push the right extent to 49 + 29 per icon. With a 110 px row (left 57)
            // and two statuses, right is max(57, 107) = 107.
            right = Mathf.Max(left, parts.Bar && statuses > 0 ? 49f + statuses * 29 : 0f);
        }

        /// <summary>
        /// Half the wider of the name row and the bar, plus the art padding. A 110 px row gives
        /// max(55, 46) + 2 = 57; a bar-only tag gives 48.
        /// </summary>
        private static float HalfWidth(in LabelParts p)
        {
            return Mathf.Max(p.Name || p.Rank ? p.RowW / 2f : 0f, p.Bar ? LabelBarW / 2f : 0f) + LabelPadX;
        }

        // Number of status icons drawn beside the health bar.
        private int StatusCount(TankState tank)
        {
            // Flags rather than counts, so two burn effects still draw one burn icon. The result
            // ranges from 0 to 4.
            bool burn = false, freeze = false, poison = false;
            foreach (var effect in tank.Effects)
            {
                burn |= effect.Kind == StatusKind.Burn;
                freeze |= effect.Kind == StatusKind.Paralyzed;
                poison |= effect.Kind == StatusKind.Poison;
            }
            int count = (burn ? 1 : 0) + (freeze ? 1 : 0) + (poison ? 1 : 0);
            // The shield icon shows only for tanks listed in _shieldShotTanks that still have
            // shield points.
            if (_shieldShotTanks.Contains(tank.Index) && tank.ShieldHp > 0) count++;
            return count;
        }

        /// <summary>
        /// Root lookup with path halving: each step repoints a node to its grandparent, so repeated
        /// lookups flatten the chains.
        /// </summary>
        private int Find(int i)
        {
            while (_labelUnion[i] != i)
            {
                _labelUnion[i] = _labelUnion[_labelUnion[i]];
                i = _labelUnion[i];
            }
            return i;
        }

        /// <summary>
        /// Links a's root under b's root. No rank is kept; path halving in Find keeps the trees
        /// shallow enough for a few dozen tags.
        /// </summary>
        private void Join(int a, int b)
        {
            _labelUnion[Find(a)] = Find(b);
        }

        // Whether two tags, placed at the given anchors, come closer than
        // the label gaps plus the margin.
        private static bool Meet(LabelSlot a, float ax, float abottom, LabelSlot b, float bx, float bbottom, float margin)
        {
            // A box reaches L left of x, R right of it and H up from its bottom. Both axes must
            // overlap within gap plus margin to meet. The -0.5 margin used during placement lets
            // tags that exactly touch at the gap count as apart.
            return ax - a.L < bx + b.R + LabelGapX + margin
                   && bx - b.L < ax + a.R + LabelGapX + margin
                   && abottom - a.H < bbottom + LabelGapY + margin
                   && bbottom - b.H < abottom + LabelGapY + margin;
        }

        private void LayoutTankLabels(float scale)
        {
            // The shown set counts only if the previous call was the previous frame. After a
            // skipped frame every tag lands at its target instead of easing from a stale offset.
            if (_labelFrame != Time.frameCount - 1) _labelWasShown.Clear();
            _labelFrame = Time.frameCount;
            // Last frame's slots go back into the pool and are reused below, so steady-state
            // frames allocate no slot objects.
            foreach (var slot in _labelSlots) _labelPool.Add(slot);
            _labelSlots.Clear();
            _megaCompactLabels.Clear();

            float width = NeonGui.Width, height = NeonGui.Height;
            // The top-centre start banner area. Only Mega mode checks it; there, tags meeting it
            // are lowered (own tank) or dropped (others).
            var start = new Rect(NeonGui.Width / 2f - 320f, 0f, 640f, 196f);
            foreach (var tank in _match.Tanks)
            {
                if (!tank.Alive) continue;
                var view = _tankViews[tank.Index];
                // The anchor is 36.3 world units above the tank, scaled with its rank size. A
                // negative z means the point is behind the camera.
                Vector3 head = GuiScreenPoint(view.Position + new Vector3(0f, 36.30f * view.RankScale, 0f));
                if (head.z < 0) continue;
                // In mayhem, tanks well off screen (120 px sideways, 60 px vertically) are skipped
                // before any more work is done.
                if (Mayhem && (head.x < -120f || head.x > Screen.width + 120f
                               || head.y < -60f || head.y > Screen.height + 60f)) continue;

                // Screen y grows upward and GUI y grows downward, so y is flipped; dividing by
                // scale gives unscaled GUI pixels.
                float ax = head.x / scale, ay = (Screen.height - head.y) / scale;
                // The own tag is lowered below the start banner when the
                // two would meet.
                if (Mega && tank.Index == _localTank
                         && new Rect(ax - LabelSlide, ay - 76f, 140f, 80f).Overlaps(start))
                {
                    // The own tag moves to 78 px below the banner's bottom. The banner test two
                    // lines further on then sees the new anchor and keeps it.
                    ay = start.yMax + 78f;
                }
                // Nothing is placed behind the HUD, except the own tank's tag.
                if (tank.Index != _localTank && UnderHudPanel(new Rect(ax - LabelSlide, ay - 76f, 140f, 80f)))
                    continue;
                // Any other tag whose probe box still meets the start banner in Mega is dropped.
                if (Mega && new Rect(ax - LabelSlide, ay - 76f, 140f, 80f).Overlaps(start)) continue;
                if (CompactLabels && !KeepsFullLabel(tank))
                {
                    // Compact mode: these tanks carry no full tag and are
                    // queued for a compact one instead.
                    if (!NoLabels && !view.Culled)
                        _megaCompactLabels.Add((tank.Index, ax, ay));
                    continue;
                }
                // The anchor must lie on screen, allowing 60 px below the bottom for tall tags.
                if (ax < 0f || ax > width || ay < 0f || ay > height + 60f) continue;
                // A tank below the bottom edge gets no tag, unless it is
                // the own tank or in mayhem.
                if (tank.Index != _localTank && !Mayhem
                    && (Screen.height - GuiScreenPoint(view.Position
                        + new Vector3(0f, 13.20f, 0f)).y) / scale > _edgeBottom)
                    continue;
                // The unclamped y is kept in RawY, while the anchor used for placement is pushed
                // down to at least 96.
                float rawY = ay;
                if (ay < 96f) ay = 96f;
                MatchController.LabelSlot slot;
                // Slots are taken from the pool's end, so each removal is O(1).
                if (_labelPool.Count > 0)
                {
                    slot = _labelPool[_labelPool.Count - 1];
                    _labelPool.RemoveAt(_labelPool.Count - 1);
                }
                else slot = new MatchController.LabelSlot();

                slot.Index = tank.Index; slot.Ax = ax; slot.Ay = ay; slot.RawY = rawY;
                // Both the full and compact sizes are measured now, so the compact decision later
                // needs no second measuring pass.
                Measure(tank, false, out slot.FullH, out slot.FullL, out slot.FullR);
                Measure(tank, true, out slot.CompactH, out slot.CompactL, out slot.CompactR);
                // Special or critical labels are never squeezed into the crowd.
                slot.Featured = tank.Index == _localTank || tank.Index == _inspected
                    || tank.Index == _labelHover || tank.Index == _shotsLabelHover
                    || !Mayhem && tank.Index == _match.ActiveTank;
                slot.Compact = false;
                _labelSlots.Add(slot);

                // Stand order: a tank whose height changed re-reads at
                // its new spot, one that merely walked keeps its place.
                float ty = view.Position.y;
                // The key is refreshed only when the tank's height moved by more than 4 units, so
                // small bobbing does not reshuffle placement order.
                if (!_labelOrderKey.TryGetValue(tank.Index, out var oldTy)
                    || Mathf.Abs(ty - oldTy) > 4f)
                    _labelOrderKey[tank.Index] = ty;
            }
            int n = _labelSlots.Count;
            // The union array grows to twice the need, so a slowly rising tank count does not
            // reallocate every frame.
            if (_labelUnion.Length < n) _labelUnion = new int[n * 2];
            // Clamps the tag inside the side margins. The Max makes the lower bound win for a tag
            // wider than the screen. Example: width 1280, L 57, R 107 gives x in [63, 1167].
            foreach (var slot in _labelSlots)
                slot.X = Mathf.Clamp(
                    slot.Ax, LabelMargin + slot.FullL, Mathf.Max(LabelMargin + slot.FullL, width - LabelMargin - slot.FullR));
            // Groups by full-size overlap, with a wider margin for tags
            // that were compact last frame, so a stack does not flicker.
            for (int i = 0; i < n; i++) _labelUnion[i] = i;
            // Every pair is tested, O(n²), which is cheap at on-screen tag counts. Grouping is
            // transitive through Join, so a chain of overlaps forms one group.
            for (int i = 0; i < n; i++)
            {
                var a = _labelSlots[i];
                for (int j = i + 1; j < n; j++)
                {
                    var b = _labelSlots[j];
                    // Tags that were compact last frame must drift 10 px further apart to leave
                    // their group, which stops them flipping between full and compact.
                    float watch = _labelWasCompact.Contains(a.Index)
                                  || _labelWasCompact.Contains(b.Index) ? 10f : 0f;
                    if (Meet(a, a.X, a.Ay, b, b.X, b.Ay, watch)) Join(i, j);
                }
            }
            // The counts array tracks the union array's length, so every root index has a slot.
            if (_labelCount.Length < n) _labelCount = new int[_labelUnion.Length];
            var groupSize = _labelCount;
            for (int i = 0; i < n; i++) groupSize[i] = 0;
            // Group size is counted at each root; a member reads its group's size through Find.
            for (int i = 0; i < n; i++) groupSize[Find(i)]++;
            _labelWasCompact.Clear();
            for (int i = 0; i < n; i++)
            {
                var slot = _labelSlots[i];
                // Groups of three or more shrink, except featured members. If the own tag overlaps
                // two others, the group size is still 3, so only the other two go compact.
                slot.Compact = !slot.Featured && groupSize[Find(i)] >= 3 && LabelsStack;
                if (slot.Compact)
                {
                    _labelWasCompact.Add(slot.Index);
                    // A compact tag is reclamped with its narrower compact extents.
                    slot.X = Mathf.Clamp(
                        slot.Ax, LabelMargin + slot.CompactL,
                        Mathf.Max(LabelMargin + slot.CompactL,
                                  width - LabelMargin - slot.CompactR));
                }
            }
            _labelOrder.Clear();
            _labelOrder.AddRange(_labelSlots);
            // Placement order: own tag, then featured, then the rest. Within a rank, a smaller
            // stored height comes first, and ties break by index so the order is stable.
            _labelOrder.Sort(_byHeight ?? (_byHeight =
                (a, b) =>
                {
                    int c = DrawRank(b).CompareTo(DrawRank(a));                   // higher rank claims first
                    if (c != 0) return c;
                    c = _labelOrderKey[a.Index].CompareTo(_labelOrderKey[b.Index]);
                    return c != 0 ? c : a.Index.CompareTo(b.Index);
                }));
            // The turn banner is kept clear of tags.
            var question = YourTurnArea();

            // Greedy pass: each tag picks its spot while the tags before it in the order stay
            // fixed, so higher-ranked tags keep their natural spots.
            for (int r = 0; r < n; r++)
            {
                var slot = _labelOrder[r];
                // Without stacking the tag stays at its anchor, and only the eased offset and
                // hover logic apply.
                slot.Bottom = slot.Ay;
                if (!LabelsStack) continue;
                // Candidate spots: under its tank, beside each tag placed
                // before it, and just above or below those tags.

                _labelXs.Clear(); _labelXs.Add(slot.X);	                 // under its tank; beside
                _labelBs.Clear(); _labelBs.Add(slot.Ay);                  // just under its line
                // Adds the bottom at which the tag's top rests exactly on LabelMinTop.
                if (LabelMinTop + slot.H > slot.Ay)                        // when the line sits close above
                    _labelBs.Add(LabelMinTop + slot.H);
                for (int i = 0; i < r; i++)
                {
                    var other = _labelOrder[i];
                    // Flush to the left: this tag's right edge ends LabelGapX before the other
                    // tag's left edge.
                    _labelXs.Add(other.X - other.L - LabelGapX - slot.R);
                    _labelXs.Add(other.X + other.R + LabelGapX + slot.L);
                    // Just above the other tag, but never lower than this tag's own anchor.
                    _labelBs.Add(Mathf.Min(slot.Ay, other.Bottom - other.H - LabelGapY));
                    _labelBs.Add(Mathf.Min(slot.Ay, other.Bottom));
                    // Sitting just below the other tag is offered only when that spot lies under
                    // the anchor.
                    if (other.Bottom + LabelGapY + slot.H > slot.Ay)
                        _labelBs.Add(other.Bottom + LabelGapY + slot.H);
                }
                // The offset held last frame (x shift, y rise) gives a small bonus to a matching
                // candidate.
                bool keep = _labelTarget.TryGetValue(slot.Index, out var kept);
                float best = float.MaxValue, bestX = slot.X, bestB = float.MaxValue;
                foreach (float x in _labelXs)
                {
                    float shift = x - slot.X;
                    // Spots that slide more than 70 px or cross the side margins are skipped; half
                    // a pixel of tolerance keeps the clamped x itself valid.
                    if (Mathf.Abs(shift) > LabelSlide
                        || x - slot.L < LabelMargin - 0.5f
                        || x + slot.R > width - LabelMargin + 0.5f) continue;
                    foreach (float by in _labelBs)
                    {
                        // A bottom edge below the screen's bottom margin is rejected.
                        if (by > height - LabelMargin) continue;
                        bool free = true;
                        for (int i = 0; i < r && free; i++)
                        {
                            var other = _labelOrder[i];
                            // The spot must be clear of every tag placed before this one in the
                            // order.
                            free = !Meet(slot, x, by, other, other.X, other.Bottom, -0.5f);
                        }
                        if (!free) continue;
                        // Rising above the tank is cheap, sinking below it
                        // and sliding sideways cost more.
                        float rise = slot.Ay - by;
                        // Rising costs 1 per px. Sinking costs 300 plus 3 per px, and sliding 1.6
                        // per px. Example: rise 20 with shift 30 scores 68; sinking 10 with no
                        // shift scores 330.
                        float score = (rise >= 0f ? rise : 300f - 3f * rise) + 1.6f * Mathf.Abs(shift);
                        // The top-line penalty makes any spot under LabelMinTop beat one above it.
                        if (by - slot.H < LabelMinTop) score += 1000f + 10f * (LabelMinTop - (by - slot.H));
                        var rect = new Rect(x - slot.L, by - slot.H, slot.L + slot.R, slot.H);
                        // Leaders may not cross other tags.
                        for (int i = 0; i < r; i++)
                        {
                            var other = _labelOrder[i];
                            var nextRect = new Rect(
                                other.X - other.L, other.Bottom - other.H,
                                other.L + other.R, other.H);
                            // Crossings are checked both ways: this tag's leader through an
                            // earlier tag, and an earlier tag's leader through this tag. Each adds
                            // 140.
                            if (HasLeader(x, by, slot)
                                && SegmentHits(LeaderFrom(x, by, slot),
                                               new Vector2(slot.Ax, slot.Ay + LabelGapY),
                                               nextRect))
                                score += 140f;
                            if (HasLeader(other.X, other.Bottom, other)
                                && SegmentHits(LeaderFrom(other.X, other.Bottom, other),
                                               new Vector2(other.Ax, other.Ay + LabelGapY),
                                               rect))
                                score += 140f;
                        }
                        // Minimap and turn banner are avoided.
                        if (_minimapRect.width > 0f && rect.Overlaps(_minimapRect)) score += 500f;
                        if (question.width > 0f && rect.Overlaps(question)) score += 500f;
                        // The spot held last frame is preferred, so near-equal
                        // scores do not make the tag jump.
                        if (keep && Mathf.Abs(shift - kept.x) < 3f
                                 && Mathf.Abs(rise - kept.y) < 3f) score -= 10f;
                        if (score < best) { best = score; bestX = x; bestB = by; }
                    }
                }
                // Fallback when no candidate is free: the tag keeps its x and climbs above each
                // earlier tag it meets, in placement order. It makes one pass, so a tag met only
                // after a later climb can still overlap.
                if (bestB == float.MaxValue)
                {
                    // A group that still cannot settle stacks straight up
                    // over its own tank; the odd bump is accepted.
                    bestB = slot.Ay;
                    for (int i = 0; i < r; i++)
                    {
                        var other = _labelOrder[i];
                        if (Meet(slot, slot.X, bestB, other, other.X, other.Bottom, 0f)) bestB = Mathf.Min(bestB, other.Bottom - other.H - LabelGapY);
                    }
                }
                slot.X = bestX;
                slot.Bottom = bestB;
            }
            _labelBoxes.Clear();
            foreach (var slot in _labelSlots)
            {
                // The target is stored as an offset from the anchor (x to the right, y upward), so
                // it stays valid while the tank moves.
                _labelTarget[slot.Index] = new Vector2(slot.X - slot.Ax, slot.Ay - slot.Bottom);
                // These final boxes (targets, not eased positions) are the obstacles PlaceBubble
                // avoids this frame.
                _labelBoxes.Add(new Rect(slot.X - slot.L, slot.Bottom - slot.H, slot.L + slot.R, slot.H));
            }
            // Every label eases from where it stood toward where it lands;
            // a tag that was not shown last frame lands at its target.
            float rate = 14f * Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            float k2 = 1f - Mathf.Exp(-rate);
            _labelShownNow.Clear();
            foreach (var slot in _labelSlots)
            {
                var target = new Vector2(slot.X - slot.Ax, slot.Ay - slot.Bottom);
                Vector2 next = _labelWasShown.Contains(slot.Index) && _labelOffset.TryGetValue(slot.Index, out var cur)
                    ? Vector2.Lerp(cur, target, k2) : target;
                // Within 0.3 px of the target (0.09 squared), the offset snaps, so the easing
                // ends.
                if ((next - target).sqrMagnitude < 0.09f) next = target;
                _labelOffset[slot.Index] = next;
                slot.DrawX = slot.Ax + next.x;
                slot.DrawBottom = slot.Ay - next.y;
                _labelShownNow.Add(slot.Index);
            }
            // Only tags laid out this frame count as shown next frame; a tank that lost its tag
            // re-enters at its target.
            _labelWasShown.Clear();
            _labelWasShown.UnionWith(_labelShownNow);
            // Drawn by rank, so the featured and own tags end up on top.
            _labelSlots.Sort(_byDrawOrder ?? (_byDrawOrder =
                (a, b) =>
                {
                    int c = DrawRank(a).CompareTo(DrawRank(b));
                    return c != 0 ? c : a.Index.CompareTo(b.Index);
                }));
            _labelHover = -1;
            // Hover keeps the previously hovered tag while the pointer is still over it; otherwise
            // the first hit in _labelHit's order wins. _labelHit is then cleared, so it holds only
            // rectangles added since this call.
            if (!TouchControls.On && Event.current is Event input)
            {
                var hit = input.mousePosition;
                foreach (var pair in _labelHit)
                {
                    if (pair.Value.Contains(hit)
                        && (_labelHover < 0 || pair.Key == _labelHoverWas))
                        _labelHover = pair.Key;
                }
            }
            _labelHoverWas = _labelHover;
            _labelHit.Clear();
        }

        private int DrawRank(MatchController.LabelSlot s)
        {
            // 2 for the own tank, 1 for featured, 0 for the rest; used descending for placement
            // and ascending for drawing.
            bool mine = s.Index == _localTank;
            return mine ? 2 : (s.Featured ? 1 : 0);
        }

        // Whether a tag placed here is far enough from its anchor to need
        // a leader line back to its tank.
        private static bool HasLeader(float x, float bottom, MatchController.LabelSlot slot)
        {
            // A leader is needed once the tag edge is 10 px or more from the anchor point on
            // either axis.
            var apex = LeaderFrom(x, bottom, slot);
            return Mathf.Abs(slot.Ay + LabelGapY - apex.y) >= 10f
                   || Mathf.Abs(slot.Ax - x) >= 10f;
        }

        // Where the leader leaves the tag: its top edge when the tag sits
        // below its anchor, its bottom edge otherwise.
        private static Vector2 LeaderFrom(float x, float bottom, MatchController.LabelSlot slot)
        {
            // A bottom more than 1 px below the anchor means the tag hangs under the tank, so the
            // leader leaves just above its top edge; otherwise it leaves just below its bottom
            // edge.
            return new Vector2(
                x, bottom > slot.Ay + 1f
                   ? bottom - slot.H - 1f : bottom + 1f);
        }

        // Segment against the rectangle padded by the label gap.
        private static bool SegmentHits(Vector2 a, Vector2 b, Rect r)
        {
            // Pads the box by 4 px on every side, so a leader that only grazes a tag still counts
            // as a hit.
            r = new Rect(r.x - LabelGapY, r.y - LabelGapY,
                         r.width + 2f * LabelGapY, r.height + 2f * LabelGapY);
            if (r.width <= 0f || r.height <= 0f) return false;
            // Parametric clipping: t0 and t1 bound the part of the segment inside each slab, and a
            // hit needs t0 <= t1 after all four edges.
            float t0 = 0f, t1 = 1f;
            bool Clip(float p, float q)
            {
                // A segment parallel to an edge hits only if its start is on the inner side (q >=
                // 0).
                if (Mathf.Abs(p) < 1e-6f) return q >= 0f;
                float t = q / p;
                // p < 0 means the segment enters through this edge, which raises t0; p > 0 means
                // it leaves, which lowers t1. The segment misses once the bounds cross.
                if (p < 0f) { if (t > t1) return false; if (t > t0) t0 = t; }
                else { if (t < t0) return false; if (t < t1) t1 = t; }
                return true;
            }
            var d = b - a;
            return Clip(-d.x, a.x - r.xMin) && Clip(d.x, r.xMax - a.x)
                   && Clip(-d.y, a.y - r.yMin) && Clip(d.y, r.yMax - a.y) && t0 <= t1;
        }

        // Picks a spot for a tank's speech bubble that keeps clear of the
        // tags and of the other bubbles this frame. Returns the point the
        // bubble is placed from.
        private Vector2 PlaceBubble(int tank, float tipX, float tipY, float width, float height)
        {
            // The bubble body starts 16 px left of the point and extends upward by its height from
            // y.
            Rect Body(float x, float y) => new Rect(x - 16f, y - height, width, height);
            bool Free(Rect r)
            {
                // Tags are padded by 3 px and earlier bubbles by 4 px; any overlap rejects the
                // spot.
                foreach (var box in _labelBoxes)
                    if (r.Overlaps(new Rect(box.x - 3f, box.y - 3f,
                        box.width + 6f, box.height + 6f))) return false;
                foreach (var box in _bubbleRects)
                    if (r.Overlaps(new Rect(box.x - LabelGapY, box.y - LabelGapY,
                        box.width + 2 * LabelGapY, box.height + 2 * LabelGapY))) return false;
                return true;
            }
            // The bubble list is per frame and resets on the first call in a new frame.
            if (_bubbleFrame != Time.frameCount)
            {
                _bubbleFrame = Time.frameCount;
                _bubbleRects.Clear();
                _bubbleAt.Clear();
            }
            // Each bubble resolves its spot once per frame: its pick
            // reserves a rectangle, and the ones after it work around that
            // reservation.
            if (_bubbleAt.TryGetValue(tank, out var placed)) return placed;
            float screen = NeonGui.Width;
            var question = YourTurnArea();

            // Candidate bottoms: the tip itself, just above each tag higher than the tip, just
            // below each tag, and just above earlier bubbles higher than the tip.
            _labelBs.Clear(); _labelBs.Add(tipY);
            foreach (var box in _labelBoxes)
            {
                if (box.y - LabelGapY < tipY) _labelBs.Add(box.y - LabelGapY);
                _labelBs.Add(box.yMax + LabelGapY + height);
            }
            foreach (var box in _bubbleRects)
                if (box.y - 6f < tipY) _labelBs.Add(box.y - 6f);
            float best = float.MaxValue;
            var pos = new Vector2(tipX, tipY);
            // Tries 21 x positions in 30 px steps, up to 300 px either side of the tip.
            for (int k = -10; k <= 10; k++)
            {
                float bx = tipX + k * 30f;
                if (bx - 16f < LabelMargin || bx - 16f + width > screen - LabelMargin) continue;
                foreach (float by in _labelBs)
                {
                    var body = Body(bx, by);
                    if (!Free(body)) continue;
                    // Any slot fits, at sideways cost.
                    float score = Mathf.Abs(k) * 30f * 1.5f
                        + (by <= tipY ? tipY - by : 300f + (by - tipY) * 2f);
                    // Never over the bottom panel; minimap and turn banner
                    // are avoided.
                    if (body.yMax > NeonGui.Height - BottomPanelHeight * BottomPanelScale - 8f) continue;
                    if (body.y < 110f) score += 1000f;      // above the turn banner and its popups
                    if (_minimapRect.width > 0f && body.Overlaps(_minimapRect)) score += 500f;
                    if (question.width > 0f && body.Overlaps(question)) score += 500f;
                    if (score < best) { best = score; pos = new Vector2(bx, by); }
                }
            }
            // With no free spot the bubble keeps the tip's x and rises to the highest candidate
            // bottom, even if it overlaps.
            if (best == float.MaxValue)
            {
                // Nothing fits: the bubble goes over the highest candidate.
                float raised = tipY;
                foreach (float by in _labelBs) raised = Mathf.Min(raised, by);
                pos = new Vector2(tipX, raised);
            }

            // Reserves the chosen body so later bubbles this frame work around it.
            _bubbleRects.Add(Body(pos.x, pos.y));
            _bubbleAt[tank] = pos;
            return pos;
        }

        private Rect YourTurnArea()
        {
            // Returns an empty rect unless the local tank is aiming on its turn; callers test
            // width > 0, so an empty rect is ignored.
            if (_localTank < 0 || _match.Phase != MatchPhase.Aiming
                || !_match.IsTurnOf(_localTank)) return Rect.zero;
            // The banner is the measured text width plus 24 px, centred, 52 px tall, and set lower
            // in Mega (142) than otherwise (124).
            float w = UiKit.TextStyle(34, TextAnchor.MiddleCenter)
                .CalcSize(new GUIContent(GameText.Get("hud.your_turn"))).x + 24f;
            return new Rect(NeonGui.Width / 2f - w / 2f, Mega ? 142f : 124f, w, 52f);
        }

        private void DrawLabelLeader(MatchController.LabelSlot s)
        {
            // Uses the eased draw position, so the leader follows the tag as it moves.
            var apex = LeaderFrom(s.DrawX, s.DrawBottom, s);
            var start = new Vector2(s.Ax, s.Ay + LabelGapY);
            if (!HasLeader(s.DrawX, s.DrawBottom, s)) return;
            var team = Palette.Team(_match.Tanks[s.Index].Team);
            // A wide dark stroke under a thin team-coloured one keeps the line visible over any
            // backdrop.
            GuiLine(apex, start, 3.5f, new Color(0.04f, 0.02f, 0.10f, 0.45f));
            GuiLine(apex, start, 1.5f, new Color(team.r, team.g, team.b, 0.90f));
            // The anchor dot uses the same layering: a 5 px dark square under a 3 px team-colour
            // square.
            NeonGui.Fill(new Rect(start.x - 2.5f, start.y - 2.5f, 5f, 5f),
                new Color(0.04f, 0.02f, 0.10f, 0.50f));
            NeonGui.Fill(new Rect(start.x - 1.5f, start.y - 1.5f, 3f, 3f), team);
        }
    }
}
