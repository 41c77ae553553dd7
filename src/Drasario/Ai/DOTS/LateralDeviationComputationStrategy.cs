namespace Drasario.Ai.DOTS
{
    using Unity.Collections.LowLevel.Unsafe;
    using Unity.Entities;

    /// <summary>
    /// AvoidObstacles is zero, so default state avoids obstacles.
    /// </summary>
    public enum LateralDeviationComputationStrategy : byte
    {
        AvoidObstacles = 0,
        FollowPathCenter,
        FollowCurrentDeviation,
        PointToCurvilienar,
        None,
    }

    /// <summary>
    /// Selects how the lateral deviation target is computed.
    /// </summary>
    public struct LateralDeviationComputionStrategyContainer : IComponentData, IQueryTypeParameter
    {
        public LateralDeviationComputationStrategy value;

        /// <summary>
        /// The value field, under the name AiFsmSystem's state call passes by reference.
        /// </summary>
        public unsafe ref LateralDeviationComputationStrategy Value => ref ((LateralDeviationComputionStrategyContainer*)UnsafeUtility.AddressOf(ref this))->value;
    }
}
