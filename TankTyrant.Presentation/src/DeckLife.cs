using System.Collections.Generic;
using static TankTyrant.Presentation.Game.BrulArt;
using UnityEngine;
using UnityEngine.Rendering;

namespace TankTyrant.Presentation.Game
{
    /// <summary>How a deck stands still - computed per frame, the art itself never changes.
    ///
    /// Two different things happen to a card. Pets are alive, so they get a skeleton: pivot on the
    /// body's own bottom edge, a quiet breath, and a head/tail offset from the art's own hinge points.
    /// Cards inside a shop leaf are SET DRESSING - a sword, a lantern, a house - and must not breathe;
    /// they get one kind of motion each, out of sync. The difference is one enum.</summary>
    public static class DeckLife
    {
        /// <summary>Tests freeze time with this; otherwise the unscaled clock runs.</summary>
        public static float? ClockOverride;

        /// <summary>One reading of every animation at one moment in time.</summary>
        public struct Pose
        {
            public Vector2 Offset, Scale;
            public float Turn, Bend, Head, HeadShift, Tail, Blink, Glint, Glow;
            public int Frame;
        }

        public enum Kind { Still, Sway, Float, Jelly, Rock, Hover, Shake, Beat }

        /// <summary>What one built-in deck does with its slot over time. Amount scales every effect, so
        /// a kelp shivers while a whole tree sways. Glow is the additional-blend wash for cards that lit
        /// on their own; Glint a diagonal shine for glossy things.</summary>
        public sealed class Deck
        {
            public Kind Kind;
            public float Amount = 1f;
            public bool Glint;
            public bool Flicker;
            public Color Glow;
        }

        /// <summary>An animal's hinge points, as fractions of its own picture. Eyes are x, y, size and
        /// two lid values per eye; Head and Tail hold their pivots, reach and swing.</summary>
        public sealed class Pet
        {
            public string Style = "sit";
            public float[][] Eyes;
            public float[] Head;
            public float[] Tail;
        }

        /// <summary>How each pet of the shipped tables lives, keyed by its id.</summary>
        static readonly Dictionary<string, Pet> Pets = new Dictionary<string, Pet>
        {
            { "div_corgi", new Pet { Eyes = E(.235f,.605f,.045f,0,.07f, .405f,.605f,.045f,0,.07f), Head = new[] { .32f,.62f,.30f,.36f,.40f,5f }, Tail = new[] { .84f,.30f,.93f,.29f,.10f,16f,7f } } },
            { "div_kat", new Pet { Eyes = E(.235f,.630f,.048f,0,.075f, .420f,.630f,.048f,0,.075f), Head = new[] { .33f,.66f,.30f,.35f,.42f,4f }, Tail = new[] { .72f,.22f,.88f,.42f,.22f,7f,2.2f } } },
            { "div_panda", new Pet { Eyes = E(.300f,.655f,.042f,-.045f,0, .500f,.655f,.042f,.045f,0), Head = new[] { .40f,.65f,.30f,.40f,.42f,4f } } },
            { "div_pinguin", new Pet { Style = "waddle", Eyes = E(.39f,.80f,.024f,0,.035f, .635f,.80f,.024f,0,.035f) } },
            { "div_hamster", new Pet { Style = "hop", Eyes = E(.39f,.60f,.028f,0,.040f, .650f,.60f,.028f,0,.040f) } },
            { "div_konijn", new Pet { Style = "hop", Eyes = E(.28f,.52f,.030f,0,.045f, .480f,.52f,.030f,0,.045f), Head = new[] { .40f,.70f,.30f,.40f,.38f,4f }, Tail = new[] { .78f,.22f,.85f,.20f,.07f,12f,9f } } },
            { "div_kuiken", new Pet { Style = "hop", Eyes = E(.37f,.555f,.055f,0,.090f, .650f,.555f,.055f,0,.090f), Tail = new[] { .82f,.33f,.88f,.30f,.09f,20f,11f } } },
            { "div_vos", new Pet { Eyes = E(.21f,.635f,.040f,0,.055f, .400f,.635f,.040f,0,.055f), Head = new[] { .33f,.65f,.28f,.35f,.42f,5f }, Tail = new[] { .70f,.18f,.85f,.42f,.22f,9f,3f } } },
            { "div_uil", new Pet { Eyes = E(.31f,.600f,.100f,0,.13f, .690f,.600f,.100f,0,.13f), Head = new[] { .50f,.62f,.32f,.50f,.42f,9f } } },
            { "div_schildpad", new Pet { Eyes = E(.795f,.530f,.052f,.09f,.05f, .900f,.530f,.052f,-.083f,.05f), Head = new[] { .83f,.45f,.22f,.70f,.35f,6f } } },
            { "div_axolotl", new Pet { Eyes = E(.25f,.660f,.035f,0,.06f, .365f,.66f,.035f,0,.06f), Head = new[] { .30f,.65f,.35f,.33f,.40f,5f }, Tail = new[] { .72f,.25f,.88f,.22f,.14f,7f,3f } } },
            { "div_capybara", new Pet { Eyes = E(.790f,.530f,.030f,0,.05f), Head = new[] { .75f,.50f,.22f,.62f,.45f,3f }, Tail = new[] { .65f,.72f,.67f,.85f,.13f,6f,2f } } },
            { "div_shiba", new Pet { Eyes = E(.670f,.670f,.030f,0,.05f, .820f,.670f,.030f,0,.05f), Head = new[] { .73f,.65f,.27f,.66f,.45f,5f }, Tail = new[] { .25f,.48f,.17f,.62f,.14f,15f,7f } } },
            { "div_kikker", new Pet { Style = "hop", Eyes = E(.355f,.790f,.100f,.149f,-.09f, .725f,.790f,.100f,-.232f,-.09f) } },
            { "div_luiaard", new Pet { Style = "sleepy", Head = new[] { .63f,.70f,.25f,.55f,.50f,6f } } },
            { "div_rodepanda", new Pet { Eyes = E(.730f,.690f,.035f,0,.05f, .860f,.690f,.035f,0,.05f), Head = new[] { .80f,.68f,.24f,.72f,.50f,5f }, Tail = new[] { .38f,.48f,.17f,.60f,.20f,8f,3f } } },
            { "div_slijm", new Pet { Style = "jelly", Eyes = E(.39f,.56f,.050f,0,.080f, .67f,.56f,.050f,0,.080f) } },
            { "div_robothond", new Pet { Eyes = E(.715f,.735f,.035f,.045f,0, .840f,.735f,.035f,-.045f,0), Head = new[] { .78f,.73f,.20f,.68f,.58f,5f }, Tail = new[] { .15f,.52f,.08f,.60f,.10f,14f,6f } } },
            { "div_minieenhoorn", new Pet { Eyes = E(.85f,.64f,.033f,0,.04f), Head = new[] { .82f,.68f,.24f,.72f,.48f,4f }, Tail = new[] { .25f,.33f,.12f,.22f,.20f,8f,3f } } },
            { "div_babyrex", new Pet { Eyes = E(.78f,.83f,.050f,0,.070f), Head = new[] { .82f,.80f,.22f,.70f,.62f,6f }, Tail = new[] { .30f,.40f,.12f,.30f,.18f,8f,3.5f } } },
        };

        static readonly Dictionary<string, Deck> Decks = new Dictionary<string, Deck>
        {
            // Floaters (the pool/ocean set).
            { "div_flamingo", D(Kind.Float) },
            { "div_badeend", D(Kind.Float) },
            { "div_donut", D(Kind.Float) },
            { "div_krokodil", D(Kind.Float) },
            { "div_eenhoorn", D(Kind.Float) },
            { "div_zwaan", D(Kind.Float) },
            { "div_opblaasdino", D(Kind.Float) },
            { "div_strandbal", D(Kind.Jelly, 1.2f) },
            { "div_ballonnen", D(Kind.Sway, 1.6f) },
            { "div_zwembadje", D(Kind.Jelly, .5f) },
            // Plants.
            { "div_palmboom", D(Kind.Sway, 1.3f) },
            { "div_cactus", D(Kind.Sway, .35f) },
            { "div_zonnebloem", D(Kind.Sway, 1.2f) },
            { "div_bonsai", D(Kind.Sway, .4f) },
            { "div_tulpen", D(Kind.Sway, 1.2f) },
            { "div_kerstboom", D(Kind.Sway, .5f, glint: true) },
            { "div_rozen", D(Kind.Sway, .7f) },
            { "div_acacia", D(Kind.Sway, .7f) },
            { "div_klaver4", D(Kind.Sway, 1.1f, glint: true) },
            { "div_parasol", D(Kind.Sway, .8f) },
            { "div_gebedsvlaggen", D(Kind.Sway, .9f) },
            { "div_camonet", D(Kind.Sway, .4f) },
            { "div_surfplank", D(Kind.Sway, .5f, glint: true) },
            { "div_bezem", D(Kind.Sway, .7f) },
            { "div_molentje", D(Kind.Sway, .6f) },
            { "div_schotel", D(Kind.Sway, .4f, glint: true) },
            { "div_robotarm", D(Kind.Sway, 1f, glint: true) },
            { "div_gitaar", D(Kind.Sway, .35f, glint: true) },
            // Things that shine.
            { "div_drietand", D(Kind.Sway, .4f, glint: true, glow: "#FFE27A") },
            { "div_toverstaf", D(Kind.Sway, .5f, glint: true, glow: "#D8B4FF") },
            { "div_kristalstaf", D(Kind.Sway, .4f, glint: true, glow: "#C9A2FF") },
            { "div_zwaard", D(Kind.Still, 1, glint: true, glow: "#BFE6FF") },
            { "div_lantaarn", D(Kind.Sway, .5f, flicker: true, glow: "#FF9A5A") },
            { "div_energiebol", D(Kind.Beat, .6f, glow: "#7FE7FF") },
            { "div_volt", D(Kind.Beat, .5f, flicker: true, glow: "#9FD8FF") },
            { "div_lavasteen", D(Kind.Still, 1, flicker: true, glow: "#FF7A3A") },
            { "div_neonbord", D(Kind.Still, 1, flicker: true, glow: "#FF6BD6") },
            { "div_heksenketel", D(Kind.Jelly, .5f, glow: "#9CFF7A") },
            { "div_gifvat", D(Kind.Jelly, .4f, glow: "#A6FF5A") },
            { "div_alpha", D(Kind.Beat, .4f, glint: true, glow: "#7FE7FF") },
            { "div_closed_beta", D(Kind.Hover, .6f, glint: true, glow: "#B9A2FF") },
            { "div_open_beta", D(Kind.Hover, .6f, glint: true, glow: "#FFB35A") },
            { "div_mijnrig", D(Kind.Shake, .4f, flicker: true, glow: "#7AFF9C", glint: true) },
            { "div_discobal", D(Kind.Still, 1, glint: true) },
            // What lives outside.
            { "div_ijsberg", D(Kind.Float, .5f, glint: true) },
            { "div_iglo", D(Kind.Still, 1, glint: true) },
            { "div_raket", D(Kind.Hover, .5f, glint: true, glow: "#FFB35A", flicker: true) },
            { "div_vuurpijl", D(Kind.Shake, .6f, glow: "#FFC24A", flicker: true) },
            { "div_drone", D(Kind.Hover, 1, glint: true) },
            { "div_barrage", D(Kind.Shake, .4f, glint: true) },
            { "div_tnt", D(Kind.Shake, 1, flicker: true, glow: "#FFB35A") },
            { "div_confetti", D(Kind.Shake, .6f) },
            { "div_drakkar", D(Kind.Rock, 1) },
            { "div_mijnkarretje", D(Kind.Rock, .6f, glint: true) },
            { "div_slee", D(Kind.Rock, .5f) },
            { "div_wolbol", D(Kind.Rock, 1.2f) },
            // The feast.
            { "div_taart", D(Kind.Jelly, .6f) },
            { "div_ijsje", D(Kind.Jelly, .6f) },
            { "div_burger", D(Kind.Jelly, .6f) },
            { "div_cadeau", D(Kind.Jelly, .8f, glint: true) },
            { "div_sneeuwpop", D(Kind.Jelly, .5f) },
            { "div_kabouter", D(Kind.Jelly, .5f) },
            { "div_lieveheersbeestje", D(Kind.Jelly, .6f) },
            { "div_pompoen", D(Kind.Jelly, .4f) },
            { "div_pizzadoos", D(Kind.Jelly, .4f) },
            { "div_koffie", D(Kind.Jelly, .3f) },
            { "div_crashtest", D(Kind.Jelly, .6f) },
            { "div_doodskist", D(Kind.Shake, .5f) },
            { "div_geldzak", D(Kind.Jelly, .5f, glint: true) },
            { "div_gelukskat", D(Kind.Jelly, .4f, glint: true) },
            { "div_boombox", D(Kind.Beat, 1) },
            { "div_jackinthebox", D(Kind.Jelly, 1.2f) },
            { "div_zandkasteel", D(Kind.Still, 1) },
            { "div_grafsteen", D(Kind.Still, 1) },
            { "div_zandzakken", D(Kind.Still, 1) },
            { "div_jerrycan", D(Kind.Still, 1, glint: true) },
            { "div_radar", D(Kind.Sway, .3f, glint: true) },
        };

        static Deck D(Kind kind, float amount = 1, bool glint = false, string glow = null, bool flicker = false) =>
            new Deck { Kind = kind, Amount = amount, Glint = glint, Flicker = flicker, Glow = glow != null && ColorUtility.TryParseHtmlString(glow, out var c) ? c : Color.clear };

        /// <summary>The deck a shop card uses. Cards without a built-in one get theirs guessed once from
        /// what the picture is - a sprite with frames hovers, plants sway, inflatables float, food and
        /// party things wobble - and the guess is remembered.</summary>
        public static Deck DeckOf(Div d)
        {
            // A null card gets null. Callers such as PoseOf and Draw only reach this with a
            // non-null Div.
            if (d == null) return null;
            if (Decks.TryGetValue(d.id, out var deck)) return deck;
            // Whatever is guessed is written into Decks, so the same id gets the same deck every
            // time after. This also means later changes to the Div's frames or category no longer
            // have any effect.
            if (d.above?.frames != null && d.above.frames.Count > 0) return Decks[d.id] = D(Kind.Hover, .7f, glint: true, glow: "#FFF2B0");
            switch (d.category)
            {
                case "planten": return Decks[d.id] = D(Kind.Sway, .8f);
                case "opblaas": return Decks[d.id] = D(Kind.Float);
                case "eten": case "feest": case "winter": return Decks[d.id] = D(Kind.Jelly, .5f);
                default: return Decks[d.id] = D(Kind.Still, 1, glint: true);
            }
        }

        /// <summary>A repeatable pseudo-random number in [0, 1) for each integer.</summary>
        static float Hash(int n) => Mathf.Repeat(Mathf.Sin(n * 12.9898f + 78.233f) * 43758.547f, 1);

        public static Pose PoseOf(Div d, float time, int phase = 0)
        {
            var p = new Pose { Scale = Vector2.one };
            if (d == null) return p;
            // Each phase step shifts the clock by .73 s, so cards drawn side by side move out of
            // step. The .73 shares no simple ratio with the periods below.
            time += phase * .73f;

            if (d.IsPet)
            {
                if (d.pet != null && d.pet.flies)
                {
                    p.Offset = new Vector2(0, .045f * Mathf.Sin(Mathf.PI * 2 * time / 1.8f));
                    p.Turn = .05f * Mathf.Sin(Mathf.PI * 2 * time / 2.9f + .6f);
                    // Ten frames a second, and & 7 wraps the count to 0..7 to match the 4x2 flight
                    // sheet in Draw. A negative time still lands in 0..7.
                    p.Frame = Mathf.FloorToInt(time * 10) & 7;
                    return p;
                }
                // Pets not listed in the table get a default Pet. It has the "sit" style and no
                // eyes, head or tail, so it only breathes.
                var pet = Pets.TryGetValue(d.id, out var known) ? known : new Pet();
                // The body's own breath.
                var breathe = Mathf.Sin(Mathf.PI * 2 * time / 2.6f);
                // The breath stretches the height more than it narrows the width, by .018 against
                // .008, so the body reads as swelling upward.
                p.Scale = new Vector2(1 - .008f * breathe, 1 + .018f * breathe);
                switch (pet.Style)
                {
                    case "hop":
                        // One hop every 2.4 s. It crouches for .12 s, flies for .40 s with a
                        // parabola that peaks at .52 * .25 = .13 at t = .5, then lands in a .14 s
                        // squash. After that it rests with the breath scale until the cycle ends.
                        var cycle = Mathf.Repeat(time, 2.4f);
                        // The crouch replaces the breath scale outright instead of multiplying it,
                        // so the breath stops while the hop runs.
                        if (cycle < .12f) p.Scale = new Vector2(1 + .06f * Mathf.Sin(cycle / .12f * Mathf.PI), 1 - .08f * Mathf.Sin(cycle / .12f * Mathf.PI));
                        else if (cycle < .52f) { var t = (cycle - .12f) / .4f; p.Offset = new Vector2(0, .52f * t * (1 - t)); p.Scale = new Vector2(.97f, 1.04f); }
                        else if (cycle < .66f) { var l = (cycle - .52f) / .14f; p.Scale = new Vector2(1 + .07f * Mathf.Sin(l * Mathf.PI), 1 - .09f * Mathf.Sin(l * Mathf.PI)); }
                        break;
                    case "waddle":
                        p.Turn = .075f * Mathf.Sin(Mathf.PI * 2 * time / 1.5f);
                        p.Offset = new Vector2(0, .012f * Mathf.Abs(Mathf.Sin(Mathf.PI * 2 * time / 1.5f)));
                        break;
                    case "jelly":
                        var j = Mathf.Sin(Mathf.PI * 2 * time / 1.7f) + .35f * Mathf.Sin(Mathf.PI * 2 * time / .6f);
                        p.Scale = new Vector2(1 + .035f * j, 1 - .045f * j);
                        break;
                    case "sleepy":
                        var slow = Mathf.Sin(Mathf.PI * 2 * time / 3.8f);
                        p.Scale = new Vector2(1 - .012f * slow, 1 + .03f * slow);
                        break;
                    default:
                        break;
                }
                // The head nods around its pivot; Head[5] is the swing in degrees.
                if (pet.Head != null)
                {
                    var nod = .65f * Mathf.Sin(Mathf.PI * 2 * time / 4.3f) + .35f * Mathf.Sin(Mathf.PI * 2 * time / 2.1f + 1);
                    if (pet.Style == "sleepy") nod = Mathf.Sin(Mathf.PI * 2 * time / 3.8f + .5f);
                    // Under the "sleepy" style the nod is a single slow sine with amplitude 1, so
                    // it reaches the full Head[5] swing. The layered nod above peaks at .65 + .35
                    // = 1 only when the two sines line up.
                    p.Head = nod * pet.Head[5] * Mathf.Deg2Rad;
                    var look = Mathf.Repeat(time / 6.5f, 1);
                    // The glance runs during the last 40% of each 6.5 s window, from .6 up to .9
                    // where the Clamp01 caps it. It rises and falls as half a sine. The direction
                    // is picked once per window by Hash, so it stays the same for the whole
                    // glance.
                    p.HeadShift = .018f * Mathf.Sin(Mathf.Clamp01((look - .6f) / .3f) * Mathf.PI) * (Hash(Mathf.FloorToInt(time / 6.5f) + phase) > .5f ? 1 : -1);
                }
                // Tail[5] is the swing in degrees and Tail[6] the angular speed in radians per
                // second. This is a plain sine of time, not divided by a period the way the other
                // motions are.
                if (pet.Tail != null) p.Tail = pet.Tail[5] * Mathf.Deg2Rad * Mathf.Sin(time * pet.Tail[6]);
                if (pet.Eyes != null)
                {
                    // A small lazy blink every few seconds, double now and then.
                    var slot = Mathf.FloorToInt(time / 4);
                    // The blink falls at a hashed moment between .5 and 3 s into each 4 s slot.
                    // Bump is .16 s wide, so it ends before the slot does.
                    var at = slot * 4 + .5f + Hash(slot * 7 + phase) * 2.5f;
                    // A second blink follows .28 s later in about 30% of slots. The hash for this
                    // choice has no phase in it, so all pets double-blink in the same slots.
                    var lazy = Mathf.Max(Bump(time - at, .16f), Hash(slot * 3 + 1) > .7f ? Bump(time - at - .28f, .16f) : 0);
                    p.Blink = lazy;
                }
                return p;
            }

            var deck = DeckOf(d);
            var a = deck.Amount;
            switch (deck.Kind)
            {
                case Kind.Sway:
                    p.Bend = a * (.045f * Mathf.Sin(Mathf.PI * 2 * time / 3.1f) + .015f * Mathf.Sin(Mathf.PI * 2 * time / 1.15f + 1.7f));
                    // The base turns against a quarter of the bend, so the top sways while the
                    // foot stays mostly put. TurnDegrees then subtracts a further .7 of the bend.
                    p.Turn = -p.Bend * .25f;
                    break;
                case Kind.Float:
                    // The +1 keeps the lift at or above zero, so a floater never sinks below its
                    // rest line. The most it rises is a * .022.
                    p.Offset = new Vector2(0, a * .011f * (Mathf.Sin(Mathf.PI * 2 * time / 2.4f) + 1));
                    p.Turn = a * .04f * Mathf.Sin(Mathf.PI * 2 * time / 3.3f + .8f);
                    p.Scale = new Vector2(1 + .012f * a * Mathf.Sin(Mathf.PI * 2 * time / 1.2f), 1 - .014f * a * Mathf.Sin(Mathf.PI * 2 * time / 1.2f));
                    break;
                case Kind.Jelly:
                    var wobble = Mathf.Repeat(time, 3.2f);
                    // A decaying ring that restarts every 3.2 s. By wobble = 1 the envelope is
                    // e^-2.6, about .07, so most of the cycle looks still.
                    var j = Mathf.Sin(wobble * 13) * Mathf.Exp(-wobble * 2.6f) * a;
                    p.Scale = new Vector2(1 + .07f * j, 1 - .08f * j);
                    break;
                case Kind.Rock:
                    p.Turn = a * .06f * Mathf.Sin(Mathf.PI * 2 * time / 2.2f);
                    p.Offset = new Vector2(0, a * .008f * (1 + Mathf.Sin(Mathf.PI * 2 * time / 1.1f)));
                    break;
                case Kind.Hover:
                    // A slow bob with a faint flutter layered in - a rocket, not a balloon.
                    p.Offset = new Vector2(0, a * (.030f * (1 + Mathf.Sin(Mathf.PI * 2 * time / 1.9f)) + .003f * Mathf.Sin(time * 47)));
                    p.Turn = a * .020f * Mathf.Sin(Mathf.PI * 2 * time / 2.7f);
                    break;
                case Kind.Shake:
                    // Mostly still; then it twitches - dynamite before it blows.
                    var twitch = Mathf.Repeat(time, 2.8f);
                    // It shakes only during the first .45 s of each 2.8 s cycle. The sine envelope
                    // ramps the fast twitch in and out, so the jump never starts at full strength.
                    var s = twitch < .45f ? Mathf.Sin(twitch / .45f * Mathf.PI) : 0;
                    p.Turn = a * .050f * s * Mathf.Sin(time * 55);
                    p.Offset = new Vector2(a * .006f * s * Mathf.Sin(time * 71), 0);
                    break;
                case Kind.Beat:
                    // A swell twice a second that fades fast.
                    var beat = Mathf.Exp(-Mathf.Repeat(time * 2, 1) * 6) * a;
                    p.Scale = new Vector2(1 + .04f * beat, 1 + .05f * beat);
                    break;
            }
            if (deck.Glint)
            {
                var g = Mathf.Repeat(time / 4, 1);
                // The shine sweeps from -.30 to 1.9 during the first 28% of each 4 s cycle, about
                // 1.1 s. The rest of the time it is parked at -9, far outside the picture.
                p.Glint = g < .28f ? Mathf.Lerp(-.30f, 1.9f, g / .28f) : -9;
            }
            if (deck.Glow.a > 0)
            {
                p.Glow = .5f + .5f * Mathf.Sin(Mathf.PI * 2 * time / 2.2f);
                // A flicker replaces the slow pulse with three sines at unrelated rates, so it
                // does not repeat visibly. The 0.55 base and weights sum to at most 1.05, and
                // Clamp01 caps the peaks.
                if (deck.Flicker) p.Glow = Mathf.Clamp01(.55f + .25f * Mathf.Sin(time * 17) + .15f * Mathf.Sin(time * 29 + 1) + .10f * Mathf.Sin(time * 7));
            }
            return p;
        }

        /// <summary>The pose's lean in degrees.</summary>
        public static float TurnDegrees(Pose p) => (p.Turn - p.Bend * .7f) * Mathf.Rad2Deg;

        /// <summary>
        /// Half a sine over [0, width], and zero outside it.
        /// </summary>
        static float Bump(float x, float width) => x < 0 || x > width ? 0 : Mathf.Sin(x / width * Mathf.PI);

        // --- The picture and the shader: the only drawing path for a LIVE deck. -----------------------------

        static readonly Dictionary<string, Texture2D> Pictures = new Dictionary<string, Texture2D>();

        /// <summary>Loads a card's picture from the resources once and keeps it.</summary>
        static Texture2D Picture(string name)
        {
            if (!Pictures.TryGetValue(name, out var t)) Pictures[name] = t = Resources.Load<Texture2D>("Brul/diversen/hd/" + name);
            return t;
        }

        static Material _mat; static bool _missing;
        static Material Material
        {
            get
            {
                // _missing caches a failed load, so a missing or unsupported shader is looked up
                // only once. After that Draw returns false every frame.
                if (_mat != null || _missing) return _mat;
                var shader = Resources.Load<Shader>("Shaders/DeckLife");
                if (shader == null || !shader.isSupported) { _missing = true; return null; }
                _mat = new Material(shader) { name = "Deck life", hideFlags = HideFlags.HideAndDontSave };
                return _mat;
            }
        }

        static float Clock => ClockOverride ?? Time.unscaledTime;

        /// <summary>Where the sword's grip is, where the paw is, where this pet's eyes are - all
        /// fractions of the picture itself, so any art size lands on the right pixels and a redrawn body
        /// needs a changed number, not a changed script.</summary>
        static readonly int BoxId = Shader.PropertyToID("_Box"), PicId = Shader.PropertyToID("_Pic"), FrameId = Shader.PropertyToID("_Frame"),
            BodyId = Shader.PropertyToID("_Body"), Body2Id = Shader.PropertyToID("_Body2"),
            HeadId = Shader.PropertyToID("_Head"), HeadPivotId = Shader.PropertyToID("_HeadPivot"),
            TailId = Shader.PropertyToID("_Tail"), TailAtId = Shader.PropertyToID("_TailAt"),
            Eye0Id = Shader.PropertyToID("_Eye0"), Eye1Id = Shader.PropertyToID("_Eye1"), LidId = Shader.PropertyToID("_Lid"), GlowId = Shader.PropertyToID("_Glow"),
            StubId = Shader.PropertyToID("_Stub"), GammaId = Shader.PropertyToID("_GammaOut");

        static float[][] E(params float[] v)
        {
            var a = new float[v.Length / 5][];
            for (var i = 0; i < a.Length; i++) a[i] = new[] { v[i * 5], v[i * 5 + 1], v[i * 5+ 2], v[i * 5 + 3], v[i * 5 + 4] };
            return a;
        }

        /// <summary>Below the quality bar every animation stands frozen at one moment.</summary>
        static float LifeTime => GraphicsQuality.AtLeast(GraphicsQuality.High) ? Clock : 0.35f;

        /// <summary>Draws one card's art the way it is meant to move: its own pivot, its own head and
        /// tail, its own glance - one pass, nothing stacked. Returns false when the shader or the picture
        /// is missing, which is "draw the old chain" rather than "draw nothing".</summary>
        public static bool Draw(Rect area, Div d, int phase = 0)
        {
            if (d == null) return false;
            var flies = d.IsPet && d.pet != null && d.pet.flies;
            // Flying pets draw from a separate "_fly" sprite sheet.
            var texture = Picture(flies ? d.id + "_fly" : d.id);
            var material = Material;
            if (texture == null || material == null) return false;
            // Loading is checked on every event, so layout passes report the same result as
            // repaint. The actual drawing happens only during Repaint.
            if (Event.current.type != EventType.Repaint) return true;

            var p = PoseOf(d, LifeTime, phase);
            var frame = new Rect(0, 0, 1, 1);
            float width;
            if (flies)
            {
                // The flight sheet: 4 frames x 2 rows with 8 px of margin, ten frames a second.
                var fw = texture.width / 4f; var fh = texture.height / 2f; var f = p.Frame;
                // Frame f sits at column f % 4 and row f / 4, counted from the top, so v is
                // flipped with 1 - .... The 8 px margin is cut from each side. Example: on a
                // 1024x512 sheet, fw = 256 and fh = 256, and frame 5 starts at u = (256+8)/1024
                // and v = 1 - (512-8)/512.
                frame = new Rect((f % 4 * fw + 8) / texture.width, 1 - ((f / 4 + 1) * fh - 8) / texture.height, (fw - 16) / texture.width, (fh - 16) / texture.height);
                width = (fw - 16) / (fh - 16);
            }
            else width = (float)texture.width / texture.height;
            // Cards whose deck entry belongs to their icon carry their own pivot; the rest pivot on the
            // bottom centre of the picture.
            var card = !d.IsPet;
            var anchored = card && !string.IsNullOrEmpty(d.deck?.file);
            // A stored pivot is used only while the card shows the icon the deck file belongs to.
            // Otherwise the bottom centre is used, at .03 up so the very edge is not the hinge.
            var pivot = card && d.deck?.pivot != null && d.deck.pivot.Length >= 2 && d.icon == d.deck.file
                ? new Vector2(d.deck.pivot[0] * width, d.deck.pivot[1]) : new Vector2(width * .5f, .03f);

            var deck = card ? DeckOf(d) : null;
            // Headroom above the picture: .15 lets a hopping pet clear the top of its 0.13 jump,
            // and floaters and hoverers get .07.
            var anchoredBow = d.IsPet && !flies && Pets.TryGetValue(d.id, out var hopper) && hopper.Style == "hop" ? .15f
                : d.IsPet ? .06f : (deck != null && (deck.Kind == Kind.Hover || deck.Kind == Kind.Float)) ? .07f : .04f;
            // Room around the picture: on the sides for the sway, below for the shadow, above for the lift.
            const float side = .07f;
            // For an anchored card the shadow sits .17 below shadowRest, so the box must reach
            // that far below. The .02 is the minimum margin.
            var below = anchored ? Mathf.Max(.02f, .18f - pivot.y) : card ? .08f : flies ? .16f : .05f;
            var box = new Rect(-side, -below, width + 2 * side, 1 + below + anchoredBow);
            // A uniform scale that fits the whole padded box in the area. The picture is centred,
            // and the unused space is shared evenly.
            var fit = Mathf.Min(area.width / box.width, area.height / box.height);
            var shown = new Rect(area.center.x - box.width * fit / 2, area.center.y - box.height * fit / 2, box.width * fit, box.height * fit);
            // Picture units measure v upward from the bottom, and GUI coordinates measure y
            // downward, so v is subtracted from shown.yMax.
            Vector2 ToScreen(float u, float v) => new Vector2(shown.x + (u - box.x) * fit, shown.yMax - (v - box.y) * fit);

            var keep = GUI.color;
            // The shadow of an anchored card stays under its pivot; the picture leans over it.
            var rest = Mathf.Clamp(width * .4f, .28f, .6f);
            var shadowRest = pivot.y + .025f;
            // A pet lifting off the ground gets a smaller, fainter shadow.
            var climb = Mathf.Clamp01(p.Offset.y / .15f);
            var span = anchored ? rest * 2.3f : card ? width * .6f : flies ? width * .5f : width * .75f * (1 - .35f * climb);
            var foot = ToScreen(anchored ? pivot.x : width * .5f, anchored ? shadowRest - .17f : card ? -.05f : flies ? -.12f : .02f);
            // The shadow alpha is multiplied by the incoming GUI alpha, so a faded card also fades
            // its shadow.
            GUI.color = new Color(0, 0, 0, (anchored ? .45f : card ? .30f : .5f - .2f * climb) * keep.a);
            GUI.DrawTexture(new Rect(foot.x - span * fit / 2, foot.y - .045f * fit, span * fit, .09f * fit), UiKit.GlowTexture, ScaleMode.StretchToFill, true);
            if (deck != null && deck.Glow.a > 0)
            {
                // Inside the card's own circle, low enough to read as the core rather than a halo.
                var lamp = ToScreen(width * .5f, .6f);
                var reach = Mathf.Max(width, 1f) * .75f * fit;
                GUI.color = new Color(deck.Glow.r, deck.Glow.g, deck.Glow.b, (.18f + .22f * p.Glow) * deck.Glow.a * keep.a);
                GUI.DrawTexture(new Rect(lamp.x - reach, lamp.y - reach, 2 * reach, 2 * reach), UiKit.GlowTexture, ScaleMode.StretchToFill, true);
            }
            // GUI.color must be restored before the marks and any later IMGUI drawing, because the
            // shadow and glow tints are still set.
            GUI.color = keep;

            // The whole picture follows the bottom pivot as ONE transform; the head is a detail on top of
            // it, never a second body centred somewhere else.
            material.SetVector(BoxId, new Vector4(box.x, box.y, box.width, box.height));
            // `_Pic` = aspect, alpha, glint position and whether the glint is on.
            material.SetVector(PicId, new Vector4(width, keep.a, p.Glint, deck != null && deck.Glint ? 1 : 0));
            material.SetVector(FrameId, new Vector4(frame.x, frame.y, frame.width, frame.height));
            material.SetVector(BodyId, new Vector4(p.Offset.x, p.Offset.y, p.Scale.x, p.Scale.y));
            // A pet's pivot y is sent as 0, so the body scales and turns from the bottom edge.
            // Only cards keep their own pivot height.
            material.SetVector(Body2Id, new Vector4(p.Turn, p.Bend, pivot.x, card ? pivot.y : 0));

            var part = d.IsPet && !flies && Pets.TryGetValue(d.id, out var head) ? head : null;
            // Head and tail x values are fractions of the width and are scaled by the aspect here,
            // so the shader works in the same units as _Box. The y values are already fractions of
            // the height.
            if (part?.Head != null) { material.SetVector(HeadId, new Vector4(part.Head[0] * width, part.Head[1], part.Head[2], p.Head)); material.SetVector(HeadPivotId, new Vector4(part.Head[3] * width, part.Head[4], p.HeadShift, 0)); }
            else material.SetVector(HeadId, Vector4.zero);
            if (part?.Tail != null) { material.SetVector(TailId, new Vector4(part.Tail[0] * width, part.Tail[1], p.Tail, part.Tail[4])); material.SetVector(TailAtId, new Vector4(part.Tail[2] * width, part.Tail[3], 0, 0)); }
            else material.SetVector(TailId, Vector4.zero);
            var eyes = part?.Eyes;
            material.SetVector(Eye0Id, eyes != null && eyes.Length > 0 ? new Vector4(eyes[0][0] * width, eyes[0][1], eyes[0][2], p.Blink) : Vector4.zero);
            material.SetVector(Eye1Id, eyes != null && eyes.Length > 1 ? new Vector4(eyes[1][0] * width, eyes[1][1], eyes[1][2], p.Blink) : Vector4.zero);
            material.SetVector(LidId, new Vector4(eyes != null && eyes.Length > 0 ? eyes[0][3] : 0, eyes != null && eyes.Length > 0 ? eyes[0][4] : 0, eyes != null && eyes.Length > 1 ? eyes[1][3] : 0, eyes != null && eyes.Length > 1 ? eyes[1][4] : 0));
            material.SetVector(GlowId, deck != null && deck.Glow.a > 0 ? new Vector4(deck.Glow.r, deck.Glow.g, deck.Glow.b, p.Glow * .5f) : Vector4.zero);
            material.SetVector(StubId, new Vector4(anchored ? 1 : 0, shadowRest, rest, pivot.x));
            // This tells the shader to encode the output itself when the project is linear and the
            // render target does not convert to sRGB.
            material.SetFloat(GammaId, QualitySettings.activeColorSpace == ColorSpace.Linear && !GL.sRGBWrite ? 1 : 0);
            Graphics.DrawTexture(shown, texture, material);

            // Condition marks ride on top of everything, only on cards whose deck has a height.
            var marks = card && d.deck != null && d.deck.h > 0 ? DeckFx.Marks(d.id, LifeTime) : null;
            if (marks != null && marks.Count > 0)
            {
                foreach (var m in marks)
                {
                    // Above the top edge, only a fifth of the extra height is kept, so marks
                    // placed high stay close to the picture.
                    var dive = m.V > 1 ? 1 + (m.V - 1) * .2f : m.V; // marks above the top sit only a little higher
                    var at = ToScreen(m.U * width, dive);
                    // Marks that land outside the area are skipped rather than clipped.
                    if (!area.Contains(at)) continue;
                    // Mark sizes are in deck height units, so dividing by h makes them
                    // picture-relative. That is why marks require h > 0.
                    var size = m.Size / d.deck.h * fit;
                    GUI.color = DeckFx.ColorOf(m.Kind, m.Alpha * keep.a);
                    // The rotation is pushed onto GUI.matrix, and the matrix must be restored for
                    // every mark. Otherwise the rotations would add up.
                    var save = GUI.matrix; GUIUtility.RotateAroundPivot(-m.Rotation, at);
                    GUI.DrawTexture(new Rect(at.x - size / 2, at.y - size / 2, size, size), DeckFx.Texture(m.Kind), ScaleMode.StretchToFill, true);
                    GUI.matrix = save;
                }
                GUI.color = keep;
            }
            return true;
        }
    }
}
