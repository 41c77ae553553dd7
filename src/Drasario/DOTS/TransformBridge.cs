/*
 * Copies entity transforms onto GameObject transforms. FillTransformAccessArrayFromQuery rebuilds
 * a TransformAccessArray from the TransformRefComponentData of a query's entities, then
 * CopyTransformsJob writes each LocalToWorld onto the transform at the same index, so the
 * LocalToWorlds list must line up index by index with the filled array.
 */
using Unity.Entities;
using Drasario.Serialization;
using UnityEngine.Jobs;
using Unity.Transforms;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;

namespace Drasario.DOTS
{
    public static class TransformAccessArrayHelper
    {
        public static void FillTransformAccessArrayFromQuery( ref TransformAccessArray transformAccessArray, EntityQuery entityQuery ) 
        {
            // Removing from the back means each RemoveAtSwapBack takes the last element, so
            // nothing is swapped while the array is emptied.
            for ( int i = transformAccessArray.length - 1; i >= 0; i-- )
            {
                transformAccessArray.RemoveAtSwapBack( i );
            }

            transformAccessArray.capacity = entityQuery.CalculateEntityCount();

            var transformRefsArray = entityQuery.ToComponentDataArray<TransformRefComponentData>( Allocator.Temp );

            for ( int i = 0; i < transformRefsArray.Length; i++ )
            {
                var transformRef = transformRefsArray[i];
                transformAccessArray.Add( transformRef.TransformRef );
            }

            transformRefsArray.Dispose();
        }
    }
    

    [BurstCompile]
    public struct CopyTransformsJob : IJobParallelForTransform
    {
        [ReadOnly] public NativeList<LocalToWorld> LocalToWorlds;

        public unsafe void Execute(int index, TransformAccess transform)
        {
            var ltw = LocalToWorlds[index];
            // Reinterprets the LocalToWorld matrix in place as a Matrix4x4 to reach its rotation
            // and lossyScale getters, relying on both types sharing the same sixteen-float column
            // layout.
            var mat = *(Matrix4x4*)&ltw;
            transform.position = ltw.Position;
            transform.rotation = mat.rotation;
            transform.localScale = mat.lossyScale;
        }
    }

}
