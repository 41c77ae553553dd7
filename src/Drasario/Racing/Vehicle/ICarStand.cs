/*
 * Shows a car built from vehicle save data, or hides it.
 */
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle
{
    public interface ICarStand
    {
        void DisplayCar(VehicleSaveData vehicleSaveData);
        void HideCar();
    }
}
