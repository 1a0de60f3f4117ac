/*
 * Draws the whole settings panel as one Unity immediate-mode GUI pass, used both from the menus
 * and as an overlay during a battle. It builds the tab list, picks the page to draw, and wraps
 * most pages in a scroll view whose height comes from how far the page's content reached on the
 * previous pass. A small cursor object (Cx) carries the vertical position down each page while its
 * rows and headings are laid out. Choices live in fields between passes, such as the open tab,
 * pending resolution, key capture and confirmations. After an account deletion, ClearMainProfile
 * replaces the profile and its screens.
 */
using System;
using System.Linq;
using UnityEngine;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Sim;

namespace TankTyrant.Presentation.Game {
public sealed partial class GameApp : MonoBehaviour {
	#region Settings

	/// <summary>Height a section heading takes, and the line it is written on.</summary>
	const float HeadingClearance = 30f;
	/// <summary>A settings row: its 32-pixel controls and the gap below them (rows step by 48).</summary>
	const float DisplayRow = 32f;
	const float SettingsRowGap = 16f;
	/// <summary>Headings keep the small style's own size, since Section writes it into that shared style.</summary>
	const int HeadingSize = 14;

	/// <summary>
	/// Layout cursor shared by a page's rows: Y is where the next row or heading starts and grows
	/// as the page is drawn.
	/// </summary>
	sealed class Cx {
		public float Y;
		/// <summary>The label column, where each control's own label starts.</summary>
		public float LabelX;

		public void Section(string key) {
			// When Y is past HeadingClearance, a 24-pixel gap (32 + 16 - 24) is added before the
			// heading, so sections stand apart from the row above.
			if (Y > HeadingClearance) Y += DisplayRow + SettingsRowGap - 24;
			NeonGui.Small.fontSize = HeadingSize;
			// The heading is tinted with UiKit.Highlight through a rich-text color tag built from
			// its hex RGB.
			TextFit.Label(new Rect(LabelX, Y, 1000, 24), $"<color=#{ColorUtility.ToHtmlStringRGB(UiKit.Highlight)}>{GameText.Get(key)}</color>");
			// The heading's own 30 pixels are consumed, so the section's controls start right
			// under it.
			Y += HeadingClearance;
		}
	}

	/// <summary>
	/// w and h are the screen size; inMatch switches to the in-battle overlay, which hides the
	/// streamer, privacy and reset options and the style choice.
	/// </summary>
	void DrawSettingsPanel(float w, float h, bool inMatch) {
		var cx = new Cx();
		// In a match, a translucent dark fill lets the battle show through; in the menus the menu
		// backdrop is drawn instead.
		if (inMatch) NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.04f, 0.03f, 0.06f, 0.72f));
		else UiMenuArt.Backdrop(w, h, 0.5f, false);
		// The cap lets the backdrop show on wide screens.

		var r = new Rect(w / 2 - Mathf.Min(520, w / 2 - 20), 60, Mathf.Min(1040, w - 40), h - 120);
		// The panel is at most 1040 wide and centred with a 20-pixel margin: at w = 1920 it is
		// 1040 wide at x = 440, at w = 800 it is 760 wide at x = 20.
		UiKit.Draw(r, "panel");
		UiKit.Text(new Rect(r.x, r.y + 14, r.width, 40), GameText.Get("settings.title"), 30, TextAnchor.MiddleCenter, UiKit.Gold);
		// These five tabs always hold indices 0 to 4; the optional tabs are appended after them.
		string[] tabs = { "settings.tab.display", "settings.tab.sound", "settings.tab.controls",
						  "settings.tab.battle", "settings.tab.general" };
		// Out of a match, the streamer tab becomes index 5 when shown, and privacy always goes
		// last, so privacy is index 6 with the streamer tab and index 5 without it.
		if (StreamerTabShown && !inMatch) tabs = tabs.Append("settings.tab.streamers").ToArray();
		if (!inMatch) tabs = tabs.Append("settings.privacy").ToArray();
		// A pending request for the parent's page jumps to the last tab, which is privacy, and is
		// consumed so it fires once.
		if (_parentTabAsked && !inMatch) { _settingsTab = tabs.Length - 1; _parentTabAsked = false; }
		// An index left past the list, for instance privacy at 6 before opening the overlay with
		// five tabs, falls back to General.
		if (_settingsTab >= tabs.Length) _settingsTab = 4;
		// The privacy page is a page like any other, just one that isn't always there.
		bool privacyTab = !inMatch && _settingsTab == tabs.Length - 1;
		// Tabs share the width left after a 60-pixel margin and 8-pixel gaps: a 1040-wide panel
		// with seven tabs gives (1040 - 60 - 48) / 7, about 133 each.
		float tw = (r.width - 60 - (tabs.Length - 1) * 8) / tabs.Length;
		for (int t = 0; t < tabs.Length; t++)
			if (UiKit.Tab(new Rect(r.x + NameInset + t * (tw + 8), r.y + 66, tw, 40), GameText.Get(tabs[t]), _settingsTab == t)) {
				// Switching tabs resets scroll and measured height, so the new page starts at the
				// top and is measured afresh.
				_settingsTab = t; _settingsScroll = default; _settingsContentH = 0;
			}
		// The page sits under the tab row and leaves 84 pixels at the bottom for the Apply, Back
		// and quit buttons.
		var page = new Rect(r.x + NameInset, r.y + 66 + 60, r.width - 60, r.height - 66 - 60 - 84);
		UiKit.Inset(page);
		cx.LabelX = page.x + 24;
		// x is the control column, 260 pixels in from the page's left edge, to the right of the
		// labels.
		float x = page.x + 260;
		cx.Y = page.y + 22;
		if (_settingsTab != 0) _resOpen = false;  // a stale open list would reopen against another tab
		// Leaving the controls tab drops any key capture and resets the controls page, so the next
		// visit picks keyboard or controller again.
		if (_settingsTab != 2) { _binding = null; _padBinding = null; _controlsPage = -1; }
		HandleResolutionList();

		// These pages can hold more than fits the box, so they scroll, the parent's page among them.
		bool scrolled = _settingsTab == 0 && !_resOpen || _settingsTab == 1 || _settingsTab == 3
			|| _settingsTab == 4 || privacyTab;
		// The scrollbar appears only when the last measured height exceeds the page; right after a
		// tab switch that height is 0, so the first pass never shows one.
		bool settingsScroll = scrolled && _settingsContentH > page.height;
		if (scrolled) {
			// A page with no scrollbar has its scroll offset reset, so content cannot stay shifted
			// out of view.
			if (!settingsScroll) _settingsScroll = default;
			// A page that fits is always shown from the top.
			_settingsScroll = UiKit.BeginScroll(page, _settingsScroll,
				new Rect(page.x, page.y, page.width - (settingsScroll ? 18 : 0), Mathf.Max(page.height, _settingsContentH)),
				false, false, GUIStyle.none, settingsScroll ? GUI.skin.verticalScrollbar : GUIStyle.none);
		}

		// Privacy maps to 99 because its index can be 5 when there is no streamer tab, and would
		// otherwise land on the streamer case.
		int shownTab = privacyTab ? 99 : _settingsTab;
		switch (shownTab) {
			case 0:
				// Window mode and resolution only appear where GameSettings reports display
				// settings.
				if (GameSettings.HasDisplaySettings) {
					cx.Section("settings.display");
					var modes = new (FullScreenMode Mode, string Key)[] {
						(FullScreenMode.FullScreenWindow, "settings.fullscreen"), (FullScreenMode.Windowed, "settings.windowed") };
					// The window mode is only marked as pending here; it takes effect when Apply
					// is pressed below the page.
					for (int m = 0; m < modes.Length; m++)
						if (NeonGui.Choice(new Rect(x + m * 170, cx.Y, 160, 32), GameText.Get(modes[m].Key), _pendingMode == modes[m].Mode))
							_pendingMode = modes[m].Mode;
					cx.Y += 48;
					cx.Section("settings.resolution");
					// Until the player picks something, the resolution shown is the current one.
					var res = _pendingResolution ?? CurrentResolutionChoice();
					_resButton = new Rect(x, cx.Y, 260, 34);
					// The button is hidden while the list is open; the trailing spaces leave room
					// for the caret icon drawn over its right end.
					bool pressed = !_resOpen && UiKit.Button(_resButton, $"{res.x} × {res.y}     ", UiKit.Kind.Plate, null, 17);
					if (!_resOpen)
						UiIcons.Draw(new Rect(_resButton.xMax - 32, _resButton.center.y - 10.5f, 16, 16), UiIcons.Icon.CaretDown, Color.white);
					if (pressed) {
						var choices = ResolutionChoices();
						// On a pad the button steps through the resolutions instead of opening the list.
						if (PadInput.UsingPad && choices.Count > 0) _pendingResolution = choices[(choices.IndexOf(res) + 1) % choices.Count];
						else {
							_resOpen = true;
							// The list opens with the current entry three rows down, clamped so a
							// nine-row window fits: with 20 choices and the current one at 18, 15
							// clamps to 11.
							_resFirst = Mathf.Clamp(choices.IndexOf(res) - 3, 0, Mathf.Max(0, choices.Count - 9));
						}
					}
					cx.Y += 48;
				}
				cx.Section("settings.graphics");
				// q runs from -1, the automatic setting, to 3, giving five buttons at 104-pixel
				// steps from x.
				for (int q = -1; q <= 3; q++) {
					var qr = new Rect(x + (q + 1) * 104, cx.Y, 100, 32);
					bool active = GraphicsQuality.Choice == q;
					string qname = GameText.Get(GraphicsQuality.NameKey(q));
					// In automatic, the level it sampled is what everything actually follows, so the
					// choice says what is in force rather than what mode is on.
					if (q < 0 && active) qname += " · " + GameText.Get(GraphicsQuality.NameKey(GraphicsQuality.Level));
					// Clicking the button already in force changes nothing.
					if (NeonGui.Choice(qr, qname, active) && !active) GraphicsQuality.Choice = q;
				}
				// The tooltip spans from the label across all five buttons (5 × 104 = 520).
				HoverText.Request(new Rect(cx.LabelX, cx.Y, x - cx.LabelX + 520, 32),
					GameText.Get("settings.graphics_tip"));
				cx.Y += 48;
				cx.Section("settings.vsync");
				// This toggle takes effect and is saved at once, unlike mode and resolution, which
				// wait for Apply.
				if (NeonGui.Choice(new Rect(x, cx.Y, 160, 32), GameText.Get(GameSettings.VSync ? "settings.on" : "settings.off"), GameSettings.VSync)) {
					GameSettings.VSync = !GameSettings.VSync; GameSettings.Save();
				}
                cx.Y += 48;
                cx.Section("settings.reduce_flashing_label");
                if (NeonGui.Choice(new Rect(x, cx.Y, 160, 32), GameText.Get(GameSettings.ReduceFlashing ? "settings.on" : "settings.off"),
                    GameSettings.ReduceFlashing)) {
                    GameSettings.ReduceFlashing = !GameSettings.ReduceFlashing;
                    // Reduced flashing also re-applies the graphics quality before saving.
                    GraphicsQuality.Apply(); GameSettings.Save();
                }
                HoverText.Request(new Rect(cx.LabelX, cx.Y, x - cx.LabelX + 160, 32), GameText.Get("settings.reduce_flashing_tip"));
                cx.Y += 48;
                cx.Section("settings.reduce_shake_label");
                if (NeonGui.Choice(new Rect(x, cx.Y, 160, 32), GameText.Get(GameSettings.ReduceShake ? "settings.on" : "settings.off"),
                    GameSettings.ReduceShake)) {
                    GameSettings.ReduceShake = !GameSettings.ReduceShake;
                    GameSettings.Save();
                }
                HoverText.Request(new Rect(cx.LabelX, cx.Y, x - cx.LabelX + 160, 32), GameText.Get("settings.reduce_shake_tip"));
                cx.Y += 48;
                DrawBackdropChoice(cx.LabelX, x, cx.Y, page.xMax - 16);
                cx.Y += 48;
				break;
			case 1:
				// Slider advances cx.Y through the ref, so each slider lands under the previous
				// one.
				GameSettings.Master = Slider(cx.LabelX, x, ref cx.Y, "settings.master", GameSettings.Master);
				GameSettings.Music = Slider(cx.LabelX, x, ref cx.Y, "settings.music", GameSettings.Music);
				GameSettings.Effects = Slider(cx.LabelX, x, ref cx.Y, "settings.effects", GameSettings.Effects);
				// GUI.changed covers every control drawn so far in this pass, and
				// GameSettings.Apply pushes the volumes; the Back button saves them.
				if (GUI.changed) GameSettings.Apply();
                cx.Section("settings.death_choir");
                if (NeonGui.Choice(new Rect(x, cx.Y, 160, 32), GameText.Get(GameSettings.DeathChoir ? "settings.on" : "settings.off"), GameSettings.DeathChoir)) {
                    GameSettings.DeathChoir = !GameSettings.DeathChoir; GameSettings.Save();
                    // Turning the choir on plays a sample of it.
                    if (GameSettings.DeathChoir) GameAudio.Play("hemels", 0.7f);
                }
                // Without haptics support the page ends after the death choir row.
                if (!Haptics.Supported) break;
                cx.Y += 48;
                cx.Section("settings.vibration");
                if (NeonGui.Choice(new Rect(x, cx.Y, 160, 32), GameText.Get(GameSettings.Vibration ? "settings.on" : "settings.off"),
                    GameSettings.Vibration)) {
                    GameSettings.Vibration = !GameSettings.Vibration; GameSettings.Save();
                    // Haptics.Play runs after the toggle regardless of its new value.
                    Haptics.Play(Haptics.Strength.Medium);  // this switch is a felt change
                }
                HoverText.Request(new Rect(cx.LabelX, cx.Y, x - cx.LabelX + 160, 32),
                    GameText.Get("settings.vibration_tip"));
				break;
			case 2:
				// On a first visit the page follows the input in use: controller when a pad is
				// active, keyboard otherwise.
				if (_controlsPage < 0) _controlsPage = PadInput.UsingPad ? 1 : 0;
				// Touch has only the controller page: the keyboard bindings have nothing to press.
				if (GameSettings.TouchDevice) { _controlsPage = 1; _binding = null; }
				string[] pages = { "controls.page_keyboard", "controls.page_controller" };
				// The keyboard/controller switch is not drawn on touch devices.
				for (int gp = 0; gp < pages.Length && !GameSettings.TouchDevice; gp++)
					if (NeonGui.Choice(new Rect(cx.LabelX + gp * (106 + 72), page.y + 14, 106 + 64, 34),
						GameText.Get(pages[gp]), _controlsPage == gp) && _controlsPage != gp) {
						_controlsPage = gp; _binding = null; _padBinding = null;
					}
				// The controller page is drawn by DrawControllerControls; this tab is not in the
				// scrolled set, so it does its own layout.
				if (_controlsPage == 1) { DrawControllerControls(page, cx.LabelX); break; }

				float tabsEnd = cx.LabelX + pages.Length * (106 + 72) + 4;
				// Reset, touchpad and invert-scroll share one width: a third of the space right of
				// the page switch, clamped to 120–206; below 180 the reset label drops to size 13.
				float reW = Mathf.Clamp((page.xMax - 24 - tabsEnd - 24) / 3, 120, 206);
				var reset = new Rect(page.xMax - 24 - reW, page.y + 14, reW, 34);
				if (UiKit.Button(reset, GameText.Get("controls.reset"), UiKit.Kind.Plate, null,
					reW < 180 ? 13 : 15)) { KeyBindings.ResetAll(); _binding = null; }
				// The touchpad toggle sits left of reset, and invert-scroll left of the touchpad,
				// each 12 pixels apart.
				var touch = new Rect(reset.x - 12 - reW, page.y + 14, reW, 34);
				if (NeonGui.Choice(touch, GameText.Get(GameSettings.Touchpad ? "settings.touchpad_on" : "settings.touchpad_off"), GameSettings.Touchpad)) {
					GameSettings.Touchpad = !GameSettings.Touchpad; GameSettings.Save();
				}
				HoverText.Request(touch, GameText.Get("settings.touchpad_tip"));
				if (GameSettings.Touchpad) {
					string[] speeds = { "settings.touchpad_slow", "settings.touchpad_normal", "settings.touchpad_fast" };
					// The three speed buttons split the toggle's width under it, stored as 0, 1 or
					// 2 in TouchpadSpeed.
					for (int sp = 0; sp < 3; sp++)
						if (NeonGui.Choice(new Rect(touch.x + sp * (touch.width / 3 + 1), touch.yMax + 4, touch.width / 3 - 3, 22),
							GameText.Get(speeds[sp]), GameSettings.TouchpadSpeed == sp)) {
							GameSettings.TouchpadSpeed = sp; GameSettings.Save();
						}
				}
				var inv = new Rect(touch.x - 12 - reW, touch.y, reW, 34);
				if (NeonGui.Choice(inv, GameText.Get("settings.invert_scroll"), GameSettings.InvertScroll)) {
					GameSettings.InvertScroll = !GameSettings.InvertScroll; GameSettings.Save();
				}
				HoverText.Request(inv, GameText.Get("settings.invert_scroll_tip"));
				// The touchpad's speed row sits under its toggle, so the hint moves down to clear it.
				float hintY = page.y + (GameSettings.Touchpad ? 82 : 58);
				TextFit.Label(new Rect(cx.LabelX, hintY, page.xMax - 24 - cx.LabelX, 24),
				    "<color=#AAB>" + GameText.Get("controls.hint") + "</color>",
				    new GUIStyle(NeonGui.Small) { wordWrap = false, clipping = TextClipping.Overflow, fontSize = 13 });
				// The binding list starts 24 pixels lower when the speed row is shown, matching
				// the moved hint.
				int topY = GameSettings.Touchpad ? 114 : 90;
				var scroll = new Rect(page.x + 8, page.y + topY, page.width - 16, page.height - topY - 8);
				var items = new (string Key, string Label)[] {
					("Esc", "controls.settings"), (GameText.Get("controls.key_scroll"), "controls.zoom"),
					(GameText.Get("controls.key_rmb"), "controls.look") };
				// Each row is 38 high, covering every bound action plus the three fixed keys, with
				// 10 pixels to spare at the end.
				var view = new Rect(0, 0, scroll.width - 20, (KeyBindings.All.Length + items.Length) * 38 + 10);
				_controlsScroll = UiKit.BeginScroll(scroll, _controlsScroll, view, false, false);

				float y = 4;
				foreach (var action in KeyBindings.All) {
					TextFit.Fit(new Rect(16, y, 300, 34),
						GameText.Get("controls.action." + action), ControlsLabel, 0);
					// Each action has two binding slots, 0 and 1, drawn side by side.
					for (int s = 0; s < 2; s++) {
						var kr = new Rect(330 + s * 170, y, 160, 32);
						// cap marks the one slot now waiting for a key.
						bool cap = _binding.HasValue && _binding.Value.Item1 == action && _binding.Value.Item2 == s;
						string text = cap ? GameText.Get("controls.press_key") : KeyBindings.Name(KeyBindings.Get(action, s));
						// Clicking the capturing slot cancels the capture; clicking any other slot
						// moves the capture to it.
						if (UiKit.Button(kr, text, cap ? UiKit.Kind.Primary : UiKit.Kind.Plate, null, 15)) _binding = cap ? null : (action, s);
					}
					y += 38;
				}

				// Fixed keys that aren't part of the game's own actions.
				foreach (var (key, label) in items) {
					TextFit.Label(new Rect(16, y, 300, 32), GameText.Get(label), NeonGui.Label);
					var kr = new Rect(330, y, 160, 32);
					// Fixed keys are drawn as insets, not buttons, since they cannot be rebound.
					UiKit.Inset(kr);
					UiKit.Text(kr, key, 15, TextAnchor.MiddleCenter, UiKit.Muted, 0, UiKit.Body);
					y += 38;
				}
				// This closes the binding list's own scroll view, not the page one.
				GUI.EndScrollView();
				break;
			case 3:
				TextFit.Label(new Rect(cx.LabelX, cx.Y, page.width - 48, 26), $"<color=#AAB>{GameText.Get("settings.hud")}</color>", NeonGui.Small); cx.Y += 36;
                float hw = (page.width - 48) / 2;
                for (int i = 0; i < GameSettings.HudParts.Length; i++) {
                    string part = GameSettings.HudParts[i];
                    // HUD parts run in two columns 44 pixels apart: i % 2 picks the column and i /
                    // 2 the row, so five parts take three rows and Y then moves 132.
                    var pr = new Rect(cx.LabelX + (i % 2) * hw, cx.Y + (i / 2) * 44, hw - 20, 32); bool shown = GameSettings.Hud(part);
                    if (MetaScreens.CheckBox(pr, GameText.Get("settings.hud." + part), shown)) { GameSettings.SetHud(part, !shown); GameSettings.Save(); }
                } cx.Y += ((GameSettings.HudParts.Length + 1) / 2) * 44;
				break;
            // The streamer page lays itself out within the page; this tab is not in the scrolled
            // set.
            case 5: DrawStreamerSettings(page); break;
            // The parent's page returns where it ended, so the scroll height can be measured from
            // it.
            case 99: cx.Y = DrawParentPage(page); break;
            case 4:
            default:
                // Any index not handled above also draws the General page; the device settings
                // return the Y where they ended.
                cx.Y = DrawDevicesSettings(cx.LabelX, x, cx.Y, inMatch);
				cx.Section("settings.auto_continue");
				if (NeonGui.Choice(new Rect(x, cx.Y, 160, 32), GameText.Get(GameSettings.AutoContinue ? "settings.on" : "settings.off"),
					GameSettings.AutoContinue)) {
					GameSettings.AutoContinue = !GameSettings.AutoContinue; GameSettings.Save();
				}
				HoverText.Request(new Rect(cx.LabelX, cx.Y, x - cx.LabelX + 160, 32),
					GameText.Get("settings.auto_continue.desc"));
				cx.Y += 48;
				cx.Section("settings.language");
				var langs = LocalizationTable.Languages;
				for (int i = 0; i < langs.Length; i++) {
					// Languages still pending are disabled unless developer mode is on, and get a
					// hover text instead.
					bool unfinished = LocalizationTable.IsPending(langs[i]) && !GameSettings.DevMode;
					// Languages go in three columns of 170 pixels and rows of 40.
					var lr = new Rect(x + (i % 3) * 170, cx.Y + (i / 3) * 40,
						160, 32);
					bool wasEnabled = GUI.enabled;
					// The previous GUI.enabled is kept and restored, so an outer disabled state is
					// never switched back on here.
					GUI.enabled = wasEnabled && !unfinished;
					if (NeonGui.Choice(lr, LocalizationTable.NativeName(langs[i]), GameText.Language == langs[i])) {
						GameText.SetLanguage(langs[i]);
					}
					GUI.enabled = wasEnabled;
					if (unfinished) HoverText.Request(lr, GameText.Get("launcher.language_later"));
				}
                // Y moves past all language rows, rounded up: seven languages make three rows, 120
                // + 16.
                cx.Y += 40 * ((langs.Length + 2) / 3) + 16;
                // The same choice the onboarding asks, so the player can change it later.
                cx.Section("settings.play_style");
                var styles = new (string Value, string Key)[] { ("noob", "create.noob"), ("casual", "create.casual"), ("gamer", "create.gamer") };
                // NoobMode wins over EasyMode; a profile with neither is "gamer".
                string current = _profile.NoobMode ? "noob" : _profile.EasyMode ? "casual" : "gamer";
                for (int i = 0; i < styles.Length; i++) {
                    // There is no point switching to the style in force - the choice already shows it.
                    var sr = new Rect(x + i * 150, cx.Y, 140, 32);
                    bool wasEnabled = GUI.enabled;
                    // The style cannot be changed during a match.
                    GUI.enabled = wasEnabled && !inMatch;
                    // A button shows selected for the style in force or the one awaiting
                    // confirmation; only a different style becomes the pending ask.
                    if (NeonGui.Choice(sr, GameText.Get(styles[i].Key), current == styles[i].Value || _styleAsk == styles[i].Value) && current != styles[i].Value)
                        _styleAsk = styles[i].Value;
                    GUI.enabled = wasEnabled;
                }
                cx.Y += 48;
                // The confirmation box shows only while the ask differs from the style in force.
                if (_styleAsk != null && _styleAsk != current) {
                    // A change of style asks for confirmation first.
                    var asked = new Rect(x, cx.Y, 600, 104);
                    NeonGui.Fill(asked, new Color(0.12f, 0.07f, 0.02f, 0.9f));
                    NeonGui.Frame(asked, UiKit.Gold);
                    TextFit.Label(new Rect(asked.x + 12, asked.y + 8, asked.width - 24, 54), GameText.Get("settings.style_warning"),
                        new GUIStyle(NeonGui.Small) { wordWrap = true, fontSize = 13, richText = true });
                    if (UiKit.Button(new Rect(asked.x + 12, asked.yMax - 40, 200, 32),
                        GameText.Get("settings.style_switch", GameText.Get(_styleAsk == "noob" ? "create.noob" : _styleAsk == "casual" ? "create.casual" : "create.gamer")), UiKit.Kind.Primary, null, 14)) {
                        // The ask is copied and cleared before acting, so the box closes whatever
                        // the switch does.
                        string toStyle = _styleAsk;
                        _styleAsk = null;
                        // Switching to gamer goes through the meta screens and navigates to the
                        // garage; the other two run the easy-mode progress step with the noob
                        // flag.
                        if (toStyle == "gamer") {
                            _meta?.OpenToGamer();
                            Navigate("garage");
                        } else {
                            // Leaving noob for casual also sets the line TessSays shows.
                            if (toStyle == "casual" && _profile.NoobMode) TessSays = "tess.says_to_casual";
                            ProgressOps.Run(_profile, ProgressOps.ToEasyOp(toStyle == "noob"));
                        }
                        // The profile is saved after either path.
                        ProfileStore.Save(_profile);
                    }
                    if (UiKit.Button(new Rect(asked.x + 222, asked.yMax - 40, 140, 32), GameText.Get("settings.style_cancel"),
                        UiKit.Kind.Plate, null, 14)) _styleAsk = null;
                    cx.Y += 116;
                }
                cx.Section("settings.hints");
                var hintsAgain = new Rect(x, cx.Y, 240, 32);
                if (UiKit.Button(hintsAgain, GameText.Get("settings.hints_again"), UiKit.Kind.Plate, null, 14)) {
                    Onboarding.ShowHintsAgain(_profile); ProfileStore.Save(_profile);
                }
                HoverText.Request(hintsAgain, GameText.Get("settings.hints_again_tip"));
                cx.Y += 48;
                cx.Section("settings.updates");
                bool canUpdate = TankTyrant.Presentation.Updates.UpdateNotifier.CanUpdate;
                bool enabledBefore = GUI.enabled;
                // The check button is disabled when updates are unavailable or a check is already
                // running.
                GUI.enabled = enabledBefore && canUpdate && !TankTyrant.Presentation.Updates.UpdateNotifier.Checking;
                if (UiKit.Button(new Rect(x, cx.Y, 220, 32), GameText.Get("settings.check_updates"), UiKit.Kind.Plate, null, 14)) TankTyrant.Presentation.Updates.UpdateNotifier.CheckNow();
                GUI.enabled = enabledBefore;
                // The text shows "none", then "checking", then the notifier's status, falling back
                // to the part of GameVersion.Full before any '+'.
                string updates = !canUpdate ? GameText.Get("settings.updates_none")
                    : TankTyrant.Presentation.Updates.UpdateNotifier.Checking ? GameText.Get("settings.updates_checking")
                    : TankTyrant.Presentation.Updates.UpdateNotifier.Status ?? GameVersion.Full.Split('+')[0];
                UiKit.Text(new Rect(x + 232, cx.Y, 420, 32), updates, 14,
                    TextAnchor.MiddleLeft, UiKit.Muted, 0, UiKit.Body);
				cx.Y += 48;
				// Account reset is offered only in developer mode and outside a match.
				if (GameSettings.DevMode && !inMatch) {
					cx.Section("settings.reset");
					// Reset takes two presses: the first only swaps the button for the yes/no
					// question.
					if (!_confirmReset && NavGui.Button(new Rect(x, cx.Y, 220, 32), GameText.Get("settings.reset_button"), NeonGui.Button))
						_confirmReset = true;
					if (_confirmReset) {
						TextFit.Label(new Rect(x, cx.Y, 330, 32), $"<color={Palette.Bad("#FF8A6A")}>{GameText.Get("settings.reset_sure")}</color>", NeonGui.Small);
						if (NavGui.Button(new Rect(x + 340, cx.Y, 90, 32), GameText.Get("garage.yes_plain"), NeonGui.Button)) {
							_confirmReset = false;
							// The deletion runs through the server with a callback; only a null
							// error goes on to clear the profile.
							GameServer.DeleteAccount(_profile, err => {
								// A refusal says so and goes back where settings was opened from, not a
								// bare return that leaves the player behind the panel.
								if (err != null) { _friendToasts.Enqueue(GameText.Get("settings.reset_no")); SetScreen(_settingsReturn); return; }
								ClearMainProfile();
							});
						}
						if (NavGui.Button(new Rect(x + 436, cx.Y, 90, 32), GameText.Get("garage.no"), NeonGui.Button)) _confirmReset = false;
					}
					cx.Y += 48;
				}
				break;
		}
		// The content is drawn before the scrollbar is placed, so the height is measured off how far
		// the page really went, letting the area shrink to fit.
		if (scrolled) {
			// The page's height runs from its top to where the cursor stopped, plus 8 pixels, and
			// is used on the next pass.
			_settingsContentH = cx.Y + 8 - page.y;
			GUI.EndScrollView();
		}
		// Drawn after the view closes, so the list floats over the rows instead of scrolling with them.
		DrawResolutionList();
		// Apply shows only on the display tab and commits both pending mode and resolution
		// together.
		if (_settingsTab == 0 && GameSettings.HasDisplaySettings)
			if (UiKit.Button(new Rect(r.xMax - 270, r.yMax - 66, 240, 46), GameText.Get("settings.apply"), UiKit.Kind.Primary, null, 22))
				GameSettings.SetResolution(_pendingResolution ?? CurrentResolutionChoice(), _pendingMode);

		// A free match can be quit from here; return stops the rest of the panel from drawing
		// after the match ends.
		if (inMatch && _controller != null && _controller.FreeToStop) {
			if (UiKit.Button(new Rect(r.x + NameInset, r.yMax - 66, 230, 46), GameText.Get("local.quit"), UiKit.Kind.Danger, null, 18)) {
				EndTutorial();
				StopFreeMatch();
				return;
			}
		}

		// Deserting asks first: the first press only opens the confirmation box above the bottom
		// row.
		if (inMatch && _controller != null && _controller.CanDesert) {
			var bail = new Rect(r.x + NameInset, r.yMax - 66, 230, 46);
			if (!_confirmDesert) {
				if (UiKit.Button(bail, GameText.Get("desert.button"), UiKit.Kind.Danger, null, 18)) _confirmDesert = true;
				// 30 is passed into the tip text, as it is for the confirmation text.
				HoverText.Request(bail, GameText.Get("desert.tip", 30));
			} else {
				var ask = new Rect(r.x + NameInset, r.yMax - 196, r.width - 60, 118);
				UiKit.Window(ask, UiKit.Red);
				UiKit.Text(new Rect(ask.x + 20, ask.y + 12, ask.width - 420, 30), GameText.Get("desert.confirm_title"), 22,
					TextAnchor.MiddleLeft, UiKit.Red);
				TextFit.Label(new Rect(ask.x + 20, ask.y + 46, ask.width - 420, 60), GameText.Get("desert.confirm", 30),
					new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 15 });
				if (UiKit.Button(new Rect(ask.xMax - 390, ask.y + 36, 180, 46), GameText.Get("desert.yes"), UiKit.Kind.Danger, null, 18)) {
					// Return ends this pass right after deserting.
					Desert();
					return;
				}
				if (UiKit.Button(new Rect(ask.xMax - 200, ask.y + 36, 180, 46), GameText.Get("desert.no"), UiKit.Kind.Plate, null, 18)) _confirmDesert = false;
			}
		}

		// Back always saves; in a match it closes the overlay and clears the desert question,
		// elsewhere it returns to the screen settings was opened from.
		if (UiKit.Button(new Rect(w / 2 - 120, r.yMax - 66, 240, 46), GameText.Get(inMatch ? "menu.back_to_battle" : "menu.back"), UiKit.Kind.Plate, null, 18)) {
			GameSettings.Save();
			if (inMatch) { _inGameSettings = false; _confirmDesert = false; }
			else SetScreen(_settingsReturn);
		}
	}

	/// <summary>After the account is deleted: a fresh profile, fresh screens around it, and the
	/// pilot card to start again.</summary>
	void ClearMainProfile() {
		// ProfileStore.Reset supplies the fresh profile that the new screens are built on.
		_profile = ProfileStore.Reset();
		// The meta screens are rebuilt on the new profile with their callbacks wired again; the
		// streamer check is a lambda, so it is evaluated each time it is asked.
		_meta = new MetaScreens(_profile) { Navigate = Navigate, StartTutorial = StartBattleTutorial, StartTour = StartTour,
			ShowJoinStreamer = () => GameServer.StreamersEnabled && GameServer.Registered(_profile) };
		// The player is then taken to character creation to start again.
		SetScreen(Screen.CreateCharacter);
	}

	#endregion
}
}
