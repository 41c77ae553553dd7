/*
 * Holds the per-wheel state of a vehicle as a plain struct and moves it through a fixed-step
 * cycle. ApplyData loads geometry, suspension and friction settings into the nested suspension and
 * contact patch. PreSimulate rebuilds the wheel's world transform from the body pose, projects the
 * wheel onto the stored ground plane to find the contact frame and suspension offset, then updates
 * contact velocities. Simulate and PostSimulate pass the contact data to the suspension and spin
 * the rotor. LateUpdate and PostSetMotion refresh the transform afterwards, and SetGround must run
 * before PreSimulate so the plane and surface material are current.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using static Drasario.Common.NumericalExtensions;
using static Drasario.Common.Constants;
using static Unity.Mathematics.math;
using quaternion = Unity.Mathematics.quaternion;
using float4x4 = Unity.Mathematics.float4x4;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeWheel
    {
        /// <summary>
        /// Floor for the contact normal offset, and the value used when the ground plane does not
        /// face the wheel, so a wheel with no usable ground reads as far below its lower stop.
        /// </summary>
        private const float MIN_CONTACT_NORMAL_OFFSET = -100;
        /// <summary>
        /// Gap, in the offset's units, between the lower stop and the unclamped contact offset at
        /// or beyond which the wheel counts as far from the ground.
        /// </summary>
        private const float FAR_GROUND_THRESHOLD = 0.4f;
        /// <summary>
        /// Same kind of gap for the very-far flag; an offset floored at MIN_CONTACT_NORMAL_OFFSET
        /// always exceeds it unless the lower stop is itself below about -90.
        /// </summary>
        const float VERY_FAR_GROUND_THRESHOLD = 10.0f;

        // Constant wheel local properties
        private float3 _hotspotLocalPosition;

        // Dynamic wheel local properties (defined in Wheel.SetMotion)
        private float3 _wheelLocalPosition;
        /// <summary>
        /// Local base point of the wheel; _wheelLocalPosition starts from it on each ground update
        /// and ApplyOnTransform subtracts it again before writing to the Transform.
        /// </summary>
        private float3 _wheelLocalBoundsCenter;
        private quaternion _wheelLocalRotation;
        private float3 _statorLocalPosition;
        /// <summary>
        /// Stator rest position read once from the scene in Init; each ground update restarts the
        /// stator from it before applying the upper-stop shift.
        /// </summary>
        private float3 _initialStatorLocalPosition;
        private quaternion _statorLocalRotation;
        private quaternion _rotorLocalRotation;

        /// <summary>
        /// Default-valued instance with all fields zeroed, including an all-zero rotation rather
        /// than identity.
        /// </summary>
        internal static readonly NativeWheel NULL = new NativeWheel();

        // From Wheel.LateUpdate
        private float4x4 _wheelLocalToWorld;

        // Ground information, defined in Wheel.GetToGroundInfo
        private ContactInfos _contactInfos;
        /// <summary>
        /// Last ground sample given through SetGround; its normal and offset surface position
        /// define _ground.
        /// </summary>
        public GroundInfos GroundInfos;
        internal bool IsFarFromGround
        {
            get => _contactInfos.IsFarFromGround;
            private set => _contactInfos.IsFarFromGround = value;
        }
        internal bool IsVeryFarFromGround
        {
            get => _contactInfos.IsVeryFarFromGround;
            private set => _contactInfos.IsVeryFarFromGround = value;
        }
        internal bool IsInTheAir
        {
            get => _contactInfos.IsInTheAir;
            private set => _contactInfos.IsInTheAir = value;
        }
        /// <summary>
        /// True whenever the last ground update did not put the wheel beyond its lower stop.
        /// </summary>
        public bool IsOnGround => !IsInTheAir;
        public bool IsOnRoadSide => _physicsMaterialExtraInfosBlob.IsOnRoadSide();
        
        // From Wheel.PreSimulate
        private NativeSuspension _nativeSuspension;

        public bool IsJointBroken
        {
            get => _nativeSuspension.IsJointBroken;
            set => _nativeSuspension.IsJointBroken = value;
        }
        public PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob => _physicsMaterialExtraInfosBlob;
        private PhysicsMaterialExtraInfosBlob _physicsMaterialExtraInfosBlob;
        /// <summary>
        /// Ground plane that the wheel is projected onto; set by InitGround or SetGround and read
        /// in UpdateContactTransformFromGround.
        /// </summary>
        private Plane _ground;

        // From Drasario.Vehicle.Wheel
        private bool _isDriven;

        // From Drasario.Vehicle.WheelData
        private NativeContactPatch _nativeContactPatch;
        private FrictionState _frictionState;
        private Entity _entityWheel;

        // Getters and setters
        internal NativeSuspension NativeSuspension { get => _nativeSuspension; set => _nativeSuspension = value; }
        internal float4x4 WheelLocalToWorld => _wheelLocalToWorld;
        /// <summary>
        /// The axis properties read the columns of _wheelLocalToWorld; since it is built with unit
        /// scale, c0, c1 and c2 are unit lateral, up and forward axes and c3 is the world position.
        /// </summary>
        internal float3 Lateral => new float3(_wheelLocalToWorld.c0.x, _wheelLocalToWorld.c0.y, _wheelLocalToWorld.c0.z);
        internal float3 Normal => new float3(_wheelLocalToWorld.c1.x, _wheelLocalToWorld.c1.y, _wheelLocalToWorld.c1.z);
        internal float3 Longitudinal => new float3(_wheelLocalToWorld.c2.x, _wheelLocalToWorld.c2.y, _wheelLocalToWorld.c2.z);
        internal float3 Position => new float3(_wheelLocalToWorld.c3.x, _wheelLocalToWorld.c3.y, _wheelLocalToWorld.c3.z);
        /// <summary>
        /// Rotation taken from the upper 3x3 of the wheel matrix, which holds body rotation times
        /// steering.
        /// </summary>
        internal quaternion Rotation => new quaternion(_wheelLocalToWorld);

        internal ContactInfos ContactInfos
        {
            get => _contactInfos;
            set => _contactInfos = value;
        }
        internal float3 ContactLateral => _contactInfos.ContactLateral;
        internal float3 ContactLocalLateral => _contactInfos.ContactLocalLateral;
        public float3 ContactNormal => _contactInfos.ContactNormal;
        internal float3 ContactLocalNormal => _contactInfos.ContactLocalNormal;
        internal float3 ContactLongitudinal => _contactInfos.ContactLongitudinal;
        internal float3 ContactLocalLongitudinal => _contactInfos.ContactLocalLongitudinal;
        public float3 ContactPosition => _contactInfos.ContactPosition;
        internal float3 ContactLocalAnchor => _contactInfos.ContactLocalAnchor;

        public float3 HotspotLocalPosition => _hotspotLocalPosition;
        internal float3 WheelLocalPosition { get => _wheelLocalPosition; set => _wheelLocalPosition = value; }
        internal quaternion WheelLocalRotation { get => _wheelLocalRotation; set => _wheelLocalRotation = value; }
        /// <summary>
        /// Yaw component of the local rotation, which SetSteeringAngle builds purely about the
        /// local up axis, so it reads back the steering angle set there.
        /// </summary>
        public float SteeringAngle => math.Euler(_wheelLocalRotation).y;
        internal float3 StatorLocalPosition => _statorLocalPosition;
        internal quaternion StatorLocalRotation => _statorLocalRotation;
        internal quaternion RotorLocalRotation { get => _rotorLocalRotation; set => _rotorLocalRotation = value; }

        private float _rotorLocalAngleX;
        internal float RotorLocalAngleX { get => _rotorLocalAngleX; set => _rotorLocalAngleX = value; }
        public float LoadImpulse => _nativeSuspension.LoadImpulse;
        internal float ClampedLoadCoefficient => _nativeSuspension.ClampedLoadCoefficient;
        internal float AeroLoadImpulse { get => _nativeSuspension.AeroLoadImpulse; set => _nativeSuspension.AeroLoadImpulse = value; }
        internal Entity EntityWheel => _entityWheel;
        public float Radius => _radius;
        public float Width => _width;
        internal float MaxNormalVelocity => _maxNormalVelocity;
        public float UpperStop => _upperStop;

        internal NativeContactPatch NativeContactPatch { get => _nativeContactPatch; set => _nativeContactPatch = value; }
        internal FrictionState FrictionState { get => _frictionState; set => _frictionState = value; }
        public float LongitudinalVelocity
        {
            get => _nativeContactPatch.LongitudinalVelocity;
            internal set => _nativeContactPatch.LongitudinalVelocity = value;
        }

        public float LateralVelocity => _nativeContactPatch.LateralVelocity;
        public float SlipAngle => _nativeContactPatch.SlipAngle;
        public float SlipAngleInDeg => SlipAngle * Constants.RadToDeg;
        public float SlipRatio => _nativeContactPatch.SlipRatio;
        public float LoadCoefficient => _nativeSuspension.LoadCoefficient;
        internal Plane Ground => _ground;
        public float AngularVelocity => _nativeContactPatch.AngularVelocity;
        public Guid MaterialExtraInfosGUID => GetPhysicsMaterialExtraInfosGuid();
        public float LateralImpulse => _frictionState.CombinedLateralFrictionImpulse;
        public float LongitudinalImpulse => _frictionState.CombinedLongitudinalFrictionImpulse;

        // Pressure is directly linked to the WheelCollider.VerticalStiffness
        // Using Formula 4.32 from Pacejka 5-2012 http://www.dimnp.unal.edu.co/fileadmin/user_upload/dimnp/tablones/Pacejka.pdf
        public float PressureInBars;

        // aspect ratio parameter for Formula 4.32 from Pacejka 5-2012 http://www.dimnp.unal.edu.co/fileadmin/user_upload/dimnp/tablones/Pacejka.pdf
        public float AspectRatio;

        // Camber angle in radians. Can be got using WheelHubMechanismData.camberAngleInDeg * Constants.DegToRad
        public float CamberAngle;

        // Wheel radius from WheelCollider.radius
        private float _radius;

        // Wheel width from WheelCollider.width
        private float _width;

        // Max normal velocity from WheelCollider.maxVelocity
        private float _maxNormalVelocity;

        // upperStop = hardtravel + preloadDistance
        private float _upperStop;

        /// <summary>
        /// Sets the wheel to a neutral pose and zeroed sub-states; with no WheelTransform the
        /// matrix is identity, offsets zero and the entity null. Ground, material and friction are
        /// cleared, so SetGround and ApplyData are still needed before simulating.
        /// </summary>
        internal void Init(WheelTransform wheelTransform)
        {
            _wheelLocalPosition = _wheelLocalBoundsCenter;
            _wheelLocalRotation = quaternion.identity;
            _statorLocalPosition = 0.0f;
            _statorLocalRotation = quaternion.identity;
            _rotorLocalRotation = quaternion.identity;
            GroundInfos = default;

            if (wheelTransform != null)
            {
                _wheelLocalToWorld = wheelTransform.Transform.localToWorldMatrix;
                _initialStatorLocalPosition = wheelTransform.StatorTransform.localPosition;
                _wheelLocalBoundsCenter = wheelTransform.LocalBoundsCenter;
                _entityWheel = wheelTransform.EntityWheelECS;
            }
            else
            {
                _wheelLocalToWorld = float4x4.identity;
                _initialStatorLocalPosition = 0.0f;
                _wheelLocalBoundsCenter = 0.0f;
                _entityWheel = Entity.Null;
            }

            _nativeSuspension = new NativeSuspension();
            _nativeSuspension.Init();

            _physicsMaterialExtraInfosBlob = new PhysicsMaterialExtraInfosBlob();
            _ground = new Plane();

            _contactInfos = new ContactInfos();

            _nativeContactPatch.Init();
            _frictionState = new FrictionState()
            {
                LateralFrictionImpulse = 0.0f,
                CombinedLateralFrictionImpulse = 0.0f,
                LateralFrictionCoef = 0.0f,
                LateralSlippingCoef = 0.0f,

                LongitudinalFrictionImpulse = 0.0f,
                CombinedLongitudinalFrictionImpulse = 0.0f,
                LongitudinalFrictionCoef = 0.0f,
                LongitudinalSlippingCoef = 0.0f,
            };
        }

        /// <summary>
        /// Copies tyre geometry and stop limits into this struct, forwards suspension and friction
        /// settings to the nested suspension and contact patch, and seeds the ground offset data
        /// with the given local z offset.
        /// </summary>
        internal void ApplyData(WheelHubMechanismData wheelData, NativeCurve lateralFrictionCurve, NativeCurve longitudinalFrictionCurve, float lateralFrictionScale, float longitudinalFrictionScale, float springForceAtRest, bool isDriven, float3 hotspotLocalPosition, bool useSuspensionStop,
            float localPositionZ)
        {
            _isDriven = isDriven;
            _hotspotLocalPosition = hotspotLocalPosition;

            _radius = wheelData.Radius;
            _width = wheelData.Width;
            _maxNormalVelocity = wheelData.MaxNormalVelocity;
            _upperStop = wheelData.UpperStop;

            _nativeSuspension.ApplyData(wheelData, springForceAtRest, useSuspensionStop);
            _nativeContactPatch.ApplyData(wheelData.Radius, lateralFrictionCurve, longitudinalFrictionCurve, lateralFrictionScale,
                                            longitudinalFrictionScale);

            GroundInfos.InitGroundOffsetInformation(new float3(0.0f, 0.0f, localPositionZ), localPositionZ);
            PressureInBars = wheelData.PressureInBars;
            // Stored as a fraction, so an aspect ratio of 55 percent becomes 0.55.
            AspectRatio = 0.01f * wheelData.AspectRatioInPercentage;
            CamberAngle = wheelData.CamberAngleInDeg * Constants.DegToRad;
        }

        internal void ApplyDynamicSettings(float lateralFrictionScale, float longitudinalFrictionScale)
        {
            _nativeContactPatch.ApplyDynamicSettings(lateralFrictionScale, longitudinalFrictionScale);
        }

        internal void SetAngularVelocity(float angularVelocity, bool isInTheAir)
        {
            _nativeContactPatch.SetAngularVelocity(angularVelocity, isInTheAir);
        }

        internal void SetSpringForceAtRest(float springForceAtRest)
        {
            _nativeSuspension.SetSpringForceAtRest(springForceAtRest);
        }

        /// <summary>
        /// Stores the velocity on the contact patch first, so the zero slip ratio set next is
        /// applied against the new velocity, with the wheel treated as on the ground.
        /// </summary>
        internal void SetAngularVelocityFromPerfectLongitudinalVelocity(float longitudinalVelocity)
        {
            LongitudinalVelocity = longitudinalVelocity;
            SetSlipRatio(0.0f, false);

        }
        internal void SetSlipRatio(float slipRatio, bool isInTheAir)
        {
            _nativeContactPatch.SetSlipRatio(slipRatio, isInTheAir);
        }

        /// <summary>
        /// These one-step ratios are cleared to zero at the end of every PreSimulate, so a value
        /// set after PreSimulate lasts only until the next one.
        /// </summary>
        internal void SetOneStepExtraLateralFrictionScale(float oneStepExtraLateralFrictionScale)
        {
            _nativeContactPatch.SetExtraLateralFrictionCoefRatio(oneStepExtraLateralFrictionScale);
        }

        internal void SetOneStepExtraLongitudinalFrictionScale(float oneStepExtraLongitudinalFrictionScale)
        {
            _nativeContactPatch.SetExtraLongitudinalFrictionCoefRatio(oneStepExtraLongitudinalFrictionScale);
        }

        /// <summary>
        /// Order matters: the transform must reflect the current body pose before the suspension
        /// and the ground projection read Normal, Longitudinal and Position, and the contact
        /// velocities need the contact frame just computed by UpdateGroundData.
        /// </summary>
        public void PreSimulate(float deltaTime, DynamicsSimulationMode dynamicsSimulationMode, NativeVehicleDynamics nativeDynamics)
        {
            // We have to delay this initialization as the vehicle dynamics is updated AFTER the wheel is initialized
            UpdateLocalToWorld(nativeDynamics);
            _nativeSuspension.PreSimulate(deltaTime, this);

            // Inject ground position into physics VehicleDynamics
            // Thus we can compute the load, the lateral friction and longitudinal forces
            UpdateGroundData(in nativeDynamics, deltaTime);
            // Uses the freshly written _contactInfos, so it cannot move above UpdateGroundData.
            _nativeContactPatch.UpdateLinearVelocities(nativeDynamics, _contactInfos, _isDriven);

            // Resets the one-step friction ratios so extra friction set for one step does not
            // carry into the next.
            _nativeContactPatch.SetExtraLateralFrictionCoefRatio(0.0f);
            _nativeContactPatch.SetExtraLongitudinalFrictionCoefRatio(0.0f);
        }

        public void Simulate(float timeStep, DynamicsSimulationMode dynamicsSimulationMode, ref NativeVehicleDynamics nativeDynamics)
        {
            _nativeSuspension.Simulate(timeStep, _contactInfos, ref nativeDynamics);
        }

        /// <summary>
        /// Advances the rotor angle from the current angular velocity before the suspension
        /// finishes the step.
        /// </summary>
        public void PostSimulate(float deltaTime, ref NativeVehicleDynamics nativeDynamics)
        {
            UpdateWheelRotationFromAngularVelocity(deltaTime);
            _nativeSuspension.PostSimulate(ref nativeDynamics);
        }

        public void LateUpdate(float deltaTime, NativeVehicleDynamics nativeDynamics)
        {
            UpdateLocalToWorld(nativeDynamics);
            _nativeSuspension.LateUpdate(deltaTime, this); // must be done after update of wheel's position and rotation
        }

        /// <summary>
        /// Rebuilds the world transform and the rotor rotation from the stored angle after an
        /// external pose change, converting radians to the degrees that Quaternion.AngleAxis
        /// expects.
        /// </summary>
        internal void PostSetMotion(NativeVehicleDynamics nativeDynamics)
        {
            UpdateLocalToWorld(nativeDynamics);
            _rotorLocalRotation = Quaternion.AngleAxis(_rotorLocalAngleX * Constants.RadToDeg, Vector3.right);
            _nativeContactPatch.PostSetMotion();
        }

        public void SetOutputVelocity(float velocity, bool isOutputVelocityControlled) { }

        public void SetInputVelocity(float velocity, bool isOutputVelocityControlled) { }

        public float GetOutputVelocity() => 0.0f;

        public float GetInputVelocity() => 0.0f;

        internal void UpdateLinearVelocities(NativeVehicleDynamics nativeDynamics)
        {
            _nativeContactPatch.UpdateLinearVelocities(nativeDynamics, _contactInfos, _isDriven);
        }

        public void SetAeroLoadImpulse(float aeroLoadImpulse)
        {
            AeroLoadImpulse = aeroLoadImpulse;
        }

        public Guid GetPhysicsMaterialExtraInfosGuid()
        {
            return _physicsMaterialExtraInfosBlob.GUID;
        }

        public PhysicsMaterialCategory GetPhysicsMaterialExtraInfosCategroy()
        {
            return _physicsMaterialExtraInfosBlob.MaterialCategory;
        }

        /// <summary>
        /// Places the ground plane through the approximate contact point with the wheel's up axis
        /// as normal, so the first ground update measures a zero offset until SetGround supplies
        /// real ground.
        /// </summary>
        internal void InitGround(in NativeVehicleDynamics nativeDynamics)
        {
            float3 approxContactPosition = ComputeApproximateContactPosition(in nativeDynamics, out _);
            _ground.SetNormalAndPosition(Normal, approxContactPosition);
        }

        private void SetGroundPlane(float3 surfaceNormal, float3 surfacePosition)
        {
            _ground.SetNormalAndPosition(surfaceNormal, surfacePosition);
        }

        /// <summary>
        /// The plane uses the offset surface position rather than the raw hit, so any ground offset
        /// held in GroundInfos shifts where the wheel rests.
        /// </summary>
        internal void SetGround(GroundInfos groundInfos)
        {
            GroundInfos = groundInfos;
            SetGroundPlane(groundInfos.SurfaceNormal, groundInfos.OffsetedSurfacePosition);
            SetPhysicsMaterialExtraInfosBlob(groundInfos.PhysicsMaterialExtraInfosBlob);
        }

        internal void SetPhysicsMaterialExtraInfosBlob(PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob)
        {
            _physicsMaterialExtraInfosBlob = physicsMaterialExtraInfosBlob;
        }

        /// <summary>
        /// Writes back contact patch and friction results computed elsewhere; the whole structs are
        /// replaced, not merged.
        /// </summary>
        internal void UpdateValues(NativeContactPatch nativeContactPatch, FrictionState frictionState)
        {
            _nativeContactPatch = nativeContactPatch;
            _frictionState = frictionState;
        }

        /// <summary>
        /// Maps the hotspot point to world space through the body, returns it in position, and
        /// gives the point one radius below it along the wheel's current up axis; it depends on
        /// UpdateLocalToWorld having run.
        /// </summary>
        internal float3 ComputeApproximateContactPosition(in NativeVehicleDynamics nativeDynamics, out float3 position)
        {
            float3 localPosition = _wheelLocalBoundsCenter + _hotspotLocalPosition;
            position = nativeDynamics.GetPoint(localPosition);
            return position - Radius * Normal;
        }

        /// <summary>
        /// Same point in body-local space, using local up; steering rotates about that axis, so it
        /// does not change the result.
        /// </summary>
        internal float3 ComputeApproximateContactLocalPosition(in NativeVehicleDynamics nativeDynamics)
        {
            return _wheelLocalBoundsCenter + _hotspotLocalPosition - Radius * math.up();
        }

        /// <summary>
        /// Restarting _wheelLocalPosition from the bounds center is required because the offset is
        /// added to its y later; without the reset the offset would accumulate each step.
        /// </summary>
        internal void UpdateGroundData(in NativeVehicleDynamics nativeDynamics, float deltaTime)
        {
            _wheelLocalPosition = _wheelLocalBoundsCenter;
            float3 approxContactPosition = ComputeApproximateContactPosition(in nativeDynamics, out var position);

            UpdateContactTransformFromGround(position, approxContactPosition, nativeDynamics, deltaTime);
        }

        /// <summary>
        /// Builds the contact frame from the ground normal, then converts the signed distance of
        /// the approximate contact point from the plane into an offset along the wheel's own up
        /// axis.
        /// </summary>
        private void UpdateContactTransformFromGround(float3 position, float3 approximateContactPosition, NativeVehicleDynamics nativeDynamics, float deltaTime)
        {
            SetContactRotation(_ground.normal, Longitudinal, nativeDynamics);

            float normalDot = dot(_contactInfos.ContactNormal, Normal);
            float contactNormalOffset = MIN_CONTACT_NORMAL_OFFSET;
            if (normalDot > Constants.Epsilon)
            {
                // Dividing by the cosine between the two normals turns perpendicular distance into
                // distance along the wheel axis; a point 0.05 below the plane gives 0.05 when
                // aligned and 0.1 when normalDot is 0.5.
                contactNormalOffset = -_ground.GetDistanceToPoint(approximateContactPosition) / normalDot;
            }

            UpdateContactPositionFromNormalOffset(position, contactNormalOffset, nativeDynamics, deltaTime);
        }

        /// <summary>
        /// OrthoNormalize normalizes the normal and makes the longitudinal vector perpendicular to
        /// it, so the contact frame stays orthonormal on sloped ground.
        /// </summary>
        private void SetContactRotation(Vector3 contactNormal, Vector3 contactLongitudinal, NativeVehicleDynamics nativeDynamics)
        {
            // first make sure the two vectors are normalized and orthogonal
            Vector3.OrthoNormalize(ref contactNormal, ref contactLongitudinal);
            _contactInfos.ContactNormal = contactNormal;
            _contactInfos.ContactLocalNormal = nativeDynamics.GetLocalVector(contactNormal);
            _contactInfos.ContactLongitudinal = contactLongitudinal;
            _contactInfos.ContactLocalLongitudinal = nativeDynamics.GetLocalVector(contactLongitudinal);
            // Lateral is the cross product of normal and longitudinal, completing the contact
            // frame; its local copy is read back through ContactLateral after this assignment.
            _contactInfos.ContactLateral = Vector3Extensions.CrossProduct(contactNormal, contactLongitudinal);
            _contactInfos.ContactLocalLateral = nativeDynamics.GetLocalVector(ContactLateral);
        }

        private void UpdateContactPositionFromNormalOffset(float3 position, float contactNormalOffset, NativeVehicleDynamics nativeDynamics, float deltaTime)
        {
            // Offsets below the floor, including the floor value set for unusable ground, are
            // stored as exactly -100.
            contactNormalOffset = Mathf.Max(MIN_CONTACT_NORMAL_OFFSET, contactNormalOffset);
            _contactInfos.ContactNormalOffset = contactNormalOffset;
            // contactNormalOffset is the virtual offset of the wheel hotspot along its normal direction if it were being in contact with the ground.

            // get the stop lower limit of the normal offset
            float lowerStop = _nativeSuspension.ClampedLowerStop;

            // if well above the lower stop, then we can approximate cp = hotspot_position - radius * normal
            // else, cp must rest above the lower stop... => cp = hotspot_position + max(contactNormalOffset, lowerStop) * normal - radius * normal
            float clampedNormalOffset = Mathf.Max(lowerStop, contactNormalOffset);

            // The gap is how far the unclamped offset lies beyond the lower stop; with lowerStop
            // -0.2 and offset -0.7 the gap is 0.5, so the wheel is far but not very far from the
            // ground.
            IsFarFromGround = clampedNormalOffset - contactNormalOffset >= FAR_GROUND_THRESHOLD;
            IsVeryFarFromGround = clampedNormalOffset - contactNormalOffset >= VERY_FAR_GROUND_THRESHOLD;

            // Normal velocity is the change of the clamped offset since the previously stored
            // offset, divided by the step time.
            float clampedNormalVelocity
                = (clampedNormalOffset - _nativeSuspension.NormalOffset) / deltaTime;

            // if the velocity is too high, stop at the cp of the previous frame in order to reset the velocity to zero.
            // On the other hand if the wheel wants to move above the lowerStop, then we allow it to
            if (!clampedNormalVelocity.IsContained(-MaxNormalVelocity, MaxNormalVelocity))
            {
                // When the speed leaves the allowed range the offset is rebuilt from the clamped
                // speed; with previous offset 0, target 0.1, step 0.02 and limit 2, speed 5
                // becomes 2 and the offset becomes 0.04.
                clampedNormalVelocity = Mathf.Clamp(clampedNormalVelocity, -MaxNormalVelocity, MaxNormalVelocity);
                clampedNormalOffset = _nativeSuspension.NormalOffset + clampedNormalVelocity * deltaTime;// approximation for the position, thus cp may not be intersected.
            }

            _nativeSuspension.NormalVelocity = clampedNormalVelocity;
            _nativeSuspension.NormalOffset = clampedNormalOffset;

            // assuming localPosition has no longitudinal and lateral offset, computes the cp as if the suspension was sufficiently compressed
            _wheelLocalPosition.y += clampedNormalOffset;

            // Uses the unclamped offset, so a wheel resting exactly at the lower stop counts as
            // into it.
            bool isIntoLowerStop = contactNormalOffset <= lowerStop;
            _nativeSuspension.IsIntoLowerStop = isIntoLowerStop;
            _nativeSuspension.IsIntoUpperStop = clampedNormalOffset >= UpperStop;

            // Updates statorLocalPosition linked only to the normal axis
            _statorLocalPosition = _initialStatorLocalPosition;
            // Past the upper stop the stator moves down by the overshoot; with UpperStop 0.1 and
            // offset 0.12 it shifts by -0.02 on y.
            if (_nativeSuspension.IsIntoUpperStop)
            {
                // Stator is blocked due to the end of the suspension's travel
                _statorLocalPosition += (UpperStop - clampedNormalOffset) * new float3(0f, 1f, 0f);
            }

            // Being in the air is defined as reaching the lower stop; the same flag drives the
            // friction calls through _contactInfos.
            bool isInTheAir = isIntoLowerStop;
            IsInTheAir = isInTheAir;
            // Load coefficient is the offset's distance past the lower stop relative to the stop,
            // floored at zero; with lowerStop -0.2, an offset of -0.1 gives 0.5 and -0.3 gives 0.
            _nativeSuspension.LoadCoefficient = Mathf.Max(0.0f, (lowerStop - contactNormalOffset) / lowerStop);
            if (isInTheAir)
            {
                // In the air the contact point sits on the ground under the wheel, using the
                // unclamped offset, so it can be far below the wheel.
                _contactInfos.ContactPosition = position + (contactNormalOffset - Radius) * Normal;
            }
            else
            {
                // On the ground the contact point follows the clamped, speed-limited offset, so it
                // may sit slightly off the plane after a speed clamp.
                _contactInfos.ContactPosition = position + (clampedNormalOffset - Radius) * Normal;
            }

            // Anchor is the contact point in body space relative to the center of mass.
            _contactInfos.ContactLocalAnchor = nativeDynamics.GetLocalPoint(ContactPosition) - nativeDynamics.LocalCenterOfMass;
        }

        /// <summary>
        /// Steering is a pure rotation about local up; the world transform is rebuilt at once so
        /// axis reads reflect the new angle.
        /// </summary>
        internal void SetSteeringAngle(float steeringAngle, NativeVehicleDynamics nativeDynamics)
        {
            _wheelLocalRotation = quaternion.AxisAngle(up(), steeringAngle);
            UpdateLocalToWorld(nativeDynamics);
        }

        /// <summary>
        /// Rebuilds the wheel's world matrix from the body pose, the local wheel position plus
        /// hotspot, and the steering rotation.
        /// </summary>
        internal void UpdateLocalToWorld(NativeVehicleDynamics nativeDynamics)
        {
            // The steering rotation is applied on the body rotation with mul(body, steer).
            // Steering is applied in the body frame order used by Unity.Mathematics.
            quaternion wheelWorldRotation = mul(nativeDynamics.Rotation, _wheelLocalRotation);
            // rotate applies only the 3x3 part of the body matrix, so the body translation in c3
            // is added separately to map the local point into world space.
            float3 wheelWorldPosition = rotate(nativeDynamics.LocalToWorld, _wheelLocalPosition + _hotspotLocalPosition)
                + nativeDynamics.LocalToWorld.c3.xyz;                            // wheel position in world

            // Unit scale keeps the matrix columns as unit axes, which the Lateral, Normal and
            // Longitudinal properties rely on.
            _wheelLocalToWorld = float4x4.TRS(wheelWorldPosition, wheelWorldRotation, new float3(1f, 1f, 1f));
        }

        /// <summary>
        /// Integrates the rotor angle; at 10 rad/s over 0.02 s it advances 0.2 rad, about 11.46
        /// degrees, and the angle keeps accumulating.
        /// </summary>
        internal void UpdateWheelRotationFromAngularVelocity(float deltaTime)
        {
            _rotorLocalAngleX += AngularVelocity * deltaTime;
            _rotorLocalRotation = Quaternion.AngleAxis(_rotorLocalAngleX * Constants.RadToDeg, Vector3.right);
        }

        /// <summary>
        /// Writes the suspension-driven position relative to the bounds center, and the steering
        /// rotation, into the wheel's local Transform.
        /// </summary>
        internal void ApplyOnTransform(Transform wheelTransform)
        {
            wheelTransform.localPosition = _wheelLocalPosition - _wheelLocalBoundsCenter;
            wheelTransform.localRotation = _wheelLocalRotation;
        }

        /// <summary>
        /// Clears motion, ground and friction state like Init, but keeps the world matrix, initial
        /// stator position, bounds center, entity and the settings from ApplyData.
        /// </summary>
        internal void Reset()
        {
            _wheelLocalPosition = _wheelLocalBoundsCenter;
            _wheelLocalRotation = quaternion.identity;
            _statorLocalPosition = 0.0f;
            _statorLocalRotation = quaternion.identity;
            _rotorLocalRotation = quaternion.identity;

            _nativeSuspension.Reset();

            _physicsMaterialExtraInfosBlob = new PhysicsMaterialExtraInfosBlob();
            _ground = new Plane();

            _contactInfos = new ContactInfos();

            _nativeContactPatch.Reset();
            _frictionState = new FrictionState()
            {
                LateralFrictionImpulse = 0.0f,
                CombinedLateralFrictionImpulse = 0.0f,
                LateralFrictionCoef = 0.0f,
                LateralSlippingCoef = 0.0f,

                LongitudinalFrictionImpulse = 0.0f,
                CombinedLongitudinalFrictionImpulse = 0.0f,
                LongitudinalFrictionCoef = 0.0f,
                LongitudinalSlippingCoef = 0.0f,
            };
        }

        /// <summary>
        /// Example with pressure 2, aspect ratio 0.5, width 0.2 and radius 0.3: the root term is
        /// sqrt(0.83 * 0.06), about 0.223, giving 28 * 2 * 0.223 + 3.45, about 15.95, returned as
        /// roughly 15950.
        /// </summary>
        public float ComputeVerticalStiffness(float pressureInBars, float aspectRatio)
        {
            float ar = aspectRatio;
            float width = _width;
            float radius = _radius;

            float stiffnessValue
                = 28f * pressureInBars * math.sqrt((-0.4f * ar + 1.03f) * width * radius) + 3.45f;
            return 1000.0f * stiffnessValue;
        }

        /// <summary>
        /// Delegates to the contact patch, adding the airborne flag from the last ground update.
        /// </summary>
        public float ComputePsiFunction(float normalizedLongitudinalPhysicalSlipWithoutFriction, float normalizedLateralPhysicalSlipWithoutFriction,
                                        float longitudinalStaticFrictionCoefficient, float lateralStaticFrictionCoefficient,
                                        out float2 physicalSlipRatio, out float2 cosSinPhysicalSlipAngle)
        {
            return _nativeContactPatch.ComputePsiFunction(normalizedLongitudinalPhysicalSlipWithoutFriction, normalizedLateralPhysicalSlipWithoutFriction,
                                        longitudinalStaticFrictionCoefficient, lateralStaticFrictionCoefficient, _contactInfos.IsInTheAir,
                                        out physicalSlipRatio, out cosSinPhysicalSlipAngle);

        }

        /// <summary>
        /// Same delegation for the variant without braking, also passing the airborne flag from
        /// _contactInfos.
        /// </summary>
        public float ComputePsiFunctionNoBraking(float normalizedLongitudinalPhysicalSlipWithoutFriction, float normalizedLateralPhysicalSlipWithoutFriction,
                                        float longitudinalStaticFrictionCoefficient, float lateralStaticFrictionCoefficient,
                                        out float2 physicalSlipRatio, out float2 cosSinPhysicalSlipAngle)
        {
            return _nativeContactPatch.ComputePsiFunctionNoBraking(normalizedLongitudinalPhysicalSlipWithoutFriction, normalizedLateralPhysicalSlipWithoutFriction,
                                        longitudinalStaticFrictionCoefficient, lateralStaticFrictionCoefficient, _contactInfos.IsInTheAir,
                                        out physicalSlipRatio, out cosSinPhysicalSlipAngle);
        }
    }
}
