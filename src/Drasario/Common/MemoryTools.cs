/*
 * Estimates memory sizes for profiling: type sizes by reflection, mesh sizes for both a CPU and a
 * GPU copy, and texture sizes from each format's bit depth and mip chain. GetTypeSize recurses
 * through struct fields and treats strings, arrays and other references as fixed-size pointers.
 * FormatSize turns a byte count into a short text label. NextPowerOfTwoMax and
 * MERGEMESH_MAX_INDEX_SIZE cap buffer sizes, and CombineGroup reads that field as its vertex and
 * index limit.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;


namespace Drasario.Common
{
    /// <summary>
    /// Memory Tools
    /// </summary>
    public class MemoryTools
    {
        /// <summary>
        /// Used for strings, arrays and any other reference type, whatever the running platform's
        /// pointer width.
        /// </summary>
        private static readonly int POINTER_SIZE = 4;

        public static int GetTypeSize<Type>()
        {
            return GetTypeSize(typeof(Type));
        }

        /// <summary>
        /// Primitive types are resolved by type code, and any primitive not listed, such as Int64
        /// or UInt64, falls to the default of 8 bytes.
        /// </summary>
        public static int GetTypeSize(System.Type type)
        {
            if (type.IsPrimitive)
            {
                switch (System.Type.GetTypeCode(type))
                {
                    case System.TypeCode.UInt16: return 2;
                    case System.TypeCode.Boolean: return 1;
                    case System.TypeCode.Char: return 2;
                    case System.TypeCode.SByte: return 1;
                    case System.TypeCode.Byte: return 1;
                    case System.TypeCode.Int16: return 2;
                    case System.TypeCode.Int32: return 4;
                    case System.TypeCode.UInt32: return 4;
                    case System.TypeCode.Double: return 8;
                    case System.TypeCode.Single: return 4;

                    default: return 8;
                }
            }
            else if (type == typeof(string))
            {
                return POINTER_SIZE;
            }
            // Every enum counts as 4 bytes, whatever its underlying type.
            if (type.IsEnum)
            {
                return sizeof(int);
            }
            else if (type.IsArray)
            {
                return POINTER_SIZE;
            }
            else if (type.IsValueType)
            {
                int size = 0;

                // Includes private instance fields but not static ones, since only instance fields
                // take space in each value.
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (FieldInfo field in fields)
                {
                    System.Type field_type = field.FieldType;
                    size += GetTypeSize(field_type);
                }

                return size;
            }
            else if (type == typeof(BoneWeight))
            {
                return 32;
            }

            return POINTER_SIZE;
        }

        /// <summary>
        /// The total counts both a CPU copy and a GPU copy of the mesh.
        /// </summary>
        public static int ComputeMeshMemory(Mesh mesh)
        {
            return _ComputeMeshMemory(mesh, true) + _ComputeMeshMemory(mesh, false);
        }

        /// <summary>
        /// For the CPU copy, a mesh with 100 vertices, 100 normals, 100 UVs and 300 triangle
        /// indices gives 1200 + 1200 + 1200 + 800 = 4400 bytes; on the GPU the indices count as 2
        /// bytes each instead of 4.
        /// </summary>
        public static int _ComputeMeshMemory(Mesh mesh, bool gpu)
        {
            int size = 0;

            size += mesh.triangles.Length * (gpu ? 2 : sizeof(int));
            size += mesh.vertices.Length * 3 * 4;

            if (gpu)
            {
                size += mesh.colors32.Length / 8;
                // For 1000 normals this adds 1000 / 8 + 24000 / 8 = 125 + 3000 bytes, because the
                // bit counts are divided by 8 with integer division.
                size += mesh.normals.Length / 8 + (mesh.normals.Length * 2 * 12) / 8;
                size += (mesh.tangents.Length * 4 * 12) / 8;
                size += (mesh.uv.Length * 2 * 12) / 8;
                size += (mesh.uv2.Length * 2 * 12) / 8;
                size += (mesh.uv3.Length * 2 * 12) / 8;
                size += (mesh.uv4.Length * 2 * 12) / 8;
            }
            else
            {
                // The CPU side counts four bytes per Color32 and full 32-bit floats for every
                // other channel.
                size += mesh.colors32.Length * 4;
                size += mesh.normals.Length * 3 * sizeof(float);
                size += mesh.tangents.Length * 4 * sizeof(float);
                size += mesh.uv.Length * 2 * sizeof(float);
                size += mesh.uv2.Length * 2 * sizeof(float);
                size += mesh.uv3.Length * 2 * sizeof(float);
                size += mesh.uv4.Length * 2 * sizeof(float);
            }

            return size;
        }

        /// <summary>
        /// The thresholds are strict, so 1024 prints as "1024 o" while 1536 prints as "1.5 Ko"; the
        /// decimal separator follows the current culture because no format provider is passed.
        /// </summary>
        public static string FormatSize(int size)
        {
            if (size == 0) return "0 ko";
            else if (size > 1048576) return string.Format("{0:0.0} Mo", size / 1048576.0f);
            else if (size > 1024) return string.Format("{0:0.0} Ko", size / 1024.0f);

            return size.ToString() + " o";
        }

        /// <summary>
        /// A 2D texture sums every mip level, halving width and height with integer division; a
        /// 256x256 RGBA32 texture with 9 mips gives 262144 + 65536 + ... + 4 = 349524 bytes.
        /// Cubemaps count six faces of the top level only, and any other texture type returns 0.
        /// </summary>
        public static int ComputeTextureMemory(Texture tTexture)
        {
            int size = tTexture.width;
            int height = tTexture.height;

            if (tTexture is Texture2D)
            {
                Texture2D texture = tTexture as Texture2D;

                int bit_per_pixels = GetBitsPerPixel(texture.format);
                int re = texture.mipmapCount;
                int total = 0;

                // We take the mip map dimensions into account here
                for (int i = 1; i <= re; i++)
                {
                    // The product is taken as a long so that large textures at 32 bits per pixel
                    // do not overflow int before the division by 8.
                    total += (int)(((long)size * height * bit_per_pixels) / 8);
                    size /= 2;
                    height /= 2;
                }

                return total;
            }
            else if (tTexture is Cubemap)
            {
                int bit_per_pixels = GetBitsPerPixel((tTexture as Cubemap).format);
                return (int)((((long)size * height * 6) * bit_per_pixels) / 8);
            }

            return 0;
        }

        /// <summary>
        /// Any format not listed returns 0 bits, which makes ComputeTextureMemory report 0 for
        /// textures in that format.
        /// </summary>
        static int GetBitsPerPixel(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: //	 Alpha-only texture format, 8 bit integer.
                    return 8;
                case TextureFormat.ARGB4444: //	 A 16 bits/pixel texture format. Texture stores color with an alpha channel.
                    return 16;
                case TextureFormat.RGB24:// 	A color texture format, 8 bits per channel.
                    return 24;
                case TextureFormat.RGBA32: //	Color with alpha texture format, 8 bits per channel.
                    return 32;
                case TextureFormat.ARGB32: //	Color with alpha texture format, 8 bits per channel.
                    return 32;
                case TextureFormat.RGB565: //	 A 16 bit color texture format.
                    return 16;
                case TextureFormat.DXT1: //	 Compressed color texture format.
                    return 4;
                case TextureFormat.DXT5: // Compressed color with alpha channel texture format.
                    return 8;
                case TextureFormat.PVRTC_RGB2: //	PowerVR (iOS) 2 bits/pixel compressed color texture format.
                    return 2;
                case TextureFormat.PVRTC_RGBA2: //	 PowerVR (iOS) 2 bits/pixel compressed with alpha channel texture format.
                    return 2;
                case TextureFormat.PVRTC_RGB4: //	PowerVR (iOS) 4 bits/pixel compressed color texture format.
                    return 4;
                case TextureFormat.PVRTC_RGBA4: //	PowerVR (iOS) 4 bits/pixel compressed with alpha channel texture format.
                    return 4;
                case TextureFormat.ETC_RGB4: //	ETC (GLES2.0) 4 bits/pixel compressed RGB texture format.
                    return 4;
                case TextureFormat.BGRA32: //	Color with alpha texture format, 8 bits per channel.
                    return 32;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Rounds up to a power of two but steps back to the cap when the result lands one past it;
        /// with the cap at 65535, an input of 40000 gives 65536, so 65535 is returned.
        /// </summary>
        public static int NextPowerOfTwoMax(int size)
        {
            int result = Mathf.NextPowerOfTwo(size);
            if (result == MERGEMESH_MAX_INDEX_SIZE + 1) return MERGEMESH_MAX_INDEX_SIZE;
            else
                return result;
        }

        /// <summary>
        /// Public, static and writable, so changing it moves the limit CombineGroup.CanMerge
        /// applies to both vertex and index totals.
        /// </summary>
        public static int MERGEMESH_MAX_INDEX_SIZE = int.MaxValue;
    }
}
