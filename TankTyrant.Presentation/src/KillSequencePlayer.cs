/*
 * Plays back a kill animation described by a JSON Sequence: actors with keyed property tracks,
 * flipbook sprites, face changes for the pilot and particle emitters. Load reads and caches the
 * Sequence. The constructor builds a GameObject tree under a scaled root and precomputes every
 * particle with a seeded random generator. Update(t) then poses the whole scene from the absolute
 * time t rather than from elapsed deltas. Faces runs before the actor loop because it may rebuild
 * the pilot's part renderers, which the loop then colors in the same call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Speelt een brul-animatie af die in de editor is gebouwd. Met SpriteFactory wordt een scène opgebouwd, die op een
    /// opgegeven tijdstip van de eigen tijdas wordt getoond.
    /// </summary>
    public sealed class KillSequencePlayer
    {
        private readonly Sequence _seq;
        private readonly Transform _root;
        private readonly AvatarLook _look;
        private readonly int _order;
        /// <summary>
        /// Head and body nodes of the pilot, created on the first BuildPilot call and reused on
        /// every rebuild.
        /// </summary>
        private Transform _body, _head;
        /// <summary>
        /// Eyes and mouth last applied by Faces; the pilot is rebuilt only when the chosen pair
        /// differs from these.
        /// </summary>
        private string _eyes, _mouth;
        /// <summary>
        /// Set on the first visible Update, so the audio plays once per player even when Update is
        /// later called with earlier times.
        /// </summary>
        private bool _soundPlayed;
        /// <summary>
        /// Ground point, used as the root position and as the place the audio plays.
        /// </summary>
        private readonly Vector3 _ground;
        private readonly List<ActorView> _actors = new List<ActorView>();
        private readonly Dictionary<string, ActorView> _byId = new Dictionary<string, ActorView>();
        private readonly List<Particle> _particles = new List<Particle>();
        /// <summary>
        /// Each pilot part renderer with the color the catalog gave it, so grey and tint in Update
        /// always start from the base color rather than from the previous frame's result.
        /// </summary>
        private readonly List<(SpriteRenderer r, Color c)> _pilotParts = new List<(SpriteRenderer, Color)>();
        /// <summary>
        /// Shared by all players and keyed by resource path; a path whose asset is missing is
        /// cached as null too, so it is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, Sequence> Loaded = new Dictionary<string, Sequence>();

        /// <summary>Laadt een brul uit Resources en bewaart hem voor een volgende keer.</summary>
        public static Sequence Load(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (Loaded.TryGetValue(path, out var hit)) return hit;
            // Paths are relative to a "Brul" folder inside Resources.
            var ta = Resources.Load<TextAsset>("Brul/" + path);
            return Loaded[path] = ta != null ? JsonUtility.FromJson<Sequence>(ta.text) : null;
        }

        /// <param name="height">De hoogte die de avatar in het spel had; de brul wordt op die hoogte geschaald.</param>
        /// <param name="world">Waaronder de boel wordt getekend.</param>
        /// <param name="ground">Waar de voeten van de staande avatar staan, in spelpixels.</param>
        public KillSequencePlayer(Transform world, Sequence seq, AvatarLook look, Vector3 ground, float height, int order)
        {
            _seq = seq;
            // Faces calls Set on the object returned here, not on the look passed in.
            _look = look.Clone();
            _order = order;
            _ground = ground;
            _root = new GameObject("KillEffect " + seq.sleutel).transform;
            _root.SetParent(world, false);
            _root.position = ground;
            // Maps brul units to the game: a height of 56 gives 56 / 280 = 0.2, so the sequence's
            // 280-unit avatar height matches the in-game avatar.
            _root.localScale = Vector3.one * height / AvatarHeightAp;

            // A missing actor list gives an empty scene; with duplicate ids both actors are built,
            // but only the last one is found by id.
            foreach (var a in seq.akteurs ?? Array.Empty<Actor>())
            {
                var v = new ActorView { Def = a, Pilot = a.soort == "piloot" };
                v.Node = new GameObject(a.id).transform;
                _actors.Add(v);
                _byId[a.id] = v;
            }
            // Tracks are keyed by property per actor, so a second track for the same property
            // replaces the first; tracks for unknown actors are dropped.
            foreach (var t in seq.sporen ?? Array.Empty<Track>())
                if (_byId.TryGetValue(t.akteur, out var v)) v.Tracks[t.eig] = t;
            foreach (var v in _actors)
            {
                // Parents are resolved only after every actor is registered, so an actor may name
                // a parent listed after it; an empty or unknown parent puts the node straight
                // under the root.
                v.Parent = !string.IsNullOrEmpty(v.Def.ouder) && _byId.TryGetValue(v.Def.ouder, out var p) ? p : null;
                v.Node.SetParent(v.Parent?.Node ?? _root, false);
                // Actors of kind "piloot" show the avatar parts; the others get one sprite
                // renderer that stays hidden until Update picks a frame, or no renderer at all
                // when no sprite definition matches.
                if (v.Pilot) BuildPilot(v.Node);
                else
                {
                    v.Pictures = Pictures(v.Def.sprite);
                    if (v.Pictures != null)
                    {
                        var node = new GameObject("Picture").transform;
                        node.SetParent(v.Node, false);
                        v.Sprite = node.gameObject.AddComponent<SpriteRenderer>();
                        v.Sprite.sortingOrder = Order(v.Def.laag);
                        v.Sprite.enabled = false;
                    }
                }
            }

            // Een vast zaaigetal per brul, zodat hij elke keer hetzelfde afspeelt
            var rng = new System.Random(seq.sleutel?.GetHashCode() ?? 7);
            // A sequence without a key seeds with 7. The order of the NextDouble calls below is
            // part of the result: adding or moving one changes every particle of every sequence.
            foreach (var em in seq.deeltjes ?? Array.Empty<Emitter>())
            {
                var pic = Pictures(em.sprite);
                for (var i = 0; i < em.aantal; i++)
                {
                    var p = new Particle { E = em, Pictures = pic };
                    // Births are spread over the emission window, each with up to half a slot of
                    // jitter: duur 1, aantal 4, i 2 and a draw of 0.4 give Born = t + 1 × (2 +
                    // 0.2) / 4 = t + 0.55. With duur 0 every particle starts at em.t.
                    p.Born = em.t + (em.duur > 0f ? em.duur * (i + (float)rng.NextDouble() * 0.5f) / em.aantal : 0f);
                    p.Life = Mathf.Lerp(em.levensduurMin, em.levensduurMax, (float)rng.NextDouble());
                    var snelheid = Mathf.Lerp(em.snelheidMin, em.snelheidMax, (float)rng.NextDouble());
                    // Met een vorm komen de richtingen uit die vorm in plaats van uit de spreiding
                    var hoek = (em.hoek + ((float)rng.NextDouble() - 0.5f) * em.spreiding) * Mathf.Deg2Rad;
                    p.Vx = Mathf.Cos(hoek) * snelheid;
                    p.Vy = Mathf.Sin(hoek) * snelheid;
                    // Shape points are used in turn by particle index and scaled by the drawn
                    // speed; the angle draw above still happens, so later draws line up the same
                    // with or without a shape.
                    if (em.vormX != null && em.vormX.Length > 0 && em.vormY != null && em.vormY.Length == em.vormX.Length)
                    {
                        p.Vx = em.vormX[i % em.vormX.Length] * snelheid;
                        p.Vy = em.vormY[i % em.vormY.Length] * snelheid;
                    }
                    p.Size0 = Mathf.Lerp(em.grootteMin, em.grootteMax, (float)rng.NextDouble());
                    p.Spin = Mathf.Lerp(em.draaiMin, em.draaiMax, (float)rng.NextDouble());
                    p.Rot0 = (float)rng.NextDouble() * 360f;
                    // Colors also cycle by particle index; an entry that does not parse leaves the
                    // particle white.
                    if (em.kleuren != null && em.kleuren.Length > 0
                        && ColorUtility.TryParseHtmlString(em.kleuren[i % em.kleuren.Length], out var col)) p.Color = col;
                    _particles.Add(p);
                }
            }
        }

        /// <summary>
        /// Linear search for the sprite definition with this id; an empty id, no definitions or no
        /// match gives null, which leaves an actor without a renderer and a particle never shown.
        /// </summary>
        private SpriteDef Pictures(string id)
        {
            if (string.IsNullOrEmpty(id) || _seq.sprites == null) return null;
            foreach (var s in _seq.sprites) if (s.id == id) return s;
            return null;
        }

        /// <summary>
        /// Worked values relative to the base order: laag -1 gives _order + 85, below the first
        /// pilot part at _order + 100; laag 0 gives _order + 145; laag 1 gives _order + 155.
        /// </summary>
        private int Order(float laag)
        {
            // Negatieve lagen komen achter de onderdelen van de avatar, laag nul en hoger ervoor
            return _order + 100 + (laag < 0f ? -10 + Mathf.RoundToInt(laag * 5f) : laag > 0f ? 45 + Mathf.RoundToInt(laag * 10f) : 45);
        }

        /// <summary>
        /// Rebuilds the pilot's part renderers from the current _look, first from the constructor
        /// and again from Faces whenever eyes or mouth change. The node argument is used only on
        /// the first call, when body and head are created under it.
        /// </summary>
        private void BuildPilot(Transform node)
        {
            // Lijf en hoofd krijgen elk een eigen knoop, zodat het hoofd los kan kantelen
            if (_body == null)
            {
                _body = new GameObject("Body").transform;
                _body.SetParent(node, false);
                _head = new GameObject("Head").transform;
                _head.SetParent(node, false);
                _head.localPosition = new Vector3(0f, NeckAp, 0f);
            }
            // Old renderers are destroyed before new ones are made, so parts do not pile up over
            // rebuilds.
            foreach (var (r, _) in _pilotParts) if (r != null) Gone(r.gameObject);
            _pilotParts.Clear();
            // Each part sorts one above the previous, starting at _order + 100, so the catalog's
            // layer order decides what draws on top.
            var order = 0;
            foreach (var (part, color) in ChibiCatalog.Layers(_look, false))
            {
                var tex = ChibiCatalog.Texture(part.file);
                if (tex == null) continue;
                // Sprites are cached per file across all players; pixels-per-unit equals the
                // texture height, so each sprite is one unit tall and the localScale below sets
                // its height in brul units.
                if (!PartSprites.TryGetValue(part.file, out var sprite) || sprite == null)
                    PartSprites[part.file] = sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f), tex.height);
                // Parts in a head layer hang under the head node and so turn with the "hoofd"
                // track.
                var head = HeadLayers.Contains(part.layer);
                var r = SpriteFactory.Create("Part", head ? _head : _body, sprite, color, _order + 100 + order++);
                // Onderrand op de nek, zoals in de editor
                r.transform.localPosition = new Vector3((part.x + part.w / 2f - 400f) / CanvasPerAp,
                    (AvatarHeightAp * CanvasPerAp - part.y - part.h / 2f) / CanvasPerAp - (head ? NeckAp : 0f), 0f);
                r.transform.localScale = Vector3.one * part.h / CanvasPerAp;
                _pilotParts.Add((r, color));
            }
        }

        /// <summary>
        /// Maps segment progress u from 0 to 1 to eased progress; unknown names, "lin" included,
        /// are linear. "stap" holds the previous value until the key itself is reached, and "terug"
        /// starts at 0 and ends at 1 after overshooting.
        /// </summary>
        private static float Ease(string kind, float u) => kind switch
        {
            "in" => u * u * u,
            "uit" => 1f - Mathf.Pow(1f - u, 3f),
            "inuit" => u < 0.5f ? 4f * u * u * u : 1f - Mathf.Pow(2f - 2f * u, 3f) / 2f,
            // Schiet voorbij het doel en komt dan terug
            "terug" => 1f + 2.9f * Mathf.Pow(u - 1f, 3f) + 1.9f * Mathf.Pow(u - 1f, 2f),
            // Veert uitdempend na rond de eindstand
            "veer" => 1f - Mathf.Exp(-6f * u) * Mathf.Cos(14f * u),
            "stap" => u < 1f ? 0f : 1f,
            _ => u,
        };

        /// <summary>
        /// Holds the first value before the first key and the last after the last key. With t = [0,
        /// 1, 2], v = [0, 10, 20] and linear ease, t 1.5 falls in the segment ending at key 2 and
        /// gives 10 + 10 × 0.5 = 15. A missing or empty track gives the fallback.
        /// </summary>
        private static float Eval(Track track, float t, float fallback)
        {
            if (track == null || track.t == null || track.t.Length == 0) return fallback;
            if (t <= track.t[0]) return track.v[0];
            var last = track.t.Length - 1;
            if (t >= track.t[last]) return track.v[last];
            for (var i = 1; i <= last; i++)
            {
                if (t > track.t[i]) continue;
                // The minimum span keeps two keys at the same time from dividing by zero.
                var span = Mathf.Max(0.00001f, track.t[i] - track.t[i - 1]);
                var u = Mathf.Clamp01((t - track.t[i - 1]) / span);
                // The ease stored at key i shapes the segment that ends at key i, so ease[0] is
                // never used.
                var ease = track.ease != null && i < track.ease.Length ? track.ease[i] : "lin";
                return track.v[i - 1] + (track.v[i] - track.v[i - 1]) * Ease(ease, u);
            }
            return track.v[last];
        }

        /// <summary>
        /// A property without a track yields the fallback at every t.
        /// </summary>
        private float Value(ActorView a, string eig, float fallback, float t)
        {
            return Eval(a.Tracks.TryGetValue(eig, out var tr) ? tr : null, t, fallback);
        }

        /// <summary>
        /// Multiplies up the parent chain: own alpha 0.5 under a parent at 0.4 gives 0.2.
        /// </summary>
        private float WorldAlpha(ActorView a, float t)
        {
            // De doorzichtigheid van een akteur geldt ook voor alles wat eronder hangt
            var own = Value(a, "alpha", a.Def.startAlpha, t);
            return a.Parent == null ? own : own * WorldAlpha(a.Parent, t);
        }

        /// <summary>
        /// Returns the time of the last "start" key at or before t, or 0, so each key restarts the
        /// actor's flipbook: keys at 1 and 3 give a frame age of 0.5 at t 3.5. The track's values
        /// play no part.
        /// </summary>
        private float StartOf(ActorView a, float t)
        {
            if (!a.Tracks.TryGetValue("start", out var tr) || tr.t == null) return 0f;
            var start = 0f;
            foreach (var k in tr.t) if (k <= t) start = k;
            return start;
        }

        /// <summary>
        /// Frame index is age times fps, wrapped when looping and held on the last frame otherwise:
        /// fps 12 at age 0.5 gives 6, which becomes 2 with four looping frames. A negative age
        /// counts as zero.
        /// </summary>
        private static string FramePath(SpriteDef def, float age)
        {
            if (def?.frames == null || def.frames.Length == 0) return null;
            var fase = (int)(Mathf.Max(0f, age) * def.fps);
            fase = def.loop ? fase % def.frames.Length : Mathf.Min(def.frames.Length - 1, fase);
            // Stored frame paths are cut after "Kill/" and rebased onto "animaties/kill/".
            return "animaties/kill/" + def.frames[fase].Substring(def.frames[fase].IndexOf("Kill/", StringComparison.Ordinal) + 5);
        }

        /// <summary>
        /// Passes the frame path and the definition's pivot, or the center when pivot01 is not two
        /// numbers, to BrulArt.Sprite; a null path gives null without that call.
        /// </summary>
        private static Sprite Picture(SpriteDef def, string path)
        {
            var pivot = def.pivot01 != null && def.pivot01.Length == 2 ? new Vector2(def.pivot01[0], def.pivot01[1]) : new Vector2(0.5f, 0.5f);
            return path == null ? null : BrulArt.Sprite(path, pivot);
        }

        /// <summary>
        /// t is in seconds from the start of the sequence; outside 0 to duurSeconden the root is
        /// deactivated and nothing else runs.
        /// </summary>
        public void Update(float t)
        {
            var aan = t >= 0f && t <= _seq.duurSeconden;
            _root.gameObject.SetActive(aan);
            if (!aan) return;

            if (!_soundPlayed && !string.IsNullOrEmpty(_seq.audio))
            {
                _soundPlayed = true;
                // The audio path is rebased like frame paths and loses its extension, because
                // Resources.Load takes paths without one.
                var path = _seq.audio.Substring(_seq.audio.IndexOf("Kill/", StringComparison.Ordinal) + 5);
                GameAudio.PlayClipAt(Resources.Load<AudioClip>("Brul/animaties/kill/" + Path.ChangeExtension(path, null)), (Vector2)_ground, 1f);
            }

            // Ogen en mond volgen het gezichtsspoor
            Faces(t);

            foreach (var v in _actors)
            {
                // schaal multiplies both axis scales: sx 2 with schaal 0.5 gives an x scale of 1.
                var scale = Value(v, "schaal", 1f, t);
                var pos = new Vector2(Value(v, "x", 0f, t), Value(v, "y", 0f, t));
                // An anchor adds a fixed offset in brul units measured from the feet; an unknown
                // anchor name adds nothing.
                if (!string.IsNullOrEmpty(v.Def.anker) && Anchors.TryGetValue(v.Def.anker, out var a)) pos += a;
                v.Node.localPosition = pos;
                v.Node.localRotation = Quaternion.Euler(0f, 0f, Value(v, "rot", 0f, t));
                v.Node.localScale = new Vector3(Value(v, "sx", 1f, t) * scale, Value(v, "sy", 1f, t) * scale, 1f);
                var a2 = WorldAlpha(v, t);

                if (v.Pilot)
                {
                    // Grijs ontkleurt de onderdelen, tint mengt er de tintkleur van de akteur door
                    var donker = Mathf.Clamp01(Value(v, "grijs", 0f, t));
                    var kleur = Mathf.Clamp01(Value(v, "tint", 0f, t));
                    var band = ColorUtility.TryParseHtmlString(v.Def.tintKleur, out var b) ? b : Color.white;
                    var mix = Color.Lerp(Color.white, band, kleur);
                    foreach (var (r, basis) in _pilotParts)
                    {
                        // Luminance uses the 0.299/0.587/0.114 weights; grijs 1 with tint 0 gives
                        // pure grey, while tint 1 multiplies by the actor's tintKleur, or by white
                        // when it does not parse.
                        var lum = basis.r * 0.299f + basis.g * 0.587f + basis.b * 0.114f;
                        var color = Color.Lerp(basis, new Color(lum, lum, lum, basis.a), donker) * mix;
                        // Alpha is the part's own alpha times the inherited actor alpha, so the
                        // tint color's alpha does not count.
                        color.a = basis.a * a2;
                        r.color = color;
                    }
                    // Het hoofd kantelt los van het lijf
                    if (_head != null) _head.localRotation = Quaternion.Euler(0f, 0f, Value(v, "hoofd", 0f, t));
                }
                else if (v.Sprite != null)
                {
                    var path = FramePath(v.Pictures, t - StartOf(v, t));
                    var sprite = Picture(v.Pictures, path);
                    // Hidden when no frame resolves or the alpha is 0.003 or less.
                    v.Sprite.enabled = sprite != null && a2 > 0.003f;
                    if (v.Sprite.enabled)
                    {
                        v.Sprite.sprite = sprite;
                        // Scales the width to grootteAp[0] brul units: 40 with a sprite bounds
                        // width of 2 gives a scale of 20. Without grootteAp the sprite keeps its
                        // own size.
                        v.Sprite.transform.localScale = Vector3.one *
                            (v.Pictures.grootteAp != null && v.Pictures.grootteAp.Length > 0 ? v.Pictures.grootteAp[0] / Mathf.Max(0.001f, sprite.bounds.size.x) : 1f);
                        v.Sprite.color = new Color(1f, 1f, 1f, a2);
                    }
                }
            }

            Particles(t);
        }

        /// <summary>
        /// For each face track of a pilot actor, the last key at or before t sets eyes and mouth; a
        /// key beyond the end of ogen or mond keeps the earlier choice. An empty choice is recorded
        /// but not applied to the look.
        /// </summary>
        private void Faces(float t)
        {
            if (_seq.gezicht == null) return;
            foreach (var f in _seq.gezicht)
            {
                if (!_byId.TryGetValue(f.akteur, out var v) || !v.Pilot || f.t == null) continue;
                string eyes = null, mouth = null;
                for (var i = 0; i < f.t.Length; i++)
                {
                    // The 0.0001 tolerance lets a key count when t lands just short of it.
                    if (t < f.t[i] - 0.0001f) continue;
                    eyes = f.ogen != null && i < f.ogen.Length ? f.ogen[i] : eyes;
                    mouth = f.mond != null && i < f.mond.Length ? f.mond[i] : mouth;
                }
                if (eyes == _eyes && mouth == _mouth) continue;
                _eyes = eyes;
                _mouth = mouth;
                if (!string.IsNullOrEmpty(eyes)) _look.Set("ogen", eyes, -1);
                if (!string.IsNullOrEmpty(mouth)) _look.Set("mond", mouth, -1);
                BuildPilot(v.Node);
            }
        }

        /// <summary>
        /// Poses each precomputed particle for its age t − Born; particles outside their life, or
        /// without a picture, are hidden. Its renderer is made on the first visible frame, under
        /// the root, and then reused.
        /// </summary>
        private void Particles(float t)
        {
            foreach (var p in _particles)
            {
                var life = t - p.Born;
                if (life < 0f || life > p.Life || p.Pictures == null)
                {
                    if (p.Sprite != null) p.Sprite.enabled = false;
                    continue;
                }
                var em = p.E;
                if (!p.Spawned)
                {
                    // Het basispunt pas bij het verschijnen bepalen: luistert de emitter naar zijn ouder, dan is dat diens
                    // positie op dat moment
                    p.Spawned = true;
                    p.StartX = em.x; p.StartY = em.y;
                    if (!string.IsNullOrEmpty(em.ouder) && _byId.TryGetValue(em.ouder, out var a))
                    {
                        // The emitter point in the parent's space is converted into root space
                        // once, so the particle does not follow the parent afterwards.
                        var local = _root.InverseTransformPoint(a.Node.TransformPoint(new Vector3(em.x, em.y, 0f)));
                        p.StartX = local.x; p.StartY = local.y;
                        p.StartRot = a.Node.eulerAngles.z - _root.eulerAngles.z;
                    }
                    p.Sprite = SpriteFactory.Create("Bit", _root, null, Color.white, Order(em.laag));
                }
                // Distance under exponential damping is the integral of the decaying speed:
                // demping 2 and life 0.5 give (1 − e^−1) / 2 ≈ 0.316 instead of 0.5.
                var vertraagd = em.demping > 0f ? (1f - Mathf.Exp(-em.demping * life)) / em.demping : life;
                var x = p.StartX + p.Vx * vertraagd;
                var y = p.StartY + p.Vy * vertraagd - 0.5f * em.zwaartekracht * life * life;
                // Luchtweerstand en zwaartekracht
                var vx = p.Vx * Mathf.Exp(-em.demping * life);
                // This current velocity only steers the flight-aligned angle below.
                var vy = p.Vy * Mathf.Exp(-em.demping * life) - em.zwaartekracht * life;
                var u = life / p.Life;
                var fade = em.uitfaden > 0f ? em.uitfaden : 0.4f;
                // Fades in over the first 0.05 seconds and out over the last fraction fade of the
                // life: fade 0.4 at u 0.8 gives 0.2 / 0.4 = 0.5. An uitfaden of 0 or less uses
                // 0.4.
                var alpha = Mathf.Min(1f, life / 0.05f) * (u > 1f - fade ? (1f - u) / fade : 1f);
                // Size runs linearly from Size0 to Size0 × grootteEind over the life.
                var size = p.Size0 * (1f + (em.grootteEind - 1f) * u);
                // Uitgelijnd met de vlucht, met de hoek van de ouder, of vrij draaiend
                var hoek = em.uitlijnen ? Mathf.Atan2(vy, vx) * Mathf.Rad2Deg + em.hoekOffset
                    : em.erfHoek ? p.StartRot + em.hoekOffset : p.Rot0 + p.Spin * life;
                var pic = Picture(p.Pictures, FramePath(p.Pictures, life));
                p.Sprite.enabled = pic != null && alpha > 0.01f;
                if (p.Sprite.enabled)
                {
                    p.Sprite.sprite = pic;
                    // The width becomes size times grootteAp[0], or size times 20 brul units
                    // without it.
                    var natMax = p.Pictures.grootteAp != null && p.Pictures.grootteAp.Length > 0 ? p.Pictures.grootteAp[0] : 20f;
                    p.Sprite.transform.localPosition = new Vector3(x, y, 0f);
                    p.Sprite.transform.localRotation = Quaternion.Euler(0f, 0f, hoek);
                    p.Sprite.transform.localScale = Vector3.one * size * natMax / Mathf.Max(0.001f, pic.bounds.size.x);
                    p.Sprite.color = new Color(p.Color.r, p.Color.g, p.Color.b, Mathf.Clamp01(alpha));
                }
            }
        }

        /// <summary>Waar de piloot staat, of anders het beginpunt van de brul.</summary>
        public Vector3 PilotPosition => _byId.TryGetValue("piloot", out var v) ? v.Node.position : _root.position;
        public float Duration => _seq.duurSeconden;

        /// <summary>
        /// Play mode uses the deferred Destroy; edit mode needs DestroyImmediate.
        /// </summary>
        private static void Gone(GameObject go)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(go); else UnityEngine.Object.DestroyImmediate(go);
        }

        /// <summary>
        /// Removing the root removes every actor node, pilot part and particle renderer under it;
        /// the static caches are kept.
        /// </summary>
        public void Destroy()
        {
            if (_root != null) Gone(_root.gameObject);
        }

        /// <summary>Breedte van de avatar in de eenheden van de brul.</summary>
        private const float AvatarWidthAp = 200f;
        /// <summary>Hoogte van de avatar in de eenheden van de brul.</summary>
        private const float AvatarHeightAp = 280f;
        /// <summary>Hoogte van de nek boven de voeten, in de eenheden van de brul.</summary>
        private const float NeckAp = 132f;
        /// <summary>Canvaspixels van de avatar per eenheid van de brul.</summary>
        private const float CanvasPerAp = 4f;

        /// <summary>
        /// Offsets in brul units from the feet, added to an actor's x and y when its anker names
        /// one.
        /// </summary>
        private static readonly Dictionary<string, Vector2> Anchors = new Dictionary<string, Vector2>
        {
            ["voeten"] = new Vector2(0f, 0f), ["heup"] = new Vector2(0f, 74f), ["borst"] = new Vector2(0f, 120f),
            ["nek"] = new Vector2(0f, NeckAp), ["hoofd"] = new Vector2(0f, 185f), ["kruin"] = new Vector2(0f, 262f),
            ["handLinks"] = new Vector2(-48f, 66f), ["handRechts"] = new Vector2(48f, 66f),
            ["schouderLinks"] = new Vector2(-34f, 150f), ["schouderRechts"] = new Vector2(34f, 150f),
        };
        /// <summary>
        /// Layers listed here hang under the head node in BuildPilot.
        /// </summary>
        private static readonly HashSet<string> HeadLayers = new HashSet<string>
        {
            "haar-achter", "hoofd", "haarschaduw", "tattoo-gezicht", "ogen", "mond", "gezicht", "haar-voor", "oorbel", "hoofddeksel",
        };
        /// <summary>
        /// Sprites of pilot parts, keyed by texture file and shared by all players.
        /// </summary>
        private static readonly Dictionary<string, Sprite> PartSprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// The classes below are read by JsonUtility, so their field names are the JSON keys.
        /// </summary>
        [Serializable] public sealed class Actor
        {
            public string id, soort, sprite, ouder, anker, tintKleur;
            public float laag, startAlpha = 1f;
        }
        [Serializable] public sealed class SpriteDef
        {
            public string id;
            public string[] frames;
            public float[] pivot01, grootteAp;
            public float fps = 12f;
            public bool loop = true;
        }
        /// <summary>
        /// t and v are parallel key arrays of seconds and values; eig names a property read in
        /// Update, such as x, y, rot, sx, sy, schaal, alpha, grijs, tint, hoofd or start.
        /// </summary>
        [Serializable] public sealed class Track
        {
            public string akteur, eig;
            public float[] t, v;
            public string[] ease;
        }
        /// <summary>
        /// Parallel arrays: from key time t[i] the pilot shows eyes ogen[i] and mouth mond[i].
        /// </summary>
        [Serializable] public sealed class Face
        {
            public string akteur;
            public float[] t;
            public string[] ogen, mond;
        }
        /// <summary>
        /// aantal particles are precomputed in the constructor; vormX and vormY give directions
        /// only when both have the same non-zero length.
        /// </summary>
        [Serializable] public sealed class Emitter
        {
            public float t, duur, x, y, hoek, spreiding, snelheidMin, snelheidMax, levensduurMin, levensduurMax, zwaartekracht, draaiMin, draaiMax, laag, demping, hoekOffset;
            public int aantal;
            public string sprite, ouder, vorm;
            public string[] kleuren;
            public bool uitlijnen, erfHoek;
            public float[] vormX, vormY;
            public float grootteMin = 1f, grootteMax = 1f, grootteEind = 1f, uitfaden = 0.4f;
        }
        /// <summary>
        /// duurSeconden bounds the time window in which Update shows anything.
        /// </summary>
        [Serializable] public sealed class Sequence
        {
            public string sleutel, audio;
            public float duurSeconden = 5.5f;
            public Actor[] akteurs;
            public SpriteDef[] sprites;
            public Track[] sporen;
            public Face[] gezicht;
            public Emitter[] deeltjes;
        }
        /// <summary>
        /// Runtime state per actor: its node, its optional renderer and sprite definition, resolved
        /// parent and tracks by property.
        /// </summary>
        private sealed class ActorView
        {
            public Actor Def;
            public Transform Node;
            public SpriteRenderer Sprite;
            public SpriteDef Pictures;
            public ActorView Parent;
            public bool Pilot;
            public readonly Dictionary<string, Track> Tracks = new Dictionary<string, Track>();
        }
        /// <summary>
        /// Values drawn once in the constructor; the start point, start angle and renderer are
        /// filled on the first visible frame.
        /// </summary>
        private sealed class Particle
        {
            public Emitter E;
            public SpriteDef Pictures;
            public SpriteRenderer Sprite;
            public float Born, Life, Vx, Vy, Size0, Spin, Rot0, StartX, StartY, StartRot;
            public Color Color = Color.white;
            public bool Spawned;
        }
    }
}
