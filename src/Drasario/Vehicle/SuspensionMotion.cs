/*
 * Keeps a wheel's suspension values as managed data: damper velocity, linear and angular impulse,
 * and load impulse. Set copies them, Lerp blends them, and ApplyNative and FillFromNative move the
 * same four values to and from the native suspension struct. Serialize writes them under fixed
 * lower-case keys.
 */
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    internal class SuspensionMotion : ISerializable
    {
        private         float   _damperVelocity;
        /// <summary>
        /// The vector fields start at zero and are replaced whole, never changed component by
        /// component.
        /// </summary>
        private         Vector3 _suspensionImpulse = Vector3.zero;
        private         Vector3 _suspensionAngularImpulse = Vector3.zero;
        private         float   _loadImpulse;
        
        internal float DamperVelocity { get => _damperVelocity; set => _damperVelocity = value; }
        internal Vector3 SuspensionImpulse { get => _suspensionImpulse; set => _suspensionImpulse = value; }
        internal Vector3 SuspensionAngularImpulse { get => _suspensionAngularImpulse; set => _suspensionAngularImpulse = value; }
        internal float LoadImpulse { get => _loadImpulse; set => _loadImpulse = value; }

        internal void Set(SuspensionMotion source)
        {
            _damperVelocity = source._damperVelocity;
            _suspensionImpulse = source._suspensionImpulse;
            _suspensionAngularImpulse = source._suspensionAngularImpulse;
            _loadImpulse = source._loadImpulse;
        }

        /// <summary>
        /// Each field blends linearly and independently. For example, damper velocity 2 to 4 at
        /// coefficient 0.25 gives 2.5. Vectors are blended per component.
        /// </summary>
        internal void Lerp(SuspensionMotion previousMotion, SuspensionMotion nextMotion, float coefficient)
        {
            _damperVelocity = Mathf.Lerp(previousMotion._damperVelocity, nextMotion._damperVelocity, coefficient);
            _suspensionImpulse = Vector3.Lerp(previousMotion._suspensionImpulse, nextMotion._suspensionImpulse, coefficient);
            _suspensionAngularImpulse = Vector3.Lerp(previousMotion._suspensionAngularImpulse, nextMotion._suspensionAngularImpulse, coefficient);
            _loadImpulse = Mathf.Lerp(previousMotion._loadImpulse, nextMotion._loadImpulse, coefficient);
        }
        
        /// <summary>
        /// Writes all four values into the caller's struct by ref. The caller must store that
        /// struct back wherever it came from.
        /// </summary>
        internal void ApplyNative(ref NativeSuspension suspension)
        {
            suspension.DamperVelocity = _damperVelocity;
            suspension.SuspensionImpulse = _suspensionImpulse;
            suspension.SuspensionAngularImpulse = _suspensionAngularImpulse;
            suspension.LoadImpulse = _loadImpulse;
        }
        
        internal void FillFromNative(NativeSuspension suspension)
        {
            _damperVelocity = suspension.DamperVelocity;
            _suspensionImpulse = suspension.SuspensionImpulse;
            _suspensionAngularImpulse = suspension.SuspensionAngularImpulse;
            _loadImpulse = suspension.LoadImpulse;
        }
        
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // These keys are what the serialized data is matched on, so they must not change
            // without migrating existing data.
            serializer.Serialize(ref _damperVelocity, "damperVelocity");
            serializer.Serialize(ref _suspensionImpulse, "suspensionImpulse");
            serializer.Serialize(ref _suspensionAngularImpulse, "suspensionAngularImpulse");
            serializer.Serialize(ref _loadImpulse, "loadImpulse");
        }
    }
}
