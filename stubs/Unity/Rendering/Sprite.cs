// Stand-in for Unity's Sprite: a rect of a texture with its pivot, border and pixels per unit, and
// the full-rect quad Unity generates for it. Nothing is drawn.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        Sprite() { name = ""; }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        internal Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        /// <summary>pivot is normalised in the rect; null for a null texture or a rect outside it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            if (rect.x < 0f || rect.y < 0f || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect is outside the texture");
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                border = border,
            };
        }

        /// <summary>The quad's corners in local units, relative to the pivot.</summary>
        public Vector2[] vertices
        {
            get
            {
                float x0 = -pivot.x / pixelsPerUnit, y0 = -pivot.y / pixelsPerUnit;
                float x1 = (rect.width - pivot.x) / pixelsPerUnit, y1 = (rect.height - pivot.y) / pixelsPerUnit;
                return new[] { new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x0, y0), new Vector2(x1, y0) };
            }
        }

        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 1, 3 };
    }
}
