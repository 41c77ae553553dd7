using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public class GizmosRenderModule : IGraphicsModule
    {
        [SerializeField] private GizmoSubset _gizmoSubset = default;

        private static readonly string Identifier = "Draw/Gizmos";

        private GizmosRenderModule() : base(1,0) { }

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
#if UNITY_EDITOR
            if (UnityEditor.Handles.ShouldRenderGizmos())
            {
                var cbDataIndex = GetCommandBuffer(in moduleParams, in inputs[0]);
                var cb = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cbDataIndex);

                context.DrawGizmos(moduleParams.camera, _gizmoSubset);
            }
#endif
            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
