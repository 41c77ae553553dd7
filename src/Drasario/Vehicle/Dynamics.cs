/*
 * Keeps one vehicle's simulation state in step between a MonoBehaviour and an ECS entity in the
 * default world. InstantiateComponents builds the data copy, the collider and the entity
 * components. After that, most properties read and write the cached _nativeDynamics struct. That
 * struct is queued to the entity by ImportUpdateSystemUpdateCallback and refreshed from buffered
 * entity data by ExportUpdate, which does nothing until IsInitialized is set. Event accessors
 * attach or remove the matching ECS components as their subscriber lists fill or empty. Subclasses
 * supply the collider, the wheels and the vehicle-specific virtual queries, while the helpers here
 * convert vectors between the local and world frames through LocalToWorld.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;
using UnityEngine;
using CollisionEvent = Drasario.Physics.Dynamics.CollisionEventArgs;
using Plane = UnityEngine.Plane;

namespace Drasario.Vehicle
{
    public abstract class Dynamics : MonoBehaviour, IDynamics, IPausable
    {
        /// <summary>
        /// Shared by every instance as the initial controller. Because SetInputController compares
        /// runtime types, the first call refreshes entity components only when the new controller's
        /// type differs from this instance's type.
        /// </summary>
        public static readonly VehicleInputController DefaultInputController = new EmptyInputController();

        /// <summary>
        /// Private clone built in InstantiateComponents, so later changes to the caller's
        /// DynamicsData do not reach this vehicle. ApplyDynamicSettings derives mass, inertia and
        /// gear data from this copy.
        /// </summary>
        private DynamicsData _dynamicsData;

        /// <summary>
        /// Cached copy of the entity's dynamics struct. Most properties read and write it. The
        /// export callback overwrites it with buffered entity data, and the import callback queues
        /// it back to the entity, so writes made between those two points are the ones that reach
        /// the simulation.
        /// </summary>
        protected NativeVehicleDynamics _nativeDynamics;

        NativeVehicleDynamicsInfos _nativeDynamicsInfos;

        NativeGearBox _nativeGearBox;

        NativeEngine _nativeEngine;

        NativeClutch _nativeClutch;

        GearBoxRatios _gearBoxRatios;

        protected BaseBehaviourAnalyzer _behaviourAnalyzer;

        protected BaseCollider _collider;

        private Transform _transform;

        /// <summary>
        /// Stays Entity.Null until InstantiateComponents creates the entity, and Destroy returns it
        /// to Entity.Null after destroying it. Methods that touch the EntityManager assume a live
        /// entity.
        /// </summary>
        private Entity _entityECS = Entity.Null;

        /// <summary>
        /// Reported by LongitudinalVelocity while motion is locked, in place of the measured
        /// forward speed. The setter clamps negative values to zero.
        /// </summary>
        private float _initialLongitudinalVelocity;

        /// <summary>
        /// Delegate backing field. Subscribers are added through the event accessors and invoked by
        /// SendCollisionEvent; each of the other handler fields pairs with its own Send method the
        /// same way.
        /// </summary>
        private Action<CollisionEvent> _collisionEventHandler;

        private Action<AeroEventArgs> _aeroEventHandler;

        protected Action<AxleEventArgs> _axleEventHandler;

        private Action<EngineEventArgs> _engineEventHandler;

        private Action<GearBoxEventArgs> _gearBoxEventHandler;

        private Action _importUpdateSystemEventHandler;

        /// <summary>
        /// Level settings reach the physics values only when UpdateCurDynamicSetting finds IsDirty
        /// set. ApplyDynamicSettings then clears the dirty flag after applying them.
        /// </summary>
        private DynamicSettings _dynamicSettings = new(0);

        /// <summary>
        /// Multiplies Mass only in the PhysicsMass component built by
        /// CreateOrUpdatePhysicMassComponent. The Mass property keeps the unscaled value.
        /// SetControlMode switches this scale to the replicated value for network control and back
        /// to 1 afterwards.
        /// </summary>
        private float _collisionMassScale = 1;

        /// <summary>
        /// Passed to PhysicsHelper alongside InertiaTensorSize when building PhysicsMass.
        /// InstantiateComponents overwrites this default with the manager's ColliderInertiaScale.
        /// </summary>
        private float3 _collisionInertiaScale = 1;

        private VehicleInputController _inputController = DefaultInputController;

        /// <summary>
        /// Set of objects currently holding a motion lock. The IsMotionLocked bit is cleared only
        /// once this set becomes empty, so several systems can lock the vehicle independently.
        /// </summary>
        private Common.Preventer<object> _motionLockedPreventer = new();

        /// <summary>
        /// Receives one velocity sample per export update. VelocityFiltered exposes its output,
        /// StartInternal clears it, and Destroy releases it.
        /// </summary>
        private Vector3LowPassFilter _velocityFilter = new(5);

        protected abstract BaseCollider CreateCollider();

        protected abstract void PreInstantiateComponents(DynamicsData dynamicsData);

        protected abstract void InitializeDummyRenderer(DynamicsData dynamicsData);

        public abstract Transform GetWheelTransform(int wheelId);

        public abstract int GetWheelsCount();

        public abstract NativeWheel GetNativeWheel(int id);

        /// <summary>
        /// Returns the same entity as EntityECS; the entity carries both the dynamics components
        /// and whatever the context data adds.
        /// </summary>
        public static Entity GetRacingLineAnalysisEntity(Dynamics dynamics)
        {
            return dynamics.EntityECS;
        }

        /// <summary>
        /// Returns null when no CommonDOTSManager exists. Deactivate, Activate and
        /// UpdateInputControllersComponents check for that before touching the EntityManager. The
        /// argument is not consulted.
        /// </summary>
        public static World GetDynamicsWorld(Dynamics dynamics)
        {
            if (CommonDOTSManager.Instance != null)
            {
                return CommonDOTSManager.Instance.GetMainWorld();
            }

            return null;
        }

        #region Dynamics Properties

        public DynamicsData DynamicsData => _dynamicsData;

        public float StabilityAssistanceMaxPenaltyCoefficient => DynamicsData.MaxPenaltyCoefficient;

        /// <summary>
        /// Inverse of the fixed step. For example, a FixedDeltaTime of 0.02 s gives 50 updates per
        /// second. Both this and TimeStep throw if the manager instance is missing.
        /// </summary>
        public float Frequency => 1 / CommonDOTSManager.Instance.FixedDeltaTime;

        public float TimeStep => CommonDOTSManager.Instance.FixedDeltaTime;

        public float AntiPitchCoefficient => DynamicsData.AntiPitchCoefficient;

        public float AntiRollCoefficient => DynamicsData.AntiRollCoefficient;

        internal NativeVehicleDynamics NativeDynamics
        {
            get => _nativeDynamics;
            set => _nativeDynamics = value;
        }

        internal NativeVehicleDynamicsInfos NativeDynamicsInfos
        {
            get => _nativeDynamicsInfos;
            set => _nativeDynamicsInfos = value;
        }

        public NativeGearBox NativeGearBox
        {
            get => _nativeGearBox;
            set => _nativeGearBox = value;
        }

        public NativeEngine NativeEngine
        {
            get => _nativeEngine;
            set => _nativeEngine = value;
        }

        public NativeClutch NativeClutch
        {
            get => _nativeClutch;
            internal set => _nativeClutch = value;
        }

        public Entity EntityECS => _entityECS;

        internal GearBoxRatios GearBoxRatios => _gearBoxRatios;

        /// <summary>
        /// The boolean properties below each map to one bit of these flags. In this class those
        /// bits are 1, 2, 4, 8, 16, 32, 64, 512 and 1024, read through GetFlag and written through
        /// SetFlag.
        /// </summary>
        internal ulong FlagsData
        {
            get => _nativeDynamics.FlagsData;
            set => _nativeDynamics.FlagsData = value;
        }

        public bool IsInstantiated
        {
            get => GetFlag(1ul);
            set => SetFlag(1ul, value);
        }

        public bool IsInitialized
        {
            get => GetFlag(2ul);
            set => SetFlag(2ul, value);
        }

        /// <summary>
        /// Writes only the cached flag, which reaches the entity with the next import.
        /// SetDontApplyGraphicalSmoothing instead edits the entity component immediately.
        /// </summary>
        public bool DontApplyGraphicalSmoothing
        {
            get => GetFlag(1024ul);
            set => SetFlag(1024ul, value);
        }

        public float TractionControlRatio
        {
            get => _nativeDynamics.TractionControlRatio;
            set => _nativeDynamics.TractionControlRatio = value;
        }

        internal bool HasCollision
        {
            get => GetFlag(4ul);
            set => SetFlag(4ul, value);
        }

        public bool IsSimulationPaused
        {
            get => GetFlag(512ul);
            private set => SetFlag(512ul, value);
        }

        public bool IsHero
        {
            get => GetFlag(8ul);
            set => SetFlag(8ul, value);
        }

        public bool IsOpponent => !IsHero;

        /// <summary>
        /// Only read in this class; nothing here sets bits 32 or 64, so their values come from the
        /// native dynamics update.
        /// </summary>
        public bool IsMovingSlowly => GetFlag(32ul);

        public bool IsMovingVerySlowly => GetFlag(64ul);

        public virtual bool IsOnRoadSide => false;

        public virtual bool IsOnOffRoad => false;

        public virtual bool IsOnPenaltyMaterial => false;

        public virtual bool IsOnGround => false;

        public virtual bool IsInTheAir => false;

        public virtual bool IsFarFromGround => false;

        public Vector3 Direction => GetAxis(Common.Axis.Z);

        internal DynamicsPhysicsState State
        {
            get => _nativeDynamics.PhysicsState;
            set => _nativeDynamics.PhysicsState = value;
        }

        public bool IsActivated => State == DynamicsPhysicsState.Activated;

        public bool IsDeactivated => State == DynamicsPhysicsState.Deactivated;

        /// <summary>
        /// True for every physics state other than Deactivated and Destroyed, so it does not
        /// require the state to be Activated.
        /// </summary>
        public bool IsActive => IsDeactivated == false && IsDestroyed == false;

        public bool IsDestroyed => State == DynamicsPhysicsState.Destroyed;

        public DynamicsSimulationMode SimulationMode
        {
            get => _nativeDynamics.DynamicsSimulationMode;
            set => _nativeDynamics.DynamicsSimulationMode = value;
        }

        public bool IsSimulationModeNormal => SimulationMode == DynamicsSimulationMode.Normal;

        public ControlMode ControlMode
        {
            get => _nativeDynamics.ControlMode;
            private set => _nativeDynamics.ControlMode = value;
        }

        public BaseCollider Collider => _collider;

        public Transform Transform => _transform;

        public float SkiingCoefficient => _nativeDynamics.SkiingCoefficient;

        /// <summary>
        /// Setting the centre of mass rebuilds PhysicsMass at once, so the collision body's mass
        /// distribution follows the new value.
        /// </summary>
        public Vector3 LocalCenterOfMass
        {
            get => _nativeDynamics.LocalCenterOfMass;
            set
            {
                _nativeDynamics.LocalCenterOfMass = value;
                CreateOrUpdatePhysicMassComponent();
            }
        }

        public Vector3 CenterOfMass => GetVector(LocalCenterOfMass);

        internal float3 LocalColliderCenterOfMass
        {
            get => _nativeDynamics.LocalColliderCenterOfMass;
            set =>  _nativeDynamics.LocalColliderCenterOfMass = value;
        }

        public float Mass
        {
            get => _nativeDynamics.Mass;
            private set
            {
                // Clamps the mass to Epsilon so it stays positive; a zero or negative input cannot
                // produce a massless body. The PhysicsMass component is then rebuilt with the
                // clamped value times CollisionMassScale.
                float mass = Mathf.Max(Constants.Epsilon, value);
                _nativeDynamics.Mass = mass;
                CreateOrUpdatePhysicMassComponent(); // Use this patch for mass to avoid physics glitches.
            }
        }

        public float InvMass => _nativeDynamics.InvMass;

        public Vector3 InertiaTensor => _nativeDynamics.InertiaTensor;

        public Vector3 InvInertiaTensor => _nativeDynamics.InvInertiaTensor;

        public Vector3 InertiaTensorSize
        {
            get => _nativeDynamics.InertiaTensorSize;
            set => _nativeDynamics.InertiaTensorSize = value;
        }

        public Bounds LocalBounds => _collider.LocalBounds;

        public float VehicleWidth => LocalBounds.size.x;

        public float VehicleLength => LocalBounds.size.z;

        /// <summary>
        /// Each assignment rebuilds PhysicsMass, so toggling the scale changes how hard collisions
        /// push this body without changing Mass itself.
        /// </summary>
        public float CollisionMassScale
        {
            get => _collisionMassScale;
            set
            {
                _collisionMassScale = value;
                CreateOrUpdatePhysicMassComponent();
            }
        }

        public float3 CollisionInertiaScale
        {
            get => _collisionInertiaScale;
            set
            {
                _collisionInertiaScale = value;
                CreateOrUpdatePhysicMassComponent();
            }
        }

        public float ExtraGravityCoefficient
        {
            get => _nativeDynamics.ExtraGravityCoefficient;
            internal set
            {
                // Negative inputs become 0. The native setter runs only when the clamped value
                // differs from the stored one, so repeated equal writes do no work.
                value = Mathf.Max(0, value);
                if (_nativeDynamics.ExtraGravityCoefficient != value)
                {
                    _nativeDynamics.SetExtraGravityCoefficient(value);
                }
            }
        }

        public float ExtraDampingCoefficient
        {
            get => _nativeDynamics.ExtraDampingCoefficient;
            // Damping is floored at 0. The acceleration and friction coefficients below are
            // floored at -1, so an input of -3 is stored as -1.
            set => _nativeDynamics.ExtraDampingCoefficient = Mathf.Max(0, value);
        }

        public float ExtraAccelerationCoefficient
        {
            get => _nativeDynamics.ExtraAccelerationCoefficient;
            set => _nativeDynamics.ExtraAccelerationCoefficient = Mathf.Max(-1, value);
        }

        public float ExtraLateralFriction
        {
            get => _nativeDynamics.ExtraLateralFriction;
            set => _nativeDynamics.ExtraLateralFriction = Mathf.Max(-1, value);
        }

        public float ExtraLongitudinalFriction
        {
            get => _nativeDynamics.ExtraLongitudinalFriction;
            set => _nativeDynamics.ExtraLongitudinalFriction = Mathf.Max(-1, value);
        }

        public float3 Weight => _nativeDynamics.Weight;

        public float MinVelocity => DynamicsData.MinVelocity;

        public float MinVelocityInKmph => MinVelocity * Constants.MpsToKmph;

        public float MaxVelocity => _nativeDynamics.MaxVelocity;

        public float MaxVelocityInKmph
        {
            get => MaxVelocity * Constants.MpsToKmph;
            // Negative km/h inputs become 0 before conversion, and the value is stored in metres
            // per second. The getter converts back, so reads return km/h.
            set => _nativeDynamics.MaxVelocity = Mathf.Max(0, value) * Constants.KmphToMps;
        }

        public Vector3 Velocity
        {
            get => _nativeDynamics.Velocity;
            set => _nativeDynamics.Velocity = value;
        }

        public Vector3 AngularVelocity
        {
            get => _nativeDynamics.AngularVelocity;
            set => _nativeDynamics.AngularVelocity = value;
        }

        public Vector3 LinearAcceleration => _nativeDynamicsInfos.LinearAcceleration;

        public Vector3 AngularAcceleration => _nativeDynamicsInfos.AngularAcceleration;

        public Vector3 LinearAccelerationSmoothed => _nativeDynamicsInfos.LinearAccelerationSmoothed;

        public float MaxLateralAcceleration
        {
            get => _nativeDynamicsInfos.MaxLateralAcceleration;
            set => _nativeDynamicsInfos.MaxLateralAcceleration = value;
        }

        public float MinLongitudinalAcceleration
        {
            get => _nativeDynamicsInfos.MinLongitudinalAcceleration;
            set => _nativeDynamicsInfos.MinLongitudinalAcceleration = value;
        }

        public float MaxLongitudinalAcceleration
        {
            get => _nativeDynamicsInfos.MaxLongitudinalAcceleration;
            set => _nativeDynamicsInfos.MaxLongitudinalAcceleration = value;
        }

        public float LateralVelocity
        {
            get => GetLocalVelocity(Common.Axis.X);
            set => SetLocalVelocity(Common.Axis.X, value);
        }

        public float VerticalVelocity
        {
            get => GetLocalVelocity(Common.Axis.Y);
            set => SetLocalVelocity(Common.Axis.Y, value);
        }

        public float InitialLongitudinalVelocity
        {
            get => _initialLongitudinalVelocity;
            set => _initialLongitudinalVelocity = Mathf.Max(0.0f, value);
        }

        public Vector3 VelocityFiltered => _velocityFilter.FilteredValue;

        /// <summary>
        /// While motion is locked, this reports the stored initial velocity rather than the
        /// velocity projected on the local Z axis. The setter always writes the real local Z
        /// velocity.
        /// </summary>
        public float LongitudinalVelocity
        {
            get
            {
                if (IsMotionLocked)
                {
                    return InitialLongitudinalVelocity;
                }
                else
                {
                    return GetLocalVelocity(Common.Axis.Z);
                }
            }
            set => SetLocalVelocity(Common.Axis.Z, value);
        }

        public float SlipAngleInDeg
        {
            get
            {
                Vector3 localVelocity = GetLocalVelocity();
                // Uses the absolute forward speed, so reversing does not swing the angle past 90
                // degrees. For example, a local velocity of x = 1, z = -1 gives atan2(1, 1), which
                // is 45 degrees rather than 135.
                return Mathf.Atan2(localVelocity.x, Mathf.Abs(localVelocity.z)) * Constants.RadToDeg;
            }
        }

        public virtual float Oversteering => 0;

        public virtual float DriftIndicator => 0;

        public virtual Vector3 LateralFrictionImpulse => Vector3.zero;

        public virtual Vector3 LateralFrictionAngularImpulse => Vector3.zero;

        public virtual Vector3 SuspensionImpulse => Vector3.zero;

        public virtual Vector3 SuspensionAngularImpulse => Vector3.zero;

        public virtual float PitchAngleInDeg => 0;

        public virtual float RollAngleInDeg => 0;

        public float PitchVelocity
        {
            get => GetLocalAngularVelocity(Common.Axis.X);
            set => SetLocalAngularVelocity(Common.Axis.X, value);
        }

        public float YawVelocity
        {
            get => GetLocalAngularVelocity(Common.Axis.Y);
            set => SetLocalAngularVelocity(Common.Axis.Y, value);
        }

        public float RollVelocity
        {
            get => GetLocalAngularVelocity(Common.Axis.Z);
            set => SetLocalAngularVelocity(Common.Axis.Z, value);
        }

        public Matrix4x4 LocalToWorld => _nativeDynamics.LocalToWorld;

        public Vector3 RightVector => _nativeDynamics.Right;

        public Vector3 UpVector => _nativeDynamics.Up;

        public Vector3 ForwardVector => _nativeDynamics.Forward;

        public Vector3 Position
        {
            get => _nativeDynamics.Position;
            internal set => _nativeDynamics.Position = value;
        }

        public Quaternion Rotation
        {
            get => _nativeDynamics.Rotation;
            internal set
            {
                // Normalises the quaternion before storing it, so the rotation handed to the
                // native struct has unit length even if the caller's does not.
                Quaternion rotation = value.GetNormalized();
                _nativeDynamics.Rotation = rotation;
            }
        }

        public float Distance
        {
            get => _nativeDynamicsInfos.Distance;
            internal set => _nativeDynamicsInfos.Distance = value;
        }

        public float GroundClearance => _nativeDynamics.GroundClearance;

        public bool IsMotionLocked
        {
            get => GetFlag(16ul);
            private set => SetFlag(16ul, value);
        }

        public float LevelCoefficient
        {
            // Forwards to DynamicSettings. The new level takes effect only after
            // UpdateCurDynamicSetting runs, which happens on every export update.
            get => _dynamicSettings.Level;
            set => _dynamicSettings.Set(value);
        }

        public DynamicSettings DynamicSettings => _dynamicSettings;

        public VehicleInputController InputController => _inputController;

        public BrakingControl BrakingControl
        {
            get => _nativeDynamics.BrakingControl;
        }

        public float BrakingControlPosition
        {
            get => _nativeDynamics.BrakingControlPosition;
            set => _nativeDynamics.BrakingControlPosition = value;
        }

        public SteeringControl SteeringControl
        {
            get => _nativeDynamics.SteeringControl;
            internal set => _nativeDynamics.SteeringControl = value;
        }

        public ClutchState ClutchControlState
        {
            get => _nativeClutch.Control.State;
        }

        public GearBoxRatio SelectedRatio
        {
            get => _nativeGearBox.GearBoxControl.SelectedRatio;
        }

        public GearBoxRatio TargetRatio
        {
            get => _nativeGearBox.GearBoxControl.TargetRatio;
        }

        public int FrameCount
        {
            get => _nativeDynamics.FrameCount;
            internal set => _nativeDynamics.FrameCount = value;
        }

        public float ElapsedTime
        {
            get => _nativeDynamics.ElapsedTime;
            internal set => _nativeDynamics.ElapsedTime = value;
        }

        #endregion Dynamics Properties

        public event Action<CollisionEvent> CollisionEventHandler
        {
            add
            {
                // Adds the collision ECS components only when the first subscriber arrives and a
                // default world exists, so later subscriptions do not touch the EntityManager.
                if (_collisionEventHandler == null && World.DefaultGameObjectInjectionWorld != null) //do not do  entityManager.HasComponent<CollisionEventBuffer>() checks every frame
                {
                    CollisionEventBuffer collisionEventBuilder = new()
                    {
                        CalculateDetails = 1
                    };
                    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    entityManager.AddComponentData(_entityECS, collisionEventBuilder);
                    entityManager.AddBuffer<StatefulCollisionEvent>(_entityECS);
                }

                // Removing the handler before adding it keeps each delegate subscribed at most
                // once, even if a caller subscribes the same method twice.
                _collisionEventHandler -= value;
                _collisionEventHandler += value;
            }
            remove
            {
                _collisionEventHandler -= value;

                // When the last subscriber leaves, the collision data component and its stateful
                // buffer are stripped from the entity.
                if (_collisionEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    entityManager.RemoveComponent<CollisionEventBuffer>(_entityECS);
                    entityManager.RemoveComponent<StatefulCollisionEvent>(_entityECS);
                }
            }
        }

        public event Action<AeroEventArgs> AeroEventHandler
        {
            add
            {
                // Uses the same pattern as the collision event: the AeroEventComponentData marker
                // is present on the entity only while at least one subscriber exists. The axle,
                // engine and gearbox events below follow the same pattern.
                if (_aeroEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.AddComponent<AeroEventComponentData>(_entityECS);
                }

                _aeroEventHandler -= value;
                _aeroEventHandler += value;
            }
            remove
            {
                _aeroEventHandler -= value;

                if (_aeroEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.RemoveComponent<AeroEventComponentData>(_entityECS);
                }
            }
        }

        public event Action<AxleEventArgs> AxleEventHandler
        {
            add
            {
                if (_axleEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.AddComponent<AxleEventComponentData>(_entityECS);
                }

                _axleEventHandler -= value;
                _axleEventHandler += value;
            }
            remove
            {
                _axleEventHandler -= value;

                if (_axleEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.RemoveComponent<AxleEventComponentData>(_entityECS);
                }
            }
        }

        public event Action<EngineEventArgs> EngineEventHandler
        {
            add
            {
                if (_engineEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.AddComponent<EngineEventComponentData>(_entityECS);
                }

                _engineEventHandler -= value;
                _engineEventHandler += value;
            }
            remove
            {
                _engineEventHandler -= value;

                if (_engineEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.RemoveComponent<EngineEventComponentData>(_entityECS);
                }
            }
        }

        public event Action<GearBoxEventArgs> GearBoxEventHandler
        {
            add
            {
                if (_gearBoxEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.AddComponent<GearBoxEventComponentData>(_entityECS);
                }

                _gearBoxEventHandler -= value;
                _gearBoxEventHandler += value;
            }
            remove
            {
                _gearBoxEventHandler -= value;

                if (_gearBoxEventHandler == null && World.DefaultGameObjectInjectionWorld != null)
                {
                    World.DefaultGameObjectInjectionWorld.EntityManager.RemoveComponent<GearBoxEventComponentData>(_entityECS);
                }
            }
        }

        public event Action ImportUpdateSystemEventHandler
        {
            add
            {
                // No ECS component backs this event. Its subscribers run at the start of
                // ImportUpdateSystemUpdateCallback, before the cached structs are queued for
                // import.
                _importUpdateSystemEventHandler -= value;
                _importUpdateSystemEventHandler += value;
            }
            remove
            {
                _importUpdateSystemEventHandler -= value;
            }
        }

        private void SetFlag(ulong bit, bool value)
        {
            // Changes only the cached struct. The flag reaches the entity when
            // ImportUpdateSystemUpdateCallback queues _nativeDynamics.
            _nativeDynamics.SetFlag(bit, value);
        }

        private bool GetFlag(ulong bit)
        {
            return _nativeDynamics.Flags.GetBit(bit);
        }

        public void SetDontApplyGraphicalSmoothing(bool value)
        {
            // Edits the entity component directly in the main world, bypassing the cached struct.
            // The next export update copies the entity's value back into _nativeDynamics.
            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            VehicleDynamicsComponentData dynamicsComponentData = entityManager.GetComponentData<VehicleDynamicsComponentData>(EntityECS);
            dynamicsComponentData.NativeVehicleDynamics.DontApplyGraphicalSmoothing = value;
            entityManager.SetComponentData(EntityECS, dynamicsComponentData);
        }

        public bool GetDontApplyDynamicsCopyTransform()
        {
            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            // Reports whether the DynamicsCopyTransformExcludeTag is on the entity; the tag's
            // presence alone is the setting.
            return entityManager.HasComponent<DynamicsCopyTransformExcludeTag>(EntityECS);
        }

        public void SetDontApplyDynamicsCopyTransform(bool value)
        {
            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            VehicleDynamicsComponentData dynamicsComponentData = entityManager.GetComponentData<VehicleDynamicsComponentData>(EntityECS);
            entityManager.SetComponentData(EntityECS, dynamicsComponentData);

            // Adding or removing the tag is what records the choice;
            // ApplyNativeDynamicsToTransform checks the tag with
            // GetDontApplyDynamicsCopyTransform.
            if (value)
            {
                entityManager.AddComponent<DynamicsCopyTransformExcludeTag>(EntityECS);
            }
            else
            {
                entityManager.RemoveComponent<DynamicsCopyTransformExcludeTag>(EntityECS);
            }
        }

        public virtual bool ApplyNativeDynamicsToTransform()
        {
            // If DynamicsCopyTransformExcludeTag is enabled then the dynamics system will take ownership of
            //  the transform, and it will be kept updated at the correct time
            if (GetDontApplyDynamicsCopyTransform() == false)
            {
                return false;
            }
            // Reached only when the exclude tag is present. The pose is read from the entity's
            // component at call time rather than from the cached struct, then written to the
            // GameObject transform.
            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            VehicleDynamicsComponentData dynamicsComponentData = entityManager.GetComponentData<VehicleDynamicsComponentData>(EntityECS);
            base.transform.position = dynamicsComponentData.NativeVehicleDynamics.Position;
            base.transform.rotation = dynamicsComponentData.NativeVehicleDynamics.Rotation;

            return true;
        }

        #region Unity functions

        protected void Start()
        {
            // Registers with the PauseManager so OnGamePaused and OnGameResumed reach
            // TryPauseSimulation. Destroy unregisters it.
            PauseManager.Instance.RegisterPausable(this);
        }

        internal void OnDestroy()
        {
            Destroy();
        }

        /// <summary>
        /// Unity's OnDestroy calls this, and subclasses may extend it. Each owned object is
        /// released and its field set to null behind a null check, so a second call skips those
        /// releases.
        /// </summary>
        public virtual void Destroy()
        {
            PauseManager.Instance.UnregisterPausable(this);
            State = DynamicsPhysicsState.Destroyed;

            if (_gearBoxRatios != null)
            {
                _gearBoxRatios.Destroy();
                _gearBoxRatios = null;
            }

            DynamicsSingleton.Instance.TryRemoveDynamics(this);
            if (CommonDOTSManager.HasInstance && CommonDOTSManager.Instance.GetMainWorld() != null)
            {
                EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
                if (EntityECS != Entity.Null)
                {
                    // Completes all scheduled jobs before destroying the entity, so no running job
                    // still reads or writes this entity's components.
                    entityManager.CompleteAllTrackedJobs();
                    entityManager.DestroyEntity(EntityECS);
                    _entityECS = Entity.Null;
                }
            }

            if (_velocityFilter != null)
            {
                _velocityFilter.Destroy();
                _velocityFilter = null;
            }

            if (_collider != null)
            {
                _collider.Destroy();
                _collider = null;
            }

            _transform = null;

            if (_dynamicSettings != null)
            {
                _dynamicSettings.Destroy();
                _dynamicSettings = null;
            }

            _inputController = null;

            if (_behaviourAnalyzer != null)
            {
                _behaviourAnalyzer.Destroy();
                _behaviourAnalyzer = null;
            }
        }

        public virtual void InstantiateComponents(bool isHero, DynamicsData dynamicsData, List<ContextData> contexts,
                                                  VehicleInputController inputController, bool isColliderSimplified,
                                                  bool hasCollision, bool collideWithVehicle, string[] damageablePartNames = null,
                                                  bool localBoundsInitialized = false, Bounds localBounds = default)
        {
            // Builds native curves on the caller's data before cloning it into a fresh
            // DynamicsData from CreateDynamicsData, so subclasses can supply a derived data type
            // that receives the clone.
            dynamicsData.CreateNativeCurves(false);
            _dynamicsData = CreateDynamicsData();
            _dynamicsData.Clone(dynamicsData);
            PreInstantiateComponents(_dynamicsData);
            _transform = transform;
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // The entity must exist before SetInputController runs, because refreshing the input
            // components fails with a logged error while _entityECS is Entity.Null.
            _entityECS = entityManager.CreateEntity();
            _collider = CreateCollider();
            // HasCollision is set before CreateEntityComponent, which reads it to decide whether
            // to add PhysicsVelocity and PhysicsMass.
            HasCollision = hasCollision;
            SetInputController(inputController);
            SimulationMode = DynamicsSimulationMode.Normal;
            // Seeds the cached pose from the GameObject; CreateEntityComponent later builds
            // LocalToWorld and LocalTransform from the same transform.
            Position = _transform.position;
            Rotation = _transform.rotation;

            // Gearbox ratios are built from the cloned gearbox data at the current ratio level,
            // and ApplyDynamicSettings later updates them.
            _gearBoxRatios = new GearBoxRatios(_dynamicsData.GearBoxData, _dynamicSettings.GearBoxRatioLevel);

            InitializeColliders(_dynamicsData, transform, isColliderSimplified, collideWithVehicle,
                                VehicleDynamicsManager.Instance.VehicleCollidesWithWall,
                                VehicleDynamicsManager.Instance.VehicleCollidesWithGround,
                                damageablePartNames, localBoundsInitialized, localBounds);
            _collisionInertiaScale = VehicleDynamicsManager.Instance.ColliderInertiaScale;

            // Copies _nativeDynamics into the new component and reads it back after Init. The
            // flags set just after this call change only the cached struct until the next import
            // queues it.
            CreateEntityComponent(_dynamicsData, SimulationMode, ControlMode.Input, _dynamicSettings, contexts);

            IsHero = isHero;
            IsInstantiated = true;

            DynamicsSingleton.Instance.TryAddDynamics(this);
        }

        #endregion unity functions

        #region dynamics management

        public void ExportUpdate()
        {
            if (IsInitialized == false) //vehicles added to the physics world after the initial physics update will not be synced by the export update this frame, because the sync buffer is fixed size
            {
                return;
            }

            DynamicsExportUpdateSystem dynamicsExportUpdateSystem = CommonDOTSManager.Instance.GetMainWorld()
                   .GetExistingSystemManaged<DynamicsExportUpdateSystem>();
            // Waits for the export system's jobs to finish before the callback reads buffered
            // component data; without this the buffers could still be in the middle of being
            // written.
            dynamicsExportUpdateSystem.FinalDependencies.Complete();
            ExportUpdateSystemUpdateCallback(dynamicsExportUpdateSystem);
        }

        protected virtual DynamicsData CreateDynamicsData()
        {
            return new DynamicsData();
        }

        protected virtual void CreateEntityComponent(DynamicsData dynamicsData, DynamicsSimulationMode simulationMode,
                                                     ControlMode controlMode, DynamicSettings currentDynamicSettings,
                                                     List<ContextData> contexts)
        {
            // Adds every component the dynamics systems expect. LocalToWorld comes from the
            // GameObject matrix, and LocalTransform uses scale 1 with the GameObject's world
            // position and rotation.
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            entityManager.AddComponentData(_entityECS, new LocalToWorld { Value = _transform.localToWorldMatrix });
            LocalTransform localTransform = new()
            {
                Position = _transform.position, Rotation = _transform.rotation, Scale = 1,
            };
            entityManager.AddComponentData(_entityECS, localTransform);

            VehicleDynamicsComponentData dynamicsComponentData = new()
            {
                NativeVehicleDynamics = _nativeDynamics,
            };
            dynamicsComponentData.Init(dynamicsData,
                                       currentDynamicSettings,
                                       _entityECS,
                                       LocalToWorld,
                                       simulationMode,
                                       controlMode,
                                       VehicleDynamicsManager.Instance.ActivationTime,
                                       VehicleDynamicsManager.Instance.DeactivationTime,
                                       VehicleDynamicsManager.Instance.ForbiddenDeactivation);
            // Init fills the struct inside the component, so the cached copy is refreshed from it
            // before the component is added. This keeps both copies starting from the same state.
            _nativeDynamics = dynamicsComponentData.NativeVehicleDynamics;
            entityManager.AddComponentData(_entityECS, dynamicsComponentData);
            entityManager.AddSharedComponentManaged(_entityECS, JobWorkerIndexComponent.CreateWithAutoIncrement());

            VehicleDynamicsInfosComponentData dynamicsInfosComponentData = new();
            dynamicsInfosComponentData.Init(_nativeDynamics);
            entityManager.AddComponentData(_entityECS, dynamicsInfosComponentData);

            // Only colliding vehicles get PhysicsVelocity and PhysicsMass. A vehicle created
            // without collision has neither component, so Unity Physics does not treat it as a
            // dynamic body.
            if (HasCollision)
            {
                entityManager.AddComponentData(_entityECS, new PhysicsVelocity());
                CreateOrUpdatePhysicMassComponent();
            }

            // Zero damping and a zero gravity factor stop Unity Physics from applying its own
            // damping and gravity to this body.
            entityManager.AddComponentData(_entityECS, new PhysicsDamping { Linear = 0, Angular = 0 });
            entityManager.AddComponentData(_entityECS, new PhysicsGravityFactor { Value = 0 });

            entityManager.AddComponentData(_entityECS, new ModifyNarrowphaseContacts());
            // Graphical smoothing is added here; SetTransformWithVelocity turns its ApplySmoothing
            // off after a teleport.
            entityManager.AddComponentData(_entityECS, new PhysicsGraphicalSmoothing());
            entityManager.AddSharedComponentManaged(EntityECS, new PhysicsWorldIndex());

            CollisionEventBuffer collisionEventBuilder = new()
            {
                CalculateDetails = 1
            };

            // The collision event buffer is present from creation regardless of subscribers, and
            // CalculateDetails = 1 requests detailed contact data.
            entityManager.AddComponentData(_entityECS, collisionEventBuilder);
            entityManager.AddComponentData(_entityECS, new ActivateTag());

            entityManager.AddBuffer<CollisionEvent>(_entityECS);
            entityManager.AddBuffer<StatefulCollisionEvent>(_entityECS);

            // Each context adds its own components to the entity, so the entity layout depends on
            // the contexts supplied to InstantiateComponents.
            foreach (ContextData context in contexts)
            {
                context.AddComponentData(entityManager, _entityECS);
            }
        }

        internal void CreateOrUpdatePhysicMassComponent()
        {
            // Mirrors the centre of mass into the collider copy, then builds PhysicsMass from the
            // unscaled inertia size, the scaled mass and the inertia scale. The component is set
            // when present and added otherwise.
            LocalColliderCenterOfMass = LocalCenterOfMass;
            PhysicsMass physicsMass = PhysicsHelper.CreateDynamicsPhysicMassComponent(InertiaTensorSize,
                                                                                      LocalCenterOfMass,
                                                                                      Mass * _collisionMassScale,
                                                                                      _collisionInertiaScale);

            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            if (entityManager.HasComponent<PhysicsMass>(_entityECS))
            {
                entityManager.SetComponentData(_entityECS, physicsMass);
            }
            else
            {
                entityManager.AddComponentData(_entityECS, physicsMass);
            }
        }

        protected virtual void InitializeColliders(DynamicsData dynamicsData, Transform parentRenderer,
                                                   bool isColliderSimplified, bool collideWithVehicle,
                                                   bool collideWithWall, bool collideWithGround, string[] damageablePartNames,
                                                   bool localBoundsInitialized, Bounds localBounds)
        {
            // The centre of mass is written straight to the struct rather than through
            // LocalCenterOfMass, so no PhysicsMass component is built before the entity components
            // exist.
            _nativeDynamics.LocalCenterOfMass = dynamicsData.ComputeLocalCenterOfMass();
            Quaternion bakRotation = transform.rotation;
            transform.rotation = Quaternion.identity;
            // The GameObject is rotated to identity while colliders are built, so their bounds are
            // measured on the vehicle's own axes; the saved rotation is restored afterwards.
            // IsInitialized is set before the collider runs.
            IsInitialized = true;

            if (_collider.TryInitialize(_entityECS, parentRenderer, isColliderSimplified,
                                    _dynamicsData.OffsetToRemoveOnEachSideInMeters, collideWithVehicle,
                                    collideWithWall, collideWithGround, localBoundsInitialized, localBounds) == false)
            {
                // If the first collider initialisation fails, a dummy renderer is created and the
                // collider is initialised again. The retry ignores any precomputed local bounds.
                IDrasarioLogger.Log<VehicleRuntimeTags.Dynamics>("Initialize Car with dummy renderer");
                InitializeDummyRenderer(dynamicsData);
                _collider.TryInitialize(_entityECS, parentRenderer, isColliderSimplified,
                                    _dynamicsData.OffsetToRemoveOnEachSideInMeters, collideWithVehicle,
                                    collideWithWall, collideWithGround, false, default);
            }

            transform.rotation = bakRotation;
        }

        internal virtual void ApplyDynamicSettings(DynamicSettings settings)
        {
            // Mass and inertia size are derived from their own level entries. Mass's setter
            // rebuilds PhysicsMass using the inertia size stored at that moment.
            Mass = _dynamicsData.ComputeMass(settings.MassLevel);
            InertiaTensorSize = _dynamicsData.ComputeInertiaTensorSize(settings.InertiaTensorSizeLevel);
            _nativeDynamics.ApplyDynamicSettings(settings, DynamicsData);
            _gearBoxRatios.ApplyDynamicSettings(settings);

            _nativeEngine.ApplyDynamicSettings(settings, _dynamicsData.EngineData);
            _nativeGearBox.ApplyDynamicSettings(settings, _dynamicsData.GearBoxData);

            // The red-line velocity table is filled last because it needs the engine red line
            // after the engine settings are applied, together with the average driven wheel
            // radius.
            _gearBoxRatios.UpdateLongitudinalVelocityAtRedLineArray(_nativeEngine.RedLineRpsWithScale,
                                                                    _dynamicsData.ComputeAverageDrivenWheelRadius());
            // Clearing the dirty flag stops UpdateCurDynamicSetting from reapplying the same
            // settings on the next export update.
            settings.ClearDirty();
        }

        public void SetSpecificLevelCoefficient(DynamicSettingsLevelType type, float levelCoefficient)
        {
            // Writes one level and applies it at once if that made the settings dirty; before
            // initialisation, TryApplyDynamicSettings only logs an error.
            _dynamicSettings[type] = levelCoefficient;
            UpdateCurDynamicSetting();
        }

        public float GetSpecificLevelCoefficient(DynamicSettingsLevelType type)
        {
            return _dynamicSettings[type];
        }

        public float GetSpecificLevelCoefficient(DynamicSettingsLevelType[] levelTypes)
        {
            return _dynamicSettings.GetLevel(levelTypes);
        }

        public void UpdateCurDynamicSetting()
        {
            if (!_dynamicSettings.IsDirty)
            {
                return;
            }

            TryApplyDynamicSettings();
        }

        private bool TryApplyDynamicSettings()
        {
            // Settings cannot be applied before InitializeColliders has set IsInitialized, because
            // the mass and gearbox values depend on the instantiated data and gearbox objects.
            if (IsInitialized == false)
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.Dynamics>("IsInitialized == false do not try to update DynamicsSettings");
                return false;
            }

            ApplyDynamicSettings(_dynamicSettings);

            return true;
        }

        internal virtual float ComputeAeroLoadInKg(float absVelocityInKmph)
        {
            return 0;
        }

        protected virtual void StartInternal()
        {
            // Resets every native part and the velocity filter, zeroes the time counters, and then
            // applies settings, so the restarted vehicle runs with the current levels.
            _nativeDynamics.Reset();
            _nativeEngine.Reset();
            _nativeClutch.Reset();
            _nativeGearBox.Reset();
            _velocityFilter.Clear(Vector3.zero);

            ElapsedTime = 0.0f;
            FrameCount = 0;

            TryApplyDynamicSettings();

            if (_behaviourAnalyzer != null)
            {
                _behaviourAnalyzer.Start();
            }

            // InitializeTransform only clears velocity; position and rotation are left as they
            // are.
            InitializeTransform();
        }

        public void StartDynamics()
        {
            StartInternal();
        }

        #endregion dynamics management

        #region pausable methods

        public bool TryPauseSimulation(bool isSimulationPaused)
        {
            // On pause, the cached pose is copied to the GameObject transform, so it shows the
            // last simulated pose while UpdateTransformComponent is skipped. Both branches return
            // true.
            if (isSimulationPaused)
            {
                IsSimulationPaused = true;
                _transform.position = Position;
                _transform.rotation = Rotation;
            }
            else
            {
                IsSimulationPaused = false;
            }

            return true;
        }

        public void OnGamePaused()
        {
            TryPauseSimulation(true);
        }

        public void OnGameResumed()
        {
            TryPauseSimulation(false);
        }

        #endregion pausable methods

        #region physics management

        public virtual void Deactivate()
        {
            // Removing ActivateTag is how the entity is switched off for the dynamics systems. The
            // collider is deactivated even when no world exists.
            if(GetDynamicsWorld(this) != null)
            {
                GetDynamicsWorld(this).EntityManager.RemoveComponent<ActivateTag>(_entityECS);
            }

            _collider.Deactivate();
        }

        public virtual void Activate()
        {
            if (GetDynamicsWorld(this) != null)
            {
                // Adds ActivateTag in the main world, which is the same world GetDynamicsWorld
                // returns.
                CommonDOTSManager.Instance.GetMainWorld().EntityManager.AddComponent<ActivateTag>(_entityECS);
            }

            _collider.Activate();
        }

        public float GetSignedMinDistance(Plane plane, float directionSign, out float signedFrontDistance)
        {
            return _collider.GetSignedMinDistance(plane, directionSign, out signedFrontDistance);
        }

        public Vector3 GetFarthestPosition(Vector3 direction)
        {
            return _collider.GetFarthestPosition(direction);
        }

        public void SetControlMode(ControlMode controlMode)
        {
            // Does nothing when the mode is unchanged. Entering Network mode switches to the
            // replicated collision mass scale and adds the client component and buffers; leaving
            // Network mode restores scale 1 and removes them.
            if (ControlMode != controlMode)
            {
                ControlMode controlModeBackup = ControlMode;
                ControlMode = controlMode;

                if (CommonDOTSManager.Instance != null && CommonDOTSManager.Instance.GetMainWorld() is { } world)
                {
                    if (controlMode == ControlMode.Network)
                    {
                        CollisionMassScale = VehicleDynamicsManager.Instance.ReplicatedDynamicsCollisionMassScale;
                        DynamicsClientPlayerComponentData dynamicsClientData = new()
                        {
                        };
                        dynamicsClientData.Init();
                        world.EntityManager.AddComponentData(_entityECS, dynamicsClientData);
                        world.EntityManager.AddBuffer<DynamicsClientPlayerMotionTime>(_entityECS);
                        world.EntityManager.AddBuffer<DynamicsClientPlayerDebugBufferData>(_entityECS);
                    }
                    else
                    {
                        if (controlModeBackup == ControlMode.Network)
                        {
                            CollisionMassScale = 1;
                            world.EntityManager.RemoveComponent<DynamicsClientPlayerMotionTime>(_entityECS);
                            world.EntityManager.RemoveComponent<DynamicsClientPlayerComponentData>(_entityECS);
                            world.EntityManager.RemoveComponent<DynamicsClientPlayerDebugBufferData>(_entityECS);
                            world.EntityManager.RemoveComponent<DynamicsClientPlayerDebugBufferData>(_entityECS);
                        }
                    }
                }
            }
        }

        internal float GetMaxDampingImpulse(Vector3 axis)
        {
            // Returns the impulse size that would cancel the velocity along the axis. For example,
            // a mass of 1200 with velocity·axis = -5 gives 6000; the axis is not normalised.
            return Mathf.Abs(Mass * Velocity.DotProduct(axis));
        }

        internal float GetMaxLocalDampingImpulse(Common.Axis localAxis)
        {
            Vector3 localVelocity = GetLocalVelocity();
            // Uses the local-frame velocity component, so Axis.Z gives the impulse that would stop
            // the current forward or backward speed.
            return Mathf.Abs(Mass * localVelocity[(int)localAxis]);
        }

        internal float GetMaxLocalDampingImpulse(Vector3 localAxis)
        {
            return GetMaxDampingImpulse(GetVector(localAxis));
        }

        internal float GetMaxLocalAngularDampingImpulse(Common.Axis localAxis)
        {
            Vector3 localAngularVelocity = GetLocalAngularVelocity();
            // The angular version multiplies the diagonal inertia entry by the local angular
            // velocity on the same axis, for example 800 × 0.5 = 400.
            return Mathf.Abs(InertiaTensor[(int)localAxis] * localAngularVelocity[(int)localAxis]);
        }

        internal float GetMaxLocalAngularDampingImpulse(Vector3 localAxis)
        {
            Vector3 localAngularVelocity = GetLocalAngularVelocity();
            // Projects both the diagonal inertia and the angular velocity onto the axis before
            // multiplying; this equals the per-axis version when the axis is a unit basis vector.
            return Mathf.Abs(InertiaTensor.DotProduct(localAxis) * localAngularVelocity.DotProduct(localAxis));
        }

        /// <summary>
        /// External impulse applied to this rigid body. To be used in the call backs only. Velocity offset come
        /// from the torque.
        /// </summary>
        /// <param name="impulse"></param>
        public Vector3 GetVelocityOffset(Vector3 impulse)
        {
            // Linear velocity change from an impulse. For example, an InvMass of 0.001 and a
            // 500-unit impulse give a 0.5 m/s change.
            return InvMass * impulse;
        }

        public Vector3 GetVelocityOffsetAtPosition(Vector3 impulse, Vector3 velocityOffsetAnchor,
                                                   Vector3 angularVelocityOffset)
        {
            // Adds the rotational part, the angular velocity change crossed with the anchor, to
            // the linear change, giving the velocity change at that point.
            return GetVelocityOffset(impulse) + angularVelocityOffset.CrossProduct(velocityOffsetAnchor);
        }

        public Vector3 GetAngularVelocityOffset(Vector3 angularImpulse)
        {
            // The inverse inertia is diagonal in the body frame, so the angular impulse is
            // converted to local axes, scaled per axis, and converted back to world axes.
            Vector3 localAngularImpulse = GetLocalVector(angularImpulse);
            localAngularImpulse.x *= InvInertiaTensor.x;
            localAngularImpulse.y *= InvInertiaTensor.y;
            localAngularImpulse.z *= InvInertiaTensor.z;
            return GetVector(localAngularImpulse);
        }

        /// <summary>
        /// Local angular impulse directly applied to this rigid body. To be used in the call backs only.
        /// </summary>
        public Vector3 GetLocalAngularVelocityOffset(Vector3 localAngularImpulse)
        {
            localAngularImpulse.x *= InvInertiaTensor.x;
            localAngularImpulse.y *= InvInertiaTensor.y;
            localAngularImpulse.z *= InvInertiaTensor.z;
            return GetVector(localAngularImpulse);
        }

        public void GetVelocityOffset(Vector3 impulseIn, Vector3 angularImpulseIn, ref Vector3 velocityOffsetOut,
                                      ref Vector3 angularVelocityOffsetOut)
        {
            velocityOffsetOut = GetVelocityOffset(impulseIn);
            angularVelocityOffsetOut = GetAngularVelocityOffset(angularImpulseIn);
        }

        public void GetVelocityOffset(Vector3 impulseAnchorIn, Vector3 impulseIn, Vector3 velocityOffsetAnchorIn,
                                      ref Vector3 velocityOffsetOut, ref Vector3 angularVelocityOffsetOut)
        {
            // An impulse applied at an offset anchor also produces the angular impulse anchor ×
            // impulse. That angular change feeds into the velocity change at the second anchor.
            Vector3 angularImpulse = impulseAnchorIn.CrossProduct(impulseIn);
            angularVelocityOffsetOut = GetAngularVelocityOffset(angularImpulse);
            velocityOffsetOut =
                    GetVelocityOffsetAtPosition(impulseIn, velocityOffsetAnchorIn, angularVelocityOffsetOut);
        }

        public void GetVelocityOffset(Vector3 impulseAnchorIn, Vector3 impulseIn, Vector3 angularImpulseIn,
                                      Vector3 velocityOffsetAnchorIn, ref Vector3 velocityOffsetOut,
                                      ref Vector3 angularVelocityOffsetOut)
        {
            // Same as the previous overload, with an extra pure angular impulse added before the
            // inertia scaling.
            Vector3 angularImpulse = angularImpulseIn + impulseAnchorIn.CrossProduct(impulseIn);
            angularVelocityOffsetOut = GetAngularVelocityOffset(angularImpulse);
            velocityOffsetOut =
                    GetVelocityOffsetAtPosition(impulseIn, velocityOffsetAnchorIn, angularVelocityOffsetOut);
        }

        public void GetVelocityOffset(Vector3 impulseAnchorIn, Vector3 impulseIn, Vector3 angularImpulseIn,
                                      Vector3 velocityOffsetAnchorIn, ref Vector3 velocityOffsetOut)
        {
            Vector3 angularImpulse = angularImpulseIn + impulseAnchorIn.CrossProduct(impulseIn);
            Vector3 angularVelocityOffset = GetAngularVelocityOffset(angularImpulse);
            velocityOffsetOut = GetVelocityOffsetAtPosition(impulseIn, velocityOffsetAnchorIn, angularVelocityOffset);
        }

        /// <summary>
        /// Velocity of the body at a given point.
        /// </summary>
        public Vector3 GetVelocityAtAnchor(Vector3 anchor)
        {
            // Rigid-body point velocity, linear velocity plus angular velocity × anchor, where the
            // anchor is measured from the centre of mass in world axes.
            return Velocity + AngularVelocity.CrossProduct(anchor);
        }

        /// <summary>
        /// Velocity of the body at a given point. Point must be in the same world as the body. In that point we introduce pivot translation
        /// impact on the body's position.
        /// </summary>
        /// <param name="position"> World point where we calculate velocity</param>
        /// <returns>The velocity in given point.</returns>
        public Vector3 GetVelocityAtCollisionPosition(float3 position)
        {
            // Subtracts the collider's centre of mass from the given position to form the anchor,
            // then uses the same point-velocity formula.
            float3 anchor = position - LocalColliderCenterOfMass;
            return GetVelocityAtAnchor(anchor);
        }

        /// <summary>
        /// Velocity of the body at a given point given in the local frame of the body.
        /// </summary>
        public Vector3 GetVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            return GetVelocityAtAnchor(GetVector(localAnchor));
        }

        /// <summary>
        /// Get the dynamic's velocity on local axis.
        /// </summary>
        public Vector3 GetLocalVelocity()
        {
            return GetLocalVector(Velocity);
        }

        /// <summary>
        /// Get the dynamic's angular velocity on local axis.
        /// </summary>
        public Vector3 GetLocalAngularVelocity()
        {
            return GetLocalVector(AngularVelocity);
        }

        /// <summary>
        /// Set the dynamic's velocity on local axis.
        /// </summary>
        public void SetLocalVelocity(Vector3 localVelocity)
        {
            Velocity = GetVector(localVelocity);
        }

        /// <summary>
        /// Set the dynamic's angular velocity on local axis.
        /// </summary>
        public void SetLocalAngularVelocity(Vector3 localAngularVelocity)
        {
            AngularVelocity = GetVector(localAngularVelocity);
        }

        /// <summary>
        /// Add dynamic's velocity on local axis.
        /// </summary>
        public void AddLocalVelocity(Vector3 localVelocity)
        {
            Velocity += GetVector(localVelocity);
        }

        /// <summary>
        /// Add dynamic's angular velocity on local axis.
        /// </summary>
        public void AddLocalAngularVelocity(Vector3 localAngularVelocity)
        {
            AngularVelocity += GetVector(localAngularVelocity);
        }

        /// <summary>
        /// Get the dynamic's velocity on local axis.
        /// </summary>
        public float GetLocalVelocity(Common.Axis localAxis)
        {
            return GetLocalVelocity()[(int)localAxis];
        }

        /// <summary>
        /// Get the dynamic's angular velocity on local axis.
        /// </summary>
        public float GetLocalAngularVelocity(Common.Axis localAxis)
        {
            return GetLocalAngularVelocity()[(int)localAxis];
        }

        /// <summary>
        /// Set the dynamic's velocity on local axis.
        /// </summary>
        public void SetLocalVelocity(Common.Axis localAxis, float localAxisVelocity)
        {
            // Only one component changes: the velocity is read in local axes, one axis is
            // overwritten, and the result is converted back. The other two local components are
            // kept.
            Vector3 localVelocity = GetLocalVelocity();
            localVelocity[(int)localAxis] = localAxisVelocity;
            SetLocalVelocity(localVelocity);
        }

        /// <summary>
        /// Set the dynamic's angular velocity on local axis.
        /// </summary>
        public void SetLocalAngularVelocity(Common.Axis localAxis, float localAxisAngularVelocity)
        {
            Vector3 localAngularVelocity = GetLocalAngularVelocity();
            localAngularVelocity[(int)localAxis] = localAxisAngularVelocity;
            SetLocalAngularVelocity(localAngularVelocity);
        }

        /// <summary>
        /// Velocity of the body at a given point given in the local frame of the body.
        /// </summary>
        public Vector3 GetLocalVelocityAtAnchor(Vector3 anchor)
        {
            Vector3 velocity = GetVelocityAtAnchor(anchor);
            return GetLocalVector(velocity);
        }

        /// <summary>
        /// Velocity of the body at a given point given in the local frame of the body.
        /// </summary>
        public Vector3 GetLocalVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            Vector3 velocity = GetVelocityAtLocalAnchor(localAnchor);
            return GetLocalVector(velocity);
        }

        /// <summary>
        /// Check if the current velocity is slower than a minimum.
        /// </summary>
        public bool IsSlowerThan(float velocityThreshold)
        {
            // Compares squared speeds to avoid a square root. For example, a threshold of 2
            // compares |v|² with 4. Because the threshold is squared, a negative threshold behaves
            // like its absolute value.
            return Velocity.DotProduct(Velocity) <= velocityThreshold.Square();
        }

        /// <summary>
        /// Check if the current velocity is <b>Strictly</b> slower than a minimum.
        /// </summary>
        public bool IsStrictlySlowerThan(float velocityThreshold)
        {
            return Velocity.DotProduct(Velocity) < velocityThreshold.Square();
        }

        /// <summary>
        /// Check if the current velocity is faster than a minimum.
        /// </summary>
        public bool IsFasterThan(float velocityThreshold)
        {
            return Velocity.DotProduct(Velocity) >= velocityThreshold.Square();
        }

        /// <summary>
        /// Check if the current velocity is <b>Strictly</b> faster than a minimum.
        /// </summary>
        public bool IsStrictlyFasterThan(float velocityThreshold)
        {
            return Velocity.DotProduct(Velocity) > velocityThreshold.Square();
        }

        /// <summary>
        /// Check if the current velocity is slower than a minimum.
        /// </summary>
        public bool IsSlowerThan(float velocityThreshold, Common.Axis localAxis)
        {
            // The per-axis checks compare the signed local component, so backward motion counts as
            // slower than any non-negative threshold.
            return GetLocalVelocity(localAxis) <= velocityThreshold;
        }

        /// <summary>
        /// Check if the current velocity is <b>Strictly</b> slower than a minimum.
        /// </summary>
        public bool IsStrictlySlowerThan(float velocityThreshold, Common.Axis localAxis)
        {
            return GetLocalVelocity(localAxis) < velocityThreshold;
        }

        /// <summary>
        /// Check if the current velocity is faster than a minimum.
        /// </summary>
        public bool IsFasterThan(float velocityThreshold, Common.Axis localAxis)
        {
            return GetLocalVelocity(localAxis) >= velocityThreshold;
        }

        /// <summary>
        /// Check if the current velocity is <b>Strictly</b> faster than a minimum.
        /// </summary>
        public bool IsStrictlyFasterThan(float velocityThreshold, Common.Axis localAxis)
        {
            return GetLocalVelocity(localAxis) > velocityThreshold;
        }

        /// <summary>
        /// Check if the current longitudinal velocity is faster than a minimum.
        /// </summary>
        public bool IsMovingForward(float velocityThreshold)
        {
            return IsFasterThan(velocityThreshold, Common.Axis.Z);
        }

        /// <summary>
        /// Check if the current longitudinal velocity is <b>Strictly</b> faster than a minimum.
        /// </summary>
        public bool IsStrictlyMovingForward(float velocityThreshold)
        {
            return IsStrictlyFasterThan(velocityThreshold, Common.Axis.Z);
        }

        /// <summary>
        /// Check if the current longitudinal velocity is slower than a minimum.
        /// </summary>
        public bool IsMovingBack(float velocityThreshold)
        {
            // With a threshold of 0, this is true both when stopped and when reversing, since it
            // uses a less-or-equal comparison on local Z.
            return IsSlowerThan(velocityThreshold, Common.Axis.Z);
        }

        /// <summary>
        /// Check if the current longitudinal velocity is <b>Strictly</b> slower than a minimum.
        /// </summary>
        public bool IsStrictlyMovingBack(float velocityThreshold)
        {
            return IsStrictlySlowerThan(velocityThreshold, Common.Axis.Z);
        }

        /// <summary>
        /// Get the dynamic's oriented global vector by the given local axis.
        /// </summary>
        public Vector3 GetAxis(Common.Axis localAxis)
        {
            switch (localAxis)
            {
                case Common.Axis.X:
                    return RightVector;
                case Common.Axis.Y:
                    return UpVector;
                case Common.Axis.Z:
                    return ForwardVector;
            }

            // Any axis value other than X, Y or Z yields the zero vector.
            return Vector3.zero;
        }

        internal void SetPosition(Vector3 position)
        {
            // Stores the pose and then calls the virtual hook, so subclasses can move dependent
            // parts such as wheels.
            Position = position;
            UpdatePosition();
        }

        internal void SetRotation(Quaternion rotation)
        {
            Rotation = rotation;
            UpdateRotation();
        }

        internal virtual void UpdatePosition()
        {
        }

        internal virtual void UpdateRotation()
        {
        }

        private void InitializeTransform()
        {
            ClearVelocity();
        }

        internal virtual void InitializeLongitudinalVelocity(int simulationIterationCount, float longitudinalVelocity)
        {
            LongitudinalVelocity = longitudinalVelocity;
        }

        internal void UpdateTransformComponent()
        {
            if (IsSimulationPaused == false)
            {
                EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                LocalToWorld dynamicLocalToWorld = entityManager.GetComponentData<LocalToWorld>(_entityECS);
                transform.position = dynamicLocalToWorld.Position;
                transform.rotation = dynamicLocalToWorld.Rotation;
            }
        }

        private Vector3 GetPositionFromFrontPosition(Vector3 frontCollision)
        {
            // Moves back by half the collider length along the forward axis. For example, with
            // extents.z of 2.25, a front contact point becomes a centre position 2.25 m behind it.
            frontCollision -= GetAxis(Common.Axis.Z) * _collider.LocalBounds.extents.z;
            return frontCollision;
        }

        public void SetTransformWithVelocity(Vector3 position, Quaternion rotation, bool initializeTransform,
                                             bool frontPosition = false, float initialLongitudinalVelocity = 0.0f)
        {
            // Rotation is assigned before the front-to-centre offset is computed along GetAxis(Z);
            // the GameObject is then moved to the pose the entity currently holds.
            Rotation = rotation;

            Vector3 dynamicPosition = position;
            if (frontPosition)
            {
                dynamicPosition = GetPositionFromFrontPosition(position);
            }

            Position = dynamicPosition;
            UpdateTransformComponent();

            if (initializeTransform)
            {
                InitializeTransform();
            }

            _initialLongitudinalVelocity = initialLongitudinalVelocity;
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            if (entityManager.HasComponent<PhysicsGraphicalSmoothing>(_entityECS))
            {
                PhysicsGraphicalSmoothing graphicalSmoothing = entityManager.GetComponentData<PhysicsGraphicalSmoothing>(_entityECS);
                // Turning ApplySmoothing off stops graphical smoothing from interpolating between
                // the old and new poses after the jump.
                graphicalSmoothing.ApplySmoothing = 0;
                entityManager.SetComponentData(_entityECS, graphicalSmoothing);
            }
        }

        public void SetTransformWithVelocity(Transform transform, bool initializeTransform, bool frontPosition = false,
                                             float initialLongitudinalVelocity = 0.0f)
        {
            SetTransformWithVelocity(transform.position, transform.rotation, initializeTransform, frontPosition,
                                     initialLongitudinalVelocity);
        }

        /// <summary>
        /// Re-initialize car position and velocity and allow controls
        /// </summary>
        public void BackOnTrack(LiteMotion motion)
        {
            // set the correct position/rotation/velocity for the new spawn point
            SetTransformWithVelocity(motion.Position, motion.Rotation, true, false, _initialLongitudinalVelocity);
            // The initial longitudinal velocity is reused for the reset, then the actual
            // longitudinal velocity is overwritten with the one stored in the motion.
            LongitudinalVelocity = motion.LongitudinalVelocity;
        }

        public bool TryBackOnTrack(float initialLongitudinalVelocity)
        {
            return false;
        }

        internal void UpdatePhysXTransform()
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // Writes the cached pose to both LocalTransform and LocalToWorld, so the entity
            // matches _nativeDynamics without waiting for a transform system.
            LocalTransform localTransform = default(LocalTransform);
            localTransform.Position = Position;
            localTransform.Rotation = Rotation;
            entityManager.SetComponentData(EntityECS, localTransform);

            LocalToWorld entityLocalToWorld = default(LocalToWorld);
            entityLocalToWorld.Value = LocalToWorld;
            entityManager.SetComponentData(EntityECS, entityLocalToWorld);
        }

        #endregion physics management

        #region matrix calculation helpers

        /// <summary>
        /// Transforms position from world space to local space. Takes into account scale.
        /// </summary>
        public Vector3 GetLocalPoint(Vector3 point)
        {
            // Removes the matrix translation and multiplies by the transposed 3×3 block. For a
            // pure rotation this is the inverse transform to local space.
            Matrix4x4 localToWorld = LocalToWorld;
            point.x -= localToWorld.m03;
            point.y -= localToWorld.m13;
            point.z -= localToWorld.m23;

            Vector3 result;
            result.x = localToWorld.m00 * point.x + localToWorld.m10 * point.y + localToWorld.m20 * point.z;
            result.y = localToWorld.m01 * point.x + localToWorld.m11 * point.y + localToWorld.m21 * point.z;
            result.z = localToWorld.m02 * point.x + localToWorld.m12 * point.y + localToWorld.m22 * point.z;

            return result;
        }

        public Vector3 GetLocalVector(Vector3 vector)
        {
            Matrix4x4 localToWorld = LocalToWorld;
            Vector3 result;
            // Each component is a dot product with one matrix column, that is, the transposed
            // rotation with no translation, so directions convert without position offsets.
            result.x = localToWorld.m00 * vector.x + localToWorld.m10 * vector.y + localToWorld.m20 * vector.z;
            result.y = localToWorld.m01 * vector.x + localToWorld.m11 * vector.y + localToWorld.m21 * vector.z;
            result.z = localToWorld.m02 * vector.x + localToWorld.m12 * vector.y + localToWorld.m22 * vector.z;
            return result;
        }

        public float GetLocalVectorX(Vector3 vector)
        {
            Matrix4x4 localToWorld = LocalToWorld;
            // Single-axis variants give the same value as one component of GetLocalVector without
            // computing the other two.
            return localToWorld.m00 * vector.x + localToWorld.m10 * vector.y + localToWorld.m20 * vector.z;
        }

        public float GetLocalVectorY(Vector3 vector)
        {
            Matrix4x4 localToWorld = LocalToWorld;
            return localToWorld.m01 * vector.x + localToWorld.m11 * vector.y + localToWorld.m21 * vector.z;
        }

        public float GetLocalVectorZ(Vector3 vector)
        {
            Matrix4x4 localToWorld = LocalToWorld;
            return localToWorld.m02 * vector.x + localToWorld.m12 * vector.y + localToWorld.m22 * vector.z;
        }

        /// <summary>
        /// Transforms position from local space to world space.
        /// </summary>
        public Vector3 GetPoint(Vector3 localVector)
        {
            Matrix4x4 localToWorld = LocalToWorld;
            Vector3 point;
            // Forward transform: the 3×3 block times the local point, plus the translation column
            // m03, m13, m23.
            point.x =
                    localToWorld.m00 * localVector.x + localToWorld.m01 * localVector.y +
                    localToWorld.m02 * localVector.z + localToWorld.m03;
            point.y =
                    localToWorld.m10 * localVector.x + localToWorld.m11 * localVector.y +
                    localToWorld.m12 * localVector.z + localToWorld.m13;
            point.z =
                    localToWorld.m20 * localVector.x + localToWorld.m21 * localVector.y +
                    localToWorld.m22 * localVector.z + localToWorld.m23;
            return point;
        }

        public Vector3 GetVector(Vector3 localVector)
        {
            Matrix4x4 localToWorld = LocalToWorld;
            Vector3 result;
            // Same as GetPoint without the translation, so it converts local directions such as
            // velocities and anchors into world axes.
            result.x = localToWorld.m00 * localVector.x + localToWorld.m01 * localVector.y + localToWorld.m02 *
                localVector.z;
            result.y = localToWorld.m10 * localVector.x + localToWorld.m11 * localVector.y + localToWorld.m12 *
                localVector.z;
            result.z = localToWorld.m20 * localVector.x + localToWorld.m21 * localVector.y + localToWorld.m22 *
                localVector.z;
            return result;
        }

        public float GetRollAngle()
        {
            // Measures the angle between world up and the body's up about the forward axis.
            // SetRollAngle treats the result as radians.
            Vector3Extensions.TryGetAngle(Vector3.up, UpVector, ForwardVector, out float rollAngle);
            return rollAngle;
        }

        internal void SetRollAngle(float rollAngle)
        {
            // The difference between the target and current roll is converted to degrees and
            // applied about the world-space forward axis. For example, 0.3 minus 0.1 radians
            // rotates about 11.5 degrees.
            float rollAngleInDeg = (rollAngle - GetRollAngle()) * Constants.RadToDeg;
            Rotation = Quaternion.AngleAxis(rollAngleInDeg, ForwardVector) * Rotation;
        }

        public void AddMotionLocked(object preventer)
        {
            // The physics state is set to Deactivated only when the first lock arrives; further
            // locks only add to the preventer set.
            bool wasMotionLocked = IsMotionLocked;
            _motionLockedPreventer.Add(preventer);
            IsMotionLocked = true;
            if (wasMotionLocked == false)
            {
                State = DynamicsPhysicsState.Deactivated;
            }
        }

        public void RemoveMotionLocked(object preventer)
        {
            bool wasMotionLocked = IsMotionLocked;
            _motionLockedPreventer.Remove(preventer);
            // The flag clears only when the last lock holder leaves. The physics state is not
            // restored here.
            if (wasMotionLocked && ((IPreventer<object>)_motionLockedPreventer).IsEmpty())
            {
                IsMotionLocked = false;
            }
        }

        #endregion matrix calculation helpers

        #region native management

        internal virtual void ClearVelocity()
        {
            _nativeDynamics.ClearVelocity();
        }

        public bool IsCounterSteering()
        {
            // Unity's Mathf.Sign returns 1 for zero. For example, a yaw velocity of 0.4 with a
            // steering position of -0.2 counts as counter-steering, and so does zero yaw with any
            // negative steering position.
            return IsActive && IsMovingForward(0) && Mathf.Sign(YawVelocity) != Mathf.Sign(SteeringControl.Position);
        }

        internal void SetMotion(Motion motion)
        {
            // The motion is applied first, then each native part recomputes its derived state. The
            // engine gets the dynamics struct by reference so it can read and update the new
            // values.
            ApplyMotion(motion);
            PostApplyMotion();
        }

        protected virtual void ApplyMotion(Motion motion)
        {
            motion.ApplyNativeToDynamics(this);
        }

        public virtual void PostApplyMotion()
        {
            _nativeDynamics.PostSetMotion();
            _nativeEngine.PostSetMotion(ref _nativeDynamics);
            _nativeGearBox.PostSetMotion();
            _nativeClutch.PostSetMotion();
        }

        public void SaveLiteMotion(ref LiteMotion motion)
        {
            motion.FillFromNativeDynamics(this);
        }

        internal void SetLiteMotion(LiteMotion motion, float deltaTime)
        {
            motion.ApplyNativeToDynamics(this);
            PostSetLiteMotion(deltaTime);
        }

        internal void SetLiteMotion(LiteMotion motion)
        {
            // Without an explicit delta, the fixed physics step is passed to PostSetLiteMotion.
            SetLiteMotion(motion, CommonDOTSManager.Instance.FixedDeltaTime);
        }

        protected virtual void PostSetLiteMotion(float deltaTime)
        {
        }

        #endregion native management

        #region virtual function

        #region physic time

        public virtual float GetCurveMaxVelocity(float absCurvatureRadius, bool useSteeringControlAngle = false)
        {
            return 0;
        }

        public virtual float GetCurveMinAbsCurvatureRadius(float curveMaxVelocity)
        {
            return 0;
        }

        public virtual float GetCurveMaxVelocity(float absCurvatureRadius, float steeringControlAngle)
        {
            return 0;
        }

        public float GetSlopeMaxVelocity(float slopeRadius)
        {
            if (slopeRadius > 0)
            {
                // Any positive radius leaves the limit at MaxVelocity; only zero or negative radii
                // are limited.
                return MaxVelocity;
            }

            float absVelocityInKmph = Mathf.Abs(LongitudinalVelocity * Constants.MpsToKmph);
            float aeroLoad = ComputeAeroLoadInKg(absVelocityInKmph);
            // Computes the square root of (1 + aero load / mass) × gravity.y × radius. For
            // example, with gravity.y of -9.81, a radius of -50 and no aero load, the limit is
            // about 22.1 m/s; a 300 kg load on a 1200 kg car raises it to about 24.8 m/s.
            float radiusVelocity = Mathf.Sqrt((1.0f + aeroLoad * InvMass) * UnityEngine.Physics.gravity.y * slopeRadius);
            float slopeMaxVelocity = Mathf.Min(MaxVelocity, radiusVelocity);
            return slopeMaxVelocity;
        }

        #endregion physic time

        #region player control

        #region inputs

        public void SetInputController(VehicleInputController inputController)
        {
            // A null controller is replaced by EmptyInputController.Instance, so InputController
            // is never left null by this method.
            VehicleInputController previousInputController = _inputController;
            if (inputController != null)
            {
                _inputController = inputController;
            }
            else
            {
                _inputController = EmptyInputController.Instance;
            }

            UpdateInputControllerComponents(_inputController, previousInputController);
        }

        public void SetAdditionInputController(VehicleInputController additionalInputController)
        {
            if (InputController is IInputControllerMixer mixer)
            {
                // The mixer's components are refreshed every time, because the additional
                // controller changes without changing the mixer's type.
                mixer.AdditionalInputController = additionalInputController;
                UpdateInputControllersComponents(mixer);
            }
            else
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.Dynamics>("The input controller is not mixer, so it can't have an additional input controller.");
            }
        }

        private void UpdateInputControllerComponents(VehicleInputController inputController, VehicleInputController previousInputController)
        {
            Type previousType = previousInputController?.GetType();
            Type currentType = inputController?.GetType();
            // Entity components are refreshed only when the controller's runtime type changes;
            // swapping between two instances of the same class keeps the existing components.
            if (previousType == currentType) return;
            UpdateInputControllersComponents(inputController);
        }

        private void UpdateInputControllersComponents(VehicleInputController inputController)
        {
            World dynamicsWorld = GetDynamicsWorld(this);
            if (dynamicsWorld != null)
            {
                if (_entityECS != Entity.Null)
                {
                    EntityManager entityManager = dynamicsWorld.EntityManager;

                    // The controller adds or updates its own components on this entity; without a
                    // world or a live entity, an error is logged and nothing changes.
                    inputController.RefreshComponents(entityManager, _entityECS);
                }
                else
                {
                    IDrasarioLogger.LogError<VehicleRuntimeTags.Dynamics>("No valid dynamics entity.");
                }
            }
            else
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.Dynamics>("No dynamics World yet");
            }
        }

        #endregion inputs

        #region steering control functions

        public virtual Vector3 GetSteeringControlOrigin()
        {
            return Position;
        }

        public virtual float GetSteeringControlPositionFromDirection(Vector3 directionCommand)
        {
            return 0;
        }

        public virtual float GetSteeringControlPositionFromTarget(Vector3 positionCommand)
        {
            return 0;
        }

        /// <summary>
        /// Framesteer control curvature able to mimic response from kinematic model with an angular bias.
        /// </summary>
        /// <returns>The curvature radius.</returns>
        public virtual float GetCurvatureRadiusFromSteeringAngle(float steeringAngle)
        {
            return 0;
        }

        public virtual float GetSteeringAngleFromCurvatureRadius(float curvatureRadius)
        {
            return 0;
        }

        internal float GetSteeringControlPositionFromCurvatureRadius(float curvatureRadius)
        {
            // Converts the radius to an angle with the virtual mapping, then to a control position
            // with SteeringControl. With the base mapping returning 0, this yields the position
            // for a zero angle.
            float steeringAngle = GetSteeringAngleFromCurvatureRadius(curvatureRadius);
            return SteeringControl.GetPositionFromAngle(steeringAngle);
        }

        #endregion steering control functions

        #endregion player control

        #region control theory functions

        public float GetImpulseToVelocityCoefficient(Vector3 impulseAnchor, Vector3 impulseVector, Vector3 velocityOffsetAnchor,
                                                     Vector3 velocityOffsetVector)
        {
            Vector3 velocityOffsetDirection = default;
            Vector3 angularVelocityOffsetDirection = default;
            // Computes the velocity change at one point per unit of impulse at another. For
            // example, with both anchors at the centre, a 1000 kg mass and unit Z vectors, the
            // result is 0.001.
            GetVelocityOffset(impulseAnchor, impulseVector, velocityOffsetAnchor,
                              ref velocityOffsetDirection, ref angularVelocityOffsetDirection);
            return velocityOffsetDirection.DotProduct(velocityOffsetVector);
        }

        #endregion control theory functions

        #region gear box

        public void UpdateGearBoxRatio()
        {
            // Rebuilds the ratios at the current level and writes them straight into the entity's
            // car component; this assumes the entity carries CarDynamicsComponentData.
            _gearBoxRatios.CreateGearBoxRatiosFromData(_dynamicsData.GearBoxData, _dynamicSettings.GearBoxRatioLevel);

            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            CarDynamicsComponentData carDynamicsComponentData = entityManager.GetComponentData<CarDynamicsComponentData>(EntityECS);
            carDynamicsComponentData.NativeCarDynamics.NativeGearBox.ApplyCopyData(_dynamicsData.GearBoxData, _gearBoxRatios, _dynamicSettings);
            entityManager.SetComponentData(EntityECS, carDynamicsComponentData);
        }

        #endregion gear box

        #region suspension debug IDynamics

        public virtual int GetWheelJointBrokenCount()
        {
            return 0;
        }

        #endregion suspension debug IDynamics

        #endregion virtual function

        #region systems

        private void HandleSpeedHackDetectionEvent()
        {
        }

        internal virtual void ImportUpdateSystemUpdateCallback(DynamicsImportUpdateSystem dynamicsImportUpdateSystem)
        {
            // Subscribers run before the cached structs are queued, so any changes they make to
            // _nativeDynamics are part of this import.
            _importUpdateSystemEventHandler?.Invoke();

            dynamicsImportUpdateSystem.AddNativeDynamics(EntityECS, in _nativeDynamics);
            dynamicsImportUpdateSystem.AddNativeDynamicsInfos(EntityECS, in _nativeDynamicsInfos);
        }

        /// <summary>
        /// Runs after the export system's dependencies have completed. The velocity filter samples
        /// the outgoing velocity, and pending dynamic settings are applied last, on the state just
        /// read back, so the next import sends them.
        /// </summary>
        protected virtual void ExportUpdateSystemUpdateCallback(DynamicsExportUpdateSystem dynamicsExportUpdateSystem)
        {
            // The filter samples Velocity from the cached struct before it is replaced by the
            // buffered copy below.
            _velocityFilter.AddValue(Velocity);

            dynamicsExportUpdateSystem.GetBufferedDynamicsComponentData(EntityECS,
                                                                        out VehicleDynamicsComponentData
                                                                                bufferedDynamicsComponentData);
            _nativeDynamics = bufferedDynamicsComponentData.NativeVehicleDynamics;

            dynamicsExportUpdateSystem.GetBufferedDynamicsInfosComponentData(EntityECS,
                                                                             out VehicleDynamicsInfosComponentData
                                                                                     bufferedDynamicsInfosComponentData);
            _nativeDynamicsInfos = bufferedDynamicsInfosComponentData.NativeVehicleDynamicsInfos;
            // Pending levels are applied after the readback, so they modify the fresh state
            // instead of being overwritten by it.
            UpdateCurDynamicSetting();
        }

        internal void SendCollisionEvent(CollisionEvent collisionEventArgs)
        {
            // Does nothing when there are no subscribers; the other Send methods behave the same
            // way.
            _collisionEventHandler?.Invoke(collisionEventArgs);
        }

        internal void SendAeroEvent(AeroEventArgs aeroEventArgs)
        {
            _aeroEventHandler?.Invoke(aeroEventArgs);
        }

        internal void SendGearBoxEvent(GearBoxEventArgs gearBoxEventArgs)
        {
            _gearBoxEventHandler?.Invoke(gearBoxEventArgs);
        }

        internal void SendEngineEvent(EngineEventArgs engineEventArgs)
        {
            _engineEventHandler?.Invoke(engineEventArgs);
        }

        #endregion systems
    }
}
