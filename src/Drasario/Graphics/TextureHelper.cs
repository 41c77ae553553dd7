/*
 * Provides Unity texture utilities: per-format size and compression attributes, power-of-two and
 * mip-chain arithmetic, dimension clamping, texel-size vectors, and copying texture data into a
 * Texture2D or one slice of a Texture2DArray. Every upload path follows the same order. It
 * resolves a format the device can sample through GetSupportedGraphicsFormat, lines up the two mip
 * chains by the difference in their mip counts, checks that the lined-up top mips have the same
 * size, and then copies one mip at a time. The readback helpers swap RenderTexture.active and
 * restore it afterwards. The only shared state is a lazily created 4x4 render texture cached in a
 * static field.
 */
using System;

using Drasario.Common;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

using LocalKeyword = UnityEngine.Rendering.LocalKeyword;
using Object = UnityEngine.Object;

namespace Drasario.Graphics
{
    /// <summary>
    /// Holds a keyword name and the LocalKeyword built from it. The conversion to LocalKeyword
    /// returns a default-constructed keyword until one of the Create overloads has bound it to a
    /// shader.
    /// </summary>
    public struct ShaderLocalKeyword
    {
        private readonly string   _name;
        private          LocalKeyword _keyword;

        public ShaderLocalKeyword(string name)
        {
            this._name = name;
            _keyword   = new LocalKeyword();
        }

        /// <summary>
        /// The keyword is taken by ref because this is a struct; passing it by value would bind a
        /// copy and leave the caller's keyword unbound.
        /// </summary>
        public static void Create(ref ShaderLocalKeyword keyword, Shader shader)
        {
            keyword._keyword = new LocalKeyword(shader, keyword._name);
        }

        public static void Create(ref ShaderLocalKeyword keyword, ComputeShader shader)
        {
            keyword._keyword = new LocalKeyword(shader, keyword._name);
        }

        /// <summary>
        /// Returns whatever keyword is stored at the moment of conversion, so it must be called
        /// after Create to refer to a real shader keyword.
        /// </summary>
        public static implicit operator LocalKeyword(ShaderLocalKeyword d)
        {
            return d._keyword;
        }
    }
    
    /// <summary>
    /// For block-compressed formats, bitsPerPixel is the block's bits spread over its texels, and
    /// blockCompressionSize is the block's edge in texels (1 when uncompressed). For example, DXT1
    /// has 4 bits × 4×4 texels = 64 bits per block.
    /// </summary>
    public struct TextureAttribute
    {
        public TextureAttributeFlags flags;
        public float                 bitsPerPixel;
        public int                   maxChannelCount;
        public int                   blockCompressionSize;

        public TextureAttribute(TextureAttributeFlags flags, float bitsPerPixel, int maxChannelCount, int blockCompressionSize)
        {
            this.flags                = flags;
            this.bitsPerPixel         = bitsPerPixel;
            this.maxChannelCount      = maxChannelCount;
            this.blockCompressionSize = blockCompressionSize;
        }
    }

    public static class TextureHelper
    {
        /// <summary>
        /// Used as the log source for this class and as the owner name passed to
        /// RenderTextureAllocator for temporary targets.
        /// </summary>
        private static readonly string Identifier = nameof(TextureHelper);

        public struct Uniforms
        {
            /// <summary>
            /// Property ID that names the temporary render target used per mip when
            /// UploadTextureToArray converts formats.
            /// </summary>
            public static readonly int BlitTextureProperty = Shader.PropertyToID("BlitTextureProperty");
        }

        /// <summary>
        /// Cached across calls; it is created on first use, and Unity's overloaded null check makes
        /// it be recreated if the object has been destroyed.
        /// </summary>
        private static RenderTexture _dummyRT_2D = null;
        public static Texture GetDummyTexture2D()
        {
            if (_dummyRT_2D == null)
            {
                _dummyRT_2D = new RenderTexture(new RenderTextureDescriptor(4, 4)
                {
                    enableRandomWrite = true
                });
                _dummyRT_2D.name = "_dummyRT_2D";
            }

            return _dummyRT_2D;
        }
        
        /// <summary>
        /// Formats without a case return default(TextureAttribute), so bitsPerPixel,
        /// maxChannelCount and blockCompressionSize are all 0, which callers can test for.
        /// </summary>
        public static TextureAttribute GetTextureAttribute(TextureFormat format)
        {
            var result = new TextureAttribute();
            
            switch (format)
            {
                case TextureFormat.Alpha8:
                    result = new TextureAttribute(TextureAttributeFlags.None, 8.0f, 1, 1);
                    break;
                    
                case TextureFormat.R8:
                    result = new TextureAttribute(TextureAttributeFlags.None, 8.0f, 1, 1);
                    break;
                    
                case TextureFormat.R16:
                    result = new TextureAttribute(TextureAttributeFlags.None, 16.0f, 1, 1);
                    break;
                    
                case TextureFormat.RHalf:
                    result = new TextureAttribute(TextureAttributeFlags.SupportsHDR, 16.0f, 1, 1);
                    break;
                    
                case TextureFormat.RFloat:
                    result = new TextureAttribute(TextureAttributeFlags.SupportsHDR, 32.0f, 1, 1);
                    break;
                    
                case TextureFormat.RG16:
                    result = new TextureAttribute(TextureAttributeFlags.None, 16.0f, 2, 1);
                    break;
                    
                case TextureFormat.RG32:
                    result = new TextureAttribute(TextureAttributeFlags.None, 32.0f, 2, 1);
                    break;
                    
                case TextureFormat.RGHalf:
                    result = new TextureAttribute(TextureAttributeFlags.SupportsHDR, 32.0f, 2, 1);
                    break;
                    
                case TextureFormat.RGFloat:
                    result = new TextureAttribute(TextureAttributeFlags.SupportsHDR, 64.0f, 2, 1);
                    break;
                    
                case TextureFormat.RGB565:
                    result = new TextureAttribute(TextureAttributeFlags.None, 16.0f, 3, 1);
                    break;
                    
                case TextureFormat.RGB24:
                    result = new TextureAttribute(TextureAttributeFlags.None, 24.0f, 3, 1);
                    break;
                    
                case TextureFormat.RGB48:
                    result = new TextureAttribute(TextureAttributeFlags.None, 48.0f, 3, 1);
                    break;
                    
                case TextureFormat.RGB9e5Float:
                    result = new TextureAttribute(TextureAttributeFlags.SupportsHDR, 32.0f, 3, 1);
                    break;

                case TextureFormat.RGBA4444:
                    result = new TextureAttribute(TextureAttributeFlags.None, 16.0f, 4, 1);
                    break;
                    
                case TextureFormat.ARGB4444:
                    result = new TextureAttribute(TextureAttributeFlags.None, 16.0f, 4, 1);
                    break;
                    
                case TextureFormat.RGBA32:
                    result = new TextureAttribute(TextureAttributeFlags.None, 32.0f, 4, 1);
                    break;
                    
                case TextureFormat.ARGB32:
                    result = new TextureAttribute(TextureAttributeFlags.None, 32.0f, 4, 1);
                    break;
                    
                case TextureFormat.RGBA64:
                    result = new TextureAttribute(TextureAttributeFlags.None, 64.0f, 4, 1);
                    break;
                    
                case TextureFormat.RGBAHalf:
                    result = new TextureAttribute(TextureAttributeFlags.SupportsHDR, 64.0f, 4, 1);
                    break;
                    
                case TextureFormat.RGBAFloat:
                    result = new TextureAttribute(TextureAttributeFlags.SupportsHDR, 128.0f, 4, 1);
                    break;

                // The Crunched variants share their base format's entry because they decode to the
                // same block layout.
                case TextureFormat.DXT1:
                case TextureFormat.DXT1Crunched:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 4.0f, 4, 4);
                    break;
                    
                case TextureFormat.DXT5:
                case TextureFormat.DXT5Crunched:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 8.0f, 4, 4);
                    break;
                    
                case TextureFormat.BC4:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 4.0f, 1, 4);
                    break;
                    
                case TextureFormat.BC5:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 8.0f, 2, 4);
                    break;
                    
                case TextureFormat.BC6H:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed | TextureAttributeFlags.SupportsHDR, 8.0f, 3, 4);
                    break;
                    
                case TextureFormat.BC7:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 8.0f, 4, 4);
                    break;
                    
                // For every ASTC entry, bitsPerPixel × blockCompressionSize² equals 128. For
                // example, 5.12 × 25 = 128 and 3.5555555 × 36 ≈ 128, so each block has the same
                // size and only the texels per block change.
                case TextureFormat.ASTC_4x4:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 8.0f, 4, 4);
                    break;
                    
                case TextureFormat.ASTC_5x5:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 5.12f, 4, 5);
                    break;
                    
                case TextureFormat.ASTC_6x6:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 3.5555555f, 4, 6);
                    break;
                    
                case TextureFormat.ASTC_8x8:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 2.0f, 4, 8);
                    break;
                    
                case TextureFormat.ASTC_10x10:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 1.28f, 4, 10);
                    break;
                    
                case TextureFormat.ASTC_12x12:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed, 0.8888889f, 4, 12);
                    break;
                    
                case TextureFormat.ASTC_HDR_4x4:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed | TextureAttributeFlags.SupportsHDR, 8.0f, 4, 4);
                    break;
                    
                case TextureFormat.ASTC_HDR_5x5:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed | TextureAttributeFlags.SupportsHDR, 5.12f, 4, 5);
                    break;
                    
                case TextureFormat.ASTC_HDR_6x6:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed | TextureAttributeFlags.SupportsHDR, 3.5555555f, 4, 6);
                    break;
                    
                case TextureFormat.ASTC_HDR_8x8:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed | TextureAttributeFlags.SupportsHDR, 2.0f, 4, 8);
                    break;
                    
                case TextureFormat.ASTC_HDR_10x10:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed | TextureAttributeFlags.SupportsHDR, 1.28f, 4, 10);
                    break;
                case TextureFormat.ASTC_HDR_12x12:
                    result = new TextureAttribute(TextureAttributeFlags.Compressed | TextureAttributeFlags.SupportsHDR, 0.8888889f, 4, 12);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Values[i] is the label for a resolution of 1 &lt;&lt; (i + 2), so index 0 is "4" and
        /// index 11 is "8192".
        /// </summary>
        public struct Pow2Resolutions
        {
            public static readonly string[] Values = new string[]
            {
                "4",
                "8",
                "16",
                "32",
                "64",
                "128",
                "256",
                "512",
                "1024",
                "2048",
                "4096",
                "8192"
            };

            /// <summary>
            /// tzcnt counts trailing zero bits, which for a power of two is its log2. For example,
            /// 1024 gives 10 - 2 = 8, and Values[8] is "1024". A non-power-of-two input such as 12
            /// gives the index of its lowest set bit (2 - 2 = 0), and inputs below 4 give negative
            /// indices.
            /// </summary>
            public static int GetPow2ResolutionIndex(int pow2Resolution)
            {
                // To always start at 0
                return math.tzcnt(pow2Resolution) - 2;
            }

            /// <summary>
            /// Inverse of GetPow2ResolutionIndex: index 8 gives 1 &lt;&lt; 10 = 1024.
            /// </summary>
            public static int GetPow2Resolution(int value)
            {
                // To always start at 0
                return (1 << (value + 2));
            }
        }
        
        /// <summary>
        /// Worked example: size 4 gives 1 + 15 × 4 / 3 = 21, which is 16 + 4 + 1. For a power of
        /// two, size² - 1 is divisible by 3, so the integer division is exact. The intermediate
        /// (size² - 1) × 4 fits in a uint for sizes up to 32768.
        /// </summary>
        public static uint GetSquarePow2TextureMipChainTexelCount(uint size)
        {
            // Derived from (1 - 1/4 ^ n) * 4/3 n: mip-level, and using the closed form sum of a geometric series. 
            return 1 + (size * size - 1) * 4 / 3;
        }

        /// <summary>
        /// Worked example with the code's numbers: 8×4 gives denominator 64, and 32 × 4/3 × (1 -
        /// 1/64) ≈ 42.0000012, which truncates to 42 = 32 + 8 + 2. That sums the levels only down
        /// to the one whose smaller side is 1. GetTextureTotalNumberOfTexels goes on to 1×1 and
        /// gives 43 for the same size. width × height is computed in uint before the float
        /// conversion.
        /// </summary>
        public static uint GetPow2TextureMipChainTexelCount(uint width, uint height)
        {
            uint minDimension = math.min(width, height);
            uint denominator  = minDimension * minDimension * 4;

            // Standard sum of geometric series: {a_n} = {a_0*r^n}
            // Where: n is the number of terms in the mip-chain; {a_n} is the set of terms; r = 1/4 (reduction every mip)
            // Sum(k=0,n:a*r^k) = (1-r^{n+1})/(1-r), n = log_4(M^2) -> r^{log_4(X)} = X^{log_4(r)} = 1/X
            // Sum(k=0,n:a*r^k) = (1-1/M^2)/(1-1/4) = 4/3 (1-1/M^2), with a = W*H
            return (uint)(((float)(width * height)) * (4.0f / 3.0f) * (1.0f - 1.0f / (float)denominator));
        }
        
        /// <summary>
        /// A maxTextureSize of 0 or less returns immediately, leaving width, height and mipCount
        /// untouched. Otherwise the longer side is clamped and the shorter side is scaled by the
        /// same ratio and rounded up. mipCount is always recomputed, even when nothing was clamped.
        /// For example, 4096×1024 with a max of 2048 becomes 2048×512 with 12 mips.
        /// </summary>
        public static void ComputeClampTexture(int maxTextureSize, ref int width, ref int height, ref int mipCount)
        {
            if (maxTextureSize <= 0)
                return;

            if (width == height)
            {
                width  = Mathf.Min(width, maxTextureSize);
                height = Mathf.Min(height, maxTextureSize);
            }
            else if (width > height)
            {
                float ratio = (float)height / (float)width;
                width = Mathf.Min(width, maxTextureSize);
                height = Mathf.CeilToInt(width * ratio);
            }
            else
            {
                float ratio = (float)width / (float)height;
                height = Mathf.Min(height, maxTextureSize);
                width  = Mathf.CeilToInt(height * ratio);
            }

            mipCount = TextureHelper.GetTextureMipmapsCount(width, height);
        }

        public static uint ComputeMipOffset(Texture sourceTexture, Texture2DArray destinationTexture)
        {
            return ComputeMipOffset(sourceTexture.mipmapCount, destinationTexture);
        }
        
        /// <summary>
        /// The result is how many levels deeper in the destination source mip 0 lands. For example,
        /// a 256 source (9 mips) into a 1024 array (11 mips) gives 2, so source mip 0 is written to
        /// destination mip 2. A source with more mips than the destination gives 0.
        /// </summary>
        public static uint ComputeMipOffset(int srcMipCount, Texture2DArray destinationTexture)
        {
            // We set the dest texture mip offset to account for fewer source mips.
            int mipOffset = destinationTexture.mipmapCount - srcMipCount;
            return (uint)Mathf.Max(0, mipOffset);
        }
        
        /// <summary>
        /// Same as the overload below with no extra mip skip.
        /// </summary>
        public static bool UploadTextureToArray(CommandBuffer cmdBuffer, Texture sourceTexture, Texture2DArray destinationTexture, uint slice)
        {
            return UploadTextureToArray(cmdBuffer, sourceTexture, 0, destinationTexture, slice);
        }
        
        /// <summary>
        /// Records copy commands into cmdBuffer for each matching mip; nothing runs until the
        /// buffer is executed. Returns false, with nothing recorded, when the lined-up top mip
        /// sizes differ.
        /// </summary>
        public static bool UploadTextureToArray(CommandBuffer cmdBuffer, Texture sourceTexture, uint mipOffset, Texture2DArray destinationTexture, uint slice)
        {
            GraphicsFormat srcFormat = GetSupportedGraphicsFormat(sourceTexture.graphicsFormat);

            int srcMipCount = sourceTexture.mipmapCount;
            int destMipCount = destinationTexture.mipmapCount;
            
            // Positive when the destination has more mips, negative when the source has more. In
            // the negative case mipOffsetFromSource skips that many top source mips. Example: a
            // 1024 source (11 mips) into a 256 array (9 mips) gives -2 and 2, so source 1024 >> 2
            // = 256 is compared with destination 256 >> 0 = 256.
            int mipOffsetFromDestination = destMipCount - srcMipCount;
            int mipOffsetFromSource = Mathf.Max(0, -mipOffsetFromDestination);

            int w = sourceTexture.width >> mipOffsetFromSource;
            int h = sourceTexture.height >> mipOffsetFromSource;
            
            int destW = destinationTexture.width >> Mathf.Max(0, mipOffsetFromDestination);
            int destH = destinationTexture.height >> Mathf.Max(0, mipOffsetFromDestination);
            if (w != destW || h != destH)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(Identifier,
                    $"Incorrect Size for texture. Source {sourceTexture}: ({w},{h}). Dest : ({destW},{destH})");
                return false;
            }
            
            // The extra mipOffset skips further leading source mips; the destination levels they
            // would fill are left as they are. In the example above, mipOffset 1 copies source
            // mips 3..10 into destination mips 1..8.
            mipOffsetFromSource += (int)mipOffset;

            // i is the source mip index and i + mipOffsetFromDestination is the destination mip
            // index. The upper bound is set so the last source mip maps to the last destination
            // mip, as in source 2..10 → destination 0..8 in the example above.
            for (int i = mipOffsetFromSource; i < destMipCount - mipOffsetFromDestination; i++)
            {
                int iForDest = i;          // Mip level read from the source texture.
                int iForSource = i + mipOffsetFromDestination;          // Mip level written in the destination texture.
                
                // Reached only when the device cannot sample the source format and
                // GetSupportedGraphicsFormat picked a different one. Since CopyTexture does not
                // convert formats, each mip is first blitted into a temporary target of that mip's
                // size in the fallback format.
                if (srcFormat != sourceTexture.graphicsFormat)
                {
                    RenderTargetIdentifier srcMip = new RenderTargetIdentifier(sourceTexture, iForDest);
                    RenderTextureDescriptor desc = new RenderTextureDescriptor(sourceTexture.width >> iForDest, sourceTexture.height >> iForDest, srcFormat, 0);
                    // The temporary target is allocated and released once per mip under the same
                    // property ID. Because these are recorded commands, they run in the recorded
                    // order: allocate, blit, copy, release.
                    RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.BlitTextureProperty, desc, false);
                    RenderTargetIdentifier tempMip = new RenderTargetIdentifier(Uniforms.BlitTextureProperty);
                    cmdBuffer.Blit(srcMip, tempMip);
                    
                    // Copies element 0, mip 0 of the temporary target, since the temporary target
                    // holds only the converted mip.
                    cmdBuffer.CopyTexture(tempMip, 0, 0, destinationTexture, (int)slice, iForSource);
                    RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.BlitTextureProperty);
                }
                else
                {
                    // Direct GPU copy. It relies on the destination array's format being one
                    // CopyTexture accepts from the source format.
                    cmdBuffer.CopyTexture(sourceTexture, 0, iForDest, destinationTexture, (int)slice, iForSource);
                }
            }

            return true;
        }
        
        /// <summary>
        /// Copies a CPU byte buffer into one slice of the array. The buffer must hold the mips back
        /// to back, mip 0 first, each taking ComputeMipmapSize(width &gt;&gt; i, height &gt;&gt; i,
        /// format) bytes. Only the texture's CPU-side pixel data is written, and Apply is not
        /// called here.
        /// </summary>
        public static unsafe void UploadTextureDataToArray(byte* sourceBuffer, int width, int height, int mipmapCount, GraphicsFormat format, Texture2DArray destinationTexture, uint slice)
        {
            GraphicsFormat dstFormat = GetSupportedGraphicsFormat(format);

            int srcMipCount = mipmapCount;
            int destMipCount = destinationTexture.mipmapCount;
            
            int mipOffsetFromDestination = destMipCount - srcMipCount;
            int mipOffsetFromSource = Mathf.Max(0, -mipOffsetFromDestination);

            int w = width >> mipOffsetFromSource;
            int h = height >> mipOffsetFromSource;
            
            int destW = destinationTexture.width >> Mathf.Max(0, mipOffsetFromDestination);
            int destH = destinationTexture.height >> Mathf.Max(0, mipOffsetFromDestination);
            if (w != destW || h != destH)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(Identifier,
                    $"Incorrect Size for texture. Source : ({w},{h}). Dest : ({destW},{destH})");
                return;
            }
            
            // Find sourceBuffer offset for first mip.
            uint offset = 0;
            // Adds up the byte sizes of the skipped leading source mips, so the copy starts at the
            // first source mip that is used.
            for (int i = 0; i < mipOffsetFromSource; ++i)
                offset += GraphicsFormatUtility.ComputeMipmapSize(width >> i, height >> i, format);
            
            for (int i = mipOffsetFromSource; i < destMipCount - mipOffsetFromDestination; i++)
            {
                int iForDest = i;          // Mip level read from the source buffer.
                int iForSource = i + mipOffsetFromDestination;          // Mip level written in the destination texture.
                
                // dstFormat is the same for every mip, so either all lined-up mips are copied or
                // none are. When a fallback format was chosen, nothing is written, and the only
                // report is the warning or error logged by GetSupportedGraphicsFormat.
                if (dstFormat == format)
                {
                    var data = destinationTexture.GetPixelData<byte>(iForSource, (int)slice);
                    var ptr = NativeArrayUnsafeUtility.GetUnsafePtr(data);
                    // Copies data.Length bytes, the destination mip's size. The source buffer must
                    // therefore hold at least that many bytes past offset, with the same layout as
                    // the destination's format.
                    UnsafeUtility.MemCpy(ptr, sourceBuffer + offset, data.Length);
                    
                    offset += GraphicsFormatUtility.ComputeMipmapSize(width >> iForDest, height >> iForDest, format);
                }
            }
        }

        /// <summary>
        /// Same mip-alignment, size-check and offset logic as UploadTextureDataToArray, but it
        /// writes the mips of a single Texture2D instead of an array slice.
        /// </summary>
        public static unsafe void UploadTextureData(byte* sourceBuffer, int width, int height, int mipmapCount, GraphicsFormat format, Texture2D destinationTexture)
        {
            GraphicsFormat dstFormat = GetSupportedGraphicsFormat(format);

            int srcMipCount = mipmapCount;
            int destMipCount = destinationTexture.mipmapCount;
            
            int mipOffsetFromDestination = destMipCount - srcMipCount;
            int mipOffsetFromSource = Mathf.Max(0, -mipOffsetFromDestination);

            int w = width >> mipOffsetFromSource;
            int h = height >> mipOffsetFromSource;
            
            int destW = destinationTexture.width >> Mathf.Max(0, mipOffsetFromDestination);
            int destH = destinationTexture.height >> Mathf.Max(0, mipOffsetFromDestination);
            if (w != destW || h != destH)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(Identifier,
                    $"Incorrect Size for texture. Source : ({w},{h}). Dest : ({destW},{destH})");
                return;
            }

            // Find sourceBuffer offset for first mip.
            uint offset = 0;
            for (int i = 0; i < mipOffsetFromSource; ++i)
                offset += GraphicsFormatUtility.ComputeMipmapSize(width >> i, height >> i, format);
            
            for (int i = mipOffsetFromSource; i < destMipCount - mipOffsetFromDestination; i++)
            {
                int iForDest = i;          // Mip level read from the source buffer.
                int iForSource = i + mipOffsetFromDestination;          // Mip level written in the destination texture.
                
                if (dstFormat == format)
                {
                    var data = destinationTexture.GetPixelData<byte>(iForSource);
                    var ptr = NativeArrayUnsafeUtility.GetUnsafePtr(data);
                    UnsafeUtility.MemCpy(ptr, sourceBuffer + offset, data.Length);
                    
                    offset += GraphicsFormatUtility.ComputeMipmapSize(width >> iForDest, height >> iForDest, format);
                }
            }
        }
        
        /// <summary>
        /// Reads one mip of a render texture back to the CPU synchronously through ReadPixels on
        /// the active render target. destTexture is reused when its size and format match and is
        /// replaced otherwise, so the caller's reference may change. The returned array is the
        /// pixel data of destTexture and is only valid while that texture is alive and unchanged.
        /// </summary>
        public static NativeArray<T> ReadbackTexture2D_Slow<T>(RenderTexture sourceTexture, ref Texture2D destTexture, int mip, TextureFormat destFormat) where T: unmanaged
        {
            RenderTexture oldRT = RenderTexture.active;
            UnityEngine.Graphics.SetRenderTarget(sourceTexture, mip);
            
            uint width = (uint)(sourceTexture.width >> mip);
            uint height = (uint)(sourceTexture.height >> mip);

            // Create dest if needed
            if (destTexture == null || destTexture.width != width || destTexture.height != height || destTexture.format != destFormat)
            {
                // The replacement has no mip chain, so pixel data index 0 is the whole readback.
                destTexture = new Texture2D((int)width, (int)height, destFormat, false);
                destTexture.name = "destTexture";
            }
            
            // Readback
            destTexture.ReadPixels(new Rect(0, 0, destTexture.width, destTexture.height), 0, 0);

            // Restores the render target that was active before, so callers see no change to
            // RenderTexture.active.
            RenderTexture.active = oldRT;
            
            return destTexture.GetPixelData<T>(0);
        }
        
        /// <summary>
        /// mip is clamped to the last existing level. The source is blitted into a temporary
        /// single-mip render texture of that mip's size, using destFormat (the sRGB variant when
        /// srgb is true), and then read back through the overload above at mip 0.
        /// </summary>
        public static NativeArray<T> ReadbackTexture2D_Slow<T>(Texture2D sourceTexture, ref Texture2D destTexture, int mip, TextureFormat destFormat, bool srgb = false) where T: unmanaged
        {
            mip = math.min(mip, sourceTexture.mipmapCount - 1);
            
            uint width = (uint)(sourceTexture.width >> mip);
            uint height = (uint)(sourceTexture.height >> mip);

            // Create textures
            var format = GraphicsFormatUtility.GetGraphicsFormat(destFormat, srgb);
            
            var renderTexture = RenderTexture.GetTemporary(new RenderTextureDescriptor((int)width, (int)height)
            {
                dimension = TextureDimension.Tex2D,
                graphicsFormat = format,
                mipCount = 1,
                volumeDepth = 1,
                useMipMap = false
            });

            UnityEngine.Graphics.Blit(sourceTexture, renderTexture);
            
            var result = ReadbackTexture2D_Slow<T>(renderTexture, ref destTexture, 0, destFormat);
                        
            // Release
            RenderTexture.ReleaseTemporary(renderTexture);

            return result;
        }

        /// <summary>
        /// Returns the input if the device can sample it. Otherwise it maps the listed compressed
        /// UNorm formats to the uncompressed 8-bit format with the matching channel count, for
        /// example BC5 → R8G8_UNorm. Any other unsupported format, sRGB variants included, returns
        /// GraphicsFormat.None after logging an error.
        /// </summary>
        public static GraphicsFormat GetSupportedGraphicsFormat(GraphicsFormat inputFormat)
        {
            const GraphicsFormatUsage FORMAT_USAGE = GraphicsFormatUsage.Sample;

            if (SystemInfo.IsFormatSupported(inputFormat, FORMAT_USAGE))
                return inputFormat;
            
            GraphicsFormat suitableFormat = GraphicsFormat.None;

            switch (inputFormat)
            {
                case GraphicsFormat.RGBA_ASTC4X4_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.RGBA_ASTC6X6_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.RGBA_ASTC8X8_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.RGBA_ASTC10X10_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.RGBA_ASTC12X12_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.RGBA_BC7_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.R_BC4_UNorm:
                    suitableFormat = GraphicsFormat.R8_UNorm;
                    break;
                case GraphicsFormat.RG_BC5_UNorm:
                    suitableFormat = GraphicsFormat.R8G8_UNorm;
                    break;
                case GraphicsFormat.RGBA_DXT1_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.RGBA_DXT3_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
                case GraphicsFormat.RGBA_DXT5_UNorm:
                    suitableFormat = GraphicsFormat.R8G8B8A8_UNorm;
                    break;
            }

            if (suitableFormat == GraphicsFormat.None)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(Identifier,
                    $"Trying to use unsupported format '{inputFormat}' but no fallback was found.");
            }
            else
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>(Identifier,
                    $"Trying to use unsupported format '{inputFormat}' on non editor platform. This is probably a mistake an should be adressed. Using '{suitableFormat}' as a fallback.");
            }
            
            return suitableFormat;
        }

        /// <summary>
        /// Returns the reference as DisposeRenderTexture left it.
        /// </summary>
        public static RenderTexture ReleaseTexture(ref RenderTexture texture)
        {
            GraphicsHelper.DisposeRenderTexture(ref texture);
            return texture;
        }
        
        /// <summary>
        /// The texture is rebuilt only when it is null or its width or height differs; other
        /// descriptor changes, such as format, do not trigger a rebuild. On a rebuild the old
        /// texture's hideFlags override the parameter. Random write is forced on before Create,
        /// whatever the descriptor says.
        /// </summary>
        public static RenderTexture UpdateTexture(ref RenderTexture texture, RenderTextureDescriptor textureDesc, HideFlags hideFlags = HideFlags.HideAndDontSave)
        {
            if (texture == null || texture.width != textureDesc.width || texture.height != textureDesc.height)
            {
                if (texture != null)
                {
                    hideFlags = texture.hideFlags;

                    GraphicsHelper.DisposeRenderTexture(ref texture);
                }

                texture          = new RenderTexture(textureDesc);
                texture.name     = "TextureHelperRT";
                texture.enableRandomWrite = true;
                texture.hideFlags = hideFlags;
                texture.Create();
            }

            return texture;
        }

        /// <summary>
        /// Blits the texture into a 1×1 linear temporary render texture and reads that texel back.
        /// The active render target is swapped only around ReadPixels and then restored. The
        /// temporary Texture2D is destroyed and the render texture released before returning.
        /// </summary>
        public static Color GetTextureAverageColor(Texture2D tex)
        {
            RenderTexture currentRT = RenderTexture.GetTemporary(1, 1, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Linear);
            UnityEngine.Graphics.Blit(tex, currentRT);
            
            RenderTexture readTexture = RenderTexture.active;
            RenderTexture.active = currentRT;
            
            Texture2D dest = new Texture2D(1, 1);
            dest.name = "tmpTex";
            dest.ReadPixels(new Rect(0, 0, currentRT.width, currentRT.height), 0, 0);

            RenderTexture.active = readTexture;

            Color result = dest.GetPixel(0, 0);

            GameObject.Destroy(dest);
            
            RenderTexture.ReleaseTemporary(currentRT);

            return result;
        }

        /// <summary>
        /// Extension on int. The mip count follows the larger side, so 1024×256 gives 11.
        /// </summary>
        public static int GetTextureMipmapsCount(this int width, int height)
        {
            return GetTextureMipmapsCount(Mathf.Max(width, height));
        }

        /// <summary>
        /// 1 + floor(log2(size)): 1024 gives 11, 1000 gives 10, and 1 gives 1.
        /// </summary>
        public static int GetTextureMipmapsCount(int size)
        {
            return 1 + Mathf.FloorToInt(Mathf.Log(size, 2));
        }
        
        /// <summary>
        /// With requireReadWrite, it asks the device for a format that supports LoadStore access;
        /// otherwise the non-sRGB conversion of the input passes through unchecked. If no format is
        /// found, it returns false with compatibleTextureFormat set to the input. A substitute is
        /// reported with a warning but still returns true.
        /// </summary>
        public static bool GetValidatedTextureFormat(RenderTextureFormat format, bool requireReadWrite, out RenderTextureFormat compatibleTextureFormat, out GraphicsFormat compatibleGraphicsFormat)
        {
            var graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(format, false);

            compatibleGraphicsFormat = requireReadWrite ? SystemInfo.GetCompatibleFormat(graphicsFormat, GraphicsFormatUsage.LoadStore) : graphicsFormat;

            if (compatibleGraphicsFormat == GraphicsFormat.None)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("GraphicsHelpers", "GetValidatedTextureFormat: cannot find a replacement for " + format);
                compatibleTextureFormat = format;
                return false;
            }

            compatibleTextureFormat = GraphicsFormatUtility.GetRenderTextureFormat(compatibleGraphicsFormat);

            if (compatibleTextureFormat != format)
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>("GraphicsHelpers", $"GetValidatedTextureFormat: will use {compatibleTextureFormat} instead of {format}");
            }

            return true;
        }

        /// <summary>
        /// Produces (1/width, 1/height, width, height). For example, 1024×512 gives (0.0009765625,
        /// 0.001953125, 1024, 512). A zero size gives infinity through float division rather than
        /// an exception.
        /// </summary>
        public static Vector4 GetTextureTexelSize(int width, int height)
        {
            return new Vector4(
                1.0f / width,
                1.0f / height,
                width, height);
        }

        public static Vector4 GetTextureTexelSize(this Vector2Int size)
        {
            return GetTextureTexelSize(size.x, size.y);
        }

        public static Vector4 GetTextureTexelSize(RenderTextureData renderTextureData)
        {
            return GetTextureTexelSize(renderTextureData.Descriptor.width, renderTextureData.Descriptor.height);
        }
        
        public static Vector4 GetTextureTexelSize(Texture texture)
        {
            return GetTextureTexelSize(texture.width, texture.height);
        }

        public static Vector4 GetTextureTexelSize(RenderTextureDescriptor renderTextureDescriptor)
        {
            return GetTextureTexelSize(renderTextureDescriptor.width, renderTextureDescriptor.height);
        }
        
        /// <summary>
        /// Rounds each axis down on its own, so 1000×600 becomes 512×512.
        /// </summary>
        public static Vector2Int ComputePreviousPowerOfTwo(int width, int height)
        {
            width  = ComputePreviousPowerOfTwo(width);
            height = ComputePreviousPowerOfTwo(height);
            return new Vector2Int(width, height);
        }
        
        public static Vector2Int ComputePreviousPowerOfTwo(RenderTextureDescriptor descriptor)
        {
            return ComputePreviousPowerOfTwo(descriptor.width, descriptor.height);
        }

        /// <summary>
        /// Truncates the float log2, so 1000 (log2 ≈ 9.97) gives 512, while 1024 stays 1024. Inputs
        /// are expected to be at least 1.
        /// </summary>
        public static int ComputePreviousPowerOfTwo(int size)
        {
            return (1 << (int)math.log2((float)size));
        }

        /// <summary>
        /// The shift amount simplifies to 32 - lzcnt(size - 1), the bit length of size - 1. For
        /// example, 1000 → 999 has 22 leading zeros → 1 &lt;&lt; 10 = 1024; 1024 → 1023 also gives
        /// 1024; 1 → lzcnt(0) = 32 → 1.
        /// </summary>
        public static int ComputeNextPowerOfTwo(int size)
        {
            return (1 << ((sizeof(int) << 3) - 1 - math.lzcnt(size - 1) + 1));
        }
        
        /// <summary>
        /// Each side is floored at 1, so a rectangular texture keeps adding levels down to 1×1. For
        /// example, 8×4 has 4 mips: 32 + 8 + 2 + 1 = 43.
        /// </summary>
        public static int GetTextureTotalNumberOfTexels(int width, int height)
        {
            int numTexels = 0;
            
            int mipCount = TextureHelper.GetTextureMipmapsCount(width, height);
            for (int i = 0; i < mipCount; i++)
                numTexels += Math.Max(1, width >> i) * Math.Max(1, height >> i);

            return numTexels;
        }
        
        /// <summary>
        /// Removes 0.01, clamps at 0, and rescales, so raw roughness 1.0 gives 0.99 × 1.010101 ≈
        /// 1.0 → level 7, and 0.5 gives about 0.495 → 3.46. Values at or below 0.01 give level 0,
        /// and values above 1 go past 7 because there is no upper clamp.
        /// </summary>
        public static float RoughnessToSpecularIBLMipLevel(float rawRoughness)
        {
            float roughness = Mathf.Max(0.0f, rawRoughness - 0.01f) * 1.010101f;
            return roughness * 7.0f;
        }
    }
}
