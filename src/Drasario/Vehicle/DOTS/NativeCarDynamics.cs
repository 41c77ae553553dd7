/*
 * Steps one vehicle's drivetrain, two axles, body-level wheel element and suspension-stop
 * constraints against a NativeVehicleDynamics that callers pass in on every call. Init chains
 * integer ids engine→clutch→gearbox→differential→front and rear axles, then ApplyData loads
 * parameters and sets which axles the differential drives. A step runs PreUpdate, then Update
 * (PreSimulate, UpdateState, Simulate, PostSimulate), then LateUpdate once the physics step is
 * done. Within a step, velocities travel backward from axles to engine in UpdateInputVelocity and
 * forward from engine to axles in UpdateOutputVelocity. Sub-elements and wheels are read into
 * locals, changed and assigned back.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Plane = UnityEngine.Plane;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// NativeCarDynamics combines the individual dynamics of a vehicle.
    /// Two steps are involved in this process:
    /// - Initialization: by calling the Init function.
    /// - Simulation: by calling the Update function.
    /// </summary>
    [BurstCompile]
    public struct NativeCarDynamics
    {
        /// <summary>
        /// Handles the whole-vehicle wheel work (steering, lateral friction, roll and pitch); it
        /// receives both axles by ref so it can change their wheels.
        /// </summary>
        internal NativeFourWheelElement NativeFourWheelElement;
        /// <summary>
        /// Drivetrain stages; Init gives them ids 0 to 3 in this order, and each later stage takes
        /// the previous one's output shaft.
        /// </summary>
        internal NativeEngine NativeEngine;
        internal NativeClutch NativeClutch;
        internal NativeGearBox NativeGearBox;
        internal NativeDifferential NativeDifferential;

        /// <summary>
        /// Read-only wheel accessors. Code in this file changes a wheel by reading it from its axle
        /// into a local, editing the local and assigning it back to the axle.
        /// </summary>
        internal NativeWheel FrontRightWheel => NativeFrontAxle.RightWheel;
        internal NativeWheel FrontLeftWheel => NativeFrontAxle.LeftWheel;
        internal NativeWheel RearRightWheel => NativeRearAxle.RightWheel;
        internal NativeWheel RearLeftWheel => NativeRearAxle.LeftWheel;

        /// <summary>
        /// The front axle takes the differential's first output shaft and the rear axle its second,
        /// matching the output ids Init registers.
        /// </summary>
        public NativeAxle NativeFrontAxle;
        public NativeAxle NativeRearAxle;

        /// <summary>
        /// Built in Init with four slots. PreSimulate and PostSimulate index them 0 front-left, 1
        /// front-right, 2 rear-left, 3 rear-right.
        /// </summary>
        private NativeSuspensionConstraintSolver _nativeSuspensionConstraintSolver;


        internal bool IsOnRoadSide => NativeFourWheelElement.IsOnRoadSide;
        public float3 LateralFrictionImpulse => NativeFourWheelElement.LateralFrictionImpulse;
        public float3 LateralFrictionAngularImpulse => NativeFourWheelElement.LateralFrictionAngularImpulse;
        /// <summary>
        /// Whole-vehicle suspension impulse is the sum of the two axles' impulses.
        /// </summary>
        internal float3 SuspensionImpulse => NativeFrontAxle.NativeSuspension.SuspensionImpulse + NativeRearAxle.NativeSuspension.SuspensionImpulse;
        public float3 SuspensionAngularImpulse => NativeFrontAxle.NativeSuspension.SuspensionAngularImpulse + NativeRearAxle.NativeSuspension.SuspensionAngularImpulse;

        public float RollAngleInDeg => NativeFourWheelElement.RollAngleInDeg;
        public float PitchAngleInDeg => NativeFourWheelElement.PitchAngleInDeg;

        #region Initialization

        /// <summary>
        /// Order matters: ids must exist before ApplyData reads NativeDifferential.Id, the axle
        /// grounds are set up after the data is applied, and ground clearance is computed last
        /// because it needs those grounds.
        /// </summary>
        public void Init(ref NativeVehicleDynamics nativeDynamics, CarDynamicsData carDynamicsData, DynamicsSimulationMode dynamicsSimulationMode, ControlMode controlMode, GearBoxRatios gearboxRatios, DynamicSettings dynamicSettings, DifferentialRatios differentialRatios, FourWheelElementTransform fourWheelElementTransform)
        {
            // Four constraint slots, one per wheel. The flag from the axle data decides whether
            // suspension stops are used.
            _nativeSuspensionConstraintSolver = new NativeSuspensionConstraintSolver(4, carDynamicsData.FourWheelElementData.UseSuspensionStops);

            // -1 marks a stage with no input. The axles also start at -1, and ApplyData sets their
            // real input.
            int noInputId = -1;
            int id = 0;

            NativeFourWheelElement.Init();

            // Post-increment chains the ids: the engine gets 0 and registers output 1, the clutch
            // gets 1 and registers output 2, the gearbox gets 2 and registers 3, and the
            // differential gets 3.
            NativeEngine.Init(id++, noInputId);
            NativeEngine.AddOutputId(id);
            NativeClutch.Init(id++, noInputId);
            NativeClutch.AddOutputId(id);
            NativeGearBox.Init(id++, noInputId);
            NativeGearBox.AddOutputId(id);
            NativeDifferential.Init(id++, noInputId, differentialRatios);

            // Both axles use the same hub ground contact type.
            GroundContactType groundContactType = GroundContactType.Hub;

            // The axle transform is optional; without a four-wheel transform each axle is
            // initialised with null.
            AxleTransform frontAxleTransform = null;
            if (fourWheelElementTransform != null)
            {
                frontAxleTransform = fourWheelElementTransform.GetAxleTransform(FourWheelAxle.Front);
            }
            // The front axle takes id 4, and id has already moved to 5, so id - 1 registers 4 as
            // the differential's first output.
            NativeFrontAxle.Init(id++, -1, groundContactType, frontAxleTransform);
            NativeDifferential.AddOutputId(id - 1);

            AxleTransform rearAxleTransform = null;
            if (fourWheelElementTransform != null)
            {
                rearAxleTransform = fourWheelElementTransform.GetAxleTransform(FourWheelAxle.Rear);
            }
            // The rear axle takes id 5, registered as the differential's second output through id
            // - 1 = 5.
            NativeRearAxle.Init(id++, -1, groundContactType, rearAxleTransform);
            NativeDifferential.AddOutputId(id - 1);


            ApplyData(nativeDynamics, carDynamicsData, dynamicSettings, gearboxRatios);

            NativeFrontAxle.InitGround(nativeDynamics);
            NativeRearAxle.InitGround(nativeDynamics);

            // The default clearance is kept as a reference, and the live clearance starts equal to
            // it. LateUpdate recomputes the live value every step.
            nativeDynamics.GroundClearanceDefault = ComputeGroundClearance(in nativeDynamics);
            nativeDynamics.GroundClearance = nativeDynamics.GroundClearanceDefault;

        }

        /// <summary>
        /// Sets per-element parameters and the axle drive routing. It reads NativeDifferential.Id,
        /// so Init must have run first.
        /// </summary>
        public void ApplyData(NativeVehicleDynamics nativeDynamics, CarDynamicsData carDynamicsData, DynamicSettings dynamicSettings, GearBoxRatios gearboxRatios)
        {
            NativeFourWheelElement.ApplyData(carDynamicsData, ref NativeDifferential, ref NativeFrontAxle, ref NativeRearAxle, nativeDynamics.Weight, dynamicSettings);

            NativeEngine.ApplyData(carDynamicsData.EngineData, dynamicSettings);
            NativeClutch.ApplyData(carDynamicsData.ClutchData);

            // The gearbox velocity table needs the engine's scaled red-line rate, so the engine
            // data must be applied before this line and the gearbox data after it.
            gearboxRatios.UpdateLongitudinalVelocityAtRedLineArray(NativeEngine.RedLineRpsWithScale, carDynamicsData.ComputeAverageDrivenWheelRadius());

            NativeGearBox.ApplyData(carDynamicsData.GearBoxData, gearboxRatios, dynamicSettings);

            // The ratio between the two axles' output velocities matters only when both axles are
            // driven; otherwise it stays 1.
            float outputVelocityRatio = 1f;
            if (carDynamicsData.DriveMode == DriveMode.FourWheels)
            {
                outputVelocityRatio = carDynamicsData.FourWheelElementData.ComputeOutputVelocityRatioBetweenAxle();
            }
            NativeDifferential.ApplyData(carDynamicsData.DifferentialData, carDynamicsData.ComputeDrivenCoefficient(FourWheelAxle.Front), outputVelocityRatio);

            // An axle left at -1 has no drivetrain input, so it is undriven.
            int frontAxleInputId = -1;
            int rearAxleInputId = -1;
            switch (carDynamicsData.DriveMode)
            {
                case DriveMode.FourWheels:
                    frontAxleInputId = NativeDifferential.Id;
                    rearAxleInputId = NativeDifferential.Id;
                    break;
                case DriveMode.FrontWheels:
                    frontAxleInputId = NativeDifferential.Id;
                    break;
                case DriveMode.RearWheels:
                    rearAxleInputId = NativeDifferential.Id;
                    break;
                // An unknown drive mode is handled as rear-wheel drive and logged.
                default:
                    rearAxleInputId = NativeDifferential.Id;
                    IDrasarioLogger.LogError<VehicleRuntimeTags.NativeCarDynamicsLoggerTag>("Unmanage DriveMode: " + carDynamicsData.DriveMode, null);
                    break;
            }

            NativeFrontAxle.SetInputId(frontAxleInputId);
            // The spring force at rest is the share of the weight carried by this axle; see
            // ComputeAxleSpringForceAtRest for a worked value.
            float springForceAtRestFront = ComputeAxleSpringForceAtRest(nativeDynamics, carDynamicsData, FourWheelAxle.Front);
            NativeFrontAxle.ApplyData(carDynamicsData.FourWheelElementData.GetAxleData(FourWheelAxle.Front), dynamicSettings, springForceAtRestFront, carDynamicsData.ComputeDrivenCoefficient(FourWheelAxle.Front), carDynamicsData.FourWheelElementData.UseSuspensionStops);

            NativeRearAxle.SetInputId(rearAxleInputId);
            float springForceAtRestRear = ComputeAxleSpringForceAtRest(nativeDynamics, carDynamicsData, FourWheelAxle.Rear);
            NativeRearAxle.ApplyData(carDynamicsData.FourWheelElementData.GetAxleData(FourWheelAxle.Rear), dynamicSettings, springForceAtRestRear, carDynamicsData.ComputeDrivenCoefficient(FourWheelAxle.Rear), carDynamicsData.FourWheelElementData.UseSuspensionStops);

        }

        #endregion Initialization

        #region Simulation

        /// <summary>
        /// This function set the velocities of all the wheels and the dynamics based on
        /// <paramref name="longitudinalVelocity"/>.
        /// </summary>
        public void InitializeLongitudinalVelocity(ref NativeVehicleDynamics nativeVehicleDynamics, float longitudinalVelocity, float deltaTime,
            PhysicsWorld physicsWorld)
        {
            // Unlocks motion and activates physics so the step run at the end of this method
            // actually simulates.
            nativeVehicleDynamics.IsMotionLocked = false;
            nativeVehicleDynamics.PhysicsState = DynamicsPhysicsState.Activated;

            nativeVehicleDynamics.LongitudinalVelocity = longitudinalVelocity;

            // Each wheel's angular velocity is set from the same longitudinal velocity, so all
            // four wheels start in agreement with the body speed.
            var frontLeftWheel = NativeFrontAxle.LeftWheel;
            frontLeftWheel.SetAngularVelocityFromPerfectLongitudinalVelocity(longitudinalVelocity);
            NativeFrontAxle.LeftWheel = frontLeftWheel;

            var frontRightWheel = NativeFrontAxle.RightWheel;
            frontRightWheel.SetAngularVelocityFromPerfectLongitudinalVelocity(longitudinalVelocity);
            NativeFrontAxle.RightWheel = frontRightWheel;

            var rearLeftWheel = NativeRearAxle.LeftWheel;
            rearLeftWheel.SetAngularVelocityFromPerfectLongitudinalVelocity(longitudinalVelocity);
            NativeRearAxle.LeftWheel = rearLeftWheel;

            var rearRightWheel = NativeRearAxle.RightWheel;
            rearRightWheel.SetAngularVelocityFromPerfectLongitudinalVelocity(longitudinalVelocity);
            NativeRearAxle.RightWheel = rearRightWheel;

            // The gearbox may choose a ratio that suits this speed and may change the clutch
            // control while doing so, so the control is passed by ref and written back.
            ClutchControl clutchControl = NativeClutch.Control;
            NativeGearBox.GearBoxControl.TryUpdateRatioIdFromVelocity(longitudinalVelocity, ref clutchControl);
            NativeClutch.Control = clutchControl;

            // A default buffer means no collision events are supplied for this priming step.
            DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer = default;
            // Runs one full step straight away so that every element's state matches the new
            // velocity.
            PreUpdate(ref nativeVehicleDynamics, deltaTime, physicsWorld);
            Update(ref nativeVehicleDynamics, in collisionEventArgsBuffer, deltaTime, physicsWorld);
        }

        internal void PreUpdate(ref NativeVehicleDynamics nativeDynamics, float deltaTime, PhysicsWorld physicsWorld)
        {
            nativeDynamics.PreUpdate(deltaTime, physicsWorld);
        }

        /// <summary>
        /// doNotUpdateControl skips control and state updates and forces simulation even when the
        /// vehicle is inactive. doNotUpdateTransmission leaves the engine-to-differential chain
        /// untouched.
        /// </summary>
        internal void Update(ref NativeVehicleDynamics nativeDynamics, in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer, float deltaTime,
            PhysicsWorld physicsWorld, bool doNotUpdateControl = false, bool doNotUpdateTransmission = false)
        {

            PreSimulate(ref nativeDynamics, deltaTime, physicsWorld, doNotUpdateControl, doNotUpdateTransmission);

            if (!doNotUpdateControl)
            {
                UpdateState(ref nativeDynamics, deltaTime);
            }

            // The vehicle is simulated when it is active, or always when control updates are
            // skipped, because UpdateState did not run to decide activity.
            if (nativeDynamics.IsActive || doNotUpdateControl)
            {
                Simulate(ref nativeDynamics, in collisionEventArgsBuffer, deltaTime, doNotUpdateTransmission);
                PostSimulate(ref nativeDynamics, deltaTime);

                CheckIfVehicleIsOnBrake(ref nativeDynamics);
            }
            else if (!nativeDynamics.IsActive)
            {
                // While the vehicle is inactive and barely moving, every wheel's contact patch is
                // reset and its slip ratio set to zero, so no leftover slip carries into the next
                // active step.
                if (nativeDynamics.IsMovingVerySlowly)
                {
                    var wheel = NativeFrontAxle.LeftWheel;
                    var cp = wheel.NativeContactPatch;
                    cp.Reset();
                    cp.SetSlipRatio(0f, wheel.IsInTheAir);
                    wheel.NativeContactPatch = cp;
                    NativeFrontAxle.LeftWheel = wheel;
                    wheel = NativeFrontAxle.RightWheel;
                    cp = wheel.NativeContactPatch;
                    cp.Reset();
                    cp.SetSlipRatio(0.0f, wheel.IsInTheAir);
                    wheel.NativeContactPatch = cp;
                    NativeFrontAxle.RightWheel = wheel;
                    wheel = NativeRearAxle.LeftWheel;
                    cp = wheel.NativeContactPatch;
                    cp.Reset();
                    cp.SetSlipRatio(0.0f, wheel.IsInTheAir);
                    wheel.NativeContactPatch = cp;
                    NativeRearAxle.LeftWheel = wheel;
                    wheel = NativeRearAxle.RightWheel;
                    cp = wheel.NativeContactPatch;
                    cp.Reset();
                    cp.SetSlipRatio(0.0f, wheel.IsInTheAir);
                    wheel.NativeContactPatch = cp;
                    NativeRearAxle.RightWheel = wheel;
                }
                // Even with the vehicle inactive the engine is still post-simulated, with no
                // upstream shaft, so its own state keeps advancing.
                NativeEngine.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeShaft.NULL,
                    ref nativeDynamics);
            }
            else
            {
                NativeEngine.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeShaft.NULL, ref nativeDynamics);
            }
        }

        /// <summary>
        /// Feeds the body-state update with air and ground flags and with whether the engine is
        /// actually driving the wheels.
        /// </summary>
        private void UpdateState(ref NativeVehicleDynamics nativeDynamics, float deltaTime)
        {
            bool engineIsActive = false;
            // The engine counts as active only when the clutch is not disengaged, the gearbox is
            // not in neutral and the throttle position is above zero.
            if (!NativeClutch.IsDisengaged && !NativeGearBox.IsAtNeutralState)
            {
                if (NativeEngine.Control.Position > 0)
                {
                    engineIsActive = true;
                }
            }

            nativeDynamics.UpdateState(deltaTime, IsInTheAir(), IsVeryFarFromGround(), engineIsActive);

        }

        /// <summary>
        /// Order: body pre-step, controls, backward velocity pass, drivetrain pre-step, wheel
        /// element and axles, forward velocity pass, then the suspension-stop constraint setup.
        /// </summary>
        private void PreSimulate(ref NativeVehicleDynamics nativeDynamics, float deltaTime, PhysicsWorld physicsWorld,
            bool doNotUpdateControl = false, bool doNotUpdateTransmission = false)
        {
            nativeDynamics.PreSimulate(deltaTime, physicsWorld);

            if (!doNotUpdateControl)
            {
                // Gearbox control can change the engine, clutch and braking controls together, so
                // all three are read into locals, passed by ref and written back.
                EngineControl engineControl = NativeEngine.Control;
                BrakingControl brakingControl = nativeDynamics.BrakingControl;
                ClutchControl clutchControl = NativeClutch.Control;
                NativeGearBox.UpdateControl(deltaTime, nativeDynamics.DynamicsSimulationMode, nativeDynamics,
                    NativeEngine.RedLineRpsWithScale, NativeEngine.IsAboveRedLine, NativeEngine.IsAtIdleVelocity, ref engineControl, ref clutchControl, ref brakingControl);
                nativeDynamics.BrakingControl = brakingControl;
                NativeEngine.Control = engineControl;
                NativeClutch.Control = clutchControl;

                // The body, engine and clutch controls update after the gearbox so they act on
                // whatever it just decided.
                nativeDynamics.UpdateControl(deltaTime);
                NativeEngine.UpdateControl(deltaTime, nativeDynamics.LongitudinalVelocity);
                NativeClutch.UpdateControl(deltaTime);
            }

            if (!doNotUpdateTransmission)
            {
                // Shaft data is refreshed first, then wheel velocities are pushed back toward the
                // engine, with the clutched velocity updated on this pass only.
                UpdateInputOutputData();
                UpdateInputVelocity(nativeDynamics, true);

                // If the engine is disengaged it stays in a free-wheel configuration
                bool disengaged = false;
                // A global ratio of zero means no drive path through the gearbox, so the engine is
                // treated as free-wheeling in the same way as with a disengaged clutch.
                if (NativeClutch.IsDisengaged || (NativeGearBox.GlobalRatioOutputInput == 0))
                {
                    disengaged = true;
                }
                NativeEngine.PreSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, disengaged, ref nativeDynamics);
                NativeClutch.PreSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, ref nativeDynamics);
                NativeGearBox.PreSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, ref nativeDynamics);
                NativeDifferential.PreSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, ref nativeDynamics);
            }

            NativeFourWheelElement.PreSimulate(deltaTime, ref nativeDynamics, ref NativeFrontAxle, ref NativeRearAxle);

            NativeFrontAxle.PreSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, ref nativeDynamics);

            NativeRearAxle.PreSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, ref nativeDynamics);

            if (!doNotUpdateTransmission)
            {
                // After the axles' pre-step, the engine-side velocities are pushed forward again
                // so the axles start Simulate with matching input velocities.
                UpdateOutputVelocity(nativeDynamics);
            }

            // A wheel's constraint is enabled only while its suspension is in the upper stop and
            // its slot is still usable. PostSimulate marks a slot usable again once the wheel
            // leaves the stop.
            if (_nativeSuspensionConstraintSolver.IsActive)
            {
                bool isIntoUpperStopFrontLeft = NativeFrontAxle.LeftWheel.NativeSuspension.IsIntoUpperStop;
                bool isIntoUpperStopFrontRight = NativeFrontAxle.RightWheel.NativeSuspension.IsIntoUpperStop;
                bool isIntoUpperStopRearLeft = NativeRearAxle.LeftWheel.NativeSuspension.IsIntoUpperStop;
                bool isIntoUpperStopRearRight = NativeRearAxle.RightWheel.NativeSuspension.IsIntoUpperStop;

                // Anchor is the center of mass minus the wheel hotspot's local position. For
                // example, a center of mass at (0, 0.5, 0.1) and a hotspot at (0.8, 0.3, 1.4) give
                // (-0.8, 0.2, -1.3).
                float3 frontLeftConstraintAnchorPoint = nativeDynamics.LocalCenterOfMass - NativeFrontAxle.LeftWheel.HotspotLocalPosition;
                float3 frontRightConstraintAnchorPoint = nativeDynamics.LocalCenterOfMass - NativeFrontAxle.RightWheel.HotspotLocalPosition;
                float3 rearLeftConstraintAnchorPoint = nativeDynamics.LocalCenterOfMass - NativeRearAxle.LeftWheel.HotspotLocalPosition;
                float3 rearRightConstraintAnchorPoint = nativeDynamics.LocalCenterOfMass - NativeRearAxle.RightWheel.HotspotLocalPosition;

                // The anchor's y is set to 0, so (-0.8, 0.2, -1.3) becomes (-0.8, 0, -1.3), and
                // the constraint axis is world up.
                _nativeSuspensionConstraintSolver.PreSimulate(isIntoUpperStopFrontLeft && _nativeSuspensionConstraintSolver.GetIsUsable(0), new float3(frontLeftConstraintAnchorPoint.x, 0f, frontLeftConstraintAnchorPoint.z), math.up(),
                    isIntoUpperStopFrontRight && _nativeSuspensionConstraintSolver.GetIsUsable(1), new float3(frontRightConstraintAnchorPoint.x, 0f, frontRightConstraintAnchorPoint.z), math.up(),
                    isIntoUpperStopRearLeft && _nativeSuspensionConstraintSolver.GetIsUsable(2), new float3(rearLeftConstraintAnchorPoint.x, 0f, rearLeftConstraintAnchorPoint.z), math.up(),
                    isIntoUpperStopRearRight && _nativeSuspensionConstraintSolver.GetIsUsable(3), new float3(rearRightConstraintAnchorPoint.x, 0f, rearRightConstraintAnchorPoint.z), math.up());
            }
        }

        /// <summary>
        /// The constraint solver acts before body integration, the wheel element and axles follow,
        /// and lateral friction comes after the axles have produced their forces.
        /// </summary>
        private void Simulate(ref NativeVehicleDynamics nativeDynamics, in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer, float deltaTime,
            bool doNotUpdateTransmission = false)
        {
            _nativeSuspensionConstraintSolver.Simulate(ref nativeDynamics);
            nativeDynamics.Simulate(deltaTime);

            // The grounded flag passed here is true when at least one axle is not in the air.
            NativeFourWheelElement.Simulate(in collisionEventArgsBuffer, deltaTime, !IsInTheAir(), nativeDynamics.DynamicsSimulationMode,
                ref nativeDynamics, ref NativeFrontAxle, ref NativeRearAxle);

            NativeFrontAxle.Simulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeDifferential.NativeShaftOutputFirst, ref nativeDynamics);
            NativeRearAxle.Simulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeDifferential.NativeShaftOutputSecond, ref nativeDynamics);

            NativeFourWheelElement.SimulateLateralFriction(deltaTime, ref nativeDynamics, ref NativeFrontAxle, ref NativeRearAxle);

            if (!doNotUpdateTransmission)
            {
                // The backward velocity pass here leaves the clutched velocity untouched; only
                // PreSimulate updates it.
                UpdateInputVelocity(nativeDynamics, false);

                // Each drivetrain stage is simulated with its upstream stage's output shaft, and
                // the engine, as the first stage, gets NativeShaft.NULL.
                NativeEngine.Simulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeShaft.NULL, ref nativeDynamics);
                NativeClutch.Simulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeEngine.NativeShaftOutput, ref nativeDynamics);
                NativeGearBox.Simulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeClutch.NativeShaftOutput, ref nativeDynamics);
                NativeDifferential.Simulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeGearBox.NativeShaftOutput, ref nativeDynamics);

                // The forward pass hands the new drivetrain velocities to the axles before
                // PostSimulate.
                UpdateOutputVelocity(nativeDynamics);
            }
        }

        private void PostSimulate(ref NativeVehicleDynamics nativeDynamics, float deltaTime)
        {
            // Nothing else in this file sets a slot usable, so a slot's constraint stays available
            // only after its wheel has left the upper stop here.
            bool isIntoUpperStopFrontLeft = NativeFrontAxle.LeftWheel.NativeSuspension.IsIntoUpperStop;
            bool isIntoUpperStopFrontRight = NativeFrontAxle.RightWheel.NativeSuspension.IsIntoUpperStop;
            bool isIntoUpperStopRearLeft = NativeRearAxle.LeftWheel.NativeSuspension.IsIntoUpperStop;
            bool isIntoUpperStopRearRight = NativeRearAxle.RightWheel.NativeSuspension.IsIntoUpperStop;

            if (!isIntoUpperStopFrontLeft) _nativeSuspensionConstraintSolver.SetIsUsable(0, true);
            if (!isIntoUpperStopFrontRight) _nativeSuspensionConstraintSolver.SetIsUsable(1, true);
            if (!isIntoUpperStopRearLeft) _nativeSuspensionConstraintSolver.SetIsUsable(2, true);
            if (!isIntoUpperStopRearRight) _nativeSuspensionConstraintSolver.SetIsUsable(3, true);

            NativeFourWheelElement.PostSimulate(deltaTime, ref nativeDynamics, ref NativeFrontAxle, ref NativeRearAxle);
            nativeDynamics.PostSimulate(deltaTime);

            // Same upstream-shaft order as in Simulate: engine with no input, then clutch,
            // gearbox, differential, and the axles with their differential outputs.
            NativeEngine.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeShaft.NULL, ref nativeDynamics);
            NativeClutch.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeEngine.NativeShaftOutput, ref nativeDynamics);
            NativeGearBox.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode,
                NativeClutch.NativeShaftOutput, ref nativeDynamics);
            NativeDifferential.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeGearBox.NativeShaftOutput, ref nativeDynamics);
            NativeFrontAxle.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeDifferential.NativeShaftOutputFirst, ref nativeDynamics);
            NativeRearAxle.PostSimulate(deltaTime, nativeDynamics.DynamicsSimulationMode, NativeDifferential.NativeShaftOutputSecond, ref nativeDynamics);
        }

        /// <summary>
        /// Stops the vehicle outright once it is slow, barely rotating, has at least one axle
        /// touching the ground and the gearbox's neutral-to-handbrake timer has run long enough.
        /// </summary>
        private void CheckIfVehicleIsOnBrake(ref NativeVehicleDynamics nativeVehicleDynamics)
        {
            if (nativeVehicleDynamics.IsMovingSlowly && nativeVehicleDynamics.IsRotatingVerySlowly && !IsInTheAir())
            {
                if (NativeGearBox.GearBoxControl.IsNeutralToHandBrakeActivationStateTimerLongEnough())
                {
                    nativeVehicleDynamics.ClearVelocity();
                }
            }
        }

        /// <summary>
        /// This function should be called after a physics simulation update has been done.
        /// </summary>
        internal void LateUpdate(ref NativeVehicleDynamics nativeDynamics, ref NativeVehicleDynamicsInfos nativeDynamicsInfos, float deltaTime,
            in LocalTransform localTransform, float3 physicsLinearVelocity, float3 physicsAngularVelocity)
        {
            nativeDynamics.LateUpdate(ref nativeDynamicsInfos, deltaTime, in localTransform, physicsLinearVelocity, physicsAngularVelocity);

            // Max lateral friction impulses add up across both axles, while the slipping
            // coefficient is averaged: front 0.2 and rear 0.6 give 0.4.
            nativeDynamicsInfos.MaxLateralFrictionImpulse = NativeFrontAxle.MaxLateralFrictionImpulse + NativeRearAxle.MaxLateralFrictionImpulse;
            nativeDynamicsInfos.AverageLateralSlippingCoef = (NativeFrontAxle.LateralSlippingCoef + NativeRearAxle.LateralSlippingCoef) * 0.5f;

            NativeFrontAxle.LateUpdate(deltaTime, nativeDynamics);
            NativeRearAxle.LateUpdate(deltaTime, nativeDynamics);

            // Clearance is recomputed from the pose the physics step just produced.
            UpdateGroundClearance(ref nativeDynamics);
        }


        /// <summary>
        /// Resynchronises every element after motion has been set from outside. Steering is
        /// reapplied and shaft data and forward velocities are refreshed; the backward pass does
        /// not run.
        /// </summary>
        internal void PostApplyMotion(ref NativeVehicleDynamics nativeDynamics)
        {
            nativeDynamics.PostSetMotion();
            NativeFourWheelElement.ApplySteeringControl(nativeDynamics.SteeringControl.Angle, ref nativeDynamics, ref NativeFrontAxle, ref NativeRearAxle);
            NativeFourWheelElement.PostSetMotion();

            NativeEngine.PostSetMotion(ref nativeDynamics);
            NativeClutch.PostSetMotion();
            NativeGearBox.PostSetMotion();
            NativeDifferential.PostSetMotion();

            NativeFrontAxle.PostSetMotion(nativeDynamics);
            NativeRearAxle.PostSetMotion(nativeDynamics);

            UpdateInputOutputData();
            UpdateOutputVelocity(nativeDynamics);
        }

        /// <summary>
        /// An unknown axle type is logged and returns a default axle.
        /// </summary>
        internal NativeAxle GetAxle(FourWheelAxle axleType)
        {
            switch (axleType)
            {
                case FourWheelAxle.Front: return NativeFrontAxle;
                case FourWheelAxle.Rear: return NativeRearAxle;
                default:
                    {
                        IDrasarioLogger.LogError<VehicleRuntimeTags.NativeCarDynamicsLoggerTag>("Unknown axleType:" + axleType, null);
                        return default;
                    }
            }
        }


        /// <summary>
        /// Example: a weight of (0, -14715, 0) and a load ratio of 0.55 give 14715 × 0.55 =
        /// 8093.25.
        /// </summary>
        private static float ComputeAxleSpringForceAtRest(NativeVehicleDynamics nativeDynamics, CarDynamicsData carDynamicsData, FourWheelAxle axle)
        {
            // Abs makes the result independent of the sign of the weight's y component.
            float totalWeight = Mathf.Abs(nativeDynamics.Weight.y);
            float axleLoadBalancingRatio = carDynamicsData.ComputeLoadBalancingRatio(axle);
            return totalWeight * axleLoadBalancingRatio;
        }

        /// <summary>
        /// Backward pass: the axles report their output velocities to the differential, which
        /// passes its input velocity to the gearbox, then on to the clutch and finally the engine.
        /// Each step also passes whether the downstream velocity is controlled.
        /// </summary>
        private void UpdateInputVelocity(in NativeVehicleDynamics nativeDynamics, bool updateClutchedVelocity = false)
        {
            NativeRearAxle.UpdateInputVelocity();
            NativeFrontAxle.UpdateInputVelocity();
            NativeDifferential.SetFirstOutputVelocity(NativeFrontAxle.GetOutputVelocity(), NativeFrontAxle.IsAngularVelocityControlled);
            NativeDifferential.SetSecondOutputVelocity(NativeRearAxle.GetOutputVelocity(), NativeRearAxle.IsAngularVelocityControlled);
            NativeDifferential.UpdateInputVelocity();

            NativeGearBox.SetOutputVelocity(NativeDifferential.GetInputVelocity(), NativeDifferential.IsInputVelocityControlled);
            NativeGearBox.UpdateInputVelocity();

            NativeClutch.SetOutputVelocity(NativeGearBox.GetInputVelocity(), NativeGearBox.IsInputVelocityControlled);
            // Only the clutch uses the flag, and it also reads the gearbox output shaft.
            NativeClutch.UpdateInputVelocity(nativeDynamics, NativeGearBox.NativeShaftOutput, updateClutchedVelocity);

            NativeEngine.SetOutputVelocity(NativeClutch.GetInputVelocity(), NativeClutch.IsInputVelocityControlled);
            NativeEngine.UpdateInputVelocity();
        }

        /// <summary>
        /// Forward pass from the engine to the axles. Each stage's input velocity is set with the
        /// controlled flag false before it computes its own output.
        /// </summary>
        private void UpdateOutputVelocity(in NativeVehicleDynamics nativeDynamics)
        {
            NativeEngine.UpdateOutputVelocity();

            NativeClutch.SetInputVelocity(NativeEngine.GetOutputVelocity(), false);
            NativeClutch.UpdateOutputVelocity(nativeDynamics, NativeGearBox.NativeShaftOutput);

            NativeGearBox.SetInputVelocity(NativeClutch.GetOutputVelocity(), false);
            NativeGearBox.UpdateOutputVelocity();

            NativeDifferential.SetInputVelocity(NativeGearBox.GetOutputVelocity(), false);
            NativeDifferential.UpdateOutputVelocity();

            // The front axle reads the differential's first output and the rear axle its second,
            // matching the output ids registered in Init.
            NativeFrontAxle.SetInputVelocity(NativeDifferential.NativeShaftOutputFirst.OutputVelocity, false);
            NativeFrontAxle.UpdateOutputVelocity();

            NativeRearAxle.SetInputVelocity(NativeDifferential.NativeShaftOutputSecond.OutputVelocity, false);
            NativeRearAxle.UpdateOutputVelocity();
        }

        /// <summary>
        /// First walks from the differential back to the engine, letting each stage update its
        /// upstream neighbour's output shaft by ref before the shaft is stored back. Then it walks
        /// forward, refreshing each stage's output data from its upstream shaft.
        /// </summary>
        private void UpdateInputOutputData()
        {
            NativeShaft nativeShaft = NativeGearBox.NativeShaftOutput;
            NativeDifferential.UpdateInputData(ref nativeShaft);
            NativeGearBox.NativeShaftOutput = nativeShaft;

            nativeShaft = NativeClutch.NativeShaftOutput;
            NativeGearBox.UpdateInputData(ref nativeShaft);
            NativeClutch.NativeShaftOutput = nativeShaft;

            nativeShaft = NativeEngine.NativeShaftOutput;
            NativeClutch.UpdateInputData(ref nativeShaft);
            NativeEngine.NativeShaftOutput = nativeShaft;

            NativeClutch.UpdateOutputData(NativeEngine.NativeShaftOutput);
            NativeGearBox.UpdateOutputData(NativeClutch.NativeShaftOutput);
            // Both differential outputs are refreshed from the same gearbox output shaft.
            NativeDifferential.UpdateFirstOutputData(NativeGearBox.NativeShaftOutput);
            NativeDifferential.UpdateSecondOutputData(NativeGearBox.NativeShaftOutput);
        }

        /// <summary>
        /// Driver input goes to the body, the engine and the gearbox; the clutch takes no input
        /// here.
        /// </summary>
        internal void ApplyInputControllerData(ref NativeVehicleDynamics nativeDynamics, in NativeInputControllers inputControllerData)
        {
            nativeDynamics.ApplyInputControllerData(in inputControllerData);
            NativeEngine.ApplyInputControllerData(in inputControllerData);
            NativeGearBox.ApplyInputControllerData(in inputControllerData);
        }


        #endregion Simulation

        #region SetData
        
        /// <summary>
        /// The four ground setters forward to the matching side of the matching axle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetFrontLeftWheelGround(GroundInfos groundInfos)
        {
            NativeFrontAxle.SetLeftWheelGround(groundInfos);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetFrontRightWheelGround(GroundInfos groundInfos)
        {
            NativeFrontAxle.SetRightWheelGround(groundInfos);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetRearLeftWheelGround(GroundInfos groundInfos)
        {
            NativeRearAxle.SetLeftWheelGround(groundInfos);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetRearRightWheelGround(GroundInfos groundInfos)
        {
            NativeRearAxle.SetRightWheelGround(groundInfos);
        }

        /// <summary>
        /// The ratio is only stored here; the four-wheel element reads it when it simulates.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SetDragReductionRatio(float dragReductionRatio)
        {
            NativeFourWheelElement.DragReductionRatio = dragReductionRatio;
        }


        #endregion SetData
        
        #region IsInTheAir

        /// <summary>
        /// True only when both axles are in the air, so a single grounded axle is enough to count
        /// as on the ground. IsFarFromGround and IsVeryFarFromGround follow the same both-axles
        /// rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsInTheAir()
        {
            return NativeFrontAxle.IsInTheAir && NativeRearAxle.IsInTheAir;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsFarFromGround()
        {
            return NativeFrontAxle.IsFarFromGround && NativeRearAxle.IsFarFromGround;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsVeryFarFromGround()
        {
            return NativeFrontAxle.IsVeryFarFromGround && NativeRearAxle.IsVeryFarFromGround;
        }

        #endregion IsInTheAir

        internal void Reset()
        {
            NativeFourWheelElement.Reset();

            NativeEngine.Reset();
            NativeClutch.Reset();
            NativeGearBox.Reset();
            NativeDifferential.Reset();

            NativeFrontAxle.Reset();
            NativeRearAxle.Reset();
        }

        /// <summary>
        /// Prepares an offline run: resets every element, forces input control, normal mode and no
        /// collision, selects the gear and puts all wheels on one flat ground.
        /// </summary>
        public void InitializeForDataGeneration(ref NativeVehicleDynamics nativeDynamics, GearBoxRatio initialRatioId)
        {
            Reset();

            nativeDynamics.ControlMode = ControlMode.Input;
            nativeDynamics.DynamicsSimulationMode = DynamicsSimulationMode.Normal;
            nativeDynamics.HasCollision = false;

            NativeGearBox.RatioId = initialRatioId;

            GroundInfos groundInfos = new GroundInfos();
            float3 upVector = new float3(0f, 1f, 0f);
            // The front-left contact height is the world point of wheel plus hotspot, moved one
            // radius down. A point at y 0.65 with radius 0.33 gives a surface at y 0.32.
            float3 frontLeftPoint = nativeDynamics.GetPoint(FrontLeftWheel.WheelLocalPosition + FrontLeftWheel.HotspotLocalPosition)
                                    - FrontLeftWheel.Radius * upVector;
            // The ground is horizontal with an up normal, so only y matters. All four wheels share
            // the front-left height, which assumes a level body.
            float3 surfacePosition = new float3(0f, frontLeftPoint.y, 0f);
            groundInfos.SurfacePosition = surfacePosition;
            groundInfos.SurfaceNormal = upVector;
            groundInfos.PhysicsMaterialExtraInfosBlob = default;
            SetFrontLeftWheelGround(groundInfos);
            SetFrontRightWheelGround(groundInfos);
            SetRearLeftWheelGround(groundInfos);
            SetRearRightWheelGround(groundInfos);
        }

        /// <summary>
        /// Stores the angle and applies it to the wheels at once, without waiting for the control
        /// update.
        /// </summary>
        internal void OverrideSteeringControl(ref NativeVehicleDynamics nativeDynamics, float steeringAngle)
        {
            nativeDynamics.SteeringControlAngle = steeringAngle;
            NativeFourWheelElement.ApplySteeringControl(steeringAngle, ref nativeDynamics, ref NativeFrontAxle, ref NativeRearAxle);
        }

        #region Utils

        /// <summary>
        /// Runs one offline step: sets the three controls from pedal and steering positions, runs
        /// PreUpdate and Update with an empty physics world and no collisions, caps velocity and
        /// then calls LateUpdate.
        /// </summary>
        internal static void SimulateForDataGeneration(ref NativeCarDynamics nativeCarDynamics, ref NativeVehicleDynamics nativeDynamics,
            ref NativeVehicleDynamicsInfos nativeDynamicsInfos,
            float brakingPedalPosition, float handbrakePedalPosition, float enginePedalPosition, float steeringPosition, float timeStep)
        {
            DynamicBuffer<CollisionEventArgs> collisionEventArgsDynamicBuffer = default;
            BrakingControl brakingControl = nativeDynamics.BrakingControl;
            brakingControl.SetControlFromInput(brakingPedalPosition, handbrakePedalPosition);
            nativeDynamics.BrakingControl = brakingControl;

            EngineControl engineControl = nativeCarDynamics.NativeEngine.Control;
            engineControl.SetControlFromInput(enginePedalPosition);
            nativeCarDynamics.NativeEngine.Control = engineControl;

            SteeringControl steeringControl = nativeDynamics.SteeringControl;
            steeringControl.SetControlFromInput(steeringPosition);
            nativeDynamics.SteeringControl = steeringControl;

            PhysicsWorld physicsWorld = default;
            nativeCarDynamics.PreUpdate(ref nativeDynamics, timeStep, physicsWorld);
            nativeCarDynamics.Update(ref nativeDynamics, in collisionEventArgsDynamicBuffer, timeStep, physicsWorld);

            nativeDynamics.ApplyMaxVelocityLimitation();
            // A default transform and zero physics velocities are passed because no physics step
            // runs between Update and LateUpdate here.
            nativeCarDynamics.LateUpdate(ref nativeDynamics, ref nativeDynamicsInfos, timeStep, default,
                float3.zero, float3.zero);
        }

        /// <summary>
        /// Settings go to the body, engine and gearbox; the clutch, differential and axles are not
        /// changed.
        /// </summary>
        public void ApplyDynamicSettings(ref NativeVehicleDynamics nativeDynamics, DynamicSettings settings, DynamicsData dynamicsData)
        {
            nativeDynamics.ApplyDynamicSettings(settings, dynamicsData);
            NativeEngine.ApplyDynamicSettings(settings, dynamicsData.EngineData);
            NativeGearBox.ApplyDynamicSettings(settings, dynamicsData.GearBoxData);
        }

        #endregion

        /// <summary>
        /// Signed distance from the averaged ground plane to the vehicle position, positive on the
        /// side the plane normal points to.
        /// </summary>
        private float ComputeGroundClearance(in NativeVehicleDynamics nativeDynamics)
        {
            Plane average = ComputeAverageGround(nativeDynamics);
            return average.GetDistanceToPoint(nativeDynamics.Position);
        }

        public void UpdateGroundClearance(ref NativeVehicleDynamics nativeDynamics)
        {
            nativeDynamics.GroundClearance = ComputeGroundClearance(in nativeDynamics);
        }

        /// <summary>
        /// Each wheel's approximate contact position is projected onto that wheel's own ground, and
        /// the four points form two triangles: front-left, front-right, rear-left and front-right,
        /// rear-right, rear-left.
        /// </summary>
        public Plane ComputeAverageGround(in NativeVehicleDynamics nativeDynamics)
        {
            float3 l = NativeFrontAxle.LeftWheel.ComputeApproximateContactPosition(in nativeDynamics, out _);
            l = (float3)NativeFrontAxle.LeftWheel.Ground.GetClosestPlanePoint(l);
            float3 r = NativeFrontAxle.RightWheel.ComputeApproximateContactPosition(in nativeDynamics, out _);
            r = (float3)NativeFrontAxle.RightWheel.Ground.GetClosestPlanePoint(r);
            float3 rl = NativeRearAxle.LeftWheel.ComputeApproximateContactPosition(in nativeDynamics, out _);
            rl = (float3)NativeRearAxle.LeftWheel.Ground.GetClosestPlanePoint(rl);
            float3 rr = NativeRearAxle.RightWheel.ComputeApproximateContactPosition(in nativeDynamics, out _);
            rr = (float3)NativeRearAxle.RightWheel.Ground.GetClosestPlanePoint(rr);

            var a = new Plane(l, r, rl);
            var b = new Plane(r, rr, rl);
            // The planes are averaged only when their normals differ. Parallel or opposite normals
            // (|dot| close to 1, as on flat ground) keep the first plane.
            if (Mathf.Abs(Vector3.Dot(a.normal, b.normal)) < (1f - 0.0000001f))
            {
                a = a.ComputeAveragePlane(b);
            }

            return a;
        }

        /// <summary>
        /// Conditional removes every call to this method unless DEBUG_DYNAMICS_VERBOSE is defined.
        /// </summary>
        [Conditional("DEBUG_DYNAMICS_VERBOSE")]
        private static void Log(string txt)
        {
            IDrasarioLogger.Log<VehicleRuntimeTags.NativeCarDynamicsLoggerTag>(txt);
        }


    }
}
