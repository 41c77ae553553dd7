/*
 * Describes a named, serializable property with a GraphicsPropertyType tag and one field per kind
 * of value: texture, float, int, vector, matrix, color, bool and enum index.
 * GraphicsShaderDefineType lists five kinds for shader defines.
 */
using UnityEngine;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct GraphicsProperty
    {
        public GraphicsPropertyType type;
        public string name;
        public int enumIndexValue;
        public Texture2D textureValue;
        public float floatValue;
        public int intValue;
        public Vector4 vectorValue;
        public Matrix4x4 matrixValue;
        public Color colorValue;
        public bool boolValue;
    }

    public enum GraphicsPropertyType
    {
        Texture,
        Float,
        Int,
        Vector,
        Matrix,
        Color,
        Boolean,
        Enum
    }

    public enum GraphicsShaderDefineType
    {
        Float,
        Int,
        Vector,
        Color,
        Boolean
    }
}
