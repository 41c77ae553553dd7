using Unity.Entities;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// Set on a racing line user until RacingLineInitializationSystem has made its first
    /// registration on the racing line; removed by that system.
    /// </summary>
    public struct InitializeRacingLineData : IComponentData
    {
    }

    /// <summary>
    /// Set on a racing line user until RacingLineInitializationSystem has set up its laps and
    /// checkpoints; removed by that system.
    /// </summary>
    public struct InitializeCheckpointsData : IComponentData
    {
    }

    /// <summary>
    /// Marks an entity whose racing line registration and analysis are managed (racers and the
    /// race mode's anti-culling entity).
    /// </summary>
    public struct RacingLineManagementTag : IComponentData
    {
    }
}
