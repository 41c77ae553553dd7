/*
 * Multi-instance seed whose raw instance block is read as ClusterInstance elements; all storage
 * and loading come from the generic base.
 */
using Drasario.Graphics.ClusterInstancing;
using Drasario.Serialization;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Entities.LowLevel.Unsafe;

using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Graphics;

namespace Drasario.Terrain
{
    public class MultiInstanceSpawnSeed : IMultiInstanceSpawnSeedBase<ClusterInstance>
    {
        public MultiInstanceSpawnSeed() 
        { 
            
        }
    }
}
