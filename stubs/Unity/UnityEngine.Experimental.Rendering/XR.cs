// Stand-in for the Unity render pipeline core package (UnityEngine.Experimental.Rendering: XRSystem, XRLayout, XRPass):
// not the package; no XR device is connected, so every camera gets one plain (disabled) pass.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Each camera added to the one shared layout gets a single pass, made by the allocator given
    /// to Initialize or else by CreateDefault, that targets the camera's target texture or the
    /// camera target. No view is ever added to a pass, so enabled is false, viewCount is 0, the
    /// matrices come back as identity and the viewport as default.
    /// </summary>
    public struct XRPassCreateInfo
    {
        public RenderTargetIdentifier renderTarget;
        public RenderTextureDescriptor renderTargetDesc;
        public int multipassId;
        public int cullingPassId;
    }

    public class XRPass
    {
        readonly List<(Matrix4x4 view, Matrix4x4 proj, Rect viewport)> m_Views = new List<(Matrix4x4, Matrix4x4, Rect)>();

        public static XRPass CreateDefault(XRPassCreateInfo createInfo)
        {
            return new XRPass { renderTarget = createInfo.renderTarget, renderTargetDesc = createInfo.renderTargetDesc, multipassId = createInfo.multipassId, cullingPassIndex = createInfo.cullingPassId };
        }
        public bool enabled => m_Views.Count > 0;
        public bool singlePassEnabled => m_Views.Count > 1;
        public int viewCount => m_Views.Count;
        public int multipassId { get; private set; }
        public int cullingPassIndex { get; private set; }
        public RenderTargetIdentifier renderTarget { get; private set; }
        public RenderTextureDescriptor renderTargetDesc { get; private set; }
        public Matrix4x4 GetProjMatrix(int viewIndex = 0) => viewIndex < m_Views.Count ? m_Views[viewIndex].proj : Matrix4x4.identity;
        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => viewIndex < m_Views.Count ? m_Views[viewIndex].view : Matrix4x4.identity;
        public Rect GetViewport(int viewIndex = 0) => viewIndex < m_Views.Count ? m_Views[viewIndex].viewport : default;
        public void StartSinglePass(CommandBuffer cmd) { }
        public void StopSinglePass(CommandBuffer cmd) { }
        public void RenderOcclusionMesh(CommandBuffer cmd, bool renderIntoTexture = false) { }
    }

    public class XRLayout
    {
        readonly List<(Camera, XRPass)> m_Passes = new List<(Camera, XRPass)>();
        public void AddCamera(Camera camera, bool enableXR)
        {
            if (camera == null) return;
            var info = new XRPassCreateInfo { renderTarget = camera.targetTexture != null ? new RenderTargetIdentifier(camera.targetTexture) : new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget), multipassId = 0, cullingPassId = 0 };
            m_Passes.Add((camera, XRSystem.CreatePass(info)));
        }
        public List<(Camera, XRPass)> GetActivePasses() => m_Passes;
        internal void Clear() => m_Passes.Clear();
    }

    public static class XRSystem
    {
        static Func<XRPassCreateInfo, XRPass> s_CreatePass = XRPass.CreateDefault;
        static readonly XRLayout s_Layout = new XRLayout();
        public static void Initialize(Func<XRPassCreateInfo, XRPass> passAllocator, Shader occlusionMeshPS, Shader mirrorViewPS, Shader occlusionMeshMotionVectorPS = null) { s_CreatePass = passAllocator ?? XRPass.CreateDefault; }
        internal static XRPass CreatePass(XRPassCreateInfo info) => s_CreatePass(info);
        public static XRLayout NewLayout() { s_Layout.Clear(); return s_Layout; }
        public static void EndLayout() => s_Layout.Clear();
        public static void RenderMirrorView(CommandBuffer cmd, Camera camera) { }
    }

}
