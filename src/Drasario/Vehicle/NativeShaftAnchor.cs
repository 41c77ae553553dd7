/*
 * One end of a shaft: inertia with a cached inverse, a ratio, a velocity, and a flag marking the
 * velocity as controlled. NativeShaft reads that flag on its output anchor to decide whether its
 * velocity follows that anchor.
 */
using Drasario.Common;

namespace Drasario.Vehicle
{
    public struct NativeShaftAnchor
    {
        private float _inertia;
        private float _invInertia;
        private float _ratio;
        private float _velocity;
        private BitArray _flags;

        internal bool IsVelocityControlled
        {
            get => _flags.GetBit((int)ShaftAnchorFlag.OutputVelocityControlled);
            private set => _flags.SetBit((int)ShaftAnchorFlag.OutputVelocityControlled, value);
        }

        internal float Ratio
        {
            get => _ratio;
            set => _ratio = value;
        }

        internal float Inertia
        {
            get => _inertia;
            // Keeps the inverse in sync. Setting InvInertia directly bypasses that.
            set
            {
                _inertia = value;
                _invInertia = 1f / value;
            }
        }

        internal float InvInertia
        {
            get => _invInertia;
            set => _invInertia = value;
        }

        public float Velocity
        {
            get => _velocity;
            set => _velocity = value;
        }

        /// <summary>
        /// Leaves inertia untouched; ApplyData or the Inertia setter provides it.
        /// </summary>
        internal void Init()
        {
            _flags = new BitArray();

            _velocity = 0;
            _ratio = 1;
        }

        internal void ApplyData(ShaftAnchorData shaftAnchorData)
        {
            _inertia = shaftAnchorData.Inertia;
            _invInertia = 1f / _inertia;
        }

        /// <summary>
        /// Overwrites the control flag on every call.
        /// </summary>
        internal void SetVelocity(float velocity, bool isOutputVelocityControlled)
        {
            _velocity = velocity;
            IsVelocityControlled = isOutputVelocityControlled;
        }

        internal void AddVelocityOffset(float velocityOffset)
        {
            // Leaves the control flag as it was.
            _velocity += velocityOffset;
        }
    }
}
