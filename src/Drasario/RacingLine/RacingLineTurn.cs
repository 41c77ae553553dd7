/*
 * Describes one turn of a racing line as a read-only value: its bounding items, distance, length
 * and angle, plus figures derived from the items inside it. The constructor picks the middle item
 * and the smallest absolute curvature radius from the item list. Null is the sentinel value that
 * IsValid compares against.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RacingLine
{
    public struct RacingLineTurn : IEquatable<RacingLineTurn>
    {
        #region Static

        /// <summary>
        /// Uses -1 for distance, length and angle and passes no items, so CentralItem is null and
        /// MinAbsCurvatureRadius stays float.MaxValue.
        /// </summary>
        public static readonly RacingLineTurn Null = new RacingLineTurn(null, null, -1, -1, -1, null, null);

        #endregion Static

        #region Fields

        private RacingLineItem _firstItem;
        private RacingLineItem _lastItem;
        private float _distance;
        private float _length;
        private float _angleInDeg;
        private RacingLineItem _apexItem;
        private RacingLineItem _centralItem;
        private float _minAbsCurvatureRadius;

        #endregion Fields

        #region Constructors

        public RacingLineTurn(RacingLineItem firstItem, RacingLineItem lastItem,
            float distance, float length, float angleInDeg, RacingLineItem apexItem, List<RacingLineItem> items)
        {
            _firstItem = firstItem;
            _lastItem = lastItem;
            _distance = distance;
            _length = length;
            _angleInDeg = angleInDeg;
            _apexItem = apexItem;

            _centralItem = null;
            _minAbsCurvatureRadius = float.MaxValue;
            // For a null or empty list, CentralItem stays null and the minimum stays
            // float.MaxValue. Integer division picks the middle item: index 2 for five items, and
            // the upper of the two middle items, also index 2, for four.
            if (items != null && items.Count > 0)
            {
                _centralItem = items[items.Count / 2];
                foreach (RacingLineItem item in items)
                    _minAbsCurvatureRadius = Mathf.Min(_minAbsCurvatureRadius, Mathf.Abs(item.CurvatureRadius));
            }
        }

        #endregion Constructors

        #region Properties

        public bool IsValid { get { return !Equals(Null); } }

        public RacingLineItem FirstItem { get { return _firstItem; } }

        public RacingLineItem LastItem { get { return _lastItem; } }

        public float Distance { get { return _distance; } }

        public float Length { get { return _length; } }

        public float AngleInDeg { get { return _angleInDeg; } }

        public float Angle { get { return _angleInDeg * Constants.DegToRad; } }

        public RacingLineItem ApexItem { get { return _apexItem; } }

        public RacingLineItem CentralItem { get { return _centralItem; } }

        public float MinAbsCurvatureRadius { get { return _minAbsCurvatureRadius; } }

        /// <summary>
        /// Divides Length by the angle in radians: a length of 10 and an angle of 2 give 5. A zero
        /// angle gives an infinite or NaN result under float division.
        /// </summary>
        public float CurvatureRadius { get { return Length / Angle; } }

        #endregion Properties

        #region Methods

        public bool Equals(RacingLineTurn otherTurn)
        {
            return object.Equals(otherTurn, this);
        }

        public override bool Equals(object otherObject)
        {
            if (otherObject == null || GetType() != otherObject.GetType())
                return false;

            RacingLineTurn turn = (RacingLineTurn)otherObject;
            // Only the first and last items, length and angle are compared; distance, apex and
            // derived values do not count.
            return turn.FirstItem == FirstItem && turn.LastItem == LastItem && turn.Length == Length && turn.AngleInDeg == AngleInDeg;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion Methods
    }
}
