/*
 * Draws a language-selection button as a small flag inside a 3-pixel inset. The language code
 * picks one of several flag drawings, all built from the shared Fill helper. The Selected and
 * Unavailable flags decide the tint and frame that OnPaint lays over whatever the base painted.
 * Helpers that change smoothing or clipping put them back, so later drawing on the same Graphics
 * is unaffected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TankTyrant.Localization;
using TankTyrant.UI;

namespace TankTyrant.Launcher
{
    internal sealed class FlagButton : NeonButton
    {
        private readonly string _language;
        /// <summary>
        /// Hidden from designer serialization, so forms never write the value into generated code;
        /// as a plain auto-property, a change only shows after the control repaints.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Selected { get; set; }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Unavailable { get; set; }

        /// <summary>
        /// BorderWidth is zeroed because OnPaint draws its own frame.
        /// </summary>
        public FlagButton(string language) { _language = language; BorderWidth = 0; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            var rect = new Rectangle(3, 3, Width - 6, Height - 6);
            // Unavailable wins over Selected: a mostly opaque grey (alpha 215) nearly hides the
            // flag. An unselected button gets a dark tint of alpha 120, lightened to 40 on hover,
            // and a selected one gets none.
            if (Unavailable) using (var fill = new SolidBrush(Color.FromArgb(215, 72, 72, 82))) g.FillRectangle(fill, rect);
            else if (!Selected) using (var fill = new SolidBrush(Color.FromArgb(IsHovered ? 40 : 120, 8, 8, 20))) g.FillRectangle(fill, rect);
            // Inset alignment keeps the pen inside the bounds, so the 2-pixel accent frame of a
            // selected button is not cut off at the edge.
            using (var border = new Pen(Selected ? Accent : Color.FromArgb(70, 170, 175, 200),
                Selected ? 2 : 1)
            { Alignment = PenAlignment.Inset })
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        protected override void PaintContent(Graphics g, Rectangle rect)
        {
            var inner = new Rectangle(3, 3, Width - 6, Height - 6);
            // Codes outside these seven fall through with nothing drawn.
            switch (_language)
            {
                case "nl": Horizontal(g, inner, Color.FromArgb(174, 28, 40), Color.White, Color.FromArgb(33, 70, 139)); break;
                case "de": Horizontal(g, inner, Color.Black, Color.FromArgb(221, 0, 0), Color.FromArgb(255, 206, 0)); break;
                case "fr": Vertical(g, inner, Color.FromArgb(0, 35, 149), Color.White, Color.FromArgb(237, 41, 57)); break;
                case "es": Spain(g, inner); break;
                case "en": UnionJack(g, inner); break;
                case "ja": Japan(g, inner); break;
                case "ko": Korea(g, inner); break;
            }
        }

        private static void Horizontal(Graphics g, Rectangle r, Color a, Color b, Color c)
        {
            // The first two bands are one pixel taller than a third, so each overlaps the next and
            // no seam shows at fractional edges; the last band takes the remainder. Example:
            // height 24 gives band 8 and fills rows 0–9, 8–17 and 16–24 below r.Y.
            float band = r.Height / 3f;
            Fill(g, a, r.X, r.Y, r.Width, band + 1);
            Fill(g, b, r.X, r.Y + band, r.Width, band + 1);
            Fill(g, c, r.X, r.Y + 2 * band, r.Width, r.Height - 2 * band);
        }

        private static void Vertical(Graphics g, Rectangle r, Color a, Color b, Color c)
        {
            float band = r.Width / 3f;
            Fill(g, a, r.X, r.Y, band + 1, r.Height);
            Fill(g, b, r.X + band, r.Y, band + 1, r.Height);
            Fill(g, c, r.X + 2 * band, r.Y, r.Width - 2 * band, r.Height);
        }

        private static void Spain(Graphics g, Rectangle r)
        {
            var red = Color.FromArgb(170, 21, 27);
            Fill(g, red, r.X, r.Y, r.Width, r.Height);
            Fill(g, Color.FromArgb(241, 191, 0), r.X, r.Y + r.Height / 4f, r.Width, r.Height / 2f);
        }

        private static void Japan(Graphics g, Rectangle r)
        {
            Fill(g, Color.White, r.X, r.Y, r.Width, r.Height);
            // The disc diameter is 60% of the height and the disc is centred both ways; smoothing
            // is restored after the anti-aliased fill.
            float diameter = r.Height * 0.6f;
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var disc = new SolidBrush(Color.FromArgb(188, 0, 45)))
                g.FillEllipse(disc, r.X + (r.Width - diameter) / 2f, r.Y + (r.Height - diameter) / 2f, diameter, diameter);
            g.SmoothingMode = old;
        }

        private static void Korea(Graphics g, Rectangle r)
        {
            Fill(g, Color.White, r.X, r.Y, r.Width, r.Height);
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The centre disc's diameter is half the height. GDI+ angles run clockwise from the
            // x-axis, so 180–360 paints the upper half red and 0–180 the lower half blue.
            float d = r.Height * 0.5f;
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            using (var red = new SolidBrush(Color.FromArgb(205, 46, 58)))
                g.FillPie(red, cx - d / 2, cy - d / 2, d, d, 180, 180);
            using (var blue = new SolidBrush(Color.FromArgb(0, 71, 160)))
                g.FillPie(blue, cx - d / 2, cy - d / 2, d, d, 0, 180);
            using (var pen = new Pen(Color.Black, Math.Max(1f, r.Height / 14f)))
            {
                float dashWidth = r.Height * 0.16f;
                // There is one group per corner, set a third of the width and 30% of the height
                // from the centre; each group has three short strokes a twelfth of the height
                // apart.
                foreach (var (signX, signY) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
                {
                    float x = cx + signX * r.Width * 0.33f;
                    float y = cy + signY * r.Height * 0.3f;
                    for (int offset = -1; offset <= 1; offset++)
                        g.DrawLine(pen, x - dashWidth / 2, y + offset * r.Height / 12f, x + dashWidth / 2, y + offset * r.Height / 12f);
                }
            }
            g.SmoothingMode = old;
        }

        private static void UnionJack(Graphics g, Rectangle r)
        {
            var blue = Color.FromArgb(1, 33, 105);
            var red = Color.FromArgb(200, 16, 46);
            GraphicsState state = g.Save();
            // The clip keeps the wide diagonal strokes, which are centred on corner-to-corner
            // lines, from spilling outside the inset.
            g.SetClip(r);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Fill(g, blue, r.X, r.Y, r.Width, r.Height);
            using (var cross = new Pen(Color.White, r.Height / 4.5f))
            using (var diagonal = new Pen(red, r.Height / 12f))
            {
                // Wide white diagonals go first and thin red ones over them; the straight cross is
                // filled afterwards, so it covers the diagonals where they meet.
                g.DrawLine(cross, r.Left, r.Top, r.Right, r.Bottom);
                g.DrawLine(cross, r.Right, r.Top, r.Left, r.Bottom);
                g.DrawLine(diagonal, r.Left, r.Top, r.Right, r.Bottom);
                g.DrawLine(diagonal, r.Right, r.Top, r.Left, r.Bottom);
            }
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            float whiteWidth = r.Height / 3f;
            float redWidth = r.Height / 5f;
            // The white cross is a third of the height wide and the red a fifth; red is drawn
            // last, so a white edge remains on each side.
            Fill(g, Color.White, r.X, cy - whiteWidth / 2, r.Width, whiteWidth);
            Fill(g, Color.White, cx - whiteWidth / 2, r.Y, whiteWidth, r.Height);
            Fill(g, red, r.X, cy - redWidth / 2, r.Width, redWidth);
            Fill(g, red, cx - redWidth / 2, r.Y, redWidth, r.Height);
            g.Restore(state);
        }

        private static void Fill(Graphics g, Color color, float x, float y, float w, float h)
        {
            using (var brush = new SolidBrush(color)) g.FillRectangle(brush, x, y, w, h);
        }
    }
}
