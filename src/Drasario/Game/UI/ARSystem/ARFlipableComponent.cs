/*
 * AR component that keeps its element turned toward the camera. Every update after Init, it checks
 * whether the element's forward axis points back at the camera and, if so, turns the element half
 * a turn about its up axis. Until SetCamera receives a non-null camera, the check does nothing.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    using Camera = UnityEngine.Camera;

    public class ARFlipableComponent : IARComponent {
        private Transform _cameraTransform = null;

        protected override void OnDestroy() {
            _cameraTransform = null;

            base.OnDestroy();
        }

        protected override void UpdateInternal() {
            base.UpdateInternal();

            CheckOrientation();
        }

        public override void SetCamera(Camera camera) {
            base.SetCamera(camera);

            if (camera == null) {
                Logger.LogError(GetType().Name, "The given camera is null");

                // A null camera leaves any previously stored camera transform in place, so
                // orientation checks keep using the old camera.
                return;
            }

            _cameraTransform = camera.transform;
        }

        private void CheckOrientation() {
            if (_cameraTransform == null) {
                return;
            }

            // Vector from the camera to the element. Example: camera at the origin, element at
            // (0,0,5) with forward (0,0,-1) gives a dot of -5, so the element flips; afterwards
            // its forward is (0,0,1) and the dot is +5, so it does not flip back the next frame.
            Vector3 toTarget = Root.position - _cameraTransform.position;

            if (Root.forward.DotProduct(toTarget) < 0f) { //If dot < 0 then we are behind the element
                Flip();
            }
        }

        private void Flip() {
            Root.Rotate(Vector3.up, 180f);
        }
    }
}
