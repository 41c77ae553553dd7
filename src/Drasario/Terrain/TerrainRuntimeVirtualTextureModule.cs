/*
 * Runs the synchronous per-camera update of a terrain runtime virtual texture inside the
 * graphics-module pipeline. PrepareInternal finds the RVT for the current camera through the
 * terrain loader at the world origin and keeps it in _rvt. It sets the field to null when RVT is
 * disabled or unavailable. ExecuteInternal takes the command buffer from its single input and
 * calls Update with that buffer and the module's camera. The field carries state from Prepare to
 * Execute, so the two must be called in that order for each camera.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering.RenderGraphModule;
using Unity.Collections;
using Drasario.Graphics;

namespace Drasario.Terrain
{
    public class TerrainRuntimeVirtualTextureModule : IGraphicsModule
    {
        private static readonly string Identifier = "Terrain/RVT";
        private static Unity.Profiling.ProfilerMarker _profileMarker = new Unity.Profiling.ProfilerMarker("TerrainRuntimeVirtualTextureModule.ExecuteInternal");

        /// <summary>
        /// Reassigned on every PrepareInternal call, so it never outlives one prepare/execute pair.
        /// </summary>
        private TerrainRuntimeVirtualTexture _rvt = default;

        private TerrainRuntimeVirtualTextureModule() : base(1, 0)
        {
        }
        #region IGraphicsModule Collection
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // This one command-buffer entry is what ExecuteInternal reads as inputs[0].
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        { }

        public override bool IsCreated()
        {
            // The module allocates nothing of its own, so it counts as created at once and Create
            // and Destroy have no work to do.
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
            bool occlusionBufferCreated = base.PrepareInternal(ref context, ref cullingParams, cmdBuffer, camera);
            TerrainQuality terrainQ = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            // A null quality object gives null, and ?? makes that true, so either a missing
            // setting or UseRVT false turns RVT off.
            if (!terrainQ?.UseRVT ?? true)
            {
                _rvt = null;
                return occlusionBufferCreated;
            }

            TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(Vector3.zero);
            // A loader that is null or fails IsValid leaves no RVT, and Execute then skips the
            // update.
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
            // Returning false marks the step as failed; a missing RVT is not a failure.
            if (cmdBuffer is null)
            {
                return false;
            }

            if (_rvt != null)
            {
                // Uses moduleParams.camera from execution time, not the camera given to
                // PrepareInternal.
                _rvt.Update(cmdBuffer, moduleParams.camera);
            }
            return true;
        }
        #endregion
    }
}
