/*
 * Draws the character-creation screen, the garage roster and the class tree with Unity's
 * immediate-mode GUI. Each method lays out, paints and handles clicks in one call, and keeps only
 * fields of the partial class between calls. DrawCreateCharacter draws a language-flag row and
 * then either the pilot-link view or a form: avatar preview, name, transfer code, look controls
 * and three play-style cards. Its start button saves the name, runs progress operations on the
 * profile, then calls Changed and the done callback. DrawTanks and DrawTree read the profile and
 * run ProgressOps only when a button or hold confirms. Tyrium prices share a per-size cached
 * button style and a balance check that can raise a popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MetaScreens
    {
        // ---- create character: name + avatar + player style --------------
        public void DrawCreateCharacter(float w, float h, Action done)
        {
            UiMenuArt.Backdrop(w, h, 0.5f, false);
            // The title starts after the 320 px pilot button at x 24 plus an 8 px gap. It ends
            // before the flag row, reckoned at 62 px per language plus margins. For example, with
            // w 1280 and five languages, titleRight is 1280 - 24 - 310 - 8 = 938 and titleX is
            // 352, so the title is 586 px wide.
            float titleX = 24 + 320 + 8, titleRight = w - 24 - LocalizationTable.Languages.Length * 62f - 8;
            var title = new Rect(titleX, GroupGap,
                                     Mathf.Max(200f, titleRight - titleX), 58f);
            if (title.width < 200f) title = new Rect(0f, GroupGap, w, 58f);
            TextFit.Label(title, T("create.title"), CreateTitleStyle);
            TextFit.Label(new Rect(0, 72, w, 26f), T("create.hint"), NeonGui.Centered(NeonGui.Small));
            var langs = LocalizationTable.Languages;
            const float langW = 52, langGap = 10;
            // Flags are right-aligned 24 px from the edge, with each slot taking langW plus
            // langGap, or 62 px.
            float langsX = w - 24 - langs.Length * (langW + langGap);
            for (int i = 0; i < langs.Length; i++)
            {
                // Language flags along the top right.
                var r = new Rect(langsX + i * (langW + langGap), 28, langW, 32);
                bool active = GameText.Language == langs[i];
                // A pending language is shown greyed out and cannot be picked, unless dev mode is
                // on.
                bool pending = LocalizationTable.IsPending(langs[i]) && !GameSettings.DevMode;
                bool hover = !pending && r.Contains(Event.current.mousePosition);
                var tex = LanguageFlag(langs[i]);
                // The texture is painted only on Repaint, but the hover test and button below
                // still run for every event, so clicks work while nothing is drawn.
                if (tex != null && Event.current.type == EventType.Repaint)
                {
                    var old = GUI.color;
                    // GUI.color tints the flag: pending flags are grey and translucent, idle ones
                    // are at 55% alpha, and active or hovered ones are opaque. The old color is
                    // restored right after the draw so later controls are not tinted.
                    GUI.color = pending ? new Color(.5f, .5f, .5f, .4f)
                                     : new Color(1, 1, 1, active || hover ? 1f : .55f);
                    // An active or hovered flag grows 3 px on every side around the same centre,
                    // instead of moving.
                    float grow = active || hover ? 3f : 0f;
                    GUI.DrawTexture(new Rect(r.x - grow, r.y - grow, r.width + grow * 2,
                        r.height + grow * 2), tex, ScaleMode.ScaleToFit, true);
                    GUI.color = old;
                }
                if (active)
                    NeonGui.Fill(new Rect(r.x + 6, r.yMax + 6, r.width - 12, 3),
                                 UiKit.Gold);
                // The tooltip is the language's native name, with a "later" note added only for
                // pending languages.
                HoverText.Request(r, LocalizationTable.NativeName(langs[i]) + (pending
                                     ? " · " + T("launcher.language_later") : ""));
                // An invisible button covers the flag; clicking the flag already in use, or a
                // pending one, plays no sound and changes nothing.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)
                    && !active && !pending)
                {
                    GameAudio.Play("klik", .5f);
                    GameText.SetLanguage(langs[i]);
                }
            }

            // The title, hint and flags above still draw in link mode; the early return skips the
            // whole form and the start button.
            if (_linkOpen)
            {
                DrawLinkPilot(w, h);
                return;
            }

            if (UiKit.Button(new Rect(24, 26, 320, 42),
                T("link.have_pilot_button"), UiKit.Kind.Plate, null, 16))
            {
                // The old link message is cleared, and cloud progress is requested as soon as the
                // link view opens.
                _linkOpen = true; _linkMessage = null;
                GameServer.AskCloudProgress();
            }

            bool phone = NeonGui.Phone;
            // On phones the preview takes 27% of the width. Elsewhere it is capped at 520 px or
            // 42%, whichever is smaller. In both cases it leaves 200 px below its top at y 120.
            var preview = new Rect(40, 120, phone ? w * .27f : Mathf.Min(520, w * .42f),
                                   h - 200);
            NeonGui.Fill(preview, new Color(1, 1, 1, .03f));
            ChibiPainter.Draw(new Rect(preview.x + 30, preview.y + 30,
                              preview.width - NavHeight, preview.height - NavHeight),
                              _profile.Avatar);

            float fx = preview.xMax + (phone ? 24f : 40f);
            // Labels sit at fx, and inputs sit 140 px (phone) or 170 px further right, so every
            // form row lines up.
            float fc = fx + (phone ? 140f : 170f);   // controls column
            float y = preview.y + 10;
            var formArea = new Rect(fx - 8, preview.y, w - fx - 8, h - preview.y - 80);
            if (phone)
            {
                // _createFormH is the content height measured on the previous Repaint. When it
                // exceeds the visible area, 16 px is kept for a scrollbar. Otherwise the scroll
                // offset is reset, so an old offset cannot hide the top of a form that now fits.
                bool bar = _createFormH > formArea.height;
                if (!bar) _createFormScroll = Vector2.zero;
                _createFormScroll = UiKit.BeginScroll(formArea, _createFormScroll,
                    new Rect(formArea.x, formArea.y,
                              formArea.width - (bar ? 16 : 0),
                              Mathf.Max(formArea.height, _createFormH)),
                    false, false, GUIStyle.none, bar ? GUI.skin.verticalScrollbar : GUIStyle.none);
            }
            // The field is seeded from the profile only while it is null. After that it keeps what
            // the player typed across frames.
            _nameEdit ??= _profile.PlayerName ?? "";
            TextFit.Label(new Rect(fx, y, 160, 30), T("pilot.name"), NeonGui.Label);
            _nameEdit = NavGui.TextField(new Rect(fc, y, 300, 32), _nameEdit, 24);
            if (_nameMessage != null) TextFit.Label(new Rect(fc, y + 34, 500, 24), _nameMessage, NeonGui.Small);
            // 66 px clears the 32 px field and the 24 px message line that may sit under it.
            y += 66;

            // Returning pilot: paste a transfer code; short codes are resolved by the
            // server first. Applying it overwrites this profile.
            TextFit.Label(new Rect(fx, y, 520, 24), "<size=14>" + T("transfer.field") + "</size>", NeonGui.Label);
            y += 28;
            _transferCode = NavGui.TextField(new Rect(fc, y, 220, 30), _transferCode ?? "", 600);
            // Apply stays disabled while a server lookup is out and until the trimmed code has at
            // least 8 characters. The text field above is not affected because it was drawn before
            // this line.
            GUI.enabled = !_transferAsking && (_transferCode ?? "").Trim().Length >= 8;
            if (UiKit.Button(new Rect(fc + 228, y, 110, 30), T("transfer.apply"), UiKit.Kind.Plate, null, 14))
            {
                // A non-null result means the input is a short code, which the server must expand.
                // Any other input is treated as the full code and applied directly.
                string shortCode = Platform.BrowserTransfer.ShortIn(_transferCode);
                if (shortCode != null)
                {
                    // The asking flag disables Apply until the callback runs, so a second lookup
                    // cannot start.
                    _transferAsking = true; _transferMessage = T("transfer.asking");
                    GameServer.FetchTransfer(shortCode, (longCode, error) =>
                    {
                        // The flag is cleared on both outcomes. An error of exactly "offline" gets
                        // its own message, and every other failure is shown as an unknown code.
                        _transferAsking = false;
                        if (longCode != null) ApplyTransfer(longCode);
                        else _transferMessage = "<color=" + Palette.Bad("#FF8A6A") + ">"
                            + T(error == "offline" ? "transfer.offline" : "transfer.unknown") + "</color>";
                    });
                }
                else ApplyTransfer(_transferCode);
            }
            // GUI.enabled is reset so the look controls and cards below are not greyed out.
            GUI.enabled = true;
            if (_transferMessage != null)
                TextFit.Label(new Rect(fc, y + 32, 500, 22), "<size=12>" + _transferMessage + "</size>", NeonGui.Small);
            y += 56;

            // DrawLookControls draws its rows from y and returns where the next row should start.
            y = DrawLookControls(fx, fc, y, w - 16);
            y += 14;

            TextFit.Label(new Rect(fx, y, 500, 28), T("create.play_style"), NeonGui.Label);
            y += 32;
            // Three cards and two 12 px gaps share the width right of fx, less 40 px, with each
            // card capped at 250 px. For example, with w 1280 and fx 600, cardW = min(250, (1280 -
            // 600 - 40 - 24) / 3) = 205.3.
            float wgap = 12, cardW = Mathf.Min(250f, (w - fx - 40 - wgap * 2) / 3f);
            // Card height follows the content: all three cards share the height of the
            // tallest bullet list.
            var kinds = 3;
            // 252 px is the smallest card height; the loop only raises it.
            float cardH = 252;
            for (int i = 0; i < kinds; i++)
            {
                // This measuring style uses 11 pt and a wrap width of cardW - 38, which matches
                // the bullet text column below.
                var meas = new GUIStyle(NeonGui.Small)
                {
                    fontSize = 11,
                    wordWrap = true
                };
                // A card's requirements are one localized string, with items split on '|'.
                var ns = T((i == 0 ? "create.noob" : i == 1 ? "create.casual" : "create.gamer") + "_needs").Split('|');
                // Each bullet row is at least 19 px, or its wrapped height plus 2 when that is
                // taller.
                float need = ns.Sum(nd => Mathf.Max(19f, meas.CalcHeight(new GUIContent(nd.Trim()), cardW - 38) + 2));
                // NOOB keeps extra room at the bottom for its audience note.
                cardH = Mathf.Max(cardH, 130 + need + 8 + (i == 0 ? 92 : 0));
            }
            // The height is rounded up so all cards share one whole-pixel height.
            cardH = Mathf.Ceil(cardH);
            for (int i = 0; i < kinds; i++)
            {
                bool noob = i == 0;
                // Card 0 (noob) and card 1 (casual) both count as the easy style; only card 2 sets
                // it to false. The noob card also sets _noobPick.
                bool style = i <= 1;
                var card = new Rect(fx + i * (cardW + wgap), y, cardW, cardH);
                // _casualPick is a nullable bool, so while it is null no card compares equal and
                // none is drawn as selected.
                bool on = _casualPick == style && _noobPick == noob;
                UiKit.Card(card, on);
                // The edge alpha swings between 0 and 0.7 following a sine of real time, so it
                // pulses even while the game is paused.
                if (_casualPick == null)
                    // Pulse until a play style has been picked.
                    UiKit.Edge(card, new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b,
                        .35f + .35f * Mathf.Sin(Time.realtimeSinceStartup * 4f)), false, false);
                string nk = noob ? "create.noob" : style ? "create.casual" : "create.gamer";
                UiKit.Text(new Rect(card.x + 12, card.y + 6, card.width - 24, 28), T(nk), 20,
                    TextAnchor.MiddleLeft, on ? UiKit.Gold : Color.white);
                var needStyle = new GUIStyle(NeonGui.Small)
                {
                    wordWrap = true,
                    fontSize = 13,
                    clipping = TextClipping.Clip
                };
                // The description font drops from 13 toward 10 until it fits the 72 px box. At 10
                // it stops, and any excess is clipped.
                while (needStyle.fontSize > 10
                    && needStyle.CalcHeight(new GUIContent(T(nk + "_text")), card.width - 24) > 72f)
                    needStyle.fontSize--;
                TextFit.Label(new Rect(card.x + 12, card.y + 34, card.width - 24, 72), T(nk + "_text"), needStyle);
                UiKit.Text(new Rect(card.x + 12, card.y + 108, card.width - 24, 20), T("create.required"), 14,
                    TextAnchor.MiddleLeft, UiKit.Gold, 0f, UiKit.Body);
                // NOOB: who this mode is for, pinned to the card bottom.
                if (noob)
                    TextFit.Label(new Rect(card.x + 12, card.yMax - 92, card.width - 24, 84),
                        "<color=#FFB05C>" + T("create.noob_for") + "</color>",
                        new GUIStyle(NeonGui.Small)
                        {
                            wordWrap = true,
                            fontSize = 13,
                            richText = true,
                            alignment = TextAnchor.LowerLeft
                        });
                var needs = T(nk + "_needs").Split('|');
                // reward is the height left for bullets, from card.y + 130 down to 8 px above the
                // bottom, less 92 px on the noob card. For example, with cardH 252 a non-noob card
                // gets 252 - 8 - 130 = 114 px.
                float reward = card.yMax - 8 - (card.y + 130)
                               - (noob ? 92 : 0);
                // Bullets start at PageSize and shrink, with overflow allowed, so text is never
                // cut mid-line.
                var needStyle2 = new GUIStyle(NeonGui.Small)
                {
                    fontSize = PageSize,
                    wordWrap = true,
                    clipping = TextClipping.Overflow
                };
                // Measure the real row height, not a guess, so the last bullets stay
                // inside the card border.
                float Height()
                {
                    float hAll = 0f;
                    foreach (var need2 in needs)
                        hAll += Mathf.Max(19f, needStyle2.CalcHeight(
                            new GUIContent(need2.Trim()), card.width - 38) + 2);
                    return hAll;
                }
                // Shrinking stops at 10 pt even if the rows still exceed reward.
                while (needStyle2.fontSize > 10 && Height() > reward)
                    needStyle2.fontSize--;
                float ny = card.y + 130;
                foreach (var need2 in needs)
                {
                    // Each row is measured again at the final font size, so its place matches the
                    // sum Height checked.
                    float nh = Mathf.Max(19f, needStyle2.CalcHeight(
                        new GUIContent(need2.Trim()), card.width - 38) + 2);
                    var bullet = new GUIStyle(needStyle2)
                    {
                        alignment = TextAnchor.UpperLeft,
                    };
                    // A 10 px bullet column at +16 is followed by the text at +26, which is
                    // card.width - 38 wide like the measuring width.
                    TextFit.Label(new Rect(card.x + 16, ny + 1, 10, nh), "•", bullet);
                    TextFit.Label(new Rect(card.x + 26, ny + 1, card.width - 38, nh),
                        need2.Trim(), bullet);
                    ny += nh;
                }
                // An invisible button covers the whole card after its contents, so a click
                // anywhere on the card picks that style.
                if (NavGui.Button(card, GUIContent.none, GUIStyle.none))
                {
                    _casualPick = style; _noobPick = noob; GameAudio.Play("klik", .5f);
                }
            }
            y += cardH + 10;
            if (phone)
            {
                // This closes the scroll view opened for phones above; both calls must stay under
                // the same phone condition.
                GUI.EndScrollView();
                // The height is stored only on Repaint, when the layout is final. The next frame
                // uses it to decide whether a scrollbar is needed.
                if (Event.current.type == EventType.Repaint) _createFormH = y - formArea.y;
            }

            // On phones the start button sits under the scroll area. Elsewhere it goes 20 px below
            // the cards or 60 px above the preview's bottom, whichever is lower.
            var go = phone ? new Rect(fx, formArea.yMax + 12, 320, 56)
                : new Rect(fx, Mathf.Max(y + 20, preview.yMax - 60), 320, 56);
            // Start needs no server call in flight, a trimmed name of at least 3 characters and a
            // chosen style.
            GUI.enabled = GameServer.Busy == 0 && _nameEdit.Trim().Length >= 3 && _casualPick != null;
            if (UiKit.Button(go, T("create.start"), UiKit.Kind.Primary, null, 26))
                SavePlayerName(_nameEdit.Trim(), ok =>
                {
                    // A failed save leaves the screen as it is; progress operations run only after
                    // the name is accepted.
                    if (!ok) return;
                    // SetEasyOp gets true for the noob and casual cards and false for gamer; only
                    // the noob card also runs start_noob.
                    ProgressOps.Run(_profile, ProgressOps.SetEasyOp(_casualPick == true));
                    if (_noobPick) ProgressOps.Run(_profile, ProgressOp.Of("start_noob"));
                    // Changed runs before done, so the updated profile is marked before the caller
                    // leaves this screen.
                    Changed(); done();
                });
            GUI.enabled = true;
            // The hint names the first missing requirement, checking the name before the style; a
            // busy server gets no hint.
            string midHint = _nameEdit.Trim().Length < 3 ? "create.need_name"
                           : _casualPick == null ? "create.need_style" : null;
            if (midHint != null)
                UiKit.Text(new Rect(go.xMax + 16, go.y, 420, go.height), T(midHint),
                    16, TextAnchor.MiddleLeft, UiKit.Gold);
        }

        /// <summary>
        /// A negative price means no further slot can be bought: the button shows the key's "_max"
        /// text and is disabled. The incoming GUI.enabled is restored afterwards.
        /// </summary>
        bool BuySlotButton(Rect r, string key, long price)
        {
            bool en = GUI.enabled;
            GUI.enabled = en && price >= 0;
            // Purple text is the convention for a Tyrium price tag.
            bool go = NavGui.Button(r, price < 0
                ? T(key + "_max") : "<color=#D2BFFF>" + T(key, price) + "</color>",
                TyriumButton(14));
            GUI.enabled = en;
            // Short-circuiting checks the balance only after a click. A price of 5 needs 5 × 10000
            // = 50000 units.
            return go && EnoughTyrium(price * 10000L);
        }

        // Rich-text small buttons for Tyrium prices, cached per font size.
        static GUIStyle TyriumButton(int size)
        {
            // Styles are cached by font size, so each size is built from SmallButton once and then
            // reused.
            if (!TyriumButtons.TryGetValue(size, out var st))
                TyriumButtons[size] = st = new GUIStyle(SmallButton)
                {
                    fontSize = size,
                    richText = true,
                };
            return st;
        }

        // Proactive popup when a purchase cannot be paid.
        bool EnoughTyrium(long units)
        {
            // On a shortfall the popup flag is set, unless onboarding still locks "open", in which
            // case it is set false; the result is false either way.
            if (Tyrium.Units(_profile) >= units) return true;
            TyriumPopupOpen = !Onboarding.IsLocked(_profile, "open");
            return false;
        }

        // ---- screens ----------------------------------------------------
        // Roster: owned tanks, a new recruit and extra tank slots.
        void DrawTanks(Rect area)
        {
            // The panel title shows the owned count against the slot limit, for example "(2/3)".
            Panel(area, $"{T("garage.tanks")} ({_profile.Tanks.Count}/{_profile.TankSlots})");
            float ty = area.y + 48;
            for (int i = 0; i < _profile.Tanks.Count; i++)
            {
                var owned = _profile.Tanks[i];
                var def = TankCatalog.Get(owned.TankId);
                bool sel = i == _profile.SelectedTank;
                // Each card is 96 px tall, and ty advances 104 px, leaving an 8 px gap.
                var r = new Rect(area.x + 12, ty, area.width - 24, 96);
                UiKit.Card(r, sel);
                ClassLogo.Draw(new Rect(r.x + 8, r.y + 7, 24, 24), owned.TankId, owned.Level);
                TextFit.Label(new Rect(r.x + 38, r.y + 4, r.width - 46, 30),
                    $"<b>{TankName(def)}</b>  <color={StatFormat.LevelColor(owned.Level)}>{T("garage.level", owned.Level)}</color>", NeonGui.Label);
                // A non-null role override from Economy replaces the catalog role.
                var role = Economy.RoleOverride(owned) ?? def.Role;
                // Line two: HP, role and specialization, shrunk to fit on one line.
                string branch = $" · {T("garage.direction", owned.Specialization >= 0 ? T("stat." + ((PrimaryStat)owned.Specialization).ToString()) : T("garage.basis"))}";
                string roleLine = $"HP {def.Hp} · {T("tank.role." + role)}{branch}";
                var info = new GUIStyle(NeonGui.Small) { wordWrap = false, clipping = TextClipping.Clip };
                // Line two is kept on one line by shrinking it from the Small size to as low as 10
                // pt until it fits in r.width - 20.
                while (info.fontSize > 10 && info.CalcSize(new GUIContent(roleLine)).x > r.width - 20)
                    info.fontSize--;
                TextFit.Label(new Rect(r.x + 10, r.y + 32, r.width - 20, 20), roleLine, info);
                var selRect = new Rect(r.x + 8, r.y + 58, 90, 30);
                // The select button is left out for the tank that is already selected.
                if (!sel && UiKit.Button(selRect, T("garage.select"), UiKit.Kind.Plate, null, 13))
                {
                    _profile.SelectedTank = i;
                    Changed();
                }
                // A recruit gets a button that selects it and switches to the tree tab, instead of
                // an upgrade.
                if (Economy.IsRecruit(owned))
                {
                    if (UiKit.Button(new Rect(r.x + 104, r.y + 58, r.width - 112, 30),
                        T("garage.choose_class"), UiKit.Kind.Plate, null, 13))
                    {
                        _profile.SelectedTank = i;
                        _treeTab = true; Changed();
                    }
                }
                else
                {
                    // A step price of 0 or less hides the upgrade button.
                    long step = Economy.ClassRankPrice(_profile, owned);
                    if (step > 0)
                    {
                        // The upgrade is disabled unless credits cover the price, and GUI.enabled
                        // is reset right after.
                        GUI.enabled = _profile.Credits >= step;
                        if (HoldConfirm.Button(new Rect(r.x + 104, r.y + 58, r.width - 112, 30),
                            T("garage.upgrade", ShortNumber(step)), UiKit.Kind.Plate, null, 13))
                        {
                            // The operation gets the tank's position in the list, found with
                            // IndexOf.
                            ProgressOps.Run(_profile, ProgressOps.TankRankOp(_profile.Tanks.IndexOf(owned)));
                            Changed();
                        }
                        GUI.enabled = true;
                    }
                }
                ty += 104;
            }
            var addBtn = new Rect(area.x + 12, ty, area.width - 24, 64);
            // A new recruit is offered only while a slot is free, at the catalog price of
            // "starter".
            if (_profile.Tanks.Count < _profile.TankSlots)
            {
                long recruitPrice = Economy.TankPrice("starter");
                GUI.enabled = _profile.Credits >= recruitPrice;
                if (HoldConfirm.Button(addBtn, T("garage.new_recruit", ShortNumber(recruitPrice)), UiKit.Kind.Plate, null, 15))
                {
                    ProgressOps.Run(_profile, ProgressOps.BuyTankOp("starter"));
                    Changed();
                }
                GUI.enabled = true;
                // With a recruit button shown, the extra-slot button moves 72 px further down.
                addBtn.y += 72;
            }
            // Extra tank slot, paid in Tyrium, shown when it fits the panel.
            if (addBtn.yMax <= area.yMax - 8)
            {
                long nextPrice = Tyrium.NextTankSlotPrice(_profile);
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && nextPrice >= 0;
                // A click only sets _slotAsk to "tank"; no Tyrium is spent in this method.
                if (NavGui.Button(addBtn, nextPrice >= 0
                    ? "<color=#D2BFFF>" + T("garage.extra_tank_place", nextPrice) + "</color>"
                    : T("tyrium.tank_slot_max"), TyriumButton(15)))
                    _slotAsk = "tank";
                GUI.enabled = enabled;
            }
        }

        // Tree tab: selected tank, 8-level chart grouped by class.
        void DrawTree(Rect area, OwnedTank tank)
        {
            var content = UiKit.Panel(area,
                $"{T("garage.tab_tree")} · {TankName(TankCatalog.Get(tank.TankId))}");
            TextFit.Label(new Rect(content.x, content.y, content.width, 20f),
                Economy.IsRecruit(tank) ? T("garage.recruit_hint")
                                       : T("garage.tree_hint"), NeonGui.Small);

            var classes = new List<string>(Economy.Classes);
            const float classW = 128f;
            const float headH = 56f;
            const float gap = 6f;
            const float infoH = 156f;
            const float barH = 12f;
            const float tabW = 118f;
            // Class columns start 128 px in. Adding one gap to the width lets each column drop a
            // trailing gap. For example, with 1000 px and 8 classes, colW = (1000 - 128 + 6) / 8 =
            // 109.75.
            float x0 = content.x + classW, colW = (content.xMax - x0 + gap) / classes.Count;
            float y0 = content.y + 28, gridTop = y0 + headH;
            // Eight rows share the height left between the grid top and the info strip and bar,
            // floored to whole pixels.
            float rowGap = Mathf.Floor((content.yMax - infoH - barH - gridTop + gap) / 8f);

            // Each of the four stat headers spans two class columns, 2s and 2s + 1.
            for (int s = 0; s < 4; s++)
            {
                var hdr = new Rect(x0 + s * 2 * colW, y0, colW * 2 - gap, 24);
                string stat = "stat." + ((PrimaryStat)s);
                UiKit.Text(hdr, T(stat).ToUpperInvariant(), 17, TextAnchor.MiddleCenter, UiKit.Gold, -1f);
                NeonGui.Fill(new Rect(hdr.x + 4, hdr.yMax + 1, hdr.width - 8, 2),
                             new Color(1, .82f, .29f, .35f));
            }
            for (int level = 1; level <= 8; level++)
            {
                // Rows are inverted, so level 8 is at the top and level 1 is in the bottom row.
                float rowY = gridTop + (8 - level) * rowGap;
                var lv = new Rect(content.x, rowY, tabW, rowGap - gap - GroupGap);
                UiKit.Text(lv, T("garage.level", level),
                    15, TextAnchor.LowerLeft,
                    HexColor(StatFormat.LevelColor(level)), 0f, UiKit.Body);
                var payLabel = new Rect(content.x, rowY + rowGap - gap - 20f,
                    tabW, GroupGap);
                // The label shows the tank multiplier minus 1000, divided by 10; for example, 1150
                // shows 15.
                TextFit.Label(payLabel, T("garage.tree_gear", (LoadoutCalculator.TankMultiplier(level) - 1000) / 10f),
                    NeonGui.Small);
            }

            string hover = null;
            for (int c = 0; c < classes.Count; c++)
            {
                string cls = classes[c];
                float cx = x0 + c * colW;
                // The hover area covers the class name and all eight rows of the column.
                var hitArea = new Rect(cx, y0 + 28, colW - gap, gridTop + 8 * rowGap - y0 - 28);
                bool classHover = UiNav.Hover(hitArea);
                if (classHover) hover = cls;
                bool own = cls == tank.TankId;

                // Logo and class name centered together over the column.
                float labelW = UiKit.TextStyle(15, TextAnchor.MiddleLeft, UiKit.Body).CalcSize(new GUIContent(TankName(TankCatalog.Get(cls)))).x;
                // The 24 px logo, a 4 px gap and the measured label are centered together in the
                // column.
                float unitX = cx + (colW - gap - (24 + 4 + labelW)) / 2;
                ClassLogo.Draw(new Rect(unitX, y0 + 29, 24, 24), cls);
                UiKit.Text(new Rect(unitX + 28, y0 + 30, labelW + 4, 22),
                           TankName(TankCatalog.Get(cls)), 15, TextAnchor.MiddleLeft,
                           own ? UiKit.Highlight : classHover ? Color.white
                                                             : UiKit.Muted, 0f, UiKit.Body);

                // Only levels 2 to 8 get per-class cells; level 1 is the shared starter plate
                // across all columns.
                for (int level = 2; level <= 8; level++)
                {
                    var cell = new Rect(cx, gridTop + (8 - level) * rowGap, colW - gap,
                                         rowGap - gap);
                    // allowed marks the tank's current level in its own class, and have marks the
                    // lower levels it has already passed.
                    bool allowed = own && level == tank.Level;
                    bool have = own && level < tank.Level;
                    var act = TreeAction(tank, cls, level);
                    // _treeCell is a nullable tuple; the pattern match fails while it is null.
                    bool selCell = _treeCell is ValueTuple<string, int> tc && tc.Item1 == cls && tc.Item2 == level;
                    bool cellHover = UiNav.Hover(cell);
                    // Cells with a state, a purchase action or a selection are drawn as cards; the
                    // rest are faint rounded fills.
                    if (allowed || have || act.Kind != null || selCell)
                    {
                        // Selected cell goes white; the current level stays highlighted.
                        UiKit.Card(cell, allowed || selCell,
                            allowed ? UiKit.Highlight : selCell ? (Color?)Color.white : null);
                        if (cellHover && !allowed && !selCell)
                            UiKit.Edge(cell, new Color(1, 1, 1, .45f), false, false);
                    }
                    else
                        UiKit.Round(cell, new Color(1, 1, 1, cellHover ? .07f : .035f));
                    // The logo square is at most 40 px, and 14 px shorter than the cell.
                    float lineH = Mathf.Min(cell.height - 14, 40);
                    var oldColor = GUI.color;
                    // Logos of levels not yet reached are drawn at 40% alpha, and the color is
                    // restored after.
                    GUI.color = new Color(1, 1, 1, have || allowed ? 1f : .4f);
                    ClassLogo.DrawRimmed(new Rect(cell.x + 7, cell.y + (cell.height - 2 - lineH) / 2, lineH, lineH),
                        cls, 0, level, have || allowed);
                    GUI.color = oldColor;
                    var txt = new Rect(cell.x + 8 + lineH + 4, cell.y, cell.width - lineH - 16, cell.height);
                    if (have)
                        UiKit.Text(txt, "✓", 16, TextAnchor.MiddleCenter, UiKit.Green, 0f, UiKit.Body);
                    else if (act.Kind != null)
                        UiKit.Text(txt, ShortNumber(act.Price) + " Cr", 13, TextAnchor.MiddleCenter,
                            _profile.Credits >= act.Price ? UiKit.Gold : UiKit.Muted, 0f, UiKit.Body);
                    // A click only records the class and level; the info panel below reads this
                    // choice.
                    if (NavGui.Button(cell, GUIContent.none, GUIStyle.none))
                        _treeCell = (cls, level);
                }
            }

            // Row 7 is level 1, spanning every class column except the final gap.
            var baseCell = new Rect(x0, gridTop + 7 * rowGap, classes.Count * colW - gap, rowGap - gap);
            bool starter = tank.TankId == "starter";
            // Hovering the base plate points the class info at "starter".
            if (UiNav.Hover(baseCell)) hover = "starter";
            UiKit.Card(baseCell, starter, starter ? UiKit.Highlight : (Color?)null);
            float logoSide = Mathf.Min(baseCell.height - GroupGap, 28f);
            ClassLogo.DrawRimmed(new Rect(baseCell.x + 8, baseCell.y + (baseCell.height - 2 - logoSide) / 2,
                logoSide, logoSide), "starter", 0, 1, true);
            // The recruit plate shows a check once the tank has moved past it.
            UiKit.Text(baseCell, starter ? TankName(TankCatalog.Get("starter")) : TankName(TankCatalog.Get("starter")) + "  ✓",
                14, TextAnchor.MiddleCenter, starter ? Color.white : UiKit.Green, 0f, UiKit.Body);

            // Bottom strip: class info on the left, tree bar on the right.
            var bottom = new Rect(content.x, content.yMax - infoH, content.width, infoH);
            // The info panel takes 58% of the strip and the bar takes 42%, with 6 px trimmed from
            // each side of the split.
            var infoArea = new Rect(bottom.x, bottom.y, bottom.width * .58f - 6, bottom.height);
            // Hovered class first, then the picked cell, then the tank's own class.
            DrawClassInfo(infoArea, hover ?? _treeCell?.Item1 ?? tank.TankId);
            var barArea = new Rect(bottom.x + bottom.width * .58f + 6,
                                   bottom.y, bottom.width * .42f - 6, bottom.height);
            DrawTreeBar(barArea, tank);
        }

        /// <summary>
        /// The "I already have a pilot" view of the pilot card: the pairing code from another device
        /// is typed here, and this device then signs in as that pilot and takes its cloud copy.
        /// </summary>
        void DrawLinkPilot(float w, float h)
        {
            // The 600 x 300 box is centered, but its top is never above y 110.
            var box = new Rect(w / 2f - 300f, Mathf.Max(110f, h / 2f - 150f), 600f, 300f);
            var inner = UiKit.Panel(box, T("link.have_pilot_button"), null);
            TextFit.Label(new Rect(inner.x, inner.y, inner.width, 60), T("link.pilot_hint"),
                new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 16, richText = true });
            float y = inner.y + 72;
            // A limit of 9 characters fits an 8-digit code with its dash.
            _linkCode = NavGui.TextField(new Rect(inner.x, y, 200, 34), _linkCode ?? "", 9);
            // The code is shown as "1234-5678" on the other device; the dash is optional here.
            string code = (_linkCode ?? "").Replace("-", "").Trim();
            // Join needs at least 8 characters once dashes are removed, and no request already in
            // flight.
            GUI.enabled = !_linkAsking && code.Length >= 8;
            if (UiKit.Button(new Rect(inner.x + 210, y, 160, 34), T("link.join"), UiKit.Kind.Primary, null, 15))
            {
                // _linkAsking keeps Join disabled while the request is out; nothing in this method
                // clears it.
                _linkAsking = true;
                _linkMessage = null;
                GameServer.LinkRedeem(_profile, code, OnLinkRedeemed);
            }
            GUI.enabled = true;
            if (_linkMessage != null)
                TextFit.Label(new Rect(inner.x, y + 40, inner.width, 24), _linkMessage, NeonGui.Small);
            // Back only closes the view; the typed code and any message are kept for the next time
            // it opens.
            if (UiKit.Button(new Rect(inner.x, box.yMax - 58, 160, 38), T("menu.back"), UiKit.Kind.Plate, null, 15))
                _linkOpen = false;
        }
    }
}
