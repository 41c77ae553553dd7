/*
 * Keeps a static pool of up to 64 RenderTextures that can be reused across command buffers within
 * a frame. Most GetTemporaryRT overloads forward to CommandBuffer.GetTemporaryRT; only the
 * descriptor overload with supportsMultiCommandBuffer set uses the pool, where
 * TryFindRenderTexture reuses a free slot with an identical descriptor or fills an empty one, and
 * RegisterRenderTexture maps nameID to slot and texture back to nameID. ReleaseTemporaryRT returns
 * pooled textures to their slot, otherwise releasing through the command buffer. Create must run
 * first; each frame begin releases every slot and clears both maps.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{

public static class RenderTextureAllocator
{
    /// <summary>
    /// The pool never grows; once no slot is empty or reusable, a pooled request logs an error and
    /// registers nothing.
    /// </summary>
    private const int MaxSupportedRenderTextures = 64;

    /// <summary>
    /// None means the slot holds no texture, AllocatedButFree that it holds one a request with the
    /// same descriptor can take, AllocatedAndInUsed that it is bound to a nameID.
    /// </summary>
    public enum State
    {
        None = 0,
        AllocatedButFree,
        AllocatedAndInUsed
    }

    public struct RenderTextureAllocatorHandle
    {
        private const int MaxFrameIndex = 8;
        public State state;
        public int nameID;
        public RenderTextureDescriptor desc;
        public RenderTexture rt;

        /// <summary>
        /// Takes a texture from Unity's temporary pool and calls Create so the GPU resource exists
        /// at once rather than on first use, then binds it to nameID; the returned value is a copy
        /// of the updated slot.
        /// </summary>
        public static RenderTextureAllocatorHandle Allocate(ref RenderTextureAllocatorHandle hdl, int nameID, RenderTextureDescriptor desc, int frameIndex, FilterMode filterMode = FilterMode.Trilinear)
        {
            hdl.desc = desc;
            hdl.rt = RenderTexture.GetTemporary(desc);
            hdl.rt.filterMode = filterMode;
            hdl.rt.Create();
            AssignToID(ref hdl, nameID, frameIndex, filterMode);
            return hdl;
        }

        /// <summary>
        /// nameID is cleared even for an empty slot; the texture goes back to Unity's temporary
        /// pool and the slot returns to None only when it held one.
        /// </summary>
        public static void Free(ref RenderTextureAllocatorHandle hdl, int frameIndex)
        {
            hdl.nameID = -1;
            if (hdl.rt != null)
            {
                RenderTexture.ReleaseTemporary(hdl.rt);
                hdl.rt = null;
                hdl.state = State.None;
                hdl.desc = default;
            }
        }

        /// <summary>
        /// Keeps rt and desc, so the texture stays allocated and the slot can be matched again by
        /// descriptor before the frame ends.
        /// </summary>
        public static void Unassign(ref RenderTextureAllocatorHandle hdl)
        {
            hdl.state = State.AllocatedButFree;
            hdl.nameID = -1;
        }

        /// <summary>
        /// The filter mode is set on each assignment because a reused texture keeps the mode of its
        /// previous request.
        /// </summary>
        public static void AssignToID(ref RenderTextureAllocatorHandle hdl, int nameID, int frameIndex, FilterMode filterMode = FilterMode.Trilinear)
        {
            hdl.nameID = nameID;
            hdl.state = State.AllocatedAndInUsed;
            hdl.rt.filterMode = filterMode;
        }
    }

    private static int FrameIndex;
    private static RenderTextureAllocatorHandle[] _rtHandles;
    /// <summary>
    /// Maps nameID to slot index, with _rtNameIDs as the reverse map from texture to nameID; both
    /// are created on the first registration and stay null until then, so lookups check for null.
    /// </summary>
    private static Dictionary<int, int> _rtHandleIndices;
    private static Dictionary<RenderTexture, int> _rtNameIDs;

    /// <summary>
    /// TryFindRenderTexture returns false while _rtHandles is null, so this must run before pooled
    /// requests; every slot starts as None with nameID -1.
    /// </summary>
    public static void Create()
    {
        DrasarioRenderPipelineEvent.AttachFrameEvent(OnBeginFrame, DrasarioRenderPipelineEvent.Type.Begin);

        _rtHandles = new RenderTextureAllocatorHandle[MaxSupportedRenderTextures];
        for (int i = 0; i < _rtHandles.Length; i++)
        {
            _rtHandles[i] = new RenderTextureAllocatorHandle
            {
                state = State.None,
                nameID = -1,
                desc = default,
                rt = null
            };
        }

        FrameIndex = 0;
    }

    public static void Dispose()
    {
        DrasarioRenderPipelineEvent.DetachFrameEvent(OnBeginFrame, DrasarioRenderPipelineEvent.Type.Begin);
        _rtHandleIndices = null;
        _rtNameIDs = null;

        if (_rtHandles != null)
        {
            for (int i = 0; i < _rtHandles.Length; ++i)
            {
                if (_rtHandles[i].rt != null)
                {
                    RenderTexture.ReleaseTemporary(_rtHandles[i].rt);
                    _rtHandles[i].rt = null;
                }
            }
        }

        _rtHandles = null;
    }

    /// <summary>
    /// The name argument is unused here and in the other forwarding overloads; textures made this
    /// way exist only in the command buffer under nameID, so GetTexture returns null for them.
    /// </summary>
    public static void GetTemporaryRT(CommandBuffer commandBuffer, string name, int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format, int antiAliasing, bool enableRandomWrite)
    {
        commandBuffer.GetTemporaryRT(nameID, width, height, depthBuffer, filter, format, antiAliasing, enableRandomWrite);
    }

    public static void GetTemporaryRT(CommandBuffer commandBuffer, string name, int nameID, int width, int height, int depthBuffer, FilterMode filter, GraphicsFormat format, int antiAliasing)
    {
        commandBuffer.GetTemporaryRT(nameID, width, height, depthBuffer, filter, format, antiAliasing);
    }

    public static void GetTemporaryRT(CommandBuffer commandBuffer, string name, int nameID, RenderTextureDescriptor desc, FilterMode filter)
    {
        commandBuffer.GetTemporaryRT(nameID, desc, filter);
    }

    public static void GetTemporaryRT(CommandBuffer commandBuffer, int nameID, string name, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        commandBuffer.GetTemporaryRT(nameID, width, height, depthBuffer, filter, format, readWrite);
    }

    /// <summary>
    /// When pooled, nothing is recorded on commandBuffer: the texture is a real RenderTexture
    /// reused or allocated immediately and reachable by nameID through GetTexture and
    /// RenderTargetID from any command buffer.
    /// </summary>
    public static void GetTemporaryRT(CommandBuffer commandBuffer, string name, int nameID, RenderTextureDescriptor desc, bool supportsMultiCommandBuffer = false, FilterMode filterMode = FilterMode.Trilinear)
    {
        if (supportsMultiCommandBuffer)
        {
            if (TryFindRenderTexture(nameID, in desc, out int index, out RenderTexture rt, filterMode))
            {
                // Not consume and associate to the given value.
                RegisterRenderTexture(nameID, rt, index);
            }
        }
        else
        {
            commandBuffer.GetTemporaryRT(nameID, desc);
        }
    }

    public static void GetTemporaryRT(CommandBuffer commandBuffer, string name, int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing, bool enableRandomWrite)
    {
        commandBuffer.GetTemporaryRT(nameID, width, height, depthBuffer, filter, format, readWrite, antiAliasing, enableRandomWrite);
    }

    public static void GetTemporaryRT(CommandBuffer commandBuffer, string name, int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
    {
        commandBuffer.GetTemporaryRT(nameID, width, height, depthBuffer, filter, format);
    }

    /// <summary>
    /// A false result from UnregisterRenderTexture means the nameID was not pooled, so the release
    /// goes to commandBuffer instead.
    /// </summary>
    public static void ReleaseTemporaryRT(CommandBuffer commandBuffer, string name, int nameID)
    {
        if (!UnregisterRenderTexture(nameID))
        {
            commandBuffer.ReleaseTemporaryRT(nameID);
        }
    }

    /// <summary>
    /// Only pooled textures can be released by object; an unmapped texture just logs an error and
    /// commandBuffer is not used.
    /// </summary>
    public static void ReleaseTemporaryRT(CommandBuffer commandBuffer, string name, RenderTexture rt)
    {
        int nameID;
        if (!UnregisterRenderTexture(rt, out nameID))
        {
            IDrasarioLogger.LogError<GraphicsLogTag>("NOPE 4");
        }
    }

    public static RenderTexture GetTexture(int nameID)
    {
        int index;
        if (_rtHandleIndices != null && _rtHandleIndices.TryGetValue(nameID, out index))
            return _rtHandles[index].rt;
        return null;
    }

    /// <summary>
    /// Pooled nameIDs resolve to the RenderTexture itself, others to the nameID identifier used by
    /// command-buffer temporaries; mip level is always 0.
    /// </summary>
    public static RenderTargetIdentifier RenderTargetID(int nameID, int depthSlice = 0)
    {
        RenderTexture rt = GetTexture(nameID);
        if (rt != null)
            return new RenderTargetIdentifier(rt, 0, CubemapFace.Unknown, depthSlice);
        return new RenderTargetIdentifier(nameID, 0, CubemapFace.Unknown, depthSlice);
    }

    /// <summary>
    /// Scans all slots once: the first free slot whose descriptor matches is reused, and the first
    /// empty slot is remembered for a new allocation; in-use slots are skipped. A 1920x1080 request
    /// with slot 2 free at 1920x1080 reuses slot 2; with slot 2 free at 1280x720 and slot 5 empty,
    /// it allocates into slot 5.
    /// </summary>
    private unsafe static bool TryFindRenderTexture(int nameID, in RenderTextureDescriptor desc, out int index, out RenderTexture rt, FilterMode filterMode = FilterMode.Trilinear)
    {
        index = -1;
        rt = null;
        if (_rtHandles == null)
            return false;
        int emptyRTHandleIndex = -1;
        // desc is an in parameter, so it must be pinned before its address can be passed to
        // MemCmp.
        fixed (RenderTextureDescriptor* descPtr = &desc)
        for (int i = 0; i < _rtHandles.Length; ++i)
        {
            if (_rtHandles[i].state == State.AllocatedButFree)
            {
                fixed (RenderTextureDescriptor* tempRTDesc = &_rtHandles[i].desc)
                {
                    // Compares the whole struct byte for byte, so any differing field, including
                    // flags or mip count, prevents reuse.
                    if (Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCmp(descPtr, tempRTDesc, Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<RenderTextureDescriptor>()) == 0)
                    {
                        index = i;
                        RenderTextureAllocatorHandle.AssignToID(ref _rtHandles[i], nameID, FrameIndex, filterMode);

                        break;
                    }
                }
            }
            else if (_rtHandles[i].state == State.None)
            {
                if (emptyRTHandleIndex == -1)
                    emptyRTHandleIndex = i;
            }
        }

        if (index == -1)
        {
            // Free slots with a different descriptor are not reclaimed, so this is reached when no
            // slot is None and none matches.
            if (emptyRTHandleIndex == -1)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("We did not find any temporary texture available.");
            }
            else
            {
                index = emptyRTHandleIndex;
                RenderTextureAllocatorHandle.Allocate(ref _rtHandles[index], nameID, desc, FrameIndex, filterMode);
            }
        }

        if (index != -1)
        {
            rt = _rtHandles[index].rt;
            return true;
        }
        return false;
    }

    private static void RegisterRenderTexture(int nameID, RenderTexture rt, int index)
    {
        if (_rtHandleIndices == null)
            _rtHandleIndices = new Dictionary<int, int>();
        if (_rtNameIDs == null)
            _rtNameIDs = new Dictionary<RenderTexture, int>();

        // A nameID already mapped, or a texture already mapped under another nameID, is rejected
        // with an error and leaves both maps unchanged.
        if (!_rtHandleIndices.ContainsKey(nameID))
        {
            if (_rtNameIDs.ContainsKey(rt))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>($"Cannot register temporary render texture as it has been already registered {nameID}=> {rt.descriptor}.");
                return;
            }

            _rtHandleIndices.Add(nameID, index);
            _rtNameIDs.Add(rt, nameID);
        }
        else
        {
            // Fatal error we should unregister the temp RT when finished.
            IDrasarioLogger.LogError<GraphicsLogTag>($"Cannot register temporary render texture as it has been already registered {nameID}=> {rt.descriptor}.");
        }
    }

    private static bool UnregisterRenderTexture(int nameID)
    {
        if (_rtHandleIndices == null)
            return false;
        if (_rtNameIDs == null)
            return false;

        if (_rtHandleIndices.ContainsKey(nameID))
        {
            int rtHandleIndex = _rtHandleIndices[nameID];
            RenderTextureAllocatorHandle.Unassign(ref _rtHandles[rtHandleIndex]);
            _rtHandleIndices.Remove(nameID);
            // Unassign left rt in the slot, so the texture can still be read here to remove it
            // from the reverse map.
            _rtNameIDs.Remove(_rtHandles[rtHandleIndex].rt);
            return true;
        }
        return false;
    }

    private static bool UnregisterRenderTexture(RenderTexture rt, out int nameID)
    {
        nameID = -1;
        if (_rtHandleIndices == null)
            return false;
        if (_rtNameIDs == null)
            return false;

        if (_rtNameIDs.ContainsKey(rt))
        {
            nameID = _rtNameIDs[rt];
            int rtHandleIndex = _rtHandleIndices[nameID];
            RenderTextureAllocatorHandle.Unassign(ref _rtHandles[rtHandleIndex]);
            _rtHandleIndices.Remove(nameID);
            _rtNameIDs.Remove(rt);
            return true;
        }
        return false;
    }

#region Frame event

    /// <summary>
    /// Slots still in use are reported, then every slot, free or not, returns its texture to
    /// Unity's temporary pool and becomes None, so pooled textures are released at the next frame
    /// begin.
    /// </summary>
    private static void OnBeginFrame(ScriptableRenderContext ctx, CommandBuffer cmdBuffer, List<Camera> cameras)
    {
        if (_rtHandles == null)
            return;

        for (int i = 0; i < _rtHandles.Length; ++i)
        {
            ref RenderTextureAllocatorHandle rtHandle = ref _rtHandles[i];
            if (rtHandle.state == State.AllocatedAndInUsed)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>($"Some temporary textures have not been released {rtHandle.nameID} ({rtHandle.desc.width},{rtHandle.desc.height}, {rtHandle.desc.graphicsFormat})");
            }

            RenderTextureAllocatorHandle.Free(ref rtHandle, FrameIndex);
        }

        _rtHandleIndices?.Clear();
        _rtNameIDs?.Clear();
    }

#endregion
}

}
