/*
 * Copies an AeroWakeData's tunable wake values into a serializable legacy layout. Convert
 * overwrites every field declared here, so the initializers only matter for instances that are
 * never converted.
 */
using System;

using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyAeroWakeData : IData
    {
        [DtdSerializeField] private bool _isActive = false;
        [DtdSerializeField] private float _minLength = 10f;
        [DtdSerializeField] private float _maxLength = 100f;

        [DtdSerializeField] private float _minWidth = 3f;
        [DtdSerializeField] private float _maxWidth = 6f;

        [DtdSerializeField] private float _lengthScaleFactor = 0.35f;
        [DtdSerializeField] private float _widthScaleFactor = 0.02f;

        [DtdSerializeField] private AnimationCurve _maxDragReductionPercentageCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _dragReductionLongRatioCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _dragReductionLatRatioCurve = new AnimationCurve();

        /// <summary>
        /// Scalar values are copied as they are. Each curve is rebuilt from the source's keys into
        /// a new AnimationCurve, so this object never holds the same curve instance as
        /// aeroWakeData, and later edits on one side do not reach the other.
        /// </summary>
        internal void Convert(AeroWakeData aeroWakeData)
        {
            _isActive = aeroWakeData.IsActive;
            _minLength = aeroWakeData.MinLength;
            _maxLength = aeroWakeData.MaxLength;
            _minWidth = aeroWakeData.MinWidth;
            _maxWidth = aeroWakeData.MaxWidth;
            _lengthScaleFactor = aeroWakeData.LengthScaleFactor;
            _widthScaleFactor = aeroWakeData.WidthScaleFactor;

            _maxDragReductionPercentageCurve = new AnimationCurve(aeroWakeData.MaxDragReductionPercentageCurve.keys);
            _dragReductionLongRatioCurve = new AnimationCurve(aeroWakeData.DragReductionLongRatioCurve.keys);
            _dragReductionLatRatioCurve = new AnimationCurve(aeroWakeData.DragReductionLatRatioCurve.keys);
        }
    }
}
