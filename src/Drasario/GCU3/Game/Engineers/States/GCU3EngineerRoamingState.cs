/*
 * Walks an engineer to a target point or POI as an async task that moves its transform frame by
 * frame, following NavMesh paths where it can and stepping straight toward the mesh when it is off
 * it. SetTarget stores a TravelData and starts TravelOnPath at once if the state is active;
 * otherwise OnEnterState starts it. If no target is stored, OnEnterState sends the engineer to an
 * idle activity instead. OnUpdate polls the task and, once it completes, asks the parent FSM for
 * TravelData.NextState. TravelOnPath splits the journey into TravelStep calls, and each step can
 * end early depending on its NavMesh check mode. Leaving the state or setting a new target cancels
 * the task and clears the target and the POI subscription.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FiniteStateMachine;
using Drasario.DOTS;
using Drasario.GCU3;
using UnityEngine;
using UnityEngine.AI;
using Vector3 = UnityEngine.Vector3;
using DrasarioMathUtils = Drasario.DOTS.MathUtils;

namespace Drasario.GCU3.Game.Engineers.States
{
    public class GCU3EngineerRoamingState : IEngineerFSMState
    {
        /// <summary>
        /// Radius for snapping both the target and the engineer onto the NavMesh. If the target has
        /// no mesh within 5 m the travel aborts, and a partial path makes the engineer push this
        /// far plus 0.1 m toward the target.
        /// </summary>
        public static readonly float NavMeshSampleMaxRadius = 5f;
        /// <summary>
        /// Longest straight step toward the snapped target while the engineer is off the mesh, or
        /// when no path can be computed.
        /// </summary>
        public static readonly float NavMeshMaxOutsideStepLength = 3f;
        /// <summary>
        /// Search radius for the in-step mesh checks of SinceBeginning and Differed steps. It is
        /// also the distance a Differed step must cover before it starts checking.
        /// </summary>
        public static readonly float NavMeshSampleRadiusWhenInStep = 1f;


        /// <summary>
        /// On path steps, the check runs after every 0.5 m walked. It samples the point 1.5 m
        /// ahead, or the remaining distance if that is shorter, with a 0.1 m radius, and a miss
        /// ends the step as OutOfNavMesh.
        /// </summary>
        public static readonly float TravelPathOnNavMeshCheckDistance = 1.5f;
        public static readonly float TravelPathOnNavMeshCheckDistanceInterval = 0.5f;
        public static readonly float TravelPathOnNavMeshCheckRadius = 0.1f;

        public static readonly float _turnSpeed = 600f;


        /// <summary>
        /// One travel request: the raw point, the tolerance around it (0 for POI targets), and the
        /// state requested once the travel task completes.
        /// </summary>
        public struct TravelData
        {
            public Vector3 RawTargetLocation;
            public float MaxDistanceFromRaw;
            public GCU3Engineer.States NextState;

            public TravelData(Vector3 rawTargetLocation, float maxDistanceFromRaw, GCU3Engineer.States nextState)
            {
                RawTargetLocation   = rawTargetLocation;
                MaxDistanceFromRaw  = maxDistanceFromRaw;
                NextState           = nextState;
            }

            public override string ToString()
            {
                return $"TravelData to {RawTargetLocation} +- {MaxDistanceFromRaw}m -> {NextState}";
            }
        }

        /// <summary>
        /// Chooses TravelStep's mesh check. None looks ahead along a path. SinceBeginning stops as
        /// soon as the engineer is within 1 m of the mesh. Differed does the same, but only after
        /// more than 1 m has been walked.
        /// </summary>
        public enum TravelStepNavInterruption
        {
            None,
            SinceBeginning,
            Differed
        }

        /// <summary>
        /// Only None steps return OutOfNavMesh, when their look-ahead sample fails. The other modes
        /// only ever complete.
        /// </summary>
        public enum TravelStepResult
        {
            Completed,
            OutOfNavMesh
        }


        private GCU3EngineerRoamingStateParameters _parameters;

        /// <summary>
        /// Null means no target, and OnEnterState then falls back to an idle activity.
        /// </summary>
        private TravelData? _currentTravelData = null;

        /// <summary>
        /// The current speed carries over between TravelStep calls and is reset to 0 only on state
        /// entry, so the engineer accelerates once per entry, not once per path corner.
        /// </summary>
        private float _currentWalkingSpeed;
        private float _targetWalkingSpeed = 1f;
        private float _currentWalkingAcceleration = 1;

        /// <summary>
        /// Scratch value shared by every SamplePosition call here, including those inside
        /// TravelStep, so TravelOnPath reads it right after its own sample.
        /// </summary>
        private NavMeshHit _navHit;
        private NavMeshPath _navPath = new NavMeshPath();

        /// <summary>
        /// Set by StartTravelTask and cleared only by TryCancelOngoingTravel; StartTravelTask
        /// throws while it is still set.
        /// </summary>
        private Task<bool> _travelTask;
        private CancellationTokenSource _travelCancellationTokenSource;

        private IEngineerPOI _targetPOI;

        public GCU3EngineerRoamingState(GCU3Engineer engineer, int stateId, int nextStateId = int.MinValue) :
            base(engineer, stateId, nextStateId)
        {
            _parameters = engineer.RoamingParameters;
        }

        public override void Delete()
        {
            base.Delete();
            _navPath = null;
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            if (_currentTravelData == null)
            {
                Engineer.GoToAnyIdleActivity();
                return;
            }

            // Each entry starts from standstill with a random target speed between MinWalkingSpeed
            // and MaxWalkingSpeed. With the defaults (1–3 m/s, 0.5 m/s²), reaching 2 m/s takes 4
            // s.
            _currentWalkingSpeed = 0f;
            _targetWalkingSpeed = UnityEngine.Random.Range(_parameters.MinWalkingSpeed, _parameters.MaxWalkingSpeed);
            _currentWalkingAcceleration = _parameters.WalkingAcceleration;

            // A POI set while the state was inactive is subscribed only here, so its status events
            // redirect the FSM only while this state runs.
            if (_targetPOI != null)
            {
                _targetPOI.StatusChanged += OnTargetedPOIStatusChanged;
            }

            StartTravelTask(_currentTravelData.Value);
        }

        public override void OnUpdate(float deltaTime)
        {
            base.OnUpdate(deltaTime);

            // Only completion is checked and the task's boolean result is not read, so a travel
            // that ends with false still requests NextState.
            if (_travelTask.IsCompleted)
            {
                ParentFsm.TryTransitionToState((int)_currentTravelData.Value.NextState);
            }
        }

        public override void OnExitState()
        {
            base.OnExitState();

            // TryCancelOngoingTravel also clears the target, so re-entering without a new
            // SetTarget leads to an idle activity.
            Engineer.AnimationHandler.ResetSpeed();
            TryCancelOngoingTravel();
        }

        /// <summary>
        /// Clears any running travel and any POI before storing the point target. If the state is
        /// inactive, the travel waits for OnEnterState.
        /// </summary>
        public void SetTarget(Vector3 position, float distanceTolerance, GCU3Engineer.States targetState)
        {
            TryCancelOngoingTravel();
            _currentTravelData = new TravelData(position, distanceTolerance, targetState);

            if (IsActive)
            {
                StartTravelTask(_currentTravelData.Value);
            }
        }

        /// <summary>
        /// Uses the POI's location with zero tolerance, so travel continues until the engineer is
        /// exactly on it. Its status events can redirect the FSM in mid-walk.
        /// </summary>
        public void SetTarget(IEngineerPOI targetPOI, GCU3Engineer.States targetState)
        {
            TryCancelOngoingTravel();

            _targetPOI = targetPOI;
            _currentTravelData = new TravelData(targetPOI.Location, 0, targetState);

            if (IsActive)
            {
                _targetPOI.StatusChanged += OnTargetedPOIStatusChanged;
                StartTravelTask(_currentTravelData.Value);
            }
        }

        private void StartTravelTask(TravelData currentTravelData)
        {
            if (_travelTask != null) throw new InvalidOperationException("StartTravelTask must not be called if _travelTask is still ongoing !!");
            // Each travel gets its own token source. Cancelling it makes the next TravelStep
            // iteration throw, and TravelOnPath turns that into false.
            _travelCancellationTokenSource = new CancellationTokenSource();
            _travelTask = TravelOnPath(currentTravelData, _travelCancellationTokenSource.Token);
        }

        private void TryCancelOngoingTravel()
        {
            // Cancellation is only signalled. The running task notices on its next frame
            // iteration, by which time _travelTask has already been nulled here.
            if (_travelTask != null && !_travelTask.IsCompleted)
            {
                _travelCancellationTokenSource?.Cancel();
            }

            _travelTask = null;

            if (_targetPOI != null)
            {
                _targetPOI.StatusChanged -= OnTargetedPOIStatusChanged;
                _targetPOI = null;
            }

            _currentTravelData = null;
        }

        /// <summary>
        /// Moves the engineer towards <see cref="TravelData.RawTargetLocation"/>, using the NavMesh when possible,
        /// until it is within <see cref="TravelData.MaxDistanceFromRaw"/>.
        /// </summary>
        /// <returns>False if the target can't be sampled on the NavMesh, the travel was cancelled,
        /// or the target was reached while still outside of the NavMesh.</returns>
        private async Task<bool> TravelOnPath(TravelData travelData, CancellationToken cancellationToken)
        {
            var enginerTransform = Engineer.transform;
            var rawTargetPosition = travelData.RawTargetLocation;
            // Squared distances avoid a square root on each check. A tolerance of 0 keeps the loop
            // going until the two positions match exactly.
            var sqrMaxDistanceFromRaw = travelData.MaxDistanceFromRaw * travelData.MaxDistanceFromRaw;

            try
            {
                // Each pass samples, paths and walks again. A new pass starts after a path proves
                // unusable, only partial, or impossible to compute.
                while (Vector3.SqrMagnitude(enginerTransform.position - rawTargetPosition) > sqrMaxDistanceFromRaw)
                {
                    var finalPositionOnNavMesh = travelData.RawTargetLocation;
                    // The walk aims at the target snapped onto the mesh within 5 m, while arrival
                    // is still judged against the raw target.
                    if (!NavMesh.SamplePosition(rawTargetPosition,
                            out _navHit,
                            NavMeshSampleMaxRadius,
                            NavMesh.AllAreas))
                    {
                        IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop.Engineers>(
                            $"[{Time.frameCount}] GCU3EngineerRoamingState : NavMesh.SamplePosition({rawTargetPosition}," +
                            $" {_navHit}, {NavMeshSampleMaxRadius}, {NavMesh.AllAreas}) returned false ! This means radius is too little, or there is a huge hole in the nav mesh.", Engineer);
                        return false;
                    }
                    else
                    {
                        finalPositionOnNavMesh = _navHit.position;
                    }


                    // Off-mesh phase: while there is no mesh within 5 m of the engineer, it walks
                    // at most 3 m at a time straight toward the snapped target. Each of these
                    // steps stops early once the engineer is within 1 m of the mesh.
                    var inNavMeshAtStart = NavMesh.SamplePosition(enginerTransform.position,
                        out _navHit,
                        NavMeshSampleMaxRadius,
                        NavMesh.AllAreas);
                    while (!inNavMeshAtStart)
                    {
                        var moveTowardsNavMeshStep = Vector3.MoveTowards(
                            enginerTransform.position,
                            finalPositionOnNavMesh,
                            NavMeshMaxOutsideStepLength);

                        await TravelStep(moveTowardsNavMeshStep, cancellationToken, TravelStepNavInterruption.SinceBeginning);

                        // The distance may have become shorter than possible
                        if (Vector3.SqrMagnitude(enginerTransform.position - rawTargetPosition) <=
                            sqrMaxDistanceFromRaw)
                        {
                            return false;
                        }

                        inNavMeshAtStart = NavMesh.SamplePosition(enginerTransform.position,
                            out _navHit,
                            NavMeshSampleMaxRadius,
                            NavMesh.AllAreas);
                    }

                    // _navHit here comes from the last sample of the engineer's own position.
                    // Walking to that nearest mesh point, up to 5 m away, puts the path's start on
                    // the mesh.
                    if (inNavMeshAtStart && _navHit.distance > float.Epsilon)
                    {
                        await TravelStep(_navHit.position, cancellationToken);
                    }

                    // The engineer walks every path corner in order, with look-ahead checks on
                    // each leg.
                    if (NavMesh.CalculatePath(enginerTransform.position, finalPositionOnNavMesh, NavMesh.AllAreas, _navPath))
                    {
                        var pathCornerIndex = 0;
                        var pathChoppingTravelStepResult = TravelStepResult.Completed;

                        while (pathCornerIndex < _navPath.corners.Length)
                        {
                            pathChoppingTravelStepResult = await TravelStep(_navPath.corners[pathCornerIndex], cancellationToken);

                            // Breaking out here and continuing the outer loop samples again from
                            // the current position and computes a new path.
                            if (pathChoppingTravelStepResult == TravelStepResult.OutOfNavMesh)
                                break;

                            ++pathCornerIndex;
                        }

                        if (pathChoppingTravelStepResult == TravelStepResult.OutOfNavMesh)
                        {
                            IDrasarioLogger.Log<GCU3Tags.PerformanceShop>("Path not available anymore", Engineer);
                            continue;
                        }

                        // path from the NavMesh to final pos -> finished
                        if (_navPath.status == NavMeshPathStatus.PathComplete)
                        {
                            // Not completely finished, but no longer needed
                            var distanceLeftOnRawTarget =
                                Vector3.Distance(enginerTransform.position, travelData.RawTargetLocation) -
                                travelData.MaxDistanceFromRaw;

                            // Example: 4 m from the raw target with a 1 m tolerance gives 3, so a
                            // 3 m straight walk stops 1 m away. A position already within
                            // tolerance gives a value of 0 or less, and no step is taken.
                            if (distanceLeftOnRawTarget > 0)
                            {
                                // A Differed step completes early once more than 1 m has been
                                // walked and the mesh lies within 1 m. The method then returns
                                // true even if the engineer is still short of the tolerance.
                                pathChoppingTravelStepResult = await TravelStep(
                                    Vector3.MoveTowards(
                                        enginerTransform.position,
                                        travelData.RawTargetLocation,
                                        distanceLeftOnRawTarget),
                                    cancellationToken,
                                    TravelStepNavInterruption.Differed);

                                // The nav path seems invalid despite the status being completed
                                if (pathChoppingTravelStepResult == TravelStepResult.OutOfNavMesh)
                                {
                                    IDrasarioLogger.Log<GCU3Tags.PerformanceShop>("Path not available anymore", Engineer);
                                    continue;
                                }
                            }
                            return true;
                        }

                        // path from the NavMesh to inside (e.g. no stairs)
                        await TravelStep(Vector3.MoveTowards(
                            enginerTransform.position,
                            finalPositionOnNavMesh,
                            NavMeshSampleMaxRadius + 0.1f),
                            cancellationToken,
                            TravelStepNavInterruption.Differed);
                    }
                    else
                    {
                        IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>(
                            $"[{Time.frameCount}] NavMesh.CalculatePath({enginerTransform.position}," +
                            $" {finalPositionOnNavMesh}, {NavMesh.AllAreas}, {_navPath}) returned false ! " +
                            "This is very odd, considering we're on the NavMesh.", Engineer);

                        // With no path, the engineer takes a straight step of up to 3 m toward the
                        // snapped target, and the outer loop tries again.
                        await TravelStep(
                            Vector3.MoveTowards(
                                enginerTransform.position,
                                finalPositionOnNavMesh,
                                NavMeshMaxOutsideStepLength),
                            cancellationToken,
                            TravelStepNavInterruption.Differed);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown from any TravelStep call above ends the travel here with
                // false.
                return false;
            }

            // Also reached at once when the engineer already starts within tolerance.
            return true;
        }

        /// <summary>
        ///  Using Vector3.MoveTowards and rotation to target position.
        /// </summary>
        /// <param name="targetPosition">The destination</param>
        /// <param name="cancellationToken">To cancel the Task</param>
        /// <param name="interruptionType">At which point navmesh checks are done.</param>
        /// <returns>A task that completes when the position is reached, and inversely passed a threshold</returns>
        private async Task<TravelStepResult> TravelStep(Vector3 targetPosition, CancellationToken cancellationToken, TravelStepNavInterruption interruptionType = TravelStepNavInterruption.None)
        {
            var enginerTransform = Engineer.transform;

            // The facing is recomputed only for targets more than 0.1 m away, so very short steps
            // keep the current rotation.
            var targetOrientation = enginerTransform.rotation;
            var remainingDist = Vector3.Distance(enginerTransform.position, targetPosition);
            var steppedDistance = 0f;

            if (remainingDist > 0.1f)
            {
                targetOrientation = DrasarioMathUtils.LookRotationKeepUp(targetPosition - enginerTransform.position, Vector3.up);
            }

            var distanceSinceLastNavCheck = 0f;

            // remainingDist is reduced by the distance walked rather than measured again, so the
            // loop ends once the starting distance has been covered. MoveTowards clamps at the
            // target, so the last frame cannot overshoot it.
            while (remainingDist > float.Epsilon)
            {
                // Cancellation is checked once per iteration and throws
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                var deltaTime = Time.deltaTime;

                if (enginerTransform.rotation != targetOrientation)
                {
                    // Turning is capped at TurningSpeed degrees per second. The position still
                    // moves straight toward the target whatever the current facing.
                    enginerTransform.rotation = Quaternion.RotateTowards(enginerTransform.rotation, targetOrientation, _parameters.TurningSpeed * deltaTime);
                }

                if (_currentWalkingSpeed != _targetWalkingSpeed)
                {
                    // Speed moves toward the target speed by acceleration × deltaTime. For
                    // example, at 0.5 m/s² and 0.02 s frames it rises 0.01 m/s per frame. The
                    // animation speed is updated only on frames where the speed changes.
                    _currentWalkingSpeed = Mathf.MoveTowards(_currentWalkingSpeed, _targetWalkingSpeed, _currentWalkingAcceleration * deltaTime);
                    Engineer.AnimationHandler.SetSpeedFromWalkingSpeed(_currentWalkingSpeed);
                }

                // Metres walked this frame.
                var frameWalkDistance = _currentWalkingSpeed * deltaTime;
                enginerTransform.position = Vector3.MoveTowards(enginerTransform.position, targetPosition, frameWalkDistance);

                remainingDist -= frameWalkDistance;
                steppedDistance += frameWalkDistance;
                distanceSinceLastNavCheck += frameWalkDistance;

                switch (interruptionType)
                {
                    case TravelStepNavInterruption.SinceBeginning:
                        if (NavMesh.SamplePosition(enginerTransform.position, out _navHit, NavMeshSampleRadiusWhenInStep, NavMesh.AllAreas))
                        {
                            return TravelStepResult.Completed;
                        }

                        break;
                    case TravelStepNavInterruption.Differed:
                        if (steppedDistance > NavMeshSampleRadiusWhenInStep &&
                            NavMesh.SamplePosition(enginerTransform.position,
                                out _navHit,
                                NavMeshSampleRadiusWhenInStep,
                                NavMesh.AllAreas))
                        {
                            return TravelStepResult.Completed;
                        }

                        break;
                    case TravelStepNavInterruption.None:
                    default:
                        // Example: at 2 m/s and 60 fps, about 0.033 m is walked per frame, so the
                        // look-ahead runs about every 15 frames.
                        if (distanceSinceLastNavCheck >= TravelPathOnNavMeshCheckDistanceInterval)
                        {
                            distanceSinceLastNavCheck = 0f;

                            var dir = (targetPosition - enginerTransform.position).normalized;
                            var checkDist = Mathf.Min(TravelPathOnNavMeshCheckDistance, remainingDist);

                            if (!NavMesh.SamplePosition(enginerTransform.position + dir * checkDist, out var checkHit, TravelPathOnNavMeshCheckRadius, NavMesh.AllAreas))
                            {
                                return TravelStepResult.OutOfNavMesh;
                            }
                        }
                        break;
                }

                // Yields so that the loop continues on a later pass of Unity's player loop, about
                // one iteration per frame with Time.deltaTime as the step.
                await Task.Yield();
            }

            return TravelStepResult.Completed;
        }

        /// <summary>
        /// On Inaccessible, the POI and the pending NextState go to CannotReachPOIState before the
        /// transition. On Destroyed the FSM goes straight to POIDestroyed. Valid changes nothing,
        /// and any other status throws.
        /// </summary>
        private void OnTargetedPOIStatusChanged(EngineerPOIStatus status)
        {
            switch (status)
            {
                case EngineerPOIStatus.Invalid_Inaccessible:
                    Engineer.CannotReachPOIState.SetInaccessiblePOI(_targetPOI, _currentTravelData.Value.NextState);
                    ParentFsm.TryTransitionToState((int)GCU3Engineer.States.CannotReachPOI);
                    break;
                case EngineerPOIStatus.Invalid_Destroyed:
                    ParentFsm.TryTransitionToState((int)GCU3Engineer.States.POIDestroyed);
                    break;
                case EngineerPOIStatus.Valid:
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
