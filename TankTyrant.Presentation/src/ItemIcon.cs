using System.Collections.Generic;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Item sprites, keyed by id ("metal_bat", "star_helmet"...) with a per-slot fallback so art
    /// can land one file at a time. Dropping specific PNGs into Resources/Icons/Items overrides
    /// the fallback. Art is drawn at its natural aspect so long weapons keep their shape.
    /// </summary>
    public static class ItemIcon
    {
        /// <summary>The painted backing per level.</summary>
        private static readonly Texture2D[] Plates = new Texture2D[9];

        /// <summary>
        /// Valid tiers are 1..8; index 0 of the array is never used and anything outside returns
        /// null.
        /// </summary>
        public static Texture2D Plate(int tier)
        {
            if (tier < 1 || tier > 8) return null;
            // A failed load stores null and is retried on every call, because a null slot reads as
            // not cached.
            return Plates[tier] ? Plates[tier]
                : (Plates[tier] = Resources.Load<Texture2D>("Icons/Items/Tier/" + tier));
        }

        // How far the art sits in from the plate edge, as a fraction.
        public const float PlateInset = 0.09f;

        /// <summary>
        /// What sits in an inventory grid cell or a slot: the slot's art on its tier's plate
        /// when filled, otherwise the slot's art, faded when empty.
        /// </summary>
        public static void DrawSlot(Rect r, ItemSlot slot, bool empty, int tier = 0)
        {
            // Plated drawing needs a filled slot and a plate that loads; every other case falls
            // through to bare art.
            if (!empty && tier > 0 && Plate(tier) != null) { DrawOnPlate(r, Slot(slot), tier); return; }
            var art = Slot(slot, empty);
            // Drawing only happens on Repaint; layout and input passes skip it.
            if (art == null || Event.current.type != EventType.Repaint) return;
            var prev = GUI.color;
            // Multiplying by the previous colour keeps any tint or fade the caller set; empty
            // slots draw at 35% of it.
            GUI.color = new Color(1, 1, 1, empty ? 0.35f : 1f) * prev;
            GUI.DrawTexture(r, art, ScaleMode.ScaleToFit);
            GUI.color = prev;
        }

        /// <summary>
        /// Art on its tier's plate: inset by the fixed 9%, and from tier 8 a lonely sparkle
        /// passes over, the gleam that's reserved for the very top.
        /// </summary>
        public static void DrawOnPlate(Rect r, Texture2D art, int tier)
        {
            if (Event.current.type != EventType.Repaint) return;
            float side = Mathf.Min(r.width, r.height);
            // Plates are square, so the rect shrinks to its shorter side and stays centred.
            r = new Rect(r.center.x - side / 2f, r.center.y - side / 2f, side, side);   // square off what we got
            var plate = Plate(tier);
            if (plate != null) GUI.DrawTexture(r, plate, ScaleMode.StretchToFill, true);
            if (art != null)
            {
                // Rounded to whole pixels so the art lands on pixel edges; a 100 pixel side gives
                // a 9 pixel inset and 82 pixel art.
                float in_ = Mathf.Round(side * PlateInset);
                GUI.DrawTexture(new Rect(r.x + in_, r.y + in_, side - in_ * 2, side - in_ * 2),
                                art, ScaleMode.ScaleToFit, true);
            }
            if (tier >= 8) Twinkle(r);
        }

        /// <summary>
        /// An item's art on its level's plate, with the level numeral for color-blind players.
        /// Without a plate: a level-colored tile with the art, or the slot's abbreviation and
        /// the level numeral.
        /// </summary>
        public static void Draw(Rect r, ItemDefinition item)
        {
            var art = Find(item);
            if (Plate(item.Level) != null)
            {
                DrawOnPlate(r, art, item.Level);
                if (GameSettings.ColorBlind != ColorVisionMode.Off)
                    UiKit.Text(new Rect(r.x + 3, r.yMax - 19, r.width - 7, 15),
                               ItemLevels.Roman[item.Level], 11, TextAnchor.LowerRight,
                               UnityEngine.Color.white, 1.5f, UiKit.Heading);
                return;
            }
            // Used only when tier has no plate, including any level outside 1..8.
            var c = Palette.Tier(item.Level);   // the level color IS the border
            NeonGui.Fill(r, new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, 1f));
            NeonGui.Frame(r, c, 2f);
            if (art != null)     // the item's own art, or the slot icon standing in for it
                GUI.DrawTexture(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), art, ScaleMode.ScaleToFit);
            else
            {
                var what = GameText.Get("slot." + item.Slot);
                // Abbreviation is at most three characters of the localized slot name; shorter
                // names are shown in full.
                Game.TextFit.Label(new Rect(r.x, r.y + 4, r.width, r.height * 0.5f), "<b>" + what.Substring(0, Mathf.Min(3, what.Length)) + "</b>",
                             new GUIStyle(NeonGui.Center) { fontSize = 14 });
                Game.TextFit.Label(new Rect(r.x, r.y + r.height * 0.5f, r.width, r.height * 0.45f), ItemLevels.Roman[item.Level],
                             new GUIStyle(NeonGui.Center) { fontSize = 12 });
            }
        }

        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Texture2D> SlotCache = new Dictionary<string, Texture2D>();
        private static Texture2D _sparkle;

        private static Texture2D Find(ItemDefinition item)
        {
            string key = item.Id;
            if (Cache.TryGetValue(key, out var tex)) return tex;
            // The item falls back to its slot's art; a null result is cached too, so a missing
            // file is looked up only once.
            tex = Resources.Load<Texture2D>("Icons/Items/" + item.Id) ?? Resources.Load<Texture2D>("Icons/Items/" + item.Slot);
            Cache[key] = tex;
            return tex;
        }

        public static Texture2D Slot(ItemSlot slot, bool empty = false)
        {
            string key = (empty ? "Empty/" : "") + slot;
            // Empty slots load from the Empty/ subfolder under a separate key; misses are cached
            // as null and never retried.
            if (!SlotCache.TryGetValue(key, out var tex)) SlotCache[key] = tex = Resources.Load<Texture2D>("Icons/Items/" + key);
            return tex;
        }

        /// <summary>Passes once every couple of seconds, offset by position so neighbouring
        /// icons don't flash together.</summary>
        private static void Twinkle(Rect r)
        {
            if (_sparkle == null) _sparkle = Resources.Load<Texture2D>("Icons/Items/Tier/sparkle");
            if (_sparkle == null) return;
            // Phase runs 0.55 cycles per second, about one pass every 1.8 seconds; position shifts
            // the phase so neighbours differ.
            float shown = 0.22f, t = (Time.realtimeSinceStartup * 0.55f + (r.x * 0.013f + r.y * 0.007f)) % 1f;
            // Visible only for the first 22% of each cycle, rising and falling along half a sine
            // wave.
            float a = t < shown ? Mathf.Sin(t / shown * Mathf.PI) : 0f;  // the shine fades in and out
            // Near-zero alpha is skipped to avoid drawing invisible quads.
            if (a <= 0.01f) return;
            // Grows from 18% to 40% of the plate width at the peak of the shine.
            float size = r.width * (0.18f + 0.22f * a);
            // anchored on the inset area, not the plate's outer corner
            var c = new Vector2(r.xMax - r.width * 0.27f, r.y + r.height * 0.27f);
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a) * prev;   // fading, not popping
            GUI.DrawTexture(new Rect(c.x - size / 2, c.y - size / 2, size, size), _sparkle, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }
    }
}
