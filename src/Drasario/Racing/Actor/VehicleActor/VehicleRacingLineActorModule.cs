/*
 * Sets up racing-line and checkpoint analysis for one vehicle in the main DOTS world. After
 * construction, Initialize must supply the dynamics, because both scheduling steps read its ECS
 * entity. CreateRacingLineAndCheckpointComponents first schedules component creation on that
 * entity and then schedules their initialization. Checkpoint probes sit at the four side centers
 * of the car's local collision box. Activate and Deactivate do nothing.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Racing.Actor.VehicleActor
{
public class VehicleRacingLineActorModule : IVehicleRacingLineActorModuleBase
{
    #region Fields and properties

    private VehicleActor _vehicleActor;
    private Dynamics _dynamics;
    private readonly IGameMode _gameMode;
    public override VehicleActor VehicleActor => _vehicleActor;
    public override Dynamics     Dynamics     => _dynamics;

    #endregion


    #region Public methods

    public VehicleRacingLineActorModule(IGameMode gameMode, VehicleActor actor)
    {
        _gameMode    = gameMode;
        _vehicleActor = actor;
    }

    public override void Initialize(Dynamics dynamics)
    {
        _dynamics = dynamics;
    }

    public override void Deactivate() { }

    public override void Activate() { }

    public override void CreateRacingLineAndCheckpointComponents(int lapCount, RacingLineDataContainer racingLineDataContainer)
    {
        // Creation is scheduled before initialization preparation. Initialization is scheduled
        // even if creation returned early for lack of a checkpoints module.
        CreateRacingLineAnalysisComponents(lapCount, racingLineDataContainer);
        ScheduleRacingLineAnalysisInitialization();
    }

    public override void Delete()
    {
        _vehicleActor = null;
        _dynamics = null;
    }


    #endregion

    #region Private methods

    protected override void CreateRacingLineAnalysisComponents(int raceLapCount, RacingLineDataContainer racingLineDataContainer)
    {
        // Without a checkpoints module the method logs and returns, so neither the racing-line nor
        // the checkpoint components are scheduled.
        if(!_gameMode.TryGetFirstModuleOfType<Game.RaceCheckpointsManagementModule>(out Game.RaceCheckpointsManagementModule raceCheckpointsManagementModule))
        {
            IDrasarioLogger.LogError<RacingTags>("No RaceCheckpointsManagementModule found for the race mode.");
            return;
        }

        // The car's collision bounds are read only when the module has at least one checkpoint.
        // Otherwise the probe points come from Aabb.Empty.
        bool                                hasCheckpoints             = raceCheckpointsManagementModule.Checkpoints is { Length: > 0 };
        World                               mainWorld                  = CommonDOTSManager.Instance.GetMainWorld();
        CarCollider                         carCollider                = _dynamics.Collider as CarCollider;
        Unity.Physics.Aabb                    aabb                       = Unity.Physics.Aabb.Empty;

        if(hasCheckpoints)
        {
            UnityEngine.Bounds localCollisionBounds = carCollider.LocalCollisionBounds;
            aabb.Max = localCollisionBounds.max;
            aabb.Min = localCollisionBounds.min;
        }

        Entity entityECS = _dynamics.EntityECS;

        RacingLineAnalysisHelpers.ScheduleRacingLineAnalysisComponentsCreation(entityECS, racingLineDataContainer, mainWorld, raceLapCount);
        RacingLineAnalysisHelpers.ScheduleCheckpointsAnalysisComponentsCreation(entityECS, GetFrontCenterPosition(in aabb), GetRightCenterPosition(in aabb), GetLeftCenterPosition(in aabb), GetRearCenterPosition(in aabb), mainWorld);
    }

    /// <summary>
    /// Initialize the DOTS entities related to the racing line analysis.
    /// </summary>
    protected override void ScheduleRacingLineAnalysisInitialization()
    {
        World mainWorld = CommonDOTSManager.Instance.GetMainWorld();
        // Preparation starts with lap id -1 and the next checkpoint set to
        // CheckpointId.BEFORE_START_ID.
        int raceLapId = -1;
        CheckpointId nextCheckpointIndex = CheckpointId.BEFORE_START_ID;
        
        Entity entity = _dynamics.EntityECS;
        
        RacingLineAnalysisHelpers.ScheduleRacingLineAnalysisInitializationPreparation(entity, mainWorld, raceLapId);
        RacingLineAnalysisHelpers.ScheduleCheckpointsInitializationPreparation(entity, mainWorld, nextCheckpointIndex);
    }
    
    /// <summary>
    /// Aabb.Extents is the full size (Max minus Min), so half of it moves the point from the center
    /// to the box face. Example: with z from -2 to 2, the center is 0 and the extents are 4, so the
    /// front point is at z = 2. The other three helpers do the same on the rear, right and left
    /// faces.
    /// </summary>
    private float3 GetFrontCenterPosition(in Unity.Physics.Aabb aabb)
    {
        float3 position = aabb.Center;

        position.z += aabb.Extents.z * 0.5f;

        return position;
    }

    private float3 GetRearCenterPosition(in Unity.Physics.Aabb aabb)
    {
        float3 position = aabb.Center;

        position.z -= aabb.Extents.z * 0.5f;

        return position;
    }

    private float3 GetRightCenterPosition(in Unity.Physics.Aabb aabb)
    {
        float3 position = aabb.Center;

        position.x += aabb.Extents.x * 0.5f;

        return position;
    }

    private float3 GetLeftCenterPosition(in Unity.Physics.Aabb aabb)
    {
        float3 position = aabb.Center;

        position.x -= aabb.Extents.x * 0.5f;

        return position;
    }
    
    #endregion
}
}
