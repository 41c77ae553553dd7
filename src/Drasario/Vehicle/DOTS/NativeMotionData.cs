/*
 * Pairs a blob of speed-indexed motion data with a cache of the last bracketing sample indices,
 * which NativeMotionDataComputer reads and updates on each lookup.
 */
using System.Runtime.CompilerServices;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeMotionData
    {
        public BlobAssetReference<NativeMotionDataBlob> motionDataBlob;

        public NativeMotionDataCache cache;

        public struct NativeMotionDataCache
        {
            public int LhsIndex;
            public int RhsIndex;

            /// <summary>
            /// Both indices at 0 make the computer's fast-path check fail, so the next lookup
            /// searches afresh; SetMotionDataBlobAssetRef calls this because old indices may not
            /// fit a new blob.
            /// </summary>
            public void Reset()
            {
                LhsIndex = RhsIndex = 0;
            }
        }

        public bool IsCreated
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => motionDataBlob.IsCreated;
        }

        public void SetMotionDataBlobAssetRef(BlobAssetReference<NativeMotionDataBlob> motionDataBlob)
        {
            this.motionDataBlob = motionDataBlob;
            this.cache.Reset();
        }

        public BlobAssetReference<NativeMotionDataBlob> GetNativeMotionDataBlobAssetRef()
        {
            return motionDataBlob;
        }

        public void Dispose ()
        {
            motionDataBlob.Dispose();
        }
    }


}
