/*
 * Holds only a body's position and rotation and moves them between this struct and
 * NativeVehicleDynamics, either through a Dynamics object or through the
 * VehicleDynamicsComponentData of an entity in the default ECS world. Both apply paths change only
 * position and rotation on the native data, so velocities already stored there are kept. The
 * binary writer and reader handle the two fields in the same order, which keeps the data readable.
 */
using Drasario.Serialization;
using Drasario.Common;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using UnityEngine;

//DRASARIO_BEGIN_SCRIPT_IGNORE

namespace Drasario.Vehicle
{
    // A LockedMotion defines the motion of a locked body using only its position and rotation.
    // It is used for serialization for anticipation and replays, and to apply or read back the position and rotation of NativeVehicleDynamics.

    public struct LockedMotion : ISerializable, IMotion
    {
        // Component sizes
        internal const int DataBufferSize = (3 + 4) * 4; // 7 x 4 Bytes

        private Vector3 _position;
        private Quaternion _rotation;

        internal Vector3 Position
        {
            get { return _position; }
        }
        internal Quaternion Rotation
        {
            get { return _rotation; }
        }
        internal void Set(LockedMotion motion)
        {
            // Fields are copied as they are; unlike the LiteMotion setters, nothing is normalized
            // or recomputed here.
            _position = motion._position;
            _rotation = motion._rotation;
        }

        internal void Serialize(SerializationWriter writer)
        {
            _position.Serialize(writer);
            _rotation.Serialize(writer);
        }
     
        /// <summary>
        /// Reads the fields in the same order Serialize writes them, position then rotation;
        /// reordering either method breaks existing data.
        /// </summary>
        internal void Deserialize(SerializationReader reader)
        {
            _position.Deserialize(reader);
            _rotation.Deserialize(reader);
        }

        /// <summary>
        /// Both fields are passed by ref under the keys "position" and "rotation", so the
        /// serializer can also fill them when reading.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _position, "position");
            serializer.Serialize(ref _rotation, "rotation");
        }

        internal void Lerp(LockedMotion previousLockedMotion, LockedMotion nextLockedMotion, float coefficient)
        {
            _position = Vector3.Lerp(previousLockedMotion._position, nextLockedMotion._position, coefficient);
            // Quaternion.Lerp blends linearly and normalizes the result, with the coefficient
            // clamped to 0..1; for example, 0.25 places the position a quarter of the way from
            // previous to next.
            _rotation = Quaternion.Lerp(previousLockedMotion._rotation, nextLockedMotion._rotation, coefficient);
        }

        public void FillFromNative(NativeVehicleDynamics nativeDynamics)
        {
            _position = nativeDynamics.Position;
            _rotation = nativeDynamics.Rotation;
        }

        public void ApplyNativeToDynamics(Dynamics dynamics)
        {
            // The native dynamics are edited as a local copy and then assigned back, so only
            // position and rotation change.
            NativeVehicleDynamics nativeDynamics = dynamics.NativeDynamics;
            nativeDynamics.Position = _position;
            nativeDynamics.Rotation = _rotation;
            dynamics.NativeDynamics = nativeDynamics;
        }

        public void ApplyNativeToComponentData(Entity entityECS)
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // GetComponentData returns a copy, so SetComponentData is needed to store the new pose
            // on the entity.
            var vehicleDynamicsComponentData = entityManager.GetComponentData<VehicleDynamicsComponentData>(entityECS);
            vehicleDynamicsComponentData.NativeVehicleDynamics.Position = _position;
            vehicleDynamicsComponentData.NativeVehicleDynamics.Rotation = _rotation;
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
    }
}
//DRASARIO_END_SCRIPT_IGNORE
