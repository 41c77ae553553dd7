/*
 * Starts a render-pass subpass from up to eight integer attachment indices. Each of the first
 * _attachmentCount input slots is classified, by the matching _attachments entry, as a render
 * target or an input attachment. The target and input indices are gathered in slot order into
 * temporary native arrays and passed to ScriptableRenderContext.BeginSubPass. The overload that
 * takes input attachments is used only when at least one exists. The subpass is closed later by
 * EndSubPass, as issued by RenderSubPassEndModule.
 */
using Drasario.Common;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
        /// <summary>
        /// Begin a subpass for RenderPass, aka call <see cref="ScriptableRenderContext.BeginSubPass(Unity.Collections.NativeArray{int}, bool)"/>
        /// or <see cref="ScriptableRenderContext.BeginSubPass(Unity.Collections.NativeArray{int}, Unity.Collections.NativeArray{int}, bool)"/>
        /// </summary>
    public class RenderSubPassBeginModule : IGraphicsModule
    {

                private static readonly string Identifier = "RenderPass/Begin SubPass";

                /// <summary>
                /// Number of leading slots in use; it must not exceed 8, the size of both
                /// _attachments and the declared input list.
                /// </summary>
                [SerializeField]
                private int                     _attachmentCount;

                /// <summary>
                /// Entries that are neither Input nor Target land in neither list, so that slot's
                /// index is read by neither loop.
                /// </summary>
                [SerializeField]
                private SubPassAttachmentType[] _attachments         = new SubPassAttachmentType[8];

                /// <summary>
                /// Passed unchanged to BeginSubPass as its depth read-only flag.
                /// </summary>
                [SerializeField]
                private bool                    _isDepthReadOnly;

                private RenderSubPassBeginModule()
                        : base(8, 0)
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

                protected override bool ExecuteInternal(
                        ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
                        in CommandBufferDataPool commandBufferDataPool,
                        ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
                {
                        // Every slot in use must be connected; one missing index aborts before
                        // anything is allocated.
                        for (var i = 0; i < _attachmentCount; i++)
                                if (!inputs[i].valid)
                                        return false;

                        var renderTargetAttachmentCount = 0;
                        var inputAttachmentCount = 0;

                        for (var i = 0; i < _attachmentCount; i++)
                        {
                                if (_attachments[i] == SubPassAttachmentType.Input)
                                        inputAttachmentCount++;
                                else
                                if (_attachments[i] == SubPassAttachmentType.Target)
                                        renderTargetAttachmentCount++;
                        }

                        // Input attachments alone are not enough; a subpass with no render target
                        // is rejected with a logged error.
                        if (renderTargetAttachmentCount == 0)
                        {
                                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "SubPass should have at least one render target set.");
                                return false;
                        }

                        // Temp-allocated and disposed right after BeginSubPass. A return added
                        // between allocation and Dispose would skip the release, so keep this
                        // order.
                        var renderTargetIndices = new NativeArray<int>(renderTargetAttachmentCount, Allocator.Temp);
                        {
                                var i = 0;
                                // For example, _attachmentCount 3 with Target, Input, Target fills
                                // this array from slots 0 and 2, and the input array from slot 1.
                                for (var j = 0; j < _attachmentCount; j++)
                                {
                                        if (_attachments[j] == SubPassAttachmentType.Target)
                                                renderTargetIndices[i++] = GetData<int>(in moduleParams, in inputs[j]);
                                }
                        }

                        if (inputAttachmentCount > 0)
                        {
                                var inputIndices = new NativeArray<int>(inputAttachmentCount, Allocator.Temp);
                                {
                                        var i = 0;
                                        for (var j = 0; j < _attachmentCount; j++)
                                        {
                                                if (_attachments[j] == SubPassAttachmentType.Input)
                                                        inputIndices[i++] = GetData<int>(in moduleParams, in inputs[j]);
                                        }
                                }

                                // BeginSubPass reads both arrays, so they are disposed only after
                                // it returns.
                                context.BeginSubPass(renderTargetIndices, inputIndices, _isDepthReadOnly);
                                inputIndices.Dispose();
                        }
                        else
                                context.BeginSubPass(renderTargetIndices, _isDepthReadOnly);

                        renderTargetIndices.Dispose();

                        return true;
                }

                protected override void GetInputTypesInternal(
                        ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
                {
                        // All eight slots are always declared, matching base(8, 0);
                        // _attachmentCount only decides how many of them Execute reads.
                        for (var i = 0; i < 8; i++)
                                graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger,
                                                                                                true);
                }

                protected override void GetOutputTypesInternal(
                        ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
                {
                }

        }
}
