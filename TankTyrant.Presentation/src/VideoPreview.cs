/*
 * Loops a list of preview clips into one render texture and draws it full-screen over an opaque
 * OnGUI panel. Play keeps only the clips on disk and starts the first. The player's loop-end event
 * then moves to the next clip, wrapping around. A non-null _playing means the takeover is open.
 * Draw must run on every OnGUI pass while it is open, and a click or Esc ends it through Stop.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

namespace TankTyrant.Presentation.Game
{
    /// <summary>
    /// Full-screen takeover that loops preview clips (<c>StreamingAssets/Previews/*.webm</c>) over an
    /// opaque panel, fitted as a 16:9 frame.
    /// </summary>
    public static class VideoPreview
    {
        static VideoPlayer _player;
        static RenderTexture _target;
        static string _playing;
        static string[] _list;
        static int _index;

        static string PathOf(string name) =>
            Path.Combine(Application.streamingAssetsPath, "Previews", name + ".webm");

        public static bool Has(string name) => !string.IsNullOrEmpty(name) && File.Exists(PathOf(name));

        public static bool Open => _playing != null;

        /// <summary>The given clips in order as one loop, skipping ones that are absent; nothing present is a no-op.</summary>
        public static void Play(params string[] names)
        {
            // Absent clips are dropped here, so the index only ever walks clips that exist.
            _list = Array.FindAll(names ?? new string[0], Has);
            if (_list.Length == 0) return;
            _index = 0;
            Start(_list[0]);
        }

        static void Start(string name)
        {
            if (_player == null)
            {
                var host = new GameObject("VideoPreview");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _player = host.AddComponent<VideoPlayer>();
                _player.playOnAwake = false;
                // Straight into the render texture, audio direct to the output.
                _player.renderMode = VideoRenderMode.RenderTexture;
                _player.audioOutputMode = VideoAudioOutputMode.Direct;
                // The handler is added once, when the player is created. After the last of three
                // clips, index 2 wraps to 0.
                _player.loopPointReached += _ =>
                {
                    // Stop nulls _playing and _list, so an end event arriving after a close starts
                    // nothing.
                    if (_playing == null || _list == null || _list.Length == 0) return;
                    _index = (_index + 1) % _list.Length;
                    Start(_list[_index]);
                };
                _target = new RenderTexture(1280, 720, 0);
                _player.targetTexture = _target;
            }

            _playing = name;
            // A single clip loops natively. With several clips, looping stays off so each end
            // raises loopPointReached and the next clip starts.
            _player.isLooping = _list.Length == 1;
            _player.url = "file://" + PathOf(name);
            _player.SetDirectAudioVolume(0, Mathf.Clamp01(AudioListener.volume));
            _player.Play();
        }

        public static void Stop()
        {
            _playing = null;
            _list = null;
            if (_player != null) _player.Stop();
        }

        /// <summary>Draws the takeover over a w×h OnGUI surface and closes on a click or Esc.</summary>
        public static void Draw(float w, float h)
        {
            if (_playing == null) return;
            var ev = Event.current;

            NeonGui.Fill(new Rect(0, 0, w, h), new Color(0.02f, 0.01f, 0.05f, 1f));
            // The frame width is the smaller of w minus 80 and the height left after 160 is
            // removed, scaled by 16/9. On a 1920×1080 surface that is min(1840, 920×16/9 ≈ 1636),
            // which gives about 1636.
            var vh = Mathf.Min(w - 80f, (h - 160f) * 16f / 9f);
            // The frame is centred, and vh×9/32 is half of its 16:9 height.
            var r = new Rect(w / 2f - vh / 2f, h / 2f - vh * 9f / 32f, vh, vh * 9f / 16f);
            if (ev.type == EventType.Repaint && _target != null)
                GUI.DrawTexture(r, _target, ScaleMode.ScaleToFit, false);
            NeonGui.Frame(r, UiKit.Gold, 2f);
            UiKit.Text(new Rect(0, r.yMax + 14f, w, 24f), GameText.Get("look.video_close"), 15,
                TextAnchor.MiddleCenter, UiKit.Muted, 0f, UiKit.Body);

            // A mouse press anywhere on the surface closes the takeover, and Use marks the event
            // so controls beneath do not also act on it.
            if (ev.type == EventType.MouseDown || (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape))
            {
                Stop();
                ev.Use();
            }
        }
    }
}
