using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Class logo art, loaded from UI/Classes by tank id.</summary>
    public static class ClassLogo
    {
        /// <summary>
        /// Null or empty ids load nothing and return null.
        /// </summary>
        public static Texture2D Texture(string tankId, int rank = 0)
        {
            if (string.IsNullOrEmpty(tankId)) return null;
            // From rank 2 on, `{id}_{rank}` art is used when it exists (rank capped at 8); otherwise the base art.
            if (rank >= 2)
            {
                var ladder = Resources.Load<Texture2D>(string.Format("UI/Classes/{0}_{1}", tankId, Mathf.Min(rank, 8)));
                if (ladder != null) return ladder;
            }
            return Resources.Load<Texture2D>("UI/Classes/" + tankId);
        }

        /// <summary>The class logo with a milestone rim from 10 on; with shine, drawn as a shield badge instead of
        /// the plain logo.</summary>
        public static void DrawRimmed(Rect r, string tankId, int milestone, int rank = 0, bool shine = false, int shineLevel = 0)
        {
            // Drawn on Repaint only, so layout and input passes leave the rim alone; below
            // milestone 10 no rim is drawn.
            if (milestone >= 10 && UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
            {
                var col = RimColor(milestone);
                // Integer division grows the rim in steps of ten, e.g. milestone 45 gives a pad of
                // 2 + 4 × 0.6 = 4.4.
                float pad = 2f + (milestone / 10) * 0.6f;
                var big = new Rect(r.x - pad, r.y - pad, r.width + 2 * pad, r.height + 2 * pad);
                var prev = UnityEngine.GUI.color;
                UnityEngine.GUI.color = new Color(col.r, col.g, col.b, UnityEngine.GUI.color.a);
                UnityEngine.GUI.DrawTexture(big, SpriteFactory.Circle.texture, ScaleMode.ScaleToFit, true);
                // A dark disc one pixel inside the logo rect covers the centre, leaving only the
                // outer ring coloured.
                UnityEngine.GUI.color = new Color(0.08f, 0.06f, 0.10f, UnityEngine.GUI.color.a);
                UnityEngine.GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), SpriteFactory.Circle.texture, ScaleMode.ScaleToFit, true);
                // GUI.color is restored so later controls are not tinted by the rim.
                UnityEngine.GUI.color = prev;
            }
            // Without shine, or without logo art, the plain logo is drawn instead of the badge.
            var emblem = shine ? Texture(tankId, rank) : null;
            if (emblem != null)
                BadgeFx.Draw(r, emblem, shineLevel > 0 ? Mathf.Clamp(shineLevel, 1, 10) : Mathf.Clamp(Mathf.Max(1, rank) + 2, 1, 10), true, BadgeFx.BadgeShape.Shield);
            else Draw(r, tankId, rank);
        }

        public static void Draw(Rect r, string tankId, int rank = 0)
        {
            var tex = Texture(tankId, rank);
            // A missing texture draws nothing, and draws outside Repaint are skipped.
            if (tex == null || UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            UnityEngine.GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true);
        }

        // The rim tint by milestone: copper 10, gray 40, gold 70, purple 100 (#CD7F32, #CDD6E0, #FFD24A, #C9A2FF).
        public static Color RimColor(int milestone)
        {
            return milestone >= 100 ? new Color32(0xC9, 0xA2, 0xFF, 255)
                 : milestone >= 70 ? new Color32(0xFF, 0xD2, 0x4A, 255)
                 : milestone >= 40 ? new Color32(0xCD, 0xD6, 0xE0, 255)
                 : new Color32(0xCD, 0x7F, 0x32, 255);
        }
    }
}
