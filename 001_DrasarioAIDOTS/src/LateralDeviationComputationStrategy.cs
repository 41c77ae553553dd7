namespace Drasario.Ai.DOTS
{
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
    }
}
