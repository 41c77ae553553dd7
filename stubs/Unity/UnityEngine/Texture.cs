// Stand-in for the Unity engine (UnityEngine.Texture and its kinds: Texture2D, Texture3D, Texture2DArray, Cubemap,
// RenderTexture): not the engine; textures keep their size, format and the pixels set on them,
// nothing is uploaded to a GPU.
using System;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width, m_Height;

        protected Texture() { }
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public virtual GraphicsFormat graphicsFormat { get; set; }
        /// <summary>
        /// This is always true here, and Apply never clears it, while in Unity a texture can become
        /// non-readable, for example after Apply with makeNoLongerReadable set.
        /// </summary>
        public virtual bool isReadable => true;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }
        public int mipmapCount { get; internal set; } = 1;
        public Vector2 texelSize => new Vector2(m_Width == 0 ? 0f : 1f / m_Width, m_Height == 0 ? 0f : 1f / m_Height);
        public uint updateCount { get; internal set; }
        /// <summary>
        /// Always IntPtr.Zero, since nothing is created on a GPU, while Unity returns the native
        /// graphics resource.
        /// </summary>
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        public void IncrementUpdateCount() => updateCount++;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;   // allocated on first use: large textures that are only drawn cost nothing
        Color[] Pixels => m_Pixels ??= new Color[Math.Max(0, m_Width * m_Height)];
        TextureFormat m_Format;
        static Texture2D s_White, s_Black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized) : this(width, height, textureFormat, mipChain, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            m_Width = width; m_Height = height; m_Format = textureFormat;
            graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linear);
            mipmapCount = mipCount < 0 ? MipCount(width, height) : Math.Max(1, mipCount);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear, bool createUninitialized) : this(width, height, textureFormat, mipCount, linear) { }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags) : this(width, height, format, (flags & TextureCreationFlags.MipChain) != 0 ? -1 : 1, flags) { }
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            m_Width = width; m_Height = height; graphicsFormat = format;
            m_Format = GraphicsFormatUtility.GetTextureFormat(format);
            mipmapCount = mipCount < 0 ? MipCount(width, height) : Math.Max(1, mipCount);
        }
        /// <summary>
        /// The DefaultFormat argument is ignored and 8-bit RGBA sRGB is always used, even for
        /// DefaultFormat.HDR, while Unity picks the platform default of the requested kind.
        /// </summary>
        public Texture2D(int width, int height, DefaultFormat format, TextureCreationFlags flags) : this(width, height, GraphicsFormat.R8G8B8A8_SRGB, flags) { }

        internal static int MipCount(int w, int h) { int n = 1; int s = Math.Max(w, h); while (s > 1) { s >>= 1; n++; } return n; }

        public TextureFormat format => m_Format;
        public override bool isReadable => true;

        public static Texture2D whiteTexture => s_White ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => s_Black ??= Solid("UnityBlack", new Color(0f, 0f, 0f, 0f));
        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Color[] px = t.Pixels; for (int i = 0; i < px.Length; i++) px[i] = c;
            return t;
        }

        /// <summary>
        /// nativeTex is ignored and an ordinary texture is made from the other arguments.
        /// </summary>
        public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex)
            => new Texture2D(width, height, format, mipChain, linear);

        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode says, while Unity clamps
        /// or repeats them according to the wrap mode. A texture whose pixels were never written
        /// returns default colors without allocating any.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            if (m_Width <= 0 || m_Height <= 0) return default;
            x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1);
            return m_Pixels == null ? default : m_Pixels[y * m_Width + x];
        }
        /// <summary>
        /// The mip level is ignored and level 0 is read.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Pixels[y * m_Width + x] = color;
        }
        /// <summary>
        /// Only mip 0 is stored, so writes to other levels are dropped, and the mip arguments of
        /// GetPixels and SetPixels work the same way.
        /// </summary>
        public void SetPixel(int x, int y, Color color, int mipLevel) { if (mipLevel == 0) SetPixel(x, y, color); }
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() { Color[] px = Pixels; var r = new Color32[px.Length]; for (int i = 0; i < r.Length; i++) r[i] = px[i]; return r; }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels(Color[] colors) { SetPixels(colors, 0); }
        /// <summary>
        /// This copies only as many colors as both arrays hold, with no size check, while Unity
        /// rejects an array that is too small for the texture.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length)); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            if (miplevel != 0) return;
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors, int miplevel = 0) { if (miplevel != 0) return; for (int i = 0; i < Math.Min(colors.Length, Pixels.Length); i++) Pixels[i] = colors[i]; }
        /// <summary>
        /// These pixel-data calls do nothing or return empty data, while Unity reads and writes the
        /// texture's raw memory.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new NativeArray<T>(0, Allocator.Temp);
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(0, Allocator.Temp);
        public byte[] GetRawTextureData() => Array.Empty<byte>();
        /// <summary>
        /// This only bumps updateCount, so no mipmaps are generated and readability is unchanged.
        /// </summary>
        public void Apply() { IncrementUpdateCount(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { IncrementUpdateCount(); }
        public bool Reinitialize(int width, int height) { m_Width = width; m_Height = height; m_Pixels = null; return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { m_Format = format; return Reinitialize(width, height); }
        public bool Reinitialize(int width, int height, GraphicsFormat format, bool hasMipMap) { graphicsFormat = format; return Reinitialize(width, height); }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        /// <summary>
        /// This does nothing, while Unity copies pixels from the active render target into the
        /// texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
        /// <summary>
        /// This does nothing, so format keeps its value.
        /// </summary>
        public void Compress(bool highQuality) { }
        /// <summary>An 8-bit RGBA PNG of the pixels (top row first, as image files are).</summary>
        public byte[] EncodeToPNG()
        {
            int w = Math.Max(0, m_Width), h = Math.Max(0, m_Height);
            Color[] px = Pixels;
            var raw = new byte[h * (w * 4 + 1)];
            for (int y = 0; y < h; y++)
            {
                int row = y * (w * 4 + 1);
                raw[row] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int o = row + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            }
            using var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
            ihdr[8] = 8; ihdr[9] = 6;
            PngChunk(png, "IHDR", ihdr);
            using (var z = new System.IO.MemoryStream())
            {
                using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) zs.Write(raw);
                PngChunk(png, "IDAT", z.ToArray());
            }
            PngChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void PngChunk(System.IO.Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
            s.Write(len);
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(t); s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte[] part in new[] { t, data })
                foreach (byte b in part)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            var c = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(c, ~crc);
            s.Write(c);
        }
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// This returns true for any non-empty data without decoding it, while Unity decodes PNG or
        /// JPG data, resizes the texture to the image and returns false for data it cannot read.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable) => data != null && data.Length > 0;
    }

    public sealed class Texture3D : Texture
    {
        /// <summary>
        /// mipChain and flags are ignored, so mipmapCount stays 1 unless a count is passed. The
        /// Cubemap constructors work the same way.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) { m_Width = width; m_Height = height; this.depth = depth; graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, false); dimension = TextureDimension.Tex3D; }
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, int mipCount) : this(width, height, depth, textureFormat, mipCount != 1) { }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags) { m_Width = width; m_Height = height; this.depth = depth; graphicsFormat = format; dimension = TextureDimension.Tex3D; }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount) : this(width, height, depth, format, flags) { mipmapCount = mipCount; }
        public int depth { get; }
        public TextureFormat format => GraphicsFormatUtility.GetTextureFormat(graphicsFormat);
        public static Texture3D CreateExternalTexture(int width, int height, int depth, TextureFormat format, bool mipChain, IntPtr nativeTex) => new Texture3D(width, height, depth, format, mipChain);
        /// <summary>
        /// The pixel calls on this type, on Texture2DArray and on Cubemap keep nothing that is
        /// passed to them.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel = 0) { }
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new NativeArray<T>(0, Allocator.Temp);
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { IncrementUpdateCount(); }
    }

    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear) { m_Width = width; m_Height = height; this.depth = depth; graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linear); dimension = TextureDimension.Tex2DArray; mipmapCount = mipChain ? Texture2D.MipCount(width, height) : 1; }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, depth, textureFormat, mipCount != 1, linear) { mipmapCount = mipCount < 0 ? Texture2D.MipCount(width, height) : mipCount; }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags) : this(width, height, depth, format, flags, (flags & TextureCreationFlags.MipChain) != 0 ? Texture2D.MipCount(width, height) : 1) { }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount) { m_Width = width; m_Height = height; this.depth = depth; graphicsFormat = format; dimension = TextureDimension.Tex2DArray; mipmapCount = mipCount; }
        public int depth { get; }
        public TextureFormat format => GraphicsFormatUtility.GetTextureFormat(graphicsFormat);
        public static Texture2DArray CreateExternalTexture(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex) => new Texture2DArray(width, height, depth, format, mipChain, linear);
        public void SetPixels(Color[] colors, int arrayElement, int miplevel = 0) { }
        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel = 0) { }
        public NativeArray<T> GetPixelData<T>(int mipLevel, int element) where T : struct => new NativeArray<T>(0, Allocator.Temp);
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct { }
        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct { }
        /// <summary>
        /// This returns a fresh array of default colors, whatever was set and whichever element is
        /// asked for.
        /// </summary>
        public Color[] GetPixels(int arrayElement, int miplevel = 0) => new Color[Math.Max(0, m_Width * m_Height)];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { IncrementUpdateCount(); }
    }

    public sealed class Cubemap : Texture
    {
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain) { m_Width = width; m_Height = width; graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(textureFormat, false); dimension = TextureDimension.Cube; }
        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags) { m_Width = width; m_Height = width; graphicsFormat = format; dimension = TextureDimension.Cube; }
        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags, int mipCount) : this(width, format, flags) { mipmapCount = mipCount; }
        public TextureFormat format => GraphicsFormatUtility.GetTextureFormat(graphicsFormat);
        public static Cubemap CreateExternalTexture(int width, TextureFormat format, bool mipmap, IntPtr nativeTex) => new Cubemap(width, format, mipmap);
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0) { }
        public NativeArray<T> GetPixelData<T>(int mipLevel, CubemapFace face) where T : struct => new NativeArray<T>(0, Allocator.Temp);
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, CubemapFace face, int sourceDataStartIndex = 0) where T : struct { }
        public void SetPixelData<T>(T[] data, int mipLevel, CubemapFace face, int sourceDataStartIndex = 0) where T : struct { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { IncrementUpdateCount(); }
    }

    public struct RenderBuffer
    {
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor m_Desc;
        bool m_Created;
        static RenderTexture s_Active;

        public RenderTexture(RenderTextureDescriptor desc) { m_Desc = desc; m_Width = desc.width; m_Height = desc.height; graphicsFormat = desc.graphicsFormat; dimension = desc.dimension; }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        /// <summary>
        /// readWrite is ignored, so it has no effect on sRGB.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, int mipCount) : this(new RenderTextureDescriptor(width, height, format, depth, mipCount)) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount) : this(new RenderTextureDescriptor(width, height, format, depth, mipCount)) { }
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat) : this(new RenderTextureDescriptor(width, height, colorFormat, depthStencilFormat)) { }
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat, int mipCount) : this(new RenderTextureDescriptor(width, height, colorFormat, depthStencilFormat, mipCount)) { }

        /// <summary>
        /// active is only stored, so nothing draws into it and ReadPixels does not read from it.
        /// </summary>
        public static RenderTexture active { get => s_Active; set => s_Active = value; }
        public override int width { get => m_Desc.width; set { m_Desc.width = value; m_Width = value; } }
        public override int height { get => m_Desc.height; set { m_Desc.height = value; m_Height = value; } }
        public override TextureDimension dimension { get => m_Desc.dimension; set => m_Desc.dimension = value; }
        public override GraphicsFormat graphicsFormat { get => m_Desc.graphicsFormat; set => m_Desc.graphicsFormat = value; }
        public RenderTextureDescriptor descriptor { get => m_Desc; set { m_Desc = value; m_Width = value.width; m_Height = value.height; } }
        public RenderTextureFormat format { get => m_Desc.colorFormat; set => m_Desc.colorFormat = value; }
        public GraphicsFormat depthStencilFormat { get => m_Desc.depthStencilFormat; set => m_Desc.depthStencilFormat = value; }
        public int depth { get => m_Desc.depthBufferBits; set => m_Desc.depthBufferBits = value; }
        public int volumeDepth { get => m_Desc.volumeDepth; set => m_Desc.volumeDepth = value; }
        public int antiAliasing { get => m_Desc.msaaSamples; set => m_Desc.msaaSamples = value; }
        public bool enableRandomWrite { get => m_Desc.enableRandomWrite; set => m_Desc.enableRandomWrite = value; }
        public bool useMipMap { get => m_Desc.useMipMap; set => m_Desc.useMipMap = value; }
        public bool autoGenerateMips { get => m_Desc.autoGenerateMips; set => m_Desc.autoGenerateMips = value; }
        public bool sRGB => m_Desc.sRGB;
        public bool useDynamicScale { get => m_Desc.useDynamicScale; set => m_Desc.useDynamicScale = value; }
        public bool bindTextureMS { get => m_Desc.bindMS; set => m_Desc.bindMS = value; }
        public VRTextureUsage vrUsage { get => m_Desc.vrUsage; set => m_Desc.vrUsage = value; }
        public bool useDynamicScaleExplicit { get => m_Desc.useDynamicScaleExplicit; set => m_Desc.useDynamicScaleExplicit = value; }
        public void ApplyDynamicScale() { }
        public RenderBuffer colorBuffer => default;
        public RenderBuffer depthBuffer => default;
        public bool IsCreated() => m_Created;
        /// <summary>
        /// Create and Release only flip the flag that IsCreated returns, and no memory is reserved.
        /// </summary>
        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }
        public void GenerateMips() { }

        /// <summary>
        /// Every call makes a new texture, with no pool as in Unity, and ReleaseTemporary only
        /// marks it released.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) { var rt = new RenderTexture(desc); rt.Create(); return rt; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => GetTemporary(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depthBuffer));
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer));
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format);
        /// <summary>
        /// antiAliasing is ignored here and in the GraphicsFormat overload, so the texture keeps
        /// one sample.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) => GetTemporary(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format) => GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer));
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format, int antiAliasing) => GetTemporary(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this(width, height, colorFormat, depthBufferBits, 1) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
            : this(width, height, GraphicsFormatUtility.GetGraphicsFormat(colorFormat, RenderTextureReadWrite.Default), depthBufferBits, mipCount) { m_ColorFormat = colorFormat; }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits) : this(width, height, colorFormat, depthBufferBits, 1) { }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this = default;
            this.width = width; this.height = height; graphicsFormat = colorFormat; this.depthBufferBits = depthBufferBits; this.mipCount = mipCount;
            msaaSamples = 1; volumeDepth = 1; dimension = TextureDimension.Tex2D; autoGenerateMips = true; m_ColorFormat = GraphicsFormatUtility.GetRenderTextureFormat(colorFormat);
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat) : this(width, height, colorFormat, depthStencilFormat, 1) { }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat, int mipCount) : this(width, height, colorFormat, 0, mipCount) { this.depthStencilFormat = depthStencilFormat; }

        RenderTextureFormat m_ColorFormat;
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat stencilFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public RenderTextureFormat colorFormat { get => m_ColorFormat; set { m_ColorFormat = value; graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(value, sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear); } }
        /// <summary>
        /// Setting sRGB does nothing here, while in Unity it changes the descriptor's color format.
        /// </summary>
        public bool sRGB { get => GraphicsFormatUtility.IsSRGBFormat(graphicsFormat); set { } }
        public int depthBufferBits { get; set; }
        public TextureDimension dimension { get; set; }
        public ShadowSamplingMode shadowSamplingMode { get; set; }
        public VRTextureUsage vrUsage { get; set; }
        public RenderTextureCreationFlags flags { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }
        public bool useDynamicScaleExplicit { get; set; }
    }

    [Flags] public enum RenderTextureCreationFlags { SRGB = 4 }
    public enum VRTextureUsage { None = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeZ = 5 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1 }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGB64 = 10,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
        ARGBInt = 17,
        RGInt = 18,
        RInt = 19,
        BGRA32 = 20,
        RGB111110Float = 22,
        RG32 = 23,
        RG16 = 25,
        R16 = 28,
}

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        RGB9e5Float = 22,
        BC6H = 24,
        BC7 = 25,
        BC4 = 26,
        BC5 = 27,
        DXT1Crunched = 28,
        DXT5Crunched = 29,
        PVRTC_RGB2 = 30,
        PVRTC_RGBA2 = 31,
        PVRTC_RGB4 = 32,
        PVRTC_RGBA4 = 33,
        ETC_RGB4 = 34,
        ASTC_4x4 = 48,
        ASTC_5x5 = 49,
        ASTC_6x6 = 50,
        ASTC_8x8 = 51,
        ASTC_10x10 = 52,
        ASTC_12x12 = 53,
        RG16 = 62,
        R8 = 63,
        ASTC_HDR_4x4 = 66,
        ASTC_HDR_5x5 = 67,
        ASTC_HDR_6x6 = 68,
        ASTC_HDR_8x8 = 69,
        ASTC_HDR_10x10 = 70,
        ASTC_HDR_12x12 = 71,
        RG32 = 72,
        RGB48 = 73,
        RGBA64 = 74,
}
}
