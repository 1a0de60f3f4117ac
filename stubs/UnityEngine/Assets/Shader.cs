// Stand-in for the engine: shaders and materials keep the values they are given and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
        private static readonly HashSet<string> GlobalKeywords = new HashSet<string>();

        internal Shader(string name) { this.name = name; }

        /// <summary>Every shader is usable: nothing is compiled.</summary>
        public bool isSupported => true;

        /// <summary>One shader object per name.</summary>
        public static Shader Find(string name)
        {
            // Any name gives a shader here, unlike Unity, where Shader.Find returns null for a
            // shader it cannot find.
            if (!Found.TryGetValue(name, out var shader) || shader == null) Found[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>A distinct id per property name, the same for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        /// <summary>
        /// Global keywords are only recorded here, and nothing reads them, whereas Unity uses them
        /// to pick which shader variant draws.
        /// </summary>
        public static void EnableKeyword(string keyword) => GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => GlobalKeywords.Remove(keyword);
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        /// <summary>Nothing to bind; reported as done.</summary>
        public bool SetPass(int pass) => true;

        public float GetFloat(string name) => _values.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void SetVector(string name, Vector4 value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVectorArray(string name, Vector4[] values) => _values[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetVector(string name, Vector4 value) => _values[Shader.PropertyToID(name)] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _values.Clear();
            if (other != null) foreach (var kv in other._values) _values[kv.Key] = kv.Value;
        }
    }
}
