/*
 * Runs the asynchronous per-camera update of a terrain runtime virtual texture inside the
 * graphics-module pipeline. PrepareInternal chooses which RVT belongs to the camera and stores it
 * in _rvt. It clears the field when terrain quality turns RVT off or no valid terrain loader
 * exists. ExecuteInternal then reads that field and records AsyncUpdate into the command buffer it
 * receives as its only input. Prepare must run before Execute each frame, or Execute works on the
 * previous frame's choice.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering.RenderGraphModule;
using Unity.Collections;
using Drasario.Graphics;

namespace Drasario.Terrain
{
    public class TerrainRuntimeVirtualTextureAsyncModule : IGraphicsModule
    {
        private static readonly string Identifier = "Terrain/RVT_Async";
        private static Unity.Profiling.ProfilerMarker _profileMarker = new Unity.Profiling.ProfilerMarker("TerrainRuntimeVirtualTextureAsyncModule.ExecuteInternal");

        /// <summary>
        /// Written only by PrepareInternal and read only by ExecuteInternal; null means there is
        /// nothing to update this frame.
        /// </summary>
        private TerrainRuntimeVirtualTexture _rvt = default;

        private TerrainRuntimeVirtualTextureAsyncModule() : base(1, 0)
        {
        }
        #region IGraphicsModule Collection
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Declares the single command-buffer input that ExecuteInternal later reads as
            // inputs[0].
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        { }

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

        protected override bool PrepareInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, CommandBuffer cmdBuffer, DrasarioSRPCamera camera)
        {
            // Whatever the base call returns is passed back unchanged on every path below.
            bool occlusionBufferCreated = base.PrepareInternal(ref context, ref cullingParams, cmdBuffer, camera);
            TerrainQuality terrainQ = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            // When the quality object is null, terrainQ?.UseRVT is null, the lifted ! keeps it
            // null, and ?? turns that into true. So a missing quality setting and UseRVT false
            // both clear the RVT.
            if (!terrainQ?.UseRVT ?? true)
            {
                _rvt = null;
                return occlusionBufferCreated;
            }
            // The loader is found by the world origin, not by the camera's position.
            TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(Vector3.zero);
            if (terrainLoader != null && terrainLoader.IsValid())
            {
                _rvt = terrainLoader.GetViewRVT(camera.Camera, true);
            }
            else
            {
                _rvt = null;
            }
            return occlusionBufferCreated;
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // Without a buffer nothing can be recorded, so the step reports failure; a null _rvt
            // below still counts as success.
            if (cmdBuffer is null)
            {
                return false;
            }

            if (_rvt != null)
            {
                // Only the command buffer is passed here; unlike the synchronous module, no camera
                // is given.
                _rvt.AsyncUpdate(cmdBuffer);
            }
            return true;
        }
        #endregion
    }
}
