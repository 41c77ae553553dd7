/*
 * Serializable settings for one opening part: its maximum opening angle, the name of the transform
 * to rotate, and three local-space vectors. These vectors give the handle position relative to the
 * pivot, the hinge axis and the pull direction. Each field is exposed through a read-only
 * property. The defaults are an 80 maximum angle, no handle offset, an up axis and a right pull
 * direction.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Vehicles.PartsOpener
{
    [System.Serializable]
    public class PartOpenerSettings
    {
        [SerializeField] 
        private float _maxAngle = 80.0f;
       
        [Tooltip("Name of the transform on which the rotation will be apllied")]
        [SerializeField]
        private string _partTransformName = "H_DoorR";

        [Tooltip("Position where the handle of the part is located. This is local to the object's transform")]
        [SerializeField]
        private Vector3 _handleOffsetToPivot = Vector3.zero;

        [Tooltip("Rotation axis. This is local to the rotating transform")]
        [SerializeField]
        private Vector3 _rotationAxis = Vector3.up;

        [Tooltip("Pull direction we have to pull towards to open the part. This is local to that object's transform.")]
        [SerializeField] 
        private Vector3 _handlePullDirection = Vector3.right;

        public float MaxAngle => _maxAngle;
        public string PartTransformName => _partTransformName;
        public Vector3 HandleOffsetToPivot => _handleOffsetToPivot;
        public Vector3 RotationAxis => _rotationAxis;
        public Vector3 HandlePullDirection => _handlePullDirection;
    }
}
