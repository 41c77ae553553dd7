/*
 * Holds the vehicle profile behind one vehicle-selector entry; only code in the same assembly can
 * set it.
 */
using GTSProfile;
using Drasario.GCU3.Game.Save;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.UI
{
    public class VehicleSelectorData
    {
        public GTSVehicleProfile VehicleProfile { get; internal set; }
    }
}
