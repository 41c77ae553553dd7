/*
 * Two blob asset references to motion data blobs, one for the global level and one for the braking
 * level.
 */
using Unity.Entities;
using Drasario.Vehicle.DOTS;

namespace Drasario.Racing.Ai.DOTS
{
    public struct MotionCreationParameters
    {
        public BlobAssetReference<NativeMotionDataBlob> GlobalLevelmotionDataBlobReference;
        public BlobAssetReference<NativeMotionDataBlob> BrakingLevelMotionDataBlobReference;
    }
}
