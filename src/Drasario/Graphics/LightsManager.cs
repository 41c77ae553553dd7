/*
 * Stores per-light data through the generic manager base and pairs every shadow-casting light with
 * a pooled Unity Light. Three int-to-int hashes link these: handle to pool ID, pool ID to handle,
 * and Unity instance ID to handle. The register, modify, transform and unregister callbacks
 * acquire, sync or release the pooled light as the shadow type changes. Each frame, FillData runs
 * a job over all lights that culls them by mask and distance, queues emissive planes for area
 * lights, keeps the first directional handle and packs punctual lights into a GPU array. The job's
 * inputs and outputs go through static fields that FillData seeds before the run and reads after
 * it.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;
using System.Threading;

namespace Drasario.Graphics
{
	public class LightsManager : GraphicsObjectManager<LightsManager, LightData, DrasarioLight>
	{
		// parallel job

		private struct InternalFillDataJob : IJobParallelForBatch
		{
			/// <summary>
			/// The output array is shared by every batch through a static. Each slot is claimed
			/// with Interlocked.Increment on LightCount, so no two writers get the same index.
			/// </summary>
			[NativeDisableParallelForRestriction]
			public static LightGPUData[] LightData;

			/// <summary>
			/// FillData seeds this with the caller's dataCount, so new lights are appended after
			/// existing entries. It can end above the maximum, because every claim increments
			/// before checking the limit.
			/// </summary>
			public static int LightCount;
			/// <summary>
			/// A value of -1 means no directional light yet. It is seeded with the shadowed main
			/// directional handle, and only a compare-exchange against -1 replaces it.
			/// </summary>
			public static int DirectionalLightHandle;
			public static bool TooManyDirectionalLightsWarning;

			[ReadOnly]
			public Vector3 wsCameraPosition;
			[ReadOnly]
			public float cameraFarDistance;
			[ReadOnly]
			public CameraType cameraType;
			[ReadOnly]
			public CameraClearFlags cameraClearFlags;
			[ReadOnly]
			public int cameraCullingMask;
			[ReadOnly]
			public int cameraRenderingLayerMask;
			[ReadOnly]
			public float cameraExposure;
			[ReadOnly]
			public int maximumPunctualLightCount;
			[ReadOnly]
			public bool skipBakedLights;

			/// <summary>
			/// Handles the lights in [startIndex, startIndex + count). FillData calls it once
			/// inline for small counts, or the job system calls it per batch of BatchLightCount.
			/// </summary>
			public void Execute(int startIndex, int count)
			{
				// get culling information
				for (int index = startIndex; index < startIndex + count; index++)
				{
					ref var data = ref GetAt(index);
					// The flag is read and then cleared on every pass, so it affects only this
					// fill. Lights that have it are not packed here, and it must be set again
					// before the next fill.
					var shadowRegistered = data.shadowRegistered;
					data.shadowRegistered = false;
					// Lights pass when both the culling mask and the rendering layer mask overlap
					// the camera's. Directional lights also pass for reflection cameras with a skybox
					// clear, whatever their masks.
					if (((data.cullingMask & cameraCullingMask) != 0 && (data.renderingLayerMask & cameraRenderingLayerMask) != 0) || (cameraType == CameraType.Reflection && cameraClearFlags == CameraClearFlags.Skybox && data.type == DrasarioLightType.Directional))
					{
						// ignore lights that might still be far away from camera
						if (data.type != DrasarioLightType.Directional)
						{
							// The light is culled only when its whole bounding sphere lies beyond
							// the far plane. With a far plane of 100 and a radius of 10, a light
							// 105 away passes and one 111 away is skipped.
							data.GetPunctualBoundingSphere(out var wsPosition, out var radius);
							if (Vector3.Distance(wsCameraPosition, wsPosition) > cameraFarDistance + radius)
								continue;
						}

						// The emissive plane is queued before the baked-light test, so a baked
						// area light still draws its plane.
						if (data.type == DrasarioLightType.Area && data.drawEmissivePlane)
						{
							var color = data.ComputeColor(cameraExposure);
							AreaLightsDrawer.Add(data.localToWorldMatrix, data.shapeSize, new float3(color.r, color.g, color.b));
						}

						// ignore lights that should be rendered with lightmaps
						if (!skipBakedLights || data.lightmapBakeType != LightmapBakeType.Baked)
						{
							if (!shadowRegistered)
							{
								if (data.type == DrasarioLightType.Directional)
								{
									// Stores this light's handle only while the slot is still -1.
									// Any later directional light, or every one when FillData
									// seeded a handle, sets the warning instead.
									var previous = Interlocked.CompareExchange(ref DirectionalLightHandle, GetHandle(index), -1);
									if (previous != -1)
									{
										TooManyDirectionalLightsWarning = true;
									}
								}
								else if (LightCount < maximumPunctualLightCount)
								{
									var idx = Interlocked.Increment(ref LightCount) - 1;
									if (idx < maximumPunctualLightCount)
									{
										LightData[idx] = data.Pack(wsCameraPosition, cameraExposure, false, LightmapBakeType.Realtime);
									}
								}
							}
						}
					}
				}
			}

			/// <summary>
			/// Batch size for the parallel schedule. FillData runs the job inline when the manager
			/// holds fewer lights than this.
			/// </summary>
			public static readonly int BatchLightCount = 128;
		}

		// statics

		public static int ShadowedLightCount
		{
			// Counts the lights held by the pool, which are exactly the shadow-casting lights.
			get
			{
				CheckInitialized();
				return _unityLightPool.LightsCount;
			}
		}

		public static Light GetShadowedLight(int activeIndex)
		{
			// The index into the pool's active list is mapped to a pool ID first.
			return _unityLightPool.GetLight(_unityLightPool.GetLightID(activeIndex));
		}

		/// <summary>
		/// Maps the active index to a pool ID and then to a light handle. If no handle is found, it
		/// logs an error and returns the first element as a fallback reference.
		/// </summary>
		public static unsafe ref LightData GetShadowedLightData(int activeIndex)
		{
			var poolID = _unityLightPool.GetLightID(activeIndex);
			if (GraphicsUnsafeHash<int, int>.TryGetUniqueElement(in _unityPoolIDToHandle, &poolID, out var handle))
				return ref Get(*handle);
			IDrasarioLogger.LogError<GraphicsLogTag>(nameof(LightsManager), $"This really should not happen.", null);
			return ref GetAt(0);
		}

		public static void OnQualityChanged()
		{
			CheckInitialized();
			// Reloads the quality settings so the next FillData uses the new punctual light limit.
			_quality = GraphicsQuality.GetQuality<DrasarioRenderPipelineQuality>(null);
		}

		public static void Update()
		{
			CheckInitialized();
			_unityLightPool.Update();
		}

		/// <summary>
		/// Resolves a pooled Unity light's instance ID back to its manager handle. The handle is -1
		/// when the ID is not mapped.
		/// </summary>
		public static unsafe bool TryGetLightHandle(int unityLightInstanceID, out int handle)
		{
			CheckInitialized();
			if (GraphicsUnsafeHash<int, int>.TryGetUniqueElement(in _unityInstanceIDToHandles, &unityLightInstanceID, out var data))
			{
				handle = *data;
				return true;
			}

			handle = -1;
			return false;
		}

		/// <summary>
		/// Appends visible punctual lights to data starting at dataCount and writes the clamped
		/// total back to dataCount. Returns the directional handle: the one from shadowedLights,
		/// otherwise the first found, otherwise -1.
		/// </summary>
		public static int FillData(ref LightGPUData[] data, ref int dataCount, in ShadowedLights shadowedLights, DrasarioSRPCamera camera, float cameraExposure, bool skipBakedLights)
		{
			CheckInitialized();

			InternalFillDataJob.LightData = data;
			InternalFillDataJob.LightCount = dataCount;
			var job = new InternalFillDataJob()
			{
				wsCameraPosition = camera.transform.position,
				cameraFarDistance = camera.Camera.farClipPlane,
				cameraType = camera.Camera.cameraType,
				cameraClearFlags = camera.Camera.clearFlags,
				cameraCullingMask = camera.Camera.cullingMask,
				cameraRenderingLayerMask = camera.RenderingLayerMask,
				cameraExposure = cameraExposure,
				maximumPunctualLightCount = (int)_quality.MaximumPunctualLightCount,
				skipBakedLights = skipBakedLights
			};
			InternalFillDataJob.DirectionalLightHandle = shadowedLights.MainDirectionalLightHandle;
			InternalFillDataJob.TooManyDirectionalLightsWarning = false;

			// Below one batch the job runs inline on the calling thread instead of being
			// scheduled.
			if (Count < InternalFillDataJob.BatchLightCount)
			{
				// perform the job in a forward
				job.Execute(0, Count);
			}
			else
			{
				var handle = job.ScheduleParallel(Count, InternalFillDataJob.BatchLightCount, default);
				// Waiting here ensures every batch has finished writing the statics before they
				// are read below.
				handle.Complete();
			}

			// LightCount may overshoot the limit when batches race. For example, with a limit of
			// 64 and a count of 66, dataCount becomes 64.
			if (InternalFillDataJob.LightCount > _quality.MaximumPunctualLightCount)
			{
				dataCount = (int)_quality.MaximumPunctualLightCount;
			}
			else
			{
				dataCount = InternalFillDataJob.LightCount;
			}

			return InternalFillDataJob.DirectionalLightHandle;
		}

		// static private

		private static DrasarioRenderPipelineQuality _quality;
		private static UnityLightPool _unityLightPool;
		private static GraphicsUnsafeHash<int, int> _handleToUnityPoolIDs;
		private static GraphicsUnsafeHash<int, int> _unityPoolIDToHandle;
		private static GraphicsUnsafeHash<int, int> _unityInstanceIDToHandles;

		protected override unsafe void OnCreate(int size)
		{
			_quality = GraphicsQuality.GetQuality<DrasarioRenderPipelineQuality>(null, false);

			_unityLightPool = new UnityLightPool();
			_unityLightPool.Create();
			// All three maps start at the manager's capacity and compare keys with AreEquals.
			_handleToUnityPoolIDs = GraphicsUnsafeHash<int, int>.Create(&AreEquals, (uint)size);
			_unityPoolIDToHandle = GraphicsUnsafeHash<int, int>.Create(&AreEquals, (uint)size);
			_unityInstanceIDToHandles = GraphicsUnsafeHash<int, int>.Create(&AreEquals, (uint)size);
		}

		protected override void OnDestroy()
		{
			_quality = null;
			GraphicsUnsafeHash<int, int>.Dispose(ref _handleToUnityPoolIDs);
			GraphicsUnsafeHash<int, int>.Dispose(ref _unityPoolIDToHandle);
			GraphicsUnsafeHash<int, int>.Dispose(ref _unityInstanceIDToHandles);
			_unityLightPool.Destroy();
			_unityLightPool = null;
		}

		protected override void OnResize(int size)
		{
			// Keeps the three maps sized to the manager capacity whenever the base resizes.
			GraphicsUnsafeHash<int, int>.Resize(ref _handleToUnityPoolIDs, (uint)size);
			GraphicsUnsafeHash<int, int>.Resize(ref _unityPoolIDToHandle, (uint)size);
			GraphicsUnsafeHash<int, int>.Resize(ref _unityInstanceIDToHandles, (uint)size);
		}

		protected override void OnRegister(int handle)
		{
			var data = Get(handle);
			// Only lights with a shadow type get a pooled Unity light; the rest exist only in the
			// manager data.
			if (data.shadowType != ShadowType.None)
			{
				AcquireUnityLight(handle);
			}
		}

		protected override void OnUnregister(int handle)
		{
			var data = Get(handle);
			if (data.shadowType != ShadowType.None)
			{
				ReleaseUnityLight(handle);
			}
		}

		protected override unsafe void OnTransform(int handle)
		{
			ref var data = ref Get(handle);
			// Lights without a pool entry are left alone. Otherwise position and rotation are
			// copied from the world matrix onto the Unity light.
			if (data.shadowType != ShadowType.None && GraphicsUnsafeHash<int, int>.TryGetUniqueElement(in _handleToUnityPoolIDs, &handle, out var poolID))
			{
				var unityLight = _unityLightPool.GetLight(*poolID);
				var matrix = (Matrix4x4)data.localToWorldMatrix;
				unityLight.transform.position = matrix.GetPosition();
				unityLight.transform.rotation = matrix.rotation;
			}
		}

		protected override unsafe void OnModify(int handle, ref LightData previousState)
		{
			ref var data = ref Get(handle);
			// The shadow atlas handles are carried over from the previous state, so new settings
			// do not drop the light's atlas allocations.
			data.shadowAtlasHandle = previousState.shadowAtlasHandle;
			data.shadowAtlasStaticHandle = previousState.shadowAtlasStaticHandle;
			var hasAssociatedUnityLight = GraphicsUnsafeHash<int, int>.TryGetUniqueElement(in _handleToUnityPoolIDs, &handle, out var poolID);
			// There are three cases. A shadowed light with a pool entry syncs its settings. A
			// shadowed light without one acquires one. An unshadowed light with one releases it.
			if (data.shadowType != ShadowType.None)
			{
				if (hasAssociatedUnityLight)
				{
					var unityLight = _unityLightPool.GetLight(*poolID);
					UnityLightPool.DrasarioLightToUnityLight(data, unityLight);
				}
				else
				{
					AcquireUnityLight(handle);
				}
			}
			else
			{
				if (hasAssociatedUnityLight)
				{
					ReleaseUnityLight(handle);
				}
			}
		}

		private static unsafe void AcquireUnityLight(int handle)
		{
			var id = _unityLightPool.Acquire(Get(handle));
			var unityLight = _unityLightPool.GetLight(id);
			var instanceID = unityLight.GetInstanceID();
			// Each value is written only when AddUniqueElement reports that it inserted the key.
			if (GraphicsUnsafeHash<int, int>.AddUniqueElement(ref _unityInstanceIDToHandles, &instanceID, out var value))
				*value = handle;
			if (GraphicsUnsafeHash<int, int>.AddUniqueElement(ref _handleToUnityPoolIDs, &handle, out value))
				*value = id;
			if (GraphicsUnsafeHash<int, int>.AddUniqueElement(ref _unityPoolIDToHandle, &id, out value))
				*value = handle;
		}

		private static unsafe void ReleaseUnityLight(int handle)
		{
			// OnDestroy sets the pool to null, so a release after destruction does nothing.
			if (_unityLightPool != null && GraphicsUnsafeHash<int, int>.TryGetUniqueElement(in _handleToUnityPoolIDs, &handle, out var poolID))
			{
				var id = *poolID;
				var unityLight = _unityLightPool.GetLight(id);
				GraphicsUnsafeHash<int, int>.RemoveUniqueElement(ref _handleToUnityPoolIDs, &handle);
				GraphicsUnsafeHash<int, int>.RemoveUniqueElement(ref _unityPoolIDToHandle, &id);
				// The instance ID is read before Release, while the pool ID still refers to this
				// light.
				var instanceID = unityLight.GetInstanceID();
				GraphicsUnsafeHash<int, int>.RemoveUniqueElement(ref _unityInstanceIDToHandles, &instanceID);
				_unityLightPool.Release(id);
			}
		}

		// unity multi-hash map compute hashes based on struct bytes, not on value

		private static unsafe ulong Hash(int* value)
		{
			// Uses the int value itself as the hash, so 42 hashes to 42.
			return (ulong)*value;
		}

		private static unsafe bool AreEquals(int* value1, int* value2)
		{
			return *value1 == *value2;
		}
	}
}
