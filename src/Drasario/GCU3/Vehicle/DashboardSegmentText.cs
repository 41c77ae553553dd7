/*
 * Renders a fixed number of character cells side by side. Each cell holds a bit mask and draws one
 * quad per configured piece. SetCharacters turns a string into masks right-aligned in the cells,
 * folds each '.' into the decimal point bit of the character before it, and marks the mesh dirty
 * only when a mask changed. OnPopulateMesh then decides for each piece whether it is lit, using
 * the cell mask and the piece's lighting pair, and places it in the cell with the italic slant
 * applied.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// A multi character segment display: each character cell draws the texture pieces whose lighting mask matches the character code, with an optional italic slant.
    /// Unlit pieces draw in the unlit colour, or not at all when its alpha is 0.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DashboardSegmentText : MaskableGraphic
    {
        public const int SEGMENT_COUNT = 10;
        private const int DECIMAL_POINT_BIT = 1 << 7;

        [SerializeField] private Texture2D _texture;
        [SerializeField, Tooltip("Per piece: rect in the character cell, 0-1 (x min, y min, x max, y max).")]
        private Vector4[] _segmentRects = new Vector4[0];
        [SerializeField, Tooltip("Per piece: rect in the texture, UV 0-1 (x min, y min, x max, y max). Min above max mirrors.")]
        private Vector4[] _segmentUVs = new Vector4[0];
        [SerializeField, Tooltip("Per piece: lit when any segment of x is lit, or when all segments of y are (bit 0 = a ... 6 = g, 7 = decimal point, 8 = diagonal leg, 9 = '5' terminal). Missing entries: piece i is segment i.")]
        private Vector2Int[] _segmentLighting = new Vector2Int[0];
        [SerializeField, Min(1)] private int _characterCount = 3;
        [SerializeField, Tooltip("Italic slant: horizontal offset per unit of height.")] private float _slant;
        [SerializeField, Tooltip("Colour of the unlit segments. Alpha 0 hides them.")] private Color _unlitColor = Color.clear;

        /// <summary>
        /// Holds one lighting mask per cell, left to right; EnsureMasks keeps its length equal to
        /// the character count.
        /// </summary>
        private int[] _masks;

        public override Texture mainTexture => _texture != null ? _texture : Graphic.s_WhiteTexture;

        public int CharacterCount => _characterCount;

        public void SetCharacters(char[] characters, int length)
        {
            EnsureMasks();

            bool changed = false;
            int cell = _characterCount - 1;
            int pendingDecimalPoint = 0;

            // the string is written from the front while the display is filled from the back.
            for (int character = length - 1; character >= 0 && cell >= 0; character--)
            {
                char value = characters[character];

                if (value == '.')
                {
                    // The point belongs to the character to its left, which the loop reads next.
                    // Example: "12.5" puts '5' in the last cell and '2' with the decimal point bit
                    // in the cell before it. A '.' with no character before it is dropped.
                    pendingDecimalPoint = DECIMAL_POINT_BIT;
                    continue;
                }

                // When the string has more characters than there are cells, the loop stops and the
                // leftmost characters are not shown. Characters that Mask does not know show as
                // blank.
                changed |= SetMask(cell--, Mask(value) | pendingDecimalPoint);
                pendingDecimalPoint = 0;
            }

            // Blanks any cells left over on the left.
            while (cell >= 0)
            {
                changed |= SetMask(cell--, 0);
            }

            if (changed)
            {
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            EnsureMasks();

            Rect rect = GetPixelAdjustedRect();
            float cellWidth = rect.width / _characterCount;
            float centerY = rect.center.y;
            Color32 litColor = color;
            Color32 unlitColor = _unlitColor;
            bool drawUnlit = _unlitColor.a > 0f;
            // Pieces beyond the shorter of the two arrays are ignored.
            int segmentCount = Mathf.Min(_segmentRects.Length, _segmentUVs.Length);

            for (int cell = 0; cell < _characterCount; cell++)
            {
                int mask = _masks[cell];
                float cellLeft = rect.x + cell * cellWidth;

                for (int segment = 0; segment < segmentCount; segment++)
                {
                    Vector2Int lighting = segment < _segmentLighting.Length ? _segmentLighting[segment] : new Vector2Int(1 << segment, 0);
                    // A piece lights when any bit of x is set in the mask, or when y is non-zero
                    // and all of its bits are set. Example: with x = 0 and y = bits 5 and 8, the
                    // piece lights for 'R' but not for 'P', which lacks bit 8.
                    bool isLit = (mask & lighting.x) != 0 || lighting.y != 0 && (mask & lighting.y) == lighting.y;

                    // When the unlit colour is transparent, unlit pieces are skipped entirely and
                    // add no vertices.
                    if (!isLit && !drawUnlit)
                    {
                        continue;
                    }

                    Vector4 position = _segmentRects[segment];
                    Vector4 uv = _segmentUVs[segment];
                    float left = cellLeft + position.x * cellWidth;
                    float right = cellLeft + position.z * cellWidth;
                    float bottom = rect.y + position.y * rect.height;
                    float top = rect.y + position.w * rect.height;
                    // The slant shifts each edge in proportion to its height from the rect's
                    // centre, so the middle stays put. Example: with slant 0.2, a top edge 50
                    // above the centre moves 10 right, and a bottom edge 50 below moves 10 left.
                    float bottomOffset = _slant * (bottom - centerY);
                    float topOffset = _slant * (top - centerY);
                    Color32 segmentColor = isLit ? litColor : unlitColor;

                    int vertexStart = vertexHelper.currentVertCount;
                    // Corners go bottom-left, top-left, top-right, bottom-right, pairing the
                    // rect's x/y and z/w with the UV's x/y and z/w.
                    vertexHelper.AddVert(new Vector3(left + bottomOffset, bottom, 0f), segmentColor, new Vector2(uv.x, uv.y));
                    vertexHelper.AddVert(new Vector3(left + topOffset, top, 0f), segmentColor, new Vector2(uv.x, uv.w));
                    vertexHelper.AddVert(new Vector3(right + topOffset, top, 0f), segmentColor, new Vector2(uv.z, uv.w));
                    vertexHelper.AddVert(new Vector3(right + bottomOffset, bottom, 0f), segmentColor, new Vector2(uv.z, uv.y));
                    vertexHelper.AddTriangle(vertexStart, vertexStart + 1, vertexStart + 2);
                    vertexHelper.AddTriangle(vertexStart + 2, vertexStart + 3, vertexStart);
                }
            }
        }

        private void EnsureMasks()
        {
            if (_masks == null || _masks.Length != _characterCount)
            {
                // A new array is all zeros, so after a change of character count every cell is
                // blank until SetCharacters runs again.
                _masks = new int[_characterCount];
            }
        }

        private bool SetMask(int cell, int mask)
        {
            // Returns whether the cell changed, so the caller can skip the mesh rebuild when
            // nothing did.
            if (_masks[cell] == mask)
            {
                return false;
            }

            _masks[cell] = mask;
            return true;
        }

        // segments a to g clockwise from the top, g the middle one of a 7-segment display.
        // a lit decimal point is bit 7, the 'R' gains its diagonal leg at bit 8 and the '5' its terminal at bit 9.
        private static int Mask(char character)
        {
            switch (character)
            {
                case '0': return 0b0111111;
                case '1': return 0b0000110;
                case '2': return 0b1011011;
                case '3': return 0b1001111;
                case '4': return 0b1100110;
                case '5': return 0b1101101 | 1 << 9;
                case '6': return 0b1111101;
                case '7': return 0b0000111;
                case '8': return 0b1111111;
                case '9': return 0b1101111;
                case '-': return 0b1000000;
                case 'A': return 0b1110111;
                case 'b': return 0b1111100;
                case 'C': return 0b0111001;
                case 'd': return 0b1011110;
                case 'E': return 0b1111001;
                case 'F': return 0b1110001;
                case 'H': return 0b1110110;
                case 'L': return 0b0111000;
                case 'N': return 0b0110111;
                case 'n': return 0b1010100;
                case 'o': return 0b1011100;
                case 'P': return 0b1110011;
                case 'R': return 0b101110011;
                case 'r': return 0b1010000;
                case 'U': return 0b0111110;
                default: return 0;
            }
        }
    }
}
