using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using TankTyrant.Sim;
using TankTyrant.Sim.Stats;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        private string _cardId;
        private string _cardName;
        private string _cardError;
        private GameServer.PlayerCard _card;

        private void OnLinkRedeemed(string error)
        {
            _linkAsking = false;
            // Only a call with a null error closes the link panel; any error keeps it open and
            // shows a message instead.
            if (error == null) _linkOpen = false;
            _linkMessage = error == null ? null
                : "<color=" + Palette.Bad("#FF8A6A") + ">" + T(error == "offline" ? "transfer.offline" : "link.unknown") + "</color>";
        }

        /// <summary>
        /// Reads the token count at index level; the index must be within the profile's token array.
        /// </summary>
        private bool HasTokens(int level) { return _profile.Tokens[level] > 0; }


        // -------------------------------------------------------------------------------------

        /// <summary>
        /// The player-card window: the same panel frame as everything else, mode ranks with their
        /// numbers under the badge, the tank classes, the last matches.
        ///
        /// Escape or a click outside closes it.
        /// </summary>
        public void DrawPlayerCard(float w, float h)
        {
            // A null id means no card is open; the window draws nothing at all, not even the
            // dimming fill.
            if (_cardId == null) return;

            Event e = Event.current;
            // A fixed 660 by 600 window centred on the screen; the outside-click test below uses
            // this same rect.
            Rect win = new Rect(w / 2f - 330f, h / 2f - 300f, 660f, 600f);

            // The close check runs before anything is drawn, so the Escape or outside click is
            // consumed with e.Use() and never reaches the menu underneath in the same event.
            if ((e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
                || (e.type == EventType.MouseDown && !win.Contains(e.mousePosition)))
            {
                ClosePlayerCard();
                e.Use();
                return;
            }
            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.030f, 0.020f, 0.050f, 0.60f));

            // 1.1.4: a plate, not a dialog box.
            Rect plate = UiKit.Panel(win, _card?.name ?? _cardName);
            // Returning right after closing stops the rest of the card from being drawn with state
            // that was just cleared.
            if (UiKit.Button(new Rect(win.xMax - 44f, win.y + 12f, 30f, 28f), "×", UiKit.Kind.Plate, null, 14)) { ClosePlayerCard(); return; }

            float x0 = plate.x + 4, y = plate.y, cw = plate.width - 8;

            // Until the card arrives the window shows only a status line: loading while there is
            // no error, "unknown player" for player_unknown, and the offline text for any other
            // error.
            if (_card == null)
            {
                TextFit.Label(new Rect(x0, y + 40, cw, 30), "<color=#A8AEC2>"
                    + T(_cardError == null ? "social.loading" : _cardError == "player_unknown" ? "card.unknown" : "board.offline") + "</color>",
                    NeonGui.Centered(NeonGui.Small));
                return;
            }

            GameServer.PlayerCard c = _card;

            // -- identity + presence --------------------------------------------------
            string who =
                (string.IsNullOrEmpty(c.clanTag) ? "" : "<color=#FFD24A>[" + c.clanTag + "]</color> " + c.clanName + "   ")
                + (c.pilotNumber > 0 ? "<color=#AAB>" + T("card.pilot_number", c.pilotNumber.ToString("0000")) + "</color>" : "");
            TextFit.Label(new Rect(x0, y, cw, 24), who, NeonGui.Label);
            y += 26;

            (string text, Color dot) pres = c.status == "match" ? (T("card.in_match"), new Color(1f, .69f, .36f))
                : c.status == "online" ? (T("card.online"), Palette.Online)
                : c.status == "offline" ? (T("card.offline"), new Color(.5f, .5f, .55f)) : ("", Color.clear);
            // An unrecognised status gives empty text, so neither the dot nor the last-played line
            // is drawn; the vertical space is still reserved below.
            if (pres.text != "")
            {
                NeonGui.Fill(new Rect(x0, y + 7, 10, 10), pres.dot);
                string when = When(c.lastPlayed);
                TextFit.Label(new Rect(x0 + 16, y, cw - 16, 24), pres.text + (when != "" ? "   <color=#AAB>" + T("card.last_played", when) + "</color>" : ""), NeonGui.Small);
            }
            y += 32;

            // -- the three board ladders, with the progress UNDER the badge (1.9) -----
            (RankMode mode, int vCap, int matches, string key)[] boards =
            {
                (RankMode.PvE, c.pve, c.pveMatches, "board.mode.pve"),
                (RankMode.PvP, c.pvp, c.pvpMatches, "board.mode.pvp"),
                (RankMode.Ranked, c.ranked, c.rankedMatches, "board.mode.ranked")
            };
            // Each ladder column is a third of the content width, less an 8-pixel gap on its
            // right.
            float colW = cw / 3f;
            for (int i = 0; i < boards.Length; i++)
            {
                var (mode, v, matches, modeKey) = boards[i];
                Rect col = new Rect(x0 + i * colW, y, colW - 8, 74);
                UiKit.Inset(col);                                    // the recess now shows the modes apart
                int tier = RankedRanks.RankOf(v);
                RankBadge.Draw(new Rect(col.x + 8, col.y + 10, SlotStep, SlotStep), tier, mode, still: true);

                TextFit.Label(new Rect(col.x + 70, col.y + 6, col.width - 74, 20), "<color=#AAB>" + T(modeKey) + "</color>", NeonGui.Small);
                // With no matches played in a mode the rank name is replaced by a dash and the
                // number line is left blank, even though a badge is still drawn for the tier.
                UiKit.Text(new Rect(col.x + 70, col.y + 24, col.width - 74, 26), matches > 0 ? T(RankedRanks.NameKey(tier)) : "–",
                    18, TextAnchor.MiddleLeft, Color.white);
                TextFit.Label(new Rect(col.x + 70, col.y + 48, col.width - 74, 20),
                    matches > 0 ? $"{v:N0} · {T("card.matches", matches.ToString("N0"))}" : "", NeonGui.Small);
            }
            y += 86;

            // -- record ----------------------------------------------------------------
            int pct = c.matches > 0 ? Mathf.RoundToInt(100f * c.wins / c.matches) : 0;
            string style = c.style switch
            {
                0 => "board.style_gamer",
                1 => "board.style_casual",
                2 => "board.style_blast",
                _ => null
            };
            string gear = c.tankScore > 0 ? $"   <color=#AAB>·</color> <color=#FFD24A>{T("hub.gear_score")} {c.tankScore}</color>" : "";
            TextFit.Label(new Rect(x0, y, cw, 24), T("card.record", c.matches.ToString("N0"), c.wins.ToString("N0"), pct)
                + (style != null ? "   <color=#AAB>· " + T(style) + "</color>" : "") + gear, NeonGui.Label);
            y += 34;

            // -- class ranks: class logo and class level --------------------------------
            TextFit.Label(new Rect(x0, y, cw, 22), "<b>" + T("card.classes") + "</b>", NeonGui.Label);
            y += 26;
            if (c.classes == null || c.classes.Count == 0)
                TextFit.Label(new Rect(x0, y, cw, 40), "<color=#A8AEC2>" + T("card.no_classes") + "</color>", NeonGui.Small);
            else
                for (int i = 0; i < Mathf.Min(c.classes.Count, 6); i++)
                {
                    var t = c.classes[i];
                    TankDefinition def = TankCatalog.Get(t.id);
                    if (def == null) continue;
                    float cwid = cw / 6f;
                    Rect slot = new Rect(x0 + i * cwid, y, cwid - 6, 64);
                    ClassLogo.DrawRimmed(new Rect(slot.x + (slot.width - 40) / 2f, slot.y, 40, 40), t.id, ClassXp.Milestone(t.xp));
                    int full = ClassXp.Shown(t.xp);
                    TextFit.Label(new Rect(slot.x, slot.y + 42, slot.width, 20),
                        TankName(def) + (full > 0 ? $" <color=#FFD24A>{full}</color>" : ""),
                        NeonGui.Centered(NeonGui.Small));
                }
            // The class row always advances by 74, whether it showed classes or only the empty
            // note.
            y += 74;

            // -- last matches --------------------------------------------------------
            TextFit.Label(new Rect(x0, y, cw, 22), "<b>" + T("card.last_matches") + "</b>", NeonGui.Label);
            y += 26;
            if (c.last == null || c.last.Count == 0)
                TextFit.Label(new Rect(x0, y, cw, 24), "<color=#A8AEC2>" + T("card.no_matches") + "</color>", NeonGui.Small);
            else
                for (int i = 0; i < c.last.Count && y + 24 <= plate.yMax; i++, y += 26)
                {
                    GameServer.CardMatch m = c.last[i];
                    Rect row = new Rect(x0, y, cw, 24);
                    // Alternating row shades (0.03, then 0.06) keep long rows apart.
                    NeonGui.Fill(row, new Color(1, 1, 1, i % 2 == 0 ? .03f : .06f));
                    UiKit.Text(new Rect(row.x + 8, row.y, 110, row.height), T(m.won ? "card.won" : "card.lost"), 15, TextAnchor.MiddleLeft,
                        m.won ? Palette.Online : Palette.BadColor(new Color(1f, .40f, .35f)));      // 1.9.9: read as well as tinted
                    TextFit.Label(new Rect(row.x + 120, row.y, 140, row.height), "<color=#AAB>" +
                        T(m.online ? "card.vs_players" : "card.vs_bots") + "</color>", NeonGui.Small);
                    TextFit.Label(new Rect(row.x + 260, row.y, 220, row.height), T("card.damage", m.damage.ToString("N0"))
                        + (m.healing > 0 ? "  ·  " + T("card.healing", m.healing.ToString("N0")) : ""), NeonGui.Small);
                    TextFit.Label(new Rect(row.xMax - 130, row.y, 122, row.height), "<color=#AAB>" + When(m.at) + "</color>",
                        new GUIStyle(NeonGui.Small) { alignment = TextAnchor.MiddleRight });
                }
        }

        private static string When(string iso)
        {
            // An empty or unparsable timestamp yields "", which callers treat as "nothing to
            // show"; RoundtripKind keeps a trailing Z or offset so ToLocalTime converts from UTC
            // instead of treating the time as already local.
            return string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t)
                ? "" : t.ToLocalTime().ToString("dd-MM HH:mm");
        }

        /// <summary>The shop's colour swatches. Fixed values, no formula, so they always read the same.</summary>
        private static readonly int[] FlagPalette =
        {
            0xC8102E, 0xFF5A36, 0xFF9F1C, 0xFFD700, 0xF2E8C9, 0xFFFFFF,
            0x9BE15D, 0x2E9E44, 0x0B5D3B, 0x2EC4B6, 0x00B4FF, 0x1E3A8A,
            0x0A1931, 0x6A4C93, 0xB565D9, 0xFF6FB5, 0x8B4513, 0x5C5C5C,
            0x1A1A1A, 0xC0C0C0
        };

        /// <summary>
        /// Draws a recessed tile with a small label above a large value, with the delta text
        /// following the value on the same line.
        /// </summary>
        internal static void StatTile(Rect t, string label, string value, string delta)
        {
            UiKit.Inset(t);
            UiKit.Text(new Rect(t.x + 10, t.y + 4, t.width - 20, 16), label, 12, TextAnchor.MiddleLeft, UiKit.Soft, 0f, UiKit.Body);
            TextFit.Label(new Rect(t.x + 10, t.y + 20, t.width - 20, 26), "<size=20><b>" + value + "</b></size>  " + delta, NeonGui.Label);
        }

        private sealed class SetPiece
        {
            public string Slot;
            public string Id;
            public string Rarity;
            public int Price;
            public int Color;
            /// <summary>
            /// These three slots count as decorations; any other slot value does not.
            /// </summary>
            public bool Decoration => Slot == "vlag" || Slot == "sticker" || Slot == "div";
        }

        private sealed class LookEntry
        {
            public string Slot, Id, Name, Rarity, Key;
            public ChibiCatalog.Item Item;
            public int Price;
            public int Color;
            public Texture2D Picture;   // for looks whose picture is not an avatar PNG (divers)
            public bool Pet;
            public ShotFxArt.Fx Fx;     // a projectile look, worn on firing
            public int FxKind;
        }

        private static readonly string[] BoardModes = { "pve", "pvp", "ranked" };

        private sealed class Flow
        {
            private readonly float _x0, _maxX;
            public float X;
            public float Y;
            public const float Height = 30;
            public Flow(Rect area) { _x0 = X = area.x; _maxX = area.xMax; Y = area.y; }

            /// <summary>Next cell, wrapping to a fresh row when the pictures run off the edge.</summary>
            public Rect Next(float width)
            {
                // Wraps only when the cell would overrun and the row already holds something, so a
                // cell wider than the area still goes on its own row instead of looping.
                if (X + width > _maxX && X > _x0) { X = _x0; Y += 34; }
                Rect r = new Rect(X, Y, width, Height);
                // The 6-pixel gap is added after each cell; rows advance by 34, leaving 4 pixels
                // above the 30-pixel cell height.
                X += width + 6;
                return r;
            }

            /// <summary>Start a fresh row, with a little more room above it.</summary>
            public void Break() { X = _x0; Y += 36; }
        }
        private static readonly System.Collections.Generic.HashSet<string> GroupStarts =
            new System.Collections.Generic.HashSet<string> { "garage", "medals", "clan" };
        public static readonly string[] Pages = { "hub", "garage", "shop", "medals", "ranks", "leaderboard", "clan" };
        public static readonly bool ClansLocked = false;
        private static readonly string[] NoobPages = { "hub", "shop" };

        /// <summary>A half-made avatar cannot be sent off: only a head and an eye pair count.</summary>
        private static readonly string[] CreateSlots = { "huid", "haar", "ogen" };
        /// <summary>One shared held-up panel for summon and compensate.</summary>
        private sealed class PendingLook
        {
            public string Name;
            public string Price;
            public long Tyrium;
            public Action<Rect> Picture;
            public Func<bool> Buy;
            public Action After;
        }
        private static readonly Dictionary<string, Texture2D> LanguageFlags = new Dictionary<string, Texture2D>();

        private static readonly Dictionary<int, GUIStyle> TyriumButtons = new Dictionary<int, GUIStyle>();

        /// <summary>The tanklopedia's orange — the supply crate's full bar — for specialty lines and the left card's message.</summary>
        internal static readonly Color SpecialtyOrange = new Color(1f, 0.702f, 0.278f);

        /// <summary>The categories the look screen can hold — in order.</summary>
        private static readonly string[] LookKindKeys =
        {
            "look.flags", "look.stickers", "look.deck", "look.pets",
            "look.paint", "look.effects", "look.boosters"
        };

        /// <summary>The effect kinds in the order their categories are walked in.</summary>
        private static readonly int[] FxKindOrder = { 4, 3, 2, 0, 1 };
        public static readonly string[] FxKindKeys = { "look.fx_trail", "look.fx_impact",
                                                       "look.fx_kill", "look.fx_projectile", "look.fx_sign" };

        /// <summary>1.6: buying returns one of these, and the label says which it was — so "not linked"
        /// no longer passes for "not enough money".</summary>
        private static readonly string[] BuyErrors =
        {
            "purchases_off", "purchase_failed", "offline", "steam_not_linked", "steam_currency", "purchase_limit"
        };

        private static readonly Color RankSetRed = new Color(1f, 0.16f, 0.16f);

        /// <summary>The Tyrium crystal's colour, for prices and the gate.</summary>
        private static readonly Color TyriumPurple = new Color(0.80f, 0.66f, 1f);


        private static readonly string[] Rarities = {
            "gewoon", "zeldzaam", "episch", "legendarisch"
        };

        private static readonly string[] ClassOrder = { "bulwark", "hammer", "viper", "hawk", "rattle", "tempest", "mole", "anchor" };
        // A glasses colour between cyan and plain white: the named blues were
        // saturated enough to glow, which reads as cool in a mockup and like
        // cheap UI here. #73d9ff is the same hue at roughly 60% lightness.
        private static readonly Color GlassesBlue = new Color(0.45f, 0.85f, 1f);
        private static readonly Color HeartPink = new Color(1f, 0.33f, 0.52f);
        private static readonly Dictionary<string, Texture2D> MedalIcons = new Dictionary<string, Texture2D>();

        /// <summary>Column indexes that may wrap. Everything else stays exact.</summary>
        private static readonly HashSet<int> CompactRankColumns = new HashSet<int>();
    }
}
