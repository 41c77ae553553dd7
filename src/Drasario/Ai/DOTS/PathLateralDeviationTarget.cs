using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Previous target kept to limit target change per frame.
    /// </summary>
    public struct PathLateralDeviationTarget : IComponentData, IQueryTypeParameter
    {
        public float value;
        public float previousValue;

        /// <summary>
        /// The value field, under the name AiFsmSystem's state call passes by reference.
        /// </summary>
        public unsafe ref float Value => ref ((PathLateralDeviationTarget*)UnsafeUtility.AddressOf(ref this))->value;
    }
}
