/*
 * Holds the scene-side settings for vehicle physics: raycast reach and categories, collision
 * layers, collider shape and material, activation timing, network smoothing values and debug UI
 * templates, all exposed through read-only properties. On Start it builds the raycast collision
 * filter and copies it, with the raycast distances, into a singleton ECS component in the main
 * DOTS world. OnDestroy removes that singleton again. GenerateVehicleCollisionFilter composes
 * per-vehicle filters from the category bitmasks. AeroEventArgs and AxleEventArgs are valid only
 * between Fill and Clear and snapshot native dynamics values in display units, and
 * CollisionEventArgsHelper fills CollisionEventArgs from a physics collision event.
 */
using Drasario.Physics.Dynamics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Drasario.DOTS;
using System.Collections.Generic;
using Drasario.Physics.DOTS;

namespace Drasario.Vehicle
{
    using Common;
    using Vehicle.DOTS;
    using Vehicle.Record;

    /// <summary>
    /// Inspector-configured manager for vehicle dynamics; most members only store settings, while
    /// Start and OnDestroy manage the shared raycast singleton.
    /// </summary>
    public class VehicleDynamicsManager : IGenericManager<VehicleDynamicsManager>
    {
        /// <summary>
        /// Name of the debug menu page that receives the dynamics buttons, the time scale dropdown
        /// and the vehicle counter.
        /// </summary>
        private const string DEBUG_DYNAMICS_PAGE_NAME = "Dynamics";

        /// <summary>
        /// Dropdown labels, matched by index with TIME_SCALE_VALUES: both lists hold 15 entries in
        /// the same order, and the selected index is used directly as an index into the values
        /// list, so adding or reordering an entry in one list requires the same change in the
        /// other.
        /// </summary>
        private static List<string> TIME_SCALE_TAGS = new List<string>
        {
            "0.01",
            "0.05",
            "0.1",
            "0.2",
            "0.4",
            "0.6",
            "0.8",
            "1.0",
            "1.2",
            "1.4",
            "1.6",
            "1.8",
            "2.0",
            "3.0",
            "4.0f",
        };

        /// <summary>
        /// Time scales applied through CommonDOTSManager.SetTimeScale; for example, choosing the
        /// eighth label "1.0" gives index 7, which selects 1f here.
        /// </summary>
        private static List<float> TIME_SCALE_VALUES = new List<float>
        {
            0.01f,
            0.05f,
            0.1f,
            0.2f,
            0.4f,
            0.6f,
            0.8f,
            1f,
            1.2f,
            1.4f,
            1.6f,
            1.8f,
            2f,
            3f,
            4f,
        };

        /// <summary>
        /// PhysicsCategoryTags bitmasks for the ground raycast; they are combined into
        /// _raycastCollisionFilter in Start.
        /// </summary>
        [Header("Raycast Tags")]
        [SerializeField] private Unity.Physics.Authoring.PhysicsCategoryTags _vehicleRaycastBelongsTo = default;
        [SerializeField] private Unity.Physics.Authoring.PhysicsCategoryTags _vehicleRaycastCollideWith = default;

        /// <summary>
        /// Raycast distances are not used by this class itself; they are copied into
        /// VehicleDynamicsRaycastComponentData when the singleton is created in Start.
        /// </summary>
        [SerializeField] private float _upperRaycastDistance = 3f;
        [SerializeField] private float _lowerRaycastDistance = 10f;
        /// <summary>
        /// Also copied into the raycast singleton as UseRacingLineGround.
        /// </summary>
        [SerializeField] private bool _useRacingLineGround = true;

        [Header("Vehicle")]
        [SerializeField] private float _activationTime = default;
        [SerializeField] private float _deactivationTime = 2f;
        [SerializeField, Tooltip("Forbids the vehicle dynamics' physic state to be on deactivation or deactivated state")] 
        private bool _forbiddenDeactivation = default;
        [SerializeField] private Unity.Physics.Authoring.PhysicsCategoryTags _vehicleBelongsTo = default;
        /// <summary>
        /// Base CollidesWith mask for vehicles; GenerateCollideWithValue starts from it and then
        /// forces the vehicle, wall and ground bits on or off.
        /// </summary>
        [SerializeField] private Unity.Physics.Authoring.PhysicsCategoryTags _defaultVehicleCollideWith = default;
        [SerializeField] private float _vehiclePhysicsMaterialFriction = default;
        [SerializeField] private float _vehiclePhysicsMaterialRestitution = default;

        [Header("Wall")]
        [SerializeField] private Unity.Physics.Authoring.PhysicsCategoryTags _wallBelongTo = default;
        [SerializeField] private bool _vehicleCollidesWithWall = true;

        [Header("Ground")]
        [SerializeField] private Unity.Physics.Authoring.PhysicsCategoryTags _groundBelongTo = default;


        [SerializeField] private bool _vehicleCollidesWithGround = default;

        [Header("Collider")]
        [SerializeField] private Vector3 _colliderInertiaScale = Vector3.one;

        /// <summary>
        /// Bevel ratio for the vehicle collider, limited in the inspector to the range 0 to 0.5.
        /// </summary>
        [SerializeField, Range(0f, .5f)]
        private float _bevelRatio = .25f;

        [Header("Debug")]
        [SerializeField] private DynamicsDebugUI _dynamicsDebugUITemplate = default;
        [SerializeField] private IDynamicsDebugRewindUI _dynamicsDebugRewindUITemplate = default;
        /// <summary>
        /// Runtime copies of the debug templates; they stay null until CreateDynamicsDebugUI or
        /// CreateDynamicsDebugRewindUI instantiates them, and DestroyDynamicsDebugMenu sets them
        /// back to null.
        /// </summary>
        private DynamicsDebugUI _dynamicsDebugUIInstanciated = default;
        private IDynamicsDebugRewindUI _dynamicsDebugRewindUIInstanciated = default;

        /// <summary>
        /// Not serialized; it holds its default value until Start calls
        /// GenerateRaycastCollisionFilter, so RaycastCollisionFilter returns a default filter if
        /// read before that.
        /// </summary>
        private Unity.Physics.CollisionFilter _raycastCollisionFilter;

        /// <summary>
        /// Network timing and blending values are only stored here and read through the matching
        /// properties below.
        /// </summary>
        [Header("Network")] 
        [SerializeField] private float _motionMessageSentTimeInterval = 0.1f;

        [SerializeField] private float _lockedMotionMessageSentTimeInterval = 1f;

        [SerializeField] private float _durationToAddToExtrapolationToSmoothMovement = 0.5f;
        [SerializeField] private float _collisionDurationNetworkIgnored = 0.5f;
        [SerializeField] private float _collisionDurationNetworkRestored = 1f;
        [SerializeField] private float _minRatioFromNetworkDuringCollision = 0.1f;
        [SerializeField] private float _maxDurationToExtrapolate = 2f;
        [SerializeField] private float _defaultExtrapolationRatio = 0.1f;
        [SerializeField] private float _minBadLatency = 0.5f;
        [SerializeField] private float _maxGroundRatioOfSmoothing = 0.6f;
        [SerializeField] private float _replicatedDynamicsCollisionMassScale = 0.6f;
        [SerializeField] private float _localDynamicsCollisionInertiaTensorScale = 1.5f;

        public Unity.Physics.Authoring.PhysicsCategoryTags VehicleRaycastBelongsTo => _vehicleRaycastBelongsTo;
        public Unity.Physics.Authoring.PhysicsCategoryTags VehicleRaycastCollideWith => _vehicleRaycastCollideWith;
        public float ActivationTime => _activationTime;
        public float DeactivationTime => _deactivationTime;
        public bool ForbiddenDeactivation => _forbiddenDeactivation;
        public Unity.Physics.Authoring.PhysicsCategoryTags VehicleBelongsTo => _vehicleBelongsTo;
        public Unity.Physics.Authoring.PhysicsCategoryTags WallBelongTo => _wallBelongTo;
        public bool VehicleCollidesWithWall => _vehicleCollidesWithWall;
        public Unity.Physics.Authoring.PhysicsCategoryTags GroundBelongTo => _groundBelongTo;
        public bool VehicleCollidesWithGround => _vehicleCollidesWithGround;
        public Vector3 ColliderInertiaScale => _colliderInertiaScale;
        public float BevelRatio => _bevelRatio;
        public Unity.Physics.CollisionFilter RaycastCollisionFilter => _raycastCollisionFilter;
        public float VehiclePhysicsMaterialFriction => _vehiclePhysicsMaterialFriction;
        public float VehiclePhysicsMaterialRestitution => _vehiclePhysicsMaterialRestitution;
        public DynamicsDebugUI DynamicsDebugUIInstanciated => _dynamicsDebugUIInstanciated;
        public IDynamicsDebugRewindUI DynamicsDebugRewindUIInstanciated => _dynamicsDebugRewindUIInstanciated;
        public float MotionMessageSentTimeInterval => _motionMessageSentTimeInterval;
        public float LockedMotionMessageSentTimeInterval => _lockedMotionMessageSentTimeInterval;
        public float MaxDurationToExtrapolate => _maxDurationToExtrapolate;
        public float DurationToAddToExtrapolationToSmoothMovement => _durationToAddToExtrapolationToSmoothMovement;
        public float CollisionDurationNetworkIgnored => _collisionDurationNetworkIgnored;
        public float CollisionDurationNetworkRestored => _collisionDurationNetworkRestored;
        public float MinRatioFromNetworkDuringCollision => _minRatioFromNetworkDuringCollision;
        public float DefaultExtrapolationRatio => _defaultExtrapolationRatio;
        public float MinBadLatency => _minBadLatency;
        public float MaxGroundRatioOfSmoothing => _maxGroundRatioOfSmoothing;
        public float ReplicatedDynamicsCollisionMassScale => _replicatedDynamicsCollisionMassScale;
        public float LocalDynamicsCollisionInertiaTensorScale => _localDynamicsCollisionInertiaTensorScale;

        /// <summary>
        /// The filter must be generated before the singleton is created, because the singleton
        /// copies _raycastCollisionFilter.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            
            _raycastCollisionFilter = GenerateRaycastCollisionFilter();
            
            CreateVehicleDynamicsRaycastSingleton();
        }

        /// <summary>
        /// Does nothing when the DOTS manager or its main world no longer exists; otherwise it
        /// removes the raycast singleton entity created in Start.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            // Destroy vehicle dynamics raycast c. data
            if (CommonDOTSManager.HasInstance == true)
            {
                var mainWorld = CommonDOTSManager.Instance.GetMainWorld();
                if (mainWorld != null)
                {
                    var entityManager = mainWorld.EntityManager;
            
                    var dynamicsRaycastEntityQuery = entityManager
                        .CreateEntityQuery(typeof(VehicleDynamicsRaycastComponentData));
            
                    // Uses a temporary query to find the singleton; the query is disposed right
                    // after, since queries from CreateEntityQuery must be released by their owner.
                    DOTSSingletonHelper.DestroySingletonEntity<VehicleDynamicsRaycastComponentData>(dynamicsRaycastEntityQuery);
                
                    dynamicsRaycastEntityQuery.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Gets or creates the single VehicleDynamicsRaycastComponentData entity in the main world,
        /// then writes the inspector values into it through a read-write reference.
        /// </summary>
        private void CreateVehicleDynamicsRaycastSingleton()
        {
            World appRootWorld = CommonDOTSManager.Instance.GetMainWorld();
            var dynamicsRaycastEntityQuery = appRootWorld.EntityManager
                .CreateEntityQuery(typeof(VehicleDynamicsRaycastComponentData));
            
            // Get or create vehicle dynamics raycast c. data
            var orCreated = DOTSSingletonHelper.GetOrCreateSingleton<VehicleDynamicsRaycastComponentData>(dynamicsRaycastEntityQuery);
            
            // Set values in vehicle dynamics raycast c. data
            if (DOTSSingletonHelper.TryGetSingletonRW<VehicleDynamicsRaycastComponentData>(dynamicsRaycastEntityQuery, out var dynamicsRaycastComponentDataRef))
            {
                // Writes through ValueRW so the values land in the stored component rather than in
                // a copy.
                dynamicsRaycastComponentDataRef.ValueRW.UpperRaycastDistance = _upperRaycastDistance;
                dynamicsRaycastComponentDataRef.ValueRW.LowerRaycastDistance = _lowerRaycastDistance;
                dynamicsRaycastComponentDataRef.ValueRW.RaycastCollisionFilter = _raycastCollisionFilter;
                dynamicsRaycastComponentDataRef.ValueRW.UseRacingLineGround = _useRacingLineGround;
            }
            else
            {
                // Logged when no writable singleton can be obtained, even after the get-or-create
                // call; in that case the raycast values are not written.
                IDrasarioLogger.LogError<VehicleRuntimeTags.DynamicsManager>($"No {nameof(VehicleDynamicsRaycastComponentData)} found in the world : {appRootWorld.Name}");
            }
            
            //Dispose
            dynamicsRaycastEntityQuery.Dispose();
        }

        /// <summary>
        /// Builds the filter from the two raycast tag sets alone; unlike vehicle filters, it is not
        /// adjusted by any flags.
        /// </summary>
        private Unity.Physics.CollisionFilter GenerateRaycastCollisionFilter()
        {
            var collisionFilter = new Unity.Physics.CollisionFilter
            {
                BelongsTo = VehicleRaycastBelongsTo.Value,
                CollidesWith = VehicleRaycastCollideWith.Value
            };

            return collisionFilter;
        }

        /// <summary>
        /// Vehicles always belong to the VehicleBelongsTo categories; only their CollidesWith mask
        /// varies with the three flags.
        /// </summary>
        public Unity.Physics.CollisionFilter GenerateVehicleCollisionFilter(bool collideWithVehicle, bool collideWithWall, bool collideWithGround)
        {
            var collisionFilter = new Unity.Physics.CollisionFilter
            {
                BelongsTo = VehicleBelongsTo.Value,
                CollidesWith = GenerateCollideWithValue(collideWithVehicle, collideWithWall, collideWithGround),
            };

            return collisionFilter;
        }

        /// <summary>
        /// Starts from the default mask and, for each of vehicle, wall and ground, sets or clears
        /// that category's bits, so a flag overrides any matching bits in the default. For example,
        /// with default 0b0001, vehicle 0b0010, wall 0b0100, ground 0b1000 and flags (true, false,
        /// true), the result goes 0b0011, then stays 0b0011, then becomes 0b1011. If categories
        /// share bits, the later step (ground) wins.
        /// </summary>
        private uint GenerateCollideWithValue(bool collideWithVehicle, bool collideWithWall, bool collideWithGround)
        {
            var collisionBitField = _defaultVehicleCollideWith.Value;

            if (collideWithVehicle == true)
            {
                collisionBitField |= VehicleBelongsTo.Value;
            }
            else
            {
                collisionBitField &= ~VehicleBelongsTo.Value;
            }

            if (collideWithWall == true)
            {
                collisionBitField |=  WallBelongTo.Value;
            }
            else
            {
                collisionBitField &= ~WallBelongTo.Value;
            }

            if (collideWithGround == true)
            {
                collisionBitField |= GroundBelongTo.Value;
            }
            else
            {
                collisionBitField &= ~GroundBelongTo.Value;
            }

            return collisionBitField;
        }

        #region Dynamics Debug Menu

        /// <summary>
        /// Hides any open debug UI copy, then adds to the Dynamics page the draw buttons (one for
        /// each template that exists), a time scale dropdown preset to "1.0" and a live vehicle
        /// count. Nothing is added when the menu or the page is missing.
        /// </summary>
        private void CreateDynamicsDebugMenu()
        {
            CloseDynamicsDebugMenu();

            var debugMenu = IDebugMenu.Instance;
            if (debugMenu != null)
            {
                var dynamicsPage = debugMenu.GetPage(DEBUG_DYNAMICS_PAGE_NAME);
                if (dynamicsPage != null)
                {
                    if (_dynamicsDebugUITemplate != null)
                    {
                        dynamicsPage.AddButton("DrawDebugUI", OnDrawDynamicsDebugUI);
                    }

                    if (_dynamicsDebugRewindUITemplate != null)
                    {
                        dynamicsPage.AddButton("DrawRewindUI", OnDrawDynamicsDebugRewindUI);
                    }

                    var dropDown = dynamicsPage.AddDropDown("Time Scale : ", TIME_SCALE_TAGS);
                    dropDown.SelectedItem = "1.0";
                    // The listener receives the selected index, not the label text; this is why
                    // the two time scale lists must stay aligned.
                    dropDown.OnValueChanged.AddListener(newValue => OnTimeScaleSelectionChanged(TIME_SCALE_VALUES, newValue));

                    // The variable shows the current DynamicsCount and refreshes it through
                    // DebugRefreshNbVehicles.
                    dynamicsPage.AddVariable("NbVehicles", TrueSingleton<DynamicsSingleton>.Instance.DynamicsCount, DebugRefreshNbVehicles);
                }
            }
        }

        /// <summary>
        /// Destroys both instantiated debug UI copies, if present, and clears the references so
        /// that the create methods would instantiate new ones.
        /// </summary>
        private void DestroyDynamicsDebugMenu()
        {
            if (_dynamicsDebugUIInstanciated != null)
            {
                Object.Destroy(_dynamicsDebugUIInstanciated);
                _dynamicsDebugUIInstanciated = null;
            }

            if (_dynamicsDebugRewindUIInstanciated != null)
            {
                Object.Destroy(_dynamicsDebugRewindUIInstanciated);
                _dynamicsDebugRewindUIInstanciated = null;
            }
        }

        /// <summary>
        /// Boxed refresh callback for the NbVehicles debug variable; it reads the count again on
        /// each call.
        /// </summary>
        private object DebugRefreshNbVehicles()
        {
            return TrueSingleton<DynamicsSingleton>.Instance.DynamicsCount;
        }

        /// <summary>
        /// Only deactivates the main debug UI copy; the rewind UI copy is left as it is.
        /// </summary>
        private void CloseDynamicsDebugMenu()
        {
            if (_dynamicsDebugUIInstanciated != null)
            {
                _dynamicsDebugUIInstanciated.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Instantiates the template once, as a child of this manager, and keeps it inactive until
        /// its draw button is pressed. Later calls do nothing while a copy exists.
        /// </summary>
        private void CreateDynamicsDebugUI()
        {
            if (_dynamicsDebugUITemplate != null)
            {
                if (_dynamicsDebugUIInstanciated == null)
                {
                    _dynamicsDebugUIInstanciated = Instantiate(_dynamicsDebugUITemplate, transform);
                    _dynamicsDebugUIInstanciated.gameObject.SetActive(false);
                }
            }
            else
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.DynamicsManager>("No _dynamicsDebugUIInstanciated add the CarDynamicsDebugCanvas to the GameMode");
            }
        }
        
        private void CreateDynamicsDebugRewindUI()
        {
            if (_dynamicsDebugRewindUITemplate != null)
            {
                if (_dynamicsDebugRewindUIInstanciated == null)
                {
                    _dynamicsDebugRewindUIInstanciated = Instantiate(_dynamicsDebugRewindUITemplate, transform);
                    _dynamicsDebugRewindUIInstanciated.gameObject.SetActive(false);
                }
            }
            else
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.DynamicsManager>("No _dynamicsDebugRewindUIInstanciated add the CarDynamicsDebugCanvas to the GameMode");
            }
        }
        
        /// <summary>
        /// Dereferences the instantiated copy without a check, so CreateDynamicsDebugUI must have
        /// run before this button is used.
        /// </summary>
        private void OnDrawDynamicsDebugUI()
        {
            _dynamicsDebugUIInstanciated.gameObject.SetActive(true);

            // Hide Debug menu if active
            if (IDebugMenu.Instance)
            {
                IDebugMenu.Instance.ToggleMenu();
            }
        }
        
        private void OnDrawDynamicsDebugRewindUI()
        {
            _dynamicsDebugRewindUIInstanciated.gameObject.SetActive(true);

            // Hide Debug menu if active

            if (IDebugMenu.Instance)
            {
                IDebugMenu.Instance.ToggleMenu();
            }
        }
        
        /// <summary>
        /// newValue is a dropdown index; a value outside 0 to 14 would throw on the list lookup.
        /// </summary>
        void OnTimeScaleSelectionChanged(List<float> timeScales, int newValue)
        {
            CommonDOTSManager.Instance.SetTimeScale(timeScales[newValue]);
        }
        
        #endregion
    }

    /// <summary>
    /// Aerodynamics snapshot for one dynamics entity. The speed is captured by Fill, while the
    /// damping and load levels are read live from that entity's settings.
    /// </summary>
    public struct AeroEventArgs : IEventArgs
    {
        /// <summary>
        /// Dynamics ECS entity
        /// </summary>
        private Unity.Entities.Entity _entity;

        /// <summary>
        /// Vehicle velocity in kmph unit
        /// </summary>
        private float _absVelocityInKmph;

        /// <summary>
        /// A struct constructor must assign every field, which is why _isValid, declared further
        /// down, is set here; new instances start out invalid.
        /// </summary>
        public AeroEventArgs(Unity.Entities.Entity entity)
        {
            _entity = entity;
            _absVelocityInKmph = default;
            _isValid = false;
        }

        /// <summary>
        /// Looks up the dynamics by entity on every access, so each level property below repeats
        /// that lookup.
        /// </summary>
        public Dynamics Dynamics => TrueSingleton<DynamicsSingleton>.Instance.GetDynamicsByEntity(_entity);
        public bool IsValid => _isValid;
        public float AbsVelocityInKmph => _absVelocityInKmph;
        public float DampingLevel => Dynamics.DynamicSettings.AeroDampingLevel;
        public float LateralDampingLevel => Dynamics.DynamicSettings.AeroLateralDampingLevel;
        public float GroundLoadLevel => Dynamics.DynamicSettings.AeroGroundLoadLevel;
        public float LoadLevel => Dynamics.DynamicSettings.AeroLoadLevel;

        private bool _isValid;

        /// <summary>
        /// Marks the snapshot valid and stores the absolute longitudinal speed converted to km/h,
        /// so a vehicle at -10 m/s and one at +10 m/s report the same value.
        /// </summary>
        internal void Fill(NativeVehicleDynamics nativeDynamics)
        {
            _isValid = true;
            
            _absVelocityInKmph = math.abs(nativeDynamics.LongitudinalVelocity) * Common.Constants.MpsToKmph;
        }

        /// <summary>
        /// Returns to the invalid state with zero speed; the entity is kept, so the same instance
        /// can be filled again.
        /// </summary>
        public void Clear()
        {
            _isValid = false;
            _absVelocityInKmph = default;
        }
    }

    /// <summary>
    /// Per-axle snapshot of wheel contact, slip and braking values, converted to km/h and degrees,
    /// together with the engine rpm of the same vehicle.
    /// </summary>
    public struct AxleEventArgs : IEventArgs
    {
        /// <summary>
        /// Dynamics ECS entity
        /// </summary>
        private Entity _entity;

        /// <summary>
        /// Does notificate event before or after ECS async component data updates
        /// </summary>
        private bool _isValid;

        /// <summary>
        /// Is the wheel driven ?
        /// </summary>
        private bool _isDriven;

        /// <summary>
        /// left wheel physics material extra infos
        /// </summary>
        private PhysicsMaterialExtraInfosBlob _leftWheelPhysicsMaterialExtraInfosBlob;

        /// <summary>
        /// right wheel physics material extra infos
        /// </summary>
        private PhysicsMaterialExtraInfosBlob _rightWheelPhysicsMaterialExtraInfosBlob;

        /// <summary>
        /// contact position in meter unit
        /// </summary>
        private Vector3 _contactPosition;

        /// <summary>
        /// engine rpm in rpm units
        /// </summary>
        private float _engineRpm;

        /// <summary>
        /// lateral velocity in kmph units
        /// </summary>
        private float _lateralVelocityInKmph;

        /// <summary>
        /// lateral slip angle in degrees units
        /// </summary>
        private float _slipAngleInDeg;

        /// <summary>
        /// lateral slipping coefficient
        /// </summary>
        private float _lateralSlippingCoefficient;

        /// <summary>
        /// is the wheel slipping laterally
        /// </summary>
        private bool _isSlippingLaterally;

        /// <summary>
        /// longitudinal velocity in kmph units
        /// </summary>
        private float _longitudinalVelocityInKmph;

        /// <summary>
        /// longitudinal slip ratio
        /// </summary>
        private float _slipRatio;

        /// <summary>
        /// longitudinal slipping coefficient
        /// </summary>
        private float _longitudinalSlippingCoefficient;

        /// <summary>
        /// is the wheel slipping longitudinally
        /// </summary>
        private bool _isSlippingLongitudinally;

        /// <summary>
        /// braking deceleration in m.s-2 units
        /// </summary>
        private float _brakingAcceleration;

        /// <summary>
        /// is the wheel in the air ?
        /// </summary>
        private bool _isInTheAir;

        /// <summary>
        /// angular velocity in rad.s-1
        /// </summary>
        private float _angularVelocity;

        /// <summary>
        /// Only the entity, the driven flag and the initial airborne flag come from the caller;
        /// every other value stays zeroed and _isValid stays false until Fill.
        /// </summary>
        public AxleEventArgs(Entity entity, bool isDriven, bool isInTheAir)
        {
            _entity = entity;
            _isDriven = isDriven;

            _leftWheelPhysicsMaterialExtraInfosBlob = default;
            _rightWheelPhysicsMaterialExtraInfosBlob = default;

            _contactPosition = Vector3.zero;
            _engineRpm = default;
            _lateralVelocityInKmph = default;
            _slipAngleInDeg = default;
            _lateralSlippingCoefficient = default;
            _isSlippingLaterally = default;
            _longitudinalVelocityInKmph = default;
            _slipRatio = default;
            _longitudinalSlippingCoefficient = default;
            _isSlippingLongitudinally = default;
            _brakingAcceleration = default;
            _isInTheAir = isInTheAir;
            _angularVelocity = default;

            _isValid = false;
        }

        /// <summary>
        /// Resolved from the singleton on each access; LongitudinalFrictionLevel and BrakingLevel
        /// read live settings through it rather than snapshot values.
        /// </summary>
        public Dynamics Dynamics => TrueSingleton<DynamicsSingleton>.Instance.GetDynamicsByEntity(_entity);
        public bool IsValid => _isValid;
        public bool IsDriven => _isDriven;

        public PhysicsMaterialExtraInfosBlob LeftWheelPhysicsMaterialExtraInfosBlob => _leftWheelPhysicsMaterialExtraInfosBlob;
        public PhysicsMaterialExtraInfosBlob RightWheelPhysicsMaterialExtraInfosBlob => _rightWheelPhysicsMaterialExtraInfosBlob;
        public System.Guid LeftWheelPhysicsMaterialGUID => _leftWheelPhysicsMaterialExtraInfosBlob.GUID;
        public System.Guid RightWheelPhysicsMaterialGUID => _rightWheelPhysicsMaterialExtraInfosBlob.GUID;

        public Vector3 ContactPosition => _contactPosition;
        public float EngineRpm => _engineRpm;

        public float LateralVelocityInKmph => _lateralVelocityInKmph;
        public float SlipAngleInDeg => _slipAngleInDeg;
        /// <summary>
        /// Slip angle scaled so that 90 degrees gives 1; for example, 45 degrees gives 0.5, and a
        /// negative angle gives a negative value.
        /// </summary>
        public float DriftCoefficient => _slipAngleInDeg / 90;
        public float LateralSlippingCoefficient => _lateralSlippingCoefficient;
        public bool IsSlippingLaterally => _isSlippingLaterally;

        public float LongitudinalFrictionLevel => Dynamics.DynamicSettings.LongitudinalFrictionLevel;
        public float LongitudinalVelocityInKmph => _longitudinalVelocityInKmph;
        public float SlipRatio => _slipRatio;
        public float LongitudinalSlippingCoefficient => _longitudinalSlippingCoefficient;
        public bool IsSlippingLongitudinally => _isSlippingLongitudinally;
        
        public float BrakingLevel => Dynamics.DynamicSettings.BrakingLevel;
        public float BrakingAcceleration => _brakingAcceleration;
        
        public bool IsInTheAir => _isInTheAir;
        public float AngularVelocity => _angularVelocity;

        /// <summary>
        /// Copies all axle values in one pass and marks the snapshot valid; lateral and
        /// longitudinal velocities go from m/s to km/h, and the slip angle from radians to degrees.
        /// </summary>
        internal void Fill(in NativeAxle axle, in NativeEngine engine)
        {
            _isValid = true;

            _leftWheelPhysicsMaterialExtraInfosBlob = axle.LeftWheel.PhysicsMaterialExtraInfosBlob;
            _rightWheelPhysicsMaterialExtraInfosBlob = axle.RightWheel.PhysicsMaterialExtraInfosBlob;

            _contactPosition = axle.ContactInfos.ContactPosition;
            _engineRpm = engine.Rpm;

            _lateralVelocityInKmph = axle.LateralVelocity * Common.Constants.MpsToKmph;
            _slipAngleInDeg = axle.NativeHub.SlipAngle * Common.Constants.RadToDeg;
            _lateralSlippingCoefficient = axle.NativeHub.FrictionState.LateralSlippingCoef;
            _isSlippingLaterally = axle.NativeHub.IsSlippingLaterally();

            _longitudinalVelocityInKmph = axle.LongitudinalVelocity * Common.Constants.MpsToKmph;
            _slipRatio = axle.NativeHub.SlipRatio;
            _longitudinalSlippingCoefficient = axle.NativeHub.FrictionState.LongitudinalSlippingCoef;
            _isSlippingLongitudinally = axle.NativeHub.IsSlippingLongitudinally();

            _brakingAcceleration = axle.NativeHub.BrakingAcceleration;
            _isInTheAir = axle.IsInTheAir;
            _angularVelocity = axle.AngularVelocity;
        }

        /// <summary>
        /// Clears every snapshot value and marks the instance invalid.
        /// </summary>
        public void Clear()
        {
            _isValid = false;

            _rightWheelPhysicsMaterialExtraInfosBlob = default;
            _leftWheelPhysicsMaterialExtraInfosBlob = default;

            _contactPosition = Vector3.zero;
            _engineRpm = default;

            _lateralVelocityInKmph = default;
            _slipAngleInDeg = default;
            _lateralSlippingCoefficient = default;
            _isSlippingLaterally = default;

            _longitudinalVelocityInKmph = default;
            _slipRatio = default;
            _longitudinalSlippingCoefficient = default;
            _isSlippingLongitudinally = default;

            _brakingAcceleration = default;
            // Unlike the other fields, this one is reset to true rather than to its default, so a
            // cleared axle reads as airborne.
            _isInTheAir = true;
            _angularVelocity = default;
        }
    }
    
    /// <summary>
    /// Bridges a StatefulCollisionEvent between two vehicle dynamics and the CollisionEventArgs
    /// used by listeners.
    /// </summary>
    public static class CollisionEventArgsHelper
    {
        /// <summary>
        /// The first dynamics is the reference vehicle: its transform and velocities define the
        /// local frame, while the other vehicle adds only its active flag and its velocity at the
        /// contact point.
        /// </summary>
        public static void FillFromStatefulCollisionEvent(StatefulCollisionEvent statefulCollisionEvent, NativeVehicleDynamics nativeVehicleDynamics,
            PhysicsMaterialExtraInfosComponentData otherEntityPhysicsMaterialExtraInfosComponentData, NativeVehicleDynamics otherNativeVehicleDynamics,
            out CollisionEventArgs collisionEventArgs)
        {
            // Starts from default so that any field the fill call does not set is zeroed. Both
            // velocities are taken at the contact point of the event's details.
            collisionEventArgs = default;
            statefulCollisionEvent.TryGetDetails(out StatefulCollisionEvent.Details details);
            // Converts the averaged world contact point into this vehicle's local space using its
            // WorldToLocal matrix.
            float3 localPosition = math.transform(nativeVehicleDynamics.WorldToLocal, details.AverageContactPointPosition);
            // This vehicle's point velocity is taken from the local position, while the other
            // vehicle's is taken from the world position, since each call works in a different
            // space.
            collisionEventArgs.FillFromStatefulCollisionEvent(statefulCollisionEvent, otherEntityPhysicsMaterialExtraInfosComponentData, nativeVehicleDynamics.EntityECS,
                nativeVehicleDynamics.WorldToLocal, localPosition, nativeVehicleDynamics.GetVelocityAtCollisionLocalPosition(localPosition),
                otherNativeVehicleDynamics.IsActive, otherNativeVehicleDynamics.GetVelocityAtCollisionPosition(details.AverageContactPointPosition),
                nativeVehicleDynamics.Velocity);
        }
    }
}
