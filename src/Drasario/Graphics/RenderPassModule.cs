/*
 * Opens and closes a native render pass on the scriptable render context, using two framegraph
 * modules. RenderAttachment holds the settings for one slot: the target kind, format, load and
 * store actions, and clear values. It converts those settings into AttachmentDescriptor values.
 * RenderPassBeginModule takes up to eight colour attachments, an optional depth attachment and a
 * command buffer. It works out one shared width, height and MSAA count, either from its input
 * textures or from quality settings and the camera, checks that every slot agrees, flushes the
 * command buffer and calls BeginRenderPass. RenderPassEndModule later closes the pass with
 * EndRenderPass.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    [System.Serializable]
    public struct RenderAttachment
    {
        /// <summary>
        /// Eight colour slots; the depth attachment lives in its own slot at input and output index
        /// 8, one past the last colour slot.
        /// </summary>
        public const int MaxAttachmentCount = 8;

        /// <summary>
        /// Chooses how the slot is backed: an input render texture (UseInput), a transient target
        /// (Temp) or a builtin target. Validation and descriptor building both branch on this
        /// value.
        /// </summary>
        public RenderAttachmentTargetType type;
        /// <summary>
        /// Only read when type is Builtin.
        /// </summary>
        public BuiltinRenderTextureType builtinRenderTextureType;
        public RenderTextureFormat format;
        public RenderBufferLoadAction loadAction;
        public RenderBufferStoreAction storeAction;
        /// <summary>
        /// Clear values shared by colour and depth. x is both the depth clear and the red channel,
        /// and y is both the stencil clear (truncated to uint) and the green channel. z and w are
        /// blue and alpha.
        /// </summary>
        public Vector4 clearValues;

        /// <summary>
        /// Builds a descriptor with no load/store target, used for Temp slots, and takes the store
        /// action from the caller instead of from the attachment. Example: clearValues (1, 0, 0, 1)
        /// gives clearDepth 1, clearStencil 0 and clear colour (1, 0, 0, 1).
        /// </summary>
        public static AttachmentDescriptor ConvertToAttachmentDescriptor(RenderAttachment attachment, RenderBufferStoreAction storeAction)
        {
            return new AttachmentDescriptor(attachment.format)
            {
                clearDepth = attachment.clearValues.x,
                clearStencil = (uint)attachment.clearValues.y,
                clearColor = new Color(attachment.clearValues.x, attachment.clearValues.y, attachment.clearValues.z, attachment.clearValues.w),
                loadAction = attachment.loadAction,
                storeAction = storeAction
            };
        }

        /// <summary>
        /// Points the load/store target at a builtin render texture and keeps the attachment's own
        /// store action.
        /// </summary>
        public static AttachmentDescriptor ConvertToAttachmentDescriptor(RenderAttachment attachment, BuiltinRenderTextureType builtinTarget)
        {
            return new AttachmentDescriptor(attachment.format)
            {
                clearDepth = attachment.clearValues.x,
                clearStencil = (uint)attachment.clearValues.y,
                clearColor = new Color(attachment.clearValues.x, attachment.clearValues.y, attachment.clearValues.z, attachment.clearValues.w),
                loadAction = attachment.loadAction,
                storeAction = attachment.storeAction,
                loadStoreTarget = new RenderTargetIdentifier(builtinTarget)
            };
        }

        /// <summary>
        /// Binds an existing render target with an explicit graphics format. With Resolve or
        /// StoreAndResolve the target becomes the resolve target, otherwise the load/store target.
        /// The begin module downgrades resolve actions to Store for non-MSAA passes, so on those
        /// passes the target always lands in loadStoreTarget.
        /// </summary>
        public static AttachmentDescriptor ConvertToAttachmentDescriptor(RenderAttachment attachment, RenderTargetIdentifier target, UnityEngine.Experimental.Rendering.GraphicsFormat format)
        {
            AttachmentDescriptor descriptor = new AttachmentDescriptor(format)
            {
                clearDepth = attachment.clearValues.x,
                clearStencil = (uint)attachment.clearValues.y,
                clearColor = new Color(attachment.clearValues.x, attachment.clearValues.y, attachment.clearValues.z, attachment.clearValues.w),
                loadAction = attachment.loadAction,
                storeAction = attachment.storeAction
            };

            if (attachment.storeAction == RenderBufferStoreAction.StoreAndResolve || attachment.storeAction == RenderBufferStoreAction.Resolve)
            {
                descriptor.resolveTarget = target;
            }
            else
            {
                descriptor.loadStoreTarget = target;
            }
            return descriptor;
        }
    }

    /// <summary>
    /// Only begins the pass; closing it is left to RenderPassEndModule.
    /// </summary>
    public class RenderPassBeginModule : IGraphicsModule
    {
        private static readonly string Identifier = "RenderPass/Begin";

        /// <summary>
        /// When false, no depth descriptor is added, and the depth index given to BeginRenderPass
        /// and written to output 8 is -1.
        /// </summary>
        [SerializeField] private bool _hasDepthAttachment = true;
        /// <summary>
        /// Number of leading _attachments entries in use; later entries are ignored. With depth
        /// enabled it is also the descriptor index given to depth.
        /// </summary>
        [SerializeField] private int _attachmentCount = 1;
        [SerializeField] private RenderAttachment _depthAttachment;
        [SerializeField] private RenderAttachment[] _attachments = new RenderAttachment[RenderAttachment.MaxAttachmentCount];
        /// <summary>
        /// Used only when _useInputRenderTextureDescription is false. It is separate from the local
        /// useCameraSize in Execute, which only decides the viewport.
        /// </summary>
        [SerializeField] private bool _useCameraSize = true;
        [SerializeField] private float _cameraSizeScale = 1.0f;
        [SerializeField] private bool _enableMSAA;
        /// <summary>
        /// When true, size, MSAA and dynamic scaling come from the valid input textures. When
        /// false, they come from the neighbouring fields through the quality settings and the
        /// camera.
        /// </summary>
        [SerializeField] private bool _useInputRenderTextureDescription = true;
        [SerializeField] private int _width;
        [SerializeField] private int _height;
        [SerializeField] private bool _useDynamicScale;
        /// <summary>
        /// Filled by OnQualityChanged, refreshed on every quality change and cleared on destroy.
        /// </summary>
        private ResolutionScalingQuality _resolutionScaling;
        private AntiAliasing.AntiAliasingQuality _antiAliasingQuality;

        /// <summary>
        /// The base arguments 10 and 9 match the ten input descriptions and nine output types
        /// declared below.
        /// </summary>
        private RenderPassBeginModule()
            : base(10, 9)
        {
        }

        public override bool IsCreated()
        {
            return true;
        }

        /// <summary>
        /// Subscribes first and then reads the settings once, so the cached quality objects are set
        /// before the first Execute.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
            return true;
        }

        /// <summary>
        /// Unsubscribes before dropping the cached qualities, so a later quality change cannot fill
        /// them again.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _resolutionScaling = null;
            _antiAliasingQuality = null;
        }

        private void OnQualityChanged()
        {
            _resolutionScaling = GraphicsQuality.GetQuality<ResolutionScalingQuality>(null, true);
            _antiAliasingQuality = GraphicsQuality.GetQuality<AntiAliasing.AntiAliasingQuality>(null, true);
        }

        /// <summary>
        /// Inputs 0-7 are colour attachments, 8 is depth and 9 is the command buffer. Every failed
        /// check returns false before the descriptor array is allocated and before any pass begins.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Width and height start at zero so ValidateInput takes its reference size from the
            // first valid input; msaa stays 1 unless something sets it.
            bool useDynamicScale = false;
            int width = 0;
            int height = 0;
            int msaa = 1;

            CommandBufferData cmdBufferData = GetCommandBuffer(in moduleParams, in inputs[9]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, in cmdBufferData);

            if (cmd == null)
            {
                return false;
            }

            if (_useInputRenderTextureDescription)
            {
                // Checks the validity of the input render textures, and gets dimensions if needed and possible.
                for (int i = 0; i < _attachmentCount; ++i)
                {
                    RenderAttachment sourceAttachment = _attachments[i];
                    GraphicsData input = inputs[i];

                    if (!ValidateInput(in moduleParams, in sourceAttachment, in input, i, ref width, ref height, ref msaa, ref useDynamicScale))
                    {
                        return false;
                    }
                }

                // Depth is validated after the colour slots and is reported as attachment 8.
                if (_hasDepthAttachment)
                {
                    GraphicsData input = inputs[8];

                    if (!ValidateInput(in moduleParams, in _depthAttachment, in input, 8, ref width, ref height, ref msaa, ref useDynamicScale))
                    {
                        return false;
                    }
                }
            }
            else
            {
                bool currentFrameIsRenderingAtFullResNotUpscaled;
                // Fills width and height from the quality settings, the camera and the configured
                // size. The full-resolution flag it also returns is not used here.
                RenderTextureResolutionHandler.GetResolution(_antiAliasingQuality, _resolutionScaling, _useDynamicScale, null, _useCameraSize, _cameraSizeScale, moduleParams.camera, _width, _height, out width, out height, out currentFrameIsRenderingAtFullResNotUpscaled);
                useDynamicScale = _useDynamicScale;
                // With MSAA off this is always 1.
                msaa = _enableMSAA ? _antiAliasingQuality.GetMSAASamplesCount(moduleParams.camera) : 1;
            }

            // Reached in input mode when no input texture was valid (every slot Temp or Builtin),
            // or when the resolution handler returned zero.
            if (width == 0 || height == 0)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Incorrect dimension. If no render target is attached to a render pass you must manually specify dimensions.");
                return false;
            }

            // Proceed with attaching the input render targets if none of the previous checks failed
            int depthIndex = -1;
            // Depth goes right after the used colour slots. Example: _attachmentCount 3 with depth
            // gives totalCount 4 and depthIndex 3; without depth it gives totalCount 3 and
            // depthIndex -1.
            int totalCount = _attachmentCount;
            if (_hasDepthAttachment)
            {
                ++totalCount;
                depthIndex = _attachmentCount;
            }

            // Set when any colour slot targets a builtin texture; the depth slot is not checked.
            bool useCameraSize = false;
            // Temp allocation that lives only for this call and is disposed right after
            // BeginRenderPass.
            NativeArray<AttachmentDescriptor> descriptors = new NativeArray<AttachmentDescriptor>(totalCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
            for (int i = 0; i < _attachmentCount; ++i)
            {
                RenderAttachment sourceAttachment = _attachments[i];

                if (sourceAttachment.type == RenderAttachmentTargetType.Builtin)
                {
                    useCameraSize = true;
                }

                // sourceAttachment is a struct copy, so this downgrade leaves the serialized
                // _attachments entry unchanged.
                if (msaa <= 1 && sourceAttachment.type == RenderAttachmentTargetType.UseInput)
                {
                    // Must patch invalid render pass descriptor if attached to non-msaa render target

                    if (sourceAttachment.storeAction == RenderBufferStoreAction.Resolve || sourceAttachment.storeAction == RenderBufferStoreAction.StoreAndResolve)
                    {
                        sourceAttachment.storeAction = RenderBufferStoreAction.Store;
                    }
                }
                // inputs[i] is read only when the slot is UseInput.
                descriptors[i] = ConvertToAttachmentDescriptor(in moduleParams, in sourceAttachment, in inputs[i]);
            }

            if (_hasDepthAttachment)
            {
                RenderAttachment sourceAttachment = _depthAttachment;

                if (msaa <= 1 && sourceAttachment.type == RenderAttachmentTargetType.UseInput)
                {
                    // Must patch invalid render pass descriptor if attached to non-msaa render target

                    if (sourceAttachment.storeAction == RenderBufferStoreAction.Resolve || sourceAttachment.storeAction == RenderBufferStoreAction.StoreAndResolve)
                    {
                        sourceAttachment.storeAction = RenderBufferStoreAction.Store;
                    }
                }

                // The depth descriptor is written at depthIndex, after all colour descriptors.
                descriptors[depthIndex] = ConvertToAttachmentDescriptor(in moduleParams, in sourceAttachment, in inputs[8]);
            }

            // Assume that if the builtin target is used, the viewport is already set correctly.
            // This is important as UI Canvases would otherwise break.
            var viewport = useCameraSize ? moduleParams.camera.pixelRect : new Rect(0, 0, width, height);
            // Converting the Rect to int truncates fractional sizes to whole pixels.
            DynamicResolutionScaler.ApplyDynamicViewport((int)viewport.width, (int)viewport.height, cmd, useDynamicScale);

            // Flush out any operations that might use old viewport parameters before we do a pass with new parameters.
            context.ExecuteCommandBuffer(cmd);
            cmd.Clear();

            // A depthIndex of -1 tells BeginRenderPass there is no depth attachment.
            context.BeginRenderPass(width, height, msaa, descriptors, depthIndex);
            descriptors.Dispose();

            // Each colour output carries its own slot index as an integer, even slots past
            // _attachmentCount. The depth output carries depthIndex, which is -1 when there is no
            // depth attachment.
            for (int i = 0; i < RenderAttachment.MaxAttachmentCount; ++i)
            {
                outputs[i] = CreateData(in moduleParams, i);
            }
            outputs[8] = CreateData(in moduleParams, depthIndex);

            return true;
        }

        /// <summary>
        /// Checks one slot against its input and builds up the shared description. Load is refused
        /// on Temp slots, UseInput slots need a valid input, and other slots must have none. The
        /// first valid input sets width, height, dynamic scaling and MSAA, and each later input
        /// must match all four. Example: a 1920x1080 colour input followed by a 960x540 depth input
        /// fails.
        /// </summary>
        private bool ValidateInput(in GraphicsModuleParams moduleParams, in RenderAttachment sourceAttachment, in GraphicsData input, int attachmentIndex, ref int width, ref int height, ref int msaaSamples, ref bool useDynamicScale)
        {
            if (sourceAttachment.loadAction == RenderBufferLoadAction.Load && sourceAttachment.type == RenderAttachmentTargetType.Temp)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Attachment " + attachmentIndex + " cannot load existing contents cause target is set to new.");
                return false;
            }

            if (sourceAttachment.type == RenderAttachmentTargetType.UseInput && !input.valid)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Attachment " + attachmentIndex + " requires an existing render target.");
                return false;
            }

            if (sourceAttachment.type != RenderAttachmentTargetType.UseInput && input.valid)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Attachment " + attachmentIndex + " has an existing render target attached.");
                return false;
            }

            if (input.valid)
            {
                var data = GetData<RenderTextureData>(in moduleParams, in input);

                // Both zero means no valid input has been seen yet in this Execute call.
                if (width == 0 && height == 0)
                {
                    width = data.Descriptor.width;
                    height = data.Descriptor.height;
                    useDynamicScale = data.Descriptor.useDynamicScale;
                    msaaSamples = data.Descriptor.msaaSamples;
                }
                else if (
                    data.Descriptor.width != width ||
                    data.Descriptor.height != height ||
                    data.Descriptor.useDynamicScale != useDynamicScale ||
                    data.Descriptor.msaaSamples != msaaSamples
                    )
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Attachment " + attachmentIndex + " has incorrect render texture. All render targets of a render pass should have same dimensions.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only the UseInput case reads the input's data, taking its render target and graphics
        /// format. Temp forces DontCare storage, and Builtin uses the slot's builtin type. Any
        /// other type value leaves a default descriptor.
        /// </summary>
        private static AttachmentDescriptor ConvertToAttachmentDescriptor(in GraphicsModuleParams moduleParams, in RenderAttachment sourceAttachment, in GraphicsData input)
        {
            AttachmentDescriptor descriptor = new AttachmentDescriptor();

            switch (sourceAttachment.type)
            {
                case RenderAttachmentTargetType.UseInput:
                    var data = GetData<RenderTextureData>(in moduleParams, in input);
                    RenderTargetIdentifier target = data.RenderTargetID;
                    descriptor = RenderAttachment.ConvertToAttachmentDescriptor(sourceAttachment, target, data.Descriptor.graphicsFormat);
                    break;
                case RenderAttachmentTargetType.Temp:
                    descriptor = RenderAttachment.ConvertToAttachmentDescriptor(sourceAttachment, RenderBufferStoreAction.DontCare);
                    break;
                case RenderAttachmentTargetType.Builtin:
                    descriptor = RenderAttachment.ConvertToAttachmentDescriptor(sourceAttachment, sourceAttachment.builtinRenderTextureType);
                    break;
            }

            return descriptor;
        }

        /// <summary>
        /// This order fixes the indices Execute reads: 0-7 colour, 8 depth, 9 command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 0
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 1
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 2
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 3
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 4
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 5
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 6
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Attachment 7
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);  // Depth
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);  // Command Buffer
        }

        /// <summary>
        /// Nine integer outputs, filled at the end of Execute: the slot indices 0-7, then the depth
        /// index.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 0
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 1
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 2
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 3
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 4
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 5
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 6
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Attachment 7
            graphicsDataTypes[count++] = GraphicsDataType.SignedInteger;  // Depth
        }
    }

    /// <summary>
    /// Closes the render pass. It has no inputs or outputs, so it receives no data from the begin
    /// module.
    /// </summary>
    public class RenderPassEndModule : IGraphicsModule
    {
        private static readonly string Identifier = "RenderPass/End";

        private RenderPassEndModule()
            : base(0, 0)
        {
        }

        public override bool IsCreated()
        {
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // EndRenderPass closes the pass currently open on this context.
            context.EndRenderPass();
            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
