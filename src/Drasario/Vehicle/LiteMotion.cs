using Drasario.Serialization;
using Drasario.Common;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

//DRASARIO_BEGIN_SCRIPT_IGNORE

namespace Drasario.Vehicle
{
    // A LiteMotion defines the motion without using any large matrices stored in classes.
    // Instead, it will only store: 6 float3 vectors ; 1 float4 quaternion.
    // Some additional float3 vectors don't need to be stored since they could be recomputed at will.
    // The LocalToWorld and _RightVector, _UpVector, _ForwardVector ARE stored because computing it could take some time for many vehicles.

    // This class is used in two ways:
    // - Serialization for anticipation and replays - stored using floats
    // - The Dynamics class for calibration, tire modeling, and stability computation. It is then wrapped around NativeVehicleDynamics which contains what is needed.

    public struct LiteMotion : ISerializable, IMotion
    {
        // Component sizes
        internal const int DataBufferSize = (3 + 3 + 3 + 4) * 4; // 13 x 4 Bytes
        /// <summary>
        /// The optimized layout drops the three angular velocity components and keeps only the yaw
        /// as one float: velocity 3, position 3, rotation 4, yaw 1.
        /// </summary>
        internal const int DataBufferOptimizedSize = (3 + 3 + 4 + 1) * 4; // 11 x 4 Bytes

        /// <summary>
        /// Velocity and angular velocity are held in world coordinates; the local views are derived
        /// through _localToWorld on each access.
        /// </summary>
        private Vector3 _velocity;
        private Vector3 _angularVelocity;
        private Matrix4x4 _localToWorld; // World transformation;

        /// <summary>
        /// These three axes are cached copies of the rotation columns of _localToWorld and are
        /// refreshed only by the Rotation setter.
        /// </summary>
        private Vector3 _rightVector;
        private Vector3 _upVector;
        private Vector3 _forwardVector;

        // We only need _localToWorld, but Position and Rotation are convenient because accessing individual terms in Matrix4x4 is very slow.
        // Under IL2CPP it takes 5 us in TestDynamicsRacingLine per call (3 pcall with position, 2 with rotation) when previously IG was 2.63us.
        private Vector3 _position;
        private Quaternion _rotation;

        public Vector3 Velocity
        {
            get { return _velocity; }
            set { _velocity = value; }
        }
        public Vector3 AngularVelocity
        {
            get { return _angularVelocity; }
            set { _angularVelocity = value; }
        }
        /// <summary>
        /// Each local axis setter reads the full local vector, replaces one component and writes it
        /// back, so the other two local components are kept.
        /// </summary>
        public float LateralVelocity
        {
            get { return GetLocalVelocity(Axis.X); }
            set { SetLocalVelocity(Axis.X, value); }
        }
        public float VerticalVelocity
        {
            get { return GetLocalVelocity(Axis.Y); }
            set { SetLocalVelocity(Axis.Y, value); }
        }
        public float LongitudinalVelocity
        {
            get { return GetLocalVelocity(Axis.Z); }
            set { SetLocalVelocity(Axis.Z, value); }
        }

        public float PitchVelocity
        {
            get { return GetLocalAngularVelocity(Axis.X); }
            set { SetLocalAngularVelocity(Axis.X, value); }
        }
        public float YawVelocity
        {
            get { return GetLocalAngularVelocity(Axis.Y); }
            set { SetLocalAngularVelocity(Axis.Y, value); }
        }
        public float RollVelocity
        {
            get { return GetLocalAngularVelocity(Axis.Z); }
            set { SetLocalAngularVelocity(Axis.Z, value); }
        }

        public Matrix4x4 LocalToWorld
        {
            get { return _localToWorld; }
        }
        public Vector3 Position
        {
            get { return _position; }
            set
            {
                // Only the translation column changes, so the cached axes stay valid and the
                // rotation need not be recomputed.
                _localToWorld.SetPosition(value);
                _position = value;
            }
        }
        public Quaternion Rotation
        {
            get { return _rotation; }
            set
            {
                // The quaternion is normalized first so the matrix, the cached axes and _rotation
                // all describe the same pure rotation with no scale.
                Quaternion normalizedQuaternion = value.GetNormalized();
                _localToWorld.SetRotation(normalizedQuaternion);

                _rightVector = _localToWorld.GetRight();
                _upVector = _localToWorld.GetUp();
                _forwardVector = _localToWorld.GetForward();
                _rotation = normalizedQuaternion;
            }
        }
        public Vector3 RightVector
        {
            get { return _rightVector; }
        }
        public Vector3 UpVector
        {
            get { return _upVector; }
        }
        public Vector3 ForwardVector
        {
            get { return _forwardVector; }
        }

        public LiteMotion Clone()
        {
            LiteMotion result = new LiteMotion();

            result.Set(this);

            return result;
        }

        public void Set(LiteMotion motion)
        {
            // The matrix is reset before Position and Rotation are applied, so nothing from the
            // previous state survives in it.
            _localToWorld = Matrix4x4.identity; // the _position and _rotation setters recompute _localToWorld

            this._velocity = motion.Velocity;
            this._angularVelocity = motion.AngularVelocity;
            Position = motion.Position;
            Rotation = motion.Rotation;
        }

        public void Set(Motion motion)
        {
            _localToWorld = Matrix4x4.identity; // the _position and _rotation setters recompute _localToWorld

            this._velocity = motion.Velocity;
            this._angularVelocity = motion.AngularVelocity;
            Position = motion.Position;
            Rotation = motion.Rotation;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            _localToWorld = Matrix4x4.identity; // the _position and _rotation setters recompute _localToWorld

            serializer.Serialize(ref _velocity, "velocity");
            serializer.Serialize(ref _angularVelocity, "angularVelocity");
            serializer.Serialize(ref _position, "position");
            // The setters must run after each field is read so _localToWorld and the cached axes
            // match the serialized values; assigning only the field would leave them stale.
            Position = _position;
            serializer.Serialize(ref _rotation, "rotation");
            Rotation = _rotation;
        }
        public void Serialize(SerializationWriter writer)
        {
            _velocity.Serialize(writer);
            _angularVelocity.Serialize(writer);
            _position.Serialize(writer);
            _rotation.Serialize(writer);
        }
        public void Deserialize(SerializationReader reader)
        {
            _localToWorld = Matrix4x4.identity; // the _position and _rotation setters recompute _localToWorld

            _velocity.Deserialize(reader);
            _angularVelocity.Deserialize(reader);
            _position.Deserialize(reader);
            Position = _position;
            _rotation.Deserialize(reader);
            Rotation = _rotation;
        }
        public void SerializeOptimized(SerializationWriter writer)
        {
            _velocity.Serialize(writer);
            //_angularVelocity cannot be recovered from _position/_rotation. However, ONLY the YawVelocity is used in stability, for square slip angle computation.
            _position.Serialize(writer);
            _rotation.Serialize(writer);
            // Yaw is taken in local coordinates, so DeserializeOptimized must restore the rotation
            // before it turns the yaw back into a world vector.
            writer.Write(YawVelocity); // Need this because computing it from matrices is error prone and does not average well.
        }
        public void DeserializeOptimized(SerializationReader reader)
        {
            _localToWorld = Matrix4x4.identity; // the _position and _rotation setters recompute _localToWorld     
            _velocity.Deserialize(reader);
            _position.Deserialize(reader);
            // Position and Rotation must be set before the yaw is read back, because
            // SetLocalAngularVelocity converts through _localToWorld.
            Position = _position;
            _rotation.Deserialize(reader);
            Rotation = _rotation;
            // Pitch and roll are lost in the optimized form and come back as zero; only the local
            // yaw survives the round trip.
            SetLocalAngularVelocity(new Vector3(0.0f, reader.ReadSingle(), 0.0f)); // Cannot restore yaw from the matrices, so we do not consider it.
        }

        public void ApplyNativeToDynamics(Dynamics dynamics)
        {
            // NativeVehicleDynamics is handled as a value here: it is copied out, changed and
            // assigned back, so the changes reach dynamics.
            NativeVehicleDynamics nativeDynamics = dynamics.NativeDynamics;
            ApplyNative(ref nativeDynamics);
            dynamics.NativeDynamics = nativeDynamics;
        }

        public void ApplyNativeToComponentData(Entity entityECS)
        {
            // The entity's component is a value copy, so it is written back after the change.
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var vehicleDynamicsComponentData = entityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS);
            ApplyNative(ref vehicleDynamicsComponentData.NativeVehicleDynamics);
            entityManager.SetComponentData(entityECS, vehicleDynamicsComponentData);
        }

        public void FillFromNativeComponentData(Entity entityECS)
        {
            FillFromNative(World.DefaultGameObjectInjectionWorld.EntityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS).NativeVehicleDynamics);
        }

        public void FillFromNativeDynamics(Dynamics dynamics)
        {
            FillFromNative(dynamics.NativeDynamics);
        }

        internal void ApplyNative(ref NativeVehicleDynamics nativeDynamics)
        {
            nativeDynamics.Velocity = _velocity;
            nativeDynamics.AngularVelocity = _angularVelocity;
            // Only the matrix is handed over; position and rotation are read back from it on the
            // native side.
            nativeDynamics.SetLocalToWorld(_localToWorld);
        }

        internal void FillFromNative(NativeVehicleDynamics nativeDynamics)
        {
            _localToWorld = Matrix4x4.identity;

            _velocity = nativeDynamics.Velocity;
            _angularVelocity = nativeDynamics.AngularVelocity;

            Position = nativeDynamics.Position;
            Rotation = nativeDynamics.Rotation;
        }

        public void ComputeVelocity(Vector3 previousPosition, float deltaTime)
        {
            // Warning: The accuracy of this computation is at most 10 micrometers per second at 320 km/h frame rate of 50Hz and larger for bigger speeds.
            _velocity = Vehicle.Motion.ComputeVelocity(previousPosition, _position, deltaTime);
        }

        public void ComputeAngularVelocity(Quaternion previousRotation, float deltaTime)
        {
            // Warning: Accuracy is more important for wheels when the car is at rest. An error of 0.00001 still leads to oscillations.
            _angularVelocity = Vehicle.Motion.ComputeAngularVelocity(previousRotation, _rotation, deltaTime);
        }

        public Vector3 GetVelocity(MotionType type)
        {
            if (type == MotionType.Linear)
            {
                return _velocity;
            }
            else
            {
                return _angularVelocity;
            }
        }

        public Vector3 GetVelocityAtAnchor(Vector3 anchor)
        {
            // Rigid body velocity of a point: v + w x r, where r is the world offset of the anchor
            // from the body origin, not a world position. Example: w = (0,1,0), r = (1,0,0) adds
            // (0,0,-1).
            return _velocity + _angularVelocity.CrossProduct(anchor);
        }

        public Vector3 GetVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            // The local anchor is turned into a world offset with GetVector, not GetPoint, because
            // the cross product needs an offset and not a world position.
            return GetVelocityAtAnchor(GetVector(localAnchor));
        }

        public void AddVelocity(Vector3 velocity)
        {
            Velocity += velocity;
        }

        public void AddAngularVelocity(Vector3 angularVelocity)
        {
            AngularVelocity += angularVelocity;
        }

        public Vector3 GetLocalVelocity()
        {
            return GetLocalVector(_velocity);
        }

        public Vector3 GetLocalAngularVelocity()
        {
            return GetLocalVector(_angularVelocity);
        }

        public void SetLocalVelocity(Vector3 localVelocity)
        {
            Velocity = GetVector(localVelocity);
        }

        public void SetLocalAngularVelocity(Vector3 localAngularVelocity)
        {
            AngularVelocity = GetVector(localAngularVelocity);
        }

        public void AddLocalVelocity(Vector3 localVelocity)
        {
            Velocity += GetVector(localVelocity);
        }

        public void AddLocalAngularVelocity(Vector3 localAngularVelocity)
        {
            AngularVelocity += GetVector(localAngularVelocity);
        }

        public float GetLocalVelocity(Axis localAxis)
        {
            // Axis is cast straight to a component index, so X, Y and Z must stay 0, 1 and 2.
            return GetLocalVelocity()[(int)localAxis];
        }

        public float GetLocalAngularVelocity(Axis localAxis)
        {
            return GetLocalAngularVelocity()[(int)localAxis];
        }

        public void SetLocalVelocity(Axis localAxis, float localAxisVelocity)
        {
            Vector3 localVelocity = GetLocalVelocity();
            localVelocity[(int)localAxis] = localAxisVelocity;
            SetLocalVelocity(localVelocity);
        }

        public void SetLocalAngularVelocity(Axis localAxis, float localAxisAngularVelocity)
        {
            Vector3 localAngularVelocity = GetLocalAngularVelocity();
            localAngularVelocity[(int)localAxis] = localAxisAngularVelocity;
            SetLocalAngularVelocity(localAngularVelocity);
        }

        public Vector3 GetLocalVelocityAtAnchor(Vector3 anchor)
        {
            Vector3 velocityAtAnchor = GetVelocityAtAnchor(anchor);
            return GetLocalVector(velocityAtAnchor);
        }

        public Vector3 GetLocalVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            Vector3 velocityAtAnchor = GetVelocityAtLocalAnchor(localAnchor);
            return GetLocalVector(velocityAtAnchor);
        }

        public bool IsSlowerThan(float velocityThreshold)
        {
            // Squared magnitudes are compared, so no square root is taken; a negative threshold is
            // squared too and acts like its absolute value.
            return _velocity.DotProduct(_velocity) <= velocityThreshold.Square();
        }

        public bool IsStrictlySlowerThan(float velocityThreshold)
        {
            return _velocity.DotProduct(_velocity) < velocityThreshold.Square();
        }

        // faster/slower (instead of lower/higher) are used because of lower/higher are not clear enough about whether they speak about a norm of scalars.
        // By the way, this applies for the more restricted cases where the value is only in one direction.
        public bool IsFasterThan(float velocityThreshold)
        {
            return _velocity.DotProduct(_velocity) >= velocityThreshold.Square();
        }

        public bool IsStrictlyFasterThan(float velocityThreshold)
        {
            return _velocity.DotProduct(_velocity) > velocityThreshold.Square();
        }

        public bool IsSlowerThan(float velocityThreshold, Axis localAxis)
        {
            // These per-axis versions compare the signed local component, not a magnitude, so a
            // negative threshold is meaningful here.
            return GetLocalVelocity(localAxis) <= velocityThreshold;
        }

        public bool IsStrictlySlowerThan(float velocityThreshold, Axis localAxis)
        {
            return GetLocalVelocity(localAxis) < velocityThreshold;
        }

        public bool IsFasterThan(float velocityThreshold, Axis localAxis)
        {
            return GetLocalVelocity(localAxis) >= velocityThreshold;
        }

        public bool IsStrictlyFasterThan(float velocityThreshold, Axis localAxis)
        {
            return GetLocalVelocity(localAxis) > velocityThreshold;
        }

        public bool IsMovingForward(float velocityThreshold)
        {
            // Slightly negative velocities are also considered forward.
            return IsFasterThan(velocityThreshold, Axis.Z);
        }

        public bool IsStrictlyMovingForward(float velocityThreshold)
        {
            return IsStrictlyFasterThan(velocityThreshold, Axis.Z);
        }

        public bool IsMovingBack(float velocityThreshold)
        {
            // Slightly positive velocities are also considered back.
            return IsSlowerThan(velocityThreshold, Axis.Z);
        }

        public bool IsStrictlyMovingBack(float velocityThreshold)
        {
            return IsStrictlySlowerThan(velocityThreshold, Axis.Z);
        }

        public void ClearVelocity()
        {
            _velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
        }

        public Vector3 GetAxis(Axis localAxis)
        {
            switch (localAxis)
            {
                case Axis.X:
                    return _rightVector;
                case Axis.Y:
                    return _upVector;
                case Axis.Z:
                    return _forwardVector;
                default:
                    // Any value other than X, Y or Z gives a zero vector instead of throwing.
                    return Vector3.zero;
            }
        }

        // This method is to be used when transforming an absolute world point in the car's local point.
        public Vector3 GetLocalPoint(Vector3 point)
        {
            // The translation is removed first, then the transpose of the rotation part is
            // applied, which inverts the rotation only while the matrix has no scale.
            point.x -= _localToWorld.m03;
            point.y -= _localToWorld.m13;
            point.z -= _localToWorld.m23;

            Vector3 localPoint;

            // Columns of the matrix are used as rows here, giving the transpose of the rotation.
            localPoint.x = _localToWorld.m00 * point.x + _localToWorld.m10 * point.y + _localToWorld.m20 * point.z;
            localPoint.y = _localToWorld.m01 * point.x + _localToWorld.m11 * point.y + _localToWorld.m21 * point.z;
            localPoint.z = _localToWorld.m02 * point.x + _localToWorld.m12 * point.y + _localToWorld.m22 * point.z;

            return localPoint;
        }

        // This method is to be used when transforming a world vector (and not a point) in the car's local coordinates.
        public Vector3 GetLocalVector(Vector3 vector)
        {
            Vector3 localVector;

            localVector.x = _localToWorld.m00 * vector.x + _localToWorld.m10 * vector.y + _localToWorld.m20 * vector.z;
            localVector.y = _localToWorld.m01 * vector.x + _localToWorld.m11 * vector.y + _localToWorld.m21 * vector.z;
            localVector.z = _localToWorld.m02 * vector.x + _localToWorld.m12 * vector.y + _localToWorld.m22 * vector.z;

            return localVector;
        }

        // This method is to be used when transforming a point in the car's local coordinates into an absolute world point.
        public Vector3 GetPoint(Vector3 localVector)
        {
            Vector3 point;

            point.x = _localToWorld.m00 * localVector.x + _localToWorld.m01 * localVector.y + _localToWorld.m02 * localVector.z + _localToWorld.m03;
            point.y = _localToWorld.m10 * localVector.x + _localToWorld.m11 * localVector.y + _localToWorld.m12 * localVector.z + _localToWorld.m13;
            point.z = _localToWorld.m20 * localVector.x + _localToWorld.m21 * localVector.y + _localToWorld.m22 * localVector.z + _localToWorld.m23;

            return point;
        }

        // This method is to be used when transforming a vector (and not a point) in the car's local coordinates into world coordinates.
        public Vector3 GetVector(Vector3 localVector)
        {
            Vector3 vector;

            vector.x = _localToWorld.m00 * localVector.x + _localToWorld.m01 * localVector.y + _localToWorld.m02 * localVector.z;
            vector.y = _localToWorld.m10 * localVector.x + _localToWorld.m11 * localVector.y + _localToWorld.m12 * localVector.z;
            vector.z = _localToWorld.m20 * localVector.x + _localToWorld.m21 * localVector.y + _localToWorld.m22 * localVector.z;

            return vector;
        }

        public void Lerp(LiteMotion previousMotion, LiteMotion nextMotion, float coefficient)
        {
            _velocity = Vector3.Lerp(previousMotion.Velocity, nextMotion.Velocity, coefficient);
            _angularVelocity = Vector3.Lerp(previousMotion.AngularVelocity, nextMotion.AngularVelocity, coefficient);
            Position = Vector3.Lerp(previousMotion.Position, nextMotion.Position, coefficient);
            // Slerp keeps the blended rotation at constant angular speed; the setter normalizes
            // the result and refreshes the matrix and axes.
            Rotation = Quaternion.Slerp(previousMotion.Rotation, nextMotion.Rotation, coefficient);
        }

        public Vector3 ExtrapolatePosition(float extrapolationduration, Vector3 acceleration)
        {
            // Example: with v = 10, a = 2 and t = 0.5 the offset is 5 + 0.25 = 5.25 along the
            // motion.
            return Position + Velocity * extrapolationduration + 0.5f * acceleration * extrapolationduration * extrapolationduration;  // x(t) = x0 + v0 t + 0.5 a t^2;
        }

        public Quaternion ExtrapolateRotation(float extrapolationduration, Vector3 angularAcceleration)
        {
            // Note: Extrapolation is always less accurate for wheels rotations, due to their high speed, which makes the approximation error bigger. Keep this in mind.
            return math.mul(quaternion.EulerXYZ(AngularVelocity * extrapolationduration + angularAcceleration * extrapolationduration * extrapolationduration * 0.5f), Rotation);
        }

        public float3 GetAngularVelocityVertical()
        {
            // The angular velocity is projected onto the car's own up axis, not the world up axis,
            // then given back in world coordinates.
            Vector3 localAngularVelocity = GetLocalVector(AngularVelocity);
            Vector3 verticalLocalAngularVelocity = new Vector3(0.0f, localAngularVelocity.y, 0.0f);
            Vector3 verticalworldAngularVelocity = GetVector(verticalLocalAngularVelocity);
            return verticalworldAngularVelocity;
        }

        public float ComputeSlipAngle()
        {
            float slipAngle;
            float absoluteForward = math.abs(LongitudinalVelocity);

            // Below 1 m/s of forward speed the slip angle is fixed at pi/2 instead of using atan2,
            // so near-zero forward speed gives no jumpy angle. Example: lateral 1, forward 2 gives
            // atan2(1,2) which is about 0.46 rad.
            if (absoluteForward > 1.0f)
            {
                // The absolute forward speed is used, so reversing gives the same sign convention
                // as driving forward.
                slipAngle = math.atan2(LateralVelocity, absoluteForward);
            }
            else
            {
                slipAngle = (float)math.PI / 2.0f;
            }

            return slipAngle;
        }

        public float ComputeLateralLongitudinalRatio()
        {
            // No guard on the denominator: a zero longitudinal speed gives infinity, or NaN when
            // the lateral speed is also zero.
            return math.abs(LateralVelocity / LongitudinalVelocity);
        }
    }
}

//DRASARIO_END_SCRIPT_IGNORE
