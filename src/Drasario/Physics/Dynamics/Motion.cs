/*
 * Holds a rigid body's world-space linear and angular velocity, position and rotation, together
 * with a cached local-to-world matrix and its right, up and forward vectors. The Position and
 * Rotation setters are the only code that writes the matrix and basis vectors, so the fill, copy
 * and deserialize paths assign the raw fields or reset the matrix to identity and then go through
 * those setters. The per-axis and local accessors convert between world space and the body frame
 * using the rotation part of that matrix. Motion can be written to and read from a
 * SerializationWriter and SerializationReader under caller-chosen flags and packing sizes, and the
 * buffer-size helpers add up the same per-field costs. It also copies its state to and from the
 * main world's DynamicsComponentData, LocalTransform and PhysicsVelocity components.
 */
using Drasario.Common;
using Drasario.Common.RealTimeNetwork;
using Drasario.DOTS;
using Drasario.Serialization;

using Unity.Entities;
using Unity.Mathematics;

using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    using Entity = Unity.Entities.Entity;

    public struct Motion : ISerializable
    {
        /// <summary>
        /// World-space linear velocity. The lateral, vertical and longitudinal accessors project it
        /// onto the body axes through _localToWorld.
        /// </summary>
        private Vector3 _velocity;
        /// <summary>
        /// World-space angular velocity. ComputeAngularVelocity produces it in radians per second.
        /// </summary>
        private Vector3 _angularVelocity;

        /// <summary>
        /// Mirrors the translation column of _localToWorld. Code that assigns this field directly
        /// must then run Position = _position so that the matrix follows.
        /// </summary>
        private Vector3 _position;
        /// <summary>
        /// Holds the normalized value whenever it is written through the Rotation setter. The
        /// deserializers write it raw and then reassign it through the setter.
        /// </summary>
        private Quaternion _rotation;

        /// <summary>
        /// Cached transform. The GetLocalPoint and GetPoint helpers read m03, m13 and m23 as the
        /// translation and the upper 3x3 block as the rotation.
        /// </summary>
        private Matrix4x4 _localToWorld;
        /// <summary>
        /// The three basis vectors are refreshed only in the Rotation setter. GetAxis reads them.
        /// </summary>
        private Vector3 _rightVector;
        private Vector3 _upVector;
        private Vector3 _forwardVector;

        #region PROPERTIES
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

        public float LateralVelocity
        {
            // Gives the velocity component along the body's right axis. The setter rebuilds the
            // whole world velocity and keeps the other two local components.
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

        // Can be used to have angular velocities the same way we have linear velocities per axis.
        public float PitchVelocity
        {
            get { return GetLocalAngularVelocity(Axis.X); }
            set { SetLocalAngularVelocity(Axis.X, value); }
        }

        public float YawVelocity
        {
            // Gives the angular velocity component about the body's up axis. It is the only
            // angular component that SerializeOptimized sends.
            get { return GetLocalAngularVelocity(Axis.Y); }
            set { SetLocalAngularVelocity(Axis.Y, value); }
        }

        public float RollVelocity
        {
            get { return GetLocalAngularVelocity(Axis.Z); }
            set { SetLocalAngularVelocity(Axis.Z, value); }
        }

        public Vector3 Position
        {
            get { return _position; }
            set
            {
                // Writes only the translation of the matrix. The rotation block and the cached
                // basis vectors stay valid.
                _localToWorld.SetPosition(value);
                _position = value;
            }
        }

        public Quaternion Rotation
        {
            get { return _rotation; }
            set
            {
                // A reader of Rotation gets the normalized quaternion, not the value that was
                // assigned. The basis vectors are derived from the matrix after it is updated, so
                // SetRotation must run before them.
                Quaternion normalizedRotation = value.GetNormalized();
                _localToWorld.SetRotation(normalizedRotation);
                _rightVector = _localToWorld.GetRight();
                _upVector = _localToWorld.GetUp();
                _forwardVector = _localToWorld.GetForward();
                _rotation = normalizedRotation;
            }
        }

        public Matrix4x4 LocalToWorld
        {
            // Read-only. The matrix changes only through the Position and Rotation setters and the
            // identity resets in the fill methods.
            get { return _localToWorld; }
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
        #endregion PROPERTIES

        #region BUFFER_SIZE
        #region STATICS

        /// <summary>
        /// Uses a finite difference, so deltaTime must be nonzero. Example: moving from (0,0,0) to
        /// (1,0,2) over 0.5 s gives (2,0,4).
        /// </summary>
        public static Vector3 ComputeVelocity(Vector3 previousPosition, Vector3 position, float deltaTime)
        {
            return (position - previousPosition) / deltaTime;
        }

        /// <summary>
        /// rotation * Inverse(previousRotation) is the world-frame rotation that carries
        /// previousRotation onto rotation. ToAngleAxis returns that rotation as an angle in degrees
        /// about an axis.
        /// </summary>
        public static Vector3 ComputeAngularVelocity(Quaternion previousRotation, Quaternion rotation, float deltaTime)
        {
            float deltaAxis;
            Vector3 axis;
            (rotation * Quaternion.Inverse(previousRotation)).ToAngleAxis(out deltaAxis, out axis);
            // The angle is wrapped into the range (-180, 180] so that the shortest turn is used.
            // Example: 350° becomes -10°, and over 0.1 s this gives -100°/s, about -1.745 rad/s
            // along the axis.
            if (deltaAxis > 180.0f)
            {
                deltaAxis -= 360.0f;
            }

            return axis * deltaAxis * Constants.DegToRad / deltaTime;
        }

        public static int GetBufferSize(bool isVelocitySerialized, bool isAngularVelocitySerialized, bool isMotionPositionSerialized, bool isMotionRotationSerialized, FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVector3PackingSize, QuaternionPackingSize quaternionPackingSize)
        {
            // The enum values are used as byte counts. A vector costs its unit-vector packing plus
            // one packed float, capped at VECTOR3_STANDARD_BYTE_SIZE.
            int vector3ByteSize = Mathf.Min((int)unitVector3PackingSize + (int)floatPackingSize, Vector3Extensions.VECTOR3_STANDARD_BYTE_SIZE);
            // Adds the cost of each field whose flag is set, in the same flag set that Serialize
            // and Deserialize use. Example: if the enums cast to 4 and 2 and the quaternion
            // packing casts to 7, velocity plus position plus rotation gives 6+6+7=19, unless the
            // cap lowers the vector cost.
            return (isVelocitySerialized ? 1 : 0) * vector3ByteSize +
                   (isAngularVelocitySerialized ? 1 : 0) * vector3ByteSize +
                   (isMotionPositionSerialized ? 1 : 0) * vector3ByteSize +
                   (isMotionRotationSerialized ? 1 : 0) * (int)quaternionPackingSize;
        }

        public static int GetBufferSizeOptimized(bool isVelocitySerialized, bool isAngularVelocitySerialized, bool isMotionPositionSerialized, bool isMotionRotationSerialized, FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVector3PackingSize, QuaternionPackingSize quaternionPackingSize)
        {
            int vector3ByteSize = Mathf.Min((int)unitVector3PackingSize + (int)floatPackingSize, Vector3Extensions.VECTOR3_STANDARD_BYTE_SIZE);
            // Matches SerializeOptimized. Angular velocity costs a single packed float because
            // only the yaw component is written.
            return (isVelocitySerialized ? 1 : 0) * vector3ByteSize +
                   (isAngularVelocitySerialized ? 1 : 0) * (int)floatPackingSize +
                   (isMotionPositionSerialized ? 1 : 0) * vector3ByteSize +
                   (isMotionRotationSerialized ? 1 : 0) * (int)quaternionPackingSize;
        }
        #endregion STATICS
        #endregion BUFFER_SIZE

        #region BASE
        #region CONSTRUCTORS
        public Motion(Vector3 position, Quaternion rotation, Vector3 linearVelocity, Vector3 angularVelocity)
        {
            // A struct constructor must assign every field. The matrix and the basis vectors start
            // at identity so that the Position and Rotation setters below write into a known
            // transform.
            _localToWorld = Matrix4x4.identity;
            _rightVector = Vector3.right;
            _upVector = Vector3.up;
            _forwardVector = Vector3.forward;

            // The following order is important as the setters sets everything else.
            _position = position;
            _rotation = rotation;

            _velocity = linearVelocity;
            _angularVelocity = angularVelocity;

            // Properties called, needed to compute transformation-dependent vectors.
            Position = position;
            Rotation = rotation;
        }
        #endregion CONSTRUCTORS

        public Motion Clone()
        {
            // new Motion() gives a zero matrix. Set resets it to identity and rebuilds it, so the
            // clone gets a consistent matrix and basis.
            Motion motion = new Motion();
            motion.Set(this);
            return motion;
        }

        public void Set(Motion motion)
        {
            // Copies the velocities but rebuilds the matrix and basis from the source's position
            // and rotation instead of copying them. The rotation is normalized again on the way
            // in.
            _localToWorld = Matrix4x4.identity;
            _velocity = motion.Velocity;
            _angularVelocity = motion.AngularVelocity;
            Position = motion.Position;
            Rotation = motion.Rotation;
        }

        #region SERIALIZE
        public void Serialize(ISerializer serializer, byte parentDataVersion)
        {
            // Velocity, angular velocity, position and rotation are passed by ref, so the
            // serializer may replace them. Reassigning position and rotation through the setters
            // afterwards keeps the matrix and basis in line with whatever is now in the fields.
            _localToWorld = Matrix4x4.identity;
            serializer.Serialize(ref _velocity, "velocity");
            serializer.Serialize(ref _angularVelocity, "angularVelocity");

            serializer.Serialize(ref _position, "position");
            Position = _position;

            serializer.Serialize(ref _rotation, "rotation");
            Rotation = _rotation;
        }

        public void Serialize(SerializationWriter writer, bool isVelocitySerialized, bool isAngularVelocitySerialized, bool isMotionPositionSerialized, bool isMotionRotationSerialized, FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVector3PackingSize, QuaternionPackingSize quaternionPackingSize)
        {
            // The write order is velocity, angular velocity, position, rotation. Deserialize must
            // read with the same flags and packing sizes in the same order, because none of them
            // are written into the stream.
            if (isVelocitySerialized)
            {
                _velocity.SerializeSplit(writer, floatPackingSize, unitVector3PackingSize);
            }

            if (isAngularVelocitySerialized)
            {
                _angularVelocity.SerializeSplit(writer, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionPositionSerialized)
            {
                _position.SerializeSplit(writer, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionRotationSerialized)
            {
                _rotation.SerializeOptimized(writer, quaternionPackingSize);
            }
        }

        public void Deserialize(SerializationReader reader, bool isVelocitySerialized, bool isAngularVelocitySerialized, bool isMotionPositionSerialized, bool isMotionRotationSerialized, FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVector3PackingSize, QuaternionPackingSize quaternionPackingSize)
        {
            // A field whose flag is false keeps its previous value. Position and rotation are then
            // pushed through the setters, which rebuild the matrix from identity and normalize the
            // rotation.
            _localToWorld = Matrix4x4.identity;
            if (isVelocitySerialized)
            {
                Drasario.Common.Vector3Extensions.DeserializeSplit(ref _velocity, reader, floatPackingSize, unitVector3PackingSize);
            }

            if (isAngularVelocitySerialized)
            {
                Drasario.Common.Vector3Extensions.DeserializeSplit(ref _angularVelocity, reader, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionPositionSerialized)
            {
                Drasario.Common.Vector3Extensions.DeserializeSplit(ref _position, reader, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionRotationSerialized)
            {
                Drasario.Common.QuaternionExtensions.DeserializeOptimized(ref _rotation, reader, quaternionPackingSize);
            }

            Position = _position;
            Rotation = _rotation;
        }

        public void SerializeOptimized(SerializationWriter writer, bool isVelocitySerialized, bool isAngularVelocitySerialized, bool isMotionPositionSerialized, bool isMotionRotationSerialized, FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVector3PackingSize, QuaternionPackingSize quaternionPackingSize)
        {
            // The order differs from Serialize: angular velocity comes last because
            // DeserializeOptimized needs the new rotation in place before it can turn the local
            // yaw back into world space.
            if (isVelocitySerialized)
            {
                _velocity.SerializeSplit(writer, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionPositionSerialized)
            {
                _position.SerializeSplit(writer, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionRotationSerialized)
            {
                _rotation.SerializeOptimized(writer, quaternionPackingSize);
            }

            if (isAngularVelocitySerialized)
            {
                // Only the body-local yaw rate is sent, so pitch and roll rates are dropped.
                YawVelocity.SerializeOptimized(writer, floatPackingSize);
            }
        }

        public void DeserializeOptimized(SerializationReader reader, bool isVelocitySerialized, bool isAngularVelocitySerialized, bool isMotionPositionSerialized, bool isMotionRotationSerialized, FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVector3PackingSize, QuaternionPackingSize quaternionPackingSize)
        {
            // Reads in the same order that SerializeOptimized wrote, with the same flags and
            // packing sizes.
            _localToWorld = Matrix4x4.identity;
            if (isVelocitySerialized)
            {
                Drasario.Common.Vector3Extensions.DeserializeSplit(ref _velocity, reader, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionPositionSerialized)
            {
                Drasario.Common.Vector3Extensions.DeserializeSplit(ref _position, reader, floatPackingSize, unitVector3PackingSize);
            }

            if (isMotionRotationSerialized)
            {
                Drasario.Common.QuaternionExtensions.DeserializeOptimized(ref _rotation, reader, quaternionPackingSize);
            }

            // The rotation must be applied through the setter before the yaw is decoded, because
            // SetLocalAngularVelocity converts with _localToWorld.
            Position = _position;
            Rotation = _rotation;

            if (isAngularVelocitySerialized)
            {
                float yawVelocity = 0.0f;
                Drasario.Common.FloatExtensions.DeserializeOptimized(ref yawVelocity, reader, floatPackingSize);
                // Rebuilds the world angular velocity from yaw alone, which replaces the previous
                // angular velocity and sets pitch and roll rates to zero. If the flag is false,
                // the previous angular velocity is kept.
                SetLocalAngularVelocity(new Vector3(0.0f, yawVelocity, 0.0f));
            }
        }
        #endregion SERIALIZE

        #region OTHER
        public void ApplyToEntityComponentData(Entity entityECS)
        {
            // Does a read-modify-write of DynamicsComponentData on the main world, so the entity
            // must already have that component.
            World commonECSWorld = CommonDOTSManager.Instance.GetMainWorld();

            DynamicsComponentData dynamicsComponentData = commonECSWorld.EntityManager.GetComponentData<DynamicsComponentData>(entityECS);
            ApplyToComponentData(ref dynamicsComponentData);
            commonECSWorld.EntityManager.SetComponentData<DynamicsComponentData>(entityECS, dynamicsComponentData);
        }

        /// <summary>
        /// Writes this motion into LocalTransform and PhysicsVelocity, lets NativeDynamics update
        /// from those values, and then stores all three back on the entity.
        /// </summary>
        public void ApplyToEntityPhysicsComponentData(Entity entityECS)
        {
            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;

            var dynamicsComponentData = entityManager.GetComponentData<DynamicsComponentData>(entityECS);
            var localTransform = entityManager.GetComponentData<Unity.Transforms.LocalTransform>(entityECS);
            var physicsVelocity = entityManager.GetComponentData<Unity.Physics.PhysicsVelocity>(entityECS);

            ApplyToComponentData(ref localTransform, ref physicsVelocity);
            // Runs after ApplyToComponentData so that NativeDynamics receives the transform and
            // velocities this Motion has just written. The components are copies, so nothing is
            // stored until the SetComponentData calls below.
            dynamicsComponentData.NativeDynamics.LateUpdateFromPhysicsData(localTransform, physicsVelocity.Linear, physicsVelocity.Angular);

            entityManager.SetComponentData<DynamicsComponentData>(entityECS, dynamicsComponentData);
            entityManager.SetComponentData<Unity.Transforms.LocalTransform>(entityECS, localTransform);
            entityManager.SetComponentData<Unity.Physics.PhysicsVelocity>(entityECS, physicsVelocity);

            // Unless the flag is set, a fresh PhysicsGraphicalSmoothing is written with
            // ApplySmoothing = 1 and the new velocity. Every other field of it takes its default
            // value, and the entity must carry that component.
            if (!dynamicsComponentData.NativeDynamics.DontApplyGraphicalSmoothing)
            {
                var graphicalSmoothing = new Unity.Physics.GraphicsIntegration.PhysicsGraphicalSmoothing
                {
                    ApplySmoothing = 1,
                    CurrentVelocity = physicsVelocity
                };
                entityManager.SetComponentData<Unity.Physics.GraphicsIntegration.PhysicsGraphicalSmoothing>(entityECS, graphicalSmoothing);
            }
        }

        private void ApplyToComponentData(ref DynamicsComponentData dynamicsComponentData)
        {
            // Works on a local copy so it can be passed by ref to ApplyNative and then assigned
            // back into the component data.
            NativeDynamics nativeDynamics = dynamicsComponentData.NativeDynamics;
            ApplyNative(ref nativeDynamics);
            dynamicsComponentData.NativeDynamics = nativeDynamics;
        }

        private void ApplyToComponentData(ref Unity.Transforms.LocalTransform localTransform, ref Unity.Physics.PhysicsVelocity physicsVelocity)
        {
            // Only position and rotation are written, so LocalTransform.Scale is left as it was.
            localTransform.Position = _position;
            localTransform.Rotation = _rotation;

            physicsVelocity.Linear = _velocity;
            physicsVelocity.Angular = _angularVelocity;
        }

        public void ApplyNative(ref NativeDynamics nativeDynamics)
        {
            // Velocities are forced directly. Position and rotation travel only inside the cached
            // matrix.
            nativeDynamics.ForceVelocity(_velocity);
            nativeDynamics.ForceAngularVelocity(_angularVelocity);
            nativeDynamics.SetLocalToWorld(_localToWorld);
        }

        public void FillFromComponentData(in DynamicsComponentData dynamicsComponentData)
        {
            FillFromNative(dynamicsComponentData.NativeDynamics);
        }

        public void FillFromComponentData(in Unity.Transforms.LocalTransform localTransform, in Unity.Physics.PhysicsVelocity physicsVelocity)
        {
            // LocalTransform.Scale is ignored. Position and rotation are rebuilt through the
            // setters from an identity matrix.
            _velocity = physicsVelocity.Linear;
            _angularVelocity = physicsVelocity.Angular;

            _localToWorld = Matrix4x4.identity;
            Position = localTransform.Position;
            Rotation = localTransform.Rotation;
        }

        public void FillFromNative(in NativeDynamics nativeDynamics)
        {
            _velocity = nativeDynamics.Velocity;
            _angularVelocity = nativeDynamics.AngularVelocity;
            _localToWorld = Matrix4x4.identity;
            Position = nativeDynamics.Position;
            Rotation = nativeDynamics.Rotation;
        }

        /// <summary>
        /// The inputs are body-frame velocities. They are rotated into world space with the new
        /// orientation.
        /// </summary>
        public void FillFromLocal(float3 localVelocity, float3 localAngularVelocity, float3 position, quaternion rotation)
        {
            _localToWorld = Matrix4x4.identity;
            // Position and Rotation must be set first so that _localToWorld already holds the new
            // orientation when math.rotate uses it.
            Position = position;
            Rotation = rotation;

            // math.rotate applies only the upper 3x3 rotation of the matrix, so the translation
            // does not affect the velocities.
            _velocity = math.rotate(_localToWorld, localVelocity);
            _angularVelocity = math.rotate(_localToWorld, localAngularVelocity);
        }

        public void FillFrom(float3 velocity, float3 angularVelocity, float3 position, quaternion rotation)
        {
            _velocity = velocity;
            _angularVelocity = angularVelocity;

            _localToWorld = Matrix4x4.identity;
            Position = position;
            Rotation = rotation;
        }

        public void FillFrom(Motion motion)
        {
            _velocity = motion.Velocity;
            _angularVelocity = motion.AngularVelocity;

            _localToWorld = Matrix4x4.identity;
            Position = motion.Position;
            Rotation = motion.Rotation;
        }

        /// <summary>
        /// Uses the current _position, so the new position must be assigned before this call.
        /// </summary>
        public void ComputeVelocity(Vector3 previousPosition, float deltaTime)
        {
            _velocity = ComputeVelocity(previousPosition, _position, deltaTime);
        }

        /// <summary>
        /// Uses the current _rotation, so the new rotation must be assigned before this call.
        /// </summary>
        public void ComputeAngularVelocity(Quaternion previousRotation, float deltaTime)
        {
            _angularVelocity = ComputeAngularVelocity(previousRotation, _rotation, deltaTime);
        }

        public Vector3 GetVelocity(MotionType type)
        {
            // Any MotionType other than Linear returns the angular velocity.
            if (type == MotionType.Linear)
            {
                return _velocity;
            }
            return _angularVelocity;
        }

        public Vector3 GetVelocityAtAnchor(Vector3 anchor)
        {
            // Computes v + ω × r, where the anchor is a world-space offset from the body origin,
            // not an absolute point. Example: ω=(0,1,0) and r=(1,0,0) give v + (0,0,-1).
            return _velocity + _angularVelocity.CrossProduct(anchor);
        }

        public Vector3 GetVelocityAtLocalAnchor(Vector3 localAnchor)
        {
            // GetVector rotates without translating, so localAnchor is a body-frame offset.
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
            // GetLocalVector multiplies by the transpose of the rotation block, which is its
            // inverse because the rotation is normalized and has no scale.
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
            // Indexes the Vector3 with the Axis value, which relies on X, Y and Z casting to 0, 1
            // and 2.
            return GetLocalVelocity()[(int)localAxis];
        }

        public float GetLocalAngularVelocity(Axis localAxis)
        {
            return GetLocalAngularVelocity()[(int)localAxis];
        }

        public void SetLocalVelocity(Axis localAxis, float localAxisVelocity)
        {
            // Converts the full velocity to local space, replaces one component and converts back,
            // so the other two local components are kept.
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
            // Compares squared speed with the squared threshold, which avoids a square root. A
            // negative threshold therefore behaves like its absolute value, so -2 acts as 2.
            return _velocity.DotProduct(_velocity) <= velocityThreshold.Square();
        }

        public bool IsStrictlySlowerThan(float velocityThreshold)
        {
            return _velocity.DotProduct(_velocity) < velocityThreshold.Square();
        }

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
            // Uses a signed comparison on one local component with no squaring, so any backward
            // motion along the axis counts as slower than a zero threshold.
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
            // Forward means the local Z velocity is at or above the threshold.
            return IsFasterThan(velocityThreshold, Axis.Z);
        }

        public bool IsStrictlyMovingForward(float velocityThreshold)
        {
            return IsStrictlyFasterThan(velocityThreshold, Axis.Z);
        }

        public bool IsMovingBack(float velocityThreshold)
        {
            // Backward means the local Z velocity is at or below the threshold. With a threshold
            // of 0, a body at rest counts as moving both forward and back.
            return IsSlowerThan(velocityThreshold, Axis.Z);
        }

        public bool IsStrictlyMovingBack(float velocityThreshold)
        {
            return IsStrictlySlowerThan(velocityThreshold, Axis.Z);
        }

        public void ClearVelocity()
        {
            // Position and rotation are left unchanged.
            _velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;
        }

        public Vector3 GetAxis(Axis localAxis)
        {
            // Returns the cached world-space basis vector for the axis. An Axis value outside X, Y
            // and Z gives Vector3.zero.
            switch (localAxis)
            {
                case Axis.X:
                    {
                        return _rightVector;
                    }
                case Axis.Y:
                    {
                        return _upVector;
                    }
                case Axis.Z:
                    {
                        return _forwardVector;
                    }
            }
            return Vector3.zero;
        }

        public Vector3 GetLocalPoint(Vector3 point)
        {
            // Removes the translation first and then applies the transposed rotation. Example: a
            // body at (10,0,0) with identity rotation maps the point (12,1,0) to (2,1,0).
            point.x -= _localToWorld.m03;
            point.y -= _localToWorld.m13;
            point.z -= _localToWorld.m23;

            Vector3 localPosition;
            localPosition.x = _localToWorld.m00 * point.x + _localToWorld.m10 * point.y + _localToWorld.m20 * point.z;
            localPosition.y = _localToWorld.m01 * point.x + _localToWorld.m11 * point.y + _localToWorld.m21 * point.z;
            localPosition.z = _localToWorld.m02 * point.x + _localToWorld.m12 * point.y + _localToWorld.m22 * point.z;

            return localPosition;
        }

        public Vector3 GetLocalVector(Vector3 vector)
        {
            Vector3 localVector;
            // Uses the same transposed rotation as GetLocalPoint but without the translation, so
            // it suits directions and velocities.
            localVector.x = _localToWorld.m00 * vector.x + _localToWorld.m10 * vector.y + _localToWorld.m20 * vector.z;
            localVector.y = _localToWorld.m01 * vector.x + _localToWorld.m11 * vector.y + _localToWorld.m21 * vector.z;
            localVector.z = _localToWorld.m02 * vector.x + _localToWorld.m12 * vector.y + _localToWorld.m22 * vector.z;

            return localVector;
        }

        public Vector3 GetPoint(Vector3 localVector)
        {
            Vector3 point;
            // Inverse of GetLocalPoint: rotates by the matrix and then adds the translation
            // column.
            point.x = _localToWorld.m00 * localVector.x + _localToWorld.m01 * localVector.y + _localToWorld.m02 * localVector.z + _localToWorld.m03;
            point.y = _localToWorld.m10 * localVector.x + _localToWorld.m11 * localVector.y + _localToWorld.m12 * localVector.z + _localToWorld.m13;
            point.z = _localToWorld.m20 * localVector.x + _localToWorld.m21 * localVector.y + _localToWorld.m22 * localVector.z + _localToWorld.m23;

            return point;
        }

        public Vector3 GetVector(Vector3 localVector)
        {
            Vector3 vector;
            // Inverse of GetLocalVector: applies the rotation only.
            vector.x = _localToWorld.m00 * localVector.x + _localToWorld.m01 * localVector.y + _localToWorld.m02 * localVector.z;
            vector.y = _localToWorld.m10 * localVector.x + _localToWorld.m11 * localVector.y + _localToWorld.m12 * localVector.z;
            vector.z = _localToWorld.m20 * localVector.x + _localToWorld.m21 * localVector.y + _localToWorld.m22 * localVector.z;

            return vector;
        }

        public void Lerp(Motion previousMotion, Motion nextMotion, float coefficient)
        {
            // Unity's Vector3.Lerp and Quaternion.Slerp clamp the coefficient to [0,1]. Position
            // and rotation go through the setters, so the matrix and basis follow the blended
            // pose.
            _velocity = Vector3.Lerp(previousMotion.Velocity, nextMotion.Velocity, coefficient);
            _angularVelocity = Vector3.Lerp(previousMotion.AngularVelocity, nextMotion.AngularVelocity, coefficient);
            Position = Vector3.Lerp(previousMotion.Position, nextMotion.Position, coefficient);
            Rotation = Quaternion.Slerp(previousMotion.Rotation, nextMotion.Rotation, coefficient);
        }

        public Vector3 ExtrapolatePosition(float extrapolationduration, Vector3 acceleration)
        {
            // Uses constant-acceleration kinematics, p + v·t + ½·a·t². Example: v=(2,0,0),
            // a=(0,-10,0) and t=0.5 give p + (1,-1.25,0).
            return Position + Velocity * extrapolationduration + .5f * acceleration * extrapolationduration * extrapolationduration;
        }

        public Quaternion ExtrapolateRotation(float extrapolationduration, Vector3 angularAcceleration)
        {
            // Treats ω·t + ½·α·t² as XYZ Euler angles in radians, builds a quaternion with
            // quaternion.EulerXYZ and left-multiplies the current rotation, so the increment is
            // applied in the world frame.
            return math.mul(quaternion.EulerXYZ(extrapolationduration * AngularVelocity + extrapolationduration * extrapolationduration * .5f * angularAcceleration), Rotation);
        }

        public float3 GetAngularVelocityVertical()
        {
            // Keeps only the component of angular velocity about the body's up axis and returns it
            // in world space.
            Vector3 localAngularVelocity = GetLocalVector(AngularVelocity);
            Vector3 verticalAngularVelocity = new Vector3(0, localAngularVelocity.y, 0);
            return GetVector(verticalAngularVelocity);
        }

        public float ComputeSlipAngle()
        {
            float slipAngle;
            // Takes the absolute value so that driving backward gives the same angle magnitude as
            // driving forward.
            float absoluteLongitudinalVelocity = math.abs(LongitudinalVelocity);

            // At or below 1 unit/s of longitudinal speed, the angle is fixed at π/2 whatever the
            // lateral speed, including zero.
            if (absoluteLongitudinalVelocity > 1.0f)
            {
                // Returns radians. Example: lateral 3 and longitudinal -4 give atan2(3,4) ≈
                // 0.6435.
                slipAngle = math.atan2(LateralVelocity, absoluteLongitudinalVelocity);
            }
            else
            {
                slipAngle = math.PI / 2.0f;
            }

            return slipAngle;
        }

        public float ComputeLateralLongitudinalRatio()
        {
            // Example: lateral -2 and longitudinal 4 give 0.5. A longitudinal velocity of zero
            // gives an infinite or NaN result under float division.
            return math.abs(LateralVelocity / LongitudinalVelocity);
        }
        #endregion OTHER
        #endregion BASE
    }
}
