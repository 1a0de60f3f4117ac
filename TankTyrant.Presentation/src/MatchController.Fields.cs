/*
 * Draws the floating text callouts held in _effects.Floaters onto the IMGUI canvas and declares
 * the instance state shared across this partial class. Each floater's fade, pop-in scale, rise and
 * font size come from its Age. Floaters with a badge also get a pill box: it is clamped inside the
 * canvas and moved so it does not overlap boxes already placed in the same call, which are
 * collected in _calloutRects. GUI.color and GUI.matrix are saved before each floater and restored
 * after it, so a rotation or fade never carries over to the next one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using System.IO;
using TankTyrant.Localization;
using TankTyrant.Pad;
using TankTyrant.Meta;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using TankTyrant.Sim.Stats;
using TankTyrant.Bots;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        void DrawFloaters(float scale)
        {
            // Boxes are only compared within one pass, so the list starts empty each call and
            // boxes from the previous frame never push this frame's badges around.
            _calloutRects.Clear();
            foreach (var f in _effects.Floaters)
            {
                Vector3 p = GuiScreenPoint(f.World);
                // Fully opaque until Age 0.4, then a linear fade that reaches zero at Age 1.4.
                float alpha = Mathf.Clamp01(1.4f - f.Age);
                Color prevColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // Pop-in factor: 1.35 at Age 0, falling linearly to 1 at Age 0.15 and staying 1
                // after that; at Age 0.075 it is 1.175.
                float extra = 1f + 0.35f * Mathf.Clamp01(0.15f - f.Age) / 0.15f;
                // An explicit Size wins; otherwise the badge kind picks the base, then Big (48),
                // Medium (28) or 26, and the pop factor scales the result. A Big floater at Age 0
                // gets 48 × 1.35 = 64.8, rounded to 65.
                int size = Mathf.RoundToInt((f.Size > 0 ? f.Size
                    : f.Badge == BadgeKind.Banner ? 30
                    : f.Badge == BadgeKind.Plate ? 24
                    : f.Badge == BadgeKind.Skip || f.Badge == BadgeKind.Note ? 20
                    : f.Big ? 48 : f.Medium ? 28 : 26) * extra);
                // Screen coordinates grow upward and GUI coordinates grow downward, so y is
                // flipped against Screen.height, and both axes are divided by the GUI scale.
                float cx = p.x / scale;
                float ty = (Screen.height - p.y) / scale;
                if (f.Size > 0)
                {
                    // Sized floaters rise by LabelBarH over their first 0.15 seconds, eased with a
                    // quarter sine so the motion slows as it arrives.
                    ty -= LabelBarH * Mathf.Sin(Mathf.Clamp01(f.Age / 0.15f) * Mathf.PI * 0.5f);
                    // Replaces the earlier fade for sized floaters: they stay opaque until Age 0.9
                    // and reach zero at 1.4, so Age 1.15 gives alpha 0.5.
                    GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - (f.Age - 0.9f) / 0.5f));
                    // Amounts of 250 or more shake horizontally by up to 3 units during the first
                    // 0.1 seconds.
                    if (f.Amount >= 250 && f.Age < 0.1f) cx += UnityEngine.Random.Range(-3f, 3f);
                }
                float pillWidth = 0f;
                if (f.Badge != BadgeKind.None && f.Badge != BadgeKind.Aim && !string.IsNullOrEmpty(f.Text))
                {
                    const float Pad = 8f;
                    float canvasWidth = Screen.width / scale;
                    // The width limit is 80% of the canvas, capped at 620, and a size derived from
                    // FlightZoomExtra is passed alongside the current size.
                    size = TextFit.Shrink(f.Text, Mathf.Min(canvasWidth * 0.8f, 620f), size, Mathf.RoundToInt(size * FlightZoomExtra), s => UiKit.TextStyle(s, TextAnchor.MiddleCenter, UiKit.Heading));
                    pillWidth = TextFit.Width(f.Text, UiKit.TextStyle(size, TextAnchor.MiddleCenter, UiKit.Heading));
                    // Half the pill covers the text width, a gap of 0.4 × size, the badge icon and
                    // the padding on each side.
                    float halfWidth = (pillWidth + size * 0.4f + BadgeIconSize(f, size * 1.45f)) / 2f + Pad;
                    // Keeps the pill 8 units inside both edges. If the pill is wider than the
                    // canvas, both bounds collapse to the canvas centre, so the pill is centred
                    // instead of Clamp receiving a minimum above its maximum.
                    cx = Mathf.Clamp(cx, Mathf.Min(halfWidth + 8f, canvasWidth / 2f), Mathf.Max(canvasWidth - halfWidth - 8f, canvasWidth / 2f));
                    ty -= size * 1f;
                    var box = new Rect(cx - halfWidth, ty - size * 0.75f, halfWidth * 2f, size * 1.5f);
                    // Remembers the unbumped top for the downward fallback below.
                    float keyY = box.y;
                    // Up to eight passes lift the box above every earlier box it overlaps, with a
                    // 4-unit gap. The loop ends early on the first pass that finds no overlap.
                    for (int i = 0; i < 8; i++) { bool bump = false; foreach (var r in _calloutRects) if (r.Overlaps(box)) { box.y = r.y - box.height - 4f; bump = true; } if (!bump) break; }
                    // When lifting would push the box into the top 96 units, the box restarts at
                    // its original top, or at 96 if that is lower, and is pushed below overlapping
                    // boxes instead.
                    if (box.y < 96f) { box.y = Mathf.Max(96f, keyY); for (int i = 0; i < 8; i++) { bool bump2 = false; foreach (var r in _calloutRects) if (r.Overlaps(box)) { box.y = r.yMax + 4f; bump2 = true; } if (!bump2) break; } }
                    // The text is re-centred on wherever the box ended up.
                    ty = box.center.y;
                    // Later floaters in this pass stack against this box.
                    _calloutRects.Add(box);
                }
                // Saved so the rotation applied next affects only this floater.
                Matrix4x4 prevMatrix = GUI.matrix;
                if (Mathf.Abs(f.Turn) > 0.01f) GUIUtility.RotateAroundPivot(f.Turn, NeonGui.Pivot(new Vector2(cx, ty)));
                // The badge is drawn only during Repaint events, while the text below is issued
                // for every event.
                if (f.Badge != BadgeKind.None && Event.current.type == EventType.Repaint) DrawBadge(f, cx, ty, size);
                bool badged = f.Badge != BadgeKind.None && f.Badge != BadgeKind.Aim;
                if (badged)
                {
                    float icon = BadgeIconSize(f, size * 1.45f);
                    // Shifts the text right by half of the icon plus its gap, so the icon and the
                    // text are centred together as a group.
                    if (icon > 0f) cx += (icon + size * 0.4f) / 2f;
                }
                float width = Mathf.Max(400f, pillWidth + MinZoom);
                Color textColor = badged && f.Badge == BadgeKind.Banner ? UiKit.Gold : f.Color;
                // Uses perceived luminance with weights 0.3, 0.59 and 0.11. A dark colour on a
                // badge is blended 45% toward white; pure red (luminance 0.3) becomes (1, 0.45,
                // 0.45).
                if (badged && textColor.r * 0.3f + textColor.g * 0.59f + textColor.b * 0.11f < 0.6f)
                    textColor = Color.Lerp(textColor, Color.white, 0.45f);
                // The number after the colour is 0.08 × size for sized floaters, 0.14 × size for
                // badged ones, and −1 otherwise.
                UiKit.Text(new Rect(cx - width / 2f, ty - MinZoom, width, 80f), f.Text, size, TextAnchor.MiddleCenter, textColor,
                    f.Size > 0 ? 0.08f * size : badged ? 0.14f * size : -1f, badged ? UiKit.Heading : null);
                GUI.matrix = prevMatrix;
                GUI.color = prevColor;
            }
        }

        readonly List<LabelSlot> _labelSlots = new List<LabelSlot>();
        readonly List<LabelSlot> _labelOrder = new List<LabelSlot>();
        readonly List<LabelSlot> _labelPool = new List<LabelSlot>();
        readonly List<(int, float, float)> _megaCompactLabels = new List<(int, float, float)>();
        readonly Dictionary<int, Vector2> _labelOffset = new Dictionary<int, Vector2>();
        readonly Dictionary<int, float> _labelOrderKey = new Dictionary<int, float>();
        readonly Dictionary<int, Rect> _labelHit = new Dictionary<int, Rect>();
        readonly HashSet<int> _labelWasCompact = new HashSet<int>();
        readonly HashSet<int> _labelWasShown = new HashSet<int>();
        readonly HashSet<int> _labelShownNow = new HashSet<int>();
        int _labelFrame = -1;
        int _labelHover = -1;
        int[] _labelUnion = new int[16];
        int[] _labelCount = new int[16];
        readonly List<float> _labelXs = new List<float>();
        readonly List<float> _labelBs = new List<float>();
        readonly Dictionary<int, Vector2> _labelTarget = new Dictionary<int, Vector2>();
        readonly List<Rect> _labelBoxes = new List<Rect>();
        int _labelHoverWas = -1;
        int _bubbleFrame = -1;
        readonly List<Rect> _bubbleRects = new List<Rect>();
        readonly Dictionary<int, Vector2> _bubbleAt = new Dictionary<int, Vector2>();
        int _shotsLabelHover = -1;
        int _followShell = -1;
        int _spectate = -1;
        readonly List<(float, int, int, DeathCause)> _killFeed = new List<(float, int, int, DeathCause)>();
        float _placedAt = -1f;
        int _mayhemFocusedWave = -1;
        float _mayhemHoldUntil = -1f;
        int _tanksInViewFrame = -1;
        int _uncullFrame = -1;
        readonly int[] _uncullCount5 = new int[2];
        readonly double[] _uncullMs5 = new double[2];
        float _edgeBottom = float.MaxValue;
        readonly Stopwatch _renderClock = new Stopwatch();
        readonly Stopwatch _lap = new Stopwatch();
        readonly Dictionary<string, double> _lapMax = new Dictionary<string, double>();
        readonly Stopwatch _subLap = new Stopwatch();
        /// <summary>
        /// Both arrays have one slot per entry in SubNames, matched by index.
        /// </summary>
        readonly double[] _subSum = new double[SubNames.Length];
        readonly double[] _subMax = new double[SubNames.Length];
        int _subFrame = -1;
        float _megaStatsFrom = -1f;
        float _ceilingNoticeAt = -100f;
        readonly AimStick _padAim = new AimStick();
        int _wheelPick = -1;
        float _padLookDownAt = -10f;
        int _lastSentAim = int.MinValue;
        float _waitingSince = -1f;
        readonly List<MatchInput> _made = new List<MatchInput>();
        readonly List<MatchInput> _inputs = new List<MatchInput>();
        readonly List<TankView> _tankViews = new List<TankView>();
        readonly HashSet<int> _renderFailed = new HashSet<int>();
        int _localAim = 45;
        readonly Dictionary<int, int> _lastPowerOf = new Dictionary<int, int>();
        int _pendingItem = -1;
        float _introZoom = -1f;
        float _zoom = 100f;
        float _crackleFrom = -10f;
        readonly List<MatchInput> _extraInputs = new List<MatchInput>();
        int _specTank = -1;
        public readonly List<MatchInput> Recorded = new List<MatchInput>();
        /// <summary>
        /// Each entry records the turn, the tank that made the kill, the tank that was killed and
        /// the simulation tick.
        /// </summary>
        public readonly List<(int turn, int by, int of, int tick)> Kills = new List<(int, int, int, int)>();
        int _lastFiredTick = -1;
        int _lastShooter = -1;
        readonly Dictionary<int, List<MatchInput>> _replayInputs = new Dictionary<int, List<MatchInput>>();
        public float ReplayBoost { get; set; } = 1f;
        public List<(string kind, int rank)> LocalMedals { get; set; } = new List<(string, int)>();
        readonly HashSet<int> _shieldShotTanks = new HashSet<int>();
        float _hurtFlashUntil = -10f;
        int _deathsTick = -1;
        readonly List<int> _fragmentIds = new List<int>();
        int _inspected = -1;
        float _handoverAt = -10f;
        int _handoverTurn = -1;
        int _fireRequested = -1;
        int _lastBeepSecond = -1;
        float _lastSalvoSound = -10f;
        int _lastAim = -1;
        readonly List<SpriteRenderer> _bullets = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _shellGlows = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _aimDotRims = new List<SpriteRenderer>();
        int _practicePower = -1;
        int _practiceTurn = -1;
        readonly List<SpriteRenderer> _practiceDots = new List<SpriteRenderer>();
        int _shotAim = -1;
        readonly List<float> _shownAims = new List<float>();
        readonly List<SpriteRenderer> _aimDots = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _boundDots = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _reachDots = new List<SpriteRenderer>();
        readonly List<(Vector2, float)> _reachLandings = new List<(Vector2, float)>();
        (int, int, int, int, int) _reachKey = (int.MinValue, 0, 0, 0, 0);
        readonly Dictionary<int, LastShot> _lastShots = new Dictionary<int, LastShot>();
        int _recordingTank = -1;
        readonly List<SpriteRenderer> _lastDots = new List<SpriteRenderer>();
        readonly List<SpriteRenderer> _lastDotRims = new List<SpriteRenderer>();
        int _shotsFocus = -1;
        int _deathFocus = -1;
        float _deathFocusUntil = -1f;
        readonly List<(float from, Vector3 world)> _choirs = new List<(float, Vector3)>();
        float _ctrlScrollAt = -10f;
        int _windSeenTurn = -1;
        int _windLastStrength = -1;
        float _windChangedUntil = -1f;
        readonly Dictionary<int, SpriteRenderer> _crateViews = new Dictionary<int, SpriteRenderer>();
        readonly List<(SpriteRenderer view, Sprite[] frames, float at)> _cratePickups = new List<(SpriteRenderer, Sprite[], float)>();
        readonly HashSet<int> _landedCrates = new HashSet<int>();
        readonly List<EdgeLabel> _edgeLabels = new List<EdgeLabel>();
        Vector2 _panelAt = new Vector2(-1f, -1f);
        (int, float) _delayExplain = (-1, -10f);
        float _ghostX = -1f;
        readonly Dictionary<int, AvatarLook> _looks = new Dictionary<int, AvatarLook>();
        float _minimapBottom = 142f;
        readonly ShotTitles _titles = new ShotTitles();
        public readonly List<string> Titles = new List<string>();
        public readonly List<string> Feats = new List<string>();
        readonly Queue<string> _featBanners = new Queue<string>();
        float _featShownAt = -100f;
        int _chatterTurn = -1;
        readonly HashSet<int> _friendlyFireAnswered = new HashSet<int>();
        int _friendlyFireTurn = -1;
        int _waveDeathsWave = -1;
        public HashSet<string> FeatsOwned { get; set; } = new HashSet<string>();
        readonly Dictionary<int, (string id, float expiresAt)> _emotes = new Dictionary<int, (string, float)>();
        float _lastEmoteAt = -10f;
        readonly Dictionary<int, SignView> _signs = new Dictionary<int, SignView>();
        float _lastSignAt = -120f;
        readonly Dictionary<int, int> _signShows = new Dictionary<int, int>();
        readonly Dictionary<int, float> _labelHeight = new Dictionary<int, float>();
        int _chimeTurn = -1;
        public int LocalMatchesPlayed { get; set; } = 99;
        float _windChangedAt = -10f;
        int _lastWindStrength = -1;
        float _panelCenterX = -1f;
        (SpecialKind, float) _lastSpecialBanner = (default(SpecialKind), -10f);
        /// <summary>
        /// Filled by DrawFloaters with the pill boxes placed so far in the current call.
        /// </summary>
        readonly List<Rect> _calloutRects = new List<Rect>();

        /// <summary>
        /// Holds both a full and a compact measurement for one label. H, L and R read whichever set
        /// Compact selects, so flipping Compact changes the label's footprint without measuring it
        /// again.
        /// </summary>
        sealed class LabelSlot
        {
            public int Index;
            public float Ax;
            public float Ay;
            public float RawY;
            public float FullH;
            public float CompactH;
            public float FullL;
            public float FullR;
            public float CompactL;
            public float CompactR;
            public bool Compact;
            public bool Featured;
            public float X;
            public float Bottom;
            public float DrawX;
            public float DrawBottom;
            public float H => Compact ? CompactH : FullH;
            public float L => Compact ? CompactL : FullL;
            public float R => Compact ? CompactR : FullR;
        }

        /// <summary>
        /// Impact is nullable, so a shot can be stored with its aim, power and path even when no
        /// impact point exists.
        /// </summary>
        sealed class LastShot
        {
            public Vector2? Impact;
            public int Aim;
            public int Power;
            public readonly List<Vector2> Path = new List<Vector2>();
        }

        sealed class EdgeLabel
        {
            public TankTyrant.Sim.Match.TankState Tank;
            public string Kind;
            public string Label;
            public Vector2 Pos;
            public Vector2 Dir;
            public Rect Pill;

            /// <summary>
            /// Returns the smallest rectangle that covers both the pill and a square of side size
            /// centred on Pos.
            /// </summary>
            public Rect Box(float size)
            {
                return Rect.MinMaxRect(Mathf.Min(Pill.xMin, Pos.x - size / 2f), Mathf.Min(Pill.yMin, Pos.y - size / 2f),
                    Mathf.Max(Pill.xMax, Pos.x + size / 2f), Mathf.Max(Pill.yMax, Pos.y + size / 2f));
            }

            /// <summary>
            /// Moves Pos and Pill by the same offset, so the rectangle returned by Box moves with
            /// them and keeps its shape.
            /// </summary>
            public void Move(float dx, float dy)
            {
                Pos += new Vector2(dx, dy);
                Pill = new Rect(Pill.x + dx, Pill.y + dy, Pill.width, Pill.height);
            }
        }

        struct LabelParts
        {
            public bool Name;
            public bool Rank;
            public bool Score;
            public bool Bar;
            public bool Side;
            public string Text;
            public string Clan;
            public float NameW;
            public float RowW;
        }

        enum OneFinger
        {
            None = 0,
            Waiting = 1,
            Panning = 2,
            Ui = 3,
        }

        enum PadWheel
        {
            None = 0,
            Abilities = 1,
            Emotes = 2,
        }
    }
}
