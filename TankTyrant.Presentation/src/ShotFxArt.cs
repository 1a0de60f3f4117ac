/*
 * Catalogs cosmetic shot effects in five kinds (trail, impact, kill, projectile, sign) and
 * resolves them by id, by slot/id key, to video file names and to localized text. Trails, impacts
 * and kills come from one JSON text resource read on first use. Projectiles and signs are built
 * lazily from ProjectileKitArt and SignArt and then cached. Slot and OfKind map a kind number to
 * its key prefix and list, and FromKey walks the kinds with them. Playable drops entries with
 * nothing to show, which PlayableOfKind uses for shop lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TankTyrant.Bots;
using TankTyrant.Localization;
using TankTyrant.Meta;
using TankTyrant.Pad;
using TankTyrant.Sim.Match;
using TankTyrant.Sim.Terrain;
using TankTyrant.Sim.Tanks;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;
using Vector2 = UnityEngine.Vector2;

namespace TankTyrant.Presentation.Game
{
    // Shot effect art from the sibling brul repo: shotfx.json holds the frame lists
    public static class ShotFxArt
    {
        /// <summary>
        /// KindCount is 5 with four kinds named, so kind 4 falls to the default branch of Slot and
        /// OfKind, which is the sign list.
        /// </summary>
        const int TrailKind = 0, ImpactKind = 1, KillKind = 2, ProjectileKind = 3, KindCount = 5;
        const string StreamerPackId = "streamer-pack";

        [Serializable] public sealed class Particle
        {
            public bool randomFrame;   // pick a random frame per spawned particle, no animation
            public bool align;         // heading-aligned: children of a directional impact, inherit roll not spin
            public List<string> frames = new();
            public float fps;
        }
        [Serializable] public sealed class Fx
        {
            public string key, id, kind, name, rarity, icon, desc;
            public int price;
            public bool tint, spin, grid, faceMotion, glowAlong;
            public string glow, ribbon, sequence;
            public float spinSpeed, gravity;
            public float[] pivot;                  // unit position of the spin point in the frame (sword: the hilt)
            public List<string> frames = new();
            public int fps = 12;
            public List<Particle> particles = new();   // particle fx: spawned sprites, additively from the strategy
            public float rate = 15f, life = 0.75f, sizeMin = 0.8f, sizeMax = 1.2f, spread = 0.4f;
            public float edge = 0.8f;              // sequence: where the hit flash starts, 0..1 of its length
            /// <summary>
            /// Length of one pass, guarded against fps 0. For example, 24 frames at 12 fps give 2
            /// seconds; with fps 0 the frame count itself is returned.
            /// </summary>
            public float Seconds => frames.Count / (float)Mathf.Max(1, fps);
        }

        [Serializable] sealed class Data
        {
            public List<Fx> trails = new(), impacts = new(), kills = new();
        }


        static Data _data;
        static List<Fx> _projectiles;
        static List<Fx> _signs;
        static Data Loaded
        {
            get
            {
                if (_data != null) { return _data; }
                var asset = Resources.Load<TextAsset>("Brul/shotfx");
                // A missing resource yields an empty Data that is cached as well, so the load is
                // not retried and all three lists stay empty.
                _data = asset != null ? JsonUtility.FromJson<Data>(asset.text) : new Data();
                return _data;
            }
        }
        /// <summary>
        /// Built once from the projectile kits. These entries carry no frames, so Playable accepts
        /// them only when ProjectileKitArt.Find knows the id.
        /// </summary>
        public static IReadOnlyList<Fx> Projectiles => _projectiles ?? (_projectiles = ProjectileKitArt.All.Select(k => new Fx
        {
            key = ProjectileKitArt.Key(k.id),
            id = k.id,
            kind = "projectile",
            name = k.name,
            rarity = k.rarity,
            icon = k.icon,
            price = k.price,
            desc = k.desc
        }).ToList());
        public static IReadOnlyList<Fx> Trails => Loaded.trails;
        public static IReadOnlyList<Fx> Impacts => Loaded.impacts;
        public static IReadOnlyList<Fx> Kills => Loaded.kills;
        /// <summary>
        /// Each sign outside the streamer pack becomes its own entry. One bundle entry for the
        /// whole pack is then appended, using the first pack sign's icon, but only if that sign is
        /// found.
        /// </summary>
        public static IReadOnlyList<Fx> Signs => _signs ?? (_signs = SignArt.All.Where(s => !SignArt.InStreamerPack(s.id)).Select(s => new Fx
        { key = Cosmetics.Key("bord", s.id), id = s.id, kind = "sign", name = s.name, rarity = "legendarisch", icon = s.icon, price = s.price })
            .Concat(SignArt.Find(SignArt.StreamerPack[0]) != null ? new[] { new Fx { key = Cosmetics.Key("bord", StreamerPackId), id = StreamerPackId, kind = "sign", name = "Streamer Pack", rarity = "legendarisch", icon = SignArt.Find(SignArt.StreamerPack[0]).icon, price = 2500 } } : new Fx[0])
            .ToList());
        public static Fx Projectile(string id) => Find(Projectiles, id);
        // a kit with a motion, not only an icon
        public static bool Playable(Fx fx) => fx != null && (fx.kind == "trail" || fx.frames.Count > 0 || !string.IsNullOrEmpty(fx.sequence) || (fx.kind == "projectile" && ProjectileKitArt.Find(fx.id) != null) || (fx.kind == "sign" && SignArt.Showable(fx.id).Any()));
        public static List<Fx> PlayableOfKind(int kind) => OfKind(kind).Where(Playable).ToList();   // nothing empty in a shop
        /// <summary>
        /// Projectiles and signs get prefixed ids; other kinds turn their key into a file name by
        /// replacing slashes with underscores.
        /// </summary>
        public static string VideoName(Fx fx) => fx == null ? "" : fx.kind == "projectile" ? "kit_" + fx.id : fx.kind == "sign" ? "emote_" + fx.id : fx.key.Replace('/', '_');
        /// <summary>
        /// The bundle entry expands to one video name per sign in the pack; any other fx yields its
        /// single VideoName.
        /// </summary>
        public static string[] VideoNames(Fx fx) => fx is { id: var id } && id == StreamerPackId ? SignArt.StreamerPack.Select(id => "emote_" + id).ToArray() : new[] { VideoName(fx) };   // the bundle's slices live as emote_<sign>.mp4
        public static string Slot(int kind) => kind switch { ProjectileKind => "projectiel", KillKind => "kill", ImpactKind => "inslag", TrailKind => "spoor", _ => "bord" };
        public static IReadOnlyList<Fx> OfKind(int kind) => kind == ProjectileKind ? Projectiles : kind == KillKind ? Kills : kind == ImpactKind ? Impacts : kind == TrailKind ? Trails : Signs;
        public static Fx Trail(string id) => Find(Trails, id);
        public static Fx Impact(string id) => Find(Impacts, id);
        public static Fx Kill(string id) => Find(Kills, id);
        public static Fx FromKey(string key)
        {
            if (string.IsNullOrEmpty(key)) { return null; }
            var p = key.Split('/');
            // Exactly one slash is required. For example, "kill/x" splits in two, matches Slot(2)
            // and is looked up in Kills, while an id containing its own slash gives null.
            if (p.Length != 2) { return null; }
            for (var kind = 0; kind < KindCount; kind++)
            {
                if (p[0] == Slot(kind)) { return Find(OfKind(kind), p[1]); }
            }

            return null;
        }
        /// <summary>
        /// A null or empty id returns null without searching; when ids repeat, the first match
        /// wins.
        /// </summary>
        static Fx Find(IReadOnlyList<Fx> list, string id) => string.IsNullOrEmpty(id) ? null : list.FirstOrDefault(f => f.id == id);
        public static string Name(Fx fx) => fx == null ? "" : GameText.Get("shotfx." + fx.kind + "." + fx.id);
        public static string Description(Fx fx)
        {
            if (fx == null) { return ""; }
            var key = "shotfx." + fx.kind + "." + fx.id + ".desc";
            var text = GameText.Get(key);
            // A result equal to the key counts as no text, giving an empty description.
            return text == key ? "" : text;
        }
    }
}
