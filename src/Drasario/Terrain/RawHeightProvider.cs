/*
 * Converts square raw height or mask data and TGA images into Texture2D objects. Raw16, Raw8 and
 * RawF32 each take the side length as the square root of the sample count and copy the source row
 * by row straight into the texture's raw memory, optionally reversing row order, then call Apply.
 * The 16-bit and float versions also report the smallest and largest sample. TGALoader instead
 * parses the TGA header and converts BGR or BGRA pixels to RGBA.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Terrain
{
    public static class Raw16
    {
        /// <summary>
        /// This is the largest ushort value; dividing by it maps a 16-bit sample into 0..1, so
        /// 32768 gives about 0.5.
        /// </summary>
        public static readonly float ColorPrecision = 65535.0f;
        public static readonly float InvColorPrecision = 1.0f / ColorPrecision;

        public static unsafe Texture2D DecodeToTextureAndExtractMinMax(byte[] rawData, float[] minMax, bool swapY = true, bool makeNoLongerReadable = false)
        {
            // Each sample is two bytes and the grid is square, so 8 bytes give 4 samples and a 2x2
            // texture. A count that is not a perfect square is truncated: 5 samples still give 2x2
            // and the extra data is ignored. rawData must hold at least one byte to be pinned
            // below, and minMax needs at least two slots.
            var textureSize = (int)Mathf.Sqrt(rawData.Length / 2);
            var texture2D = new Texture2D(textureSize, textureSize, GraphicsFormat.R16_UNorm, TextureCreationFlags.None);
            texture2D.name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            // Starting min at the top of the range and max at the bottom lets the first sample set
            // both.
            ushort min = ushort.MaxValue;
            ushort max = ushort.MinValue;

            var textureData = (ushort*)texture2D.GetRawTextureData<ushort>().GetUnsafePtr();

            fixed (byte* rawDataPtr = &rawData[0])
            {
                // Bytes are reinterpreted as ushort in the machine's native byte order.
                ushort* rawFloatPtr = (ushort*)rawDataPtr;
                // If Y values correspond to North on convert to UV space
                if (swapY)
                {
                    // Starts at the first sample of the last source row so that rows are copied
                    // bottom to top.
                    rawFloatPtr += textureSize * (textureSize - 1);
                }

                for (var x = 0; x < textureSize; x++)
                {
                    // Memory copy is more efficient than pixel by pixel, we we find the min/max as well
                    UnsafeUtility.MemCpy(textureData, rawFloatPtr, textureSize * sizeof(ushort));
                    for (var y = 0; y < textureSize; y++)
                    {
                        // Min and max are read from the destination after the copy, which holds
                        // the same values as the source row.
                        min = Math.Min(min, *textureData);
                        max = Math.Max(max, *textureData);
                        textureData++;
                        rawFloatPtr++;
                    }

                    // Jump down a row for the next loop if we're swaping
                    if (swapY)
                    {
                        // The inner loop leaves the pointer at the end of the row just copied, so
                        // stepping back two rows lands on the start of the row above. For size 4,
                        // the source rows start at 12, 8, 4, then 0.
                        rawFloatPtr -= textureSize * 2;
                    }
                }
            }

            minMax[0] = min * InvColorPrecision;
            minMax[1] = max * InvColorPrecision;

            // Uploads without updating mipmaps; when makeNoLongerReadable is true the CPU copy is
            // released and the texture can no longer be read from script.
            texture2D.Apply(false, makeNoLongerReadable);

            return texture2D;
        }
    }

    public static class Raw8
    {
        public static Texture2D DecodeToTexture(string sourceFile, bool swapY = true)
        {
            // Reads the whole file and decodes it with Repeat wrapping, leaving the texture
            // readable.
            return DecodeToTexture(File.ReadAllBytes(sourceFile), TextureWrapMode.Repeat, swapY);
        }

        public static unsafe Texture2D DecodeToTexture(byte[] rawData, TextureWrapMode wrapMode = TextureWrapMode.Repeat, 
            bool swapY = true, bool makeNoLongerReadable = false)
        {
            // Each sample is one byte, so a 9-byte array gives a 3x3 texture.
            var textureSize = (int)Mathf.Sqrt(rawData.Length);
            var texture2D = new Texture2D(textureSize, textureSize, GraphicsFormat.R8_UNorm, TextureCreationFlags.None);
            texture2D.name = System.Reflection.MethodBase.GetCurrentMethod().Name;
            texture2D.wrapMode = wrapMode;

            var textureData = (byte*)texture2D.GetRawTextureData<byte>().GetUnsafePtr();

            fixed (byte* rawDataPtr = &rawData[0])
            {
                var rawDataPtrCpy = rawDataPtr;
                // If Y values correspond to North on convert to UV space
                if (swapY)
                {
                    rawDataPtrCpy += textureSize * (textureSize - 1);
                }

                for (var x = 0; x < textureSize; x++)
                {
                    // Memory copy is more efficient than pixel by pixel
                    UnsafeUtility.MemCpy(textureData, rawDataPtrCpy, textureSize * sizeof(byte));
                    textureData += textureSize;
                    // With swapY the source moves back one row after each copy, so for size 3 the
                    // rows start at 6, 3, then 0; otherwise it moves forward.
                    rawDataPtrCpy += (swapY) ? -textureSize : textureSize;
                }

            }

            texture2D.Apply(false, makeNoLongerReadable);

            return texture2D;
        }
    }

    public static class RawF32
    {
        public static unsafe Texture2D DecodeToTextureAndExtractMinMax(byte[] rawData, float[] minMax, bool swapY = true, bool makeNoLongerReadable = false)
        {
            // Each sample is four bytes, so 64 bytes give 16 floats and a 4x4 texture.
            var textureSize = (int)Mathf.Sqrt(rawData.Length / 4);
            var texture2D = new Texture2D(textureSize, textureSize, GraphicsFormat.R32_SFloat, TextureCreationFlags.None);
            texture2D.name = System.Reflection.MethodBase.GetCurrentMethod().Name;

            float min = float.MaxValue;
            // float.MinValue is the most negative float, so any sample, negative ones included,
            // raises max.
            float max = float.MinValue;

            var textureData = (float*)texture2D.GetRawTextureData<float>().GetUnsafePtr();

            fixed (byte* rawDataPtr = &rawData[0])
            {
                float* rawFloatPtr = (float*)rawDataPtr;
                // If Y values correspond to North on convert to UV space
                if (swapY)
                {
                    rawFloatPtr += textureSize * (textureSize - 1);
                }

                for (var x = 0; x < textureSize; x++)
                {
                    // Memory copy is more efficient than pixel by pixel, we we find the min/max as well
                    UnsafeUtility.MemCpy(textureData, rawFloatPtr, textureSize * sizeof(float));
                    for (var y = 0; y < textureSize; y++)
                    {
                        // Math.Min and Math.Max return NaN when either argument is NaN, so a
                        // single NaN sample makes that bound NaN for the rest of the scan.
                        min = Math.Min(min, *textureData);
                        max = Math.Max(max, *textureData);
                        textureData++;
                        rawFloatPtr++;
                    }

                    // Jump down a row for the next loop if we're swaping
                    if (swapY)
                    {
                        rawFloatPtr -= textureSize * 2;
                    }
                }
            }

            minMax[0] = min;
            minMax[1] = max;

            texture2D.Apply(false, makeNoLongerReadable);

            return texture2D;
        }
    }

    public static class TGALoader
    {
        public static Texture2D DecodeToTexture(byte[] rawData, TextureWrapMode wrapMode = TextureWrapMode.Repeat, 
                                                bool swapY = true, bool makeNoLongerReadable = false)
        {
            using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(rawData)))
            {
                // Skips the first 12 header bytes (ID length, color map type, image type, color
                // map fields and origin) to reach the 16-bit width and height, which BinaryReader
                // reads little-endian.
                binaryReader.BaseStream.Seek(12, SeekOrigin.Begin);
                Int16 w = binaryReader.ReadInt16();
                Int16 h = binaryReader.ReadInt16();
                Int32 bitsPerPixel = binaryReader.ReadByte();
                // Skips the image descriptor byte. Pixels are then read right after the 18-byte
                // header, so the data must have no image ID or color map and must be uncompressed.
                binaryReader.BaseStream.Seek(1, SeekOrigin.Current);

                var texture2D = new Texture2D(w, h, GraphicsFormat.R8G8B8A8_UNorm, TextureCreationFlags.None);
                texture2D.name = System.Reflection.MethodBase.GetCurrentMethod().Name;

                var tempColors = new Color32[w * h];

                if(bitsPerPixel == 32)
                {
                    // TGA stores each pixel as blue, green, red, alpha, and these are reordered
                    // into RGBA.
                    for (int i = 0; i < w * h; i++)
                    {
                        byte b = binaryReader.ReadByte();
                        byte g = binaryReader.ReadByte();
                        byte r = binaryReader.ReadByte();
                        byte a = binaryReader.ReadByte();
                        tempColors[i] = new Color32(r, g, b, a);
                    }
                }
                else if(bitsPerPixel == 24)
                {
                    for (int i = 0; i < w * h; i++)
                    {
                        byte b = binaryReader.ReadByte();
                        byte g = binaryReader.ReadByte();
                        byte r = binaryReader.ReadByte();
                        // 24-bit pixels carry no alpha, so they are made fully opaque.
                        tempColors[i] = new Color32(r, g, b, 255);
                    }
                }
                else
                {
                    throw new Exception("TGA texture had non 32/24 bit depth.");
                }

                texture2D.SetPixels32(tempColors);
                texture2D.Apply(false, makeNoLongerReadable);
                return texture2D;
            }
        }
    }
}
