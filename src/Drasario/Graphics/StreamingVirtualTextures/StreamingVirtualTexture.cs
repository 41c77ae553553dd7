/*
 * Manages a single shared streaming virtual texture system held in a static field and exposes it
 * to the render pipeline. Initialize builds the system and hooks OnBeginFrame and OnEndFrame to
 * pipeline frame events, and Dispose reverses that. Within a frame, views are added, feedback
 * targets are bound as render targets or random write targets, feedback is resolved on the GPU,
 * and at frame end it is copied to readback buffers. At the next frame begin, that feedback is
 * processed and pages are refreshed, while ResolveSVTRequests turns pending page requests into
 * file reads and indirection updates. Every public entry point first checks that the system is
 * valid, so the calls are harmless before initialization or after disposal.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Streaming;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    /// <summary>
    /// Static class that manages and provides interface to Drasario's Streaming Virtual Texture.
    /// </summary>
    public static class StreamingVirtualTexture
    {
        /// <summary>
        /// Shader keyword that switches SVT sampling paths on and off globally or per command
        /// buffer.
        /// </summary>
        public static class Keywords
        {
            /// <summary>
            /// Set globally by Initialize, and per frame by OnBeginFrame on the command buffer or
            /// globally when no command buffer is supplied.
            /// </summary>
            public readonly static GlobalKeyword UseSVT = GlobalKeyword.Create("DRASARIO_USE_SVT");
        }

        /// <summary>
        /// Cached shader property IDs for the SVT globals that BindGlobals sets on every call.
        /// </summary>
        public static class Uniforms
        {
            /// <summary>
            /// Bound to system.constantBuffer, which holds the per-stack data for shaders.
            /// </summary>
            public readonly static int SVTStacksProperty = Shader.PropertyToID("_SVTStacks");
            /// <summary>
            /// Receives the feedback resolution factor as an integer.
            /// </summary>
            public readonly static int SVTFeedbackResolutionFactorProperty = Shader.PropertyToID("_drasarioSVTFeedbackResolutionFactor");
        }

        /// <summary>
        /// Maximum number of SVT stacks.
        /// </summary>
        public const uint MaxVirtualTextureStackCount = 16u;

        /// <summary>
        /// Profiler marker named after the request resolve pass.
        /// </summary>
        static readonly Unity.Profiling.ProfilerMarker SVTMarker = new Unity.Profiling.ProfilerMarker("ResolveSVTRequests");
        /// <summary>
        /// The one system instance that every method reads and mutates. It starts
        /// default-constructed and is reset to a fresh default instance by Initialize when no SVT
        /// is used and by Dispose.
        /// </summary>
        public static StreamingVirtualTextureSystem system = new StreamingVirtualTextureSystem();

        /// <summary>
        /// Initialize the Streaming Virtual Texture system if used
        /// </summary>
        /// <param name="settings">Virtual Texture Settings.</param>
        /// <param name="stackDescs">Virtual Texture Descriptions.</param>
        public static void Initialize(in StreamingVirtualTextureSettings settings, in StreamingVirtualTextureStackDescription[] stackDescs, StreamingVirtualTextureIndirection.TextureDescription[] textureDescs, bool hasSVT)
        {
            // Attach onFrameBegin and onFrameEnd to pipeline events
            if (hasSVT)
            {
                // Frame hooks are attached only when SVT is present, so frames without SVT pay no
                // per-frame cost.
                DrasarioRenderPipelineEvent.AttachFrameEvent(OnBeginFrame, DrasarioRenderPipelineEvent.Type.Begin);
                DrasarioRenderPipelineEvent.AttachFrameEvent(OnEndFrame, DrasarioRenderPipelineEvent.Type.End);

                // Create system
                system = StreamingVirtualTextureSystem.Create(in settings, in stackDescs, in textureDescs);
            }
            else
            {
                // There is no SVT in current graph
                system = new StreamingVirtualTextureSystem();
            }
            // The global keyword follows hasSVT, so shaders see SVT disabled whenever the current
            // graph has none.
            Shader.SetKeyword(Keywords.UseSVT, hasSVT);
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public static void Dispose()
        {
            // Detach onFrameBegin and onFrameEnd to pipeline events
            DrasarioRenderPipelineEvent.DetachFrameEvent(OnBeginFrame, DrasarioRenderPipelineEvent.Type.Begin);
            // Detaching happens unconditionally, including after an Initialize call that attached
            // nothing.
            DrasarioRenderPipelineEvent.DetachFrameEvent(OnEndFrame, DrasarioRenderPipelineEvent.Type.End);

            // Dispose system
            StreamingVirtualTextureSystem.Dispose(ref system);
            // Replacing the disposed system with a fresh default one keeps later static calls
            // working against an empty system rather than a disposed one.
            system = new StreamingVirtualTextureSystem();
        }

        /// <summary>
        /// Compares the pixel format recorded in the texture big file for each valid indirection
        /// texture with the format of the physical texture it maps to, and logs an error for each
        /// mismatch. Nothing is changed.
        /// </summary>
        public static void CheckTexturesValidity(ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType streamingMode)
        {
            // With an invalid system there are no stacks to check, so nothing is logged.
            if (StreamingVirtualTextureSystem.IsValid(in system))
            {
                // Each indirection stack is paired with the physical stack at the same index.
                for (uint stackIndex = 0u; stackIndex < system.indirection.stacks.Length; ++stackIndex)
                {
                    ref var stack = ref system.indirection.stacks[stackIndex];
                    // The outer loop walks slices and the inner loop walks the textures of each
                    // slice, so textures are laid out slice-major from firstTextureIndex.
                    for (uint texIndex = 0u; texIndex < stack.bufferDesc.sliceCount; ++texIndex)
                    {
                        for (uint descIndex = 0u; descIndex < stack.bufferDesc.textureCount; ++descIndex)
                        {
                            unsafe
                            {
                                // Flattened index: with firstTextureIndex 10, textureCount 3,
                                // slice 2 and descIndex 1, the index is 10 + 2*3 + 1 = 17.
                                uint indirectionTextureIdx = stack.bufferDesc.firstTextureIndex + texIndex * stack.bufferDesc.textureCount + descIndex;
                                ref var desc = ref system.indirection.textures[indirectionTextureIdx];
                                // Slots without a valid bindless texture have nothing loaded and
                                // are skipped.
                                if (GraphicsBindlessTexture.IsValid(desc.texture))
                                {
                                    // Only the stored format is used from this call; it is the
                                    // format the file data is written in.
                                    TextureBigFile.GetFileHandle(ref bigFile, streamingMode, desc.handle.index, out int width, out int height, out int mipmapCount, out GraphicsFormat format, out long offsetInFile);
                                    // The physical texture index comes from the packed bindless
                                    // handle, while the stack comes from the loop index.
                                    GraphicsBindlessTexture.Unpack(desc.texture, out uint physicalTextureIdx, out uint stackIdx, out int slice);
                                    GraphicsFormat uploadFormat = GraphicsUploadTexture.GetUnityTexture(in system.physical.stacks[stackIndex].textures[(int)physicalTextureIdx].tex2d).graphicsFormat;
                                    // Uploading file data into a physical texture of another
                                    // format would misread it, so any difference is reported.
                                    if (format != uploadFormat)
                                    {
                                        Texture2D tex = null;
                                        string textureName = tex != null ? tex.name : AssetGUID.ToString(desc.guid);
                                        IDrasarioLogger.LogError<GraphicsLogTag>("StreamingVirtualTexture", $"Texture '{textureName}' as incorrect format {format}. Physical texture is in {uploadFormat}.", tex);
                                    }
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Report SVT statistics.
        /// </summary>
        public static void ReportStatistics(out ulong sharedMemorySize, out ulong readbackMemorySize, out ulong videoMemorySize)
        {
            // All outputs are zeroed first, so an invalid system reports zero for each size.
            sharedMemorySize = 0uL;
            readbackMemorySize = 0uL;
            videoMemorySize = 0uL;

            // Totals in bytes: shared CPU-side memory, CPU readback memory and GPU video memory.
            if (StreamingVirtualTextureSystem.IsValid(in system))
            {
                // SVT texture buffers size
                sharedMemorySize = GraphicsTextureBuffer.GetSharedMemorySize(in system.io.textureSharedBuffer);

                // SVT Feedbacks size
                videoMemorySize = GraphicsHelper.GetGraphicsBufferSize(system.feedback.clearCounterBuffer);

                // Feedback readbacks (only on compute dispatch mode)
                readbackMemorySize = 0uL;
                // Each feedback stack adds its readback buffers and its two GPU buffers.
                for (int feedbackIndex = 0; feedbackIndex < system.feedback.stacks.Length; ++feedbackIndex)
                {
                    ref var feedbackStack = ref system.feedback.stacks[feedbackIndex];

                    // Readback
                    readbackMemorySize += feedbackStack.readbacks.type == NativeFallbackType.Native ? feedbackStack.readbacks.native.data.buffers[0].readbackBuffer.GetBufferSize() * (uint)feedbackStack.readbacks.native.data.buffers.Length : 0;

                    // Feedback buffers
                    videoMemorySize += GraphicsHelper.GetGraphicsBufferSize(feedbackStack.resolvedDataBuffer.unity);
                    // The per-stack count buffer is added to video memory alongside the resolved
                    // data buffer.
                    videoMemorySize += GraphicsHelper.GetGraphicsBufferSize(feedbackStack.countBuffer.unity);
                }

                // Indirection buffers
                for (int indirectionStackIndex = 0; indirectionStackIndex < system.indirection.stacks.Length; ++indirectionStackIndex)
                {
                    // Each indirection stack's buffer is counted twice: as shared memory from
                    // element count times stride, and as video memory from the graphics buffer
                    // size.
                    ref var stack = ref system.indirection.stacks[indirectionStackIndex];
                    // For example, 4096 elements with a 4-byte stride add 16384 bytes of shared
                    // memory.
                    sharedMemorySize += (uint)GraphicsUploadBuffer.GetVideoGraphicsBuffer(in stack.buffer).count * (uint)GraphicsUploadBuffer.GetVideoGraphicsBuffer(in stack.buffer).stride;
                    videoMemorySize += GraphicsHelper.GetGraphicsBufferSize(GraphicsUploadBuffer.GetVideoGraphicsBuffer(in stack.buffer));
                }
            }
        }

        /// <summary>
        /// Get a stack Physical Texture.
        /// </summary>
        /// <param name="stackIndex">Stack index.</param>
        /// <param name="arrayIndex">Physical texture array index.</param>
        /// <returns>Physical texture.</returns>
        public static Texture2D GetPhysicalTexture(uint stackIndex, uint arrayIndex)
        {
            // No validity check is made, so the indices must be within the stack and physical
            // texture arrays.
            return GraphicsUploadTexture.GetUnityTexture(in system.physical.stacks[stackIndex].textures[arrayIndex].tex2d);
        }

        /// <summary>
        /// Get Virtual Texture stack count.
        /// </summary>
        /// <returns>Returns stack count.</returns>
        public static uint GetStackCount()
        {
            // A null stacks array, as in a default system, reports 0 stacks instead of throwing.
            return system.stacks == null ? 0u : (uint)system.stacks.Length;
        }

        /// <summary>
        /// Get Physical Texture count for a stack.
        /// </summary>
        /// <param name="stackIndex">Stack index.</param>
        /// <returns>Returns physical texture count.</returns>
        public static uint GetPhysicalTextureCount(uint stackIndex)
        {
            // Like GetPhysicalTexture, this indexes without a validity check.
            return (uint)system.physical.stacks[stackIndex].textures.Length;
        }

        /// <summary>
        /// Two-level lookup: textureIndices maps the caller's texture index to a slot in the
        /// indirection texture table, and that slot holds the bindless texture.
        /// </summary>
        public static GraphicsBindlessTexture GetIndirectionTexture(uint textureIndex)
        {
            uint indirectionTextureIndex = system.indirection.textureIndices[textureIndex];
            return system.indirection.textures[indirectionTextureIndex].texture;
        }

        /// <summary>
        /// Add a view to the setup.
        /// </summary>
        /// <param name="cmdBuffer">The command buffer of this update.</param>
        /// <param name="renderParams">Virtual Texture render parameters.</param>
        /// <returns>True is a feedback view is available, false if not (this means no SVT rendering can be made).</returns>
        public static bool AddView(CommandBuffer cmdBuffer, in StreamingVirtualTextureRenderParams renderParams)
        {
            // It stays false for an invalid system, so callers skip SVT rendering.
            bool success = false;
            if (StreamingVirtualTextureSystem.IsValid(in system))
            {
                // The feedback module decides whether a view slot is available and records the
                // command buffer work for it.
                success = StreamingVirtualTextureFeedback.AddView(ref system.feedback, cmdBuffer, in renderParams);
            }
            return success;
        }

        /// <summary>
        /// Get the current feedback view.
        /// </summary>
        public static bool GetCurrentView(out uint viewIndex)
        {
            // Both outputs have defaults, so an invalid system returns false with viewIndex 0.
            bool success = false;
            viewIndex = 0u;

            if (StreamingVirtualTextureSystem.IsValid(in system))
            {
                // A view counts as current only when it is set, so not uint.MaxValue, and below
                // half the maximum stack count, which is 16/2 = 8. A currentView of 8 returns
                // false, yet viewIndex is still written as 8.
                success = (system.feedback.currentView != uint.MaxValue) && (system.feedback.currentView < StreamingVirtualTexture.MaxVirtualTextureStackCount / 2);
                viewIndex = system.feedback.currentView;
            }
            return success;
        }

        /// <summary>
        /// Bind SVT uniform data to a command buffer.
        /// </summary>
        /// <param name="cmdBuffer">The command buffer in which the uniform data will be bound.</param>
        public static void BindGlobals(CommandBuffer cmdBuffer)
        {
            // Without a valid system no globals are set, so shaders keep whatever was bound
            // before.
            if (StreamingVirtualTextureSystem.IsValid(in system))
            {
                // Indirection buffers uniforms
                for (uint stackIndex = 0u; stackIndex < system.stacks.Length; ++stackIndex)
                {
                    // The loop bound comes from system.stacks but the index goes into
                    // indirection.stacks, so both arrays need at least that many entries.
                    ref var stack = ref system.indirection.stacks[stackIndex];
                    // Each stack has its own shader property IDs for its indirection buffer, the
                    // buffer size and the mip bias.
                    cmdBuffer.SetGlobalBuffer(stack.propertyNameID, GraphicsUploadBuffer.GetVideoGraphicsBuffer(in stack.buffer));
                    cmdBuffer.SetGlobalInt(stack.sizePropertyNameID, (int)stack.bufferDesc.indirectionSize);
                    // The mip bias is set as a float, keeping any fractional part of the bias.
                    cmdBuffer.SetGlobalFloat(stack.mipBiasPropertyNameID, stack.mipBias);
                }
                // The shared stacks constant buffer and the feedback resolution factor are bound
                // once for all stacks.
                cmdBuffer.SetGlobalBuffer(Uniforms.SVTStacksProperty, system.constantBuffer);
                cmdBuffer.SetGlobalInt(Uniforms.SVTFeedbackResolutionFactorProperty, (int)system.feedback.resolutionFactor);
            }
        }

        /// <summary>
        /// Bind SVT to a ray tracing shader.
        /// </summary>
        /// <param name="cmdBuffer">The command buffer.</param>
        /// <param name="rayGenShader">The ray tracing shader in which SVT will be bound.</param>
        /// <param name="raytracingFeedbackProperties">The array of RW raytracing feedback shader properties.</param>
        public static void BindToRaytracingShader(CommandBuffer cmdBuffer, RayTracingShader rayGenShader, int[] raytracingFeedbackProperties)
        {
            // Binds each stack's feedback render texture for the current view as a texture
            // parameter of the ray generation shader.
            if (StreamingVirtualTextureSystem.IsValid(in system))
            {
                // Global RW buffers
                for (uint stackIndex = 0u; stackIndex < system.stacks.Length; ++stackIndex)
                {
                    ref var stack = ref system.feedback.stacks[stackIndex];
                    // currentView indexes the views array directly, so a view must already be
                    // current, and raytracingFeedbackProperties needs one entry per stack.
                    cmdBuffer.SetRayTracingTextureParam(rayGenShader, raytracingFeedbackProperties[stackIndex], new RenderTargetIdentifier(stack.views[system.feedback.currentView].rt));
                }
                // Returning here keeps the dummy bindings below for the invalid case only.
                return;
            }

            // Disable UAVs by setting dummy textures
            for (uint stackIndex = 0u; stackIndex < raytracingFeedbackProperties.Length; ++stackIndex)
            {
                // One dummy texture is bound per property in the array, however many stacks there
                // are.
                cmdBuffer.SetRayTracingTextureParam(rayGenShader, raytracingFeedbackProperties[stackIndex], new RenderTargetIdentifier(TextureHelper.GetDummyTexture2D()));
            }
        }

        /// <summary>
        /// Binds the current view's feedback texture of each stack as a random write target at slot
        /// uavRegister + uavOffset; for example register 1 with offset 2 binds slot 3.
        /// </summary>
        public static void SetRandomReadWrite(CommandBuffer cmdBuffer, int uavOffset = 0)
        {
            // Nothing is bound when the system is invalid or no view is current.
            if (StreamingVirtualTextureSystem.IsValid(in system))
            {
                // uint.MaxValue marks that no feedback view is current.
                uint viewIndex = system.feedback.currentView;
                if (viewIndex != uint.MaxValue)
                {
                    // Global RW buffers
                    for (uint stackIndex = 0u; stackIndex < system.stacks.Length; ++stackIndex)
                    {
                        ref var stack = ref system.feedback.stacks[stackIndex];
                        // Stacks whose feedback texture for this view is missing are skipped,
                        // leaving their slot as it was.
                        if (stack.views[viewIndex].rt != null)
                        {
                            cmdBuffer.SetRandomWriteTarget((int)system.feedback.stacks[stackIndex].uavRegister + uavOffset, new RenderTargetIdentifier(system.feedback.stacks[stackIndex].views[viewIndex].rt));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears every random write target on the command buffer, including the ones
        /// SetRandomReadWrite bound.
        /// </summary>
        public static void ClearRandomReadWrite(CommandBuffer cmdBuffer)
        {
            cmdBuffer.ClearRandomWriteTargets();
        }

        /// <summary>
        /// Sets the current view's feedback textures, one per feedback stack, as multiple render
        /// targets with no depth target. The caller's array is reused across calls through ref.
        /// </summary>
        public static void SetRenderTarget(CommandBuffer cmdBuffer, ref RenderTargetIdentifier[] mrts)
        {
            if (!StreamingVirtualTextureSystem.IsValid(in system))
            {
                // Nothing to do
                return;
            }

            // uint.MaxValue means no view was added, which takes the error branch below.
            uint viewIndex = system.feedback.currentView;
            if (viewIndex != uint.MaxValue)
            {
                // One render target per feedback stack.
                uint mrtCount = (uint)system.feedback.stacks.Length;

                // Allocate MRT array
                if (mrts == null || mrts.Length != mrtCount)
                {
                    // A new array is allocated only when the caller's array is null or has the
                    // wrong length, so steady-state calls do not allocate.
                    mrts = new RenderTargetIdentifier[mrtCount];
                }

                // Setup MRTs
                for (int stackIndex = 0; stackIndex < mrtCount; ++stackIndex)
                {
                    // Target order matches stack order, so shader output N writes stack N's
                    // feedback.
                    mrts[stackIndex] = new RenderTargetIdentifier(system.feedback.stacks[stackIndex].views[viewIndex].rt);
                }
                // BuiltinRenderTextureType.None as depth binds the feedback targets without a
                // depth buffer.
                cmdBuffer.SetRenderTarget(mrts, BuiltinRenderTextureType.None);
            }
            else
            {
                // Rendering without a current view is reported, and the render target falls back
                // to none so later draws do not write into a stale view.
                IDrasarioLogger.LogError<GraphicsLogTag>
                    ("StreamingVirtualTexture",
                    "Render to invalid view.");

                // Setup default render target
                cmdBuffer.SetRenderTarget(BuiltinRenderTextureType.None);
            }
        }

        /// <summary>
        /// Resolve SVT requests according to current feedback state.
        /// </summary>
        /// <param name="bigFile">The BigFiles contain texture data.</param>
        /// <param name="streamingMode">The streaming mode for BigFiles.</param>
        /// <param name="openFilesHash">Ensures no duplication of BigFile handles.</param>
        /// <param name="textureOpenFiles">To open the texture data BigFiles.</param>
        public static void ResolveSVTRequests(ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType streamingMode, ref HashSet<string> openFilesHash, ref List<TextureBigFile.FileHandle> textureOpenFiles)
        {
            // Work starts only when both a free copy page element and a pending request exist.
            // Otherwise the call returns at once and the requests wait for a later call.
            if (StreamingVirtualTextureSystem.GetFreeCopyPageElementCount(in system) > 0
            && ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.PendingRequestCount(in system.requestContainer.requests) > 0)
            {
                // Sort physical slots to improve cache use at runtime
                StreamingVirtualTexturePhysical.SortPhysicalSlots(ref system.physical);

                // The returned count bounds the loop, and sortedRequest gives the order in which
                // requests are tried.
                var requestCount = StreamingVirtualTexturePageRequestContainer.SortRequest(ref system.requestContainer);

                // Requests are reached by raw pointer into the container's pooled storage, so
                // resolving one updates it in place.
                unsafe
                {
                    // Get persistent requests from memory pool
                    var persistentRequests = ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.GetFirstRequest(in system.requestContainer.requests);

                    // Initialize mapping
                    StreamingVirtualTextureIndirection.MapIndirections(ref system.indirection);

                    // MapIndirections and UnmapIndirections bracket the whole loop, so every page
                    // registered here falls between one map and one unmap.
                    for (int request = 0; request < requestCount; ++request)
                    {
                        // Each sorted entry stores an index into the persistent request array, not
                        // the request itself.
                        var persistentRequestIndex = system.requestContainer.sortedRequest[request].index;
                        var persistentRequest = &persistentRequests[persistentRequestIndex];

                        // Requests that are not Executing, or are no longer valid for the system,
                        // are skipped and stay unresolved.
                        if (persistentRequest->state == ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.ResourceRequestState.Executing && StreamingVirtualTextureSystem.IsRequestStillValid(ref system, persistentRequest))
                        {
                            // Load page
                            if (LoadNativeTexturePage(ref bigFile, streamingMode, ref openFilesHash, ref textureOpenFiles, in persistentRequest->data))
                            {
                                // Request is resolved
                                ResourceRequestContainer<StreamingVirtualTexturePageRequestContainer.TexturePageRequest>.ResolveRequest(ref system.requestContainer.requests, persistentRequest);
                            }
                        }
                    }

                    // Upload to GPU
                    StreamingVirtualTextureIndirection.UnmapIndirections(ref system.indirection);
                }
            }
        }

        /// <summary>
        /// Resolve current feedbacks on GPU.
        /// </summary>
        /// <param name="cmdBuffer">The command buffer.</param>
        public static void ResolveFeedback(CommandBuffer cmdBuffer, uint viewIndex)
        {
            // With an invalid system no GPU resolve is recorded.
            if (!StreamingVirtualTextureSystem.IsValid(in system))
            {
                return;
            }

            // Resolve current feedback on GPU once rendering is finished
            StreamingVirtualTextureFeedback.Resolve(ref system.feedback, cmdBuffer, viewIndex);
        }

        /// <summary>
        /// Loads one page request. It registers a file description for each valid texture of the
        /// request in the file cache, registers the page with the system, and then empties the
        /// cache. It returns the registration result.
        /// </summary>
        private static bool LoadNativeTexturePage(ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType streamingMode, ref HashSet<string> openFilesHash, ref List<TextureBigFile.FileHandle> textureOpenFiles, in StreamingVirtualTexturePageRequestContainer.TexturePageRequest request)
        {
            // The cache must be empty on entry because it is cleared at the end of each call. If
            // it is not empty, the request is refused and stays unresolved.
            if (!StreamingVirtualTexturePageIO.TextureFileCache.IsAvailable(in system.io.fileCache))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>
                    ("StreamingVirtualTexture",
                    "Texture file cache has not been cleared.");

                return false;
            }
            // Gather missing file handles
            {
                // The request covers textureCount consecutive indirection textures starting at
                // firstTexture.
                for (uint textureIndex = 0u; textureIndex < request.textureCount; ++textureIndex)
                {
                    ref var texDesc = ref system.indirection.textures[request.firstTexture + textureIndex];
                    if (GraphicsBindlessTexture.IsValid(texDesc.texture))
                    {
                        var handle = TextureBigFile.GetFileHandle(ref bigFile, streamingMode, texDesc.handle.index, out int width, out int height, out int mipmapCount, out GraphicsFormat format, out long offsetInFile);
                        // A texture whose handle cannot be found is not registered in the cache,
                        // and the page is still registered below.
                        if (handle != null)
                        {
                            var textureOpenFilesCount = textureOpenFiles.Count;
                            // Open file handles are deduplicated in two steps. A cheap check
                            // against the last handle added covers runs of textures in the same
                            // file, for example three textures sharing one file add it once and
                            // the next two hit this check. The path hash set catches any other
                            // repeat.
                            if (!(textureOpenFilesCount > 0 && textureOpenFiles[textureOpenFilesCount - 1] == handle))
                            {
                                // The handle is appended only when its path is new to
                                // openFilesHash, so the list and the set stay in step.
                                if (openFilesHash.Add(handle.path))
                                {
                                    textureOpenFiles.Add(handle);
                                }
                            }

                            // The size read covers the texture's whole mip chain, starting at
                            // offsetInFile.
                            var size = TextureBigFile.GetMipChainSize(ref bigFile, texDesc.handle.index);

                            // The cache entry holds everything needed to read the texture from its
                            // file: handle, offset, size, format, dimensions, mip count and the
                            // bindless texture.
                            var textureFile = new StreamingVirtualTexturePageIO.TextureFile() { handle = handle, offset = offsetInFile, size = size, format = format, width = (uint)width, height = (uint)height, mipmapCount = (uint)mipmapCount, texture = texDesc.texture };
                            StreamingVirtualTexturePageIO.TextureFileCache.RegisterTextureFile(ref system.io.fileCache, in textureFile);
                        }
                    }
                }
            }

            // Register page
            bool result = StreamingVirtualTextureSystem.RegisterTexturePage(ref system, in request);

            // The cache is cleared whether or not registration succeeded, which keeps the
            // availability check at the start of the next call passing.
            StreamingVirtualTexturePageIO.TextureFileCache.Clear(ref system.io.fileCache);
            return result;
        }

        /// <summary>
        /// Update managed feedback frame from readbacks.
        /// 
        /// This is called periodically by the rendering pipeline.
        /// </summary>
        /// <param name="cmdBuffer">The current command buffer to run asynchronously.</param>
        static void OnBeginFrame(ScriptableRenderContext context, CommandBuffer cmdBuffer, List<Camera> cameras)
        {
            // A null command buffer takes the else branch, which turns the SVT keyword off
            // globally.
            if (cmdBuffer != null)
            {
                // SVT Feedback feedback
                if (StreamingVirtualTextureSystem.IsValid(in system))
                {
                    // SVT PreUpdate
                    // * Resolve Page requests
                    // * Remap indirections
                    StreamingVirtualTextureSystem.ProcessFeedback(ref system);

                    // Feedback refresh is recorded after feedback processing and before page
                    // refresh, inside its own profiler sample.
                    cmdBuffer.BeginSample("SVT Refresh Feedback");
                    ref var cFeedback = ref system.feedback;
                    ref var cIndirection = ref system.indirection;
                    StreamingVirtualTextureFeedback.RefreshFeedback(ref cFeedback, cmdBuffer);
                    for (int feedbackIndex = 0; feedbackIndex < cFeedback.stacks.Length; ++feedbackIndex)
                    {
                        ref var feedbackStack = ref cFeedback.stacks[feedbackIndex];
                        // Feedback and indirection stacks are paired by the same index, so both
                        // arrays must have matching lengths.
                        ref var indirectionStack = ref cIndirection.stacks[feedbackIndex];

                        // The stack count passed down is the length of this indirection stack's
                        // state bitfield.
                        uint stackCount = (uint)indirectionStack.stateBitfield.Length;

                        // Each feedback stack is refreshed with the shared clear data and clear
                        // counter buffer, plus its indirection size and page count per mip chain.
                        StreamingVirtualTextureFeedback.FeedbackStack.Refresh(ref feedbackStack, cmdBuffer, in cFeedback.clear, cFeedback.clearCounterBuffer, stackCount, indirectionStack.bufferDesc.indirectionSize, indirectionStack.bufferDesc.pageCountPerTextureMipChain);
                    }
                    cmdBuffer.EndSample("SVT Refresh Feedback");

                    cmdBuffer.BeginSample("SVT Refresh Pages");
                    // Page refresh runs last, after feedback for the frame has been refreshed.
                    StreamingVirtualTextureSystem.RefreshTexturePages(ref system, cmdBuffer);
                    cmdBuffer.EndSample("SVT Refresh Pages");
                }

                // Whenever a command buffer is supplied, the keyword is enabled through it,
                // whether or not the system is valid.
                cmdBuffer.SetKeyword(Keywords.UseSVT, true);
            }
            else
            {
                // Without a command buffer the keyword is cleared globally instead.
                Shader.SetKeyword(Keywords.UseSVT, false);
            }
        }

        /// <summary>
        /// Copy read-only current frame data to readback buffer.
        /// 
        /// This is called periodically by the rendering pipeline.
        /// </summary>
        /// <param name="cmdBuffer">The current command buffer to run asynchronously.</param>
        static void OnEndFrame(ScriptableRenderContext context, CommandBuffer cmdBuffer, List<Camera> cameras)
        {
            // The profiler sample wraps the copy even when there is nothing to copy, but only when
            // a command buffer exists.
            if (cmdBuffer != null)
            {
                // Stream readbacks
                cmdBuffer.BeginSample("SVT Copy To Readback");
                if (StreamingVirtualTextureSystem.IsValid(in system))
                {
                    // Copying needs at least one view and some feedback data. Otherwise the
                    // readback buffers are left untouched this frame.
                    if (system.feedback.viewCount > 0 && system.feedback.feedbackDataCount > 0)
                    {
                        StreamingVirtualTextureFeedback.CopyToReadback(ref system.feedback, cmdBuffer);
                    }
                }
                cmdBuffer.EndSample("SVT Copy To Readback");
            }
        }
    }
}
