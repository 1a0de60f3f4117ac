using System;
using System.Collections.Generic;

namespace TankTyrant.Pad;

/// <summary>A control's on-screen rectangle, Y-down, in a common (canvas) space.</summary>
public readonly struct NavRect
{
    public readonly float X, Y, W, H;
    public NavRect(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }

    public float CenterX => X + W / 2;
    public float CenterY => Y + H / 2;
    public float Right => X + W;
    public float Bottom => Y + H;

    /// <summary>Are the two rects within <paramref name="tolerance"/> of each other on all four edges?</summary>
    public bool Near(NavRect o, float tolerance) =>
        Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance &&
        Math.Abs(W - o.W) <= tolerance && Math.Abs(H - o.H) <= tolerance;

    public override string ToString() => $"({X}, {Y}, {W}×{H})";
}

/// <summary>
/// Gamepad-nav graph logic. Everything here is a pure function of rectangles.
/// </summary>
public static class NavMath
{
    /// <summary>
    /// Spatial search: among items in direction <paramref name="dir"/>, score by
    /// along-axis distance + 3x perpendicular gap, with a 40-unit penalty for any perpendicular
    /// gap. Items less than half the smaller size on that axis (at least 2 units) ahead are
    /// excluded; if nothing qualifies, returns -1 (no wrap-around, no teleport).
    /// </summary>
    public static int Move(IReadOnlyList<NavRect> items, int from, NavDir dir)
    {
        // An out-of-range or -1 starting index yields the first control in reading order, or -1
        // for an empty list.
        if (from < 0 || from >= items.Count) return items.Count > 0 ? First(items) : -1;
        var a = items[from];
        int best = -1;
        float bestScore = float.MaxValue;
        for (int i = 0; i < items.Count; i++)
        {
            if (i == from)
                continue;
            var b = items[i];
            float along, perp;
            switch (dir)
            {
                // Along-axis distance is measured between centres; the perpendicular gap is
                // between edges and is 0 when they overlap.
                case NavDir.Down: along = b.CenterY - a.CenterY; perp = Gap(a.X, a.Right, b.X, b.Right); break;
                case NavDir.Up:   along = a.CenterY - b.CenterY; perp = Gap(a.X, a.Right, b.X, b.Right); break;
                case NavDir.Right: along = b.CenterX - a.CenterX; perp = Gap(a.Y, a.Bottom, b.Y, b.Bottom); break;
                default:          along = a.CenterX - b.CenterX; perp = Gap(a.Y, a.Bottom, b.Y, b.Bottom); break;
            }
            // For example, rows of 40-unit and 30-unit tall controls need at least 15 units of
            // centre travel down; the 2-unit floor covers zero-size rects.
            float half = (dir == NavDir.Up || dir == NavDir.Down) ? Math.Min(a.H, b.H) * 0.5f : Math.Min(a.W, b.W) * 0.5f;
            if (along < Math.Max(2f, half))
                continue; // not in that direction
            // The 40 penalty makes a control directly in line beat one slightly nearer but off to
            // the side. Ties keep the lower index, since only a strictly smaller score replaces
            // the best.
            float score = along + perp * 3f + (perp > 0 ? 40f : 0f);
            if (score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    /// <summary>0 if the two ranges [a0,a1] and [b0,b1] overlap, else the distance between them.</summary>
    static float Gap(float a0, float a1, float b0, float b1) =>
        b1 < a0 ? a0 - b1 : (b0 > a1 ? b0 - a1 : 0f);

    /// <summary>Indices sorted by `y` then `x` — the screen-reading order.</summary>
    public static List<int> ReadingOrder(IReadOnlyList<NavRect> items)
    {
        var idx = new List<int>();
        for (int i = 0; i < items.Count; i++) idx.Add(i);
        idx.Sort((a, b) =>
        {
            var ra = items[a];
            var rb = items[b];
            // Centres less than half the shorter height apart count as one row, so controls
            // slightly misaligned still sort left to right.
            if (Math.Abs(ra.CenterY - rb.CenterY) >= Math.Min(ra.H, rb.H) * 0.5f)
                return ra.CenterY.CompareTo(rb.CenterY);
            int bySort = ra.X.CompareTo(rb.X);
            // Falling back to the index keeps the comparison consistent when X also ties, so
            // List.Sort's unstable order cannot shuffle equal items.
            return bySort != 0 ? bySort : a.CompareTo(b);
        });
        return idx;
    }

    /// <summary>First index in reading order, or -1.</summary>
    public static int First(IReadOnlyList<NavRect> items) => items.Count == 0 ? -1 : ReadingOrder(items)[0];

    /// <summary>Initial selection: reading order, preferring any item the `preferred` mask marks.</summary>
    public static int Initial(IReadOnlyList<NavRect> items, IReadOnlyList<bool>? preferred)
    {
        foreach (int i in ReadingOrder(items))
            if (preferred != null && i < preferred.Count && preferred[i]) return i;
        return First(items);
    }

    /// <summary>
    /// After an overlay reopens, pick the same-labelled control nearest where it used to
    /// be; else the nearest rect. `labels` may be null.
    /// </summary>
    public static int Reacquire(IReadOnlyList<NavRect> items, IReadOnlyList<string>? labels, NavRect was, string? label)
    {
        int best = -1;
        float bestScore = float.MaxValue;
        for (int i = 0; i < items.Count; i++)
        {
            var r = items[i];
            float dx = r.CenterX - was.CenterX, dy = r.CenterY - was.CenterY;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            bool sameLabel = label != null && labels != null && i < labels.Count && labels[i] == label;
            // The same label outweighs distance by 10000, and an almost unchanged rect by a
            // further 5000. A far same-labelled control still beats a near control with another
            // label. Returns -1 for an empty list.
            float score = d + (sameLabel ? 0f : 10000f) + (r.Near(was, 1f) ? -5000f : 0f);
            if (score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Next tab along the row containing the selected tab, wrapping. `step` is ±1.
    /// Returns the index in <paramref name="tabs"/>, or -1 if the selected tab is
    /// alone in its row (a vertical Tab list: fall back to up/down).
    /// </summary>
    public static int NextTab(IReadOnlyList<NavRect> tabs, IReadOnlyList<bool> selected, int step)
    {
        // Find the selected tab's row (centred on the same Y within a few px).
        List<int>? row = null;
        float rowY = float.MaxValue;
        int selectedIndex = -1;
        for (int i = 0; i < tabs.Count; i++)
        {
            // The selected array must be at least as long as tabs.
            if (!selected[i]) continue;
            var me = new List<int>();
            for (int j = 0; j < tabs.Count; j++)
                if (Math.Abs(tabs[j].CenterY - tabs[i].CenterY) < 4 && Math.Abs(tabs[j].H - tabs[i].H) < 4)
                    me.Add(j);
            // A row needs at least two tabs within 4 units on centre Y and height. If several
            // selected tabs qualify, the topmost row wins.
            if (me.Count < 2) continue;
            if (tabs[i].CenterY < rowY) { rowY = tabs[i].CenterY; row = me; selectedIndex = i; }
        }
        if (row == null) return -1;
        row.Sort((a, b) => tabs[a].CenterX.CompareTo(tabs[b].CenterX));
        int n = row.Count;
        int at = row.IndexOf(selectedIndex);
        // The double modulo keeps a negative step in range, e.g. at 0, step -1 and n 4 gives index
        // 3.
        return row[((at + step) % n + n) % n];
    }
}
