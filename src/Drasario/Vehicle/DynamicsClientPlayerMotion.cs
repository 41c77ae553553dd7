/*
 * A network snapshot of a remote player's vehicle: lite motion, smoothed linear acceleration,
 * angular acceleration, two extrapolation flags, mechanism state and driver inputs. It is built by
 * FillFrom from native structs, from a locked-motion snapshot through the constructor, or by
 * Deserialize, and Lerp blends two snapshots. Serialize writes only lite motion, linear
 * acceleration, mechanisms and inputs. Angular acceleration and both flags therefore never travel,
 * and Deserialize leaves them at their prior values. The two acceleration helpers project the
 * linear acceleration in the vehicle's local frame.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Drasario.Physics;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    public struct DynamicsClientPlayerMotion
    {
        internal const int DataBufferSize = 74;
        private LiteMotion _liteMotion;

        private float3 _linearAcceleration;
        private float3 _angularAcceleration;
        
        private bool _noGroundExtrapolation;
        private bool _noExtrapolationRatio;
        
        private MechanismsClientPlayerMotion _mechanismsClientPlayerMotion;
        
        private InputControlClientPlayerMotion _inputControlClientPlayerMotion;

        internal LiteMotion LiteMotion => _liteMotion;
        internal float3 Acceleration => _linearAcceleration;
        internal float3 AngularAcceleration => _angularAcceleration;

        internal bool NoGroundExtrapolation => _noGroundExtrapolation;

        internal bool NoExtrapolationRatio => _noExtrapolationRatio;

        internal float EngineVelocity => _mechanismsClientPlayerMotion.EngineVelocity;

        internal GearBoxRatio GearBoxRatioId => _mechanismsClientPlayerMotion.GearBoxRatioId;
        
        internal bool IsBrakingControlActive => _inputControlClientPlayerMotion.IsBrakingControlActive;

        internal bool IsHandbrakingControlActive => _inputControlClientPlayerMotion.IsHandbrakingControlActive;

        internal float SteeringControlAngle => _inputControlClientPlayerMotion.SteeringControlAngle;

        /// <summary>
        /// Only position and rotation are taken from the locked pose, and every other LiteMotion
        /// member keeps what new LiteMotion() gives it. Both accelerations start at zero and both
        /// flags start false.
        /// </summary>
        internal DynamicsClientPlayerMotion(DynamicsClientPlayerLockedMotion dynamicsClientPlayerMotion)
        {
            _liteMotion = new LiteMotion();
            _liteMotion.Position = dynamicsClientPlayerMotion.LockedMotion.Position;
            _liteMotion.Rotation = dynamicsClientPlayerMotion.LockedMotion.Rotation;
            _linearAcceleration = float3.zero;
            _angularAcceleration = float3.zero;
            _noGroundExtrapolation = false;
            _noExtrapolationRatio = false;
            _mechanismsClientPlayerMotion = dynamicsClientPlayerMotion.MechanismsClientPlayerMotion;
            _inputControlClientPlayerMotion = dynamicsClientPlayerMotion.InputControlClientPlayerMotion;
        }

        internal void Serialize(SerializationWriter writer)
        {
            _liteMotion.Serialize(writer);
            ((Vector3)_linearAcceleration).Serialize(writer);
            _mechanismsClientPlayerMotion.Serialize(writer);
            _inputControlClientPlayerMotion.Serialize(writer);
        }

        internal void Deserialize(SerializationReader reader)
        {
            _liteMotion.Deserialize(reader);
            // Reads into a local Vector3 because the extension works on Vector3, then converts the
            // result to float3.
            Vector3 linearAcceleration = default;
            linearAcceleration.Deserialize(reader);
            _linearAcceleration = linearAcceleration;
            _mechanismsClientPlayerMotion.Deserialize(reader);
            _inputControlClientPlayerMotion.Deserialize(reader);
        }
        
        /// <summary>
        /// Angular acceleration and the two flags are not touched here, so they keep whatever this
        /// instance held before.
        /// </summary>
        internal void FillFrom(in NativeVehicleDynamics nativeDynamics, in NativeVehicleDynamicsInfos nativeDynamicsInfos, in NativeGearBox nativeGearBox, in NativeEngine nativeEngine)
        {
            _liteMotion = new LiteMotion();
            _liteMotion.FillFromNative(nativeDynamics);
            _mechanismsClientPlayerMotion.FillFrom(nativeGearBox, nativeEngine);
            _inputControlClientPlayerMotion.FillFrom(nativeDynamics);

            // Takes the smoothed linear acceleration, not a raw one.
            _linearAcceleration = nativeDynamicsInfos.LinearAccelerationSmoothed;
        }
        
        /// <summary>
        /// The two flags are not blended and keep this instance's current values.
        /// </summary>
        internal void Lerp(DynamicsClientPlayerMotion beginDynamicsClientPlayerMotion, DynamicsClientPlayerMotion endDynamicsClientPlayerMotion, float coefficient)
        {
            _liteMotion.Lerp(beginDynamicsClientPlayerMotion._liteMotion, endDynamicsClientPlayerMotion._liteMotion, coefficient);
            _linearAcceleration = math.lerp(beginDynamicsClientPlayerMotion._linearAcceleration, endDynamicsClientPlayerMotion._linearAcceleration, coefficient);
            _angularAcceleration = math.lerp(beginDynamicsClientPlayerMotion._angularAcceleration, endDynamicsClientPlayerMotion._angularAcceleration, coefficient);
            _mechanismsClientPlayerMotion.Lerp(beginDynamicsClientPlayerMotion._mechanismsClientPlayerMotion, endDynamicsClientPlayerMotion._mechanismsClientPlayerMotion, coefficient);
            _inputControlClientPlayerMotion.Lerp(beginDynamicsClientPlayerMotion._inputControlClientPlayerMotion, endDynamicsClientPlayerMotion._inputControlClientPlayerMotion, coefficient);
        }

        /// <summary>
        /// Replaces the pose only, leaving the accelerations, mechanisms and inputs unchanged.
        /// </summary>
        internal void SetLiteMotion(LiteMotion liteMotion)
        {
            _liteMotion = liteMotion;
        }

        internal float3 GetAccelerationXZ()
        {
            // Rotates the acceleration into the vehicle's local frame, drops the local y
            // component, then rotates it back to world space. For example, local (1, 2, 3) becomes
            // (1, 0, 3) before the inverse rotation.
            var localAccelerationXZ = (float3)_liteMotion.GetLocalVector(_linearAcceleration);
            localAccelerationXZ = new float3(localAccelerationXZ.x, 0, localAccelerationXZ.z);
            return (float3)_liteMotion.GetVector(localAccelerationXZ);
        }

        internal float3 GetlLongitudinalAcceleration()
        {
            // Keeps only the local z component. For example, local (1, 2, 3) becomes (0, 0, 3),
            // which is then rotated back to world space.
            var localAccelerationV = new float3(0, 0, _liteMotion.GetLocalVector(_linearAcceleration).z);
            return (float3)_liteMotion.GetVector(localAccelerationV);
        }
    }
}
