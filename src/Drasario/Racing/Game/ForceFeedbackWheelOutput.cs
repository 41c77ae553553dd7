/*
 * Per-wheel snapshot that ComputeSelfAligningTorque overwrites on each call: half contact patch,
 * slip angle, physical slip ratio, psi, trail and the resulting self-aligning torque. The fields
 * are serialized so the last values can be inspected, and the manager holds one instance for each
 * of the left and right wheels.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Game
{
    [UseVisualElements]
    [Serializable]
    public class ForceFeedbackWheelOutput
    {
        [SerializeField] private float _halfContactPatch;
        [SerializeField] private float _slipAngleInDeg;

        [SerializeField] private Vector2 _physicalSlipRatio;
        /// <summary>
        /// The range only limits inspector editing; the Psi setter stores whatever value the torque
        /// computation gives.
        /// </summary>
        [SerializeField] [Range(0.0f, 1.0f)] private float _psi;
        [SerializeField] private float _trail;

        [SerializeField] private float _selfAligningTorque;

        public float HalfContactPatch
        {
            get => _halfContactPatch;
            set => _halfContactPatch = value;
        }

        public float SlipAngleInDeg
        {
            get => _slipAngleInDeg;
            set => _slipAngleInDeg = value;
        }

        public Vector2 PhysicalSlipRatio
        {
            get => _physicalSlipRatio;
            set => _physicalSlipRatio = value;
        }

        public float Psi
        {
            get => _psi;
            set => _psi = value;
        }

        public float Trail
        {
            get => _trail;
            set => _trail = value;
        }

        public float SelfAligningTorque
        {
            get => _selfAligningTorque;
            set => _selfAligningTorque = value;
        }
    }
}
