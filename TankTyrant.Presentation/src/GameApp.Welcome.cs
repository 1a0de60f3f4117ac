/*
 * Draws the post-match victory intro, the server notice overlay and the alpha-set welcome panel,
 * and holds the start-up path for the app object. All three screens are immediate-mode GUI: they
 * run every GUI pass, measure their own animations from a start time kept in a field, and clear
 * that field when dismissed so the next showing replays. The same file keeps the "match underway"
 * flag in the saved profile; TrackMatchUnderway writes it during play and PenaltyForClosedMatch
 * reads it on the next launch to resume or penalise a closed match. Start builds the services in
 * order, because the profile must be loaded before anything that reads or grants into it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Presentation.Platform;
using TankTyrant.Sim;

namespace TankTyrant.Presentation.Game {
public sealed partial class GameApp : MonoBehaviour {

    /// <summary>
    /// Emblems appear one after another: emblem i becomes due at EmblemFirstAt + i * EmblemEvery,
    /// and the loop stops at the first one not yet due, so specialTotal only sums credits already
    /// on screen. With w = 1280 and three titles, iconSize is min(190, 1160 / 3 - 20) = 190, and
    /// rowX0 = (1280 - (570 + 40)) / 2 = 335 centres the row.
    /// </summary>
    void DrawVictoryIntro(float w, float h, MatchRecord record) {
        float t = _screenTime;
        NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.03f, 0.02f, 0.06f, 0.75f));
        float appear = Mathf.Clamp01(t / MenuFadeIn);
        // The headline starts at 1.4 times its size (154 px) and shrinks to 110 px as appear
        // reaches 1.
        UiKit.Text(new Rect(0, h * 0.12f, w, 120), GameText.Get("result.victory"), Mathf.RoundToInt(110f * (1.4f - 0.4f * appear)), TextAnchor.MiddleCenter, UiKit.Gold, 4f);
        List<TitleCount> comps = VictoryTitles(record);
        float iconSize = Mathf.Min(190f, (w - 120f) / Mathf.Max(1, comps.Count) - 20f);
        float gap = 20f;
        float rowX0 = (w - (comps.Count * iconSize + (comps.Count - 1) * gap)) / 2f;
        float row = h * 0.38f;
        long specialTotal = 0;
        for (int i = 0; i < comps.Count; i++) {
            float at = EmblemFirstAt + i * EmblemEvery;
            if (t < at) break;
            TitleCount c = comps[i];
            specialTotal += c.Credits;
            // _victoryShown counts emblems already announced, so each one plays its sound once,
            // not on every repaint.
            if (_victoryShown <= i) {
                _victoryShown = i + 1;
                GameAudio.Play("charm_rinkel", PresentsFade + 0.05f * i);
            }
            float age = t - at;
            // A fresh emblem pops in at 1.5 times its size and settles to 1.0 over 0.25 seconds.
            float bulge = 1f + 0.5f * Mathf.Clamp01(1f - age / 0.25f);
            float size = iconSize * bulge;
            float cx = rowX0 + i * (iconSize + gap) + iconSize / 2f;
            Rect box = new Rect(cx - size / 2f, row + iconSize / 2f - size / 2f, size, size);
            Texture2D icon = MatchReportView.Emblem(c.Key);
            if (icon != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(box, icon, ScaleMode.ScaleToFit, true);
            // The "kill" entry uses the kills line; every other key uses its title text with any
            // trailing '!' removed.
            string name = c.Key == "kill" ? GameText.Get("result.line_kills") : GameText.Get("title." + c.Key).TrimEnd('!');
            UiKit.Text(new Rect(cx - iconSize, row + iconSize + 6, iconSize * 2, 26), name.ToUpperInvariant(), 18, TextAnchor.MiddleCenter, Color.white, PresentsIn);
            UiKit.Text(new Rect(cx - iconSize, row + iconSize + NameInset, iconSize * 2, NameInset), $"×{c.Count}", 26, TextAnchor.MiddleCenter, UiKit.Gold, 2f);
            UiKit.Text(new Rect(cx - iconSize, row + iconSize + 60, iconSize * 2, 22), $"+{c.Credits:N0} Cr", 16, TextAnchor.MiddleCenter, UiKit.Muted, 1f, UiKit.Body);
        }
        // The total fades in over 0.3 seconds once the slot after the last emblem is due.
        // GUI.color is restored afterwards so its alpha does not leak into later drawing.
        float totalAt = EmblemFirstAt + comps.Count * EmblemEvery;
        if (t > totalAt) {
            float show = Mathf.Clamp01((t - totalAt) / 0.3f);
            Color c0 = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, show);
            UiKit.Text(new Rect(0, row + iconSize + 96, w, 44), GameText.Get("result.specials_total", specialTotal.ToString("N0")), 30, TextAnchor.MiddleCenter, UiKit.Gold, 2f);
            GUI.color = c0;
        }
        UiKit.Text(new Rect(0, h - 40, w, 24), GameText.Get("result.click_to_skip"), 14, TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);
        Event e = Event.current;
        // && binds tighter than ||, so mouse and key presses count on any event, but the pad is
        // polled only on Repaint. The first 0.3 seconds ignore input so the click that ended the
        // match does not skip this screen.
        if (e.type == EventType.MouseDown || e.type == EventType.KeyDown || e.type == EventType.Repaint && PadInput.PressedNow() != PadButton.None) {
            if (t > 0.3f) { _victoryEnd = _screenTime; e.Use(); }
        }
    }

    /// <summary>
    /// Fourteen rockets loop on periods of 2.2, 2.6 or 3.0 seconds (by b % 3), each offset by b *
    /// 0.37 s. The Random is seeded from the cycle number, so a rocket keeps the same spot, colour
    /// and spark jitter for a whole cycle and moves to a new one when its period wraps.
    /// </summary>
    static void Fireworks(float w, float h, float t) {
        Color[] ink = { new Color(1f, 0.82f, 0.29f), new Color(1f, 0.35f, 0.3f), new Color(0.4f, 0.85f, 1f), new Color(0.6f, 1f, 0.5f), new Color(0.85f, 0.5f, 1f) };
        const int n = 14;
        for (int b = 0; b < n; b++) {
            float period = 2.2f + b % 3 * 0.4f;
            float age = (t + b * 0.37f) % period;
            System.Random r = new System.Random((int)((t + b * 0.37f) / period) * 31 + b * 7);
            float x = w * (0.1f + 0.8f * (float)r.NextDouble());
            float y = h * (0.12f + 0.3f * (float)r.NextDouble());
            Color col = ink[r.Next(ink.Length)];
            // The rocket first climbs from the bottom edge to its burst point; after PresentsFade
            // it bursts into 22 sparks.
            if (age < PresentsFade) {
                float rise = Mathf.Lerp(h, y, age / PresentsFade);
                NeonGui.Fill(new Rect(x - 2, rise, 4, 12), new Color(1f, 0.9f, 0.6f, 0.9f));
            } else {
                // k runs 0 to 1 over the burst. The radius grows as 140 * sqrt(k), fast then slow,
                // alpha falls linearly, and k * k * 60 pulls the sparks down like gravity.
                float k = (age - PresentsFade) / (period - PresentsFade);
                float rad = 140f * Mathf.Sqrt(k);
                float alpha = 1f - k;
                for (int i = 0; i < 22; i++) {
                    float ang = i * Mathf.PI * 2f / 22f + (float)r.NextDouble() * 0.2f;
                    float px = x + Mathf.Cos(ang) * rad;
                    float py = y + Mathf.Sin(ang) * rad + k * k * 60f;
                    NeonGui.Fill(new Rect(px - 2.5f, py - 2.5f, 5, 5), new Color(col.r, col.g, col.b, alpha));
                }
            }
        }
    }

    bool WarningDue { get { return GameServer.Warning != null && _screen == Screen.Hub; } }

    /// <summary>
    /// Shown only on the hub while the server has a warning key. The key selects the title, text
    /// and button strings. Keys starting with "bounty." are treated as good news: gold plate,
    /// fireworks and a chime. "warning.sharing" gets a blue plate and any other key a red one.
    /// </summary>
    void DrawWarning(float w, float h) {
        if (!WarningDue) return;
        // The wallet is refreshed once per notice; the flag is cleared again when the notice is
        // dismissed.
        if (!_warningWalletFetched) {
            _warningWalletFetched = true;
            GameServer.RefreshWallet(_profile, _ => ProfileStore.Save(_profile));
        }
        string which = GameServer.Warning;
        bool ok = which.StartsWith("bounty.");
        // _noticeAt below zero means the notice has not started yet. The first frame stores the
        // start time, which drives the fireworks clock, and plays the sound once.
        if (_noticeAt < 0f) { _noticeAt = Time.unscaledTime; GameAudio.Play(ok ? "charm_rinkel" : "klik", 0.9f); }
        NeonGui.Fill(new Rect(0, 0, w, h), ok ? new Color(0.02f, 0.01f, 0.05f, 0.82f) : new Color(0.05f, 0.01f, 0.02f, 0.82f));
        if (ok) Fireworks(w, h, Time.unscaledTime - _noticeAt);
        Rect r = new Rect(w / 2 - 330, h / 2 - 150, HintW, LinkWaitSeconds);
        Color plate = ok ? UiKit.Gold : which == "warning.sharing" ? UiKit.Blue : UiKit.Red;
        UiKit.Window(r, plate);
        UiKit.Text(new Rect(r.x, r.y + 22, r.width, 44), GameText.Get(which + ".title"), 34, TextAnchor.MiddleCenter, plate, 2f);
        TextFit.Label(new Rect(r.x + 40, r.y + 80, r.width - 80, 140), GameText.Get(which + ".text"), new GUIStyle(NeonGui.Label) { wordWrap = true, alignment = TextAnchor.UpperCenter, fontSize = 17 });
        // Acknowledging tells the server and resets both per-notice fields so a later warning
        // starts fresh.
        if (UiKit.Button(new Rect(r.center.x - 120, r.yMax - 64, 240, 44), GameText.Get(which + ".ok"), UiKit.Kind.Plate, null, 18)) { GameServer.WarningSeen(_profile); _warningWalletFetched = false; _noticeAt = -1f; }
    }

    void OpenWebAsk() { _webAsk = true; }
    void DrawWebAsk(float w, float h) {  }

    /// <summary>
    /// Returns the short transfer code only while it still belongs to the current long code;
    /// otherwise it returns null. At most one ParkTransfer request is in flight, so callers can
    /// poll this every frame until the callback fills the cache.
    /// </summary>
    string WebCodeNow() {
        string longCode = BrowserTransfer.Make(_profile);
        if (_webShortFor == longCode) return _webShortCode;
        if (!_webShortAsking) {
            _webShortAsking = true;
            GameServer.ParkTransfer(longCode, code => { _webShortAsking = false; _webShortFor = longCode; _webShortCode = code; });
        }
        return null;
    }

    /// <summary>
    /// Adds the key only once, but saves the profile on every call.
    /// </summary>
    void Mark(string key) { if (!_profile.Visited.Contains(key)) _profile.Visited.Add(key); ProfileStore.Save(_profile); }

    /// <summary>
    /// Records that the web prompt was closed, and also the second marker once the player's noob
    /// level has reached NoobSpecFromLevel.
    /// </summary>
    void CloseWebAsk() {
        Mark(WebAsked);
        if (Economy.NoobLevel(_profile) >= NoobSpecFromLevel) Mark(WebAskedAgain);
        _webAsk = false; _webCodeShown = false;
    }
    static Color BetaCyan { get { return new Color32(255, 210, 074, 255); } }
    static Color BetaPurple { get { return new Color32(255, 70, 060, 255); } }
    static Color BetaNight { get { return new Color32(20, 16, 24, 255); } }
    /// <summary>
    /// Looks up the ".alpha" variant of a text key.
    /// </summary>
    static string W(string key, params object[] args) { return GameText.Get(key + ".alpha", args); }
    /// <summary>
    /// Due when the profile holds the "alpha" event set and has not yet seen that welcome, and the
    /// player has finished a match or onboarding is no longer active.
    /// </summary>
    bool WelcomeDue { get { return _profile.EventSets.Contains("alpha") && _profile.WelcomeSeen != "alpha" && (_profile.MatchesPlayed > 0 || !Onboarding.IsActive(_profile)); } }

    /// <summary>
    /// _welcomeAt below zero marks "not started": the first frame stores the start time and plays
    /// the chime, and the Go button sets it back to -1.
    /// </summary>
    void DrawWelcome(float w, float h) {
        if (!WelcomeDue) return;
        if (_welcomeAt < 0f) { _welcomeAt = Time.unscaledTime; GameAudio.Play("charm_rinkel", 0.9f); }
        float t = Time.unscaledTime - _welcomeAt;
        Event e = Event.current;
        NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.02f, 0.01f, 0.05f, Mathf.Clamp01(t * 3f) * 0.88f));
        Confetti(w, h, t);
        float grow = Mathf.Clamp01(t / 0.45f);
        // The panel scales from 0.8 up to 1.0 over 0.45 seconds with a small sine bump. At grow =
        // 0.5 the scale is 1 + 0.08 * 1 * 0.5 - 0.1 = 0.94.
        float scale = 1f + 0.08f * Mathf.Sin(grow * Mathf.PI) * (1f - grow) + (grow - 1f) * 0.2f;
        float pw = Mathf.Min(980f, w - 40f) * scale;
        float ph = Mathf.Min(600f, h - 40f) * scale;
        Rect p = new Rect(w / 2 - pw / 2, h / 2 - ph / 2, pw, ph);
        float glow = 0.55f + 0.45f * Mathf.Sin(t * 2.4f);
        // Four frames widen outward by 4 px each, and their alpha falls from 0.28 to 0.07 times
        // glow, giving a soft halo that pulses with glow.
        for (int i = 4; i >= 1; i--) NeonGui.Frame(new Rect(p.x - i * 4, p.y - i * 4, p.width + i * 8, p.height + i * 8), new Color(BetaCyan.r, BetaCyan.g, BetaCyan.b, 0.07f * glow * (5 - i)), 4f);
        NeonGui.Fill(p, BetaNight);
        NeonGui.Frame(p, Color.Lerp(BetaPurple, BetaCyan, glow), 3f);
        // Contents are drawn only once the panel has reached full size.
        if (grow < 1f) return;
        float x = p.x + 36, y = p.y + 26;
        Rect badge = new Rect(x, y, 190, NameInset);
        NeonGui.Fill(badge, new Color(BetaCyan.r, BetaCyan.g, BetaCyan.b, 0.15f));
        NeonGui.Frame(badge, BetaCyan, 2f);
        UiKit.Text(badge, W("welcome.badge"), 16, TextAnchor.MiddleCenter, BetaCyan);
        UiKit.Text(new Rect(badge.xMax + 14, y, p.width - 260, NameInset), GameText.Get("welcome.early"), 16, TextAnchor.MiddleLeft, BetaPurple, 0f, UiKit.Body);
        y += 40;
        UiKit.Text(new Rect(x, y, p.width - 72, 64), GameText.Get("welcome.title"), 50, TextAnchor.MiddleLeft, UiKit.Gold);
        y += 64;
        string who = _profile.PilotNumber > 0 ? W("welcome.pilot_number", _profile.PilotNumber) : W("welcome.pilot");
        UiKit.Text(new Rect(x, y, p.width - 72, NameInset), who, 22, TextAnchor.MiddleLeft, Color.white, 0f, UiKit.Body);
        y += 44;
        Rect face = new Rect(x, y, Mathf.Min(300, p.width * 0.32f), p.yMax - 96 - y);
        NeonGui.Fill(face, new Color(1, 1, 1, 0.04f));
        NeonGui.Frame(face, new Color(BetaCyan.r, BetaCyan.g, BetaCyan.b, 0.4f), 1f);
        if (e.type == EventType.Repaint) {
            float bob = Mathf.Sin(t * 2f) * 4f;
            ChibiPainter.Draw(new Rect(face.x + 10, face.y + 8 + bob, face.width - 20, face.height - 16), _profile.Avatar);
        }
        float rx = face.xMax + 28, rw = p.xMax - 36 - rx;
        if (_profile.NoobMode) {
            TextFit.Label(new Rect(rx, y + 20, rw, 120), W("welcome.noob"), new GUIStyle(NeonGui.Label) { fontSize = 24, wordWrap = true, richText = true });
        } else {
            UiKit.Text(new Rect(rx, y, rw, 26), W("welcome.your_set"), 20, TextAnchor.MiddleLeft, BetaCyan);
            ChibiSets.Set set = ChibiSets.EventSet("alpha");
            // Sized so eight icons with 8 px gaps fit the column: 8 * sz + 56 <= rw.
            float sz = Mathf.Min(74f, (rw - 56) / 8f);
            if (set != null) for (int i = 0; i < set.items.Count; i++) {
                // Set items pop in 0.12 seconds apart, starting 0.5 seconds in, each growing from
                // 60% to full size over 0.2 seconds.
                float appear = Mathf.Clamp01((t - 0.5f - i * 0.12f) * 5f);
                if (appear <= 0f) continue;
                float s = sz * (0.6f + 0.4f * appear);
                Rect ico = new Rect(rx + i * (sz + 8) + (sz - s) / 2, y + ResItemH + (sz - s) / 2, s, s);
                NeonGui.Fill(ico, new Color(1, 1, 1, 0.06f));
                NeonGui.Frame(ico, new Color(BetaPurple.r, BetaPurple.g, BetaPurple.b, 0.7f), 1f);
                (Texture2D tex, string name) = PieceIcon(set.items[i]);
                if (tex != null && e.type == EventType.Repaint) GUI.DrawTexture(new Rect(ico.x + 5, ico.y + 5, ico.width - 10, ico.height - 10), tex, ScaleMode.ScaleToFit, true);
                HoverText.Request(ico, name);
            }
            y = y + ResItemH + sz + 18;
            (int setItems, int setCost) = set == null ? (0, 0) : ChibiSets.WholeSet(set);
            // The arguments use integer division; for example, setItems = 2500 gives 250 and 3.
            TextFit.Label(new Rect(rx, y, rw, 50), GameText.Get("welcome.bonus", setItems / 10, 1 + setItems / 1000, setCost / 10f), new GUIStyle(NeonGui.Label) { fontSize = 17, wordWrap = true, richText = true });
            y += 56;
            TextFit.Label(new Rect(rx, y, rw, 50), GameText.Get("welcome.worn"), new GUIStyle(NeonGui.Small) { fontSize = 14, wordWrap = true });
            y += 46;
            TextFit.Label(new Rect(rx, y, rw, 60), "<color=#" + ColorUtility.ToHtmlStringRGB(BetaCyan) + "><b>" + W("welcome.exclusive") + "</b></color>", new GUIStyle(NeonGui.Label) { fontSize = 16, wordWrap = true, richText = true });
        }
        // Go stores the seen marker, saves, resets the timer and hands control back through
        // PopupDone.
        if (UiKit.Button(new Rect(p.center.x - 160, p.yMax - 78, 320, 56), GameText.Get("welcome.go"), UiKit.Kind.Primary, null, 26)) {
            _profile.WelcomeSeen = "alpha";
            ProfileStore.Save(_profile);
            _welcomeAt = -1f;
            GameAudio.Play("klik", MenuFadeIn);
            PopupDone();
        }
        // Hover text is queued for each icon and drawn here, after the panel, so it appears on
        // top.
        HoverText.DrawPending(w, h);
        // Marks leftover mouse and scroll events as used, so GUI code that runs later in the same
        // pass does not react to them.
        if (e.isMouse || e.type == EventType.ScrollWheel) e.Use();
    }

    /// <summary>
    /// The key must have the form "section/id", split at the first '/'. Sections "vlag", "sticker"
    /// and "div" are looked up in BrulArt; any other section is read as a ChibiCatalog section. A
    /// missing entry gives a null texture, and its name falls back to the id or the text key.
    /// </summary>
    static (Texture2D tex, string name) PieceIcon(string key) {
        int i = key.IndexOf('/');
        string section = key.Substring(0, i), id = key.Substring(i + 1);
        if (section == "vlag") {
            BrulArt.Flag f = BrulArt.FindFlag(id);
            return (f != null ? BrulArt.Texture(f.icon) : null, BrulArt.FlagName(id));
        }
        if (section == "sticker") {
            BrulArt.Sticker s = BrulArt.FindSticker(id);
            return (s != null ? BrulArt.Texture(s.file) : null, s != null ? BrulArt.StickerName(s) : id);
        }
        if (section == "div") {
            BrulArt.Div d = BrulArt.FindDiv(id);
            return (d != null ? BrulArt.Texture(d.icon) : null, d != null ? BrulArt.DivName(d) : id);
        }
        ChibiCatalog.Item item = ChibiCatalog.Get(section, id);
        return (item != null ? ChibiCatalog.Texture(item.icon) : null, GameText.Get("chibi.item." + section + "." + id));
    }

    /// <summary>
    /// Ninety pieces are placed from i * 7919 without any random state, so each frame draws the
    /// same layout shifted in time. For i = 1, R = 7919 gives speed 149, start offset 3.676, x at
    /// 0.947 * w and size 10. The y value wraps through h + 40, so pieces re-enter from 20 px above
    /// the top.
    /// </summary>
    static void Confetti(float w, float h, float t) {
        if (Event.current.type != EventType.Repaint) return;
        Color[] col = { BetaCyan, BetaPurple, new Color32(255, 210, 74, 255), Color.white };
        for (int i = 0; i < 90; i++) {
            int R = i * 7919;
            int spd = 60 + R % 90;
            float y0 = (R % 1000) / 1000f * 4f;
            float y = ((t + y0) * spd) % (h + 40) - 20;
            float x = (R * 13 % 1000) / 1000f * w + Mathf.Sin(t * 1.5f + i) * 24f;
            int size = 5 + R % 6;
            float spin = Mathf.Abs(Mathf.Sin(t * (2 + i % 3) + i));
            Color c = col[i % col.Length];
            c.a = Mathf.Clamp01(t * 2f) * 0.85f;
            NeonGui.Fill(new Rect(x, y, size, Mathf.Max(1, size * spin)), c);
        }
    }

    /// <summary>
    /// Runs before the first scene loads and creates one persistent GameApp. It is skipped in batch
    /// mode or when a GameApp already exists.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() {
        if (Application.isBatchMode || FindAnyObjectByType<GameApp>() != null) return;
        GameObject go = new GameObject("GameApp");
        DontDestroyOnLoad(go);
        go.AddComponent<GameApp>();
    }

    void Start() {
        GraphicsQuality.Apply();
        TankTyrant.Presentation.Updates.UpdateNotifier.InBattle = () => _screen == Screen.Playing;
        Application.targetFrameRate = 120;
        UnityEngine.InputSystem.InputSystem.settings.scrollDeltaBehavior = UnityEngine.InputSystem.InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms;
        Application.runInBackground = true;
        GameSettings.MusicBackOnce();
        GameSettings.MusicDefaultHalfOnce();
        SteamService.Boot();
        GameCamera.Get();
        ChibiSets.Load();
        RankSets.Load();
        // The profile must be loaded before the error reporter, the closed-match check, the rank
        // grant and MetaScreens, which all use it.
        _profile = ProfileStore.Load();
        Economy.TradeInUselessTokens(_profile);
        Onboarding.AllUnlocked = false;
        ErrorReporter.Profile = _profile;
        ErrorReporter.Context = () => _screen == Screen.Playing && _controller != null ? "match · " + _controller.ReportContext : "screen " + _screen;
        ErrorReporter.Install(gameObject);
        PenaltyForClosedMatch();
        if (RankSets.Grant(_profile) > 0) ProfileStore.Save(_profile);
        _meta = new MetaScreens(_profile) { Navigate = Navigate, StartTutorial = StartBattleTutorial, StartTour = StartTour, ShowJoinStreamer = () => GameServer.StreamersEnabled && GameServer.Registered(_profile) };
        GameSettings.Apply();
        // When an automatic start is requested, the rest of start-up is skipped, including the
        // server calls and the online, resume, cloud and streamer setup.
        if (StartAutoIfAsked()) return;
        if (!string.IsNullOrEmpty(_profile.PlayerName)) GrantBetaSet();
        if (_profile.EasyMode) Economy.SyncCasualFromGear(_profile);
        // A registered player gets a profile refresh, which may queue an account-deletion reminder
        // in local time, plus friend, stats, wallet and app-open calls. An unregistered player who
        // has a name that was not rejected is registered instead.
        if (GameServer.Registered(_profile)) {
            GameServer.RefreshMe(_profile, _ => {
                DateTime? when = GameServer.DeleteAt;
                if (when.HasValue) _friendToasts.Enqueue(GameText.Get("account.delete_reminder", when.Value.ToLocalTime().ToString("d MMM yyyy HH:mm")));
            });
            GameServer.Friends(_profile, (_, __) => { });
            GameServer.ReportStats(_profile);
            GameServer.SyncWallet(_profile);
            GameServer.Step(_profile, "app_open");
        } else if (!string.IsNullOrEmpty(_profile.PlayerName) && !_profile.NameRejected) {
            GameServer.Register(_profile, _profile.PlayerName, _ => { });
        }
        _pendingMode = UnityEngine.Screen.fullScreenMode;
        InitOnline();
        InitResume();
        InitCloud();
        InitStreamers();
        StartSteam();
        StartMayhemDevIfAsked();
        StartMegaDevIfAsked();
    }

    /// <summary>
    /// When a suspended match has already been written, quitting leaves it alone; otherwise a match
    /// that can be deserted is deserted now.
    /// </summary>
    void OnApplicationQuit() {
        if (_suspendWritten) return;
        if (_controller != null && _controller.CanDesert) Desert();
    }

    /// <summary>
    /// Stores -1 when no match is underway, 0 for a running match and 1 for an online pvp match.
    /// The profile is saved only when the value changes. The flag is not updated while a resume
    /// offer is pending or while _closedOnlineSince is set.
    /// </summary>
    void TrackMatchUnderway() {
        if (_resumeOffer != null || _closedOnlineSince >= 0f) return;
        // Tutorials and matches that are still catching up do not count as underway.
        int want = _screen == Screen.Playing && _controller != null && _controller.CanDesert && _tutorial == null && !_controller.CatchingUp ? (_online != null && _online.mode == "pvp" ? 1 : 0) : -1;
        if (want == _profile.MatchUnderway) return;
        _profile.MatchUnderway = want;
        ProfileStore.Save(_profile);
    }

    /// <summary>
    /// Runs at start-up on the flag from the last session. With no match recorded underway, any
    /// suspended match is deleted. Otherwise a resume is tried first, and the penalty for the
    /// stored kind is applied only if no resume happens.
    /// </summary>
    void PenaltyForClosedMatch() {
        if (_profile.MatchUnderway < 0) { SuspendedMatch.Delete(); return; }
        if (ResumeInsteadOfPenalty()) return;
        ApplyClosedPenalty(_profile.MatchUnderway);
    }

    /// <summary>Gives the current phase's event set (idempotent) and saves when it changed anything.</summary>
    void GrantBetaSet() {
        if (BetaSets.Grant(_profile)) ProfileStore.Save(_profile);
    }
}
}
