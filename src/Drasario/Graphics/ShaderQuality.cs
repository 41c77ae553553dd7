/*
 * A quality asset that stores a list of typed shader defines and returns their values by name
 * hash. Awake builds a handle for each define up front. Each typed getter scans the array in order
 * and looks only at entries of its own type. It rebuilds any handle that is not yet valid, then
 * compares the handle id with the requested hash. The first matching entry wins, and the default
 * is returned when nothing matches.
 */
using System;
using UnityEngine;

using Drasario.Common.Quality;

namespace Drasario.Graphics
{
    [CreateAssetMenu(fileName = "ShaderQuality", menuName = "Drasario/Graphics/SRP/Quality/Shader Quality", order = 0)]
    public class ShaderQuality : Common.Quality.Quality
    {
        public string keyword;
        /// <summary>
        /// Each entry holds a type tag plus one value field per type, and a getter reads only the
        /// field that matches the tag. The handle is stored on the entry itself, so the entries are
        /// updated in place.
        /// </summary>
        public GraphicsShaderDefine[] defines;

        public string hlslPath;

        /// <summary>
        /// Handles are cached by hashing propertyName; each getter rebuilds any handle still marked
        /// invalid.
        /// </summary>
        void Awake()
        {
            // A null array counts as empty, so Awake does nothing rather than throwing.
            var defineCount = defines != null ? defines.Length : 0;
            for (int i = 0; i < defineCount; ++i)
            {
                // The handle is written back through the array index, so later getter calls find
                // it valid and skip the rebuild.
                defines[i].handle = GraphicsShaderDefineHandle.Create(defines[i]);
            }
        }

        /// <summary>
        /// Matching needs both the type and the hash of propertyName; a name stored under another
        /// type falls back to defaultValue. Unlike Awake, this throws when defines is null.
        /// </summary>
        public bool GetBool(int nameHash, bool defaultValue)
        {
            for (int i = 0; i < defines.Length; ++i)
            {
                // Taking a reference means that a handle rebuilt below is kept in the array
                // element, so the same entry is not rebuilt on every call.
                ref var define = ref defines[i];
                if (define.type == GraphicsShaderDefineType.Boolean)
                {
                    if (!define.handle.valid)
                        define.handle= GraphicsShaderDefineHandle.Create(define);

                    // Only the first entry whose id matches is returned. A later duplicate of the
                    // same name and type is never reached.
                    if (define.handle.id == nameHash)
                    {
                        return define.boolValue;
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// GetInt works the same way as GetBool but looks only at Int entries. For example, with a
        /// Float and an Int entry under the same name, GetInt returns the Int value and GetFloat
        /// returns the Float value.
        /// </summary>
        public int GetInt(int nameHash, int defaultValue)
        {
            for (int i = 0; i < defines.Length; ++i)
            {
                ref var define = ref defines[i];
                if (define.type == GraphicsShaderDefineType.Int)
                {
                    if (!define.handle.valid)
                        define.handle = GraphicsShaderDefineHandle.Create(define);

                    if (define.handle.id == nameHash)
                    {
                        return define.intValue;
                    }
                }
            }

            return defaultValue;
        }

        public float GetFloat(int nameHash, float defaultValue)
        {
            for (int i = 0; i < defines.Length; ++i)
            {
                ref var define = ref defines[i];
                if (define.type == GraphicsShaderDefineType.Float)
                {
                    if (!define.handle.valid)
                        define.handle = GraphicsShaderDefineHandle.Create(define);

                    if (define.handle.id == nameHash)
                    {
                        return define.floatValue;
                    }
                }
            }

            return defaultValue;
        }

        public Vector4 GetVector(int nameHash, Vector4 defaultValue)
        {
            for (int i = 0; i < defines.Length; ++i)
            {
                ref var define = ref defines[i];
                // Vector and Color entries are kept apart by type, so a Color stored under a name
                // is not returned by GetVector.
                if (define.type == GraphicsShaderDefineType.Vector)
                {
                    if (!define.handle.valid)
                        define.handle = GraphicsShaderDefineHandle.Create(define);

                    if (define.handle.id == nameHash)
                    {
                        return define.vectorValue;
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// An unmatched name returns zero.
        /// </summary>
        public Vector4 GetVector(int nameHash)
        {
            return GetVector(nameHash, Vector4.zero);
        }

        public Color GetColor(int nameHash, Color defaultValue)
        {
            for (int i = 0; i < defines.Length; ++i)
            {
                ref var define = ref defines[i];
                if (define.type == GraphicsShaderDefineType.Color)
                {
                    if (!define.handle.valid)
                        define.handle = GraphicsShaderDefineHandle.Create(define);

                    if (define.handle.id == nameHash)
                    {
                        return define.colorValue;
                    }
                }
            }

            return defaultValue;
        }

        public Color GetColor(int nameHash)
        {
            // An unmatched name returns black.
            return GetColor(nameHash, Color.black);
        }
    }
}
