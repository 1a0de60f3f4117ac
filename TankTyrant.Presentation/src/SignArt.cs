using System.Collections.Generic;
using System.Linq;
using TankTyrant.Meta;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Neon signs a tank wears up above the chassis — a slapped-on strip, not a shot effect.
    /// Data-driven off the same sheet format BrulArt uses.
    /// </summary>
    public static class SignArt
    {
        [System.Serializable]
        public sealed class Sign
        {
            public string id, name, rarity, icon;
            public int price;
            /// <summary>Starting Luck listed for this sign.</summary>
            public int luck;
            /// <summary>Starting Credits listed for this sign.</summary>
            public int credits;
            public List<string> intro = new List<string>();
            public List<string> loop = new List<string>();
            public float[] pivot;          // [x, y], bottom-centre by default
            public float fps = 15f;
            /// <summary>
            /// Sign width as a share of tank width, and its lift above the tank top as a share of
            /// the same width.
            /// </summary>
            public float widthXTank = 1.16f;
            public float aboveXTank = 0.06f;
            public float seconds = 15f;    // unused here — SignView.Seconds fixes the showing window
        }

        [System.Serializable] private sealed class Data { public List<Sign> signs = new List<Sign>(); }

        public const string Slot = "bord";

        private static Data _data;
        private static Data Loaded
        {
            get
            {
                if (_data != null) return _data;
                var asset = Resources.Load<TextAsset>("Brul/signs");
                // A missing asset leaves an empty list, so Find returns null for every id; the
                // result stays cached for the run.
                _data = asset != null ? JsonUtility.FromJson<Data>(asset.text) : new Data();
                return _data;
            }
        }

        public static IReadOnlyList<Sign> All => Loaded.signs;

        /// <summary>How long a sign stays lit once shown; showing it again while lit
        /// starts the clock over.</summary>
        public const float ShowSeconds = 20f;

        /// <summary>How long a sign rests before it may be shown again.</summary>
        public const float CooldownSeconds = 120f;

        /// <summary>The streamer-pack bundle's product id, its price, and the signs it
        /// holds.</summary>
        public const string StreamerPackId = "streamer-pack";
        public const long StreamerPackTyrium = 2500;
        public static readonly string[] StreamerPack = { "famous-streamer", "say-hi-chat", "live-now" };
        /// <summary>Whether a sign id belongs to the streamer pack.</summary>
        public static bool InStreamerPack(string id)
        {
            return System.Array.IndexOf(StreamerPack, id) >= 0;
        }

        /// <summary>The signs a showing of this slot rotates through: the streamer pack's
        /// signs, otherwise the single sign by id (empty for an unknown one).</summary>
        public static IEnumerable<Sign> Showable(string id)
        {
            // A bundle id expands to its signs, skipping any not in the data, so the result can be
            // empty.
            return id == StreamerPackId
                ? StreamerPack.Select(Find).Where(s => s != null)
                : (IEnumerable<Sign>)new[] { Find(id) }.Where(s => s != null);
        }

        /// <summary>Which of a slot's signs a tank wears right now — time-then-tank hashed,
        /// so bundle signs swap without the slot owing the renderer a timer.</summary>
        public static Sign Pick(string id, int tank, int time)
        {
            var pool = Showable(id).ToList();
            if (pool.Count == 0) return null;
            // Same tank and time always give the same sign, so the choice changes only when time
            // or tank does.
            uint h = (uint)(tank * 73856093 ^ time * 19349663) * 0x9E3779B1u;
            // The hash is unsigned, so the modulo always gives a valid index.
            return pool[(int)(h % (uint)pool.Count)];
        }

        public static Sign Find(string id)
        {
            return string.IsNullOrEmpty(id) ? null : Loaded.signs.FirstOrDefault(s => s.id == id);
        }

        // Names and descriptions are in the player's language, on the same text keys as
        // every other item's card.
        public static string Name(Sign s) => s == null ? "" : GameText.Get($"shotfx.sign.{s.id}");
        public static string Description(Sign s) => s == null ? "" : GameText.Get($"sign.desc.{s.id}");

        /// <summary>The sign the loadout slot holds.</summary>
        public static Sign Worn(PlayerProfile p) => Find(p?.Current?.Sign);

        /// <summary>A tank's starting Luck from its sign: none.</summary>
        public static int Luck(PlayerProfile p) => 0;

        /// <summary>A tank's starting Credits from its sign: none.</summary>
        public static int Credits(PlayerProfile p) => 0;
    }

    /// <summary>
    /// One tank's sign: plays its intro, then loops, and plays the intro backwards as the
    /// showing runs out.
    /// </summary>
    public sealed class SignView
    {
        private readonly SpriteRenderer _sprite;
        private readonly SignArt.Sign _sign;
        public SignArt.Sign Sign => _sign;
        private float _shownAt = -999f;
        private float _restartedAt = -999f;

        public SignView(Transform world, SignArt.Sign sign)
        {
            _sign = sign;
            _sprite = SpriteFactory.Create("NeonSign " + sign.id, world, null, Color.white, 190);
            _sprite.enabled = false;
        }

        private float Seconds => SignArt.ShowSeconds;

        /// <summary>
        /// Up is measured from the last restart, so showing again extends the window.
        /// </summary>
        public bool Up(float time) => time - _restartedAt < Seconds;

        /// <summary>Swung into view, or kept up when its last one is still lit.</summary>
        public void Show(float time)
        {
            // Only a showing after the window has run out replays the intro; one while lit keeps
            // the loop going.
            if (!Up(time)) _shownAt = time;
            _restartedAt = time;
        }

        public void Update(float time, Vector3 top, float tankWidth, bool alive)
        {
            float age = time - _shownAt;
            float left = Seconds - (time - _restartedAt);
            // A dead tank or an expired window hides the sign; negative age covers a clock that
            // runs backwards.
            if (!alive || left <= 0f || age < 0f) { _sprite.enabled = false; return; }
            // Intro length in seconds; fps is floored at 1 so a zero rate cannot divide by zero.
            float introLen = _sign.intro.Count / Mathf.Max(1f, _sign.fps);
            string frame;
            if (age < introLen)
                frame = _sign.intro[Mathf.Min(_sign.intro.Count - 1, (int)(age * _sign.fps))];
            else if (left < introLen)
                frame = _sign.intro[Mathf.Clamp((int)(left * _sign.fps), 0, _sign.intro.Count - 1)];
            else
                frame = _sign.loop.Count > 0
                    ? _sign.loop[(int)((age - introLen) * _sign.fps) % _sign.loop.Count]
                    : _sign.intro[_sign.intro.Count - 1];
            var pivot = _sign.pivot != null && _sign.pivot.Length == 2
                ? new Vector2(_sign.pivot[0], _sign.pivot[1]) : new Vector2(0.5f, 0.033f);
            var s = BrulArt.Sprite(frame, pivot);
            _sprite.enabled = s != null;
            if (s == null) return;
            _sprite.sprite = s;
            _sprite.transform.position = top + new Vector3(0f, _sign.aboveXTank * tankWidth, 0f);
            // The sign is scaled so its width is widthXTank times the tank width, whatever the
            // sprite's pixel size.
            _sprite.transform.localScale = Vector3.one * _sign.widthXTank * tankWidth / Mathf.Max(0.001f, s.bounds.size.x);
        }

        public void Destroy() { Object.Destroy(_sprite.gameObject); }
    }
}
