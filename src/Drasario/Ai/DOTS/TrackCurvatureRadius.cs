using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// signCoef gives turn direction.
    /// </summary>
    public struct TrackCurvatureRadius : IComponentData, IQueryTypeParameter
    {
        public float targetCurvatureRadius;
        public float signCoef;

        /// <summary>
        /// The curvature radius, which AiFsmSystem's state call passes by reference as the track
        /// curvature radius.
        /// </summary>
        public unsafe ref float Value => ref ((TrackCurvatureRadius*)UnsafeUtility.AddressOf(ref this))->targetCurvatureRadius;
    }
}
