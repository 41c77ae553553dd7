/*
 * Turns a speed into NativeLinearMotionData by finding the two velocity samples in a
 * NativeMotionDataBlob that bracket it and blending their data by where the speed falls between
 * them. The velocity array must be ascending for the binary search and index-aligned with
 * motionDatas, since one index pair reads both. The last bracket is kept in the NativeMotionData
 * cache passed by ref, so speeds in the same segment skip the search and the caller's struct is
 * updated in place.
 */
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public static class NativeMotionDataComputer
    {

        /// <summary>
        /// Both tables are looked up at the same speed, then motionDataLerpCoef weights the end
        /// table's result against the start table's.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NativeLinearMotionData ComputeMotionData(float velocity,
            ref NativeMotionData startMotionData,
            ref NativeMotionData endMotionData,
            float motionDataLerpCoef
            )
        {
            NativeLinearMotionData startMotionDataValue = ComputeMotionData(velocity, ref startMotionData);
            NativeLinearMotionData endMotionDataValue = ComputeMotionData(velocity, ref endMotionData);
            
            return NativeLinearMotionData.Lerp(startMotionDataValue,
                endMotionDataValue,
                motionDataLerpCoef);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NativeLinearMotionData ComputeMotionData (float velocity,
            ref NativeMotionData motionData)
        {
            // Taken by ref so the arrays are read in place inside the blob; the blob must be
            // created and both arrays non-empty, as the first and last velocities are read next.
            ref BlobArray<float> motionDataVelocities = ref motionData.motionDataBlob.Value.motionDataVelocities;
            ref BlobArray<NativeLinearMotionData> motionDatas = ref motionData.motionDataBlob.Value.motionDatas;
            // Clamp the velocity in the bounds limit.
            velocity = math.clamp(velocity, motionDataVelocities[0], motionDataVelocities[motionDataVelocities.Length - 1]);
            // After the clamp the speed is at least the first sample, so the search yields a left
            // index of 0 or more.
            FindSurroundingMotionDataVelocities(velocity, ref motionDataVelocities, ref motionData.cache, out float leftVelocity, out float rightVelocity);

            return ComputeLineraMotionData(velocity, leftVelocity, in motionDatas[motionData.cache.LhsIndex], rightVelocity,
                in motionDatas[motionData.cache.RhsIndex]);
        }

        /// <summary>
        /// Uses a throwaway NativeMotionData with a zeroed cache, so every call does a full search
        /// and nothing is kept between calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NativeLinearMotionData ComputeMotionData (float velocity,
            BlobAssetReference<NativeMotionDataBlob> motionDataBlob)
        {
            var motionData = new NativeMotionData();
            motionData.SetMotionDataBlobAssetRef(motionDataBlob);
            return ComputeMotionData(velocity, ref motionData);
        }

        /// <summary>
        /// Example with samples 10 and 20 and speed 15: d = 10, coefficient 0.5. When both indices
        /// are equal, as at the top sample, d is 0 and the left data is returned unblended.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static NativeLinearMotionData ComputeLineraMotionData(float velocity,
            float leftVelocity,
            in NativeLinearMotionData leftMotionData,
            float rightVelocity,
            in NativeLinearMotionData rightMotionData)
        {
            float d = rightVelocity - leftVelocity;
            if (d != 0f)
            {
                float velocityLerpCoef = (velocity - leftVelocity) / d;
                return NativeLinearMotionData.Lerp(leftMotionData,
                    rightMotionData,
                    velocityLerpCoef);
            }
            else
            {
                return leftMotionData;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void FindSurroundingMotionDataVelocities(float longitudinalVelocity,
            ref BlobArray<float> motionDataVelocities,
            ref NativeMotionData.NativeMotionDataCache cache,
            out float leftVelocity,
            out float rightVelocity)
        {
            // The cached segment is reused only when it spans two distinct indices and contains
            // the speed, ends included.
            float leftVelocityValue = motionDataVelocities[cache.LhsIndex];
            float rightVelocityValue = motionDataVelocities[cache.RhsIndex];

            // Do we need to search for a new segment?
            if (cache.LhsIndex != cache.RhsIndex && longitudinalVelocity >= leftVelocityValue && longitudinalVelocity <= rightVelocityValue)
            {
                leftVelocity = leftVelocityValue;
                rightVelocity = rightVelocityValue;
                return;
            }

            // Upper-bound binary search: curIndex ends at the first sample greater than the speed.
            // Example with [0, 10, 20] and 15: mid 1 (10) moves curIndex to 2, mid 2 (20) shrinks
            // length to 0, giving segment 1 to 2. A speed equal to a sample lands in the segment
            // to its right.
            int length = motionDataVelocities.Length;

            int halfLength = 0;
            int curIndex = 0;
            int midIndex = 0;

            // Find the index of the specified longitudinal velocity using binary search
            while (length > 0)
            {
                halfLength = length >> 1;
                midIndex = curIndex + halfLength;
                if (longitudinalVelocity < motionDataVelocities[midIndex])
                {
                    length = halfLength;
                    continue;
                }
                curIndex = midIndex + 1;
                length -= halfLength + 1;
            }

            cache.LhsIndex = curIndex - 1;
            // At the top sample curIndex equals Length, so RhsIndex is held at the last index and
            // equals LhsIndex.
            cache.RhsIndex = math.min(motionDataVelocities.Length - 1, curIndex);

            leftVelocity = motionDataVelocities[cache.LhsIndex];
            rightVelocity = motionDataVelocities[cache.RhsIndex];
        }
    }
}
