/*
 * Describes one quad laid across the road at a normalized global time, used as a start, end or
 * checkpoint line. Setup sets its time, length and kind and clears any earlier placement.
 * TryIntegrateMarker then walks road edge samples; the first segment whose time span contains the
 * marker's time places four corners around the interpolated point and records that segment's time
 * per unit of distance. After that, further integrations do nothing until Setup is called again.
 */
using Drasario.Common;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class Marker
    {
        public enum MarkerState
        {
            Start,
            End,
            CheckPoint
        }

        #region Privates params
        private MarkerState _state;

        private float _time;
        /// <summary>
        /// Length of the quad along the road; the corners sit half of it before and half after the
        /// interpolated point.
        /// </summary>
        private float _sizeInMeters = 5;
        /// <summary>
        /// Time per unit of distance of the segment the marker landed on, read by MarkerPreviewMesh
        /// to turn a distance into a time offset; it is 1 until the marker is placed.
        /// </summary>
        private float _metersToTime = 1f;

        private Vector3 _leftPositionA;
        private Vector3 _rightPositionA;
        private Vector3 _leftPositionB;
        private Vector3 _rightPositionB;

        /// <summary>
        /// Set by the first successful integration, which turns later integrations into no-ops.
        /// </summary>
        private bool _found = false;
        #endregion Privates params

        #region Getters / Setters

        public float Time
        {
            get { return _time; }
            // Setting Time leaves _found untouched, so a marker that is already placed keeps its
            // corners.
            set { _time = value; }
        }

        public Vector3 RightPositionA
        {
            get { return _rightPositionA; }
        }

        public Vector3 LeftPositionA
        {
            get { return _leftPositionA; }
        }

        public Vector3 RightPositionB
        {
            get { return _rightPositionB; }
        }

        public Vector3 LeftPositionB
        {
            get { return _leftPositionB; }
        }

        public MarkerState State
        {
            get { return _state; }
        }

        public float MetersToTime
        {
            get { return _metersToTime; }
        }
        #endregion Getters / Setters

        #region Public methods

        public void Setup(float time, float sizeInMeters, MarkerState state)
        {
            _sizeInMeters = sizeInMeters;
            _time = time;
            _state = state;
            _found = false;
            _leftPositionA = Vector3.zero;
            _rightPositionA = Vector3.zero;
            _leftPositionB = Vector3.zero;
            _rightPositionB = Vector3.zero;
        }

        public bool TryIntegrateMarker(Vector3 leftRoadA, Vector3 rightRoadA, float globalTimeA, Vector3 leftRoadB, Vector3 rightRoadB, float globalTimeB, bool reverse = false)
        {
            // Inclusive bounds that expect globalTimeA <= globalTimeB; with A = 0.2, B = 0.4 and a
            // time of 0.25, ratio = 0.05 / 0.2 = 0.25.
            if (!_found && _time >= globalTimeA && _time <= globalTimeB)
            {
                float ratio = (_time - globalTimeA) / (globalTimeB - globalTimeA);

                // With reverse, the ends are swapped and 1 - ratio is used, so interpolation
                // reaches the same point from the other end while the A and B corners trade places
                // along the road.
                if (reverse)
                {
                    SetPosition(leftRoadB, rightRoadB, leftRoadA, rightRoadA, 1 - ratio);
                }
                else
                {
                    SetPosition(leftRoadA, rightRoadA, leftRoadB, rightRoadB, ratio);
                }

                // Time span over the left edge length: a segment covering 0.01 in time and 20
                // units in length gives 0.0005 per unit.
                _metersToTime = Mathf.Abs(globalTimeB - globalTimeA) / (leftRoadA - leftRoadB).magnitude;
                _found = true;

                return true;
            }
            return false;
        }

        public bool TryIntegrateMarker(Vector3[] vertices, float[] globalTimes, bool reverse = false)
        {
            if (!_found)
            {
                // Vertices come in left/right pairs, one pair per step, and globalTimes holds one
                // value per pair; each pass pairs step i/2-1 with step i/2, and the called
                // overload's guard stops placement after the first hit.
                for (int i = 2; i < vertices.Length; i += 2)
                {
                    Vector3 leftRoadA = vertices[i - 2];
                    Vector3 rightRoadA = vertices[i - 1];
                    Vector3 leftRoadB = vertices[i];
                    Vector3 rightRoadB = vertices[i + 1];
                    float globalTimeA = globalTimes[i / 2 - 1];
                    float globalTimeB = globalTimes[i / 2];

                    TryIntegrateMarker(leftRoadA, rightRoadA, globalTimeA, leftRoadB, rightRoadB, globalTimeB, reverse);
                }
            }
            return false;
        }

        public bool IsFound()
        {
            return _found;
        }
        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Each edge point is moved half the marker length back (A corners) and forward (B corners)
        /// along its own edge direction; with a size of 5 the corners lie 2.5 units on either side.
        /// </summary>
        private void SetPosition(Vector3 leftRoadA, Vector3 rightRoadA, Vector3 leftRoadB, Vector3 rightRoadB, float ratio)
        {
            Vector3 leftPos = Utils.Lerp(leftRoadA, leftRoadB, ratio);
            Vector3 rightPos = Utils.Lerp(rightRoadA, rightRoadB, ratio);
            Vector3 forwardleft = (leftRoadB - leftRoadA).normalized;
            Vector3 forwardRight = (rightRoadB - rightRoadA).normalized;

            _leftPositionA = leftPos - forwardleft * _sizeInMeters * 0.5f;
            _leftPositionB = leftPos + forwardleft * _sizeInMeters * 0.5f;
            _rightPositionA = rightPos - forwardRight * _sizeInMeters * 0.5f;
            _rightPositionB = rightPos + forwardRight * _sizeInMeters * 0.5f;
        }

        public void Clear()
        {
        }

        #endregion Private methods
    }
}
