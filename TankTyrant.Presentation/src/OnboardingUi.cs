using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    // Onboarding glue for the UI: pays out finished tasks, records visits and
    // explains why tiles are still locked.
    public static class OnboardingUi
    {
        // The "new" dots are switched off.
        const bool NoDots = true;

        // Task text in the player's language, using the casual wording in easy mode
        // when one exists.
        static string TaskText(PlayerProfile p, OnboardingStep step)
        {
            string key = "onboarding." + step.Id + ".task";
            var casual = p.EasyMode ? GameText.Get(key + ".casual") : null;
            // GameText.Get evidently returns the key itself when a text is missing, so that result
            // counts as no casual wording.
            return casual != null && casual != key + ".casual" ? casual : GameText.Get(key);
        }

        public static void Report(PlayerProfile p, string task)
        {
            // A null result means nothing was completed; no progress record, save or sound
            // follows.
            var done = Onboarding.Report(p, task);
            if (done == null)
            {
                return;
            }
            ProgressOps.Record(p, ProgressOps.TaskOp(task));
            ProfileStore.Save(p);
            Toasts.Enqueue(GameText.Get("onboarding.task_paid",
                TaskText(p, done), done.Reward.ToString("N0")));
            GameAudio.Play("charm_rinkel", 0.5f);
        }

        public static void Visit(PlayerProfile p, string id)
        {
            if (Onboarding.Visit(p, id))
            {
                ProfileStore.Save(p);
            }
        }

        // Why a tile stays shut: the first match comes before everything else,
        // otherwise the number of matches still to go.
        public static string LockedText(PlayerProfile p, string id)
        {
            // && binds tighter than ||: a tile one match away before the first match also shows
            // the first-match message.
            if (id == "first_match" || Onboarding.BeforeFirstMatch(p) && Onboarding.MatchesToGo(p, id) <= 1)
            {
                return GameText.Get("onboarding.locked_first");
            }
            var step = Onboarding.Step(id);
            if (step != null)
            {
                return GameText.Get("onboarding.locked", step.Matches, Onboarding.MatchesToGo(p, id));
            }
            // Empty when the id is not a known step.
            return "";
        }

        public static void NewDot(Rect r, PlayerProfile p, string id)
        {
            DrawDot(new Rect(r.xMax - 12, r.y + 4, 10, 10), p, id);
        }

        // The dot goes just past the end of the centred caption, measured with the
        // same text style.
        public static void NewDotAfter(Rect r, string text, int size, PlayerProfile p, string id)
        {
            // Measures with the same style as the caption, so the dot sits past the text, not the
            // rect.
            float w = UiKit.TextStyle(size, TextAnchor.MiddleCenter, null).CalcSize(new GUIContent(text)).x;
            DrawDot(new Rect(r.center.x + w / 2 + 4, r.center.y - size * 0.55f, 9, 9), p, id);
        }

        static void DrawDot(Rect dot, PlayerProfile p, string id)
        {
        }

        public static readonly Queue<string> Toasts = new Queue<string>();
    }
}
