/*
 * Keeps a snapshot of the braking assistance settings in the older save shape. Convert copies the
 * flags and scalar values straight from a BrakingControlData and rebuilds each of the four slip
 * ratio curves from its keys.
 */
using System;

using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Vehicle.Legacy
{
    /// <summary>
    /// Legacy format for ABS, handbrake and traction control settings.
    /// </summary>
    [Serializable]
    public class LegacyBrakingControlData : IData
    {
        [DtdSerializeField] private bool _isAbsControlEnabled;
        [DtdSerializeField] private AnimationCurve _absControlSlipRatioCurve = new AnimationCurve();
        /// <summary>
        /// Activation velocities are copied as plain floats, with no unit conversion on the way.
        /// </summary>
        [DtdSerializeField] private float _absControlVelocityActivation;
        [DtdSerializeField] private AnimationCurve _handBrakeSlipRatioCurve = new AnimationCurve();
        [DtdSerializeField] private float _handBrakeDampingCoefficient;
        [DtdSerializeField] private bool _isTractionControlEnabled;
        [DtdSerializeField] private float _tractionControlVelocityActivation;
        [DtdSerializeField] private AnimationCurve _minTractionControlSlipRatioCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _maxTractionControlSlipRatioCurve = new AnimationCurve();

        /// <summary>
        /// Every one of the nine fields is assigned on each call, so a second call fully replaces
        /// the earlier snapshot. A null source, or a null curve in it, throws when its keys are
        /// read.
        /// </summary>
        internal void Convert(BrakingControlData brakingControlData)
        {
            _isAbsControlEnabled = brakingControlData.IsAbsControlEnabled;
            _isTractionControlEnabled = brakingControlData.IsTractionControlEnabled;

            _absControlVelocityActivation = brakingControlData.AbsControlVelocityActivation;
            // Each curve is rebuilt from its keys, so changes to the source curves later do not
            // reach the legacy copy.
            _absControlSlipRatioCurve = new AnimationCurve(brakingControlData.AbsControlSlipRatioCurve.keys);
            // The handbrake curve and its damping coefficient come from separate source properties
            // and are copied independently.
            _handBrakeSlipRatioCurve = new AnimationCurve(brakingControlData.HandBrakeSlipRatioCurve.keys);
            _handBrakeDampingCoefficient = brakingControlData.HandBrakeDampingCoefficient;

            _tractionControlVelocityActivation = brakingControlData.TractionControlVelocityActivation;
            _minTractionControlSlipRatioCurve = new AnimationCurve(brakingControlData.MinTractionControlSlipRatioCurve.keys);
            _maxTractionControlSlipRatioCurve = new AnimationCurve(brakingControlData.MaxTractionControlSlipRatioCurve.keys);
        }
    }
}
