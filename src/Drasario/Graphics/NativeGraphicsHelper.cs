/*
 * Translates texture formats and dimensions between the native plugin's types and Unity's, wraps
 * native texture handles as Unity external textures, and builds transition barriers and buffer
 * byte sizes. Both texture creators go through the same steps: check the dimension, map the native
 * format to a GraphicsFormat, and derive Unity's TextureFormat from that before calling
 * CreateExternalTexture. The two GetTextureFormat overloads are paired lookup tables over the same
 * thirty formats, so a format added to one must also be added to the other for it to round-trip.
 * Apart from the plugin event ID constants, the class keeps no state.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class NativeGraphicsHelper
    {
        /// <summary>
        /// These are static readonly rather than const, so callers read them at run time instead of
        /// compiling the values in. The IDs are not contiguous: nothing here uses 2 through 11.
        /// </summary>
        public static readonly int UnityPluginEventID_NativeGraphicsPlugin = 0;
        public static readonly int UnityPluginEventID_NRD = 1;
        public static readonly int UnityPluginEventID_Streamline = 12;
        public static readonly int UnityPluginEventID_XeSS = 13;
        public static readonly int UnityPluginEventID_FSR = 14;
        public static readonly int UnityPluginEventID_EditorRenderFrameIndex = 15;


        /// <summary>
        /// Maps a native format to Unity's GraphicsFormat. The unsuffixed 32-bit names (R32,
        /// R32G32B32A32) map to unsigned integer formats, not floats, and the F-suffixed names map
        /// to SFloat. Any format not listed throws NotImplementedException rather than returning a
        /// fallback.
        /// </summary>
        public static UnityEngine.Experimental.Rendering.GraphicsFormat GetTextureFormat(NativeGraphics.TextureFormat source)
        {
            switch (source)
            {
                case NativeGraphics.TextureFormat.R8: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8_UNorm;
                case NativeGraphics.TextureFormat.R8G8: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8_UNorm;
                case NativeGraphics.TextureFormat.R8G8B8: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8_UNorm;
                case NativeGraphics.TextureFormat.R8G8B8A8: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
                case NativeGraphics.TextureFormat.R8G8B8A8_SRGB: return UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB;
                case NativeGraphics.TextureFormat.R32: return UnityEngine.Experimental.Rendering.GraphicsFormat.R32_UInt;
                case NativeGraphics.TextureFormat.R16G16B16A16: return UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_UNorm;
                case NativeGraphics.TextureFormat.R16F: return UnityEngine.Experimental.Rendering.GraphicsFormat.R16_SFloat;
                case NativeGraphics.TextureFormat.R16G16F: return UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16_SFloat;
                case NativeGraphics.TextureFormat.R16G16B16A16F: return UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat;
                case NativeGraphics.TextureFormat.R32F: return UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat;
                case NativeGraphics.TextureFormat.R32G32F: return UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32_SFloat;
                case NativeGraphics.TextureFormat.R32G32B32F: return UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32_SFloat;
                case NativeGraphics.TextureFormat.R32G32B32A32F: return UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat;
                case NativeGraphics.TextureFormat.R32G32B32A32: return UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_UInt;
                // Unity names this packed 32-bit float layout from the other end, so R11G11B10F
                // and B10G11R11_UFloatPack32 are the same format.
                case NativeGraphics.TextureFormat.R11G11B10F: return UnityEngine.Experimental.Rendering.GraphicsFormat.B10G11R11_UFloatPack32;
                // BC1, BC2 and BC3 appear under Unity's DXT1, DXT3 and DXT5 names. BC4 to BC7 keep
                // their BC names.
                case NativeGraphics.TextureFormat.BC1: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT1_UNorm;
                case NativeGraphics.TextureFormat.BC1_SRGB: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT1_SRGB;
                case NativeGraphics.TextureFormat.BC2: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT3_UNorm;
                case NativeGraphics.TextureFormat.BC2_SRGB: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT3_SRGB;
                case NativeGraphics.TextureFormat.BC3: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT5_UNorm;
                case NativeGraphics.TextureFormat.BC3_SRGB: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT5_SRGB;
                case NativeGraphics.TextureFormat.BC4: return UnityEngine.Experimental.Rendering.GraphicsFormat.R_BC4_UNorm;
                case NativeGraphics.TextureFormat.BC5: return UnityEngine.Experimental.Rendering.GraphicsFormat.RG_BC5_UNorm;
                case NativeGraphics.TextureFormat.BC6: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGB_BC6H_UFloat;
                case NativeGraphics.TextureFormat.BC6_Signed: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGB_BC6H_SFloat;
                case NativeGraphics.TextureFormat.BC7: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_BC7_UNorm;
                case NativeGraphics.TextureFormat.BC7_SRGB: return UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_BC7_SRGB;
                case NativeGraphics.TextureFormat.Depth32F_Stencil8: return UnityEngine.Experimental.Rendering.GraphicsFormat.D32_SFloat_S8_UInt;
                case NativeGraphics.TextureFormat.Depth24_Stencil8: return UnityEngine.Experimental.Rendering.GraphicsFormat.D24_UNorm_S8_UInt;
                // This exception is not caught in this class, so CreateTexture2D and
                // CreateTexture3D let it escape for an unsupported format instead of returning
                // null.
                default:
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Inverse of the overload above, with the same pairs in reverse, so converting a listed
        /// format one way and then back gives the starting value. Any other Unity format, such as
        /// R8G8B8A8_SNorm, throws.
        /// </summary>
        public static NativeGraphics.TextureFormat GetTextureFormat(UnityEngine.Experimental.Rendering.GraphicsFormat source)
        {
            switch (source)
            {
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R8_UNorm: return NativeGraphics.TextureFormat.R8;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8_UNorm: return NativeGraphics.TextureFormat.R8G8;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8_UNorm: return NativeGraphics.TextureFormat.R8G8B8;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm: return NativeGraphics.TextureFormat.R8G8B8A8;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB: return NativeGraphics.TextureFormat.R8G8B8A8_SRGB;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R32_UInt: return NativeGraphics.TextureFormat.R32;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_UNorm: return NativeGraphics.TextureFormat.R16G16B16A16;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R16_SFloat: return NativeGraphics.TextureFormat.R16F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16_SFloat: return NativeGraphics.TextureFormat.R16G16F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat: return NativeGraphics.TextureFormat.R16G16B16A16F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat: return NativeGraphics.TextureFormat.R32F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32_SFloat: return NativeGraphics.TextureFormat.R32G32F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32_SFloat: return NativeGraphics.TextureFormat.R32G32B32F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_SFloat: return NativeGraphics.TextureFormat.R32G32B32A32F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R32G32B32A32_UInt: return NativeGraphics.TextureFormat.R32G32B32A32;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.B10G11R11_UFloatPack32: return NativeGraphics.TextureFormat.R11G11B10F;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT1_UNorm: return NativeGraphics.TextureFormat.BC1;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT1_SRGB: return NativeGraphics.TextureFormat.BC1_SRGB;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT3_UNorm: return NativeGraphics.TextureFormat.BC2;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT3_SRGB: return NativeGraphics.TextureFormat.BC2_SRGB;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT5_UNorm: return NativeGraphics.TextureFormat.BC3;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_DXT5_SRGB: return NativeGraphics.TextureFormat.BC3_SRGB;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.R_BC4_UNorm: return NativeGraphics.TextureFormat.BC4;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RG_BC5_UNorm: return NativeGraphics.TextureFormat.BC5;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGB_BC6H_UFloat: return NativeGraphics.TextureFormat.BC6;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGB_BC6H_SFloat: return NativeGraphics.TextureFormat.BC6_Signed;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_BC7_UNorm: return NativeGraphics.TextureFormat.BC7;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.RGBA_BC7_SRGB: return NativeGraphics.TextureFormat.BC7_SRGB;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.D32_SFloat_S8_UInt: return NativeGraphics.TextureFormat.Depth32F_Stencil8;
                case UnityEngine.Experimental.Rendering.GraphicsFormat.D24_UNorm_S8_UInt: return NativeGraphics.TextureFormat.Depth24_Stencil8;
                default:
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Unlike the format tables, this conversion never throws. Any Unity dimension outside the
        /// four cases, such as CubeArray, comes out as Tex2D.
        /// </summary>
        public static NativeGraphics.TextureDimension GetTextureDimension(UnityEngine.Rendering.TextureDimension source)
        {
            // This starting value is the fallback returned when no case below matches.
            NativeGraphics.TextureDimension target = NativeGraphics.TextureDimension.Tex2D;

            switch (source)
            {
                case UnityEngine.Rendering.TextureDimension.Tex2D:
                    target = NativeGraphics.TextureDimension.Tex2D;
                    break;
                case UnityEngine.Rendering.TextureDimension.Tex3D:
                    target = NativeGraphics.TextureDimension.Tex3D;
                    break;
                case UnityEngine.Rendering.TextureDimension.Tex2DArray:
                    target = NativeGraphics.TextureDimension.Tex2DArray;
                    break;
                case UnityEngine.Rendering.TextureDimension.Cube:
                    target = NativeGraphics.TextureDimension.TexCube;
                    break;
            }

            return target;

        }

        /// <summary>
        /// Wraps an existing native 2D texture in a Unity Texture2D without allocating new texture
        /// memory, so the native resource has to stay alive while the Unity object uses it. A
        /// description that is not Tex2D returns null before its format is looked at. A Tex2D
        /// description whose format is not in the table throws.
        /// </summary>
        public static Texture2D CreateTexture2D(in NativeGraphics.ResourceHandle handle, in NativeGraphics.TextureDescription desc)
        {
            if (desc.dimension != NativeGraphics.TextureDimension.Tex2D) { return null; }

            var unityFormat = GetTextureFormat(desc.format);
            // CreateExternalTexture takes the older TextureFormat, so the GraphicsFormat is
            // reduced to it. The sRGB distinction does not survive that step, which is why the
            // linear flag below carries it separately.
            var textureFormat = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetTextureFormat(unityFormat);
            // UseMips is tested as a bit within the flags, so other flags set alongside it do not
            // affect the result.
            bool useMips = (desc.flags & NativeGraphics.TextureFlags.UseMips) != 0;
            // Example: BC7_SRGB maps to RGBA_BC7_SRGB, which gives linear = false, while plain BC7
            // gives linear = true.
            bool linear = !UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(unityFormat);

            // The cast of handle.val to IntPtr is inside an unsafe block. The native handle is
            // passed through unchanged as the texture pointer.
            unsafe
            {
                return Texture2D.CreateExternalTexture((int)desc.width, (int)desc.height, textureFormat, useMips, linear, (System.IntPtr)handle.val);
            }
        }

        /// <summary>
        /// Convenience overload that takes the handle from the texture's resource and passes it on
        /// with the texture's own description.
        /// </summary>
        public static Texture2D CreateTexture2D(in NativeGraphics.Texture texture)
        {
            return CreateTexture2D(in texture.resource.handle, in texture.desc);
        }

        /// <summary>
        /// Same flow as CreateTexture2D, except that a description that is not Tex3D returns null.
        /// Texture3D.CreateExternalTexture takes no linear flag, so the sRGB flag is not derived
        /// here.
        /// </summary>
        public static Texture3D CreateTexture3D(in NativeGraphics.ResourceHandle handle, in NativeGraphics.TextureDescription desc)
        {
            if (desc.dimension != NativeGraphics.TextureDimension.Tex3D) { return null; }

            var unityFormat = GetTextureFormat(desc.format);
            var textureFormat = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetTextureFormat(unityFormat);            
            bool useMips = (desc.flags & NativeGraphics.TextureFlags.UseMips) != 0;

            unsafe
            {
                // depthOrSlice is used as the volume depth. For a 3D texture it holds the depth
                // rather than a slice count.
                return Texture3D.CreateExternalTexture((int)desc.width, (int)desc.height, (int)desc.depthOrSlice, textureFormat, useMips, (System.IntPtr)handle.val);
            }
        }

        /// <summary>
        /// Convenience overload that takes the handle from the texture's resource and passes it on
        /// with the texture's own description.
        /// </summary>
        public static Texture3D CreateTexture3D(in NativeGraphics.Texture texture)
        {
            return CreateTexture3D(in texture.resource.handle, in texture.desc);
        }

        /// <summary>
        /// Builds a Transition barrier that moves the resource from the before stage to the after
        /// stage. Other ResourceBarrier fields keep their default values, so a different barrier
        /// type needs its own builder.
        /// </summary>
        public static NativeGraphics.ResourceBarrier CreateTransitionBarrier(in NativeGraphics.Resource resource, NativeGraphics.ResourceStageFlags before, NativeGraphics.ResourceStageFlags after)
        {
            NativeGraphics.ResourceBarrier barrier = new NativeGraphics.ResourceBarrier
            {
                type = NativeGraphics.ResourceBarrierType.Transition,
                oldState = before,
                newState = after,
                resource = resource
            };
            return barrier;
        }

        /// <summary>
        /// Extension method that takes the buffer by readonly reference. It returns the byte size
        /// as element count times stride, for example 1000 elements of stride 16 give 16000. The
        /// uint product wraps past uint.MaxValue unless the code is compiled in a checked context.
        /// </summary>
        public static uint GetBufferSize(this in NativeGraphics.Buffer buffer)
        {
            return buffer.count * buffer.stride;
        }


    }
}
