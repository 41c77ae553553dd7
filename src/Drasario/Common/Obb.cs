/*
 * ScriptableObject holding an oriented box: center, half-size extents and three axis vectors, all
 * read-only from outside. Size doubles the extents.
 */
using System;
using UnityEngine;

namespace Drasario.Common
{
    [Serializable]
    public class Obb: ScriptableObject
    {
        [SerializeField]
        private Vector3 _center;
        public Vector3 Center
        {
            get
            {
                return _center;
            }
        }

        [SerializeField]
        private Vector3 _extents;
        public Vector3 Extents
        {
            get
            {
                return _extents;
            }
        }

        [SerializeField]
        private Vector3 _xAxis;
        public Vector3 XAxis
        {
            get
            {
                return _xAxis;
            }
        }

        [SerializeField]
        private Vector3 _yAxis;
        public Vector3 YAxis
        {
            get
            {
                return _yAxis;
            }
        }

        [SerializeField]
        private Vector3 _zAxis;
        public Vector3 ZAxis
        {
            get
            {
                return _zAxis;
            }
        }

        public Vector3 Size
        {
            get
            {
                // Example: extents (1, 2, 3) give size (2, 4, 6).
                return _extents * 2.0f;
            }
        }

        public Obb()
        {
            // Defaults to an axis-aligned cube at the origin with extents 1, so size 2 on each
            // axis.
            _center = Vector3.zero;
            _extents = Vector3.one;
            _xAxis = new Vector3(1.0f, 0.0f, 0.0f);
            _yAxis = new Vector3(0.0f, 1.0f, 0.0f);
            _zAxis = new Vector3(0.0f, 0.0f, 1.0f);
        }

        public Obb(Vector3 center, Vector3 extents, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            // Values are stored as given; the axes are neither normalized nor checked for
            // orthogonality.
            _center = center;
            _extents = extents;
            _xAxis = xAxis;
            _yAxis = yAxis;
            _zAxis = zAxis;
        }
    }
}
