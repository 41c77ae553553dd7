/*
 * One level's table of linear-motion samples, keyed by longitudinal velocity. The table is kept as
 * a managed list and also as a persistent native blob, built from that list after deserialization.
 * TryComputeLinearMotionDataFromLongitudinalVelocity reads the managed list and blends the two
 * samples around a velocity. The blob holds a velocity array alongside converted entries. Clone
 * deep-copies the samples but leaves the blob untouched, Dispose frees the blob, and the finalizer
 * calls Dispose.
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
    public class LinearMotionParamsData : IParamsData<LinearMotionParamsData>
    {
        #region declarations
        
        [DtdSerializeField]
        private List<LinearMotionData> _straightLineMotionDatas = new List<LinearMotionData>();
        public List<LinearMotionData> StraightLineMotionDatas => _straightLineMotionDatas;
        
        /// <summary>
        /// Created only through OnPostDeserialize. Until then it is not created, and Dispose checks
        /// IsCreated so disposing it does nothing.
        /// </summary>
        private BlobAssetReference<NativeMotionDataBlob> _straightLineMotionDatasBlobReference;
        public BlobAssetReference<NativeMotionDataBlob> StraightLineMotionDatasBlobReference => _straightLineMotionDatasBlobReference;

        #endregion
        
        //=============================================

        public LinearMotionParamsData(){}
        /// <summary>
        /// Sets the inherited Level directly, for making an entry at a given level.
        /// </summary>
        public LinearMotionParamsData(float level){ Level = level; }
        
        ~LinearMotionParamsData()
        {
            Dispose();
        }

        #region interface impl

        /// override
        public override void Clone(LinearMotionParamsData paramsData)
        {
            base.Clone(paramsData);
            
            // Clears first, so cloning into a used instance replaces the samples instead of
            // appending to them.
            _straightLineMotionDatas.Clear();
            for (int i = 0, count = paramsData._straightLineMotionDatas.Count; i < count; i++)
            {
                // Each sample is a new object filled from the source, so the two lists share no
                // sample instances.
                LinearMotionData linearMotionData = new LinearMotionData();
                linearMotionData.Clone(paramsData._straightLineMotionDatas[i]);
                _straightLineMotionDatas.Add(linearMotionData);
            }
        }
        
        /// override
        public override void Dispose()
        {
            if (_straightLineMotionDatasBlobReference.IsCreated)
            {
                _straightLineMotionDatasBlobReference.Dispose();
            }
        }
        
        /// override
        public override void OnPostDeserialize()
        {
            // Builds the blob from the list that was just deserialized.
            CreateNativeMotionDataBlobAsset();
        }

        /// override
        public override void CreateNativeCurves()
        {
            
        }
        
        #endregion

        /// <summary>
        /// Expects samples in ascending LongitudinalVelocity and stops at the first sample faster
        /// than the query. Below the first sample it copies that sample, between two samples it
        /// blends them, and at or above the last it copies the last. It returns false only for an
        /// empty list, leaving linearMotionData as it was.
        /// </summary>
        public bool TryComputeLinearMotionDataFromLongitudinalVelocity(float longitudinalVelocity, 
                                                                       ref LinearMotionData linearMotionData)
        {
            LinearMotionData prevSegmentRpmEntry = null;
            foreach (LinearMotionData engineMechanismSegmentRpmEntry in _straightLineMotionDatas)
            {
                if (engineMechanismSegmentRpmEntry.LongitudinalVelocity > longitudinalVelocity)
                {
                    if (prevSegmentRpmEntry == null) 
                    {
                        linearMotionData.Set(engineMechanismSegmentRpmEntry);
                    }
                    else
                    {
                        // Example: with sample velocities 10, 20 and 30, a query of 25 stops at 30
                        // and blends 20 and 30. A query of exactly 20 also reaches 30, because 20
                        // > 20 is false, so 20 becomes the lower end of the pair.
                        float ratio = Utils.ClampedIntervalLerp(longitudinalVelocity, prevSegmentRpmEntry.LongitudinalVelocity, 
                                                                engineMechanismSegmentRpmEntry.LongitudinalVelocity, 0, 1); 
                        linearMotionData.Lerp(prevSegmentRpmEntry, engineMechanismSegmentRpmEntry, ratio);
                    }
                    return true;
                }
                prevSegmentRpmEntry = engineMechanismSegmentRpmEntry;
            }

            // Reached when the query is at or above every sample's velocity.
            if (_straightLineMotionDatas.Count > 0)
            {
                linearMotionData.Set(_straightLineMotionDatas[_straightLineMotionDatas.Count - 1]);
                return true;
            }

            return false;
        }
        
        private void CreateNativeMotionDataBlobAsset()
        {
            // The Temp builder lives only for this call. The blob it produces is copied into
            // Persistent memory, which Dispose must free.
            BlobBuilder blobBuilder = new BlobBuilder(Allocator.Temp);
            ref NativeMotionDataBlob nativeMotionDataBlob = ref blobBuilder.ConstructRoot<NativeMotionDataBlob>();

            int StraightLineMotionDatasCount = _straightLineMotionDatas.Count;
            // The two arrays have equal length, and motionDataVelocities[i] is the velocity of
            // motionDatas[i], so velocities can be searched on their own.
            BlobBuilderArray<float> motionDataVelocities = blobBuilder.Allocate(ref nativeMotionDataBlob.motionDataVelocities, StraightLineMotionDatasCount);
            BlobBuilderArray<NativeLinearMotionData> motionDatas = blobBuilder.Allocate(ref nativeMotionDataBlob.motionDatas, StraightLineMotionDatasCount);

            for (int i = 0; i < StraightLineMotionDatasCount; i++)
            {
                motionDataVelocities[i] = _straightLineMotionDatas[i].LongitudinalVelocity;
                motionDatas[i] = new NativeLinearMotionData(_straightLineMotionDatas[i]);
            }

            _straightLineMotionDatasBlobReference = blobBuilder.CreateBlobAssetReference<NativeMotionDataBlob>(Allocator.Persistent);
            
            blobBuilder.Dispose();
        }
    }
}
