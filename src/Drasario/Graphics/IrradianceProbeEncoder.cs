/*
 * Turns baked second-order spherical harmonics probes into GPU-friendly data, either a flat byte
 * buffer or one 3D texture per description. ComputeFormat reads the settings and picks a texture
 * format and a byte format for the L0 band and for the L1/L2 bands. GetEncodeDescriptions turns
 * those formats into descriptions that say which SH coefficient of which color channel goes into
 * each of the four texel channels. GetRemapData and Remap apply a DC-scale remap to the bake data
 * for the packed types only. EncodeToBytes and EncodeToTexture3D then pass every probe through
 * per-channel converters, which write 1.0 for any channel left unassigned.
 */
using System;
using Drasario.Common;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class IrradianceProbeEncoder
    {
        // Enums

        [Flags]
        public enum CompressionFlags
        {
            None = 0,

            L0 = 1,

            L1L2 = 2,
        }

        /// <summary>
        /// None of the branches in GetEncodeDescriptions or ComputeFormat match L0, so it yields a
        /// null description array and a default L1/L2 format. Raw gives each coefficient its own
        /// output, and the two packed types share seven outputs.
        /// </summary>
        public enum EncodingType
        {
            Raw,

            PackedHDRP,

            PackedActivision2020,

            L0,
        }

        // The encoding types by the band order they store (L0: the L0 band alone).
        public static class Type
        {
            public const EncodingType L0 = EncodingType.L0;
        }

        // Classes
        public struct IrradianceProbeChannel
        {
            /// <summary>
            /// Picks one value of a probe: coefficient coeff of color channel rgb. A Count in
            /// either field marks the channel as unused, and the converters then write 1.0 for it.
            /// </summary>
            public SHChannel rgb;
            public SHCoefficient coeff;

            public IrradianceProbeChannel(SHChannel rgb, SHCoefficient coeff)
            {
                this.rgb = rgb;
                this.coeff = coeff;
            }

            public override string ToString() => $"{coeff}_{rgb}";
        }

        /// <summary>
        /// Maps one texel's red, green, blue and alpha outputs to their source SH values, so a
        /// single texel can mix several coefficients of one color channel, as the packed
        /// descriptions do.
        /// </summary>
        public struct IrradianceProbeColor
        {
            public IrradianceProbeChannel red;
            public IrradianceProbeChannel green;
            public IrradianceProbeChannel blue;
            public IrradianceProbeChannel alpha;

            public IrradianceProbeColor(IrradianceProbeChannel r, IrradianceProbeChannel g, IrradianceProbeChannel b, IrradianceProbeChannel a)
            {
                red = r;
                green = g;
                blue = b;
                alpha = a;
            }

            public override string ToString() => $"( r : {red}, g : {green}, b : {blue}, a : {alpha} )";
        }

        /// <summary>
        /// Pairs the storage format of one output (texture format plus byte layout) with its
        /// channel mapping. Each description becomes one texture in EncodeToTexture3D, or one
        /// element per probe in EncodeToBytes.
        /// </summary>
        public struct IrradianceProbeEncodeDescription
        {
            public IrradianceProbeFormat format;
            public IrradianceProbeColor color;

            public IrradianceProbeEncodeDescription(IrradianceProbeFormat format, IrradianceProbeColor color)
            {
                this.format = format;
                this.color = color;
            }

            public override string ToString() => $"[ texture format {format.texture}, color {color} ]";
        }

        /// <summary>
        /// Holds raw half-precision bit patterns from Mathf.FloatToHalf, laid out r, g, b, a in 8
        /// bytes to match RGBAHalf texel data. EncodeToBytes copies only the first 6 bytes for
        /// Half3.
        /// </summary>
        public struct ColorRGBAHalf
        {
            public ushort r;
            public ushort g;
            public ushort b;
            public ushort a;
        }

        /// <summary>
        /// Inputs read by ComputeFormat, GetEncodeDescriptions and GetRemapData.
        /// </summary>
        [Serializable]
        public struct Settings
        {
            public bool useTexture;
            public EncodingType type;
            /// <summary>
            /// In ComputeFormat each flag only swaps its band's texture format for a
            /// block-compressed one; the byte layout used by EncodeToBytes stays the same.
            /// </summary>
            public CompressionFlags compressionFlags;
            // If you set format = Format.R16G16B16A16_SFloat, it is necessary to halfing data,
            // because default format is Format.R32G32B32A32_SFloat;
            public bool useHalfForUncompressedHDRFormat;
        }

        /// <summary>
        /// Reusable pixel buffers for EncodeToTexture3D, one per texture format, so several
        /// descriptions with the same format share one array instead of each allocating its own.
        /// </summary>
        private struct TemporaryArray
        {
            public Color32[]     colorRGBA32;
            public Color[]       colorRGBAFloat;
            public ColorRGBAHalf[]    colorRGBAHalf;
            public byte[]              colorCompressedOneBytePerPixel;

            /// <summary>
            /// Allocates lazily. The first call for a format fixes the array length at count, and
            /// later calls leave it unchanged whatever count they pass, so every caller must pass
            /// the same count. BC6H and BC7 share one byte buffer, and any other format allocates
            /// nothing.
            /// </summary>
            public void AddFormat(TextureFormat format, int count)
            {
                switch (format)
                {
                    case TextureFormat.RGBA32:
                    {
                        if (colorRGBA32 == null)
                        {
                            colorRGBA32 = new Color32[count];
                        }

                        break;
                    }

                    case TextureFormat.RGBAFloat:
                    {
                        if (colorRGBAFloat == null)
                        {
                            colorRGBAFloat = new Color[count];
                        }

                        break;
                    }

                    case TextureFormat.RGBAHalf:
                    {
                        if (colorRGBAHalf == null)
                        {
                            colorRGBAHalf = new ColorRGBAHalf[count];
                        }

                        break;
                    }

                    case TextureFormat.BC6H:
                    {
                        if (colorCompressedOneBytePerPixel == null)
                        {
                            colorCompressedOneBytePerPixel = new byte[count];
                        }

                        break;
                    }

                    case TextureFormat.BC7:
                    {
                        if (colorCompressedOneBytePerPixel == null)
                        {
                            colorCompressedOneBytePerPixel = new byte[count];
                        }

                        break;
                    }
                }


            }

            /// <summary>
            /// Drops the references so the arrays can be collected; a later AddFormat allocates
            /// fresh ones.
            /// </summary>
            public void Dispose()
            {
                colorRGBA32                    = null;
                colorRGBAFloat                 = null;
                colorRGBAHalf                  = null;
                colorCompressedOneBytePerPixel = null;
            }
        }

        /// <summary>
        /// Clamps to ±65504, the largest finite half value, before converting, so out-of-range
        /// coefficients saturate instead of becoming infinity; for example, 70000 is stored as
        /// 65504. Unused channels become half 1.0.
        /// </summary>
        private static ushort ConvertToFloat16( SphericalHarmonicsL2 sh, IrradianceProbeChannel channel)
        {
            if (IsChannelValid(channel))
            {
                var value = Mathf.Clamp(sh[(int)channel.rgb, (int)channel.coeff], -65504f, 65504f);
                return UnityEngine.Mathf.FloatToHalf(value);
            }

            return Mathf.FloatToHalf(1.0f);
        }

        /// <summary>
        /// Returns the coefficient unchanged, or 1.0 when the channel is marked unused with Count;
        /// this is how the alpha of RGB-only descriptions gets filled.
        /// </summary>
        private static float ConvertToFloat(SphericalHarmonicsL2 sh, IrradianceProbeChannel channel)
        {
            if (IsChannelValid(channel))
            {
                return sh[(int)channel.rgb, (int)channel.coeff];
            }

            return 1.0f;
        }

        /// <summary>
        /// Builds a float Color and relies on Unity's implicit Color-to-Color32 conversion, which
        /// clamps each value to 0..1 before scaling it to a byte. A coefficient of -0.2 becomes 0
        /// and 1.7 becomes 255, which is why EncodeToTexture3D rejects negative data for RGBA32.
        /// </summary>
        private static Color32 ConvertToColor32(SphericalHarmonicsL2 sh, IrradianceProbeColor color)
        {
            var r = ConvertToFloat(sh, color.red);
            var g = ConvertToFloat(sh, color.green);
            var b = ConvertToFloat(sh, color.blue);
            var a = ConvertToFloat(sh, color.alpha);

            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Uses the same channel mapping as ConvertToColor but stores half bits, so values beyond
        /// the half range saturate.
        /// </summary>
        private static ColorRGBAHalf ConvertToRGBAHalf(SphericalHarmonicsL2 sh, IrradianceProbeColor color)
        {
            var r = ConvertToFloat16(sh, color.red);
            var g = ConvertToFloat16(sh, color.green);
            var b = ConvertToFloat16(sh, color.blue);
            var a = ConvertToFloat16(sh, color.alpha);

            return new ColorRGBAHalf { r = r, g = g, b = b, a = a };
        }
        
        private static Color ConvertToColor(SphericalHarmonicsL2 sh, IrradianceProbeColor color)
        {
            var r = ConvertToFloat(sh, color.red);
            var g = ConvertToFloat(sh, color.green);
            var b = ConvertToFloat(sh, color.blue);
            var a = ConvertToFloat(sh, color.alpha);

            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Treats dest as a linear copy of shs, index for index, so dest must be at least as long
        /// as shs.
        /// </summary>
        private static void ConvertToRGBAHalf(ColorRGBAHalf[] dest, SphericalHarmonicsL2[] shs, IrradianceProbeColor color)
        {
            for (int i = 0; i < shs.Length; ++i)
            {
                var sh = shs[i];
                dest[i] = ConvertToRGBAHalf(sh, color);
            }
        }

        /// <summary>
        /// Copies one z slice of a probe grid stored x-fastest, then y, then z, into a 2D buffer of
        /// resolution.x × resolution.y elements.
        /// </summary>
        private static void ConvertToRGBAHalf(ColorRGBAHalf[] dest, SphericalHarmonicsL2[] shs, IrradianceProbeColor color, Vector3Int resolution, int slice)
        {
            for (int y = 0; y < resolution.y; ++y)
            {
                for (int x = 0; x < resolution.x; ++x)
                {
                    // With resolution (4, 4, 2), slice 1, x 2 and y 3: index = 2 + 12 + 16 = 30 in
                    // shs, and destIndex = 2 + 12 = 14 in dest.
                    var index = x + y * resolution.x + (slice * (resolution.x * resolution.y));
                    var sh    = shs[index];

                    var destIndex = x + y * resolution.x;
                    dest[destIndex] = ConvertToRGBAHalf(sh, color);
                }
            }
        }

        /// <summary>
        /// Linear, index-for-index float version; dest must be at least as long as shs.
        /// </summary>
        private static void ConvertToColor(Color[] dest, SphericalHarmonicsL2[] shs, IrradianceProbeColor color)
        {
            for (int i = 0; i < shs.Length; ++i)
            {
                var sh = shs[i];
                dest[i] = ConvertToColor(sh, color);
            }
        }

        /// <summary>
        /// Same slice layout as the RGBAHalf overload, producing full-float Color values.
        /// </summary>
        private static void ConvertToColor(Color[] dest, SphericalHarmonicsL2[] shs, IrradianceProbeColor color, Vector3Int resolution, int slice)
        {
            for (int y = 0; y < resolution.y; ++y)
            {
                for (int x = 0; x < resolution.x; ++x)
                {
                    var index = x + y * resolution.x + (slice * (resolution.x * resolution.y));
                    var sh    = shs[index];

                    var destIndex = x + y * resolution.x;
                    dest[destIndex] = ConvertToColor(sh, color);
                }
            }
        }

        /// <summary>
        /// Linear 8-bit version; each value passes through the clamping Color32 conversion.
        /// </summary>
        private static void ConvertToColor32(Color32[] dest, SphericalHarmonicsL2[] shs, IrradianceProbeColor color)
        {
            for (int i = 0; i < shs.Length; ++i)
            {
                var sh = shs[i];
                dest[i] = ConvertToColor32(sh, color);
            }
        }
        /// <summary>
        /// Same slice layout as the RGBAHalf overload, producing clamped 8-bit Color32 values.
        /// </summary>
        private static void ConvertToColor32(Color32[] dest, SphericalHarmonicsL2[] shs, IrradianceProbeColor color, Vector3Int resolution, int slice)
        {
            for (int y = 0; y < resolution.y; ++y)
            {
                for (int x = 0; x < resolution.x; ++x)
                {
                    var index = x + y * resolution.x + (slice * (resolution.x * resolution.y));
                    var sh    = shs[index];

                    var destIndex = x + y * resolution.x;
                    dest[destIndex] = ConvertToColor32(sh, color);
                }
            }
        }

        /// <summary>
        /// Compresses the grid one z slice at a time. Each slice is converted into tempData,
        /// uploaded to a temporary 2D RGBAHalf texture, compressed to BC6H on the GPU and read back
        /// into compressedData. tempData must hold resolution.x × resolution.y entries, and
        /// compressedData must hold resolution.x × resolution.y × resolution.z bytes.
        /// </summary>
        private static void ConvertToBC6H(BCnCompresser compresser, CommandBuffer cmdBuffer, byte[] compressedData, uint compressedBlockCount, SphericalHarmonicsL2[] shs, IrradianceProbeColor color, Vector3Int resolution, ColorRGBAHalf[] tempData)
        {
            // One 2D texture is reused for every slice and destroyed once, after the loop.
            var exportTexture = new Texture2D(resolution.x, resolution.y, TextureFormat.RGBAHalf, false) { name = "IrradianceProbeEncoded" };

            unsafe
            {
                fixed (ColorRGBAHalf* pixels = tempData)
                fixed (byte*       array = compressedData)
                {
                    int offset = 0;
                    for (int slice = 0; slice < resolution.z; ++slice)
                    {
                        // Convert to rgba-half
                        ConvertToRGBAHalf(tempData, shs, color, resolution, slice);

                        // Set data to texture
                        exportTexture.SetPixelData(tempData, 0);
                        // Apply uploads the pixel data to the GPU, so the compression pass reads
                        // this slice rather than the previous one.
                        exportTexture.Apply();

                        // Compress GPU
                        compresser.GPUCompressCore(cmdBuffer, exportTexture, BCnCompresser.CompressionFormat.BC6H_UF16, compressedBlockCount, 1, resolution.x);
                        // Executing and then clearing right away runs the compression before the
                        // readback and keeps one slice's commands from being replayed with the
                        // next.
                        UnityEngine.Graphics.ExecuteCommandBuffer(cmdBuffer);
                        cmdBuffer.Clear();

                        // Read data from compresser's buffer
                        compresser.FinalOutputBuffer.GetData(compressedData, offset, 0, resolution.x * resolution.y);

                        // Each slice owns resolution.x × resolution.y bytes of output; a 4×4×2
                        // grid writes slice 0 at byte 0 and slice 1 at byte 16.
                        offset += (resolution.x * resolution.y);
                    }
                }
            }

            UnityEngine.Object.DestroyImmediate(exportTexture);
        }

        /// <summary>
        /// Same slice-by-slice path as ConvertToBC6H, but with 8-bit RGBA32 input and BC7 output,
        /// so values outside 0..1 are clamped by the Color32 conversion.
        /// </summary>
        private static void ConvertToBC7(BCnCompresser compresser, CommandBuffer cmdBuffer, byte[] compressedData, uint compressedBlockCount, SphericalHarmonicsL2[] shs, IrradianceProbeColor color, Vector3Int resolution, Color32[] tempData)
        {
            var exportTexture = new Texture2D(resolution.x, resolution.y, TextureFormat.RGBA32, false) { name = "IrradianceProbeEncoded" };

            unsafe
            {
                fixed (Color32* pixels = tempData)
                fixed (byte*       array = compressedData)
                {
                    int offset = 0;
                    for (int slice = 0; slice < resolution.z; ++slice)
                    {
                        // Convert to rgba32
                        ConvertToColor32(tempData, shs, color, resolution, slice);

                        // Set data to texture
                        exportTexture.SetPixelData(tempData, 0);
                        exportTexture.Apply();

                        // Compress GPU
                        compresser.GPUCompressCore(cmdBuffer, exportTexture, BCnCompresser.CompressionFormat.BC7_UNORM, compressedBlockCount, 1, resolution.x);
                        UnityEngine.Graphics.ExecuteCommandBuffer(cmdBuffer);
                        cmdBuffer.Clear();

                        // Read data from compresser's buffer
                        compresser.FinalOutputBuffer.GetData(compressedData, offset, 0, resolution.x * resolution.y);

                        offset += (resolution.x * resolution.y);
                    }
                }
            }

            UnityEngine.Object.DestroyImmediate(exportTexture);
        }

        /// <summary>
        /// Starts from RemapType.None and switches to a DC-scale remap only for the two packed
        /// types; the flag passed to Create is true only for PackedHDRP.
        /// </summary>
        public static IrradianceProbeRemap.SHRemapData GetRemapData(in Settings settings)
        {
            var remapData = new IrradianceProbeRemap.SHRemapData();

            remapData.type = IrradianceProbeRemap.RemapType.None;

            if (settings.type == EncodingType.PackedActivision2020 || settings.type == EncodingType.PackedHDRP)
            {
                remapData.type    = IrradianceProbeRemap.RemapType.DCScale;
                remapData.dcScale = IrradianceProbeRemap.SHRemapDCScale.Create(settings.type == EncodingType.PackedHDRP);
            }

            return remapData;
        }

        /// <summary>
        /// Formats come from ComputeFormat, so the compression and half-precision settings are
        /// already folded in. Raw gives nine descriptions, the packed types seven, and any other
        /// type leaves the result null.
        /// </summary>
        public static IrradianceProbeEncodeDescription[] GetEncodeDescriptions(in Settings settings)
        {
            IrradianceProbeEncodeDescription[] desc = null;

            ComputeFormat(in settings, out var l0Format, out var l1l2Format);

            if (settings.type == EncodingType.Raw)
            {
                desc = GetDefaultTexturesDescription(l0Format, l1l2Format);
            }
            else if (settings.type == EncodingType.PackedActivision2020 || settings.type == EncodingType.PackedHDRP)
            {
                desc = GetPackedTexturesDescription(l0Format, l1l2Format);
            }

            return desc;
        }

        /// <summary>
        /// Applies only the DC-scale remap; RemapType.None leaves bakeData untouched.
        /// </summary>
        public static void Remap(ref IrradianceProbeBakeData bakeData, in IrradianceProbeRemap.SHRemapData remapData)
        {
            if (remapData.type == IrradianceProbeRemap.RemapType.DCScale)
            {
                IrradianceProbeRemap.ApplyRemapDCScale(ref bakeData, in remapData.dcScale);
            }
        }

        /// <summary>
        /// Writes probes one after another with a fixed stride: the byte sizes of all descriptions
        /// summed and rounded up to 4. For Raw with Float3 that is 9 × 12 = 108 bytes; with Half3
        /// it is 9 × 6 = 54, padded to 56. For a packed type with Half3 L0 it is 6 + 6 × 4 = 30,
        /// padded to 32.
        /// </summary>
        public static unsafe byte[] EncodeToBytes(IrradianceProbeEncodeDescription[] descs, SphericalHarmonicsL2[] shs)
        {
            uint byteSize = 0;
            for (var i = 0; i < descs.Length; ++i)
            {
                ref var desc = ref descs[i];
                byteSize += GetByteFormatSize(desc.format.bytes);
            }

            byteSize = Align(byteSize, 4);

            // The total size is stride × probe count, so an empty shs gives an empty array.
            var bytes = new byte[byteSize * shs.Length];
            fixed (byte* byteArray = bytes)
            {
                uint offset = 0;
                for (int probe = 0; probe < shs.Length; ++probe)
                {
                    ref var sh = ref shs[probe];

                    for (int i = 0; i < descs.Length; ++i)
                    {
                        ref var desc = ref descs[i];

                        var elementByteSize = GetByteFormatSize(desc.format.bytes);
                        // Each case copies only elementByteSize bytes from the front of the
                        // converted struct. Half3 keeps r, g, b of a ColorRGBAHalf, Float3 keeps
                        // r, g, b of a Color, and Uint takes all four bytes of a Color32.
                        switch (desc.format.bytes)
                        {
                            case ByteEncodeFormat.Uint:
                                {
                                    var data = ConvertToColor32(sh, desc.color);
                                    UnsafeUtility.MemCpy(byteArray + offset, &data, elementByteSize);
                                    break;
                                }

                            case ByteEncodeFormat.Half3:
                                {
                                    var data = ConvertToRGBAHalf(sh, desc.color);
                                    UnsafeUtility.MemCpy(byteArray + offset, &data, elementByteSize);
                                    break;
                                }

                            case ByteEncodeFormat.Half4:
                                {
                                    var data = ConvertToRGBAHalf(sh, desc.color);
                                    UnsafeUtility.MemCpy(byteArray + offset, &data, elementByteSize);
                                    break;
                                }

                            case ByteEncodeFormat.Float3:
                                {
                                    var data = ConvertToColor(sh, desc.color);
                                    UnsafeUtility.MemCpy(byteArray + offset, &data, elementByteSize);
                                    break;
                                }

                            case ByteEncodeFormat.Float4:
                                {
                                    var data = ConvertToColor(sh, desc.color);
                                    UnsafeUtility.MemCpy(byteArray + offset, &data, elementByteSize);
                                    break;
                                }
                        }

                        offset += elementByteSize;
                    }

                    // Padding after each probe brings offset back in line with the stride used to
                    // size the array; the padding bytes stay zero, as allocated.
                    offset = Align(offset, 4);
                }
            }

            return bytes;
        }

        /// <summary>
        /// Creates one Texture3D per description, in description order, each sized to the full grid
        /// and filled from shs. shs must hold exactly resolution.x × resolution.y × resolution.z
        /// probes in x-fastest order.
        /// </summary>
        public static Texture3D[] EncodeToTexture3D(IrradianceProbeEncodeDescription[] textureDescs, SphericalHarmonicsL2[] shs, Vector3Int resolution)
        {
            // resolution의 각 컴포넌트인 width, height, depth는 각각 4의 배수여야 함.
            var textures = new Texture3D[textureDescs.Length];

            // 압축 텍스처 포맷일 경우에만 준비
            BCnCompresser compresser = null;
            CommandBuffer cmdBuffer  = null;
            uint          blockCount = 0;
            // The GPU compressor and command buffer are created once, at the first
            // block-compressed description, and shared by all later ones. blockCount is computed
            // from the x and y resolution only, which is one slice's worth.
            foreach (var info in textureDescs)
            {
                if (info.format.texture == TextureFormat.BC6H ||
                    info.format.texture == TextureFormat.BC7)
                {
                    cmdBuffer            = new CommandBuffer() { name = "IrradianceProbeCompression" };
                    compresser           = new BCnCompresser(BCnCompresser.Quality.High);
                    blockCount           = compresser.GetNumOfBlocks(resolution.x, resolution.y);
                    compresser.InitGPUBuffers(blockCount, 1);
                    break;
                }
            }

            // 가비지 생성을 방지하기 위한 임시 저장용
            var tempArray       = new TemporaryArray();
            var tempArrayUShort = new TemporaryArray();
            for (int i = 0; i < textureDescs.Length; ++i)
            {
                ref var             desc   = ref textureDescs[i];
                TextureFormat       format = desc.format.texture;
                IrradianceProbeColor color  = desc.color;

                // The count covers the whole grid because the uncompressed paths write every slice
                // at once.
                tempArray.AddFormat(format, resolution.x * resolution.y * resolution.z);

                textures[i] = new Texture3D(resolution.x, resolution.y, resolution.z, format, false);

                switch (format)
                {
                    // 압축 텍스처 포맷
                    case TextureFormat.BC6H:
                    {
                        break;
                    }

                    case TextureFormat.BC7:
                    {
                        break;
                    }

                    // 8-bit per channel
                    case TextureFormat.RGBA32:
                    {
                        // RGBA32 cannot hold negative values, so the whole description is checked
                        // first. On failure an error is logged, and the texture is left unfilled
                        // but still returned.
                        if (!HasNegative(shs, color))
                        {
                            ConvertToColor32(tempArray.colorRGBA32, shs, color);
                            textures[i].SetPixelData(tempArray.colorRGBA32, 0);
                            textures[i].Apply();
                        }
                        else
                        {
                            IDrasarioLogger.LogError<GraphicsLogTag>("IrradianceProbeEncoder", $"Cannot encode texture #{i} to {desc} format since probes has negative values.", null);
                        }

                        break;
                    }

                    // Half precision
                    case TextureFormat.RGBAHalf:
                    {
                        // Half and float formats keep the sign, so these paths take the data
                        // without the negative check.
                        ConvertToRGBAHalf(tempArray.colorRGBAHalf, shs, color);

                        textures[i].SetPixelData(tempArray.colorRGBAHalf, 0);
                        textures[i].Apply();

                        break;
                    }

                    // Full precision
                    case TextureFormat.RGBAFloat:
                    {
                        ConvertToColor(tempArray.colorRGBAFloat, shs, color);

                        textures[i].SetPixelData(tempArray.colorRGBAFloat, 0);
                        textures[i].Apply();

                        break;
                    }
                    // Unsupported formats are logged, but the created texture stays in the result
                    // array.
                    default:
                        IDrasarioLogger.LogError<GraphicsLogTag>("IrradianceProbeEncoder", $"Texture format {format} not supported.", null);
                        break;
                }
            }

            // Releasing after the loop keeps the compressor alive for every description that needs
            // it; the null-conditional calls cover the case where nothing was compressed.
            tempArray.Dispose();
            tempArrayUShort.Dispose();

            cmdBuffer?.Dispose();
            compresser?.Release();

            return textures;
        }

        /// <summary>
        /// Both bands start as uncompressed HDR, half or float depending on
        /// useHalfForUncompressedHDRFormat, and the compression flags then replace only the texture
        /// format. Raw gives L1/L2 the same choice as L0, switching to BC6H when compressed. The
        /// packed types use 8-bit RGBA32, or BC7 when compressed, with Uint bytes.
        /// </summary>
        public static void ComputeFormat(in Settings settings, out IrradianceProbeFormat l0Format, out IrradianceProbeFormat l1l2Format)
        {
            l0Format = settings.useHalfForUncompressedHDRFormat
                ? new IrradianceProbeFormat(TextureFormat.RGBAHalf, ByteEncodeFormat.Half3)
                : new IrradianceProbeFormat(TextureFormat.RGBAFloat, ByteEncodeFormat.Float3);

            // The test uses > 0 because & on a [Flags] enum yields None when the bit is clear.
            if ((settings.compressionFlags & CompressionFlags.L0) > 0)
            {
                l0Format.texture = TextureFormat.BC6H;
            }

            // Other encoding types keep this default format.
            l1l2Format = new IrradianceProbeFormat();

            if (settings.type == EncodingType.Raw)
            {
                l1l2Format = settings.useHalfForUncompressedHDRFormat
                                 ? new IrradianceProbeFormat(TextureFormat.RGBAHalf, ByteEncodeFormat.Half3)
                                 : new IrradianceProbeFormat(TextureFormat.RGBAFloat, ByteEncodeFormat.Float3);

                if ((settings.compressionFlags & CompressionFlags.L1L2) > 0)
                {
                    l1l2Format.texture = TextureFormat.BC6H;
                }
            }
            else if (settings.type == EncodingType.PackedActivision2020 ||
                     settings.type == EncodingType.PackedHDRP)
            {
                l1l2Format = (settings.compressionFlags & CompressionFlags.L1L2) > 0
                                 ? new IrradianceProbeFormat(TextureFormat.BC7, ByteEncodeFormat.Uint)
                                 : new IrradianceProbeFormat(TextureFormat.RGBA32, ByteEncodeFormat.Uint);
            }
        }

        // Descriptions

        private static IrradianceProbeEncodeDescription[] GetDefaultTexturesDescription(IrradianceProbeFormat l0Format, IrradianceProbeFormat l1l2Format)
        {
            // Description i carries coefficient i of the red, green and blue SH channels, so the
            // nine outputs follow coefficient order. Only index 0, the L0 band, uses l0Format.
            var descriptions = new IrradianceProbeEncodeDescription[9];

            for (int i = 0; i < descriptions.Length; ++i)
            {
                var desc = new IrradianceProbeEncodeDescription();

                desc.color.red   = new IrradianceProbeChannel(SHChannel.Red,   (SHCoefficient)i);
                desc.color.green = new IrradianceProbeChannel(SHChannel.Green, (SHCoefficient)i);
                desc.color.blue  = new IrradianceProbeChannel(SHChannel.Blue,  (SHCoefficient)i);
                // Count marks alpha as unused, so it is filled with 1.0.
                desc.color.alpha = new IrradianceProbeChannel(SHChannel.Count, SHCoefficient.Count);

                desc.format = (i == 0) ? l0Format : l1l2Format;

                descriptions[i] = desc;
            }

            return descriptions;
        }

        /// <summary>
        /// Spreads all 27 values of a probe over seven four-channel outputs. The three L0 values
        /// share one RGB texel. Each color channel then gets one output holding its L1 coefficients
        /// plus L2_4 in alpha, and one holding L2_0 to L2_3. Every coefficient of every color
        /// channel appears exactly once.
        /// </summary>
        private static IrradianceProbeEncodeDescription[] GetPackedTexturesDescription(IrradianceProbeFormat l0Format, IrradianceProbeFormat l1l2Format)
        {
            var descriptions = new IrradianceProbeEncodeDescription[7];

            IrradianceProbeColor LoL;
            LoL.red     = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L0);
            LoL.green   = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L0);
            LoL.blue    = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L0);
            LoL.alpha   = new IrradianceProbeChannel(SHChannel.Count, SHCoefficient.Count);
            descriptions[0] = new IrradianceProbeEncodeDescription(l0Format, LoL);

            IrradianceProbeColor rL1;
            rL1.red    = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L1_0);
            rL1.green  = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L1_1);
            rL1.blue   = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L1_2);
            rL1.alpha  = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L2_4);
            descriptions[1] = new IrradianceProbeEncodeDescription(l1l2Format, rL1);

            IrradianceProbeColor gL1;
            gL1.red    = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L1_0);
            gL1.green  = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L1_1);
            gL1.blue   = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L1_2);
            gL1.alpha  = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L2_4);
            descriptions[2] = new IrradianceProbeEncodeDescription(l1l2Format, gL1);

            IrradianceProbeColor bL1;
            bL1.red    = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L1_0);
            bL1.green  = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L1_1);
            bL1.blue   = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L1_2);
            bL1.alpha  = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L2_4);
            descriptions[3] = new IrradianceProbeEncodeDescription(l1l2Format, bL1);

            IrradianceProbeColor rL2;
            rL2.red    = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L2_0);
            rL2.green  = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L2_1);
            rL2.blue   = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L2_2);
            rL2.alpha  = new IrradianceProbeChannel(SHChannel.Red,   SHCoefficient.L2_3);
            descriptions[4] = new IrradianceProbeEncodeDescription(l1l2Format, rL2);

            IrradianceProbeColor gL2;
            gL2.red    = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L2_0);
            gL2.green  = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L2_1);
            gL2.blue   = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L2_2);
            gL2.alpha  = new IrradianceProbeChannel(SHChannel.Green, SHCoefficient.L2_3);
            descriptions[5] = new IrradianceProbeEncodeDescription(l1l2Format, gL2);

            IrradianceProbeColor bL2;
            bL2.red    = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L2_0);
            bL2.green  = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L2_1);
            bL2.blue   = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L2_2);
            bL2.alpha  = new IrradianceProbeChannel(SHChannel.Blue,  SHCoefficient.L2_3);
            descriptions[6] = new IrradianceProbeEncodeDescription(l1l2Format, bL2);

            return descriptions;
        }

        /// <summary>
        /// Rounds size up to the next multiple of alignment, which must be a power of two for the
        /// mask to work. For example, Align(13, 4) = 16 &amp; ~3 = 16, and Align(16, 4) stays 16.
        /// </summary>
        public static uint Align(uint size, uint alignment)
        {
            return (size + (alignment - 1)) & ~(alignment - 1);
        }

        /// <summary>
        /// Gives the byte size of one element in EncodeToBytes: 4 for Uint, 6 for Half3, 8 for
        /// Half4, 12 for Float3 and 16 for Float4. An unknown format gives 0 and so writes nothing.
        /// </summary>
        private static uint GetByteFormatSize(ByteEncodeFormat format)
        {
            uint elementByteSize = 0;
            switch (format)
            {
                case ByteEncodeFormat.Uint:   elementByteSize = (uint)UnsafeUtility.SizeOf<uint>(); break;
                case ByteEncodeFormat.Half3:  elementByteSize = (uint)UnsafeUtility.SizeOf<half3>(); break;
                case ByteEncodeFormat.Half4:  elementByteSize = (uint)UnsafeUtility.SizeOf<half4>(); break;
                case ByteEncodeFormat.Float3: elementByteSize = (uint)UnsafeUtility.SizeOf<float3>(); break;
                case ByteEncodeFormat.Float4: elementByteSize = (uint)UnsafeUtility.SizeOf<float4>(); break;
            }

            return elementByteSize;
        }

        /// <summary>
        /// Count in either field means "no source"; both fields must be real for the channel to
        /// read from the SH.
        /// </summary>
        private static bool IsChannelValid(IrradianceProbeChannel channel)
        {
            return (channel.coeff != SHCoefficient.Count) && (channel.rgb != SHChannel.Count);
        }

        /// <summary>
        /// Returns true at the first probe with any mapped value below zero. A null input counts as
        /// having no negatives, and unused channels read as 1.0, so they never trigger it.
        /// </summary>
        private static bool HasNegative(SphericalHarmonicsL2[] shs, IrradianceProbeColor color)
        {
            if (shs == null)
            {
                return false;
            }

            foreach (var sh in shs)
            {
                float r = ConvertToFloat(sh, color.red);
                float g = ConvertToFloat(sh, color.green);
                float b = ConvertToFloat(sh, color.blue);
                float a = ConvertToFloat(sh, color.alpha);

                if (r < 0.0f || g < 0.0f || b < 0.0f || a < 0.0f)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
