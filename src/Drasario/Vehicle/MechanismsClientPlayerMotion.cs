/*
 * Holds engine velocity and gearbox ratio id for network snapshots. The velocity is written as a
 * float and the ratio as one byte, and both are read back in the same order. Lerp blends the
 * velocity and takes the gear from the begin snapshot.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    internal struct MechanismsClientPlayerMotion
    {
        internal const int DataBufferSize = sizeof(float) + sizeof(byte) ;
        
        private float _engineVelocity;

        internal float EngineVelocity => _engineVelocity;
        
        internal GearBoxRatio GearBoxRatioId => _gearBoxRatioId;

        private GearBoxRatio _gearBoxRatioId;

        internal void Serialize(SerializationWriter writer)
        {
            writer.Write(EngineVelocity);
            // The ratio is cast to byte, so only one byte of the enum value goes on the wire.
            writer.Write((byte)GearBoxRatioId);
        }
        
        internal void Deserialize(SerializationReader reader)
        {
            _engineVelocity = reader.ReadSingle();
            _gearBoxRatioId = (GearBoxRatio)reader.ReadByte();
        }
        
        internal void FillFrom(NativeGearBox nativeGearBox, NativeEngine nativeEngine)
        {
            _engineVelocity = nativeEngine.Velocity;
            _gearBoxRatioId = nativeGearBox.RatioId;
        }

        internal void Lerp(MechanismsClientPlayerMotion beginMechanismsClientPlayerMotion, MechanismsClientPlayerMotion endMechanismsClientPlayerMotion, float coefficient)
        {
            _engineVelocity = math.lerp(beginMechanismsClientPlayerMotion._engineVelocity, endMechanismsClientPlayerMotion._engineVelocity,
                coefficient);
            // The gear is discrete, so the begin snapshot's ratio is used whatever the
            // coefficient.
            _gearBoxRatioId = beginMechanismsClientPlayerMotion._gearBoxRatioId;
        }
    }
}
