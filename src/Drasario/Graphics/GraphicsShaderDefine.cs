/*
 * Serializable value types describe one shader define. Each has a property name, a define string,
 * a type tag and one field per kind of value. The handle type stores an integer id derived from
 * the property name, together with a validity flag.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    [Serializable]
    public struct GraphicsShaderDefine
    {
        public GraphicsShaderDefineHandle handle;

        public GraphicsShaderDefineType type;
        public string propertyName;

        public string define;

        public float floatValue;

        public int intValue;
        public Vector4 vectorValue;

        public Color colorValue;
        public bool boolValue;

        /// <summary>
        /// The id is the string's own GetHashCode, not Shader.PropertyToID. As a 32-bit hash, two
        /// different names can map to the same id.
        /// </summary>
        public static int PropertyToID(string name)
        {
            return name.GetHashCode();
        }
    }

    [Serializable]
    public struct GraphicsShaderDefineHandle
    {
        /// <summary>
        /// A default handle has valid false and id 0, which tells it apart from one made by Create,
        /// where valid is always true.
        /// </summary>
        public bool valid;
        public int id;

        public static GraphicsShaderDefineHandle Create(in GraphicsShaderDefine define)
        {
            return new GraphicsShaderDefineHandle()
            {
                id = GraphicsShaderDefine.PropertyToID(define.propertyName),

                valid = true
            };
        }
    }
}
