/*
 * Serializable configuration for cluster instancing: feature flags, capacity limits for clusters,
 * instances, stream batches and LOD visibility, the compute and render shader assets used by each
 * GPU stage, and mesh buffer sizing. Because it is a struct, each copy is independent, so changing
 * a copy leaves the original untouched.
 */
using System;

using UnityEngine;
using UnityEngine.Rendering;

using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterInstancingSetting
   {
      /// <summary>
      /// Combination of ClusterComponentFlags bits; the enum is marked [Flags], so features such as
      /// GPUCull and EnableLimiter can be set together.
      /// </summary>
      public ClusterComponentFlags                 flags;

      public uint                                  maxVisibleClusterCount;
      public uint                                  maxClusterFromInstanceInFrustumCount;
      public float                                 clusterRadiusCullingScale;
      public ComputeShader                         populateShader;
      public ComputeShader                         sortShader;
      public ComputeShader                         shadowOcclusionCullingShader;

      public ComputeShader                         generateHiZShader;
      public Shader                                drawCubeOnDepthShader;
      /// <summary>
      /// Plain switch stored beside the shader assets; those reference fields default to null in a
      /// new struct.
      /// </summary>
      public bool                                  enableShadowOcclusionCulling;

      // Scheduling queue
      public uint                                  maxStreamBatchCount;
      /// <summary>
      /// Capacities are uint, so zero is the smallest value and a negative limit cannot be
      /// expressed.
      /// </summary>
      public uint                                  maxInstanceCount;
      public uint                                  maxInstanceDataSizeInBytes;
      public uint                                  maxInstanceToUpdate;

      // Instancing
      public bool                                  asyncInstanceCommandBuffer;
      public ComputeShader                         updateInstanceShader;

      // Materials
      public uint                                  anisoLevel;
      public ComputeShader                         clearBufferShader;

      // Radix Sorting
      public ComputeShader                         radixSortShader;
      public ComputeShader                         svtResolveFeedbackShader;

      // Meshes
      public ClusterMeshStreamer.PreloadingMode meshPreloadingMode;

      public uint                                  meshBufferSizeInBytes;

      /// <summary>
      /// Being an unsigned integer, it holds only whole, non-negative percentages.
      /// </summary>
      public uint                                  maxFragmentationPercentage;

      public uint                                  maxLodInstancesVisibilityCount;
      public uint                                  minVisibilityValidityFrameCount;
      public uint                                  maxOffsetUploadRequestsCount;

      public ComputeShader                         lodFeedbackClearBufferShader;
      public ComputeShader                         lodFeedbackRadixSortShader;
      public ComputeShader                         meshStreamerShader;
   }
}
