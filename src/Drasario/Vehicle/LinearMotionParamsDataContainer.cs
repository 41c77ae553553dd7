/*
 * Builds a new persistent motion-data blob for a fractional level. It blends, entry by entry, the
 * sample tables of the two stored levels around that level. Each blended sample goes into one
 * reused scratch object, then its velocity and a NativeLinearMotionData made from it are written
 * to parallel blob arrays. The caller owns the returned reference and has to dispose it.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    [Serializable]
    public class LinearMotionParamsDataContainer : ParamsDataContainer<LinearMotionParamsData>
    {
        #region declarations

        /// <summary>
        /// Scratch sample, overwritten on every loop step; its values matter only until they are
        /// copied into the blob.
        /// </summary>
        private LinearMotionData _linearMotionDataTemp = new LinearMotionData();

        #endregion
        
        //=============================================

        public BlobAssetReference<NativeMotionDataBlob> CreateNativeMotionDataBlobAsset(float level)
        {
            BlobBuilder blobBuilder = new BlobBuilder(Allocator.Temp);
            ref NativeMotionDataBlob nativeMotionDataBlob = ref blobBuilder.ConstructRoot<NativeMotionDataBlob>();
            
            ComputeIndexAndRatio(level, out int previousIndex, out int nextIndex, out float ratio);

            List<LinearMotionData> StraightLineMotionDatasPrev = GeParamsData(previousIndex).StraightLineMotionDatas;
            List<LinearMotionData> StraightLineMotionDatasNext = GeParamsData(nextIndex).StraightLineMotionDatas;
            
            // The length comes from the lower level's table, and the upper table is read with the
            // same i. Both levels therefore need at least that many samples, matched by position.
            int StraightLineMotionDatasCount = StraightLineMotionDatasPrev.Count;
            BlobBuilderArray<float> motionDataVelocities = blobBuilder.Allocate(ref nativeMotionDataBlob.motionDataVelocities, StraightLineMotionDatasCount);
            BlobBuilderArray<NativeLinearMotionData> motionDatas = blobBuilder.Allocate(ref nativeMotionDataBlob.motionDatas, StraightLineMotionDatasCount);

            for (int i = 0; i < StraightLineMotionDatasCount; i++)
            {
                // Outside the stored level range both indices are equal and the ratio is 0, so the
                // samples are copied without blending.
                _linearMotionDataTemp.Lerp(StraightLineMotionDatasPrev[i], StraightLineMotionDatasNext[i], ratio);
                
                motionDataVelocities[i] = _linearMotionDataTemp.LongitudinalVelocity;
                motionDatas[i] = new NativeLinearMotionData(_linearMotionDataTemp);
            }

            BlobAssetReference<NativeMotionDataBlob> motionDataBlobAssetReference = 
                blobBuilder.CreateBlobAssetReference<NativeMotionDataBlob>(Allocator.Persistent);
            // Only the Temp builder is released; the Persistent blob lives on in the returned
            // reference.
            blobBuilder.Dispose();

            return motionDataBlobAssetReference;
        }
    }
}
