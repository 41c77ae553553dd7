using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.GCU3.Game;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// This scriptable object defines a palette, which could be used to style a vehicle.
    /// </summary>
    public sealed class GCU3VehiclePaintPalette : VehiclePaintPalette
    {
    }
}
