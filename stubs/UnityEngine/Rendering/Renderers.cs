// Stand-in for the engine: renderers keep what they are given and draw nothing; their bounds are real.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2,
    }

    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1,
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Gets and sets the shared material itself, so edits reach every renderer sharing it;
        /// Unity's getter gives this renderer its own copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        /// <summary>World-space box round what this renderer would draw.</summary>
        public Bounds bounds => World(LocalBounds());

        protected virtual Bounds LocalBounds() => new Bounds();

        /// <summary>The box round the eight corners of a local box, carried into world space.</summary>
        protected Bounds World(Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            Vector3 min = transform.TransformPoint(lo), max = min;
            for (int i = 1; i < 8; i++)
            {
                var p = transform.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z));
                min = new Vector3(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y), Mathf.Min(min.z, p.z));
                max = new Vector3(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y), Mathf.Max(max.z, p.z));
            }
            return new Bounds((min + max) / 2f, max - min);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        /// <summary>World size of a sliced or tiled sprite.</summary>
        public Vector2 size { get; set; }

        protected override Bounds LocalBounds()
        {
            if (sprite == null) return new Bounds();
            Bounds b = sprite.bounds;
            if (drawMode != SpriteDrawMode.Simple)
            {
                Rect r = sprite.rect;
                Vector2 pivot = new Vector2(sprite.pivot.x / r.width, sprite.pivot.y / r.height);
                b = new Bounds(new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f), new Vector3(size.x, size.y, 0f));
            }
            // Flipping mirrors the picture about its pivot.
            return flipX ? new Bounds(new Vector3(-b.center.x, b.center.y, b.center.z), b.size) : b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        /// <summary>Growing keeps the points there are; new ones start at the origin.</summary>
        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }

        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < _positions.Length && i < positions.Length; i++) _positions[i] = positions[i];
        }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        /// <summary>
        /// Hands out the very array given, so changing an element changes the curve; Unity's getter
        /// returns a copy and its setter copies in.
        /// </summary>
        public Keyframe[] keys { get; set; }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }

        public float time { get; set; }
        public float value { get; set; }
    }
}
