/*
 * An inspector tool that adds virtual cameras to a TrackCameraRig. Two bool fields act as one-shot
 * buttons: OnValidate runs the action, then resets the flag. AddCameraOnEachPosition clones the
 * model camera once per listed transform and empties the list afterwards. Each clone goes through
 * the rig's AddNewCamera for naming, parenting and listing.
 */
using System.Collections.Generic;
using Cinemachine;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Racing.Game
{
    public class TrackCameraRigTool : MonoBehaviour
    {
        [SerializeField] public Vector3 _cameraPositionOffset = Vector3.zero;
        [SerializeField] private TrackCameraRig _cameraRig;
        [SerializeField] private List<Transform> _trackTransforms;
        [SerializeField] public CinemachineVirtualCamera _virtualCameraModel;
        public bool _addCameraOnEachPosition = false;
        public bool _addNewCamera = false;

        public void OnValidate()
        {
            if (_addCameraOnEachPosition)
            {
                AddCameraOnEachPosition();
                // The flag is reset so that the next validation does not add the cameras again.
                _addCameraOnEachPosition = false;
            }

            if (_addNewCamera)
            {
                AddNewCamera(Vector3.zero);
                _addNewCamera = false;
            }
        }

        public void AddCameraOnEachPosition()
        {
            // A null or empty list returns at once, and nothing is cleared.
            if (_trackTransforms == null || _trackTransforms.Count <= 0) return;

            foreach (Transform t in _trackTransforms)
            {
                MeshRenderer meshRend = t.GetComponent<MeshRenderer>();
                if (meshRend != null)
                {
                    // The renderer bounds are a world-space box, so the camera starts at the
                    // mesh's world center plus the offset.
                    var renderBounds = meshRend.bounds;
                    Vector3 camPos = renderBounds.center;
                    camPos = camPos + _cameraPositionOffset;
                    AddNewCamera(camPos);
                } else
                {
                    AddNewCamera(Vector3.zero);
                }
            }
            // The list is cleared even when no model was set and every AddNewCamera only logged a
            // warning.
            _trackTransforms.Clear();
        }

        public void AddNewCamera(Vector3 camPosition)
        {
            if (_virtualCameraModel == null)
            {
                Drasario.Common.Logger.LogWarning(GetType().Name, "Add a camera model first");
                return;
            }

            // Only a clone of the model is made here; the rig decides its name, parent and
            // position.
            CinemachineVirtualCamera newCam = UnityEngine.Object.Instantiate(_virtualCameraModel);
            _cameraRig.AddNewCamera(newCam, camPosition);

        }
    }
}
