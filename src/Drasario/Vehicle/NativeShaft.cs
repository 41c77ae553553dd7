/*
 * Models a shaft as an input anchor and an output anchor, each with its own inertia, ratio and
 * velocity. UpdateData caches the summed inertia, its inverse and the product of ratios, and each
 * anchor-data update calls it after changing an anchor. Shaft velocity is the output velocity when
 * the output is controlled, and otherwise the inertia-weighted average of both anchors. Helper
 * methods copy velocity from one anchor to the other.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Vehicle
{
    public struct NativeShaft
    {
        /// <summary>
        /// Default value: ratio and inverse inertia are 0, because Init never runs on it.
        /// </summary>
        public static readonly NativeShaft NULL;

        private float _inertia;
        public float Inertia
        {
            get => _inertia;
            internal set => _inertia = value;
        }

        private float _invInertia;
        public float InvInertia
        {
            get => _invInertia;
            internal set => _invInertia = value;
        }

        public float InputInertia => _inputNativeShaftAnchor.Inertia;

        private float _ratio;
        public float Ratio
        {
            get => _ratio;
            internal set => _ratio = value;
        }

        public float OutputInertia => _outputNativeShaftAnchor.Inertia;
        public float Rpm => Velocity * Constants.RpsToRpm;

        public float InputVelocity => _inputNativeShaftAnchor.Velocity;
        public float OutputVelocity => _outputNativeShaftAnchor.Velocity;
        public float VelocityOffset => InputVelocity - OutputVelocity;
        public bool IsOutputVelocityControlled => _outputNativeShaftAnchor.IsVelocityControlled;
        public bool IsInputVelocityControlled => _inputNativeShaftAnchor.IsVelocityControlled;

        private NativeShaftAnchor _outputNativeShaftAnchor;
        public NativeShaftAnchor OutputNativeShaftAnchor
        {
            get => _outputNativeShaftAnchor;
            internal set => _outputNativeShaftAnchor = value;
        }

        private NativeShaftAnchor _inputNativeShaftAnchor;
        public NativeShaftAnchor InputNativeShaftAnchor
        {
            get => _inputNativeShaftAnchor;
            internal set => _inputNativeShaftAnchor = value;
        }

        /// <summary>
        /// Example: input inertia 1 at 10 and output inertia 3 at 2, with InvInertia 0.25, give (10
        /// + 6) × 0.25 = 4. This relies on UpdateData having run after the anchor inertias last
        /// changed.
        /// </summary>
        public float Velocity
        {
            get
            {
                if (IsOutputVelocityControlled)
                {
                    return OutputVelocity;
                }

                return (InputInertia * InputVelocity + OutputInertia * OutputVelocity) * InvInertia;
            }
            // Writes both anchors and clears both control flags.
            set
            {
                _inputNativeShaftAnchor.SetVelocity(value, false);
                _outputNativeShaftAnchor.SetVelocity(value, false);
            }
        }

        /// <summary>
        /// Inertia stays 0 here, so InvInertia is 0 until ApplyData or an anchor update calls
        /// UpdateData.
        /// </summary>
        public void Init()
        {
            _outputNativeShaftAnchor.Init();
            _inputNativeShaftAnchor.Init();

            _inertia = 0;
            _invInertia = 0;
            _ratio = 1;
        }

        public void ApplyData(ShaftData shaftdata)
        {
            _outputNativeShaftAnchor.ApplyData(shaftdata.OutputShaftAnchorData);
            _inputNativeShaftAnchor.ApplyData(shaftdata.InputShaftAnchorData);
            UpdateData();
        }

        internal void UpdateInputVelocity()
        {
            // Passes the output's control flag on to the input. UpdateOutputVelocity, by contrast,
            // always clears it.
            _inputNativeShaftAnchor.SetVelocity(OutputVelocity, IsOutputVelocityControlled);
        }

        internal void UpdateOutputVelocity()
        {
            _outputNativeShaftAnchor.SetVelocity(InputVelocity, false);
        }

        internal void SetOutputVelocity(float velocity, bool isOutputVelocityControlled)
        {
            _outputNativeShaftAnchor.SetVelocity(velocity, isOutputVelocityControlled);
        }

        internal void UpdateDataOutputAnchor(float inertia, float ratio)
        {
            _outputNativeShaftAnchor.Inertia = inertia;
            _outputNativeShaftAnchor.Ratio = ratio;
            UpdateData();
        }

        internal void UpdateDataInputAnchor(float inertia, float ratio)
        {
            _inputNativeShaftAnchor.Inertia = inertia;
            _inputNativeShaftAnchor.Ratio = ratio;
            UpdateData();
        }

        internal void UpdateData()
        {
            _inertia = _inputNativeShaftAnchor.Inertia + _outputNativeShaftAnchor.Inertia;
            // If both anchors have zero inertia, this float division gives infinity rather than
            // throwing.
            _invInertia = 1f / _inertia;
            // Example: anchor ratios 3 and 4 give a shaft ratio of 12.
            _ratio = _inputNativeShaftAnchor.Ratio * _outputNativeShaftAnchor.Ratio;
        }

        /// <summary>
        /// Despite the parameter name, this sets the input anchor's control flag.
        /// </summary>
        internal void SetInputVelocity(float velocity, bool isOutputVelocityControlled)
        {
            _inputNativeShaftAnchor.SetVelocity(velocity, isOutputVelocityControlled);
        }

        /// <summary>
        /// Only the input anchor moves, so VelocityOffset changes by the same amount.
        /// </summary>
        internal void AddVelocityOffset(float velocityOffset)
        {
            _inputNativeShaftAnchor.AddVelocityOffset(velocityOffset);
        }
    }
}
