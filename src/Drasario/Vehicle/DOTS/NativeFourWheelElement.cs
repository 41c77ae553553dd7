/*
 * Holds the aerodynamic and body-motion state of a four-wheeled vehicle and drives its
 * differential and two axles each step. ApplyData wires the differential to the axles according to
 * the drive mode and sets each axle's rest spring force from the vehicle weight. It then caches
 * the aero curves and scales through ApplyDynamicSettings. Each step, PreSimulate sets the
 * steering and samples the aero curves at the current speeds, and Simulate reads those sampled
 * values, so PreSimulate must come first. Simulate then gathers extra damping from ground
 * materials and wall collisions, applies drag and side impulses, updates the pitch and roll
 * oscillators and pushes aero load impulses to the axles. PostSimulate sums the axles' lateral
 * friction impulses.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using UnityEngine;
using UnityEngine.Assertions;
using Drasario.Physics;
using Drasario.Physics.Dynamics;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    /// <summary> Vehicle has usually 4 wheels for car types</summary>
    public struct NativeFourWheelElement
    {
        /// <summary>
        /// Fraction taken off the longitudinal aero damping as (1 - ratio) in TryApplyDragImpulse;
        /// the extra damping from ground and walls is added after that factor, so a ratio of 1
        /// cancels only the aero part.
        /// </summary>
        private float             _dragReductionRatio;
		/// <summary>
		/// Resampled on every PreSimulate by SetAeroFromCurves: a blend of the start and end
		/// damping curves at the absolute longitudinal speed, clamped to be at least 0.
		/// </summary>
		private float             _aeroDampingInKg;
		/// <summary>
		/// Sampled from the lateral damping curve at the absolute lateral speed, not the
		/// longitudinal one, and clamped to be at least 0.
		/// </summary>
		private float             _aeroLateralDampingInKg;
		private float             _aeroLoadInKg;
		private float             _aeroGroundLoadInKg;
		/// <summary>
		/// Damping curves of the two parameter sets next to the current damping level, picked by
		/// ApplyDynamicSettings and blended by _aeroDampingLevelRatio.
		/// </summary>
		private NativeCurve       _startAeroDampingInKgCurve;
		private NativeCurve       _endAeroDampingInKgCurve;
		private NativeCurve       _aeroLateralDampingInKgCurve;
        private NativeCurve       _aeroLoadInKgCurve;
        private NativeCurve       _aeroGroundLoadInKgCurve;
        /// <summary>
        /// Blend weight between the start and end damping curves: 0 takes the start curve and 1
        /// takes the end curve.
        /// </summary>
        private float             _aeroDampingLevelRatio;
        /// <summary>
        /// Scales derived from the four dynamic-settings levels; they multiply the sampled kilogram
        /// values when impulses are built.
        /// </summary>
        private float             _aeroDampingScale;
        private float             _aeroLateralDampingScale;
        private float             _aeroLoadScale;
        private float             _aeroGroundLoadScale;
        /// <summary>
        /// Applied as (1 + scale), so the default of 0 leaves damping and load unchanged.
        /// </summary>
        private float             _extraAeroDampingScale;
        private float             _extraAeroLoadScale;
        /// <summary>
        /// Front share of the aero load impulse, with the rear taking the remainder; for example
        /// 0.4 sends 40% to the front axle and 60% to the rear.
        /// </summary>
        private float             _aeroBalancingRatio;
        /// <summary>
        /// Sum of both axles' lateral friction impulses, refreshed in PostSimulate.
        /// </summary>
        private float3            _lateralFrictionImpulse;
        /// <summary>
        /// Written by SimulateLateralFriction; it stays zero on any step where the two axles are
        /// not both in Hub contact.
        /// </summary>
        private float3            _lateralFrictionAngularImpulse;
        /// <summary>
        /// Recomputed on every Simulate and left at zero while the vehicle is not on the ground.
        /// </summary>
        private float             _pitchAngleInDeg;
        private float             _rollAngleInDeg;
        /// <summary>
        /// Half the width of the first axle divided by the wheel base; it sets how far the left and
        /// right steering angles differ in TryComputeSteeringAngles.
        /// </summary>
        private float             _ackermanRatio;

		/// <summary>
		/// Only stored here; Init and Reset clear it to false.
		/// </summary>
		internal       bool             IsOnRoadSide { get { return _isOnRoadSide; } set { _isOnRoadSide = value; } }
        internal       float3           LateralFrictionImpulse             { get { return _lateralFrictionImpulse; } }
        internal       float3           LateralFrictionAngularImpulse             { get { return _lateralFrictionAngularImpulse; } }
        internal       float            RollAngleInDeg            { get { return _rollAngleInDeg; } }
        internal       float            PitchAngleInDeg { get { return _pitchAngleInDeg; } }
		private        bool             _isOnRoadSide;
		/// <summary>
		/// Local-space drag impulse from the last TryApplyDragImpulse that ran. When the vehicle
		/// moves slowly the method returns early, so this keeps the previous step's value.
		/// </summary>
		private        float3           _localDragImpulse;
        internal       float3           LocalDragImpulse { get { return _localDragImpulse; } set { _localDragImpulse = value; } }
		/// <summary>
		/// Local-space lateral damping impulse, kept on slow steps in the same way as
		/// _localDragImpulse.
		/// </summary>
		private        float3           _localSideForceImpulse;
        internal       float3           LocalSideForceImpulse { get { return _localSideForceImpulse; } set { _localSideForceImpulse = value; } }

        /// <summary>
        /// Pitch uses one oscillator; roll adds two that share an amplitude, one at the base
        /// frequency and one at the higher frequency.
        /// </summary>
        private NativeOscillator _pitchAngleInDegAgainstVelocityInKmphOscillator;
        private NativeOscillator _rollAngleInDegAgainstVelocityInKmphOscillatorFirst;
        private NativeOscillator _rollAngleInDegAgainstVelocityInKmphOscillatorSecond;

        public float ExtraAeroDampingScale { get { return _extraAeroDampingScale; } internal set { _extraAeroDampingScale = value; } }
        public float ExtraAeroLoadScale { get { return _extraAeroLoadScale; } internal set { _extraAeroLoadScale = value; } }
        public float DragReductionRatio { get { return _dragReductionRatio; } internal set { _dragReductionRatio = value; } }

        /// <summary>
        /// The setter only lasts until the next PreSimulate, because SetAeroFromCurves overwrites
        /// this value.
        /// </summary>
        public float AeroDampingInKg { get { return _aeroDampingInKg; } internal set { _aeroDampingInKg = value; } }

        public float AeroLateralDampingInKg
        {
            get { return _aeroLateralDampingInKg; }
            internal set { _aeroLateralDampingInKg = value; }
        }

        public float AeroLoadInKg { get { return _aeroLoadInKg; } internal set { _aeroLoadInKg = value; } }
        public float AeroGroundLoadInKg { get { return _aeroGroundLoadInKg; } internal set { _aeroGroundLoadInKg = value; } }

        #region initilization

        /// <summary>
        /// Zeroes the runtime outputs and creates fresh oscillators; curves, scales, aero balance
        /// and the Ackermann ratio are left to ApplyData.
        /// </summary>
        internal void Init()
        {
            _dragReductionRatio = 0.0f;
            _aeroDampingInKg = 0.0f;
            _aeroLateralDampingInKg = 0.0f;
            _aeroLoadInKg = 0.0f;
            _aeroGroundLoadInKg = 0.0f;
            _extraAeroDampingScale = 0.0f;
            _extraAeroLoadScale = 0.0f;
            _lateralFrictionImpulse = float3.zero;
            _lateralFrictionAngularImpulse = float3.zero;
            _pitchAngleInDeg = 0.0f;
            _rollAngleInDeg = 0.0f;
            // All three oscillators share an abscissa range up to 200, in the same units as the
            // absVelocityInKmph later passed to GetValue.
            _pitchAngleInDegAgainstVelocityInKmphOscillator = new NativeOscillator() {MaxAbscissa = 200};
            _rollAngleInDegAgainstVelocityInKmphOscillatorFirst = new NativeOscillator() {MaxAbscissa = 200};
            _rollAngleInDegAgainstVelocityInKmphOscillatorSecond = new NativeOscillator() {MaxAbscissa = 200};
            _isOnRoadSide = false;
            _localDragImpulse = float3.zero;
            _localSideForceImpulse = float3.zero;
        }

        /// <summary>
        /// Configures the differential, then the front axle, then the rear axle, and finally the
        /// aero settings. The lateral damping and load curves are fixed here, while the
        /// longitudinal damping curves depend on the level chosen in ApplyDynamicSettings.
        /// </summary>
        internal void ApplyData(
            CarDynamicsData          carDynamicsData,
            ref NativeDifferential nativeDifferential,
            ref NativeAxle         nativeFrontAxle,
            ref NativeAxle         nativeRearAxle,
            float3                 weight,
            DynamicSettings        dynamicSettings)
        {
            var fourWheelElementData = carDynamicsData.FourWheelElementData;

            _aeroLateralDampingInKgCurve = fourWheelElementData.AeroLateralDampingInKgCurveNative;
            _aeroLoadInKgCurve = fourWheelElementData.AeroLoadInKgCurveNative;
            _aeroGroundLoadInKgCurve = fourWheelElementData.AeroGroundLoadInKgCurveNative;

            // Example: an axle width of 1.6 and a wheel base of 2.6 give 0.5 * 1.6 / 2.6 ≈ 0.308.
            _ackermanRatio = 0.5f * fourWheelElementData.AxleDataArray[0].Width / fourWheelElementData.WheelBase;

            _aeroBalancingRatio = fourWheelElementData.AeroLoadBalance;

            // Stays 1 unless all four wheels are driven, in which case the axle output velocity
            // ratio comes from the data.
            float fromRevolutionRatio = 1.0f;

            if (carDynamicsData.DriveMode == DriveMode.FourWheels)
            {
                fromRevolutionRatio =
	                carDynamicsData.FourWheelElementData.ComputeOutputVelocityRatioBetweenAxle();
            }

            // The differential is configured before its Id is read below to connect the axles.
            nativeDifferential.ApplyData(
                carDynamicsData.DifferentialData,
                carDynamicsData.ComputeDrivenCoefficient(
                    FourWheelAxle.Front), fromRevolutionRatio);

            // An axle that keeps -1 has no differential input and so is not driven.
            int nativeFrontAxleInputId = -1;
            int nativeRearAxleInputId = -1;

            switch (carDynamicsData.DriveMode)
            {
                case DriveMode.FourWheels:
                    nativeFrontAxleInputId = nativeDifferential.Id;
                    nativeRearAxleInputId = nativeDifferential.Id;
                    break;
                case DriveMode.FrontWheels:
                    nativeFrontAxleInputId = nativeDifferential.Id;
                    break;
                case DriveMode.RearWheels:
                    nativeRearAxleInputId = nativeDifferential.Id;
                    break;
                // Any other drive mode falls back to rear-wheel wiring and logs an error.
                default:
                    nativeRearAxleInputId = nativeDifferential.Id;
                    IDrasarioLogger.LogError<VehicleRuntimeTags.NativeCarDynamicsLoggerTag>(
	                    "Unmanage DriveMode: " + carDynamicsData.DriveMode, null);
                    break;
            }
            
            nativeFrontAxle.SetInputId(nativeFrontAxleInputId);
            // The rest force is the absolute vertical weight times this axle's load balancing
            // ratio; see ComputeAxleSpringForceAtRest.
            float frontAxleSpringForceAtRest =
                ComputeAxleSpringForceAtRest(
                    weight,
                    carDynamicsData,
                    FourWheelAxle.Front);
            nativeFrontAxle.ApplyData(
                carDynamicsData.FourWheelElementData
                    .GetAxleData(
                        FourWheelAxle
                            .Front),
                dynamicSettings,
                frontAxleSpringForceAtRest,
                carDynamicsData
                    .ComputeDrivenCoefficient(
                        FourWheelAxle
                            .Front),
                fourWheelElementData.UseSuspensionStops);
            
            nativeRearAxle.SetInputId(nativeRearAxleInputId);
            float rearAxleSpringForceAtRest =
                ComputeAxleSpringForceAtRest(
                    weight,
                    carDynamicsData,
                    FourWheelAxle.Rear);
            nativeRearAxle.ApplyData(
                carDynamicsData.FourWheelElementData
                    .GetAxleData(
                        FourWheelAxle
                            .Rear),
                dynamicSettings,
                rearAxleSpringForceAtRest,
                carDynamicsData
                    .ComputeDrivenCoefficient(
                        FourWheelAxle
                            .Rear),
                fourWheelElementData.UseSuspensionStops);
            
            // Run last so the aero levels take effect; this method can also be called on its own
            // to change levels without rewiring the axles.
            ApplyDynamicSettings(fourWheelElementData, dynamicSettings);
        }

        /// <summary>
        /// Maps the four aero levels from the settings to scales. The damping level also picks two
        /// neighbouring parameter sets and a blend ratio between their damping curves.
        /// </summary>
        internal void ApplyDynamicSettings(FourWheelElementData fourWheelElementData, DynamicSettings dynamicSettings)
        {
            var aeroDampingLevel = dynamicSettings.AeroDampingLevel;
            var aeroLateralDampingLevel = dynamicSettings.AeroLateralDampingLevel;
            var aeroLoadLevel = dynamicSettings.AeroLoadLevel;
            var aeroGroundLoadLevel = dynamicSettings.AeroGroundLoadLevel;
            
            // Returns the indices of the parameter sets on either side of the level and the ratio
            // between them; SetAeroFromCurves later uses that ratio in its lerp.
            fourWheelElementData.ParamsDataContainer.ComputeIndexAndRatio(
                aeroDampingLevel, out var aeroDampingStartIndex, out var aeroDampingEndIndex,
                out var aeroDampingRatio);
            
            var aeroDampinStartgParamsData = fourWheelElementData.ParamsDataContainer.GeParamsData(aeroDampingStartIndex);
            _startAeroDampingInKgCurve = aeroDampinStartgParamsData.AeroDampingInKgCurveNative;
          
            var aeroDampinEndgParamsData = fourWheelElementData.ParamsDataContainer.GeParamsData(aeroDampingEndIndex);
            _endAeroDampingInKgCurve = aeroDampinEndgParamsData.AeroDampingInKgCurveNative;
          
            _aeroDampingLevelRatio = aeroDampingRatio;
            // The damping level acts twice: once through the curve blend above and once through
            // this separate scale.
            _aeroDampingScale = fourWheelElementData.ParamsDataContainer.ComputeAeroDampingScale(aeroDampingLevel);
            _aeroLateralDampingScale =
                fourWheelElementData.ParamsDataContainer.ComputeAeroLateralDampingScale(aeroLateralDampingLevel);
            _aeroLoadScale = fourWheelElementData.ParamsDataContainer.ComputeAeroLoadScale(aeroLoadLevel);
            _aeroGroundLoadScale = fourWheelElementData.ParamsDataContainer.ComputeAeroGroundLoadScale(aeroGroundLoadLevel);
        }

        #endregion

        #region
        
        /// <summary>
        /// Updates only the axles' rest spring forces, for example after a change of weight, and
        /// leaves the rest of the axle configuration as it is.
        /// </summary>
        internal  void ApplyWeight(CarDynamicsData carDynamicsData, float3 weight, ref NativeAxle _nativeFrontAxle,
		  ref NativeAxle _nativeRearAxle)
		{
			 {
				_nativeFrontAxle.SetSpringForceAtRest(ComputeAxleSpringForceAtRest(weight, carDynamicsData, FourWheelAxle.Front));
				_nativeRearAxle.SetSpringForceAtRest(ComputeAxleSpringForceAtRest(weight, carDynamicsData, FourWheelAxle.Rear));
			}
		}

		#endregion

		#region InputControls

		/// <summary>
		/// Turns one steering angle into left and right wheel angles and applies them to the front
		/// axle only. The skiing coefficient is refreshed only when the angles are accepted.
		/// </summary>
		internal void ApplySteeringControl(float angle, ref NativeVehicleDynamics nativeDynamics,
			ref NativeAxle frontAxle, ref NativeAxle rearAxle)
		{
			float leftAngle;
			float rightAngle;
			// The angles are rejected if either one is NaN or has the opposite sign to the input.
			// Example: with a ratio of 0.3 and an input of 80°, tan ≈ 5.67 and 1 - 0.3 * 5.67 < 0,
			// so the left angle turns negative and the wheels keep their previous angles.
			TryComputeSteeringAngles(angle, out leftAngle, out rightAngle);
			// check for NaN value (division by 0)
			if (!math.isnan(leftAngle) &&!math.isnan(rightAngle) && (angle * leftAngle >= 0) && (angle * rightAngle >= 0))
			{
				frontAxle.SetLeftWheelSteeringAngle(leftAngle, nativeDynamics);
				frontAxle.SetRightWheelSteeringAngle(rightAngle, nativeDynamics);
				// Product of both axles' clamped load coefficients; see ComputeSkiingCoefficient.
				nativeDynamics.SkiingCoefficient = ComputeSkiingCoefficient(frontAxle, rearAxle);
			}
		}

		#endregion

		#region Simulation

		/// <summary>
		/// Sets the steering and samples the aero curves at absolute speeds converted to km/h.
		/// Simulate uses the values sampled here, so this must run first in a step.
		/// </summary>
		internal void PreSimulate(
            float             timeStep,
            ref NativeVehicleDynamics nativeDynamics,
            ref NativeAxle            frontAxle,
            ref NativeAxle            rearAxle)
		{
			ApplySteeringControl(nativeDynamics.SteeringControl.Angle, ref nativeDynamics, ref frontAxle, ref rearAxle);
			var absLongitudinalVelocityInKmph =
				math.abs(nativeDynamics.LongitudinalVelocity) * Constants.MpsToKmph;
			var absLateralVelocityInKmph = math.abs(nativeDynamics.LateralVelocity) * Constants.MpsToKmph;
			SetAeroFromCurves(absLongitudinalVelocityInKmph, absLateralVelocityInKmph);
		}

        /// <summary>
        /// Builds extra longitudinal and lateral damping from ground materials and wall collisions,
        /// then applies drag, then updates pitch and roll, and finally applies the aero load.
        /// </summary>
        internal void Simulate(
            in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer,
            float                     timeStep,
            bool                      isOnGround,
            DynamicsSimulationMode     dynamicsSimulationMode,
            ref NativeVehicleDynamics nativeDynamics,
            ref NativeAxle            frontAxle,
            ref NativeAxle            rearAxle)
		{
			var extraLongitudinalDampingCoefficient = 0.0f;
			var extraLateralDampingCoefficient = 0.0f;

			// Turns per-mass ratios into impulse per unit of velocity; for example, a step of 0.02
			// s and a mass of 1200 give 24.
			var massToImpulse = timeStep * nativeDynamics.Mass;
			// The ground terms are summed before the multiplication below, so they are scaled by
			// timeStep times mass.
			ApplyGroundPhysicsMaterialExtraInfos(nativeDynamics, ref frontAxle, ref rearAxle,
				ref extraLongitudinalDampingCoefficient, ref extraLateralDampingCoefficient);
			extraLongitudinalDampingCoefficient *= massToImpulse;
			extraLateralDampingCoefficient *= massToImpulse;
			{
				// For each kind of wall contact, only the largest ratio over all collision events
				// counts, so several contacts in one step do not add up.
				if (collisionEventArgsBuffer.IsCreated)
				{
					var maxWallLongitudinalDampingRatio = 0.0f;
					var maxWallLateralDampingRatio = 0.0f;
					var maxWallLongitudinalImpactRatio = 0.0f;
					var maxWallLateralImpactRatio = 0.0f;
					for (int i = 0, count = collisionEventArgsBuffer.Length; i < count; i++)
					{
						var collisionEventArgs = collisionEventArgsBuffer[i];
						if (collisionEventArgs.IsCollidingWall)
						{
							if (collisionEventArgs.CollisionType == CollisionType.Friction)
							{
								maxWallLongitudinalDampingRatio = math.max(
									collisionEventArgs.GetLongitudinalDampingRatioFromVelocity(
										nativeDynamics.LongitudinalVelocity * Constants.MpsToKmph),
									maxWallLongitudinalDampingRatio);
								maxWallLateralDampingRatio = math.max(
									collisionEventArgs.GetLateralDampingRatioFromVelocity(
										nativeDynamics.LateralVelocity * Constants.MpsToKmph),
									maxWallLateralDampingRatio);
							}

							if (collisionEventArgs.CollisionType == CollisionType.Impact)
							{
								// The longitudinal impact ratio multiplies a factor from the angle
								// to Forward by a factor from speed; the lateral impact ratio
								// depends on speed only.
								maxWallLongitudinalImpactRatio = math.max(
									collisionEventArgs.GetLongitudinalImpactRatioByAngleInDegCurve(nativeDynamics.Forward)*
									collisionEventArgs.GetLongitudinalImpactRatioFromVelocityInKmph(nativeDynamics.LongitudinalVelocity * Constants.MpsToKmph),
									maxWallLongitudinalImpactRatio);
								maxWallLateralImpactRatio = math.max(
									collisionEventArgs.GetLateralImpactCoefficientRatioFromVelocity(
										nativeDynamics.LateralVelocity *
										Constants.MpsToKmph), maxWallLateralImpactRatio);
							}
						}
					}

					//Add breaking wall
					extraLongitudinalDampingCoefficient +=
						maxWallLongitudinalImpactRatio *
						nativeDynamics.Mass * nativeDynamics.WallImpactRatio; //wall impact ratio

					// The impact terms use Mass alone, while the static wall damping below uses
					// massToImpulse, so only the static damping scales with timeStep.
					extraLateralDampingCoefficient +=
						maxWallLateralImpactRatio *
						nativeDynamics.Mass * nativeDynamics.WallImpactRatio; //wall impact ratio

					//Add static wall damping
					extraLongitudinalDampingCoefficient +=
						maxWallLongitudinalDampingRatio * massToImpulse * nativeDynamics.WallDampingRatio;
					extraLateralDampingCoefficient +=
						maxWallLateralDampingRatio * massToImpulse * nativeDynamics.WallDampingRatio;
				}
			}

			// Gravity times timeStep turns the kilogram-based aero values into impulses; for
			// example, 100 kg at 9.81 with a step of 0.02 s gives 19.62 N·s.
			var massToGravityImpulse = math.abs(DynamicsSingleton.GRAVITY.y) * timeStep;
			TryApplyDragImpulse(timeStep, dynamicsSimulationMode, nativeDynamics.LongitudinalVelocity,
				nativeDynamics.LateralVelocity,
				massToGravityImpulse, ref nativeDynamics, extraLongitudinalDampingCoefficient,
				extraLateralDampingCoefficient);

			// Only the absolute longitudinal speed drives the pitch and roll oscillators.
			var absVelocityInKmph = math.abs(nativeDynamics.LongitudinalVelocity) * Constants.MpsToKmph;

     
            UpdatePitchAndRollAngles(
                timeStep,
                isOnGround,
                absVelocityInKmph,
				frontAxle.LeftWheel.PhysicsMaterialExtraInfosBlob,
				frontAxle.RightWheel.PhysicsMaterialExtraInfosBlob,
				rearAxle.LeftWheel.PhysicsMaterialExtraInfosBlob,
				rearAxle.RightWheel.PhysicsMaterialExtraInfosBlob);
			// The aero load is applied after drag, using the loads sampled in PreSimulate.
			ApplyAeroLoad(timeStep, massToGravityImpulse, isOnGround, nativeDynamics, ref frontAxle, ref rearAxle);
		}

		/// <summary>
		/// Only adds the two axles' lateral friction impulses for LateralFrictionImpulse.
		/// </summary>
		internal void PostSimulate(float timeStep, ref NativeVehicleDynamics nativeDynamics, ref NativeAxle frontAxle,
			ref NativeAxle rearAxle)
		{
            _lateralFrictionImpulse = frontAxle.LateralFrictionImpulse + rearAxle.LateralFrictionImpulse;
		}

		#endregion

		/// <summary>
		/// Both counts are constants: four wheels and zero broken wheel joints.
		/// </summary>
		internal int GetWheelCount()
		{
			return 4;
		}
		public  int GetWheelJointBrokenCount()
		{
			return 0;
		}

        /// <summary>
        /// The ground load counts only when the vehicle is on the ground. Example: a load of 100
        /// and a ground load of 20, both scales 1, give 120; times 0.1962 with no extra scale this
        /// is 23.54. With a balance of 0.45 the front gets 10.59 and the rear 12.95.
        /// </summary>
        public void ComputeAeroLoadImpulses(
            float aeroLoadInKg, float aeroGroundLoadInKg, float massToImpulse, bool isOnGround,
            out float frontAeroLoadImpulse, out float rearAeroLoadImpulse)
        {
            var aeroLoadImpulse = aeroLoadInKg * _aeroLoadScale;
	        if (isOnGround)
	        {
				aeroLoadImpulse += aeroGroundLoadInKg * _aeroGroundLoadScale;
			}
			aeroLoadImpulse *= massToImpulse * (1.0f + _extraAeroLoadScale);
			frontAeroLoadImpulse = _aeroBalancingRatio * aeroLoadImpulse;
            rearAeroLoadImpulse = (1.0f - _aeroBalancingRatio) * aeroLoadImpulse;
        }
		
		private void ApplyAeroLoad(float timeStep, float massToImpulse, bool isOnGround, NativeVehicleDynamics nativeDynamics, ref NativeAxle frontAxle, ref NativeAxle rearAxle)
        {
	        // Reads the loads cached by SetAeroFromCurves rather than sampling the curves again.
	        ComputeAeroLoadImpulses(_aeroLoadInKg, _aeroGroundLoadInKg, massToImpulse, isOnGround, out var frontAeroLoadImpulse, out var rearAeroLoadImpulse);
			frontAxle.SetAeroLoadImpulse(frontAeroLoadImpulse);
			rearAxle.SetAeroLoadImpulse(rearAeroLoadImpulse);
		}

		/// <summary>
		/// Returns false and applies nothing while the vehicle moves slowly. Otherwise it builds a
		/// longitudinal and a lateral damping impulse, each opposing its velocity, and adds both to
		/// the dynamics as one local impulse.
		/// </summary>
		private bool TryApplyDragImpulse(
			float                     timeStep,
			DynamicsSimulationMode     dynamicsSimulationMode,
			float                     longitudinalVelocity,
			float                     lateralVelocity,
			float                     massToImpulse,
			ref NativeVehicleDynamics nativeDynamics,
			float                     extraLongitudinalMassCoefficient = 0.0f,
			float                     extraLateralMassCoefficient      = 0.0f)
		{
			var zeroVelocity = nativeDynamics.IsMovingSlowly;
			if (zeroVelocity)
				return false;
			var longitudinalVelocityAbsoluteValue = math.abs(longitudinalVelocity);
			var lateralVelocityAbsoluteValue = math.abs(lateralVelocity);
			var massToVelocity = nativeDynamics.Mass * longitudinalVelocityAbsoluteValue;
			{
				// Aero damping in kg, times gravity times timeStep, times the level scale, then
				// times (1 + extra scale) and (1 - drag reduction).
				var currentAeroDampingInKg = _aeroDampingInKg * massToImpulse * _aeroDampingScale;
				currentAeroDampingInKg *= (1.0f + _extraAeroDampingScale);
				currentAeroDampingInKg *= (1.0f - _dragReductionRatio);
				if (extraLongitudinalMassCoefficient != 0.0f)
				{
					currentAeroDampingInKg += extraLongitudinalMassCoefficient * longitudinalVelocityAbsoluteValue;
				}

				// The cap of mass times |v| is the impulse that brings this velocity to zero, so
				// drag can stop the vehicle but never reverse it. Example: 1000 kg at 0.5 m/s caps
				// a damping of 800 at 500.
				currentAeroDampingInKg = math.min(currentAeroDampingInKg, massToVelocity);
				// The impulse points against the sign of the velocity along local Z; a velocity of
				// exactly zero gives no impulse.
				_localDragImpulse = (float3) (-math.sign(longitudinalVelocity) * Vector3Extensions.GetLocalAxis(Axis.Z) *
					currentAeroDampingInKg);
			}

			{
				var massToVelocity2 = nativeDynamics.Mass * lateralVelocityAbsoluteValue;
				// Lateral damping uses only its own scale: neither the extra damping scale nor the
				// drag reduction applies here.
				var currentAeroLateralDampingInKg = _aeroLateralDampingInKg * massToImpulse * _aeroLateralDampingScale;
				if (extraLateralMassCoefficient != 0.0f)
				{
					currentAeroLateralDampingInKg += extraLateralMassCoefficient * lateralVelocityAbsoluteValue;
				}
				currentAeroLateralDampingInKg = math.min(currentAeroLateralDampingInKg, massToVelocity2);
				_localSideForceImpulse = (float3) (-math.sign(lateralVelocity) * Vector3Extensions.GetLocalAxis(Axis.X) *
					currentAeroLateralDampingInKg);
			}

			nativeDynamics.AddLocalImpulse(_localDragImpulse + _localSideForceImpulse);
			return true;
		}

		/// <summary>
		/// For each axle that reports ground material infos, sets that axle's friction scales for
		/// this step and adds the average of its two wheels' damping coefficients. An axle without
		/// infos adds nothing. Example: a front axle with 0.2 and 0.4 and a rear axle with 0.3 and
		/// 0.3 add 0.3 + 0.3 = 0.6.
		/// </summary>
		private void ApplyGroundPhysicsMaterialExtraInfos(NativeVehicleDynamics nativeDynamics,
			ref NativeAxle frontAxle, ref NativeAxle rearAxle,
			ref float extraLongitudinalDampingCoefficient, ref float extraLateralDampingCoefficient)
		{
			if (frontAxle.TryGetGroundPhysicalMaterialExtraInfos(PhysicsMaterialCategory.Invalid,
				out var frontAxleLeftWheelPhysicsMaterialExtraInfosBlobReference,
				out var frontAxleRightWheelPhysicsMaterialExtraInfosBlobReference))
			{
				ComputeWheelGroundMaterialExtraInfos(frontAxleLeftWheelPhysicsMaterialExtraInfosBlobReference,
					nativeDynamics, out var frontAxleLeftWheelExtraLongitudinalFrictionScale,
					out var frontAxleLeftWheelExtraLateralFrictionScale,
					out var frontAxleLeftWheelExtraLongitudinalDampingCoefficient,
					out var frontAxleLeftWheelExtraLateralDampingCoefficient);
				ComputeWheelGroundMaterialExtraInfos(frontAxleRightWheelPhysicsMaterialExtraInfosBlobReference,
					nativeDynamics, out var frontAxleRightWheelExtraLongitudinalFrictionScale,
					out var frontAxleRightWheelExtraLateralFrictionScale,
					out var frontAxleRightWheelExtraLongitudinalDampingCoefficient,
					out var frontAxleRightWheelExtraLateralDampingCoefficient);
				frontAxle.SetOneStepExtraLongitudinalFrictionScales(frontAxleLeftWheelExtraLongitudinalFrictionScale,
					frontAxleRightWheelExtraLongitudinalFrictionScale);
				frontAxle.SetOneStepExtraLateralFrictionScales(frontAxleLeftWheelExtraLateralFrictionScale,
					frontAxleRightWheelExtraLateralFrictionScale);
				extraLongitudinalDampingCoefficient += (frontAxleLeftWheelExtraLongitudinalDampingCoefficient +
					frontAxleRightWheelExtraLongitudinalDampingCoefficient) * 0.5f;
				extraLateralDampingCoefficient +=
					(frontAxleLeftWheelExtraLateralDampingCoefficient +
					 frontAxleRightWheelExtraLateralDampingCoefficient) * 0.5f;
			}

			if (rearAxle.TryGetGroundPhysicalMaterialExtraInfos(PhysicsMaterialCategory.Invalid,
				out var rearAxleLeftWheelPhysicsMaterialExtraInfosBlobReference,
				out var rearAxleRightWheelPhysicsMaterialExtraInfosBlobReference))
			{
				ComputeWheelGroundMaterialExtraInfos(rearAxleLeftWheelPhysicsMaterialExtraInfosBlobReference,
					nativeDynamics, out var rearAxleLeftWheelExtraLongitudinalFrictionScale,
					out var rearAxleLeftWheelExtraLateralFrictionScale,
					out var rearAxleLeftWheelExtraLongitudinalDampingCoefficient,
					out var rearAxleLeftWheelExtraLateralDampingCoefficient);
				ComputeWheelGroundMaterialExtraInfos(rearAxleRightWheelPhysicsMaterialExtraInfosBlobReference,
					nativeDynamics, out var rearAxleRightWheelExtraLongitudinalFrictionScale,
					out var rearAxleRightWheelExtraLateralFrictionScale,
					out var rearAxleRightWheelExtraLongitudinalDampingCoefficient,
					out var rearAxleRightWheelExtraLateralDampingCoefficient);
				rearAxle.SetOneStepExtraLongitudinalFrictionScales(rearAxleLeftWheelExtraLongitudinalFrictionScale,
					rearAxleRightWheelExtraLongitudinalFrictionScale);
				rearAxle.SetOneStepExtraLateralFrictionScales(rearAxleLeftWheelExtraLateralFrictionScale,
					rearAxleRightWheelExtraLateralFrictionScale);
				extraLongitudinalDampingCoefficient +=
					(rearAxleLeftWheelExtraLongitudinalDampingCoefficient +
					 rearAxleRightWheelExtraLongitudinalDampingCoefficient) * 0.5f;
				extraLateralDampingCoefficient += (rearAxleLeftWheelExtraLateralDampingCoefficient +
					rearAxleRightWheelExtraLateralDampingCoefficient) * 0.5f;
			}
		}

		/// <summary>
		/// A wheel whose material is not ground gets zero for every output. The curves here are
		/// sampled with signed velocities in m/s, unlike the wall ratios, which get km/h.
		/// </summary>
		private void ComputeWheelGroundMaterialExtraInfos(
			in PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob, NativeVehicleDynamics nativeDynamics,
			out float extraLongitudinalFrictionScale, out float extraLateralFrictionScale,
			out float extraLongitudinalDampingCoefficient, out float extraLateralDampingCoefficient)
		{
			if (physicsMaterialExtraInfosBlob.IsGround())
			{
				extraLongitudinalFrictionScale = physicsMaterialExtraInfosBlob.GetLongitudinalExtraFrictionScaleFromVelocity(nativeDynamics.LongitudinalVelocity);
				extraLateralFrictionScale = physicsMaterialExtraInfosBlob.GetLateralExtraFrictionScaleFromVelocity(nativeDynamics.LateralVelocity);
                extraLongitudinalDampingCoefficient = physicsMaterialExtraInfosBlob.GetLongitudinalDampingRatioFromVelocity(nativeDynamics.LongitudinalVelocity);
				extraLateralDampingCoefficient = physicsMaterialExtraInfosBlob.GetLateralDampingRatioFromVelocity(nativeDynamics.LateralVelocity);
			}
			else
			{
				extraLongitudinalFrictionScale = 0.0f;
				extraLateralFrictionScale = 0.0f;
				extraLongitudinalDampingCoefficient = 0.0f;
				extraLateralDampingCoefficient = 0.0f;
			}
		}

		internal void PostSetMotion()
		{
		}

        /// <summary>
        /// Pitch and roll are reset to zero on every call. When the vehicle is not on the ground
        /// the oscillators are not advanced, so they resume from their previous state on landing.
        /// </summary>
        private void UpdatePitchAndRollAngles(
           float                                  timeStep,
           bool                                   isOnGround,
           float                                 absVelocityInKmph,
           in PhysicsMaterialExtraInfosBlob frontAxleLeftWheelPhysicsMaterialExtraInfosBlob,
           in PhysicsMaterialExtraInfosBlob frontAxleRightWheelPhysicsMaterialExtraInfosBlob,
           in PhysicsMaterialExtraInfosBlob rearAxleLeftWheelPhysicsMaterialExtraInfosBlob,
           in PhysicsMaterialExtraInfosBlob rearAxleRightWheelPhysicsMaterialExtraInfosBlob)
        {
            _pitchAngleInDeg = 0.0f;
            _rollAngleInDeg = 0.0f;

            if (isOnGround)
            {
                 GetOscillatorCoefficients(
                    frontAxleLeftWheelPhysicsMaterialExtraInfosBlob, frontAxleRightWheelPhysicsMaterialExtraInfosBlob,
                    rearAxleLeftWheelPhysicsMaterialExtraInfosBlob, rearAxleRightWheelPhysicsMaterialExtraInfosBlob,
                    absVelocityInKmph, out var pitchOscillationAmplitude, out var pitchOscillationFrequency,
                    out var rollOscillationAmplitude, out var rollOscillationFrequency,
                    out var rollOscillationHighFrequency);
                
                 // Both ends of the range get the same value; the dependence on speed comes from
                 // the material coefficients sampled at absVelocityInKmph.
                 _pitchAngleInDegAgainstVelocityInKmphOscillator.AmplitudeAtMinAbscissa = pitchOscillationAmplitude;
                 _pitchAngleInDegAgainstVelocityInKmphOscillator.AmplitudeAtMaxAbscissa = pitchOscillationAmplitude;
                 _pitchAngleInDegAgainstVelocityInKmphOscillator.FrequencyAtMinAbscissa = pitchOscillationFrequency;
                 _pitchAngleInDegAgainstVelocityInKmphOscillator.FrequencyAtMaxAbscissa = pitchOscillationFrequency;

                // The state is advanced by timeStep before it is read.
                _pitchAngleInDegAgainstVelocityInKmphOscillator.UpdateState(timeStep);
                _pitchAngleInDeg = _pitchAngleInDegAgainstVelocityInKmphOscillator.GetValue(absVelocityInKmph);

                 _rollAngleInDegAgainstVelocityInKmphOscillatorFirst.AmplitudeAtMinAbscissa = rollOscillationAmplitude;
                 _rollAngleInDegAgainstVelocityInKmphOscillatorFirst.AmplitudeAtMaxAbscissa = rollOscillationAmplitude;
                 _rollAngleInDegAgainstVelocityInKmphOscillatorFirst.FrequencyAtMinAbscissa = rollOscillationFrequency;
                 _rollAngleInDegAgainstVelocityInKmphOscillatorFirst.FrequencyAtMaxAbscissa = rollOscillationFrequency;

                _rollAngleInDegAgainstVelocityInKmphOscillatorFirst.UpdateState(timeStep);
                _rollAngleInDeg = _rollAngleInDegAgainstVelocityInKmphOscillatorFirst.GetValue(absVelocityInKmph);

                 _rollAngleInDegAgainstVelocityInKmphOscillatorSecond.AmplitudeAtMinAbscissa = rollOscillationAmplitude;
                 _rollAngleInDegAgainstVelocityInKmphOscillatorSecond.AmplitudeAtMaxAbscissa = rollOscillationAmplitude;
                 _rollAngleInDegAgainstVelocityInKmphOscillatorSecond.FrequencyAtMinAbscissa = rollOscillationHighFrequency;
                 _rollAngleInDegAgainstVelocityInKmphOscillatorSecond.FrequencyAtMaxAbscissa = rollOscillationHighFrequency;

                _rollAngleInDegAgainstVelocityInKmphOscillatorSecond.UpdateState(timeStep);

                // Roll is the sum of two oscillations with the same amplitude and different
                // frequencies.
                _rollAngleInDeg += _rollAngleInDegAgainstVelocityInKmphOscillatorSecond.GetValue(absVelocityInKmph);
            }
        }

        /// <summary>
        /// Averages the coefficients over the valid wheel blobs only; invalid wheels are left out
        /// rather than counted as zero. Example: pitch amplitudes of 0.2 and 0.4 on two valid
        /// wheels give 0.3. With no valid blob, every output stays 0.
        /// </summary>
        private static void GetOscillatorCoefficients(
            in PhysicsMaterialExtraInfosBlob frontAxleLeftWheelPhysicsMaterialExtraInfosBlobReference,
            in PhysicsMaterialExtraInfosBlob frontAxleRightWheelPhysicsMaterialExtraInfosBlobReference,
            in PhysicsMaterialExtraInfosBlob rearAxleLeftWheelPhysicsMaterialExtraInfosBlobReference,
            in PhysicsMaterialExtraInfosBlob rearAxleRightWheelPhysicsMaterialExtraInfosBlobReference,
            float velocityInKmph,
            out float pitchOscillationAmplitude,
            out float pitchOscillationFrequency,
            out float rollOscillationAmplitude,
            out float rollOscillationFrequency,
            out float rollOscillationHighFrequency
        )
        {
            int count = 0;
            pitchOscillationAmplitude = 0.0f;
            pitchOscillationFrequency = 0.0f;
            rollOscillationAmplitude = 0.0f;
            rollOscillationFrequency = 0.0f;
            rollOscillationHighFrequency = 0.0f;

            if (frontAxleLeftWheelPhysicsMaterialExtraInfosBlobReference.IsValid())
            {
                frontAxleLeftWheelPhysicsMaterialExtraInfosBlobReference.GetOscillationCoefficients(
                    velocityInKmph, out var pitchOscillationAmplitudeTemp, out var pitchOscillationFrequencyTemp,
                    out var rollOscillationAmplitudeTemp, out var rollOscillationFrequencyTemp,
                    out var rollOscillationHighFrequencyTemp
                );
                pitchOscillationAmplitude += pitchOscillationAmplitudeTemp;
                pitchOscillationFrequency += pitchOscillationFrequencyTemp;
                rollOscillationAmplitude += rollOscillationAmplitudeTemp;
                rollOscillationFrequency += rollOscillationFrequencyTemp;
                rollOscillationHighFrequency += rollOscillationHighFrequencyTemp;
                count++;
            }

            if (frontAxleRightWheelPhysicsMaterialExtraInfosBlobReference.IsValid())
            {
                frontAxleRightWheelPhysicsMaterialExtraInfosBlobReference.GetOscillationCoefficients(
                    velocityInKmph, out var pitchOscillationAmplitudeTemp, out var pitchOscillationFrequencyTemp,
                    out var rollOscillationAmplitudeTemp, out var rollOscillationFrequencyTemp,
                    out var rollOscillationHighFrequencyTemp
                );
                pitchOscillationAmplitude += pitchOscillationAmplitudeTemp;
                pitchOscillationFrequency += pitchOscillationFrequencyTemp;
                rollOscillationAmplitude += rollOscillationAmplitudeTemp;
                rollOscillationFrequency += rollOscillationFrequencyTemp;
                rollOscillationHighFrequency += rollOscillationHighFrequencyTemp;
                count++;
            }

            if (rearAxleLeftWheelPhysicsMaterialExtraInfosBlobReference.IsValid())
            {
                rearAxleLeftWheelPhysicsMaterialExtraInfosBlobReference.GetOscillationCoefficients(
                    velocityInKmph, out var pitchOscillationAmplitudeTemp, out var pitchOscillationFrequencyTemp,
                    out var rollOscillationAmplitudeTemp, out var rollOscillationFrequencyTemp,
                    out var rollOscillationHighFrequencyTemp
                );
                pitchOscillationAmplitude += pitchOscillationAmplitudeTemp;
                pitchOscillationFrequency += pitchOscillationFrequencyTemp;
                rollOscillationAmplitude += rollOscillationAmplitudeTemp;
                rollOscillationFrequency += rollOscillationFrequencyTemp;
                rollOscillationHighFrequency += rollOscillationHighFrequencyTemp;
                count++;
            }

            if (rearAxleRightWheelPhysicsMaterialExtraInfosBlobReference.IsValid())
            {
                rearAxleRightWheelPhysicsMaterialExtraInfosBlobReference.GetOscillationCoefficients(
                    velocityInKmph, out var pitchOscillationAmplitudeTemp, out var pitchOscillationFrequencyTemp,
                    out var rollOscillationAmplitudeTemp, out var rollOscillationFrequencyTemp,
                    out var rollOscillationHighFrequencyTemp
                );
                pitchOscillationAmplitude += pitchOscillationAmplitudeTemp;
                pitchOscillationFrequency += pitchOscillationFrequencyTemp;
                rollOscillationAmplitude += rollOscillationAmplitudeTemp;
                rollOscillationFrequency += rollOscillationFrequencyTemp;
                rollOscillationHighFrequency += rollOscillationHighFrequencyTemp;
                count++;
            }

            if (count > 0)
            {
                pitchOscillationAmplitude /= count;
                pitchOscillationFrequency /= count;
                rollOscillationAmplitude /= count;
                rollOscillationFrequency /= count;
                rollOscillationHighFrequency /= count;
            }
        }

        /// <summary>
        /// Example: a start curve giving 50 and an end curve giving 90 with a ratio of 0.25 give
        /// 60. Negative results are clamped to 0.
        /// </summary>
        private void SetAeroFromCurves(float absLongitudinalVelocityInKmph, float absLateralVelocityInKmph)
		{
			var aeroDampingInKgAtStart = _startAeroDampingInKgCurve.Evaluate(absLongitudinalVelocityInKmph);
			var aeroDampingInKgAtEnd = _endAeroDampingInKgCurve.Evaluate(absLongitudinalVelocityInKmph);
			_aeroDampingInKg = math.max(0.0f, math.lerp(aeroDampingInKgAtStart,aeroDampingInKgAtEnd,_aeroDampingLevelRatio));
			_aeroLateralDampingInKg = math.max(0.0f, _aeroLateralDampingInKgCurve.Evaluate(absLateralVelocityInKmph));
			_aeroLoadInKg = GetAeroLoadInKg(absLongitudinalVelocityInKmph);
			_aeroGroundLoadInKg = GetAeroGroundLoadInKg(absLongitudinalVelocityInKmph);
		}
		
		/// <summary>
		/// Samples the load curve without changing any state and clamps negative values to 0.
		/// </summary>
		public float GetAeroLoadInKg(float absVelocityInKmph)
		{
			return math.max(0.0f, _aeroLoadInKgCurve.Evaluate(absVelocityInKmph));
		}
		
		public float GetAeroGroundLoadInKg(float absVelocityInKmph)
		{
			return math.max(0.0f, _aeroGroundLoadInKgCurve.Evaluate(absVelocityInKmph));
		}

		/// <summary>
		/// Example: load coefficients of 0.8 and 0.5 give 0.4; a zero on either axle gives 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal float ComputeSkiingCoefficient(in NativeAxle frontAxle, in NativeAxle rearAxle)
        {
            return math.clamp(frontAxle.ClampedLoadCoefficient * rearAxle.ClampedLoadCoefficient, 0.0f, 1.0f);
        }

        internal void SimulateLateralFriction(float timeStep, ref NativeVehicleDynamics nativeDynamics,
			ref NativeAxle frontAxle, ref NativeAxle rearAxle)
		{
			// Cleared first so that a step without Hub contact on both axles reports zero rather
			// than the previous impulse.
			_lateralFrictionAngularImpulse = float3.zero;
            // Combined lateral friction is solved on the axles' hubs, so only when both axles are in
            // the Hub contact type. Otherwise the angular impulse stays zero for this step.
            if (frontAxle.GroundContactType == GroundContactType.Hub && rearAxle.GroundContactType == GroundContactType.Hub)
            {
                var frontAxleContactInfos = frontAxle.ContactInfos;
                var rearAxleContactInfos = rearAxle.ContactInfos;
                var frontAxleNativeHub = frontAxle.NativeHub;
                var rearAxleNativeHub = rearAxle.NativeHub;
                var frontAxleFrictionState = frontAxleNativeHub.FrictionState;
                var rearAxleFrictionState = rearAxleNativeHub.FrictionState;
                var frontAxleContactPatch = frontAxleNativeHub.NativeContactPatch;
                var rearAxleContactPatch = rearAxleNativeHub.NativeContactPatch;
                NativeContactPatch.TrySimulateLateralFrictionImpulse(timeStep, ref nativeDynamics,
                    frontAxleContactInfos, rearAxleContactInfos,
                    frontAxle.NativeSuspension.LoadImpulse, rearAxle.NativeSuspension.LoadImpulse,
                    frontAxle.FrictionImpulsesCombination, rearAxle.FrictionImpulsesCombination,
                    ref frontAxleFrictionState, ref rearAxleFrictionState,
                    ref frontAxleContactPatch, ref rearAxleContactPatch,
                    out _lateralFrictionAngularImpulse);
                // The solver's updated contact patches and friction states are written back to
                // each axle.
                frontAxle.UpdateValues(frontAxleContactPatch, frontAxleFrictionState);
                rearAxle.UpdateValues(rearAxleContactPatch, rearAxleFrictionState);
            }
			
		}

		/// <summary>
		/// Uses the absolute value of weight.y, so the sign convention of the weight does not
		/// matter. Example: -11772 with a ratio of 0.55 gives 6474.6.
		/// </summary>
		private float ComputeAxleSpringForceAtRest(float3 weight, CarDynamicsData carDynamicsData, FourWheelAxle axle)
		{
			var weightScalar = math.abs(weight.y);
			var loadBalancingRatio = carDynamicsData.ComputeLoadBalancingRatio(axle);
			return weightScalar * loadBalancingRatio;
		}

		/// <summary>
		/// A steering angle of float.MaxValue returns false with both outputs set to MaxValue.
		/// Otherwise, with a nonzero ratio, the tangent is divided by (1 ∓ ratio * tan). Example: a
		/// ratio of 0.3 at 0.2 rad gives about 0.2126 rad on the left and 0.1888 rad on the right.
		/// A ratio of 0 copies the input to both wheels.
		/// </summary>
		private bool TryComputeSteeringAngles(float steeringAngle, out float leftWheelSteeringAngle,
			out float rightWheelSteeringAngle)
		{
			if (steeringAngle == float.MaxValue)
			{
				leftWheelSteeringAngle = float.MaxValue;
				rightWheelSteeringAngle = float.MaxValue;
				return false;
			}

			if (_ackermanRatio != 0)
			{
				var tanByAlpha = math.tan(steeringAngle);
				var tanByAlphaPlusD = tanByAlpha / (1.0f - _ackermanRatio * tanByAlpha);
				var tanByAlphaMinusD = tanByAlpha / (1.0f + _ackermanRatio * tanByAlpha);
				leftWheelSteeringAngle = math.atan(tanByAlphaPlusD);
				rightWheelSteeringAngle = math.atan(tanByAlphaMinusD);
			}
			else
			{
				leftWheelSteeringAngle = steeringAngle;
				rightWheelSteeringAngle = steeringAngle;
			}

			return true;
		}

		/// <summary>
		/// Clears the per-step outputs and the pitch and roll angles; the oscillator states,
		/// sampled aero values and configuration are kept.
		/// </summary>
		internal void Reset()
		{
			_lateralFrictionImpulse = float3.zero;
			_lateralFrictionAngularImpulse = float3.zero;
            _pitchAngleInDeg = 0.0f;
            _rollAngleInDeg = 0.0f;
			_isOnRoadSide = false;
			_localDragImpulse = float3.zero;
			_localSideForceImpulse = float3.zero;
		}
    }
}
