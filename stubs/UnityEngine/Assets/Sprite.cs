// Stand-in for the engine: a sprite as a rectangle of a texture, with its pivot and size in world units.
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }

    public class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>Local bounds: the rect in world units, placed so the pivot sits at the origin.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary>The pivot is given as a fraction of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit);
    }
}
