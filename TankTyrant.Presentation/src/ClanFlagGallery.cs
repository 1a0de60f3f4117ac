/*
 * Draws, on each OnGUI pass, a screenshot layout for one clan flag design over a dark fill. Mode
 * "panel" or "designer" hands a rect to the matching MetaScreens method. Any other mode shows a
 * tank on the left carrying the flag, and two columns on the right with the cloth, sticker and
 * icon at several sizes, the second column on a light background. The id is built from
 * ClanFlagArt.Prefix and Design, and textures come through BrulArt lookups.
 */
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Screenshot scene for clan flags: the flag designer, the flag panel, or
    /// a tank carrying the flag next to its cloth, stickers and icons at
    /// several sizes.
    /// </summary>
    public sealed class ClanFlagGallery : MonoBehaviour
    {
        public MetaScreens Meta;
        public string Design;

        private void OnGUI()
        {
            // A low depth draws this GUI above GUI drawn at higher depths.
            GUI.depth = -200;
            UiKit.ApplySkin();
            GUI.matrix = NeonGui.Matrix;
            if (Event.current.type == EventType.Repaint)
                NeonGui.Fill(new Rect(0, 0, NeonGui.Width, NeonGui.Height), new Color(0.1f, 0.09f, 0.15f, 1f));
            string id = ClanFlagArt.Prefix + Design;
            string mode = Mode;
            if (mode == "panel")
            {
                Meta.ShotsFlagPanel(new Rect(NeonGui.Width - 300 - 16, 16, 300, NeonGui.Height - 32), Design);
                return;
            }
            if (mode == "designer")
            {
                Meta.ShotsFlagDesigner(new Rect(16, 16, NeonGui.Width - 32, NeonGui.Height - 32), Design);
                return;
            }
            Rect left = new Rect(16, 16, NeonGui.Width * 0.55f, NeonGui.Height - 32);
            // The flag id goes in the first slot of both id arrays, and the other slots are null.
            TankShowcase.Draw(left, Meta.ShotsAvatar, Palette.Player, Time.unscaledTime,
                new[] { id, null, null }, new[] { id, null }, null, null, null, null, false, 0);
            float x = left.xMax + 16, w = NeonGui.Width - 16 - x;
            for (int i = 0; i < 2; i++)
            {
                Rect r = new Rect(x, 16 + i * (NeonGui.Height - 32) / 2f, w, (NeonGui.Height - 32) / 2f - 8);
                // The second column gets a light backdrop, so the art is shown on both dark and
                // light grounds.
                if (i == 1 && Event.current.type == EventType.Repaint)
                    NeonGui.Fill(r, new Color(0.86f, 0.88f, 0.92f));
                FlagCloth.Draw(new Rect(r.x, r.y, r.width * 0.6f, r.height * 0.62f), BrulArt.FindFlag(id), 0, null);
                Texture2D t = BrulArt.Texture(BrulArt.FindSticker(id).file);
                Texture2D own = BrulArt.Texture(BrulArt.FindFlag(id).icon);
                if (Event.current.type == EventType.Repaint)
                {
                    if (t != null)
                    {
                        float sx = r.x + r.width * 0.62f;
                        // The sticker at 36% of the column width keeping 80:58, then at 80x58 and
                        // at half that size.
                        GUI.DrawTexture(new Rect(sx, r.y + 10, r.width * 0.36f, r.width * 0.36f * 58f / 80f), t, ScaleMode.ScaleToFit, true);
                        GUI.DrawTexture(new Rect(sx, r.y + r.height * 0.5f, 80, 58), t, ScaleMode.ScaleToFit, true);
                        GUI.DrawTexture(new Rect(sx + 90, r.y + r.height * 0.5f, 40, 29), t, ScaleMode.ScaleToFit, true);
                    }
                    if (own != null)
                    {
                        float oy = r.y + r.height * 0.68f;
                        // The icon at 128x78, then at half and about a quarter of that size, in a
                        // row.
                        GUI.DrawTexture(new Rect(r.x, oy, 128, 78), own, ScaleMode.ScaleToFit, true);
                        GUI.DrawTexture(new Rect(r.x + 128 + 12, oy, 64, 39), own, ScaleMode.ScaleToFit, true);
                        GUI.DrawTexture(new Rect(r.x + 128 + 24 + 64, oy, 32, 20), own, ScaleMode.ScaleToFit, true);
                    }
                }
            }
        }

        /// <summary>designer, panel, or anything else for the tank showcase.
        /// Read at OnGUI.</summary>
        public string Mode = "designer";
    }
}
