// Stand-in for the engine: assets read from the game's Resources folder; missing art is a blank made in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly string[] TextExtensions = { ".txt", ".json", ".csv", ".bytes" };
        private static readonly Dictionary<string, Object> Loaded = new Dictionary<string, Object>();
        private static string _root;
        private static bool _rootSought;

        /// <summary>
        /// Stand-in hook: the Resources folder. Unless set, the first TankTyrant.Presentation/Resources
        /// found going up from the working folder, then from the program's folder.
        /// </summary>
        public static string Root
        {
            get
            {
                if (!_rootSought)
                {
                    _rootSought = true;
                    _root = Seek(Directory.GetCurrentDirectory()) ?? Seek(AppContext.BaseDirectory);
                }
                return _root;
            }
            set { _root = value; _rootSought = true; Loaded.Clear(); }
        }

        private static string Seek(string start)
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "TankTyrant.Presentation", "Resources");
                if (Directory.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// A TextAsset comes from a .txt, .json, .csv or .bytes file of that name, or is null. No art ships,
        /// so a texture, font, shader or audio clip is a blank placeholder. The same path gives the same object
        /// until it is unloaded.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path;
            if (Loaded.TryGetValue(key, out var hit) && hit != null) return (T)hit;
            Object asset = Make(typeof(T), path);
            if (asset != null) Loaded[key] = asset;
            return (T)asset;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var kv in new List<KeyValuePair<string, Object>>(Loaded))
                if (ReferenceEquals(kv.Value, assetToUnload)) Loaded.Remove(kv.Key);
        }

        private static Object Make(Type type, string path)
        {
            string name = Path.GetFileName(path);
            if (type == typeof(TextAsset))
            {
                if (Root == null) return null;
                foreach (string ext in TextExtensions)
                {
                    string file = Path.Combine(Root, path + ext);
                    if (File.Exists(file)) return new TextAsset(File.ReadAllBytes(file)) { name = name };
                }
                return null;
            }
            if (type == typeof(Texture2D)) return new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            if (type == typeof(Font)) return new Font { name = name };
            if (type == typeof(Shader)) return new Shader(name);
            if (type == typeof(AudioClip)) return AudioClip.Create(name, 1, 1, 44100, false);
            return null;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public byte[] bytes => _bytes;

        /// <summary>The file as UTF-8, a byte order mark dropped.</summary>
        public string text => new StreamReader(new MemoryStream(_bytes), Encoding.UTF8, true).ReadToEnd();
    }

    public struct CharacterInfo
    {
        public int minX { get; set; }
    }

    /// <summary>A font with no glyph outlines: every character is there, with no bearing.</summary>
    public class Font : Object
    {
        public bool dynamic => true;

        public void RequestCharactersInTexture(string characters, int size) { }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = new CharacterInfo();
            return true;
        }
    }

    /// <summary>Samples kept as given; nothing plays them.</summary>
    public class AudioClip : Object
    {
        private float[] _samples;
        private int _channels, _frequency;

        private AudioClip() { }

        /// <summary>Seconds the clip lasts.</summary>
        internal float Length => _frequency > 0 ? (float)_samples.Length / _channels / _frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, _channels = channels, _frequency = frequency, _samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * _channels;
            Array.Copy(data, 0, _samples, at, Math.Min(data.Length, _samples.Length - at));
            return true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
