/*
 * Exposes the steering control handler used for a racing wheel.
 */
namespace Drasario.Racing.Controller
{
    public interface IRacingWheelVehicleControllerModule
    {
        IRacingWheelSteeringControlHandler RacingWheelSteeringControlHandler { get; }
    }
}
