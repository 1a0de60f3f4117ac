using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TankTyrant.UI
{
    /// <summary>
    /// The launcher's themed button: a neon border around a dark face. It paints everything
    /// itself, so subclasses such as FlagButton draw their face in PaintContent over the fill.
    /// </summary>
    internal class NeonButton : Control
    {
        /// <summary>Zero leaves the border to the subclass (FlagButton draws its own).</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int BorderWidth { get; set; } = 2;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color Accent { get; set; } = Color.FromArgb(0, 229, 255);

        /// <summary>Kept by the mouse enter and leave events, so painting can brighten on hover.</summary>
        protected bool IsHovered { get; private set; }

        public NeonButton()
        {
            // Painted whole in OnPaint and double-buffered, so the hover repaint does not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(14, 14, 28);
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { IsHovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { IsHovered = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (BorderWidth > 0)
                using (var border = new Pen(IsHovered ? Accent : Color.FromArgb(140, Accent), BorderWidth) { Alignment = PenAlignment.Inset })
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            // The face is filled 3 px inside the bounds, and the content is drawn over it.
            var rect = new Rectangle(3, 3, Width - 6, Height - 6);
            using (var face = new SolidBrush(Color.FromArgb(IsHovered ? 40 : 24, 24, 48))) g.FillRectangle(face, rect);
            PaintContent(g, rect);
            base.OnPaint(e);
        }

        /// <summary>Draws the button's face inside the filled rectangle: its text, by default.</summary>
        protected virtual void PaintContent(Graphics g, Rectangle rect)
        {
            TextRenderer.DrawText(g, Text, Font, rect, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
