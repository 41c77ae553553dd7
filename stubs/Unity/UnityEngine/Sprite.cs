// Stand-in for the Unity engine (UnityEngine.Sprite): not the engine; a sprite keeps its texture, rect, pivot and
// pixels-per-unit and computes its bounds from them.
using System;

namespace UnityEngine
{
    public enum SpriteMeshType { Tight = 1 }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        /// <summary>
        /// extrude, meshType and generateFallbackPhysicsShape are ignored, while Unity uses them to
        /// build the sprite mesh and its physics shape.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, textureRect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Vector2[] uv
        {
            get
            {
                if (texture == null || texture.width == 0 || texture.height == 0) return new Vector2[4];
                float x0 = rect.xMin / texture.width, x1 = rect.xMax / texture.width, y0 = rect.yMin / texture.height, y1 = rect.yMax / texture.height;
                return new[] { new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x0, y0), new Vector2(x1, y0) };
            }
        }
        /// <summary>
        /// These are always the four corners of the rect, even with SpriteMeshType.Tight, where
        /// Unity traces a tight outline from the texture's alpha.
        /// </summary>
        public Vector2[] vertices
        {
            get
            {
                float ppu = pixelsPerUnit <= 0f ? 1f : pixelsPerUnit;
                float x0 = -pivot.x / ppu, x1 = (rect.width - pivot.x) / ppu, y0 = -pivot.y / ppu, y1 = (rect.height - pivot.y) / ppu;
                return new[] { new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x0, y0), new Vector2(x1, y0) };
            }
        }
        public ushort[] triangles => new ushort[] { 0, 1, 3, 3, 2, 0 };
        public Bounds bounds
        {
            get
            {
                float ppu = pixelsPerUnit <= 0f ? 1f : pixelsPerUnit;
                Vector3 size = new Vector3(rect.width / ppu, rect.height / ppu, 0.2f);
                Vector3 center = new Vector3((rect.width * 0.5f - pivot.x) / ppu, (rect.height * 0.5f - pivot.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
