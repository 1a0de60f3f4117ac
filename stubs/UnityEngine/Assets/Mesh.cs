// Stand-in for the engine: mesh data kept as given; nothing is uploaded or drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
        internal Vector2[] uv { get; private set; }

        public void Clear()
        {
            _vertices = new Vector3[0];
            colors = null;
            triangles = null;
            uv = null;
        }

        public void MarkDynamic() { }

        /// <summary>The smallest box round the vertices.</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (var v in _vertices)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = new Bounds((lo + hi) / 2f, hi - lo);
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags) => _vertices = Slice(inVertices, start, length);

        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color32[] inColors, int start, int length, MeshUpdateFlags flags)
        {
            var c = new Color[length];
            for (int i = 0; i < length; i++) c[i] = inColors[start + i];
            colors = c;
        }

        /// <summary>
        /// Only channel 0 is kept and the other channels are dropped, unlike Unity, which stores
        /// UVs for channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs, int start, int length, MeshUpdateFlags flags) { if (channel == 0) uv = Slice(uvs, start, length); }

        /// <summary>
        /// The submesh index is ignored and the array replaces every triangle, unlike Unity, which
        /// sets the triangles of that one submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = (int[])triangles.Clone();

        private static T[] Slice<T>(T[] source, int start, int length)
        {
            var r = new T[length];
            System.Array.Copy(source, start, r, 0, length);
            return r;
        }
    }
}
