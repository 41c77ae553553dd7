/*
 * Simulates an axle as two NativeWheel values and a NativeHub that stands for the pair. In
 * PreSimulate the wheels run first, their contact infos and suspensions are then merged into
 * _contactInfos and _nativeSuspension, and the hub runs on that merged data. _groundContactType
 * chooses where contact data comes from: the full wheel and hub pass in Simulate runs only for
 * Hub, and the drift and lateral impulse getters read either the hub or both wheels. Axle-wide
 * inputs such as spring force at rest and aero load are split evenly between the wheels. Per-wheel
 * values are averaged for the hub and for the axle getters.
 */
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;
using Drasario.Common;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using static Unity.Mathematics.math;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Simulates all 3D effects of a vehicle axle
    /// </summary>
    [BurstCompile]
    public struct NativeAxle : INativeMechanism
    {
        /// <summary>
        /// The NativeDisableContainerSafetyRestriction attribute on this and the next fields turns
        /// off Unity's job safety checks for native containers inside them, so the axle can be used
        /// inside jobs.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        private MechanismIds _mechanismIds;

        [NativeDisableContainerSafetyRestriction]
        private NativeHub _hubSimulate;
        
        [NativeDisableContainerSafetyRestriction]
        private ContactInfos _contactInfos;

        [NativeDisableContainerSafetyRestriction]
        private NativeSuspension _nativeSuspension;
        
        [NativeDisableContainerSafetyRestriction]
        private NativeWheel _leftWheel;

        [NativeDisableContainerSafetyRestriction]
        private NativeWheel _rightWheel;
        
        /// <summary>
        /// Set once in Init. Hub makes Simulate run the wheel and hub passes, and makes
        /// DriftCoefficient and LateralFrictionImpulse read the hub; any other value makes those
        /// getters read the two wheels.
        /// </summary>
        private GroundContactType _groundContactType;
        /// <summary>
        /// Copied from the axle data in ApplyData and passed on to the hub in Simulate.
        /// </summary>
        private float _frictionImpulsesCombination; // 4 bytes
        /// <summary>
        /// The lateral friction curve's maximum, taken in ApplyData and used as the first factor of
        /// MaxLateralFrictionImpulse.
        /// </summary>
        private float _maxLateralFriction;          // 4 bytes
        
        #region Public Properties

        public int Id => _mechanismIds.Id;
        public int InputId => _mechanismIds.InputId;
        public int4 OutputIds => _mechanismIds.OutputIds;
        
        public bool    IsFarFromGround                => _contactInfos.IsFarFromGround;
        public bool    IsVeryFarFromGround            => _contactInfos.IsVeryFarFromGround;
        public bool    IsInTheAir                     => _contactInfos.IsInTheAir;
        public bool    IsDriven                       => _hubSimulate.IsDriven;
        public float   DrivenCoefficient              => _hubSimulate.DrivenCoefficient;
        /// <summary>
        /// In non-Hub modes this is the mean of both wheels' patches, for example 0.2 and 0.4 give
        /// 0.3.
        /// </summary>
        public float   DriftCoefficient               => _groundContactType == GroundContactType.Hub
                                                       ? _hubSimulate.DriftCoefficient
                                                       : (_leftWheel.NativeContactPatch.DriftCoefficient + _rightWheel.NativeContactPatch.DriftCoefficient) * 0.5f;
        public bool    IsAngularVelocityControlled    => _hubSimulate.IsAngularVelocityControlled;
        /// <summary>
        /// A signed left-minus-right difference rather than a sum: it is 0 when both wheels carry
        /// the same clamped load and positive when the left wheel carries more.
        /// </summary>
        public float   ClampedLoadCoefficient         => _leftWheel.ClampedLoadCoefficient - _rightWheel.ClampedLoadCoefficient;
        
        internal NativeHub NativeHub                            { get => _hubSimulate; set => _hubSimulate = value; }
        internal NativeSuspension NativeSuspension              => _nativeSuspension;
        internal ContactInfos ContactInfos                      => _contactInfos;
        internal NativeWheel LeftWheel                          { get => _leftWheel; set => _leftWheel = value; }
        internal NativeWheel RightWheel                         { get => _rightWheel; set => _rightWheel = value; }
        /// <summary>
        /// Midpoint of the two wheel positions.
        /// </summary>
        internal float3 Position                                => (_leftWheel.Position + _rightWheel.Position) * 0.5f;
        internal GroundContactType GroundContactType            => _groundContactType;
        internal float MaxLateralFriction                       => _maxLateralFriction;
        public float FrictionImpulsesCombination                => _frictionImpulsesCombination;

        internal NativeJointConstraint NativeJointConstraint => _hubSimulate.NativeJointConstraint;

        internal float LateralVelocity                          { get => _hubSimulate.LateralVelocity; set => _hubSimulate.LateralVelocity = value; }
        internal float LongitudinalVelocity                     { get => _hubSimulate.LongitudinalVelocity; set => _hubSimulate.LongitudinalVelocity = value; }

        internal float ContactNormalOffset                      { get => _contactInfos.ContactNormalOffset; set => _contactInfos.ContactNormalOffset = value; }
        public float SlipRatio                                  { get => _hubSimulate.SlipRatio; set => _hubSimulate.SlipRatio = value; }
        /// <summary>
        /// The getter averages both rotor angles while the setter writes the same angle to both
        /// wheels, so after a set the getter returns exactly the value set.
        /// </summary>
        internal float LocalAngleX                              { get => (_leftWheel.RotorLocalAngleX + _rightWheel.RotorLocalAngleX) * 0.5f; 
                                                                set {
                                                                        _leftWheel.RotorLocalAngleX = value;
                                                                        _rightWheel.RotorLocalAngleX = value;
                                                                    }
                                                                }
        internal float AngularVelocity                          => _hubSimulate.NativeContactPatch.AngularVelocity;
        
        /// <summary>
        /// Friction maximum times the hub's lateral coefficient ratio times the total load of both
        /// wheels; for example 1.2 × 0.5 × (300 + 200) = 300.
        /// </summary>
        public float MaxLateralFrictionImpulse                  => _maxLateralFriction * _hubSimulate.NativeContactPatch.LateralFrictionCoefRatio * (_leftWheel.LoadImpulse + _rightWheel.LoadImpulse);
        
        /// <summary>
        /// Hub mode returns the hub constraint's impulse alone; other modes add the two wheel
        /// constraint impulses as vectors.
        /// </summary>
        public float3 LateralFrictionImpulse                    => _groundContactType == GroundContactType.Hub
                                                                 ? _hubSimulate.NativeContactPatch.NativeJointConstraint.Impulse
                                                                 : _leftWheel.NativeContactPatch.NativeJointConstraint.Impulse
                                                                 + _rightWheel.NativeContactPatch.NativeJointConstraint.Impulse;
        
        public float LateralSlippingCoef                        => _hubSimulate.FrictionState.LateralSlippingCoef;
        
        #endregion

        #region Public Methods

        /// <summary>
        /// Ids, hub, suspension and contact summary are all reset here, so it comes before
        /// ApplyData. When axleTransform is null, both wheels are initialized with a null
        /// WheelTransform instead of a side-specific one.
        /// </summary>
        internal void Init(int id, int inputId, GroundContactType groundContactType, AxleTransform axleTransform)
        {
            _mechanismIds   = new MechanismIds(id, inputId);
            _hubSimulate.Init();

            _nativeSuspension = new NativeSuspension();
            _contactInfos =  new ContactInfos();
            
            WheelTransform leftWheelTransform = null;
            if (axleTransform != null)
            {
                leftWheelTransform = axleTransform.GetWheelTransform(AxleSide.Left);
            }

            _leftWheel.Init(leftWheelTransform);

            WheelTransform rightWheelTransform = null;
            if (axleTransform != null)
            {
                rightWheelTransform = axleTransform.GetWheelTransform(AxleSide.Right);
            }

            _rightWheel.Init(rightWheelTransform);

            _groundContactType = groundContactType;
        }

        /// <summary>
        /// The three friction scales are computed once from the dynamic settings levels and shared.
        /// The hub receives all three along with the braking slip-ratio curve, while the wheels
        /// receive only the lateral and longitudinal scales.
        /// </summary>
        internal void ApplyData(AxleHubMechanismData axleData, DynamicSettings dynamicSettings, float axleSpringForceAtRest, float drivenCoefficient, bool useSuspensionStops)
        {
            var lateralFrictionScale           = axleData.ParamsDataContainer.ComputeLateralFrictionScale(dynamicSettings.LateralFrictionLevel);
            var longitudinalFrictionScale      = axleData.ParamsDataContainer.ComputeLongitudinalFrictionScale(dynamicSettings.LongitudinalFrictionLevel);
            var brakingFrictionScale           = axleData.ParamsDataContainer.ComputeBrakingFrictionScale(dynamicSettings.BrakingLevel);
            
            _hubSimulate.ApplyData(axleData, 
                                   axleData.LateralFrictionCurveNative, 
                                   axleData.LongitudinalFrictionCurveNative, 
                                   axleData.BrakingSlipRatioCurveNative, 
                                   lateralFrictionScale, 
                                   longitudinalFrictionScale, 
                                   axleData.BrakingSlipRatioCurveMinVelocityInKmph, 
                                   brakingFrictionScale, 
                                   drivenCoefficient);
            
            // Each wheel gets half of the axle's spring force at rest, for example 8000 gives 4000
            // per wheel. Any driven coefficient above 0 marks both wheels as driven. Only the
            // hotspot position differs between the two wheel calls.
            _leftWheel. ApplyData(axleData.WheelData, 
                                  axleData.LateralFrictionCurveNative, 
                                  axleData.LongitudinalFrictionCurveNative, 
                                  lateralFrictionScale, 
                                  longitudinalFrictionScale, 
                                  axleSpringForceAtRest * 0.5f, 
                                  drivenCoefficient > 0,
                                  axleData.ComputeWheelHotspotLocalPosition(AxleSide.Left), 
                                  useSuspensionStops, 
                                  axleData.LocalPositionZ);
            
            _rightWheel.ApplyData(axleData.WheelData, 
                                  axleData.LateralFrictionCurveNative, 
                                  axleData.LongitudinalFrictionCurveNative, 
                                  lateralFrictionScale,
                                  longitudinalFrictionScale, 
                                  axleSpringForceAtRest * 0.5f, 
                                  drivenCoefficient > 0, 
                                  axleData.ComputeWheelHotspotLocalPosition(AxleSide.Right), 
                                  useSuspensionStops, 
                                  axleData.LocalPositionZ);

            // Axle-level values read back by FrictionImpulsesCombination and
            // MaxLateralFrictionImpulse.
            _frictionImpulsesCombination = axleData.FrictionImpulsesCombination;
            _maxLateralFriction = axleData.LateralFrictionCurveMaxValue;
        }

        /// <summary>
        /// Apply the dynamic settings (friction levels) to the axle, hub and wheels.
        /// </summary>
        internal void ApplyDynamicSettings(AxleHubMechanismData axleData, DynamicSettings dynamicSettings)
        {
            // Recomputes the same three scales as ApplyData but pushes only the scales, leaving
            // curves and wheel data as they are. The braking scale goes to the hub alone.
            var lateralFrictionScale            = axleData.ParamsDataContainer.ComputeLateralFrictionScale(dynamicSettings.LateralFrictionLevel);
            var longitudinalFrictionScale       = axleData.ParamsDataContainer.ComputeLongitudinalFrictionScale(dynamicSettings.LongitudinalFrictionLevel);
            var brakingFrictionScale            = axleData.ParamsDataContainer.ComputeBrakingFrictionScale(dynamicSettings.BrakingLevel);
                
            _hubSimulate.ApplyDynamicSettings(lateralFrictionScale, longitudinalFrictionScale, brakingFrictionScale);
            _leftWheel.ApplyDynamicSettings(lateralFrictionScale, longitudinalFrictionScale);
            _rightWheel.ApplyDynamicSettings(lateralFrictionScale, longitudinalFrictionScale);
        }

        /// <summary>
        /// Update immediate ground data, before physics
        /// </summary>
        internal void InitGround(NativeVehicleDynamics nativeDynamics)
        {
            // Both wheels read the same dynamics value, passed as a read-only reference.
            _leftWheel.InitGround(in nativeDynamics);
            _rightWheel.InitGround(in nativeDynamics);
        }

        /// <summary>
        /// Each wheel keeps its own one-step lateral scale and the hub gets their mean; for example
        /// 1.0 and 0.6 give the hub 0.8.
        /// </summary>
        internal void SetOneStepExtraLateralFrictionScales(float leftWheelOneStepExtraLateralFrictionScale, float rightWheelOneStepExtraLateralFrictionScale)
        {
            _leftWheel.SetOneStepExtraLateralFrictionScale(leftWheelOneStepExtraLateralFrictionScale);
            _rightWheel.SetOneStepExtraLateralFrictionScale(rightWheelOneStepExtraLateralFrictionScale);
            _hubSimulate.SetOneStepExtraLateralFrictionScale((leftWheelOneStepExtraLateralFrictionScale + rightWheelOneStepExtraLateralFrictionScale) * 0.5f);
        }

        /// <summary>
        /// Same split as the lateral version: per-wheel values go to the wheels and their mean goes
        /// to the hub.
        /// </summary>
        internal void SetOneStepExtraLongitudinalFrictionScales(float leftWheelOneStepExtraLongitudinalFrictionScale, float rightWheelOneStepExtraLongitudinalFrictionScale)
        {
            _leftWheel.SetOneStepExtraLongitudinalFrictionScale(leftWheelOneStepExtraLongitudinalFrictionScale);
            _rightWheel.SetOneStepExtraLongitudinalFrictionScale(rightWheelOneStepExtraLongitudinalFrictionScale);
            _hubSimulate.SetOneStepExtraLongitudinalFrictionScale((leftWheelOneStepExtraLongitudinalFrictionScale + rightWheelOneStepExtraLongitudinalFrictionScale) * 0.5f);
        }

        /// <summary>
        /// Set the necesary data before simulation
        /// </summary>
        internal void SetLeftWheelGround(GroundInfos groundInfos)
        {
            // Only the left wheel's ground is replaced; the merged contact summary is rebuilt
            // later by UpdateContactData or UpdateVelocities.
            _leftWheel.SetGround(groundInfos);
        }

        /// <summary>
        /// Set the necesary data before simulation
        /// </summary>
        internal void SetRightWheelGround(GroundInfos groundInfos)
        {
            // Right-side counterpart of SetLeftWheelGround.
            _rightWheel.SetGround(groundInfos);
        }

        /// <summary>
        /// Set the wheel steer angle
        /// </summary>
        public void SetRightWheelSteeringAngle(float steeringAngle, NativeVehicleDynamics nativeDynamics)
        {
            // Only the right wheel is steered; the left wheel keeps its angle until
            // SetLeftWheelSteeringAngle is called.
            _rightWheel.SetSteeringAngle(steeringAngle, nativeDynamics);
        }

        /// <summary>
        /// Set the wheel steer angle
        /// </summary>
        public void SetLeftWheelSteeringAngle(float steeringAngle, NativeVehicleDynamics nativeDynamics)
        {
            _leftWheel.SetSteeringAngle(steeringAngle, nativeDynamics);
        }

        /// <summary>
        /// Halves the axle force for each wheel, matching the split done in ApplyData.
        /// </summary>
        internal void SetSpringForceAtRest(float axleSpringForceAtRest)
        {
            _rightWheel.SetSpringForceAtRest(axleSpringForceAtRest * 0.5f);
            _leftWheel.SetSpringForceAtRest(axleSpringForceAtRest * 0.5f);
        }

        internal void SetInputId(int id)
        {
            _mechanismIds.InputId = id;
        }
        
        public void AddOutputId(int id)
        {
            // Outputs fill the next free slot of the four kept by MechanismIds.
            _mechanismIds.AddOuputId(id);
        }

        /// <summary>
        /// Rebuilds the merged contact summary and suspension from the wheels' current state. It
        /// has to run after the wheels update, or the hub reads values left over from the previous
        /// step.
        /// </summary>
        private void UpdateContactData()
        {
            _contactInfos.Merge(_leftWheel.ContactInfos, _rightWheel.ContactInfos);
            _nativeSuspension.FillFromSuspensions(_leftWheel.NativeSuspension, _rightWheel.NativeSuspension);
        }

        /// <summary>
        /// Hub-level overload: the same patch and friction state go to the hub and to both wheels,
        /// so all three end up with identical contact values.
        /// </summary>
        internal void UpdateValues(NativeContactPatch nativeContactPatch, FrictionState frictionState)
        {
            _hubSimulate.UpdateNativeHubValues(nativeContactPatch, frictionState);
            _leftWheel.UpdateValues(nativeContactPatch, frictionState);
            _rightWheel.UpdateValues(nativeContactPatch, frictionState);
        }

        /// <summary>
        /// Per-wheel overload: each wheel receives its own patch and friction state, and the hub is
        /// not touched.
        /// </summary>
        internal void UpdateValues(NativeContactPatch leftNativeContactPatch, NativeContactPatch rightNativeContactPatch, FrictionState leftFrictionState, FrictionState rightFrictionState)
        {
            _leftWheel.UpdateValues(leftNativeContactPatch, leftFrictionState);
            _rightWheel.UpdateValues(rightNativeContactPatch, rightFrictionState);
        }

        /// <summary>
        /// Both outputs start as default blobs. A filter of Invalid accepts either wheel's material
        /// whatever its category; otherwise a wheel's blob is copied only when its category matches
        /// the filter.
        /// </summary>
        internal bool TryGetGroundPhysicalMaterialExtraInfos(PhysicsMaterialCategory materialCategoryFilter, out PhysicsMaterialExtraInfosBlob leftWheelPhysicsMaterialExtraInfosBlob, out PhysicsMaterialExtraInfosBlob rightWheelPhysicsMaterialExtraInfosBlob)
        {
            leftWheelPhysicsMaterialExtraInfosBlob = new PhysicsMaterialExtraInfosBlob();
            rightWheelPhysicsMaterialExtraInfosBlob = new PhysicsMaterialExtraInfosBlob();
            
            // IsInTheAir is the merged flag, true only when both wheels are airborne, so one wheel
            // on the ground is enough to carry on.
            if (IsInTheAir)
            {
                return false;
            }
            
            var leftWheelPhysicsMaterialExtraInfosCategory = _leftWheel.GetPhysicsMaterialExtraInfosCategroy();
            if (materialCategoryFilter == PhysicsMaterialCategory.Invalid || leftWheelPhysicsMaterialExtraInfosCategory == materialCategoryFilter)
            {
                leftWheelPhysicsMaterialExtraInfosBlob = _leftWheel.PhysicsMaterialExtraInfosBlob;
            }
            
            var rightWheelPhysicsMaterialExtraInfosCategory = _rightWheel.GetPhysicsMaterialExtraInfosCategroy();
            if ( materialCategoryFilter == PhysicsMaterialCategory.Invalid || rightWheelPhysicsMaterialExtraInfosCategory == materialCategoryFilter)
            {
                rightWheelPhysicsMaterialExtraInfosBlob = _rightWheel.PhysicsMaterialExtraInfosBlob;
            }

            // A blob that was not picked up keeps the default category of Invalid, so this check
            // catches the case where neither wheel matched.
            if (leftWheelPhysicsMaterialExtraInfosBlob.MaterialCategory == PhysicsMaterialCategory.Invalid &&
                rightWheelPhysicsMaterialExtraInfosBlob.MaterialCategory == PhysicsMaterialCategory.Invalid)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region INativeMechanism

        /// <summary>
        /// The order matters: the wheels pre-simulate first, then their results are merged, then
        /// the hub runs on the merged contact and suspension. Running the hub first would feed it
        /// the previous step's data.
        /// </summary>
        public void PreSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, ref NativeVehicleDynamics nativeDynamics)
        {
            _leftWheel.PreSimulate(deltaTime, dynamicsSimulationMode, nativeDynamics);
            _rightWheel.PreSimulate(deltaTime, dynamicsSimulationMode, nativeDynamics);
            
            UpdateContactData();
            
            _hubSimulate.PreSimulate(deltaTime, dynamicsSimulationMode, nativeDynamics, _contactInfos, _nativeSuspension);
        }

        public void Simulate(float timeStep, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics)
        {
            // Takes the absolute value, so reversing at 10 m/s looks up the braking curve at the
            // same 36 km/h as driving forward.
            float kmphLongitudinalSpeed         = UnityEngine.Mathf.Abs(nativeDynamics.LongitudinalVelocity) * Constants.MpsToKmph;
            _hubSimulate.SetBrakingSlipRatioFromCurve(kmphLongitudinalSpeed);

            // Per-wheel simulation and the hub pass run only in Hub mode. In the other modes
            // this step does nothing beyond updating the braking slip ratio.
            if (_groundContactType == GroundContactType.Hub){ 
                _leftWheel.Simulate(timeStep, dynamicsSimulationMode, ref nativeDynamics);
                _rightWheel.Simulate(timeStep, dynamicsSimulationMode, ref nativeDynamics);
                // Rebuilt right after the wheel passes so that the hub receives the load impulse
                // from this step.
                _nativeSuspension.FillFromSuspensions(_leftWheel.NativeSuspension, _rightWheel.NativeSuspension);
                
                // Both wheels are passed by reference, so the hub pass can change them directly.
                _hubSimulate.SimulateAfterWheels(timeStep, dynamicsSimulationMode, inputShaft, _contactInfos, _nativeSuspension.LoadImpulse, _frictionImpulsesCombination, ref nativeDynamics, ref _leftWheel, ref _rightWheel);
            }
        }

        public void PostSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, NativeShaft inputShaft, ref NativeVehicleDynamics nativeDynamics)
        {
            // Only the wheels post-simulate; the hub and merged data stay as they are until the
            // next update.
            _leftWheel.PostSimulate(deltaTime, ref nativeDynamics);
            _rightWheel.PostSimulate(deltaTime, ref nativeDynamics);
        }

        /// <summary>
        /// Wheels update first and the merged suspension is rebuilt afterwards, so it reflects
        /// their post-update state.
        /// </summary>
        internal void LateUpdate(float deltaTime, NativeVehicleDynamics nativeDynamics)
        {
            _leftWheel.LateUpdate(deltaTime, nativeDynamics);
            _rightWheel.LateUpdate(deltaTime, nativeDynamics);
            _nativeSuspension.FillFromSuspensions(_leftWheel.NativeSuspension, _rightWheel.NativeSuspension);
        }
        
        public void UpdateInputVelocity()
        {
            // Nothing to do
        }

        /// <summary>
        /// Pushes the hub's angular velocity to both wheels, flagged as controlled, so both wheels
        /// spin at the hub speed.
        /// </summary>
        public void UpdateOutputVelocity()
        {
            _leftWheel.SetInputVelocity(GetOutputVelocity(), true);
            _rightWheel.SetInputVelocity(GetOutputVelocity(), true);
        }

        public void SetOutputVelocity(float velocity, bool isOutputVelocityControlled)
        {
            
        }

        /// <summary>
        /// Passes the merged airborne flag along with the velocity, so the hub knows whether both
        /// wheels are off the ground.
        /// </summary>
        public void SetInputVelocity(float velocity, bool isOutputVelocityControlled)
        {
            _hubSimulate.SetAngularVelocity(velocity, _contactInfos.IsInTheAir, isOutputVelocityControlled);
        }

        /// <summary>
        /// Input and output velocity are both the hub's angular velocity, so the axle applies no
        /// ratio between them.
        /// </summary>
        public float GetOutputVelocity()
        {
            return _hubSimulate.NativeContactPatch.AngularVelocity;
        }

        public float GetInputVelocity()
        {
            return _hubSimulate.NativeContactPatch.AngularVelocity;
        }

        /// <summary>
        /// Aero load is split evenly, for example 600 gives each wheel 300.
        /// </summary>
        internal void SetAeroLoadImpulse(float aeroLoadImpulse)
        {
            var wheelAeroLoadImpulse = aeroLoadImpulse * 0.5f;
            _leftWheel.SetAeroLoadImpulse(wheelAeroLoadImpulse);
            _rightWheel.SetAeroLoadImpulse(wheelAeroLoadImpulse);
        }

        /// <summary>
        /// Midpoint of the two wheels' approximate contact positions in local space.
        /// </summary>
        internal float3 ComputeApproximateContactLocalPosition(in NativeVehicleDynamics nativeDynamics)
        {
            float3 rightLocalPos = RightWheel.ComputeApproximateContactLocalPosition(nativeDynamics);
            float3 leftLocalPos = LeftWheel.ComputeApproximateContactLocalPosition(nativeDynamics);
            return (rightLocalPos + leftLocalPos) * 0.5f;
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Resets the hub, merged suspension and wheels; ids, ground contact type and applied data
        /// are kept.
        /// </summary>
        internal void Reset()
        {
            _hubSimulate.Reset();
            _nativeSuspension.Reset();
            _leftWheel.Reset();
            _rightWheel.Reset();
        }

        /// <summary>
        /// Points at the wheel of that side inside this axle.
        /// </summary>
        internal unsafe NativeWheel* GetWheel(AxleSide axleSide)
        {
            // Returns the address of the wheel field inside this axle instance, so writes through
            // it change this axle's wheel. The pointer refers to whatever storage holds this
            // struct at the time of the call.
            return axleSide == AxleSide.Left
                ? (NativeWheel*)UnsafeUtility.AddressOf(ref _leftWheel)
                : (NativeWheel*)UnsafeUtility.AddressOf(ref _rightWheel);
        }

        internal Plane ComputeAverageGround()
        {
            // Combines the two wheels' ground data into one averaged plane.
            return _leftWheel.Ground.ComputeAveragePlane(_rightWheel.Ground);
        }

        /// <summary>
        /// Each wheel goes through the same sequence: transform, ground data, linear velocities, a
        /// slip ratio reset to 0 (passing its own airborne flag), then wheel rotation. After that,
        /// the contact summary, hub contact patch and friction state are merged from both wheels.
        /// </summary>
        internal void UpdateVelocities(float deltaTime, in NativeVehicleDynamics nativeDynamics)
        {
            _leftWheel.UpdateLocalToWorld(nativeDynamics);
            _leftWheel.UpdateGroundData(in nativeDynamics, deltaTime);
            _leftWheel.UpdateLinearVelocities(nativeDynamics);
            _leftWheel.SetSlipRatio(0, _leftWheel.IsInTheAir);
            _leftWheel.UpdateWheelRotationFromAngularVelocity(deltaTime);

            _rightWheel.UpdateLocalToWorld(nativeDynamics);
            _rightWheel.UpdateGroundData(in nativeDynamics, deltaTime);
            _rightWheel.UpdateLinearVelocities(nativeDynamics);
            _rightWheel.SetSlipRatio(0, _rightWheel.IsInTheAir);
            _rightWheel.UpdateWheelRotationFromAngularVelocity(deltaTime);
            
            _contactInfos.Merge(_leftWheel.ContactInfos, _rightWheel.ContactInfos);
            _hubSimulate.MergeContactPath(_leftWheel.NativeContactPatch, _rightWheel.NativeContactPatch);
            _hubSimulate.MergeFrictionState(_leftWheel.FrictionState, _rightWheel.FrictionState);
        }

        internal void PostSetMotion(NativeVehicleDynamics nativeDynamics)
        {
            // The hub updates first so that both wheels then copy its patch and friction state
            // before their own PostSetMotion, which leaves all three in agreement.
            _hubSimulate.PostSetMotion();
            _leftWheel.UpdateValues(_hubSimulate.NativeContactPatch, _hubSimulate.FrictionState);
            _leftWheel.PostSetMotion(nativeDynamics);

            _rightWheel.UpdateValues(_hubSimulate.NativeContactPatch, _hubSimulate.FrictionState);
            _rightWheel.PostSetMotion(nativeDynamics);
        }

        #endregion
    }
}
