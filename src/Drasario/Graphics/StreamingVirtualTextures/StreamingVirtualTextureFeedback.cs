/*
 * Manages the GPU feedback pass for streaming virtual textures, with one feedback stack per SVT
 * stack. Each frame, RefreshFeedback resets the view count and advances a frame counter exposed to
 * shaders. AddView (up to eight per frame) then sizes and clears a uint render target per stack,
 * which Resolve compacts into a resolved-data buffer and a count buffer. CopyToReadback queues
 * those buffers for CPU readback. FeedbackData packs slice, mip and page index into one uint, and
 * the Dispose methods release every GPU resource that the Create methods allocated.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public struct StreamingVirtualTextureFeedback
    {
        static readonly string Identifier = "StreamingVirtualTextureFeedback";

        public static class Uniforms
        {
            /// <summary>
            /// Global shader properties: the current feedback frame index and the texel size of the
            /// feedback surface for the current view.
            /// </summary>
            public static readonly int SVTFeedbackFrameCount   = Shader.PropertyToID("_drasarioSVTFeedbackFrameCount");
            public static readonly int SVTFeedbackTexelSize    = Shader.PropertyToID("_drasarioSVTFeedbackTexelSize");
        }

        public static readonly int TmpRadixSortTexNameID = Shader.PropertyToID("SVT_TmpRadixSortTexNameID");

        /// <summary>
        /// The feedback buffers are structured buffers that can be both the source and the
        /// destination of copies, which the readback copy and the clears rely on.
        /// </summary>
        public static readonly GraphicsBuffer.Target BufferTargetFlags = 
            GraphicsBuffer.Target.Structured| 
            GraphicsBuffer.Target.CopySource|
            GraphicsBuffer.Target.CopyDestination;

        /// <summary>
        /// Cycles from 0 to resolutionFactor² − 1. For example, a factor of 8 gives 64 distinct
        /// frame indices before it repeats.
        /// </summary>
        public int frameCount;
        /// <summary>
        /// Divides the render resolution to get the feedback resolution in each dimension.
        /// </summary>
        public uint resolutionFactor;
        public GraphicsBuffer clearCounterBuffer;
        public ClearBufferCompute clear;
        public StreamingVirtualTextureResolveFeedback resolve;
        public FeedbackStack[] stacks;
        /// <summary>
        /// viewCount is the number of views added this frame; currentView is the index of the last
        /// one, or ~0u when there is none or the limit is reached.
        /// </summary>
        public uint viewCount;
        public uint currentView;
        /// <summary>
        /// Total number of feedback texels over all views added this frame.
        /// </summary>
        public uint feedbackDataCount;

        public struct FeedbackStackView
        {
            public RenderTexture rt;

            // Reset is done every frame for each views.
            public static void Reset(ref FeedbackStackView view, CommandBuffer cmdBuffer, in ClearBufferCompute clear, in RenderTextureDescriptor desc)
            {
                // The render target is created on first use and recreated when the requested width
                // or height changes. It is then cleared to FeedbackData.InvalidValue so that
                // texels left unwritten read as invalid.
                if (view.rt == null)
                {
                    view.rt = new RenderTexture(desc);
                    view.rt.name = "FeedbackStackViewRT";
                    view.rt.Create();
                }

                if ((view.rt.descriptor.width != desc.width) || (view.rt.descriptor.height != desc.height))
                {
                    GraphicsHelper.DisposeRenderTexture(ref view.rt);
                    view.rt = new RenderTexture(desc);
                    view.rt.name = "FeedbackStackViewRT";
                    view.rt.Create();
                }

                RenderTextureData rtData = new RenderTextureData(view.rt, desc);
                // The unchecked cast turns the all-ones uint into the int -1, which keeps every
                // bit set.
                ClearBufferCompute.Execute(in clear, cmdBuffer, rtData, unchecked((int)FeedbackData.InvalidValue));
            }

            // Dispose need to be called, because we refresh the render target size, so they might need to be freed
            // if the resolution change.
            public static void Dispose(ref FeedbackStackView view)
            {
                // Releases the view's render target if one was ever created, leaving the view
                // ready to be recreated by Reset.
                if (view.rt != null)
                {
                    GraphicsHelper.DisposeRenderTexture(ref view.rt);
                }
            }
        }

        // One FeedbackStack per SVT stack.
        public struct FeedbackStack
        {
            /// <summary>
            /// Upper bound on views per frame; AddView refuses further views once this many exist.
            /// </summary>
            public const uint MaxViewCount = 8;
            public const uint InvalidFeedbackView = 0xFFFFFFFF;

            /// <summary>
            /// Allocated lazily in Refresh with stateCount uints, and reallocated only when that
            /// count changes.
            /// </summary>
            public GraphicsBuffer bitFieldState;

            public uint indirectionSize;
            public uint pageCountPerTextureMipChain;

            public uint uavRegister;

            /// <summary>
            /// CPU readback of the resolved feedback data together with its element count.
            /// </summary>
            public GraphicsReadbackWithCount<FeedbackData> readbacks;
            public NativeUnityResource.GraphicsBuffer resolvedDataBuffer; // FeedbackData
            public NativeUnityResource.GraphicsBuffer countBuffer;        // int

            // It contains the descriptor that is used to create the render texture
            public FeedbackStackView[] views;

            /// <summary>
            /// Allocates a one-uint count buffer initialized from clearArray and a resolved-data
            /// buffer of maxFeedbackPerFrame uints. View render targets and the bitfield buffer
            /// start empty and are created later by Reset and Refresh.
            /// </summary>
            public static FeedbackStack Create(uint uavRegister, uint maxFeedbackPerFrame, ref NativeArray<uint> clearArray)
            {
                GraphicsBuffer countBuffer = new GraphicsBuffer(BufferTargetFlags, GraphicsBuffer.UsageFlags.None, 1, sizeof(uint));
                countBuffer.name = "SVT.FeedbackCountBuffer";
                countBuffer.SetData(clearArray);

                GraphicsBuffer dataBuffer = new GraphicsBuffer(BufferTargetFlags, GraphicsBuffer.UsageFlags.None, (int)maxFeedbackPerFrame, sizeof(uint));
                dataBuffer.name = "SVT.FeedbackResolvedBuffer";

                var stack = new FeedbackStack()
                {
                    readbacks = GraphicsReadbackWithCount<FeedbackData>.Create(maxFeedbackPerFrame, NativeFallbackFlags.None),
                    uavRegister = uavRegister,
                    resolvedDataBuffer = NativeUnityResource.GraphicsBuffer.Create(dataBuffer),
                    countBuffer = NativeUnityResource.GraphicsBuffer.Create(countBuffer),
                    views = new FeedbackStackView[StreamingVirtualTextureFeedback.FeedbackStack.MaxViewCount],
                    bitFieldState = null
                };

                return stack;
            }

            /// <summary>
            /// Clears the count buffer to zero and the bitfield state buffer to zero, then stores
            /// the indirection parameters that Resolve passes to the resolve shader.
            /// </summary>
            public static void Refresh(ref FeedbackStack stack, CommandBuffer cmdBuffer, in ClearBufferCompute clear, GraphicsBuffer clearCounterBuffer, uint stateCount, uint indirectionSize, uint pageCountPerTextureMipChain)
            {
                var countBuffer = stack.countBuffer.unity;
                ClearBufferCompute.Execute(in clear, cmdBuffer, countBuffer, 0);

                // Reallocating only on a size change avoids creating a new buffer every frame; the
                // old one is disposed first.
                if (stack.bitFieldState == null || (uint)stack.bitFieldState.count != stateCount)
                {
                    stack.bitFieldState?.Dispose();
                    stack.bitFieldState = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (int)stateCount, sizeof(uint));
                    stack.bitFieldState.name = "SVT.FeedbackBitFieldState";
                }
                
                ClearBufferCompute.Execute(in clear, cmdBuffer, stack.bitFieldState, 0);

                stack.indirectionSize = indirectionSize;
                stack.pageCountPerTextureMipChain = pageCountPerTextureMipChain;
            }

            /// <summary>
            /// Copies the resolved data and its count into the stack's readback, declaring that
            /// both buffers were last written by a shader.
            /// </summary>
            public static void CopyToReadback(ref FeedbackStack feedbackStack, in NativeUnityResource.GraphicsBuffer countBuffer, in NativeUnityResource.GraphicsBuffer resolvedDataBuffer, CommandBuffer cmdBuffer)
            {
                GraphicsReadbackWithCount<FeedbackData>.CopyToReadback(ref feedbackStack.readbacks,
                    in resolvedDataBuffer,
                    in countBuffer,
                    cmdBuffer,
                    NativeGraphics.ResourceStageFlags.ShaderWrite);
            }

            /// <summary>
            /// Requires that the view at viewIndex already has a render target from
            /// FeedbackStackView.Reset, because its descriptor is read directly. The resolve shader
            /// reads that texture and writes into the stack's bitfield, count and data buffers.
            /// </summary>
            public static void Resolve(ref FeedbackStack stack, CommandBuffer cmdBuffer, StreamingVirtualTextureResolveFeedback resolve, uint viewIndex)
            {
                ref var view = ref stack.views[viewIndex];

                StreamingVirtualTextureResolveFeedback.SourceDescription source = new StreamingVirtualTextureResolveFeedback.SourceDescription()
                {
                    feedbackRT = new RenderTextureData(view.rt, view.rt.descriptor),
                    indirectionSize = stack.indirectionSize,
                    pageCountPerTextureMipChain = stack.pageCountPerTextureMipChain
                };

                StreamingVirtualTextureResolveFeedback.DestDescription dest = new StreamingVirtualTextureResolveFeedback.DestDescription()
                {
                    bitfieldStateBuffer = stack.bitFieldState,
                    countBuffer = stack.countBuffer.unity,
                    dataBuffer = stack.resolvedDataBuffer.unity,
                };

                StreamingVirtualTextureResolveFeedback.Execute(in resolve, cmdBuffer, in source, in dest);
            }

            /// <summary>
            /// Each resource is released only if present, and the references are cleared, so
            /// calling this on a partially created stack works.
            /// </summary>
            public static void Dispose(ref FeedbackStack feedbackStack)
            {
                if (NativeUnityResource.GraphicsBuffer.IsValid(in feedbackStack.countBuffer))
                {
                    NativeUnityResource.GraphicsBuffer.Dispose(ref feedbackStack.countBuffer);
                }

                if (NativeUnityResource.GraphicsBuffer.IsValid(in feedbackStack.resolvedDataBuffer))
                {
                    NativeUnityResource.GraphicsBuffer.Dispose(ref feedbackStack.resolvedDataBuffer);
                }

                GraphicsReadbackWithCount<FeedbackData>.Dispose(ref feedbackStack.readbacks);

                if (feedbackStack.views != null)
                {
                    for (uint j = 0; j < feedbackStack.views.Length; ++j)
                    {
                        FeedbackStackView.Dispose(ref feedbackStack.views[j]);
                    }

                    feedbackStack.views = null;
                }

                // Dispose bitfield state buffer
                if (feedbackStack.bitFieldState != null)
                {
                    feedbackStack.bitFieldState.Dispose();
                    feedbackStack.bitFieldState = null;
                }
            }
        }

        public struct FeedbackData
        {
            /// <summary>
            /// All bits set. This is the clear value of the feedback render targets and marks
            /// texels without feedback.
            /// </summary>
            public const uint InvalidValue = ~0x0U;

            public uint slice_mip_pageIndexInMip;

            /// <summary>
            /// Bits 0-15 hold the slice, 16-19 the mip and 20-31 the page index, and each input is
            /// masked to its width first. For example, slice 3, mip 2, page 5 gives 3 | 2&lt;&lt;16
            /// | 5&lt;&lt;20 = 5373955.
            /// </summary>
            static public FeedbackData Pack(uint slice, uint mip, uint pageIndexInMip)
            {
                FeedbackData packedData;
                // Max texture array it can support is 64k
                packedData.slice_mip_pageIndexInMip = slice & 0xFFFFu;
                // Max mip supported is 16
                packedData.slice_mip_pageIndexInMip |= (mip & 0xFu) << 16;
                // Max page index can be 4096 for 128 tiles size
                packedData.slice_mip_pageIndexInMip |= (pageIndexInMip & 0xFFFu) << 20;
                return packedData;
            }

            /// <summary>
            /// Reverses Pack with the same shifts and masks, so any value within each field's width
            /// comes back unchanged.
            /// </summary>
            static public void Unpack(FeedbackData fb, out uint slice, out uint mip, out uint pageIndexInMip)
            {
                slice = fb.slice_mip_pageIndexInMip & 0xFFFFu;
                mip = (fb.slice_mip_pageIndexInMip >> 16) & 0xFu;
                pageIndexInMip = (fb.slice_mip_pageIndexInMip >> 20) & 0xFFFu;
            }
        }

        /// <summary>
        /// Builds one feedback stack per stack description, using its UAV register. It also creates
        /// the resolve and clear compute pipelines and a one-uint counter buffer set to zero. No
        /// view exists until AddView is called.
        /// </summary>
        public static StreamingVirtualTextureFeedback Create(StreamingVirtualTextureStackDescription[] stacks, uint resolutionFactor, uint maxFeedbackPerFrame, ComputeShader clearBufferShader, ComputeShader resolveFeedbackShader)
        {
            StreamingVirtualTextureFeedback feedback = default;
            // A single zero used to initialize each stack's count buffer and the clear counter
            // buffer; it is temporary and disposed before returning.
            NativeArray<uint> clearArray = new NativeArray<uint>(1, Allocator.Temp);
            clearArray[0] = 0;
            feedback.resolutionFactor = resolutionFactor;
            feedback.stacks = new FeedbackStack[stacks.Length];
            for (uint stackIt = 0; stackIt < feedback.stacks.Length; ++stackIt)
            {
                feedback.stacks[stackIt] = FeedbackStack.Create(stacks[stackIt].uavRegister, maxFeedbackPerFrame, ref clearArray);
            }

            // Init the resolve feedback pipeline.
            feedback.resolve = StreamingVirtualTextureResolveFeedback.Create(resolveFeedbackShader);
            feedback.frameCount = 0;
            feedback.clear = ClearBufferCompute.Create(clearBufferShader);
            feedback.clearCounterBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource, 1, sizeof(uint));
            feedback.clearCounterBuffer.name = "SVT.FeedbackClearCounterBuffer";
            feedback.clearCounterBuffer.SetData(clearArray);
            feedback.feedbackDataCount = 0;
            // ~0u marks that no view is current yet.
            feedback.currentView = ~0u;
            feedback.viewCount = 0;
            clearArray.Dispose();
            return feedback;
        }

        public static void Dispose(ref StreamingVirtualTextureFeedback feedback)
        {
            if (feedback.stacks != null)
            {
                for (uint i = 0; i < feedback.stacks.Length; ++i)
                {
                    FeedbackStack.Dispose(ref feedback.stacks[i]);
                }
                feedback.stacks = null;
            }

            if (feedback.clearCounterBuffer != null)
            {
                feedback.clearCounterBuffer.Dispose();
                feedback.clearCounterBuffer = null;
            }

            ClearBufferCompute.Dispose(ref feedback.clear);

        }

        /// <summary>
        /// Returns false and marks no current view when eight views already exist this frame.
        /// Otherwise it sets the global texel size, resets the new view's render target in every
        /// stack, and adds the view's texel count to feedbackDataCount.
        /// </summary>
        public static bool AddView(ref StreamingVirtualTextureFeedback feedback, CommandBuffer cmdBuffer, in StreamingVirtualTextureRenderParams renderParams)
        {
            if (feedback.viewCount >= FeedbackStack.MaxViewCount)
            {
                feedback.currentView = ~0u;
                return false;
            }

            // The feedback size is the render size divided by resolutionFactor, rounded up, with a
            // minimum of 1x1.
            var feedbackSize = ComputeFeedbackSize(new Vector2Int(renderParams.width, renderParams.height), (int)feedback.resolutionFactor);
            RenderTextureDescriptor rtDesc = new RenderTextureDescriptor(feedbackSize.x, feedbackSize.y, UnityEngine.Experimental.Rendering.GraphicsFormat.R32_UInt, 0);
            rtDesc.enableRandomWrite = true;
            rtDesc.useDynamicScale = DynamicResolutionScaler.Enabled;
            // The texel size is taken from the dynamic-resolution surface size, so shaders address
            // the area actually in use.
            var surfaceSize = DynamicResolutionScaler.GetDRSSize(feedbackSize, rtDesc.useDynamicScale);
            cmdBuffer.SetGlobalVector(Uniforms.SVTFeedbackTexelSize, TextureHelper.GetTextureTexelSize(surfaceSize));

            // The new view takes the next index, and the count is increased after that index is
            // read.
            feedback.currentView = feedback.viewCount++;
            for (uint i = 0; i < feedback.stacks.Length; ++i)
            {
                FeedbackStackView.Reset(ref feedback.stacks[i].views[feedback.currentView], cmdBuffer, feedback.clear, rtDesc);
            }

            // For example, a 240x135 feedback target adds 32400.
            feedback.feedbackDataCount += (uint)(feedbackSize.x * feedbackSize.y);
            return true;
        }

        /// <summary>
        /// Rounds up so that partial blocks still get a feedback texel. For example, 1920x1080 with
        /// a factor of 8 gives 240x135; a factor of 0 or less is treated as 1 by the divisor.
        /// </summary>
        static Vector2Int ComputeFeedbackSize(Vector2Int size, int resolutionFactor)
        {
            int width  = (size.x + resolutionFactor - 1) / math.max(1, resolutionFactor);
            int height = (size.y + resolutionFactor - 1) / math.max(1, resolutionFactor);
            // Needs at least one feedback
            width = math.max(1, width);
            height = math.max(1, height);
            return new Vector2Int(width, height);
        }

        /// <summary>
        /// Must run before the frame's first AddView, since it drops every view and the data count.
        /// </summary>
        public static void RefreshFeedback(ref StreamingVirtualTextureFeedback feedback, CommandBuffer cmdBuffer)
        {
            // Reset view. Views will be create dynamically when rendering start and all reset will be done then
            feedback.feedbackDataCount = 0;
            feedback.viewCount = 0;
            feedback.currentView = ~0u;
            // Shaders receive the current value; the counter then advances for the next frame.
            // With a factor of 1 it stays at 0.
            cmdBuffer.SetGlobalInt(Uniforms.SVTFeedbackFrameCount, feedback.frameCount);
            feedback.frameCount = (feedback.frameCount + 1) % (int)(feedback.resolutionFactor * feedback.resolutionFactor);
        }

        /// <summary>
        /// Resolves the same view index in every stack, all recorded into one command buffer.
        /// </summary>
        public static void Resolve(ref StreamingVirtualTextureFeedback feedback, CommandBuffer cmdBuffer, uint viewIndex)
        {
            for (uint i = 0; i < feedback.stacks.Length; ++i)
            {
                FeedbackStack.Resolve(ref feedback.stacks[i], cmdBuffer, feedback.resolve, viewIndex);
            }
        }

        /// <summary>
        /// Each stack is copied from its own count and resolved-data buffers.
        /// </summary>
        public static void CopyToReadback(ref StreamingVirtualTextureFeedback feedback, CommandBuffer cmdBuffer)
        {
            for (uint i = 0; i < feedback.stacks.Length; ++i)
            {
                ref var stack = ref feedback.stacks[i];
                FeedbackStack.CopyToReadback(ref stack, stack.countBuffer, stack.resolvedDataBuffer, cmdBuffer);
            }
        }
    }
}
