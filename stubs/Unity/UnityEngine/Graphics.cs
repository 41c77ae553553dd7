// Stand-in for the Unity engine (UnityEngine.Graphics, GL, QualitySettings): not the engine; draw,
// blit and command-buffer calls draw nothing; quality settings hold the values set on them.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice) { }
        public static void CopyTexture(Texture src, Texture dst) { }
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
        public static void SetRenderTarget(RenderTexture rt, int mipLevel) { RenderTexture.active = rt; }
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face) { RenderTexture.active = rt; }
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face, int depthSlice) { RenderTexture.active = rt; }
        public static void SetRenderTarget(RenderBuffer colorBuffer, RenderBuffer depthBuffer) { }
        public static void SetRenderTarget(RenderTargetSetup setup) { }
        public static void SetRandomWriteTarget(int index, RenderTexture uav) { }
        public static void SetRandomWriteTarget(int index, ComputeBuffer uav, bool preserveCounterValue = false) { }
        public static void SetRandomWriteTarget(int index, GraphicsBuffer uav, bool preserveCounterValue = false) { }
        public static void ClearRandomWriteTargets() { }
        /// <summary>
        /// Returns a default fence, and WaitOnAsyncGraphicsFence returns at once, while in Unity a
        /// fence tracks GPU progress and waiting on it orders GPU work.
        /// </summary>
        public static GraphicsFence CreateAsyncGraphicsFence() => new GraphicsFence();
        public static GraphicsFence CreateAsyncGraphicsFence(SynchronisationStage stage) => new GraphicsFence();
        public static void WaitOnAsyncGraphicsFence(GraphicsFence fence) { }
        public static void WaitOnAsyncGraphicsFence(GraphicsFence fence, SynchronisationStage stage) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = 1023, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
    }

    public static class FrameDebugger
    {
        /// <summary>
        /// Always false, unlike Unity, where it is true while the Frame Debugger is enabled.
        /// </summary>
        public static bool enabled => false;
    }

    public struct RenderTargetSetup
    {
        public RenderBuffer[] color;
        public RenderBuffer depth;
        public int mipLevel;
        public CubemapFace cubemapFace;
        public int depthSlice;
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public static void Flush() { }
        public static void Color(Color c) { }

        /// <summary>Graphics API projection: D3D-style clip space (z in [0,1], reversed), y flipped when rendering into a texture.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            // Always remaps whatever the graphics API, while Unity returns the matrix as given on
            // OpenGL-like APIs. With reversed z the third row becomes -0.5 times itself plus 0.5
            // times the fourth row, so a point at clip z = -w (near plane) ends at z = w, depth 1,
            // and one at z = w (far plane) ends at 0.
            Matrix4x4 m = proj;
            if (renderIntoTexture) { m.m10 = -m.m10; m.m11 = -m.m11; m.m12 = -m.m12; m.m13 = -m.m13; }
            bool reversed = SystemInfo.usesReversedZBuffer;
            // Remap z from [-1,1] (OpenGL) to [0,1] or reversed [1,0].
            float s = reversed ? -0.5f : 0.5f;
            float o = 0.5f;
            m.m20 = m.m20 * s + m.m30 * o;
            m.m21 = m.m21 * s + m.m31 * o;
            m.m22 = m.m22 * s + m.m32 * o;
            m.m23 = m.m23 * s + m.m33 * o;
            return m;
        }
    }

    public sealed class QualitySettings : Object
    {
        public static int vSyncCount { get; set; } = 1;
        public static int maxQueuedFrames { get; set; } = 2;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        static readonly Dictionary<string, TextureMipmapLimitSettings> s_MipLimits = new Dictionary<string, TextureMipmapLimitSettings>();
        /// <summary>
        /// Stores the settings under the group name and nothing reads them back, so no texture's
        /// mip limit changes, unlike in Unity.
        /// </summary>
        public static void SetTextureMipmapLimitSettings(string groupName, TextureMipmapLimitSettings textureMipmapLimitSettings) => s_MipLimits[groupName] = textureMipmapLimitSettings;
    }

    public struct TextureMipmapLimitSettings
    {
        public TextureMipmapLimitBiasMode limitBiasMode { get; set; }
        public int limitBias { get; set; }
    }
    public enum TextureMipmapLimitBiasMode { OffsetGlobalLimit = 0 }

}
