/*
 * Sets up and tears down the DOTS singletons that physics timing uses in the main world, and
 * passes a per-frame value back to game code. Awake builds three persistent queries on the main
 * world, creates the time and graphical-smoothing singletons and zeroes their time value. Update
 * watches frame time to switch catch-up off and copies TimeAhead from the smoothing singleton.
 * OnDestroy destroys those entities before disposing the queries they are found through.
 */
namespace Drasario.Physics {

  using Unity.Collections;
  using Unity.Entities;
  using UnityEngine;
  using Drasario.Common;
  using Drasario.DOTS;
  using Drasario.Physics.DOTS;
  using AbstractSceneManager = BaseSceneSingleton<Drasario.DOTS.CommonDOTSManager, SingletonNotAutoCreatable>;

  public class PhysicsManager : IGenericManager<PhysicsManager> {

    #region Variables

    /// <summary>
    /// Seconds that must pass since the last catch-up call before Update may make another one;
    /// compared against Time.time.
    /// </summary>
    [SerializeField] private float _timeBetweenTwoElapsedTimes = 5f;

    private EntityQuery _physicsTimeSingletonRW;
    private EntityQuery _physicsStepSingletonRW;
    private EntityQuery _physicsGraphicalSmoothingSingletonRW;
    /// <summary>
    /// Result of the previous frame's speed check; it starts false, so the first fast frame after
    /// the interval can already trigger a call.
    /// </summary>
    private bool _wasScenaricRunningFastEnough;
    private float _lastTimeCatchUp;

    private float _timeAhead;

    #endregion

    #region Properties

    public EntityQuery PhysicsGraphicalSmoothingSingletonRW { get { return _physicsGraphicalSmoothingSingletonRW; } }
    /// <summary>
    /// Copied each Update from the graphical-smoothing singleton, whereas GetTimeAhead reads
    /// PhysicsTimeComponentData, so the two can differ.
    /// </summary>
    public float TimeAhead { get { return _timeAhead; } }

    #endregion

    #region Methods

    /// <summary>
    /// Writes only when a PhysicsStep singleton exists; the world argument is used just for the
    /// error message. MultiThreaded is stored as the byte 1 or 0.
    /// </summary>
    public void UpdatePhysicsSimulationMultithreadingUsage(World world,bool isSimulationMultithreaded) {
      if(_physicsStepSingletonRW.TryGetSingletonRW<Unity.Physics.PhysicsStep>(out RefRW<Unity.Physics.PhysicsStep> physicsStep)) {
        physicsStep.ValueRW.MultiThreaded = (byte)(isSimulationMultithreaded ? 1 : 0);
      } else {
        IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("No StepPhysicsWorld found in the world : " + world.Name);
      }
    }

    /// <summary>
    /// Reads the PhysicsTimeComponentData singleton on every call, and returns 0 after logging when
    /// none is found.
    /// </summary>
    public float GetTimeAhead() {
      if(_physicsTimeSingletonRW.TryGetSingleton<PhysicsTimeComponentData>(out PhysicsTimeComponentData physicsTime)) {
        return physicsTime.TimeAhead;
      } else {
        IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("No PhysicsTimeComponentData found in the world, therefore TimeAhead value is unreliable.");
      }
      return 0;
    }

    #endregion


    #region Life cycles
    protected override void Awake() {
      base.Awake();
      World cDOTSWorld = CommonDOTSManager.Instance.GetMainWorld();

      // The queries must exist before the GetOrCreateSingleton calls below, which go through them.
      CreateSingletons(cDOTSWorld);

      _physicsTimeSingletonRW.GetOrCreateSingleton<PhysicsTimeComponentData>();
      _physicsGraphicalSmoothingSingletonRW.GetOrCreateSingleton<PhysicsGraphicalSmoothingSingletonComponentData>();
      if(_physicsTimeSingletonRW.TryGetSingletonRW<PhysicsTimeComponentData>(out RefRW<PhysicsTimeComponentData> physicsTimeComponent)) {
        physicsTimeComponent.ValueRW.TimeAhead = 0f;
      } else {
        IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("No PhysicsTimeComponentData found in the world : " + cDOTSWorld.Name);
      }
    }

    private void Update() {

      // A frame counts as fast enough only when its delta is strictly below the scene manager's
      // MaximumCatchupDeltaTime.
      bool scenarioRunningFastEnough = Time.deltaTime < AbstractSceneManager.Instance.MaximumCatchupDeltaTime;
      if(!_wasScenaricRunningFastEnough) {
        // Acts only on a change from a slow frame to a fast one, and at most once per interval.
        // With the default of 5, a slow frame and then a fast one at Time.time 3 make no call,
        // because 3 is not above 0 + 5. The flag still becomes true, so the next chance needs
        // another slow frame first.
        if(scenarioRunningFastEnough && Time.time > _lastTimeCatchUp + _timeBetweenTwoElapsedTimes) {
          // Passes the current CatchUpTimeActivated value back unchanged as the first argument,
          // with false as the second.
          AbstractSceneManager.Instance.SetCatchUpTimeActivated(AbstractSceneManager.Instance.CatchUpTimeActivated, false);
          _lastTimeCatchUp = Time.time;
        }
      }
      _wasScenaricRunningFastEnough = scenarioRunningFastEnough;
      if(_physicsGraphicalSmoothingSingletonRW.TryGetSingleton<PhysicsGraphicalSmoothingSingletonComponentData>(out PhysicsGraphicalSmoothingSingletonComponentData physicsGraphicalSmoothingData)) {
        _timeAhead = physicsGraphicalSmoothingData.TimeAhead;
      }
    }

    protected override void OnEnable() {
      base.OnEnable();
    }

    protected override void OnDestroy() {
      // Entities are destroyed first because the helper reaches them through the queries, and
      // DisposeSingletons then releases those queries.
      DisposeSingletonEntities();
      DisposeSingletons();
      base.OnDestroy();
    }

    private void CreateSingletons(World world) {
      _physicsTimeSingletonRW = new EntityQueryBuilder(Allocator.Persistent).WithAllRW<PhysicsTimeComponentData>( ).Build(world.EntityManager);
      _physicsStepSingletonRW = new EntityQueryBuilder(Allocator.Persistent).WithAllRW<Unity.Physics.PhysicsStep>( ).Build(world.EntityManager);
      _physicsGraphicalSmoothingSingletonRW = new EntityQueryBuilder(Allocator.Persistent).WithAllRW<PhysicsGraphicalSmoothingSingletonComponentData>( ).Build(world.EntityManager);

    }

    private void DisposeSingletonEntities() {
      if(AbstractSceneManager.HasInstance) {
        DOTSSingletonHelper.DestroySingletonEntity<PhysicsTimeComponentData>(_physicsTimeSingletonRW);
        DOTSSingletonHelper.DestroySingletonEntity<PhysicsGraphicalSmoothingSingletonComponentData>(_physicsGraphicalSmoothingSingletonRW);
      }
    }

    private void DisposeSingletons() {
      // Queries are disposed only while the scene singleton and its main world still exist. The
      // default checks skip queries that were never built.
      if(AbstractSceneManager.HasInstance && AbstractSceneManager.Instance.GetMainWorld() != null) {
        if(_physicsTimeSingletonRW != default) {
          _physicsTimeSingletonRW.Dispose( );
        }
        if(_physicsStepSingletonRW != default) {
          _physicsStepSingletonRW.Dispose( );
        }
        if(_physicsGraphicalSmoothingSingletonRW != default) {
          _physicsGraphicalSmoothingSingletonRW.Dispose( );
        }
      }
    }

    #endregion
  }
}
