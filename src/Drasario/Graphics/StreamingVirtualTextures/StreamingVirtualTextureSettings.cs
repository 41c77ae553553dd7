/*
 * Serializable virtual texture settings: feedback resolution factor, a per-frame feedback cap, a
 * frame threshold, a concurrent upload cap with upload memory size, a per-frame copy cap, and
 * compute shaders for clearing, radix sorting and resolving feedback. All limits are uint, so none
 * can be negative.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics.StreamingVirtualTextures
{
   [Serializable]
   public struct StreamingVirtualTextureSettings
   {
      public uint                               feedbackResolutionFactor;
      public uint                               maxFeedbackPerFrame;
      public uint                               frameCountThreshold;
      public uint                               maxConcurrentUploadCount;
      public uint                               uploadMemorySize;
      public uint                               maxCopyPerFrame;
      public ComputeShader                      clearBufferShader;
      public ComputeShader                      radixSortShader;
      public ComputeShader                      resolveFeedbackShader;
   }
 }
