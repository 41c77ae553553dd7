/*
 * Manager that polls Camera.main every frame and raises MainCameraChanged with the new camera
 * whenever the reference changes. IARElement instances subscribe while enabled to follow the
 * active camera.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    using Camera = UnityEngine.Camera;

    public class MainCameraEventHandler : IGenericManager<MainCameraEventHandler> {
        private Camera _main = null;
        private Action<Camera> _mainCameraChangedEvent = null;

        public event Action<Camera> MainCameraChanged {
            add {
                _mainCameraChangedEvent -= value;
                _mainCameraChangedEvent += value;
            }
            remove => _mainCameraChangedEvent -= value;
        }

        private void Update() {
            // Unity's reference comparison also fires when the main camera becomes null.
            // Subscribers added later receive no event until the camera changes again.
            if (Camera.main != _main) {
                _main = Camera.main;

                _mainCameraChangedEvent?.Invoke(_main);
            }
        }
    }
}
