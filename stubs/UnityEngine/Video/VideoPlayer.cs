// Stand-in for the engine: a video player with no decoder; it accepts its settings and shows nothing.
namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        CameraFarPlane = 0,
        CameraNearPlane = 1,
        RenderTexture = 2,
    }

    public enum VideoAudioOutputMode
    {
        None = 0,
        AudioSource = 1,
        Direct = 2,
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        /// <summary>Never raised: no frame is ever decoded, so the end is never reached.</summary>
#pragma warning disable CS0067
        public event EventHandler loopPointReached;
#pragma warning restore CS0067

        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public string url { get; set; }

        public void Play() { }
        public void Stop() { }
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }
    }
}
