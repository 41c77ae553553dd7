/*
 * Serializable copy of steering control settings: position damper data, curves for max velocity,
 * convergence time and max angle, the dead-position range and an angle offset coefficient. Convert
 * copies these values from a SteeringControlData and builds each curve anew from the source's
 * keys, so the curves are separate objects from the source's.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;


namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacySteeringControlData : IData
    {
        [DtdSerializeField]
        Drasario.Common.DtdValueDamperData _positionDamper;


        [DtdSerializeField]
        AnimationCurve _maxVelocityCurve = new AnimationCurve();


        [DtdSerializeField]
        AnimationCurve _convergenceTimeCurve = new AnimationCurve();


        [DtdSerializeField]
        AnimationCurve _maxAngleInDegCurve = new AnimationCurve();


        /// <summary>
        /// Together with _maxDeadPosition, bounds the dead-position range. Both default to 0.
        /// </summary>
        [DtdSerializeField]
        float _minDeadPosition = 0.0f;


        [DtdSerializeField]
        float _maxDeadPosition = 0.0f;


        [DtdSerializeField]
        float _angleOffsetCoefficient = 1f;

        internal void Convert(SteeringControlData steeringControlData)
        {
            _positionDamper = steeringControlData.PositionDamperData;
            _minDeadPosition = steeringControlData.MinDeadPosition;
            _maxDeadPosition = steeringControlData.MaxDeadPosition;
            _maxVelocityCurve = new AnimationCurve(steeringControlData.MaxVelocityCurve.keys);
            _convergenceTimeCurve = new AnimationCurve(steeringControlData.ConvergenceTimeCurve.keys);
            _maxAngleInDegCurve = new AnimationCurve(steeringControlData.MaxAngleInDegCurve.keys);
            _angleOffsetCoefficient = steeringControlData.AngleOffsetCoefficient;
        }
    }
}
