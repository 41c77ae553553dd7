/*
 * Settings type for the mirror and dashboard camera extension; it holds no fields, and
 * CreateRacingCameraComponent returns null.
 */
using Drasario.Racing.Camera;

namespace Drasario.GCU3.CinemachineCamera
{
    public sealed class GCU3MirrorDashboardCamerasComponentSettings : IRacingCameraComponentSettings
    {
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }
    }
}
