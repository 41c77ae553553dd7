/*
 * Drives one engineer character in the performance shop: it places the engineer on the navigation
 * mesh, picks idle activities, walks it there and reacts to pause, drag and drop. _OnInstanciation
 * must run first because it sets _shop, which Spawn and most helpers read. Update does nothing
 * until Spawn sets _spawned. The first active frame then initializes the animator, and after that
 * Update runs a per-frame state machine keyed on CurrentMotion. Goto starts the TravelOnPath
 * coroutine, which walks in TravelStep segments and clears _currentTravelData when it finishes;
 * Update reads that to switch Walking back to Idle. A chosen spot goes from Reserved on choice to
 * Occupied on arrival and back to Empty when it is freed.
 */
using Drasario.Common;
using Drasario.GCU3.Game.Engineers;
using Drasario.GCU3.Game.Save;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Implements IPausable and registers itself with PauseManager in Start, so OnGamePaused and
    /// OnGameResumed toggle _paused, which both Update and TravelStep check.
    /// </summary>
    public class PerformanceEngineer : MonoBehaviour, IPausable
    {
        /// <summary>
        /// Raised by the CurrentMotion setter only when the motion actually changes. It receives
        /// the motion just left and the one just entered.
        /// </summary>
        public delegate void MotionChangedEvent(PerformanceEngineer engineer, EngineerMotion finishedMotion, EngineerMotion newMotion);

        /// <summary>
        /// Holds the raw destination and arrival tolerance of the travel in progress. A non-null
        /// _currentTravelData is the only "still walking" signal that HasCompletedMotion reads.
        /// </summary>
        private class TravelData
        {
            private Vector3 _rawTargetLocation;
            private float _maxDistanceFromRaw;

            public Vector3 RawTargetLocation
            {
                get { return _rawTargetLocation; }
            }
            public float MaxDistanceFromRaw
            {
                get { return _maxDistanceFromRaw; }
            }

            public TravelData(Vector3 rawTargetLocation, float maxDistanceFromRaw)
            {
                _rawTargetLocation = rawTargetLocation;
                _maxDistanceFromRaw = maxDistanceFromRaw;
            }
        }

        /// <summary>
        /// Search radius for NavMesh.SamplePosition when snapping destinations and positions onto
        /// the mesh. Partial-path pushes in TravelOnPath also move this far plus 0.1.
        /// </summary>
        public static readonly float NavMeshSampleMaxRadius = 5;
        /// <summary>
        /// Length of each straight step taken while the engineer is off the mesh, and of the
        /// fallback step when path calculation fails.
        /// </summary>
        public static readonly float NavMeshMaxOutsideStepLength = 3;
        /// <summary>
        /// Smaller sample radius used inside a TravelStep to detect that the engineer has reached
        /// the mesh mid-step.
        /// </summary>
        public static readonly float NavMeshSampleRadiusWhenInStep = 1;

        [SerializeField, HideInInspector] private float _height = 1.8f;

        [SerializeField, HideInInspector] private float _idleAnimationMinDuration = 3;
        [SerializeField, HideInInspector] private float _idleAnimationMaxDuration = 10;
        /// <summary>
        /// Compared against Random.value in ChoseIdleActivity. With 0.5, about half of the idle
        /// choices try to reserve a spot and the rest wander.
        /// </summary>
        [SerializeField, HideInInspector] private float _gotoSpotWhenIdlingProbability = 0.5f;
        /// <summary>
        /// Seconds range for _changeSpotTimer once the engineer goes idle. A value is drawn with
        /// Random.Range each time Idle runs.
        /// </summary>
        [SerializeField, HideInInspector] private float _goWanderMinLapse = 8;
        [SerializeField, HideInInspector] private float _goWanderMaxLapse = 60;
        [SerializeField, HideInInspector] private float _changeJobMinLapse = 5;
        [SerializeField, HideInInspector] private float _changeJobMaxLapse = 15;
        /// <summary>
        /// An empty name skips the shadow lookup in Start, and PutShadowOnGround then does nothing.
        /// </summary>
        [SerializeField, HideInInspector] private string _shadowRendererName = ""; 
        /// <summary>
        /// World height the shadow is held at while falling or dragged. See PutShadowOnGround for
        /// the arithmetic.
        /// </summary>
        [SerializeField, HideInInspector] private float _shadowAltitude = 0;

        /// <summary>
        /// Goto draws the target walk speed from this range on every call.
        /// </summary>
        [SerializeField, HideInInspector] private float _idleMinSpeed = 0.8f;
        [SerializeField, HideInInspector] private float _idleMaxSpeed = 1.2f;
        /// <summary>
        /// Units per second squared by which _currentWalkSpeed moves toward _wantedWalkSpeed during
        /// TravelStep.
        /// </summary>
        [SerializeField, HideInInspector] private float _idleAcceleration = 3.0f;
        [SerializeField, HideInInspector] private float _busyMinSpeed = 1.6f;
        [SerializeField, HideInInspector] private float _busyMaxSpeed = 2.2f;
        [SerializeField, HideInInspector] private float _busyAcceleration = 6.0f;
        /// <summary>
        /// Walk speed at which the animator plays at normal speed 1.
        /// </summary>
        [SerializeField, HideInInspector] private float _unscaledAnimatorWalkSpeed = 1;
        /// <summary>
        /// Fraction of the relative speed difference applied to the animator speed. With a
        /// reference of 1 and a factor of 0.5, walking at 1.2 gives 1 + 0.2 * 0.5 = 1.1.
        /// </summary>
        [SerializeField, HideInInspector] private float _walkSpeedAnimatiorScaleFactor = 0.5f;
        /// <summary>
        /// Degrees per second passed to Quaternion.RotateTowards while walking.
        /// </summary>
        [SerializeField, HideInInspector] private float _turnSpeed = 600.0f;
        /// <summary>
        /// Radius within which DropOnIdleActivity looks for a spot after a fall.
        /// </summary>
        [SerializeField, HideInInspector] private float _snapToIdleSpotDistance = 3;

        #region Footguard

        public float Height { get { return _height; } set { _height = value; } }

        public float IdleAnimationMinDuration { get { return _idleAnimationMinDuration; } set { _idleAnimationMinDuration = value; } }
        public float IdleAnimationMaxDuration { get { return _idleAnimationMaxDuration; } set { _idleAnimationMaxDuration = value; } }
        /// <summary>
        /// Only the setter clamps to 0..1; a serialized value is read as stored.
        /// </summary>
        public float GotoSpotWhenIdlingProbability { get { return _gotoSpotWhenIdlingProbability; } set { _gotoSpotWhenIdlingProbability = Mathf.Clamp01(value); } }
        public float GoWanderMinLapse { get { return _goWanderMinLapse; } set { _goWanderMinLapse = value; } }
        public float GoWanderMaxLapse { get { return _goWanderMaxLapse; } set { _goWanderMaxLapse = value; } }
        public float ChangeJobMinLapse { get { return _changeJobMinLapse; } set { _changeJobMinLapse = value; } }
        public float ChangeJobMaxLapse { get { return _changeJobMaxLapse; } set { _changeJobMaxLapse = value; } }
        public string ShadowRendererName { get { return _shadowRendererName; } set { _shadowRendererName = value; } }
        public float ShadowAltitude { get { return _shadowAltitude; } set { _shadowAltitude = value; } }
        public float IdleMinSpeed { get { return _idleMinSpeed; } set { _idleMinSpeed = value; } }
        public float IdleMaxSpeed { get { return _idleMaxSpeed; } set { _idleMaxSpeed = value; } }
        public float IdleAcceleration { get { return _idleAcceleration; } set { _idleAcceleration = value; } }
        public float BusyMinSpeed { get { return _busyMinSpeed; } set { _busyMinSpeed = value; } }
        public float BusyMaxSpeed { get { return _busyMaxSpeed; } set { _busyMaxSpeed = value; } }
        public float BusyAcceleration { get { return _busyAcceleration; } set { _busyAcceleration = value; } }
        public float UnscaledAnimatorWalkSpeed { get { return _unscaledAnimatorWalkSpeed; } set { _unscaledAnimatorWalkSpeed = value; } }
        public float WalkSpeedAnimatiorScaleFactor { get { return _walkSpeedAnimatiorScaleFactor; } set { _walkSpeedAnimatiorScaleFactor = value; } }
        public float TurnSpeed { get { return _turnSpeed; } set { _turnSpeed = value; } }
        public float SnapToIdleSpotDistance { get { return _snapToIdleSpotDistance; } set { _snapToIdleSpotDistance = value; } }

        [HideInInspector] public EngineerOutfits OutfitSettings { get { return _outfitsSettings; } }

        /// <summary>
        /// Stored in the animator as a bool, so animation state can hold the engineer still:
        /// TravelStep makes no progress while it is true. It reads false, and writes are dropped,
        /// when the animator is missing or disabled.
        /// </summary>
        [HideInInspector] public bool LockMotion
        {
            get { return IsAnimatorValid() && _animator.GetBool(_lockMotionHash); }
            private set { if (IsAnimatorValid()) { _animator.SetBool(_lockMotionHash, value); } }
        }

        [HideInInspector] public IBuilding CurrentJobBuilding { get { return _currentJobBuilding; } }

        /// <summary>
        /// The setter forwards the new motion to the animator as an integer and raises the event
        /// after the field is updated. It does nothing when the value is unchanged.
        /// </summary>
        [HideInInspector] public EngineerMotion CurrentMotion
        {
            get { return _currentMotion; }
            private set
            {
                if (_currentMotion != value)
                {
                    EngineerMotion finishedMotion = _currentMotion;
                    _currentMotion = value;
                    if (IsAnimatorValid()) 
                    { 
                        _animator.SetInteger(_motionTypeHash, (int)_currentMotion);
                        if(finishedMotion == EngineerMotion.Walking)
                        {
                            // Walking scales the animator speed, so it is reset to normal
                            _animator.speed = 1.0f;
                        }
                    }
                    if (_motionChangedEvent != null) { _motionChangedEvent(this, finishedMotion, _currentMotion); }
                }
            }
        }

        [HideInInspector] public EngineerContract Contract { get => _contract; set => _contract = value; }

        [HideInInspector] public GCU3EngineerSaveData Profile { get { return _currentProfile; } private set { _currentProfile = value; } }
        public GCU3EngineerSaveData EngineerSaveData => _engineerSaveData;
        #endregion

        #region Motion attributes
        /// <summary>
        /// Velocity applied only in the Falling state; Land resets it to zero.
        /// </summary>
        private Vector3 _currentSpeed = Vector3.zero;
        /// <summary>
        /// Destination for spot or idle travel. RefreshTravelTarget always forces its y to 0.
        /// </summary>
        private Vector3 _travelTargetPosition = Vector3.zero;
        /// <summary>
        /// Speed that TravelStep accelerates _currentWalkSpeed toward; Goto redraws it each call.
        /// </summary>
        private float _wantedWalkSpeed = 1.0f;
        #endregion

        #region Misc attributes
        private bool _paused;
        /// <summary>
        /// Gate for all of Update. Spawn sets it and _Fire clears it.
        /// </summary>
        private bool _spawned;
        private GCU3EngineerSaveData _currentProfile;
        private GCU3EngineerSaveData _engineerSaveData;
        private EngineerOutfits _outfitsSettings;
        private BuildingHiringCenter _baseCamp;
        private PerformanceShopGameMode _shop;

        private Transform _shadowTransform;
        private EngineerMotion _currentMotion;
        private IBuilding _currentJobBuilding;
        /// <summary>
        /// Spot this engineer has reserved or occupied, or null. ReserveSpot and FreeCurrentSpot
        /// are the only places that change it, and they keep the StatusChanged subscription in step
        /// with it.
        /// </summary>
        private IEngineerRuntimeSpot _currentSpot;
        private CoroutineEx _staySnappedToSpotCoroutine;
        /// <summary>
        /// Set on the first unpaused frame after Spawn, so animator setup and the first activity
        /// choice run exactly once.
        /// </summary>
        private bool _initialized;

        private EngineerContract _contract;

        private MotionChangedEvent _motionChangedEvent;
        #endregion

        #region Animator hashes
        private Animator _animator;
        private int _spotAnimationHash;
        private int _motionTypeHash;
        private int _lockMotionHash;
        private int _landTriggerHash;
        #endregion

        /// <summary>
        /// Countdown in seconds. While Idle, UpdateIdleAnimation picks a new activity when it
        /// reaches zero.
        /// </summary>
        private float _changeSpotTimer;

        #region Nav agent data
        /// <summary>
        /// Reused for every path calculation and created by Spawn, not per travel.
        /// </summary>
        private UnityEngine.AI.NavMeshPath _navPath;
        /// <summary>
        /// Shared output of every SamplePosition call in this class, including those inside
        /// TravelStep. Each reader uses it right after its own sample.
        /// </summary>
        private NavMeshHit _navHit;
        #endregion

        #region Travel stuff
        private TravelData _currentTravelData;
        /// <summary>
        /// Kept across TravelStep segments so acceleration carries over corners. TravelOnPath
        /// resets it to 0 when a travel ends or aborts.
        /// </summary>
        private float _currentWalkSpeed;
        private float _currentWalkAcceleration;
        private CoroutineEx _travelCoroutine;
        #endregion


        #region MonoBehaviour methods
        /// <summary>
        /// Unregisters from pause handling, releases any spot so it returns to Empty, and stops the
        /// travel coroutine started through CoroutineManager before dropping references.
        /// </summary>
        void OnDestroy()
        {
            PauseManager.Instance.UnregisterPausable(this); 
            FreeCurrentSpot();
            StopTravel();
            if (_baseCamp == null) { _shop.BuildingUpdated -= TryGrabLocker; }

            _currentProfile = null;
            _baseCamp = null;
            _shop = null;
            _shadowTransform = null;
            _currentJobBuilding = null;
            _motionChangedEvent = null;
            _animator = null;
            _navPath = null;
        }

        /// <summary>
        /// The recursive child lookup for the shadow runs only when a name is configured.
        /// </summary>
        void Start()
        {
            if (ShadowRendererName != string.Empty) { _shadowTransform = transform.FindChildRecursively(ShadowRendererName, true); }
            _paused = false;
            PauseManager.Instance.RegisterPausable(this);
        }

        /// <summary>
        /// Runs only after Spawn and while not paused. First-time setup happens here rather than in
        /// Start so that it follows Spawn's placement.
        /// </summary>
        void Update()
        {
            if (_spawned && !_paused)
            {
                if (!_initialized)
                {
                    _initialized = true;
                    // Pushes the motion chosen before initialization to the animator; earlier
                    // CurrentMotion changes could not reach it.
                    InitAnimator();
                    if (CurrentMotion == EngineerMotion.Idle)
                    {
                        // forcePosition true means that a chosen spot is taken instantly, without
                        // walking there.
                        ChoseIdleActivity(true);
                    }
                    // Runs after the activity choice, so a teleport onto a spot target, whose y is
                    // 0, is also snapped to the grid and the mesh.
                    transform.position = PutOnNavMesh(transform.position);
                }

                switch (_currentMotion)
                {
                    case EngineerMotion.Falling:
                        // Constant downward acceleration of 10 units per second squared. After 0.5
                        // s the vertical speed is -5.
                        _currentSpeed.y += -10 * Time.deltaTime;
                        transform.Translate(_currentSpeed * Time.deltaTime);
                        // y = 0 is treated as the ground; landing snaps back onto the mesh and
                        // starts a new activity.
                        if (transform.position.y <= 0) { Land(); }
                        PutShadowOnGround();
                        break;
                    case EngineerMotion.Walking:
                        // TravelOnPath clears the travel data when it finishes or aborts, and that
                        // ends Walking here. Idle(false) then occupies any reserved spot in place.
                        if (HasCompletedMotion())
                        {
                            Idle(false);
                        }
                        break;
                    case EngineerMotion.Working:
                        UpdateMechanicAnimation();
                        break;
                    case EngineerMotion.Working_Inaccessible:
                        if (_currentSpot != null)
                        {
                            Vector3 targetPoint = _currentSpot.Location;
                            Vector3 pointToTargetVec = (targetPoint - transform.position).ProjectOnPlane(Vector3.up);
                            if (pointToTargetVec.sqrMagnitude > float.Epsilon)
                            {
                                transform.LookAt(targetPoint, Vector3.up);
                            }
                        }
                        break;
                    case EngineerMotion.Idle:
                        UpdateIdleAnimation();
                        break;
                    // This component does not move a dragged engineer; it only keeps the shadow on
                    // the ground beneath it.
                    case EngineerMotion.Dragged:
                        PutShadowOnGround();
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Both checks defer to the shop's current permission flags.
        /// </summary>
        public bool CanBeMoved() { return _shop.HasPermissions(PermissionFlags.MoveEngineers); }

        public bool CanBeFired() { return _shop.HasPermissions(PermissionFlags.ReplaceEngineers); }

        #region Game events
        /// <summary>
        /// Must run before Spawn: it sets _shop, which Spawn, PutOnNavMesh and the spot helpers
        /// dereference.
        /// </summary>
        public void _OnInstanciation(GCU3EngineerSaveData engineerProfile)
        {
            Profile = engineerProfile;
            _outfitsSettings = EngineersHelper.RetrieveOutfits(engineerProfile);
            _shop = PerformanceShopGameMode.Current;
            ApplyProfile();
        }

        /// <summary>
        /// The guard keeps repeated pause calls harmless. Animator speed 0 freezes animation, and
        /// the _paused flag stops Update and TravelStep.
        /// </summary>
        public void OnGamePaused()
        {
            if (!_paused)
            {
                _paused = true;
                if (IsAnimatorValid())
                { 
                    _animator.speed = 0.0f;
                }
            }
        }

        public void OnGameResumed()
        {
            if (_paused) 
            {
                _paused = false;
                if (IsAnimatorValid())
                {
                    _animator.speed = 1.0f;
                }
            }
        }
        #endregion

        #region Life cycle
        /// <summary>
        /// Parents under the grid while keeping local values, then overwrites the world position
        /// with a grid- and mesh-snapped spawn point and gives a random yaw. Activity choice waits
        /// for the next Update.
        /// </summary>
        public void Spawn(EngineerSpawnRule spawnRule = EngineerSpawnRule.Random, Vector3 specificRawPosition = default(Vector3))
        {
            _spawned = true;
            if (_navPath == null) { _navPath = new UnityEngine.AI.NavMeshPath(); }

            Grid grid = _shop.Grid;
            transform.SetParent(grid.Transform, false);
            transform.position = PutOnNavMesh(SelectSpawnRawPosition(spawnRule, specificRawPosition));

            transform.localRotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up);

            if (_baseCamp != null) { _baseCamp._AddToCrew(this); }
        }

        /// <summary>
        /// A missing permission is only logged; the engineer is still marked unspawned, so Update
        /// stops, and its motion is reset to Idle.
        /// </summary>
        public void _Fire()
        {
            if (!CanBeFired()) { Logger.LogError(GetType().Name, "You should not be firing an engineer that is working !"); }
            _spawned = false;
            CurrentMotion = EngineerMotion.Idle;
            if (_baseCamp != null) { _baseCamp._FireFromCrew(this); }
        }

        /// <summary>
        /// The 5-unit tolerance means the walk counts as finished anywhere within
        /// NavMeshSampleMaxRadius of the random point.
        /// </summary>
        public void GoWanderRandom()
        {
            Goto(ChoseRandomLocationOnGrid(), NavMeshSampleMaxRadius);
        }

        /// <summary>
        /// The motion changes first, so Update no longer runs Walking logic. Then the spot is
        /// released and any travel is stopped.
        /// </summary>
        public void Drag()
        {
            CurrentMotion = EngineerMotion.Dragged;
            FreeCurrentSpot();
            StopTravel();
        }

        /// <summary>
        /// Only a dragged engineer can fall; Update then applies gravity until y reaches 0 and
        /// calls Land.
        /// </summary>
        public void Drop()
        {
            if (CurrentMotion == EngineerMotion.Dragged)
            {
                CurrentMotion = EngineerMotion.Falling;
            }
        }

        public int GetBulk()
        {
            return 1;
        }

        #endregion

        #region Outfit, Profile
        private void ApplyProfile()
        {
            ApplyOutfit();
        }
        #endregion

        #region Travels and translates
        /// <summary>
        /// StopTravel first ensures only one travel coroutine runs. The current walk speed is not
        /// reset, so the walk accelerates from whatever speed was left.
        /// </summary>
        private void Goto(Vector3 position, float validPositionMaxDistance = 1)
        {
            StopTravel();
            _wantedWalkSpeed = UnityEngine.Random.Range(IdleMinSpeed, IdleMaxSpeed);
            _currentWalkAcceleration = IdleAcceleration;
            _travelCoroutine = CoroutineManager.Start(TravelOnPath(position, validPositionMaxDistance));
            CurrentMotion = EngineerMotion.Walking;
        }

        private void StopTravel()
        {
            // Clearing the travel data also makes HasCompletedMotion report true.
            if(_travelCoroutine != null && !_travelCoroutine.IsDone) { CoroutineManager.Stop(_travelCoroutine); _travelCoroutine = null; }
            _currentTravelData = null;
        }

        /// <summary>
        /// Chooses what to look at: along the spot's forward from the travel target, otherwise the
        /// job building's center, otherwise the current facing. It then flattens the point so only
        /// yaw changes.
        /// </summary>
        private void FaceTarget()
        {
            Vector3 companionLookPoint;
            if (_currentSpot != null)
            {
                companionLookPoint = _travelTargetPosition + _currentSpot.Rotation * Vector3.forward;
            }
            else if (_currentJobBuilding != null)
            {
                // Looking at its own position gives no direction, so the current facing is kept.
                if (transform.position == _currentJobBuilding.Center)
                {
                    companionLookPoint = transform.position + transform.forward;
                }
                else
                {
                    companionLookPoint = _currentJobBuilding.Center;
                }
            }
            else
            {
                companionLookPoint = transform.position + transform.forward;
            }

            companionLookPoint.y = transform.position.y;
            transform.LookAt(companionLookPoint, Vector3.up);
        }

        /// <summary>
        /// Moves the engineer to within maxDistanceFromRaw of rawFinalPosition in repeated passes.
        /// While off the mesh it takes straight steps toward the mesh; on the mesh it follows a
        /// calculated path, and partial paths are extended and retried.
        /// </summary>
        private IEnumerator TravelOnPath(Vector3 rawFinalPosition, float maxDistanceFromRaw)
        {
            _currentTravelData = new TravelData(rawFinalPosition, maxDistanceFromRaw);
            Vector3 finalPositionOnNavMesh = rawFinalPosition;

            // Sampling final position on navmesh
            #region Sampling final position on navmesh
            if (NavMesh.SamplePosition(rawFinalPosition, out _navHit, NavMeshSampleMaxRadius, NavMesh.AllAreas))
            {
                finalPositionOnNavMesh = _navHit.position;
            }
            else
            {
                Logger.LogWarning(GetType().Name, "NavMesh.SamplePosition returned false ! This means radius is too little, or there is a huge hole in the nav mesh.");
                _currentTravelData = null;
                _currentWalkSpeed = 0;
                yield break;
            }
            #endregion

            // Continue exploration ! The travel doesn't have to be complete after a single pass :)
            while (_currentTravelData != null && Vector3.Distance(transform.position, rawFinalPosition) > maxDistanceFromRaw)
            {
                // Staying outside NavMesh, traveling by step of constant maximal length until we get onto the NavMesh
                #region Staying outside the NavMesh
                bool navMeshPositionFound = NavMesh.SamplePosition(transform.position, out _navHit, NavMeshSampleMaxRadius, NavMesh.AllAreas);
                while (!navMeshPositionFound)
                {
                    // Steps of up to 3 units straight toward the mesh destination, cut short as
                    // soon as the mesh is within 1 unit (SinceBeginning).
                    yield return TravelStep(Vector3.MoveTowards(transform.position, finalPositionOnNavMesh, NavMeshMaxOutsideStepLength), TravelStepNavInterruption.SinceBeginning);
                    // The raw target can be reached without ever touching the mesh, and then the
                    // travel ends here.
                    if (Vector3.Distance(transform.position, rawFinalPosition) <= maxDistanceFromRaw)
                    {
                        _currentTravelData = null;
                        break;
                    }
                    navMeshPositionFound = NavMesh.SamplePosition(transform.position, out _navHit, NavMeshSampleMaxRadius, NavMesh.AllAreas);
                }

                if (_currentTravelData != null && navMeshPositionFound)
                {
                    // Hops onto the sampled mesh point when the engineer is not already exactly on
                    // it.
                    if (_navHit.distance > float.Epsilon)
                    {
                        yield return TravelStep(_navHit.position, TravelStepNavInterruption.None);
                    }
                }
                #endregion

                // We're on the NavMesh !
                #region On the NavMesh
                if (_currentTravelData != null)
                {
                    if (NavMesh.CalculatePath(transform.position, finalPositionOnNavMesh, NavMesh.AllAreas, _navPath))
                    {
                        // Walks each corner of the path in order, one TravelStep per corner.
                        for (int pathCornerIndex = 0; pathCornerIndex < _navPath.corners.Length; pathCornerIndex++)
                        {
                            yield return TravelStep(_navPath.corners[pathCornerIndex], TravelStepNavInterruption.None);
                        }

                        if (_navPath.status == NavMeshPathStatus.PathComplete)
                        {
                            float remainingDistance = Vector3.Distance(transform.position, rawFinalPosition);
                            // Finishes in a straight line up to the tolerance edge. At 4 units
                            // away with a tolerance of 1, it moves 3 units.
                            if (remainingDistance > maxDistanceFromRaw)
                            {
                                yield return TravelStep(Vector3.MoveTowards(transform.position, rawFinalPosition, remainingDistance - maxDistanceFromRaw), TravelStepNavInterruption.None);
                            }
                            _currentTravelData = null;
                        }
                        else
                        {
                            // A partial path ends short of the target, so it pushes 5.1 units
                            // further. The step may stop once past 1 unit and near the mesh
                            // (Differed), and the outer loop then recalculates.
                            yield return TravelStep(Vector3.MoveTowards(transform.position, finalPositionOnNavMesh, NavMeshSampleMaxRadius + 0.1f), TravelStepNavInterruption.Differed);
                        }
                    }
                    else
                    {
                        Logger.LogError(GetType().Name, "NavMesh.CalculatePath returned false ! This is very odd, considering we're on the NavMesh.");
                        yield return TravelStep(Vector3.MoveTowards(transform.position, finalPositionOnNavMesh, NavMeshMaxOutsideStepLength), TravelStepNavInterruption.Differed);
                    }
                }
                #endregion
            }

            // Reached when the loop ends normally; clears the data so Update sees the walk as
            // complete.
            _currentTravelData = null;
            _currentWalkSpeed = 0;
        }

        /// <summary>
        /// Turns toward targetPosition and walks there while easing speed toward _wantedWalkSpeed,
        /// yielding once per frame. interruptionType lets off-mesh steps end early when the mesh
        /// comes within 1 unit.
        /// </summary>
        private IEnumerator TravelStep(Vector3 targetPosition, TravelStepNavInterruption interruptionType = TravelStepNavInterruption.None)
        {
            Quaternion targetOrientation = transform.rotation;
            float remainingDist = Vector3.Distance(transform.position, targetPosition);
            float steppedDistance = 0;
            // Within 0.1 units the direction is unreliable, so the current rotation is kept as the
            // target.
            if (remainingDist > 0.1f)
            {
                Vector3 ahead = (targetPosition - transform.position);
                targetOrientation = Quaternion.LookRotation(ahead.normalized, Vector3.up);
            }

            // remainingDist drops by the planned move even when MoveTowards is clamped, so the
            // loop ends once the planned total covers the starting distance. At a speed of 1 and
            // 60 fps, a 2-unit step takes about 120 frames.
            while (remainingDist > float.Epsilon)
            {
                if (!_paused && !LockMotion)
                {
                    if (transform.rotation != targetOrientation)
                    {
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetOrientation, TurnSpeed * Time.deltaTime);
                    }

                    if (_currentWalkSpeed != _wantedWalkSpeed)
                    {
                        _currentWalkSpeed = Mathf.MoveTowards(_currentWalkSpeed, _wantedWalkSpeed, _currentWalkAcceleration * Time.deltaTime);
                        ChangeCurrentWalkSpeed(_currentWalkSpeed);
                    }

                    float plannedMove = _currentWalkSpeed * Time.deltaTime;

                    transform.position = Vector3.MoveTowards(transform.position, targetPosition, plannedMove);
                    remainingDist -= plannedMove;
                    steppedDistance += plannedMove;

                    switch (interruptionType)
                    {
                        case TravelStepNavInterruption.SinceBeginning:
                            if (NavMesh.SamplePosition(transform.position, out _navHit, NavMeshSampleRadiusWhenInStep, NavMesh.AllAreas))
                            {
                                yield break;
                            }
                            yield return null;
                            break;
                        case TravelStepNavInterruption.Differed:
                            // Differed ignores the mesh until more than 1 unit has been walked in
                            // this step, so a step that starts next to the mesh still makes
                            // progress.
                            if (steppedDistance > NavMeshSampleRadiusWhenInStep && NavMesh.SamplePosition(transform.position, out _navHit, NavMeshSampleRadiusWhenInStep, NavMesh.AllAreas))
                            {
                                yield break;
                            }
                            yield return null;
                            break;
                        default:
                            yield return null;
                            break;
                    }
                }
                else
                {
                    yield return null;
                }
            }
        }

        /// <summary>
        /// Scales animator speed by the relative walk speed. A speed of 1.6 with a reference of 1
        /// and a factor of 0.5 gives 1 + 0.6 * 0.5 = 1.3. The CurrentMotion setter restores it to 1
        /// when Walking ends.
        /// </summary>
        private void ChangeCurrentWalkSpeed(float walkSpeed)
        {
            if (IsAnimatorValid())
            {
                float differenceWithRef = walkSpeed / UnscaledAnimatorWalkSpeed - 1;
                float animSpeed = 1.0f + differenceWithRef * WalkSpeedAnimatiorScaleFactor;
                _animator.speed = animSpeed;
            }
        }

        /// <summary>
        /// True whenever no travel data exists, including before any travel and after an aborted
        /// one.
        /// </summary>
        private bool HasCompletedMotion()
        {
            return _currentTravelData == null;
        }

        /// <summary>
        /// ReserveSpot releases the previous spot even when the shop returns null, leaving the
        /// engineer with no spot.
        /// </summary>
        private void ChoseSpot()
        {
            ReserveSpot(_shop.GetRandomSpot(_currentJobBuilding));
            RefreshTravelTarget();
        }

        /// <summary>
        /// With no spot and no job building, the previous target is kept and only its y is zeroed.
        /// Without a spot, the animator's spot animation index is reset to 0.
        /// </summary>
        private void RefreshTravelTarget()
        {
            if (_currentSpot != null)
            {
                _travelTargetPosition = _currentSpot.Location;
            }
            else
            {
                if (_currentJobBuilding != null)
                {
                    _travelTargetPosition = ChoseRandomLocationBetweenCorners(_currentJobBuilding.CurrentBounds.min, _currentJobBuilding.CurrentBounds.max);
                }

                if (IsAnimatorValid()) { _animator.SetInteger(_spotAnimationHash, 0); }
            }
            _travelTargetPosition.y = 0;
        }

        /// <summary>
        /// Releases the spot back to Empty, drops the status subscription and stops the snapping
        /// coroutine. It does nothing when no spot is held.
        /// </summary>
        private void FreeCurrentSpot()
        {
            if (_currentSpot != null)
            {
                _currentSpot.SetOccupation(RuntimeSpotOccupation.Empty);
                _currentSpot.StatusChanged -= OnCurrentSpotStatusChanged;
                _currentSpot = null;
                if(_staySnappedToSpotCoroutine != null) { CoroutineManager.Stop(_staySnappedToSpotCoroutine); _staySnappedToSpotCoroutine = null; }

                if (IsAnimatorValid()) { _animator.SetInteger(_spotAnimationHash, 0); }
            }
        }

        /// <summary>
        /// Called on arrival through Idle: the reserved spot becomes Occupied, and the engineer
        /// starts following it if it moves.
        /// </summary>
        private void OccupyCurrentSpot()
        {
            if (_currentSpot != null)
            {
                _currentSpot.SetOccupation(RuntimeSpotOccupation.Occupied);
                _staySnappedToSpotCoroutine = CoroutineManager.Start(StaySnappedToSpotCoroutine());
            }
        }

        /// <summary>
        /// Frees any held spot first, so one engineer holds at most one spot. A null choice leaves
        /// it with none.
        /// </summary>
        private void ReserveSpot(IEngineerRuntimeSpot chosenSpot)
        {
            FreeCurrentSpot();

            if (chosenSpot != null)
            {
                _currentSpot = chosenSpot;
                _currentSpot.SetOccupation(RuntimeSpotOccupation.Reserved);
                _currentSpot.StatusChanged += OnCurrentSpotStatusChanged;
            }
        }

        /// <summary>
        /// Follows the occupied spot while it stays this engineer's current spot and stays
        /// Occupied. The engineer moves by the spot's displacement rather than to its location, so
        /// its offset from the spot is preserved, and it turns to the spot's forward with yaw only.
        /// </summary>
        private IEnumerator StaySnappedToSpotCoroutine()
        {
            if(_staySnappedToSpotCoroutine != null) { CoroutineManager.Stop(_staySnappedToSpotCoroutine); }
            IEngineerRuntimeSpot monitoredSpot = _currentSpot;
            Vector3 lastSpotLocation = monitoredSpot.Location;
            Vector3 lastSpotForward = monitoredSpot.Rotation * Vector3.forward;
            while (monitoredSpot == _currentSpot && _currentSpot != null && monitoredSpot.CurrentOccupation == RuntimeSpotOccupation.Occupied)
            {
                Vector3 newSpotLocation = monitoredSpot.Location;
                Vector3 newSpotForward = monitoredSpot.Rotation * Vector3.forward;

                if(newSpotLocation != lastSpotLocation || newSpotForward != lastSpotForward)
                {
                    transform.position += (newSpotLocation - lastSpotLocation);
                    Vector3 forwardTarget = transform.position + newSpotForward;
                    forwardTarget.y = transform.position.y;
                    transform.LookAt(forwardTarget);
                }

                lastSpotLocation = newSpotLocation;
                lastSpotForward = newSpotForward;

                yield return null;
            }
        }

        /// <summary>
        /// For Locker, specificRawPosition is an offset local to the base camp, with a random grid
        /// point when there is none. For Specific, it is a world position. Any other rule yields
        /// the world origin.
        /// </summary>
        private Vector3 SelectSpawnRawPosition(EngineerSpawnRule spawnRule, Vector3 specificRawPosition)
        {
            var finalRawPosition = Vector3.zero;

            switch (spawnRule)
            {
                case EngineerSpawnRule.Locker:
                    if (_baseCamp != null)
                    {
                        finalRawPosition = _baseCamp.transform.TransformPoint(specificRawPosition);
                    }
                    else
                    {
                        finalRawPosition = ChoseRandomLocationOnGrid();
                    }
                    break;
                case EngineerSpawnRule.Random:
                    finalRawPosition = ChoseRandomLocationOnGrid();
                    break;
                case EngineerSpawnRule.Specific:
                    finalRawPosition = specificRawPosition;
                    break;
            }

            return finalRawPosition;
        }

        /// <summary>
        /// Picks only within the grid's purchased area.
        /// </summary>
        private Vector3 ChoseRandomLocationOnGrid()
        {
            Grid grid = _shop.Grid;

            Vector3 minCorner = grid.PurchasedMinCorner;
            Vector3 maxCorner = grid.PurchasedMaxCorner;

            return ChoseRandomLocationBetweenCorners(minCorner, maxCorner);
        }

        /// <summary>
        /// Uniform x and z between the corners, keeping the engineer's current height.
        /// </summary>
        private Vector3 ChoseRandomLocationBetweenCorners(Vector3 minCorner, Vector3 maxCorner)
        {
            float xRnd = UnityEngine.Random.Range(minCorner.x, maxCorner.x);
            float zRnd = UnityEngine.Random.Range(minCorner.z, maxCorner.z);

            return new Vector3(xRnd, transform.position.y, zRnd);
        }

        /// <summary>
        /// Snaps to the grid first, then to the mesh within 5 units. It falls back to the grid
        /// point when no mesh is near.
        /// </summary>
        private Vector3 PutOnNavMesh(Vector3 rawPosition)
        {
            Vector3 gridSnappedPosition = _shop.Grid.GetClosestPositionOnGrid(rawPosition);
            if (NavMesh.SamplePosition(gridSnappedPosition, out _navHit, NavMeshSampleMaxRadius, NavMesh.AllAreas))
            {
                return _navHit.position;
            } else
            {
                return gridSnappedPosition;
            }
        }

        /// <summary>
        /// forcePosition teleports onto the travel target, as on first initialization. The wander
        /// timer is redrawn, and any reserved spot becomes Occupied.
        /// </summary>
        private void Idle(bool forcePosition)
        {
            if (forcePosition)
            {
                transform.position = _travelTargetPosition;
            }

            FaceTarget();
            CurrentMotion = EngineerMotion.Idle;
            _changeSpotTimer = UnityEngine.Random.Range(GoWanderMinLapse, GoWanderMaxLapse);
            OccupyCurrentSpot();
        }

        private void Work(bool forcePosition)
        {
            if (forcePosition)
            {
                transform.position = _travelTargetPosition;
            }

            FaceTarget();
            _changeSpotTimer = UnityEngine.Random.Range(ChangeJobMinLapse, ChangeJobMaxLapse);
            OccupyCurrentSpot();
        }

        /// <summary>
        /// Zeroes the fall velocity, puts the engineer back on the mesh, then chooses a walk, so a
        /// fall always ends in Walking. The Landed trigger fires last.
        /// </summary>
        private void Land() 
        {
            _currentSpeed = Vector3.zero;
            transform.position = PutOnNavMesh(transform.position);
            DropOnIdleActivity();
            if (IsAnimatorValid()) 
            { 
                _animator.SetTrigger(_landTriggerHash); 
            }
        }
        #endregion

        #region Animation
        /// <summary>
        /// Every animator access goes through this check, so calls made before InitAnimator, or
        /// with a disabled animator, are skipped.
        /// </summary>
        private bool IsAnimatorValid()
        {
            return _animator != null && _animator.isActiveAndEnabled;
        }

        /// <summary>
        /// Translates the shadow by the negated sum of the engineer's height and the shadow's
        /// offset above ShadowAltitude. For an unrotated, unscaled direct child with the engineer
        /// at y 2, local y 0 and altitude 0.01, it moves down 1.99 to world height 0.01.
        /// </summary>
        private void PutShadowOnGround()
        {
            if (_shadowTransform != null)
            {
                _shadowTransform.Translate(Vector3.up * -(transform.position.y + (_shadowTransform.localPosition.y - ShadowAltitude)));
            }
        }

        /// <summary>
        /// Runs once, on the first active frame. Hashes are computed only when a usable animator
        /// exists, and the current motion is then pushed to it.
        /// </summary>
        private void InitAnimator()
        {
            // Use the first animator found in the children
            _animator = GetComponentInChildren<Animator>();
            if (IsAnimatorValid())
            {
                _spotAnimationHash = Animator.StringToHash("SpotAnimation");
                _motionTypeHash = Animator.StringToHash("MotionType");
                _lockMotionHash = Animator.StringToHash("LockMotion");
                _landTriggerHash = Animator.StringToHash("Landed");

                _animator.SetInteger(_motionTypeHash, (int)_currentMotion);
            }
        }

        /// <summary>
        /// Counts down the wander lapse drawn in Idle and picks a new activity when it expires.
        /// </summary>
        private void UpdateIdleAnimation()
        {
            _changeSpotTimer -= Time.deltaTime;

            if (_changeSpotTimer <= 0)
            {
                ChoseIdleActivity(false);
                return;
            }
        }

        /// <summary>
        /// Tries to reserve a random spot with probability GotoSpotWhenIdlingProbability. It
        /// wanders when the roll fails or the shop has no spot, releasing any held spot first. A
        /// spot is reached exactly, with tolerance 0, or taken instantly when forcePosition is
        /// true.
        /// </summary>
        private void ChoseIdleActivity(bool forcePosition)
        {
            bool askingForWander = true;
            if (UnityEngine.Random.value < GotoSpotWhenIdlingProbability)
            {
                ChoseSpot();
                if (_currentSpot != null) { askingForWander = false; }
            }

            if (askingForWander)
            {
                FreeCurrentSpot();
                GoWanderRandom();
            }
            else
            {
                if (forcePosition)
                {
                    Idle(true);
                } else
                {
                    Goto(_travelTargetPosition, 0);
                }
            }
        }

        /// <summary>
        /// After a fall, prefers the nearest eligible spot within SnapToIdleSpotDistance. With a
        /// distance of 3, spots whose squared distance exceeds 9 are dropped. Otherwise it falls
        /// back to a normal activity choice.
        /// </summary>
        private void DropOnIdleActivity()
        {
            List<IEngineerRuntimeSpot> eligibleSpots = _shop.GetEligibleSpots(_currentJobBuilding);
            float sqrSnapDistance = SnapToIdleSpotDistance * SnapToIdleSpotDistance;

            eligibleSpots.RemoveAll(spot => spot.Location.SqrDistance(transform.position) > sqrSnapDistance);
            if (eligibleSpots.Count > 0)
            {
                // Sorts by squared distance so the first entry is the closest spot.
                eligibleSpots.Sort((firstSpot, nextSpot) => { return firstSpot.Location.SqrDistance(transform.position).CompareTo(nextSpot.Location.SqrDistance(transform.position)); });
                ReserveSpot(eligibleSpots[0]);
                RefreshTravelTarget();
                Goto(_travelTargetPosition, 0);
            } else
            {
                ChoseIdleActivity(false);
            }
        }

        private void UpdateMechanicAnimation()
        {
            _changeSpotTimer -= Time.deltaTime;
            if (_changeSpotTimer <= 0)
            {
                ChoseSpot();
                Goto(_travelTargetPosition, _currentSpot != null ? 0 : 1);
                return;
            }
        }

        private void ApplyOutfit()
        {
            _ = OutfitSettings.ShaderUniformHeadOffset;
            _ = OutfitSettings.ShaderUniformSuitOffset;
            GetComponentsInChildren<Renderer>(true);
        }

        private SuitSettings GetBestSuit()
        {
            if(Contract == EngineerContract.Social)
            {
                return OutfitSettings.SocialSuit;
            } else
            {
                return OutfitSettings.MechanicSuit;
            }
        }
        #endregion

        #region Events
        private void OnJobFinished(bool success)
        {
            FreeCurrentSpot();
            if (_baseCamp != null) { Goto(ChoseRandomLocationBetweenCorners(_baseCamp.CurrentBounds.min, _baseCamp.CurrentBounds.max), 3f); }
            else { GoWanderRandom(); }
        }

        private void OnJobBuildingBoundsRefreshed(Bounds oldBounds, Bounds newBounds)
        {
            if(CurrentMotion == EngineerMotion.Walking)
            {
                if(_currentSpot == null || _currentSpot.CurrentOccupation != RuntimeSpotOccupation.Occupied)
                {
                    // We're running towards our job, but it has moved from our point of view :)
                    RefreshTravelTarget();
                    if ((_travelTargetPosition - transform.position).ProjectOnPlane(Vector3.up).sqrMagnitude > float.Epsilon)
                    {
                        Goto(_travelTargetPosition, _currentSpot != null ? 0 : 1);
                    }
                    else
                    {
                        Work(false);
                    }
                }
            }
        }

        /// <summary>
        /// Ignored when no shop game mode is current. A destroyed spot sends the engineer to a new
        /// activity; other statuses are left alone.
        /// </summary>
        private void OnCurrentSpotStatusChanged(EngineerPOIStatus newState)
        {
            if(PerformanceShopGameMode.Current == null) { return; }
            switch (newState)
            {
                case EngineerPOIStatus.Invalid_Destroyed:
                    ChoseIdleActivity(false);
                    break;
            }
        }

        private void TryGrabLocker(IBuilding building, BuildingEventType eventType)
        {
        }

        private void OnNavMeshModified()
        {
            if(_currentTravelData != null) { Goto(_currentTravelData.RawTargetLocation, _currentTravelData.MaxDistanceFromRaw); }
        }
        #endregion
    }
}
