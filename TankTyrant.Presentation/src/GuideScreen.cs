/*
 * Draws the guide screen: a topic list on the left and, on the right, either a scrolling guide
 * text or the Ask chat with an animated helper. `_topic` picks which of the two the right side
 * shows. In the chat, a sent question is added to `_chat` at once and queued in `_asks`. `Pump`
 * sends queued questions to `GameServer.Ask`. `Show` inserts each reply right after the question
 * it answers, tracked by the `_answered` count of the player's lines. Scroll heights are measured
 * while drawing and fed back into the next frame's scroll view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Guide: guides and Q&amp;A.</summary>
    public sealed class GuideScreen
    {
        /// <summary>
        /// Row order follows this array, and `_topic` indexes into it; each name also builds the
        /// text keys "guide.&lt;name&gt;.title" and "guide.&lt;name&gt;.body".
        /// </summary>
        public static readonly string[] Topics =
        {
            "basics", "aim", "specials", "abilities", "heals", "terrain", "tanks", "modules",
            "kits", "stats", "damage", "economy", "ranked", "medals", "looks", "clans", "pve"
        };

        private int _topic = -1;             // -1 = the Ask chat, 0.. a guide topic
        private Vector2 _scroll;
        /// <summary>
        /// Content height measured in the last frame and used as the next frame's scroll view
        /// height; 400 only serves until the first measurement.
        /// </summary>
        private float _contentHeight = 400f;
        /// <summary>
        /// Mine is true for the player's own lines; replies are inserted after their question
        /// rather than appended.
        /// </summary>
        private readonly List<(bool Mine, string Text)> _chat = new List<(bool, string)>();
        private string _question = "";
        private AskQueue _asks = new AskQueue();
        public PlayerProfile Profile;
        public Action StartTutorial;
        public Action StartTour;

        int _answered;                       // lines of the queue already in the chat
        Vector2 _chatScroll;
        float _chatHeight;
        /// <summary>
        /// Set whenever a line is added, and cleared by the next Repaint once the view has been
        /// moved to the bottom.
        /// </summary>
        bool _scrollDown;
        static AvatarLook _helper;           // a chibi as helper, the same every time

        public void OpenAsk() { _topic = -1; }

        /// <summary>Turns the light markdown of an answer (bullets, headings, bold, italics) into
        /// rich text. Tags already in the text are defused first.</summary>
        public static string Markdown(string text)
        {
            // the chat is plain text: tags would be displayed and could hurt the layout
            text = text.Replace("<", "‹").Replace(">", "›");
            // Carriage returns go first, so "\r\n" and "\n" split the same way.
            var lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
            var line = lines[i];
            string trimmed = line.TrimStart();
            // Bullets keep their indentation: "  - Tanks" becomes "  • Tanks".
            if (trimmed.StartsWith("* ") || trimmed.StartsWith("- "))
                line = new string(' ', line.Length - trimmed.Length) + "• " + trimmed.Substring(2);
            else if (trimmed.StartsWith("#"))
                line = "**" + trimmed.TrimStart('#').Trim() + "**";
            // The lazy match makes "**a** and **b**" two bold spans rather than one; __x__ is bold
            // too.
            line = Regex.Replace(line, @"\*\*(.+?)\*\*|__(.+?)__",
                m => "<b>" + (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) + "</b>");
            // A single asterisk is italic only if it touches no word character or other asterisk
            // outside and no space inside, so "*fast*" turns italic while "2*3*4" and "a * b" stay
            // as they are.
            line = Regex.Replace(line, @"(?<![\w*])\*(?!\s)(.+?)(?<!\s)\*(?![\w*])", "<i>$1</i>");
            lines[i] = line;
            }
            return string.Join("\n", lines);
        }

        public void Draw(Rect area)
        {
            var left = UiKit.Panel(new Rect(area.x, area.y, 300f, area.height), GameText.Get("guide.topics"));
            UiMarks.Mark("help.topics", new Rect(area.x, area.y, 300f, Mathf.Min(area.height, 160f)));
            // The Ask row always takes the first slot, above every topic.
            if (NeonGui.Choice(new Rect(left.x, left.y, left.width, 34f), "<color=#FFD24A>?</color>  " + GameText.Get("ask.title"), _topic == -1))
                _topic = -1;
            // only the rows that fit below Ask
            for (int i = 0; i < Topics.Length; i++)
            {
                // Topic i sits one 38-pixel slot below Ask, so topic 0 starts 44 pixels down; the
                // loop stops at the first row that would pass the panel's bottom.
                var row = new Rect(left.x, left.y + (i + 1) * 38 + 6f, left.width, 34f);
                if (row.yMax > left.yMax) break;
                // Choosing a topic also scrolls its text back to the top.
                if (NeonGui.Choice(row, GameText.Get("guide." + Topics[i] + ".title"), _topic == i))
                { _topic = i; _scroll = Vector2.zero; }
            }

            // The right side fills what is left after the 300-pixel list and a 12-pixel gap.
            var right = new Rect(area.x + 300f + 12f, area.y, area.width - 300f - 12f, area.height);
            if (_topic < 0)
            {
                DrawAsk(UiKit.Panel(right, GameText.Get("ask.title")));
                return;
            }

            var inner = UiKit.Panel(right, GameText.Get("guide." + Topics[_topic] + ".title"));
            var style = new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 17, richText = true, alignment = TextAnchor.UpperLeft };
            float innerW = inner.width - 24f;
            // The content height comes from the previous frame, so a height change shows up one
            // frame later.
            _scroll = UiKit.BeginScroll(inner, _scroll, new Rect(0, 0, innerW, _contentHeight));
            float ty = 0f;
            string body = GameText.Get("guide." + Topics[_topic] + ".body");
            // Paragraphs are split at blank lines and each is measured at the inner width, so
            // wrapped text gets its full height.
            foreach (string paragraph in body.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var content = new GUIContent(paragraph);
                float h = style.CalcHeight(content, innerW);
                TextFit.Label(new Rect(0, ty, innerW, h), paragraph, style);
                ty += h + 14f;
            }
            // For the stats topic, a table of every stat is added after the text.
            if (Topics[_topic] == "stats")
                ty = DrawStats(ty, innerW);
            // The basics end with the two guided starts that MetaScreens hands over.
            if (Topics[_topic] == "basics")
            {
                if (UiKit.Button(new Rect(0, ty, 240f, 40f), GameText.Get("tutorial.title"), UiKit.Kind.Primary)) StartTutorial?.Invoke();
                if (UiKit.Button(new Rect(252f, ty, 240f, 40f), GameText.Get("tour.title"))) StartTour?.Invoke();
                ty += 54f;
            }
            // The stored height is never smaller than the panel, so the view never ends above the
            // panel's bottom.
            _contentHeight = Mathf.Max(inner.height, ty + 10f);
            GUI.EndScrollView();
        }

        // ---------------- Q&A with a helper ----------------

        public static AvatarLook Helper()
        {
            // Built once and cached in a static, so every GuideScreen shows the same helper.
            if (_helper != null) return _helper;
            _helper = AvatarLook.Default(AvatarBody.Female);
            // a fixed outfit, item by item; whatever the catalog lacks is skipped
            foreach (var (slot, id) in new[]
            {
                ("haar", "golvend"), ("ogen", "blij"), ("mond", "open"), ("gezicht", "sproeten"),
                ("hoofddeksel", "bloemenkrans"), ("oren", "knopjes"), ("hals", "kettinkje"),
                ("boven", "vest"), ("onder", "plooirok"), ("sokken", "kniekousen"),
                ("schoenen", "bandschoentjes"), ("pols", "vriendschap")
            })
            {
                // Missing items are skipped; found ones are set in the catalog's default color.
                var item = ChibiCatalog.Get(slot, id);
                if (item != null) _helper.Set(slot, id, item.defaultColor);
            }
            return _helper;
        }

        /// <summary>Dev: stages a fixed chat in the Ask tab for screenshots. 1 keeps the helper
        /// thinking, and any other value shows its answer.</summary>
        internal static int ShotsChat;

        /// <summary>
        /// The last `ShotsChat` value staged; `ShotsApply` rebuilds the chat only when it differs.
        /// </summary>
        int _shotsShown;

        void DrawAsk(Rect inner)
        {
            // A 170-pixel column for the helper, left of the chat.
            var side = new Rect(inner.x, inner.y, 170f, inner.height);
            NeonGui.Fill(new Rect(side.x, side.yMax - 70f, side.width, 70f), new Color(1f, 0.82f, 0.29f, 0.06f));
            // Runs before `Pending` is read, so a staged queue already counts as thinking in this
            // frame.
            ShotsApply();
            // the helper bounces faster while an answer is on the way
            bool thinking = _asks.Pending;

            // While thinking the helper sways ±4 pixels at a fast rate; while idle it sways ±3
            // pixels, more slowly.
            float bounce = Mathf.Sin(Time.unscaledTime * (thinking ? 7f : 2f)) * (thinking ? 4f : 3f);
            ChibiPainter.Draw(new Rect(side.x + 6f, side.yMax - 330f + bounce, side.width - 12f, 300f), Helper(), false, false);
            UiKit.Text(new Rect(side.x, side.yMax - 28f, side.width, 24f), GameText.Get("ask.helper_name"), 16, TextAnchor.MiddleCenter, UiKit.Gold, 0f, UiKit.Body);

            inner = new Rect(inner.x + side.width + 14f, inner.y, inner.width - side.width - 14f, inner.height);
            float fieldH = 40f;
            // The list leaves room for the 40-pixel field and a 12-pixel gap.
            var list = new Rect(inner.x, inner.y, inner.width, inner.height - fieldH - 12f);
            float lw = list.width - 24f;

            // The player's own lines are drawn without rich text; replies went through `Markdown`,
            // so their style keeps it.
            var rightText = new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 16, richText = false, alignment = TextAnchor.UpperRight };
            var leftText = new GUIStyle(NeonGui.Label) { wordWrap = true, fontSize = 16, richText = true, alignment = TextAnchor.UpperLeft };
            // Scroll height comes from the previous frame's `_chatHeight`, but is never less than
            // the list.
            _chatScroll = UiKit.BeginScroll(list, _chatScroll, new Rect(0, 0, lw, Mathf.Max(list.height, _chatHeight)));
            float cy = 4f;
            var view = new List<(bool, string)>();
            // The welcome line is only placed in the view, not in `_chat`; it is not Mine, so
            // `AfterMine` counts are unaffected.
            if (_chat.Count == 0) view.Add((false, GameText.Get("ask.welcome")));
            view.AddRange(_chat);
            // The dots go after the player's line numbered `_answered` + `HeadLines`, counting
            // only Mine lines; -1 draws no dots.
            int waitAt = thinking ? AfterMine(view, _answered + _asks.HeadLines) : -1;
            // The loop runs one step past the end, so the dots can also follow the last line.
            for (int i = 0; i <= view.Count; i++)
            {
                if (i == waitAt) cy = DrawWaiting(cy, lw, leftText);
                if (i == view.Count) break;
                var (mine, t) = view[i];
                var sty = mine ? rightText : leftText;
                // Own bubbles shrink to the text width plus 30, capped at 80% of the width; helper
                // bubbles always take the full 80%.
                float w = mine ? Mathf.Min(lw * 0.8f, sty.CalcSize(new GUIContent(t)).x + 30f) : lw * 0.8f;
                // Height is measured inside 12 pixels of side padding, plus 16 for top and bottom.
                float h = sty.CalcHeight(new GUIContent(t), w - 24f) + 16f;
                var bub = new Rect(mine ? lw - w : 0, cy, w, h);
                NeonGui.Fill(bub, mine ? new Color(1f, 0.69f, 0.36f, 0.18f) : new Color(1f, 1f, 1f, 0.06f));
                if (!mine)
                {
                    NeonGui.Fill(new Rect(bub.x, bub.y, 3f, bub.height), UiKit.Gold);
                    // Eight one-pixel columns left of the bubble, from 14 down to 7 pixels tall,
                    // form a small gold tail toward the helper.
                    for (int step = 0; step < 8; step++)
                        NeonGui.Fill(new Rect(bub.x - 8 + step, bub.y + 12 + step * 0.5f, 1f, 14 - step), UiKit.Gold);
                }
                TextFit.Label(new Rect(bub.x + 12, bub.y + 8, bub.width - 24, h - 16), t, sty);
                cy += h + 10f;
            }
            // Stored for the next frame's scroll height.
            _chatHeight = cy;
            GUI.EndScrollView();
            // The scroll is moved only on Repaint, once `_chatHeight` includes the new line: a
            // height of 900 in a 500-pixel list scrolls to 400.
            if (_scrollDown && Event.current.type == EventType.Repaint)
            {
                _chatScroll.y = Mathf.Max(0f, _chatHeight - list.height);
                _scrollDown = false;
            }

            var field = new Rect(inner.x, inner.yMax - fieldH, inner.width - 140f, fieldH);
            var send = new Rect(field.xMax + 10f, field.y, 130f, fieldH);

            bool enter = Keyboard.current != null && (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame);
            // Enter counts only in the Repaint pass, so a single press sends once even though
            // OnGUI runs for several events per frame.
            bool sendShortcut = Event.current.type == EventType.Repaint && enter;
            _question = NavGui.TextField(field, _question ?? "", 600, new GUIStyle(GUI.skin.textField) { fontSize = 16, alignment = TextAnchor.MiddleLeft });
            bool wasEnabled = GUI.enabled;
            // Send is disabled while the trimmed question is empty; the Enter path checks the same
            // flag.
            GUI.enabled = wasEnabled && _question.Trim().Length > 0;
            if (UiKit.Button(send, GameText.Get("ask.send"), UiKit.Kind.Primary, null, 16, false) || (sendShortcut && GUI.enabled))
            {
                NavGui.Focus(field);
                string q = _question.Trim();
                _question = "";
                // The question shows at once; its answer is inserted later by `Show`.
                _chat.Add((true, q));
                _scrollDown = true;
                _asks.Add(q, Time.realtimeSinceStartupAsDouble);
                Pump();
                if (sendShortcut && Event.current.type != EventType.Layout) Event.current.Use(); // no newline in the field
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>Sends the next question the queue lets go now. If more are due later, it
        /// calls itself again at that time.</summary>
        void Pump()
        {
            // Nothing is sent when the queue returns null for now.
            string q = _asks.Next(Time.realtimeSinceStartupAsDouble);
            if (q == null) return;
            // Each result is shown. If the queue then has a later due time, `Pump` is scheduled
            // for that delay, so held questions keep going without further input.
            GameServer.Ask(Profile, q, (answer, error, retryAfter) =>
            {
                Show(_asks.Done(Time.realtimeSinceStartupAsDouble, answer, error, retryAfter));
                if (_asks.DueAt.HasValue)
                    GameServer.After((float)(_asks.DueAt.Value - Time.realtimeSinceStartupAsDouble), Pump);
            });
        }

        void Show(AskQueue.Reply reply)
        {
            // Kinds other than these three return before `_answered` changes, so nothing is
            // inserted.
            string msg;
            switch (reply.Kind)
            {
                case AskQueue.Kind.Answer: msg = Markdown(reply.Text); break;
                case AskQueue.Kind.Refused:
                    (string Id, string Text) refusal = AskQueue.RefusalText(reply.Text, reply.RetryAfter, System.DateTime.Now);
                    msg = refusal.Text == null ? GameText.Get(refusal.Id) : GameText.Get(refusal.Id, refusal.Text);
                    break;
                case AskQueue.Kind.GaveUp: msg = GameText.Get("ask.busy_later"); break;
                default: return;
            }
            // Advancing first puts the reply after its question: with [Q1, A1, Q2, Q3],
            // `_answered` going from 1 to 2 makes `AfterMine` return 3, giving [Q1, A1, Q2, A2,
            // Q3].
            _answered += reply.Lines;
            _chat.Insert(AfterMine(_chat, _answered), (false, msg));
            _scrollDown = true;
        }

        /// <summary>
        /// Returns the index just after the count-th Mine line; 0 when count ≤ 0, and the list's
        /// end when there are fewer Mine lines.
        /// </summary>
        static int AfterMine(List<(bool Mine, string Text)> lines, int count)
        {
            if (count <= 0) return 0;
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Mine && --count == 0) return i + 1;
            return lines.Count;
        }

        /// <summary>Three small lights that fade in and out until the answer comes.</summary>
        float DrawWaiting(float y, float width, GUIStyle style)
        {
            // One dot texture is made on first use and kept in a static.
            if (_dot == null) _dot = DotTexture();
            // when held back, a short note goes before the dots
            string moment = _asks.Held ? GameText.Get("ask.moment").TrimEnd('…', '.', '。', ' ') : null;
            // The height of one text line, measured on "Mg" at 400 pixels so it does not wrap.
            float h = Mathf.Ceil(style.CalcHeight(new GUIContent("Mg"), 400f));
            float momentW = moment != null ? Mathf.Ceil(style.CalcSize(new GUIContent(moment)).x) + 10f : 0f;
            float dots = 34f;
            // 12 padding + note + 34 for the dots + 12 padding, capped at 80%; with no note the
            // bubble is 58 wide.
            var bub = new Rect(0, y, Mathf.Min(width * 0.8f, 12f + momentW + dots + 12f), h + 16f);
            NeonGui.Fill(bub, new Color(1f, 1f, 1f, 0.06f));
            NeonGui.Fill(new Rect(bub.x, bub.y, 3f, bub.height), UiKit.Gold);
            for (int i = 0; i < 8; i++)
                NeonGui.Fill(new Rect(bub.x - 8 + i, bub.y + 12 + i * 0.5f, 1f, 14 - i), UiKit.Gold);
            if (moment != null)
                TextFit.Label(new Rect(bub.x + 12f, bub.y + 8f, momentW, h), moment, style);
            var oldColor = GUI.color;
            for (int i = 0; i < 3; i++)
            {
                // Each dot lags the one before by 0.9 radians. Negative sine is clamped to 0, so a
                // dot rests at 0.35 alpha half the time and rises 2 pixels at full brightness.
                float fade = Mathf.Max(0f, Mathf.Sin(Time.unscaledTime * 4.5f - i * 0.9f));
                GUI.color = new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.35f + 0.65f * fade);
                GUI.DrawTexture(new Rect(bub.x + 12 + momentW + i * 13, bub.y + 8 + (h - 8) * 0.5f + 1 - fade * 2, 8, 8), _dot);
            }
            GUI.color = oldColor;
            // The same 10-pixel gap the chat loop leaves between bubbles.
            return y + bub.height + 10f;
        }

        static Texture2D _dot;

        static Texture2D DotTexture()
        {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Distance from the pixel's centre to the texture's centre (16, 16); alpha 15
                    // − d is opaque within 14, clear beyond 15, with a one-pixel ramp between.
                    float d = Mathf.Sqrt((x + 0.5f - 16) * (x + 0.5f - 16) + (y + 0.5f - 16) * (y + 0.5f - 16));
                    t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(15f - d))); // antialiased circle
                }
            // Uploads the pixels set above to the GPU.
            t.Apply();
            return t;
        }

        void ShotsApply()
        {
            // Runs only when `ShotsChat` changes, then replaces the queue and the chat.
            if (ShotsChat == _shotsShown) return;
            _shotsShown = ShotsChat;
            _asks = new AskQueue();
            _chat.Clear();
            // a fixed exchange: one answered question, then a follow-up
            _chat.Add((true, "How do I get Tokens?"));
            _chat.Add((false, Markdown("After every match against players you can win a **Token**. Its tier is your average module tier + 1, and the Arsenal trades Tokens for modules of that tier.")));
            _chat.Add((true, "mooi"));
            // Only the first question counts as answered so far.
            _answered = 1;
            if (ShotsChat == 1)
            {
                // the follow-up is sent and held back, so the thinking animation keeps going
                double t = Time.realtimeSinceStartupAsDouble;
                _asks.Add("mooi", t);
                _asks.Next(t);                                       // sent, nothing back yet
                _asks.Done(t, null, "ask_wait", 60);                 // held back at peak load
                return;
            }
            _chat.Add((false, Markdown("Glad you like it! Anything else you want to know?")));
            // Both questions now count as answered, so no dots are drawn.
            _answered = 2;
        }

        /// <summary>
        /// One row per `StatId` value, in enum order: the name in a 222-pixel column and its
        /// description beside it. Each row is at least 24 tall. Returns the y below the last row,
        /// so Draw continues there.
        /// </summary>
        static float DrawStats(float y, float width)
        {
            var name = new GUIStyle(NeonGui.Label) { fontSize = 16, wordWrap = true };
            var body = new GUIStyle(NeonGui.Small) { fontSize = 15, wordWrap = true };
            foreach (TankTyrant.Sim.Stats.StatId id in Enum.GetValues(typeof(TankTyrant.Sim.Stats.StatId)).Cast<TankTyrant.Sim.Stats.StatId>())
            {
                string desc = HoverText.Describe(id);
                float h = Mathf.Max(24f, body.CalcHeight(new GUIContent(desc), width - 230f - 12f));
                NeonGui.Fill(new Rect(0, y - 2f, width, h + 4f), new Color(1f, 1f, 1f, 0.03f));
                TextFit.Label(new Rect(8, y, 222, h), "<b>" + GameText.Get("stat." + id) + "</b>", name);
                TextFit.Label(new Rect(234, y, width - 230f - 12f, h), desc, body);
                y += h + 8f;
            }
            return y;
        }
    }
}
