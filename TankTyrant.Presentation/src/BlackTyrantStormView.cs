/*
 * Draws an animated storm as one dynamic quad mesh per view, parented to a pilot. Attach builds a
 * mesh with a fixed index buffer for 360 quads and registers the view in a shared list. Each frame
 * the first LateUpdate to run ranks every live view by distance to the main camera, and only the
 * nearest few, up to the quality budget, may draw; a view stays live only while its owner keeps
 * calling Touch. An allowed view has BlackTyrantStorm.Build emit lines and dots through MeshSink
 * into its arrays, then Flush blanks leftover quads and uploads them.
 */
using System.Collections.Generic;
using TankTyrant.Sim;
using UnityEngine;

namespace TankTyrant.Presentation.Game
{
    public sealed class BlackTyrantStormView : MonoBehaviour
    {
        const int MaxQuads = 360;
        const float KitWidth = 800f;

        /// <summary>
        /// Lane set shared by every view; the same array goes to Build each frame, so storms differ
        /// only by time and salt.
        /// </summary>
        static readonly BlackTyrantStorm.Lane[] Lanes =
        {
            new BlackTyrantStorm.Lane(20f, 240f, 285f, 600f, 0.19f, 0f, 0.7f, 0.42f, 0f, 1f, true),
            new BlackTyrantStorm.Lane(0f, 600f, 210f, 600f, 0.24f, 0.52f, 0.6f, 0.42f, 0f, 1f, true),
            new BlackTyrantStorm.Lane(45f, 950f, 280f, 640f, 0.15f, 0.27f, 0.7f, 0.42f, 0f, 1f, true),
            new BlackTyrantStorm.Lane(300f, 880f, 140f, 980f, 0.12f, 0.35f, 0.5f, 0.5f, 0f, 0.9f, false),
            new BlackTyrantStorm.Lane(520f, 880f, 690f, 975f, 0.16f, 0.81f, 0.5f, 0.5f, 0f, 0.9f, false),
            new BlackTyrantStorm.Lane(470f, 640f, 1060f, 990f, 0.26f, 0.13f, 0.12f, 0.34f, -0.22f, 1.1f, true),
        };

        /// <summary>
        /// Every attached view in attach order; Rank scans it and OnDestroy removes from it.
        /// _rankedFrame starts at -1 so the first LateUpdate always ranks.
        /// </summary>
        static readonly List<BlackTyrantStormView> All = new List<BlackTyrantStormView>();
        static int _rankedFrame = -1;
        static Material _material;
        static Material Material
        {
            get
            {
                // The material is built once, from the Resources shader, with
                // BlackTyrantStorm.Soft as its texture. If the shader is missing, the field stays
                // null and the next access tries again. A view attached in the meantime keeps a
                // null material and stays hidden.
                if (_material != null)
                    return _material;
                Shader shader = Resources.Load<Shader>("Shaders/SpriteAdditive");
                _material = shader == null ? null : new Material(shader);
                if (_material != null)
                {
                    _material.name = "Black Tyrant storm";
                    _material.mainTexture = BlackTyrantStorm.Soft;
                }
                return _material;
            }
        }

        // How many views may draw per frame, by graphics level.
        static int Budget => !Disabled
                             && GraphicsQuality.AtLeast(1)
                ? (GraphicsQuality.Level < 3 ? (GraphicsQuality.Level < 2 ? 2 : 3) : 4)
                : 0;
        internal static bool ForceAll;
        internal static bool Disabled;

        // Accumulated build cost of the storm views.
        internal static double CostMs;
        /// <summary>
        /// Only frames in which a view actually built are counted, so CostMs / CostFrames is the
        /// mean build time per drawn storm.
        /// </summary>
        internal static int CostFrames;

        /// <summary>
        /// Four slots per quad, so quad q owns entries 4q to 4q+3, matching the index buffer built
        /// in Attach.
        /// </summary>
        readonly Vector3[] _verts = new Vector3[MaxQuads * 4];
        readonly Color32[] _colors = new Color32[MaxQuads * 4];
        readonly Vector2[] _uvs = new Vector2[MaxQuads * 4];
        Mesh _mesh;
        MeshRenderer _renderer;
        float _height;
        /// <summary>
        /// _used counts quads written this frame and _lastUsed those of the previous flush; Flush
        /// clears the gap between them.
        /// </summary>
        int _used;
        bool _allowed;
        float _salt;
        int _lastUsed;
        /// <summary>
        /// Starting at -10 keeps a new view from counting as live before its first Touch.
        /// </summary>
        int _touched = -10;

        /// <summary>
        /// Passed to Build by ref and writes straight into the view's arrays; its scale fields are
        /// set afresh every LateUpdate.
        /// </summary>
        struct MeshSink : BlackTyrantStorm.ISink
        {
            public BlackTyrantStormView View;
            public float Unit, HalfWidth, Height, Pixel;

            Vector3 Map(Vector2 p)
            {
                // Storm space is scaled by Unit, centred on x = 400 and flipped so y grows
                // downward from the top. With a height of 2.24, Unit is 0.002 and HalfWidth is
                // 0.8, so (400, 0) maps to (0, 2.24) and (0, 1120) maps to (-0.8, 0).
                return new Vector3(p.x * Unit - HalfWidth, Height - p.y * Unit, 0f);
            }

            public void Line(Vector2 a, Vector2 b, float width, float minPixels, Color color)
            {
                int i;
                // Near-transparent strokes are skipped before a quad is reserved, and a full
                // buffer drops the stroke.
                if (color.a <= 0.004f || !View.Quad(out i))
                    return;
                Vector3 from = Map(a);
                Vector3 to = Map(b);
                Vector3 delta = to - from;
                float length = delta.magnitude;
                if (length < 0.00001f)
                {
                    // A zero-length segment has no direction, so the quad just reserved is handed
                    // back.
                    View._used -= 1;
                    return;
                }
                // The width never falls below minPixels screen pixels, because Pixel is one screen
                // pixel in local units.
                float w = Mathf.Max(width * Unit, minPixels * Pixel);
                Vector3 d = delta / length;
                Vector3 n = new Vector3(-d.y, d.x, 0f) * (w * 0.5f);
                // Each end is pushed out by 0.35 of the width, so a segment of length L becomes a
                // quad L + 0.7w long.
                Vector3 cap = d * (w * 0.35f);
                from -= cap;
                to += cap;
                Color32 c = color;
                View._verts[i] = from - n;
                View._verts[i + 1] = from + n;
                View._verts[i + 2] = to + n;
                View._verts[i + 3] = to - n;
                // u stays at 0.5 and v runs from 0 to 1 across the width, so the texture's middle
                // column sets the profile across the stroke.
                View._uvs[i + 0] = new Vector2(0.5f, 0f);
                View._uvs[i + 1] = new Vector2(0.5f, 1f);
                View._uvs[i + 2] = new Vector2(0.5f, 1f);
                View._uvs[i + 3] = new Vector2(0.5f, 0f);
                View._colors[i] = View._colors[i + 1] = View._colors[i + 2] = View._colors[i + 3] = c;
            }

            public void Dot(Vector2 at, float size, float minPixels, Color color)
            {
                int i;
                if (color.a <= 0.004f || !View.Quad(out i))
                    return;
                Vector3 c = Map(at);
                // r is half the side of a square sprite, with the same pixel floor as lines; the
                // full 0..1 UV square maps the texture onto it.
                float r = Mathf.Max(size * Unit, minPixels * Pixel) * 0.5f;
                Color32 k = color;
                View._verts[i] = c + new Vector3(-r, -r, 0);
                View._verts[i + 1] = c + new Vector3(-r, r, 0);
                View._verts[i + 2] = c + new Vector3(r, r, 0);
                View._verts[i + 3] = c + new Vector3(r, -r, 0);
                View._uvs[i] = new Vector2(0, 0);
                View._uvs[i + 1] = new Vector2(0, 1);
                View._uvs[i + 2] = new Vector2(1, 1);
                View._uvs[i + 3] = new Vector2(1, 0);
                View._colors[i] = View._colors[i + 1] = View._colors[i + 2] = View._colors[i + 3] = k;
            }
        }

        // Attached as a child of the pilot's transform; no collider is added.
        public static BlackTyrantStormView Attach(Transform pilot, float height, int salt)
        {
            GameObject go = new GameObject("Black Tyrant storm");
            // With worldPositionStays false, the object keeps a zero local offset, so the storm
            // sits at the pilot's origin and moves with it.
            go.transform.SetParent(pilot, false);
            BlackTyrantStormView view = go.AddComponent<BlackTyrantStormView>();
            view._height = height;
            view._salt = salt;
            view._mesh = new Mesh();
            view._mesh.name = "Black Tyrant storm";
            view._mesh.MarkDynamic();
            // The index buffer never changes: quad q is the triangles (4q, 4q+1, 4q+2) and (4q,
            // 4q+2, 4q+3). Unused quads are blanked by Flush rather than trimmed.
            int[] triangles = new int[MaxQuads * 6];
            for (int q = 0; q < MaxQuads; q++)
            {
                triangles[q * 6 + 0] = q * 4;
                triangles[q * 6 + 1] = q * 4 + 1;
                triangles[q * 6 + 2] = q * 4 + 2;
                triangles[q * 6 + 3] = q * 4;
                triangles[q * 6 + 4] = q * 4 + 2;
                triangles[q * 6 + 5] = q * 4 + 3;
            }
            // Vertices are assigned before triangles because Unity rejects indices beyond the
            // current vertex count.
            view._mesh.vertices = view._verts;
            view._mesh.triangles = triangles;
            // The bounds are set by hand because Flush uploads with DontRecalculateBounds. They
            // span x from -0.95h to 1.25h and y from -0.3h to 1.3h.
            view._mesh.bounds = new Bounds(
                new Vector3(height * 0.15f, height * 0.50f, 0f),
                new Vector3(height * 2.20f, height * 1.60f, 1f));
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = view._mesh;
            view._renderer = go.AddComponent<MeshRenderer>();
            view._renderer.sharedMaterial = Material;
            view._renderer.sortingOrder = 99;
            view._renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            view._renderer.receiveShadows = false;
            view._renderer.enabled = false;
            All.Add(view);
            return view;
        }

        public void Touch()
        {
            // The owner must call this every frame. Live accepts a touch from this frame or the
            // one before, so a view touched on frame 50 is live through frame 51 and drops out on
            // frame 52.
            _touched = Time.frameCount;
        }

        void OnDestroy()
        {
            All.Remove(this);
            // A mesh created with new is not freed along with its GameObject, so it is destroyed
            // here.
            if (_mesh != null)
                Destroy(_mesh);
        }

        bool Live => Time.frameCount - _touched <= 1 && isActiveAndEnabled;

        // The live views nearest the camera, up to the budget, may draw.
        static void Rank()
        {
            _rankedFrame = Time.frameCount;
            // The budget is 0 when Disabled or when GraphicsQuality.AtLeast(1) fails. Otherwise it
            // is 2 below level 2, 3 at level 2, and 4 from level 3 up.
            int budget = Budget;
            Camera cam = Camera.main;
            // Without a main camera, distances are measured from the world origin, using x and y
            // only.
            Vector2 cp = cam != null ? (Vector2)cam.transform.position : Vector2.zero;
            // Every flag is cleared first, so a view that falls out of the ranking is hidden this
            // frame.
            foreach (BlackTyrantStormView v in All)
                v._allowed = false;
            for (int rank = 0; rank < budget; rank++)
            {
                BlackTyrantStormView best = null;
                float bestDist = float.MaxValue;
                foreach (BlackTyrantStormView v in All)
                {
                    // _allowed also marks views already picked, so each pass selects the nearest
                    // remaining live view; ties keep the earlier view.
                    if (v._allowed || !v.Live)
                        continue;
                    float d = ((Vector2)v.transform.position - cp).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = v;
                    }
                }
                // Fewer live views than the budget ends the ranking early.
                if (best == null)
                    break;
                best._allowed = true;
            }
        }

        void LateUpdate()
        {
            // Whichever view's LateUpdate runs first in a frame ranks them all; the others see the
            // frame stamp and reuse the result.
            if (_rankedFrame != Time.frameCount)
                Rank();
            if (!_allowed || _renderer.sharedMaterial == null)
            {
                _renderer.enabled = false;
                return;
            }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            _renderer.enabled = true;
            Camera cam = Camera.main;
            // This is world units per screen pixel: an orthographic size of 5 on a 1000-pixel
            // screen gives 0.01. Other cameras fall back to 0.05.
            float pixel = cam != null && cam.orthographic
                ? 2f * cam.orthographicSize / Mathf.Max(1, Screen.height)
                : (1f / 20f);
            float lossyY = Mathf.Abs(transform.lossyScale.y);
            MeshSink sink = new MeshSink
            {
                View = this,
                Unit = _height / 1120f,
                HalfWidth = 400f * (_height / 1120f),
                Height = _height,
                // Markers stay readable as the camera zooms.
                Pixel = pixel / Mathf.Max(0.0001f, lossyY),
            };
            // Build refills from quad 0 each frame, and Quad hands out slots from this counter.
            _used = 0;
            float now = Time.time;
            BlackTyrantStorm.Detail detail =
                GraphicsQuality.AtLeast(2) ? BlackTyrantStorm.Detail.Full : BlackTyrantStorm.Detail.Cheap;
            detail.Hot = false;
            detail.WidthScale = 1.15f;
            BlackTyrantStorm.Build(ref sink, Lanes, now, in detail, (int)_salt);
            Flush();
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0)
                * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            CostMs += ms;
            CostFrames++;
        }

        // Quads left over from the previous frame are cleared to zero-area degenerates.
        void Flush()
        {
            // Quads used last frame but not this one become zero-area and transparent. For
            // example, 200 quads last frame and 150 now clears quads 150 to 199, and 150 becomes
            // _lastUsed.
            for (int q = _used; q < _lastUsed; q++)
            {
                for (int i = 0; i < 4; i++)
                {
                    _verts[q * 4 + i] = Vector3.zero;
                    _colors[q * 4 + i] = default(Color32);
                }
            }
            int footprint = Mathf.Max(_used, _lastUsed);
            _lastUsed = _used;
            // Nothing drawn now or last frame means the mesh already holds only empty quads, so
            // the upload is skipped.
            if (footprint == 0)
                return;
            // The whole buffer is uploaded each time, keeping the vertex count equal to what the
            // index buffer references.
            _mesh.SetVertices(_verts, 0, MaxQuads * 4,
                UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetColors(_colors, 0, MaxQuads * 4,
                UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            _mesh.SetUVs(0, _uvs, 0, MaxQuads * 4,
                UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
        }

        // Quads over the budget are dropped.
        bool Quad(out int i)
        {
            // i is the next quad's first vertex slot and is set even when the buffer is full. At
            // 360 quads, requests fail and the caller drops that shape.
            i = _used * 4;
            if (_used >= MaxQuads)
                return false;
            _used++;
            return true;
        }
    }
}
