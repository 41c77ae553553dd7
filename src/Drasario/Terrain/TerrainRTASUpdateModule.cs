/*
 * A graphics module that, on each execute, mirrors the loaded terrain tiles into a ray tracing
 * acceleration structure. It takes the structure as input 0 and a command buffer as input 1, and
 * declares no outputs. Execute returns early when ray tracing is off, when no valid terrain loader
 * sits at the origin, or when the ray tracing loader has no node dictionary. Otherwise it lets
 * TerrainRayTracingLoader process pending loads and unloads, then adds one instance per enabled
 * node and records the returned IDs. CreateInternal must run before Execute, since the list and
 * loader it builds are used there unchecked.
 */
using Drasario.Terrain.DOTS;
using Drasario.Graphics;
using Drasario.Graphics.Quality;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;

namespace Drasario.Terrain
{
	public class TerrainRTASUpdateModule : IGraphicsModule
	{
		/// <summary>
		/// AddEverything only adds instances each execute; IncrementalDiff first removes the
		/// instances recorded on the previous execute.
		/// </summary>
		enum TerrainRTASUpdateMode 
		{
			AddEverything,
			IncrementalDiff
		};

		[SerializeField]
		private TerrainRTASUpdateMode           _updateMode;
		[SerializeField]
		private ComputeShader                   _computeShader;
		[SerializeField]
		private Shader                          _shader;

		/// <summary>
		/// Instance IDs returned by AddInstance on the last execute, consumed by the
		/// IncrementalDiff removal pass.
		/// </summary>
		private List<int>                       _lastUpdateInstanceID;
		private TerrainRayTracingLoader         _raytracingLoader;

		private static readonly string Identifier = "Terrain/UpdateRTAS";

		public TerrainRTASUpdateModule() : base(2, 0) { }

		public override bool IsCreated()
		{
			if (_lastUpdateInstanceID == null ||
				_raytracingLoader == null)
				return false;

			return _raytracingLoader.IsCreated();
		}
		protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			// Used only as the list's initial capacity.
			int MAX_INSTANCE_COUNT = (int)TerrainRayTracingLoader.MAX_TILES_COUNT;
			_lastUpdateInstanceID = new List<int>(MAX_INSTANCE_COUNT);
			// If either shader field is unset, the loader's constructor returns early, so
			// IsCreated reports false and LoadedNodesDictionary stays null.
			_raytracingLoader = new TerrainRayTracingLoader(_computeShader, _shader);

			return true;
		}
		protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			if (_lastUpdateInstanceID != null)
			{
				_lastUpdateInstanceID.Clear();
				_lastUpdateInstanceID = null;
			}

			if (_raytracingLoader != null)
			{
				_raytracingLoader.Dispose();
				_raytracingLoader = null;
			}
		}
		protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			if (!GraphicsQuality.renderPipelineAsset.IsRayTracingEnabledAndSupported())
				return true;

			// The terrain is looked up at the world origin.
			TerrainLoader terrainLoader = TerrainLoaderSingleton.Instance.GetTerrainLoaderByPosition(Vector3.zero);
			if (terrainLoader == null || !terrainLoader.IsValid())
			{
				// no terrain loaded, nothing to do
				return true;
			}

			if (_raytracingLoader.LoadedNodesDictionary == null)
			{
				return true;
			}

			// Input index 1 is the command buffer, matching the order declared in
			// GetInputTypesInternal.
			CommandBufferData commandBufferData = IGraphicsModule.GetCommandBuffer(in moduleParams, in inputs[1]);
			CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

						
			if (cmdBuffer == null)
				return false;
		
			// Runs before the instance pass so that new tiles and changed enabled flags are
			// already in the dictionary.
			_raytracingLoader.Execute(cmdBuffer, terrainLoader);
		

			// RTAS update
			RayTracingAccelerationStructure rtas = inputs[0].valid ? IGraphicsModule.GetManagedData<RayTracingAccelerationStructure>(in moduleParams, in inputs[0]) : null;
			// A missing structure fails the execute after the loader has already recorded its
			// vertex work.
			if (rtas == null)
			{
				IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, "Ray Tracing Acceleration Structure is null!");
				return false;
			}

			cmdBuffer.BeginSample("Terrain RTAS Update");
			{
				// Only IncrementalDiff removes old instances; in AddEverything the recorded IDs
				// are just discarded.
				if (_updateMode == TerrainRTASUpdateMode.IncrementalDiff)
				{
					int count = _lastUpdateInstanceID.Count;
					for (int i = 0; i < count; i++)
					{
						rtas.RemoveInstance(_lastUpdateInstanceID[i]);
					}
				}

				// Cleared in both modes, so the list only ever holds this execute's IDs.
				_lastUpdateInstanceID.Clear();
				foreach (var item in _raytracingLoader.LoadedNodesDictionary)
				{
					TerrainRayTracingNodeData nodeData = item.Value;

					if (nodeData.enabled)
					{
						// The node's absolute quadtree index is passed as the instance's user id.
						int instanceID = rtas.AddInstance(in nodeData.rtasGeometryConfig, nodeData.trsMatrix, id: (uint)item.Key);
						_lastUpdateInstanceID.Add(instanceID);
					}
				}
			}
			cmdBuffer.EndSample("Terrain RTAS Update");

			return true;
		}

		protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
		{
			// Declaration order fixes the input indices used in ExecuteInternal: 0 is the
			// acceleration structure, 1 the command buffer.
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.AccelerationStructure, false);
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
		}
		 
		protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
		{
		}
	}
}
