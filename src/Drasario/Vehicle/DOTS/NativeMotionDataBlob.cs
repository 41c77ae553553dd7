/*
 * Blob layout with a float velocity array and a NativeLinearMotionData array; BlobArray is valid
 * only inside blob memory.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeMotionDataBlob
    {
        public BlobArray<float> motionDataVelocities;
        public BlobArray<NativeLinearMotionData> motionDatas;
    }
}
