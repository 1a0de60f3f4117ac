using System.Collections.Generic;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// SFX from Resources/Audio/.
    /// Every event in the engine lands here, so all sound runs through one place.
    /// </summary>
    public static class GameAudio
    {
        private static AudioSource _source;
        private static readonly Dictionary<string, AudioClip> Clips = new();
        private static readonly Dictionary<string, AudioSource> Loops = new();
        private static AudioClip _beep, _lastBeep;
        private static float _lastChime = -10f;

        /// <summary>Mutes the sounds of the match that is running right now.</summary>
        public static bool MatchMuted;

        private static AudioSource Source
        {
            get
            {
                if (_source != null) return _source;
                var holder = new GameObject("GameAudio");
                // DontDestroyOnLoad is only allowed in play mode, so the holder outlives scene
                // changes only there.
                if (Application.isPlaying) Object.DontDestroyOnLoad(holder);
                _source = holder.AddComponent<AudioSource>();
                _source.playOnAwake = false;
                return _source;
            }
        }

        // A clip is read once and cached; a missing one is negative-cached, because the caller can
        // fire the sound every frame and Resources.Load is not for in a loop.
        public static AudioClip Clip(string name)
        {
            if (!Clips.TryGetValue(name, out var clip))
                Clips[name] = clip = Resources.Load<AudioClip>("Audio/" + name) ?? Resources.Load<AudioClip>("Brul/geluid/" + name);
            return clip;
        }

        // The effects volume from the settings is applied here and not once per call site.
        public static void Play(string name, float volume = 1f)
        {
            var clip = Clip(name);
            if (clip != null)
                Source.PlayOneShot(clip, volume * GameSettings.Effects);
        }

        /// <summary>A sound that belongs to the match alone; silent while the match is muted.</summary>
        public static void PlayMatch(string name, float volume = 1f)
        {
            if (!MatchMuted) Play(name, volume);
        }

        /// <summary>A shot or a thump somewhere on the playfield, quieter the further it is from the listener.</summary>
        public static void PlayClipAt(AudioClip clip, Vector2 at, float volume = 1f)
        {
            if (clip != null && !MatchMuted)
                Source.PlayOneShot(clip, volume * Distance(at) * GameSettings.Effects);
        }

        // Shot, explosion or tracks of a clip from Resources, scaled by distance.
        public static void PlayAt(string name, Vector2 at, float volume = 1f)
        {
            if (!MatchMuted) Play(name, volume * Distance(at));
        }

        private static Vector2 _listener;
        private static float _listenerHalfHeight;

        /// <summary>The centre and height of the arena on the screen, so that things further away sound quieter.</summary>
        public static void Listen(Vector2 center, float halfHeight)
        {
            _listener = center;
            _listenerHalfHeight = halfHeight;
        }

        /// <summary>Two things decide this. Zooming out lowers everything, and the further a sound comes from
        /// the middle of the arena, the quieter it gets.</summary>
        public static float Distance(Vector2 at)
        {
            // A zero half-height means there is no listener and the volume stays full.
            if (_listenerHalfHeight <= 0f) return 1f;
            // A half-height from 120 to 560 scales the volume from 1 down to 0.55.
            var zoom = Mathf.Lerp(1f, 0.55f, Mathf.InverseLerp(120f, 560f, _listenerHalfHeight));
            var off = Vector2.Distance(at, _listener) / (_listenerHalfHeight * 1.8f);
            // An offset of 0.6 to 5 arena-widths fades the volume from 1 to 0.25; the floor of
            // 0.15 keeps distant sounds audible.
            var falloff = Mathf.Lerp(1f, 0.25f, Mathf.InverseLerp(0.6f, 5f, off));
            return Mathf.Max(0.15f, zoom * falloff);
        }

        /// <summary>Turns the distance attenuation off.</summary>
        public static void StopListening()
        {
            _listenerHalfHeight = 0f;
        }

        // One looping source per name, kept between calls so that it doesn't start over from the beginning.
        public static void Loop(string name, float volume, float pitch = 1f, bool loop = true)
        {
            // A muted loop is kept at zero volume rather than removed, so it can resume without
            // starting over.
            if (MatchMuted) volume = 0f;
            // A source destroyed by Unity compares equal to null and is rebuilt.
            if (!Loops.TryGetValue(name, out var src) || src == null)
            {
                var clip = Clip(name);
                if (clip == null) return;
                src = Source.gameObject.AddComponent<AudioSource>();
                src.clip = clip; src.loop = loop; src.playOnAwake = false;
                Loops[name] = src;
            }
            src.volume = volume * GameSettings.Effects;
            src.pitch = pitch;
            // Loops at or below 0.001 volume are stopped rather than playing silently.
            if (volume > 0.001f && !src.isPlaying) src.Play();
            else if (volume <= 0.001f && src.isPlaying) src.Stop();
        }

        /// <summary>The loops are hosted on <see cref="Source"/>, which survives the
        /// scene change, so they'd keep humming over the next screen otherwise.</summary>
        public static void StopLoops()
        {
            foreach (var src in Loops.Values)
                if (src != null) src.Stop();
        }

        public const int MusicTracks = 10;

        private static AudioSource _music;
        private static float _musicFade;
        private static string _track;
        public static void PlayMusic(int track) => PlayMusic($"battle_{track}");

        /// <summary>
        /// A track that is fading out counts as no track, so asking for it again restarts it.
        /// </summary>
        public static string Track => _music != null && _music.isPlaying && _musicFade > 0f ? _track : null;

        public static void PlayMusic(string name)
        {
            if (Track == name)
                return;
            // The name is stored before the clip is loaded, so a missing clip still sets the track
            // name.
            _track = name;
            var clip = Resources.Load<AudioClip>("Audio/Music/" + name);
            if (clip == null)
                return;
            if (_music == null)
            {
                _music = Source.gameObject.AddComponent<AudioSource>();
                _music.loop = true;
                _music.playOnAwake = false;
            }
            _music.clip = clip;
            // New music starts silent and UpdateMusic fades it in.
            _music.volume = 0f;
            _musicFade = 1f;
            _music.Play();
        }

        public static void StopMusic() => _musicFade = -1f;

        public static void UpdateMusic(float dt)
        {
            if (_music == null || !_music.isPlaying)
                return;
            var target = _musicFade > 0f ? GameSettings.Music * 0.6f : 0f;
            // The fade in is 0.5 volume per second and the fade out is 1.2 per second, so a 0.6
            // target takes 1.2 s to reach.
            _music.volume = Mathf.MoveTowards(_music.volume, target, dt * (_musicFade > 0f ? 0.5f : 1.2f));
            if (_musicFade < 0f && _music.volume <= 0.001f)
                _music.Stop();
        }

        /// <summary>A beep for the countdown, higher and longer on the last one.</summary>
        public static void CountdownBeep(bool last)
        {
            if (MatchMuted) return;
            var clip = !last
                ? _beep ??= Tone(880f, 0.09f)
                : _lastBeep ??= Tone(1320f, 0.16f);
            Source.PlayOneShot(clip, GameSettings.Effects);
        }

        /// <summary>A short sine tone with a soft attack and release.</summary>
        private static AudioClip Tone(float frequency, float seconds)
        {
            const int FREQ = 44100;
            // At 44100 Hz a 0.09 s beep is 3969 samples.
            var length = (int)(FREQ * seconds);
            var data = new float[length];
            for (var i = 0; i < length; i++)
            {
                var t = i / (float)FREQ;
                // The volume ramps up over the first 200 samples and down over the last 800, which
                // avoids clicks.
                var env = Mathf.Min(1f, i / 200f) * Mathf.Min(1f, (length - i) / 800f);
                data[i] = Mathf.Sin(2 * Mathf.PI * frequency * t) * 0.35f * env;
            }
            var clip = AudioClip.Create("beep", length, 1, FREQ, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Two rising sine tones in rapid succession for an incoming chat message.
        /// </summary>
        public static void PlayMessage()
        {
            // Chimes closer than a second apart are dropped.
            if (Time.unscaledTime - _lastChime < 1f) return;
            _lastChime = Time.unscaledTime;

            _messageChime ??= Chime();
            Source.PlayOneShot(_messageChime, 0.8f * GameSettings.Effects);
        }

        private static AudioClip _messageChime;

        private static AudioClip Chime()
        {
            const int FREQ = 44100;
            var samples = (int)(FREQ * 0.55f);
            var data = new float[samples];
            void Note(float freq, float start, float length)
            {
                var from = (int)(start * FREQ);
                var count = (int)(length * FREQ);
                // A note is cut off at the end of the buffer; the second note starts at 0.11 s and
                // is trimmed there.
                for (var i = 0; i < count && from + i < samples; i++)
                {
                    var t = i / (float)FREQ;
                    var env = Mathf.Min(1f, i / 120f) * Mathf.Exp(-t * 7f);
                    // The second term adds an octave overtone; overlapping notes are summed into
                    // the buffer.
                    data[from + i] += (Mathf.Sin(2 * Mathf.PI * freq * t) + 0.3f * Mathf.Sin(4 * Mathf.PI * freq * t)) * 0.3f * env;
                }
            }
            Note(988f, 0f, 0.4f);
            Note(1319f, 0.11f, 0.44f);
            var clip = AudioClip.Create("message", samples, 1, FREQ, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
