/*
 * Keeps the friction state of one contact as eight floats: impulse, combined impulse, friction
 * coefficient and slipping coefficient, for each of the lateral and longitudinal directions. The
 * values are exchanged with a native FrictionState through FillFromNative and ApplyNative, copied
 * with Set or Clone, serialized, and blended between two snapshots. Every method handles the four
 * lateral values and then the four longitudinal ones in the same order, so a new field needs a
 * line in each of them.
 */
using UnityEngine;
using Unity.Mathematics;

using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    internal class FrictionStateMotion : ISerializable
    {
        /// <summary>
        /// The fields are public, so code outside the class can write them directly, while the
        /// internal properties below only read them.
        /// </summary>
        public float _lateralFrictionImpulse;
        public float _combinedLateralFrictionImpulse;
        public float _lateralFrictionCoef;
        public float _lateralSlippingCoef;
        public float _longitudinalFrictionImpulse;
        public float _combinedLongitudinalFrictionImpulse;
        public float _longitudinalFrictionCoef;
        public float _longitudinalSlippingCoef;

        internal float LateralFrictionImpulse => _lateralFrictionImpulse;
        internal float CombinedLateralFrictionImpulse => _combinedLateralFrictionImpulse;
        internal float LateralFrictionCoef => _lateralFrictionCoef;
        internal float LateralSlippingCoef => _lateralSlippingCoef;
        internal float LongitudinalFrictionImpulse => _longitudinalFrictionImpulse;
        internal float CombinedLongitudinalFrictionImpulse => _combinedLongitudinalFrictionImpulse;
        internal float LongitudinalFrictionCoef => _longitudinalFrictionCoef;
        internal float LongitudinalSlippingCoef => _longitudinalSlippingCoef;

        /// <summary>
        /// Builds a new instance and fills it through Set; all fields are floats, so the copy
        /// shares nothing with the original.
        /// </summary>
        internal FrictionStateMotion Clone()
        {
            var clone = new FrictionStateMotion();
            clone.Set(this);
            return clone;
        }

        /// <summary>
        /// Overwrites every field from source; a null source throws on its first read, before any
        /// field here has changed.
        /// </summary>
        internal void Set(FrictionStateMotion source)
        {
            _lateralFrictionImpulse = source._lateralFrictionImpulse;
            _combinedLateralFrictionImpulse = source._combinedLateralFrictionImpulse;
            _lateralFrictionCoef = source._lateralFrictionCoef;
            _lateralSlippingCoef = source._lateralSlippingCoef;
            _longitudinalFrictionImpulse = source._longitudinalFrictionImpulse;
            _combinedLongitudinalFrictionImpulse = source._combinedLongitudinalFrictionImpulse;
            _longitudinalFrictionCoef = source._longitudinalFrictionCoef;
            _longitudinalSlippingCoef = source._longitudinalSlippingCoef;
        }

        /// <summary>
        /// Passes each field by ref under its own key, so the serializer can assign it as well as
        /// read it.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _lateralFrictionImpulse, "lateralFrictionImpulse");
            serializer.Serialize(ref _combinedLateralFrictionImpulse, "combinedLateralFrictionImpulse");
            serializer.Serialize(ref _lateralFrictionCoef, "lateralFrictionCoef");
            serializer.Serialize(ref _lateralSlippingCoef, "lateralSlippingCoef");
            serializer.Serialize(ref _longitudinalFrictionImpulse, "longitudinalFrictionImpulse");
            serializer.Serialize(ref _combinedLongitudinalFrictionImpulse, "combinedLongitudinalFrictionImpulse");
            serializer.Serialize(ref _longitudinalFrictionCoef, "longitudinalFrictionCoef");
            serializer.Serialize(ref _longitudinalSlippingCoef, "longitudinalSlippingCoef");
        }
        
        /// <summary>
        /// Uses Unity.Mathematics math.lerp, which does not clamp: a coefficient outside 0..1
        /// extrapolates, so a lateral friction coef of 0.8 before and 1.0 after gives 1.1 at 1.5.
        /// Callers that need bounded values must keep coefficient within 0..1.
        /// </summary>
        internal void Lerp(FrictionStateMotion previousFrictionStateMotion, FrictionStateMotion nextFrictionStateMotion, float coefficient)
        {
            _lateralFrictionImpulse = math.lerp(previousFrictionStateMotion._lateralFrictionImpulse, nextFrictionStateMotion._lateralFrictionImpulse, coefficient);
            _combinedLateralFrictionImpulse = math.lerp(previousFrictionStateMotion._combinedLateralFrictionImpulse, nextFrictionStateMotion._combinedLateralFrictionImpulse, coefficient);
            _lateralFrictionCoef = math.lerp(previousFrictionStateMotion._lateralFrictionCoef, nextFrictionStateMotion._lateralFrictionCoef, coefficient);
            _lateralSlippingCoef = math.lerp(previousFrictionStateMotion._lateralSlippingCoef, nextFrictionStateMotion._lateralSlippingCoef, coefficient);
            _longitudinalFrictionImpulse = math.lerp(previousFrictionStateMotion._longitudinalFrictionImpulse, nextFrictionStateMotion._longitudinalFrictionImpulse, coefficient);
            _combinedLongitudinalFrictionImpulse = math.lerp(previousFrictionStateMotion._combinedLongitudinalFrictionImpulse, nextFrictionStateMotion._combinedLongitudinalFrictionImpulse, coefficient);
            _longitudinalFrictionCoef = math.lerp(previousFrictionStateMotion._longitudinalFrictionCoef, nextFrictionStateMotion._longitudinalFrictionCoef, coefficient);
            _longitudinalSlippingCoef = math.lerp(previousFrictionStateMotion._longitudinalSlippingCoef, nextFrictionStateMotion._longitudinalSlippingCoef, coefficient);
        }

        /// <summary>
        /// Writes through ref so the caller's own FrictionState receives all eight values, lateral
        /// first, then longitudinal.
        /// </summary>
        internal void ApplyNative(ref FrictionState frictionState)
        {
            frictionState.LateralFrictionImpulse = _lateralFrictionImpulse;
            frictionState.CombinedLateralFrictionImpulse = _combinedLateralFrictionImpulse;
            frictionState.LateralFrictionCoef = _lateralFrictionCoef;
            frictionState.LateralSlippingCoef = _lateralSlippingCoef;
            frictionState.LongitudinalFrictionImpulse = _longitudinalFrictionImpulse;
            frictionState.CombinedLongitudinalFrictionImpulse = _combinedLongitudinalFrictionImpulse;
            frictionState.LongitudinalFrictionCoef = _longitudinalFrictionCoef;
            frictionState.LongitudinalSlippingCoef = _longitudinalSlippingCoef;
        }
        
        /// <summary>
        /// Reads the eight values from the native state into the fields, the reverse of
        /// ApplyNative, with nothing computed or checked on the way.
        /// </summary>
        internal void FillFromNative(FrictionState frictionState)
        {
            _lateralFrictionImpulse = frictionState.LateralFrictionImpulse;
            _combinedLateralFrictionImpulse = frictionState.CombinedLateralFrictionImpulse;
            _lateralFrictionCoef = frictionState.LateralFrictionCoef;
            _lateralSlippingCoef = frictionState.LateralSlippingCoef;
            _longitudinalFrictionImpulse = frictionState.LongitudinalFrictionImpulse;
            _combinedLongitudinalFrictionImpulse = frictionState.CombinedLongitudinalFrictionImpulse;
            _longitudinalFrictionCoef = frictionState.LongitudinalFrictionCoef;
            _longitudinalSlippingCoef = frictionState.LongitudinalSlippingCoef;
        }
    }
}
