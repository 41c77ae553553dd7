/*
 * Mirrors a native shaft and its two anchors as managed objects that can be cloned, copied,
 * serialized, blended and exchanged with the native structs. ShaftMotion owns an input and an
 * output ShaftAnchorMotion and hands every operation down to them after handling its own inertia
 * and ratio. The inverse inertia is not stored here; ApplyNative derives it each time it writes to
 * the native shaft.
 */
using Unity.Entities;
using Drasario.Serialization;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class ShaftAnchorMotion : ISerializable
    {
        private float _inertia;
        /// <summary>
        /// An anchor defaults to a ratio of 1, whereas ShaftMotion's own ratio defaults to 0.
        /// </summary>
        private float _ratio = 1f;
        private float _velocity;

        internal float Inertia
        {
            get => _inertia;
            set => _inertia = value;
        }

        internal float Ratio
        {
            get => _ratio;
            set => _ratio = value;
        }

        internal float Velocity
        {
            get => _velocity;
            set => _velocity = value;
        }

        /// <summary>
        /// Returns a new, independent anchor with the same three values, copied through Set.
        /// </summary>
        internal ShaftAnchorMotion Clone()
        {
            var shaftAnchorMotion = new ShaftAnchorMotion();
            shaftAnchorMotion.Set(this);
            return shaftAnchorMotion;
        }

        internal void Set(ShaftAnchorMotion source)
        {
            _inertia = source._inertia;
            _ratio = source._ratio;
            _velocity = source._velocity;
        }
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _inertia, "Inertia");
            serializer.Serialize(ref _ratio, "Ratio");
            serializer.Serialize(ref _velocity, "Velocity");
        }
        

        internal void FillFromNative(NativeShaftAnchor shaftAnchor)
        {
            _inertia = shaftAnchor.Inertia;
            _ratio = shaftAnchor.Ratio;
            _velocity = shaftAnchor.Velocity;
        }
        
        internal void ApplyNative(ref NativeShaftAnchor nativeShaftAnchor)
        {
            nativeShaftAnchor.Inertia = _inertia;
            nativeShaftAnchor.Ratio = _ratio;
            nativeShaftAnchor.Velocity = _velocity;
        }

        /// <summary>
        /// Linear blend per field. For example, velocity 10 to 20 at ratio 0.25 gives 12.5. Ratio
        /// here is the blend weight, not the _ratio field.
        /// </summary>
        internal void Lerp(ShaftAnchorMotion previousMotion, ShaftAnchorMotion nextMotion, float ratio)
        {
            _inertia = Mathf.Lerp(previousMotion._inertia, nextMotion._inertia, ratio);
            _ratio = Mathf.Lerp(previousMotion._ratio, nextMotion._ratio, ratio);
            _velocity = Mathf.Lerp(previousMotion._velocity, nextMotion._velocity, ratio);
        }
    }

    public class ShaftMotion : ISerializable
    {
        /// <summary>
        /// Inertia must be non-zero when ApplyNative runs, because its reciprocal is written to the
        /// native shaft.
        /// </summary>
        private float _inertia;
        private float _ratio;
        /// <summary>
        /// Both anchors are created once per shaft and are only overwritten in place afterwards.
        /// </summary>
        private ShaftAnchorMotion _inputShaftAnchorMotion = new ShaftAnchorMotion();
        private ShaftAnchorMotion _outputShaftAnchorMotion = new ShaftAnchorMotion();

        internal float Inertia
        {
            get => _inertia;
            set => _inertia = value;
        }

        internal float Ratio
        {
            get => _ratio;
            set => _ratio = value;
        }

        internal ShaftAnchorMotion InputShaftAnchorMotion => _inputShaftAnchorMotion;

        internal ShaftAnchorMotion OutputShaftAnchorMotion => _outputShaftAnchorMotion;

        /// <summary>
        /// Deep clone: Set copies the anchor values into the new shaft's own anchors, so the clone
        /// shares no anchor objects.
        /// </summary>
        internal ShaftMotion Clone()
        {
            var shaftMotion = new ShaftMotion();
            shaftMotion.Set(this);
            return shaftMotion;
        }

        internal void Set(ShaftMotion source)
        {
            _inertia = source._inertia;
            _ratio = source._ratio;
            _inputShaftAnchorMotion.Set(source.InputShaftAnchorMotion);
            _outputShaftAnchorMotion.Set(source.OutputShaftAnchorMotion);
        }
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _inertia, "Inertia");
            serializer.Serialize(ref _ratio, "Ratio");
            // Unlike the drivetrain serializer, the anchors are serialized without passing
            // parentDataVersion on.
            serializer.SerializeObject(ref _inputShaftAnchorMotion, "InputShaftAnchorMotion");
            serializer.SerializeObject(ref _outputShaftAnchorMotion, "OutputShaftAnchorMotion");
        }

        /// <summary>
        /// Only Inertia is read from the native shaft; its inverse is recomputed on the next
        /// ApplyNative.
        /// </summary>
        internal void FillFromNative(NativeShaft nativeShaft)
        {
            _inertia = nativeShaft.Inertia;
            _ratio = nativeShaft.Ratio;
            _inputShaftAnchorMotion.FillFromNative(nativeShaft.InputNativeShaftAnchor);
            _outputShaftAnchorMotion.FillFromNative(nativeShaft.OutputNativeShaftAnchor);
        }
        
        internal void ApplyNative(ref NativeShaft nativeShaft)
        {
            nativeShaft.Inertia = _inertia;
            // The native struct carries the reciprocal alongside the inertia. For example, inertia
            // 0.25 gives InvInertia 4, and an inertia of 0 gives infinity.
            nativeShaft.InvInertia = 1f/_inertia;
            nativeShaft.Ratio = _ratio;
            // The anchors are nested structs, so each is copied out, edited by ref and assigned
            // back. Without the assignment, the edit would be lost.
            var nativeShaftAnchorInput = nativeShaft.InputNativeShaftAnchor;
            _inputShaftAnchorMotion.ApplyNative(ref nativeShaftAnchorInput);
            nativeShaft.InputNativeShaftAnchor = nativeShaftAnchorInput;
            var nativeShaftAnchorOutput = nativeShaft.OutputNativeShaftAnchor;
            _outputShaftAnchorMotion.ApplyNative(ref nativeShaftAnchorOutput);
            nativeShaft.OutputNativeShaftAnchor= nativeShaftAnchorOutput;
        }

        internal void Lerp(ShaftMotion previousMotion, ShaftMotion nextMotion, float ratio)
        {
            _inertia = Mathf.Lerp(previousMotion._inertia, nextMotion._inertia, ratio);
            _ratio = Mathf.Lerp(previousMotion._ratio, nextMotion._ratio, ratio);
            _inputShaftAnchorMotion.Lerp(previousMotion.InputShaftAnchorMotion, nextMotion.InputShaftAnchorMotion, ratio);
            _outputShaftAnchorMotion.Lerp(previousMotion.OutputShaftAnchorMotion, nextMotion.OutputShaftAnchorMotion, ratio);
        }
    }
}
