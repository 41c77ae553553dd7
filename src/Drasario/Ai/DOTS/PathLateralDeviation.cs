using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Previous value kept for per-frame change limiting.
    /// </summary>
    public struct PathLateralDeviation : IComponentData, IQueryTypeParameter
    {
        public float value;
        public float previousValue;

        /// <summary>
        /// The value field, under the name AiFsmSystem's state call passes by reference.
        /// </summary>
        public unsafe ref float Value => ref ((PathLateralDeviation*)UnsafeUtility.AddressOf(ref this))->value;
    }
}
