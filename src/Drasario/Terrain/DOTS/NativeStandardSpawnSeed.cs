/*
 * Flat spawn seed holding an identity, a world position, a rotation and one uniform scale, built
 * either from a prefab seed plus an offset or from explicit values.
 */
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Terrain.DOTS
{
    public struct NativeStandardSpawnSeed
    {
        public DrasarioGUID Guid;
        public float3 Position;
        public quaternion Rotation;
        public float Scale;

        public NativeStandardSpawnSeed(PrefabInstanceSpawnSeed seed, float3 offset, DrasarioGUID guid)
        {
            Guid = guid;
            // The seed's stored position is shifted by the caller's offset: position (1,0,2) with
            // offset (100,0,0) gives (101,0,2).
            Position = (float3)seed.TransformData.Pos + offset;
            Rotation = seed.TransformData.Rot;
            // Only the x component of the seed's scale is kept, so any non-uniform scale collapses
            // to its x value.
            Scale = seed.TransformData.Scale.x;
        }

        public NativeStandardSpawnSeed(DrasarioGUID guid, float3 position, quaternion rotation, float scale)
        {
            Guid = guid;
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }

        /// <summary>
        /// Unmanaged byte size of one seed, computed once when the type is first used.
        /// </summary>
        public static readonly int Stride = UnsafeUtility.SizeOf<NativeStandardSpawnSeed>();
    }
}
