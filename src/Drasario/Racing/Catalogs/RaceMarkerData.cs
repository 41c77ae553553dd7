/*
 * Serializable snapshot of a race marker: its world position and rotation, its kind and its place
 * on the spline. It can be captured from a live marker in the scene, built from explicit values or
 * left at defaults. Clone returns an independent copy through the DTD deep copier, which works on
 * the fields marked DtdSerializeField.
 */
using System;
using UnityEngine;
using Drasario.Core;
using Drasario.Racing.Markers;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    public class RaceMarkerData
    {
        [DtdSerializeField]
        private Vector3 _position = Vector3.zero;

        [DtdSerializeField]
        private Quaternion _orientation = Quaternion.identity;

        [DtdSerializeField]
        private RaceMarkerType _type = RaceMarkerType.Checkpoint;

        [DtdSerializeField]
        private float _splineTime = 0f;

        [DtdSerializeField]
        private bool _positionOnSpline = true;

        public Vector3 Position          => _position;
        public Quaternion Orientation    => _orientation;
        public RaceMarkerType Type       => _type;
        public float SplineTime          => _splineTime;
        public bool PositionOnSpline     => _positionOnSpline;

        /// <summary>
        /// The marker must also be a Unity Component, or the cast throws InvalidCastException;
        /// position and rotation are read in world space from its transform.
        /// </summary>
        public RaceMarkerData(IRaceMarker marker)
        {
            _position = ((Component)marker).transform.position;
            _orientation = ((Component)marker).transform.rotation;

            // find marker type
            if (marker is RaceStart)
            {
                _type = RaceMarkerType.RaceStart;
            }
            else if (marker is RaceEnd)
            {
                _type = RaceMarkerType.RaceEnd;
            }
            else if (marker is RaceCheckpoint)
            {
                _type = RaceMarkerType.Checkpoint;
            }
            else
            {
                // Marker classes other than RaceStart, RaceEnd and RaceCheckpoint have no
                // RaceMarkerType mapping here, so capturing one fails rather than saving a wrong
                // type.
                throw new NotImplementedException();
            }

            _splineTime = marker.SplineTime;
            _positionOnSpline = marker.PositionOnSpline;
        }

        /// <summary>
        /// Keeps the field defaults: origin, identity rotation, Checkpoint, spline time 0 and
        /// placed on the spline.
        /// </summary>
        public RaceMarkerData()
        {
        }

        public RaceMarkerData(Vector3 position, Quaternion orientation, RaceMarkerType type, float splineTime, bool positionOnSpline)
        {
            _position = position;
            _orientation = orientation;
            _type = type;
            _splineTime = splineTime;
            _positionOnSpline = positionOnSpline;
        }

        public RaceMarkerData Clone()
        {
            return ObjectCopier.DtdDeepCopy(this);
        }
    }
}
