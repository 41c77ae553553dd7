using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// Describe the base navigation of the node.
    /// </summary>
    public class SplineNavigation
    {
        [DtdSerializeField]
        private float _cameraDistance;

        [DtdSerializeField]
        private float _cameraRotation;

        [DtdSerializeField]
        private float _cameraHeight;

        /// <summary>
        /// Describe the distance of camera to focus on the node.
        /// </summary>
        public float CameraDistance
        {
            get { return _cameraDistance; }
            set { _cameraDistance = value; }
        }

        /// <summary>
        /// The rotation of the camera on XAxis.
        /// </summary>
        public float CameraRotation
        {
            get { return _cameraRotation; }
            set { _cameraRotation = value; }
        }

        /// <summary>
        /// The height of the camera to look on the node.
        /// </summary>
        public float CameraHeight
        {
            get { return _cameraHeight; }
            set { _cameraHeight = value; }
        }

        /// <summary>
        /// Copy informations to another navigation object.
        /// </summary>
        /// <param name="navigation">The navigation to receive informations.</param>
        public void CopyTo(SplineNavigation navigation)
        {
            navigation._cameraDistance = _cameraDistance;
            navigation._cameraRotation = _cameraRotation;
            navigation._cameraHeight = _cameraHeight;
        }

        /// <summary>
        /// Focus scene camera on the selected node.
        /// </summary>
        /// <typeparam name="TNode">Spline node type.</typeparam>
        /// <typeparam name="TArc">Spline arc type.</typeparam>
        /// <param name="node">Node to focus.</param>
        public void Focus<TNode, TArc>(OrientedNode<TNode, TArc> node)
            where TNode : SplineNode<TNode, TArc>
            where TArc : SplineArc<TNode, TArc>
        {
            Vector3 position = node.Node.Position;
            Vector3 forward = node.GetForward();
            // The camera looks along the node forward, then tilts by CameraRotation degrees about
            // its own X axis.
            Quaternion toForward = Quaternion.LookRotation(forward);
            Matrix4x4 rotationCameraMatrix = Matrix4x4.TRS(Vector3.zero, toForward, Vector3.one);

            rotationCameraMatrix *= Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(CameraRotation, 0, 0), Vector3.one);

            // Height is world up, while distance moves back along forward, so a sloped node also
            // shifts the camera vertically.
            position.y += CameraHeight;
            position -= forward * CameraDistance;

            RoadGraphHelper.FocusSphere(position, rotationCameraMatrix.GetRotation(), 0.2f, false);
        }
    }
}
