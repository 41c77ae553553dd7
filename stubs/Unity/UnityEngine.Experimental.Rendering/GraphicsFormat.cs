// Stand-in for the Unity engine (UnityEngine.Experimental.Rendering: GraphicsFormat, GraphicsFormatUtility,
// TextureCreationFlags, DefaultFormat): not the engine; format tables computed from the format names.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// The utility maps texture and render-texture formats onto these formats, and maps back by
    /// scanning the same tables. It derives block and byte sizes from each format's name: an
    /// ASTC6X6 name gives a 6-texel block, any other compressed format gives 4, and an uncompressed
    /// name sums its bit counts, so R16G16_SFloat is 32 bits, or 4 bytes. A 10×6 RGBA_DXT5 level is
    /// 3×2 blocks of 16 bytes, 96 bytes in all.
    /// </summary>
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8_SRGB = 3,
        R8G8B8A8_SRGB = 4,
        R8_UNorm = 5,
        R8G8_UNorm = 6,
        R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8,
        R8_UInt = 13,
        R8G8B8A8_UInt = 16,
        R16_UNorm = 21,
        R16G16_UNorm = 22,
        R16G16B16A16_UNorm = 24,
        R16_UInt = 29,
        R32_UInt = 37,
        R32G32B32A32_UInt = 40,
        R32_SInt = 41,
        R32G32_SInt = 42,
        R32G32B32A32_SInt = 44,
        R16_SFloat = 45,
        R16G16_SFloat = 46,
        R16G16B16A16_SFloat = 48,
        R32_SFloat = 49,
        R32G32_SFloat = 50,
        R32G32B32_SFloat = 51,
        R32G32B32A32_SFloat = 52,
        B8G8R8A8_SRGB = 57,
        B8G8R8A8_UNorm = 59,
        R4G4B4A4_UNormPack16 = 64,
        B5G6R5_UNormPack16 = 67,
        R5G5B5A1_UNormPack16 = 70,
        E5B9G9R9_UFloatPack32 = 73,
        B10G11R11_UFloatPack32 = 74,
        A2B10G10R10_UNormPack32 = 75,
        D16_UNorm = 90,
        D24_UNorm = 91,
        D24_UNorm_S8_UInt = 92,
        D32_SFloat = 93,
        D32_SFloat_S8_UInt = 94,
        RGBA_DXT1_SRGB = 96,
        RGBA_DXT1_UNorm = 97,
        RGBA_DXT3_SRGB = 98,
        RGBA_DXT3_UNorm = 99,
        RGBA_DXT5_SRGB = 100,
        RGBA_DXT5_UNorm = 101,
        R_BC4_UNorm = 102,
        R_BC4_SNorm = 103,
        RG_BC5_UNorm = 104,
        RGB_BC6H_UFloat = 106,
        RGB_BC6H_SFloat = 107,
        RGBA_BC7_SRGB = 108,
        RGBA_BC7_UNorm = 109,
        RGBA_ASTC4X4_SRGB = 145,
        RGBA_ASTC4X4_UNorm = 146,
        RGBA_ASTC6X6_SRGB = 149,
        RGBA_ASTC6X6_UNorm = 150,
        RGBA_ASTC8X8_SRGB = 151,
        RGBA_ASTC8X8_UNorm = 152,
        RGBA_ASTC10X10_SRGB = 153,
        RGBA_ASTC10X10_UNorm = 154,
        RGBA_ASTC12X12_SRGB = 155,
        RGBA_ASTC12X12_UNorm = 156,
        D16_UNorm_S8_UInt = 164,
}

    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, DontUploadUponCreate = 1024 }
    public enum DefaultFormat { LDR = 0, HDR = 1, DepthStencil = 2, Shadow = 3, Video = 4 }
    [Flags] public enum GraphicsFormatUsage { None = 0, Sample = 1, Linear = 2, Render = 16, Blend = 32, GetPixels = 64, SetPixels = 128, SetPixels32 = 256, ReadPixels = 512, LoadStore = 1024 }
    [Flags] public enum FormatUsage { Sample = 0, Linear = 1, Render = 4, Blend = 5, GetPixels = 6, SetPixels = 7, SetPixels32 = 8, ReadPixels = 9, LoadStore = 10 }

    public static class GraphicsFormatUtility
    {
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: return GraphicsFormat.R8_UNorm;
                case TextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case TextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case TextureFormat.RGB24: return isSRGB ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8_UNorm;
                case TextureFormat.RGBA32: case TextureFormat.ARGB32: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case TextureFormat.BGRA32: return isSRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case TextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case TextureFormat.RG32: return GraphicsFormat.R16G16_UNorm;
                case TextureFormat.RGBA64: return GraphicsFormat.R16G16B16A16_UNorm;
                case TextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case TextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.RGB9e5Float: return GraphicsFormat.E5B9G9R9_UFloatPack32;
                case TextureFormat.DXT1: return isSRGB ? GraphicsFormat.RGBA_DXT1_SRGB : GraphicsFormat.RGBA_DXT1_UNorm;
                case TextureFormat.DXT5: return isSRGB ? GraphicsFormat.RGBA_DXT5_SRGB : GraphicsFormat.RGBA_DXT5_UNorm;
                case TextureFormat.BC4: return GraphicsFormat.R_BC4_UNorm;
                case TextureFormat.BC5: return GraphicsFormat.RG_BC5_UNorm;
                case TextureFormat.BC6H: return GraphicsFormat.RGB_BC6H_UFloat;
                case TextureFormat.BC7: return isSRGB ? GraphicsFormat.RGBA_BC7_SRGB : GraphicsFormat.RGBA_BC7_UNorm;
                case TextureFormat.ASTC_4x4: return isSRGB ? GraphicsFormat.RGBA_ASTC4X4_SRGB : GraphicsFormat.RGBA_ASTC4X4_UNorm;
                case TextureFormat.ASTC_6x6: return isSRGB ? GraphicsFormat.RGBA_ASTC6X6_SRGB : GraphicsFormat.RGBA_ASTC6X6_UNorm;
                case TextureFormat.ASTC_8x8: return isSRGB ? GraphicsFormat.RGBA_ASTC8X8_SRGB : GraphicsFormat.RGBA_ASTC8X8_UNorm;
                case TextureFormat.ASTC_10x10: return isSRGB ? GraphicsFormat.RGBA_ASTC10X10_SRGB : GraphicsFormat.RGBA_ASTC10X10_UNorm;
                case TextureFormat.ASTC_12x12: return isSRGB ? GraphicsFormat.RGBA_ASTC12X12_SRGB : GraphicsFormat.RGBA_ASTC12X12_UNorm;
                default: return GraphicsFormat.None;
            }
        }

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, bool isSRGB) => GetGraphicsFormat(format, isSRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            bool srgb = readWrite == RenderTextureReadWrite.sRGB;
            switch (format)
            {
                case RenderTextureFormat.ARGB32: case RenderTextureFormat.Default: return srgb ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case RenderTextureFormat.BGRA32: return srgb ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.ARGBFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case RenderTextureFormat.ARGB2101010: return GraphicsFormat.A2B10G10R10_UNormPack32;
                case RenderTextureFormat.ARGB64: return GraphicsFormat.R16G16B16A16_UNorm;
                case RenderTextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case RenderTextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case RenderTextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case RenderTextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case RenderTextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case RenderTextureFormat.R16: return GraphicsFormat.R16_UNorm;
                case RenderTextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case RenderTextureFormat.RG32: return GraphicsFormat.R16G16_UNorm;
                case RenderTextureFormat.RInt: return GraphicsFormat.R32_SInt;
                case RenderTextureFormat.RGInt: return GraphicsFormat.R32G32_SInt;
                case RenderTextureFormat.ARGBInt: return GraphicsFormat.R32G32B32A32_SInt;
                case RenderTextureFormat.RGB111110Float: return GraphicsFormat.B10G11R11_UFloatPack32;
                case RenderTextureFormat.RGB565: return GraphicsFormat.B5G6R5_UNormPack16;
                case RenderTextureFormat.ARGB4444: return GraphicsFormat.R4G4B4A4_UNormPack16;
                case RenderTextureFormat.ARGB1555: return GraphicsFormat.R5G5B5A1_UNormPack16;
                default: return GraphicsFormat.None;
            }
        }

        /// <summary>
        /// Every value except HDR gives R8G8B8A8_SRGB here, whereas Unity asks the platform and
        /// returns a depth format for DepthStencil and Shadow.
        /// </summary>
        public static GraphicsFormat GetGraphicsFormat(DefaultFormat format) => format == DefaultFormat.HDR ? GraphicsFormat.R16G16B16A16_SFloat : GraphicsFormat.R8G8B8A8_SRGB;

        public static TextureFormat GetTextureFormat(GraphicsFormat format)
        {
            foreach (TextureFormat tf in (TextureFormat[])Enum.GetValues(typeof(TextureFormat)))
                if (GetGraphicsFormat(tf, false) == format || GetGraphicsFormat(tf, true) == format) return tf;
            return 0;
        }

        public static RenderTextureFormat GetRenderTextureFormat(GraphicsFormat format)
        {
            if (format == GraphicsFormat.R8G8B8A8_SRGB || format == GraphicsFormat.R8G8B8A8_UNorm) return RenderTextureFormat.ARGB32;
            foreach (RenderTextureFormat rf in (RenderTextureFormat[])Enum.GetValues(typeof(RenderTextureFormat)))
                if (GetGraphicsFormat(rf, RenderTextureReadWrite.Linear) == format || GetGraphicsFormat(rf, RenderTextureReadWrite.sRGB) == format) return rf;
            return RenderTextureFormat.Default;
        }

        static string N(GraphicsFormat f) => f.ToString();
        public static bool IsSRGBFormat(GraphicsFormat format) => N(format).Contains("SRGB");
        public static bool IsCompressedFormat(GraphicsFormat format) => format >= GraphicsFormat.RGBA_DXT1_SRGB && format <= GraphicsFormat.RGBA_ASTC12X12_UNorm;
        public static bool IsDepthFormat(GraphicsFormat format) => format >= GraphicsFormat.D16_UNorm && format <= GraphicsFormat.D32_SFloat_S8_UInt || format == GraphicsFormat.D16_UNorm_S8_UInt;
        public static bool IsIntegerFormat(GraphicsFormat format) { string n = N(format); return n.EndsWith("UInt") || n.EndsWith("SInt"); }

        public static uint GetBlockWidth(GraphicsFormat format)
        {
            string n = N(format);
            if (n.Contains("ASTC")) { int i = n.IndexOf("ASTC") + 4; return uint.Parse(n.Substring(i, n.IndexOf('X', i) - i)); }
            return IsCompressedFormat(format) ? 4u : 1u;
        }
        public static uint GetBlockHeight(GraphicsFormat format) => GetBlockWidth(format);
        public static uint GetBlockSize(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.RGBA_DXT1_SRGB: case GraphicsFormat.RGBA_DXT1_UNorm: case GraphicsFormat.R_BC4_UNorm: case GraphicsFormat.R_BC4_SNorm: return 8;
            }
            if (IsCompressedFormat(format)) return 16;
            return (uint)Math.Max(1, ComponentBytes(format));
        }
        static int ComponentBytes(GraphicsFormat f)
        {
            string n = N(f);
            if (n.Contains("Pack32") || n.StartsWith("D24") || n == "D32_SFloat") return 4;
            if (n.Contains("Pack16") || n == "D16_UNorm") return 2;
            if (n == "D32_SFloat_S8_UInt") return 8;
            if (n == "D24_UNorm_S8_UInt") return 4;
            if (n == "D16_UNorm_S8_UInt") return 4;
            string comps = n.Split('_')[0];
            int total = 0, i = 0;
            while (i < comps.Length)
            {
                if (char.IsLetter(comps[i])) { i++; int s = i; while (i < comps.Length && char.IsDigit(comps[i])) i++; if (i > s) total += int.Parse(comps.Substring(s, i - s)); }
                else i++;
            }
            return total / 8;
        }
        public static uint ComputeMipmapSize(int width, int height, GraphicsFormat format)
        {
            uint bw = GetBlockWidth(format), bh = GetBlockHeight(format);
            uint w = ((uint)Math.Max(1, width) + bw - 1) / bw, h = ((uint)Math.Max(1, height) + bh - 1) / bh;
            return w * h * GetBlockSize(format);
        }
        public static uint ComputeMipmapSize(int width, int height, int depth, GraphicsFormat format) => ComputeMipmapSize(width, height, format) * (uint)Math.Max(1, depth);
        public static uint ComputeMipChainSize(int width, int height, GraphicsFormat format, int mipCount = -1)
        {
            if (mipCount < 0) mipCount = int.MaxValue;
            uint total = 0; int w = width, h = height, m = 0;
            while (m < mipCount)
            {
                total += ComputeMipmapSize(w, h, format); m++;
                if (w <= 1 && h <= 1) break;
                w = Math.Max(1, w >> 1); h = Math.Max(1, h >> 1);
            }
            return total;
        }
        public static uint ComputeMipChainSize(int width, int height, int depth, GraphicsFormat format, int mipCount = -1) => ComputeMipChainSize(width, height, format, mipCount) * (uint)Math.Max(1, depth);
    }
}
