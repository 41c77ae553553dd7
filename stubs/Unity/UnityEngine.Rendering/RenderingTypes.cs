// Stand-in for the Unity engine (UnityEngine.Rendering value types: keywords, render targets, vertex layout,
// culling, render states): not the engine; plain data holders, nothing reaches a GPU.
using System;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public readonly struct GlobalKeyword
    {
        public readonly string name;
        GlobalKeyword(string name) { this.name = name; }
        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }

    public readonly struct LocalKeyword : IEquatable<LocalKeyword>
    {
        readonly string m_Name;
        readonly bool m_Valid;
        /// <summary>
        /// isValid is true whenever shader and name are non-null. Unlike Unity, the stub never
        /// checks that the shader declares the keyword.
        /// </summary>
        public LocalKeyword(Shader shader, string name) { m_Name = name; m_Valid = shader != null && name != null; }
        public LocalKeyword(ComputeShader shader, string name) { m_Name = name; m_Valid = shader != null && name != null; }
        public string name => m_Name;
        public bool isValid => m_Valid;
        public bool Equals(LocalKeyword rhs) => m_Name == rhs.m_Name;
        public override bool Equals(object o) => o is LocalKeyword k && Equals(k);
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
        public static bool operator ==(LocalKeyword lhs, LocalKeyword rhs) => lhs.Equals(rhs);
        public static bool operator !=(LocalKeyword lhs, LocalKeyword rhs) => !lhs.Equals(rhs);
        public override string ToString() => m_Name;
    }

    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        BuiltinRenderTextureType m_Type;
        int m_NameID;
        int m_InstanceID; // the engine's identifier holds the texture's instance id, so it stays unmanaged
        int m_MipLevel;
        CubemapFace m_CubeFace;
        int m_DepthSlice;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this = default; m_Type = type; m_NameID = -1; m_DepthSlice = 0; }
        public RenderTargetIdentifier(BuiltinRenderTextureType type, int mipLevel = 0, CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0) { this = default; m_Type = type; m_NameID = -1; m_MipLevel = mipLevel; m_CubeFace = cubeFace; m_DepthSlice = depthSlice; }
        public RenderTargetIdentifier(string name) { this = default; m_Type = BuiltinRenderTextureType.PropertyName; m_NameID = Shader.PropertyToID(name); }
        public RenderTargetIdentifier(int nameID) { this = default; m_Type = BuiltinRenderTextureType.PropertyName; m_NameID = nameID; }
        public RenderTargetIdentifier(int nameID, int mipLevel = 0, CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0) { this = default; m_Type = BuiltinRenderTextureType.PropertyName; m_NameID = nameID; m_MipLevel = mipLevel; m_CubeFace = cubeFace; m_DepthSlice = depthSlice; }
        public RenderTargetIdentifier(RenderTargetIdentifier renderTargetIdentifier, int mipLevel, CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0) { this = renderTargetIdentifier; m_MipLevel = mipLevel; m_CubeFace = cubeFace; m_DepthSlice = depthSlice; }
        public RenderTargetIdentifier(Texture tex) { this = default; m_Type = tex == null ? BuiltinRenderTextureType.None : BuiltinRenderTextureType.BindableTexture; m_NameID = -1; m_InstanceID = tex == null ? 0 : tex.GetInstanceID(); }
        public RenderTargetIdentifier(Texture tex, int mipLevel = 0, CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0) { this = new RenderTargetIdentifier(tex); m_MipLevel = mipLevel; m_CubeFace = cubeFace; m_DepthSlice = depthSlice; }
        /// <summary>
        /// The buffer argument is ignored, unlike Unity, which keeps the buffer's pointer. So any
        /// two buffers with the same mip, face and slice give equal identifiers.
        /// </summary>
        public RenderTargetIdentifier(RenderBuffer buf, int mipLevel = 0, CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0) { this = default; m_Type = BuiltinRenderTextureType.BufferPtr; m_NameID = -1; m_MipLevel = mipLevel; m_CubeFace = cubeFace; m_DepthSlice = depthSlice; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new RenderTargetIdentifier(buf);

        public bool Equals(RenderTargetIdentifier rhs) => m_Type == rhs.m_Type && m_NameID == rhs.m_NameID && m_InstanceID == rhs.m_InstanceID && m_MipLevel == rhs.m_MipLevel && m_CubeFace == rhs.m_CubeFace && m_DepthSlice == rhs.m_DepthSlice;
        public override bool Equals(object obj) => obj is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_Type, m_NameID, m_InstanceID, m_MipLevel, m_CubeFace, m_DepthSlice);
        public static bool operator ==(RenderTargetIdentifier lhs, RenderTargetIdentifier rhs) => lhs.Equals(rhs);
        public static bool operator !=(RenderTargetIdentifier lhs, RenderTargetIdentifier rhs) => !lhs.Equals(rhs);
        public override string ToString() => $"Type {m_Type} NameID {m_NameID}";
    }

    public struct RenderTargetBinding
    {
        public RenderTargetIdentifier[] colorRenderTargets { get; set; }
        public RenderTargetIdentifier depthRenderTarget { get; set; }
        public RenderBufferLoadAction[] colorLoadActions { get; set; }
        public RenderBufferStoreAction[] colorStoreActions { get; set; }
        public RenderBufferLoadAction depthLoadAction { get; set; }
        public RenderBufferStoreAction depthStoreAction { get; set; }
        public RenderTargetBinding(RenderTargetIdentifier[] colorRenderTargets, RenderBufferLoadAction[] colorLoadActions, RenderBufferStoreAction[] colorStoreActions, RenderTargetIdentifier depthRenderTarget, RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction)
        {
            this.colorRenderTargets = colorRenderTargets; this.colorLoadActions = colorLoadActions; this.colorStoreActions = colorStoreActions;
            this.depthRenderTarget = depthRenderTarget; this.depthLoadAction = depthLoadAction; this.depthStoreAction = depthStoreAction;
        }
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int vertexCount { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this = default; this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
    }

    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        /// <summary>
        /// The coefficients live in an array made on first write. Copies of one value share that
        /// array, so a write through one copy shows in the others until Clear. Unity holds the 27
        /// floats by value.
        /// </summary>
        float[] m_Coefficients;
        float[] Coefficients => m_Coefficients ??= new float[27];
        public float this[int rgb, int coefficient]
        {
            get => m_Coefficients == null ? 0f : m_Coefficients[rgb * 9 + coefficient];
            set => Coefficients[rgb * 9 + coefficient] = value;
        }
        public void Clear() { m_Coefficients = null; }
        /// <summary>
        /// Each result is just the first coefficient of each of the three channels, with alpha 1,
        /// whatever the directions. Unity evaluates the full harmonics per direction. The length of
        /// results sets the loop count, so directions is never read.
        /// </summary>
        public void Evaluate(Vector3[] directions, Color[] results) { for (int i = 0; i < results.Length; i++) results[i] = new Color(this[0, 0], this[1, 0], this[2, 0], 1f); }
        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++) if (this[i / 9, i % 9] != other[i / 9, i % 9]) return false;
            return true;
        }
        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 o && Equals(o);
        public override int GetHashCode() => 0;
        public static bool operator ==(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) => lhs.Equals(rhs);
        public static bool operator !=(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) => !lhs.Equals(rhs);
    }

    public struct AsyncGPUReadbackRequest
    {
        bool m_Done, m_Error;
        /// <summary>
        /// Both flags are true from the start, so a caller polling done sees the failure at once,
        /// before any scheduled callback runs. In Unity a request normally reports done only later.
        /// </summary>
        internal static AsyncGPUReadbackRequest Failed() => new AsyncGPUReadbackRequest { m_Done = true, m_Error = true };
        /// <summary>No GPU to read from: the request fails, and its callback runs in the next frame, as the engine's do.</summary>
        internal static AsyncGPUReadbackRequest FailLater(Action<AsyncGPUReadbackRequest> callback)
        {
            AsyncGPUReadbackRequest r = Failed();
            if (callback != null) UnityEngine.StandIn.Engine.Schedule(0f, () => callback(r));
            return r;
        }
        public bool done => m_Done;
        public bool hasError => m_Error;
        public int layerCount => 0;
        public int width => 0;
        public int height => 0;
        public int depth => 0;
        public void Update() { }
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(0, Allocator.Temp);
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => AsyncGPUReadbackRequest.FailLater(callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => AsyncGPUReadbackRequest.FailLater(callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null) => AsyncGPUReadbackRequest.FailLater(callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) => AsyncGPUReadbackRequest.FailLater(callback);
    }

    public struct GraphicsFence
    {
        /// <summary>
        /// Always passed, unlike Unity, where a fence can still be pending.
        /// </summary>
        public bool passed => true;
    }

    public struct GraphicsBufferHandle : IEquatable<GraphicsBufferHandle>
    {
        public uint value;
        public bool Equals(GraphicsBufferHandle other) => value == other.value;
        public override bool Equals(object obj) => obj is GraphicsBufferHandle h && Equals(h);
        public override int GetHashCode() => (int)value;
        public static bool operator ==(GraphicsBufferHandle a, GraphicsBufferHandle b) => a.value == b.value;
        public static bool operator !=(GraphicsBufferHandle a, GraphicsBufferHandle b) => a.value != b.value;
    }

    public struct ShaderTagId : IEquatable<ShaderTagId>
    {
        int m_Id;
        public ShaderTagId(string name) { m_Id = name == null ? 0 : Shader.PropertyToID(name); this.name = name; }
        public string name { get; }
        public bool Equals(ShaderTagId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is ShaderTagId s && Equals(s);
        public override int GetHashCode() => m_Id;
        public static bool operator ==(ShaderTagId a, ShaderTagId b) => a.m_Id == b.m_Id;
        public static bool operator !=(ShaderTagId a, ShaderTagId b) => a.m_Id != b.m_Id;
        public static explicit operator ShaderTagId(string name) => new ShaderTagId(name);
        public static explicit operator string(ShaderTagId tagId) => tagId.name;
    }

    public struct RenderQueueRange
    {
        public static readonly RenderQueueRange all = new RenderQueueRange(0, 5000);
        public static readonly RenderQueueRange opaque = new RenderQueueRange(0, 2500);
        public static readonly RenderQueueRange transparent = new RenderQueueRange(2501, 5000);
        public RenderQueueRange(int lowerBound, int upperBound) { this.lowerBound = lowerBound; this.upperBound = upperBound; }
        public int lowerBound { get; set; }
        public int upperBound { get; set; }
    }

    public struct ShadowSplitData
    {
        public int cullingPlaneCount { get; set; }
        public Vector4 cullingSphere { get; set; }
        public float shadowCascadeBlendCullingFactor { get; set; }
        public float cullingNearPlane { get; set; }
        public Matrix4x4 cullingMatrix { get; set; }
        public static int maximumCullingPlaneCount => 10;
        /// <summary>
        /// Planes sit in a 10-slot array made on the first set and shared by copies of the struct,
        /// where Unity holds them by value. An index outside 0 to 9 throws.
        /// </summary>
        Plane[] m_Planes;
        public Plane GetCullingPlane(int index) => m_Planes == null ? default : m_Planes[index];
        public void SetCullingPlane(int index, Plane plane) { m_Planes ??= new Plane[10]; m_Planes[index] = plane; }
    }

    public struct AttachmentDescriptor
    {
        public RenderBufferLoadAction loadAction { get; set; }
        public RenderBufferStoreAction storeAction { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTargetIdentifier loadStoreTarget { get; set; }
        public RenderTargetIdentifier resolveTarget { get; set; }
        public Color clearColor { get; set; }
        public float clearDepth { get; set; }
        public uint clearStencil { get; set; }
        public AttachmentDescriptor(GraphicsFormat format) { this = default; graphicsFormat = format; }
        public AttachmentDescriptor(RenderTextureFormat format) { this = default; this.format = format; }
        /// <summary>
        /// Only the target is stored. Unity also sets loadAction to Load or DontCare and
        /// storeAction to Store or DontCare from the two flags; here both actions stay as they
        /// were.
        /// </summary>
        public void ConfigureTarget(RenderTargetIdentifier target, bool loadExistingContents, bool storeResults) { loadStoreTarget = target; }
    }

    public struct AttachmentIndexArray
    {
        int[] m_Values;
        public AttachmentIndexArray(int numAttachments) { m_Values = new int[numAttachments]; Length = numAttachments; }
        public AttachmentIndexArray(int[] attachments) { m_Values = (int[])attachments.Clone(); Length = attachments.Length; }
        public AttachmentIndexArray(NativeArray<int> attachments) { m_Values = attachments.ToArray(); Length = m_Values.Length; }
        public int this[int index] { get => m_Values[index]; set => m_Values[index] = value; }
        public int Length { get; }
    }

    public struct SubPassDescriptor
    {
        public AttachmentIndexArray inputs;
        public AttachmentIndexArray colorOutputs;
        public SubPassFlags flags;
    }

    [Flags] public enum SubPassFlags { None = 0 }

    public struct RenderStateBlock
    {
        public RenderStateBlock(RenderStateMask mask) { this = default; this.mask = mask; }
        public RenderStateMask mask { get; set; }
        public DepthState depthState { get; set; }
        public StencilState stencilState { get; set; }
        public int stencilReference { get; set; }
    }

    public struct RasterState
    {
        public static readonly RasterState defaultValue = new RasterState(CullMode.Back);
        public RasterState(CullMode cullingMode = CullMode.Back, int offsetUnits = 0, float offsetFactor = 0f, bool depthClip = true) { this = default; this.cullingMode = cullingMode; this.offsetUnits = offsetUnits; this.offsetFactor = offsetFactor; this.depthClip = depthClip; }
        public CullMode cullingMode { get; set; }
        public bool depthClip { get; set; }
        public int offsetUnits { get; set; }
        public float offsetFactor { get; set; }
    }
    public struct DepthState
    {
        public static DepthState defaultValue => new DepthState(true, CompareFunction.Less);
        public DepthState(bool writeEnabled = true, CompareFunction compareFunction = CompareFunction.Less) { this.writeEnabled = writeEnabled; this.compareFunction = compareFunction; }
        public bool writeEnabled { get; set; }
        public CompareFunction compareFunction { get; set; }
    }
    public struct StencilState
    {
        public static StencilState defaultValue => new StencilState(true);
        public StencilState(bool enabled = true, byte readMask = 255, byte writeMask = 255, CompareFunction compareFunction = CompareFunction.Always, StencilOp passOperation = StencilOp.Keep, StencilOp failOperation = StencilOp.Keep, StencilOp zFailOperation = StencilOp.Keep)
        { this = default; this.enabled = enabled; this.readMask = readMask; this.writeMask = writeMask; SetCompareFunction(compareFunction); SetPassOperation(passOperation); SetFailOperation(failOperation); SetZFailOperation(zFailOperation); }
        public bool enabled { get; set; }
        public byte readMask { get; set; }
        public byte writeMask { get; set; }
        public CompareFunction compareFunctionFront { get; set; }
        public CompareFunction compareFunctionBack { get; set; }
        public StencilOp passOperationFront { get; set; }
        public StencilOp passOperationBack { get; set; }
        public StencilOp failOperationFront { get; set; }
        public StencilOp failOperationBack { get; set; }
        public StencilOp zFailOperationFront { get; set; }
        public StencilOp zFailOperationBack { get; set; }
        public void SetCompareFunction(CompareFunction value) { compareFunctionFront = value; compareFunctionBack = value; }
        public void SetPassOperation(StencilOp value) { passOperationFront = value; passOperationBack = value; }
        public void SetFailOperation(StencilOp value) { failOperationFront = value; failOperationBack = value; }
        public void SetZFailOperation(StencilOp value) { zFailOperationFront = value; zFailOperationBack = value; }
    }
}
