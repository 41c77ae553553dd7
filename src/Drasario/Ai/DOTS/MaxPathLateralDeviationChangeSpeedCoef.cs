namespace Drasario.Ai.DOTS
{
    using Unity.Collections.LowLevel.Unsafe;
    using Unity.Entities;

    /// <summary>
    /// Scales the maximum lateral deviation change speed.
    /// </summary>
    public struct MaxPathLateralDeviationChangeSpeedCoef : IComponentData, IQueryTypeParameter
    {
        public float value;

        /// <summary>
        /// The value field, under the name AiFsmSystem's state call passes by reference.
        /// </summary>
        public unsafe ref float Value => ref ((MaxPathLateralDeviationChangeSpeedCoef*)UnsafeUtility.AddressOf(ref this))->value;
    }
}
