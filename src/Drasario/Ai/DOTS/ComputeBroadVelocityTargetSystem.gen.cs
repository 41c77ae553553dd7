/*
 * Computes, for each active AI vehicle with a valid path, a near-term speed target and a braking
 * strategy, and writes both into BroadVelocityTarget. OnUpdate refreshes three read-only lookups
 * on the vehicle's separate dynamics entity and schedules one parallel job over the AI query. Per
 * entity, ComputeBroadVelocity scans path nodes ahead, within a window sized from the estimated
 * braking distance, for the link with the lowest max curve velocity. When the car is faster than
 * that value, RefineVelocityAndGetBrakingStrategy walks backward from that node in fixed steps,
 * applying braking kinematics, and chooses Coast or Braking. The result is then scaled by a skill
 * modifier and optionally clamped.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;

namespace Drasario.Ai.DOTS
{
  [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
  [UpdateBefore(typeof(AiFsmSystem))]
  [BurstCompile]
  public partial struct ComputeBroadVelocityTargetSystem : ISystem
  {
    private const float DISTANCE_EPSILON = 0.05f;
    /// <summary>
    /// Margin in m/s above the target speed within which braking counts as Coast rather than Braking.
    /// </summary>
    private const float VELOCITY_THRESHOLD_MPS = 5f;
    /// <summary>
    /// Caps the backward walk at 50 iterations; with its 5 m step it covers at most 250 m of path.
    /// </summary>
    private const int MAX_STEP = 50;

    /// <summary>
    /// The job is scheduled against this query, so only entities carrying every listed component,
    /// including ActivateTag, are processed.
    /// </summary>
    private EntityQuery _aiQuery;
    /// <summary>
    /// These lookups read components on the dynamics entity referenced by
    /// AiBehaviourDynamicsEntity, not on the AI entity itself, which is why they are lookups rather
    /// than query components.
    /// </summary>
    private ComponentLookup<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataFromEntityRO;
    private ComponentLookup<VehicleDynamicsInfosComponentData> _vehicleDynamicsInfosComponentDataFromEntityRO;
    private ComponentLookup<CarDynamicsComponentData> _carDynamicsComponentDataFromEntityRO;

    public void OnCreate(ref SystemState state)
    {
      // The read/write modes declared here are what the scheduler uses for dependency tracking of
      // the job.
      _aiQuery = state.GetEntityQuery(
        ComponentType.ReadOnly<ActivateTag>(),
        ComponentType.ReadWrite<BroadVelocityTarget>(),
        ComponentType.ReadWrite<TrackCurvatureRadius>(),
        ComponentType.ReadWrite<MotionDataContainer>(),
        ComponentType.ReadOnly<PathStatus>(),
        ComponentType.ReadOnly<IndexedPathRegistration>(),
        ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
        ComponentType.ReadOnly<AiMotion>(),
        ComponentType.ReadOnly<AiLocalToWorld>(),
        ComponentType.ReadOnly<SteeringTargetData>(),
        ComponentType.ReadOnly<PathNode>(),
        ComponentType.ReadOnly<AiRacingLineContainer>(),
        ComponentType.ReadOnly<RacingLinePathNodeData>(),
        ComponentType.ReadOnly<AiSteeringPosition>(),
        ComponentType.ReadOnly<SteeringTargetSettingsBlobContainer>(),
        ComponentType.ReadOnly<SteeringTargetCoefFromCurvatureRadiusCurveContainer>(),
        ComponentType.ReadOnly<ClampedVelocityData>(),
        ComponentType.ReadOnly<PathFollowingSkillModifierCurrentValues>());
      // The system skips its update when no entity matches or when no FixedDeltaTimeComponentData
      // exists, so the GetSingleton call in OnUpdate always finds one.
      state.RequireForUpdate(_aiQuery);
      state.RequireForUpdate<FixedDeltaTimeComponentData>();

      // Passing true makes the lookups read-only, matching the [ReadOnly] job fields so the job
      // can run in parallel.
      _vehicleDynamicsComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);
      _vehicleDynamicsInfosComponentDataFromEntityRO = state.GetComponentLookup<VehicleDynamicsInfosComponentData>(true);
      _carDynamicsComponentDataFromEntityRO = state.GetComponentLookup<CarDynamicsComponentData>(true);
    }

    public void OnDestroy(ref SystemState state)
    {
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state)
    {
      // The fixed physics step, not the frame delta, feeds both the max curve velocity estimate
      // and the simulated speed update inside the job.
      float physicsDeltaTime = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>().DeltaTime;

      // Lookups must be refreshed each update before they are copied into the job, otherwise they
      // refer to out-of-date chunk data.
      _vehicleDynamicsComponentDataFromEntityRO.Update(ref state);
      _vehicleDynamicsInfosComponentDataFromEntityRO.Update(ref state);
      _carDynamicsComponentDataFromEntityRO.Update(ref state);

      // The job is chained on state.Dependency and assigned back, so later systems wait for it.
      state.Dependency = new BroadVelocityTargetComputationJob
      {
        VehicleDynamicsComponentDataFromEntityRO = _vehicleDynamicsComponentDataFromEntityRO,
        VehicleDynamicsInfosComponentDataFromEntityRO = _vehicleDynamicsInfosComponentDataFromEntityRO,
        CarDynamicsComponentDataFromEntityRO = _carDynamicsComponentDataFromEntityRO,
        PhysicsDeltaTime = physicsDeltaTime
      }.ScheduleParallel(_aiQuery, state.Dependency);
    }

    /// <summary>
    /// Carries the forward scan's result: the lowest max velocity found, the node registration
    /// where it occurs (the starting point of the backward walk), and that link's curvature radius.
    /// </summary>
    private readonly struct BroadVelocityComputationResults
    {
      public readonly float targetVelocity;
      public readonly PathRegistrationData targetRegistration;
      public readonly float targetCurvatureRadius;

      public BroadVelocityComputationResults(float targetVelocity, PathRegistrationData selectedNode, float curvatureRadius)
      {
        this.targetVelocity = targetVelocity;
        targetRegistration = selectedNode;
        targetCurvatureRadius = curvatureRadius;
      }
    }

    [BurstCompile]
    private partial struct BroadVelocityTargetComputationJob : IJobEntity
    {
      public float PhysicsDeltaTime;
      [ReadOnly]
      public ComponentLookup<VehicleDynamicsComponentData> VehicleDynamicsComponentDataFromEntityRO;
      [ReadOnly]
      public ComponentLookup<VehicleDynamicsInfosComponentData> VehicleDynamicsInfosComponentDataFromEntityRO;
      [ReadOnly]
      public ComponentLookup<CarDynamicsComponentData> CarDynamicsComponentDataFromEntityRO;

      /// <summary>
      /// Returns without writing when the path is not valid or the dynamics entity lacks any of the
      /// three components, so BroadVelocityTarget keeps its previous value in those cases.
      /// </summary>
      [BurstCompile]
      public void Execute(ref BroadVelocityTarget broadVelocityTarget, ref TrackCurvatureRadius trackCurvatureRadius, ref MotionDataContainer motionDataContainer, in PathStatus pathStatus, in IndexedPathRegistration indexedPathRegistration, in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity, in AiMotion aiMotion, in DynamicBuffer<PathNode> pathNodes, in DynamicBuffer<RacingLinePathNodeData> racingLinePathNodes, in AiRacingLineContainer racingLineContainer, in AiSteeringPosition steeringPosition, in ClampedVelocityData clampedVelocityData, in SteeringTargetSettingsBlobContainer steeringTargetSettings, in SteeringTargetCoefFromCurvatureRadiusCurveContainer steeringTargetCoefCurveContainer, PathFollowingSkillModifierCurrentValues pathFollowingSkillModifierValues)
      {
        if (pathStatus.validityStatus != PathValidityStatus.Valid)
        {
          return;
        }

        // All three components are checked up front because indexing a lookup for a component the
        // entity does not have is an error.
        Entity dynamicsEntity = aiBehaviourDynamicsEntity.value;
        if (!VehicleDynamicsComponentDataFromEntityRO.HasComponent(dynamicsEntity)
            || !VehicleDynamicsInfosComponentDataFromEntityRO.HasComponent(dynamicsEntity)
            || !CarDynamicsComponentDataFromEntityRO.HasComponent(dynamicsEntity))
        {
          return;
        }

        VehicleDynamicsComponentData vehicleDynamics = VehicleDynamicsComponentDataFromEntityRO[dynamicsEntity];
        VehicleDynamicsInfosComponentData vehicleDynamicsInfos = VehicleDynamicsInfosComponentDataFromEntityRO[dynamicsEntity];
        NativeCarDynamics nativeCarDynamics = CarDynamicsComponentDataFromEntityRO[dynamicsEntity].NativeCarDynamics;
        AnimationCurve steeringTargetCoefCurve = steeringTargetCoefCurveContainer.curve;

        // The 10 m safety distance is passed explicitly and equals the parameter's default.
        BroadVelocityComputationResults results = ComputeBroadVelocity(ref motionDataContainer, in indexedPathRegistration.value, in nativeCarDynamics, in vehicleDynamics.NativeVehicleDynamics, in vehicleDynamicsInfos.NativeVehicleDynamicsInfos, in racingLineContainer.racingLine, in aiMotion, in pathNodes, in racingLinePathNodes, steeringPosition.value, 10f);

        float targetVelocity = results.targetVelocity;
        BrakingStrategy brakingStrategy = BrakingStrategy.None;
        // Refinement runs only when the car is faster than the scanned target; otherwise the
        // strategy stays None and the target is the scan minimum.
        if (aiMotion.longitudinalVelocity > targetVelocity)
        {
          targetVelocity = RefineVelocityAndGetBrakingStrategy(ref brakingStrategy, ref motionDataContainer, ref steeringTargetCoefCurve, in results.targetRegistration, in indexedPathRegistration.value, in racingLineContainer.racingLine, in aiMotion, in pathNodes, in racingLinePathNodes, in steeringTargetSettings.blobReference.Value, in vehicleDynamics.NativeVehicleDynamics, targetVelocity);
        }

        // Scaling happens after refinement, so the braking strategy was chosen on the unscaled
        // target. Example: refined 40 m/s with modifier 0.9 gives 36, and a clamp range of (20,
        // 30) then gives 30.
        targetVelocity *= pathFollowingSkillModifierValues.value.pathFollowingVelocityModifier;
        if (clampedVelocityData.useClampedVelocity)
        {
          targetVelocity = math.clamp(targetVelocity, clampedVelocityData.velocityRange.x, clampedVelocityData.velocityRange.y);
        }

        broadVelocityTarget = new BroadVelocityTarget
        {
          nearVelocityTarget = targetVelocity,
          brakingStrategy = brakingStrategy
        };
      }

      /// <summary>
      /// Looks ahead along the path for the most restrictive link within braking reach and falls
      /// back to the current node's max velocity when no node is evaluated.
      /// </summary>
      private BroadVelocityComputationResults ComputeBroadVelocity(ref MotionDataContainer motionDataContainer, in IndexedPathRegistrationData registration, in NativeCarDynamics nativeCarDyanmics, in NativeVehicleDynamics nativeVehicleDynamics, in NativeVehicleDynamicsInfos nativeVehicleDynamicsInfos, in Drasario.RacingLine.DOTS.RacingLine racingLine, in AiMotion aiMotion, in DynamicBuffer<PathNode> pathNodes, in DynamicBuffer<RacingLinePathNodeData> racingLinePathNodes, float steeringPosition, float brakingSafetyDistance = 10f)
      {
        int nodeCount = pathNodes.Length;
        // The scan starts at the node after the last crossed one, clamped to the last index.
        // Example: crossedNodeIndex 3 with 10 nodes starts at 4; crossedNodeIndex 9 gives min(10,
        // 9) = 9, the loop condition 9 < 9 fails and nothing is scanned.
        int startIndex = math.min(registration.crossedNodeIndex + 1, nodeCount - 1);
        int currentNodeIndex = PathHelpers.GetPathNodeIndex(registration.pathRegistrationData.pathNodeId, pathNodes);
        RacingLinePathNodeData currentNodeData = racingLinePathNodes[currentNodeIndex];
        float currentMaxVelocity = GetMaxVelocityAtLink(in racingLine, in nativeCarDyanmics, in nativeVehicleDynamics, in nativeVehicleDynamicsInfos, in aiMotion, currentNodeData.linkId.value);

        float lookAheadDistance = 0f;
        float brakingDistance = 0f;
        // If the estimate fails, lookAheadDistance stays 0, so the first positive segment distance
        // ends the scan before any node is evaluated. Example: a 40 m braking distance gives a 50
        // m look-ahead.
        if (MotionDataAnalysisHelpers.TryEstimateBrakingDistance(aiMotion.longitudinalVelocity, 0f, ref motionDataContainer.globalLevelMotionData, out brakingDistance, steeringPosition))
        {
          lookAheadDistance = brakingDistance + brakingSafetyDistance;
        }

        // float.MaxValue marks that no node has been evaluated yet; it is tested again when the
        // result is built.
        float minVelocity = float.MaxValue;
        float travelledDistance = 0f;
        float selectedCurvatureRadius = float.MaxValue;
        PathRegistrationData selectedRegistration = registration.pathRegistrationData;
        PathRegistrationData previousRegistration = registration.pathRegistrationData;

        // Distances are summed node by node from the vehicle's own registration; only a strictly
        // lower velocity replaces the choice, so on ties the nearest node wins.
        for (int i = startIndex; i < nodeCount - 1; i++)
        {
          PathNode node = pathNodes[i];
          RacingLinePathNodeData nodeData = racingLinePathNodes[i];
          PathRegistrationData nodeRegistration = new PathRegistrationData(node.id, 0f);

          // A failed distance computation ends the scan and keeps whatever minimum has been found
          // so far.
          if (!PathTraversalRequests.TryComputeDistanceOnPath(previousRegistration, nodeRegistration, pathNodes, out float segmentDistance))
          {
            break;
          }

          previousRegistration = nodeRegistration;
          travelledDistance += segmentDistance;
          if (travelledDistance > lookAheadDistance)
          {
            break;
          }

          float maxVelocity = GetMaxVelocityAtLink(in racingLine, in nativeCarDyanmics, in nativeVehicleDynamics, in nativeVehicleDynamicsInfos, in aiMotion, nodeData.linkId.value);
          if (maxVelocity < minVelocity)
          {
            minVelocity = maxVelocity;
            selectedRegistration = nodeRegistration;
            Drasario.RacingLine.DOTS.RacingLine line = racingLine;
            selectedCurvatureRadius = math.abs(line.GetCurvatureRadiusFromGateLinkIndex((int)nodeData.linkId.value));
          }
        }

        // With no node evaluated, the current node's max velocity is used, the curvature radius
        // stays float.MaxValue and the registration stays the vehicle's own.
        return new BroadVelocityComputationResults(minVelocity == float.MaxValue ? currentMaxVelocity : minVelocity, selectedRegistration, selectedCurvatureRadius);
      }

      /// <summary>
      /// Walks backward from the target node toward the vehicle in 5 m steps, growing the target
      /// speed by the braking each step allows, and stops on reaching the vehicle, on zero
      /// simulated speed, after MAX_STEP steps, or when a traversal or estimate fails, returning
      /// the speed reached so far.
      /// </summary>
      private float RefineVelocityAndGetBrakingStrategy(ref BrakingStrategy brakingStrategy, ref MotionDataContainer motionDataContainer, ref AnimationCurve steeringTargetCoefFromCurvatureRadiusCurve, in PathRegistrationData targetRegistration, in IndexedPathRegistrationData registration, in Drasario.RacingLine.DOTS.RacingLine racingLine, in AiMotion aiMotion, in DynamicBuffer<PathNode> pathNodes, in DynamicBuffer<RacingLinePathNodeData> racingLinePathNodes, in SteeringTargetSettingsBlob steeringSettings, in NativeVehicleDynamics nativeVehicleDynamics, float targetVelocity)
      {
        // On this early return brakingStrategy is left as the caller set it, which is None.
        if (!PathTraversalRequests.TryComputeDistanceOnPath(registration.pathRegistrationData, targetRegistration, pathNodes, out float distanceToTarget))
        {
          return targetVelocity;
        }

        float refinedVelocity = targetVelocity;
        float simulatedVelocity = aiMotion.longitudinalVelocity;
        PathRegistrationData currentRegistration = targetRegistration;
        Drasario.Vehicle.SteeringControl steeringControl = nativeVehicleDynamics.SteeringControl;
        steeringTargetCoefFromCurvatureRadiusCurve.GetAnimationCurveBlobAssetRef();
        float stepDistance = 5f;
        float brakingDeceleration = 0f;
        float decelerationOffset = 0f;
        bool reachedRegistration = false;

        for (int step = 0; !reachedRegistration && simulatedVelocity > 0f && step < MAX_STEP; step++)
        {
          // A negative distance makes the traversal move backward along the path, toward the
          // vehicle.
          if (!PathTraversalRequests.TryTraversePath(currentRegistration, -stepDistance, pathNodes, out IndexedPathRegistrationData traversedRegistration))
          {
            break;
          }

          currentRegistration = traversedRegistration.pathRegistrationData;
          RacingLinePathNodeData nodeData = GetNodeDataByNodeId(in pathNodes, in racingLinePathNodes, in traversedRegistration.pathRegistrationData.pathNodeId);
          Drasario.RacingLine.DOTS.RacingLine line = racingLine;
          float absCurvatureRadius = math.abs(line.GetCurvatureRadiusFromGateLinkIndex((int)nodeData.linkId.value));
          // The braking pedal cap and the steering position both come from the local curvature,
          // because the available deceleration estimate depends on how much the car is steering.
          float maxBrakingPedalPosition = PathFollowingRequests.GetMaxBrakingPedalPositionFromAbsCurvatureRadius(absCurvatureRadius);
          float steeringTargetDistance = SteeringComputationHelpers.ComputeSteeringTargetDistance(in steeringSettings, absCurvatureRadius, refinedVelocity, ref steeringTargetCoefFromCurvatureRadiusCurve);
          float absAngle = MathUtils.ComputeAbsAngleFromCurvatureRadius(absCurvatureRadius, steeringTargetDistance);
          // The steering control takes speed in km/h, hence the conversion from m/s.
          float steeringPosition = steeringControl.GetPositionFromAngle(absAngle, refinedVelocity * Drasario.Common.Constants.MpsToKmph);

          if (!MotionDataAnalysisHelpers.TryEstimateBrakingDeceleration(refinedVelocity, steeringPosition, ref motionDataContainer.globalLevelMotionData, out brakingDeceleration, out decelerationOffset))
          {
            break;
          }

          // Braking capacity is scaled by the curvature's pedal cap and shifted by the offset.
          // Example: brakingDeceleration -10, pedal cap 0.8 and offset 0.5 give -7.5.
          float deceleration = brakingDeceleration * maxBrakingPedalPosition + decelerationOffset;
          // Backward kinematic step v0² = v² - 2·a·d with a negative deceleration over stepDistance;
          // the max with 0 keeps sqrt defined. Example: v = 20 m/s,
          // deceleration -8, d = 5 gives sqrt(400 + 80) ≈ 21.9 m/s.
          refinedVelocity = math.sqrt(math.max(refinedVelocity * refinedVelocity - 2f * deceleration * stepDistance, 0f));
          // The simulated speed advances by one fixed physics step of deceleration per iteration
          // and is compared to the target after the loop.
          simulatedVelocity += deceleration * PhysicsDeltaTime;
          // The check runs after the step has been applied, so the step that reaches the vehicle
          // still contributes to refinedVelocity.
          reachedRegistration = PathHelpers.IsPathRegistrationLocatedAfter(in registration.pathRegistrationData, in traversedRegistration.pathRegistrationData);
        }

        // Coast when the simulated speed ends within VELOCITY_THRESHOLD_MPS (5 m/s) above the
        // target, otherwise Braking. Example: target 30, simulated 33 gives Coast; simulated 36
        // gives Braking.
        brakingStrategy = simulatedVelocity < targetVelocity + VELOCITY_THRESHOLD_MPS ? BrakingStrategy.Coast : BrakingStrategy.Braking;
        return refinedVelocity;
      }

      /// <summary>
      /// Uses the absolute curvature radius so left and right bends of equal radius give the same
      /// limit, combined with the AI's velocity scale, horizontal speed cap, inverse mass and the
      /// fixed step.
      /// </summary>
      private float GetMaxVelocityAtLink(in Drasario.RacingLine.DOTS.RacingLine racingLine, in NativeCarDynamics nativeCarDynamics, in NativeVehicleDynamics nativeVehicleDynamics, in NativeVehicleDynamicsInfos nativeVehicleDynamicsInfos, in AiMotion aiMotion, int linkIndex)
      {
        Drasario.RacingLine.DOTS.RacingLine line = racingLine;
        float absCurvatureRadius = math.abs(line.GetCurvatureRadiusFromGateLinkIndex(linkIndex));
        return VelocityEstimationsHelpers.GetCarMaxCurveVelocity(in nativeVehicleDynamicsInfos, in aiMotion.maxVelocityScale, in aiMotion.maxHorizontalSpeed, aiMotion.invMass, absCurvatureRadius, PhysicsDeltaTime);
      }

      /// <summary>
      /// Linear search that reads the id from pathNodes and returns the entry at the same index in
      /// nodeDatas, so both buffers are indexed in parallel; returns a default entry when no id
      /// matches.
      /// </summary>
      private RacingLinePathNodeData GetNodeDataByNodeId(in DynamicBuffer<PathNode> pathNodes, in DynamicBuffer<RacingLinePathNodeData> nodeDatas, in PathNodeId id)
      {
        int count = nodeDatas.Length;
        for (int i = 0; i < count; i++)
        {
          if (pathNodes[i].id == id)
          {
            return nodeDatas[i];
          }
        }

        return default(RacingLinePathNodeData);
      }
    }
  }
}
