// Stand-in for the Unity engine (UnityEngine.Rendering.CommandBuffer): not the engine; a list of GPU commands
// that records nothing and draws nothing. Global values it sets are forwarded to Shader's global table.
using System;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Calls are not queued: empty members have no effect at all, and the rest act on Shader, a
    /// material, a compute shader or a buffer the moment they are called, so the effects happen
    /// whether or not the buffer is ever executed, and the order of calls, not of execution,
    /// decides the result.
    /// </summary>
    public class CommandBuffer : IDisposable
    {
        public CommandBuffer() { }
        public string name { get; set; } = "";
        /// <summary>
        /// Always 0, since nothing is recorded; in Unity the size grows with each recorded command.
        /// </summary>
        public int sizeInBytes => 0;
        /// <summary>
        /// Dispose, Release and Clear have nothing to free or empty here, and values already
        /// forwarded by the global and keyword calls stay set after them.
        /// </summary>
        public void Dispose() { }
        public void Release() { }
        public void Clear() { }

        // ---- compute ----
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) { }
        /// <summary>
        /// None of the compute calls store their values, and DispatchCompute runs no kernel, so
        /// buffers and textures a kernel would write keep whatever they held; Unity binds the
        /// values and dispatches at execution.
        /// </summary>
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBufferHandle bufferHandle) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt, int mipLevel) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt, int mipLevel) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt, int mipLevel, RenderTextureSubElement element) { }
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) { }
        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) { }
        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values) { }
        public void SetComputeIntParams(ComputeShader computeShader, string name, params int[] values) { }
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) { }
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) { }
        public void SetComputeVectorArrayParam(ComputeShader computeShader, int nameID, Vector4[] values) { }
        public void SetComputeVectorArrayParam(ComputeShader computeShader, string name, Vector4[] values) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, string name, Matrix4x4 val) { }
        public void SetComputeConstantBufferParam(ComputeShader computeShader, int nameID, ComputeBuffer buffer, int offset, int size) { }
        public void SetComputeConstantBufferParam(ComputeShader computeShader, string name, ComputeBuffer buffer, int offset, int size) { }
        public void SetComputeConstantBufferParam(ComputeShader computeShader, int nameID, GraphicsBuffer buffer, int offset, int size) { }
        public void SetComputeConstantBufferParam(ComputeShader computeShader, string name, GraphicsBuffer buffer, int offset, int size) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, ComputeBuffer indirectBuffer, uint argsOffset) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, GraphicsBuffer indirectBuffer, uint argsOffset) { }

        // ---- ray tracing ----
        public void SetRayTracingShaderPass(RayTracingShader rayTracingShader, string passName) { }
        /// <summary>
        /// The ray tracing calls likewise bind nothing, build no acceleration structure and trace
        /// no rays.
        /// </summary>
        public void SetRayTracingAccelerationStructure(RayTracingShader rayTracingShader, int nameID, RayTracingAccelerationStructure rayTracingAccelerationStructure) { }
        public void SetRayTracingAccelerationStructure(RayTracingShader rayTracingShader, string name, RayTracingAccelerationStructure rayTracingAccelerationStructure) { }
        public void SetRayTracingAccelerationStructure(ComputeShader computeShader, int kernelIndex, int nameID, RayTracingAccelerationStructure rayTracingAccelerationStructure) { }
        public void SetRayTracingBufferParam(RayTracingShader rayTracingShader, int nameID, ComputeBuffer buffer) { }
        public void SetRayTracingBufferParam(RayTracingShader rayTracingShader, int nameID, GraphicsBuffer buffer) { }
        public void SetRayTracingBufferParam(RayTracingShader rayTracingShader, string name, GraphicsBuffer buffer) { }
        public void SetRayTracingConstantBufferParam(RayTracingShader rayTracingShader, int nameID, GraphicsBuffer buffer, int offset, int size) { }
        public void SetRayTracingConstantBufferParam(RayTracingShader rayTracingShader, int nameID, ComputeBuffer buffer, int offset, int size) { }
        public void SetRayTracingTextureParam(RayTracingShader rayTracingShader, int nameID, RenderTargetIdentifier rt) { }
        public void SetRayTracingTextureParam(RayTracingShader rayTracingShader, string name, RenderTargetIdentifier rt) { }
        public void SetRayTracingIntParam(RayTracingShader rayTracingShader, int nameID, int val) { }
        public void SetRayTracingIntParam(RayTracingShader rayTracingShader, string name, int val) { }
        public void SetRayTracingFloatParam(RayTracingShader rayTracingShader, int nameID, float val) { }
        public void SetRayTracingFloatParam(RayTracingShader rayTracingShader, string name, float val) { }
        public void SetRayTracingVectorParam(RayTracingShader rayTracingShader, int nameID, Vector4 val) { }
        public void SetRayTracingMatrixParam(RayTracingShader rayTracingShader, int nameID, Matrix4x4 val) { }
        public void DispatchRays(RayTracingShader rayTracingShader, string rayGenName, uint width, uint height, uint depth, Camera camera = null) { }
        public void BuildRayTracingAccelerationStructure(RayTracingAccelerationStructure accelerationStructure) { }
        public void BuildRayTracingAccelerationStructure(RayTracingAccelerationStructure accelerationStructure, Vector3 relativeOrigin) { }
        public void BuildRayTracingAccelerationStructure(RayTracingAccelerationStructure accelerationStructure, RayTracingAccelerationStructure.BuildSettings buildSettings) { }

        // ---- globals ----
        public void SetGlobalFloat(int nameID, float value) => Shader.SetGlobalFloat(nameID, value);
        /// <summary>
        /// In Unity a global set through a command buffer takes effect only when the buffer
        /// executes; here it reaches Shader at once, even if the buffer is never executed.
        /// </summary>
        public void SetGlobalFloat(string name, float value) => Shader.SetGlobalFloat(name, value);
        public void SetGlobalInt(int nameID, int value) => Shader.SetGlobalInt(nameID, value);
        public void SetGlobalInt(string name, int value) => Shader.SetGlobalInt(name, value);
        public void SetGlobalInteger(int nameID, int value) => Shader.SetGlobalInteger(nameID, value);
        public void SetGlobalInteger(string name, int value) => Shader.SetGlobalInteger(name, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Shader.SetGlobalVector(nameID, value);
        public void SetGlobalVector(string name, Vector4 value) => Shader.SetGlobalVector(name, value);
        public void SetGlobalColor(int nameID, Color value) => Shader.SetGlobalColor(nameID, value);
        public void SetGlobalColor(string name, Color value) => Shader.SetGlobalColor(name, value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Shader.SetGlobalMatrix(nameID, value);
        public void SetGlobalMatrix(string name, Matrix4x4 value) => Shader.SetGlobalMatrix(name, value);
        public void SetGlobalFloatArray(int nameID, float[] values) => Shader.SetGlobalFloatArray(nameID, values);
        public void SetGlobalVectorArray(int nameID, Vector4[] values) => Shader.SetGlobalVectorArray(nameID, values);
        public void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => Shader.SetGlobalMatrixArray(nameID, values);
        /// <summary>
        /// Unlike the global calls above, texture, buffer, constant buffer and depth bias globals
        /// are dropped and never reach Shader.
        /// </summary>
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value, RenderTextureSubElement element) { }
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) { }
        public void SetGlobalBuffer(string name, ComputeBuffer value) { }
        public void SetGlobalBuffer(int nameID, GraphicsBuffer value) { }
        public void SetGlobalBuffer(string name, GraphicsBuffer value) { }
        public void SetGlobalConstantBuffer(ComputeBuffer buffer, int nameID, int offset, int size) { }
        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, int nameID, int offset, int size) { }
        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, string name, int offset, int size) { }
        public void SetGlobalDepthBias(float bias, float slopeBias) { }

        // ---- keywords ----
        public void EnableShaderKeyword(string keyword) => Shader.EnableKeyword(keyword);
        public void DisableShaderKeyword(string keyword) => Shader.DisableKeyword(keyword);
        // Keyword calls are written three ways by callers (by value, `ref`, `in`): by value and `ref` are members here,
        // `in` is in CommandBufferKeywordExtensions.
        public void EnableKeyword(GlobalKeyword keyword) => Shader.EnableKeyword(keyword.name);
        public void EnableKeyword(ref GlobalKeyword keyword) => Shader.EnableKeyword(keyword.name);
        public void DisableKeyword(GlobalKeyword keyword) => Shader.DisableKeyword(keyword.name);
        public void DisableKeyword(ref GlobalKeyword keyword) => Shader.DisableKeyword(keyword.name);
        public void SetKeyword(GlobalKeyword keyword, bool value) => Shader.SetKeyword(keyword, value);
        public void SetKeyword(ref GlobalKeyword keyword, bool value) => Shader.SetKeyword(keyword, value);
        public void EnableKeyword(Material material, LocalKeyword keyword) => material.EnableKeyword(keyword);
        public void EnableKeyword(Material material, ref LocalKeyword keyword) => material.EnableKeyword(keyword);
        public void DisableKeyword(Material material, LocalKeyword keyword) => material.DisableKeyword(keyword);
        public void DisableKeyword(Material material, ref LocalKeyword keyword) => material.DisableKeyword(keyword);
        public void SetKeyword(Material material, LocalKeyword keyword, bool value) => material.SetKeyword(keyword, value);
        public void SetKeyword(Material material, ref LocalKeyword keyword, bool value) => material.SetKeyword(keyword, value);
        public void EnableKeyword(ComputeShader computeShader, LocalKeyword keyword) => computeShader.EnableKeyword(keyword);
        public void EnableKeyword(ComputeShader computeShader, ref LocalKeyword keyword) => computeShader.EnableKeyword(keyword);
        public void DisableKeyword(ComputeShader computeShader, LocalKeyword keyword) => computeShader.DisableKeyword(keyword);
        public void DisableKeyword(ComputeShader computeShader, ref LocalKeyword keyword) => computeShader.DisableKeyword(keyword);
        public void SetKeyword(ComputeShader computeShader, LocalKeyword keyword, bool value) => computeShader.SetKeyword(keyword, value);
        public void SetKeyword(ComputeShader computeShader, ref LocalKeyword keyword, bool value) => computeShader.SetKeyword(keyword, value);

        // ---- targets and draws ----
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        /// <summary>
        /// Render target, clear, blit and draw calls touch no texture, so reading a target
        /// afterwards shows nothing drawn by them.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction loadAction, RenderBufferStoreAction storeAction) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction colorLoadAction, RenderBufferStoreAction colorStoreAction, RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth, int mipLevel) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth, int mipLevel, CubemapFace cubemapFace) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderBufferLoadAction colorLoadAction, RenderBufferStoreAction colorStoreAction, RenderTargetIdentifier depth, RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction) { }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void SetRenderTarget(RenderTargetBinding binding) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth, uint stencil) { }
        public void ClearRenderTarget(RTClearFlags clearFlags, Color backgroundColor, float depth = 1f, uint stencil = 0) { }
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, int sourceDepthSlice, int destDepthSlice) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass, int destDepthSlice) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int indexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void DrawProceduralIndirect(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawProceduralIndirect(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawProceduralIndirect(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void DrawRendererList(RendererList rendererList) { }

        // ---- temporaries and copies ----
        public void GetTemporaryRT(int nameID, int width, int height) { }
        /// <summary>
        /// GetTemporaryRT allocates nothing under nameID, and ReleaseTemporaryRT has nothing to
        /// free; Unity creates the temporary texture when the buffer executes.
        /// </summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing, bool enableRandomWrite) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format, int antiAliasing) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format, int antiAliasing, bool enableRandomWrite) { }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc) { }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter) { }
        public void ReleaseTemporaryRT(int nameID) { }
        /// <summary>
        /// CopyTexture, CopyBuffer and GenerateMips move no data, while the SetBufferData calls
        /// below do write into the buffer at once.
        /// </summary>
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) { }
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, RenderTargetIdentifier dst, int dstElement) { }
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, RenderTargetIdentifier dst, int dstElement, int dstMip) { }
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, RenderTargetIdentifier dst, int dstElement, int dstMip, int dstX, int dstY) { }
        public void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest) { }
        /// <summary>
        /// Forwards to the buffer's own SetData immediately, where Unity uploads only at execution;
        /// a null buffer is skipped by the null-conditional call.
        /// </summary>
        public void SetBufferData(ComputeBuffer buffer, Array data) => buffer?.SetData(data);
        public void SetBufferData(ComputeBuffer buffer, Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => buffer?.SetData(data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetBufferData(GraphicsBuffer buffer, Array data) => buffer?.SetData(data);
        public void SetBufferData(GraphicsBuffer buffer, Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => buffer?.SetData(data, managedBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetBufferData<T>(ComputeBuffer buffer, NativeArray<T> data) where T : struct => buffer?.SetData(data);
        public void SetBufferData<T>(ComputeBuffer buffer, NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => buffer?.SetData(data, nativeBufferStartIndex, graphicsBufferStartIndex, count);
        public void SetBufferData<T>(GraphicsBuffer buffer, NativeArray<T> data) where T : struct => buffer?.SetData(data);
        public void SetBufferData<T>(GraphicsBuffer buffer, NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => buffer?.SetData(data, nativeBufferStartIndex, graphicsBufferStartIndex, count);
        public void GenerateMips(RenderTargetIdentifier rt) { }
        public void GenerateMips(RenderTexture rt) { }
        public void SetRandomWriteTarget(int index, RenderTargetIdentifier rt) { }
        public void SetRandomWriteTarget(int index, ComputeBuffer buffer, bool preserveCounterValue = false) { }
        public void SetRandomWriteTarget(int index, GraphicsBuffer buffer, bool preserveCounterValue = false) { }
        public void ClearRandomWriteTargets() { }

        // ---- state ----
        public void BeginSample(string name) { }
        /// <summary>
        /// Sampling markers, viewport, scissor, matrices, stereo mode and execution flags keep no
        /// state, so no later call can observe them.
        /// </summary>
        public void EndSample(string name) { }
        public void SetViewport(Rect pixelRect) { }
        public void EnableScissorRect(Rect scissor) { }
        public void DisableScissorRect() { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetProjectionMatrix(Matrix4x4 proj) { }
        public void SetViewMatrix(Matrix4x4 view) { }
        public void SetSinglePassStereo(SinglePassStereoMode mode) { }
        public void SetExecutionFlags(CommandBufferExecutionFlags flags) { }
        /// <summary>
        /// The source and any region arguments are ignored; the callback is passed to
        /// AsyncGPUReadbackRequest.FailLater instead of receiving data read back from the GPU as in
        /// Unity.
        /// </summary>
        public void RequestAsyncReadback(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadback(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadback(Texture src, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadback(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadback(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadback(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadbackRequest.FailLater(callback);
        /// <summary>
        /// The output array is left as it was.
        /// </summary>
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback) where T : struct => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback) where T : struct => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, Texture src, Action<AsyncGPUReadbackRequest> callback) where T : struct => AsyncGPUReadbackRequest.FailLater(callback);
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) where T : struct => AsyncGPUReadbackRequest.FailLater(callback);
        /// <summary>
        /// Fences are default-constructed and tied to no GPU work, and the wait calls below return
        /// at once.
        /// </summary>
        public GraphicsFence CreateGraphicsFence(GraphicsFenceType fenceType, SynchronisationStageFlags stage) => new GraphicsFence();
        public GraphicsFence CreateAsyncGraphicsFence() => new GraphicsFence();
        public GraphicsFence CreateAsyncGraphicsFence(SynchronisationStage stage) => new GraphicsFence();
        public void WaitOnAsyncGraphicsFence(GraphicsFence fence) { }
        public void WaitOnAsyncGraphicsFence(GraphicsFence fence, SynchronisationStageFlags stage) { }
        /// <summary>
        /// The native callback pointer is never invoked, whereas Unity calls it on the render
        /// thread.
        /// </summary>
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) { }
        public void BeginRenderPass(int width, int height, int samples, NativeArray<AttachmentDescriptor> attachments, int depthAttachmentIndex, NativeArray<SubPassDescriptor> subPasses) { }
        public void BeginRenderPass(int width, int height, int volumeDepth, int samples, NativeArray<AttachmentDescriptor> attachments, int depthAttachmentIndex, NativeArray<SubPassDescriptor> subPasses) { }
        public void EndRenderPass() { }
        public void WaitAllAsyncReadbackRequests() { }
        public void SetRayTracingBufferParam(RayTracingShader rayTracingShader, int nameID, GraphicsBufferHandle bufferHandle) { }
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    /// <summary>
    /// The cmd argument is unused: like the member overloads, these act on Shader, the material or
    /// the compute shader at the call.
    /// </summary>
    public static class CommandBufferKeywordExtensions
    {
        public static void EnableKeyword(this CommandBuffer cmd, in GlobalKeyword keyword) => Shader.EnableKeyword(keyword.name);
        public static void DisableKeyword(this CommandBuffer cmd, in GlobalKeyword keyword) => Shader.DisableKeyword(keyword.name);
        public static void SetKeyword(this CommandBuffer cmd, in GlobalKeyword keyword, bool value) => Shader.SetKeyword(keyword, value);
        public static void EnableKeyword(this CommandBuffer cmd, Material material, in LocalKeyword keyword) => material.EnableKeyword(keyword);
        public static void DisableKeyword(this CommandBuffer cmd, Material material, in LocalKeyword keyword) => material.DisableKeyword(keyword);
        public static void SetKeyword(this CommandBuffer cmd, Material material, in LocalKeyword keyword, bool value) => material.SetKeyword(keyword, value);
        public static void EnableKeyword(this CommandBuffer cmd, ComputeShader computeShader, in LocalKeyword keyword) => computeShader.EnableKeyword(keyword);
        public static void DisableKeyword(this CommandBuffer cmd, ComputeShader computeShader, in LocalKeyword keyword) => computeShader.DisableKeyword(keyword);
        public static void SetKeyword(this CommandBuffer cmd, ComputeShader computeShader, in LocalKeyword keyword, bool value) => computeShader.SetKeyword(keyword, value);
    }
}
