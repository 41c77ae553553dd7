/*
 * Holds an engine's torque, rpm and position as a managed snapshot. The snapshot can be copied,
 * serialized, filled from and applied to a NativeEngine, and blended between two snapshots. The
 * public getters expose the values, while the setters stay internal.
 */
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;

namespace Drasario.Vehicle
{
    public class EngineMotion : ISerializable
    {
        private float _torque;
        private float _rpm;
        private float _position;

        public float Torque
        {
            get => _torque;
            internal set => _torque = value;
        }

        public float Rpm
        {
            get => _rpm;
            internal set => _rpm = value;
        }

        public float Position
        {
            get => _position;
            internal set => _position = value;
        }

        internal EngineMotion Clone()
        {
            var clone = new EngineMotion();
            clone.Set(this);
            return clone;
        }

        internal void Set(EngineMotion source)
        {
            _torque = source._torque;
            _rpm = source.Rpm;
            _position = source.Position;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _torque, "Torque");
            serializer.Serialize(ref _rpm, "RPM");
            serializer.Serialize(ref _position, "EnginePosition");
        }

        internal void FillFromNative(in NativeEngine nativeEngine)
        {
            _torque = nativeEngine.Torque;
            _rpm = nativeEngine.Rpm;
            _position = nativeEngine.Control.Position;
        }

        /// <summary>
        /// Rpm is not written as is: it is multiplied by Common.Constants.RpmToRps and stored in
        /// Velocity, while FillFromNative reads the native Rpm back, so the two directions use
        /// different native members.
        /// </summary>
        internal void ApplyNative(ref NativeEngine nativeEngine)
        {
            nativeEngine.Torque = _torque;
            nativeEngine.Velocity = _rpm * Common.Constants.RpmToRps;
            nativeEngine.ControlPosition = _position;
        }

        /// <summary>
        /// Mathf.Lerp clamps ratio to 0..1, so with rpm 1000 before and 3000 after, a ratio of 1.2
        /// gives 3000 rather than 3400.
        /// </summary>
        internal void Lerp(EngineMotion previousMotion, EngineMotion nextMotion, float ratio)
        {
            _torque = UnityEngine.Mathf.Lerp(previousMotion._torque, nextMotion._torque, ratio);
            _rpm = UnityEngine.Mathf.Lerp(previousMotion._rpm, nextMotion._rpm, ratio);
            _position = UnityEngine.Mathf.Lerp(previousMotion._position, nextMotion._position, ratio);
        }
    }
}
