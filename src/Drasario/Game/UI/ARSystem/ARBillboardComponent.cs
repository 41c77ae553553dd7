/*
 * Keeps the element facing the camera by turning Root toward the camera position on each update.
 * The camera's transform is cached when SetCamera is called.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem
{
    using Camera = UnityEngine.Camera;

    public class ARBillboardComponent : IARComponent
    {
        [SerializeField]
        private bool _rotateOnYOnly = true;

        private Transform _cameraTransform = null;

        protected override void UpdateInternal()
        {
            base.UpdateInternal();
            UpdateOrientation();
        }

        protected override void OnDestroy()
        {
            _cameraTransform = null;
            base.OnDestroy();
        }

        public override void SetCamera(Camera camera)
        {
            base.SetCamera(camera);

            // A null camera is logged and leaves any earlier cached transform in place.
            if (camera == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "The given camera is null");
                return;
            }

            _cameraTransform = camera.transform;
        }

        private void UpdateOrientation()
        {
            if (_cameraTransform == null)
            {
                return;
            }

            var cameraPosition = _cameraTransform.position;

            if (_rotateOnYOnly)
            {
                // Moving the target to Root's own height keeps the look direction level, so Root
                // turns only about the vertical axis.
                cameraPosition.y = Root.position.y;
            }
            Root.LookAt(cameraPosition, Vector3.up);
        }
    }
}
