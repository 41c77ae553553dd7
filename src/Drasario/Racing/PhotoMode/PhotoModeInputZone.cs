/*
 * Turns presses on this area into camera rotation: pointer down starts rotating through the
 * current photo mode's camera module, pointer up stops it.
 */
using Drasario.Game.PhotoMode;
using UnityEngine.EventSystems;

namespace Drasario.Racing.PhotoMode
{
    using PhotoMode = Drasario.Game.PhotoMode.PhotoMode;

    public class PhotoModeInputZone : EventTrigger
    {
        public override void OnPointerDown(PointerEventData data)
        {
            base.OnPointerDown(data);
            // Rotation started here only ends on the matching pointer up.
            PhotoMode.Current.TryGetModuleOfType(out PhotoModeCameraModule photoModeCameraModule);
            photoModeCameraModule.CameraController.StartRotatingCamera();
        }

        public override void OnPointerUp(PointerEventData data)
        {
            base.OnPointerUp(data);
            PhotoMode.Current.TryGetModuleOfType(out PhotoModeCameraModule photoModeCameraModule);
            photoModeCameraModule.CameraController.EndRotatingCamera();
        }
    }
}
