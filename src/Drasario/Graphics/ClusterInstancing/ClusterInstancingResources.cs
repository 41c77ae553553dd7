/*
 * Packs per-material render state and shader property values into a byte block that cluster
 * instancing reads from. ClusterInstancingPipelineDescription reads cull mode, blend factors and
 * stencil from a material, falling back to defaults, and can write them back.
 * ClusterInstancingMaterialProperty copies each supported property value into the caller's memory
 * at the handle's offset. It records the property's type, hashed name, offset, byte size and
 * element count, so the value can later be read back with GetPropertyValue. GetPropertySize gives
 * the byte count a property will take before it is copied, so callers can lay out offsets first.
 */
using System;
using System.Runtime.InteropServices;
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Render state taken from a material's shader properties, serializable so it can be stored
    /// with other settings and written back to a material.
    /// </summary>
    [Serializable]
    public struct ClusterInstancingPipelineDescription
    {
        /// <summary>
        /// Property IDs are resolved once per domain through Shader.PropertyToID so reads and
        /// writes avoid string lookups.
        /// </summary>
        public static readonly int SrcBlendProperty = Shader.PropertyToID("_SrcBlend");
        public static readonly int DstBlendProperty = Shader.PropertyToID("_DstBlend");
        public static readonly int CullModeProperty = Shader.PropertyToID("_CullMode");
        public static readonly int StencilProperty = Shader.PropertyToID("_Stencil");

        public CullMode cullMode;
        public BlendMode srcBlendMode;
        public BlendMode dstBlendMode;
        public bool zWriteEnabled;
        public int stencil;
        
        /// <summary>
        /// Each field uses the material's int value when the shader declares the property.
        /// Otherwise it falls back to back-face culling, One/Zero blending (the source replaces the
        /// destination) and stencil 0.
        /// </summary>
        public static ClusterInstancingPipelineDescription Create(Material material)
        {
            return new ClusterInstancingPipelineDescription()
            {
                cullMode = material.HasProperty(CullModeProperty) ? (CullMode)material.GetInt(CullModeProperty) : CullMode.Back,
                srcBlendMode = material.HasProperty(SrcBlendProperty) ? (BlendMode)material.GetInt(SrcBlendProperty) : BlendMode.One,
                dstBlendMode = material.HasProperty(DstBlendProperty) ? (BlendMode)material.GetInt(DstBlendProperty) : BlendMode.Zero,
                stencil = material.HasProperty(StencilProperty) ? material.GetInt(StencilProperty) : 0,
            };
        }

        /// <summary>
        /// Writes cull mode, both blend factors and stencil back as ints, so a material reproduces
        /// the state that Create would read from it.
        /// </summary>
        public static void SetProperties(ref Material material, in ClusterInstancingPipelineDescription desc)
        {
            material.SetInt(CullModeProperty, (int)desc.cullMode);
            material.SetInt(SrcBlendProperty, (int)desc.srcBlendMode);
            material.SetInt(DstBlendProperty, (int)desc.dstBlendMode);
            material.SetInt(StencilProperty, desc.stencil);
        }
    }
    
    /// <summary>
    /// Depth settings for a pipeline; Default turns on useDefaultState, keeps depth writes on and
    /// compares with LessEqual.
    /// </summary>
    [Serializable]
    public struct ClusterInstancingDepthState
    {
        public bool useDefaultState;
        public bool zWriteEnabled;
        public CompareFunction compareFunc;
        
        public static readonly ClusterInstancingDepthState Default = new ClusterInstancingDepthState
        {
            useDefaultState = true,
            zWriteEnabled = true,
            compareFunc = CompareFunction.LessEqual,
        };
    }

    /// <summary>
    /// One material property value laid out in a shared byte block: which kind it is, where it sits
    /// (description.offset and size), how many elements it holds, and the handle whose offset
    /// locates its bytes.
    /// </summary>
    [Serializable]
    public struct ClusterInstancingMaterialProperty
    {
        public ClusterInstancingMaterialPropertyType type;
        public Hash128 name; // We compute the hash to do binary search when looking for type + count. It works because material properties names have few variations in a scene.
        public ClusterInstancingMaterialPropertyDescription description;
        public int elementCount;

        public ClusterInstancingMaterialPropertyDataHandle dataHandle; // Store the address of the data in a persistent fixed chunk of memory specific for each material property value
        
        /// <summary>
        /// Reads a T at hdl.offset only when the whole value fits inside dataSize; otherwise, or
        /// when data is null, returns default(T). Example: a float at offset 12 in a 16-byte block
        /// reads bytes 12 to 15, while offset 16 needs 20 bytes and returns 0.
        /// </summary>
        public static unsafe T GetPropertyValue<T>(byte* data, int dataSize, ClusterInstancingMaterialPropertyDataHandle hdl) where T : unmanaged
        {
            T value = default;
            
            if (data != null && hdl.offset + UnsafeUtility.SizeOf<T>() <= dataSize)
                value = *(T*)(data + hdl.offset);

            return value;
        }

        /// <summary>
        /// Copies the whole array to data + hdl.offset and reports its length and total bytes.
        /// Example: three Vector4 values give count 3 and size 48. The destination must have room
        /// for size bytes.
        /// </summary>
        public static unsafe void CopyMaterialData<T>(byte* data, ClusterInstancingMaterialPropertyDataHandle hdl, T[] materialData, out int size, out int count) where T : unmanaged
        {
            count = materialData.Length;
            size = materialData.Length * UnsafeUtility.SizeOf<T>();
            
            fixed (void* arrayPtr = materialData)
            {
                var dest = data + hdl.offset;
                UnsafeUtility.MemCpy(dest, arrayPtr, size);
            }
        }
        
        /// <summary>
        /// Single-value form: copies the bytes of the local parameter copy, and always reports
        /// count 1 and size SizeOf&lt;T&gt;().
        /// </summary>
        public static unsafe void CopyMaterialData<T>(byte* data, ClusterInstancingMaterialPropertyDataHandle hdl, T materialData, out int size, out int count) where T : unmanaged
        {
            count = 1;
            size = UnsafeUtility.SizeOf<T>();
            
            void* ptr = &materialData;
            
            var dest = data + hdl.offset;
            UnsafeUtility.MemCpy(dest, ptr, size);
        }
        
        /// <summary>
        /// Same byte count that the array form of CopyMaterialData reports, computed without
        /// copying.
        /// </summary>
        private static int GetPropertySize<T>(T[] materialData) where T : unmanaged
        {
            return materialData.Length * UnsafeUtility.SizeOf<T>();
        }

        /// <summary>
        /// Same byte count that the single-value form of CopyMaterialData reports; the value is
        /// only used to pick T.
        /// </summary>
        private static int GetPropertySize<T>(T materialData) where T : unmanaged
        {
            return UnsafeUtility.SizeOf<T>();
        }

        /// <summary>
        /// Builds a texture property with one element, the caller's offset and the bindless texture
        /// size, and writes a texture handle into the data block. When textureIsValid is false,
        /// GraphicsBindlessTextureHandle.Invalid is stored in its place.
        /// </summary>
        public static unsafe ClusterInstancingMaterialProperty CreateTextureProperty(byte* data, ClusterInstancingMaterialPropertyDataHandle hdl, 
            GraphicsBindlessTextureHandle texture, bool textureIsValid, string propertyName, int offset)
        {
            var value = new ClusterInstancingMaterialProperty()
            {
                type = ClusterInstancingMaterialPropertyType.Texture,
                name = Hash128.Compute(propertyName),
                elementCount = 1,
                description = new ClusterInstancingMaterialPropertyDescription()
                {
                    offset = offset,
                    size = UnsafeUtility.SizeOf<GraphicsBindlessTexture>(),
                },
                dataHandle = hdl,
            };

            if (textureIsValid)
                CopyMaterialData(data, hdl, texture, out var _, out var _);
            else
                CopyMaterialData(data, hdl, GraphicsBindlessTextureHandle.Invalid, out var _, out var _);

            return value;
        }

        /// <summary>
        /// Always reports no description: textureDesc is default and the result is false.
        /// </summary>
        public static bool TryGetTextureDescription(Material material, string propertyName, uint parameters, out ClusterTextureAssetData textureDesc)
        {
            textureDesc = default;
            return false;
        }

        /// <summary>
        /// Byte size a property of the given type will take, so offsets can be assigned before
        /// CreateProperty copies data. Example: Vector gives 16, Matrix 64, and a FloatArray of 5
        /// gives 20. Unlisted types give 0.
        /// </summary>
        public static int GetPropertySize(ClusterInstancingMaterialPropertyType type, Material material, string propertyName)
        {
            int retSize = 0;
            switch (type)
            {
                case (ClusterInstancingMaterialPropertyType.Vector):
                    retSize = GetPropertySize(material.GetVector(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.Float):
                    retSize = GetPropertySize(material.GetFloat(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.Matrix):
                    retSize = GetPropertySize(material.GetMatrix(propertyName));
                    break;
                // A Color is read as stored, but its size matches the linear value that
                // CreateProperty copies, since both are the same struct.
                case (ClusterInstancingMaterialPropertyType.Color):
                    retSize = GetPropertySize(material.GetColor(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.Int):
                    retSize = GetPropertySize(material.GetInt(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.VectorArray):
                    retSize = GetPropertySize(material.GetVectorArray(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.FloatArray):
                    retSize = GetPropertySize(material.GetFloatArray(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.MatrixArray):
                    retSize = GetPropertySize(material.GetMatrixArray(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.ColorArray):
                    retSize = GetPropertySize(material.GetColorArray(propertyName));
                    break;
                case (ClusterInstancingMaterialPropertyType.Texture):
                    // Textures take the size of a GraphicsBindlessTexture, matching the
                    // description size set by CreateTextureProperty.
                    retSize = UnsafeUtility.SizeOf<GraphicsBindlessTexture>();
                    break;
            }
            
            return retSize;
        }
        
        /// <summary>
        /// Reads the named property in its declared form, copies it into data at hdl.offset, and
        /// returns a property whose size and elementCount come from that copy. The offset stored in
        /// description is the caller's value and is not checked against hdl.
        /// </summary>
        public static unsafe ClusterInstancingMaterialProperty CreateProperty(byte* data, ClusterInstancingMaterialPropertyDataHandle hdl, 
            ClusterInstancingMaterialPropertyType type, Material material, string propertyName, int offset)
        {
            var size = 0; 
            var count = 0;

            switch (type)
            {
                case (ClusterInstancingMaterialPropertyType.Vector):
                    CopyMaterialData(data, hdl, material.GetVector(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.Float):
                    CopyMaterialData(data, hdl, material.GetFloat(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.Matrix):
                    CopyMaterialData(data, hdl, material.GetMatrix(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.Color):
                    // Single colors are stored in linear space.
                    CopyMaterialData(data, hdl, material.GetColor(propertyName).linear, out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.Int):
                    CopyMaterialData(data, hdl, material.GetInt(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.VectorArray):
                    CopyMaterialData(data, hdl, material.GetVectorArray(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.FloatArray):
                    CopyMaterialData(data, hdl, material.GetFloatArray(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.MatrixArray):
                    CopyMaterialData(data, hdl, material.GetMatrixArray(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.ColorArray):
                    // Color arrays are copied without the linear conversion applied to single
                    // colors.
                    IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ClusterInstancingMaterialProperty), "TODO: Color Array doesn't handle linear color properly yet!");
                    CopyMaterialData(data, hdl, material.GetColorArray(propertyName), out size, out count);
                    break;
                case (ClusterInstancingMaterialPropertyType.Texture):
                    // Textures are not copied here, so the returned property keeps size 0 and
                    // elementCount 0, the same as an unlisted type.
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ClusterInstancingMaterialProperty), "Texture should use CreateTextureProperty.");
                    break;
                default:
                    break;
            }

            
            return new ClusterInstancingMaterialProperty()
            {
                type = type,
                name = Hash128.Compute(propertyName),
                elementCount = count,
                description = new ClusterInstancingMaterialPropertyDescription()
                {
                    offset = offset,
                    size = size,
                },
                dataHandle = hdl,
            };
        }

    }
}
