/*
 * While enabled, listens for any racing camera becoming active and passes that camera to the AR
 * element that owns this component. The subscription is added in OnEnable and removed in
 * OnDisable, so disabled or destroyed components receive no camera changes.
 */
using Drasario.Game.UI.ARSystem;
using Drasario.Racing.Camera;

namespace Drasario.Racing.UI.ARSystem
{
    public class ARRacingComponent : IARComponent
    {
        public override void Init(IARElement element)
        {
            base.Init(element);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            IRacingCamera.CameraActivated += OnCameraActivated;
        }

        protected override void OnDisable()
        {
            IRacingCamera.CameraActivated -= OnCameraActivated;
            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        private void OnCameraActivated(IRacingCamera racingCamera)
        {
            // Element is the owner given to Init, so this expects Init to have run before a camera
            // activates.
            Element.SetCamera(racingCamera.Camera);
        }
    }
}
