/*
 * Loader limits, all uint: texture array size, concurrent texture and mesh loads, mesh load buffer
 * bytes, and texture and buffer totals.
 */
using AOT;

using UnityEngine;
using UnityEngine.Rendering;

using Unity.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
   public struct ClusterInstancingResourcesLoaderSettings
   {
      public uint maxTextureArraySize;

      public uint maxConcurrentTextureLoad;

      public uint maxConcurrentMeshLoad;
      public uint meshLoadBufferSizeInBytes;

      public uint maxTextureCount;
      public uint maxBufferCount;
   }
}
