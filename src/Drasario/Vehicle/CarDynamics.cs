/*
 * Drives a four-wheel car body by keeping a managed NativeCarDynamics state (front and rear axles,
 * differential, four-wheel element) in step with an ECS entity. At creation,
 * PreInstantiateComponents builds the wheel transform aggregation and the differential ratios.
 * CreateEntityComponent then moves the gearbox, engine and clutch into the native state, runs its
 * Init, copies the powertrain back and attaches the car components to EntityECS. On each update,
 * ImportUpdateSystemUpdateCallback hands the current state to the import system, and
 * ExportUpdateSystemUpdateCallback replaces it with the entity's buffered data and then refreshes
 * wheel transforms and the powertrain. Telemetry properties and curve helpers read this managed
 * state, so they show what the last export delivered.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Dynamics represents a Car, which is a simplified 3D object
    /// within the world space capable of physically interacting with the world around it.
    /// </summary>
    public sealed partial class CarDynamics : Dynamics
    {
        #region Fields

        #region Native

        // Native car dynamics aggregation
        private FourWheelElementTransform _fourWheelElementTransform; // Never null
        private DifferentialRatios _differentialRatios; // Never null
        /// <summary>
        /// Holds the axles, differential and four-wheel element that the properties below read.
        /// CreateEntityComponent fills it through Init, and ExportUpdateSystemUpdateCallback
        /// replaces it wholesale from the entity on each update.
        /// </summary>
        private NativeCarDynamics _nativeCarDynamics; // Never null

        #endregion

        #region Colliders

        /// <summary>
        /// Set by CreateCollider; Destroy releases it and sets it back to null.
        /// </summary>
        private CarCollider _carCollider;

        #endregion

        #region Info

        // Total torques for V-ThetaHat curve (y-axis)
        private float _totalNominalSelfAlignedTorque = 1600f;

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Casted car dynamics data.
        /// </summary>
        public CarDynamicsData CarDynamicsData
        {
            // The as cast yields null when DynamicsData is not a CarDynamicsData, and members that
            // read through this property then throw. CreateDynamicsData supplies CarDynamicsData
            // instances.
            get { return DynamicsData as CarDynamicsData; }
        }

        // Native car dynamics aggregation
        internal NativeAxle NativeFrontAxle
        {
            // These accessors read and write fields inside _nativeCarDynamics. A write lands in
            // the state that ImportUpdateSystemUpdateCallback sends to the import system, and the
            // next export overwrites it with the entity's data.
            get { return _nativeCarDynamics.NativeFrontAxle; }
            set { _nativeCarDynamics.NativeFrontAxle = value; }
        }

        internal NativeAxle NativeRearAxle
        {
            get { return _nativeCarDynamics.NativeRearAxle; }
            set { _nativeCarDynamics.NativeRearAxle = value; }
        }

        internal NativeDifferential NativeDifferential
        {
            get { return _nativeCarDynamics.NativeDifferential; }
            set { _nativeCarDynamics.NativeDifferential = value; }
        }

        internal NativeFourWheelElement NativeFourWheelElement
        {
            get { return _nativeCarDynamics.NativeFourWheelElement; }
            set { _nativeCarDynamics.NativeFourWheelElement = value; }
        }

        #region Telemetry

        /// <summary>
        /// Indicates whether the dynamics object is on the road side or not.
        /// </summary>
        public override bool IsOnRoadSide
        {
            get { return _nativeCarDynamics.NativeFourWheelElement.IsOnRoadSide; }
        }

        /// <summary>
        /// Indicates whether the dynamics object is in the air or not.
        /// </summary>
        public override bool IsInTheAir
        {
            // True only when both axles report airborne, so a car with just its front axle off the
            // ground reports false.
            get { return _nativeCarDynamics.NativeFrontAxle.IsInTheAir && _nativeCarDynamics.NativeRearAxle.IsInTheAir; }
        }

        /// <summary>
        /// Indicates whether the dynamics object is far from the ground or not.
        /// </summary>
        public override bool IsFarFromGround
        {
            // Uses the same both-axles rule as IsInTheAir.
            get { return _nativeCarDynamics.NativeFrontAxle.IsFarFromGround && _nativeCarDynamics.NativeRearAxle.IsFarFromGround; }
        }

        /// <summary>
        /// Oversteering coefficient (for now, 0 (understeer), 1 (drift), >1 (counter steering)).
        /// </summary>
        public override float Oversteering
        {
            // Returns the magnitude of the rear axle's lateral velocity, so a slide at -2.5 and
            // one at 2.5 both give 2.5.
            get { return math.abs(_nativeCarDynamics.NativeRearAxle.LateralVelocity); }
        }

        /// <summary>
        /// Drift indicator variable (the smaller the value, the higher the grip).
        /// </summary>
        public override float DriftIndicator
        {
            get { return _nativeCarDynamics.NativeRearAxle.DriftCoefficient; }
        }

        /// <summary>
        /// Sum of all lateral frictions impulses.
        /// </summary>
        public override Vector3 LateralFrictionImpulse
        {
            get { return _nativeCarDynamics.NativeFourWheelElement.LateralFrictionImpulse; }
        }

        /// <summary>
        /// Sum of all lateral frictions angular impulses.
        /// </summary>
        public override Vector3 LateralFrictionAngularImpulse
        {
            get { return _nativeCarDynamics.NativeFourWheelElement.LateralFrictionAngularImpulse; }
        }

        /// <summary>
        /// Sum of the 2 wheels lateral friction impulses constraint maximal magnitudes for the front axle.
        /// </summary>
        public float FrontAxleMaxLateralFrictionImpulse
        {
            // The front and rear maxima feed GetCurveMaxVelocity and
            // GetCurveMinAbsCurvatureRadius.
            get { return _nativeCarDynamics.NativeFrontAxle.MaxLateralFrictionImpulse; }
        }

        /// <summary>
        /// Sum of the 2 wheels lateral friction impulses constraint maximal magnitudes for the rear axle.
        /// </summary>
        public float RearAxleMaxLateralFrictionImpulse
        {
            get { return _nativeCarDynamics.NativeRearAxle.MaxLateralFrictionImpulse; }
        }

        /// <summary>
        /// Sum of the 4 wheel frames suspension impulse.
        /// </summary>
        public override Vector3 SuspensionImpulse
        {
            // Adds the front and rear axle suspension impulses; the angular version below does the
            // same with angular impulses.
            get { return _nativeCarDynamics.NativeFrontAxle.NativeSuspension.SuspensionImpulse + _nativeCarDynamics.NativeRearAxle.NativeSuspension.SuspensionImpulse; }
        }

        /// <summary>
        /// Sum of the 4 wheel frames angular suspension impulse.
        /// </summary>
        public override Vector3 SuspensionAngularImpulse
        {
            get { return _nativeCarDynamics.NativeFrontAxle.NativeSuspension.SuspensionAngularImpulse + _nativeCarDynamics.NativeRearAxle.NativeSuspension.SuspensionAngularImpulse; }
        }

        /// <summary>
        /// Pitch angle in degree.
        /// </summary>
        public override float PitchAngleInDeg
        {
            get { return _nativeCarDynamics.NativeFourWheelElement.PitchAngleInDeg; }
        }

        /// <summary>
        /// Roll angle in degree.
        /// </summary>
        public override float RollAngleInDeg
        {
            get { return _nativeCarDynamics.NativeFourWheelElement.RollAngleInDeg; }
        }

        public DriveMode DriveMode
        {
            // Read from the data object, not from the native state.
            get { return CarDynamicsData.DriveMode; }
        }

        public float TotalNominalSelfAlignedTorque
        {
            get { return _totalNominalSelfAlignedTorque; }
        }

        #endregion

        #endregion

        #region Functions

        /// <summary>
        /// Private, so new instances come only from code within CarDynamics.
        /// </summary>
        private CarDynamics()
            : base()
        { }

        #region Native

        #region Colliders

        protected override BaseCollider CreateCollider()
        {
            // Kept in a field so Destroy can release this collider.
            _carCollider = new CarCollider(this);
            return _carCollider;
        }
        #endregion

        /// <summary>
        /// Destroys this object.
        /// </summary>
        public override void Destroy()
        {
            // Destroy collider
            if (_carCollider != null)
            {
                // Releases the collider before base.Destroy, and the transform aggregation and
                // ratios after it. Nulling each field makes a second call skip these releases.
                _carCollider.Destroy();
                _carCollider = null;
            }

            // Base destroy
            base.Destroy();

            // Destroy transform aggregation
            if (_fourWheelElementTransform != null)
            {
                _fourWheelElementTransform.Destroy();
                _fourWheelElementTransform = null;
            }

            // Destroy ratios
            if (_differentialRatios != null)
            {
                _differentialRatios.Destroy();
                _differentialRatios = null;
            }
        }

        /// <inheritdoc />
        protected override DynamicsData CreateDynamicsData()
        {
            // Supplies the CarDynamicsData type that the casts in this class expect.
            return new CarDynamicsData();
        }

        /// <inheritdoc />
        protected override void PreInstantiateComponents(DynamicsData dynamicsData)
        {
            // _nativeCarDynamics components must not be created here else WHEEL JOINTS won't be partially associated with RIGID TRANSFORMS

            // Instantiate native transform components
            _fourWheelElementTransform = new FourWheelElementTransform(this);

            // Instantiate native components ratios
            _differentialRatios = new DifferentialRatios();
        }

        /// <inheritdoc />
        protected override void InitializeDummyRenderer(DynamicsData dynamicsData)
        {
            // Cast dynamics data
            CarDynamicsData carDynamicsData = dynamicsData as CarDynamicsData;

            // globalMinZ starts at float.MinValue and keeps the largest axle Z seen, while
            // globalMaxZ starts at float.MaxValue and keeps the smallest. Only their absolute
            // difference and their midpoint are used below.
            float globalMinZ = float.MinValue;
            float globalMaxZ = float.MaxValue;
            float globalMaxWidth = 0;
            float globalMaxHeight = 0f;
            float globalMaxDepth;

            foreach (AxleHubMechanismData axleData in carDynamicsData.FourWheelElementData.AxleDataArray)
            {
                if (axleData.LocalPositionZ > globalMinZ)
                {
                    globalMinZ = axleData.LocalPositionZ;
                }
                if (axleData.LocalPositionZ < globalMaxZ)
                {
                    globalMaxZ = axleData.LocalPositionZ;
                }
                if(axleData.Width > globalMaxWidth)
                {
                    globalMaxWidth = axleData.Width;
                }
            }
            // Example: axles at Z 1.3 and -1.4 give a depth of 2.7 and a body centre Z of -0.05.
            globalMaxDepth = Mathf.Abs(globalMinZ - globalMaxZ);
            // The widest axle width sets the cube's X size, carried into the scale through
            // globalMaxHeight.
            globalMaxHeight = globalMaxWidth;

            // Create mesh cube
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "Body";
            // CreatePrimitive attaches a collider to the cube; removing it keeps this render-only
            // box out of physics contacts.
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());

            // Transform
            body.transform.SetParent(transform, false);
            // X spans the widest axle, Y is a fixed 0.4, and Z spans the distance between the
            // outermost axles.
            body.transform.localScale = new Vector3(globalMaxHeight, 0.4f, globalMaxDepth);
            // Lifts the box to 0.4 × 0.8 = 0.32 above the parent origin and centres it between the
            // outermost axles.
            body.transform.localPosition = new Vector3(0f, body.transform.localScale.y * 0.8f, (globalMinZ + globalMaxZ) * 0.5f);
            body.transform.localRotation = Quaternion.identity;
        }

        protected override void CreateEntityComponent(DynamicsData dynamicsData, DynamicsSimulationMode simulationMode, ControlMode controlMode, DynamicSettings currentDynamicSettings, System.Collections.Generic.List<ContextData> contexts)
        {
            // Base creation runs first; the steps below then use EntityECS and _nativeDynamics.
            base.CreateEntityComponent(dynamicsData, simulationMode, controlMode, currentDynamicSettings, contexts);

            // Create transform entity component
            _fourWheelElementTransform.CreateEntityComponent(EntityECS, transform.position);

            // Create car entity component
            CarDynamicsComponentData carDynamicsComponentData = new CarDynamicsComponentData();
            CarDynamicsData carDynamicsData = dynamicsData as CarDynamicsData;

            // Initialize car dynamics struct
            UpdateNativeCarDynamics(ref _nativeCarDynamics);
            // Init runs on the component's NativeCarDynamics field after the powertrain has been
            // pulled in from the base class.
            carDynamicsComponentData.NativeCarDynamics = _nativeCarDynamics;
            carDynamicsComponentData.NativeCarDynamics.Init(ref _nativeDynamics, carDynamicsData, simulationMode, controlMode, GearBoxRatios, currentDynamicSettings, _differentialRatios, _fourWheelElementTransform);
            // Storing the initialized state back keeps the managed field and the component added
            // below identical. The powertrain is then copied back so the base-class properties
            // match what Init left.
            _nativeCarDynamics = carDynamicsComponentData.NativeCarDynamics;
            UpdateFromNativeCarDynamics(_nativeCarDynamics);

            // Add component data
            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            entityManager.AddComponentData(EntityECS, carDynamicsComponentData);
            // The aero wake component is attached only when the data marks it active.
            if (carDynamicsData.FourWheelElementData.AeroWakeData.IsActive == true)
            {
                AeroWakeComponentData aeroWakeComponentData = new AeroWakeComponentData(carDynamicsData.FourWheelElementData.AeroWakeData);
                entityManager.AddComponentData(EntityECS, aeroWakeComponentData);
            }
            // The record component starts from its default value.
            entityManager.AddComponentData<CarDynamicsRecordComponentData>(EntityECS, default(CarDynamicsRecordComponentData));
        }

        /// <summary>
        /// Wheel colliders are initialized from the four-wheel data before the base colliders.
        /// </summary>
        protected override void InitializeColliders(DynamicsData dynamicsData, Transform parentRenderer, bool isColliderSimplified, bool collideWithVehicle, bool collideWithWall, bool collideWithGround, string[] damageablePartNames = null, bool localBoundsInitialized = false, Bounds localBounds = default(Bounds))
        {
            // Get car dynamics data
            CarDynamicsData carDynamicsData = CarDynamicsData;

            // Initialize wheel colliders
            _fourWheelElementTransform.InitializeColliders(this, carDynamicsData.FourWheelElementData);

            // Base initialize colliders
            base.InitializeColliders(dynamicsData, parentRenderer, isColliderSimplified, collideWithVehicle, collideWithWall, collideWithGround, damageablePartNames, localBoundsInitialized, localBounds);
        }

        /// <inheritdoc />
        internal override void ApplyDynamicSettings(DynamicSettings settings)
        {
            // Settings reach the four-wheel element and each axle, with each axle getting its own
            // axle data. Only the managed state changes here; the entity receives it on the next
            // import.
            base.ApplyDynamicSettings(settings);
            _nativeCarDynamics.NativeFourWheelElement.ApplyDynamicSettings(CarDynamicsData.FourWheelElementData, settings);
            _nativeCarDynamics.NativeFrontAxle.ApplyDynamicSettings(CarDynamicsData.FourWheelElementData.GetAxleData(FourWheelAxle.Front), settings);
            _nativeCarDynamics.NativeRearAxle.ApplyDynamicSettings(CarDynamicsData.FourWheelElementData.GetAxleData(FourWheelAxle.Rear), settings);
        }

        public float GetFrontAxleLateralVelocity()
        {
            // Signed, unlike Oversteering, which takes the absolute value on the rear axle.
            return _nativeCarDynamics.NativeFrontAxle.LateralVelocity;
        }

        /// <inheritdoc />
        protected override void StartInternal()
        {
            // Clears the four-wheel element, the differential and both axles after the base start.
            base.StartInternal();
            // Reset native four wheel element
            _nativeCarDynamics.NativeFourWheelElement.Reset();
            _nativeCarDynamics.NativeDifferential.Reset();

            // Reset native axles
            _nativeCarDynamics.NativeFrontAxle.Reset();
            _nativeCarDynamics.NativeRearAxle.Reset();
        }

        /// <inheritdoc />
        public override void Activate()
        {
            base.Activate();
            // Transforms follow the base state: they are activated after base.Activate and
            // deactivated after base.Deactivate.
            _fourWheelElementTransform.Activate();
        }

        /// <inheritdoc />
        public override void Deactivate()
        {
            base.Deactivate();
            _fourWheelElementTransform.Deactivate();
        }

        /// <inheritdoc />
        public override void PostApplyMotion()
        {
            // After base motion is applied, each part finishes its own step; the axles also
            // receive NativeDynamics.
            base.PostApplyMotion();
            _nativeCarDynamics.NativeFourWheelElement.PostSetMotion();
            _nativeCarDynamics.NativeFrontAxle.PostSetMotion(NativeDynamics);
            _nativeCarDynamics.NativeRearAxle.PostSetMotion(NativeDynamics);
            _nativeCarDynamics.NativeDifferential.PostSetMotion();
        }

        /// <inheritdoc />
        public override float GetCurveMaxVelocity(float absCurvatureRadius, bool useSteeringControlAngle = false)
        {
            // Uses v = sqrt(a·r) with lateral acceleration a = InvMass × impulse / TimeStep. With
            // steering on, the front axle counts only by cos(atan2(WheelBase, r)); for example, a
            // wheelbase of 2.5 and r = 25 give about 0.0997 rad and a factor of 0.995.
            float maxLateralFrictionImpulse = RearAxleMaxLateralFrictionImpulse;
            if (useSteeringControlAngle)
            {
                float steeringAngle = Mathf.Atan2(CarDynamicsData.FourWheelElementData.WheelBase, absCurvatureRadius);
                maxLateralFrictionImpulse += Mathf.Cos(steeringAngle) * FrontAxleMaxLateralFrictionImpulse;
            }
            else
            {
                maxLateralFrictionImpulse += FrontAxleMaxLateralFrictionImpulse;
            }

            // With no lateral grip the square root would give 0, so MaxVelocity is returned
            // instead. Otherwise this overload does not cap its result at MaxVelocity.
            if (maxLateralFrictionImpulse == 0f)
            {
                return MaxVelocity;
            }
            // Example: InvMass 0.001, impulse 200 and TimeStep 0.02 give a = 10, and with r = 40
            // the result is sqrt(400) = 20. Radii above 100000 are clamped to 100000.
            return Mathf.Sqrt(InvMass * maxLateralFrictionImpulse / TimeStep * Mathf.Min(100000f, absCurvatureRadius));
        }

        /// <inheritdoc />
        public override float GetCurveMinAbsCurvatureRadius(float curveMaxVelocity)
        {
            // Inverts the curve speed as r = v² / a, using the same a as GetCurveMaxVelocity with
            // both axles counted fully. For example, a = 10 and v = 20 give r = 40. Zero grip, or
            // any result above 100000, gives 100000.
            float maxLateralFrictionImpulse = FrontAxleMaxLateralFrictionImpulse + RearAxleMaxLateralFrictionImpulse;
            if (maxLateralFrictionImpulse == 0f)
            {
                return 100000f;
            }
            float lateralAcceleration = InvMass * maxLateralFrictionImpulse / TimeStep;
            float curveMinAbsCurvatureRadius = curveMaxVelocity.Square() / lateralAcceleration;
            return Mathf.Min(100000f, curveMinAbsCurvatureRadius);
        }

        /// <inheritdoc />
        public override float GetCurveMaxVelocity(float absCurvatureRadius, float steeringControlAngle)
        {
            // Scales the front axle by the cosine of the given steering angle. MaxVelocity is
            // returned early only when the car is on the ground with zero impulse. In the air, a
            // zero impulse gives 0, and every other result is capped at MaxVelocity.
            float maxLateralFrictionImpulse = RearAxleMaxLateralFrictionImpulse;
            maxLateralFrictionImpulse += Mathf.Cos(steeringControlAngle) * FrontAxleMaxLateralFrictionImpulse;
            if (IsOnGround && maxLateralFrictionImpulse == 0f)
            {
                return MaxVelocity;
            }
            float curveMaxVelocity = Mathf.Sqrt(InvMass * maxLateralFrictionImpulse / TimeStep * Mathf.Min(100000f, absCurvatureRadius));
            return Mathf.Min(MaxVelocity, curveMaxVelocity);
        }

        private float GetSteeringAngleFromDirection(Vector3 directionCommand)
        {
            // Takes the Asin of the triple product of the body's Z axis, the normalized direction
            // and the body's X axis. A zero-length direction normalizes to the zero vector in
            // Unity, which gives 0.
            return Mathf.Asin(Vector3.Dot(Vector3.Cross(GetAxis(Axis.Z), directionCommand.normalized), GetAxis(Axis.X)));
        }

        /// <inheritdoc />
        public override Vector3 GetSteeringControlOrigin()
        {
            return _nativeCarDynamics.NativeFrontAxle.Position;
        }

        /// <inheritdoc />
        public override float GetSteeringControlPositionFromDirection(Vector3 directionCommand)
        {
            // The angle is turned into a control position through SteeringControl.
            float steeringAngle = GetSteeringAngleFromDirection(directionCommand);
            float steeringControlPosition = SteeringControl.GetPositionFromAngle(steeringAngle);
            // Mathf.Sign returns 1 for 0, so only a negative longitudinal velocity flips the
            // position. At a velocity of -3, a position of 0.4 becomes -0.4.
            if (Mathf.Sign(LongitudinalVelocity) != 1f)
            {
                return -steeringControlPosition;
            }
            return steeringControlPosition;
        }

        /// <inheritdoc />
        public override float GetSteeringControlPositionFromTarget(Vector3 targetCommand)
        {
            // The direction is measured from the front axle position, and the angle uses the same
            // triple product as GetSteeringAngleFromDirection, written inline here.
            Vector3 steeringControlOrigin = GetSteeringControlOrigin();
            Vector3 directionCommand = (targetCommand - steeringControlOrigin).normalized;
            float sinus = Vector3.Dot(Vector3.Cross(GetAxis(Axis.Z), directionCommand), GetAxis(Axis.X));
            float steeringControlPosition = SteeringControl.GetPositionFromAngle(Mathf.Asin(sinus));
            if (Mathf.Sign(LongitudinalVelocity) != 1f)
            {
                return -steeringControlPosition;
            }
            return steeringControlPosition;
        }

        /// <inheritdoc />
        public override float GetCurvatureRadiusFromSteeringAngle(float steeringAngle)
        {
            // Returns r = WheelBase / tan(angle), signed like the angle; a wheelbase of 2.5 and
            // 0.1 rad give about 24.9. Angles within Constants.Epsilon of zero return
            // float.MaxValue, positive whatever the sign.
            if (Mathf.Abs(steeringAngle) > Constants.Epsilon)
            {
                return CarDynamicsData.FourWheelElementData.WheelBase / Mathf.Tan(steeringAngle);
            }
            return float.MaxValue;
        }

        /// <inheritdoc />
        public override float GetSteeringAngleFromCurvatureRadius(float curvatureRadius)
        {
            // Inverse of GetCurvatureRadiusFromSteeringAngle: atan2(WheelBase, |r|) signed by r.
            // For example, r = -25 with a wheelbase of 2.5 gives about -0.0997 rad. Mathf.Sign(0)
            // is 1, so r = 0 returns +π/2.
            return Mathf.Sign(curvatureRadius) * Mathf.Atan2(CarDynamicsData.FourWheelElementData.WheelBase, Mathf.Abs(curvatureRadius));
        }

        /// <inheritdoc />
        public override Transform GetWheelTransform(int wheelId)
        {
            return _fourWheelElementTransform.GetWheelTransform(wheelId);
        }

        /// <summary>
        /// Points at the axle inside this object's native car state, like GetNativeWheelPtr.
        /// </summary>
        private unsafe NativeAxle* GetAxle(FourWheelAxle axle)
        {
            // The pointer addresses a field of this object's _nativeCarDynamics, so writes through
            // it change the managed state. Any value other than Front selects the rear axle.
            return axle == FourWheelAxle.Front
                ? (NativeAxle*)Unity.Collections.LowLevel.Unsafe.UnsafeUtility.AddressOf(ref _nativeCarDynamics.NativeFrontAxle)
                : (NativeAxle*)Unity.Collections.LowLevel.Unsafe.UnsafeUtility.AddressOf(ref _nativeCarDynamics.NativeRearAxle);
        }

        /// <inheritdoc />
        public override unsafe NativeWheel GetNativeWheel(int id)
        {
            // The id is read as a FourWheel value and split into an axle and a side. The
            // dereference returns the wheel as a value rather than a pointer.
            FourWheelAxle axle = ((FourWheel)id).ComputeAxle();
            AxleSide axleSide = ((FourWheel)id).ComputeAxleSide();
            return *GetAxle(axle)->GetWheel(axleSide);
        }

        public unsafe NativeWheel* GetNativeWheelPtr(int id)
        {
            FourWheelAxle axle = ((FourWheel)id).ComputeAxle();
            AxleSide axleSide = ((FourWheel)id).ComputeAxleSide();
            // Unlike GetNativeWheel, this gives callers the pointer so they can read or change the
            // wheel in place.
            return GetAxle(axle)->GetWheel(axleSide);
        }

        public unsafe bool IsNativeWheelOnRoadSide(int id)
        {
            return GetNativeWheelPtr(id)->IsOnRoadSide;
        }

        /// <inheritdoc />
        public override int GetWheelsCount()
        {
            // Both wheel counts come from the four-wheel element.
            return _nativeCarDynamics.NativeFourWheelElement.GetWheelCount();
        }

        /// <inheritdoc />
        public override int GetWheelJointBrokenCount()
        {
            return _nativeCarDynamics.NativeFourWheelElement.GetWheelJointBrokenCount();
        }

        #region Update / Copy method

        private void UpdateNativeCarDynamics(ref NativeCarDynamics nativeCarDynamics)
        {
            // Pulls the base-class gearbox, engine and clutch into the native state.
            // UpdateFromNativeCarDynamics does the reverse, and the two bracket Init and every
            // import and export.
            nativeCarDynamics.NativeGearBox = NativeGearBox;
            nativeCarDynamics.NativeEngine = NativeEngine;
            nativeCarDynamics.NativeClutch = NativeClutch;
        }

        private void UpdateFromNativeCarDynamics(in NativeCarDynamics nativeCarDynamics)
        {
            NativeGearBox = nativeCarDynamics.NativeGearBox;
            NativeEngine = nativeCarDynamics.NativeEngine;
            NativeClutch = nativeCarDynamics.NativeClutch;
        }

        /// <inheritdoc />
        internal override void ImportUpdateSystemUpdateCallback(DynamicsImportUpdateSystem dynamicsImportUpdateSystem)
        {
            // Update native car dynamics
            UpdateNativeCarDynamics(ref _nativeCarDynamics);
            // The powertrain is refreshed first so the import system receives current gearbox,
            // engine and clutch values; the base callback runs after.
            dynamicsImportUpdateSystem.AddNativeCarDynamics(EntityECS, _nativeCarDynamics);
            base.ImportUpdateSystemUpdateCallback(dynamicsImportUpdateSystem);
        }

        /// <inheritdoc />
        protected override void ExportUpdateSystemUpdateCallback(DynamicsExportUpdateSystem dynamicsExportUpdateSystem)
        {
            // Replaces the whole managed state with the entity's buffered component. It then
            // updates wheel transforms and the base powertrain from that state before calling the
            // base callback.
            dynamicsExportUpdateSystem.GetBufferedCarDynamicsComponentData(EntityECS, out CarDynamicsComponentData buffedCarDynamicsComponentData);
            _nativeCarDynamics = buffedCarDynamicsComponentData.NativeCarDynamics;
            _fourWheelElementTransform.UpdateFromNative(_nativeCarDynamics);
            UpdateFromNativeCarDynamics(_nativeCarDynamics);
            base.ExportUpdateSystemUpdateCallback(dynamicsExportUpdateSystem);
        }

        #endregion

        internal void SendAxleEvent(AxleEventArgs frontAxleEventArgs)
        {
            // The event is raised only when a handler is attached.
            if (_axleEventHandler != null)
            {
                _axleEventHandler(frontAxleEventArgs);
            }
        }

        #endregion

        #endregion
    }
}
