using JetBrains.Annotations;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using Unity.IO.LowLevel.Unsafe;
using Unity.Mathematics;
using System;
using UnityEngine;

namespace Drasario.Graphics.ProceduralPlacement
{
    /// <summary>
    /// Memory representation on disk and in memory of the procedural placement data in the gameobject procedural placement big file.
    /// It imports the data address, for all the data (layers, layerDescriptions, prefabs).
    /// </summary>
    [Serializable]
    public unsafe struct ProceduralPlacementData
    {
        /// <summary>
        /// All three pointers refer to unmanaged memory that Dispose frees with the allocator
        /// passed in.
        /// </summary>
        public ProceduralPlacementLayerDescription* layerDescriptions;
        public ProceduralPlacementLayer* layers;
        public ProceduralPlacementPrefab* prefabs;

        /// <summary>
        /// If the data and description are valid
        /// </summary>
        /// <param name="data">Procedural placement data</param>
        /// <param name="dataDesc">Associated data description</param>
        /// <returns>If the data and description are valid</returns>
        public static bool IsValid(in ProceduralPlacementData data, in ProceduralPlacementDataDescription dataDesc)
        {
            // No layers or no descriptions counts as invalid; so does a null pointer.
            if (data.layerDescriptions == null || dataDesc.layerCount == 0)
                return false;

            // Layer count is not checked again here because it was checked with the descriptions
            // above.
            if (data.layers == null)
                return false;

            // Data with no prefab is invalid because every layer must pick a prefab.
            if (data.prefabs == null || dataDesc.prefabCount == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Dispose the allocated buffer for the procedural placement data
        /// </summary>
        /// <param name="data">Procedural placement data</param>
        /// <param name="allocator">Allocator to free from</param>
        public static void Dispose(ref ProceduralPlacementData data, Allocator allocator)
        {
            // Each pointer is set to null after free, so calling Dispose twice frees nothing
            // twice.
            if (data.layerDescriptions != null)
            {
                UnsafeUtility.Free(data.layerDescriptions, allocator);
                data.layerDescriptions = null;
            }
            if (data.layers != null)
            {
                UnsafeUtility.Free(data.layers, allocator);
                data.layers = null;
            }
            if (data.prefabs != null)
            {
                UnsafeUtility.Free(data.prefabs, allocator);
                data.prefabs = null;
            }
        }
    }
}
