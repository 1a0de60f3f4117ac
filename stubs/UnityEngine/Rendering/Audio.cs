// Stand-in for the engine: audio sources that play silently, for as long as their clip would last.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;

        /// <summary>A looping clip plays until stopped; another one until its length has passed.</summary>
        public bool isPlaying => _playing && clip != null
            && (loop || Time.unscaledTime - _startedAt < clip.Length / Mathf.Max(0.01f, Mathf.Abs(pitch)));

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop() => _playing = false;

        /// <summary>One-shots are not part of what isPlaying reports.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
