/*
 * Holds a clutch's control state, position and state timer so they can be copied, serialized, read
 * from and written to a NativeClutch, and blended between two snapshots.
 */
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using Unity.Entities;
using Unity.Physics;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class ClutchMotion : ISerializable
    {
        /// <summary>
        /// A new instance starts in the Engaged state with a zero position and timer.
        /// </summary>
        int _state = (int)ClutchState.Engaged;
        float _position;
        float _stateTimer;

        /// <summary>
        /// The state is stored as an int and cast to and from ClutchState at each access and at the
        /// native boundary.
        /// </summary>
        public ClutchState State { get => (ClutchState)_state; internal set => _state = (int)value; }
        public float Position { get => _position; internal set => _position = value; }
        public float StateTimer { get => _stateTimer; internal set => _stateTimer = value; }

        internal ClutchMotion Clone()
        {
            var clone = new ClutchMotion();
            clone.Set(this);
            return clone;
        }
        internal void Set(ClutchMotion source)
        {
            _state = source._state;
            _position = source._position;
            _stateTimer = source._stateTimer;
        }
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _state, nameof(_state));
            serializer.Serialize(ref _position, nameof(_position));
            serializer.Serialize(ref _stateTimer, nameof(_stateTimer));
        }

        internal void FillFromNative(in NativeClutch nativeClutch)
        {
            _state = (int)nativeClutch.Control.State;
            _position = nativeClutch.Control.Position;
            _stateTimer = nativeClutch.Control.StateTimer;
        }
        /// <summary>
        /// FillFromNative reads through nativeClutch.Control, while this method writes through the
        /// Control-prefixed members of the clutch.
        /// </summary>
        internal void ApplyNative(ref NativeClutch nativeClutch)
        {
            nativeClutch.ControlState = (ClutchState)_state;
            nativeClutch.ControlPosition = _position;
            nativeClutch.ControlStateTimer = _stateTimer;
        }
        /// <summary>
        /// The state cannot be blended, so it switches to the next snapshot only when ratio is
        /// above 0.5; at exactly 0.5 the previous state is kept. Position and timer are
        /// interpolated with ratio clamped to 0..1, so a position of 0 then 1 at ratio 0.5 gives
        /// 0.5.
        /// </summary>
        internal void Lerp(ClutchMotion previousMotion, ClutchMotion nextMotion, float ratio)
        {
            _state = ratio > 0.5F ? nextMotion._state : previousMotion._state;
            _position = Mathf.Lerp(previousMotion._position, nextMotion._position, ratio);
            _stateTimer = Mathf.Lerp(previousMotion._stateTimer, nextMotion._stateTimer, ratio);
        }
    }
}
