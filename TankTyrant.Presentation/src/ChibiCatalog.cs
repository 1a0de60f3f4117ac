using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>Avatar, composed from named layers in pixel coordinates.
    /// Colouring is per slot. Which rarity an item belongs to is set in catalog.json, not in code.</summary>
    public static class ChibiCatalog
    {
        /// <summary>
        /// The catalog canvas, in pixels; every part, box and rectangle below is measured in it.
        /// </summary>
        public const float CanvasWidth = 800, CanvasHeight = 1120;

        [Serializable]
        public sealed class Part
        {
            public string layer, kind, file;
            public int layerIndex, x, y, w, h;
        }

        [Serializable]
        public sealed class Item
        {
            public string key, slot, id, name, rarity, icon, unlock;
            public int price, defaultColor;
            public bool tintable;
            public List<Part> parts;
            /// <summary>
            /// Facing sideways, sideParts is used whole when present, so it must list every part of
            /// the side view, not only those that differ.
            /// </summary>
            public List<Part> sideParts;   // facing sideways; falls back to parts when absent
            public Box focus;     // what the icon frames, when set
            /// <summary>The avatar the piece is drawn for (LookPacks.AvatarId); empty fits the plain avatar of every body.</summary>
            public string blobEye = "";
        }

        /// <summary>A rectangle in the 800x1120 canvas.</summary>
        [Serializable]
        public sealed class Box { public int x, y, w, h; }

        [Serializable]
        public sealed class Slot
        {
            public string id, name, palette;
        }

        [Serializable]
        public sealed class Palette
        {
            public string name;
            public List<string> colors;
        }

        /// <summary>
        /// Cache keyed by file name; a file that failed to load is cached as null too, so it is not
        /// looked up again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Color[]> Palettes = new Dictionary<string, Color[]>();

        /// <summary>Items whose detail part, not their base part, takes the slot colour.</summary>
        static readonly HashSet<string> DetailTinted = new HashSet<string> { "oren/parels" };

        [Serializable]
        sealed class Canvas
        {
            public int width, height, pixelsPerUnit;
            public int originX, originY;
        }

        [Serializable]
        sealed class Root
        {
            public Canvas canvas;
            public List<string> layers;
            public List<Slot> slots;
            public List<Palette> palettes;
            public List<Item> items;
        }

        static Root _root;

        /// <summary>catalog.json, read from Resources on first use. A missing file gives an empty catalog.</summary>
        static Root Data
        {
            get
            {
                if (_root != null) return _root;
                var asset = Resources.Load<TextAsset>("Chibi/catalog");
                // JsonUtility leaves lists absent from the file as null, so a catalog.json without
                // palettes or items would fail in the loops below.
                _root = asset != null ? JsonUtility.FromJson<Root>(asset.text) : new Root
                {
                    items = new List<Item>(), slots = new List<Slot>(), palettes = new List<Palette>(),
                };
                // Cosmetics looks rarities up through the catalog.
                Cosmetics.RarityOf = (slot, id) => _root.items
                    .Find(i => i.slot == slot && i.id == id)?.rarity ?? "gewoon";
                // A colour string that does not parse becomes white rather than dropping out, so
                // palette indices keep lining up with the file.
                foreach (var p in _root.palettes)
                    Palettes[p.name] = p.colors.Select(h => ColorUtility.TryParseHtmlString(h, out var c) ? c : Color.white).ToArray();
                foreach (var item in _root.items)
                    if (item.id == "geen") item.tintable = false;   // the empty choice is never tinted
                return _root;
            }
        }

        public static IReadOnlyList<Item> Items => Data.items;

        public static Item Get(string slot, string id) => Data.items.Find(i => i.slot == slot && i.id == id);

        public static IEnumerable<Item> InSlot(string slot) => Data.items.Where(i => i.slot == slot);

        /// <summary>A slot's colours, from catalog.json; empty for a slot with no palette.</summary>
        public static Color[] PaletteOf(string slot) =>
            string.IsNullOrEmpty(Data.slots.Find(s => s.id == slot)?.palette)
            || !Palettes.TryGetValue(Data.slots.Find(s => s.id == slot)?.palette, out var colours)
                ? Array.Empty<Color>() : colours;

        /// <summary>Which part of this item the slot colour paints: the base part, or the detail part of an
        /// item that has no base part. Items in <see cref="DetailTinted"/> tint only their detail part.</summary>
        public static bool TintsPart(Item item, Part part) =>
            DetailTinted.Contains(item.key) ? part.kind == "detail"
            : part.kind == "base" || (part.kind == "detail" && !item.parts.Exists(p => p.kind == "base"));

        /// <summary>
        /// A colour index out of range is clamped to the palette, not rejected: with four colours,
        /// 9 gives the fourth and -1 gives the first.
        /// </summary>
        public static Color Tint(Item item, int color)
        {
            if (!item.tintable) return Color.white;
            var colours = PaletteOf(item.slot);
            return colours.Length == 0 ? Color.white : colours[Mathf.Clamp(color, 0, colours.Length - 1)];
        }

        public static Texture2D Texture(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (!Textures.TryGetValue(file, out var tex))
            {
                // Resources paths carry no extension.
                Textures[file] = tex = Resources.Load<Texture2D>(
                            "Chibi/" + Path.ChangeExtension(file, null));
                // A negative bias picks sharper mip levels, so parts drawn small stay crisp.
                if (tex != null) tex.mipMapBias = -0.5f;
            }
            return tex;
        }

        /// <summary>The colour of a rarity; a colour-blind-safe set when that setting is on.</summary>
        public static string RarityHex(string rarity)
        {
            if (GameSettings.ColorBlind != ColorVisionMode.Off) return RarityHexColorBlind(rarity);
            return rarity switch
            {
                "zeldzaam" => "#3D8BEA",
                "episch" => "#9B5DE5",
                "legendarisch" => "#FFA41F",
                _ => "#A9A4BD",
            };
        }

        /// <summary>The colour-blind set of rarity colours.</summary>
        static string RarityHexColorBlind(string rarity) => rarity switch
        {
            "zeldzaam" => "#56B4E9",     // Okabe-Ito sky blue
            "episch" => "#CC79A7",       // Okabe-Ito reddish purple
            "legendarisch" => GameSettings.ColorBlind == ColorVisionMode.Tritanopia ? "#D55E00" : "#E69F00",   // Okabe-Ito vermilion/orange
            _ => "#A9A4BD",
        };

        /// <summary>As RarityHex, but in lighter shades for text.</summary>
        public static string RarityTextHex(string rarity) =>
            GameSettings.ColorBlind != ColorVisionMode.Off
                ? rarity switch
                {
                    "zeldzaam" => "#8FD0F2",
                    "episch" => "#E6A8CC",
                    "legendarisch" => GameSettings.ColorBlind == ColorVisionMode.Tritanopia ? "#F08A4B" : "#F2C14E",
                    _ => "#D4D0E2"
                }
                : rarity switch
                {
                    "zeldzaam" => "#8CC4FF",
                    "episch" => "#D2B0FF",
                    "legendarisch" => "#FFC861",
                    _ => "#D4D0E2"
                };

        /// <summary>
        /// Sort rank within a layer: under 0, base 1, and anything else counts as detail, 2.
        /// </summary>
        static int KindIndex(string kind) =>
            kind == "under" ? 0 : kind == "base" ? 1 : 2;

        /// <summary>What this item adds to luck, in permille. The empty choice and credits pieces count for nothing.</summary>
        public static int Luck(Item item) =>
            item.id == "geen" || ChibiSets.IsCreditsPiece(item.slot + "/" + item.id)
                ? 0 : Cosmetics.LuckPermille(item.slot, item.rarity);

        /// <summary>A whole look: the luck of all its equipped items.</summary>
        public static int Luck(AvatarLook look) => look.Chibi
            .Select(c => Get(c.Slot, c.Item)).Where(i => i != null).Sum(Luck);

        /// <summary>The flattened whole: every layer of every equipped item, back to front, each in its item's
        /// slot colour.</summary>
        public static List<(Part part, Color color)> Layers(AvatarLook look, bool side = false)
        {
            // Each part carries its own colour: the tint only on the part TintsPart picks, white
            // on the rest.
            var result = new List<(Part part, Color color)>();
            foreach (var choice in look.Chibi)
            {
                var item = Get(choice.Slot, choice.Item);
                if (item == null) continue;
                var tint = Tint(item, choice.Color);
                // Sideways uses sideParts whole when the item has them, otherwise the front parts.
                var parts = side ? item.sideParts ?? item.parts : item.parts;
                foreach (var part in parts)
                    result.Add((part, TintsPart(item, part) ? tint : Color.white));
            }
            // Back to front: by layer, then under, base and detail within a layer.
            result.Sort((a, b) => (a.part.layerIndex * 3 + KindIndex(a.part.kind))
                .CompareTo(b.part.layerIndex * 3 + KindIndex(b.part.kind)));
            return result;
        }

        /// <summary>Repairs the profile's keys, then takes off what it does not own: an owned item in an unowned
        /// colour switches to an owned colour, an unowned item falls back to the slot's default or leaves the slot.</summary>
        public static void StripUnowned(PlayerProfile p)
        {
            // Keys are repaired and migrated first, so the ownership checks below see keys in
            // their current form.
            RepairRewardKeys(p);
            MigrateColors(p);
            var avatar = p.Avatar;
            // Iterates a copy because Set and Remove change the list being walked.
            foreach (var choice in avatar.Chibi.ToList())
            {
                var item = Get(choice.Slot, choice.Item);
                if (item != null && Cosmetics.Owns(p, choice.Slot, choice.Item)
                    && !Cosmetics.Owns(p, choice.Slot, choice.Item, choice.Color))
                    avatar.Set(choice.Slot, choice.Item, OwnedColors(p, item).DefaultIfEmpty(item.defaultColor).First());
                else if (item == null || !Cosmetics.Owns(p, choice.Slot, choice.Item))
                {
                    // An unowned item goes back to the body's default for the slot; a slot with no
                    // default is emptied.
                    var keep = AvatarLook.Default(avatar.Body).Get(choice.Slot);
                    if (keep != null) avatar.Set(choice.Slot, keep.Item, keep.Color);
                    else avatar.Remove(choice.Slot);
                }
            }
        }

        static void MigrateColors(PlayerProfile p)
        {
            for (var i = 0; i < p.OwnedCosmetics.Count; i++)
            {
                var key = p.OwnedCosmetics[i];
                // Keys that already carry a colour, and rank rewards, are left as they are.
                if (key.Contains("@") || Cosmetics.RankRewards.Contains(key)) continue;
                var item = ByKey(key);
                if (item == null || Cosmetics.IsFreeToChange(item.slot)) continue;
                var current = p.Avatar.Get(item.slot);
                // A plain key becomes a colour key for the colour now worn, or the default colour
                // when the item is not worn.
                var color = current != null && current.Item == item.id ? current.Color : item.defaultColor;
                p.OwnedCosmetics[i] = Cosmetics.ColorKey(item.slot, item.id, color);
            }
        }

        public static IEnumerable<int> OwnedColors(PlayerProfile p, Item item)
        {
            // An untinted item has one colour, its default; a tintable one in a slot without a
            // palette still counts as one colour, index 0.
            var count = item.tintable ? Math.Max(1, PaletteOf(item.slot).Length) : 1;
            for (var c = 0; c < count; c++)
                if (Cosmetics.Owns(p, item.slot, item.id, item.tintable ? c : item.defaultColor))
                    yield return item.tintable ? c : item.defaultColor;
        }

        /// <summary>Which colours of this item a drop can fall on; the rule lives in Cosmetics.DropColors.</summary>
        public static int[] DropColors(Item item) =>
            Cosmetics.DropColors(item.defaultColor, PaletteOf(item.slot).Length, item.tintable);

        /// <summary>Everything the player does not have yet, with what it costs. Slots that change freely count
        /// per item; every other slot counts per colour a drop could fall on.</summary>
        public static List<(string key, int price)> Locked(PlayerProfile p)
        {
            var locked = new List<(string, int)>();
            foreach (var item in Data.items)
            {
                // Rank rewards are earned, not sold.
                if (Cosmetics.RankRewards.Contains(Cosmetics.Key(item.slot, item.id))) continue;
                // Free-to-change slots are owned per item, whatever the colour, so they list once
                // and never per colour.
                if (Cosmetics.IsFreeToChange(item.slot))
                {
                    // Free items are never listed as locked.
                    if (!Cosmetics.IsFree(item.slot, item.id) && !Cosmetics.Owns(p, item.slot, item.id))
                        locked.Add((Cosmetics.Key(item.slot, item.id), item.price));
                    continue;
                }
                // Other slots list one entry per colour a drop can fall on, each at the full item
                // price.
                foreach (var color in DropColors(item))
                    if (!Cosmetics.Owns(p, item.slot, item.id, color))
                        locked.Add((Cosmetics.ColorKey(item.slot, item.id, color), item.price));
            }
            return locked;
        }

        /// <summary>Strips the @ suffix from rank-reward keys, then removes the duplicates that leaves.
        /// True if anything changed.</summary>
        public static bool RepairRewardKeys(PlayerProfile p)
        {
            var repaired = false;
            for (var i = 0; i < p.OwnedCosmetics.Count; i++)
            {
                var key = p.OwnedCosmetics[i];
                var cut = key.IndexOf('@');
                // Only keys whose part before @ is a rank reward are cut; other colour keys are
                // left whole.
                if (cut < 0 || !Cosmetics.RankRewards.Contains(key.Substring(0, cut))) continue;
                p.OwnedCosmetics[i] = key.Substring(0, cut);
                repaired = true;
            }
            if (repaired)
            {
                // Two keys can become equal after the cut; Distinct keeps the first of each in
                // order.
                var distinct = p.OwnedCosmetics.Distinct().ToList();
                p.OwnedCosmetics.Clear();
                p.OwnedCosmetics.AddRange(distinct);
            }
            return repaired;
        }

        /// <summary>The item a key names, ignoring any @ suffix; null if there is none.</summary>
        public static Item ByKey(string key)
        {
            // A null key finds no item rather than throwing.
            var at = key?.IndexOf('@') ?? -1;
            var plain = at >= 0 ? key.Substring(0, at) : key;
            return Data.items.Find(i => i.key == plain);
        }

        /// <summary>The colour out of a key, -1 for a key that carries none.</summary>
        public static int ColorOfKey(string key)
        {
            var at = key?.IndexOf('@') ?? -1;
            // A key whose text after @ is not a number also gives -1.
            return at >= 0 && int.TryParse(key.Substring(at + 1), out var c) ? c : -1;
        }

        public static AvatarLook Random(int seed)
        {
            var rng = new System.Random(seed);
            // Picks one of the first three bodies for the default look.
            var look = AvatarLook.Default((AvatarBody)rng.Next(3));
            foreach (var slot in AvatarLook.Slots)
            {
                var items = InSlot(slot).ToList();
                if (items.Count == 0) continue;
                // Bias to the first few.
                var item = items[rng.Next(rng.Next(3) == 0 ? items.Count : System.Math.Min(items.Count, 3))];
                // A slot with no palette still gets colour 0.
                look.Set(slot, item.id, rng.Next(System.Math.Max(1, PaletteOf(slot).Length)));
            }
            return look;
        }
    }
}
