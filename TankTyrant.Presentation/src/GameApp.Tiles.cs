using System.Linq;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// One stage of the Arcade hub's move into columns. Stage n starts a tenth later than
        /// stage n-1 and takes half of the whole run, so the panels arrive one after another:
        /// stage 0 runs over t 0..0.5 and stage 5 over 0.5..1.
        /// </summary>
        private static float NoobLayoutStage(float t, int stage)
            => EaseLayout(Mathf.Clamp01((t - stage * 0.1f) / 0.5f));

        /// <summary>A tap on the Arcade rank card opens the ranks screen, like the card's own button.</summary>
        private void NoobRankCardTap() => Navigate("ranks");

        /// <summary>
        /// The width an upgrade tile wants: the wider of its label and its value (drawn at 22),
        /// plus the 10-pixel padding UnitTile leaves on each side.
        /// </summary>
        private static float TileTextWidth(string label, string value, GUIStyle labelStyle)
            => Mathf.Max(TextFit.Width(label, labelStyle),
                         UiKit.TextStyle(22, TextAnchor.MiddleLeft).CalcSize(new GUIContent(value)).x) + 20;

        /// <summary>Tile i of a row: the widths before it plus an 8-pixel gap per earlier tile.</summary>
        private static Rect TileRect(Rect area, float[] widths, int i)
            => new Rect(area.x + widths.Take(i).Sum() + i * 8, area.y, widths[i], area.height);

        /// <summary>A tile card: the label in the top 22 pixels, the value under it.</summary>
        private static void UnitTile(Rect r, string label, string value, Color color, GUIStyle labelStyle)
        {
            UiKit.Card(r);
            TextFit.OneLine(new Rect(r.x + 10, r.y + 2, r.width - 20, 22), label, labelStyle);
            UiKit.Text(new Rect(r.x + 10, r.y + 22, r.width - 20, 26), value, 22, TextAnchor.MiddleLeft, color);
        }
    }
}
