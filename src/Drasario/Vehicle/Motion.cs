/*
 * Holds one vehicle's motion state: a LiteMotion with position, rotation, velocities and the
 * local-to-world matrix, plus engine velocity, gear ratio id, input-controller state and elapsed
 * time. The state is copied to and from the native dynamics structs, either through a Dynamics
 * object or through the ECS components of an entity in the default world. It is also serialized
 * and interpolated between two motions. Local-frame quantities are not stored: each read projects
 * the world vector through LocalToWorld, and each write rotates the local vector back to world.
 * Because Motion is a struct, Set and Clone copy its fields, and a copy of a Motion holds its own
 * state.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using static Drasario.Vehicle.DOTS.NativeGearBox;

namespace Drasario.Vehicle
{
    public struct Motion : ISerializable, IMotion
    {
        internal const int DataBufferSize = 73;
        
        /// <summary>
        /// Position, rotation, linear and angular velocity and the LocalToWorld matrix all live
        /// here, so most geometric members read or write through it.
        /// </summary>
        LiteMotion _liteMotion;
        float _engineVelocity;
        GearBoxRatio _gearBoxRatioId;
        float _elapsedTime;
        InputControllerMotion _inputControllerMotion;

        public LiteMotion LiteMotion => _liteMotion;
        public float EngineVelocity { get => _engineVelocity; internal set => _engineVelocity = value; }
        public GearBoxRatio GearBoxRatioId { get => _gearBoxRatioId; internal set => _gearBoxRatioId = value; }
        public float ElapsedTime => _elapsedTime;
        public Vector3 Velocity { get => _liteMotion.Velocity; internal set => _liteMotion.Velocity = value; }
        public Vector3 AngularVelocity { get => _liteMotion.AngularVelocity; internal set => _liteMotion.AngularVelocity = value; }
        /// <summary>
        /// Local components of the world velocity: X is lateral, Y vertical and Z longitudinal. The
        /// setter replaces only local Z and keeps the other two, so local (1, 0, 5) set to 8
        /// becomes (1, 0, 8) before it is rotated back to world.
        /// </summary>
        public float LateralVelocity => GetLocalVelocity(Axis.X);
        public float VerticalVelocity => GetLocalVelocity(Axis.Y);
        public float LongitudinalVelocity { get => GetLocalVelocity(Axis.Z); internal set=> SetLocalVelocity(Axis.Z, value);}
        /// <summary>
        /// Angular velocity projected the same way: pitch about local X, yaw about local Y, roll
        /// about local Z.
        /// </summary>
        public float PitchVelocity => GetLocalAngularVelocity(Axis.X);
        public float YawVelocity => GetLocalAngularVelocity(Axis.Y);
        public float RollVelocity => GetLocalAngularVelocity(Axis.Z);

        public InputControllerMotion InputControllerMotion => _inputControllerMotion;
        public Matrix4x4 LocalToWorld => _liteMotion.LocalToWorld;
        public Vector3 Position { get => _liteMotion.Position; set => _liteMotion.Position = value; }
        public Quaternion Rotation { get => _liteMotion.Rotation; set => _liteMotion.Rotation = value; }
        public Vector3 RightVector => _liteMotion.RightVector;
        public Vector3 UpVector => _liteMotion.UpVector;
        public Vector3 ForwardVector => _liteMotion.ForwardVector;

        /// <summary>
        /// Builds a new LiteMotion and fills it through its own Set from this motion.
        /// </summary>
        public static explicit operator LiteMotion(Motion motion)
        {
            LiteMotion liteMotion = new LiteMotion();
            liteMotion.Set(motion);
            return liteMotion;
        }

        // If at least one vector is infinite or Nan (this implies that it is also not "IsFinite"), then the result will be infinite or NaN.
        public static Vector3 ComputeVelocity(Vector3 previousPosition, Vector3 position, float deltaTime) => (position - previousPosition) / deltaTime;

        public static Vector3 ComputeAngularVelocity(Quaternion previousRotation, Quaternion rotation, float deltaTime)
        {
            previousRotation.ToAngleAxis(out float previousAngle, out Vector3 previousRotationAxis);
            rotation.ToAngleAxis(out float angle, out Vector3 rotationAxis);

            (rotation * Quaternion.Inverse(previousRotation)).ToAngleAxis(out float axisDeviationAngle, out Vector3 axisDeviationAxis);
            // ToAngleAxis returns an angle from 0 to 360, so the angle is folded to the signed
            // short turn. For example, 350° becomes -10°, and over 0.1 s that gives about -1.745
            // rad/s about the axis.
            if (axisDeviationAngle > 180f) axisDeviationAngle -= 360f;
            // The axis and the angle come from the rotation taking the previous rotation onto the
            // new one, taken the short way round.
            // Angles are in degrees, hence the conversion to radians.
            return axisDeviationAxis * axisDeviationAngle * Constants.DegToRad / deltaTime;
        }

        /// <summary>
        /// Passes only if all four of velocity, angular velocity, position and rotation pass the
        /// shared IsValid extension.
        /// </summary>
        internal bool IsValid() => Velocity.IsValid() && AngularVelocity.IsValid() && Position.IsValid() && Rotation.IsValid();
        
        /// <summary>
        /// A deep copy of the motion.
        /// </summary>
        internal Motion Clone()
        {
            Motion clone = new Motion();
            clone.Set(this);
            return clone;
        }

        /// <summary>
        /// Velocity, angular velocity, position and rotation go through the property setters into
        /// _liteMotion. The input controller copies itself through its own Set.
        /// </summary>
        internal void Set(Motion motion)
        {
            _engineVelocity = motion.EngineVelocity;
            _gearBoxRatioId = motion.GearBoxRatioId;
            
            Velocity = motion.Velocity;
            AngularVelocity = motion.AngularVelocity;
            
            Position = motion.Position;
            Rotation = motion.Rotation;

            _inputControllerMotion.Set(motion.InputControllerMotion);
            _elapsedTime = motion._elapsedTime;
        }

        /// <summary>
        /// Each value is passed by ref, so one method serves both reading and writing. The gear
        /// enum goes through an int local and is cast back, so a read value replaces the stored id.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            _liteMotion.Serialize(serializer, parentDataVersion);
            serializer.Serialize(ref _engineVelocity, "engineVelocity");
            int gearBoxRatioId = (int)_gearBoxRatioId;
            serializer.Serialize(ref gearBoxRatioId, "gearBoxRatioId");
            _gearBoxRatioId = (GearBoxRatio)gearBoxRatioId;
            _inputControllerMotion.Serialize(serializer, parentDataVersion);
            // Lateral and longitudinal velocities are derived from velocity and rotation. They
            // pass through locals, so a value read into them does not change the motion.
            float lateralVelocity = LateralVelocity;
            serializer.Serialize(ref lateralVelocity, "lateralVelocity");
            float longitudinalVelocity = LongitudinalVelocity;
            serializer.Serialize(ref longitudinalVelocity, "longitudinalVelocity");
            serializer.Serialize(ref _elapsedTime, "elapsedTime");
        }

        /// <summary>
        /// Each motion's velocity is taken in its own local frame. The difference is divided by
        /// elapsedTime to give local acceleration. For example, longitudinal 10 then 12 over 0.5 s
        /// gives a local Z acceleration of 4. Distance is the straight-line gap between the two
        /// positions. An elapsedTime of 0 makes the reciprocal infinite.
        /// </summary>
        internal LinearMotionMeasure ComputeLinearMeasureFrom(Motion previousMotion, float elapsedTime, float absCurvatureRadius = float.MaxValue)
        {
            LinearMotionMeasure linearMotionMeasure = new LinearMotionMeasure(elapsedTime);
            float rcpElapsedTime = 1 / elapsedTime;
            linearMotionMeasure.LocalAcceleration = (GetLocalVelocity() - previousMotion.GetLocalVelocity()) * rcpElapsedTime;
            linearMotionMeasure.InitialLongitudinalVelocity = previousMotion.LongitudinalVelocity;
            linearMotionMeasure.LongitudinalVelocity = LongitudinalVelocity;
            linearMotionMeasure.Distance = (Position - previousMotion.Position).magnitude;
            return linearMotionMeasure;
        }

        /// <summary>
        /// Properties can't be passed by ref. The native values are therefore read into locals,
        /// updated by ApplyToNative and assigned back; skipping the assignments would lose the
        /// update.
        /// </summary>
        public void ApplyNativeToDynamics(Dynamics dynamics)
        {
            NativeVehicleDynamics nativeDynamics = dynamics.NativeDynamics;
            NativeClutch nativeClutch = dynamics.NativeClutch;
            NativeEngine nativeEngine = dynamics.NativeEngine;
            NativeGearBox nativeGearBox = dynamics.NativeGearBox;

            ApplyToNative(ref nativeDynamics, ref nativeClutch, ref nativeEngine, ref nativeGearBox);
            
            dynamics.NativeDynamics = nativeDynamics;
            dynamics.NativeClutch = nativeClutch;
            dynamics.NativeEngine = nativeEngine;
            dynamics.NativeGearBox = nativeGearBox;
        }

        /// <summary>
        /// The same as ApplyNativeToDynamics on the entity's vehicle and car components.
        /// </summary>
        public void ApplyNativeToComponentData(Entity entityECS)
        {
            // Works on the default injection world, and the entity must carry both components.
            // GetComponentData returns copies, so both are written back with SetComponentData. The
            // ref local aliases the nested car dynamics inside the copy, so clutch, engine and
            // gearbox edits land in carDynamicsComponentData before it is set.
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var vehicleDynamicsComponentData = entityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS);
            var carDynamicsComponentData = entityManager.GetComponentData<CarDynamicsComponentData>(entityECS);
            ref NativeCarDynamics nativeCarDynamics = ref carDynamicsComponentData.NativeCarDynamics;

            ApplyToNative(ref vehicleDynamicsComponentData.NativeVehicleDynamics, ref nativeCarDynamics.NativeClutch, ref nativeCarDynamics.NativeEngine, ref nativeCarDynamics.NativeGearBox);

            entityManager.SetComponentData(entityECS, vehicleDynamicsComponentData);
            entityManager.SetComponentData(entityECS, carDynamicsComponentData);
        }

        /// <summary>
        /// The read-only counterpart of ApplyNativeToComponentData: it reads both components and
        /// fills this motion, writing nothing to the entity.
        /// </summary>
        public void FillFromNativeComponentData(Entity entityECS)
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var nativeDynamics = entityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS).NativeVehicleDynamics;
            var nativeCarDynamics = entityManager.GetComponentData<CarDynamicsComponentData>(entityECS).NativeCarDynamics;
            FillFromNative(nativeDynamics, nativeCarDynamics.NativeClutch, nativeCarDynamics.NativeEngine, nativeCarDynamics.NativeGearBox);
        }

        public void FillFromNativeDynamics(Dynamics dynamics) =>
            FillFromNative(dynamics.NativeDynamics, dynamics.NativeClutch, dynamics.NativeEngine, dynamics.NativeGearBox);

        /// <summary>
        /// Engine velocity comes from the engine and the gear id from the gearbox. Input-controller
        /// state is built from dynamics, clutch and engine, and elapsed time from dynamics.
        /// </summary>
        public void FillFromNative(in NativeVehicleDynamics nativeDynamics, in NativeClutch nativeClutch, in NativeEngine nativeEngine, in NativeGearBox nativeGearBox)
        {
            _liteMotion.FillFromNative(nativeDynamics);
            _engineVelocity = nativeEngine.Velocity;
            _gearBoxRatioId = nativeGearBox.RatioId;
            _inputControllerMotion.FillFromNative(nativeDynamics, nativeClutch, nativeEngine);
            _elapsedTime = nativeDynamics.ElapsedTime;
        }

        /// <summary>
        /// The mirror of FillFromNative, writing each stored value into the matching native struct.
        /// </summary>
        public void ApplyToNative(ref NativeVehicleDynamics nativeDynamics, ref NativeClutch nativeClutch, ref NativeEngine nativeEngine, ref NativeGearBox nativeGearBox)
        {
            _liteMotion.ApplyNative(ref nativeDynamics);

            nativeEngine.Velocity = _engineVelocity;
            // The engine's Rpm is read after Velocity has been written and is pushed into its
            // RpmFilter.
            nativeEngine.RpmFilter.AddValue(nativeEngine.Rpm);

            nativeGearBox.RatioId = _gearBoxRatioId;
            _inputControllerMotion.ApplyNative(ref nativeDynamics, ref nativeClutch, ref nativeEngine);
            nativeDynamics.ElapsedTime = _elapsedTime;
        }

        internal Vector3 GetVelocity(MotionType type) => type == MotionType.Linear ? Velocity : AngularVelocity;
        /// <summary>
        /// Rigid-body point velocity: linear velocity plus the angular velocity crossed with the
        /// anchor. The anchor is an offset in world axes, not a world point;
        /// GetVelocityAtLocalAnchor rotates a local offset with GetVector and applies no
        /// translation.
        /// </summary>
        internal Vector3 GetVelocityAtAnchor(Vector3 anchor) => Velocity + AngularVelocity.CrossProduct(anchor);
        internal Vector3 GetVelocityAtLocalAnchor(Vector3 localAnchor) => GetVelocityAtAnchor(GetVector(localAnchor));
        internal void AddVelocity(Vector3 velocity) => Velocity += velocity;
        internal void AddAngularVelocity(Vector3 angularVelocity) => AngularVelocity += angularVelocity;
        internal Vector3 GetLocalVelocity() => GetLocalVector(Velocity);
        internal Vector3 GetLocalAngularVelocity() => GetLocalVector(AngularVelocity);
        internal void SetLocalVelocity(Vector3 localVelocity) => Velocity = GetVector(localVelocity);
        internal void SetLocalAngularVelocity(Vector3 localAngularVelocity) => AngularVelocity = GetVector(localAngularVelocity);
        internal void AddLocalVelocity(Vector3 localVelocity) => Velocity += GetVector(localVelocity);
        internal void AddLocalAngularVelocity(Vector3 localAngularVelocity) => AngularVelocity += GetVector(localAngularVelocity);
        /// <summary>
        /// The Axis value is used as a Vector3 index, so only values 0 to 2 are valid here.
        /// </summary>
        internal float GetLocalVelocity(Axis localAxis) => GetLocalVelocity()[(int)localAxis];
        internal float GetLocalAngularVelocity(Axis localAxis) => GetLocalAngularVelocity()[(int)localAxis];
        /// <summary>
        /// Converts velocity to local, replaces one component and converts back, so the other two
        /// local components are preserved.
        /// </summary>
        internal void SetLocalVelocity(Axis localAxis, float localAxisVelocity) 
        {
            Vector3 localVelocity = GetLocalVelocity(); 
            localVelocity[(int)localAxis] = localAxisVelocity;
            SetLocalVelocity(localVelocity);
        }
        internal void SetLocalAngularVelocity(Axis localAxis, float localAxisAngularVelocity) 
        {
            Vector3 localAngularVelocity = GetLocalAngularVelocity(); 
            localAngularVelocity[(int)localAxis] = localAxisAngularVelocity;
            SetLocalAngularVelocity(localAngularVelocity);
        }
        internal Vector3 GetLocalVelocityAtAnchor(Vector3 anchor)
        {
            Vector3 anchorVelocity = GetVelocityAtAnchor(anchor);
            return GetLocalVector(anchorVelocity);
        }
        internal Vector3 GetLocalVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            Vector3 localAnchorVelocity = GetVelocityAtLocalAnchor(localAnchor);
            return GetLocalVector(localAnchorVelocity);
        }
        /// <summary>
        /// Compares the squared speed with the threshold's Square(), which avoids a square root.
        /// These four overloads ignore direction.
        /// </summary>
        internal bool IsSlowerThan(float velocityThreshold) => Velocity.DotProduct(Velocity) <= velocityThreshold.Square();
        internal bool IsStrictlySlowerThan(float velocityThreshold) => Velocity.DotProduct(Velocity) < velocityThreshold.Square();
        internal bool IsFasterThan(float velocityThreshold) => Velocity.DotProduct(Velocity) >= velocityThreshold.Square();
        internal bool IsStrictlyFasterThan(float velocityThreshold) => Velocity.DotProduct(Velocity) > velocityThreshold.Square();
        /// <summary>
        /// These overloads compare the signed local component, so motion along the negative axis
        /// gives a negative value. The forward and back helpers below apply them to local Z.
        /// </summary>
        internal bool IsSlowerThan(float velocityThreshold, Axis localAxis) => GetLocalVelocity(localAxis) <= velocityThreshold;
        internal bool IsStrictlySlowerThan(float velocityThreshold, Axis localAxis) => GetLocalVelocity(localAxis) < velocityThreshold;
        internal bool IsFasterThan(float velocityThreshold, Axis localAxis) => GetLocalVelocity(localAxis) >= velocityThreshold;
        internal bool IsStrictlyFasterThan(float velocityThreshold, Axis localAxis) => GetLocalVelocity(localAxis) > velocityThreshold;
        internal bool IsMovingForward(float velocityThreshold) => IsFasterThan(velocityThreshold, Axis.Z);
        internal bool IsStrictlyMovingForward(float velocityThreshold) => IsStrictlyFasterThan(velocityThreshold, Axis.Z);
        internal bool IsMovingBack(float velocityThreshold) => IsSlowerThan(velocityThreshold, Axis.Z);
        internal bool IsStrictlyMovingBack(float velocityThreshold) => IsStrictlySlowerThan(velocityThreshold, Axis.Z);
        internal void ClearVelocity()
        {
            Velocity = Vector3.zero;
            AngularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Returns the world direction of a local axis. Any Axis value other than X, Y or Z yields
        /// the zero vector.
        /// </summary>
        internal Vector3 GetAxis(Axis localAxis) =>
            localAxis switch
            {
                Axis.X => RightVector,
                Axis.Y => UpVector,
                Axis.Z => ForwardVector,
                _ => Vector3.zero
            };


        /// <summary>
        /// Removes the translation column (m03, m13, m23), then multiplies by the transpose of the
        /// 3×3 part. The transpose equals the inverse only while that part is a pure rotation.
        /// </summary>
        internal Vector3 GetLocalPoint(Vector3 point)
        {
            point.x -= LocalToWorld.m03;
            point.y -= LocalToWorld.m13;
            point.z -= LocalToWorld.m23;

            Vector3 localPoint;
            localPoint.x = LocalToWorld.m00 * point.x + LocalToWorld.m10 * point.y + LocalToWorld.m20 * point.z;
            localPoint.y = LocalToWorld.m01 * point.x + LocalToWorld.m11 * point.y + LocalToWorld.m21 * point.z;
            localPoint.z = LocalToWorld.m02 * point.x + LocalToWorld.m12 * point.y + LocalToWorld.m22 * point.z;
            return localPoint;
        }

        /// <summary>
        /// Same as GetLocalPoint without the translation, so it converts directions and velocities
        /// rather than positions.
        /// </summary>
        internal Vector3 GetLocalVector(Vector3 vector)
        {
            Vector3 localVector;
            localVector.x = LocalToWorld.m00 * vector.x + LocalToWorld.m10 * vector.y + LocalToWorld.m20 * vector.z;
            localVector.y = LocalToWorld.m01 * vector.x + LocalToWorld.m11 * vector.y + LocalToWorld.m21 * vector.z;
            localVector.z = LocalToWorld.m02 * vector.x + LocalToWorld.m12 * vector.y + LocalToWorld.m22 * vector.z;
            return localVector;
        }

        /// <summary>
        /// Applies the full matrix, translation included, turning a local point into a world point.
        /// </summary>
        internal Vector3 GetPoint(Vector3 localVector)
        {
            Vector3 point;
            point.x = LocalToWorld.m00 * localVector.x + LocalToWorld.m01 * localVector.y + LocalToWorld.m02 * localVector.z + LocalToWorld.m03;
            point.y = LocalToWorld.m10 * localVector.x + LocalToWorld.m11 * localVector.y + LocalToWorld.m12 * localVector.z + LocalToWorld.m13;
            point.z = LocalToWorld.m20 * localVector.x + LocalToWorld.m21 * localVector.y + LocalToWorld.m22 * localVector.z + LocalToWorld.m23;
            return point;
        }

        /// <summary>
        /// Rotation part only, for turning local directions and velocities into world ones.
        /// </summary>
        internal Vector3 GetVector(Vector3 localVector)
        {
            Vector3 vector;
            vector.x = LocalToWorld.m00 * localVector.x + LocalToWorld.m01 * localVector.y + LocalToWorld.m02 * localVector.z;
            vector.y = LocalToWorld.m10 * localVector.x + LocalToWorld.m11 * localVector.y + LocalToWorld.m12 * localVector.z;
            vector.z = LocalToWorld.m20 * localVector.x + LocalToWorld.m21 * localVector.y + LocalToWorld.m22 * localVector.z;
            return vector;
        }

        /// <summary>
        /// Radius equals longitudinal speed divided by yaw rate. For example, 10 m/s at 0.5 rad/s
        /// gives 20. The sign follows both inputs. A yaw rate under Epsilon is treated as straight
        /// motion and returns float.MaxValue.
        /// </summary>
        internal float GetCurvatureRadius()
        {
            float yawVelocity = YawVelocity;
            if (Mathf.Abs(yawVelocity) < Constants.Epsilon)
            {
                return float.MaxValue;
            }
            return LongitudinalVelocity / yawVelocity;
        }

        internal void Lerp(Motion previousMotion, Motion nextMotion, float coefficient)
        {
            _liteMotion.Lerp(previousMotion.LiteMotion, nextMotion.LiteMotion, coefficient);
            _engineVelocity = math.lerp(previousMotion.EngineVelocity, nextMotion.EngineVelocity, coefficient);
            // The gear id is discrete, so it is not blended: it switches to the next motion's gear
            // only when the coefficient is exactly 1, and 0.99 keeps the previous gear.
            _gearBoxRatioId = coefficient == 1 ? nextMotion.GearBoxRatioId : previousMotion.GearBoxRatioId;
            _inputControllerMotion.Lerp(previousMotion.InputControllerMotion, nextMotion.InputControllerMotion, coefficient);
            _elapsedTime = math.lerp(previousMotion._elapsedTime, nextMotion._elapsedTime, coefficient);
        }
    }
}
