/*
 * Loads one JSON description of the tank art from Resources on first access and serves it through
 * static properties and lookups: the two sides by facing, the cosmetic catalogues, scales with
 * fallbacks, effect lists and recoil curves. The nested serializable classes mirror that JSON for
 * JsonUtility, with the private Root as its top level. Textures and sprites are built on demand
 * from the file names in that data and kept in two static dictionaries, while clan files are
 * handed to ClanFlagArt. Locked combines the catalogues with the player's ownership to list what
 * can still be bought.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>An exported tank: its sides, wheels, cosmetics and effects, read once from the
    /// `Brul/brul` resource. When that resource is missing, everything is empty.</summary>
    public static class BrulArt
    {
        /// <summary>
        /// SpriteRect divides pixelsPerUnit by this, so each data unit is 15 world-sized pixels:
        /// with pixelsPerUnit 16 a sprite gets 240 pixels per Unity unit.
        /// </summary>
        public const float WorldPerUnit = 1f / 15f;

        [System.Serializable]
        public sealed class Point { public float x, y; public Vector2 V => new Vector2(x, y); }

        [System.Serializable]
        public sealed class Part
        {
            public string name;
            /// <summary>
            /// Texture prefixes this with "Brul/" and drops its extension before loading.
            /// </summary>
            public string file;                       // path inside Resources
            public List<string> frames;
            public int w, h;
            public Point center;
            public float[] pivot;
        }

        [System.Serializable]
        public sealed class Rider
        {
            public float x, y, scale;
        }

        [System.Serializable]
        public sealed class Side
        {
            public string name;                       // "links" / "rechts"
            public List<Part> parts;
            public Point barrelPivot;
            public Point charmAnchor;
            public float muzzleLength;
            public int aimSign;
            public List<Point> wheels;
            public List<Point> flagMounts;
            public List<Point> stickerSlots;
            public Rider rider;
            public Point deckSlot, aboveSlot, petSlot;

            /// <summary>
            /// Returns null when no part has that name; with duplicate names the first one in the
            /// list wins.
            /// </summary>
            public Part Get(string partName) => parts.Find(p => p.name == partName);
        }

        [System.Serializable]
        public sealed class Flag
        {
            public string id, name, category, rarity, sheet, icon, unlock;
            public int price;
        }
        [System.Serializable]
        public sealed class Sticker
        {
            public string id, name, category, rarity, file, unlock;
            public int price, w, h;
        }
        [System.Serializable]
        public sealed class Charm
        {
            public string id, file;
            public int w, h;
            public float[] pivot;
        }
        /// <summary>One item of the `diversen` list.</summary>
        [System.Serializable]
        public sealed class Div
        {
            public string id, name, category, rarity, place, icon, unlock;
            public int price, luck;
            public bool set;
            public DeckArt deck;
            public AboveArt above;
            public PetArt pet;
            /// <summary>True for an item placed as `maatje`.</summary>
            public bool IsPet => place == "maatje";
            /// <summary>A piece is either a pet or a deck piece.</summary>
            public bool IsDeck => !IsPet;
        }
        [System.Serializable]
        public sealed class DeckArt { public string file; public int w, h; public float[] pivot; }
        [System.Serializable]
        public sealed class AboveArt { public List<string> frames; public float fps; public int w, h; public float[] pivot; }
        [System.Serializable]
        public sealed class PetArt
        {
            public bool flies;
            public List<string> walk, idle;
            public int w, h; public float[] pivot;
        }
        [System.Serializable]
        public sealed class PetFollow
        {
            public float max, perSpeed, follow, unitsPerFrame;
        }

        [System.Serializable]
        public sealed class Swing
        {
            public float gravity, damping, kick, maxAngle;
        }
        /// <summary>One key of a recoil or kick curve: time `t`, value `v`.</summary>
        [System.Serializable]
        public sealed class Key { public float t, v; }

        [System.Serializable]
        public sealed class Effects
        {
            public List<string> mondingsvuur, rook, explosie;
            public float[] mondingsvuur_pivot01, rook_pivot01, explosie_pivot01, kogel_pivot01;
            public string kogel;
        }

        [System.Serializable]
        public sealed class Track
        {
            public float wheelRadius, unitsPerFrame;
            public int frames;
        }

        /// <summary>
        /// Never exposed directly; the public properties below read its fields and add fallbacks
        /// where needed.
        /// </summary>
        [System.Serializable]
        private sealed class Root
        {
            public int pixelsPerUnit;
            public Track track;
            public List<Side> sides;
            public int flagFrames, flagFrameW, flagFrameH;
            public float[] flagPivot;
            public List<Flag> flags;
            public float stickerScale;
            public List<Sticker> stickers;
            public List<Charm> charms;
            public Swing charmSwing;
            public Effects effects;
            public List<Key> recoil, kick;
            public float deckScale;
            public float aboveScale, petScale;
            public PetFollow petFollow;
            public List<Div> diversen;
        }

        /// <summary>
        /// Holds whatever Resources.Load returned, null included, so a missing file is looked up
        /// only once; clan files never enter it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by file, pivot x, pivot y and frame index, with -1 for a whole-texture sprite.
        /// </summary>
        private static readonly Dictionary<(string, float, float, int), Sprite> Sprites = new Dictionary<(string, float, float, int), Sprite>();

        private static Root _root;
        private static Root Data
        {
            get
            {
                // The JSON is parsed once and the result reused; when the resource is absent, only
                // the sides, flags, stickers and charms lists are created, so track, effects,
                // curves and the other objects stay null.
                if (_root != null) return _root;
                var text = Resources.Load<TextAsset>("Brul/brul");

                _root = text == null
                    ? new Root { sides = new List<Side>(), flags = new List<Flag>(), stickers = new List<Sticker>(), charms = new List<Charm>() }
                    : JsonUtility.FromJson<Root>(text.text);
                return _root;
            }
        }

        /// <summary>
        /// True only for exactly two sides, one per facing.
        /// </summary>
        public static bool Available => Data.sides != null && Data.sides.Count == 2;
        public static Side Right => Data.sides.Find(s => s.name == "rechts");
        public static Side Left => Data.sides.Find(s => s.name == "links");
        /// <summary>
        /// Facing 0 counts as right, so only a negative facing picks the "links" side.
        /// </summary>
        public static Side For(int facing) => facing >= 0 ? Right : Left;

        public static Track Tracks => Data.track;
        public static IReadOnlyList<Flag> Flags => Data.flags;
        public static IReadOnlyList<Sticker> Stickers => Data.stickers;
        public static IReadOnlyList<Charm> Charms => Data.charms;
        /// <summary>
        /// A missing list yields a new empty list on each call rather than null.
        /// </summary>
        public static IReadOnlyList<Div> Diversen => Data.diversen ?? new List<Div>();
        /// <summary>
        /// A value of zero or below, which is also what an absent JSON field leaves, falls back to
        /// the constant: deckScale 0 gives 2.3.
        /// </summary>
        public static float DeckScale => Data.deckScale > 0f ? Data.deckScale : 2.3f;
        public static float AboveScale => Data.aboveScale > 0f ? Data.aboveScale : 1.25f;
        public static float PetScale => Data.petScale > 0f ? Data.petScale : 1.8f;
        /// <summary>
        /// Without a petFollow block a fresh object with these built-in numbers is returned each
        /// time.
        /// </summary>
        public static PetFollow Follow => Data.petFollow ?? new PetFollow { max = 26f, perSpeed = 0.28f, follow = 2.2f, unitsPerFrame = 1.9f };

        /// <summary>
        /// Null or empty ids short-circuit to null; otherwise the first item with a matching id, or
        /// null.
        /// </summary>
        public static Div FindDiv(string id) => string.IsNullOrEmpty(id) ? null : Diversen.FirstOrDefault(d => d.id == id);
        public static string DivName(Div d) => GameText.Get("div." + d.id);

        /// <summary>True for a deck piece, false for a pet (the shop's deck/pet split).</summary>
        public static bool DivKind(string id) => FindDiv(id)?.IsDeck ?? true;

        /// <summary>True for a country piece ("vlag/id" of category land, "sticker/id" of category vlag),
        /// false for a fun one: the shop's countries/fun split.</summary>
        public static bool DivisionKind(string key)
        {
            // The key must contain a slash: the part before the first slash is the slot and the
            // rest the id, so "vlag/abc" gives slot "vlag" and id "abc". Without a slash Substring
            // throws.
            int cut = key.IndexOf('/');
            string slot = key.Substring(0, cut), id = key.Substring(cut + 1);
            // Unknown ids and any other slot give false.
            return slot == "vlag" ? FindFlag(id)?.category == "land" : slot == "sticker" && FindSticker(id)?.category == "vlag";
        }

        public static Swing CharmSwing => Data.charmSwing;
        public static Effects Fx => Data.effects;
        public static int FlagFrames => Data.flagFrames;
        public static float[] FlagPivot => Data.flagPivot;
        public static float StickerScale => Data.stickerScale;
        public static IReadOnlyList<Key> Recoil => Data.recoil;
        public static IReadOnlyList<Key> Kick => Data.kick;

        public static Texture2D Texture(string file)
        {
            // Resources paths carry no extension, hence ChangeExtension: "parts/a.png" is loaded
            // as "Brul/parts/a".
            if (string.IsNullOrEmpty(file)) return null;
            if (ClanFlagArt.IsClan(file)) return ClanFlagArt.Texture(file);
            if (!Textures.TryGetValue(file, out var t))
                Textures[file] = t = Resources.Load<Texture2D>("Brul/" + Path.ChangeExtension(file, null));
            return t;
        }

        /// <summary>The `_achter` (back) or `_voor` (front) shell of a hatch when it exists. Without
        /// one, the front is the whole file and the back is nothing.</summary>
        public static string HatchSplit(string file, bool back)
        {
            if (string.IsNullOrEmpty(file)) return null;
            // Cuts the last four characters, assuming an extension like ".png": "lid.png" becomes
            // "lid_achter.png" or "lid_voor.png". A name shorter than four characters throws.
            var shell = file.Substring(0, file.Length - 4) + (back ? "_achter.png" : "_voor.png");
            return Texture(shell) != null ? shell : back ? null : file;
        }

        public static Sprite Sprite(string file, Vector2 pivot) => SpriteRect(file, pivot, null);
        public static Sprite SheetFrame(string file, int frame, int frames, Vector2 pivot) => SpriteRect(file, pivot, (frame, frames));

        /// <summary>A sheet frame is an equal-width slice of the texture, over its full height.</summary>
        private static Sprite SpriteRect(string file, Vector2 pivot, (int i, int n)? sheet)
        {
            // A cached sprite is reused only while both it and its texture are still alive, as
            // destroyed Unity objects compare equal to null.
            var key = (file, pivot.x, pivot.y, sheet.HasValue ? sheet.Value.i : -1);
            if (Sprites.TryGetValue(key, out var s) && s != null && s.texture != null) return s;

            var t = Texture(file);
            // A missing texture returns null before anything is stored in the sprite cache.
            if (t == null) return null;

            var rect = new Rect(0, 0, t.width, t.height);
            if (sheet.HasValue)
            {
                // Float division keeps slices exact: a 300-pixel-wide sheet with 4 frames gives
                // 75-pixel slices, and frame 2 starts at x = 150.
                var sheetW = (float)t.width / sheet.Value.n;
                rect = new Rect(sheetW * sheet.Value.i, 0, sheetW, t.height);
            }

            // Clan textures are scaled up by ClanFlagArt, so raising pixels per unit by the same
            // factor keeps their world size equal to a normal texture's.
            var upscale = ClanFlagArt.IsClan(file) ? ClanFlagArt.Scale(file) : 1;
            return Sprites[key] = UnityEngine.Sprite.Create(t, rect, pivot, Data.pixelsPerUnit / WorldPerUnit * upscale);
        }

        public static string FlagName(string id) => GameText.Get("brul.flag." + id);
        /// <summary>
        /// For stickers of category vlag the first three characters of the id are dropped and the
        /// rest is named as a flag: id "abcde" uses the flag name of "de".
        /// </summary>
        public static string StickerName(Sticker s) => s.category == "vlag" ? FlagName(s.id.Substring(3)) : GameText.Get("brul.sticker." + s.id);

        /// <summary>Every cosmetic you do not own yet, with what it costs.</summary>
        public static List<(string key, int price)> Locked(PlayerProfile p)
        {
            // Entries come in order flags, stickers, diversen, then paints; the paints are added
            // after the rank-reward filter, so that filter never sees paint keys.
            var list = new List<(string, int)>();

            foreach (var f in Data.flags)
                if (!Cosmetics.OwnsDecoration(p, "vlag", f.id, f.price)) list.Add((Cosmetics.Key("vlag", f.id), f.price));
            foreach (var s in Data.stickers)
                if (!Cosmetics.OwnsDecoration(p, "sticker", s.id, s.price)) list.Add((Cosmetics.Key("sticker", s.id), s.price));
            foreach (var d in Diversen)
                if (!Cosmetics.OwnsDecoration(p, "div", d.id, d.price)) list.Add((Cosmetics.Key("div", d.id), d.price));
            // Rangbeloningen zijn nooit koopbaar, dus sluit hun sleutels uit.
            list.RemoveAll(entry => Cosmetics.RankRewards.Contains(entry.Item1));

            // Kleuren worden ook verkocht voor hun prijs; verdiende kleuren staan er niet bij.
            foreach (var c in PaintArt.All)
                if (!c.OnlyWon && !Cosmetics.OwnsDecoration(p, "paint", c.Id, c.Price))
                    list.Add((Cosmetics.Key("paint", c.Id), c.Price));
            return list;
        }

        /// <summary>
        /// Clan ids go to ClanFlagArt; otherwise the first flag with that id, or null.
        /// </summary>
        public static Flag FindFlag(string id) =>
            ClanFlagArt.IsClan(id) ? ClanFlagArt.Flag(id) : Data.flags.Find(f => f.id == id);

        /// <summary>
        /// Only this one sticker id adds luck; every other id gives 0.
        /// </summary>
        public static int StickerLuck(string id) => id == "stk_klaver" ? 2 : 0;

        public static Sticker FindSticker(string id) =>
            ClanFlagArt.IsClan(id) ? ClanFlagArt.Sticker(id) : Data.stickers.Find(s => s.id == id);

        /// <summary>
        /// Null when no charm has that id.
        /// </summary>
        public static Charm FindCharm(string id) => Data.charms.Find(c => c.id == id);

        /// <summary>Smoothstep between keys; before the first and after the last key it holds their value.</summary>
        public static float Sample(IReadOnlyList<Key> keys, float t)
        {
            // Null or empty key lists give 0, and any time at or before the first key gives the
            // first value. Keys must be sorted by ascending time for the loop below to find the
            // right span.
            if (keys == null || keys.Count == 0 || t <= keys[0].t) return keys != null && keys.Count > 0 ? keys[0].v : 0f;
            for (int i = 1; i < keys.Count; i++)
            {
                // Skips to the first key whose time is not below t, so t lies between the previous
                // key and this one.
                if (t > keys[i].t) continue;
                var u = Mathf.InverseLerp(keys[i - 1].t, keys[i].t, t);
                // Smoothstep: with keys (0, 0) and (1, 10) and t = 0.25, u becomes 0.15625 and the
                // result 1.5625.
                u = u * u * (3f - 2f * u);
                return Mathf.Lerp(keys[i - 1].v, keys[i].v, u);
            }
            // Reached only when t lies beyond the last key.
            return keys[keys.Count - 1].v;
        }
    }
}
