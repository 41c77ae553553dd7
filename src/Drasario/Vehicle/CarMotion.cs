/*
 * Captures a car's motion state as a value snapshot and moves it between the managed simulation,
 * an entity's ECS components and a serializer. CarMotion combines a general Motion with one
 * AxleMotion for each axle. Each part fills itself from native dynamics structs and applies itself
 * back through a matching pair of methods. Native data reaches these methods as copies, so every
 * apply path copies a nested struct into a local, edits it through ref, and assigns it back to its
 * parent before the parent is stored. Lerp blends two snapshots field by field.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Holds five floats for one axle. The same five are copied by Set, filled from and applied to
    /// NativeAxle, serialized and interpolated, so a new field must be added to every one of those
    /// methods to travel with the snapshot.
    /// </summary>
    internal struct AxleMotion : ISerializable
    {
        float _lateralVelocity;
        float _longitudinalVelocity;
        float _angle;
        float _contactNormalOffset;
        float _slipRatio;

        internal float LateralVelocity { get => _lateralVelocity; set => _lateralVelocity = value; }
        internal float LongitudinalVelocity { get => _longitudinalVelocity; set => _longitudinalVelocity = value; }
        internal float Angle { get => _angle; set => _angle = value; }
        internal float ContactNormalOffset { get => _contactNormalOffset; set => _contactNormalOffset = value; }
        internal float SlipRatio { get => _slipRatio; set => _slipRatio = value; }

        /// <summary>
        /// Builds a default value and copies every field into it through Set, giving a separate
        /// value with the same five numbers.
        /// </summary>
        internal AxleMotion Clone()
        {
            var clone = new AxleMotion();
            clone.Set(this);
            return clone;
        }
        internal void Set(AxleMotion axleMotion)
        {
            _lateralVelocity = axleMotion._lateralVelocity;
            _longitudinalVelocity = axleMotion._longitudinalVelocity;
            _angle = axleMotion._angle;
            _contactNormalOffset = axleMotion._contactNormalOffset;
            _slipRatio = axleMotion._slipRatio;
        }

        /// <summary>
        /// Reads the native axle through an in reference, so the source struct is neither copied
        /// nor changed. Angle comes from LocalAngleX, which mirrors the write in ApplyToNative.
        /// </summary>
        internal void FillFromNative(in DOTS.NativeAxle nativeAxle)
        {
            _lateralVelocity = nativeAxle.LateralVelocity;
            _longitudinalVelocity = nativeAxle.LongitudinalVelocity;
            _angle = nativeAxle.LocalAngleX;
            _contactNormalOffset = nativeAxle.ContactNormalOffset;
            _slipRatio = nativeAxle.SlipRatio;
        }
        /// <summary>
        /// Writes into the caller's struct through ref. When the axle sits inside a larger native
        /// struct, the caller must assign it back afterwards, as the CarMotion apply methods do.
        /// </summary>
        internal void ApplyToNative(ref DOTS.NativeAxle nativeAxle)
        {
            nativeAxle.LateralVelocity = _lateralVelocity;
            nativeAxle.LongitudinalVelocity = _longitudinalVelocity;
            nativeAxle.LocalAngleX = _angle;
            nativeAxle.ContactNormalOffset = _contactNormalOffset;
            nativeAxle.SlipRatio = _slipRatio;
        }
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // Each field is passed by ref together with its own name, so the same call lets the
            // serializer either read into the field or write from it.
            serializer.Serialize(ref _lateralVelocity, nameof(_lateralVelocity));
            serializer.Serialize(ref _longitudinalVelocity, nameof(_longitudinalVelocity));
            serializer.Serialize(ref _angle, nameof(_angle));
            serializer.Serialize(ref _contactNormalOffset, nameof(_contactNormalOffset));
            serializer.Serialize(ref _slipRatio, nameof(_slipRatio));
        }

        /// <summary>
        /// Mathf.Lerp clamps coefficient to 0..1, so 0 reproduces the previous snapshot and 1
        /// reproduces the next. For example, a lateral velocity of 2 then 6 at coefficient 0.25
        /// gives 2 + (6 - 2) * 0.25 = 3. Both sources arrive as copies and are left unchanged.
        /// </summary>
        internal void Lerp(AxleMotion previousAxleMotion, AxleMotion nextAxleMotion, float coefficient)
        {
            _lateralVelocity = Mathf.Lerp(previousAxleMotion._lateralVelocity, nextAxleMotion._lateralVelocity, coefficient);
            _longitudinalVelocity = Mathf.Lerp(previousAxleMotion._longitudinalVelocity, nextAxleMotion._longitudinalVelocity, coefficient);
            _angle = Mathf.Lerp(previousAxleMotion._angle, nextAxleMotion._angle, coefficient);
            _contactNormalOffset = Mathf.Lerp(previousAxleMotion._contactNormalOffset, nextAxleMotion._contactNormalOffset, coefficient);
            _slipRatio = Mathf.Lerp(previousAxleMotion._slipRatio, nextAxleMotion._slipRatio, coefficient);
        }
    }

    /// <summary>
    /// Public car-level snapshot made of the vehicle-wide Motion plus front and rear axle state.
    /// Because it is a struct, it is copied on every assignment and every pass by value.
    /// </summary>
    public struct CarMotion : ISerializable
    {
        internal const int DataBufferSize = 113;

        Motion _motion;
        AxleMotion _frontAxleMotion;
        AxleMotion _rearAxleMotion;

        public Motion Motion => _motion;
        /// <summary>
        /// FrontAxleMotion and RearAxleMotion return copies, so edits made through them never reach
        /// this snapshot. The per-value properties below write straight into the axle fields
        /// instead.
        /// </summary>
        internal AxleMotion FrontAxleMotion => _frontAxleMotion;
        internal AxleMotion RearAxleMotion => _rearAxleMotion;
        internal float FrontAxleLateralVelocity { get => _frontAxleMotion.LateralVelocity; set => _frontAxleMotion.LateralVelocity = value; }
        internal float RearAxleLateralVelocity { get => _rearAxleMotion.LateralVelocity; set => _rearAxleMotion.LateralVelocity = value; }
        internal float FrontAxleLongitudinalVelocity { get => _frontAxleMotion.LongitudinalVelocity; set => _frontAxleMotion.LongitudinalVelocity = value; }
        internal float RearAxleLongitudinalVelocity { get => _rearAxleMotion.LongitudinalVelocity; set => _rearAxleMotion.LongitudinalVelocity = value; }
        internal float FrontAxleDeltaAngle { get => _frontAxleMotion.Angle; set => _frontAxleMotion.Angle = value; }
        internal float RearAxleDeltaAngle { get => _rearAxleMotion.Angle; set => _rearAxleMotion.Angle = value; }
        internal float FrontAxleContactNormalOffset { get => _frontAxleMotion.ContactNormalOffset; set => _frontAxleMotion.ContactNormalOffset = value; }
        internal float RearAxleContactNormalOffset { get => _rearAxleMotion.ContactNormalOffset; set => _rearAxleMotion.ContactNormalOffset = value; }
        internal float FrontAxleSlipRatio { get => _frontAxleMotion.SlipRatio; set => _frontAxleMotion.SlipRatio = value; }
        internal float RearAxleSlipRatio { get => _rearAxleMotion.SlipRatio; set => _rearAxleMotion.SlipRatio = value; }

        /// <summary>
        /// Copies all three parts by plain value assignment.
        /// </summary>
        internal void Set(CarMotion carMotion)
        {
            _motion = carMotion._motion;
            _frontAxleMotion = carMotion._frontAxleMotion;
            _rearAxleMotion = carMotion._rearAxleMotion;
        }
        /// <summary>
        /// Serializes the general motion first, then the front axle, then the rear axle, and hands
        /// each the same parentDataVersion.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            _motion.Serialize(serializer, parentDataVersion);
            _frontAxleMotion.Serialize(serializer, parentDataVersion);
            _rearAxleMotion.Serialize(serializer, parentDataVersion);
        }

        /// <summary>
        /// Pushes this snapshot into the entity's components in the main world. Both dynamics
        /// components are fetched as value copies, edited, and stored with SetComponentData near
        /// the end; without those writes the entity would not change.
        /// </summary>
        public void ApplyNativeToComponentData(Entity entityECS)
        {
            var carDynamicsComponentData = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<CarDynamicsComponentData>(entityECS);
            var dynamicsComponentData = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS);

            // Clutch, engine and gearbox are copied into locals so Motion.ApplyToNative can edit
            // them through ref. They are then assigned back into carDynamics, which is the copy
            // that gets stored.
            var carDynamics = carDynamicsComponentData.NativeCarDynamics;
            var nativeClutch = carDynamics.NativeClutch;
            var nativeEngine = carDynamics.NativeEngine;
            var nativeGearBox = carDynamics.NativeGearBox;
            _motion.ApplyToNative(ref dynamicsComponentData.NativeVehicleDynamics, ref nativeClutch, ref nativeEngine, ref nativeGearBox);
            carDynamics.NativeClutch = nativeClutch;
            carDynamics.NativeEngine = nativeEngine;
            carDynamics.NativeGearBox = nativeGearBox;
            // The axles get the same treatment: copy out, edit through ref, assign back.
            var nativeAxleFront = carDynamics.NativeFrontAxle;
            var nativeAxleRear = carDynamics.NativeRearAxle;
            _frontAxleMotion.ApplyToNative(ref nativeAxleFront);
            _rearAxleMotion.ApplyToNative(ref nativeAxleRear);
            carDynamics.NativeFrontAxle = nativeAxleFront;
            carDynamics.NativeRearAxle = nativeAxleRear;
            // Runs only after the drivetrain and both axles are written, so it sees the whole
            // applied state. It also runs before the copy is stored and before the transform is
            // read.
            carDynamics.PostApplyMotion(ref dynamicsComponentData.NativeVehicleDynamics);
            carDynamicsComponentData.NativeCarDynamics = carDynamics;

            // Position and rotation are read from the vehicle dynamics after PostApplyMotion has
            // received that struct by ref. This keeps the entity's transform in line with the
            // applied state.
            var localTransform = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<LocalTransform>(entityECS);
            localTransform.Position = dynamicsComponentData.NativeVehicleDynamics.Position;
            localTransform.Rotation = dynamicsComponentData.NativeVehicleDynamics.Rotation;
            BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.SetComponentData<LocalTransform>(entityECS, localTransform);

            BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.SetComponentData<CarDynamicsComponentData>(entityECS, carDynamicsComponentData);
            BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.SetComponentData<VehicleDynamicsComponentData>(entityECS, dynamicsComponentData);
            // Velocity is pushed to the physics body only when the entity has a PhysicsVelocity
            // component; otherwise this step is skipped.
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.HasComponent<PhysicsVelocity>(entityECS))
            {
                var physicsVelocity = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.GetComponentData<PhysicsVelocity>(entityECS);
                physicsVelocity.Linear = dynamicsComponentData.NativeVehicleDynamics.Velocity;
                physicsVelocity.Angular = dynamicsComponentData.NativeVehicleDynamics.AngularVelocity;
                BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager.SetComponentData<PhysicsVelocity>(entityECS, physicsVelocity);
            }
        }
        /// <summary>
        /// Managed counterpart of ApplyNativeToComponentData. Motion applies itself first, then
        /// each axle is copied out, edited and assigned back on the CarDynamics object. dynamics
        /// must be a CarDynamics; any other type makes the as cast yield null, and the first axle
        /// access then throws. This path touches no transform or physics velocity.
        /// </summary>
        public void ApplyNativeToDynamics(Dynamics dynamics)
        {
            _motion.ApplyNativeToDynamics(dynamics);
            var carDynamics = dynamics as CarDynamics;
            var nativeAxleFront = carDynamics.NativeFrontAxle;
            var nativeAxleRear = carDynamics.NativeRearAxle;
            _frontAxleMotion.ApplyToNative(ref nativeAxleFront);
            _rearAxleMotion.ApplyToNative(ref nativeAxleRear);
            carDynamics.NativeFrontAxle = nativeAxleFront;
            carDynamics.NativeRearAxle = nativeAxleRear;
            // Called last, after both axles are assigned back, and with no vehicle-dynamics
            // argument.
            carDynamics.PostApplyMotion();
        }
        /// <summary>
        /// Reverse of ApplyNativeToDynamics, with the same requirement that dynamics be a
        /// CarDynamics.
        /// </summary>
        public void FillFromNativeDynamics(Dynamics dynamics)
        {
            var carDynamics = dynamics as CarDynamics;
            _motion.FillFromNativeDynamics(dynamics);
            _frontAxleMotion.FillFromNative(carDynamics.NativeFrontAxle);
            _rearAxleMotion.FillFromNative(carDynamics.NativeRearAxle);
        }
        /// <summary>
        /// Reads from component data the caller has already fetched, passed by in reference, so
        /// nothing is written back to the entity.
        /// </summary>
        internal void FillFromNativeComponentData(in CarDynamicsComponentData carDynamicsComponentData, in VehicleDynamicsComponentData dynamicsComponentData)
        {
            _motion.FillFromNative(dynamicsComponentData.NativeVehicleDynamics, carDynamicsComponentData.NativeCarDynamics.NativeClutch, carDynamicsComponentData.NativeCarDynamics.NativeEngine, carDynamicsComponentData.NativeCarDynamics.NativeGearBox);
            _frontAxleMotion.FillFromNative(carDynamicsComponentData.NativeCarDynamics.NativeFrontAxle);
            _rearAxleMotion.FillFromNative(carDynamicsComponentData.NativeCarDynamics.NativeRearAxle);
        }
        /// <summary>
        /// Performs the same reads as the overload above, for callers that hold the native structs
        /// directly rather than their component wrappers.
        /// </summary>
        internal void FillFromNativeComponentData(in DOTS.NativeCarDynamics nativeCarDynamics, in DOTS.NativeVehicleDynamics nativeDynamics)
        {
            _motion.FillFromNative(nativeDynamics, nativeCarDynamics.NativeClutch, nativeCarDynamics.NativeEngine, nativeCarDynamics.NativeGearBox);
            _frontAxleMotion.FillFromNative(nativeCarDynamics.NativeFrontAxle);
            _rearAxleMotion.FillFromNative(nativeCarDynamics.NativeRearAxle);
        }
        /// <summary>
        /// Blends all three parts with the same coefficient; AxleMotion.Lerp gives the rule for
        /// each field.
        /// </summary>
        internal void Lerp(CarMotion previousMotion, CarMotion nextMotion, float coefficient)
        {
            var prev = previousMotion;
            var next = nextMotion;
            _motion.Lerp(prev._motion, next._motion, coefficient);
            _frontAxleMotion.Lerp(prev._frontAxleMotion, next._frontAxleMotion, coefficient);
            _rearAxleMotion.Lerp(prev._rearAxleMotion, next._rearAxleMotion, coefficient);
        }
    }
}
