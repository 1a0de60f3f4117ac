/*
 * Draws the bottom action panel of a match for the local tank, then supplies the tooltip, clock,
 * medal-popup and badge helpers that the panel and the effects layer call. The panel method lays
 * out everything from a single horizontal origin (`gearX`): the aim readout and skip slot on the
 * left, then the power bar, the move bar, and a row of eight slots. The slots are three shots, two
 * consumable items and three abilities, and clicks on them feed back into `_shot`, `SelectItem`
 * and `ChooseAbility`. Textures are loaded lazily and cached in static fields (`_clock`,
 * `_badgeFrames`, `_badgeArt`), keyed by graphics quality tier where art differs. Drawing calls
 * that only matter on Repaint are guarded by `Event.current.type`, while hover and click handling
 * run on every IMGUI event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Tanks;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class MatchController : MonoBehaviour
    {
        private void DrawBottomPanelUnscaled(float w, float h)
        {
            int slotCount = 8;
            // With 8 slots this is 8·58 + 7·8 + 58 + 16 = 594 px, which beats the 460 minimum, so
            // the panel is 594 + 32 = 626 px wide.
            float slotsW = slotCount * 58f + (slotCount - 1) * 8f + 58f + 16f; // picks + slots + tank art
            float panelW = Mathf.Max(slotsW, 460f) + 32f;
            // The panel is centred on `_panelCenterX` when that is non-negative and on the screen
            // centre otherwise; its top sits at `h - BottomPanelHeight`, and it is drawn 146 px
            // tall.
            var panel = new Rect((_panelCenterX >= 0f ? _panelCenterX : w / 2f) - panelW / 2f, h - BottomPanelHeight, panelW, 146f);
            UiKit.Draw(panel, "panel");
            UiMarks.Mark("battle.actions", panel);
            TankState tank = _match.Tanks[_localTank];
            float rowY = panel.yMax - 58;
            // Centres the 594-px content block in the panel and shifts it 4 px left; with a 626-px
            // panel this puts `gearX` at `panel.x` + 12.
            float gearX = panel.x + (panel.width - slotsW) / 2f - 4f;
            float slotsX = gearX + 58f + 16f;
            // Despite its name this is an x coordinate: the right end of the slot row, `slotsX` +
            // 7·66 + 8, which is used as the power bar's right edge and the power number's centre.
            float slotsW2 = slotsX + (slotCount - 1) * 66f + 8f;
            float aimCx = gearX + 29f, powerCx = slotsW2 + 29f;
            _panelRectUnscaled = panel;

            // Aim angle.
            UiKit.Text(new Rect(aimCx - 45f, panel.y + 6f, 90f, 36f), $"{_localAim}°", 32, TextAnchor.MiddleCenter, UiKit.Gold, 1.6f);

            // The bar spans from the first slot to `slotsW2` − 8, which is 462 px wide under the
            // layout above.
            var barRect = new Rect(slotsX, panel.y + 12f, slotsW2 - 8f - slotsX, 26f);
            // Fill is `_power` / 100, and the colour slides from amber toward `UiKit.Red` by the
            // same fraction, so full power reads fully red.
            UiKit.Bar(barRect, _power / 100f, Color.Lerp(new Color32(255, 196, 80, 255), UiKit.Red, _power / 100f));
            // Power ticks every tenth, near the bottom of the bar.
            var barInner = new Rect(barRect.x + 3, barRect.y + 3, barRect.width - 6, barRect.height - 6);
            // The tick count is bounded by `MinGuidePower`, while each tick's position is still
            // computed in tenths of the inner width.
            for (int i = 1; i < MinGuidePower; i++) NeonGui.Fill(new Rect(barInner.x + barInner.width * i / 10f, barInner.yMax - 5, 1, 5), new Color(0, 0, 0, 0.35f));
            // Marker at last turn's power.
            if (_lastPower >= 0)
            {
                // Example: an inner width of 456 and `_lastPower` 50 put the marker 228 px in. A
                // 4-px outline is drawn first and a 2-px gold line over it.
                float lx = barInner.x + barInner.width * _lastPower / 100f;
                NeonGui.Fill(new Rect(lx - 2, barRect.y - 4, 4, barRect.height + 8), UiKit.Outline);
                NeonGui.Fill(new Rect(lx - 1, barRect.y - 3, 2, barRect.height + 6), Palette.Gold);
            }
            // Easy aim: a second marker at the power of this turn's practice shot.
            if (EasyAim && _practicePower >= 0 && _practiceTurn == _match.TurnNumber)
            {
                float px = barInner.x + barInner.width * _practicePower / 100f;
                NeonGui.Fill(new Rect(px - 2, barRect.y - 4, 4, barRect.height + 8), UiKit.Outline);
                NeonGui.Fill(new Rect(px - 1, barRect.y - 3, 2, barRect.height + 6), new Color(0.4f, 0.75f, 1f));
            }
            UiKit.Text(new Rect(powerCx - 40f, panel.y + 6f, 80f, 36f), Mathf.RoundToInt(_power).ToString(), 30, TextAnchor.MiddleCenter, Color.white, 1.6f);
            // The hint appears only while power is zero and not charging. The pad text names the
            // Fire button, and the touch and default texts are chosen by `TouchControls.On`.
            if (_power <= 0f && !_charging)
            {
                UiKit.Text(barRect, PadInput.UsingPad ? GameText.Get("hud.power_hint_pad", PadInput.Name(PadAction.Fire)) : GameText.Get(TouchControls.On ? "hud.power_hint_touch" : "hud.power_hint"), 14, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.75f), 1.2f, UiKit.Body);
            }
            HoverText.Request(barRect, GameText.Get("hud.power_tip"));

            // Move bar.
            float moved = FixConvert.ToFloat(tank.MovedThisTurn);
            // Fraction of move range left; for example, moved 3 of a range of 12 gives 0.75. When
            // it is not the local tank's turn, the bar shows full.
            float remaining = _match.IsTurnOf(_localTank) ? Mathf.Clamp01(1f - moved / Match.MoveRangeOf(tank)) : 1f;
            bool aimHelp = EasyAim;
            // In easy-aim mode the move bar is shortened by 190 px to make room for the 180-px
            // practice toggle plus a 10-px gap.
            var movePowerRect = new Rect(barRect.x, barRect.yMax + 6, aimHelp ? barRect.width - 190 : barRect.width, 10);
            if (aimHelp)
            {
                var practiceRect = new Rect(movePowerRect.xMax + 10, barRect.yMax + 4, 180, 24);
                UiMarks.Mark("battle.practice", practiceRect);
                UiKit.Draw(practiceRect, "card", PracticeShot ? new Color(0.45f, 1f, 0.55f) : new Color(0.9f, 0.9f, 0.95f));
                UiKit.Edge(practiceRect, PracticeShot ? new Color(0.55f, 1f, 0.6f) : new Color(0.55f, 0.55f, 0.6f));
                UiKit.Text(practiceRect, (PracticeShot ? "✓ " : "") + GameText.Get("noob.practice"), 14, TextAnchor.MiddleCenter,
                    PracticeShot ? Color.white : new Color(0.85f, 0.85f, 0.88f), 0f, UiKit.Body);
                // Clicking the card flips `PracticeShot`; the checkmark and the brighter colours
                // above reflect its current value.
                if (NavGui.Button(practiceRect, GUIContent.none, GUIStyle.none)) PracticeShot = !PracticeShot;
                HoverText.Request(practiceRect, GameText.Get("noob.practice_tip"));
            }
            UiKit.Bar(movePowerRect, remaining, UiKit.Green);
            UiKit.Text(new Rect(aimCx - 33f, movePowerRect.y - 3f, 66f, 16f), GameText.Get("hud.move"), 13, TextAnchor.MiddleCenter, UiKit.Green, 1f, UiKit.Body);
            HoverText.Request(movePowerRect, GameText.Get("hud.move_tip"));

            // Skip slot.
            bool canAct = (_match.Phase == MatchPhase.Aiming || AfterMyShot) && _match.IsTurnOf(_localTank);
            var x = gearX + 4f;
            float rowZY = rowY - LabelBarH;
            DrawSkipSlot(new Rect(x - 4, rowZY, 58f, 58f));
            // Tanks with the ids "starter" and "rattle" get no passive icon. Others load one by
            // their `IconClass`, and a failed load yields null, so the block below is skipped.
            Texture2D passive = tank.Definition.Id is "starter" or "rattle" ? null! : Resources.Load<Texture2D>("UI/Passives/passive_" + IconClass(tank.Definition.Id));
            if (passive != null)
            {
                // Places the passive icon to the left of the skip slot (`x` − 4 equals `gearX`),
                // with an 8-px gap.
                var r = new Rect(x - 4 - 46.4f - 8, rowZY + 5.8f, 46.4f, 46.4f);
                if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, passive, ScaleMode.ScaleToFit);
                HoverText.Request(r, $"<b>{GameText.Get("hud.passive")}</b>\n{GameText.Get($"passive.{tank.Definition.Id}")}");
            }
            x += 74;
            SpecialKind special = tank.Definition.Special.Effect;
            string[] icons = {
                "icon_s1_" + IconClass(tank.Definition.Id), "icon_s2_" + IconClass(tank.Definition.Id),
                special == SpecialKind.None ? "icon_sp_bigshell" : "icon_sp_" + special.ToString().ToLowerInvariant(),
                "repair", "teamrepair", "teleport", "dome", "aa" };
            string[] tips =
            {
                ShotTip(tank, ShotKind.Shot1), ShotTip(tank, ShotKind.Shot2), ShotTip(tank, ShotKind.Special),
                GameText.Get("hud.item.repair"), GameText.Get("hud.item.team"),
                GameText.Get("ability.teleport.tip"), GameText.Get("ability.dome.tip"), GameText.Get("ability.antiair.tip"),
            };
            for (int slot = 0; slot < slotCount; slot++)
            {
                // Slots are 66 px apart (58 wide, 8 gap); slots 5–7 get an extra 8 px so the
                // ability group stands apart from shots and items.
                var r = new Rect(x + slot * 66 + (slot >= 5 ? 8 : 0) - 4, rowZY, 58f, 58f);
                bool isItem = slot >= 3 && slot < 5;
                // Slots 0–2 are shots, 3–4 are consumable items (index 0 or 1), and 5–7 map to
                // ability values 0, 1 and 2 by cast.
                AbilityKind? ability = slot < 5 ? (AbilityKind?)null : (AbilityKind)(slot - 5);
                // In Mayhem, the item slots, every ability but Teleport, and a healing-wave
                // special slot are neither drawn nor clickable.
                if (Mayhem && ((ability != null && ability != AbilityKind.Teleport) || isItem || (slot == 2 && special == SpecialKind.HealingWave))) continue;
                int itemIndex = slot - 3;
                // Shots always exist. An item needs `canAct`, no item used this turn and a charge
                // left. An ability needs `CanUseAbility`, or for Teleport an active pick so it
                // stays live while choosing.
                bool exists = ability == null ? (!isItem || (canAct && !tank.UsedItemThisTurn && tank.Charges[itemIndex] > 0)) : CanUseAbility(ability.Value) || (ability == AbilityKind.Teleport && _teleportPicking);
                bool selected = ability == null ? (isItem ? _pendingItem == itemIndex : (int)_shot == slot) : (ability == AbilityKind.Teleport && _teleportPicking);
                bool hover = UiNav.Hover(r);
                UiKit.Draw(r, selected ? "small_primary" : hover && exists ? "small_hover" : "small", exists ? null : new Color(0.6f, 0.6f, 0.65f, 1f));
                // The empty branch leaves unusable slots, autoplay and other players' turns
                // without the animated outline. Items, Dome and AntiAir keep it after the shot;
                // other slots keep it only while aiming.
                if (!exists || _autoplay || !_match.IsTurnOf(_localTank)) { }
                else if ((_match.Phase == MatchPhase.Aiming || (AfterMyShot && (isItem || ability is AbilityKind.Dome or AbilityKind.AntiAir))))
                    LightSnake(r, _time, Color.white);
                // Remaining uses: 1 if the ability is unused plus 1 if `FreeTeleport` grants one,
                // so an unused Teleport with a free teleport shows 2.
                int uses = ability.HasValue ? (tank.HasUsed(ability.Value) ? 0 : 1) + (FreeTeleport(tank, ability.Value) ? 1 : 0) : 0;
                bool iconDim = (isItem && tank.Charges[itemIndex] <= 0) || (ability.HasValue && uses == 0);
                var glyph = BarIcon(icons[slot], iconDim);
                if (glyph != null && Event.current.type == EventType.Repaint)
                {
                    var prev = GUI.color;
                    // Usable and dimmed-glyph icons draw at full alpha because the glyph already
                    // shows the dimming; any other unusable icon is faded to 45%.
                    GUI.color = exists || iconDim ? Color.white : new Color(1f, 1f, 1f, 0.45f);
                    GUI.DrawTexture(new Rect(r.x + 7, r.y + 5, r.width - 14, r.height - 14), glyph, ScaleMode.ScaleToFit);
                    GUI.color = prev;
                }
                Prompts.Corner(r, SlotActions[slot], SlotPadButton(slot));
                if (isItem) UiKit.Text(new Rect(r.x, r.yMax - 20, r.width - 6, 16), tank.Charges[itemIndex].ToString(), 13, TextAnchor.LowerRight, tank.Charges[itemIndex] > 0 ? Color.white : UiKit.Red, 0f, UiKit.Heading);
                if (ability != null) UiKit.Text(new Rect(r.x, r.yMax - 20, r.width - 6, 16), uses.ToString(), 13, TextAnchor.LowerRight, uses == 0 ? UiKit.Red : Color.white, 0f, UiKit.Heading);
                // On stage: a tiny clock row above each shot slot shows how long that pick holds the turn.
                if (GameApp.Arcade && slot <= 2)
                {
                    // Example: base delay 2 and extra delays of 1 for both Shot2 and Special give
                    // delays 2, 3, 3. Shot1 then shows one clock, and Shot2 and Special show two
                    // each.
                    int clocks = Clocks(tank, (ShotKind)slot);
                    // Clocks are centred over the slot: the row starts `clocks` · 7 px left of
                    // centre.
                    for (int i = 0; i < clocks; i++) DrawClock(new Rect(r.center.x - clocks * 7f + i * LabelBarH, r.y - LabelClanH, 13, 13));
                    // In arcade mode, shot tooltips lead with the delay cost from `ShotDelay`,
                    // then the normal shot tip.
                    HoverText.Request(r, $"{GameText.Get("hud.delay_cost", ShotDelay(tank, (ShotKind)slot))}\n{tips[slot]}");
                }
                else HoverText.Request(r, tips[slot]);
                // The click is read even for unavailable slots but acts only when `exists` is
                // true. It dispatches by slot group: ability, then item, then shot.
                if (NavGui.Button(r, GUIContent.none, GUIStyle.none) && exists)
                {
                    if (ability != null) ChooseAbility(ability.Value);
                    else if (isItem) SelectItem((ConsumableKind)itemIndex);
                    else _shot = (ShotKind)slot;
                }
            }

        }

        /// <summary>What using this shot actually costs: its own delay plus the non-Shot1 penalty.</summary>
        private static int ShotDelay(TankState tank, ShotKind kind)
            => tank.Definition.BaseDelay + (kind == ShotKind.Shot1 ? 0 : tank.Definition.GetShot(kind).ExtraDelay);

        /// <summary>Clock count for a shot: its rank among the tank's distinct shot delays, starting at 1.</summary>
        private static int Clocks(TankState tank, ShotKind kind)
        {
            // Collects the three shots' delays, drops duplicates and sorts ascending. For example,
            // delays 2, 2 and 4 become [2, 4], giving Shot1 and Shot2 one clock and Special two.
            var kinds = new[] { ShotKind.Shot1, ShotKind.Shot2, ShotKind.Special }.Select(s => ShotDelay(tank, s))
                .Distinct().OrderBy(c => c).ToList();
            return 1 + kinds.IndexOf(ShotDelay(tank, kind));
        }

        /// <summary>A small analog clock: disc and two hands, generated once.</summary>
        private static void DrawClock(Rect r)
        {
            // Both building and drawing happen only on Repaint; the texture is built once into the
            // static `_clock` and reused afterwards.
            if (Event.current.type != EventType.Repaint) return;
            if (_clock == null)
            {
                _clock = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear, name = "Clock"
                };
                // A centre of 15.5 lies between pixel centres, so the 32×32 disc is symmetric.
                var dark = new Color32(30, 22, 38, 255); const float c = 15.5f;
                var pixels = new Color32[32 * 32];
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // Radius bands: beyond 15.5 is transparent, 12.5–15.5 is a 3-px dark ring, and
                    // inside is white.
                    float dx = x - c, dy = y - c, rr = Mathf.Sqrt(dx * dx + dy * dy);
                    // Dark ring, white disc.
                    Color32 p = rr > 15.5f ? new Color32(0, 0, 0, 0)
                        : rr > 12.5f ? dark
                        : new Color32(255, 255, 255, 255);
                    // Two 4-px-wide hands: one covers pixel rows 16–25 upward from the centre
                    // (texture rows start at the bottom), and a shorter one covers columns 16–22
                    // to the right.
                    if (rr <= 12.5f && ((Mathf.Abs(dx) < 1.6f && dy > 0 && dy < 10) ||
                        (Mathf.Abs(dy) < 1.6f && dx > 0 && dx < 7))) p = dark; // the two hands
                    pixels[y * 32 + x] = p;
                }
                _clock.SetPixels32(pixels);
                // No mipmaps are built, and the CPU-side pixel copy is released after upload.
                _clock.Apply(false, true);
            }
            GUI.DrawTexture(r, _clock, ScaleMode.ScaleToFit);
        }

        /// <summary>Full shot tooltip for gamers, the short one otherwise.</summary>
        private static string ShotTip(TankState tank, ShotKind kind) => GameApp.Gamer ? ShotTipFull(tank, kind) : ShotTipShort(tank, kind);

        /// <summary>Short shot tooltip: the shot's name and a one-line hint.</summary>
        private static string ShotTipShort(TankState tank, ShotKind kind)
        {
            ShotDefinition shot = tank.Definition.GetShot(kind);
            // For a special with an effect, the title is the effect's localized name with trailing
            // '!' and spaces and a leading '¡' stripped; other shots use the generic slot name.
            string flavour = kind == ShotKind.Special && shot.Effect != SpecialKind.None
                ? GameText.Get($"special.{shot.Effect.ToString().ToLowerInvariant()}").TrimEnd('!', ' ').TrimStart('¡')
                : GameText.Get(kind switch { ShotKind.Shot2 => "hud.shot2", ShotKind.Special => "hud.special", _ => "hud.shot1" });
            var head = flavour;
            // The one-line hint is chosen by slot kind only, not by the tank.
            return $"<b>{head}</b>\n{GameText.Get(kind switch { ShotKind.Shot2 => "tip.short.shot2", ShotKind.Special => "tip.short.special", _ => "tip.short.shot1" })}";
        }

        /// <summary>One action button, one tooltip: the shot's number and name first, then its numbers and the cost stated once.</summary>
        private static string ShotTipFull(TankState tank, ShotKind kind)
        {
            TankDefinition def = tank.Definition;
            ShotDefinition shot = def.GetShot(kind);
            // The slot's ordinal as shown on the bar: "1", "2" or "3".
            string round = kind == ShotKind.Shot1 ? "1" : kind == ShotKind.Shot2 ? "2" : "3";
            string flavour = kind == ShotKind.Special && shot.Effect != SpecialKind.None
                ? GameText.Get("hud.special") + ": " + GameText.Get($"special.{shot.Effect.ToString().ToLowerInvariant()}").TrimEnd('!', ' ').TrimStart('¡')
                : GameText.Get(kind switch { ShotKind.Shot2 => "hud.shot2", ShotKind.Special => "hud.special", _ => "hud.shot1" });
            var head = $"<b>{round} · {flavour}</b>\n";
            // The healing wave's per-target amounts are its number block (damage/radius/count are zero for it).
            if (shot.Effect == SpecialKind.HealingWave && kind == ShotKind.Special) head += GameText.Get("special.desc.healingwave");
            else
            {
            // The plural text variant is used when a shot fires more than one projectile; damage,
            // radius and count are passed in that order.
            head += GameText.Get(shot.Count > 1 ? "tip.shot_numbers_many" : "tip.shot_numbers", shot.Damage, shot.Radius, shot.Count);
            if (kind == ShotKind.Special && shot.Effect != SpecialKind.None) head += "\n" + GameText.Get("special.desc." + shot.Effect.ToString().ToLowerInvariant());
            if (shot.Trait != ShotTrait.None) head += "\n" + GameText.Get("tip.trait." + shot.Trait.ToString().ToLowerInvariant());
            if (shot.Zone is { } zone) head += "\n" + GameText.Get("tip.shot_zone", zone.Amount, zone.Turns);
            if (kind == ShotKind.Shot1) head += "\n" + GameText.Get("tip.shot1_fast");
            }
            // Shot1 never pays ExtraDelay, matching ShotDelay, so both the tooltip and the clock
            // row state the same cost.
            int delay = kind == ShotKind.Shot1 ? 0 : shot.ExtraDelay;
            // When there is extra delay, the line gives the total (base + extra) and the extra;
            // otherwise it gives just the base. The line is wrapped in a rich-text colour tag.
            head += "\n<color=#AAB>" + (delay > 0 ? GameText.Get("tip.shot_delay", def.BaseDelay + delay, delay) : GameText.Get("tip.shot_delay_plain", def.BaseDelay)) + "</color>";
            return head;
        }

        /// <summary>The medal popup: medal + tier + what it does, for whichever badge was hovered.</summary>
        private void DrawMedalTooltip()
        {
            // `_medalTooltip` holds the hovered badge's rect, id and tier; null means no badge is
            // hovered.
            if (_medalTooltip == null) return;
            var (rect, id, tier) = _medalTooltip.Value;
            MedalDefinition def = Medals.Get(id);
            // The 260×68 card is drawn 120 px left of and 74 px above the badge rect.
            var pos = new Rect(rect.x - 120f, rect.y - 74, 260, 68);
            UiKit.Card(pos, edge: Palette.Gold);
            TextFit.Label(new Rect(pos.x + 8, pos.y + 4, pos.width - 16, 20), $"<b>{GameText.Get($"medal.{id}.name")}</b> · <color={MetaScreens.TierHex(tier)}>{GameText.Get($"medal.tier.{tier}")}</color>", NeonGui.Label);
            TextFit.Label(new Rect(pos.x + 8, pos.y + 24, pos.width - 16, 18), GameText.Get($"medal.{id}.desc"), new GUIStyle(NeonGui.Small) { fontSize = 11 });
            // The bonus line is drawn only when `Medals.Get` returned a definition; the name and
            // description lines are drawn regardless.
            if (def != null) TextFit.Label(new Rect(pos.x + 8, pos.y + 44, pos.width - 16, 18), MetaScreens.MedalBonusText(def, tier), new GUIStyle(NeonGui.Small) { fontSize = 11 });
        }
        /// <summary>Plays a class stamp effect at <paramref name="at"/>, sized in tank widths.</summary>
        private void Stamp(string id, Vector2 at, float tankWidths)
            => _classFx?.Play(id, at, tankWidths * 24f, 170);

        /// <summary>Head position of <paramref name="tank"/>.</summary>
        private Vector2 Above(int tank) => (Vector2)_tankViews[tank].Position + new Vector2(0, 58f);

        // Animated badge frames, cached per quality tier.
        private static Texture2D[] BadgeFrames(string id)
        {
            bool hi = GraphicsQuality.AtLeast(GraphicsQuality.High);
            // The key is prefixed by quality tier, so switching quality loads and caches the other
            // set rather than reusing frames.
            string key = (hi ? "h:" : "l:") + id;
            if (_badgeFrames.TryGetValue(key, out var frames)) return frames;
            // "crit_badge" frames live under a separate root from the other badges.
            string root = id == "crit_badge" ? "Fx/Specials" : "Fx/Badges";
            var list = new List<Texture2D>();
            // Loads `frame_00` up to `frame_11`, stopping at the first missing frame, so the array
            // holds only the leading run of consecutive frames.
            for (int i = 0; i < 12; i++)
            {
                var f = Resources.Load<Texture2D>(hi ? $"{root}/{id}/frame_{i:00}" : $"{root}/laag/{id}/frame_{i:00}");
                if (f == null) break;
                list.Add(f);
            }
            // Even an empty result is cached, so a missing animation is not searched for again.
            return _badgeFrames[key] = list.ToArray();
        }

        private static Texture2D? BadgeArt(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool hi = GraphicsQuality.AtLeast(GraphicsQuality.High);
            // Lookup is keyed by tier and name; a null texture is cached as well and returned on
            // later calls without retrying.
            string key = (hi ? "h:" : "l:") + name;   // low tier ships its own icon set
            if (!_badgeArt.TryGetValue(key, out var t))
                _badgeArt[key] = t = Resources.Load<Texture2D>(hi ? "Fx/Badges/" + name : "Fx/Badges/laag/" + name)
                    ?? Resources.Load<Texture2D>("Fx/Badges/" + name); // fall back to the shared set
            return t;
        }

        /// <summary>One badge: the aim badge plays its frames; other badges pop in scale beside their word.</summary>
        private void DrawBadge(EffectsView.Floater f, float x, float y, int size)
        {
            // Text width is measured with the same style the word uses, plain for Aim and the
            // heading font otherwise, so the icon can be placed beside it.
            float textW = TextFit.Width(f.Text, UiKit.TextStyle(size, TextAnchor.MiddleCenter, f.Badge == BadgeKind.Aim ? null : UiKit.Heading));
            if (f.Badge == BadgeKind.Aim)
            {
                var fr = BadgeFrames("badge_aim");
                if (fr.Length == 0) return;
                bool hi = GraphicsQuality.AtLeast(GraphicsQuality.High);
                // Frame index advances at 30 fps on high quality and 15 fps otherwise, starting
                // 0.2 s in, and holds on the last frame. For example, age 0.1 on high gives (0.3 ·
                // 30) = frame 9.
                int idx = Mathf.Clamp((int)((f.Age + 0.2f) * (hi ? 30f : 15f)), 0, fr.Length - 1);
                // Width is the larger of `size` · 3.4 and 1.6 × the text width; height keeps a
                // 384:230 aspect.
                float size2 = Mathf.Max(size * 3.4f, textW * 1.6f), h = size2 * 230f / 384f;
                GUI.DrawTexture(new Rect(x - size2 / 2, y - h / 2, size2, h), fr[idx], ScaleMode.StretchToFill);
                return;
            }
            float iconSize = BadgeIconSize(f, size * 1.45f);
            // An icon size of 0 means no icon is wanted, and nothing is drawn.
            var icon = iconSize > 0 ? BadgeArt("icon_" + f.Icon) : null;
            if (icon == null) return;
            // Scale pop: 0.6 before the floater starts, then up to 1.18 by 0.12 s, then back to 1
            // by 0.22 s. For example, age 0.06 gives lerp(0.6, 1.18, 0.5) = 0.89.
            float pop = f.Age < 0f ? 0.6f : f.Age < 0.12f ? Mathf.Lerp(0.6f, 1.18f, f.Age / 0.12f)
                : f.Age < 0.22f ? Mathf.Lerp(1.18f, 1f, (f.Age - 0.12f) / 0.1f) : 1f;
            float shown = iconSize * pop;
            // Icon, a 0.4·`size` gap and the text are centred together on `x` with the icon on the
            // left; the `(iconSize − shown) / 2` term keeps a scaled icon centred in its square.
            GUI.DrawTexture(new Rect(x - (textW + size * 0.4f + iconSize) / 2 + (iconSize - shown) / 2, y - shown / 2, shown, shown), icon, ScaleMode.ScaleToFit);
        }

        private static float BadgeIconSize(EffectsView.Floater f, float height)
        {
            // Note badges and floaters without an icon name get size 0, which suppresses the icon
            // in `DrawBadge`.
            if (f.Badge == BadgeKind.Note || string.IsNullOrEmpty(f.Icon)) return 0;
            // With the height `DrawBadge` passes (`size` · 1.45), a size of 20 gives 29 · 1.15 =
            // 33.35 px for these three icons and 29 · 0.95 = 27.55 px for the rest.
            return f.Icon is "crit" or "cluster" or "power"
                ? height * 1.15f
                : height * .95f;
        }
    }
}
