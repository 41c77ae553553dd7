/*
 * Draws a row of quads, each textured with its own piece of one sprite, and shows only the first
 * LitCount of them. The serialized corner list is read four entries at a time. Each entry is a 0-1
 * ratio used twice: once across the pixel-adjusted rect for the position, and once across the
 * sprite's rect for the UV, so the shape on screen and the cut of the sprite match. Setting
 * LitCount clamps it and marks the vertices dirty, which has the UI rebuild the mesh through
 * OnPopulateMesh.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// A mosaic of fixed-shape segments cut from one sprite: each lit segment draws as a copy of its own quad of the sprite's texture.
    /// Segments light in order: the first LitCount segments are drawn, the others are not.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DashboardSegmentDisplay : MaskableGraphic
    {
        public override Texture mainTexture => _sprite != null ? _sprite.texture : Graphic.s_WhiteTexture;

        /// <summary>
        /// The number of segments, four corners each, in lighting order.
        /// </summary>
        public int SegmentCount => _segmentCorners.Length / CORNERS_PER_SEGMENT;

        public int LitCount
        {
            get => _litCount;

            set
            {
                // The value is clamped to 0..SegmentCount, and the mesh is only marked for rebuild
                // when the clamped count differs, so writing the same value every frame triggers
                // no rebuild.
                int newCount = Mathf.Clamp(value, 0, SegmentCount);
                if (newCount != _litCount)
                {
                    _litCount = newCount;
                    SetVerticesDirty();
                }
            }
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();

            if (_sprite == null)
            {
                return;
            }

            Rect rect = GetPixelAdjustedRect();
            Texture texture = _sprite.texture;
            Vector2 pixelUv = new Vector2(1f / texture.width, 1f / texture.height);
            // Subtracting the trim offset moves the origin to the corner of the sprite's full
            // rect, so corner ratios span the untrimmed sprite. Example: with a 256 px wide
            // texture and a 128 px wide sprite, a corner at x 0.5 samples the origin plus 0.25 in
            // UV.
            Vector2 uvOrigin = Vector2.Scale(_sprite.textureRect.position - _sprite.textureRectOffset, pixelUv);
            Vector2 uvSize = Vector2.Scale(_sprite.rect.size, pixelUv);
            Color32 vertexColor = color;

            for (int segment = 0; segment < _litCount; segment++)
            {
                int vertexStart = vertexHelper.currentVertCount;

                for (int corner = 0; corner < CORNERS_PER_SEGMENT; corner++)
                {
                    Vector2 cornerRatio = _segmentCorners[segment * CORNERS_PER_SEGMENT + corner];
                    Vector3 position = new Vector3(
                        rect.x + cornerRatio.x * rect.width,
                        rect.y + cornerRatio.y * rect.height,
                        0f);

                    vertexHelper.AddVert(position, vertexColor, uvOrigin + Vector2.Scale(cornerRatio, uvSize));
                }

                // The two triangles share the first and third vertex, so each segment's four
                // corners must be listed in order around the quad.
                vertexHelper.AddTriangle(vertexStart, vertexStart + 1, vertexStart + 2);
                vertexHelper.AddTriangle(vertexStart + 2, vertexStart + 3, vertexStart);
            }
        }

        private const int CORNERS_PER_SEGMENT = 4;

        [SerializeField] private Sprite _sprite;

        [SerializeField, Tooltip("Four corners per segment in sprite UV space (0-1), segments in lighting order.")]
        private Vector2[] _segmentCorners = new Vector2[0];

        private int _litCount;
    }
}
