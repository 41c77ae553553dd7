/*
 * Holds one vehicle's rigid-body state and moves it by impulses: transform and inverse, mass and
 * inverse, a diagonal inverse inertia, and world-space linear and angular velocity. It also
 * carries braking and steering controls, speed flags packed in a 64-bit bit array, and an
 * activation/deactivation state machine. Init resets fields and calls ApplyData, which derives
 * mass, inertia, weight and speed limit from DynamicsData and DynamicSettings. Each frame
 * PreUpdate advances time, PreSimulate refreshes speed flags, PostSimulate adds gravity as an
 * impulse, and LateUpdate syncs the transform. All local/world conversions read _localToWorld or
 * _worldToLocal, so the two must change together.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeVehicleDynamics
	{
		private const int NB_MAX_IMPULSES = 20;
		/// <summary>
		/// Squared threshold shared by the linear NotMoving test and the angular
		/// IsRotatingVerySlowly test in UpdateMovingFlags: 0.01 means 0.1 m/s or 0.1 rad/s.
		/// </summary>
		private const float MIN_MOVING_SPEED_SQUARE = 0.01f;
		internal const float MAX_VERY_SLOW_SPEED = 1.0f;
		internal const float MAX_VERY_SLOW_SPEED_SQUARE = MAX_VERY_SLOW_SPEED * MAX_VERY_SLOW_SPEED;
		private const float MAX_VERY_SLOW_ROTATION_SPEED_SQUARE = 0.01f;
		/// <summary>
		/// Squared limit for IsMovingSlowly, so 4.0 means 2 m/s.
		/// </summary>
		internal const float MAX_SLOW_SPEED_SQUARE = 4.0f;
		/// <summary>
		/// Default seconds UpdateState waits in Deactivation before reaching Deactivated.
		/// </summary>
		private const float DEACTIVATION_TIME = 2.0f;
		/// <summary>
		/// Zero means UpdateState promotes Activation to Activated in the same call it entered
		/// Activation, because the timer has already gained deltaTime.
		/// </summary>
		private const float ACTIVATION_TIME = 0.0f;
        #region Members
        private ControlMode _controlMode;
        private DynamicsSimulationMode _dynamicsSimulationMode;

        /// <summary>
        /// From dynamics view point, it's faster to compute simulation with integer rather than float or double.
        /// </summary>
        private int _frameCount;
        /// <summary>
        /// Final ElapsedTime in sec.
        /// We can't use uint32 on this time due to the dependency to unity time api
        /// </summary>
        private float _elapsedTime;
        /// <summary>
        /// Bits indexed by DynamicsFlag values. UpdateMovingFlags rewrites the four speed bits, and
        /// other bits are written through SetFlag, Flags or FlagsData.
        /// </summary>
        private BitArray64 _flags;

        /// <summary>
        /// Column 0 to 2 are the Right, Up and Forward axes and column 3 is the position; every
        /// assignment in this struct also recomputes _worldToLocal.
        /// </summary>
        private float4x4 _localToWorld;

        /// <summary>
        /// Computed with math.fastinverse, which is only correct for a rotation-plus-translation
        /// matrix without scale.
        /// </summary>
        private float4x4 _worldToLocal;

        /// <summary>
        /// Reciprocal of _mass, recomputed in ApplyData and the Mass setter; a zero mass gives an
        /// infinite value.
        /// </summary>
        private float _invMass;

		private float _mass;

		/// <summary>
		/// Force vector mass * gravity * (1 + _extraGravityCoefficient). PostSimulate turns it into
		/// an impulse by multiplying it by deltaTime.
		/// </summary>
		private float3 _weight;

        /// <summary>
        /// Box dimensions fed to ComputeInvInertiaTensor.
        /// </summary>
        private float3 _inertiaTensorSize;

        /// <summary>
        /// Diagonal inverse inertia expressed in local axes, which is why angular impulses are
        /// rotated to local space before scaling.
        /// </summary>
        private float3 _invInertiaTensor;

        /// <summary>
        /// World-space linear velocity; local components are obtained by rotating it through
        /// _worldToLocal.
        /// </summary>
        private float3 _velocity;

        private float3 _angularVelocity;

        /// <summary>
        /// Fraction of an angular impulse about Right that AddAngularImpulse removes. The current
        /// pitch and roll values start as copies of these defaults in ApplyData.
        /// </summary>
        private float _defaultAntiPitchCoefficient;
        private float _defaultAntiRollCoefficient;

        private float _currentAntiPitchCoefficient;
        private float _currentAntiRollCoefficient;

		private float _engineTorque;
		private float _defaultGearboxEfficiency;

		private BrakingControl _brakingControl;

		private SteeringControl _steeringControl;

        private float   _extraLongitudinalFriction;
        private float   _extraLateralFriction;
        /// <summary>
        /// Blend weight that AddAngularImpulse uses to move the default anti-roll coefficient
        /// toward 1. Init and Reset set it to 1.
        /// </summary>
        private float _skiingCoefficient;
        /// <summary>
        /// Last gravity impulse added by PostSimulate.
        /// </summary>
        private float3 _weightImpulse;

        private Entity _entityECS;
        /// <summary>
        /// Index into the PhysicsWorld body array, refreshed on every PreUpdate, and -1 when there
        /// is no entity or after Reset.
        /// </summary>
        private int _rigidBodyIndex;

        /// <summary>
        /// Extra fraction of gravity. The weight is scaled by (1 + value), so 0.5 gives 1.5 times
        /// normal weight.
        /// </summary>
        private float _extraGravityCoefficient;
        /// <summary>
        /// Kept in [0, 1] by the PenaltyRatio setter and multiplied by _maxPenaltyCoefficient.
        /// </summary>
        private float _penaltyRatio;

        private DynamicsPhysicsState _physicsState;

        /// <summary>
        /// Seconds spent in the current PhysicsState. Any real state change through the property
        /// resets it to 0.
        /// </summary>
        private float _stateTimer;
        private float3 _localCenterOfMass;

        private float3 _localCenterOfPressure;

        private float3 _localColliderCenterOfMass;

        private NativeCurve _resistantTorqueCoefficientAgainstAbsSlipRatioCurve;

        private NativeCurve _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve;

        /// <summary>
        /// Speed limit in m/s, converted in ApplyData from the km/h value.
        /// </summary>
        private float _maxVelocity;
        private float _maxPenaltyCoefficient;
        private float _groundClearance;
        private float _groundClearanceDefault;

   
        /// <summary>
        /// Seconds UpdateState waits in Activation and in Deactivation. Init sets them to the
        /// constants above unless the longer overload overrides them.
        /// </summary>
        public float ActivationTime;
		public float DeactivationTime;
		/// <summary>
		/// Blocks only the at-rest route into Deactivation; motion lock and falling far from the
		/// ground still deactivate.
		/// </summary>
		public bool ForbiddenDeactivation;
        /// <summary>
        /// [40;1]
        /// Lateral behavior ratio. Neutral = 1. Push = 0. Snatched = 40.0f; 
        /// </summary>
        public float ExtraDampingCoefficient;
        public float ExtraAccelerationCoefficient;
        public float WallDampingRatio;
        /// <summary>
        /// [0.0f;(MaxImpactAngle - MinImpactAngle)/2.0f.
        /// If the wall impact level is near from the center impact angle it increases its value till this max, else it remains 0. 
        /// </summary>
        public float WallImpactRatio;

        /// <summary>
        /// Multiplies _defaultGearboxEfficiency in GearboxEfficiency; Init sets it to 1.
        /// </summary>
        public float GearboxEfficiencyRatio;
        public float GearboxUnefficiencyTimer;

        public bool ShouldWeForceEngineLimited;
        #endregion

        #region Properties
        public ControlMode ControlMode { 
            get => _controlMode;
            set => _controlMode = value; }

        /// <summary>
        /// Replaces Dyn Structure IndividualVariables _simulationMode
        /// </summary>
        public DynamicsSimulationMode DynamicsSimulationMode
        {
            get => _dynamicsSimulationMode;
            set => _dynamicsSimulationMode = value;
        }


        /// <summary>
        /// Replaces Dyn Structure IndividualVariables _FrameCounter
        /// </summary>
        public int FrameCount {
            get => _frameCount;
            internal set => _frameCount = value;
        }

        public float ElapsedTime
        {
            get => _elapsedTime;
            internal set => _elapsedTime = value;
        }

		public ulong FlagsData
		{
			get => _flags.Data;
			internal set => _flags.Data = value;
		}

		public BitArray64 Flags
		{
			get => _flags;
			internal set => _flags = value;
		}

        public Entity EntityECS => _entityECS;
        internal int RigidBodyIndex => _rigidBodyIndex;

        #endregion

        /// Datas for Framework Dynamics

        /// <summary>
        /// Front is start/finish line
        /// Up is ground
        /// Right hand rule
        /// </summary>

        #region Position and orientation

        /// <summary>
        /// Transform to Right handed, All axes are normalized  
        /// If you want to move, apply by SetWorldPosition() and SetWorldRotation()
        /// </summary>
		public float4x4 LocalToWorld => _localToWorld;

        /// <summary>
        /// Transform to Left handed. 
        /// If you want to move, apply by SetWorldPosition() and SetWorldRotation(quaternion)
        /// </summary>
		public float4x4 WorldToLocal => _worldToLocal;


        /// <summary>
        /// Local X axis. 
        /// </summary>
		public float3 Right => _localToWorld.c0.xyz;

        /// <summary>
        /// Local Y axis.
        /// </summary>
        public float3 Up => _localToWorld.c1.xyz;

        /// <summary>
        /// Local Z axis.
        /// </summary>
        public float3 Forward => _localToWorld.c2.xyz;

        /// <summary>
        /// World space position.
        /// </summary>
		public float3 Position
		{
			get => _localToWorld.c3.xyz;
			// Rebuilds the matrix from the current rotation and the new position through
			// SetLocalToWorld, so the inverse matrix stays in sync.
			set =>  SetLocalToWorld(new float4x4(Rotation, value));
        }

        /// <summary>
        /// World space rotation.
        /// </summary>
        public quaternion Rotation
		{
			// Extracts the rotation from the upper 3x3 of the matrix; the setter keeps the current
			// position.
			get => new quaternion(_localToWorld);
            set => SetLocalToWorld(new float4x4(value, Position));
        }

        #endregion

        #region Steering

        public SteeringControl SteeringControl
        {
            get => _steeringControl;
            internal set => _steeringControl = value;
        }

        /// <summary>
        ///  [-1.0f;1.0f]
        /// </summary>
        public float SteeringControlPosition
        {
            set => _steeringControl.Position = value;
        }

        /// <summary>
        /// Rad angle [-max angle;max angle]
        /// </summary>
        public float SteeringControlAngle
        {
            set => _steeringControl.Angle = value;
        }

        /// <summary>
        /// Rad angular speed
        /// </summary>
        public float SteeringControlVelocity
        {
            set => _steeringControl.Velocity = value;
        }

        /// <summary>
        /// Position input provided by driver
        /// </summary>
        public float SteeringInputPosition => _steeringControl.PositionCommand;

        #endregion

        #region Friction
        /// <summary>
        /// Extra longitudinal friction in normalized value ex: ice = -0.9
        /// </summary>
        public float ExtraLongitudinalFriction { get => _extraLongitudinalFriction; set => _extraLongitudinalFriction = value; }

        /// <summary>
        /// Extra lateral friction in normalized value ex: ice = -0.9
        /// </summary>
        public float ExtraLateralFriction { get => _extraLateralFriction; set => _extraLateralFriction = value; }

        #endregion

        #region Velocity

        /// <summary>
        /// Forward velocity, meter/seconds 
        /// </summary>
        public float LongitudinalVelocity
        {
            // The getter reads the local Z component of the world velocity. The setter replaces
            // only that component and keeps the local X and Y components.
            get => GetLocalVelocity(Axis.Z);
			internal set => SetLocalVelocity(Axis.Z, value);
        }

        public float YawVelocity => GetLocalAngularVelocity(Axis.Y);

        #endregion

        #region Inertia

        public float InvMass => _invMass;

		/// <summary>
		/// Setting mass also recomputes the inverse mass, the inverse inertia (which scales with
		/// mass) and the weight, keeping all derived values consistent.
		/// </summary>
		internal float Mass
		{
			set
			{
				_mass = value;
				_invMass = 1.0f / _mass;
				_invInertiaTensor = ComputeInvInertiaTensor(_mass, _inertiaTensorSize);
				UpdateWeight();
			}
			get => _mass;
		}

		internal float3 Weight => _weight;

        public float3 InertiaTensorSize
        {
            get => _inertiaTensorSize;
            // Only the inverse inertia is recomputed; mass and weight are untouched.
            set
            {
                _inertiaTensorSize = value;
                _invInertiaTensor = ComputeInvInertiaTensor(_mass, _inertiaTensorSize);
            }
        }

        /// <summary>
        /// Inertia tensor in kgm2
        /// </summary>
        public float3 InertiaTensor => 1.0f / _invInertiaTensor;

        /// <summary>
        /// Inverse of InertiaTensor in kg/(m2)
        /// </summary>
        public float3 InvInertiaTensor => _invInertiaTensor;

        /// <summary>
        /// Velocity meter/seconds
        /// </summary>
        public float3 Velocity
        {
            get => _velocity; 
            set
            {
                _velocity = value;
            }
        }

        /// <summary>
        /// Angular velocity in radianse/seconds
        /// </summary>
        public float3 AngularVelocity 
        { 
            get => _angularVelocity; 
            set
            {
                _angularVelocity = value;
            }
        }

        #endregion

        #region Slip Angle
        /// <summary>
        /// The slip angle is the angle between the real angle and the computed angle after simulation.
        /// The slip angle is the worst to speed-up the physics simulation. Try to not use it.
        /// </summary>
        public float SlipAngle
        {
            // Uses the absolute longitudinal speed, so reversing does not push the angle toward
            // ±pi. For local velocity (1, 0, -1) the result is atan2(1, 1) = 0.785 rad, and its
            // sign follows the lateral component.
            get
            {
                float3 localVelocity = GetLocalVelocity();
                return math.atan2(localVelocity.x, UnityEngine.Mathf.Abs(localVelocity.z));
            }
        }
        public float SlipAngleInDeg => SlipAngle * Drasario.Common.Constants.RadToDeg;

        #endregion Slip Angle

        #region Powertrain

        /// <summary>
        /// Mean torque on wheels in Nm
        /// </summary>
        internal float EngineTorque { get => _engineTorque; set => _engineTorque = value; }

		internal float DefaultGearboxEfficiency => _defaultGearboxEfficiency;

		/// <summary>
		/// Example: a default efficiency of 0.9 with ratio 0.5 gives 0.45.
		/// </summary>
		internal float GearboxEfficiency => (_defaultGearboxEfficiency * GearboxEfficiencyRatio);


		#endregion

		#region BrakingControl

		internal BrakingControl BrakingControl
        {
            get => _brakingControl;
            set => _brakingControl = value;
        }

        /// <summary>
        /// [0.0f;1.0f]
        /// Can be set by player or IA.
        /// </summary>
        internal float BrakingControlPedalPosition
        {
          set => _brakingControl.PedalPosition = value;
        }

		internal float BrakingControlPosition
		{
			get => _brakingControl.Position;
			set => _brakingControl.Position = value;
		}

        /// <summary>
        /// [0.0f;1.0f]
        /// Can be set by player or IA    
        /// </summary>
        internal float BrakingControlHandBrakePedalPosition
        {
            set => _brakingControl.HandBrakePedalPosition = value;
        }

        #endregion

        #region States

        /// <summary>
        /// True in every state other than Deactivated, including the Deactivation countdown.
        /// </summary>
        public bool IsActive => _physicsState != DynamicsPhysicsState.Deactivated;

		public bool IsRotatingVerySlowly
		{
			// The private setters of the speed bits are called only from UpdateMovingFlags, so
			// these values are as fresh as its last run.
			get => _flags.GetBit((ulong)DynamicsFlag.RotatingVerySlowly);
			private set => _flags.SetBit((ulong)DynamicsFlag.RotatingVerySlowly, value);
		}

		public bool NotMoving
		{
			get => _flags.GetBit((ulong)DynamicsFlag.NotMoving);
			private set => _flags.SetBit((ulong)DynamicsFlag.NotMoving, value);
		}

        public bool IsMovingVerySlowly
        {
			get => _flags.GetBit((ulong)DynamicsFlag.MovingVerySlowly);
			private set => _flags.SetBit((ulong)DynamicsFlag.MovingVerySlowly, value);
        }

        public bool IsMovingSlowly
        {
			get => _flags.GetBit((ulong)DynamicsFlag.MovingSlowly);
			private set => _flags.SetBit((ulong)DynamicsFlag.MovingSlowly, value);
        }

        public bool IsMotionLocked
        {
            get => _flags.GetBit((ulong)DynamicsFlag.MotionLocked);
            internal set => _flags.SetBit((ulong)DynamicsFlag.MotionLocked, value);
        }

		public bool IsSimulationPaused
		{
			get => _flags.GetBit((ulong)DynamicsFlag.SimulationPaused);
			private set => _flags.SetBit((ulong)DynamicsFlag.SimulationPaused, value);
		}

		public bool DontApplyGraphicalSmoothing
		{
			get => _flags.GetBit((ulong)DynamicsFlag.DontApplyGraphicalSmoothing);
			set => _flags.SetBit((ulong)DynamicsFlag.DontApplyGraphicalSmoothing, value);
		}

		public bool HasCollision
		{
			get => _flags.GetBit((ulong)DynamicsFlag.HasCollision);
			internal set => _flags.SetBit((ulong)DynamicsFlag.HasCollision, value);
		}


		/// <summary>
		/// Read-only here; the Hero bit can only be set through SetFlag, Flags or FlagsData.
		/// </summary>
		public bool IsHero => _flags.GetBit((ulong)DynamicsFlag.Hero);
        #endregion

        /// <summary>
        /// Lateral velocity
        /// </summary>
        public float LateralVelocity => GetLocalVelocity(Axis.X);

        internal NativeCurve ResistantTorqueCoefficientAgainstAbsSlipRatioCurve => _resistantTorqueCoefficientAgainstAbsSlipRatioCurve;

        internal NativeCurve ResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve => _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve;
        internal float SkiingCoefficient
        {
            get => _skiingCoefficient;
            set => _skiingCoefficient = value;
        }

        #region Physical
        /// <summary>
        /// Local position of the center of mass of the _solver. 
        /// </summary>
        public float3 LocalCenterOfMass
		{
			get => _localCenterOfMass;
			set => _localCenterOfMass = value;
		}

        /// <summary>
        /// Local position of the center of mass of the collider. 
        /// </summary>
        internal float3 LocalColliderCenterOfMass
		{
			get => _localColliderCenterOfMass;
			set => _localColliderCenterOfMass = value;
		}

        /// <summary>
        /// Local position of the point where all aero forces are applied. 
        /// </summary>
        internal float3 LocalCenterOfPressure => _localCenterOfPressure;


        public float MaxVelocity { 
            get => _maxVelocity;
            set => _maxVelocity = value;
        }


        internal DynamicsPhysicsState PhysicsState
		{
			get => _physicsState;
			// Acts only when the value actually changes, so setting the current state does not
			// restart the timer. Entering Deactivated zeroes both velocities, and every change
			// restarts _stateTimer so timed transitions count from the switch.
			set
			{
				if (_physicsState != value)
				{
					_physicsState = value;
					if (_physicsState == DynamicsPhysicsState.Deactivated)
					{
						ClearVelocity();
					}
					_stateTimer = 0.0f;
                }
			}
		}

        internal float TractionControlRatio
        {
            get => _brakingControl.TractionControlRatio;
            set => _brakingControl.TractionControlRatio = value;
        }

        internal float PenaltyRatio
        {
            get => _penaltyRatio;
            // Out-of-range values are clamped, so 1.5 is stored as 1 and -0.2 as 0.
            set => _penaltyRatio = math.clamp(value, 0.0f, 1.0f);
        }

        /// <summary>
        /// Example: ratio 0.5 with a max coefficient of 2 gives 1.
        /// </summary>
        internal float PenaltyCoefficient => _penaltyRatio* _maxPenaltyCoefficient;

        /// <summary>
        /// wheels antiroll and antipitch
        /// extra gravity coefficient is used when suspension deformation is near the maximum
        /// </summary>
        public float ExtraGravityCoefficient => _extraGravityCoefficient;

        public float DefaultAntiPitchCoefficient => _defaultAntiPitchCoefficient;
        public float DefaultAntiRollCoefficient => _defaultAntiRollCoefficient;

        public float CurrentAntiPitchCoefficient 
        { 
            get => _currentAntiPitchCoefficient;
            set => _currentAntiPitchCoefficient = value;
        }
        public float CurrentAntiRollCoefficient
        {
            get => _currentAntiRollCoefficient;
            set => _currentAntiRollCoefficient = value;
        }

        internal float GroundClearance
        {
            get => _groundClearance;
            set => _groundClearance = value;
        }

        internal float GroundClearanceDefault
        {
            get => _groundClearanceDefault;
            set => _groundClearanceDefault = value;
        }
		#endregion

		#region initialization
		internal void Init(DynamicsData dynamicsData,DynamicSettings dynamicSettings, Entity entity, float4x4 localToWorld)
        {
           // Resets runtime state before deriving physical values. ApplyData later reads
           // _extraGravityCoefficient for the weight, so that field is zeroed before the call.
           _elapsedTime = 0.0f;
            _localToWorld = localToWorld;
            // The inverse is taken right after the matrix is set so that local conversions made
            // during init see matching transforms.
            _worldToLocal = math.fastinverse(_localToWorld);
            _localColliderCenterOfMass = float3.zero;
            _velocity = float3.zero;
            _angularVelocity = float3.zero;
            _engineTorque = 0.0f;
			_brakingControl.Init();
			_steeringControl.Init();
            _extraLongitudinalFriction = 0.0f;
            _extraLateralFriction = 0.0f;
            _skiingCoefficient = 1.0f;
            _extraGravityCoefficient = 0.0f;

            _weightImpulse = float3.zero;

            // Starts in Activation. With the default ActivationTime of 0, the first UpdateState
            // call moves it to Activated unless its rules send it to Deactivation first.
            _physicsState = DynamicsPhysicsState.Activation;
            _stateTimer = 0.0f;

            _entityECS = entity;
            // Stays -1 until PreUpdate looks the entity up in the physics world.
            _rigidBodyIndex = -1;
            _penaltyRatio = 0.0f;

            ActivationTime = ACTIVATION_TIME;
			DeactivationTime = DEACTIVATION_TIME;
            ForbiddenDeactivation = false;

			WallDampingRatio = 1.0f;
            WallImpactRatio = 1.0f;
            GearboxEfficiencyRatio = 1.0f;
            GearboxUnefficiencyTimer = 0.0f;

            ShouldWeForceEngineLimited = false;

            // Runs before ApplyData, which fetches the two resistant-torque curves from the same
            // dynamicsData.
            dynamicsData.CreateNativeCurves();

            ApplyData(dynamicsData, dynamicSettings);
        }

        internal void Init(DynamicsData dynamicsData, DynamicSettings dynamicSettings, Entity entity, float4x4 localToWorld, float activationTime, float deactivationTime, bool forbiddenDeactivation)
        {
            // Runs the full Init first, then overwrites the three timing fields that Init set to
            // defaults.
            Init(dynamicsData,dynamicSettings, entity, localToWorld);
            ActivationTime = activationTime;
            DeactivationTime = deactivationTime;
            ForbiddenDeactivation = forbiddenDeactivation;
        }

        internal void ApplyData(DynamicsData dynamicsData, DynamicSettings dynamicsSettings)
        {
            // Mass is computed before the inverse inertia and the weight, because both derive from
            // it.
            _localCenterOfMass = dynamicsData.ComputeLocalCenterOfMass();
            _localCenterOfPressure = dynamicsData.ComputeLocalCenterOfPressure();
            _mass = dynamicsData.ComputeMass(dynamicsSettings.MassLevel);
            _invMass = 1.0f / _mass;
            _inertiaTensorSize = dynamicsData.ComputeInertiaTensorSize(dynamicsSettings.InertiaTensorSizeLevel);
            _invInertiaTensor = ComputeInvInertiaTensor(_mass, _inertiaTensorSize);
            _weight = ComputeWeight();

            _defaultAntiPitchCoefficient = dynamicsData.AntiPitchCoefficient;
            _currentAntiPitchCoefficient = _defaultAntiPitchCoefficient;
            _defaultAntiRollCoefficient = dynamicsData.AntiRollCoefficient;
            _currentAntiRollCoefficient = _defaultAntiRollCoefficient;

            // The km/h result is scaled by Constants.KmphToMps so _maxVelocity is in m/s, the unit
            // ApplyMaxVelocityLimitation compares against.
            _maxVelocity = dynamicsData.ComputeMaxVelocityInKmph(dynamicsSettings.Level) * Constants.KmphToMps;

            _maxPenaltyCoefficient = dynamicsData.MaxPenaltyCoefficient;

            _resistantTorqueCoefficientAgainstAbsSlipRatioCurve = dynamicsData.GetResistantTorqueCoefficientAgainstAbsSlipRatioCurve();
            _resistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve = dynamicsData.GetResistantTorqueCoefficientAgainstAbsSlipAngleInDegCurve();

            // Control data is forwarded to the braking and steering controls, which keep their own
            // state.
            _brakingControl.ApplyData(dynamicsData.BrakingControlData);
            _steeringControl.ApplyData(dynamicsData.SteeringControlData);

            // Gearbox efficiency is set last, through the same method that callers use to re-apply
            // settings alone.
            ApplyDynamicSettings(dynamicsSettings, dynamicsData);
        }

        public void ApplyInputControllerData(in NativeInputControllers inputControllerData)
        {
            // Copies both braking inputs into the braking control; steering takes
            // PositionWithReversed from the input.
            _brakingControl.SetControlFromInput(inputControllerData.Braking.PedalPosition, inputControllerData.Braking.HandbrakePosition);
            _steeringControl.SetControlFromInput(inputControllerData.Steering.PositionWithReversed);
        }

        public void ApplyDynamicSettings(DynamicSettings settings, DynamicsData dynamicsData)
        {
            _defaultGearboxEfficiency = dynamicsData.GearBoxData.ParamsDataContainer.ComputeEfficiency(settings.GearBoxEfficiencyLevel);
        }
        #endregion

        #region Update

        /// <summary>
        /// This method is automatically called by the system NativeVehicleDynamicsSystem
        /// </summary>
        /// <param name="deltaTime"></param>
        /// <param name="physicsWorld"></param>
        internal void PreUpdate(float deltaTime, PhysicsWorld physicsWorld)
		{
			// The index is looked up on every call rather than cached, because a Unity Physics
			// world is rebuilt each step and body indices can change.
			if (_entityECS != Entity.Null)
			{
				_rigidBodyIndex = physicsWorld.GetRigidBodyIndex(_entityECS);
			}
			else
			{
				_rigidBodyIndex = -1;
			}

			// Time and frame count advance only outside Record mode and while not paused.
			if(CanUdpateTimeElapsed())
			{
                _elapsedTime += deltaTime;
                _frameCount++;
            }
        }

        internal void UpdateControl(float deltaTime)
		{
			// Both controls receive the current forward speed, read from the local Z velocity.
			_brakingControl.Update(deltaTime, LongitudinalVelocity);
			_steeringControl.Update(deltaTime, LongitudinalVelocity);
		}

		/// <summary>
		/// called On phisics framework update, after dynamics systems and before physics system
		/// </summary>
		/// <param name="deltaTime"></param>
		internal void PreSimulate(float deltaTime, PhysicsWorld physicsWorld)
		{
			// Refreshes the speed flags from the velocities as they stand before the physics step.
			UpdateMovingFlags();
        }


        internal void Simulate(float deltaTime)
        {
		}


        /// <summary>
        /// called On phisics framework update, after physics systems and before LateUpdate
        /// </summary>
        /// <param name="deltaTime"></param>
        internal void PostSimulate(float deltaTime)
        {
            // With default gravity (0, -9.81, 0), extra gravity 0 and deltaTime 0.02, the weight
            // impulse divided by mass in AddImpulse lowers the Y velocity by 0.196 m/s.
            _weightImpulse = _weight * deltaTime;
            AddImpulse(_weightImpulse);
		}

        /// <summary>
        /// called On Lateupdate
        /// </summary>
        /// <param name="deltaTime"></param>
        internal void LateUpdate(ref NativeVehicleDynamicsInfos dynamicsInfos, float deltaTime, in LocalTransform localTransform, float3 physicsLinearVelocity, float3 physicsAngularVelocity)
        {
			// When in contact, the physics result wins: transform and both velocities are copied
			// from the physics body.
			if(HasCollision)
			{
                _localToWorld = new float4x4(localTransform.Rotation, localTransform.Position);
                _worldToLocal = math.fastinverse(_localToWorld);
                Velocity = physicsLinearVelocity;
                AngularVelocity = physicsAngularVelocity;
            }
			else
			{
				// Without collision, the pose is integrated from this struct's own velocities. For
				// example, position (0, 0, 0) with velocity (10, 0, 0) and deltaTime 0.02 moves to
				// (0.2, 0, 0), and the orientation is advanced by the angular velocity over the
				// same time.
				float3 preSolvePosition = Position + Velocity * deltaTime;
                quaternion preSolveOrientation = Rotation.Rotate(AngularVelocity, deltaTime);
                _localToWorld = new float4x4(preSolveOrientation, preSolvePosition);
                _worldToLocal = math.fastinverse(_localToWorld);
            }
			// Runs after the transform update so the infos read the new pose.
			dynamicsInfos.Update(deltaTime, this);
        }
        #endregion

        #region ControlMode
        public bool CanUpdateCarDynamics()
        {
            // Returns false in Record or Network mode or while paused. The three checks below
            // block only Record mode and pause, so Network vehicles still update ground, rigid
            // body and time.
            if(ControlMode != ControlMode.Record && ControlMode != ControlMode.Network
                && !IsSimulationPaused
               )
            {
                return true;
            }
            return false;
        }

        internal bool CanUdpateGround()
        {
            if(ControlMode != ControlMode.Record && !IsSimulationPaused)
            {
                return true;
            }
            return false;
        }

        internal bool CanApplyCarDynamicsToRigidBody()
        {
            if (ControlMode != ControlMode.Record && !IsSimulationPaused)
            {
                return true;
            }
            return false;
        }

        internal bool CanUdpateTimeElapsed()
        {
            if (ControlMode != ControlMode.Record && !IsSimulationPaused)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Inertia
        internal float3 ComputeWeight()
        {
            // Example: mass 1000 with extra gravity 0.5 and default gravity gives 1000 * -9.81 *
            // 1.5 = -14715 on Y.
            return _mass * UnityEngine.Physics.gravity * (1.0f + _extraGravityCoefficient);
        }

        #endregion

        internal void SetFlag(ulong bit, bool value)
        {
            _flags.SetBit(bit, value);
        }

        #region ToLocal
        public float3 GetAxis(Axis localAxis)
        {
            // Returns the matching matrix column; any Axis value other than X, Y or Z yields the
            // zero vector.
            switch (localAxis)
            {
                case Axis.X:
                    return Right;
                case Axis.Y:
                    return Up;
                case Axis.Z:
                    return Forward;
            }
            return new float3();
        }

        public float3 GetLocalVelocity()
        {
            return GetLocalVector(Velocity);
        }

        public float GetLocalVelocity(Axis localAxis)
        {
            // The Axis value is cast to int and used as the component index, so X, Y and Z must
            // map to 0, 1 and 2.
            return GetLocalVelocity()[(int)localAxis];
        }


        internal void SetLocalVelocity(UnityEngine.Vector3 localVelocity)
        {
            Velocity = GetVector(localVelocity);
        }

        internal void SetLocalVelocity(Axis localAxis, float localAxisVelocity)
        {
            // Works as a read-modify-write in local space. For local velocity (1, 0, 20), setting
            // Z to 5 gives (1, 0, 5), which is then rotated back to world space.
            UnityEngine.Vector3 localVelocity = GetLocalVelocity();
            localVelocity[(int)localAxis] = localAxisVelocity;
            SetLocalVelocity(localVelocity);
        }

        public float3 GetLocalAngularVelocity()
        {
            return GetLocalVector(AngularVelocity);
        }

        public void SetLocalAngularVelocity(float3 localAngularVelocity)
        {
            AngularVelocity = GetVector(localAngularVelocity);
        }

        public float GetLocalAngularVelocity(Axis localAxis)
        {
            return GetLocalAngularVelocity()[(int)localAxis];
        }

        public void SetLocalAngularVelocity(Axis localAxis, float localAxisAngularVelocity)
        {
            float3 localAngularVelocity = GetLocalAngularVelocity();
            localAngularVelocity[(int)localAxis] = localAxisAngularVelocity;
            SetLocalAngularVelocity(localAngularVelocity);
        }

        public float3 GetVelocityAtCollisionPosition(float3 position)
        {
            return GetVelocityAtCollisionLocalPosition(GetLocalPoint(position));
        }

        public float3 GetVelocityAtCollisionLocalPosition(float3 localPosition)
        {
            // Converts the point to a world-oriented offset from the center of mass, then adds the
            // rotational part: angular velocity (0, 1, 0) at offset (1, 0, 0) contributes (0, 0,
            // -1).
            float3 localAnchor = localPosition - LocalCenterOfMass;
            float3 anchor = math.rotate(_localToWorld, localAnchor);
            return GetVelocityAtAnchor(anchor);
        }

        public float3 GetLocalPoint(float3 point)
        {
            // Subtracts the translation, then dots with each axis column. This applies the
            // transposed rotation, which equals the inverse only while the axes are orthonormal.
            // With position (10, 0, 0) and identity rotation, the point (12, 1, 0) becomes (2, 1,
            // 0).
            point.x -= _localToWorld[3][0];
            point.y -= _localToWorld[3][1];
            point.z -= _localToWorld[3][2];
            float3 localPoint;
            localPoint.x = (_localToWorld[0][0] * point.x + _localToWorld[0][1] * point.y + _localToWorld[0][2] * point.z);
            localPoint.y = (_localToWorld[1][0] * point.x + _localToWorld[1][1] * point.y + _localToWorld[1][2] * point.z);
            localPoint.z = (_localToWorld[2][0] * point.x + _localToWorld[2][1] * point.y + _localToWorld[2][2] * point.z);
            return localPoint;
        }

        public float3 GetPoint(float3 localPoint)
        {
            float3 point;
            // Inverse of GetLocalPoint: rotates the local point by the axis columns and adds the
            // translation from column 3.
            point.x = (_localToWorld[0][0] * localPoint.x + _localToWorld[1][0] * localPoint.y + _localToWorld[2][0] * localPoint.z + _localToWorld[3][0]);
            point.y = (_localToWorld[0][1] * localPoint.x + _localToWorld[1][1] * localPoint.y + _localToWorld[2][1] * localPoint.z + _localToWorld[3][1]);
            point.z = (_localToWorld[0][2] * localPoint.x + _localToWorld[1][2] * localPoint.y + _localToWorld[2][2] * localPoint.z + _localToWorld[3][2]);
            return point;
        }

        #endregion ToLocal

        /// <summary>
        /// For use after motion is set from outside: refreshes the speed flags and snaps the
        /// steering angle to its position, so position 0.5 with max angle 0.6 rad gives 0.3 rad.
        /// </summary>
        internal void PostSetMotion()
        {
            UpdateMovingFlags();
            _steeringControl.Angle = _steeringControl.Position * _steeringControl.MaxAngle;
        }


        public bool IsRotationVelocitySlowerThan(float angularVelocitySquareThreshold)
        {
            // Compares squared lengths, avoiding a square root, and is inclusive, so a value equal
            // to the threshold counts as slower.
            return math.lengthsq(_angularVelocity) <= angularVelocitySquareThreshold;
        }

        public bool IsSlowerThan(float velocitySquareThreshold)
        {
            return math.lengthsq(_velocity) <= velocitySquareThreshold;
        }

        /// <summary>
        /// local space in world space
        /// </summary>
        internal float3 GetVector(float3 localVector)
        {
            return math.rotate(_localToWorld, localVector);
        }

        public float GetImpulseToVelocityCoefficient(float3 impulseAnchor, float3 impulseVector, float3 velocityOffsetAnchor, float3 velocityOffsetVector)
        {
            // Computes the velocity change at velocityOffsetAnchor caused by an impulse at
            // impulseAnchor, both as world-oriented offsets from the center of mass, and projects
            // it on velocityOffsetVector.
            float3 velocityOffsetVectorIn = default, velocityOffsetAngularVectorOut = default;
            GetVelocityOffset(impulseAnchor, impulseVector, velocityOffsetAnchor, ref velocityOffsetVectorIn, ref velocityOffsetAngularVectorOut);
            return math.dot(velocityOffsetVectorIn, velocityOffsetVector);
        }

        public float GetImpulseToVelocityCoefficient(float3 impulseAnchor, float3 impulseVector, float3 velocityOffsetAnchor, float3 velocityOffsetVector, float3 invInertiaTensorOverride)
        {
            // Same result as the overload above, but the per-axis scaling uses the given inverse
            // inertia instead of the stored one.
            float3 angularImpulseVector = math.cross(impulseAnchor,impulseVector);
            float3 localAngularImpulseVector = GetLocalVector(angularImpulseVector);
            localAngularImpulseVector.x *= invInertiaTensorOverride.x;
            localAngularImpulseVector.y *= invInertiaTensorOverride.y;
            localAngularImpulseVector.z *= invInertiaTensorOverride.z;
            float3 angularImpulseVectorOverrided = GetVector(localAngularImpulseVector);
            
            float3 velocityOffsetVectorOut= GetVelocityOffsetAtPosition(impulseVector, velocityOffsetAnchor, angularImpulseVectorOverrided);
            return math.dot(velocityOffsetVectorOut, velocityOffsetVector);
        }

        public void GetVelocityOffset(float3 impulseAnchorIn, float3 impulseIn, float3 offsetDirection, ref float3 velocityOffsetOut, ref float3 angularVelocityOffsetOut)
        {
            // The angular impulse is the cross product of the anchor and the impulse. The linear
            // change at the second point is the impulse divided by mass plus the angular change
            // crossed with that point.
            float3 angularImpulse = math.cross(impulseAnchorIn, impulseIn);
            angularVelocityOffsetOut = GetAngularVelocityOffset(angularImpulse);
            velocityOffsetOut = GetVelocityOffsetAtPosition(impulseIn, offsetDirection, angularVelocityOffsetOut);
        }

        public float3 GetAngularVelocityOffset(float3 angularImpulse)
		{
			// Inertia is diagonal only in local axes, so the impulse is rotated to local space,
			// scaled per axis, then rotated back. A local impulse of (100, 0, 0) with an inverse
			// inertia X of 0.001 gives 0.1 rad/s about Right.
			float3 localAngularImpulse = GetLocalVector(angularImpulse);
			localAngularImpulse.x *= _invInertiaTensor.x;
			localAngularImpulse.y *= _invInertiaTensor.y;
			localAngularImpulse.z *= _invInertiaTensor.z;
			return GetVector(localAngularImpulse);
		}

		/// <summary>
		/// Same per-axis scaling as above, but input and output both stay in local space.
		/// </summary>
		public float3 GetLocalAngularVelocityOffset(float3 localAngularImpulse)
		{
			float3 localAngularVelocityOffset = localAngularImpulse;
            localAngularVelocityOffset.x *= _invInertiaTensor.x;
            localAngularVelocityOffset.y *= _invInertiaTensor.y;
            localAngularVelocityOffset.z *= _invInertiaTensor.z;
            return localAngularVelocityOffset;
        }

        /// <summary>
        /// World vector to local space
        /// </summary>
		public float3 GetLocalVector(float3 vector)
        {
            // Applies only the rotation part of the matrix, so this is for directions and not for
            // points; use GetLocalPoint for points.
            return math.rotate(_worldToLocal, vector);
        }

        public float3 GetVelocityOffsetAtPosition(float3 impulse, float3 velocityOffsetAnchor, float3 angularVelocityOffset)
        {
            return GetVelocityOffset(impulse) +  math.cross(angularVelocityOffset, velocityOffsetAnchor);
        }

        public float3 GetVelocityOffset(float3 impulse)
        {
            // Example: mass 1000 and impulse (500, 0, 0) give a change of (0.5, 0, 0) m/s.
            return _invMass * impulse;
        }

		public float3 GetVelocityAtLocalAnchor(float3 localAnchor)
		{
			return GetVelocityAtAnchor(GetVector(localAnchor));
		}

		public float3 GetVelocityAtAnchor(float3 anchor)
		{
			return Velocity + math.cross(AngularVelocity, anchor);
		}

		public float3 GetLocalVelocityAtAnchor(float3 localAnchor)
		{
            // Mixes no spaces: both the velocity and the angular velocity are converted to local
            // space before the cross product with the local anchor.
            return GetLocalVector(Velocity) + math.cross(GetLocalAngularVelocity(), localAnchor);
		}

		public void AddImpulse(float3 impulse)
        {
            // Changes linear velocity only; an off-center impulse needs AddImpulseAtAnchor to
            // produce rotation.
            Velocity += GetVelocityOffset(impulse);
        }

        public void AddLocalImpulse(float3 localImpulse)
        {
            Velocity += GetVelocityOffset(GetVector(localImpulse));
        }

        /// <summary>
        /// Applies the angular impulse as is; the public overload filters pitch and roll before
        /// calling it.
        /// </summary>
        private void AddAngularImpulse(float3 angularImpulse)
        {
            AngularVelocity += GetAngularVelocityOffset(angularImpulse);
        }

        public void AddLocalAngularImpulse(float3 localAngularImpulse)
        {
            AngularVelocity += GetVector(GetLocalAngularVelocityOffset(localAngularImpulse));
        }

        public void ApplyConstraint(NativeJointConstraint constraint, out float3 angularImpulse, float antiPitchCoefficient, float antiRollCoefficient)
        {
            // Passes the constraint's impulse and anchor through, and returns the angular impulse
            // that was computed.
            AddImpulseAtAnchor(constraint.Impulse, constraint.Anchor, out angularImpulse, antiPitchCoefficient, antiRollCoefficient);
        }

        public void AddImpulseAtAnchor(float3 impulse, float3 anchor, out float3 angularImpulse, float antiPitchCoefficient, float antiRollCoefficient)
        {
            AddImpulse(impulse);
            // The anchor must be an offset from the center of mass in world orientation, so that
            // anchor × impulse is the torque impulse about it.
            angularImpulse = math.cross(anchor, impulse);
            AddAngularImpulse(angularImpulse, antiPitchCoefficient, antiRollCoefficient);
        }

        public void AddLocalImpulseAtAnchor(float3 localImpulse, float3 localAnchor, out float3 localAngularImpulse)
        {
            // The local variant applies no anti-pitch or anti-roll filtering.
            AddLocalImpulse(localImpulse);
            localAngularImpulse = math.cross(localAnchor, localImpulse);
            AddLocalAngularImpulse(localAngularImpulse);
        }

        public void AddAngularImpulse(float3 angularImpulse,float antiPitchCoefficient, float antiRollCoefficient)
		{
			// -1 is a sentinel that means "use the current anti-pitch coefficient".
			if (antiPitchCoefficient == -1.0f)
			{
                antiPitchCoefficient = _currentAntiPitchCoefficient;
            }
            // Removes that fraction of the component about Right: 1 cancels pitch and 0 keeps it.
            // Impulse (10, 0, 5) with Right (1, 0, 0) and coefficient 0.8 becomes (2, 0, 5).
            angularImpulse -= Right * antiPitchCoefficient * math.dot(Right, angularImpulse);

            if (antiRollCoefficient == -1.0f)
            {
				// By default the roll coefficient is blended from its current value toward 1, with
				// SkiingCoefficient as the weight.
				antiRollCoefficient = Utils.Lerp(_currentAntiRollCoefficient, 1.0f, SkiingCoefficient); //modify antiRoll value 
			}
			// Same removal along Forward. Right and Forward are orthogonal, so the pitch and roll
			// steps do not interfere with each other.
			angularImpulse -= Forward * antiRollCoefficient * math.dot(Forward, angularImpulse);

			AddAngularImpulse(angularImpulse);
		}

		internal void ClearVelocity()
        {
            _velocity = float3.zero;
            _angularVelocity = float3.zero;
        }

        internal void ResetElapsedTime()
        {
            _elapsedTime = 0.0f;
        }

        private static float3 ComputeInvInertiaTensor(float mass, float3 inertiaTensorSize)
        {
            // Uses the solid-box formula, with mass/12 times the sum of the other two squared
            // sizes on each axis. Mass 1200 and size (2, 1.5, 4) give inertia (1825, 2000, 625),
            // so the inverse is about (0.00055, 0.0005, 0.0016).
            float diag = mass / 12.0f;
            float3 inertiaSizeSq = new float3(inertiaTensorSize.x * inertiaTensorSize.x, inertiaTensorSize.y * inertiaTensorSize.y, inertiaTensorSize.z * inertiaTensorSize.z);

            float3 inertiaTensor = diag * new float3(inertiaSizeSq.y + inertiaSizeSq.z, inertiaSizeSq.x + inertiaSizeSq.z, inertiaSizeSq.x + inertiaSizeSq.y);
            return new float3(1.0f / inertiaTensor.x, 1.0f / inertiaTensor.y, 1.0f / inertiaTensor.z);
        }

		internal void SetExtraGravityCoefficient(float value)
        {
            // Recomputes the weight immediately so the next PostSimulate uses the new gravity
            // scale.
            _extraGravityCoefficient = value;
            UpdateWeight();
        }

		internal void UpdateWeight()
		{
			_weight = ComputeWeight();
		}

        private void UpdateMovingFlags()
        {
            // The thresholds are 0.1 rad/s for rotation, then 1 m/s, 2 m/s and 0.1 m/s for linear
            // speed. At 1.5 m/s only IsMovingSlowly is true.
            IsRotatingVerySlowly = IsRotationVelocitySlowerThan(MIN_MOVING_SPEED_SQUARE);
            IsMovingVerySlowly = IsSlowerThan(MAX_VERY_SLOW_SPEED_SQUARE);
            IsMovingSlowly = IsSlowerThan(MAX_SLOW_SPEED_SQUARE);
            NotMoving = (IsSlowerThan(MIN_MOVING_SPEED_SQUARE));
        }

		/// <summary>
		/// set SteeringControl.positionCommandOrientation before
		/// </summary>
		/// <param name="steeringAngle"></param>
		/// <returns></returns>
		[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
		public float GetSteeringPositionSteeringFromAngle(float steeringAngle)
		{
			// The doc comment requires the steering's position-command orientation to be set
			// before this call.
			return _steeringControl.GetPositionFromAngle(steeringAngle);
		}

		[MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
		internal void ApplyMaxVelocityLimitation()
		{
			// Only the horizontal local speed (X and Z) is limited, and local Y is kept. With max
			// 50 and local velocity (30, 2, 50), the horizontal length of 58.3 is rescaled to give
			// (25.7, 2, 42.9), which is then rotated back to world space.
			if (LongitudinalVelocity * LongitudinalVelocity + LateralVelocity * LateralVelocity > MaxVelocity * MaxVelocity)
			{
                float3 velocityLocal = GetLocalVelocity();
                Velocity = math.mul(Rotation, new float3(0.0f, velocityLocal.y, 0.0f) + math.normalize(new float3(velocityLocal.x, 0.0f, velocityLocal.z)) * MaxVelocity);
            }
		}


		internal void SetLocalToWorld(float4x4 localToWorld)
		{
			// Keep writes to the transform going through this method, so the inverse is recomputed
			// together with the matrix.
			_localToWorld = localToWorld;
			_worldToLocal = math.fastinverse(_localToWorld);
        }


		internal void UpdateState(float deltaTime, bool isInTheAir, bool isVeryFarFromGround, bool engineCanTransmitForceToWheels)
		{
			if (_physicsState != DynamicsPhysicsState.Deactivated)
			{
				// Motion lock, or crawling with the handbrake forced, drops the state straight to
				// Deactivated and skips the timer; the setter then clears the velocities.
				if (IsMotionLocked || (IsMovingVerySlowly && BrakingControl.IsHandBrakeForced))
				{
					PhysicsState = DynamicsPhysicsState.Deactivated;
				}
			}

			if (_physicsState == DynamicsPhysicsState.Deactivated || _physicsState == DynamicsPhysicsState.Deactivation)
			{
				// Wakes up when there is any reason to move, provided motion is not locked and the
				// vehicle is not far from the ground unless it is rising.
				if (
                    (isInTheAir
                    || engineCanTransmitForceToWheels
                    || !IsMovingVerySlowly
                    || !IsRotatingVerySlowly
                    || ForbiddenDeactivation)
                    && !IsMotionLocked
                    && (!isVeryFarFromGround || Velocity.y > 0.0f)
                    )
                {
                    PhysicsState = DynamicsPhysicsState.Activation;
				}
			}
			else if (_physicsState == DynamicsPhysicsState.Activation || _physicsState == DynamicsPhysicsState.Activated)
			{
				// Starts the Deactivation countdown when the vehicle rests on the ground without
				// drive and deactivation is allowed, or when motion is locked, or when it is far
				// from the ground and not rising.
				if (
					(!isInTheAir
					&& !engineCanTransmitForceToWheels
					&& IsMovingVerySlowly
					&& IsRotatingVerySlowly
					&& !ForbiddenDeactivation)
					|| IsMotionLocked
                    || (isVeryFarFromGround && Velocity.y <= 0.0f)
                    )
				{
					PhysicsState = DynamicsPhysicsState.Deactivation;
				}
			}

			// Timers tick in the same call that may have just reset them. With DeactivationTime 2
			// and deltaTime 0.02, the vehicle reaches Deactivated after 100 ticks in Deactivation.
			// Activated has no case here and waits for the rules above.
			switch (_physicsState)
			{
				case DynamicsPhysicsState.Activation:
					_stateTimer += deltaTime;
					if (_stateTimer >= ActivationTime)
					{
						PhysicsState = DynamicsPhysicsState.Activated;
					}
					break;
				case DynamicsPhysicsState.Deactivation:
					_stateTimer += deltaTime;
					if (_stateTimer >= DeactivationTime)
					{
						PhysicsState = DynamicsPhysicsState.Deactivated;
					}
					break;
				case DynamicsPhysicsState.Deactivated:
					// Velocities are zeroed on every tick while Deactivated, not only on entry.
					ClearVelocity();
					break;
			}
		}

        internal void Reset()
        {
			// Unlike Init, this keeps the transform, mass data, flags, timing settings, friction
			// and penalty values.
			Velocity = float3.zero;
            AngularVelocity = float3.zero;
            _elapsedTime = 0.0f;
            _engineTorque = 0.0f;
            _skiingCoefficient = 1.0f;
            _weightImpulse = float3.zero;
            // Written to the field directly, so the setter's side effects are skipped; the timer
            // is reset on the next line instead.
            _physicsState = DynamicsPhysicsState.Activation;
            _stateTimer = 0.0f;
            _rigidBodyIndex = -1;
            _brakingControl.Reset();
            _steeringControl.Reset();
		}
    }
}
